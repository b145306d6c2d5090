/*
 * Helpers for System.Xml: LINQ to XML extensions that read an attribute or get, replace or add a
 * child; XmlWriter wrappers that skip null values; XPathNavigator enumeration and copying of
 * elements; and string output from XmlSerializer or a writer callback. The navigator helpers move
 * the caller's navigator while they work and restore its position afterwards.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Collections.Generic;

namespace SELVARIX.Weld.Base
{
    public static partial class XML
    {
        // returns null if the attribute is missing
        public static string GetAttributeValueHandleMissing(this XElement element, XName name)
        {
            XAttribute attribute = element.Attribute(name);
            if (attribute == null) {
                return null;
            }
            return attribute.Value;
        }

        // Finds an element child and replaces it with `element_new`, or adds `element_new` if it doesn't exist
        public static void SetElementValueToElement(this XElement element, XName name, XElement element_new)
        {
            // Only the first child with that name is replaced; later children with the same name
            // stay.
            XElement element_old = element.Element(name);
            if (element_old != null) {
                element_old.ReplaceWith(element_new);
            } else {
                element.Add(element_new);
            }
        }

        public static XElement EnsureElement(this XElement parent, XName name)
        {
            // Returns the first existing child with that name, or appends and returns a new empty
            // one, so repeated calls reuse the same child.
            XElement child = parent.Element(name);
            if (child == null) {
                child = new XElement(name);
                parent.Add(child);
            }
            return child;
        }

        public static void WriteElement(XmlWriter xml_writer, string name, string value)
        {
            // A null value writes nothing, so the element is omitted rather than written empty; an
            // empty string still writes one.
            if (value != null) {
                xml_writer.WriteElementString(name, value);
            }
        }

        public static void WriteElement(XmlWriter xml_writer, string prefix, string name, string name_space, string value)
        {
            if (value != null) {
                xml_writer.WriteElementString(prefix, name, name_space, value);
            }
        }

        public static void WriteAttribute(XmlWriter xml_writer, string name, string value)
        {
            if (value != null) {
                xml_writer.WriteAttributeString(name, value);
            }
        }

        public static void WriteAttribute(XmlWriter xml_writer, string prefix, string name, string name_space, 
                                          string value)
        {
            if (value != null) {
                xml_writer.WriteAttributeString(prefix, name, name_space, value);
            }
        }

        public static string MakeXML(System.Action<XmlWriter> writeXML)
        {
            using (StringWriter output = new StringWriter()) {
                using(XmlTextWriter writer = new XmlTextWriter(output)) {
                    writeXML(writer);
                    // Closing the writer flushes its buffered output into the StringWriter, so the
                    // string read next is complete.
                    writer.Close();
                    string xml = output.ToString();
                    return xml;
                }
            }
        }

        public static IEnumerable<XPathNavigator> Attributes(XPathNavigator node)
        {
            // The clone records the starting position; the finally block returns the navigator
            // there once enumeration ends or the enumerator is disposed early.
            XPathNavigator saved_position = node.Clone();
            try
            {
                if (node.HasAttributes)
                {
                    for (bool not_last = node.MoveToFirstAttribute(); not_last; not_last = node.MoveToNextAttribute())
                    { 
                        // Yields the caller's own navigator moved onto each attribute, not a copy,
                        // so clone it to keep a position past the next step.
                        yield return node;
                    }
                }
            }
            finally
            {
                node.MoveTo(saved_position);
            }
        }

        // Copies the current node if it's an element, together with its attributes and its child elements;
        // attribute, namespace, text, whitespace, processing instruction and comment nodes are skipped and
        // all other types are unsupported. The navigator is placed in its starting position on return.
        public static void Copy(XPathNavigator source, XmlWriter target)
        {
            switch (source.NodeType) {
            case XPathNodeType.Element:
                XPathNavigator saved_position = source.Clone();
                try {
                    try {
                        target.WriteStartElement(source.Name);
                        if (source.HasAttributes) {
                            for (bool not_last = source.MoveToFirstAttribute(); not_last; not_last = source.MoveToNextAttribute()) { 

                                target.WriteAttributeString(source.Name, source.Value);
                            }
                            // After the last attribute the navigator is still on an attribute, so
                            // it returns to the element before looking at children.
                            source.MoveToParent();
                        }
                        if (source.HasChildren) {
                            for (bool not_last = source.MoveToFirstChild(); not_last; not_last = source.MoveToNext()) { 
                                // The recursive call restores source to this child before
                                // returning, which lets MoveToNext continue to the next sibling.
                                Copy(source, target);
                            }
                        }
                    } finally {
                        // Runs even when a child copy throws, so each WriteStartElement gets its
                        // end element.
                        target.WriteEndElement();
                    }
                } finally {
                    source.MoveTo(saved_position);
                }
                break;
            case XPathNodeType.Attribute:
                break;
            case XPathNodeType.Namespace:
                break;
            case XPathNodeType.Text:
            case XPathNodeType.SignificantWhitespace:
            case XPathNodeType.Whitespace:
            case XPathNodeType.ProcessingInstruction:
            case XPathNodeType.Comment:
                break;
            default:
                // A navigator positioned on the document root node ends up here, so move it to the
                // root element before calling.
                throw new ArgumentException(source.NodeType.ToString());
            }
        }

        #region XmlSerializer axioms

        // Serialize to a string; `entity` must be serializable by XmlSerializer.
        public static string ToXml<Entity>(Entity entity)
        {
            // Uses the static type Entity, not entity's run-time type; a derived instance fails
            // unless its type is declared to the serializer, e.g. with XmlInclude.
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(Entity));
            using (StringWriter textWriter = new StringWriter()) {
                using (XmlTextWriter xmlTextWriter = new XmlTextWriter(textWriter)) {
                    xmlSerializer.Serialize(xmlTextWriter, entity);
                }
                // The XML writer was disposed, and so flushed, at the end of the inner using, so
                // the string holds the whole document.
                textWriter.Flush();
                return textWriter.ToString();
            }
        }

#endregion
    }
}
