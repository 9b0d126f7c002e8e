/*
 * Finds area violations for each life of a selected type. The steps where the life's track crosses
 * the detector Mask are merged into the life. Each crossing that leads to the forbidden side is
 * timed until the next crossing or, for the last one, until the life's recorded end. A crossing
 * held longer than ViolationTimeSec yields results from CreateResult. These are built over the
 * stored path that GetCrossLine collects from the life's MetaLifePointer in the cache.
 */
using ZenviLorManaged.Meta;using System.Collections.Generic;using System.Linq;

namespace ZenviLorManaged.Calculator
{
    public class AreaProcessor : BaseProcessor
    {
        public AreaProcessor() { }

        public override List<DetectorResultElement> Calculate(BaseDetector p_Detector, List<MetaLife> p_LifeToCheck, MetaCache p_Cache, bool p_IsLiveProcessor)
        {
            var detector = (AreaDetector)p_Detector;

            p_LifeToCheck = DropUnselectedType(detector, p_LifeToCheck);

            List<DetectorResultElement> results = new List<DetectorResultElement>();

            if (p_LifeToCheck != null && p_LifeToCheck.Count > 0)
            {
                foreach (var iLife in p_LifeToCheck)
                {
                    var intersects = MetaGeometry.CalculatePolygonIntersect(detector.Mask, iLife, true);

                    if (intersects.Count > 0)
                    {
                        // Crossing steps are merged into LifeCycle and reordered by time, and
                        // intersects is sorted the same way, so the index lookups below see
                        // crossings in time order.
                        iLife.AddLifeSteps(intersects, true, false);
                        iLife.ReOrderByTimeStamp();
                        intersects = intersects.OrderBy(l => l.CenterTimeStamp).ToList();

                        // ToOutside makes Outside the forbidden side; every other direction value
                        // makes Inside forbidden.
                        var forbiddenDir = detector.ForbiddenAreaDirection == AreaDirection.ToOutside ? PointLocation.Outside : PointLocation.Inside;

                        var mlp = iLife.GetMetaLifePointer(p_Cache);

                        // For live processing, a step at the last element's NextPoint and
                        // NextTimeStamp is appended, so the loop below also judges the movement
                        // after the newest element.
                        if (p_IsLiveProcessor && iLife.LifeCycle.Count > 0 && iLife.LifeCycle[iLife.LifeCycle.Count - 1].NextPoint != null)
                        {
                            var last = iLife.LifeCycle[iLife.LifeCycle.Count - 1];
                            iLife.AddLifeStep(new MetaElement() { Center = last.NextPoint, CenterTimeStamp = last.NextTimeStamp });
                        }


                        for (var i = 0; i < iLife.LifeCycle.Count; i++)
                        {
                            var iElement = iLife.LifeCycle[i];

                            if (intersects.Contains(iElement))
                            {
                                var tstPoint = iElement.NextPoint;

                                // When the following step is also a crossing, the midpoint between
                                // this center and NextPoint is tested instead; the not-last check
                                // keeps i + 1 in range.
                                if (iLife.LifeCycle[iLife.LifeCycle.Count - 1] != iElement && intersects.Contains(iLife.LifeCycle[i + 1]))
                                {
                                    tstPoint = MetaGeometry.Midpoint(iElement.Center, tstPoint);
                                }

                                if (MetaGeometry.PointInPolygon(tstPoint, detector.Mask) == forbiddenDir)
                                {
                                    // The last crossing has no partner, so the time until
                                    // DateOfDeathOfLifeCycle is measured instead; no result is
                                    // made when the pointer is null.
                                    if (iElement.Equals(intersects[intersects.Count - 1]))
                                    {
                                        if ((mlp != null) && MetaGeometry.CalculateAbsTimeSec(iElement.CenterTimeStamp, mlp.DateOfDeathOfLifeCycle) > detector.ViolationTimeSec)
                                        {
                                            var cross = GetCrossLine(mlp, iElement, null);
                                            results.AddRange(CreateResult(p_Detector, cross, mlp, false, p_IsLiveProcessor, false));
                                        }
                                    }
                                    else
                                    {
                                        // This element is not the last crossing here, so IndexOf +
                                        // 1 stays inside the list.
                                        var crossNext = intersects[intersects.IndexOf(iElement) + 1];

                                        if ((mlp != null) && MetaGeometry.CalculateAbsTimeSec(iElement.CenterTimeStamp, crossNext.CenterTimeStamp) > detector.ViolationTimeSec)
                                        {
                                            var cross = GetCrossLine(mlp, iElement, crossNext);
                                            results.AddRange(CreateResult(p_Detector, cross, mlp, false, p_IsLiveProcessor, true));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Builds the path for a result. It starts with iCross, then, from the first stored pointer
        /// whose Center equals iCross.NextPoint, adds a copy of each pointer via CreateFrom. It
        /// ends by adding nextCross at the pointer matching nextCross's PrePoint; with nextCross
        /// null it runs to the last pointer.
        /// </summary>
        private static List<MetaElement> GetCrossLine(MetaLifePointer mlp, MetaElement iCross, MetaElement nextCross)
        {
            List<MetaElement> line = new List<MetaElement>() { iCross };
            bool crossFound = false;
            foreach (var item in mlp.MetaPointers)
            {
                if (!crossFound && iCross.NextPoint.Equals(item.Center))
                    crossFound = true;

                if (crossFound)
                    line.Add(iCross.CreateFrom(item.Center, item.TimeStamp));

                if (nextCross != null && nextCross.PrePoint.Equals(item.Center))
                {
                    line.Add(nextCross);
                    break;
                }
            }
            return line;
        }
    }
}
