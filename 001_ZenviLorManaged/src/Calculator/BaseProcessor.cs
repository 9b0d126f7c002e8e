using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ZenviLorManaged.Meta;

namespace ZenviLorManaged.Calculator
{
    /// <summary>
    /// Processors derive from this class; each one turns the loaded lives into event results for
    /// one detector type.
    /// </summary>
    public abstract class BaseProcessor
    {
        public class ProcessorQueryResult
        {
            public List<MetaLife> ResultLife { get; set; }
            public DateTime LastQuery { get; set; }
            public ProcessorQueryResult()
            {
                ResultLife = new List<MetaLife>();
            }
        }
        public static List<SPoint> FullLocation { get; private set; }

        /// <summary>
        /// Builds every grid cell once for all processors. With a sensor size of 640 and an axis
        /// step of 20, this gives 32 columns; the cast truncates any remainder.
        /// </summary>
        static BaseProcessor()
        {
            FullLocation = new List<SPoint>();
            int cnt_x = (int)(MetaGeometry.MetaSizeX / MetaGeometry.MetaAxisStep);
            int cnt_y = (int)(MetaGeometry.MetaSizeY / MetaGeometry.MetaAxisStep);
            for (int x = 0; x < cnt_x; x++)
            {
                for (int y = 0; y < cnt_y; y++)
                {
                    FullLocation.Add(new SPoint(x, y));
                }
            }
        }
        // p_IsLiveProcessor        // if true fixed live result raised. 
        //                              for example - if object goes out of detector. there could be under 
        //                              line, or after X time has passed, object was outside of detector. 
        //                              When eventOccured we lose this object, because it is out of standard
        //                              reception timeaperiod. 
        //                              this flag allows to create new DetectorResultElement reflecting real state,
        //                              when there was an event, and at some point of time it became out of 
        //                              events. It allows to reinspect it if needed.
        public abstract List<DetectorResultElement> Calculate(BaseDetector p_Detector, List<MetaLife> p_ResultLife, MetaCache p_Cache, bool p_IsLiveProcessor);

        /// Drops from result any meta objects which do not match detector filter
        public List<MetaLife> DropUnselectedType(BaseDetector p_Detector, List<MetaLife> elements)
        {
            // An empty or missing descriptor list means no type filter. AIOVERRIDE also skips the
            // filter, so every life is kept.
            if (p_Detector.UseAI != AIMode.AIOVERRIDE && !(p_Detector.ObjectDescriptors == null || p_Detector.ObjectDescriptors.Count == 0))
            {
                for (int i = 0; i < elements.Count; i++)
                {
                    MetaLife el = elements[i];
                    // Lives that have no descriptor are always kept.
                    if (el.Descriptor != null && !el.Descriptor.DescriptorsMatching(p_Detector.ObjectDescriptors, p_Detector.DetectorID))    //NOTE: if descriptor not present "All" option. supporting older database without descriptors.
                    {
                        elements.RemoveAt(i);
                        // Steps the index back after RemoveAt so that the element shifted into
                        // slot i is still checked.
                        i--;
                    }
                }
            }
            // The same list is changed in place and then returned.
            return elements;
        }


        /// Pipeline for running query. Runs the Query on the cache, assuming the cache generator
        /// runs for the detector provided.
        /// Returns result to the call.
        public virtual List<DetectorResultElement> Run(Request p_Request, MetaCache p_Cache)
        {
            List<DetectorResultElement> res = new List<DetectorResultElement>();
            BaseDetector bd = p_Request.Detector;
            Query Query = p_Request.Query;

            // Only lives that touch the detector's grid cells within the query range are loaded.
            List<MetaLife> res_life = RunQuery(Query, p_Cache, bd.GetDetectorLocations()).ResultLife;
            // False here means that no Restore results are produced on this path.
            List<DetectorResultElement> res_Calc = Calculate(bd, res_life, p_Cache, false);

            // Filter out result that did not fall into precise generator times.
            res_Calc.RemoveAll(r => r.EventType == EventType.Signal && (r.Timestamp < Query.DateFrom || r.Timestamp > Query.DateTo));

            return res_Calc;
        }

        /// Creates DetectorResultElement object for a certain calculator.
        /// mlp - Meta Life Pointer to binary file, where life came from. Can be null, if result was not taken from a
        /// binary file. In this case - GetLastNBestFrame should only retuten frames from meta life. 
        /// Life not from the file could be a result of processing an already filtered very limited search. 
        public virtual List<DetectorResultElement> CreateResult(BaseDetector p_Detector, List<MetaElement> p_EventLife, MetaLifePointer mlp, bool p_IsSimpleEvent, bool p_IsLiveProcessor, bool p_IsCanRestore)
        {
            List<DetectorResultElement> res = new List<DetectorResultElement>();

            var evtLife = new List<MetaElement>(p_EventLife); // life, that creates an event. 
            var fullLife = new List<MetaElement>(evtLife);// Life, spanned on entire file. (or, if not file - life would be used directly). 

            // extends flat elements to complete Life Cycle from MetaLifePointer
            if (mlp != null)
            {
                // Rebuilds the whole life from the pointer's stored points. The event elements'
                // data is cloned onto each of them, which assumes evtLife is non-empty; an empty
                // list throws here or on the TargetID line.
                fullLife = mlp.MetaPointers.Select(p => evtLife[0].CreateFrom(p.Center, p.TimeStamp)).ToList();
            }
            // Appends event elements that are not in the rebuilt life yet, so every event element
            // can be found by IndexOf below.
            fullLife.AddRange(evtLife.Where(e => !fullLife.Contains(e)));
            // The sort keeps index lookups in time order. The event indexes are taken after
            // sorting, so they point into the final LifeCycle.
            fullLife = (fullLife.OrderBy(l => l.CenterTimeStamp)).ToList();

            // Result for base type detectors. 
            DetectorResultElement d = new DetectorResultElement();
            d.TargetID = evtLife[0].TargetID;
            d.EventType = p_IsSimpleEvent ? EventType.SimpleEvent : EventType.Signal;
            if (evtLife.Count > 0)
            {
                d.Timestamp = evtLife[0].CenterTimeStamp;
            }
            d.LifeCycle = fullLife;
            d.EventLifeCycleIndx = new List<int>();
            foreach (MetaElement e in evtLife)
            {
                d.EventLifeCycleIndx.Add(d.LifeCycle.IndexOf(e));
            }
            // EventIndex and EventMeta come from the first event element in its original order,
            // not the earliest one by time.
            d.EventIndex = d.EventLifeCycleIndx[0];
            d.EventMeta = d.EventLifeCycle[0];

            if (d.Descriptors == null)
            {
                d.Descriptors = new List<DaltaDor.Meta.Descriptor.DescriptorBase>();
            }

            if (mlp != null && mlp.Descriptor != null)
            {
                d.Descriptors.Add(mlp.Descriptor);
            }

            res.Add(d);
            // A Restore result holds only the last event element. It marks when a live event
            // ended, so that event can be looked at again later.
            if (p_IsLiveProcessor && p_IsCanRestore && p_IsSimpleEvent == false && evtLife.Count > 1)
            {
                // will add pre result for all violation types. 
                // Result for base type detectors. 
                DetectorResultElement det = new DetectorResultElement();
                det.TargetID = evtLife[0].TargetID;
                det.EventType = EventType.Restore;
                if (evtLife.Count > 0)
                {
                    det.Timestamp = evtLife[evtLife.Count - 1].CenterTimeStamp;
                }
                det.LifeCycle = new List<MetaElement> { evtLife[evtLife.Count - 1] };
                det.EventLifeCycleIndx = new List<int> { 0 };

                det.EventMeta = det.EventLifeCycle[0];

                res.Add(det);
            }
            return res;
        }

        // Get Base life dimensions for particular query.
        // Separated from Run to be able to quikly get life for the detector quickly and simyltaniously get some 
        // tuning options.
        public virtual ProcessorQueryResult RunQuery(Query Query, MetaCache p_Cache, List<SPoint> p_DetectorLocations)
        {
            List<MetaLife> res_life = new List<MetaLife>();
            DateTime last_query = Query.DateFrom;

            // Get base life cycles for some detector locations
            List<Point> DetectorLocations = new List<Point>(p_DetectorLocations.Select(p => p.NetPoint));
            List<MetaLifePointer> foundPointers;
            // Get necessary file names. 
            foundPointers = p_Cache.GetPointers(Query.DateFrom, Query.DateTo);

            res_life = p_Cache.LoadBackMetalife(foundPointers, DetectorLocations, Query);

            return new ProcessorQueryResult
            {
                LastQuery = last_query,
                ResultLife = res_life,
            };
        }

        /// <summary>
        /// A null or empty polygon means the whole frame, taken corner to corner with size minus
        /// one.
        /// </summary>
        public static List<SPoint> CalculateLocation(List<SPoint> p_Polygon, bool p_IsInside, bool p_IsClosed = true)
        {
            List<SPoint> Points = new List<SPoint>();
            List<SPoint> Polygon = null;
            if(p_Polygon == null || p_Polygon.Count == 0)
            {
                Polygon = new List<SPoint> { new SPoint(0, 0), new SPoint(0, (int)MetaGeometry.MetaSizeY - 1), new SPoint((int)MetaGeometry.MetaSizeX - 1, (int)MetaGeometry.MetaSizeY - 1), new SPoint((int)MetaGeometry.MetaSizeX - 1, 0) };
            }
            else
            {
                Polygon = new List<SPoint>(p_Polygon);
            }

            // Closing repeats the first vertex, so a 4-point polygon becomes 5 points.
            if (p_IsClosed) // close polygon if not closed, by adding first element to the end 
            {
                Polygon.Add(Polygon.First());
            }
            // With fewer than two points, an empty list is returned.
            if(Polygon.Count >= 2) // we need at least 2 points to determine areas. 
            {
                Points = MetaGeometry.GetLocations(Polygon, p_IsInside);
            }
            return Points;
        }
    }
}
