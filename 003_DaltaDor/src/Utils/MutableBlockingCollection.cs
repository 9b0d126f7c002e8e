/*
 * Implements a bounded FIFO queue on a List, guarded by a monitor on that list. Add and AddFirst
 * block while the list is full. Take waits up to a timeout for an item and returns default on
 * timeout. Close sets a flag and wakes all waiters, so blocked adders return and a waiting Take
 * throws OperationCanceledException. Every change that frees or adds space pulses the waiters.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DaltaDor.Utils
{
  public class MutableBlockingCollection<T>
  {
    private bool closing;
    private readonly int maxItemCount;
    private readonly List<T> items = new List<T>();

    public MutableBlockingCollection(int maxItemCount = 2048)
    {
      this.maxItemCount = maxItemCount;
    }

    public void Add(T item)
    {
      lock (items)
      {
        while (items.Count >= maxItemCount)
        {
          // The warning is logged on each wakeup while the list is still full. After Close, the
          // item is discarded without being added.
          Monitor.Wait(items);
          LogWriter.Logger.WriteLog(LogWriter.LogLevel.WARN, $"Add : {items.Count} {typeof(T)} elements droped by overflow!");
          if (closing)
            return;
        }

        items.Add(item);
        Monitor.PulseAll(items);
      }
    }

    public T Take(int millisecondsTimeout)
    {
      lock (items)
      {
        while (items.Count == 0)
        {
          // Wait returning false means the timeout passed with no pulse, so null comes back for
          // reference types.
          if (!Monitor.Wait(items, millisecondsTimeout))
          {
            return default(T);
          }

          if (closing)
          {
            if (items.Count > 0)
            {
              LogWriter.Logger.WriteLog(LogWriter.LogLevel.WARN, $"Close : {items.Count} {typeof(T)} elements flushed!");
            }
            throw new OperationCanceledException();
          }
        }

        var item = items[0];
        items.RemoveAt(0);

        // Pulses only when the list has just dropped from full to one below the limit, waking
        // adders that are blocked in Add or AddFirst.
        if (items.Count == maxItemCount - 1)
          Monitor.PulseAll(items);

        return item;
      }
    }

    public void Remove(T item)
    {
      lock (items)
      {
        items.Remove(item);
        Monitor.PulseAll(items);
      }
    }

    public void RemoveAll()
    {
      lock (items)
      {
        items.Clear();
        Monitor.PulseAll(items);
      }
    }

    public bool IsClosing => closing;
    public void Close()
    {
      lock (items)
      {
        closing = true;
        Monitor.PulseAll(items);
      }
      Thread.Sleep(100);
    }

    public int Count()
    {
      lock (items)
      {
        return items.Count;
      }
    }

    public bool Contains(T item)
    {
      lock (items)
      {
        return items.Contains(item);
      }
    }

    public void AddFirst(T item)
    {
      lock (items)
      {
        // Blocks like Add when the list is full, but inserts at index 0 so the item is the next
        // one Take returns.
        while (items.Count >= maxItemCount)
        {
          Monitor.Wait(items);
          if (closing)
            return;
        }

        items.Insert(0, item);
        Monitor.PulseAll(items);
      }
    }
  }
}
