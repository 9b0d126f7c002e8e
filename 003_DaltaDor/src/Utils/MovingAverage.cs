/*
 * Keeps a fixed-size window of recent samples and a running sum, so adding a sample updates the
 * average without summing the window again. Samples below a minimum are ignored. Average reports 0
 * until a sample-count or elapsed-time threshold is passed. Min, Max, Sum and the end values are
 * computed over the current window under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DaltaDor.Utils
{
  public class MovingAverage
  {
    private int mMinDif = 0;
    private int mValidAfter = 0;
    private int mValidAfterMs = 0;
    private int mWindowSize = 10;
    private double mSampleAccumulator;
    private double mAverage;
    private DateTime mFirstItemTime = DateTime.Now;
    private object mCs = new object();
    private Queue<double> mSamples = new Queue<double>();

    public double Average
    {
      get
      {
        // With both thresholds at 0, the average is always returned. With only validAfter set to
        // 5, a sixth sample is needed, because the count must be greater than 5. With both
        // thresholds set, passing either one is enough.
        if (mValidAfter == 0 && mValidAfterMs == 0)
        {
          return mAverage;
        }

        var _SampleCountValid = mSamples.Count > mValidAfter;
        var _SampleMsValid = (DateTime.Now - mFirstItemTime).TotalMilliseconds > mValidAfterMs;
        if (mValidAfter > 0 && mValidAfterMs > 0)
        {
          if (_SampleCountValid || _SampleMsValid)
          {
            return mAverage;
          }
        }
        else if (mValidAfter > 0 && _SampleCountValid)
        {
          return mAverage;
        }
        else if (mValidAfterMs > 0 && _SampleMsValid)
        {
          return mAverage;
        }

        return 0d;
      }
    }

    public double Last
    {
      get
      {
        lock (mCs)
        {
          if (mSamples.Count > 0)
          {
            // A queue's head is its oldest sample, so Last returns the oldest value in the window
            // and First returns the newest.
            return mSamples.First();
          }
        }
        return 0d;
      }
    }

    public double First
    {
      get
      {
        lock (mCs)
        {
          if (mSamples.Count > 0)
          {
            return mSamples.Last();
          }
        }
        return 0d;
      }
    }

    public double Min
    {
      get
      {
        lock (mCs)
        {
          if (mSamples.Count > 0)
          {
            return mSamples.Min();
          }

        }
        return 0d;
      }
    }

    public double Max
    {
      get
      {
        lock (mCs)
        {
          if (mSamples.Count > 0)
          {
            return mSamples.Max();
          }
        }
        return 0d;
      }
    }

    public double Sum
    {
      get
      {
        lock (mCs)
        {
          if (mSamples.Count > 0)
          {
            return mSamples.Sum();
          }
        }
        return 0d;
      }
    }

    public int Count
    {
      get
      {
        lock (mCs)
        {
          return mSamples.Count;
        }
      }
    }

    public MovingAverage(int p_WinSize = 10, int validAfter = 0, int minDif = 0, int validAfterMs = 0)
    {
      lock (mCs)
      {
        mMinDif = minDif;
        mWindowSize = p_WinSize;
        mValidAfter = validAfter;
        mValidAfterMs = validAfterMs;
      }
    }

    public void Clear()
    {
      lock (mCs)
      {
        mSamples.Clear();
        mSampleAccumulator = 0d;
        mAverage = 0d;
      }
    }

    public double AddSample(double newSample)
    {
      // A sample below mMinDif is dropped, and the current average is returned without taking the
      // lock.
      if (newSample < mMinDif)
      {
        return mAverage;
      }

      lock (mCs)
      {
        if (mSamples.Count == 0)
        {
          // The timer for validAfterMs starts at the first sample after construction or Clear,
          // because Clear empties the queue.
          mFirstItemTime = DateTime.Now;
        }
        mSampleAccumulator += newSample;
        mSamples.Enqueue(newSample);

        // For a window of 3 and samples 2, 4, 6, 8, adding 8 makes the sum 20. Removing 2 leaves
        // 18 over 3 samples, so the average is 6.
        if (mSamples.Count > mWindowSize)
        {
          mSampleAccumulator -= mSamples.Dequeue();
        }

        mAverage = mSampleAccumulator / mSamples.Count;
        return mAverage;
      }
    }
  }
}
