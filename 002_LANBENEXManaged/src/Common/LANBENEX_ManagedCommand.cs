using LANBENEX.Managed.Common.Ats;
using LANBENEX.Managed.Common.Ats.AlarmCenter.Command;
using System;
using System.Threading;

namespace LANBENEX.Managed.Common {
  /// <summary>
  /// Base class for all devicelarm workers
  /// </summary>
  public class AlarmCenterCommand {

  }


  /// <summary>
  /// Interface class for a worker thread
  /// </summary>
  public abstract class BaseThread {

    #region Public Methods

    /// <summary>
    /// Constructor
    /// </summary>
    public BaseThread() {
      thread = new Thread(Execute);
    }

    public void Start() {
      thread.Start();
    }

    public void Join() {
      thread.Join();
    }

    /// <summary>
    /// shutdown the worker thread to the worker part
    /// </summary>
    public abstract void Stop();

    public ThreadState ThreadState {
      get {
        return thread.ThreadState;
      }
    }

    #endregion

    #region Protected Methods
    /// <summary>
    /// workers thread procedure
    /// </summary>
    protected abstract void Execute();

    #endregion

    #region Private

    private readonly Thread thread;

    #endregion
  }

  #region DevicelarmConnection

  /// <summary>
  /// common connection class
  /// </summary>
  public class Connection : IDisposable {

    public virtual void Dispose() {
    }
  }

  #endregion


}
