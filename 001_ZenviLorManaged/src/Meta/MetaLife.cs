/*
 * Holds one tracked object's MetaElement observations for a camera and derives measures and a
 * normalized path from them. Elements enter through the AddLifeStep family, which appends or
 * inserts by timestamp. Description, TargetID, speed and lifetime all read from that list.
 * CreateNormalizedMetalife reduces the raw list with Douglas-Peucker, fills the gaps with
 * interpolated points that borrow timestamp and size from nearby raw elements, then relinks
 * neighbours through ReOrderByTimeStamp. UpdateNormalizedProcessLife repeats this incrementally,
 * using a private raw index, shared with SetLongLifeIndex, to know where the last pass stopped.
 */
using DaltaDor.Meta;
using DaltaDor.Meta.Descriptor;
using ZenviLorManaged.Calculator;
using ZenviLorManaged.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZenviLorManaged.Meta
{
    public class MetaLife
    {
        /// <summary>
        /// Static counter shared by all instances and advanced atomically by GetNewTargetID; the
        /// TargetID property does not read it.
        /// </summary>
        private static ulong m_TargetID;

        public Guid CameraID { get; private set; }
        public List<MetaElement> LifeCycle { get; private set; }
        /// <summary>
        /// Reads the first element, so it throws ArgumentOutOfRangeException while LifeCycle is
        /// empty.
        /// </summary>
        public string Description
        {
            get
            {
                return LifeCycle[0].Description;
            }
        }
        /// <summary>
        /// First() throws InvalidOperationException on an empty LifeCycle.
        /// </summary>
        public ulong TargetID
        {
            get { return LifeCycle.First().TargetID; }
        }
        public DateTime LastUpdateTime { get; private set; }
        /// <summary>
        /// Builds a new list on every read, so changes to the result do not affect LifeCycle.
        /// </summary>
        public List<SPoint> Path { get { return LifeCycle.Select(m => m.Center).ToList(); } }
        public List<Point> NetPath { get { return LifeCycle.Select(m => m.Center.NetPoint).ToList(); } }


        public DescriptorBase Descriptor { get; set; }

        /// <summary>
        /// Trimmed mean: sorts the speeds and drops the lowest and highest 20% (truncated) before
        /// averaging. With 10 speeds, offsetCount is 2, so the middle 6 are averaged. With fewer
        /// than 5 speeds, offsetCount is 0 and the plain average is used. An empty or null list
        /// gives 0.
        /// </summary>
        public double AvgSpeed
        {
            get
            {
                double avg = 0;
                if (LifeCycle != null && LifeCycle.Count > 0)
                {
                    List<double> speeds = LifeCycle.Select(m => m.Speed).ToList();

                    speeds = speeds.OrderBy(s => s).ToList();
                    int offsetCount = (int)(speeds.Count * 0.2);
                    if (offsetCount > 0)
                    {
                        speeds.RemoveRange(0, offsetCount);
                        speeds.RemoveRange(speeds.Count - offsetCount, offsetCount);
                    }

                    avg = speeds.Average();
                }
                return avg;
            }
        }
        /// <summary>
        /// Seconds between the last and the first element as computed by
        /// MetaGeometry.CalculateAbsTimeSec; it is 0 with fewer than two elements.
        /// </summary>
        public double LifeTime
        {
            get
            {
                if (LifeCycle == null || LifeCycle.Count <= 1)
                {
                    return 0;
                }
                return MetaGeometry.CalculateAbsTimeSec(LifeCycle[LifeCycle.Count - 1].CenterTimeStamp, LifeCycle[0].CenterTimeStamp);
            }
        }

        /// <summary>
        /// Raw LifeCycle index where the next incremental normalization starts; it is set by
        /// UpdateNormalizedProcessLife and SetLongLifeIndex.
        /// </summary>
        private int m_LastNormalizedLiveProcessRawIndex { get; set; }
        public List<MetaElement> NormalizedLifeCycleForLiveEvent { get; private set; }
        public DateTime LongStorageTime { get; internal set; }
        public int LongLifeStoragedElementCount { get; internal set; }

        public MetaLife()
        {
            LifeCycle = new List<MetaElement>();
            // Provisional value; AddLifeStep replaces it with each added element's timestamp.
            LastUpdateTime = DateTime.Now;
            CameraID = Guid.Empty;
#pragma warning disable IDE0028 // コレクションの初期化を簡素化します
            this.NormalizedLifeCycleForLiveEvent = new List<MetaElement>();
#pragma warning restore IDE0028 // コレクションの初期化を簡素化します

            this.m_LastNormalizedLiveProcessRawIndex = 0;

        }

        static MetaLife()
        {
            // Seeds the shared counter from the elapsed seconds since a fixed reference moment,
            // scaled by a large multiplier, once per process before any instance is used.
            m_TargetID = (ulong)MetaGeometry.CalculateAbsTimeSec(DateTime.Now, new DateTime(2020, 3, 6, 20, 0, 0, 0)) * 1000000000ul;
        }
        public MetaLife(Guid p_CameraID) : this()
        {
            this.CameraID = p_CameraID;
        }
        public MetaLife(MetaElement p_BornMeta, Guid p_CameraID) : this(p_CameraID)
        {
            this.CameraID = p_CameraID;
            if (p_BornMeta != null)
            {
                AddLifeStep(p_BornMeta);
            }
        }

        public MetaLife(List<MetaElement> p_LifeCycle, Guid p_CameraID) : this()
        {
            this.CameraID = p_CameraID;
            if (p_LifeCycle != null)
            {
                AddLifeSteps(p_LifeCycle);
            }
        }

        public void ClearCycle()
        {
            LifeCycle.Clear();
        }
        /// <summary>
        /// Feeds the steps one by one through AddLifeStep, so the duplicate and ordering rules
        /// apply to each step; a null list is ignored.
        /// </summary>
        public void AddLifeSteps(List<MetaElement> p_LifeSteps, bool p_DropIfExist = false, bool p_Insert = false)
        {
            if (p_LifeSteps != null)
            {
                foreach (var step in p_LifeSteps)
                {
                    this.AddLifeStep(step, p_DropIfExist, p_Insert);
                }
            }
        }

        /// <summary>
        /// p_DropIfExist skips a step that List.Contains already finds, using MetaElement's
        /// equality. p_Insert chooses time-ordered insertion over appending.
        /// </summary>
        public void AddLifeStep(MetaElement p_Step, bool p_DropIfExist, bool p_Insert)
        {
            if (p_DropIfExist && LifeCycle.Contains(p_Step))
            {
                return;
            }
            if (p_Insert)
            {
                InsertLifeStep(p_Step);
            }
            else
            {
                this.AddLifeStep(p_Step);
            }
        }

        /// <summary>
        /// Appends unless the step repeats the last element's X, Y and timestamp. Only the last
        /// element is compared, so a repeat further back is still added. LastUpdateTime advances
        /// even when the step is skipped.
        /// </summary>
        public void AddLifeStep(MetaElement p_Step)
        {
            if (LifeCycle.Count == 0 ||
                LifeCycle[LifeCycle.Count - 1].Center.X != p_Step.Center.X ||
                LifeCycle[LifeCycle.Count - 1].Center.Y != p_Step.Center.Y ||
                LifeCycle[LifeCycle.Count - 1].CenterTimeStamp != p_Step.CenterTimeStamp)
            {
                LifeCycle.Add(p_Step);
            }
            LastUpdateTime = p_Step.CenterTimeStamp;
        }

        /// <summary>
        /// Keeps LifeCycle ordered by CenterTimeStamp. A step later than the last one is appended,
        /// and one earlier than the first goes to the front. Only the append path updates
        /// LastUpdateTime.
        /// </summary>
        public void InsertLifeStep(MetaElement p_Step)
        {
            if (LifeCycle.Count == 0 || LifeCycle.Last().CenterTimeStamp < p_Step.CenterTimeStamp)
            {
                AddLifeStep(p_Step);
                return;
            }

            if (LifeCycle.Count > 0 && p_Step.CenterTimeStamp < LifeCycle[0].CenterTimeStamp)
            {
                LifeCycle.Insert(0, p_Step);
                return;
            }

            // Inserts between the pair that strictly brackets the timestamp: with timestamps 1, 3,
            // 5 and a new step at 4, i is 1 and the step goes to index 2.
            for (int i = 0; i < LifeCycle.Count; i++)
            {
                if (LifeCycle[i].CenterTimeStamp < p_Step.CenterTimeStamp && p_Step.CenterTimeStamp < LifeCycle[i + 1].CenterTimeStamp)
                {
                    LifeCycle.Insert(i + 1, p_Step);
                    return;
                }
            }
        }

        private void NormalizeRegions(List<MetaElement> p_LifeCycle)
        {
            int range = p_LifeCycle.Count / 3;
            if (range < 2)
            {
                range = 2;
            }

            for (int i = 0; i < p_LifeCycle.Count; i++)
            {
                int startIndex = i - (range / 2);
                int endIndex = i + (range / 2);
                if (startIndex < 0)
                {
                    startIndex = 0;
                }
                if (endIndex > p_LifeCycle.Count - 1)
                {
                    endIndex = p_LifeCycle.Count - 1;
                }
                double[] range_size = new double[endIndex - startIndex];
                p_LifeCycle.Select(m => (double)m.Width).ToList().CopyTo(startIndex, range_size, 0, range_size.Length);
                double avg_w = MetaGeometry.CalculateAVG(range_size.ToList()) + 0.5;

                p_LifeCycle[i].Width = (ushort)avg_w;
                p_LifeCycle.Select(m => (double)m.Height).ToList().CopyTo(startIndex, range_size, 0, range_size.Length);
                double avg_h = MetaGeometry.CalculateAVG(range_size.ToList()) + 0.5;
                p_LifeCycle[i].Height = (ushort)avg_h;
            }
        }

        

        /// <summary>
        /// Side effect: every raw element's MetaType is overwritten with the life's type before
        /// reduction. A p_Count of 0 is replaced by LifeCycle.Count, and GetRange throws if
        /// p_IndexFrom + p_Count exceeds the count.
        /// </summary>
        public MetaLife CreateNormalizedMetalife(double p_Tolerance, int p_IndexFrom = 0, int p_Count = 0, bool p_IsExtendedReduce = true)
        {
            //種類決定
            ObjectType type = GetLifeType();
            for (int i = 0; i < LifeCycle.Count; i++)
            {
                LifeCycle[i].MetaType = type;
            }

            var retMetaLife = new MetaLife();
            retMetaLife.CameraID = this.CameraID;
            retMetaLife.Descriptor = this.Descriptor;
            if (p_Count == 0)
            {
                p_Count = LifeCycle.Count;
            }
            // Copies the range so the reduction works on its own list, not on LifeCycle.
            var reducedMetaElements = new List<MetaElement>(LifeCycle.GetRange(p_IndexFrom, p_Count));
            if (p_IsExtendedReduce)
            {
                reducedMetaElements = DPReductionNet.ExtendedDouglasPeuckerReduction(reducedMetaElements, p_Tolerance);
            }
            else
            {
                reducedMetaElements = DPReductionNet.DouglasPeuckerReduction(reducedMetaElements, p_Tolerance);
            }

            for (int i = 0; i < reducedMetaElements.Count - 1; i++)
            {
                var baseMeta = reducedMetaElements[i];
                var nextMeta = reducedMetaElements[i + 1];

                // Positions of two consecutive kept elements in LifeCycle; they bound the raw span
                // searched for the interpolated points between them.
                int b_index = LifeCycle.IndexOf(baseMeta);
                int n_index = LifeCycle.IndexOf(nextMeta);

                retMetaLife.LifeCycle.Add(baseMeta);

                // Interpolated centres between the two kept points; the endpoints are added so
                // every interior point has a left and a right neighbour for the distance checks.
                var interList = MetaGeometry.MidpointInterpolate(MetaGeometry.MetaAxisStep, baseMeta.Center, nextMeta.Center);
                interList.Insert(0, baseMeta.Center);
                interList.Add(nextMeta.Center);

                var preMeta = baseMeta;

                int preIndex = b_index;
                for (int j = 1; j < interList.Count - 1; j++)
                {
                    var iPoint = interList[j];
                    var M = new MetaElement();
                    M.TargetID = this.TargetID;
                    M.MetaType = type;
                    M.Center = new SPoint(iPoint.X, iPoint.Y);
                    // A raw element matches only if it lies within half the smaller gap to the
                    // neighbouring points. With gaps of 4 and 6, the limit is 2: an element 1.5
                    // away matches, one 2.5 away does not, and the closest match wins.
                    double tolerance_left = MetaGeometry.CalculateDistance(interList[j - 1], iPoint);
                    double tolerance_right = MetaGeometry.CalculateDistance(iPoint, interList[j + 1]);
                    MetaElement n = null;
                    double min_tolerance = tolerance_left < tolerance_right ? tolerance_left : tolerance_right;
                    min_tolerance = min_tolerance / 2;
                    while (b_index < n_index)
                    {
                        var l_tolerance = MetaGeometry.CalculateDistance(M.Center, LifeCycle[b_index].Center);
                        if (l_tolerance < min_tolerance)
                        {
                            n = LifeCycle[b_index];
                            min_tolerance = l_tolerance;
                            preIndex = b_index;
                        }

                        b_index++;
                    }

                    // A matched raw element gives its timestamp and size. Without a match the
                    // timestamp is left null for the fill pass below, and the size comes from the
                    // last matched or kept element.
                    if (n != null)
                    {
                        preMeta = n;
                        M.CenterTimeStampSmall = n.CenterTimeStampSmall;
                        M.Width = n.Width;
                        M.Height = n.Height;
                    }
                    else
                    {
                        M.CenterTimeStampSmall = null;
                        M.Width = preMeta.Width;
                        M.Height = preMeta.Height;
                    }
                    // Restarts the next point's search at the last matched raw element, so matches
                    // stay in forward order along the segment.
                    b_index = preIndex;
                    retMetaLife.LifeCycle.Add(M);
                }
            }

            {
                // The pair loop adds only the first element of each pair, so the final kept
                // element is appended here.
                retMetaLife.LifeCycle.Add(reducedMetaElements.Last());
            }
            // Gives null timestamps constant-velocity times. The velocity is the straight-line
            // distance divided by the time between the known elements on either side of the null
            // run. With a previous point (0,0) at t=0 and the next known point (10,0) at t=2, the
            // velocity is 5, so a null point at (5,0) gets t=1.
            for (int i = 1; i < retMetaLife.LifeCycle.Count - 1; i++)
            {
                if (retMetaLife.LifeCycle[i].CenterTimeStampSmall == null)
                {
                    int k = 0;
                    while (retMetaLife.LifeCycle[i + k].CenterTimeStampSmall == null)
                    {
                        k++;
                        if (i + k >= retMetaLife.LifeCycle.Count)
                        {
                            break;
                        }
                    }
                    double time = MetaGeometry.CalculateAbsTimeSec(retMetaLife.LifeCycle[i + k].CenterTimeStamp, retMetaLife.LifeCycle[i - 1].CenterTimeStamp);
                    double velo = MetaGeometry.CalculateDistance(retMetaLife.LifeCycle[i + k].Center, retMetaLife.LifeCycle[i - 1].Center) / time;
                    // This loop advances i across the whole null run, so the outer loop resumes
                    // after it.
                    while (retMetaLife.LifeCycle[i].CenterTimeStampSmall == null)
                    {
                        time = MetaGeometry.CalculateDistance(retMetaLife.LifeCycle[i].Center, retMetaLife.LifeCycle[i - 1].Center) / velo;
                        retMetaLife.LifeCycle[i].CenterTimeStamp = retMetaLife.LifeCycle[i - 1].CenterTimeStamp.AddSeconds(time);
                        i++;
                    }
                }
            }
            // Sorts by the new timestamps and sets the Pre/Next links of the returned life's
            // elements.
            retMetaLife.ReOrderByTimeStamp();

            return retMetaLife;
        }

        private ObjectType GetLifeType()
        {
            // Defaults to UNKNOWN when every element has that type or the list is empty.
            var type = ObjectType.UNKNOWN;
            for (int i = 0; i < LifeCycle.Count; i++)
            {
                var meta = LifeCycle[i];
                if (meta.MetaType != type)
                {
                    type = meta.MetaType;
                    break;
                }
            }

            return type;
        }

        /// <summary>
        /// Replaces the LifeCycle reference with a sorted copy, so a list obtained from LifeCycle
        /// earlier keeps the old order.
        /// </summary>
        public void ReOrderByTimeStamp()
        {
            LifeCycle = ReOrderByTimeStamp(this.LifeCycle);
        }
        /// <summary>
        /// OrderBy is a stable sort and returns a new list, but the elements themselves are changed
        /// in place. The first element's Pre fields and the last element's Next fields are left as
        /// they were.
        /// </summary>
        public static List<MetaElement> ReOrderByTimeStamp(List<MetaElement> p_LifeCycleToOrder)
        {
            p_LifeCycleToOrder.Exists(ls => ls == null);
            p_LifeCycleToOrder = p_LifeCycleToOrder.OrderBy(l => l.CenterTimeStamp).ToList();
            for (int i = 0; i < p_LifeCycleToOrder.Count; i++)
            {
                if (i > 0)
                {
                    p_LifeCycleToOrder[i].PrePoint = p_LifeCycleToOrder[i - 1].Center;
                    p_LifeCycleToOrder[i].PreTimeStamp = p_LifeCycleToOrder[i - 1].CenterTimeStamp;
                }
                if (i < p_LifeCycleToOrder.Count - 1)
                {
                    p_LifeCycleToOrder[i].NextPoint = p_LifeCycleToOrder[i + 1].Center;
                    p_LifeCycleToOrder[i].NextTimeStamp = p_LifeCycleToOrder[i + 1].CenterTimeStamp;
                }
            }
            return p_LifeCycleToOrder;
        }


        /// <summary>
        /// Returns null unless at least two raw elements lie beyond the last processed index.
        /// Example: with 10 elements and index 0, it normalizes 0..9 and stores 9; once there are
        /// 15 elements, it normalizes 9..14.
        /// </summary>
        public MetaLifePointer UpdateNormalizedProcessLife(double p_Tolerance)
        {
            MetaLifePointer returnMetaLifePointer = null;
            if (LifeCycle.Count - m_LastNormalizedLiveProcessRawIndex > 1)
            {
                var normalizedMetaLife = CreateNormalizedMetalife(
                    p_Tolerance: p_Tolerance,
                    p_IndexFrom: m_LastNormalizedLiveProcessRawIndex,
                    p_Count: LifeCycle.Count - m_LastNormalizedLiveProcessRawIndex);
                // Stops at the last raw element rather than past it, so the next window starts on
                // that shared point and the segments join.
                m_LastNormalizedLiveProcessRawIndex = LifeCycle.Count - 1;


                // The pointer is built from the full segment, before its first element is dropped
                // below.
                returnMetaLifePointer = MetaLifePointer.CreateFromLifeCycle(this.CameraID, normalizedMetaLife.LifeCycle);

                // The first element of each later segment repeats the joint with the previous
                // segment, so it is dropped before appending.
                if (NormalizedLifeCycleForLiveEvent.Count > 0)
                {
                    normalizedMetaLife.LifeCycle.RemoveAt(0);
                }

                normalizedMetaLife.LifeCycle.Exists(ls => ls == null);
                NormalizedLifeCycleForLiveEvent.AddRange(normalizedMetaLife.LifeCycle);
                NormalizedLifeCycleForLiveEvent = ReOrderByTimeStamp(NormalizedLifeCycleForLiveEvent);
            }
            return returnMetaLifePointer;
        }


        /// <summary>
        /// Looks the pointer up by the first raw element; a null cache or an empty life gives null.
        /// The descriptor is filled in only when the pointer has none.
        /// </summary>
        public MetaLifePointer GetMetaLifePointer(MetaCache p_Cache)
        {
            MetaLifePointer mLPointer = null;
            if (LifeCycle != null && LifeCycle.Count > 0)
            {
                mLPointer = p_Cache?.GetPointer(this.LifeCycle[0]);
                if (mLPointer != null && mLPointer.Descriptor == null)
                {
                    mLPointer.Descriptor = this.Descriptor;
                }
            }

            return mLPointer;
        }


        /// <summary>
        /// Interlocked has no ulong overload here, so the field is reinterpreted as long; the
        /// returned bits read back as ulong, so values past long.MaxValue keep counting.
        /// </summary>
        private static ulong Increment(ref ulong location)
        {
            var bl = Interlocked.Increment(ref Unsafe.As<ulong, long>(ref location));
            return Unsafe.As<long, ulong>(ref bl);
        }
        public static ulong GetNewTargetID()
        {
            return Increment(ref m_TargetID);
        }

        /// <summary>
        /// Groups the elements by TargetID and builds one MetaLife per group, each sorted by
        /// timestamp and tagged with p_CameraID.
        /// </summary>
        public static List<MetaLife> OrderToMetaLifes(List<MetaElement> p_ResultMetas, Guid p_CameraID)
        {
            return p_ResultMetas.GroupBy(m => m.TargetID).ToDictionary(g => g.Key, g => g.OrderBy(l => l.CenterTimeStamp).ToList()).Select(lc => new MetaLife(lc.Value, p_CameraID)).ToList();
        }

        /// <summary>
        /// Records how many elements were stored and moves the incremental normalization start to
        /// the last stored element, so the next UpdateNormalizedProcessLife continues from there.
        /// </summary>
        internal void SetLongLifeIndex()
        {
            this.LongLifeStoragedElementCount = this.LifeCycle.Count;
            this.m_LastNormalizedLiveProcessRawIndex = this.LongLifeStoragedElementCount - 1;
        }
    }
}
