/*
 * Connects the welcome area of the main window to its embedded pages, keeps the pushed-message
 * queue and opens a few helper windows. TestObj is handed to page script as WelcomeWindow's
 * external object, so page calls reach its public methods; these query notifications through DB,
 * open windows or pass URLs to the shell. WelcomeWindow writes per-process browser emulation
 * registry values, then loads a remote page into an ActiveX browser in #widget_ad, and reloads it
 * on body clicks that are more than five timestamp units apart. MainWindowHook builds startup
 * messages from session init params and subscribes to push messages, which it queues in msgs for
 * NotifyMsgWindow; OnUnload unsubscribes with the stored pushId. WelcomeMessageWindow shows the
 * startup messages as clickable lines, and KnowledgeBaseSearchWindow sends a keyword to an
 * external search page.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.ComponentModel;
using System.IO;
using Microsoft.Win32;
using CommonUtil;
using LorreZo.Model;
using System.Diagnostics;
using LorreZo.Service;
using SIO = System.IO;
using System.Security.Cryptography;
using System.Collections;

namespace LorreZo.Control
{
    /// <summary>
    /// Exposed to COM with late-bound dispatch so page script can call its public methods by name;
    /// the constructor takes the action that ToNotification runs.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class TestObj : BaseWindow<object>
    {
        /// <summary>
        /// WelcomeWindow supplies an action that opens NotificationManageWindow through the main
        /// window's Open call.
        /// </summary>
        private Action openNotification;
        public TestObj(Action openAction)
        {
            this.openNotification = openAction;
        }
        /// <summary>
        /// Returns the current user's notifications as a JSON array of row dictionaries; if the
        /// query throws partway through, the rows added so far are still serialized and returned.
        /// </summary>
        public string GetData()
        {
            var rows = new List<IDictionary<string, object>>();
            try
            {
                var notificationRows = DB.BackRows("oa.Notification.queryMine");
                foreach (var notificationRow in notificationRows)
                {
                    rows.Add(notificationRow.ToDictionary());
                }
            }
            catch (Exception)
            {

            }
            return JSON.Stringify(rows);
        }
        public string GetNewCompanyNotify()
        {
            // The backend result is cast to a dictionary before serializing; a result of another
            // type throws InvalidCastException to the page caller.
            var companyNotify = (IDictionary<string, object>)DB.BackLockCall("oa.Notification.getNewCompanyNotify");
            return JSON.Stringify(companyNotify);
        }
        public void CallComplaintAndSuggestions()
        {
            // 投诉建议页面（问题3098909）
            string userName = Session.Username();
            string sid = Session.SID();
            string version = Session.GetVersion();   // 导航条不显示最新版本所以这里直接取的接口
            string pl = "qjb";
            string salt = "YOUR_SALT";
            // Hashes sid, version and salt, concatenated in that order; sid and version also go
            // into the URL as plain parameters, while the salt appears only inside the hash.
            string key = Utils.MD5String(sid + version + salt);
            string url = "https://feedback.vendor.example/#/complaint_proposal2?sid=" 
                + sid + "&version=" + version + "&key=" + key + "&pl=" + pl + "&uname=" + userName;
            Utils.ShellExec(url);
        }
        public void CallCallbackSurvery()
        {
            // 回访打分页面（问题3558234）
            string sid = Session.SID();
            long timestamp = Session.Timestamp();
            string ip = (string)DB.Call("system.Core.getMyIP");
            var day = DateTime.Now.Day;
            var month = DateTime.Now.Month;
            // The key is the timestamp minus the fixed constant, plus the day of the month, times
            // the month; e.g. a timestamp 100 above the constant on March 5 gives (100 + 5) * 3 =
            // 315.
            var key = (timestamp - 1633758785 + day) * month;
            string url = "https://open.vendor.example/assets/questionnaire/questionnaire.html?sid=" + 
                sid + "&timeNow=" + timestamp + "&ip=" + ip + "&v=qjb&key=" + key;
            Utils.ShellExec(url);
        }
        public void CallRobot()
        {
            // The URL comes from the backend and is passed to the shell as is.
            string url = (string)DB.Call("oa.Notification.getAfterSalesSupportURL");
            Utils.ShellExec(url);
        }
        public void HandleMessage(string recId)
        {
            // recId arrives from page script as a string and is converted with ToInteger before
            // the backend call.
            DB.Exec("oa.Notification.handle", recId.ToInteger());
        }
        public void VisitURL(string url)
        {
            // Only absolute http or https URLs reach the shell; a file path, another scheme or a
            // relative link is dropped without any message.
            if (!IsWebUrl(url))
            {
                return;
            }
            Utils.ShellExec(url);
        }
        private static bool IsWebUrl(string url)
        {
            Uri uri;
            // TryCreate rejects relative strings, and Uri normalizes the scheme to lowercase, so
            // it can be compared directly with the lowercase constants.
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
        public void ToNotification()
        {
            this.openNotification();
        }
        public void ToNotificationManage()
        {
            DoModal<NotificationManageWindow, Dictionary<string, object>>(null, new Dictionary<string, object>());
        }
        public void ToFxInvite()
        {
            DoModal<FenxiaoInviteWindow, int>(null, 1);
        }

        // 传参跳转到目标页面[ 目标页面 : dashboard里面方法window.webExc() ， 参数json类型 ]
        // 不建议使用: 该方法已经在queryHome.html dashboard.js移除 
        public void toTarget(string json)
        {
            // Expects a JSON object with a target key naming the window to open; the remaining
            // keys become the window's arguments.
            System.Collections.IDictionary jObj = (System.Collections.IDictionary)JSON.Decode(json);
            //目标view
            string target = jObj["target"].ToString();
            // target is removed here so it is not forwarded among the page arguments.
            jObj.Remove("target");

            //bdt参数
            var args = new Dictionary<string, object>();
            // Empty keys are skipped; the (string) cast means every key must be a string.
            foreach (var key in jObj.Keys)
            {
                if (String.IsNullOrEmpty((string)key)) { continue; }
                args.Add((string)key, jObj[key]);
            }

            // dashboard_stop_query works only as a flag: its presence, whatever its value, sets
            // the config entry to true while the target opens, and the key is removed from args.
            bool stopQuery = false;
            if (args.ContainsKey("dashboard_stop_query"))
            {
                // 开启stop_query参数， 跳转后自动执行查询
                stopQuery = true;
                LDB.Cfg.Set("dashboard_stop_query", true);
                args.Remove("dashboard_stop_query");
            }

            // The finally block resets the flag to false even when opening throws or the target is
            // not found, so the setting does not outlast this call.
            try
            {
                // The main window opens the tab first so that FromName can find the target
                // afterwards; if it is still absent, the arguments are dropped.
                Window.FromName("MainWindow").Xcall("Open", target);
                //元素API打开页面，内存性能更好
                var targetWindow = Window.FromName(target);
                if (targetWindow == null)
                {
                    return;
                }
                targetWindow.webExc(args, true);
            }
            finally
            {
                if (stopQuery)
                {
                    LDB.Cfg.Set("dashboard_stop_query", false);
                }
            }
        }

        public void ToRedirectWindow(string method)
        {
            DoModal<RedirectPageWindow, string>(null, method); 
        }
        
        // 打开一个发货超时达到一定时间的订单未发货的弹窗
        public void ClickConsignOutTimeBtn()
        {
            //给快捷首页发货超时订单未发货按钮打开对应界面
            DoModal("ConsignOutTimeWindow");
        }

        public void ClickLogisticBtn()
        {
            // 打开几乎物流未收到货的订单界面
            DoModal("LogisticsOutTimeWindow");
        }

        public void ClickInvoiceBtn()
        {
            // 发票驳回订单界面
            DoModal("InvoiceAbnormalWindow");
        }

    }
    /// <summary>
    /// Child window hosting an ActiveX browser in #widget_ad; its external object is a fresh
    /// TestObj each time GetExternal is called.
    /// </summary>
    [Window(Title = "欢迎", View = "help/welcome.html", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_TABSTOP, Width = 960, Height = 640)]
    class WelcomeWindow : BaseWindow<object>
    {
        static Action fqx;
        /// <summary>
        /// Set when the window object is constructed, so body clicks within five units of
        /// construction do not reload the page.
        /// </summary>
        private long lastTime = Session.Timestamp();
        public WelcomeWindow()
        {
        }
        protected override void OnLoad()
        { 
            // The emulation mode comes from the installed IE major version and is written to the
            // registry before LoadWeb navigates.
            SetWebBrowserFeatures(this.GetBrowserVersion());
            // The event sink is wrapped as an IDispatch pointer for LoadWeb; Marshal.Release then
            // drops this method's own reference once LoadWeb returns.
            var eventObject = Utils.GetIDispatchForObject(new WebBrowserEvent());
            LoadWeb("#widget_ad", "https://www.vendor.example/erp/version3/welcome_main_v3_new.html", eventObject);
            Marshal.Release(eventObject);
        }
        protected override void OnUnload()
        {

        }
        private void LoadWeb(string webCtrl, string url, IntPtr eventObject)
        {
            // Turns off drag-drop target registration and silences the control's dialogs before
            // navigating; the event sink is attached only when the pointer is non-zero.
            dynamic ax = AxCtrl(webCtrl);
            // EmbedBrowser以原始方式实现来ActiveX控件，注释类属性RegisterAsDropTarget  
            ax.RegisterAsDropTarget = false;
            // 设置静音  
            ax.Silent = true;
            if (eventObject != IntPtr.Zero)
            {
                // The dynamic control is cast to DynamicScriptObject to reach the underlying COM
                // object that the event connection needs.
                var dyn = (DynamicScriptObject)ax;
                Utils.AdviseComEvent(dyn.ScriptObject, "{34A715A0-6587-11D0-924A-0020AFC7AC4D}", eventObject);
            }
            ax.Navigate(url);
        }
        protected override object GetExternal()
        {
            // The notification action opens NotificationManageWindow through the main window
            // rather than as a modal window.
            return new TestObj(delegate () {
                Window.FromName("MainWindow").Xcall("Open", "NotificationManageWindow");
            });
        }
        [Htmlayout.Click("body")]
        public void OnClickBody()
        {
            var date = Session.Timestamp();
            // Clicks within five units of the last load are ignored; e.g. with lastTime 100, a
            // click at 105 returns, while a click at 106 reloads and sets lastTime to 106.
            if ((date - lastTime) <= 5)
            {
                return;
            }
            var eventObject = Utils.GetIDispatchForObject(new WebBrowserEvent());
            LoadWeb("#widget_ad", "https://www.vendor.example/erp/version3/welcome_main_v3_new.html", eventObject);
            Marshal.Release(eventObject);
            // lastTime changes only after a reload, so a run of ignored clicks does not push the
            // next allowed reload further out.
            lastTime = date;
        }
        /// <summary>  
        /// 设置浏览器版本，版本信息保存在注册表中，因此你的程序将使用指定的浏览器版本运行，以兼容不同版本的浏览器对ＨＴＭＬ的解析  
        /// </summary>  
        public void SetWebBrowserFeatures(int ieVersion)
        {
            // 不晓得为什么设计师模式会报错  
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;
            // FeatureControl settings are per-process  
            var fileName = System.IO.Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);

            // 获取浏览器模式  
            var mode = GeoEmulationModee(ieVersion);
            string FEATURE_BROWSER_EMULATION = @"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Main\FeatureControl\" + "FEATURE_BROWSER_EMULATION";
            // A missing value reads as 7; e.g. IE 11 gives mode 11000, which differs from 7, so
            // both keys are written, while a stored 11000 returns early and skips the
            // clip-children key as well.
            var value = (int)(Registry.GetValue(FEATURE_BROWSER_EMULATION, fileName, 7) ?? 7);
            if (value == mode) { return; }
            Registry.SetValue(FEATURE_BROWSER_EMULATION, fileName,
                                GeoEmulationModee(ieVersion), RegistryValueKind.DWord);
            const string FEATURE_ENABLE_CLIPCHILDREN_OPTIMIZATION = @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_ENABLE_CLIPCHILDREN_OPTIMIZATION";
            Registry.SetValue(FEATURE_ENABLE_CLIPCHILDREN_OPTIMIZATION, fileName, 1, RegistryValueKind.DWord);
        }

        // 获取浏览器版本信息 
        /// <summary>  
        /// 获取浏览器版本  
        /// </summary>  
        /// <returns></returns>  
        public int GetBrowserVersion()
        {
            // Stays 0 when neither registry value exists or the major part does not parse; 0 also
            // triggers the low-version alert, so a missing IE raises two alerts.
            int browserVersion = 0;
            using (var ieKey = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Internet Explorer",
                RegistryKeyPermissionCheck.ReadSubTree,
                System.Security.AccessControl.RegistryRights.QueryValues))
            {
                // svcVersion is preferred over Version; only the text before the first dot is
                // parsed, e.g. "11.0.19041.1" gives 11.
                var version = ieKey.GetValue("svcVersion");
                if (version == null)
                {
                    version = ieKey.GetValue("Version");
                    if (version == null) Alert("Microsoft Internet Explorer缺失，网页展示内容可能异常");
                }
                if (version != null)
                {
                    int.TryParse(version.ToString().Split('.')[0], out browserVersion);
                }
            }

            if (browserVersion < 7)
            {
                Alert("浏览器版本过低，请升级IE浏览器版本以获得更好的体验");
            }

            return browserVersion;
        }

        // Geo软仿真，Geo呈现模式  
        public int GeoEmulationModee(int browserVersion)
        {
            // Versions 7 through 11 map to version * 1000, e.g. 9 gives 9000; anything else,
            // including 0 from a failed lookup or 12, falls back to 11000.
            int mode = 11000; // Internet Explorer 11. Webpages are displayed in IE11 Standards mode, regardless of the !DOCTYPE directive.  
            if (browserVersion >= 7 && browserVersion <= 11)
            {
                mode = browserVersion * 1000;
            }
            return mode;
        }
    }
    /// <summary>
    /// Disabled window that owns the message queue, the notification sound and the push
    /// subscription; it reaches the main window's elements through mainWin.
    /// </summary>
    [Window(Title = "消息", View = "help/welcome.html", Style = Style.WS_DISABLED)]
    class MainWindowHook : BaseWindow<object>
    {
        /// <summary>
        /// Pending pushed messages, with pop-ups at the front; the same list object is passed to
        /// NotifyMsgWindow in ShowMsgWindow.
        /// </summary>
        private List<Dictionary<string, object>> msgs = new List<Dictionary<string, object>>();
        private WaveOut audio;
        private Element mainWin;
        /// <summary>
        /// Handle returned by PushMessage.Advise, needed by Unadvise in OnUnload.
        /// </summary>
        private int pushId;
        public MainWindowHook()
        {
        }
        protected override void OnLoad()
        {
            mainWin = Window.FromName("MainWindow");
            // A DbException from MainWindowShown is swallowed so that the rest of the setup still
            // runs.
            try
            {
                MainClass.MainWindowShown(Hwnd());
            }
            catch (DbException)
            { }
            // When the saved sound setting is true, which is also its default, the main window's
            // checkbox is switched on.
            if (LDB.Cfg.Get("msg_play_audio", true))
            {
                mainWin.Q("#play_msg_audio").SetValue(true, true);
            }
            // Loads the wave under the name "m", the same name OnTipMessage plays.
            audio = ControlUtils.LoadStdWave(this, "m");
            // 订阅点击订单邮件消息通知弹窗
            pushId = PushMessage.Advise(10, OnTipMessage);
            // 用户登录成功之后自动弹出系统通知

            var popMsgs = new List<Dictionary<string, object>>();
            // 如果是弱口令会弹框提示修改密码
            if (Session.GetInitParam("login_weak_pwd", false))
            {
                popMsgs.Add(new Dictionary<string, object>()
                {
                    {"text", "你的密码过于简单，请立即修改密码"},
                    {"action", "SecretEditWindow"},
                    {"color", "red"},
                });
            }
            if (Session.GetInitParam("cfg_message_notify", false))
            {
                // Once any of the three counts is positive, all three lines are added, zeros
                // included; e.g. counts 2, 0, 0 still show the waiting and notification lines with
                // 0.
                int oaWaitAcceptCount = Session.GetInitParam("oa_wait_accept_count", 0);
                int oaWaitingCount = Session.GetInitParam("oa_waiting_count", 0);
                int msgCount = Session.GetInitParam("msg_count", 0);
                if (oaWaitAcceptCount > 0 || oaWaitingCount > 0 || msgCount > 0)
                {
                    popMsgs.Add(new Dictionary<string, object>()
                    {
                        {"text", "待接收事务："},
                        {"num", oaWaitAcceptCount},
                        {"action", "ServiceCaseHandleWindow"},
                        {"order_type", 0}
                    });
                    popMsgs.Add(new Dictionary<string, object>()
                    {
                        {"text", "待处理事务："},
                        {"num", oaWaitingCount},
                        {"action", "ServiceCaseHandleWindow"},
                        {"order_type", 0}
                    });
                    popMsgs.Add(new Dictionary<string, object>()
                    {
                        {"text", "待处理通知："},
                        {"num", msgCount},
                    });
                }
            }
            if (popMsgs.Count > 0)
            {
                // Creation of the welcome-message window is deferred through SetTimeout instead of
                // happening inside OnLoad.
                Window.SetTimeout(() =>
                {
                    MakeWindow<WelcomeMessageWindow, List< Dictionary<string, object>>>(null, popMsgs);
                }, 10);
            }
            // 开启预选单交换功能的店铺才显示配货组界面
            if (!Session.GetInitParam("sales_presell_mode", false))
            {
                // Without presell mode, the exchange menu entry with the separator after it and
                // the queue entry are removed from the main window.
                mainWin.Q("li[target=PreOrderExchangeWindow] + hr").Destroy();
                mainWin.Q("li[target=PreOrderQueueWindow]").Destroy();
            }
        }

        protected override void OnUnload()
        {
            // Unsubscribes first, because msgs is set to null next and OnTipMessage reads it.
            PushMessage.Unadvise(pushId);
            msgs = null;
            if (audio != null)
            {
                audio.Close();
            }
            audio = null;
            mainWin = null;
        }

        private void OnTipMessage(Dictionary<string, object> msg)
        {
            // When more than 100 messages are queued, only messages marked show_always are taken
            // in; each accepted message is recorded in the backend and gets msgId from the
            // returned record id.
            if (msgs.Count > 100 && !msg.GetValue("show_always", false).ToBool())
            {
                //订单邮件平滑弹窗方式的消息数量限制100
                return;
            }
            //记录消息的数据库操作
            //不再查询消息是否为重复 支持同一key多次发送消息 支持消息撤回
            object recId = DB.BackLockCall("oa.EmployeeMessage.recordMessage", msg);
            msg["msgId"] = recId.ToLong();

            //检查是否要遮挡打印订单的界面
            //打印界面(中断处理，消息队起来，冲突操作者不能处理通知)
            var selectedTabE = mainWin.Q("#main_tabs > .strip >  div[selected]");//选中的tab
            // If the selected main tab is one of the listed sorting, inspection, picking, weighing
            // or register screens, popup is forced to 0 so the message is only queued and no
            // window opens over that screen.
            if (selectedTabE != null && msg.ContainsKey("popup"))
            {
                var selectTabName = selectedTabE.Attr("tabid");//选中主界面名字
                if(selectTabName== "StockSalesSortWindow" ||
                   selectTabName == "StockSalesRePickingWindow" ||
                   selectTabName == "StockSalesSingleInspectionWindow" ||
                   selectTabName == "StockSalesInspectionWindow" ||
                   selectTabName == "StockSalesPictureWindow" ||
                   selectTabName == "StockSalesMultiPickListExamine" ||
                   selectTabName == "StockSalesSingleExamineWindow" ||
                   selectTabName == "StockSalesWeightSendWindow" ||
                   selectTabName == "StockSalesConfirmWindow" ||
                   selectTabName == "PickListSendWindow" ||
                   selectTabName == "PickerRegisterWindow" ||
                   selectTabName == "PackagerRegisterWindow" ||
                   selectTabName == "OperatorRegisterWindow"
                   )
                {
                    msg["popup"] = 0;
                }
            }
            
            //去除相同主体的消息只保留最新一条
            if (msg.GetValue("distinct", false).ToBool() && msg.ContainsKey("topic"))
            {
                // Walks backwards so that RemoveAt does not shift entries not yet visited; every
                // queued message with the same topic is dropped before the new one is added.
                for (int i = msgs.Count - 1; i >= 0; i--)
                {
                    var queuedMsg = msgs[i];
                    if (queuedMsg.ContainsKey("topic") && ((string)queuedMsg["topic"]) == ((string)msg["topic"]))
                    {
                        msgs.RemoveAt(i);
                    }
                }
            }

            // Pop-ups go to the front and show the window at once. Other messages are appended,
            // and entries from index 100 on are removed; for a list that held 100, this removes
            // the message just appended.
            if (msg.GetValue("popup", false).ToBool())
            {
                msgs.Insert(0, msg);
                ShowMsgWindow();
            }
            else
            {
                msgs.Add(msg);
                if (msgs.Count > 100)
                {
                    msgs.RemoveRange(100, msgs.Count - 100);
                }
            }
            // The config is read on every message, so toggling the checkbox takes effect at once
            // for pop-up and queued messages alike.
            if (LDB.Cfg.Get("msg_play_audio", true) && audio != null)
            {
                audio.Play("m");
            }
        }
        [Htmlayout.MouseUp("#message_menu")]
        private bool OnClickMessage(Element e, MouseArguments evt)
        {
            // Only the main mouse button opens the message manager; other buttons return false.
            if (evt.ButtonState != (uint)MouseButtons.MAIN_MOUSE_BUTTON)
            {
                return false;
            }
            MakeWindow<MessageManagePopWindow, object>(null, new object());

            return true;
        }
        [ButtonStateChanged("#play_msg_audio")]
        private void OnMsgPlayChangeChange(Element e)
        {
            // Stores the checkbox value under the same key that OnLoad and OnTipMessage read.
            var value = e.Value;
            LDB.Cfg["msg_play_audio"] = value;
        }
        private void ShowMsgWindow()
        {
            // An existing NotifyMsgWindow is handed the list through addNum instead of a second
            // window being opened; otherwise a new one gets the list and this window as its owner.
            var msgWindow = (NotifyMsgWindow)Window.FromName("NotifyMsgWindow");
            if (msgWindow != null)
            {
                msgWindow.addNum(msgs);
                return;
            }
            var msgParams = new NotifyMsgParams();
            msgParams.msgs = msgs;
            msgParams.owner = this;
            MakeWindow<NotifyMsgWindow, NotifyMsgParams>(null, msgParams);
        }
    }
    [Window(Title = "任务通知", View = "help/welcomemessage.html", Width = 450, Height = 200, Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_TABSTOP)]
    class WelcomeMessageWindow : BaseWindow<List<Dictionary<string, object>>>
    {
        public WelcomeMessageWindow()
        { }

        /// <summary>
        /// Clones the template line for each entry; text is required, since a missing key throws
        /// KeyNotFoundException, while action, order_type, num and color are optional. The color is
        /// set after the line is appended.
        /// </summary>
        protected override void OnLoad()
        {
            var list = Q("#list");
            var template = Q("div.temp > div.line");
            foreach (var d in args)
            {
                var line = template.Clone();
                line.Q(".txt").SetText(d["text"]);
                if ("action".In(d))
                {
                    line.SetAttr("action", d["action"]);
                }
                if ("order_type".In(d))
                {
                    line.SetAttr("order_type", d["order_type"]);
                }
                if ("num".In(d))
                {
                    line.Q(".num").SetText(d["num"].ToString());
                }
                list.Append(line);
                if ("color".In(d))
                {
                    line.SetStyleAttr("color", d["color"]);
                }
            }
        }

        [Htmlayout.Click("div[action]")]
        void OnClickAction(Element e)
        {
            // 弹窗的信息点击会到对应的界面，做一个统一的处理
            var target = e.Attr("action");
            var orderType = e.Attr("order_type");
            // An order_type attribute opens the target with order_type 0 and a fixed tab caption,
            // whatever value the attribute held.
            if (orderType != null)
            {
                Window.FromName("MainWindow").Xcall("Open", target, new Dictionary<string, object>() { { "order_type", 0 }, { "tab_caption", "全部事务" } });
            }
            else
            {
                Window.FromName("MainWindow").Xcall("Open", target);
            }
        }
    }
    [Window(Title = "知识库搜索", View = "help/knowledge_base_search.html", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU, Width = 320, Height = 180)]
    class KnowledgeBaseSearchWindow : BaseWindow<int>
    {
        public KnowledgeBaseSearchWindow()
        { }

        protected override void OnLoad()
        {
            
        }

        protected override void OnUnload()
        {
            
        }

        [Htmlayout.Click("#btn_ok")]
        void OnClickOk()
        {
            // 知识搜索
            var keyword = Q("#keyword").StringValue;
            // The keyword is escaped with EscapeDataString, and a null value becomes an empty
            // query.
            var url = "https://www.yuque.com/search?type=content&scope=wdterpqjb&tab=group&p=1&sence=undefined&q=" + Uri.EscapeDataString(keyword ?? "");
            Utils.ShellExec(url);
        }
    }

}
