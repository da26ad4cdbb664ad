/*
 * Generic list wrapper that keeps its own private List<T> copy and exposes indexed reads, count,
 * membership and enumeration over it. Only the two CopyFrom overloads change the contents; each
 * optionally clears, then appends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DotNetAgent.BasicTypes;

namespace DotNetAgent.Util
{
    public class ReadOnlyList<T> : DotNetAgent.BasicTypes.IReadOnlyList<T>
    {
        /// <summary>
        /// Always a List&lt;T&gt; set in the constructor, so it is never null.
        /// </summary>
        private readonly IList<T> objList;

        public ReadOnlyList(IList<T> list)
        {
            // Copies the caller's items, so later changes to that list are not seen here; null
            // gives an empty list.
            if(list != null)
                objList = new List<T>(list);
            else
                objList = new List<T>();
        }

        public ReadOnlyList()
            : this(null)
        {
        }

        #region IReadOnlyList<T> 成员

        public IEnumerator<T> GetEnumerator()
        {
            return this.objList.GetEnumerator(); 
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public void CopyFrom(DotNetAgent.BasicTypes.IReadOnlyList<T> source, bool canClear)
        {
            // Clearing runs before the null check, so CopyFrom(null, true) empties the list.
            if (canClear)
            {
                objList.Clear();
            }
            if (source != null)
            {
                foreach (T item in source)
                {
                    objList.Add(item);
                }
            }
        }

        public void CopyFrom(System.Collections.ArrayList source, bool canClear)
        {
            if (canClear)
            {
                objList.Clear();
            }
            if (source != null)
            {
                // The foreach casts each ArrayList element to T, throwing InvalidCastException on
                // an element of another type; items appended before it stay.
                foreach (T item in source)
                {
                    objList.Add(item);
                }
            }
        }

        #endregion

        #region IReadOnlyList<T> 成员

        public T this[int index]
        {
            // An index outside 0 to Count-1 makes List<T> throw ArgumentOutOfRangeException.
            get { return objList[index]; }
        }

        public int Count
        {
            get { return objList.Count; }
        }

        public List<T> ToList()
        {
            // Returns a new list, so callers can change it without touching this one.
            List<T> list = new List<T>(objList);
            return list;
        }

        public bool Contains(T item)
        {
            return objList.Contains(item);
        }

        #endregion
    }
}
