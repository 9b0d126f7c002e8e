using System;
using System.Collections.Generic;

namespace Ace
{
    /// <summary>
    /// One panel message: its name and its properties, each addressed by name and index. Index 0
    /// holds the single values; indexes 1 to Count hold the repeated records of a reply.
    /// </summary>
    public interface IMessage
    {
        /// <summary>
        /// The message's name ("device.getConnect", "return.short", "fault", "msg.MONITOR" ...).
        /// </summary>
        MessageInfo Info { get; }

        /// <summary>
        /// False when a received message could not be read to its end; the properties read before
        /// that point are kept.
        /// </summary>
        bool Valid { get; }

        /// <summary>
        /// The number of repeated records, that is the highest property index in use.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// The factory that made the message.
        /// </summary>
        IMessageFactory Factory { get; }

        void SetProperty(string name, int index, object value);
        void SetProperty(string name, object value);

        /// <summary>
        /// Returns the value converted and boxed as exactly the given type, or null when the
        /// property is missing or null.
        /// </summary>
        object GetProperty(string name, int index, Type type);
        object GetProperty(string name, Type type);

        /// <summary>
        /// Returns the raw value, or null when the property is missing or null.
        /// </summary>
        object GetProperty(string name, int index);

        PropertyStatus GetPropertyStatus(string name, int index);
        PropertyStatus GetPropertyStatus(string name);
    }

    public enum PropertyStatus
    {
        /// <summary>
        /// The property was never set.
        /// </summary>
        Missing,
        /// <summary>
        /// The property is present and null.
        /// </summary>
        Null,
        /// <summary>
        /// The property is present with a value.
        /// </summary>
        Ok,
        /// <summary>
        /// The driver leaves the property out of the message; the plain driver here disables none.
        /// </summary>
        Disabled,
    }

    public sealed class MessageInfo
    {
        public MessageInfo(string id)
        {
            this.Id = id;
        }

        public string Id { get; }
    }

    /// <summary>
    /// Makes messages and holds the context they share, kept as the factory's own properties
    /// ("model", "protocol", "maximum-area-index" ...), whose defaults come from the driver.
    /// </summary>
    public interface IMessageFactory
    {
        IMessageDriver Driver { get; }

        IMessage CreateMessage(string name);

        object GetProperty(string name, int index, Type type);

        /// <summary>
        /// Throws when the driver lists the values the property may take and the value is not
        /// among them.
        /// </summary>
        void SetProperty(string name, int index, object value);
    }

    /// <summary>
    /// A loaded driver file: the factory properties with their attributes.
    /// </summary>
    public interface IMessageDriver
    {
        IDictionary<string, DriverProperty> Properties { get; }

        IMessageFactory CreateFactory();
    }

    public sealed class DriverProperty
    {
        public DriverProperty(IDictionary<string, string> attributes)
        {
            this.Attributes = attributes;
        }

        /// <summary>
        /// The property's attributes by key: "name", "value" (the default), "values" (a comma list
        /// of the allowed values, where "a:b" stands for a to b).
        /// </summary>
        public IDictionary<string, string> Attributes { get; }
    }

    /// <summary>
    /// A message being built; AdvancedControlPanel.CreateMessageBuilder hands one out.
    /// </summary>
    public interface IMessageBuilder
    {
    }
}
