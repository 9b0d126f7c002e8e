/*
 * Stores an ordered list of named, typed values and converts it to and from a compact binary
 * record format. Write* methods append named items and Add* methods append unnamed ones. Each
 * append adds its encoded byte count to a running total, which GetSize turns into the exact buffer
 * length that WriteToBytes fills. Each record holds a type flag byte, a name length byte, the
 * Latin-1 name, a 32-bit payload length and the payload; a zero byte ends the list, and nested
 * containers recurse. LoadFromBytes and LoadFromFile parse the format back through the same Write*
 * methods, so loading appends to whatever Items already holds.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace DaltaDor.RCData
{
    public sealed class RCData
    {
        /// <summary>
        /// Running total of the header and payload bytes of every item: for each item, its payload
        /// size plus the name length plus 6, which covers the flag byte, the name length byte and
        /// the 4-byte length field.
        /// </summary>
        private int size = 0;
        /// <summary>
        /// Counts raw items, added through WriteRawData or read through WriteRawDataFromStream. Each
        /// one is written with one extra zero byte before its data, which GetSize adds back.
        /// </summary>
        private int rawOptionsSize = 0;
        /// <summary>
        /// The list is public through its getter, but adding or removing items through it directly
        /// bypasses size and rawOptionsSize, so GetSize and the WriteToBytes buffer no longer match
        /// its contents.
        /// </summary>
        public List<RCDataItem> Items { get; private set; }
        public RCData()
        {
            Items = new List<RCDataItem>();
        }
        /// <summary>
        /// Loads straight from a file. A missing, empty or unreadable file leaves Items empty.
        /// </summary>
        public RCData(string fileName) : this()
        {
            LoadFromFile(fileName);
        }
        /// <summary>
        /// Releases nested item contents before clearing the list and its byte counts.
        /// </summary>
        public void Release()
        {
            // Each item's RcItem.Release runs before the list is emptied, because afterwards the
            // items are no longer reachable from here.
            for (int i = 0; i < Items.Count; i++)
                Items[i].RcItem.Release();
            Items.Clear();
            // Both counters return to zero, so GetSize reports 1, the lone terminator byte, for
            // the emptied container.
            size = 0;
            rawOptionsSize = 0;
        }
        public int GetCount()
        {
            return Items.Count;
        }
        #region Write
        public void WriteInteger(String Name, int Value)
        {
            RCDataItem rcitem = new RCDataItem();
            rcitem.RcItem.SetAsInt(Value);
            rcitem.RcName = Name;
            Items.Add(rcitem);
            // Example: a 5-character name with a payload size of 4 adds 4 + 5 + 6 = 15 bytes.
            // Name.Length equals the encoded byte count only because names are written as
            // ISO-8859-1, one byte per character.
            size += rcitem.RcItem.size + (Name.Length + 6);
        }
        public void WriteLong(String Name, long Value)
        {
            RCDataItem rcitem = new RCDataItem();
            rcitem.RcItem.SetAsLong(Value);
            rcitem.RcName = Name;
            Items.Add(rcitem);
            size += rcitem.RcItem.size + (Name.Length + 6);
        }
        public void WriteDouble(String Name, double Value)
        {
            RCDataItem rcitem = new RCDataItem();
            rcitem.RcItem.SetAsDouble(Value);
            rcitem.RcName = Name;
            Items.Add(rcitem);
            size += rcitem.RcItem.size + (Name.Length + 6);
        }
        public void WriteString(String Name, String Value)
        {
            RCDataItem rcitem = new RCDataItem();
            rcitem.RcItem.SetAsString(Value);
            rcitem.RcName = Name;
            Items.Add(rcitem);
            size += rcitem.RcItem.size + (Name.Length + 6);
        }

        public void WriteGUID(String Name, Guid Value)
        {
            RCDataItem rcitem = new RCDataItem();
            rcitem.RcItem.SetAsGUID(Value);
            rcitem.RcName = Name;
            Items.Add(rcitem);
            size += rcitem.RcItem.size + (Name.Length + 6);
        }

        public void WriteGUIDBytes(String Name, byte[] Value)
        {
            RCDataItem rcitem = new RCDataItem();
            rcitem.RcItem.SetAsGUID(Value);
            rcitem.RcName = Name;
            Items.Add(rcitem);
            size += rcitem.RcItem.size + (Name.Length + 6);
        }
        public void WriteBoolean(String Name, bool Value)
        {
            RCDataItem rcitem = new RCDataItem();
            rcitem.RcItem.SetAsBoolean(Value);
            rcitem.RcName = Name;
            Items.Add(rcitem);
            size += rcitem.RcItem.size + (Name.Length + 6);
        }
        public void WriteRCData(String Name, RCData Value)
        {
            RCDataItem rcitem = new RCDataItem();
            rcitem.RcItem.SetAsRCData(Value);
            rcitem.RcName = Name;
            Items.Add(rcitem);
            size += rcitem.RcItem.size + (Name.Length + 6);
        }
        /// <summary>
        /// Counts toward rawOptionsSize, as WriteRawDataFromStream does, matching the extra zero
        /// byte written before raw data.
        /// </summary>
        public void WriteRawData(String Name, byte[] Value)
        {
            RCDataItem rcitem = new RCDataItem();
            rcitem.RcItem.SetAsRawData(Value);
            rcitem.RcName = Name;
            Items.Add(rcitem);
            size += rcitem.RcItem.size + (Name.Length + 6);
            rawOptionsSize++;
        }
        /// <summary>
        /// Hands stream and length to SetAsRawDataFromStream. The loaders call this with the reader
        /// positioned just past an 'X' record's zero prefix, and with length already reduced by
        /// that prefix.
        /// </summary>
        public void WriteRawDataFromStream(String Name, BinaryReader stream, int length)
        {
            RCDataItem rcitem = new RCDataItem();
            rcitem.RcItem.SetAsRawDataFromStream(stream, length);
            rcitem.RcName = Name;
            Items.Add(rcitem);
            size += rcitem.RcItem.size + (Name.Length + 6);
            rawOptionsSize++;
        }
        public void WriteUTCTime(String Name, long Value)
        {
            RCDataItem rcitem = new RCDataItem();
            rcitem.RcItem.SetAsUTCTime(Value);
            rcitem.RcName = Name;
            Items.Add(rcitem);
            size += rcitem.RcItem.size + (Name.Length + 6);
        }
        /// <summary>
        /// Converts the date with RCUTCTime.utcFromDate, the same conversion WriteObject applies to
        /// DateTime values, and stores the resulting long.
        /// </summary>
        public void WriteUTCTime(String Name, DateTime Value)
        {
            RCDataItem rcitem = new RCDataItem();
            rcitem.RcItem.SetAsUTCTime(RCUTCTime.utcFromDate(Value));
            rcitem.RcName = Name;
            Items.Add(rcitem);
            size += rcitem.RcItem.size + (Name.Length + 6);
        }

        /// <summary>
        /// Dispatches on the value's runtime type to the matching Write* method. A null value
        /// throws on GetType, and types not listed here, including RCData and byte arrays, add no
        /// item and raise no error.
        /// </summary>
        public void WriteObject(String Name, object ObjectToWrite)
        {
            Type t = ObjectToWrite.GetType();
            // Int16 is widened to Int32 by Convert.ToInt32, so it reads back through ReadInteger.
            if (t == typeof(Int16) || t == typeof(Int32))
            {
                WriteInteger(Name, Convert.ToInt32(ObjectToWrite));
                return;
            }
            if (t == typeof(Int64) || t == typeof(UInt64))
            {
                // The unchecked cast reinterprets UInt64 bit for bit: UInt64.MaxValue is stored as
                // -1, and 2^63 is stored as Int64.MinValue.
                WriteLong(Name, t == typeof(UInt64) ? unchecked((long)(ulong)ObjectToWrite) : (long)ObjectToWrite);
                return;
            }
            if (t == typeof(Double))
            {
                WriteDouble(Name, (Double)ObjectToWrite);
                return;
            }
            if (t == typeof(bool))
            {
                WriteBoolean(Name, (bool)ObjectToWrite);
                return;
            }
            if (t == typeof(string))
            {
                WriteString(Name, (string)ObjectToWrite);
                return;
            }
            if (t == typeof(System.DateTime))
            {
                WriteUTCTime(Name, RCUTCTime.utcFromDate((System.DateTime)ObjectToWrite));
                return;
            }

            if (t == typeof(Guid))
            {
                WriteGUID(Name, (Guid)ObjectToWrite);
                return;
            }

            // The unboxing cast requires the enum's underlying type to be int; for any other
            // underlying type it throws InvalidCastException.
            if (t.IsEnum)
            {
                WriteInteger(Name, (int)ObjectToWrite);
                return;
            }
        }

        /// <summary>
        /// Uses the same dispatch as WriteObject but appends unnamed items, and it also accepts an
        /// RCData as a nested container; SerializeDataList fills list containers this way.
        /// </summary>
        public void AddRCObject(object ObjectToWrite)
        {
            Type t = ObjectToWrite.GetType();
            if (t == typeof(Int16) || t == typeof(Int32))
            {
                AddInteger(Convert.ToInt32(ObjectToWrite));
                return;
            }
            if (t == typeof(Int64) || t == typeof(UInt64))
            {
                AddLong(t == typeof(UInt64) ? unchecked((long)(ulong)ObjectToWrite) : (long)ObjectToWrite);
                return;
            }
            if (t == typeof(Double))
            {
                AddDouble((Double)ObjectToWrite);
                return;
            }
            if (t == typeof(bool))
            {
                AddBoolean((bool)ObjectToWrite);
                return;
            }
            if (t == typeof(string))
            {
                AddString((string)ObjectToWrite);
                return;
            }
            if (t == typeof(System.DateTime))
            {
                AddUTCTime(RCUTCTime.utcFromDate((System.DateTime)ObjectToWrite));
                return;
            }

            if (t == typeof(Guid))
            {
                AddGUID((Guid)ObjectToWrite);
                return;
            }

            if (t.IsEnum)
            {
                AddInteger((int)ObjectToWrite);
                return;
            }

            if( t == typeof(RCData))
            {
                AddRCData((RCData)ObjectToWrite);
                return;
            }
        }

        /// <summary>
        /// Unnamed items count only the 6 header bytes, because the empty name adds none: an
        /// integer with a payload size of 4 adds 10.
        /// </summary>
        public void AddInteger(int Value)
        {
            RCDataItem rcitem = new RCDataItem();
            rcitem.RcItem.SetAsInt(Value);
            rcitem.RcName = "";
            Items.Add(rcitem);
            size += rcitem.RcItem.size + 6;
        }
        public void AddLong(long Value)
        {
            RCDataItem rcitem = new RCDataItem();
            rcitem.RcItem.SetAsLong(Value);
            rcitem.RcName = "";
            Items.Add(rcitem);
            size += rcitem.RcItem.size + 6;
        }
        public void AddDouble(double Value)
        {
            RCDataItem rcitem = new RCDataItem();
            rcitem.RcItem.SetAsDouble(Value);
            rcitem.RcName = "";
            Items.Add(rcitem);
            size += rcitem.RcItem.size + 6;
        }
        public void AddString(String Value)
        {
            RCDataItem rcitem = new RCDataItem();
            rcitem.RcItem.SetAsString(Value);
            rcitem.RcName = "";
            Items.Add(rcitem);
            size += rcitem.RcItem.size + 6;
        }

        public void AddGUID(Guid Value)
        {
            RCDataItem rcitem = new RCDataItem();
            rcitem.RcItem.SetAsGUID(Value);
            rcitem.RcName = "";
            Items.Add(rcitem);
            size += rcitem.RcItem.size + 6;
        }

        public void AddBoolean(bool Value)
        {
            RCDataItem rcitem = new RCDataItem();
            rcitem.RcItem.SetAsBoolean(Value);
            rcitem.RcName = "";
            Items.Add(rcitem);
            size += rcitem.RcItem.size + 6;
        }
        public void AddRCData(RCData Value)
        {
            RCDataItem rcitem = new RCDataItem();
            rcitem.RcItem.SetAsRCData(Value);
            rcitem.RcName = "";
            Items.Add(rcitem);
            size += rcitem.RcItem.size + 6;
        }

        public void AddUTCTime(long Value)
        {
            RCDataItem rcitem = new RCDataItem();
            rcitem.RcItem.SetAsUTCTime(Value);
            rcitem.RcName = "";
            Items.Add(rcitem);
            size += rcitem.RcItem.size + 6;
        }

        #endregion
        #region "Read"
        /// <summary>
        /// Linear scan that returns the first item whose name matches, so with duplicate names the
        /// earliest one wins in every Read* method; unnamed items all share the empty name.
        /// CompareTo is culture-sensitive, and a null Name never matches because CompareTo(null)
        /// returns a positive value.
        /// </summary>
        public int IndexOf(String Name)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                if (Items[i].RcName.CompareTo(Name) == 0)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Calls GetString on every item whatever its stored type, and returns true on the first
        /// value that CompareTo reports as equal.
        /// </summary>
        public bool ContainString(String data)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                String test = GetString(i);
                if (test.CompareTo(data) == 0)
                    return true;
            }
            return false;
        }


        /// <summary>
        /// Each Read* method returns the value through the matching RcItem accessor when the name
        /// is found, and the supplied default otherwise; the accessor is used whatever type the
        /// item actually stores.
        /// </summary>
        public int ReadInteger(String Name, int Default)
        {
            int Res = IndexOf(Name);
            if (Res != -1)
                return Items[Res].RcItem.asInteger;
            return Default;
        }
        public long ReadLong(String Name, long Default)
        {
            int Res = IndexOf(Name);
            if (Res != -1)
                return Items[Res].RcItem.asLong;
            return Default;
        }
        public double ReadDouble(String Name, double Default)
        {
            int Res = IndexOf(Name);
            if (Res != -1)
                return Items[Res].RcItem.asDouble;
            return Default;
        }
        public String ReadString(String Name, String Default)
        {
            int Res = IndexOf(Name);
            if (Res != -1)
                return Items[Res].RcItem.asString;
            return Default;
        }

        public Guid ReadGUID(String Name, Guid Default = default)
        {
            int Res = IndexOf(Name);
            if (Res != -1)
                return Items[Res].RcItem.asGUID;
            return Default;
        }

        public bool ReadBoolean(String Name, bool Default)
        {
            int Res = IndexOf(Name);
            if (Res != -1)
                return Items[Res].RcItem.asBoolean;
            return Default;
        }
        /// <summary>
        /// A missing name yields a new empty container instead of null, so a chained read on the
        /// result returns defaults.
        /// </summary>
        public RCData ReadRCData(String Name)
        {
            int Res = IndexOf(Name);
            if (Res != -1)
                return Items[Res].RcItem.asRCData;
            return new RCData();
        }

        /// <summary>
        /// Returns a fresh RCDataItem when the name is missing, never null.
        /// </summary>
        public RCDataItem ReadRCDataItem(String Name)
        {
            int Res = IndexOf(Name);
            if (Res != -1)
                return Items[Res];
            return new RCDataItem();
        }

        /// <summary>
        /// Unlike the other readers, this one takes no default and returns null when the name is
        /// missing.
        /// </summary>
        public byte[] ReadRawData(string Name)
        {
            int Res = IndexOf(Name);
            if (Res != -1)
                return Items[Res].RcItem.asRawData;
            return null;
        }
        public long ReadUTCTime(string Name, long Default)
        {
            int Res = IndexOf(Name);
            if (Res != -1)
                return Items[Res].RcItem.asUTCTime;
            return Default;
        }
        /// <summary>
        /// Converts the stored long back with RCUTCTime.dateFromUtc and true as its second
        /// argument, the same call DeserializeData uses for DateTime properties.
        /// </summary>
        public DateTime ReadUTCTime(string Name, DateTime Default = default(DateTime))
        {
            int Res = IndexOf(Name);
            if (Res != -1)
                return RCUTCTime.dateFromUtc(Items[Res].RcItem.asUTCTime, true);
            return Default;
        }
        #endregion
        #region "Get"
        /// <summary>
        /// Get* methods index Items directly and throw ArgumentOutOfRangeException for an index
        /// outside 0 to GetCount() - 1.
        /// </summary>
        public int GetInteger(int index)
        {
            return Items[index].RcItem.asInteger;
        }
        public double GetDouble(int index)
        {
            return Items[index].RcItem.asDouble;
        }
        public String GetString(int index)
        {
            return Items[index].RcItem.asString;
        }

        public Guid GetGUID(int index)
        {
            return Items[index].RcItem.asGUID;
        }

        public bool GetBoolean(int index)
        {
            return Items[index].RcItem.asBoolean;
        }
        public RCData GetRCData(int index)
        {
            return Items[index].RcItem.asRCData;
        }
        public RCData GetThis()
        {
            return this;
        }
        public long GetUTCTime(int index)
        {
            return Items[index].RcItem.asUTCTime;
        }
        public String GetName(int index)
        {
            return Items[index].RcName;
        }
        /// <summary>
        /// Gives the exact length of the WriteToBytes output: the item bytes, one terminator byte,
        /// and one zero prefix byte per raw item. Example: a named integer "ab" (4 + 2 + 6 = 12)
        /// plus an unnamed raw item of size 3 (3 + 6 = 9) gives 21 + 1 + 1 = 23.
        /// </summary>
        public int GetSize()
        {
            return size + (1 + rawOptionsSize);
        }
        #endregion
        private int FlipByteOrder(int i)
        {
            return (i & 0xff) + 24 + ((i & 0xff00) + 8 + ((i & 0xff0000) + 8 + (i + 24 & 0xff)));
        }
        private int ReFlipByteOrder(int i)
        {
            return (i & 0xff) + 24 + ((i & 0xff00) + 8 + ((i & 0xff0000) + 8 + (i + 24 & 0xff)));
        }

        /// <summary>
        /// ISO-8859-1 maps each byte to exactly one character, so any byte sequence decodes.
        /// </summary>
        private string DecodeString(byte[] str)
        {
            return Encoding.GetEncoding("iso-8859-1").GetString(str);
        }

        /// <summary>
        /// Each character becomes one byte. Characters above U+00FF cannot be represented and are
        /// replaced by the encoder's fallback, so such names and strings do not round-trip.
        /// </summary>
        private byte[] EncodeString(string str)
        {
            return Encoding.GetEncoding("iso-8859-1").GetBytes(str);
        }
        /// <summary>
        /// Parses records from the reader's current position up to a zero flag byte and appends
        /// them. It leaves the reader just past that terminator, which lets the 'X' branch consume
        /// a raw item's zero prefix as an empty container. 'Q' and 'W' records take the
        /// unknown-flag path and are skipped by their length.
        /// </summary>
        public void LoadFromBytesStream(BinaryReader stream)
        {
            try
            {
                // Any exception, including EndOfStreamException when the data runs out before a
                // zero flag, leaves the loop through the catch below and keeps the items already
                // appended.
                while (true)
                {
                    // read header
                    char flag = (char)stream.ReadByte();
                    if (flag == 0)
                        break;
                    // The name length is a single byte, so names run from 0 to 255 bytes. The
                    // 32-bit payload length is read before the flag is examined, so unknown flags
                    // can still be skipped.
                    byte namelength = stream.ReadByte();
                    byte[] namestr = stream.ReadBytes(namelength);
                    string name = DecodeString(namestr);
                    var length = stream.ReadInt32();
                    //process record
                    if (flag == 'B')
                    { // Boolean
                        // Reads a single payload byte and ignores length; a nonzero byte means
                        // true.
                        bool value = stream.ReadBoolean();
                        WriteBoolean(name, value);
                    }
                    else if (flag == '@')
                    { // Data
                        // The nested payload is cut out as its own array and parsed separately, so
                        // parsing it cannot move this reader beyond the declared length.
                        RCData value = new RCData();
                        byte[] b = stream.ReadBytes(length);
                        value.LoadFromBytes(b);
                        WriteRCData(name, value);
                    }
                    else if (flag == 'G')
                    {// GUID
                        // Reads length bytes for the GUID; the Guid constructor throws unless the
                        // array holds exactly 16 bytes, and that ends loading.
                        byte[] guidvalue = new byte[length];
                        stream.Read(guidvalue, 0, length);
                        WriteGUID(name, new Guid(guidvalue));
                    }
                    else if (flag == 'I')
                    {  // Integer
                        int value = stream.ReadInt32();
                        WriteInteger(name, value);
                    }
                    else if (flag == 'F')
                    {  // Double Float
                        Double value = stream.ReadDouble();
                        WriteDouble(name, value);
                    }
                    else if (flag == 'S')
                    {  // String
                        byte[] b = stream.ReadBytes(length);
                        string value = DecodeString(b);
                        WriteString(name, value);
                    }
                    else if (flag == 'X')
                    {  // Raw Data
                        // The raw payload begins with a zero byte. Parsing it as a container stops
                        // at once and gives an empty RCData whose GetSize is 1; subtracting that
                        // leaves the data length. Example: a record length of 11 means the next 10
                        // bytes are raw data.
                        RCData sizeItem = new RCData();
                        sizeItem.LoadFromBytesStream(stream);

                        WriteRawDataFromStream(name, stream, length - sizeItem.GetSize());
                    }
                    else if (flag == 'T')
                    {  // UTC Time
                        // The 8 bytes are assembled least significant first, because the loop
                        // starts from the last byte: 01 00 00 00 00 00 00 00 gives 1.
                        byte[] data = stream.ReadBytes(8);
                        long value = 0;
                        for (var i = 0; i < data.Length; ++i)
                        {
                            value = (value << 8) + (data[data.Length - i - 1] & 0xFF);
                        }
                        WriteUTCTime(name, value);
                    }
                    else
                    {
                        // Unknown flags are skipped by their declared length, so parsing stays
                        // aligned with the next record.
                        stream.ReadBytes(length);
                    }
                }
            }
            catch (Exception)
            {
                // swallow 
            }
        }
        /// <summary>
        /// Runs the same record parser as LoadFromBytesStream over a MemoryStream wrapping data,
        /// and also handles 'Q' (64-bit integer) and 'W' (UTF-16 string) records. Parsing ends at
        /// the first zero flag or the first exception and keeps what was read.
        /// </summary>
        public void LoadFromBytes(Byte[] data)
        {
            System.IO.BinaryReader stream = new BinaryReader(new MemoryStream(data));
            try
            {
                while (true)
                {
                    // read header
                    char flag = (char)stream.ReadByte();
                    if (flag == 0)
                        break;
                    byte namelength = stream.ReadByte();
                    byte[] namestr = stream.ReadBytes(namelength);
                    string name = DecodeString(namestr);
                    var length = stream.ReadInt32();
                    //process record
                    if (flag == 'B')
                    { // Boolean
                        bool value = stream.ReadBoolean();
                        WriteBoolean(name, value);
                    }
                    else if (flag == '@')
                    { // Data
                        RCData value = new RCData();
                        byte[] b = stream.ReadBytes(length);
                        value.LoadFromBytes(b);
                        WriteRCData(name, value);
                    }
                    else if (flag == 'G')
                    {// GUID
                        // Guid(byte[]) throws unless exactly 16 bytes were read, and the catch
                        // below then ends loading.
                        Guid value = new Guid(stream.ReadBytes(length));
                        WriteGUID(name, value);
                    }
                    else if (flag == 'I')
                    {  // Integer
                        int value = stream.ReadInt32();
                        WriteInteger(name, value);
                    }
                    else if (flag == 'Q')
                    {  // Integer64
                        // BinaryReader reads the 8 bytes as little-endian.
                        Int64 value = stream.ReadInt64();
                        WriteLong(name, value);
                    }
                    else if (flag == 'F')
                    {  // Double Float
                        Double value = stream.ReadDouble();
                        WriteDouble(name, value);
                    }
                    else if (flag == 'S')
                    {  // String
                        byte[] b = stream.ReadBytes(length);
                        string value = DecodeString(b);
                        WriteString(name, value);
                    }
                    else if (flag == 'W')
                    {  // String unicode
                        // Encoding.Unicode decodes UTF-16 little-endian; the text is then stored
                        // through WriteString, as in the 'S' branch.
                        byte[] b = stream.ReadBytes(length);
                        string value = System.Text.Encoding.Unicode.GetString(b);
                        WriteString(name, value);
                    }
                    else if (flag == 'X')
                    {  // Raw Data
                        RCData sizeItem = new RCData();
                        sizeItem.LoadFromBytesStream(stream);

                        WriteRawDataFromStream(name, stream, length - sizeItem.GetSize());
                    }
                    else if (flag == 'T')
                    {  // UTC Time
                        byte[] timeData = stream.ReadBytes(8);
                        long value = 0;
                        for (var i = 0; i < timeData.Length; ++i)
                        {
                            value = (value << 8) + (timeData[timeData.Length - i - 1] & 0xFF);
                        }
                        WriteUTCTime(name, value);
                    }
                    else
                    {
                        stream.ReadBytes(length);
                    }
                }
            }
            catch (Exception)
            {
                // swallow 
            }
        }

        /// <summary>
        /// Copies the whole block at p_Index and returns the index just past it; Buffer.BlockCopy
        /// throws ArgumentException if the block would pass the end of the array.
        /// </summary>
        public int WriteByteBlock(byte[] p_SerializedArray, int p_Index, byte[] p_Value)
        {
            Buffer.BlockCopy(p_Value, 0, p_SerializedArray, p_Index, p_Value.Length);
            return p_Index + p_Value.Length;
        }
        public int WriteByteByte(byte[] p_SerializedArray, int p_Index, byte p_Value)
        {
            p_SerializedArray[p_Index] = p_Value;
            p_Index += 1;
            return p_Index;
        }

        /// <summary>
        /// Stores the int through a pointer in the machine's native byte order and returns the
        /// index just past the 4 bytes.
        /// </summary>
        public unsafe int WriteByteInt32(byte[] p_SerializedArray, int index, int value)
        {
            fixed (byte* pArray = &p_SerializedArray[index])
            {
                *((int*)pArray) = value;
            }
            return index + 4;
        }

        /// <summary>
        /// Works like WriteByteInt32 for 8-byte values; WriteToBytes uses it for both long and UTC
        /// time payloads.
        /// </summary>
        public unsafe int WriteByteLong(byte[] p_SerializedArray, int p_Index, long p_Value)
        {
            fixed (byte* pArray = &p_SerializedArray[p_Index])
            {
                *((long*)pArray) = p_Value;
            }
            return p_Index + 8;
        }

        public unsafe int WriteByteDouble(byte[] p_SerializedArray, int p_Index, double p_Value)
        {
            fixed (byte* pArray = &p_SerializedArray[p_Index])
            {
                *((double*)pArray) = p_Value;
            }
            return p_Index + 8;
        }

        /// <summary>
        /// Builds the output in one buffer of GetSize() bytes, which counts the final zero
        /// terminator and the zero prefix of each raw item. A failing item is logged and the loop
        /// moves on to the next item from where the failing one began.
        /// </summary>
        public byte[] WriteToBytes()
        {
            // The buffer is sized once from GetSize, so the running size must equal the bytes each
            // item writes below.
            byte[] serializedArray = new byte[GetSize()];
            int index = 0;

            byte boolTrue = 1;
            byte boolFalse = 0;

            for (int i = 0; i < Items.Count; ++i)
            {
                RCDataItem rcitem = Items[i];
                string rcname = rcitem.RcName;

                RCItem rcvalue = rcitem.RcItem;
                int start = index;
                try //foreach encodable item
                {    //@, B, F, G, I, Q, S, T, W, X

                    index = WriteByteByte(serializedArray, index, (byte)rcvalue.typeflag);
                    // The name length is cast to a byte, so only names of up to 255 characters
                    // keep a correct length prefix.
                    index = WriteByteByte(serializedArray, index, (byte)rcname.Length);

                    index = WriteByteBlock(serializedArray, index, EncodeString(rcname));
                    // For raw items, the length field also counts the zero prefix byte, which the
                    // readers subtract again.
                    int itemsize = rcvalue.size;
                    if (rcvalue.type == RCItemType.rcRaw)
                        itemsize++;
                    index = WriteByteInt32(serializedArray, index, itemsize);

                    if (rcvalue.type == RCItemType.rcBoolean)
                    {
                        // Booleans are written as one byte, 1 or 0.
                        serializedArray[index] = rcvalue.asBoolean ? boolTrue : boolFalse;
                        index++;
                    }
                    else
                    {
                        if (rcvalue.type == RCItemType.rcData)
                        {
                            // The nested container is serialized recursively, including its own
                            // terminator, and copied in as the payload.
                            byte[] ByteData = rcvalue.asRCData.WriteToBytes();
                            index = WriteByteBlock(serializedArray, index, ByteData);
                        }
                        else
                        {
                            if (rcvalue.type == RCItemType.rcGUIDByte)
                            {
                                index = WriteByteBlock(serializedArray, index, rcvalue.asGUIDBytes);
                            }
                            else if (rcvalue.type == RCItemType.rcGUID)
                            {
                                index = WriteByteBlock(serializedArray, index, rcvalue.asGUID.ToByteArray());
                            }
                            else if (rcvalue.type == RCItemType.rcInteger)
                            {
                                index = WriteByteInt32(serializedArray, index, rcvalue.asInteger);
                            }
                            else if (rcvalue.type == RCItemType.rcLong)
                            {
                                index = WriteByteLong(serializedArray, index, rcvalue.asLong);
                            }
                            else if (rcvalue.type == RCItemType.rcUTCTime)
                            {
                                index = WriteByteLong(serializedArray, index, rcvalue.asUTCTime);
                            }
                            else if (rcvalue.type == RCItemType.rcDouble)
                            {
                                index = WriteByteDouble(serializedArray, index, rcvalue.asDouble);
                            }
                            else if (rcvalue.type == RCItemType.rcString)
                            {
                                index = WriteByteBlock(serializedArray, index, EncodeString(rcvalue.asString));
                            }
                            else if (rcvalue.type == RCItemType.rcRaw)
                            {
                                // This zero prefix is what the readers parse as an empty container
                                // before the raw bytes.
                                index = WriteByteByte(serializedArray, index, 0);
                                index = WriteByteBlock(serializedArray, index, rcvalue.asRawData);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    index = start;
                    LogWriter.Logger.WriteLog(ex, "Error in WriteToBytes()");
                }
            }


            // Terminating zero byte, the one counted by the 1 in GetSize.
            index = WriteByteByte(serializedArray, index, 0);

            return serializedArray;
        }

        /// <summary>
        /// Stream-based writer using the same record layout as WriteToBytes, with the output
        /// growing as needed. A failing item is logged and its partially written record is cut
        /// from the output.
        /// </summary>
        public byte[] SaveToBytes()
        {
            // Starts with 10240 bytes of capacity; the MemoryStream grows beyond that as needed.
            MemoryStream memoryStream = new MemoryStream(10240);
            BinaryWriter stream = new BinaryWriter(memoryStream);
            for (int i = 0; i < Items.Count; ++i)
            {
                RCDataItem rcitem = Items[i];
                string rcname = rcitem.RcName;

                RCItem rcvalue = rcitem.RcItem;
                long start = memoryStream.Position;
                try //foreach encodable item
                {    //@, B, F, G, I, Q, S, T, W, X

                    stream.Write((byte)rcvalue.typeflag);

                    stream.Write((byte)rcname.Length);

                    stream.Write(EncodeString(rcname));

                    int itemsize = rcvalue.size;
                    if (rcvalue.type == RCItemType.rcRaw)
                        itemsize++;
                    stream.Write(itemsize);

                    if (rcvalue.type == RCItemType.rcBoolean)
                    {
                        stream.Write(rcvalue.asBoolean);
                    }
                    else if (rcvalue.type == RCItemType.rcData)
                    {
                        // Writes the first rcvalue.size bytes of the nested container's own
                        // SaveToBytes output.
                        stream.Write(rcvalue.asRCData.SaveToBytes(), 0, rcvalue.size);
                    }
                    else if (rcvalue.type == RCItemType.rcGUID)
                    {
                        stream.Write(rcvalue.asGUID.ToByteArray(), 0, 16);
                    }
                    else if (rcvalue.type == RCItemType.rcGUIDByte)
                    {
                        stream.Write(rcvalue.asGUIDBytes, 0, 16);
                    }
                    else if (rcvalue.type == RCItemType.rcInteger)
                    {
                        stream.Write(rcvalue.asInteger);
                    }
                    else if (rcvalue.type == RCItemType.rcLong)
                    {
                        stream.Write(rcvalue.asLong);
                    }
                    else if (rcvalue.type == RCItemType.rcUTCTime)
                    {
                        stream.Write(rcvalue.asUTCTime);
                    }
                    else if (rcvalue.type == RCItemType.rcDouble)
                    {
                        stream.Write(rcvalue.asDouble);
                    }
                    else if (rcvalue.type == RCItemType.rcString)
                    {
                        stream.Write(EncodeString(rcvalue.asString));
                    }
                    else if (rcvalue.type == RCItemType.rcRaw)
                    {
                        stream.Write((byte)0);
                        stream.Write(rcvalue.asRawData, 0, rcvalue.size);
                    }
                }
                catch (Exception ex)
                {
                    memoryStream.SetLength(start);
                    LogWriter.Logger.WriteLog(ex, "Error in SaveToBytes()");
                }
            }

            // The terminator write and the flush are guarded separately, so a failure here still
            // returns whatever the MemoryStream already holds.
            try
            {
                stream.Write((byte)0);
                stream.Flush();
            }
            catch (Exception)
            {
                // swallow if write fails at this point ...
            }
            // ToArray returns only the bytes written, not the unused capacity.
            return memoryStream.ToArray();
        }

        /// <summary>
        /// WriteToBytes always returns at least the terminator byte, so the file is written even
        /// for an empty container; any failure is logged rather than thrown.
        /// </summary>
        public void SaveToFile(String fileName)
        {
            try
            {
                byte[] data = WriteToBytes();
                if ((data != null) && (data.Length > 0))
                {
                    File.WriteAllBytes(fileName, data);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Logger.WriteLog(ex, "[RCData] SaveToFile");
            }

        }


        /// <summary>
        /// Parses the whole file with LoadFromBytes and appends to the current Items. A missing or
        /// empty file is skipped without logging, and read errors are logged.
        /// </summary>
        public void LoadFromFile(string fileName)
        {
            if (!File.Exists(fileName))
                return;
            try
            {
                byte[] fileData = File.ReadAllBytes(fileName);
                if ((fileData != null) && (fileData.Length > 0))
                {
                    LoadFromBytes(fileData);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Logger.WriteLog(ex, "[RCData] LoadFromFile");
            }
        }
    }
}
