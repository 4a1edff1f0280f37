/*
 * Wraps XmlSerializer for type T to turn objects into XML strings and back; FromXMLFile reads the
 * whole file as text and passes it to FromXmlString.
 */
using System.IO;
using System.Xml.Serialization;

namespace LidarWare.Tools
{
    /// <summary>
    /// 对象与XML之间的序列化工具。
    /// </summary>
    public static class Serializer
    {
        /// <summary>
        /// 将对象序列化为XML字符串。
        /// </summary>
        public static string ToXmlString<T>(T obj)
        {
            using (var writer = new StringWriter())
            {
                // A new XmlSerializer is built on each call, for the static type T rather than the
                // object's runtime type.
                new XmlSerializer(typeof(T)).Serialize(writer, obj);
                return writer.ToString();
            }
        }

        /// <summary>
        /// 从XML字符串还原对象。
        /// </summary>
        public static T FromXmlString<T>(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        /// <summary>
        /// 从XML文件还原对象。
        /// </summary>
        public static T FromXMLFile<T>(string fileName)
        {
            return FromXmlString<T>(File.ReadAllText(fileName));
        }
    }
}
