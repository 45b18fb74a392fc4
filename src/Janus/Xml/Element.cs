/*
 * Wraps an XElement that may be absent so that XML can be navigated and read without exceptions. A
 * missing node is an Element whose inner XElement is null, and lookups, value reads and attribute
 * reads check IsNull first, returning an empty Element, empty list or null. So chains such as
 * GetElement("a.b").GetValueAsInt() yield null rather than throwing, and the cause is reported
 * through the debug printer. Parse and the key/value constructors build trees, and ToString turns
 * them back into text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Crestron.SimplSharp.CrestronXmlLinq;
using Janus.Debug;
namespace Janus.Xml
{
    class Element
    {
        /// <summary>
        /// Null marks an empty Element; IsNull tests only this field.
        /// </summary>
        XElement _element;
        Printer _debug;
        /// <summary>
        /// XName text includes any namespace in "{namespace}local" form.
        /// </summary>
        public string Name { get { return _element.Name.ToString(); } }

        /// <summary>
        /// Leaves the inner node null; this is the empty Element returned by failed lookups.
        /// </summary>
        public Element() : this(false) { }

        /// <summary>
        /// Every other constructor chains here, so each instance gets its own printer, silent
        /// unless enableDebug is true.
        /// </summary>
        public Element(bool enableDebug)
        {
            _debug = Manager.CreatePrinter(this);
            if (enableDebug) _debug.Enable();
        }

        public Element(string key) : this() { _element = new XElement(key);}

        public Element(string key, string value) : this()
        {
            _element = new XElement(key) {Value = value};
        }

        public Element(string key, bool value) : this()
        {
            // Lower-cased so the text reads "true" or "false", which Boolean parsing elsewhere can
            // read back.
            _element = new XElement(key) { Value = value.ToString().ToLower() };
        }

        public Element(string key, List<Element> values) : this()
        {
            _element = new XElement(key);
            _element.Name = key;
            // The list and each entry must be non-null, since every entry's inner node is fetched.
            _element.Add(values.Select((el) => { return el.GetXElement(); }).ToList());
        }

        /// <summary>
        /// Holds the given node itself, so SetAttribute and Add change the caller's tree.
        /// </summary>
        public Element(XElement element) : this() { _element = element; }

        /// <summary>
        /// Malformed XML throws from XElement.Parse; unlike the getters, nothing here catches it.
        /// </summary>
        public static Element Parse(string xml)
        {
            return new Element(XElement.Parse(xml));
        }

        /// <summary>
        /// Walks a dotted path one child level per segment: "config.port" finds child config, then
        /// its child port. Each segment is qualified with this element's default namespace so
        /// unprefixed names match in a namespaced document. The first missing segment ends the walk
        /// with an empty Element.
        /// </summary>
        public Element GetElement(string fullName)
        {

            if (IsNull()) return new Element();
            XElement currentElement = null;
            XNamespace defaultNamespace = _element.GetDefaultNamespace();
            foreach (string name in fullName.Split('.'))
            {
                if (currentElement == null)
                    currentElement = _element.Element(defaultNamespace + name);
                else
                    currentElement = currentElement.Element(defaultNamespace + name);
                if (currentElement == null)
                    break;
            }
            if (currentElement == null)
                return new Element();

            return new Element(currentElement);
        }

        /// <summary>
        /// Direct children only, not deeper descendants, matched in this element's default
        /// namespace.
        /// </summary>
        public List<Element> GetElementList(string name)
        {
            if (IsNull()) return new List<Element>();
            return _element.Elements(_element.GetDefaultNamespace() + name)
                .Select(xElement => new Element(xElement))
                .ToList();
        }

        /// <summary>
        /// All direct children, whatever their name or namespace.
        /// </summary>
        public List<Element> GetElementList()
        {
            if (IsNull()) return new List<Element>();
            return _element.Elements()
                .Select(xElement => new Element(xElement))
                .ToList();
        }

        /// <summary>
        /// XElement.Value joins all descendant text, so &lt;a&gt;1&lt;b&gt;2&lt;/b&gt;&lt;/a&gt;
        /// gives "12".
        /// </summary>
        private string GetValue()
        {
            if (IsNull())
            {
                _debug.PrintLine("Cannot get value from null");
                return null;
            }
            return _element.Value;
        }

        public string GetValueAsString()
        {
            return GetValue();
        }

        /// <summary>
        /// Null means either a missing element or unparseable text; only the debug line tells
        /// which.
        /// </summary>
        public int? GetValueAsInt()
        {
            string value = GetValue();
            if (value != null)
            {
               int? result = Utils.Int.ParseOrNull(value);
                if (result == null)
                    _debug.PrintLine("Unable to parse \"{0}\" as int", value);
                return result;
            }
            _debug.PrintLine("Unable to parse null as int");
            return null;
        }

        public ushort? GetValueAsUInt16()
        {
            string value = GetValue();
            if (value != null)
            {
                ushort? result = Utils.UInt16.ParseOrNull(value);
                if (result == null)
                    _debug.PrintLine("Unable to parse \"{0}\" as uint16", value);
                return result;
            }
            _debug.PrintLine("Unable to parse null as uint16");
            return null;
        }

        /// <summary>
        /// Goes through Long.ParseOrNull, so "007" gives 7 while "+5" or "5 " give null.
        /// </summary>
        public long? GetValueAsLong()
        {
            string value = GetValue();
            if (value != null)
            {
                long? result = Utils.Long.ParseOrNull(value);
                if (result == null)
                    _debug.PrintLine("Unable to parse \"{0}\" as long", value);
                return result;
            }
            _debug.PrintLine("Unable to parse null as long");
            return null;
        }

        public bool? GetValueAsBoolean()
        {
            string value = GetValue();
            if (value != null)
            {
                bool? result = Utils.Boolean.ParseOrNull(value);
                if (result == null)
                    _debug.PrintLine("Unable to parse \"{0}\" as bool", value);
                return result;
            }
            _debug.PrintLine("Unable to parse null as bool");
            return null;
        }

        /// <summary>
        /// Looks up a plain, un-namespaced attribute name, unlike the element lookups above.
        /// </summary>
        public string GetAttribute(string attributeKey)
        {
            if (IsNull() || attributeKey == null) return null;
            XAttribute attribute = _element.Attribute(attributeKey);
            if (attribute == null)
            {
                _debug.PrintLine("Unable to get attribute \"{0}\" from element \"{1}\"", attributeKey, Name ?? "null");
                return null;
            }
            return attribute.Value;
        }

        public int? GetAttributeAsInt(string attributeKey)
        {
            string value = GetAttribute(attributeKey);
            if (value != null)
            {
                int? result = Utils.Int.ParseOrNull(value);
                if (result == null)
                    _debug.PrintLine("Unable to parse \"{0}\" as int", value);
                return result;
            }
            _debug.PrintLine("Unable to parse null as int");
            return null;
        }

        public bool? GetAttributeAsBool(string attributeKey)
        {
            string value = GetAttribute(attributeKey);
            if (value != null)
            {
                bool? result = Utils.Boolean.ParseOrNull(value);
                if (result == null)
                    _debug.PrintLine("Unable to parse \"{0}\" as bool", value);
                return result;
            }
            _debug.PrintLine("Unable to parse null as bool");
            return null;
        }

        /// <summary>
        /// Overwrites an existing attribute in place, otherwise appends one; on an empty Element
        /// nothing is written.
        /// </summary>
        public void SetAttribute(string key, string value)
        {
            if (IsNull()) return;
            XAttribute existing = _element.Attribute(key);
            if (existing != null)
            {
                existing.Value = value;
                return;
            }
            var attribute = new XAttribute(key, value);
            _element.Add(attribute);
        }

        public void SetValue(string key, Element value)
        {
        }

        /// <summary>
        /// The live inner node, null for an empty Element.
        /// </summary>
        public XElement GetXElement()
        {
            return _element;
        }

        /// <summary>
        /// Serialises the node as the root of a fresh XDocument.
        /// </summary>
        public override string ToString()
        {
            var doc = new XDocument();
            doc.Add(_element);
            return doc.ToString();
        }

        /// <summary>
        /// Ignored when this Element is empty; el itself must be non-null.
        /// </summary>
        public void Add(Element el)
        {
            if (!IsNull())
                _element.Add(el.GetXElement());
        }

        public bool IsNull()
        {
            return _element == null;
        }
    }
}
