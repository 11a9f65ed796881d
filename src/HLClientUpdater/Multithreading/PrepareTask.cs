/*
 * Runs preparation on the AsyncTask machinery. TaskBody resets every figure of the shared
 * UpdateStatus, then calls LoadPackages, BuildFileList and CheckFiles in that order, each using
 * what the previous one filled in. LoadPackages fetches every package of the checked packs with
 * its source list and stops at the first failure. BuildFileList merges the files into one map by
 * path, and CheckFiles compares that map with the game folder to count files and sizes and pick
 * the archives to download. TaskBody returns true even after a failure, so callers read
 * SuccessComplete and ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using UpdaterClassLibrary.Helpers;
using UpdaterClassLibrary.Updates;
using HLClientUpdater.Translation;
using HLClientUpdater.Http;

namespace HLClientUpdater.Multithreading
{
	/// <summary>
	/// The preparation stage: loads the packages of the checked packs, builds the file list and
	/// checks the game folder against it, filling the figures of updStatus.
	/// </summary>
	public class PrepareTask : AsyncTask
	{
		public UpdateStatus updStatus;
		public List<Pack> Packs;
		/// <summary>
		/// Both are reset at the start of TaskBody; ErrorMessage is set only when a package or its
		/// source list fails to load.
		/// </summary>
		public bool SuccessComplete;
		public string ErrorMessage;

		public bool StartPrepareAsync()
		{
			return base.StartTaskAsync();
		}

		private void Report(string action, int min, int max, int cur)
		{
			if (ProgressChanged != null)
				ProgressChanged(this, new ProgressChangedEventArgs(1, new ProgressData(action, min, max, cur)));
		}

		/// <summary>
		/// A package file from the pack's server, or from the head mirror for packs read from it.
		/// </summary>
		private Stream GetPackageFile(Pack pack, string fileName)
		{
			// An empty ServerURL reads from the head mirror with a backslash path; otherwise the
			// file name is URL-escaped under the server's packages/ folder.
			if (pack.ServerURL == "" && updStatus.HeadMirror != null)
				return updStatus.HeadMirror.GetFileStream(@"packages\" + fileName);
			return new HttpGetFile().GetCopiedStreamContent(pack.ServerURL + "packages/" + Uri.EscapeDataString(fileName));
		}

		private bool LoadPackages()
		{
			Report(LCore.GetString("PREP: RECVDATA"), 1, 1, 1);
			foreach (Pack pack in Packs)
				foreach (PackPackage pp in pack.PackPackages)
				{
					Package pkg = null;
					// A null stream and a load exception both end in the same failure message for
					// this package.
					Stream stream = GetPackageFile(pack, pp.PackageFullName + Package.FILE_EXT);
					try
					{
						if (stream != null)
							pkg = Package.Load(stream);
					}
					catch (Exception)
					{
					}
					if (pkg == null)
					{
						ErrorMessage = String.Format(LCore.GetString("PREP: PKGLOADFAIL"), pp.PackageFullName);
						return false;
					}

					stream = GetPackageFile(pack, pp.PackageFullName + ".Sources");
					try
					{
						if (stream != null)
							pkg.Sources = PkgHostingList.Load(stream);
					}
					catch (Exception)
					{
					}
					if (pkg.Sources == null)
					{
						ErrorMessage = String.Format(LCore.GetString("PREP: SRCLOADFAIL"), pp.PackageFullName);
						return false;
					}

					pkg.parentPack = pack;
					// The pack's dependency level is copied onto the package because BuildFileList
					// sorts the packages by it first.
					pkg.InternalDepLevel = pack.InternalDependencyLevel;
					foreach (Archive arc in pkg.Archives)
						arc.ParentPackage = pkg;
					updStatus.PackagesForDownload.Add(pkg);
				}
			return true;
		}

		/// <summary>
		/// Packages are taken in dependency order, so a file named by a later package wins.
		/// </summary>
		private void BuildFileList()
		{
			Report(LCore.GetString("PREP: BUILDINGFILELIST"), 1, 1, 1);
			// Within one package, delete entries are applied after its archive files, so a path
			// that is both listed and deleted ends up as a delete.
			updStatus.PackagesForDownload = updStatus.PackagesForDownload.OrderBy(p => p.InternalDepLevel).ThenBy(p => p.DepLevel).ToList();
			foreach (Package pkg in updStatus.PackagesForDownload)
			{
				foreach (Archive arc in pkg.Archives)
					foreach (UpdateFileInfo ufi in arc.Files)
						updStatus.FilesForUpdate[ufi.Path] = ufi;
				foreach (UpdateFileInfo ufi in pkg.DeleteFiles)
				{
					ufi.Action = UpdateFileAction.Delete;
					updStatus.FilesForUpdate[ufi.Path] = ufi;
				}
			}
		}

		/// <summary>
		/// A customization file that exists is kept unless ForceUpdating; a file to delete needs
		/// updating when it exists; any other file when it is missing or its MD5 differs.
		/// </summary>
		private void CheckFiles()
		{
			string text = LCore.GetString("PREP: CHECKINGFILES");
			int n = 0;
			foreach (UpdateFileInfo ufi in updStatus.FilesForUpdate.Values)
			{
				Report(text, 0, updStatus.FilesForUpdate.Count, n++);
				string fileName = updStatus.GamePath + "\\" + ufi.Path;
				ufi.IsExists = File.Exists(fileName);
				// oldSize is read before the decision, so a deleted or replaced file credits its
				// current size back to SpaceNeeded.
				long oldSize = ufi.IsExists ? new FileInfo(fileName).Length : 0;

				if (ufi.Action == UpdateFileAction.Delete)
					ufi.NeedUpdating = ufi.IsExists;
				else if (!ufi.IsExists)
					ufi.NeedUpdating = true;
				else if ((ufi.Type == UpdateFileType.Customization) && !updStatus.ForceUpdating)
					ufi.NeedUpdating = false;
				else
					ufi.NeedUpdating = !String.Equals(FileHelper.GetMD5Hash(fileName), ufi.MD5, StringComparison.OrdinalIgnoreCase);

				if (!ufi.NeedUpdating)
					continue;
				updStatus.NFilesToUpdate++;
				if (ufi.Action != UpdateFileAction.Delete)
				{
					updStatus.ExtractedSize += ufi.Size;
					updStatus.SpaceNeeded += (long)ufi.Size;
				}
				// Example: a 100-byte file replaced by a 300-byte one adds 200 to SpaceNeeded;
				// deleting a 50-byte file subtracts 50, and with backup adds 50 to BackupSpace.
				updStatus.SpaceNeeded -= oldSize;
				if (updStatus.NeedBackup)
					updStatus.BackupSpace += (ulong)oldSize;
			}

			foreach (Package pkg in updStatus.PackagesForDownload)
			{
				foreach (Archive arc in pkg.Archives)
					if (arc.Files.Exists(f => f.NeedUpdating && (updStatus.FilesForUpdate[f.Path] == f)))
					{
						updStatus.ArchivesForDownload.AddLast(arc);
						updStatus.BytesToDownload += arc.End - arc.Start + 1;
						pkg.parentPack.IsOutdated = true;
					}
				if (pkg.DeleteFiles.Exists(f => f.NeedUpdating && (updStatus.FilesForUpdate[f.Path] == f)))
					pkg.parentPack.IsOutdated = true;
			}
		}

		protected override bool TaskBody()
		{
			SuccessComplete = false;
			ErrorMessage = null;
			updStatus.PackagesForDownload.Clear();
			updStatus.FilesForUpdate.Clear();
			updStatus.ArchivesForDownload.Clear();
			updStatus.BytesToDownload = 0;
			updStatus.ExtractedSize = 0;
			updStatus.SpaceNeeded = 0;
			updStatus.BackupSpace = 0;
			updStatus.NFilesToUpdate = 0;
			foreach (Pack p in updStatus._packs)
				p.IsOutdated = false;

			if (!LoadPackages())
				return true;
			BuildFileList();
			CheckFiles();

			SuccessComplete = true;
			return true;
		}
	}
}
