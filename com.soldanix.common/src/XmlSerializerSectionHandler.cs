/*
 * Turns a configuration section into an object by XML-deserializing the section element into the
 * type named by the section's type attribute.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Configuration;

namespace com.soldanix.common{
	public class XmlSerializerSectionHandler : IConfigurationSectionHandler{
		public object Create(object parent, object configContext, System.Xml.XmlNode section){
			System.Xml.XPath.XPathNavigator nav = section.CreateNavigator();
			string typename = (string)nav.Evaluate("string(@type)");
			// Type.GetType needs an assembly-qualified name for types outside the calling assembly
			// and mscorlib.
			System.Type t = System.Type.GetType(typename);
			System.Xml.Serialization.XmlSerializer ser = new System.Xml.Serialization.XmlSerializer(t);
			return ser.Deserialize(new XmlNodeReader(section));
		}
	}
}
