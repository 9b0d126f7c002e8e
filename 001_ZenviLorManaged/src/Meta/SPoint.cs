/*
 * Integer 2D point, stored by protobuf as zigzag-encoded fields 1 and 2 and by RCData under the
 * names X and Y. It also has a 4-byte form of two Int16 values, which its hash code uses.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;

using ProtoBuf;

using DaltaDor.RCData;

namespace ZenviLorManaged.Meta
{
    [ProtoContract(ImplicitFields = ImplicitFields.None)]
    public class SPoint : RCDataSerializer, IEquatable<SPoint>
    {
        [RCDataNameAttr("X")]
        [ProtoMember(1, DataFormat = DataFormat.ZigZag)]
        public int X { get; set; }

        [RCDataNameAttr("Y")]
        [ProtoMember(2, DataFormat = DataFormat.ZigZag)]
        public int Y { get; set; }

        public Point NetPoint => new Point(X, Y);

        /// <summary>
        /// Integer division by MetaAxisStep, so the result truncates toward zero.
        /// </summary>
        public Point Maplocation => new Point(X / MetaGeometry.MetaAxisStep, Y / MetaGeometry.MetaAxisStep);

        /// <summary>
        /// Scales by 100 / MetaAxisStep in floating point and truncates, giving a grid 100 times
        /// finer than Maplocation.
        /// </summary>
        public Point Location => new Point((int)(X / (MetaGeometry.MetaAxisStep / 100.0)), (int)(Y / (MetaGeometry.MetaAxisStep / 100.0)));

        public SPoint(int x, int y)
        {
            X = x;
            Y = y;
        }

        internal static SPoint GetPoint(byte[] p_CenterData)
        {
            if (p_CenterData != null && p_CenterData.Length == 4)
            {
                // Reads two Int16 values in the platform's byte order; any length other than 4
                // yields null.
                var x = BitConverter.ToInt16(p_CenterData, 0);
                var y = BitConverter.ToInt16(p_CenterData, 2);

                return new SPoint(x, y);
            }
            return null;
        }

        internal static byte[] GetData(SPoint p_Point)
        {
            if (p_Point != null)
            {
                var x = p_Point.X;
                var y = p_Point.Y;

                // Coordinates are clamped to the Int16 range before packing, e.g. 40000 becomes
                // 32767.
                if (x > Int16.MaxValue)
                    x = Int16.MaxValue;
                else if (x < Int16.MinValue)
                    x = Int16.MinValue;

                if (y > Int16.MaxValue)
                    y = Int16.MaxValue;
                else if (y < Int16.MinValue)
                    y = Int16.MinValue;

                var result = new byte[4];

                BitConverter.GetBytes((Int16)x).CopyTo(result, 0);
                BitConverter.GetBytes((Int16)y).CopyTo(result, 2);

                return result;
            }
            return null;
        }

        public SPoint() { }

        public override string ToString()
        {
            return $"{X}_{Y}";
        }

        #region Compare Stuffs
        public override bool Equals(object p_Obj)
        {
            if (p_Obj is SPoint)
            {
                SPoint b = p_Obj as SPoint;
                return X == b.X && Y == b.Y;
            }
            else
                return false;
        }
        public override int GetHashCode()
        {
            // Packs the clamped X and Y into one int; points beyond the Int16 range can share a
            // hash while Equals still compares the full values.
            return BitConverter.ToInt32(SPoint.GetData(this));
        }

        public bool Equals(SPoint other)
        {
            // A null argument is unequal; two points are equal exactly when both coordinates
            // match.
            return other is not null && X == other.X && Y == other.Y;
        }

        public static SPoint operator -(SPoint a, SPoint b)
        {
            return new SPoint(a.X - b.X, a.Y - b.Y);
        }
        #endregion Compare Stuffs
    }
}
