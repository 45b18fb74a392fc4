// Stand-in for Crestron.SimplSharp.CrestronXmlLinq, the SIMPL# SDK's LINQ to XML: the members the
// library calls, each type wrapping and handing on to its System.Xml.Linq twin.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Linq = System.Xml.Linq;

namespace Crestron.SimplSharp.CrestronXmlLinq
{
    /// <summary>
    /// This wrapper overrides neither == nor Equals, so two XName objects for the same name compare
    /// unequal, unlike System.Xml.Linq.XName, where equal names are equal.
    /// </summary>
    public class XName
    {
        internal readonly Linq.XName Inner;

        internal XName(Linq.XName inner)
        {
            Inner = inner;
        }

        public static implicit operator XName(string name)
        {
            return new XName(name);
        }

        public override string ToString()
        {
            return Inner.ToString();
        }
    }

    public class XNamespace
    {
        internal readonly Linq.XNamespace Inner;

        internal XNamespace(Linq.XNamespace inner)
        {
            Inner = inner;
        }

        public static XName operator +(XNamespace ns, string localName)
        {
            return new XName(ns.Inner + localName);
        }
    }

    public class XAttribute
    {
        internal readonly Linq.XAttribute Inner;

        public XAttribute(XName name, object value) : this(new Linq.XAttribute(name.Inner, value))
        {
        }

        internal XAttribute(Linq.XAttribute inner)
        {
            Inner = inner;
        }

        public string Value
        {
            get { return Inner.Value; }
            set { Inner.Value = value; }
        }
    }

    public class XElement
    {
        internal readonly Linq.XElement Inner;

        public XElement(XName name) : this(new Linq.XElement(name.Inner))
        {
        }

        internal XElement(Linq.XElement inner)
        {
            Inner = inner;
        }

        public static XElement Parse(string text)
        {
            return new XElement(Linq.XElement.Parse(text));
        }

        public XName Name
        {
            get { return new XName(Inner.Name); }
            set { Inner.Name = value.Inner; }
        }

        public string Value
        {
            get { return Inner.Value; }
            set { Inner.Value = value; }
        }

        public XNamespace GetDefaultNamespace()
        {
            return new XNamespace(Inner.GetDefaultNamespace());
        }

        public XElement Element(XName name)
        {
            Linq.XElement element = Inner.Element(name.Inner);
            return element == null ? null : new XElement(element);
        }

        public IEnumerable<XElement> Elements()
        {
            return Inner.Elements().Select(element => new XElement(element));
        }

        public IEnumerable<XElement> Elements(XName name)
        {
            return Inner.Elements(name.Inner).Select(element => new XElement(element));
        }

        public XAttribute Attribute(XName name)
        {
            Linq.XAttribute attribute = Inner.Attribute(name.Inner);
            return attribute == null ? null : new XAttribute(attribute);
        }

        public void Add(object content)
        {
            Inner.Add(Unwrap(content));
        }

        // Content for System.Xml.Linq: the wrapped objects, also inside a collection
        internal static object Unwrap(object content)
        {
            if (content is XElement)
            {
                return ((XElement)content).Inner;
            }
            if (content is XAttribute)
            {
                return ((XAttribute)content).Inner;
            }
            if (content is IEnumerable && !(content is string))
            {
                return ((IEnumerable)content).Cast<object>().Select(Unwrap).ToList();
            }
            return content;
        }
    }

    public class XDocument
    {
        private readonly Linq.XDocument _inner = new Linq.XDocument();

        public void Add(object content)
        {
            _inner.Add(XElement.Unwrap(content));
        }

        public override string ToString()
        {
            return _inner.ToString();
        }
    }
}
