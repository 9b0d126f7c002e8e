using System;
using System.Collections.Generic;
using System.Linq;


namespace ZenviLorManaged.Utils
{
    /// <summary>
    /// Mappable time format that takes up five bytes, so you can easily store it somewhere.
    /// </summary>
    public static class SmallTime
    {
        public static byte[] GetArray(DateTime value)
        {
            uint time = (uint)((value - Millenium).TotalMilliseconds / 1000d);
            // Drops the last millisecond digit: 0.987 s is stored as 98 and read back as 980 ms.
            byte msec = (byte)((value - Millenium).Milliseconds / 10);
            return new List<byte>(BitConverter.GetBytes(time)) { msec }.ToArray();
        }

        public static DateTime GetDate(byte[] value)
        {
            if (value == null)
            {
                return DateTime.MinValue;
            }
            // Reads the hundredths from the last byte, so the array has to be exactly five bytes
            // long.
            byte msec = value.Last<byte>();
            uint time = BitConverter.ToUInt32(value, 0);
            return Millenium.AddSeconds(time).AddMilliseconds(msec * 10);
        }

        /// <summary>
        /// A datetime value that serves as a basis for calculations (time since the millenium).
        /// </summary>
        public static readonly DateTime Millenium = new DateTime(2000, 1, 1);
    }
}
