/*
 * Base for work run on a dedicated thread: a subclass implements TaskBody, calls StartTaskAsync,
 * and the thread reports the outcome through Completed. A true return raises Completed with the
 * cancelled flag clear; a false return or an exception raises it with the flag set. An abort
 * raises Completed only when Cancelled is false. Completed and AddLog are invoked on the worker
 * thread.
 */
using System.ComponentModel;
using System.Threading;
using HLClientUpdater.Progress;

namespace HLClientUpdater.Multithreading
{
  public abstract class AsyncTask
  {
    private Thread _thread;

    /// <summary>
    /// Subclasses set _result, and Completed passes it on as the event's Result in every outcome.
    /// </summary>
    protected object _result;

    /// <summary>
    /// TaskRunning is true only while TaskBody executes; Stop reads it from another thread, hence
    /// volatile.
    /// </summary>
    public volatile bool TaskRunning;
    /// <summary>
    /// If Cancelled is true when the thread is aborted, ThreadBody logs nothing and raises no
    /// Completed.
    /// </summary>
    public volatile bool Cancelled;
    
    public ProgressChangedEventHandler ProgressChanged;
    public RunWorkerCompletedEventHandler Completed;

    public AddLogEventHandler AddLog;

    /// <summary>
    /// TaskBody - Thread body
    /// </summary>
    /// <returns>Is success</returns>
    protected abstract bool TaskBody();

    protected void Log(string text)
    {
      if (AddLog != null)
        AddLog(text);
    }

    private void ThreadBody()
    {
      try
      {
        TaskRunning = true;
        bool bSuccess = TaskBody();
        TaskRunning = false;

        if (!bSuccess)
        {
          if (Completed != null)
            Completed(this, new RunWorkerCompletedEventArgs(_result,null,true));
        }
        else
        {
          if (Completed != null)
            Completed(this, new RunWorkerCompletedEventArgs(_result, null, false));
        }
      }
      catch (ThreadAbortException)
      {
        if (!Cancelled)
        {
          Log("Operation aborted.");
          if (Completed != null)
            Completed(this, new RunWorkerCompletedEventArgs(_result, null, true));
        }
      }
      catch (System.Exception ex)
      {
        Log("Unhandled exception happend.");
        Log(ex.ToString());
        if (Completed != null)
          Completed(this, new RunWorkerCompletedEventArgs(_result, ex, true));
      }
    }

    protected bool StartTaskAsync()
    {
      _thread = new Thread(ThreadBody);
      if (_thread == null) return false;
      if (_thread.Name == null) _thread.Name = "ThreadBody";

      // A failure to start the thread becomes a false return instead of an exception.
      try { _thread.Start(); return true; } catch { return false; }
    }
    
    public void Stop()
    {
      // Abort is requested only while TaskBody runs; it surfaces as ThreadAbortException in
      // ThreadBody's catch above.
      if (TaskRunning)
        _thread.Abort();
    }
  }
}
