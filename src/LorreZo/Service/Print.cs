/*
 * Defines the data handed to print templates and PrintOrderDict, a dictionary view over one row of
 * values. PrintOrderDict shares a field-name-to-index map with its caller and reads row positions
 * through it. This lets many rows be exposed under the same field names without building a
 * dictionary per row. Writes through the string indexer extend both the map and the row. Removal,
 * clearing and direct enumeration throw NotSupportedException, and ToDictionary produces an
 * ordered copy that can be enumerated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CommonUtil;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Service
{
    public class PrintData
    {
        /// <summary>
        /// One field dictionary plus named lists of row dictionaries.
        /// </summary>
        public IDictionary<string, object> Order;
        public IDictionary<string, IList<IDictionary<string, object>>> Tables;
    }

    public class TemplatePrinterSetting
    {
        public short Width;
        public short Height;
        public bool Landscape;
    }
    
    public class PrintOrderDict : IDictionary<string, object>
    {
        /// <summary>
        /// Held by reference: the same map may back several rows, and a key added through the
        /// string indexer appears for all of them.
        /// </summary>
        Dictionary<string, int> fieldNameToIndex;
        List<object> row;

        public PrintOrderDict(Dictionary<string, int> fieldNameToIndex, List<object> row)
        {
            this.fieldNameToIndex = fieldNameToIndex;
            this.row = row;
        }

        public ICollection<string> Keys
        {
            get
            {
                return fieldNameToIndex.Keys;
            }
        }

        /// <summary>
        /// Returns the row list itself, in row order rather than key order.
        /// </summary>
        public ICollection<object> Values
        {
            get
            {
                return row;
            }
        }

        public object this[string key]
        {
            get
            {
                // A key missing from the map throws KeyNotFoundException; a mapped index past the
                // end of a short row yields null.
                int val_idx = fieldNameToIndex[key];
                return val_idx < row.Count ? row[val_idx] : null;
            }

            set
            {
                int val_idx;
                if (fieldNameToIndex.ContainsKey(key))
                {
                    val_idx = fieldNameToIndex[key];
                }
                else
                {
                    // A new key takes the next index after the current map size and is recorded in
                    // the shared map. Example: with map {a:0, b:1} and row [x], setting c gives
                    // index 2; the Add makes [x, ""], the loop adds another to give [x, "", ""],
                    // and row[2] then receives the value.
                    val_idx = fieldNameToIndex.Count;
                    fieldNameToIndex[key] = val_idx;
                    row.Add(string.Empty);
                }
                // Pads a row that is shorter than the index with empty strings, so existing keys
                // whose slot is missing can still be written.
                while (val_idx >= row.Count)
                    row.Add(string.Empty);
                row[val_idx] = value;
            }
        }

        /// <summary>
        /// Positional access bypasses the map; the setter never grows the row and throws
        /// NotSupportedException for an index at or past Count.
        /// </summary>
        public object this[int index]
        {
            get
            {
                return row[index];
            }
            set
            {
                if (index >= row.Count)
                    throw new NotSupportedException();
                row[index] = value;
            }
        }

        void IDictionary<string, object>.Add(string key, object value)
        {
            this[key] = value;
        }

        public bool ContainsKey(string key)
        {
            return fieldNameToIndex.ContainsKey(key);
        }

        bool IDictionary<string, object>.Remove(string key)
        {
            throw new NotSupportedException();
        }

        public bool TryGetValue(string key, out object value)
        {
            if (fieldNameToIndex.ContainsKey(key))
            {
                int val_idx = fieldNameToIndex[key];
                value = val_idx < row.Count ? row[val_idx] : null;
                return true;
            }
            value = null;
            return false;
        }

        public int Count
        {
            get
            {
                // Counts keys in the map, which may exceed the number of values in row.
                return fieldNameToIndex.Count;
            }
        }

        bool ICollection<KeyValuePair<string, object>>.IsReadOnly
        {
            get
            {
                return true;
            }
        }

        void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> item)
        {
            throw new NotSupportedException();
        }

        void ICollection<KeyValuePair<string, object>>.Clear()
        {
            throw new NotSupportedException();
        }

        bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item)
        {
            object val;
            if (TryGetValue(item.Key, out val))
            {
                return val == item.Value;
            }
            return false;
        }

        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            // Writes pairs in the map's key order starting at arrayIndex; every mapped index must
            // exist in row, since row[val_idx] is read directly.
            Dictionary<string, int>.KeyCollection keys = fieldNameToIndex.Keys;
            int i = 0;
            foreach (string key in keys)
            {
                int val_idx = fieldNameToIndex[key];
                array[i + arrayIndex] = new KeyValuePair<string, object>(key, row[val_idx]);
                i++;
            }
        }

        bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A foreach over a PrintOrderDict throws; use ToDictionary to enumerate it.
        /// </summary>
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            throw new NotSupportedException();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            throw new NotSupportedException();
        }

        public IDictionary<string, object> ToDictionary()
        {
            // Keeps the map's key order and fills null for indexes beyond the row, matching the
            // string indexer's getter.
            OrderedDictionary<string, object> dict = new OrderedDictionary<string, object>();
            foreach (KeyValuePair<string, int> kv in fieldNameToIndex)
            {
                dict[kv.Key] = kv.Value < row.Count ? row[kv.Value] : null;
            }
            return dict;
        }
    }
}
