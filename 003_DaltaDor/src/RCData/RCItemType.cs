/*
 * Tags the kind of value an item holds. The explicit values 0 to 9 keep each number fixed even if
 * members are reordered.
 */
using System.Text.Json.Serialization;

namespace DaltaDor.RCData
{
    public enum RCItemType
    {
        rcInteger = 0,
        rcLong = 1,
        rcDouble = 2,
        rcString = 3,
        rcGUID = 4,
        rcGUIDByte = 5,
        rcBoolean = 6,
        rcData = 7,
        rcRaw = 8,
        rcUTCTime = 9
    }
}
