/*
 * Describes an area detector: a Mask polygon and a ForbiddenAreaDirection, both bound through
 * RCDataNameAttr names, with AreaProcessor as its calculator; AreaLiveDetector adds nothing of its
 * own.
 */
using System.Collections.Generic;

using DaltaDor.RCData;

using ZenviLorManaged.Meta;

namespace ZenviLorManaged.Calculator
{
    public class AreaDetector : BaseDetector
    {
        [RCDataNameAttr("Mask")]
        public List<SPoint> Mask { get; set; }

        [RCDataNameAttr("ForbiddenAreaDirection")]
        public AreaDirection ForbiddenAreaDirection { get; set; }

        public override List<SPoint> GetDetectorLocations()
        {
            return BaseProcessor.CalculateLocation(Mask, false, true);
        }

        public override BaseProcessor GetCalculator()
        {
            return new AreaProcessor();
        }

        public override List<SPoint> GetDetectorPolygon()
        {
            // Hands back the Mask list itself, so a caller that edits the result edits the
            // detector.
            return Mask;
        }
    }

    public class AreaLiveDetector : AreaDetector
    {
    }
}
