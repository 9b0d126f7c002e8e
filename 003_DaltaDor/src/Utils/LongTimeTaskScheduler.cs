/*
 * Runs queued TaskDescriptor work on a dedicated background thread fed by a bounded
 * MutableBlockingCollection. The caller calls Start, then adds descriptors holding unstarted
 * tasks. The thread starts either the timeout task or the long-running task for each descriptor,
 * depending on how long it has waited. When no slot is free, the descriptor goes back to the front
 * of the queue. Stop closes the queue so the thread leaves its loop, then waits briefly for it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DaltaDor.Utils
{
  /// <summary>
  /// A single thread dispatches queued tasks. At most MaximumRunningTaskCount of them (1) are started
  /// at once, and the rest wait in FIFO order.
  /// </summary>
  public class LongTimeTaskScheduler
  {
    private MutableBlockingCollection<TaskDescriptor> m_Tasks;
    private Thread m_ProcessThread = null;
    private bool m_DoRun = false;
    public int MaximumRunningTaskCount { get; private set; }
    public string Name { get; private set; }

    public LongTimeTaskScheduler(string p_Name)
    {
      m_Tasks = new MutableBlockingCollection<TaskDescriptor>(2048);
      MaximumRunningTaskCount = 1;
      Name = p_Name;
    }

    public void Start()
    {
      if (!IsRunning())
      {
        m_DoRun = true;
        // A fresh collection replaces the old one so that a queue closed by an earlier Stop is
        // usable again; descriptors queued before Start are not carried over.
        m_Tasks = new MutableBlockingCollection<TaskDescriptor>(2048);
        m_ProcessThread = new Thread(ProcessTask);
        m_ProcessThread.IsBackground = true;
        m_ProcessThread.Priority = ThreadPriority.BelowNormal;
        m_ProcessThread.Start();
      }
    }

    public bool IsRunning()
    {
      return m_ProcessThread != null && m_ProcessThread.IsAlive;
    }

    public void Stop()
    {
      m_DoRun = false;
      m_Tasks.Close();

      if (m_ProcessThread != null)
      {
        // Waits at most 1.5 seconds. The thread is a background thread, so one that has not
        // finished does not keep the process alive.
        var _ThreadState = m_ProcessThread.Join(1500);
        if (_ThreadState)
        {
          LogWriter.Logger.WriteLog(LogWriter.LogLevel.INFO, Name + " - TaskScheduler is stopped in time !");
        }
        else
        {
          LogWriter.Logger.WriteLog(LogWriter.LogLevel.WARN, Name + " - TaskScheduler did not stopped in time !");
        }
        m_ProcessThread = null;
      }
    }

    private void ProcessTask()
    {
      List<Task> _TaskList = new List<Task>();
      LogWriter.Logger.WriteLog(LogWriter.LogLevel.WARN, Name + " LongTimeTaskScheduler is starting !");
      Stopwatch _NoTask = Stopwatch.StartNew();
      while (m_DoRun)
      {
        TaskDescriptor _Descriptor = null;
        try
        {
          // There can be only 1 Reader!
          _Descriptor = m_Tasks.Take(10);
        }
        catch (Exception _Exc)
        {
          // Take throws OperationCanceledException once Close has run, and that ends the loop.
          // Other exceptions are logged and the loop continues.
          if (m_Tasks.IsClosing)
          {
            LogWriter.Logger.WriteLog(LogWriter.LogLevel.INFO, Name + " - LongTimeTaskScheduler is closing !");
            break;
          }
          LogWriter.Logger.WriteLog(_Exc, Name + " LongTimeTaskScheduler - ERROR");
        }

        if (_Descriptor != null)
        {
          // TaskCreatedTime must be set by the caller. If it is left at its default, the age is
          // huge and the timeout task always runs instead.
          if ((DateTime.Now - _Descriptor.TaskCreatedTime).TotalMilliseconds > _Descriptor.TimeoutMs)
          {
            _Descriptor.TimeoutProcess.Start();
          }
          else
          {
            if (_TaskList.Count > 0)
            {
              // Remove finished tasks
              _TaskList.RemoveAll(t =>
              {
                return t.Status != TaskStatus.Created &&
                       t.Status != TaskStatus.WaitingToRun &&
                       t.Status != TaskStatus.Running;
              });
            }
            if (_TaskList.Count < MaximumRunningTaskCount)
            {
              _Descriptor.LongTimeProcess.Start();
              _TaskList.Add(_Descriptor.LongTimeProcess);
            }
            else
            {
              // Putting the descriptor back at the front keeps FIFO order. It is taken again on
              // the next pass, where its age is checked once more, so it can still expire while it
              // waits for a slot.
              m_Tasks.AddFirst(_Descriptor);
            }
          }
        }
      }
      LogWriter.Logger.WriteLog(LogWriter.LogLevel.WARN, Name + " LongTimeTaskScheduler is closed !");
    }

    public void AddTask(TaskDescriptor p_Descriptor)
    {
      m_Tasks.Add(p_Descriptor);
    }

    public int GetTaskCount()
    {
      return m_Tasks.Count();
    }
  }

  public class TaskDescriptor
  {
    public Task LongTimeProcess { get; set; }
    public Task TimeoutProcess { get; set; }
    public int TimeoutMs { get; set; }
    public DateTime TaskCreatedTime { get; set; }

    public TaskDescriptor()
    {
      // Descriptors wait up to 10 seconds before their timeout task runs instead.
      TimeoutMs = 10000;
    }
  }
}
