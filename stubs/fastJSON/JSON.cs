// Stand-in for the fastJSON library, which no registry serves: only the members this program
// calls (JSON.Parse, JSON.ToJSON, JSON.ToDynamic, JSON.Parameters, and JSONParameters'
// UseEscapedUnicode and SerializeToLowerCaseNames). Newtonsoft.Json does the reading and writing.
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using CommonUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace fastJSON
{
    public class JSONParameters
    {
        /// <summary>true writes each non-ASCII character as \uXXXX, false writes it as it is.</summary>
        public bool UseEscapedUnicode = true;

        /// <summary>Writes the member names of objects in lower case; dictionary keys stay as they are.</summary>
        public bool SerializeToLowerCaseNames = false;
    }

    public static class JSON
    {
        /// <summary>The parameters of ToJSON(obj).</summary>
        public static JSONParameters Parameters = new JSONParameters();

        private static readonly IContractResolver plainNames = new DefaultContractResolver();
        private static readonly IContractResolver lowerNames = new DefaultContractResolver { NamingStrategy = new LowerCaseNamingStrategy() };

        public static string ToJSON(object obj)
        {
            return ToJSON(obj, Parameters);
        }

        /// <summary>
        /// Dictionaries become objects, lists and arrays become arrays, other objects give their
        /// public properties and fields. Enums are written as numbers, dates as "yyyy-MM-dd HH:mm:ss".
        /// </summary>
        public static string ToJSON(object obj, JSONParameters param)
        {
            var settings = new JsonSerializerSettings
            {
                ContractResolver = param.SerializeToLowerCaseNames ? lowerNames : plainNames,
                StringEscapeHandling = param.UseEscapedUnicode ? StringEscapeHandling.EscapeNonAscii : StringEscapeHandling.Default,
                DateFormatString = "yyyy-MM-dd HH:mm:ss"
            };
            return JsonConvert.SerializeObject(obj, settings);
        }

        /// <summary>
        /// An object gives an OrderedDictionary&lt;string, object&gt;, an array a List&lt;object&gt;;
        /// an integer gives an int, or a long where it does not fit; any other number a decimal.
        /// Strings stay strings, dates included. Text that is not JSON throws.
        /// </summary>
        public static object Parse(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)))
            {
                reader.DateParseHandling = DateParseHandling.None;
                reader.FloatParseHandling = FloatParseHandling.Decimal;
                Next(reader);
                object value = ReadValue(reader);
                if (reader.Read())
                    throw new JsonReaderException("Unexpected text after the JSON value at " + reader.Path);
                return value;
            }
        }

        /// <summary>As Parse, but each object is a DynamicJson, whose members read as o.name or o["name"].</summary>
        public static dynamic ToDynamic(string json)
        {
            return DynamicJson.Wrap(Parse(json));
        }

        private static object ReadValue(JsonReader reader)
        {
            switch (reader.TokenType)
            {
                case JsonToken.StartObject:
                    var obj = new OrderedDictionary<string, object>();
                    while (Next(reader) == JsonToken.PropertyName)
                    {
                        string name = (string)reader.Value;
                        Next(reader);
                        obj[name] = ReadValue(reader);
                    }
                    return obj;
                case JsonToken.StartArray:
                    var list = new List<object>();
                    while (Next(reader) != JsonToken.EndArray)
                        list.Add(ReadValue(reader));
                    return list;
                case JsonToken.Integer:
                    if (reader.Value is long && (long)reader.Value >= int.MinValue && (long)reader.Value <= int.MaxValue)
                        return (int)(long)reader.Value;
                    return reader.Value;
                case JsonToken.Float:
                case JsonToken.String:
                case JsonToken.Boolean:
                case JsonToken.Null:
                    return reader.Value;
                default:
                    throw new JsonReaderException("Unexpected " + reader.TokenType + " at " + reader.Path);
            }
        }

        private static JsonToken Next(JsonReader reader)
        {
            if (!reader.Read())
                throw new JsonReaderException("Unexpected end of JSON text");
            return reader.TokenType;
        }

        private class LowerCaseNamingStrategy : NamingStrategy
        {
            protected override string ResolvePropertyName(string name)
            {
                return name.ToLowerInvariant();
            }
        }
    }

    /// <summary>
    /// What ToDynamic gives for a JSON object: its members read as o.name or o["name"], and it
    /// passes wherever an IDictionary&lt;string, object&gt; is taken.
    /// </summary>
    public class DynamicJson : DynamicObject, IDictionary<string, object>
    {
        private readonly IDictionary<string, object> dict;

        private DynamicJson(IDictionary<string, object> dict)
        {
            this.dict = dict;
        }

        /// <summary>Wraps each object of a parsed value in place, however deep it lies.</summary>
        internal static object Wrap(object value)
        {
            var d = value as IDictionary<string, object>;
            if (d != null)
            {
                foreach (var key in d.Keys.ToList())
                    d[key] = Wrap(d[key]);
                return new DynamicJson(d);
            }
            var list = value as List<object>;
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                    list[i] = Wrap(list[i]);
            }
            return value;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            return dict.TryGetValue(binder.Name, out result);
        }

        public object this[string key] { get { return dict[key]; } set { dict[key] = value; } }
        public ICollection<string> Keys { get { return dict.Keys; } }
        public ICollection<object> Values { get { return dict.Values; } }
        public int Count { get { return dict.Count; } }
        public bool IsReadOnly { get { return false; } }
        public void Add(string key, object value) { dict.Add(key, value); }
        public void Add(KeyValuePair<string, object> item) { dict.Add(item); }
        public void Clear() { dict.Clear(); }
        public bool Contains(KeyValuePair<string, object> item) { return dict.Contains(item); }
        public bool ContainsKey(string key) { return dict.ContainsKey(key); }
        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) { dict.CopyTo(array, arrayIndex); }
        public bool Remove(string key) { return dict.Remove(key); }
        public bool Remove(KeyValuePair<string, object> item) { return dict.Remove(item); }
        public bool TryGetValue(string key, out object value) { return dict.TryGetValue(key, out value); }
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() { return dict.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return dict.GetEnumerator(); }
    }
}
