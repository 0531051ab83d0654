using System.IO;
using System.Xml.Serialization;

namespace NORROREX.Library
{
    /// <summary>
    /// 持久化扩展
    /// </summary>
    public static class Persist
    {
        /// <summary>
        /// XML持久化
        /// </summary>
        /// <param name="s">数据流</param>
        /// <param name="o">数据对象</param>
        public static void ToXML(Stream s, object o)
        {
            // The runtime type is used, so a derived object is written as its own type; a null
            // object throws at GetType.
            XmlSerializer serializer = new XmlSerializer(o.GetType());
            serializer.Serialize(s, o);
        }

        /// <summary>
        /// XML反持久化
        /// </summary>
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="s">数据流</param>
        /// <returns>数据对象</returns>
        public static T FromXML<T>(Stream s)
        {
            // The stream must hold XML written for type T. The stream is neither closed nor
            // disposed here.
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            return (T)serializer.Deserialize(s);
        }

        /// <summary>
        /// JSON持久化
        /// </summary>
        /// <param name="tw">文本流</param>
        /// <param name="o">数据对象</param>
        public static void ToJSON(TextWriter tw, object o)
        {
            tw.Write(JSON.JSONify(o));
        }
    }
}
