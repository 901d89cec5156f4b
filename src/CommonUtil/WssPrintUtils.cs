/*
 * Static bindings for connecting by URL, checking that connection, sending text, closing, and
 * passing received text to a string callback.
 */
using System;
using System.Runtime.CompilerServices;

namespace CommonUtil
{
    public static class WssPrintUtils
    {
        /// <summary>
        /// Every extern here has no managed body; InternalCall binds it to an implementation that
        /// the hosting runtime registers.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern bool reCoonWssServer(string url);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern int sendMessage(string message);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern bool getConnectionStatus(string url);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern int close();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern void setRecvDataCallback(Action<string> Callback);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern string getRecvDataCallback();
    }
}
