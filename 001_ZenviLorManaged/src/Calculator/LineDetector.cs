/*
 * Flags objects that cross a configured line in a forbidden direction and then stay beyond a time
 * limit. LineDetector holds the line points and forbidden direction and returns a new
 * LineProcessor. That processor filters the lives by selected type, intersects each life with the
 * lines, and emits one result per qualifying crossing.
 */
using DaltaDor.RCData;
using ZenviLorManaged.Meta;

namespace ZenviLorManaged.Calculator
{
    public class LineProcessor : BaseProcessor
    {
        public override List<DetectorResultElement> Calculate(BaseDetector p_Detector, List<MetaLife> p_LifeToCheck, MetaCache p_Cache, bool p_LiveProcessor)
        {
            LineDetector _LineDetector = (LineDetector)p_Detector;
            // Lives of unselected types are removed first; a null or empty list after filtering
            // gives an empty result.
            p_LifeToCheck = DropUnselectedType(_LineDetector, p_LifeToCheck);
            List<DetectorResultElement> result = new List<DetectorResultElement>();
            if (p_LifeToCheck != null && p_LifeToCheck.Count > 0)
            {
                foreach (MetaLife life in p_LifeToCheck)
                {
                    List<MetaElement> crossDetectorElements = MetaGeometry.CalculatePolygonIntersect(_LineDetector.Lines, life, false);
                    if (crossDetectorElements.Count > 0)
                    {
                        // The pointer is fetched once per life and may be null, which only
                        // prevents the last crossing from being flagged.
                        MetaLifePointer metaLifePointer = life.GetMetaLifePointer(p_Cache);
                        for (int i = 0; i < crossDetectorElements.Count; i++)
                        {
                            MetaElement lineElement = crossDetectorElements[i];
                            // Both matches every crossing, whatever its CrossDirection.
                            if (lineElement.CrossDirection == _LineDetector.ForbiddenLineDirection || _LineDetector.ForbiddenLineDirection == LineDirection.Both)
                            {
                                // A crossing is flagged when the time to the next crossing, or for
                                // the last one the time until the life's end, is strictly greater
                                // than ViolationTimeSec. For example, with a limit of 5 s, a
                                // crossing at 0 s followed by one at 3 s is not flagged, while a
                                // last crossing at 3 s with the end at 10 s is.
                                if ((lineElement == crossDetectorElements.Last() && metaLifePointer != null && MetaGeometry.CalculateAbsTimeSec(lineElement.CenterTimeStamp, metaLifePointer.DateOfDeathOfLifeCycle) > _LineDetector.ViolationTimeSec) ||
                                    (lineElement != crossDetectorElements.Last() && MetaGeometry.CalculateAbsTimeSec(lineElement.CenterTimeStamp, crossDetectorElements[i + 1].CenterTimeStamp) > _LineDetector.ViolationTimeSec))
                                {
                                    // Each flagged crossing produces its own result from a
                                    // single-element list.
                                    result.AddRange(CreateResult(p_Detector, new List<MetaElement>() { lineElement }, metaLifePointer, true, p_LiveProcessor, false));
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }
    }
    public class LineDetector : BaseDetector
    {
        [RCDataNameAttr("Lines")]
        public List<SPoint> Lines { get; set; }


        [RCDataNameAttr("ForbiddenLineDirection")]
        public LineDirection ForbiddenLineDirection { get; set; }

        public override List<SPoint> GetDetectorLocations()
        {
            return BaseProcessor.CalculateLocation(Lines, false, false);
        }

        public override BaseProcessor GetCalculator()
        {
            return new LineProcessor();
        }

        public override List<SPoint> GetDetectorPolygon()
        {
            return Lines;
        }
    }
    public class LineLiveDetector : LineDetector
    {
    }
}
