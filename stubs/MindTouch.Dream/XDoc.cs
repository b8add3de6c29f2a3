// Stands in for the MindTouch Dream library's XML document: a selection of one element, or none.
using System;
using System.IO;
using System.Xml.Linq;

namespace MindTouch.Xml
{
    public class XDoc
    {
        private readonly XElement element;

        public XDoc(string name) : this(new XElement(name))
        {
        }

        internal XDoc(XElement element)
        {
            this.element = element;
        }

        public XDoc this[string name]
        {
            // In this stub, only a direct child element with exactly this name is selected. The
            // library's XDoc takes an XPath expression here, such as a/b or @attribute.
            get { return new XDoc(element == null ? null : element.Element(name)); }
        }

        public int? AsInt
        {
            get
            {
                int value;
                return int.TryParse(AsInnerText, out value) ? value : (int?)null;
            }
        }

        public string AsInnerText
        {
            get { return element == null ? null : element.Value; }
        }

        public void ReplaceValue(object value)
        {
            if (element != null)
            {
                element.Value = Convert.ToString(value);
            }
        }

        public XDoc Elem(string name, string value)
        {
            element.Add(new XElement(name, value));
            return this;
        }

        public XDoc Elem(string name, XDoc value)
        {
            element.Add(new XElement(name, value.element));
            return this;
        }

        public void WriteTo(Stream stream)
        {
            element.Save(stream);
        }

        public override string ToString()
        {
            return element == null ? string.Empty : element.ToString();
        }
    }
}
