using System;
using System.Collections.Generic;
using System.Globalization;

namespace Ace.Messages
{
    /// <summary>
    /// A message as a bag of properties keyed by name and index. No schema applies: any property
    /// may be set, and the wire carries each value with its type.
    /// </summary>
    internal sealed class Message : IMessage, IMessageBuilder
    {
        private readonly Dictionary<(string, int), object> properties = new Dictionary<(string, int), object>();

        internal Message(IMessageFactory factory, string name)
        {
            this.Factory = factory;
            this.Info = string.IsNullOrEmpty(name) ? null : new MessageInfo(name);
            this.Valid = true;
        }

        public MessageInfo Info { get; }
        public bool Valid { get; internal set; }
        public int Count { get; private set; }
        public IMessageFactory Factory { get; }

        /// <summary>
        /// Name, index and value of every property, for the wire.
        /// </summary>
        internal IReadOnlyDictionary<(string, int), object> Properties
        {
            get { return properties; }
        }

        public void SetProperty(string name, int index, object value)
        {
            properties[(name, index)] = value;
            Count = Math.Max(Count, index);
        }

        public void SetProperty(string name, object value)
        {
            SetProperty(name, 0, value);
        }

        public object GetProperty(string name, int index, Type type)
        {
            return Convert(GetProperty(name, index), type);
        }

        public object GetProperty(string name, Type type)
        {
            return GetProperty(name, 0, type);
        }

        public object GetProperty(string name, int index)
        {
            properties.TryGetValue((name, index), out object value);
            return value;
        }

        public PropertyStatus GetPropertyStatus(string name, int index)
        {
            if (!properties.TryGetValue((name, index), out object value))
            {
                return PropertyStatus.Missing;
            }
            return value == null ? PropertyStatus.Null : PropertyStatus.Ok;
        }

        public PropertyStatus GetPropertyStatus(string name)
        {
            return GetPropertyStatus(name, 0);
        }

        /// <summary>
        /// Converts between the simple types (int, short, byte, bool, string, DateTime ...) with
        /// the invariant culture; a byte[] only converts to itself.
        /// </summary>
        internal static object Convert(object value, Type type)
        {
            if (value == null || type == null || type.IsInstanceOfType(value))
            {
                return value;
            }
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
