using System.Web.Script.Serialization;

namespace NORROREX.Library
{
    /// <summary>
    /// JSON序列化
    /// </summary>
    public static class JSON
    {
        /// <summary>
        /// 对象转JSON文本
        /// </summary>
        /// <param name="o">数据对象</param>
        /// <returns>JSON文本</returns>
        public static string JSONify(object o)
        {
            return new JavaScriptSerializer().Serialize(o);
        }
    }
}
