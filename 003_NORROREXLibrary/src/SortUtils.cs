/*
 * Sorts collections by reflection. PropertyComparer orders objects by the value of a named
 * property, and SortedArray copies a collection into a new array, optionally keeps only the items
 * whose named properties equal the given values, and then sorts it with the given comparer.
 */
using System.Collections;
using System.Collections.Generic;

namespace NORROREX.Library
{
    public class SortUtils
    {
        
	    public class PropertyComparer<T> : IComparer<T>,IComparer {
		    //需要比较的属性名
		    private string propertyName = null;

		    public string PropertyName {
			    get { return propertyName; }
			    set { propertyName = value; }
		    }
		
		    private object[] propertyIndexers = null;

		    public object[] PropertyIndexers {
			    get { return propertyIndexers; }
			    set { propertyIndexers = value; }
		    }
		
		    private bool reversed = false;

		    public bool Reversed {
			    get { return this.reversed; }
			    set { this.reversed = value; }
		    }

		    public PropertyComparer() {
			    this.PropertyName = null;
			    this.PropertyIndexers = null;
			    this.Reversed = false;
		    }

		    public PropertyComparer(string propertyName)
			    : this() {
			    this.PropertyName = propertyName;
		    }

		    /// <summary>
		    /// Reversed swaps x and y to give descending order. The property is looked up on each
		    /// object's runtime type, and PropertyIndexers are passed as index arguments, which is
		    /// null for a property that takes no index.
		    /// </summary>
		    public int Compare(T x, T y) {
			    //调换x和y的位置以降序排序
			    if (this.Reversed) {
				    T t = x;
				    x = y;
				    y = t;
			    }
			    object value = x.GetType().GetProperty(this.PropertyName).GetValue(x, this.PropertyIndexers);
			    object other = y.GetType().GetProperty(this.PropertyName).GetValue(y, this.PropertyIndexers);
			    return CompareValues(value, other);
		    }

		    public int Compare(object x, object y) {
			    //调换x和y的位置以降序排序
			    if (this.Reversed) {
				    object t = x;
				    x = y;
				    y = t;
			    }
			    object value = x.GetType().GetProperty(this.PropertyName).GetValue(x, this.PropertyIndexers);
			    object other = y.GetType().GetProperty(this.PropertyName).GetValue(y, this.PropertyIndexers);
			    return CompareValues(value, other);
		    }

		    /// <summary>
		    /// A null value sorts before any non-null one, and two nulls compare equal; a non-null
		    /// value must implement IComparable, or the cast throws.
		    /// </summary>
		    private static int CompareValues(object value, object other) {
			    //空值排在最前
			    if (value == null) return (other == null) ? 0 : -1;
			    return ((System.IComparable)value).CompareTo(other);
		    }
	    }
        
        /// <summary>
        /// Always returns a new array and leaves the source untouched; with a null comparer the
        /// array keeps the collection's own order.
        /// </summary>
        public static T[] SortedArray<T>(ICollection<T> collection, IComparer<T> comparer)
        {
            T[] arr = new T[collection.Count];
            collection.CopyTo(arr, 0);
            if (comparer != null)
            {
                System.Array.Sort(arr, comparer);
            }
            return arr;
        }

        /// <summary>
        /// filterCols and filterValues are paired by position, and an item is kept only when every
        /// named property equals its value by object.Equals; with filterCols {"Age"} and values
        /// {30}, a boxed int 30 matches but a long 30 does not. An empty filterCols keeps every
        /// item.
        /// </summary>
        public static T[] SortedArray<T>(ICollection<T> collection, IComparer<T> comparer, string[] filterCols, object[] filterValues)
        {
            ICollection<T> filtered = new List<T>();
            int i;
            bool conditionMatch;
            foreach (T e in collection)
            {
                i = 0;
                conditionMatch = true;
                foreach (string t in filterCols)
                {
                    if (!object.Equals(e.GetType().GetProperty(t).GetValue(e, null), filterValues[i]))
                    {
                        conditionMatch = false;
                        break;
                    }
                    ++i;
                }
                if (conditionMatch)
                {
                    filtered.Add(e);
                }
            }
            return SortedArray(filtered, comparer);
        }
    }
}
