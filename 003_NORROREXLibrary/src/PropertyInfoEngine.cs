/*
 * Builds a list from a type's public instance properties, passing each readable one through a
 * caller-supplied delegate that turns it into a T. The non-generic overload passes a delegate that
 * returns its argument, so it yields the PropertyInfo objects themselves.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace NORROREX.Library
{
    /// <summary>
    /// 属性信息获取器
    /// </summary>
    public class PropertyInfoEngine
    {
        /// <summary>
        /// 获取属性信息
        /// </summary>
        /// <typeparam name="T">封装类型</typeparam>
        /// <param name="type">类型</param>
        /// <param name="createUiPresenter">属性信息封装器</param>
        /// <returns>属性信息</returns>
        public static IList<T> GetProperties<T>(Type type, CreateUiPresenter<T> createUiPresenter)
        {
            PropertyInfo[] infos = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            // When the type has no public instance properties, the result is an empty fixed-size
            // array rather than a List<T>.
            if (infos != null && infos.Length > 0)
            {
                // Capacity is the total property count, but write-only properties are skipped, so
                // the list can end up shorter.
                IList<T> datasource = new List<T>(infos.Length);
                foreach (PropertyInfo prop in infos)
                {
                    if (prop.CanRead)
                        datasource.Add(createUiPresenter(prop));
                }
                return datasource;
            }
            else return new T[0];
        }

        /// <summary>
        /// 获取属性信息
        /// </summary>
        /// <param name="type">类型</param>
        /// <returns>属性信息</returns>
        public static IList<PropertyInfo> GetProperties(Type type)
        {
            return GetProperties(type, (prop) => { return prop; });
        }
    }
}
