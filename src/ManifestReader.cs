/*
 * Loads an XML document into a small in-memory tree and answers lookups by element and attribute
 * name. A constructor reads a file path or a stream with XmlTextReader and finds the element named
 * rootName. It copies that element recursively into XMLElement nodes, each holding its name, its
 * last text node, its attributes and its children in document order. All queries then run against
 * this tree and return an empty string, not null, when something is missing. The root element's
 * own attributes are not stored.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Telbezo.Evdavia.Update
{
    public class ManifestReader
    {
        public class XMLElement
        {
            private readonly string name;

            public string Text { get; set; }

            private string Name
            {
                get { return name; }
            }

            private readonly Dictionary<string, string> attributes = new Dictionary<string, string>();
            private readonly List<XMLElement> subElements = new List<XMLElement>();

            public XMLElement(string name)
            {
                Text = "";
                this.name = name;
            }

            public void AddAttribute(string attributeName, string attributeValue)
            {
                attributes.Add(attributeName, attributeValue);
            }

            public void AddElement(XMLElement element)
            {
                subElements.Add(element);
            }

            public string GetAttribute(string attribute)
            {
                if (!attributes.ContainsKey(attribute))
                    return "";
                return attributes[attribute];
            }

            public XMLElement GetSubElement(string elementName)
            {
                // Returns the first child with this exact, case-sensitive name, or null when there
                // is none.
                return subElements.FirstOrDefault(e => e.Name == elementName);
            }

            public string GetSubElementText(string elementName)
            {
                var element = GetSubElement(elementName);
                if (element != null)
                    return element.Text;
                return string.Empty;
            }

            public IEnumerable<XMLElement> GetSubElements(string elementName)
            {
                // A null or empty name returns all children. The result is an array copy, so later
                // AddElement calls do not change it.
                if (!string.IsNullOrEmpty(elementName))
                    return subElements.Where(e => e.Name == elementName).ToArray();
                return subElements.ToArray();
            }

            public IEnumerable<XMLElement> GetSubElements()
            {
                return GetSubElements(null);
            }
        }


        private XMLElement rootElement;

        public XMLElement RootElement
        {
            get { return rootElement; }
        }

        public ManifestReader(string xmlsource, string rootName)
        {
            using (XmlTextReader reader = new XmlTextReader(xmlsource))
                ReadXMLFile(reader, rootName);
        }

        public ManifestReader(Stream inputStream, string rootName)
        {
            using (XmlTextReader reader = new XmlTextReader(inputStream))
                ReadXMLFile(reader, rootName);
        }

        private void ReadAttributes(XmlTextReader reader, XMLElement element)
        {
            for (int i = 0; i < reader.AttributeCount; i++)
            {
                reader.MoveToAttribute(i);
                element.AddAttribute(reader.Name, reader.Value);
            }
            // Moves the reader from the last attribute back to the element node, so the
            // IsEmptyElement check and the next Read continue from the element itself.
            reader.MoveToElement();
        }

        private void ReadSubElements(XmlTextReader reader, XMLElement element)
        {
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Text:
                        // Overwrites, so with mixed content only the last direct text node is
                        // kept. CDATA, whitespace and comment nodes match no case and are skipped.
                        element.Text = reader.Value;
                        continue;
                    case XmlNodeType.Element:
                        {
                            XMLElement subElem = new XMLElement(reader.Name);
                            ReadAttributes(reader, subElem);
                            element.AddElement(subElem);
                            // An empty element such as <Application Version="1.2"/> produces no
                            // EndElement. Recursing into it would consume the parent's closing tag
                            // and attach the following siblings to the wrong node.
                            if (!reader.IsEmptyElement)
                                ReadSubElements(reader, subElem);
                            break;
                        }
                    case XmlNodeType.EndElement:
                        // Ends this level at the element's own closing tag; nested closing tags
                        // are consumed by the recursive calls.
                        return;
                }
            }
        }

        private void ReadXMLFile(XmlTextReader reader, string rootName)
        {
            // Turns off resolving external resources, so DTDs or entities referenced by the
            // document are not fetched.
            reader.XmlResolver = null;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    // Matches at any depth. Elements inside a match are consumed by
                    // ReadSubElements, and if no element has this name, rootElement stays null.
                    if (reader.Name == rootName)
                    {
                        rootElement = new XMLElement(rootName);
                        ReadSubElements(reader, rootElement);
                    }
                }
            }
        }

        public string GetAttribute(string element, string attribute)
        {
            var el = rootElement.GetSubElement(element);
            if (el == null)
                return "";
            return el.GetAttribute(attribute);
        }

        public string GetAttribute(string element, string subElement, string attribute)
        {
            // Walks two levels, each time taking the first child with the given name (for example
            // Application, then SupportedDataVersion), and returns "" if either is missing.
            var el = rootElement.GetSubElement(element);
            if (el != null)
                el = el.GetSubElement(subElement);
            if (el == null)
                return "";
            return el.GetAttribute(attribute);
        }

        public string GetValue(string element)
        {
            var el = rootElement.GetSubElement(element);
            if (el == null)
                return "";
            return el.Text;
        }

        public string GetValue(string element, string subElement)
        {
            var el = rootElement.GetSubElement(element);
            if (el != null)
                el = el.GetSubElement(subElement);
            if (el == null)
                return "";
            return el.Text;
        }
    }
}
