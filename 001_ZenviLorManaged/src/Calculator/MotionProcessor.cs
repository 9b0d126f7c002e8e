/*
 * Turns motion lives into detector results by cutting each life into time-ordered sections that
 * stay inside or on the mask. Lives of unselected types are dropped first. With a mask of three or
 * more points, the life's intersection points with the mask are merged into it, and each section
 * closes when the life leaves the mask or ends. With no mask the whole life is one section, and a
 * mask of one or two points yields nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenviLorManaged.Calculator
{
    public class MotionProcessor : BaseProcessor
    {
        /// <summary>
        /// The lives passed in are changed: intersection points, and in live mode a predicted next
        /// point, are added to their LifeCycle.
        /// </summary>
        public override List<DetectorResultElement> Calculate(BaseDetector p_Detector, List<Meta.MetaLife> p_LifeToCheck, MetaCache p_Cache, bool p_LiveProcessor)
        {
            MotionDetector motion = (MotionDetector)p_Detector;

            p_LifeToCheck = DropUnselectedType(motion, p_LifeToCheck);

            List<DetectorResultElement> detectorResult = new List<DetectorResultElement>();

            if (p_LifeToCheck != null && p_LifeToCheck.Count > 0)
            {
                foreach (var life in p_LifeToCheck)
                {
                    //Only for Violation time check
                    var metaLifePointer = life.GetMetaLifePointer(p_Cache);

                    List<Meta.MetaElement> lifeSection = new List<Meta.MetaElement>();

                    if (motion.Mask != null && motion.Mask.Count > 2)
                    {
                        var intersections = Meta.MetaGeometry.CalculatePolygonIntersect(motion.Mask, life, true);
                        //Calculate all intersections  to get together the whole section
                        life.AddLifeSteps(intersections, true, false);
                        // Time order is needed because the intersections are appended after the
                        // existing steps, and sections are cut by walking the list in order.
                        life.ReOrderByTimeStamp();

                        //Add next in view for Near Real Time
                        if (p_LiveProcessor && life.LifeCycle.Count > 0 && life.LifeCycle[life.LifeCycle.Count - 1].NextPoint != null)
                        {
                            var lifeLast = life.LifeCycle[life.LifeCycle.Count - 1];
                            life.AddLifeStep(new Meta.MetaElement() { Center = lifeLast.NextPoint, CenterTimeStamp = lifeLast.NextTimeStamp });
                        }

                        foreach (var mete in life.LifeCycle)
                        {
                            //Test if the point is inside or one of the intersection 

                            if ((Meta.MetaGeometry.PointInPolygon(mete.Center, motion.Mask) != Meta.PointLocation.Outside) || (intersections.Contains(mete)))
                            {
                                lifeSection.Add(mete);
                                if (mete == life.LifeCycle[life.LifeCycle.Count - 1])
                                {
                                    TestViolationTimeAndResult(lifeSection, motion, detectorResult, metaLifePointer, p_LiveProcessor, false);
                                }
                            }
                            else
                            {
                                TestViolationTimeAndResult(lifeSection, motion, detectorResult, metaLifePointer, p_LiveProcessor, true);
                            }
                        }
                    }
                    else if (motion.Mask == null || motion.Mask.Count == 0)
                    {
                        // A copy is passed because the test clears the list it gets.
                        TestViolationTimeAndResult(new List<Meta.MetaElement>(life.LifeCycle), motion, detectorResult, metaLifePointer, p_LiveProcessor, false);
                    }
                }
            }

            return detectorResult;
        }

        private void TestViolationTimeAndResult(List<Meta.MetaElement> p_LifeSection, MotionDetector p_Detector, List<DetectorResultElement> p_Result, Meta.MetaLifePointer p_Mlp, bool p_LiveProcessor, bool p_CanRestore)
        {
            // With ViolationTimeSec 0, any non-empty section is reported. With a positive value,
            // the time from the first to the last element, as CalculateAbsTimeSec gives it, must
            // exceed it: 7 s passes a 5 s limit, but 5 s does not. A negative value reports
            // nothing.
            if ((p_Detector.ViolationTimeSec == 0 && p_LifeSection.Count > 0) ||
                (p_Detector.ViolationTimeSec > 0 && p_LifeSection.Count > 0 &&
                    (p_Detector.ViolationTimeSec < Meta.MetaGeometry.CalculateAbsTimeSec(p_LifeSection[p_LifeSection.Count - 1].CenterTimeStamp, p_LifeSection[0].CenterTimeStamp))))
            {
                foreach (var result in CreateResult(p_Detector, p_LifeSection, p_Mlp, false, p_LiveProcessor, p_CanRestore))
                {
                    p_Result.Add(result);
                }

            }
            // Clearing here lets the caller reuse the same list for the next section.
            p_LifeSection.Clear();
        }
    }
}
