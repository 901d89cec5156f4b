/*
 * Implements WsPrintService for a set of local print helpers, each reached over a WebSocket. Every
 * subclass supplies its PrintTemplateType, the helper's endpoint, optionally a wait time, and a
 * CallbackHandle that reads one parsed JSON reply. For success or for ignored replies the handler
 * mostly returns null or an empty string; otherwise it returns an error text. Several handlers
 * also set the inherited isCalling flag and collect preview image strings into imgUrls.
 * NorviToPrintService adds a login exchange that records the helper version, a minimum-version
 * check, and logging of print results to a local printlog table in chunks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using LorreZo.Control;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using WebSocketSharp;

namespace LorreZo.Service
{
    /// <summary>
    /// 新版快手打印
    /// </summary>
    public class KsPrintService : WsPrintService
    {
        public KsPrintService() : base() { }

        protected override PrintTemplateType GetServiceType()
        {
            return PrintTemplateType.KUAISHOU;
        }

        protected override string GetServiceUrl()
        {
            return "ws://localhost:16888/ks/printer";
        }

        protected override string CallbackHandle(IDictionary<string, object> response)
        {
            string message;
            string cmd = (string)response["cmd"];

            // Replies for other commands are ignored and return an empty string.
            if (cmd != "print" && cmd != "PrintResultNotify")
            {
                return string.Empty;
            }

            // status falls back to an empty string, which is neither null nor "success". A print
            // reply without status is therefore reported as an error, using msg or the default
            // text.
            string status = (string)response.GetValue("status", string.Empty);

            if (status == null || status == "success")
            {
                message = null;
            }
            else
            {
                message = (string)response.GetValue<string, object>("msg", "打印组件交互错误");
            }

            // A non-empty previewImage list replaces imgUrls with its entries cast to strings.
            if (response.ContainsKey("previewImage") && response["previewImage"] != null && !response["previewImage"].ToString().Equals(string.Empty))
            {
                imgUrls = ((List<object>)response["previewImage"]).ConvertAll<string>((s) =>
                {
                    return (string)s;
                });
            }

            return message;
        }
    }

    /// <summary>
    /// 唯品会打印服务
    /// </summary>
    public class WphPrintService : WsPrintService
    {
        public WphPrintService() : base() { }

        protected override PrintTemplateType GetServiceType()
        {
            return PrintTemplateType.WEIPINHUI;
        }

        protected override string GetServiceUrl()
        {
            return "ws://127.0.0.1:12233/print";
        }

        protected override int WaitTime()
        {
            return 5000;
        }

        protected override string CallbackHandle(IDictionary<string, object> response)
        {
            string strMsg = string.Empty;
            // Equals on the boxed value matches only an int 200, so a code delivered as a string
            // or long counts as an error. A reply without code is treated as success.
            if (response.ContainsKey("code") && !response["code"].Equals(200))
            {
                strMsg = response.GetValue<string, object>("msg", "唯品会打印组件交互错误").ToString();
            }

            return strMsg;
        }
    }

    /// <summary>
    /// 荟聚打印服务
    /// </summary>
    public class HuiJuPrintService : WsPrintService
    {
        public HuiJuPrintService() : base() { }

        protected override PrintTemplateType GetServiceType()
        {
            return PrintTemplateType.TXHJ;
        }

        protected override string GetServiceUrl()
        {
            return "ws://127.0.0.1:1213";
        }

        protected override string CallbackHandle(IDictionary<string, object> response)
        {
            string strMsg = string.Empty;
            // Replies carrying no reqId clear isCalling; replies that have one leave it unchanged.
            if (!response.ContainsKey("reqId"))
            {
                isCalling = false;
            }
            // Only an event other than apiSuccess or welcome produces a message; a reply with no
            // event returns an empty string.
            if (response.ContainsKey("event") && !response["event"].Equals("apiSuccess") && !response["event"].Equals("welcome"))
            {
                strMsg = response.GetValue<string, object>("msg", "荟聚打印组件交互错误").ToString();
            }
            return strMsg;
        }
    }

    /// <summary>
    /// 慧策打印服务
    /// </summary>
    public class NorviToPrintService : WsPrintService
    {
        public NorviToPrintService() : base() { }

        protected override PrintTemplateType GetServiceType()
        {
            return PrintTemplateType.NORVITO;
        }

        protected override string GetServiceUrl()
        {
            return "ws://127.0.0.1:53528";
        }

        protected override string CallbackHandle(IDictionary<string, object> response)
        {
            string msg = null;
            // A reply with no cmd field is answered with an upgrade message instead of being
            // processed.
            if (!response.ContainsKey("cmd"))
            {
                return "打印失败：请升级慧策打印助手到最新版本！";
            }

            string cmd = (string)response["cmd"];

            // The login reply stores the raw version in ver_str and a numeric form in version,
            // which checkVersion tests for zero.
            if (cmd == "login")
            {
                ver_str = (string)response["version"];
                // The numeric form joins the dot-separated parts and right-pads with zeros to
                // seven digits: "1.2.3" becomes "123" and then 1230000, and "1.10.2" becomes
                // 1102000.
                string[] vers = ver_str.Split('.');
                string ver = string.Empty;
                foreach (string v in vers)
                {
                    ver += v;
                }
                for (int i = ver.Length; i < 7; i++)
                {
                    ver += "0";
                }
                version = Int32.Parse(ver);
                isCalling = true;
                return null;
            }
            // Commands other than print and notifyPrintResult clear isCalling before the reply is
            // processed further.
            if (cmd != "print" && cmd != "notifyPrintResult")
            {
                isCalling = false;
            }

            // Any exception while logging, such as an unexpected shape inside extra_data, falls
            // back to reading status and message directly.
            try
            {
                return saveResponse(response);
            }
            catch (Exception)
            {
                return extractMessage(response);
            }
        }

        private string extractMessage(IDictionary<string, object> response)
        {
            string status = (string)response["status"];
            if (status == "success")
            {
                return null;
            }
            if (!response.ContainsKey("message"))
            {
                return "打印组件交互错误";
            }

            return response["message"].ToString();
        }

        /// <summary>
        /// Builds log records from extra_data and the reply. Without extra_data or its
        /// document_detail list nothing is logged and the status is interpreted instead. When
        /// logging happens, the method returns null without examining status.
        /// </summary>
        private string saveResponse(IDictionary<string, object> response)
        {
            Dictionary<string, object> saveDto = new Dictionary<string, object>();

            IDictionary<string, object> data = (IDictionary<string, object>)response.GetValue("extra_data", new Dictionary<string, object>());
            if (data.Count == 0)
            {
                return extractMessage(response);
            }
            if (!data.ContainsKey("document_detail"))
            {
                return extractMessage(response);
            }
            IList<object> details = (IList<object>)data["document_detail"];
            // Fields are copied only when present and non-null. extra_data fields keep their
            // names, while the reply's cmd, status and message gain a printing_ prefix, and
            // requestID and taskID become request_id and task_id.
            addItem(data, "opt_user_id", saveDto, "opt_user_id");
            addItem(data, "opt_mode", saveDto, "opt_mode");
            addItem(data, "opt_type", saveDto, "opt_type");
            addItem(data, "document_num", saveDto, "document_num");
            addItem(data, "task_num", saveDto, "task_num");
            addItem(data, "print_template_id", saveDto, "print_template_id");
            addItem(data, "external_printer_type", saveDto, "external_printer_type");
            addItem(data, "batch_no", saveDto, "batch_no");
            addItem(data, "printer_name", saveDto, "printer_name");
            addItem(data, "sum", saveDto, "sum");
            addItem(response, "cmd", saveDto, "printing_cmd");
            addItem(response, "status", saveDto, "printing_status");
            addItem(response, "message", saveDto, "printing_message");
            addItem(response, "requestID", saveDto, "request_id");
            addItem(response, "taskID", saveDto, "task_id");
            addItem(data, "pc_name", saveDto, "pc_name");
            addItem(data, "pc_ip", saveDto, "pc_ip");
            addItem(data, "pc_disk_code", saveDto, "pc_disk_code");
            addItem(data, "print_assistant_version", saveDto, "print_assistant_version");
            addItem(data, "printer_brand", saveDto, "printer_brand");
            addItem(data, "printer_model", saveDto, "printer_model");
            addItem(data, "printer_drive", saveDto, "printer_drive");
            addItem(data, "external_printer_version", saveDto, "external_printer_version");
            addItem(data, "opt_time", saveDto, "opt_time");
            saveDto.Add("preview", false);

            // Details are written in chunks of at most max per row, each row carrying the shared
            // fields. With max 100, 250 details produce rows for items 0-99, 100-199 and 200-249.
            int max = PrintSetting.RecordNorvitoPrintLogOnceCount.GetValue(100);
            for (int start = 0; start < details.Count; start += max)
            {
                List<object> newDetails = new List<object>();
                Dictionary<string, object> newdto = new Dictionary<string, object>();
                int end = Math.Min(start + max, details.Count);
                for (int i = start; i < end; i++)
                {
                    newDetails.Add(details[i]);
                }
                newdto.Append(saveDto);
                newdto.Add("document_detail", newDetails);

                // Each chunk becomes one printlog row whose eventlog column holds the JSON of the
                // shared fields plus that chunk's details.
                LDB.Exec("INSERT INTO printlog (eventlog) VALUES (?)", JSON.Stringify(newdto));
            }
            return null;
        }

        private void addItem(IDictionary<string, object> response, string key, Dictionary<string, object> saveDto, string saveKey)
        {
            // Skips missing or null values; an existing saveKey is replaced, so a later call for
            // the same key wins.
            if (!response.ContainsKey(key) || response[key] == null)
            {
                return;
            }
            if (saveDto.ContainsKey(saveKey))
            {
                saveDto.Remove(saveKey);
            }
            saveDto.Add(saveKey, response[key]);
        }

        public override void ExecutePrint(ExternalRequestBuilder requestBuilder, bool isPreview = false)
        {
            // Preview is rejected with an AlertException before anything is sent to the helper.
            if (isPreview)
            {
                throw new AlertException("使用慧策打印组件不支持预览！");
            }
            base.ExecutePrint(requestBuilder, isPreview);
        }

        protected override void login()
        {
            // Sends a login request and waits on evt for at most 500. version and ver_str are set
            // only when CallbackHandle processes the login reply, and WaitOne returns after the
            // timeout even without a signal.
            client.Send(req.GetLoginRequest("{}"));
            evt.WaitOne(500);
        }

        private static int compareVersion(string a, string b)
        {
            // Parts are compared as integers and missing parts count as 0, so "2.0" equals "2",
            // and "3.1.5" against "3.2" returns a negative result.
            string[] pa = a.Split('.');
            string[] pb = b.Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                int x = i < pa.Length ? Int32.Parse(pa[i]) : 0;
                int y = i < pb.Length ? Int32.Parse(pb[i]) : 0;
                if (x != y)
                {
                    return x.CompareTo(y);
                }
            }
            return 0;
        }

        protected override void checkVersion()
        {
            // When version is 0, this throws unless norvito_printer_check_version is configured
            // false. If it does not throw, the comparison below uses "0", so any nonzero minimum
            // such as "2.1" still throws.
            if (version == 0 && DB.Cfg.Get("norvito_printer_check_version", true))
            {
                throw new AlertException("获取慧策打印助手版本信息失败，请重新启动助手");
            }

            // "0" disables the minimum-version check. Otherwise the setting and the helper
            // version are compared part by part, so "1.10" is newer than "1.2".
            string ver_str = DB.Cfg.Get("norvito_printer_support_version", "0");
            if (ver_str.Equals("0"))
            {
                return;
            }
            // The local ver_str is the configured minimum; this.ver_str is the helper's version
            // stored at login.
            if (compareVersion(version == 0 ? "0" : this.ver_str, ver_str) < 0)
            {
                throw new AlertException("当前版本系统仅支持使用 ≥" + ver_str + " 的慧策打印助手进行打印");
            }
        }
    }

    /// <summary>
    /// 华为打印服务
    /// </summary>
    public class HuaWeiPrintService : WsPrintService
    {
        public HuaWeiPrintService() : base() { }

        protected override PrintTemplateType GetServiceType()
        {
            return PrintTemplateType.HUAWEI;
        }

        protected override string GetServiceUrl()
        {
            return "ws://127.0.0.1:5009";
        }

        protected override string CallbackHandle(IDictionary<string, object> response)
        {
            string strMsg = string.Empty;
            // Replies without requestId clear isCalling.
            if (!response.ContainsKey("requestId"))
            {
                isCalling = false;
            }
            // An error needs both a resultCode other than "0" and a resultInfo other than
            // "success"; either one indicating success is enough to return an empty string.
            if (response.ContainsKey("resultCode") && !response["resultCode"].Equals("0") && !response["resultInfo"].Equals("success"))
            {
                strMsg = response.GetValue<string, object>("resultInfo", "华为打印组件交互错误").ToString();
            }
            return strMsg;
        }
    }

    /// <summary>
    /// 小红书打印服务
    /// </summary>
    public class XHSPrintService : WsPrintService
    {
        public XHSPrintService() : base() { }

        protected override PrintTemplateType GetServiceType()
        {
            return PrintTemplateType.XIAOHONGSHU;
        }

        protected override string GetServiceUrl()
        {
            return "ws://127.0.0.1:14528";
        }

        protected override string CallbackHandle(IDictionary<string, object> response)
        {
            string cmd = (string)response["cmd"];
            string status = Convert.ToString(response.GetValue("status", string.Empty));
            // completeFailure is checked before cmd, so for any command it logs the whole reply,
            // sets isCalling and returns a fixed message.
            if (status.Equals("completeFailure"))
            {
                isCalling = true;
                LocalLog.ErrorLog("小红书打印错误：" + fastJSON.JSON.ToJSON(response));
                return "打印异常！";
            }
            else if (cmd != "print" && cmd != "notifyPrintResult")
            {
                isCalling = false;
                return null;
            }
            else
            {
                // For print replies, isCalling follows the inherited preview flag: it is cleared
                // when previewing and set when printing. A non-empty previewImage sets it again
                // and replaces imgUrls.
                if (preview && cmd == "print")
                {
                    isCalling = false;
                }
                if (!preview && cmd == "print")
                {
                    isCalling = true;
                }
                if (response.ContainsKey("previewImage") && response["previewImage"] != null && !response["previewImage"].ToString().Equals(string.Empty))
                {
                    isCalling = true;
                    imgUrls = ((List<object>)response["previewImage"]).ConvertAll<string>((s) =>
                    {
                        return (string)s;
                    });
                }
            }
            // Success or an absent status returns null. Otherwise msg is returned unless it is "no
            // error"; an absent msg yields an empty string.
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

    }

    /// <summary>
    /// 微信视频号打印服务
    /// </summary>
    public class WxVideoPrintService : WsPrintService
    {
        public WxVideoPrintService() : base() { }

        protected override PrintTemplateType GetServiceType()
        {
            return PrintTemplateType.WXVIDEO;
        }

        protected override string GetServiceUrl()
        {
            return "ws://127.0.0.1:12705";
        }

        protected override int WaitTime()
        {
            return 5000;
        }

        protected override string CallbackHandle(IDictionary<string, object> response)
        {
            // This helper names the command in a command field, not cmd.
            string cmd = (string)response["command"];
            if (cmd != "print")
            {
                isCalling = false;
                return null;
            }
            // A print reply without results is taken as accepted and sets isCalling.
            if (!response.ContainsKey("results"))
            {
                isCalling = true;
                return null;
            }

            List<object> results = (List<object>)response.GetValue<string, object>("results", new List<object>());

            string err_msg = null;
            // Returns the first failureReason of an entry whose success is false. Entries without
            // success count as succeeded, and a failure with an empty reason is skipped.
            foreach (object res in results)
            {
                Dictionary<string, object> dic = new Dictionary<string, object>((IDictionary<string, object>)res);
                string failureReason = dic.GetValue<string, object>("failureReason", string.Empty).ToString();
                bool success = dic.GetValue<string, object>("success", true).ToBool();

                if (!success && !string.IsNullOrEmpty(failureReason))
                {
                    err_msg = failureReason;
                    break;
                }
            }

            isCalling = true;//server端没有通知接口，保持连续打印
            return err_msg;
        }
    }

    /// <summary>
    /// 得物打印服务
    /// </summary>
    public class DeWuPrintService : WsPrintService
    {
        public DeWuPrintService() : base() { }
        protected override PrintTemplateType GetServiceType()
        {
            return PrintTemplateType.DEWU;
        }

        protected override string GetServiceUrl()
        {
            return "ws://127.0.0.1:23825";
        }

        protected override int WaitTime()
        {
            return 5000;
        }

        protected override string CallbackHandle(IDictionary<string, object> response)
        {
            string cmd = (string)response["cmd"];
            string status = Convert.ToString(response.GetValue("status", string.Empty));

            // failed is checked before the command, so any reply with that status is logged and
            // reported with a fixed message.
            if (status.Equals("failed"))
            {
                isCalling = true;
                LocalLog.ErrorLog("得物打印错误：" + fastJSON.JSON.ToJSON(response));
                return "打印异常！";
            }
            else if (cmd != "print" && cmd != "preview")
            {
                isCalling = false;
                return null;
            }
            else
            {
                // As in XHSPrintService, print replies clear isCalling when previewing and set it
                // when printing.
                if (preview && cmd == "print")
                {
                    isCalling = false;
                }
                if (!preview && cmd == "print")
                {
                    isCalling = true;
                }
                // previewUrl may hold several comma-separated entries, each appended to imgUrls
                // without clearing it first: "a,b" adds two entries.
                if (response.ContainsKey("previewUrl") && response["previewUrl"] != null && !response["previewUrl"].ToString().Equals(string.Empty))
                {
                    isCalling = true;
                    string previewUrl = (string)response["previewUrl"];
                    if (previewUrl.Contains(","))
                    {
                        string[] urls = previewUrl.Split(',');
                        foreach (string url in urls)
                        {
                            imgUrls.Add(url);
                        }
                    }
                    else
                    {
                        imgUrls.Add(previewUrl);
                    }
                }
            }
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

    }

    /// <summary>
    /// 傲客打印服务
    /// </summary>
    public class AKCPrintService : WsPrintService
    {
        public AKCPrintService() : base() { }

        protected override PrintTemplateType GetServiceType()
        {
            return PrintTemplateType.AKC;
        }

        protected override string GetServiceUrl()
        {
            return "ws://127.0.0.1:2750";
        }

        protected override int WaitTime()
        {
            return 5000;
        }

        protected override string CallbackHandle(IDictionary<string, object> response)
        {
            // 单打
            if (!response.ContainsKey("returnMessage"))
            {
                // Without returnMessage the reply describes one job: code "00000" means success,
                // and any other code returns message or the default text.
                string result = (string)response["code"];
                return "00000".Equals(result)
                ? null
                : (string)response.GetValue("message", "打印失败");
            }

            // 批量打印
            List<object> results = (List<object>)response.GetValue("returnMessage", new List<object>());
            // Batch replies return the message of the first entry whose code is not "00000"; an
            // empty list returns null.
            foreach (object res in results)
            {
                // 不用使用Dictionary<>，因为是对象
                IDictionary<string, object> dic = (IDictionary<string, object>)res;
                string result = (string)dic["code"];
                if (!"00000".Equals(result))
                {
                    return (string)dic.GetValue("message", "打印失败");
                }
            }
            return null;          //打印成功
        }
    }

    /// <summary>
    /// 消息类型常量
    /// </summary>
    public static class PushMessageType
    {
        public static int TYPE_EXPORT_AUTH = 40; // 导出权限开关变更通知
    }
}
