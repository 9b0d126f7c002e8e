/*
 * Turns XML text into a typed object. ParseXML trims the input and writes it into a rewound memory
 * stream through ToStream. XmlSerializer then reads it with ConformanceLevel.Auto, and errors
 * propagate to the caller.
 */
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using ZenviLorManaged.Meta;
using ZenviLorManaged.Parser.HIK;
using DaltaDor.LogWriter;
using DaltaDor.Meta.Descriptor;

namespace ZenviLorManaged.Parser
{
    public static class MetaParser
    {
        #region Utils

        public static Stream ToStream(string p_Data)
        {
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            writer.Write(p_Data);
            writer.Flush();
            // Rewinding lets the reader start at the first written byte.
            stream.Position = 0;
            return stream;
        }
        #endregion

        public static T ParseXML<T>(string p_Data) where T : class
        {
            var reader = XmlReader.Create(ToStream(p_Data.Trim()), new XmlReaderSettings() { ConformanceLevel = ConformanceLevel.Auto });

            var serializer = new XmlSerializer(typeof(T));
            return serializer.Deserialize(reader) as T;
        }
    }
}
