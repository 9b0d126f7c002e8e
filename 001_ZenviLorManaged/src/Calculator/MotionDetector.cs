/*
 * Motion detector settings: a Mask polygon of SPoint, read under the RCData name "Mask". It
 * supplies a MotionProcessor, returns the mask as its polygon and derives its locations through
 * BaseProcessor.CalculateLocation.
 */
using DaltaDor.RCData;
using ZenviLorManaged.Meta;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ZenviLorManaged.Calculator
{
    public class MotionDetector : BaseDetector
    {
        #region Const
        
        #endregion

        #region Members
      
        #endregion

        #region Properties

        [RCDataNameAttr("Mask")]
        public List<SPoint> Mask { get; set; }

        #endregion

        #region Methods

        public override List<SPoint> GetDetectorLocations()
        {
            return BaseProcessor.CalculateLocation(Mask, true, true);
        }

        public override BaseProcessor GetCalculator()
        {
            return new MotionProcessor();
        }

        public override List<SPoint> GetDetectorPolygon()
        {
            // The mask list itself is returned, not a copy.
            return Mask;
        }

        #endregion
    }
}
