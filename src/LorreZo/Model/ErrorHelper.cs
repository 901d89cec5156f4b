/*
 * Wraps a native database connection supplied by the hosting runtime and presents its results to
 * managed code. DbException turns numeric error codes into user-facing messages. Row and RowSet
 * expose result rows as case-insensitive dictionaries over object arrays, and every Row a RowSet
 * hands out shares that set's single field-name-to-index map. DBWraper forwards SQL to
 * runtime-implemented methods, flattens parameters, and turns stored-procedure results into rows
 * or decoded JSON. DB and LDB are static front ends over two separately initialized connections,
 * each with a key/value settings accessor, and Init must run before any other member.
 */
using System;

using System.Linq;
using System.Collections.Generic;
using CommonUtil;

namespace LorreZo.Model {
	/// <summary>
	/// Carries a numeric code in HResult plus an optional sub-code; ToString is overridden so that
	/// printing the exception yields a user-facing message rather than the type name and stack
	/// trace.
	/// </summary>
	public class DbException : Exception {
        private string subCode;

        /// <summary>
        /// The code is stored in the inherited HResult, so Code reads back exactly what was passed
        /// here, including negative values such as the -1 used for unknown parameter types.
        /// </summary>
        public DbException(string message, int code,string subCode)
            : base(message) {
				HResult = code;
                this.subCode=subCode;
		}

        public int Code {
			get { return HResult; }
		}

        public string SubCode {
            get { return subCode; }
        }

        /// <summary>
        /// Routes through the one-argument overload with no replacement text, so codes that rely on
        /// duplicateMessage (15, 101, 1451) fall back to their own defaults.
        /// </summary>
        public override string ToString () {
			return ToString (null);
		}

        /// <summary>
        /// Starts from the original Message and lets the switch on HResult overwrite it; codes
        /// without a case keep the original text unless the default branch matches. Example: code
        /// 1451 with duplicateMessage "name taken" returns "name taken", while the same code with
        /// null returns the original Message unchanged.
        /// </summary>
        public string ToString(string duplicateMessage) {
			String message = this.Message;

			switch (HResult) {
            case 16:
                //禁用SQL抛出的错误需要拼上返回的错误信息
                break;
            case 3:
                message = "数据库设置错误,请您联系客服";
                break;
            case 4:
                message = "当前版本已失效，请您升级后再登录";
                break;
            case 5:
                message = "重连错误过多";
                break;
            case 6:
                message = "数据库已经连接";
                break;
            case 7:
                message = "您的证书无效，请联系您的实施";
                break;
            case 8:
                message = "您的证书过期，请联系您的实施";
                break;
            case 10:
                // The comparison is exact and case-sensitive, so only the literal "auth failed"
                // picks the first text; any other message under code 10 gets the second.
                if (message == "auth failed")
                {
                    message = "网络错误，请稍等一分钟后重试";
                }
                else
                {
                    message = "密码错误或帐号不存在";
                }
				break;
            case 11:
                message = "连接数达到上限，请稍后重试";
                break;
            case 12:
                message = "服务器异常，请联系您的实施";
                break;
            case 21:
                message = "无法连接到网络，请检查您的网络设置或者网线接口";
                break;
            case 23:
                message = "无法连接到网络，请检查您的网络设置或者网线接口";
                break;
            case 27:
                message = "服务器异常，请联系您的实施";
                break;
            case 28:
                message = "无法连接到服务器";
                break;
            case 29:
                message = "无法连接到网络，请检查您的网络设置或者网线接口";
                break;
            case 30:
                message = "服务器异常，请联系您的实施";
                break;
            case 24:
                message = "无法连接到网络，请检查您的网络设置或者网线接口";
                break;
            case 25:
                message = "内存不足请联系您的实施";
                break;
            case 15:
                // An empty or null replacement falls back to the fixed text; otherwise the
                // caller's text wins.
                if (string.IsNullOrEmpty(duplicateMessage))
                {
                    message = "卖家账号已经停用,请您联系销售人员";
                }
                else
                {
                    message = duplicateMessage;
                }
                break;
            case 48:
                message = "操作已取消";
                break;
            case 18:
                message = "操作超时，请检查网络后重试";
                break;
            case 13:
                message = "服务器已升级,请重新登录";
                break;
            case 19:
                // Only a message beginning with "invalid arguments" is replaced; any other message
                // under code 19 passes through as the original text.
                if (message.StartsWith("invalid arguments"))
                {
                    message = "无效参数";
                }
                break;
            case 1406:
                message="输入数据太长，超出字段长";
                break;
            case 1644:
                //存储过程中的错误也要拼上提示信息
                break;
            case 49:
                message = "当前任务正在执行中,请稍候";
                break;
            // Both codes share this branch: the caller's replacement text is used when given,
            // otherwise the original Message is kept.
            case 101:
            case 1451:
                if (!string.IsNullOrEmpty(duplicateMessage))
                {
                    message = duplicateMessage;
                }
                break;
            case 1213:
                message = "网络延时,请重试！";
                break;
            case 1366:
                // Every branch assigns the same text, so any message under code 1366 ends up with
                // it regardless of its prefix.
                if (message.StartsWith("Incorrect integer value") || message.StartsWith("Incorrect decimal value"))
                {
                    message = "数据无效，请输入正确信息";
                }
                else if (message.StartsWith("Incorrect string value"))
                {
                    message = "数据无效，请输入正确信息";
                }
                else
                {
                    message = "数据无效，请输入正确信息";
                }
                break;
            case 1265:
                message="数据超出表示范围";
                break;
            case 1264:
                message = "数据超限";
                break;
            default:
                // Contains is ordinal and case-sensitive, so "deadlock" in lower case does not
                // match and keeps the original message.
                if (message.Contains("Deadlock"))
                {
                    message = "网络延时,请重试！";
                }

                break;
            }
            return message;
		}
	}


}


namespace LorreZo.Model {
    /// <summary>
    /// Walks the keys of the field map and pairs each with the value at its mapped index, so order
    /// follows the dictionary's key order, not column order.
    /// </summary>
    public class RowEnumerator : IEnumerator<KeyValuePair<string, object>> {
        private Dictionary<string, int> fieldNameToIndex;
        private object[] row;
        IEnumerator<string> enumerator;

        public RowEnumerator(Dictionary<string, int> fieldNameToIndex, object[] row) {
            this.fieldNameToIndex = fieldNameToIndex;
            this.row = row;
            this.enumerator = fieldNameToIndex.Keys.GetEnumerator();

        }

        /// <summary>
        /// Each access rebuilds the pair from the current key; reading before the first MoveNext or
        /// after it returns false depends on the key enumerator's Current at that point.
        /// </summary>
        public KeyValuePair<string, object> Current {
            get {
                string key = enumerator.Current;
                int index = fieldNameToIndex[key];
                return new KeyValuePair<string, object>(key, row[index]);
            }
        }

        object System.Collections.IEnumerator.Current {
            get {
                string key = enumerator.Current;
                int index = fieldNameToIndex[key];
                return new KeyValuePair<string, object>(key, row[index]);
            }
        }

        public bool MoveNext() {
           return enumerator.MoveNext();
        }

        public void Reset() {
            enumerator.Reset();
        }

        public void Dispose() {
            enumerator.Dispose();
        }
    }

    /// <summary>
    /// Debugger proxy for Row: it snapshots all entries into an array so the watch window shows
    /// key/value pairs instead of the private map and array.
    /// </summary>
    internal class RowDebugView {

        private IDictionary<string, object> dict;

        public RowDebugView(IDictionary<string, object> dictionary) {
            if (dictionary == null) {
                throw new ArgumentNullException("dictionary");
            }
            this.dict = dictionary;
        }

        /// <summary>
        /// RootHidden makes the debugger list the array's elements directly under the row instead
        /// of under an Items node.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.RootHidden)]
        public KeyValuePair<string, object>[] Items {
            get {
                KeyValuePair<string, object>[] array = new KeyValuePair<string, object>[dict.Count];
                this.dict.CopyTo(array, 0);
                return array;
            }
        }

    }

    /// <summary>
    /// A dictionary view over one result row: a name-to-index map resolves a column name to a slot
    /// in the object array. Keys are matched case-insensitively when the map comes from either
    /// constructor path shown here.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("DB.Row Count = {Count}")]
    [System.Diagnostics.DebuggerTypeProxy(typeof(RowDebugView))]
    public class Row : IDictionary<string, object> {


        private Dictionary<string, int> fieldNameToIndex;
        private object[] row;

        /// <summary>
        /// Assigns indices 0, 1, 2… in array order; two names that differ only in case collide
        /// under OrdinalIgnoreCase and make Add throw ArgumentException.
        /// </summary>
        public Row(string[] fieldNames, object[] row) {
            this.fieldNameToIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int index = 0;
            foreach (string fieldName in fieldNames) {
                fieldNameToIndex.Add(fieldName, index++);
            }
            this.row = row;
        }

        /// <summary>
        /// Keeps the caller's map by reference; rows built by RowSet all share one map, so a key
        /// added through the string setter on one such row becomes a key of every row in that set.
        /// </summary>
        public Row(Dictionary<string, int> fieldNameToIndex, object[] row) {
            this.fieldNameToIndex = fieldNameToIndex;
            this.row = row;
        }

        public ICollection<string> Keys {
            get { return fieldNameToIndex.Keys; }
        }

        public ICollection<object> Values {
            // Returns the backing array itself, which after growth by the setters can be longer
            // than Count and hold trailing null slots.
            get { return row; }
        }

        public object this[string key] {
            get {
                // An unknown key makes the Dictionary indexer throw KeyNotFoundException; use
                // TryGetValue to probe.
                int index = fieldNameToIndex[key];
                return row[index];
            }
            // An unknown key is appended with index equal to the current key count, then the array
            // is grown if that index falls past its end.
            set {
                int index;
                if (fieldNameToIndex.ContainsKey(key)) {
                    index = fieldNameToIndex[key];
                } else {
                    index = fieldNameToIndex.Count;
                    fieldNameToIndex[key] = index;
                }
                // Growth is rounded up to a multiple of 8. Example: length 3, new index 3 gives
                // add = 1, then add += 7 to 8, so the array becomes 11 long.
                if (index >= row.Length) {
                    int add=index - row.Length + 1;
                    if ((add & 7) != 0) {
                        add += 8 - (add & 7);
                    }
                    Array.Resize(ref row, row.Length + add);
                }
                row[index] = value;
            }
        }

        public object this[int index] {
            get {
                return row[index];
            }
            set {
                // Grows the array with the same multiple-of-8 rounding, but registers no key, so a
                // value stored past the mapped columns is reachable only by position.
                if (index >= row.Length) {
                    int add = index - row.Length + 1;
                    if ((add & 7) != 0) {
                        add += 8 - (add & 7);
                    }
                    Array.Resize(ref row, row.Length + add);
                }
                row[index] = value;
            }
        }

        /// <summary>
        /// Adding and removing keys through the interface is rejected; new keys enter only via the
        /// string indexer's setter.
        /// </summary>
        void IDictionary<string, object>.Add(string key, object value) {
            throw new NotSupportedException();
        }

        public bool ContainsKey(string key) {
            return fieldNameToIndex.ContainsKey(key);
        }

        bool IDictionary<string, object>.Remove(string key) {
            throw new NotSupportedException();
        }

        public bool TryGetValue(string key, out object value) {
            if (fieldNameToIndex.ContainsKey(key)) {
                int index = fieldNameToIndex[key];
                value = row[index];
                return true;
            } else {
                value = null;
                return false;
            }
        }

        public int Count {
            get { return this.fieldNameToIndex.Count; }
        }

        /// <summary>
        /// Reports read-only to ICollection callers even though both indexers can still write
        /// values.
        /// </summary>
        bool ICollection<KeyValuePair<string, object>>.IsReadOnly {
            get { return true; }
        }

        void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> item) {
            throw new NotSupportedException();
        }

        void ICollection<KeyValuePair<string, object>>.Clear() {
            throw new NotSupportedException();
        }

        bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item) {
            object value;
            if (this.TryGetValue(item.Key, out value)) {
                // Compares with reference equality on object, so two separately boxed equal
                // numbers or two equal but distinct strings do not match.
                return value == item.Value;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Writes Count entries starting at arrayIndex in map key order; the target must have room,
        /// otherwise the array write throws IndexOutOfRangeException.
        /// </summary>
        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) {
            var keys = this.fieldNameToIndex.Keys;
            int i = 0;
            foreach (var key in keys) {
                int index = this.fieldNameToIndex[key];
                array[i + arrayIndex] = new KeyValuePair<string, object>(key, row[index]);
                i++;
            }
        }

        bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item) {
            throw new NotSupportedException();
        }


        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() {
            return new RowEnumerator(fieldNameToIndex, row);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return new RowEnumerator(fieldNameToIndex, row);
        }

        public IDictionary<string, object> ToDictionary() {
            // Copies entries into an ordered dictionary so the returned object keeps the
            // enumeration order and no longer shares storage with this row.
            var dict = new CommonUtil.OrderedDictionary<string, object>();
            foreach (var item in this) {
                dict[item.Key] = item.Value;
            }
            return dict;
        }
    }

    /// <summary>
    /// Position-based enumerator over a RowSet's stored arrays; it starts at -1 so the first
    /// MoveNext lands on index 0.
    /// </summary>
    public class RowSetEnumerator : IEnumerator<Row> {

        private Dictionary<string, int> fieldNameToIndex;
        private List<object[]> values;
        private int position = -1;

        public RowSetEnumerator(Dictionary<string, int> fieldNameToIndex,List<object[]> values){
            this.fieldNameToIndex=fieldNameToIndex;
            this.values=values;
        }

        public Row Current {
            // A new Row wrapper is built on every access, sharing the set's map and the stored
            // array for that position.
            get { return new Row(fieldNameToIndex,values[position]); }
        }

        object System.Collections.IEnumerator.Current {
			get {return new Row(fieldNameToIndex,values[position]); }
		}
		public bool MoveNext () {
			// Position keeps increasing past the end, so repeated calls after the last row keep
			// returning false.
			position++;
			if (position >= values.Count) {
				return false;
			}
			return true;
		}
		public void Reset () {
			position = -1;
		}

		public void Dispose() {
		}
	}
	/// <summary>
	/// Holds all rows of a result as object arrays plus one field map shared with every Row it
	/// returns; rows are read by index, enumeration, or the Next/CurrentRow cursor.
	/// </summary>
	public class RowSet : IList<Row> {


        /// <summary>
        /// Created per set with OrdinalIgnoreCase, so column lookups on every row of this set
        /// ignore case.
        /// </summary>
        private Dictionary<string, int> fieldNameToIndex=new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private List<object[]> values=new List<object[]>();
        private int foundRows;
        private   object[] lastRow;
        /// <summary>
        /// One-based cursor for Next/CurrentRow: 0 means Next has not been called yet, n means row
        /// n-1 is current.
        /// </summary>
        private int curentIndex;

       /// <summary>
       /// Field names are indexed in order; a duplicate name, case ignored, throws from
       /// Dictionary.Add.
       /// </summary>
       public RowSet ( int foundRows, string[] fieldNames) {
            int index = 0;
			foreach (string fieldName in fieldNames) {
                fieldNameToIndex.Add(fieldName,index++);
			}

            this.foundRows = foundRows;
		}


        public int FoundRows {
            get {return foundRows; }
        }

        /// <summary>
        /// Fills rows cell by cell: index 0 allocates a new array sized to the column count and
        /// appends it, and later indices write into that latest row, so each row must begin with
        /// index 0.
        /// </summary>
        private void Add(int index,object val) {
            if (index == 0) {
                this.lastRow=new object[fieldNameToIndex.Count];
                this.values.Add(lastRow);
            }
            lastRow[index] = val;
        }

        public Row this[int index] {
			// Wraps the stored array without copying, so writes made through the returned Row's
			// existing slots are visible in the set.
			get { return new Row(fieldNameToIndex, values[index]); }
			set { throw new NotSupportedException(); }
		}

        public Row CurrentRow {
            // Before the first Next it returns row 0, the same row the first Next selects; on an
            // empty set this[0] throws ArgumentOutOfRangeException from the list.
            get {
                if (curentIndex == 0) {
                    return this[0];
                } else {
                    return this[curentIndex - 1];
                }
            }
        }

        public bool Next() {
            // Example with 3 rows: three calls return true and move the cursor to 3, and the
            // fourth returns false and leaves it at 3.
            if (curentIndex >= Count) {
                return false;
            }
            curentIndex++;
            return true;
        }


        /// <summary>
        /// The three To*List methods enumerate the same Row wrappers and differ only in the element
        /// type of the returned list.
        /// </summary>
        public List<IDictionary<string,object>> ToList() {
            var list = new List<IDictionary<string, object>>();
            foreach (var row in this) {
                list.Add(row);
            }
            return list;
        }

        public List<Row> ToRowList() {
            var list = new List<Row>();
            foreach (var row in this) {
                list.Add(row);
            }
            return list;
        }

        public List<object> ToObjectList() {
            var list = new List<object>();
            foreach (var row in this) {
                list.Add(row);
            }
            return list;
        }

        int IList<Row>.IndexOf(Row row) {
			throw new NotSupportedException();
		}
		void IList<Row>.Insert(int index, Row item) {
			throw new NotSupportedException();
		}
		void IList<Row>.RemoveAt(int index) {
			throw new NotSupportedException();
		}

		public int Count {
			get { return this.values.Count; }
		}

		bool ICollection<Row>.IsReadOnly {
			get { return true; }
		}

		void ICollection<Row>.Add(Row item) {
			throw new NotSupportedException();
		}

		void ICollection<Row>.Clear() {
			throw new NotSupportedException();
		}

		bool ICollection<Row>.Contains(Row item) {
			throw new NotSupportedException();
		}

		void ICollection<Row>.CopyTo(Row[] array, int arrayIndex) {
			throw new NotSupportedException();
		}

		bool ICollection<Row>.Remove(Row item) {
			throw new NotSupportedException();
		}

		public IEnumerator<Row> GetEnumerator() {
			return new RowSetEnumerator(fieldNameToIndex, values);
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return new RowSetEnumerator(fieldNameToIndex, values);
        }
	}
    /// <summary>
    /// Options passed to the runtime-implemented Rows and BackRows overloads; the defaults are
    /// false and zero.
    /// </summary>
    public class RowSetParams {
		public bool FoundRows = false;
		public int PageSize = 0;
        public int PageNo = 0;
    }

    /// <summary>
    /// Holds a native connection handle; the extern members are implemented by the hosting runtime,
    /// and the managed members layer parameter conversion, locking and stored-procedure result
    /// handling over them.
    /// </summary>
    public class DBWraper {

        private IntPtr connection;

        public DBWraper(IntPtr connection) {
            this.connection = connection;
        }

        /// <summary>
        /// InternalCall means the body is supplied by the runtime host; calling these members
        /// without such a host fails at runtime.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        extern static private void InternalBindParam(IntPtr st, IntPtr uses, object val, String name);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        extern public void Exec(string sql, object[] ps);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        extern public RowSet Rows(RowSetParams rsp, string sql, params object[] ps);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        extern public RowSet BackRows(RowSetParams rsp, string sql, params object[] ps);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        extern public void ReBackConnect();


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        extern public void OpenBackConnect();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        extern public void TryLockBack();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        extern public void LockBack();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        extern public void UnLockBack();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        extern public Row Row(string sql, params object[] ps);


        /// <summary>
        /// Chooses a binding form by runtime type. Int32, Int64 and String go through unchanged,
        /// Boolean becomes 1 or 0, and the remaining types are handled by the branches below. The
        /// name is null for positional values and set for values reached through a dictionary key
        /// or property.
        /// </summary>
        static private void BindParam(IntPtr st, IntPtr uses, object val, string name = null) {

            if (val is Int32 || val is String || val is Int64) {
                InternalBindParam(st, uses, val, name);
            } else if (val is Boolean) {
                InternalBindParam(st, uses, ((bool)val ? 1 : 0), name);
            } else if (val is Decimal) {
                // Decimal is bound as its ToString text, which follows the current culture's
                // formatting.
                InternalBindParam(st, uses, val.ToString(), name);
            }else if (val is Dictionary<string, object>) {
                // Each entry is bound recursively with its key as the parameter name, so nested
                // dictionaries flatten into named parameters.
                var dict = (Dictionary<string, object>)val;
                foreach (var key in dict.Keys) {
                    BindParam(st, uses, dict[key], key);
                }
            } else if (val is List<int> || val is List<long>|| val is List<object> || val is List<Dictionary<string, object>>) {
                InternalBindParam(st, uses, JSON.Stringify(val),name);
            } else if (val == null) {
                InternalBindParam(st, uses, val,name);                
            }else if (val.GetType().IsEnum) {
                InternalBindParam(st, uses, val.ToInteger(), name);
            }else if (val != null) {
                Type t = val.GetType();
                System.Reflection.PropertyInfo[] properyties = t.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
                foreach (var provery in properyties) {
                    BindParam(st, uses, provery.GetValue(val), provery.Name);
                }
            } else {
                throw new DbException("unknown parameter type", -1, null);
            }
        }

        static private void BindParams(IntPtr st, IntPtr uses, object[] ps) {
            foreach (var param in ps) {
                BindParam(st, uses, param);
            }
        }


        /// <summary>
        /// Passes a null RowSetParams so the runtime method runs the query with no options.
        /// </summary>
        public RowSet Rows(string sql, params object[] ps) {


            return Rows(null, sql, ps);
        }


        public RowSet BackRows(string sql, params object[] ps) {
            return BackRows(null, sql, ps);
        }

        /// <summary>
        /// LockBack is released by UnLockBack whether BackRows returns or throws.
        /// </summary>
        public RowSet BackLockRows(string sql, params object[] ps) {
            this.LockBack();
            try {
                return BackRows(null, sql, ps);
            } finally {
                this.UnLockBack();
            }
        }

        //call存储过程
        public Object Call(string method, params object[] ps) {
            // Runs the CommonUtil checkGC helper before every Call; BackCall does not.
            Utils.checkGC();

            // Parameters are normalized first, so object arguments reach the procedure as JSON
            // strings.
            RowSet rs = Rows("call " + method, ConvertCallParams(ps));
            // A single row whose only column is json_value is decoded as JSON and returned as that
            // value; zero rows give an empty List<object>; any other result, including one row
            // with other columns, becomes a list of Row objects.
            switch (rs.Count) {
            case 1:
                Row row=rs.CurrentRow;
                if(row.Count==1 && row.ContainsKey("json_value")){
                    string json = (string)row["json_value"];
                    return JSON.Decode(json);
                }
                break;
            case 0:
                return new List<object>();
            }
            return rs.ToObjectList();
        }

        /// <summary>
        /// Same result handling as Call, but runs through BackRows.
        /// </summary>
        public object BackCall(string method, params object[] ps) {
            RowSet rs = BackRows("call " + method, ConvertCallParams(ps));
            switch (rs.Count) {
            case 1:
                Row row = rs.CurrentRow;
                if (row.Count == 1 && row.ContainsKey("json_value")) {
                    string json = (string)row["json_value"];
                    return JSON.Decode(json);
                }
                break;
            case 0:
                return new List<object>();
            }
            return rs.ToObjectList();
        }

        /// <summary>
        /// As with BackLockRows, the lock is released even when the call throws.
        /// </summary>
        public Object BackLockCall(string method, params object[] ps) {
            this.LockBack();
            try {
                return BackCall(method, ps);
            } finally {
                this.UnLockBack();
            }
        }


        //将call要传入的json对象转成字符串再call
        public static object[] ConvertCallParams(object[] ps) {
            // The first pass casts enums to int inside the caller's own array and stops at the
            // first argument that is neither null, a string nor a value type.
            bool isOptimize = false;
            for (var i = 0; i < ps.Length; i++) {
                var p = ps[i];
                if(p==null || p is String) {
                    continue;
                }
                Type t=p.GetType();
                if (t.IsValueType) {
                    if (t.IsEnum) {
                        // The cast unboxes to int, so an enum whose underlying type is not int
                        // throws InvalidCastException here.
                        ps[i] = (int)p;
                    }
                } else {
                    isOptimize = true;
                    break;
                }
            }

            // When every argument is null, a string or a value type, the same array instance is
            // returned without copying.
            if (!isOptimize) {
                return ps;
            }

            // The second pass copies into a new array and JSON-serializes every reference-type
            // argument other than string. Enum casting happens only in the first pass, so an enum
            // positioned after the first such object is copied unchanged.
            var realPs = new object[ps.Length];
            for (var i = 0; i < ps.Length; i++) {
                var p = ps[i];
                if (p==null || p.GetType().IsValueType || p is String ) {
                    realPs[i] = p;
                } else {
                    realPs[i] = JSON.Stringify(p, true);
                }
            }
            return realPs;
        }
    }

    /// <summary>
    /// Static front end over one DBWraper; the stored procedures used by Call, BackCall and Cfg all
    /// go through this connection.
    /// </summary>
    public static class DB {

        private static DBWraper db;

        public static void Init(IntPtr connection) {
            // Replaces any previous wrapper; before the first call db is null and every other
            // member throws NullReferenceException.
            db = new DBWraper(connection);
        }

        public static void Exec(string sql, params object[] ps) {
            db.Exec(sql, ps);
        }


        public static RowSet Rows(string sql, params object[] ps) {
            return db.Rows(sql, ps);
        }

        public static RowSet Rows(RowSetParams rsp, string sql, params object[] ps) {
            return db.Rows(rsp,sql, ps);
        }

        public static Row Row(string sql, params object[] ps) {
            return db.Row(sql, ps);
        }

        //call存储过程
        public static Object Call(string method, params object[] ps) {
            return db.Call(method, ps);
        }

        public static Object BackCall(string method, params object[] ps) {
            return db.BackCall(method, ps);
        }

        public static RowSet BackRows(string sql, params object[] ps) {
            return db.BackRows(sql, ps);
        }

        public static RowSet BackLockRows(string sql, params object[] ps) {
            return db.BackLockRows(sql, ps);
        }

        public static Object BackLockCall(string method, params object[] ps) {
            return db.BackLockCall(method, ps);
        }

        public static void ReBackConnect() {
            db.ReBackConnect();
        }

        public static void OpenBackConnect() {
            db.OpenBackConnect();
        }

        public static void TryLockBack() {
            db.TryLockBack();
        }

        public static void LockBack() {
            db.LockBack();
        }


        public static void UnLockBack() {
            db.UnLockBack();
        }

        public static DbProtect Protect(bool enableMsgPump,int limitMillSeconds) {
            return new DbProtect(enableMsgPump, limitMillSeconds);
        }

        /// <summary>
        /// Created in the static initializer, so it exists before Init runs, but its methods need
        /// DB to be initialized.
        /// </summary>
        public static Config Cfg=new Config();
        public class Config {

            public Config() {

            }

            public string Get(string key) {
                // Passes the setting name as the only parameter; a null Row means no setting was
                // found, otherwise the value column is cast to string, which throws if that column
                // holds a non-string.
                var rw=DB.Row("setting.SysSetting.get", key);
                if (rw == null) {
                    return null;
                }
                return (string)rw["value"];
            }

            public IDictionary<string,object> GetBatch(params string[] key) {
                // The key list is a reference type, so ConvertCallParams sends it as JSON; the
                // result is cast to a dictionary, so an empty result, which Call returns as a
                // List<object>, makes the cast throw InvalidCastException.
                object row = DB.Call("setting.SysSetting.getBatch",new List<string>(key));
                if (row == null) {
                    return null;
                }
                return (IDictionary<string, object>)row;
            }

            public string Get(string key,string def) {
                object val = this.Get(key);
                if (val == null) {
                    return def;
                } else {
                    return val.ToString();
                }
            }

            /// <summary>
            /// Missing or unparsable text returns def. Example: "12" gives 12, "abc" gives def.
            /// </summary>
            public int Get(string key, int def) {
                string val = this.Get(key);
                if (val == null) {
                    return def;
                }
                try {                    
                    return int.Parse(val);
                } catch (Exception) {
                }
                return def;
            }

            /// <summary>
            /// Only the exact lower-case "true" and "false" are recognized; any other text is
            /// parsed as an integer where nonzero means true, and non-numeric text makes int.Parse
            /// throw FormatException.
            /// </summary>
            public bool Get(string key, bool def) {

                var val = this.Get(key);
                if(string.IsNullOrEmpty(val)) {
                    return def;
                }
                if(val==("true")) {
                    return true;
                }
                if(val == "false") {
                    return false;
                }
                return int.Parse(val) != 0;
            }

            public void Set(string key, object val) {
                // Every write passes "system" as the third procedure argument; SetNoSaveLog does
                // the same through a different procedure.
                DB.Call("setting.SysSetting.set", key, val,"system");
            }

            public void SetNoSaveLog(string key, object val) {
                DB.Call("setting.SysSetting.setNoSaveLog", key, val, "system");
            }

            /// <summary>
            /// The getter returns the raw string from Get(key), so a missing key reads as null.
            /// </summary>
            public object this[string key] {
				get { return this.Get(key); }
				set { this.Set(key, value); }
			}
        }


    }

    /// <summary>
    /// Second static front end over its own DBWraper, initialized separately from DB; its settings
    /// live in a config table queried with positional ? parameters.
    /// </summary>
    public static class LDB {

        private static DBWraper db;

        public static void Init(IntPtr connection) {
            db = new DBWraper(connection);
        }

        public static void Exec(string sql, params object[] ps) {
            db.Exec(sql, ps);
        }


        public static RowSet Rows(string sql, params object[] ps) {
            return db.Rows(sql, ps);
        }

        public static RowSet Rows(RowSetParams rsp, string sql, params object[] ps) {
            return db.Rows(rsp, sql, ps);
        }

        public static Row Row(string sql, params object[] ps) {
            return db.Row(sql, ps);
        }

        public static Config Cfg = new Config();
        public class Config {

            public Config() {

            }

            public string Get(string key) {
                // A missing key yields a null Row and therefore null; the value column is cast to
                // string.
                var rw = LDB.Row("select value from config where key=?", key);
                if (rw == null) {
                    return null;
                }
                return (string)rw["value"];
            }

            public string Get(string key, string def) {
                object val = this.Get(key);
                if (val == null) {
                    return def;
                } else {
                    return val.ToString();
                }
            }

            public int Get(string key, int def) {
                // Unlike the DB version, parse failures are not caught: "true" maps to 1, "false"
                // to 0, empty or missing text to def, and other non-numeric text makes int.Parse
                // throw FormatException.
                var val = this.Get(key);
                if (val == null || val==string.Empty) {
                    return def;
                }
                if (val == ("true")) {
                    return 1;
                }
                if (val == "false") {
                    return 0;
                }
                return int.Parse(val);
            }

            public bool Get(string key, bool def) {

                var val = this.Get(key);
                if (val == null || val == string.Empty) {
                    return def;
                }
                if (val == ("true")) {
                    return true;
                }
                if (val == "false") {
                    return false;
                }
                return int.Parse(val) != 0;
            }

            public void Set(string key, object val) {
                // "insert or replace" overwrites an existing key's value, so Set both creates and
                // updates entries.
                LDB.Exec("insert or replace into config(key, value) values(?, ?)", key, val);
            }

            public object this[string key] {
                get { return this.Get(key); }
                set { this.Set(key, value); }
            }

        }

    }

    /// <summary>
    /// All members are static; the extern lookups are implemented by the runtime host, and the
    /// managed overloads convert their string results.
    /// </summary>
    public class Cache {

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        extern static public string GetItem(string sql, int key, string def = null);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        extern static public string GetCfg(string name, string def = null, bool refresh = false);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        extern static public void RemoveSQL(string sql);


        /// <summary>
        /// A null result returns def; otherwise Convert.ToInt32 parses the string and throws
        /// FormatException on non-numeric text.
        /// </summary>
        public static int GetCfg(string name,int def, bool refresh = false) {
            var val = GetCfg(name, null, refresh);
            if (val == null) {
                return def;
            }
            return Convert.ToInt32(val);
        }

        public static bool GetCfg(string name, bool def, bool refresh = false) {
            // A null result returns def; any other text is converted by the CommonUtil ToBool
            // extension.
            var val = GetCfg(name, null, refresh);
            if (val == null) {
                return def;
            }
            return val.ToBool();
        }

        public Cache() {
            
        }
    }
}
