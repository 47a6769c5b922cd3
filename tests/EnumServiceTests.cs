/*
 * Checks that EnumService reads DescriptionAttribute from an enum member, from a type and from a
 * named property, and returns the caller's default instance when nothing is found. The nested enum
 * and class each have one member that carries the attribute and one that does not, so every lookup
 * is tested for both a hit and a miss.
 */
using System.Collections.Generic;
using System.ComponentModel;
using ToolsF.Classes;
using Xunit;

namespace ToolsF.Tests
{
    public class EnumServiceTests
    {
        enum Color
        {
            [Description("červená")] Red,
            Green
        }

        [Description("typ")]
        class Described
        {
            [Description("vlastnosť")] public int Named { get; set; }
            public int Plain { get; set; }
        }

        [Fact]
        public void FindsAttributesOnEnumValueTypeAndProperty_OrGivesDefault()
        {
            var none = new DescriptionAttribute("žiadny");

            Assert.Equal("červená", EnumService.GetAttribute(Color.Red, none).Description);
            // Assert.Same rather than Equal, because a miss must return the very default object
            // that was passed in.
            Assert.Same(none, EnumService.GetAttribute(Color.Green, none));
            // typeof(Color) carries no attribute itself, so the single description found must come
            // from the Red member; Green adds nothing to the list.
            Assert.Equal(new[] { "červená" }, EnumService.GetAtts<DescriptionAttribute>(typeof(Color), new List<DescriptionAttribute>(), null).ConvertAll(x => x.Description));

            Assert.Equal("typ", EnumService.GetAtt(typeof(Described), none).Description);
            Assert.Same(none, EnumService.GetAtt(typeof(EnumServiceTests), none));
            Assert.Equal("typ", EnumService.GetAtts<DescriptionAttribute>(typeof(Described), null)[0].Description);
            // For a type without the attribute, this GetAtts overload returns null rather than an
            // empty list.
            Assert.Null(EnumService.GetAtts<DescriptionAttribute>(typeof(EnumServiceTests), null));

            Assert.Equal("vlastnosť", EnumService.GetPropertyAtt("Named", typeof(Described), none).Description);
            Assert.Same(none, EnumService.GetPropertyAtt("Plain", typeof(Described), none));
            // A property name that does not exist also falls back to the default instead of
            // throwing.
            Assert.Same(none, EnumService.GetPropertyAtt("Missing", typeof(Described), none));
        }
    }
}
