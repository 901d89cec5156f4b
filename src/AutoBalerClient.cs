using System;
using System.Threading;
using WebSocketSharp;

namespace LorreZo.Control
{
    //自动打包机组件客户端
    public class AutoBalerClient : IDisposable
    {
        private WebSocket client;
        private AutoResetEvent evt;
        /// <summary>
        /// Written by the socket callbacks as well as by Connect and SendImpl; while it is true,
        /// Connect returns null without reconnecting.
        /// </summary>
        private volatile bool isConnected = false;
        private string message;

        public AutoBalerClient(int port, string subpath = "")
        {
            string url = "ws://127.0.0.1:" + port + subpath;
            client = new WebSocket(url);
            evt = new AutoResetEvent(false);

            client.EmitOnPing = true;
            client.OnOpen += OnSocketOpen;  //'连接成功事件
            client.OnError += OnSocketError;  //'连接失败事件
            client.OnClose += OnSocketClose;  //'连接关闭事件
            client.OnMessage += OnSocketMessage;
        }

        public string Connect()
        {
            if (isConnected)
                return null;

            message = null;
            // Clears a signal left by an earlier close or error callback, so WaitOne waits for the
            // outcome of this attempt.
            evt.Reset();

            try
            {
                client.Connect();
                // Blocks with no timeout until OnSocketOpen, OnSocketClose or OnSocketError calls
                // Set.
                evt.WaitOne();  //'等待回调
                // isConnected is set only when no close or error callback left a message.
                isConnected = message == null;
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }

            return message;
        }

        private void OnSocketOpen(Object sender, EventArgs e)
        {
            message = null;
            evt.Set();
        }

        private void OnSocketClose(Object sender, EventArgs e)
        {
            message = "连接组件失败,请检查自动打包机组件是否正常开启";

            isConnected = false;
            evt.Set();
        }

        private void OnSocketError(Object sender, ErrorEventArgs args)
        {
            message = args.Message;

            isConnected = false;
            evt.Set();
        }

        private void OnSocketMessage(Object sender, MessageEventArgs args)
        {
        }

        public void Dispose()
        {
            if (client != null)
            {
                ((IDisposable)client).Dispose();
                client = null;
            }

            if (evt != null)
            {
                evt.Dispose();
                evt = null;
            }
        }

        /// <summary>
        /// Returns null on success, or the error text from the first attempt or the retry.
        /// </summary>
        public string Send(string request)
        {
            string result = SendImpl(request);
            // Retries only when the first attempt returned text and the link is marked down, so
            // the second SendImpl reconnects through Connect first.
            if (!(result == null || isConnected))
            {
                return SendImpl(request);
            }
            return result;
        }
        private string SendImpl(string request)
        {
            string msg = Connect();
            if (msg != null)
            {
                return msg;
            }

            // Clears leftover text so that a successful send returns null.
            message = null;
            try
            {
                client.Send(request);
            }
            catch (Exception ex)
            {
                // Marking the link down makes the next Connect reconnect instead of returning null
                // early.
                isConnected = false;
                message = ex.Message;
            }

            return message;
        }


    }
}
