/*
 * The tests read XML through Element using dotted paths, typed getters and attributes, and they
 * build and print a small tree. Missing paths and values that cannot be converted give null or
 * empty lists rather than exceptions.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Janus.Xml;
using Xunit;

namespace AVSwitchSharp.Tests
{
    // XML access through Janus.Xml.Element
    public class XmlTests
    {
        [Fact]
        public void ElementReadsNestedTypedValuesAndAttributes()
        {
            // The default namespace is declared, yet all lookups below use plain local names.
            Element config = Element.Parse("<config xmlns=\"urn:avpro:config\"><unit id=\"3\" enabled=\"true\" name=\"rack\">" +
                "<outputs>16</outputs><port>5000</port><serial>12345678901</serial><locked>False</locked><label>hall</label></unit></config>");
            Element unit = config.GetElement("unit");

            // A dotted path walks the children, so "unit.outputs" is the outputs element inside
            // unit.
            Assert.Equal(16, config.GetElement("unit.outputs").GetValueAsInt());
            Assert.Equal((ushort)5000, config.GetElement("unit.port").GetValueAsUInt16());
            // 12345678901 exceeds the int range, so it needs the long getter.
            Assert.Equal(12345678901L, config.GetElement("unit.serial").GetValueAsLong());
            // The capitalised text "False" is expected to parse as false.
            Assert.False(config.GetElement("unit.locked").GetValueAsBoolean());
            Assert.Equal("hall", unit.GetElement("label").GetValueAsString());
            // "hall" is not a number, so the typed getter returns null.
            Assert.Null(config.GetElement("unit.label").GetValueAsInt());
            Assert.Null(config.GetElement("unit.label").GetValueAsBoolean());
            // A missing link in the middle of the path still yields an element whose getters
            // return null.
            Assert.Null(config.GetElement("unit.missing.label").GetValueAsString());
            Assert.Null(config.GetElement("unit.missing").GetValueAsLong());
            Assert.Single(config.GetElementList("unit"));
            // The element unit has five child elements: outputs, port, serial, locked and label.
            Assert.Equal(5, unit.GetElementList().Count);
            Assert.Empty(config.GetElement("missing").GetElementList("unit"));
            Assert.Empty(config.GetElement("missing").GetElementList());

            Assert.Equal("rack", unit.GetAttribute("name"));
            Assert.Equal(3, unit.GetAttributeAsInt("id"));
            Assert.True(unit.GetAttributeAsBool("enabled"));
            Assert.Null(unit.GetAttributeAsInt("name"));
            Assert.Null(unit.GetAttribute("missing"));
        }

        [Fact]
        public void ElementBuildsAndPrints()
        {
            var switcher = new Element("switcher", new List<Element> { new Element("model", "MX1616"), new Element("locked", true) });
            switcher.SetAttribute("id", "1");
            // Setting the same attribute again replaces its value, so only id="2" is printed.
            switcher.SetAttribute("id", "2");
            switcher.Add(new Element("outputs", "16"));

            // The regex removes whitespace between tags so any indentation in the output does not
            // matter; the boolean value prints as "true".
            Assert.Equal("<switcher id=\"2\"><model>MX1616</model><locked>true</locked><outputs>16</outputs></switcher>",
                Regex.Replace(switcher.ToString(), ">\\s+<", "><"));
        }
    }
}
