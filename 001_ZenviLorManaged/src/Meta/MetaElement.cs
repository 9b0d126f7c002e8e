/*
 * Holds one detected object at one moment: target ID, object type and likelihood, a box given by
 * center, width and height, and optional previous and next positions with their times. Points and
 * times are stored as byte arrays for protobuf, and the SPoint and DateTime properties convert
 * through SPoint and SmallTime on every get and set. Region, Vector, Direction and MapLocation are
 * computed from these on demand. A second, key-based form goes through RCData and carries only the
 * ID, center, size, type and moveless time, plus the timestamp when a debugger is attached.
 */
using ProtoBuf;
using DaltaDor.RCData;
using DaltaDor.Meta.Descriptor;
using ZenviLorManaged.Calculator;
using ZenviLorManaged.Utils;
using Debugger = System.Diagnostics.Debugger;

namespace ZenviLorManaged.Meta
{
    /// <summary>
    /// ImplicitFields.None stores only members with a ProtoMember attribute, so MetaID,
    /// CrossDirection and every computed property are left out of protobuf output.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.None)]
    public class MetaElement : RCDataSerializer
    {
        /// <summary>
        /// Neither serializer stores this; the Hanwha parser fills it with the source object ID, so
        /// it does not survive a round trip.
        /// </summary>
        public string MetaID { get; set; }

        [ProtoMember(1)]
        public ulong TargetID { get; set; }
        public string TargetIDString
        {
            get
            {
                // Drops the first 12 characters of the decimal form, so 123456789012345 becomes
                // 345; Remove throws when the ID has fewer than 12 digits.
                return TargetID.ToString().Remove(0, 12);
            }
        }

        [ProtoMember(2)]
        public byte[] CenterTimeStampSmall { get; set; }
        public DateTime CenterTimeStamp
        {
            get
            {
                return SmallTime.GetDate(CenterTimeStampSmall);
            }
            set
            {
                CenterTimeStampSmall = SmallTime.GetArray(value);
            }
        }

        [ProtoMember(3)]
        public byte[] CenterData { get; set; }

        public SPoint Center
        {
            get
            {
                return SPoint.GetPoint(CenterData);
            }
            set
            {
                CenterData = SPoint.GetData(value);
            }
        }
        [ProtoMember(4, DataFormat = DataFormat.TwosComplement)]
        public int Width { get; set; }
        [ProtoMember(5, DataFormat = DataFormat.TwosComplement)]
        public int Height { get; set; }
        public System.Drawing.Rectangle Region
        {
            get
            {
                // Integer division puts the corner at Center minus half the size rounded down:
                // center (100,50), width 21 and height 10 give X 90 and Y 45.
                return new System.Drawing.Rectangle(Center.X - Width / 2, Center.Y - Height / 2, Width, Height);
            }
            set
            {
                // Adding the same halves back restores the center, so (90,45,21,10) returns to
                // (100,50) and a get then set keeps the box unchanged.
                Center = new SPoint(value.Location.X + value.Width / 2, value.Location.Y + value.Height / 2);
                Width = value.Width;
                Height = value.Height;
            }
        }

        [ProtoMember(6)]
        public byte[] NextPointData { get; set; }
        public SPoint NextPoint
        {
            get
            {
                return SPoint.GetPoint(NextPointData);
            }
            set
            {
                NextPointData = SPoint.GetData(value);
            }
        }

        [ProtoMember(7)]
        public byte[] NextTimeStampSmall { get; set; }
        public DateTime NextTimeStamp
        {
            get
            {
                return SmallTime.GetDate(NextTimeStampSmall);
            }
            set
            {
                NextTimeStampSmall = SmallTime.GetArray(value);
            }
        }

        [ProtoMember(8)]
        public byte[] PrePointData { get; set; }
        public SPoint PrePoint
        {
            get
            {
                return SPoint.GetPoint(PrePointData);
            }
            set
            {
                PrePointData = SPoint.GetData(value);
            }
        }


        [ProtoMember(9)]
        public byte[] PreTimeStampSmall { get; set; }
        public DateTime PreTimeStamp
        {
            get
            {
                return SmallTime.GetDate(PreTimeStampSmall);
            }
            set
            {
                PreTimeStampSmall = SmallTime.GetArray(value);
            }
        }

        [ProtoMember(10)]
        public ObjectType MetaType { get; set; }

        [ProtoMember(11)]
        public int Likehood { get; set; }

        [ProtoMember(12)]
        public int MovelessTime { get; set; }

        public string Description { get { return CenterTimeStamp.ToString("yyyy.MM.dd HH:mm:ss.fff"); } }

        /// <summary>
        /// Atan2 takes the X difference first, so the result is in radians from the +Y axis toward
        /// +X: a next point 10 along +Y gives 0, and 10 along +X gives π/2.
        /// </summary>
        public double Direction { get { return Math.Atan2(NextPoint.X - Center.X, NextPoint.Y - Center.Y); } }

        public double Speed { get { return MetaGeometry.CalculateSpeed(Center, CenterTimeStamp, NextPoint, NextTimeStamp); } }

        /// <summary>
        /// Integer division by MetaGeometry.MetaAxisStep maps the center to a grid cell, and
        /// MapLocationName joins the two cell indexes as X_Y.
        /// </summary>
        public SPoint MapLocation { get { return new SPoint(Center.X / MetaGeometry.MetaAxisStep, Center.Y / MetaGeometry.MetaAxisStep); } }
        public string MapLocationName { get { var ret = this.MapLocation; return $"{ret.X}_{ret.Y}"; } }

        public double Angle { get { return MetaGeometry.AngleBetween(0, -100, this.Vector.X, this.Vector.Y); } }

        public SPoint Vector
        {
            get
            {
                if (NextPoint != null)
                    return new SPoint(NextPoint.X - Center.X, NextPoint.Y - Center.Y);
                else
                    return new SPoint(0, 0);
            }
        }

        public LineDirection CrossDirection { get; internal set; }

        public MetaElement()
        {
            TargetID = 0;
            MetaType = ObjectType.UNKNOWN;
        }

        /// <summary>
        /// Makes an element for the same target at another place and time, copying only ID, size
        /// and type. Next and previous points, likelihood, moveless time and MetaID start empty.
        /// </summary>
        public MetaElement CreateFrom(SPoint p_Center, DateTime p_TimeStamp)
        {
            return new MetaElement()
            {
                Center = p_Center,
                CenterTimeStamp = p_TimeStamp,
                TargetID = this.TargetID,
                Width = Width,
                Height = Height,
                MetaType = MetaType
            };
        }

        public static MetaElement GetMockMeta(ulong p_TargetID = 0)
        {
            var ret = new MetaElement()
            {
                Center = new SPoint(1000, 20000),
                Height = 100,
                Width = 142,
                NextPoint = new SPoint(5, 6),
                TargetID = p_TargetID,
                CenterTimeStamp = DateTime.Now
            };
            ret.NextTimeStamp = ret.CenterTimeStamp.AddSeconds(1);
            ret.MetaType = ObjectType.HUMAN;
            return ret;
        }

        public override int GetHashCode()
        {
            return Center?.GetHashCode() ?? 0;
        }

        public override bool Equals(object p_Obj)
        {
            // Only center X and Y are compared, whatever the ID, time or size, and GetHashCode
            // also hashes only the center, so hash-based collections treat elements at the same
            // place as duplicates.
            if (p_Obj is MetaElement)
            {
                var elem = p_Obj as MetaElement;
                return this.Center.X == elem.Center.X && this.Center.Y == elem.Center.Y;
            }
            return false;
        }

        #region Serializer
        public override RCData SerializeData()
        {
            RCData ret = new RCData();
            ret.WriteLong("TargetID", (long)TargetID);
            ret.WriteInteger("CenterX", Center.X);
            ret.WriteInteger("CenterY", Center.Y);
            ret.WriteInteger("Width", Width);
            ret.WriteInteger("Height", Height);
            ret.WriteInteger("MetaType", (int)MetaType);
            ret.WriteInteger("MovelessTime", MovelessTime);

            // The timestamp is written only while a debugger is attached, so normal output carries
            // no time.
            if (Debugger.IsAttached)
            {
                ret.WriteUTCTime("TimeStamp", CenterTimeStamp);
            }
            return ret;
        }
        public override void DeserializeData(RCData p_Data)
        {
            // Each missing key falls back to 0, so absent data gives an element at (0,0) whose
            // type is cast from 0.
            this.TargetID = (ulong)p_Data.ReadLong("TargetID", 0);
            var x = p_Data.ReadInteger("CenterX", 0);
            var y = p_Data.ReadInteger("CenterY", 0);
            this.Center = new SPoint(x, y);
            this.Width = p_Data.ReadInteger("Width", 0);
            this.Height = p_Data.ReadInteger("Height", 0);
            this.MetaType = (ObjectType)p_Data.ReadInteger("MetaType", 0);
            this.MovelessTime = p_Data.ReadInteger("MovelessTime", 0);
            if (Debugger.IsAttached)
            {
                this.CenterTimeStamp = p_Data.ReadUTCTime("TimeStamp", default(DateTime));
            }
        }
        #endregion
    }
}
