/*
 * Stores key, value and title triples in insertion order and exposes them only through non-generic
 * enumeration, which yields Tuple objects.
 */
using System;
using System.Collections.Generic;

namespace Htmlayout {
    public class OptionList : System.Collections.IEnumerable
    {
        List<Tuple<object, object, object>> list = new List<Tuple<object, object, object>>();

        public OptionList() { }

        public void Add(object key, object value, object title = null) {
            list.Add(new Tuple<object, object, object>(key, value, title));
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return ((System.Collections.IEnumerable)list).GetEnumerator();
        }

        public static OptionList FromArray(System.Collections.IEnumerable arr)
        {
            var rs = new OptionList();
            // Each element must be an IList with at least two items. A missing third item gives an
            // empty title, not the null that Add defaults to.
            foreach( System.Collections.IList l in arr )
                rs.Add(l[0], l[1], (l.Count <= 2) ? string.Empty : l[2]);
            return rs;
        }
    }
}
