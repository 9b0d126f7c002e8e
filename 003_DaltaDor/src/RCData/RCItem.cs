/*
 * A single tagged value for RCData records. The value lives in the as* field for its kind, while
 * type, the one-character typeflag and size tell which field is valid and how many bytes it takes.
 * Each SetAs method sets all three along with its field but leaves the fields of earlier values in
 * place. asObject reads the value back by typeflag.
 */
using System;
using System.IO;

namespace DaltaDor.RCData
{
    public class RCItem
    {
        #region Types and Classes

        public RCItemType type;
        public double asDouble;
        public char typeflag;
        public int asInteger;
        public long asLong;
        public String asString;
        public Guid asGUID;
        public byte[] asGUIDBytes;
        public Boolean asBoolean;
        public RCData asRCData;
        public byte[] asRawData;
        public long asUTCTime;
        public int size;
        public static Guid NullGUID = new Guid("00000000-0000-0000-0000-000000000000");

        /// <summary>
        /// Flags '1', '2' and 'I' all read asInteger; 'Q' and 'Z' read asLong; 'S' and 'W' read
        /// asString; 'D' and 'T' pass asUTCTime through RCUTCTime.dateFromUtc. Nested records ('@')
        /// and raw bytes ('X') give null here and must be read from asRCData or asRawData.
        /// </summary>
        public Object asObject
        {
            get
            {
                switch (typeflag)
                {
                    case 'B': { return asBoolean; }
                    case '1': { return asInteger; }
                    case '2': { return asInteger; }
                    case 'I': { return asInteger; }
                    case 'Q': { return asLong; }
                    case 'Z': { return asLong; }
                    case 'F': { return asDouble; }
                    case 'D': { return RCUTCTime.dateFromUtc(asUTCTime); }
                    case 'T': { return RCUTCTime.dateFromUtc(asUTCTime); }
                    case 'S': { return asString; }
                    case 'W': { return asString; }
                    case 'G': { return asGUID; }
                    default: { return null; }
                }
            }
        }

        #endregion
        #region Methods

        /// <summary>
        /// Zeroes size, passes Release on to a nested record and drops raw bytes; type, typeflag
        /// and the other values stay set.
        /// </summary>
        public void Release()
        {
            size = 0;

            if (asRCData != null)
            {
                asRCData.Release();
            }
            asRawData = null;
        }

        #region Value Setters - those functions set the value of the RCItem from a certain type

        public void SetAsInt(int Value)
        {
            type = RCItemType.rcInteger;
            size = 4;
            typeflag = 'I';
            asInteger = Value;
        }

        public void SetAsLong(long Value)
        {
            type = RCItemType.rcLong;
            size = 8;
            typeflag = 'Q';
            asLong = Value;
        }

        public void SetAsDouble(double Value)
        {
            type = RCItemType.rcDouble;
            size = 8;
            typeflag = 'F';
            asDouble = Value;
        }

        public void SetAsString(string Value)
        {
            type = RCItemType.rcString;
            // Size counts characters, not encoded bytes, and a null string throws here.
            size = Value.Length;
            typeflag = 'S';
            asString = Value;
        }

        public void SetAsGUID(Guid Value)
        {
            type = RCItemType.rcGUID;
            size = 16;
            typeflag = 'G';
            asGUID = Value;
        }

        /// <summary>
        /// The byte form uses the same 'G' flag as the Guid form and sets asGUID to the same value,
        /// so asObject and ReadGUID return these bytes' Guid.
        /// </summary>
        public void SetAsGUID(byte[] Value)
        {
            type = RCItemType.rcGUIDByte;
            size = 16;
            typeflag = 'G';
            asGUIDBytes = Value;
            // new Guid(byte[]) throws ArgumentException unless the array holds exactly 16 bytes,
            // by which point type, size and asGUIDBytes are already set.
            asGUID = new Guid(Value);
        }

        public void SetAsBoolean(bool Value)
        {
            type = RCItemType.rcBoolean;
            size = 1;
            typeflag = 'B';
            asBoolean = Value;
        }

        public void SetAsRCData(RCData Value)
        {
            type = RCItemType.rcData;
            // The nested record's size is copied at this moment, so later growth of that record
            // does not show in size.
            size = Value.GetSize();
            typeflag = '@';
            asRCData = Value;
        }

        public void SetAsRawData(byte[] Value)
        {
            type = RCItemType.rcRaw;
            // A null array throws here, after type is already set.
            size = Value.Length;
            typeflag = 'X';
            asRawData = Value;
        }

        /// <summary>
        /// Size is the count of bytes read, which a short stream makes less than length. A read
        /// failure clears the value and reaches the caller.
        /// </summary>
        public void SetAsRawDataFromStream(BinaryReader stream, int length)
        {
            type = RCItemType.rcRaw;
            size = length;
            typeflag = 'X';
            try
            {
                asRawData = stream.ReadBytes(length);
                size = asRawData.Length;
            }
            catch (Exception)
            {
                asRawData = null;
                size = 0;
                throw;
            }
        }

        public void SetAsUTCTime(long Value)
        {
            type = RCItemType.rcUTCTime;
            // The count uses RCUTCTime's millisecond scale, which is how asObject turns it into a
            // DateTime.
            size = 8;
            typeflag = 'T';
            asUTCTime = Value;
        }

        #endregion

        #endregion
    }
}
