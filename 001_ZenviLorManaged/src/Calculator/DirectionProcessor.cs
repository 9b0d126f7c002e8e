/*
 * Finds targets that move along a detector's direction vector for longer than its violation time.
 * Calculate cuts each life into the sections that lie inside the detector mask, or uses the whole
 * life when there is no mask. CheckSectionDirectionAndViolationTime then scans each section for a
 * run of steps whose heading is within tolerance. It emits results through
 * BaseProcessor.CreateResult and empties the section list it was given, so the caller can start
 * the next section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenviLorManaged.Meta;

namespace ZenviLorManaged.Calculator
{
    public class DirectionProcessor : BaseProcessor
    {
        #region Constructors

        public DirectionProcessor() { }

        #endregion

        public override List<DetectorResultElement> Calculate(BaseDetector p_Detector, List<MetaLife> p_LifeToCheck, MetaCache p_Cache, bool p_IsLiveProcessor)
        {
            DirectionDetector directionDetector = (DirectionDetector)p_Detector;
            // DropUnselectedType removes entries from the caller's list in place, so p_LifeToCheck
            // still refers to the same list.
            p_LifeToCheck = DropUnselectedType(directionDetector, p_LifeToCheck);

            List<DetectorResultElement> res = new List<DetectorResultElement>();
            if (p_LifeToCheck != null && p_LifeToCheck.Count > 0)
            {
                // Object direction
                SPoint obj_direction = directionDetector.GetDirectionVector();


                foreach (MetaLife ml in p_LifeToCheck)
                {
                    // The pointer for the life's first step is passed to CreateResult, which
                    // rebuilds the full life from the cached file when the pointer is not null.
                    MetaLifePointer meta_ptr = p_Cache.GetPointer(ml.LifeCycle[0]);
                    List<MetaElement> LifeSection = new List<MetaElement>();//Contains violated object step. Current life section.
                    // A mask of one or two points matches neither this branch nor the no-mask
                    // branch below, so such lives produce no result.
                    if (directionDetector.Mask != null && directionDetector.Mask.Count > 2)    // Creates life section, which will be closed and
                    {                                            // violating the detector mask.
                        // By calculating object intersections with detector polygon
                        // calculates life section violating the border.
                        List<MetaElement> intersections = MetaGeometry.CalculatePolygonIntersect(directionDetector.Mask, ml, true);
                        // Border crossing points are added as life steps, and the life is
                        // re-sorted by time, so each section starts and ends on the polygon edge.
                        ml.AddLifeSteps(intersections, true, false);
                        ml.ReOrderByTimeStamp();

                        if(p_IsLiveProcessor)
                        {
                            // In live mode a synthetic step is appended at the last element's next
                            // point and time, so the final movement segment also takes part in the
                            // scan.
                            if (ml.LifeCycle.Count > 0 && ml.LifeCycle[ml.LifeCycle.Count - 1].NextPoint != null)
                            {
                                MetaElement last = ml.LifeCycle[ml.LifeCycle.Count - 1];
                                ml.AddLifeStep(new MetaElement{ Center = last.NextPoint, CenterTimeStamp = last.NextTimeStamp});
                            }
                        }

                        foreach (MetaElement metaEl in ml.LifeCycle)
                        {
                            // Steps inside or on the polygon, and the crossing points themselves,
                            // extend the current section. The first step outside the mask closes
                            // the section.
                            if (MetaGeometry.PointInPolygon(metaEl.Center, directionDetector.Mask) != PointLocation.Outside ||
                                intersections.Contains(metaEl))
                            {
                                LifeSection.Add(metaEl);
                                // When the life ends while still inside the mask, the section is
                                // checked with restore disabled.
                                if (metaEl == ml.LifeCycle.Last())
                                {
                                    CheckSectionDirectionAndViolationTime(LifeSection, directionDetector, obj_direction, res, meta_ptr, p_IsLiveProcessor, false);
                                }
                            }
                            else
                            {
                                // This check also empties LifeSection, so the next inside step
                                // starts a new section.
                                CheckSectionDirectionAndViolationTime(LifeSection, directionDetector, obj_direction, res, meta_ptr, p_IsLiveProcessor, true);
                            }
                        }
                        continue;
                    }
                    if (directionDetector.Mask == null || directionDetector.Mask.Count == 0) //// object already in the mask. Perform 
                    {                                          //// calculation without mask specific.
                        // A copy is passed because the check clears the list it receives, and
                        // ml.LifeCycle must stay intact.
                        CheckSectionDirectionAndViolationTime(new List<MetaElement>(ml.LifeCycle), directionDetector, obj_direction, res, meta_ptr, p_IsLiveProcessor, false);
                    }
                }
            }
            return res;
        }

        private void CheckSectionDirectionAndViolationTime(List<MetaElement> p_LifeSection, DirectionDetector p_Detector, SPoint p_DirectionVector,
                                                            List<DetectorResultElement> p_Result, MetaLifePointer p_Mlp, bool p_LiveProcessor, bool p_CanRestore)
        {
            List<MetaElement> EventLifeSection = new List<MetaElement>();
            foreach (MetaElement metaEl in p_LifeSection)
            {
                double Angle_after = double.NaN, Angle_before = double.NaN;
                // The heading comes from the next point when there is one, otherwise from the
                // previous point. A step with neither keeps NaN angles, and NaN makes every
                // comparison below false.
                if (metaEl.NextPoint != null)
                {
                    Angle_after = Math.Abs(MetaGeometry.AngleBetween(p_DirectionVector.X, p_DirectionVector.Y,
                                                                    metaEl.NextPoint.X - metaEl.Center.X,
                                                                    metaEl.NextPoint.Y - metaEl.Center.Y));
                }
                else if (metaEl.PrePoint != null)
                {
                    Angle_before = Math.Abs(MetaGeometry.AngleBetween(p_DirectionVector.X, p_DirectionVector.Y,
                                                                    metaEl.Center.X - metaEl.PrePoint.X,
                                                                    metaEl.Center.Y - metaEl.PrePoint.Y));
                }

                // A step matches when its angle is below either tolerance. In effect this means
                // below the larger one: with 30 and 45, an angle of 40 matches.
                if ((Angle_after != double.NaN && Angle_after < p_Detector.ToleranceMinusAngle) ||
                    (Angle_after != double.NaN && Angle_after < p_Detector.TolerancePlusAngle) ||
                    (Angle_before != double.NaN && Angle_before < p_Detector.ToleranceMinusAngle) ||
                    (Angle_before != double.NaN && Angle_before < p_Detector.TolerancePlusAngle))
                {
                    EventLifeSection.Add(metaEl);
                }
                else if(EventLifeSection.Count > 0)
                {
                    // The first non-matching step after a run is kept as the closing step of the
                    // event.
                    EventLifeSection.Add(metaEl);
                    // Example: with ViolationTimeSec 2, matching steps at 0, 1 and 2 s and a
                    // mismatch at 4 s span 4 s, so a result is created. Only one result is
                    // produced per section because the method returns here.
                    if(MetaGeometry.CalculateAbsTimeSec(EventLifeSection.Last().CenterTimeStamp, 
                                                        EventLifeSection.First().CenterTimeStamp) > p_Detector.ViolationTimeSec)
                    {
                        p_Result.AddRange(CreateResult(p_Detector, EventLifeSection, p_Mlp, false, p_LiveProcessor, true));
                        p_LifeSection.Clear();
                        return;
                    }
                    else
                    {
                        // The run was too short, so matching starts over from the next step.
                        EventLifeSection.Clear();
                    }
                }
            }
            // A run still open at the end of the section is judged the same way, but restore
            // follows the caller's p_CanRestore.
            if(EventLifeSection.Count > 0)
            {
                if (MetaGeometry.CalculateAbsTimeSec(EventLifeSection.Last().CenterTimeStamp,
                                                        EventLifeSection.First().CenterTimeStamp) > p_Detector.ViolationTimeSec)
                {
                    p_Result.AddRange(CreateResult(p_Detector, EventLifeSection, p_Mlp, false, p_LiveProcessor, p_CanRestore));
                }
            }
            p_LifeSection.Clear();
        }
    }
}
