/*
 * Reports objects that stayed still too long. For each life of a selected type, it picks the
 * elements that end a still run and keeps those inside or on the mask: all of them with no mask,
 * none with a one- or two-point mask. Each kept element whose stored still time passes the
 * detector's threshold is reported.
 */
using System.Collections.Generic;

namespace ZenviLorManaged.Calculator
{
    public class MovelessProcessor : BaseProcessor
    {
        public override List<DetectorResultElement> Calculate(BaseDetector p_Detector, List<Meta.MetaLife> p_LifeToCheck, MetaCache p_Cache,bool p_LiveProcessor)
        {
            MovelessDetector moveless = (MovelessDetector)p_Detector;

            p_LifeToCheck=DropUnselectedType(moveless, p_LifeToCheck);

            List<DetectorResultElement> detectorResult = new List<DetectorResultElement>();

            if (p_LifeToCheck != null && p_LifeToCheck.Count > 0)
            {
                foreach (var life in p_LifeToCheck)
                {
                    //Only for Violation time check
                    var metaLifePointer = life.GetMetaLifePointer(p_Cache);

                    List<Meta.MetaElement> lifeInvestigation = new List<Meta.MetaElement>();

                    // An element ends a run when its MovelessTime is positive and the next one's
                    // is zero, or when it is the last element. Example: values 0, 300, 800, 0, 500
                    // pick the elements holding 800 and 500.
                    for(int i=0;i<life.LifeCycle.Count;i++)
                    {
                        // Case end of life or between two Moveless!
                        if ((i == life.LifeCycle.Count - 1 && life.LifeCycle[i].MovelessTime > 0) || 
                            (i != life.LifeCycle.Count - 1 && life.LifeCycle[i].MovelessTime > 0 && life.LifeCycle[i + 1].MovelessTime == 0))
                        {
                            lifeInvestigation.Add(life.LifeCycle[i]);
                        }
                    }

                    foreach (var mete in lifeInvestigation)
                    {
                        if(moveless.Mask!=null && moveless.Mask.Count>2)
                        {
                            if (Meta.MetaGeometry.PointInPolygon(mete.Center, moveless.Mask) != Meta.PointLocation.Outside)
                            {
                                // Both calls pass p_CanRestore as false.
                                TestViolationTimeAndResult(mete, moveless, detectorResult, metaLifePointer, p_LiveProcessor, false);
                            }
                        }
                        else if(moveless.Mask ==null || moveless.Mask.Count ==0)
                        {
                            TestViolationTimeAndResult(mete, moveless, detectorResult, metaLifePointer, p_LiveProcessor, false);

                        }
                    }
                }
            }

            return detectorResult;
        }

        private void TestViolationTimeAndResult(Meta.MetaElement p_Meta, MovelessDetector p_Detector, List<DetectorResultElement> p_Result, Meta.MetaLifePointer p_Mlp, bool p_LiveProcessor, bool p_CanRestore)
        {
            // Threshold in ms is (ViolationTimeSec + MovelessTime) × 1000. With 10 and 5 it is
            // 15000, so an element still for 15001 ms is reported and one at exactly 15000 is not.
            int movelessTimeMs =(int)((p_Detector.ViolationTimeSec+p_Detector.MovelessTime)*1000);
            if (p_Meta.MovelessTime - (movelessTimeMs)> 0)
            {
                // The event takes the time at which the object stopped, on a copy: the element
                // stays the life's own, with its own time.
                var stoppedMeta = p_Meta.CreateFrom(p_Meta.Center, p_Meta.CenterTimeStamp.AddMilliseconds(-p_Meta.MovelessTime));
                // The full still time is set on the copy so the result carries it.
                stoppedMeta.MovelessTime = p_Meta.MovelessTime;

                foreach (var result in CreateResult(p_Detector, new List<Meta.MetaElement> { stoppedMeta }, p_Mlp, false, p_LiveProcessor, p_CanRestore))
                {
                    p_Result.Add(result);
                }
            }
        }
    }
}
