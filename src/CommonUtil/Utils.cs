/*
 * A static grab bag of helpers used across the application. It covers hashing and Base64 or hex
 * conversions, AES encryption, input checks by regular expression, masking of order contact fields
 * and launching chat clients or URLs through the Windows shell. Many members are InternalCall
 * externs whose bodies live in the hosting runtime, so only their signatures are visible here. The
 * JSON-headed httpPost wrapper feeds the extern HttpPost. ShellExec and LaunchTaoBaoWangWang turn
 * launch failures into AlertException. There is no instance state; the only mutable static state
 * is the timestamp that throttles checkGC.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using fastJSON;
using LorreZo.Model;
using Htmlayout;
namespace CommonUtil
{
    public static class Utils
    {
        public static string PRINT_LOG_ENCODE_STRING = "PRINT_LOG_ENCODE_STRING_PLACEHOLDER";
        /// <summary>
        /// Unanchored, so it matches anywhere in the input. The first alternative is $, an 11-digit
        /// number starting with 1, $, then #, four digits and #. The second is $95 plus five
        /// digits, $, then # with eight digits and #.
        /// </summary>
        public static string API_VIRTUAL_PARTTERN = "\\$(1[0-9]{10})\\$#([0-9]{4})#|\\$(95[0-9]{5})\\$#([0-9]{8})#";
        /// <summary>
        /// Same two shapes as API_VIRTUAL_PARTTERN but without the $ wrappers and trailing #.
        /// IsPddVitualNumber accepts a string matching either pattern.
        /// </summary>
        public static string OPLB_VIRTUAL_PARTTERN = "(1[0-9]{10})#([0-9]{4})|(95[0-9]{5})#([0-9]{8})";
        //[0-9]+中间带特数字的（数字/大模/小写/字母）
        public static string PSW_VIRTUAL_PARTTERN = "(?=.*[0-9])(?=.*[a-z])(?=.*[A-Z])(?=.*[~!@#$%\\^\\+\\*&\\\\/\\?\\|:\\.<>{}()';=\")*]).{8,30}";

        /// <summary>
        /// WinINet option code passed to InternetSetOption by ResetIESession.
        /// </summary>
        private const int INTERNET_OPTION_END_BROWSER_SESSION = 42;

        /// <summary>
        /// InternalCall members are bound by the hosting runtime, not by DllImport, so their
        /// behaviour is defined outside managed code.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string UtfToGbk(string str);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string GetOpenFile(IntPtr hwnd, string filters);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string GetSaveFile(IntPtr hwnd, string filters, string defExt = null, string defPath = null);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static int PixelsPerInch(bool drop = false);

        /*
         * 剪切板操作 
         * */
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static bool SetClipboardText(string text);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static uint AdviseComEvent(IntPtr target, string iid, IntPtr eventObject);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void UnadviseComEvent(IntPtr target, string iid, uint cookie);

        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern static void FixDispatch(IntPtr dispatchObject);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string CallFxgEventId();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string CallPddEncode(string info);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string CallPddDncode(string info);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string CallPddGetPlain(string shopId, string tid, string pwd, string field, string account, string decodeType);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static bool Unzip(string zipFilePath, string toDir, string pfileName = null);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string HttpDownload(IntPtr hOwnerWnd, string url, string localPath, bool unzip);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string OssHttpDownload(IntPtr hOwnerWnd, string url, string auth, string date, string localPath, bool unzip);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static bool ExcelSaveAs(IntPtr hOwnerWnd, string oldPath, string newPath);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static int ExcelPictureSaveAs(IntPtr hOwnerWnd, string oldPath, string newPath, string imageFieldName);//返回指定图片列转为数字

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void Debug();

        /// <summary>
        /// SetLastError lets callers read the Win32 error through Marshal.GetLastWin32Error after a
        /// false return.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int lpdwBufferLength);


        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string HttpPost(IntPtr hOwnerWnd, string url, string headers, string data);

        private static JSONParameters pddJsonTypeParams = new JSONParameters
        {
            SerializeToLowerCaseNames = true,
            UseEscapedUnicode = false
        };
        
        /// <summary>
        /// Returns the UTF-8 SHA-1 digest as 40 lowercase hex characters; a null text throws from
        /// GetBytes.
        /// </summary>
        public static string SHA1String(string text)
        {

            using (SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(text);
                byte[] hash = sha1.ComputeHash(inputBytes);


                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Same shape as SHA1String but with MD5, giving 32 lowercase hex characters.
        /// </summary>
        public static string MD5String(string text)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(text);
            byte[] hash = md5.ComputeHash(inputBytes);

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("x2"));
            }

            return sb.ToString();
        }

        public static string Base64Encode(string text)
        {
            byte[] inputBytes = Encoding.UTF8.GetBytes(text);

            return Convert.ToBase64String(inputBytes);
        }
        public static string Base64EncodeBytes(byte[] bytes)
        {

            return Convert.ToBase64String(bytes);
        }
        /// <summary>
        /// Throws FormatException on malformed Base64. The decoded bytes are read as UTF-8, so this
        /// reverses Base64Encode.
        /// </summary>
        public static string Base64Decode(string text)
        {
            byte[] inputBytes = Convert.FromBase64String(text);

            return Encoding.UTF8.GetString(inputBytes);
        }

        /// <summary>
        /// Reads the input two characters at a time as hex bytes. For example "0aff" becomes bytes
        /// 0x0A 0xFF, giving "Cv8=". An odd trailing character is dropped by the integer division.
        /// Null or non-hex input is caught and yields an empty string.
        /// </summary>
        public static string HexToBase64(string strInput)
        {
            try
            {
                byte[] _arrOutput = new byte[strInput.Length / 2];
                for (int i = 0; i < _arrOutput.Length; i++)
                {
                    _arrOutput[i] = Convert.ToByte(strInput.Substring(i * 2, 2), 16);
                }
                return Convert.ToBase64String(_arrOutput);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Decodes the Base64 into a Bitmap and writes it under the roaming ApplicationData folder
        /// with a fresh GUID name. The returned path is the only handle to that file, so any
        /// cleanup is up to the caller.
        /// </summary>
        public static string Base64ToImg(string strBase64)
        {
            byte[] inputBytes = Convert.FromBase64String(strBase64);
            MemoryStream ms = new MemoryStream(inputBytes);
            Bitmap bmp = new Bitmap(ms);
            string tempPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            string fileName = Path.Combine(tempPath, Guid.NewGuid().ToString() + ".png"); 
            bmp.Save(fileName);
            return fileName;
        }

        //写一个函数判断弱密码（里面包含有数字-大写-小写-字母-特殊字符）
        public static bool isWeakPassword(string pwd)
        {
            if (String.IsNullOrEmpty(pwd))
            {
                return false;
            }
            Regex invalidRegEx = new Regex(PSW_VIRTUAL_PARTTERN, RegexOptions.Multiline | RegexOptions.IgnorePatternWhitespace);
            return invalidRegEx.IsMatch(pwd);
        }

        /// <summary>
        /// First tries Type.GetType, which resolves assembly-qualified names and types in the
        /// calling assembly or mscorlib. Then it scans every assembly loaded in the AppDomain in
        /// order. The first hit wins and null means no match.
        /// </summary>
        public static Type GetType(string typeName)
        {
            Type type = Type.GetType(typeName);
            if (type != null)
            {
                return type;
            }
            foreach (var ass in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = ass.GetType(typeName);
                if (type != null)
                {
                    return type;
                }
            }
            return null;
        }

        /// <summary>
        /// Strips trailing zeros after the decimal point, and the point itself when nothing
        /// remains. For "12.500" the scan stops on '5' at index 3 and the result is "12.5". For
        /// "12.00" the scan reaches the dot and the result is "12". Strings without a dot, or that
        /// already end in a non-zero, come back unchanged.
        /// </summary>
        public static string TrimZero(string s)
        {
            int iDotIndex = s.IndexOf('.');
            if (iDotIndex == -1)
            {
                return s;
            }
            int iLength = s.Length;
            int iSSE = iLength - 1;
            for (; iSSE > iDotIndex; iSSE--)
            {
                if (s[iSSE] != '0')
                {
                    break;
                }
            }
            if (iSSE == iLength - 1)
            {
                return s;
            }
            // Only step past the last kept digit when one exists after the dot; otherwise the
            // substring cuts right before the dot.
            if (iSSE > iDotIndex)
            {
                iSSE++;
            }
            return s.Substring(0, iSSE);
        }

        public static void ShellExec(string path, string arg = null)
        {
            try
            {
                Process.Start(new ProcessStartInfo(path, arg) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                throw new AlertException(e.Message);
            }
        }

        /**
         * 启动QQ的与卖家聊天
         */
        public static void LaunchQQ(string peerQQ)
        {
            string url = "tencent://message/?uin=" + peerQQ;
            Utils.ShellExec(url);
        }

        /**
         * 启动阿里的旺旺与卖端聊天,不支持买端的聊天
         */
        public static void LaunchWangWang(string peerWangWang)
        {
            string head = "http://www.taobao.com/webww/ww.php?ver=3&touid=";
            string end = "&siteid=cntaobao&Status=1&charset=utf-8";
            string url = head + peerWangWang + end;
            Utils.ShellExec(url);
        }

        public static void LaunchAliBaBaWangWang(string peerWangWang)
        {
            string head = "aliim:sendmsg?&status=2&touid=cntaobao";
            string end = "&bizDomain=cbu";
            string url = head + peerWangWang + end;
            Utils.ShellExec(url);
        }

        /// <summary>
        /// With encryptNick the peer id is sent as openUID together with the app key returned by
        /// DB.Call. Otherwise it is appended to touid with the cntaobao prefix.
        /// </summary>
        public static void LaunchTaoBaoWangWang(string peerWangWang, bool encryptNick)
        {
            string head = "aliim:sendmsg?&status=2";
            string tail;
            if (!encryptNick)
            {
                tail = "&touid=cntaobao" + peerWangWang;
            }
            else
            {
                var appKey = (string)DB.Call("system.Core.getAppKey", 1,0);
                tail = "&bizDomain=taobao&openAppkey=" + appKey + "&openUID=" + peerWangWang;
            }
            string url = head + tail;
            try
            {
                Process.Start(new ProcessStartInfo(url, null) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                // Retries with the plain Process.Start overload only when the message equals that
                // exact localized text. If the retry also fails, the first exception's message is
                // what gets thrown.
                if ("找不到应用程序".Equals(e.Message))
                {
                    try
                    {
                        Process.Start(url);
                        return;
                    }
                    catch (Exception)
                    {
                    }
                }
                throw new AlertException(e.Message);
            }
        }

        /// <summary>
        /// Passes shopStr.ToString() to the DB call, so a null argument throws before the call. The
        /// result is unboxed as bool.
        /// </summary>
        public static bool HasPddShop(object shopStr)
        {
            return (bool)DB.Call("setting.Shop.hasPddShop", shopStr.ToString());
        }

        public static void ResetIESession()
        {
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_END_BROWSER_SESSION, IntPtr.Zero, 0);
        }

        /// <summary>
        /// Passes the IDispatch pointer through FixDispatch before handing it out. The pointer from
        /// Marshal.GetIDispatchForObject carries a reference the caller is responsible for
        /// releasing.
        /// </summary>
        public static IntPtr GetIDispatchForObject(object target)
        {
            var result = Marshal.GetIDispatchForObject(target);
            if (result == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }
            FixDispatch(result);
            return result;
        }

        private static Dictionary<string, object> InternalCreateDictionary()
        {
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Looks among public instance methods declared directly on the target's type. A method
        /// matches when its DispId attribute equals dispId, or, if it has none, when its
        /// MetadataToken does. The first match is invoked with args; null comes back when nothing
        /// matches or the method itself returns null.
        /// </summary>
        private static object DispatchCall(object target, int dispId, params object[] args)
        {
            var type = target.GetType();
            foreach (var m in type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
            {
                var attr = (DispIdAttribute)Attribute.GetCustomAttribute(m, typeof(DispIdAttribute));
                if (attr == null)
                {
                    if (m.MetadataToken != dispId)
                    {
                        continue;
                    }
                }
                else if (attr.Value != dispId)
                {
                    continue;
                }
                return m.Invoke(target, args);
            }
            return null;
        }

        //验证是否为整数 
        public static bool IsInteger(string s)
        {
            // An empty string also matches, and no sign is allowed; \d in .NET also accepts
            // non-ASCII Unicode digits.
            string pattern = @"^\d*$";//整数 
            return Regex.IsMatch(s, pattern);
        }

        //验证是否为数字 
        public static bool IsNumeric(string s)
        {
            // Optional sign, at least one digit, then an optional dot and digits. So "-3.14" and
            // "1." pass while ".5" fails.
            string pattern = @"^[+-]?\d+(\.)?\d*$";//实数 
            return Regex.IsMatch(s, pattern);
        }

        public static bool IsChinese(string s)
        {
            // True if any single character lies in U+4E00 to U+9FA5, not only when the whole
            // string is Chinese.
            return Regex.IsMatch(s, @"[\u4e00-\u9fa5]");
        }


        //Aes加密算法
        public static string AesEncrypt(string str, string key)
        {
            // Empty or null input yields null rather than an encrypted value.
            if (string.IsNullOrEmpty(str)) return null;
            Byte[] toEncryptArray = Encoding.UTF8.GetBytes(str);

            // The UTF-8 key must come to 16, 24 or 32 bytes or the Key setter throws. Zero padding
            // fills the last 16-byte block, so a 5-byte input becomes 16 bytes and 24 Base64
            // characters. Input that is already block-aligned gets no extra block.
            RijndaelManaged rm = new RijndaelManaged
            {
                Key = Encoding.UTF8.GetBytes(key),
                Mode = CipherMode.ECB,
                Padding = PaddingMode.Zeros
            };

            ICryptoTransform cTransform = rm.CreateEncryptor();
            Byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);

            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }

        /*
         是不是拼多多虚拟号
         */
        public static bool IsPddVitualNumber(string mobile)
        {
            // Masked numbers containing '*' are rejected before any pattern is tried.
            if (mobile == null || String.Empty.Equals(mobile) || mobile.Contains("*"))
            {
                return false;
            }
            bool result = Regex.IsMatch(mobile, API_VIRTUAL_PARTTERN) || Regex.IsMatch(mobile, OPLB_VIRTUAL_PARTTERN);

            return result;
        }

        /// <summary>
        /// Rewrites the three contact fields of the caller's dictionary in place. Each value is
        /// cast to string, so a non-string value throws. Remove precedes Add because Add throws on
        /// an existing key.
        /// </summary>
        public static void Fuzzy(IDictionary<string, object> tradeInfo)
        {
            //fuzzy
            string receiverName = (string)tradeInfo.GetValue("receiver_name", String.Empty);
            string receiverAddress = (string)tradeInfo.GetValue("receiver_address", String.Empty);
            string buyerNick = (string)tradeInfo.GetValue("buyer_nick", String.Empty);
            receiverName = FuzzyInfo(receiverName, "receiver_name");
            receiverAddress = FuzzyInfo(receiverAddress, "receiver_address");
            buyerNick = FuzzyInfo(buyerNick, "buyer_nick");
            tradeInfo.Remove("receiver_name");
            tradeInfo.Remove("receiver_address");
            tradeInfo.Remove("buyer_nick");
            tradeInfo.Add("receiver_name", receiverName);
            tradeInfo.Add("receiver_address", receiverAddress);
            tradeInfo.Add("buyer_nick", buyerNick);

        }

        /// <summary>
        /// Names and nicks keep only their first character plus "***", so "Alice" becomes "A***".
        /// Other fields keep the floor of two thirds of the length plus "*****", so a 9-character
        /// address keeps 6. Length 2 keeps 1 because 4/3 truncates, and length 1 is returned as is.
        /// </summary>
        public static string FuzzyInfo(string value, string field)
        {
            if (value == null || value == string.Empty)
            { return string.Empty; }

            int valueLength = value.Length;
            if (valueLength <= 1)
            {
                return value;
            }
            if ("receiver_name".Equals(field) || "buyer_nick".Equals(field))
            {
                return value.Substring(0, 1) + "***";
            }
            else
            {
                int fuzzyLength = valueLength * 2 / 3;
                return value.Substring(0, fuzzyLength) + "*****";
            }
        }

        /// <summary>
        /// Unix time in seconds of the last forced collection; starting at 0 makes the first
        /// checkGC call collect.
        /// </summary>
        private static int lastCheckGCTime = 0;
        /// <summary>
        /// Forces a full GC at most once per 30-second window, measured in whole Unix seconds.
        /// Calls inside the window return without collecting.
        /// </summary>
        public static void checkGC()
        {
            var tSeconds = (int)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
            if (tSeconds - 30 > lastCheckGCTime)
            {
                GC.Collect();
                lastCheckGCTime = tSeconds;
            }
        }

        /// <summary>
        /// Draws 4 random bytes per character and reduces them modulo 36 to index the
        /// uppercase-plus-digit alphabet. A length of zero or less gives an empty string.
        /// </summary>
        public static string GenerateRandomString(int length)
        {
            StringBuilder result = new StringBuilder();
            using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider())
            {
                byte[] buffer = new byte[4];
                for (int i = 0; i < length; i++)
                {
                    random.GetBytes(buffer);
                    int index = (int)(BitConverter.ToUInt32(buffer, 0) % (uint)"ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789".Length);
                    result.Append("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789"[index]);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// UTF-8 SHA-256 digest as 64 lowercase hex characters; sha256Bytes returns the same 32
        /// bytes unformatted.
        /// </summary>
        public static string sha256String(string text)
        {

            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(text));
                // 将字节数组转换为16进制字符串  
                StringBuilder hexString = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    hexString.Append(hashBytes[i].ToString("x2"));
                }
                return hexString.ToString();
            }
        }
        public static byte[] sha256Bytes(string text)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(text));

                return hashBytes;
            }
        }

        /// <summary>
        /// Serialises the header dictionary to a JSON object string with fastJSON before handing
        /// everything to the extern HttpPost.
        /// </summary>
        public static string httpPost(IntPtr hOwnerWnd, string url, Dictionary<string, string> headers, string data)
        {
            string headersStr = fastJSON.JSON.ToJSON(headers);
            return HttpPost(hOwnerWnd,url,headersStr,data);
        }
    }


}
