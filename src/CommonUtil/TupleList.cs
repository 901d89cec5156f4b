/*
 * TupleList gathers two- or three-string tuples in insertion order and, having Add overloads plus
 * IEnumerable, accepts collection-initializer syntax such as { {"a","b"}, {"c","d","e"} };
 * RefValue<T> puts a struct behind a reference so several holders share one mutable Value,
 * comparing and hashing by that Value.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace CommonUtil
{
    public class TupleList : IEnumerable
    {
        /// <summary>
        /// Both tuple arities sit side by side, so readers must not assume an Item3.
        /// </summary>
        private List<object> list = new List<object>();

        public TupleList()
        {

        }

        public void Add(string key, string value)
        {
            list.Add(new Tuple<string, string>(key, value));
        }

        public void Add(string key, string value1, string value2)
        {
            list.Add(new Tuple<string, string, string>(key, value1, value2));
        }
        /// <summary>Each entry is a two- or three-string Tuple, read by its Item fields.</summary>
        public IEnumerator<dynamic> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)list).GetEnumerator();
        }
    }

    public class RefValue<T> where T : struct /*表示值类型的约束保证泛型使用的类型仍然只能用来装载值类型数据*/
    {
        public T Value;
        public RefValue(T val)
        {
            this.Value = val;
        }
        public override bool Equals(object other)
        {
            if (other == null) return false;
            // Only the same T matches: a RefValue<int> never equals a RefValue<long> or a bare
            // int.
            if (other is RefValue<T>)
            {
                return this.Value.Equals(((RefValue<T>)other).Value);
            }
            else
            {
                return false;
            }
        }
        public override string ToString()
        {
            return Value.ToString();
        }
        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }
    }
}
