// Stand-in for the agsXMPP library (own code written from the program's callers; a working XMPP client):
// XML nodes. An Element keeps its values in an XElement, so ToString() is the stanza's XML.
using System;
using System.Linq;
using System.Xml.Linq;

namespace agsXMPP.Xml.Dom
{
	public abstract class Node
	{
		internal abstract XElement Xml { get; }

		public void AddChild(Node node)
		{
			Xml.Add(node.Xml);
		}
	}

	public class Element : Node
	{
		private readonly XElement _xml;

		internal Element(string tagName, string ns)
			: this(new XElement(XName.Get(tagName, ns)))
		{
		}

		/// <summary>
		/// Adopts XML read from the stream.
		/// </summary>
		internal Element(XElement xml)
		{
			_xml = xml;
			// The annotation leads from the XML back to this object, so FirstChild gives a child
			// added with AddChild back as the object it was (an Invite, a History...).
			_xml.AddAnnotation(this);
		}

		internal override XElement Xml
		{
			get { return _xml; }
		}

		public Element FirstChild
		{
			get
			{
				var first = _xml.Elements().FirstOrDefault();
				return first == null ? null : Wrap(first);
			}
		}

		public string InnerXml
		{
			get { return string.Concat(_xml.Nodes().Select(n => n.ToString(SaveOptions.DisableFormatting))); }
			set
			{
				_xml.RemoveNodes();
				if (string.IsNullOrEmpty(value))
					return;

				// Parsed inside a wrapper in this element's namespace, so children without an xmlns
				// of their own take it, as they would in the stream.
				var wrapper = XElement.Parse("<wrapper xmlns='" + _xml.Name.NamespaceName + "'>" + value + "</wrapper>");
				_xml.Add(wrapper.Nodes());
			}
		}

		public override string ToString()
		{
			return _xml.ToString(SaveOptions.DisableFormatting);
		}

		internal static Element Wrap(XElement xml)
		{
			return xml.Annotation<Element>() ?? new Element(xml);
		}

		internal Element FindChild(string tagName, string ns)
		{
			var child = _xml.Element(XName.Get(tagName, ns));
			return child == null ? null : Wrap(child);
		}

		internal string GetAttribute(string name)
		{
			var attribute = _xml.Attribute(name);
			return attribute == null ? null : attribute.Value;
		}

		internal void SetAttribute(string name, string value)
		{
			// A null value removes the attribute.
			_xml.SetAttributeValue(name, value);
		}

		internal Jid GetJid(string name)
		{
			var value = GetAttribute(name);
			return value == null ? null : new Jid(value);
		}

		internal void SetJid(string name, Jid value)
		{
			SetAttribute(name, value == null ? null : value.ToString());
		}

		internal string GetTag(string name)
		{
			var tag = _xml.Element(_xml.Name.Namespace + name);
			return tag == null ? null : tag.Value;
		}

		internal static T ParseEnum<T>(string value, T missing) where T : struct
		{
			T result;
			return value != null && Enum.TryParse(value, out result) ? result : missing;
		}

		internal void SetTag(string name, string value)
		{
			// A child element in this element's namespace holding the text; null removes it.
			var tag = _xml.Element(_xml.Name.Namespace + name);
			if (value == null)
			{
				if (tag != null)
					tag.Remove();
			}
			else if (tag == null)
				_xml.Add(new XElement(_xml.Name.Namespace + name, value));
			else
				tag.Value = value;
		}
	}
}
