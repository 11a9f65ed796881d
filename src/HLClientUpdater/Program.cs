/*
 * Entry point of the updater: reads command-line switches into static fields, waits for a given
 * process, deletes a leftover executable, then either hands off to a copied executable or runs the
 * main form. Self-update is a two-process handoff. The running copy overwrites the -dst file with
 * itself and starts it with -postupdate, -waitpid and -delete. The new process then waits for the
 * old one to exit and deletes its file. Temporary folders are removed on the way out.
 */
using System;
using System.Diagnostics;
using System.IO;
using UpdaterClassLibrary.Helpers;
using System.Windows.Forms;
using System.Threading;
using UpdaterClassLibrary.Compression.LzmaC;
using HLClientUpdater.Logging;

namespace HLClientUpdater
{
	static class Program
	{
    /// <summary>
    /// Kept in static fields so ParseUpdating can forward them to the next process; null or -1
    /// means the switch was absent.
    /// </summary>
    public static string ExtWorkDir = null;
    public static string ArgAutoupdate = null;
    public static int GamePid = -1;

    public static bool InSilentMode = false;
    public static bool NoSelfUpdate = false;
    public static bool ShowHiddenPacks = false;
    public static bool ShowUpdatingFileList = false;

    /// <summary>
    /// Game process found from -gamepid at startup; stays null if that pid is not running.
    /// </summary>
    public static Process GameProc = null;

    /// <summary>
    /// Parse arguments for waiting for pid
    /// </summary>
    public static void ParseWaitFor()
    {
      string WaitProcess = CmdLineParser.GetParamValue("-waitpid");
      if (WaitProcess != null)
      {
        int WaitProcessBin = Convert.ToInt32(WaitProcess);
        Process _process;
        // An unknown pid returns at once; otherwise startup blocks until that process exits.
        try { _process = Process.GetProcessById(WaitProcessBin); }
        catch (Exception) { return; }
        
        _process.WaitForExit();
        _process.Close();

        Thread.Sleep(100);
      }
    }

    /// <summary>
    /// Parse arguments for self updating
    /// </summary>
    /// <returns></returns>
    public static bool ParseUpdating()
    {
      /// If it not updating, just exit
      if (!CmdLineParser.HaveParameter("-update")) return false;
      
      /// Get destination file
      string destinationFile = CmdLineParser.GetParamValue("-dst");
      if (destinationFile == null) return false;

      /// Replace
      try
      {
        // Overwrites the -dst file with the running executable; on failure the error is shown and
        // false makes Main go on to run the normal UI.
        File.Copy(Application.ExecutablePath, destinationFile, true);
      }
      catch (Exception e)
      {
        MessageBox.Show( "Unable to apply update to this file: '" + destinationFile + "'\n"+
                         " Reason: " + e.Message, "Error",
                         MessageBoxButtons.OK,
                         MessageBoxIcon.Error);
        return false;
      }

      // The new process gets this pid to wait on and this path to delete, so it removes the
      // current executable only after this process has exited.
      string Arguments = "-postupdate -waitpid " + Process.GetCurrentProcess().Id;
      Arguments += " -delete \"" + Application.ExecutablePath + "\"";

      // Silent mode, game pid, work folder and autoupdate value are forwarded so the restarted
      // updater keeps them.
      if (InSilentMode) Arguments += " -silent";
      if (GamePid != -1) Arguments += " -gamepid " + GamePid;
      if (ExtWorkDir != null) Arguments += " -workdir \"" + ExtWorkDir + "\"";
      if (ArgAutoupdate != null) Arguments += " -autoupdate \"" + ArgAutoupdate + "\"";

      Process.Start(destinationFile, Arguments);
      // True tells Main to skip the UI and go straight to cleanup and exit, leaving the started
      // copy to continue.
      return true;
    }

    public static void ParsePostUpdate()
    {
      if (!CmdLineParser.HaveParameter("-postupdate")) return;

      string deleteFile = CmdLineParser.GetParamValue("-delete");
      // Both -postupdate and -delete are needed; deletion errors are ignored.
      if (deleteFile == null) return;

      try
      {
        File.Delete(deleteFile);
      }
      catch (Exception)
      { }
    }

    public static void CleanTempDirs()
    {
      string TempDir = Path.GetTempPath();
      // Matches every folder in the user temp path whose name starts with
      // Resources.InternalAppName and an underscore; folders that cannot be deleted stay behind.
      string SearchPattern = Resources.InternalAppName + "_*";
      string[] SearchResults = Directory.GetDirectories(TempDir, SearchPattern);

      foreach (string dir in SearchResults)
        try
        {
          Directory.Delete(dir, true);
        }
        catch (Exception)
        { }
    }

		/// <summary>
		/// Точка входа
		/// </summary>
		[STAThread]
		static void Main()
		{
      // Switches are read before ParseWaitFor and ParseUpdating, because ParseUpdating forwards
      // the fields set here.
      MainLogger.Init();

      InSilentMode = CmdLineParser.HaveParameter("-silent");
      NoSelfUpdate = CmdLineParser.HaveParameter("-noselfupdate");
      ShowHiddenPacks = CmdLineParser.HaveParameter("-showhiddenpacks");
      ShowUpdatingFileList = CmdLineParser.HaveParameter("-showupdfileslist");

      ExtWorkDir = CmdLineParser.GetParamValue("-workdir");
      ArgAutoupdate = CmdLineParser.GetParamValue("-autoupdate");
      if (CmdLineParser.HaveParameter("-gamepid"))
      {
        GamePid = Convert.ToInt32(CmdLineParser.GetParamValue("-gamepid"));

        // A game that has already exited leaves GameProc null: there is nothing to wait for.
        try { GameProc = Process.GetProcessById(GamePid); }
        catch (Exception) { }
      }

      // Order matters: wait for the old process, delete its executable, then either hand off to
      // the -dst copy or start the UI.
      ParseWaitFor();
      ParsePostUpdate();
      if (!ParseUpdating())
      {
        HardCode.HardcodeManager.Init();

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
      }

      // This cleanup runs on both paths, after the form closes or right after the handoff.
      LzmaCHelper.LzmaUninit();
      try
      {
        // _tmp is resolved against the current working directory; a missing folder throws and is
        // ignored.
        Directory.Delete("_tmp", true);
      }
      catch (Exception)
      { }

      CleanTempDirs();
		}
	}
}
