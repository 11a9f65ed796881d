/*
 * DoWork runs Update on the worker thread and puts its bool in e.Result. Update first waits for
 * Program.GameProc to exit, then runs the backup, the download with unpacking, the deletion and
 * the post-update work, in that order, and stops at the first false. DownloadAndExtract starts one
 * ArchiveDownloader for each archive of each package in PackagesForDownload and runs at most
 * MaxDownloaders of them at once. It hands archives from the shared completed list, one at a time,
 * to an Extract thread. _extracting is the state that thread and the polling loop share. Progress
 * goes out through ReportProgress with percentage 1 (no total), 2 (0..1000 scale) or 0 (banner
 * data).
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using UpdaterClassLibrary.Compression;
using UpdaterClassLibrary.Helpers;
using UpdaterClassLibrary.Updates;
using UpdaterClassLibrary.Updates.CustomActions;
using HLClientUpdater.HardCode;
using HLClientUpdater.Logging;
using HLClientUpdater.Translation;

namespace HLClientUpdater.Multithreading
{
	/// <summary>
	/// The update stage, run as a BackgroundWorker's DoWork after the preparation stage: backup,
	/// download and unpacking of ArchivesForDownload, deletion, then the post-update actions and
	/// the ads. A failure sets ErrReport; a cancel ends the stage without finishing it.
	/// </summary>
	public class UpdateTask
	{
		/// <summary>
		/// How many archives download at once.
		/// </summary>
		public const int MaxDownloaders = 3;

		/// <summary>
		/// Dereferenced without a null check, so it must be set before DoWork runs; the stages also
		/// write into it (UsedHostings, CurrentHostlist).
		/// </summary>
		public UpdateStatus updStatus;
		/// <summary>
		/// Set here only when downloading or unpacking fails, and left untouched on a cancel, so
		/// within this class a false result with this still null means the run was cancelled.
		/// </summary>
		public ErrorReport ErrReport;

		/// <summary>
		/// Taken from DoWork's sender; Report and ShowBanner use it, so they only work once DoWork
		/// has run.
		/// </summary>
		private BackgroundWorker _bgw;
		/// <summary>
		/// Extract writes this from its own thread while the DownloadAndExtract loop reads it;
		/// Active is set by the loop before the thread starts and cleared by Extract as its last
		/// step.
		/// </summary>
		private ExtractingState _extracting = new ExtractingState();

		public void DoWork(object sender, DoWorkEventArgs e)
		{
			_bgw = (BackgroundWorker)sender;
			e.Result = Update();
		}

		private void Report(string action, ulong cur, ulong max)
		{
			// With max 0 the bar gets range 0..0 and percentage 1. Otherwise cur is scaled to
			// 0..1000, e.g. cur 3,000 of max 12,000 gives 250.
			if (max == 0)
				_bgw.ReportProgress(1, new ProgressData(action, 0, 0, 0));
			else
				_bgw.ReportProgress(2, new ProgressData(action, 0, 1000, (int)(cur * 1000 / max)));
		}

		private bool Update()
		{
			// Polls every 500 ms so that a cancel is seen while the game still runs; that path
			// returns false without an ErrReport.
			if (Program.GameProc != null)
				while (!Program.GameProc.WaitForExit(500))
					if (_bgw.CancellationPending)
						return false;

			// Runs before any download, so the copies hold the files as they were before
			// extraction overwrites them.
			if (updStatus.NeedBackup)
				MakeBackup();

			if (!DownloadAndExtract())
				return false;

			// Deletion comes only after every archive has unpacked, and only for entries marked
			// both NeedUpdating and Delete.
			foreach (UpdateFileInfo ufi in updStatus.FilesForUpdate.Values)
				if (ufi.NeedUpdating && (ufi.Action == UpdateFileAction.Delete))
					File.Delete(updStatus.GamePath + "\\" + ufi.Path);

			PostUpdate();
			return true;
		}

		/// <summary>
		/// Each file that will be replaced or deleted is copied to backup\date and time\its path.
		/// </summary>
		private void MakeBackup()
		{
			Report(LCore.GetString("UPD: CREATINGBACKUP"), 0, 0);
			// One folder per run, named down to the second, so earlier backups stay; a second run
			// in the same second reuses the folder, and File.Copy's true argument overwrites.
			string backupDir = updStatus.GamePath + "\\backup\\" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
			foreach (UpdateFileInfo ufi in updStatus.FilesForUpdate.Values)
			{
				// A file that will not change, or that does not exist yet, has nothing to keep.
				if (!ufi.NeedUpdating || !ufi.IsExists)
					continue;
				string dest = backupDir + "\\" + ufi.Path;
				Directory.CreateDirectory(Path.GetDirectoryName(dest));
				File.Copy(updStatus.GamePath + "\\" + ufi.Path, dest, true);
			}
		}

		private bool DownloadAndExtract()
		{
			string text = LCore.GetString("UPD: UPDATING");
			// The first report counts against the download total only; the loop later reports
			// against download plus unpacked size.
			Report(text, 0, updStatus.BytesToDownload);
			// This path is relative to the process's current directory, not to GamePath.
			Directory.CreateDirectory("_tmp");
			// Created only when missing, so hostings recorded earlier are kept; PostUpdate picks
			// its ad hosting from this group.
			if (updStatus.UsedHostings == null)
				updStatus.UsedHostings = new HostingGroup();
			updStatus.GlobalHostlist.ClearAdCheckedFlag();

			// completed is filled by the downloaders and read under its lock below; any entry in
			// errors aborts the loop; ident counts the downloaders created and names them dl0,
			// dl1, and so on.
			var completed = new LinkedList<Archive>();
			var errors = new LinkedList<String>();
			var waiting = new Queue<ArchiveDownloader>();
			var active = new List<ArchiveDownloader>();
			var finished = new List<ArchiveDownloader>();
			int ident = 0;

			foreach (Package pkg in updStatus.PackagesForDownload)
			{
				// Each package gets a fresh list copied from the global one and passed to its
				// downloaders; afterwards the field holds the last package's list.
				updStatus.CurrentHostlist = new HostingCollection(updStatus.GlobalHostlist);
				foreach (PkgHosting ph in pkg.Sources.PkgHostings)
					if (!ph.Disabled)
						updStatus.CurrentHostlist.AddPackageHosting(ph);
				updStatus.CurrentHostlist.ClearHostingsWithNoPkgData();

				// Archives are matched by ParentPackage, so an archive whose package is not in
				// PackagesForDownload gets no downloader.
				foreach (Archive arc in updStatus.ArchivesForDownload)
					if (arc.ParentPackage == pkg)
						waiting.Enqueue(new ArchiveDownloader(arc, updStatus.CurrentHostlist, completed, errors,
							MainLogger.LogFile, "dl" + (ident++), updStatus.UsedHostings));
			}

			ulong downloaded = 0;
			int extracted = 0;
			// With no archives, ident is 0 and the loop never runs. Otherwise it runs until
			// nothing waits or downloads, extracted has reached ident and the last extraction has
			// ended.
			while ((waiting.Count > 0) || (active.Count > 0) || (extracted < ident) || _extracting.Active)
			{
				if (_bgw.CancellationPending || (errors.Count > 0))
				{
					// Waiting downloaders are never started. The method returns false only after
					// every running downloader reports Completed and no extraction is active.
					foreach (ArchiveDownloader dl in active)
						dl.Deinitialize();
					while (active.Exists(x => !x.Completed) || _extracting.Active)
						Thread.Sleep(50);
					// Only the first message becomes the ErrReport; a cancel with no errors leaves
					// ErrReport unset.
					if (errors.Count > 0)
						ErrReport = new ErrorReport("{0}", errors.First.Value);
					return false;
				}

				while ((waiting.Count > 0) && (active.Count < MaxDownloaders))
				{
					ArchiveDownloader dl = waiting.Dequeue();
					active.Add(dl);
					dl.StartDownload();
				}

				// FindAll returns a copy, so removing from active inside the loop is allowed. End
				// is inclusive: Start 0, End 99 counts 100 bytes.
				foreach (ArchiveDownloader dl in active.FindAll(x => x.Completed))
				{
					active.Remove(dl);
					finished.Add(dl);
					downloaded += dl._archive.End - dl._archive.Start + 1;
				}

				// Downloaded bytes, then unpacked ones.
				ulong pos = downloaded + _extracting.BytesExtracted + _extracting.CurBytesProcessed;
				// Example: 4,000 bytes downloaded, 1,000 unpacked and 500 in running downloads
				// give 5,500. Against a BytesToDownload of 10,000 plus an ExtractedSize of 12,000,
				// that reports 250 of 1000.
				foreach (ArchiveDownloader dl in active)
					pos += (ulong)dl.GetDownloadingPos();
				Report(text, pos, updStatus.BytesToDownload + updStatus.ExtractedSize);
				ShowBanner(finished.Concat(active));

				if (!_extracting.Active)
				{
					// BState holds the result of the extraction that just ended. Because it is
					// checked before the next one starts, one failure stops the run; extracted > 0
					// skips the check before any extraction has run.
					if (!_extracting.BState && (extracted > 0))
					{
						ErrReport = new ErrorReport("Unable to unpack the downloaded files.");
						return false;
					}
					Archive arc = null;
					lock (completed)
						if (completed.Count > 0)
						{
							// Archives unpack in the order their downloads finished, one at a
							// time.
							arc = completed.First.Value;
							completed.RemoveFirst();
						}
					if (arc != null)
					{
						extracted++;
						// Set before the thread starts, so the next pass, and the loop condition,
						// cannot see the state as idle and start a second extraction or leave the
						// loop.
						_extracting.Active = true;
						new Thread(() => Extract(arc)).Start();
					}
				}
				Thread.Sleep(50);
			}
			// Catches a failure in the last extraction, which ended after the last check inside
			// the loop.
			if ((extracted > 0) && !_extracting.BState)
			{
				ErrReport = new ErrorReport("Unable to unpack the downloaded files.");
				return false;
			}
			return true;
		}

		/// <summary>
		/// While a hosting serves, the banner shows its ad; a banner is logged once per hosting.
		/// The hosting is the one that served the latest part, the running downloads' first.
		/// </summary>
		private void ShowBanner(IEnumerable<ArchiveDownloader> downloaders)
		{
			Hosting serving = null;
			foreach (ArchiveDownloader dl in downloaders)
			{
				// A report with negative Speed is passed over. Later downloaders overwrite
				// serving, so the last downloader in the finished-then-active order that has such
				// a report decides the hosting.
				HostingQualityReport report = dl.Reports.ToArray().LastOrDefault(r => r.Speed >= 0);
				if (report != null)
					serving = updStatus.GlobalHostlist.GetHostingByName(report.HostingName);
			}
			if (serving == null)
				return;

			Ad_UpdatingBanner banner = serving.GetDlBannerAdviserment();
			// With no banner an empty AdProgressData is still sent, on every 50 ms pass.
			var ad = (banner == null) ? new AdProgressData() : new AdProgressData(AdState.Visible, banner.BannerUrl);
			if ((banner != null) && !serving.CheckedBannerAd)
			{
				serving.CheckedBannerAd = true;
				MainLogger.WriteLine("Showing banner '{0}' of hosting '{1}'", banner.AdIdent, serving.Name);
			}
			// Percentage 0 marks ad data rather than progress.
			_bgw.ReportProgress(0, ad);
		}

		/// <summary>
		/// Unpacks the archive and writes each of its files that needs updating from its Start and
		/// Size, checking its MD5.
		/// </summary>
		public void Extract(Archive arc)
		{
			bool success = false;
			_extracting.CurBytesProcessed = 0;
			try
			{
				var unpacked = new MemoryStream();
				using (Stream packed = (arc.DownloadedData != null) ? new MemoryStream(arc.DownloadedData) : (Stream)File.OpenRead(arc.DownloadedFile))
					CompressionHelper.Decompress(packed, unpacked);
				// GetBuffer returns the stream's internal array without copying. It can be longer
				// than the data, but Start and Size index only into the unpacked bytes.
				byte[] data = unpacked.GetBuffer();

				// A mismatch below clears success, but the archive's remaining files are still
				// written.
				success = true;
				foreach (UpdateFileInfo ufi in arc.Files)
				{
					// Skips a file that needs no update, or whose path now maps to a different
					// UpdateFileInfo object (the comparison is by reference). A path missing from
					// FilesForUpdate throws, and the catch marks the archive failed.
					if (!ufi.NeedUpdating || (updStatus.FilesForUpdate[ufi.Path] != ufi))
						continue;
					string fileName = updStatus.GamePath + "\\" + ufi.Path;
					Directory.CreateDirectory(Path.GetDirectoryName(fileName));
					// FileMode.Create truncates an existing file before the write.
					using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
						fs.Write(data, (int)ufi.Start, (int)ufi.Size);
					_extracting.CurBytesProcessed += ufi.Size;
					// The hash is taken from the file as written to disk and compared ignoring
					// case.
					if (!String.Equals(FileHelper.GetMD5Hash(fileName), ufi.MD5, StringComparison.OrdinalIgnoreCase))
					{
						MainLogger.WriteLine("MD5 mismatch of unpacked file '{0}'", ufi.Path);
						success = false;
					}
				}
			}
			catch (Exception ex)
			{
				MainLogger.WriteLine("Unpacking of archive '{0}' failed: {1}", arc.Name, ex.Message);
				success = false;
			}
			finally
			{
				// Runs on success and on failure, so the progress total keeps the bytes written
				// and the archive's data and temp file are dropped.
				_extracting.BytesExtracted += _extracting.CurBytesProcessed;
				_extracting.CurBytesProcessed = 0;
				arc.DownloadedData = null;
				if (arc.DownloadedFile != null)
					try { File.Delete(arc.DownloadedFile); } catch (Exception) { }
				// BState is written before Active is cleared, so the loop never sees an idle state
				// with the previous archive's result.
				_extracting.BState = success;
				_extracting.Active = false;
			}
		}

		/// <summary>
		/// The packs' hardcoded post-update code, then their actions, then the ads of a hosting
		/// that served the data, chosen by its bytes.
		/// </summary>
		private void PostUpdate()
		{
			Report(LCore.GetString("UPD: POSTUPDATE"), 0, 0);
			// Only outdated packs run post-update work. Every pack's hardcoded step runs before
			// any pack's custom actions.
			List<Pack> updated = updStatus._packs.FindAll(p => p.IsOutdated);
			foreach (Pack p in updated)
				HardcodeManager.PostUpdate(p.InternalName, updStatus.GamePath);
			foreach (Pack p in updated)
				if (p.PostUpdateActions != null)
					foreach (CustomAction action in p.PostUpdateActions)
					{
						// ParentPack is assigned before Execute, on every run.
						action.ParentPack = p;
						action.Execute(updStatus, CA_ExecutingEvent.PostUpdate);
					}

			// When UsedHostings yields no hosting, or the hosting has no ad nodes, no ads are
			// applied.
			Hosting adHosting = updStatus.UsedHostings.GetRandomHosting();
			if ((adHosting != null) && (adHosting.currentAdNodes != null))
				foreach (AdvisermentNode node in adHosting.currentAdNodes)
					if (node.adNode != null)
						node.adNode.ApplyAd(updStatus);

			if (updStatus.SBServers != null)
				ServerBrowser.SaveServers(updStatus.GamePath, GameType.game_GoldSrc, updStatus.SBServers);
		}
	}
}
