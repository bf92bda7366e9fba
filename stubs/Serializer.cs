// Stand-in for the maker's serializer: XML in and out, handed on to XmlSerializer, as the host
// speaks XML. The real one ships with the host program only.
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Evritra.Modern.Utilities.Services
{
    public static class Serializer
    {
        private static readonly XmlWriterSettings WriterSettings = new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true };

        public static string Serialize(object value)
        {
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", "");
            StringWriter text = new StringWriter();
            using (XmlWriter writer = XmlWriter.Create(text, WriterSettings))
            {
                new XmlSerializer(value.GetType()).Serialize(writer, value, namespaces);
            }
            return text.ToString();
        }

        public static T Deserialize<T>(string xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }
    }
}
