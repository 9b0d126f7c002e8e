/*
 * Describes a direction detector read from RCData fields: a mask polygon, a direction angle in
 * degrees with minus and plus tolerances, and an X/Y location. The shared processing pipeline gets
 * its polygon and computed locations from it, and it hands out a new DirectionProcessor to
 * evaluate it.
 */
using DaltaDor.RCData;
using ZenviLorManaged.Meta;

namespace ZenviLorManaged.Calculator
{
    public class DirectionDetector : BaseDetector
    {
        [RCDataNameAttr("Mask")]
        public List<SPoint> Mask { get; set; }

        [RCDataNameAttr("DirectionAngleDeg")]
        public double DirectionAngle { get; set; }

        [RCDataNameAttr("ToleranceMinusDeg")]
        public double ToleranceMinusAngle { get; set; }

        [RCDataNameAttr("TolerancePlusDeg")]
        public double TolerancePlusAngle { get; set; }

        [RCDataNameAttr("LocationX")]
        public int LocationX { get; set; }
        [RCDataNameAttr("LocationY")]
        public int LocationY { get; set; }

        public SPoint GetDirectionVector()
        {
            // The stored angle is shifted by 90 degrees before conversion, so a DirectionAngle of
            // 0 yields the vector for 90.
            return MetaGeometry.CalculateDirectionVector(DirectionAngle + 90, 250);
        }
        public override List<SPoint> GetDetectorLocations()
        {
            return BaseProcessor.CalculateLocation(Mask, true, true);
        }

        public override BaseProcessor GetCalculator()
        {
            return new DirectionProcessor();
        }

        public override List<SPoint> GetDetectorPolygon()
        {
            return Mask;
        }
    }
    public class DirectionLiveDetector : DirectionDetector
    {

    }
}
