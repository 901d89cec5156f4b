/*
 * Hands out print services by template type and runs one print call against a local print
 * component. WsPrintService sends the request over a WebSocket and blocks on an AutoResetEvent
 * until a socket handler signals. Handlers pass errors back through a shared message field, which
 * WaitResult turns into an AlertException. WssPrintService instead sends through static
 * WssPrintUtils helpers and polls for a reply for a few seconds. Each concrete service supplies
 * its type, address and reply parsing. Callers run ExecutePrint on the returned instance, then
 * read GetPreviewImg, and Cleanup disposes every instance.
 */
using CommonUtil;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using LorreZo.Control;
using LorreZo.Model;
using WebSocketSharp;

namespace LorreZo.Service
{
    /// <summary>
    /// Maps each template type to one shared service instance; several types reuse the NorviTo or
    /// Cainiao component, and each service keeps its own connection state.
    /// </summary>
    public static class ExternalPrintServiceFactory
    {
        

        /// <summary>
        /// Instances are built once, when the class is first used. Each entry constructs its own
        /// object, so the six NorviToPrintService entries do not share instance state, and neither
        /// do CAINIAO and YOUZAN.
        /// </summary>
        private static readonly Dictionary<PrintTemplateType, ExternalPrintService> ExtPrintServiceMap = new Dictionary<PrintTemplateType, ExternalPrintService>()
        {
            {PrintTemplateType.CAINIAO,new CainiaoPrintService()},
            {PrintTemplateType.PDD, new PddPrintService()},
            {PrintTemplateType.YUNJI, new YunJiPrintService()},
            {PrintTemplateType.JD, new JdPrintService()},
            {PrintTemplateType.DOUYIN, new DyPrintService()},
            {PrintTemplateType.MEITUAN, new MtPrintService()},
            {PrintTemplateType.KUAISHOU, new KsPrintService()},
            {PrintTemplateType.WEIPINHUI, new WphPrintService()},
            {PrintTemplateType.SFPDF,new NorviToPrintService()},
            {PrintTemplateType.TXHJ,new HuiJuPrintService()},
            {PrintTemplateType.NORVITO,new NorviToPrintService()},
            {PrintTemplateType.JDPDF, new NorviToPrintService()},
            {PrintTemplateType.NORVITO_SEQUENCE, new NorviToPrintService()},
            {PrintTemplateType.HUAWEI,new HuaWeiPrintService()},
            {PrintTemplateType.XIAOHONGSHU,new XHSPrintService()},
            {PrintTemplateType.WXVIDEO,new WxVideoPrintService()},
            {PrintTemplateType.DEWU,new DeWuPrintService()},
            {PrintTemplateType.YOUZAN,new CainiaoPrintService()},
            {PrintTemplateType.AKC,new AKCPrintService()},
            {PrintTemplateType.NORVITO_FIX_SEQUENCE, new NorviToPrintService()},
            {PrintTemplateType.NORVITO_PICKLIST_SEQUENCE, new NorviToPrintService()}
        };

        public static ExternalPrintService GetPrintService(PrintTemplateType printTemplateType)
        {  
            // A type without an entry raises an AlertException rather than returning null.
            if (ExtPrintServiceMap.ContainsKey(printTemplateType))
            {
                return ExtPrintServiceMap[printTemplateType];
            }
            throw new Htmlayout.AlertException("暂不支持该类型打印");
        }

        /// <summary>
        /// 清理打印组件缓存
        /// </summary>
        public static void Cleanup()
        {
            // The instances stay in the map after disposal. For WsPrintService subclasses the next
            // print rebuilds the socket and the event, because Dispose nulls client and evt and
            // Connect recreates both when client is null.
            foreach (var item in ExtPrintServiceMap)
            {
                item.Value.Dispose();
            }
        }
    }

    public abstract class ExternalPrintService : IDisposable
    {
        /// <summary>
        /// Each ExecutePrint shown here replaces this list before doing anything else, so
        /// GetPreviewImg returns only the images of the latest call.
        /// </summary>
        protected List<string> imgUrls;


        /// <summary>
        /// 预览图片地址
        /// </summary>
        /// <returns></returns>
        public List<string> GetPreviewImg()
        {
            return imgUrls;
        }

        protected abstract PrintTemplateType GetServiceType();

        //组件websocket服务地址
        protected abstract string GetServiceUrl();

        public abstract void ExecutePrint(ExternalRequestBuilder requestBuilder, bool isPreview = false);

        public abstract void ExecutePrint(string printData, bool isPreview = false);

        /// <summary>
        /// 处理组件返回数据
        /// </summary>
        /// <param name="response">组件返回数据</param>
        /// <returns>成功返回null, 失败返回失败原因</returns>
        protected abstract string CallbackHandle(IDictionary<string, object> response);

        /// <summary>
        /// 登录
        /// </summary>
        protected abstract void login();

        /// <summary>
        /// 检查打印组件版本
        /// </summary>
        protected abstract void checkVersion();

        /// <summary>
        /// 等待返回毫秒数; 小于0:无限等待  等于0:不等待
        /// </summary>
        /// <returns></returns>
        protected abstract int WaitTime();

        public abstract void Dispose();
    }

    public abstract class WsPrintService : ExternalPrintService
    {
        /// <summary>
        /// Tells the socket handlers whether a caller may be blocked in WaitResult; they signal evt
        /// only while it is true. It and message are volatile because the handlers run on the
        /// socket library's threads.
        /// </summary>
        protected volatile bool isCalling;

        protected string ver_str = string.Empty;
        private volatile string message;
        private bool isConnected;
        protected WebSocket client;
        protected AutoResetEvent evt;
        protected bool preview;
        protected ExternalRequestBuilder req;
        protected int version;

        /// <summary>
        /// Runs one request synchronously. It connects if needed, optionally logs the JSON, lets a
        /// subclass check the component version, then sends and blocks until a handler signals or
        /// WaitTime elapses.
        /// </summary>
        public override void ExecutePrint(ExternalRequestBuilder requestBuilder, bool isPreview = false)
        {
            this.imgUrls = new List<string>();
            message = string.Empty;
            req = requestBuilder;
            if (!isConnected)
            {
                Connect();
            }

            string msg = requestBuilder.GetRequestJson();
            if (PrintSetting.IsLogPrintRequest.GetValue(false))
            {
                DB.Exec("system.Core.log", msg);
            }
            preview = isPreview;

            checkVersion();

            // For WxVideoPrintService the event is not reset, so a signal already set by a fast
            // reply is not lost; all other services drop any stale signal here before sending.
            if (!(this is WxVideoPrintService))
            {
                evt.Reset(); 
            }
            // Set just before Send so that any reply signals the event, even one arriving before
            // WaitResult starts; the AutoResetEvent holds the signal until WaitOne consumes it.
            isCalling = true;
            client.Send(msg);
            WaitResult();
            req = null;
        }

        /// <summary>
        /// Same flow for a prebuilt JSON string, except that req stays null, so subclasses see no
        /// request builder during the call.
        /// </summary>
        public override void ExecutePrint(string printData, bool isPreview = false)
        {
            this.imgUrls = new List<string>();
            message = string.Empty;
            req = null;

            if (!isConnected)
            {
                Connect();
            }

            string msg = printData;
            if (PrintSetting.IsLogPrintRequest.GetValue(false))
            {
                DB.Exec("system.Core.log", msg);
            }
            preview = isPreview;

            checkVersion();

            if (!(this is WxVideoPrintService))
            {
                evt.Reset();
            }
            isCalling = true;
            client.Send(msg);
            WaitResult();
            req = null;
        }

        /// <summary>
        /// Creates the socket and the event only once, and later reconnects reuse both. WaitResult
        /// then waits for the open, close or error handler to signal, and throws the close or error
        /// text when the connection failed.
        /// </summary>
        private void Connect()
        {
            if (client == null)
            {
                client = new WebSocket(GetServiceUrl());
                evt = new AutoResetEvent(false);
                // With EmitOnPing set, ping frames reach OnSocketMessage like data messages.
                client.EmitOnPing = true;
                client.OnOpen += OnSocketOpen;
                client.OnError += OnSocketError;
                client.OnClose += OnSocketClose;
                client.OnMessage += OnSocketMessage;
            }
            isCalling = true;
            client.Connect();
            WaitResult();
        }


        /// <summary>
        /// With the base wait time of -1 this blocks until a handler signals; a finite timeout that
        /// expires without a signal returns without error. A handler's message is thrown once and
        /// cleared to null.
        /// </summary>
        protected void WaitResult()
        {
            var waitTime = WaitTime();
            if (waitTime < 0)
            {
                evt.WaitOne();
            }
            else
            {
                evt.WaitOne(waitTime);
            }
            isCalling = false;
            if (!string.IsNullOrEmpty(message))
            {
                var exMsg = this.message;
                message = null; //只提示一次错误
                throw new Htmlayout.AlertException(exMsg);
            }
        }

        protected override int WaitTime()
        {
            // -1 means wait indefinitely, per the base contract.
            return -1;
        }

        protected override void login()
        {
        }

        protected override void checkVersion()
        {
        }

        /// <summary>
        /// Marks the connection live and releases a waiting Connect. login runs after the signal,
        /// so its traffic is handled by OnSocketMessage like any reply.
        /// </summary>
        private void OnSocketOpen(object sender, EventArgs e)
        {
            isConnected = true;
            if (isCalling)
            {
                evt.Set();
            }
            message = null;
            login();
        }

        private void OnSocketClose(object sender, EventArgs e)
        {
            // Resets the connection state so the next ExecutePrint reconnects and the version data
            // starts empty again. The message is written before Set, so the waiting thread throws
            // it; a component closing during a print therefore surfaces as the not-running text.
            isConnected = false;
            req = null;
            version = 0;
            ver_str = string.Empty;
            if (isCalling)
            {
                message = $"使用组件失败,请检查{BatchPrintUtils.GetNameFromType(GetServiceType(), true)}打印组件是否正常开启";
                evt.Set();
            }
        }

        private void OnSocketError(object sender, WebSocketSharp.ErrorEventArgs args)
        {
            // Does the same reset as OnSocketClose, but appends the library's error text to the
            // message.
            isConnected = false;
            req = null;
            version = 0;
            ver_str = string.Empty;
            if (isCalling)
            {
                message = $"{BatchPrintUtils.GetNameFromType(GetServiceType(), true)}组件交互错误，请尝试重启ERP和组件({args.Message})";
                evt.Set();
            }
        }

        private void OnSocketMessage(object sender, MessageEventArgs args)
        {
            // isCalling is forced true for every incoming message, so the checks below signal
            // unless CallbackHandle sets it false. CainiaoPrintService does that for replies to
            // other commands, which keeps the caller waiting for the print reply.
            isCalling = true;
            string msg = args.Data;
            IDictionary<string, object> response = new Dictionary<string, object>();
            try
            {
                response = (IDictionary<string, object>)JSON.Decode(msg);
            }
            catch (Exception)
            {
                // An undecodable message releases the waiter with no error text, so the call ends
                // as a success.
                if(isCalling)
                    evt.Set();
                return;
            }
            try
            {
                // A non-empty return marks failure and is logged with the full reply. An exception
                // from the handler becomes the message instead.
                message = CallbackHandle(response);
                if (!string.IsNullOrEmpty(message))
                {
                    LocalLog.WarningLog(JSON.Stringify(response));
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
                LocalLog.ErrorLog(ex);
            }
            if (isCalling)
            {
                evt.Set();
            }
        }

        public override void Dispose()
        {
            isConnected = false;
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
    }

    public abstract class WssPrintService : ExternalPrintService
    {

        /// <summary>
        /// Sends through the static WssPrintUtils helpers and then polls for a reply. The handler's
        /// return value is not checked, so only a failed connection or a missing reply raises an
        /// error.
        /// </summary>
        public override void ExecutePrint(ExternalRequestBuilder requestBuilder, bool isPreview = false)
        {
            this.imgUrls = new List<string>();
            string msg = requestBuilder.GetRequestJson();
            string url = GetServiceUrl();
            bool reConnectionSuccess = CommonUtil.WssPrintUtils.reCoonWssServer(url);
            if (!reConnectionSuccess)
            {
                throw new Htmlayout.AlertException(BatchPrintUtils.GetNameFromType(GetServiceType(), true) + "打印组件连接失败！");
            }
            // After a successful reconnect the status is checked once more, and if it reports no
            // connection a second reconnect is tried without checking its result.
            bool isConnection = CommonUtil.WssPrintUtils.getConnectionStatus(url);
            if (!isConnection)
            {
                CommonUtil.WssPrintUtils.reCoonWssServer(url);
            }
            CommonUtil.WssPrintUtils.sendMessage(msg);
            // Times are whole seconds since 1970 in local time, and the loop gives up once the
            // difference exceeds 2. A start at 100.9 s stores 100, so the error comes at 103.0 s,
            // 2.1 s later; a start at 100.0 s gives a full 3 s.
            int curTime = (int)(DateTime.Now - TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1))).TotalSeconds;
            while (true)
            {
                int forTime = (int)(DateTime.Now - TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1))).TotalSeconds;
                if ((forTime - curTime) > 2)
                {
                    throw new Htmlayout.AlertException(BatchPrintUtils.GetNameFromType(GetServiceType(), true) + "打印组件异常！");
                }
                // The loop polls without pausing. The first non-empty reply is decoded, handed to
                // CallbackHandle, and ends the wait.
                string responseMsg = CommonUtil.WssPrintUtils.getRecvDataCallback();
                if (!string.IsNullOrEmpty(responseMsg))
                {
                    IDictionary<string, object> response = (IDictionary<string, object>)JSON.Decode(responseMsg);
                    CallbackHandle(response);
                    break;
                }
            }
        }

        protected override int WaitTime()
        {
            return -1;
        }

        public override void Dispose()
        {

        }
    }

    #region 菜鸟

    public class CainiaoPrintService : WsPrintService
    {
        protected override PrintTemplateType GetServiceType()
        {
            return PrintTemplateType.CAINIAO;
        }

        protected override string GetServiceUrl()
        {
            return "ws://127.0.0.1:13528";
        }

        protected override string CallbackHandle(IDictionary<string, object> response)
        {
            // Replies to commands other than print and notifyPrintResult clear isCalling and
            // return null, so they do not release the caller. An empty or success status, or the
            // msg "no error", counts as success; any other status returns msg as the error.
            string cmd = (string)response["cmd"];
            if ((cmd != "print")
                && (cmd != "notifyPrintResult"))
            {
                isCalling = false;
                return null;
            }
            if (cmd == "print")
            {
                isCalling = true;
            }

            if (response.ContainsKey("previewImage")
                && (response["previewImage"] != null)
                && (!response["previewImage"].ToString().Equals(string.Empty)))
            {
                // previewImage must be a JSON array whose elements are strings, since each element
                // is cast to string.
                imgUrls = ((List<object>)response["previewImage"]).ConvertAll(s => { return (string)s; });
            }

            string status = Convert.ToString(response.GetValue("status", string.Empty));
            if (status.Equals("success") || status.Equals(string.Empty))
            {
                return null;
            }
            string msg = Convert.ToString(response.GetValue("msg", string.Empty));
            if (msg.Equals("no error"))
            {
                return null;
            }
            return msg;
        }

        public override void ExecutePrint(ExternalRequestBuilder requestBuilder, bool isPreview = false)
        {
            base.ExecutePrint(requestBuilder, isPreview);
            // When the first reply released the caller without images, a preview waits for one
            // more reply, which may carry previewImage.
            if (isPreview && imgUrls.Count == 0)
            {
                WaitResult();
            }
        }
    }

    #endregion 菜鸟

    #region 拼多多

    public class PddPrintService : WsPrintService
    {
        public override void ExecutePrint(ExternalRequestBuilder requestBuilder, bool isPreview = false)
        {
            base.ExecutePrint(requestBuilder, isPreview);
            // A preview always waits for a second reply after the first, and a PrintResultNotify
            // reply can supply previewURL.
            if (isPreview)
            {
                WaitResult();
            }
        }

        protected override PrintTemplateType GetServiceType()
        {
            return PrintTemplateType.PDD;
        }

        protected override string GetServiceUrl()
        {
            return "ws://127.0.0.1:5000";
        }

        protected override string CallbackHandle(IDictionary<string, object> response)
        {
            // Every path returns null or an empty string, and WaitResult treats both as success.
            // Commands other than print and PrintResultNotify clear isCalling, so they do not
            // release the caller.
            string ex = string.Empty;
            string cmd = (string)response["cmd"];
            if ((cmd != "print")
                && (cmd != "PrintResultNotify"))
            {
                isCalling = false;
            }
            if (response.ContainsKey("previewURL") && response["previewURL"].Equals(string.Empty))
            {
                ex = null;
            }
            //拼多多打印结果通知
            if (response.ContainsKey("cmd") && response["cmd"].Equals("PrintResultNotify"))
            {
                var previewURL = response.GetValue("previewURL", string.Empty).ToString();
                if (!previewURL.IsNullOrEmpty())
                {
                    this.imgUrls = new List<string> { previewURL };
                }
                ex = null;
            }
            return ex;
        }
    }

    #endregion 拼多多

    #region 云集

    public class YunJiPrintService : WsPrintService
    {
        protected override PrintTemplateType GetServiceType()
        {
            return PrintTemplateType.YUNJI;
        }

        protected override string GetServiceUrl()
        {
            return "ws://127.0.0.1:56322";
        }

        protected override string CallbackHandle(IDictionary<string, object> response)
        {
            string ex;
            // Success needs code "0" together with one exact msg text. Any other reply returns its
            // msg; when code is "0" but msg is absent, msg is "", so the default text is returned.
            var code = response.GetValue("code", string.Empty).ToString();
            var msg = response.GetValue("msg", string.Empty).ToString();
            if (code.Equals("0") && msg.Equals("准备打印中"))
            {
                ex = null;
            }
            else
            {
                ex = response.GetValue("msg", "云集打印组件交互错误").ToString();
            }
            return ex;
        }
    }

    #endregion 云集

    #region 京东

    public class JdPrintService : WsPrintService
    {
        protected override PrintTemplateType GetServiceType()
        {
            return PrintTemplateType.JD;
        }

        protected override string GetServiceUrl()
        {
            return "ws://127.0.0.1:9113";
        }

        protected override string CallbackHandle(IDictionary<string, object> response)
        {
            string ex = string.Empty;
            // Values are compared as objects, so code must be the string "8" and success the
            // string "false"; a numeric 8 or a boolean false does not match. Code 8 turns content
            // into a PNG data URI for preview. A reply matching neither check returns an empty
            // string, which counts as success.
            if (response.ContainsKey("code") && response["code"].Equals("8"))
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("data:image/png;base64,").Append(response["content"]);
                this.imgUrls = new List<string> { sb.ToString() };
                ex = null;
            }

            if (response.ContainsKey("success") && response["success"].Equals("false"))
            {
                ex = response.GetValue("message", "京东打印组件交互错误").ToString();
            }
            return ex;
        }
    }

    #endregion 京东

    #region 抖音

    public class DyPrintService : WsPrintService
    {
        protected override PrintTemplateType GetServiceType()
        {
            return PrintTemplateType.DOUYIN;
        }

        protected override string GetServiceUrl()
        {
            return "ws://127.0.0.1:13888";
        }

        protected override string CallbackHandle(IDictionary<string, object> response)
        {
            // Only Status "Success" returns null, but the fallback is an empty string, which
            // WaitResult also treats as success.
            string ex = string.Empty;
            if (response.ContainsKey("Status") && response["Status"].Equals("Success"))
            {
                ex = null;
            }
            return ex;
        }

        public override void ExecutePrint(ExternalRequestBuilder requestBuilder, bool isPreview = false)
        {
            // A preview makes no socket call: the preview URL is read from the request builder's
            // extra data and becomes the only image.
            if (isPreview)
            {
                var previewUrl = requestBuilder.GetExtRequestData()[DouYinRequestBuilder.PreviewUrl].ToString();
                this.imgUrls = new List<string> { previewUrl };
                return;
            }
            base.ExecutePrint(requestBuilder, false);
        }
    }

    #endregion 抖音

    #region 美团

    public class MtPrintService : WssPrintService
    {
        private string mtUrl = "wss://localhost:28613/websocket?";

        protected override PrintTemplateType GetServiceType()
        {
            return PrintTemplateType.MEITUAN;
        }

        protected override string GetServiceUrl()
        {
            return this.mtUrl;
        }

        public override void ExecutePrint(ExternalRequestBuilder requestBuilder, bool isPreview = false)
        {
            Dictionary<string, object> requestData = requestBuilder.GetExtRequestData();
            string printServerId = requestData[MeiTuanRequestBuilder.MtWssUrlExtKey].ToString();
            // Rebuilt from the base address on every print, so the server id from the current
            // request is never appended to an earlier one and GetServiceUrl returns this call's
            // address.
            mtUrl = "wss://localhost:28613/websocket?" + printServerId;
            base.ExecutePrint(requestBuilder, isPreview);
        }

        public override void ExecutePrint(string printData, bool isPreview = false)
        {
            throw new Htmlayout.AlertException("美团组件不支持此操作");
        }

        protected override string CallbackHandle(IDictionary<string, object> response)
        {
            // On a success status each previewImage entry is appended to the list the base
            // ExecutePrint has just created.
            if (response.ContainsKey("status") && response["status"].ToString() == "success")
            {
                if (response.ContainsKey("previewImage")
                    && (!response["previewImage"].ToString().Equals(string.Empty)))
                {
                    List<object> prints = (List<object>)response["previewImage"];
                    foreach (var print in prints)
                    {
                        string previewUrl = print.ToString();
                        imgUrls.Add(previewUrl);
                    }
                }
            }
            return null;
        }

        protected override void login()
        {
        }

        protected override void checkVersion()
        {
        }
    }

    #endregion 美团
}
