using System;
using System.Collections.Generic;
using System.Globalization;

namespace CommonUtil
{
    /// <summary>
    /// Conversions of values read from rows, JSON and views. Null, DBNull and text that does not
    /// parse give the default instead of an exception.
    /// </summary>
    public static class ExtensionMethods
    {
        private static string Text(object o)
        {
            return o == null || o is DBNull ? null : Convert.ToString(o, CultureInfo.InvariantCulture).Trim();
        }

        public static decimal ToDecimal(this object o, decimal def = 0)
        {
            if (o == null || o is DBNull) return def;
            if (o is bool b) return b ? 1 : 0;
            if (o is IConvertible && !(o is string))
            {
                try { return Convert.ToDecimal(o, CultureInfo.InvariantCulture); } catch (Exception) { return def; }
            }
            return decimal.TryParse(Text(o), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : def;
        }

        public static long ToLong(this object o, long def = 0)
        {
            if (o is long l) return l;
            if (o is int i) return i;
            if (o is bool b) return b ? 1 : 0;
            if (o is Enum en) return Convert.ToInt64(en);
            var s = Text(o);
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)) return v;
            return s == null || !decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? def : (long)d;
        }

        public static int ToInteger(this object o, int def = 0)
        {
            return (int)ToLong(o, def);
        }

        /// <summary>The last n characters of s (all of s when it is shorter).</summary>
        public static string Right(this string s, int n)
        {
            return s.Length <= n ? s : s.Substring(s.Length - n);
        }

        /// <summary>string.Format with s as the format.</summary>
        public static string Fmt(this string s, params object[] args)
        {
            return string.Format(s, args);
        }

        public static bool ToBool(this object o)
        {
            if (o is bool b) return b;
            var s = Text(o);
            if (string.IsNullOrEmpty(s)) return false;
            if (bool.TryParse(s, out var v)) return v;
            return ToDecimal(s) != 0;
        }

        /// <summary>
        /// Rounds to precision digits (a negative precision keeps every digit); keepZero keeps the
        /// trailing zeros of that precision, otherwise they are dropped with a bare point.
        /// </summary>
        public static string ToString(this decimal d, int precision, bool keepZero = false)
        {
            if (precision >= 0) d = Math.Round(d, precision, MidpointRounding.AwayFromZero);
            var s = keepZero && precision >= 0 ? d.ToString("F" + precision, CultureInfo.InvariantCulture) : d.ToString(CultureInfo.InvariantCulture);
            return !keepZero && s.Contains(".") ? s.TrimEnd('0').TrimEnd('.') : s;
        }

        public static TValue GetValue<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, TValue def = default(TValue))
        {
            return key != null && dict != null && dict.TryGetValue(key, out var value) ? value : def;
        }

        /// <summary>Copies other's entries into dict (other's value wins on a shared key) and returns dict.</summary>
        public static IDictionary<TKey, TValue> Merge<TKey, TValue>(this IDictionary<TKey, TValue> dict, IDictionary<TKey, TValue> other)
        {
            return other == null ? dict : dict.Append(other);
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items) action(item);
        }

        public static bool In<TKey, TValue>(this TKey key, IDictionary<TKey, TValue> dict)
        {
            return dict.ContainsKey(key);
        }

        /// <summary>Copies every entry of other into dict, replacing the values of keys it has.</summary>
        public static IDictionary<TKey, TValue> Append<TKey, TValue>(this IDictionary<TKey, TValue> dict, IDictionary<TKey, TValue> other)
        {
            foreach (var kv in other) dict[kv.Key] = kv.Value;
            return dict;
        }

        /// <summary>A copy of a row or map answered by the server (empty when it is none).</summary>
        public static Dictionary<string, object> ToDictionary(this object o)
        {
            return o is IDictionary<string, object> d ? new Dictionary<string, object>(d) : new Dictionary<string, object>();
        }

        /// <summary>The value under key as an int (def when it is missing or does not parse).</summary>
        public static int Integer(this IDictionary<string, object> dict, string key, int def = 0)
        {
            return dict.GetValue(key).ToInteger(def);
        }

        /// <summary>The value rounded to the given number of decimals.</summary>
        public static decimal Round(this decimal d, int decimals)
        {
            return Math.Round(d, decimals);
        }
    }
}
