/*
 * Thin wrappers over fastJSON: Stringify serializes, optionally with lower-cased member names;
 * Decode returns fastJSON's plain object tree and Parse its dynamic form; each Safe variant turns
 * any exception into a caller-supplied default.
 */
using System;
using fastJSON;

namespace CommonUtil {
    public static class JSON {
        /// <summary>
        /// One shared instance, built once and reused by every lower-case call; it only switches on
        /// lower-case names.
        /// </summary>
        private static JSONParameters lowerUnderlineParams = new JSONParameters{SerializeToLowerCaseNames = true};

        public static string Stringify(object obj) {
            return fastJSON.JSON.ToJSON(obj);
        }

        public static string Stringify(object obj, bool lowerUnderline) {
            return lowerUnderline
                ? fastJSON.JSON.ToJSON(obj, lowerUnderlineParams)
                : fastJSON.JSON.ToJSON(obj);
        }

        public static object Decode(string json) {
            return fastJSON.JSON.Parse(json);
        }

        /// <summary>
        /// Any exception from parsing yields defVal, which is null unless given.
        /// </summary>
        public static object SafeDecode(string json, object defVal = null) {
            try {
                return fastJSON.JSON.Parse(json);
            } catch (Exception) {
                return defVal;
            }
        }

        public static object Parse(string json) {
            return fastJSON.JSON.ToDynamic(json);
        }

        public static object SafeParse(string json, object defVal = null) {
            try {
                return JSON.Parse(json);
            } catch (Exception) {
                return defVal;
            }
        }
    }
}
