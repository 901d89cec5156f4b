/*
 * Trims a string at the first keyword that matches, trying keywords in array order: a leading
 * keyword is cut off, or else the text from a later keyword onward is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorreZo
{
    public static class RefundUtils
    {
        public static string subStrByKey(string str, string[] keyWordList, int startIndex = 0)
        {
            if (string.IsNullOrEmpty(str) || keyWordList == null || keyWordList.Length == 0)
                return str;
            foreach (var key in keyWordList)
            {
                if (str.StartsWith(key))
                {
                    str = str.Remove(0, key.Length);
                    break;
                }
                else if (str.Contains(key))
                {
                    int index = str.IndexOf(key);
                    // The match must lie strictly after startIndex: "abcXYZ" with "XYZ" and
                    // startIndex 0 gives "abc", but with startIndex 3 the key is skipped and the
                    // next keyword is tried.
                    if (index > startIndex)
                    {
                        str = str.Substring(0, index);
                        break;
                    }
                }
            }
            return str;
        }
    }
}
