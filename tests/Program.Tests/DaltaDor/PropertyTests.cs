/*
 * Checks that BaseProperty.SetPropertyValue, given a ClothingProperty whose nested entries are
 * unset, leaves the matching property already in the output list unchanged. Here its LONG length
 * must survive.
 */
using System.Collections.Generic;
using DaltaDor.LogWriter;
using DaltaDor.Meta.Descriptor.ObjectProperty;
using Xunit;

namespace Program.Tests.DaltaDor
{
    public class PropertyTests
    {
        [Fact]
        public void SetPropertyValueSkipsNestedEntriesTheInputLacks()
        {
            Logger.StartLogger(true);
            var clothing = new ClothingProperty(null, null, Length.LONG) { Name = PropertyNames.UpperClothing };
            var output = new List<BaseProperty> { clothing };

            BaseProperty.SetPropertyValue(PropertyNames.UpperClothing, new ClothingProperty { Name = PropertyNames.UpperClothing }, output);

            Assert.Equal(Length.LONG, clothing.Length.EnumValue);
        }
    }
}
