using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Ace.Messages
{
    /// <summary>
    /// Loads a driver file: an XML document whose root holds one &lt;property&gt; element per
    /// factory property, its attributes being "name", the default "value" and, where the property
    /// takes only some values, "values".
    /// </summary>
    public static class MessageDriverLoader
    {
        public static IMessageDriver LoadDriver(Stream stream)
        {
            XDocument document = XDocument.Load(stream);
            var properties = new Dictionary<string, DriverProperty>();

            foreach (XElement element in document.Root.Elements("property"))
            {
                var attributes = element.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value);
                properties[attributes["name"]] = new DriverProperty(attributes);
            }

            return new MessageDriver(properties);
        }
    }

    internal sealed class MessageDriver : IMessageDriver
    {
        internal MessageDriver(IDictionary<string, DriverProperty> properties)
        {
            this.Properties = properties;
        }

        public IDictionary<string, DriverProperty> Properties { get; }

        public IMessageFactory CreateFactory()
        {
            return new MessageFactory(this);
        }
    }

    /// <summary>
    /// Its properties start at the driver's defaults; each factory changes its own copy.
    /// </summary>
    internal sealed class MessageFactory : IMessageFactory
    {
        private readonly Message context;

        internal MessageFactory(IMessageDriver driver)
        {
            this.Driver = driver;
            this.context = new Message(this, "factory");

            foreach (var property in driver.Properties)
            {
                property.Value.Attributes.TryGetValue("value", out string value);
                context.SetProperty(property.Key, 0, value);
            }
        }

        public IMessageDriver Driver { get; }

        public IMessage CreateMessage(string name)
        {
            return new Message(this, name);
        }

        public object GetProperty(string name, int index, Type type)
        {
            return context.GetProperty(name, index, type);
        }

        public void SetProperty(string name, int index, object value)
        {
            if (Driver.Properties.TryGetValue(name, out DriverProperty property)
                && property.Attributes.TryGetValue("values", out string values)
                && !IsListed(values, value))
            {
                throw new ArgumentOutOfRangeException(name, value, $"The driver does not allow this value; allowed: {values}.");
            }
            context.SetProperty(name, index, value);
        }

        /// <summary>
        /// True when the value is one of the list's numbers or lies in one of its "a:b" ranges.
        /// </summary>
        private static bool IsListed(string values, object value)
        {
            long number = (long)Message.Convert(value, typeof(long));

            foreach (string item in values.Split(','))
            {
                long[] bounds = item.Split(':').Select(long.Parse).ToArray();
                if (bounds[0] <= number && number <= bounds[bounds.Length - 1])
                {
                    return true;
                }
            }
            return false;
        }
    }
}
