using System;
using System.Runtime.CompilerServices;


using LorreZo.Model;

namespace LorreZo.Service {
    /// <summary>
    /// 语言支持
    /// </summary>
    public static class Lang {
        /// <summary>
        /// 返回当前语言标识
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern string Current();

        /// <summary>
        /// 获取一个词条
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern string Get(string key);

        /// <summary>
        /// 格式化
        /// </summary>
        /// <param name="key"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static string Format(string key, params Object[] args) {
            var format = Lang.Get(key);
            // A missing entry gives null rather than an exception; otherwise string.Format can
            // still throw if the entry's placeholders need more arguments than were given.
            if (format == null) return null;
            return string.Format(format, args);
        }

    }
}
