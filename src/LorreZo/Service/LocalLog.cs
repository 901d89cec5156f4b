/*
 * Level-tagged logging over Log, an extern method implemented inside the runtime (InternalCall).
 * Each helper wraps the message, so InfoLog("x") writes "[INFO] [x]".
 */
using System;
using System.Runtime.CompilerServices;

namespace LorreZo.Service {
    public static class LocalLog{
        private const string INFO = "[INFO]";
        private const string WARNING = "[WARNING]";
        private const string ERROR = "[ERROR]";

        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern void Log(string log);

        public static void InfoLog(string msg) {
            Log("[INFO] [" + msg + "]");
        }

        public static void WarningLog(string msg) {
            Log("[WARNING] [" + msg + "]");
        }

        /// <summary>
        /// Concatenation uses the exception's ToString, which includes its type and message.
        /// </summary>
        public static void ErrorLog(Exception error) {
            Log("[ERROR] [" + error + "]");
        }

        public static void ErrorLog(string errorMsg) {
            Log("[ERROR] [" + errorMsg + "]");
        }
    }
}
