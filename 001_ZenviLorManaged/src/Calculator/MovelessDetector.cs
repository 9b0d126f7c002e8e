/*
 * Moveless detector settings: a Mask polygon and a MovelessTime, read under the RCData names
 * "Mask" and "MovelessTime". It supplies a MovelessProcessor, returns the mask itself as its
 * polygon and derives its locations through BaseProcessor.CalculateLocation. MovelessProcessor
 * adds MovelessTime to ViolationTimeSec for its threshold.
 */
using DaltaDor.RCData;
using ZenviLorManaged.Meta;
using System;
using System.Collections.Generic;

namespace ZenviLorManaged.Calculator
{
    public class MovelessDetector : BaseDetector
    {
        #region Const
        
        #endregion

        #region Members       

        #endregion

        #region Properties

        [RCDataNameAttr("Mask")]
        public List<SPoint> Mask { get; set; }

        [RCDataNameAttr("MovelessTime")]
        public Int32 MovelessTime { get; set; }

        #endregion

        #region Methods
        public override List<SPoint> GetDetectorLocations()
        {
            return BaseProcessor.CalculateLocation(Mask, true, true);
        }

        public override BaseProcessor GetCalculator()
        {
            return new MovelessProcessor();
        }

        public override List<SPoint> GetDetectorPolygon()
        {
            return Mask;
        }

        #endregion
    }
}
