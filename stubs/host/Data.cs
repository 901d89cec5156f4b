// Stand-in host's data: the data file (login, session and init parameters, the ERP server's
// answers, what devices return), the ERP server stand-in that answers each remote call with the
// rows the data file lists under its name and prints the call, the local SQLite database built
// from schema/local.sql, and a small JSON reader and writer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using LorreZo.Model;
using Mono.Data.Sqlite;

namespace Host
{
    static class Json
    {
        public static object Read(string json)
        {
            // Mono's reader refuses a bare null, which the program sends for SetValue(null).
            if (json.Trim() == "null") return null;
            // MaxJsonLength is raised because JavaScriptSerializer otherwise rejects input longer
            // than its default of 2097152 characters.
            return Plain(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json));
        }
        // Arrays come back as List<object> and objects as Dictionary<string, object>, as the program's own JSON gives them.
        static object Plain(object o)
        {
            var d = o as Dictionary<string, object>;
            if (d != null) return d.ToDictionary(kv => kv.Key, kv => Plain(kv.Value));
            var a = o as object[];
            if (a != null) return a.Select(Plain).ToList();
            return o;
        }
        public static string Write(object o)
        {
            var sb = new StringBuilder();
            Write(sb, o);
            return sb.ToString();
        }
        static void Write(StringBuilder sb, object o)
        {
            if (o == null || o is DBNull) sb.Append("null");
            else if (o is string || o is char) Quote(sb, o.ToString());
            else if (o is bool) sb.Append((bool)o ? "true" : "false");
            else if (o is Enum) sb.Append(Convert.ToInt64(o));
            else if (o is IFormattable && o.GetType().IsPrimitive || o is decimal) sb.Append(((IFormattable)o).ToString(null, CultureInfo.InvariantCulture));
            else if (o is DateTime) Quote(sb, ((DateTime)o).ToString("yyyy-MM-dd HH:mm:ss"));
            else if (o is IEnumerable<KeyValuePair<string, object>>)
                sb.Append('{').Append(string.Join(",", ((IEnumerable<KeyValuePair<string, object>>)o).Select(kv => Write(kv.Key) + ":" + Write(kv.Value)))).Append('}');
            else if (o is IDictionary)
                sb.Append('{').Append(string.Join(",", ((IDictionary)o).Keys.Cast<object>().Select(k => Write(Convert.ToString(k)) + ":" + Write(((IDictionary)o)[k])))).Append('}');
            else if (o is IEnumerable) sb.Append('[').Append(string.Join(",", ((IEnumerable)o).Cast<object>().Select(Write))).Append(']');
            else if (o is Delegate) Quote(sb, "<callback>");
            else Quote(sb, o.ToString());
        }
        static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var c in s) {
                switch (c) {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default: if (c < ' ') sb.AppendFormat("\\u{0:x4}", (int)c); else sb.Append(c); break;
                }
            }
            sb.Append('"');
        }
    }

    static class Data
    {
        public static Dictionary<string, object> File = new Dictionary<string, object>();
        public static Dictionary<string, object> Section(string name)
        {
            object o;
            return File.TryGetValue(name, out o) && o is Dictionary<string, object> ? (Dictionary<string, object>)o : new Dictionary<string, object>();
        }
        public static object Value(string section, string key) { object v; return Section(section).TryGetValue(key, out v) ? v : null; }
        public static void Load(string path)
        {
            if (path != null) File = (Dictionary<string, object>)Json.Read(System.IO.File.ReadAllText(path));
        }
        public static string Text(object o)
        {
            return o == null ? null : o is bool ? ((bool)o ? "1" : "0") : Convert.ToString(o, CultureInfo.InvariantCulture);
        }
    }

    static class Db
    {
        public const int Local = 1, Remote = 2;
        static readonly MethodInfo bindParams = typeof(DBWraper).GetMethod("BindParams", BindingFlags.NonPublic | BindingFlags.Static);
        static readonly MethodInfo rowSetAdd = typeof(RowSet).GetMethod("Add", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(int), typeof(object) }, null);
        static readonly FieldInfo connectionField = typeof(DBWraper).GetField("connection", BindingFlags.NonPublic | BindingFlags.Instance);
        // The statements being bound: the values that the program's own BindParams hands to InternalBindParam.
        static readonly Dictionary<IntPtr, List<KeyValuePair<string, object>>> statements = new Dictionary<IntPtr, List<KeyValuePair<string, object>>>();
        static int nextStatement = 1;
        static SqliteConnection local;

        public static void OpenLocal()
        {
            local = new SqliteConnection("Data Source=:memory:");
            local.Open();
            using (var cmd = local.CreateCommand()) {
                cmd.CommandText = System.IO.File.ReadAllText(Program.Path("schema/local.sql"));
                cmd.ExecuteNonQuery();
            }
            // Rows the data file gives for local tables, e.g. "local": {"config": [{"key": "k", "value": "v"}]}.
            foreach (var table in Data.Section("local"))
                foreach (Dictionary<string, object> row in (IEnumerable)table.Value)
                    using (var cmd = local.CreateCommand()) {
                        cmd.CommandText = "insert or replace into " + table.Key + "(" + string.Join(",", row.Keys) + ") values(" + string.Join(",", row.Keys.Select(k => "?")) + ")";
                        foreach (var v in row.Values) cmd.Parameters.Add(new SqliteParameter { Value = v });
                        cmd.ExecuteNonQuery();
                    }
        }

        public static void Bind(IntPtr st, object val, string name)
        {
            statements[st].Add(new KeyValuePair<string, object>(name, val));
        }
        // Runs the program's own binding of the parameters, which comes back through InternalBindParam.
        static List<KeyValuePair<string, object>> Params(object[] ps)
        {
            var st = (IntPtr)nextStatement++;
            statements[st] = new List<KeyValuePair<string, object>>();
            try {
                Windows.Call(bindParams, null, st, IntPtr.Zero, ps ?? new object[0]);
                return statements[st];
            } finally {
                statements.Remove(st);
            }
        }

        public static RowSet Rows(DBWraper db, RowSetParams rsp, string sql, object[] ps)
        {
            var ps2 = Params(ps);
            List<string> names; List<object[]> rows;
            if ((IntPtr)connectionField.GetValue(db) == (IntPtr)Local) LocalQuery(sql, ps2, out names, out rows);
            else Server.Query(sql, ps2, out names, out rows);
            var rs = new RowSet(rows.Count, names.ToArray());
            foreach (var r in rows)
                for (int i = 0; i < r.Length; i++) rowSetAdd.Invoke(rs, new object[] { i, r[i] });
            return rs;
        }
        public static Row Row(DBWraper db, string sql, object[] ps)
        {
            var rs = Rows(db, null, sql, ps);
            return rs.Count == 0 ? null : rs.First();
        }

        static readonly Regex placeholder = new Regex(@"'(?:[^']|'')*'|""(?:[^""]|"""")*""|\?|[:@$][A-Za-z_]\w*");
        static void LocalQuery(string sql, List<KeyValuePair<string, object>> ps, out List<string> names, out List<object[]> rows)
        {
            names = new List<string>();
            rows = new List<object[]>();
            using (var cmd = local.CreateCommand()) {
                cmd.CommandText = sql;
                // Values bound without a name go, in order, to the placeholders that no named value fills.
                var positional = new Queue<object>(ps.Where(p => p.Key == null).Select(p => p.Value));
                var named = ps.Where(p => p.Key != null).GroupBy(p => p.Key.TrimStart(':', '@', '$')).ToDictionary(g => g.Key, g => g.Last().Value);
                var done = new HashSet<string>();
                foreach (Match m in placeholder.Matches(sql)) {
                    var t = m.Value;
                    if (t[0] == '\'' || t[0] == '"') continue;
                    if (t == "?") { cmd.Parameters.Add(new SqliteParameter { Value = Cell(positional.Count > 0 ? positional.Dequeue() : null) }); continue; }
                    var n = t.Substring(1);
                    if (!done.Add(n)) continue;
                    object v;
                    if (!named.TryGetValue(n, out v)) v = positional.Count > 0 ? positional.Dequeue() : null;
                    cmd.Parameters.Add(new SqliteParameter(t, Cell(v)));
                }
                try {
                    using (var r = cmd.ExecuteReader()) {
                        do {
                            if (r.FieldCount == 0) continue;
                            names = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToList();
                            rows = new List<object[]>();
                            while (r.Read())
                                rows.Add(Enumerable.Range(0, r.FieldCount).Select(i => FromCell(r.GetValue(i))).ToArray());
                        } while (r.NextResult());
                    }
                } catch (SqliteException e) {
                    throw new DbException(e.Message, (int)e.ErrorCode, null);
                }
            }
        }
        static object Cell(object v) { return v ?? DBNull.Value; }
        static object FromCell(object v)
        {
            if (v is DBNull) return null;
            // Mono.Data.Sqlite reads integer columns as long; values that fit are narrowed, so a
            // stored 3 comes back as int 3, while larger values stay long.
            if (v is long && (long)v >= int.MinValue && (long)v <= int.MaxValue) return (int)(long)v;
            return v;
        }
    }

    // The ERP server stand-in: it computes nothing, it answers from the data file's "calls".
    static class Server
    {
        public static string CallName(string sql)
        {
            sql = sql.Trim();
            return sql.StartsWith("call ", StringComparison.OrdinalIgnoreCase) ? sql.Substring(5).Trim() : sql;
        }
        public static void Query(string sql, List<KeyValuePair<string, object>> ps, out List<string> names, out List<object[]> rows)
        {
            var name = CallName(sql);
            var printed = ps.Where(p => p.Key == null).Select(p => p.Value).ToList();
            var named = ps.Where(p => p.Key != null).ToList();
            if (named.Count > 0) printed.Add(named.ToDictionary(p => p.Key, p => p.Value));
            Console.WriteLine("CALL " + name + " " + Json.Write(printed));
            var answer = Answer(name, Json.Write(printed));
            names = new List<string>();
            foreach (var r in answer) foreach (var k in r.Keys) if (!names.Contains(k, StringComparer.OrdinalIgnoreCase)) names.Add(k);
            var cols = names;
            rows = answer.Select(r => cols.Select(c => r.FirstOrDefault(kv => string.Equals(kv.Key, c, StringComparison.OrdinalIgnoreCase)).Value).ToArray()).ToList();
        }
        // A list of rows, one row (an object), or an error: {"error": "text", "code": 1062}.
        // An answer listed under the call as printed ("name [params]") comes before the one under its name.
        static List<Dictionary<string, object>> Answer(string name, string ps)
        {
            object o;
            var calls = Data.Section("calls");
            if (!calls.TryGetValue(name + " " + ps, out o) && !calls.TryGetValue(name, out o) || o == null) return new List<Dictionary<string, object>>();
            var d = o as Dictionary<string, object>;
            if (d != null && d.ContainsKey("error"))
                throw new DbException(Data.Text(d["error"]), d.ContainsKey("code") ? Convert.ToInt32(d["code"]) : 0, d.ContainsKey("sub_code") ? Data.Text(d["sub_code"]) : null);
            if (d != null) return new List<Dictionary<string, object>> { d };
            return ((IEnumerable)o).Cast<object>().Select(x => x as Dictionary<string, object> ?? new Dictionary<string, object> { { "value", x } }).ToList();
        }
    }
}
