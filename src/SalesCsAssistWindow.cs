/*
 * Watches the clipboard and, when a short value is copied in another process, looks up matching
 * trades by tid or nick and raises this customer-service window with the trade's goods, stock,
 * notes, tasks, refunds and log in bottom tabs. Each query goes through queryOrderInfo, which
 * binds the trade list with the current status filter, records the value in a capped history
 * stored as JSON under the assist_history config key, selects the first row and binds the tabs
 * through OnBindTabImpl. Clipboard text starting with @WDTQN is parsed by HandleQianniuAffair,
 * which opens a reissue or refund dialog instead. The remaining handlers act on checked rows
 * (trades, tasks, refunds, goods), show failed rows in an ErrorListWindow kept in errorWin, and
 * then rebind the affected rows. Shared fields such as lastTidOrNick, isChangeStatus and
 * tradeStatus decide whether a clipboard event is ignored or queried again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;
using LorreZo.Service;
using fastJSON;
using System.Runtime.InteropServices;


namespace LorreZo.Control
{
    /// <summary>
    /// The style set has only caption, system menu and minimize box, so the fixed 1380x600 frame
    /// offers no maximize button.
    /// </summary>
    [Htmlayout.Window(View="sales/sales_cs_assist.html", Title="客服助手", Style=Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX, Width=1380, Height=600)]
    class SalesCsAssistWindow : TradeEditableWindow
    {   
        /// <summary>
        /// Each Bind field receives the element matching its selector in the view; note that
        /// #reserve_list is held in stockList.
        /// </summary>
        [Bind("#trade_list")]
        private Element tradeList;

        [Bind("#goods_list")]
        private Element goodsList;
        
        [Bind("#discount_list")]
        private Element discountList;

        [Bind("#reserve_list")]
        private Element stockList;

        [Bind("#log_list")]
        private Element logList;

        [Bind("#note_list")]
        private Element noteList;
 
        [Bind("#task_list")]
        private Element taskList;

        [Bind("#refund_list")]
        private Element refundList;

        [Bind("#refund_list_order")]
        private Element refundListOrder;

        /// <summary>
        /// Last value queried. New clipboard text is compared with it to skip repeats, F5 and
        /// status changes replay it, and Escape or closing its history row clears it so the same
        /// value can be queried again.
        /// </summary>
        private String lastTidOrNick = String.Empty;
        /// <summary>
        /// Status filter read from #trade_status and passed with every queryByTidOrNick bind.
        /// </summary>
        private int tradeStatus;
        /// <summary>
        /// Set by a status change or F5 so that the next ClipboardCopied call skips the
        /// same-process, repeat-value and double-copy checks; queryOrderInfo resets it.
        /// </summary>
        private bool isChangeStatus = false;
        /// <summary>
        /// History entries, oldest first. Each is a dictionary with copyStr and nickName, the list
        /// holds at most HISTORY_COUNT of them, and it is mirrored as JSON in the assist_history
        /// config key.
        /// </summary>
        private List<Object> mHistoryList;
        /// <summary>
        /// Loaded by LoadConfig: topWin keeps the window topmost, and dblCopy requires two copies
        /// within 300 ms before a query runs.
        /// </summary>
        private bool topWin = true;
        private bool dblCopy = false;
        /// <summary>
        /// History row that currently carries the click_able attribute.
        /// </summary>
        private Element lastClickElement;
        /// <summary>
        /// Environment.TickCount of the copy that last armed the double-copy check.
        /// </summary>
        private int lastCopyTickCount = 0;
        private int HISTORY_COUNT = 30;
        /// <summary>
        /// When true, the window runs inside the main frame and the main window stays visible. When
        /// false, OnLoad hides the main window behind its tray icon and OnUnload shows it again.
        /// The value is read once, so a change takes effect only through the reopen in
        /// OnClickSetting.
        /// </summary>
        private bool openWithFrame = LDB.Cfg.Get("cs_open_with_normal_window", false);

        /// <summary>
        /// GetForegroundWindow together with GetWindowThreadProcessId identifies the process owning
        /// the window where the copy happened.
        /// </summary>
        [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
        public static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Win32 SetWindowPos, used here only to change the window's z-order.
        /// </summary>
        [DllImport("user32.dll")]
        static extern int SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int x, int y, int Width, int Height, int flags);

        [DllImport("User32.dll", CharSet = CharSet.Auto)] 
        public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint ID);

        /// <summary>
        /// AttachThreadInput joins the foreground thread's input state to this window's thread, so
        /// SetErpWinTop can raise the window while another application is active.
        /// </summary>
        [DllImport("user32.dll")] 
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach); 

        /// <summary>
        /// Process and thread owning this window, captured in OnLoad. A foreground window with the
        /// same process id marks a copy made inside this application.
        /// </summary>
        private uint processId;
        private uint threadId;
        /// <summary>
        /// Stays true until OnLoad has registered the clipboard callback. A ClipboardCopied call
        /// that arrives while it is set is dropped and clears it.
        /// </summary>
        private bool first =true;

        public SalesCsAssistWindow()
        {
        }

        protected override void OnLoad()
        {
            // In standalone mode the main window is hidden to its tray icon; showMainWindow brings
            // it back on unload or on a mode switch.
            if (!openWithFrame)
            {
                Element mainWindow = Window.FromName("MainWindow");
                mainWindow.Xcall("ShowTrayIcon");
                mainWindow.Xcall("Hide");
            }
            Element body = Q("body");
            Element minIcon = new Element("div");
            minIcon.SetAttr("class", "sys_btn_min", true);
            body.Append(minIcon,true);
            
            // The trade list and each bottom list are attached to the same data-source names that
            // later DbBind calls use.
            tradeList.Xcall("attach", "sales.TradeQuery.queryByTidOrNick");
            this.BindAttach(new Dictionary<string, string>
            {
                { "#discount_list", "sales.RawTrade.getDiscountByTradeId" },
                { "#reserve_list", "sales.TradeQuery.getAvailableReserve" },
                { "#note_list", "setting.CommonNote.queryByOrder" },
                { "#task_list", "oa.Task.getBySales" },
                { "#refund_list", "aftersales.refund.Refund.getByTradeId" },
                { "#refund_list_order", "sales.TradeQuery.getRefundDetailByTradeId" },
                { "#log_list", "sales.TradeQuery.getLog" }
            });

            // From here until OnUnload passes null, every clipboard change calls ClipboardCopied
            // with the clipboard text.
            SetClipboardViewer(ClipboardCopied);
            // tradeStatus starts from the initial #trade_status value, and first is cleared only
            // after the viewer is registered.
            tradeStatus = Q("#trade_status").IntegerValue;
            first = false;
			bTradeEdit = true;

            LoadConfig();
            ShowHistoryContainer();

            // Records the owning thread and process of this window for the foreground comparison
            // and for input attaching.
            threadId = GetWindowThreadProcessId(this.Hwnd(true), out processId);

            // A missing or empty assist_history value starts an empty list and returns early,
            // leaving the history panel empty.
            String historyListStr = LDB.Cfg.Get("assist_history");
            if (historyListStr == null || String.Empty.Equals(historyListStr))
            {
                mHistoryList = new List<Object>();
                return;
            }
            try
            {
                // The stored JSON must parse to a list. A parse or cast failure lands in the
                // catch, which alerts, wipes the stored value, starts an empty list and logs the
                // raw text, so loading still completes.
                mHistoryList = (List<Object>)fastJSON.JSON.Parse(historyListStr);
                refreshHistoryList(mHistoryList);
            }
            catch
            {
                Alert("缓存存储初始化失败\r\n(历史缓存已清空)");
                LDB.Cfg.Set("assist_history", String.Empty);
                mHistoryList = new List<Object>();
                
                LocalLog.Log("客服助手缓存存储加载失败load:" + historyListStr);
                LocalLog.Log("msg end==============");
            }
        }

        private void showMainWindow()
        {
            // Returns without action when no window named MainWindow is found.
            Element mainWindow = Window.FromName("MainWindow");
            if (mainWindow == null) return;
            mainWindow.Xcall("HideTrayIcon");
            mainWindow.Xcall("Show");
        }

        protected override void OnUnload()
        {
            // Unregisters the clipboard callback first, then closes any open error list and, in
            // standalone mode, shows the main window again.
            SetClipboardViewer(null);
            if (errorWin != null)
                errorWin.EndDialog(IDOK);
            if (!openWithFrame)
            {
                showMainWindow();
            }
        }

        private void ShowHistoryContainer()
        {
            // The config key assist_histoy_show, spelled as stored, defaults to true. The switch
            // holds the inverse of visibility: false means the panel is shown.
            if (LDB.Cfg.Get("assist_histoy_show", true))
            {
                Q("#assist_history_switch").SetValue(false);
                Q("#assist_history_container").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#assist_history_switch").SetValue(true);
                Q("#assist_history_container").SetStyleAttr("display", "none");
            }
        }

        [ButtonStateChanged("#assist_history_switch")]
        void OnShowSnListChange(Element e)
        {
            // Stores the inverse of the switch to match ShowHistoryContainer, which reads this
            // value back only during OnLoad.
            LDB.Cfg["assist_histoy_show"] = !e.BoolValue;
        }

        private void LoadConfig()
        {
            topWin = LDB.Cfg.Get("cs_assistant_top_win", true);
            dblCopy = LDB.Cfg.Get("cs_assistant_dbl_copy", false);
            // An hWndInsertAfter of -1 is HWND_TOPMOST and 0 is HWND_TOP. Flags 0x0003 are
            // SWP_NOSIZE | SWP_NOMOVE, so only the z-order changes and the zero position and size
            // are ignored.
            SetWindowPos(this.Hwnd(true), topWin ? -1 : 0, 0, 0, 0, 0, 0x0003);
        }

        [SelectChanged("#trade_status")]
        private void OnStatusChange(Element e)
        {
            // Re-runs the last query under the new status by replaying it through ClipboardCopied
            // with isChangeStatus set, which bypasses the repeat checks.
            tradeStatus = Q("#trade_status").IntegerValue;
            isChangeStatus = true;
            if (lastTidOrNick.Length > 0)
            {
                ClipboardCopied(lastTidOrNick);
            }
        }

        private void queryOrderInfo(uint curThreadId, string tidOrNick)
        {
            // The whole query, history update and tab binding run inside one DB.Protect scope.
            using (DB.Protect(false, 60 * 1000))
            {
                isChangeStatus = false;

                // lastTidOrNick is set before binding so that changeHistoryList records this
                // value.
                lastTidOrNick = tidOrNick;
                tradeList.DbBind("sales.TradeQuery.queryByTidOrNick", tidOrNick, tradeStatus);
                changeHistoryList();
                Q("#note_count").SetValue(string.Empty);

                // Child 0 is the header row, so a count of 1 or less means no trade matched. In
                // that case the tabs and window position are left untouched.
                if (tradeList.ChildrenCount <= 1)
                    return;

                // The first data row becomes current and checked. Its id, version and flag fill
                // the base-class trade fields and drive the tab binding.
                Element tr = tradeList.Child(1);
                tr.SetState(Element.STATE_CURRENT | Element.STATE_CHECKED);

                int flagId = tr.GetData("flag_id", 0);
                Q("#trade_flag").SetValue(flagId);
                tradeId = tr.RecId();
                versionId = tr.GetData("version_id", 0);
                // BindTab calls OnBindTabImpl with a tab name and tradeId; that method binds the
                // tab and refreshes the trade row.
                this.BindTab("#bottom_tabs", OnBindTabImpl, tradeId, 0);

                int noteCount = tr.GetData("note_count", 0);
                Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty);
                RefreshSaveBtnState();
                // Raises the window only after all data is bound.
                SetErpWinTop(curThreadId);
            }
        }

        private void SetErpWinTop(uint curThreadId)
        {
            if (topWin)
            {
                // Attaching to the foreground thread lets the show calls activate this window; the
                // matching detach follows below. Without topWin no attach is made, and
                // SetWindowPos with HWND_TOP does the raising instead.
                AttachThreadInput(curThreadId, threadId, true);
            }
            // The show value is chosen by whether the window matches [maxed]: 3 when it does, 1
            // otherwise.
            bool maxed = Test("[maxed]");
            if (maxed)
            {
                ShowWindow(3);
            }
            else
            {
                ShowWindow(1);
            }
            if (topWin == false)
            {
                SetWindowPos(this.Hwnd(true), 0, 0, 0, 0, 0, 0x0003);
            }
            else
            {
                AttachThreadInput(curThreadId, threadId, false);
            }
        }

        private void ClipboardCopied(string clipboardContent)
        {
            if (first)
            {
                first = false;
                return;
            }
            uint curProcessId;
            // Finds the process behind the current foreground window. A copy made inside this
            // application is ignored unless a status change or F5 forced a replay.
            uint curThreadId = GetWindowThreadProcessId(GetForegroundWindow(), out curProcessId); 
            if (isChangeStatus == false && curProcessId == processId)
                return;
            clipboardContent = clipboardContent.Trim();
            // Text beginning with @WDTQN goes to HandleQianniuAffair and is never queried as a
            // trade value.
            if (clipboardContent.StartsWith("@WDTQN"))
            {
                HandleQianniuAffair(curThreadId, clipboardContent);
                return;
            }
            // Empty text and text longer than 30 characters are ignored, so only short values
            // reach the query.
            if (clipboardContent.Length > 30 || clipboardContent.Length == 0)
                return;
            // Copying the same value again does nothing unless a replay was forced.
            if (isChangeStatus == false && clipboardContent == lastTidOrNick)
                return;
            // In double-copy mode, a copy 300 ms or more after the armed one only records its tick
            // and returns; a second copy inside 300 ms runs the query. Example: copies at ticks
            // 5000 and 5200 give 200 < 300, so the second one queries. A lone copy at 9000 after
            // 5200 gives 3800 and only re-arms.
            if (dblCopy && !isChangeStatus)
            {
                int curTickCount = Environment.TickCount;
                if ((curTickCount - lastCopyTickCount) >= 300)
                {
                    lastCopyTickCount = curTickCount;
                    return;
                }
            }
            // In frame mode the main window is first asked to open this window, so it is shown
            // inside the frame before the query runs.
            if (openWithFrame)
            {
                Element mainWindow = Window.FromName("MainWindow");
                mainWindow.Xcall("Open", "SalesCsAssistWindow");
            }           
            queryOrderInfo(curThreadId, clipboardContent);
            // Mirrors the queried value in the search box.
            Q("#search_no").SetValue(clipboardContent);
        }
        
        [Command("#mnu_relate_sms")]
        private void OnCommandSms()
        {
            // Gathers the ids of checked trade rows, leaving out those FxUtils.isFx reports, and
            // opens the SMS window only if at least one remains.
            var tradeIds = new List<int>();

            Q("#trade_list").ForEach(element => {
                var tradeId = element.RecId();
                var platformId = element.GetData("platform_id", 0);
                if (!FxUtils.isFx(platformId)) // 忽略系统供销订单
                {
                    tradeIds.Add(tradeId);
                }
            }, "tr:not(.header):checked");

            if (tradeIds.Count == 0)
            {
                Alert("请选择订单（非系统供销订单）");
                return;
            }

            DoModal<SmsSendByTradeWindow, List<int>>(null, tradeIds);
        }

        [KeyDown("#trade_list")]
        private bool OnTradeCheckKey(Element e, KeyArguments evt)
        {
            // Returning true marks the key as handled. The replay takes the same path as a status
            // change, including the isChangeStatus bypass.
            if (evt.KeyCode == 0x74 && lastTidOrNick.Length > 0) // F5
            {
                isChangeStatus = true;
                ClipboardCopied(lastTidOrNick);
                return true;
            }

            return false;
        }

        [Click("#btn_revert")]
        void OnRevertTrade()
        {
            var tradeTr = tradeList.Q("tr:checked");

            if (tradeTr == null)
            {
                Alert("请选择订单");
                return;
            }

            // The reason dialog must return IDOK; its ReasonID is then passed to the revert.
            var reasonParams = new ReasonSelectParams{Type = OPER_REASON_TYPE.SALES_REVERT, Title = "驳回原因"};
            if (DoModal<ReasonSelectWindow, ReasonSelectParams>(null, reasonParams) != IDOK)
            {
                return;
            }

            var tradeId = tradeTr.RecId();
            try
            {
                // The first call is unforced. A DbException with sub-code sales.order-executing
                // offers a confirmed forced retry; any other DbException is shown and stops before
                // the refresh.
                DB.Call("sales.TradeEdit.revertToCheck", tradeId, reasonParams.ReasonID, false);
            }
            catch (DbException e) when (e.SubCode == "sales.order-executing")
            {
                if (!Confirm(
                    $"\"{e.Message}\", 是否强制驳回?"))
                {
                    return;
                }

                DB.Call("sales.TradeEdit.revertToCheck", tradeId, reasonParams.ReasonID, true);
            }
            catch (DbException e)
            {
                ShowException(e);
                return;
            }

            // RefreshTrade re-reads the trade and updates both its row and the detail panels.
            RefreshTrade(tradeId);
        }

        [Command("#mnu_intercept_stockout")]
        private void OnCommandBlockStockOut()
        {
            // SelectedRowsId(false) gives the selected trade ids; an empty list stops before any
            // dialog opens.
            var tradeIds = tradeList.SelectedRowsId(false);

            if (tradeIds.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            var reasonParams = new ReasonSelectParams { Type = OPER_REASON_TYPE.SALES_REVERT, Title = "拦截出库单" };
            if (DoModal<ReasonSelectWindow, ReasonSelectParams>(null, reasonParams) != IDOK)
            {
                return;
            }
            // blockStockOut returns the rows that failed. They are listed in an error window kept
            // in errorWin, so OnUnload can close it, and the selected rows are rebound either way.
            var errRows = (IList)DB.Call("sales.TradeEdit.blockStockOut", tradeIds, reasonParams.ReasonID);
            if (errRows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "订单拦截出库单失败",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        {"order_no", "订单编号"},
                        {"error", "错误原因"},
                    },
                    Rows = errRows
                });
            }
            RefreshSelectedTrades("#trade_list", tradeIds);
        }

        [Click("#btn_check"), MouseClick("#btn_force_check")]
        void OnClickCheck(Element e)
        {
            // Q returns a single row, so only the first checked trade is checked even when several
            // are selected.
            Element tr = tradeList.Q("tr:checked");
            if (tr == null)
            {
                Alert("请选择订单");
                return;
            }

            int tradeId = tr.RecId();
            String pwd = String.Empty;
            // The force-check button asks for a password, and cancelling that prompt aborts. The
            // normal button sends an empty password.
            if (e.Attr("id").Equals("btn_force_check"))
            {
                TextInput pwdInput = new TextInput { Title = "请输入强制审核的密码:", Password = true };
                if (DoModal<TextInputWindow, InputField[]>(null, new[] {pwdInput}) != IDOK)
                {
                    return;
                }
                pwd = pwdInput.Value;
            }

            DB.Call("sales.TradeEdit.smartCheck", tradeId, pwd);
            // ReloadTrade rebinds only this row from sales.TradeQuery.get.
            ReloadTrade(tr, tradeId);
        }

        [Command("#mnu_new_goods_servicecase")]
        private void OnClickNewGoodsServicecase()
        {
            // Both the trade row and the goods row are checked before use.
            Element tr = tradeList.Q("tr:checked:not([hidden])");
            if (tr == null)
            {
                Alert("请选择订单");
                return;
            }
            Element goodsTr = goodsList.Q("tr:checked:not([hidden])");

            if (goodsTr == null)
            {
                Alert("请选择订单货品");
                return;
            }
            TaskParams task = new TaskParams();

            // 订单信息
            task.orderType = (int)TASK_ORDER_TYPE.TRADE;
            // The task refers to the trade as its order and takes the shop and warehouse from the
            // trade row.
            task.orderID = tr.RecId();
            task.orderNO = tr.Field("trade_no").StringValue;
            task.shopID = tr.GetData("shop_id", 0);
            task.shopName = tr.Field("shop_name").StringValue;

            // 客户信息就用淘宝id
            task.objectId = tr.GetData("customer_id", 0);
            // objectName comes from a separate call that fetches this trade's buyer_nick value,
            // not from the row.
            task.objectName = (string)DB.Call("sales.TradeQuery.getUnFuzzyInfo", tr.RecId(), "buyer_nick", 0, 0, string.Empty);
            task.objectType = (int)TASK_OBJECT_TYPE.BUYER_ID;

            // 仓库
            task.warehouseID = tr.GetData("warehouse_id", 0);

            // 事务描述
            task.textarea = "商家编码:" + goodsTr.Field("spec_no").StringValue + 
                "   货品编码:" + goodsTr.Field("goods_no").StringValue +
                "    货品名称:" + goodsTr.Field("goods_name").StringValue +
                "    规格码:" + goodsTr.Field("spec_code").StringValue +
                "    规格名:" + goodsTr.GetData("spec_name", string.Empty) +
                "    数量:" + goodsTr.Field("num").StringValue;
            DoModal<NewServiceCaseWindow, TaskParams>(null, task);

            // The task tab is refreshed whatever the dialog returned, so a newly created task
            // appears.
            taskList.DbRefresh();
        }

        [Command("#mnu_sales_extra_refund")]
        private void OnCommandExtraRefund()
        {
            var tradeTr = Q("#trade_list > tr:checked:not([hidden])");
            if (tradeTr == null)
            {
                Alert("请选择订单");
                return;
            }

            // Trades flagged by FxUtils.isFx are refused. For other trades, an existing payment
            // record prompts a confirmation before the payment editor opens.
            if (FxUtils.isFx(tradeTr.GetData("platform_id", 0)))
            {
                Alert("系统供销订单不允许补款");
                return;
            }

            var tradeId = tradeTr.RecId();
            var exist = (bool)DB.Call("sales.Payment.isCompensateCheck", tradeId);
            if (exist && !Confirm("该订单下已存在收付单，是否继续？"))
            {
                return;
            }

            var qps = new SalesPaymentParams
            {
                TradeId = tradeId
            };
            DoModal<SalesPaymentEditWindow, SalesPaymentParams>(null, qps);
        }

        [Command("[change_status_to]")]
        void OnClickTaskHandle(Element e)
        {
            var tr = taskList.Q("tr:checked:not([hidden])");
            if (tr == null)
            {
                Alert("请选择事务！");
                return;
            }

            var taskId = tr.RecId();
            // The change_status_to attribute on the invoking item selects the action. A value
            // outside the handled cases does nothing except the final task refresh.
            var changeStatusTo = e.AttrInt("change_status_to", 0);
            switch (changeStatusTo)
            {
                case 0: // 处理
                    // Handling requires status 10; the append-handle dialog receives the task id
                    // and its responsible id.
                    var status = tr.GetData("status", -1);
                    if (status != 10)
                    {
                        Alert("事务状态不正确！");
                        return;
                    }

                    var qps = new OaTaskAppendHandleParams
                    {
                        TaskId = tr.RecId(),
                        ResponsibleId = tr.GetData("responsible_id", 0),
                    };
                    DoModal<OaTaskAppendHandleWindow, OaTaskAppendHandleParams>(null, qps);
                    break;
                case 3: // 取消
                    var taskStatus = tr.GetData("status", -1);
                    // Cancelling accepts status 10 or 20 and needs a confirmed dialog with a
                    // non-zero reason id; the task is then cancelled by its rec_id attribute.
                    if (taskStatus != 10 && taskStatus != 20)
                    {
                        Alert("事务状态不正确！");
                        return;
                    }

                    var reasonParams = new ReasonSelectParams { Title = "取消原因", Type = OPER_REASON_TYPE.OA_TASK_CANCEL };
                    if (DoModal<ReasonSelectWindow, ReasonSelectParams>(null, reasonParams) != IDOK)
                    {
                        return;
                    }

                    var reasonId = reasonParams.ReasonID;
                    if (reasonId == 0)
                    {
                        Alert("请选择或者添加取消原因");
                        return;
                    }

                    DB.Exec("oa.Task.cancel", tr.Attr("rec_id"), reasonId);
                    break;
                case 1: // 提交审核
                case 2: // 审核
                case 4: // 驳回处理
                    // Builds the confirmation text from the action: 1 submit for review, 2 review,
                    // 4 reject handling. changeStatus receives a one-element id list and returns
                    // the rows that failed.
                    string actName = "确定要";
                    actName += changeStatusTo == 1 ? "提交审核" :
                        changeStatusTo == 2 ? "审核" : "驳回处理";
                    if (!Confirm(actName + "选定的事务吗？"))
                    {
                        return;
                    }

                    var selTasks = new List<int> {taskId};
                    var errRows = (IList)DB.Call("oa.Task.changeStatus", selTasks, changeStatusTo);
                    if (errRows.Count > 0)
                    {
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams
                        {
                            Title = "失败列表",
                            Key = "order_id",
                            Head = new TupleList
                            {
                                {"order_no", "事务编号"},
                                {"error", "错误原因"},
                            },
                            Rows = errRows
                        });
                    }
                    break;
                case 5:
                    // A follow-up task is linked to the checked trade row, when one is checked,
                    // but copies shop and object details from the task row.
                    var checkedTradeTr = tradeList.Q("tr:checked");
                    var newTask = new TaskParams();
                    newTask.orderType = (int)TASK_ORDER_TYPE.OA_TASK;
                    // With no checked trade, orderID becomes 0 and orderNO null.
                    newTask.orderID = checkedTradeTr?.RecId() ?? 0;
                    newTask.orderNO = checkedTradeTr?.Field("trade_no").StringValue;
                    newTask.shopID = tr.GetData("shop_id", 0);
                    newTask.shopName = tr.Field("shop_name").StringValue;
                    newTask.objectId = tr.GetData("object_id", 0);
                    newTask.objectName = tr.Field("object_name").StringValue;
                    newTask.objectType = tr.GetData("object_type", 0);
                    DoModal<NewServiceCaseWindow, TaskParams>(null, newTask);
                    break;
            }
            // Every path that reaches here reloads the task tab; the early returns for bad status
            // or a cancelled dialog skip it.
            taskList.DbRefresh();
        }

        [Command("#mnu_sales_refund_new")]
        private void OnQuickSalesRefund()
        {
            var tradeTr = tradeList.Q("tr:checked:not([hidden])");
            if (tradeTr == null)
            {
                Alert("请选择订单");
                return;
            }

            int tradeId = tradeTr.RecId();
            // The trade is read again from the database, not taken from the row. A missing trade,
            // a status below WAIT_SELLER_COMPLETE, or a CASH trade type stops before the refund
            // dialog.
            var trade = DB.Row("sales.TradeQuery.get", tradeId);
            if (trade == null)
            {
                Alert("订单不存在");
                return;
            }

            var status = trade["trade_status"].ToInteger();
            if (status < (int)TRADE_STATUS.WAIT_SELLER_COMPLETE)
            {
                Alert("订单未发货");
                return;
            }

            if (trade["trade_type"].ToInteger() == (int)TRADE_TYPE.CASH)
            {
                Alert("现款销售单据请使用现款退货功能");
                return;
            }

            var qps = new RefundParams
            {
                TradeId = tradeId,
                Type = (int)REFUND_ORDER_TYPE.SALES_RETURN
            };

            DoModal<RefundWindow, RefundParams>(null, qps);
            // Both refund tabs are refreshed whatever the dialog returned.
            refundList.DbRefresh();
            refundListOrder.DbRefresh();
        }

        [Click("#btn_refund_modify"), DblClickTR("#refund_list")]
        private void OnChangeRefund()
        {
            // Also runs when a refund row is double-clicked. The refund list reloads only when the
            // dialog returns IDOK.
            var tradeTr = refundList.Q("tr:checked");
            if (tradeTr == null)
            {
                Alert("请选择退款单");
                return;
            }

            int refundId = tradeTr.RecId();

            var qps = new RefundParams
            {
                RefundId = refundId
            };
            if (DoModal<RefundWindow, RefundParams>(null, qps) == IDOK)
            {
                refundList.DbRefresh();
            }
        }

        [Click("#btn_refund_agree")]
        void OnClickAgree()
        {
            var tr = refundList.Q("tr:checked");
            if (tr == null)
            {
                Alert("请选择订单");
                return;
            }

            if (!Confirm("确定要同意退款申请？"))
            {
                return;
            }

            var id = tr.RecId();
            // batchAgree receives a one-element list and an empty string. The list reloads only
            // when no failure rows come back.
            var errRows = (IList)DB.Call("aftersales.refund.Refund.batchAgree", new List<int> { id }, string.Empty);
            if (errRows != null && errRows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "退换单审核失败原因",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        {"order_no", "订单编号"},
                        {"error", "错误原因"},
                    },
                    Rows = errRows
                });
            }

            else
            {
                refundList.DbRefresh();
            }
        }

        [KeyDown("body")]
        private bool OnKeyDown(Element el, KeyArguments evt)
        {
            // Escape clears lastTidOrNick and the trade, goods and log lists, unbinds the bottom
            // tabs and calls ShowWindow(6). With lastTidOrNick empty, the next copy of the same
            // value queries again.
            if (evt.KeyCode == 0x1B)
            {
                lastTidOrNick = string.Empty;
                tradeList.ListViewClear();
                goodsList.ListViewClear();
                logList.ListViewClear();
                this.UnbindTab("#bottom_tabs");
                Q("#note_count").SetValue(string.Empty);
                ShowWindow(6);
                return true;
            }
            return false;
        }

        [Command("#mnu_stock_split_add_check")]
        void OnCommandStockSplitAddCheck(Element e)
        {
            var tradeIds = tradeList.SelectedRowsId(false);
            if (tradeIds.Count == 0)
            {
                Alert("请选择订单");
                return;
            }

            if (!Confirm("确定把库存不足的货品从订单中拆分出来，库存充足的部分转审核？"))
            {
                return;
            }

            // stockLackSplit receives 0, the selected ids and false. Any failures are shown, but
            // the flow still continues to the check step.
            var errRows = (IList)DB.Call("sales.TradeEdit.stockLackSplit", 0, tradeIds, false);
            if (errRows != null && errRows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "拆分库存不足货品的失败原因",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        {"order_no", "订单编号"},
                        {"error", "错误原因"},
                    },
                    Rows = errRows
                });
            }

            // Runs the normal check handler on the first checked trade, passing the #btn_check
            // element so no password is asked, then reloads the whole trade list.
            OnClickCheck(Q("#btn_check"));
            tradeList.DbRefresh();
        }

        [Click("#btn_cancel_delay")]
        private void OnCancelDelayCheck()
        {
            var tradeIds = Q("#trade_list").SelectedRowsId(false);
            if(tradeIds.Count == 0)
            {
                Alert("请选择订单");
                return;
            }

            if (!Confirm("确定将所选延时审核订单转审核?"))
            {
                return;
            }

            // Sends every selected id in one call and reloads the list without reading any result.
            DB.Call("sales.TradeEdit.cancelDelayCheck", tradeIds);
            tradeList.DbRefresh();
        }

        [MouseClick("#btn_cancel_all_delay")]
        private void OnCancelAllDelayCheck()
        {
            if (!Confirm("确定将所有延时审核订单转审核?"))
            {
                return;
            }

            // Acts on every delayed trade rather than the selection, so no row needs to be
            // selected.
            DB.Call("sales.TradeEdit.cancelAllDelayCheck");
            tradeList.DbRefresh();
        }

        [Click("#btn_cancel_wait_unpay")]
        private void OnCancelUnpay()
        {
            var tradeIds = Q("#trade_list").SelectedRowsId(false);
            if(tradeIds.Count == 0)
            {
                Alert("请选择订单");
                return;
            }

            if (!Confirm("确定将所选等未付订单转审核?"))
            {
                return;
            }
            DB.Call("sales.TradeEdit.cancelWaitUnpay", tradeIds);
            tradeList.DbRefresh();
        }

        [Click(".close_ico")]
        private void onClickCloseIco(Element e)
        {
            // The value to remove is the .copy_info text of the row that contains the clicked
            // icon.
            var copyStr = e.SelectParent("tr", 0).Q(".copy_info").GetText();
            // Forgetting the current value lets a later copy of it trigger a query.
            if (lastTidOrNick.Equals(copyStr))
            {
                lastTidOrNick = string.Empty;
            }
            // Only the first entry with the same copyStr is removed. The break right after Remove
            // stops the foreach, which would otherwise throw on the next step over a modified
            // List.
            foreach (Object entity in mHistoryList)
            {
                var historyEntry = (IDictionary<string,Object>)entity;
                var entryCopyValue = historyEntry.GetValue("copyStr", String.Empty);
                var entryCopyStr = (String)entryCopyValue;
                if (entryCopyStr.Equals(copyStr))
                {
                    mHistoryList.Remove(entity);
                    break;
                }
            }
            // An empty list is stored as an empty string, which OnLoad treats as no history.
            String historyListStr = mHistoryList.Count > 0 ? CommonUtil.JSON.Stringify(mHistoryList) : string.Empty;
            LDB.Cfg.Set("assist_history", historyListStr);
            e.SelectParent("tr", 0).Destroy();
        }

        [Click("#btn_clear")]
        private void onClear()
        {
            // Removes every non-header row, empties both the in-memory list and the stored value,
            // and clears the search box; lastTidOrNick is kept.
            Q("#history_list").A(":root > tr:not(.header)").ForEach(o => o.Destroy());
            mHistoryList.Clear();
            String historyListStr = string.Empty;
            LDB.Cfg.Set("assist_history", historyListStr);
            Q("#search_no").SetValue(string.Empty);
        }

        [Click("#history_list > tr")]
        public override void onClickHistoryList(Element e)
        {
            // The click_able attribute moves from the previously clicked row to this one.
            if (!e.Equals(lastClickElement))
            {
                e.SetAttr("click_able", string.Empty, true);
                if(lastClickElement != null)
                    lastClickElement.RemoveAttr("click_able", true);
                lastClickElement = e;
            }
            // A row without a .copy_info child stops here.
            var copyElement = e.Q(".copy_info");
            if (copyElement == null)
            {
                return;
            }
            uint curProcessId;
            uint curThreadId = GetWindowThreadProcessId(GetForegroundWindow(), out curProcessId);  
            // Queries the stored value directly, skipping the clipboard filters, so a value equal
            // to lastTidOrNick is queried again.
            queryOrderInfo(curThreadId, copyElement.GetText());
            Q("#search_no").SetValue(copyElement.GetText());
        }

        private List<Object> addHistoryByDeleteFirst(List<Object> assistHistoryList, Dictionary<string, Object> assistHistory)
        {
            // Keeps at most HISTORY_COUNT entries by dropping the oldest, at index 0, before
            // appending. Example: with 30 entries, adding one removes entry 0 and the count stays
            // 30. A null entry is not added when the list is full, but it is added otherwise.
            if (assistHistoryList.Count >= HISTORY_COUNT)
            {
                assistHistoryList.RemoveAt(0);
                if(assistHistory != null)
                    assistHistoryList.Add(assistHistory);
            }
            else
            {
                assistHistoryList.Add(assistHistory);
            }
            return assistHistoryList;
        }
   
        private void changeHistoryList()
        {
            // Only a query that returned rows is recorded. The nick is read from the buyer_nick
            // field through tradeList.
            if (tradeList != null && tradeList.RowCount() > 0)
            {
                var assistHistory = new Dictionary<string, Object>();
                assistHistory["copyStr"] = lastTidOrNick;
                assistHistory["nickName"] = tradeList.Field("buyer_nick").StringValue;
                // A value already present returns without moving it, so the history order reflects
                // first use, not latest use.
                foreach (Object entity in mHistoryList)
                {
                    var historyEntry = (IDictionary<string,Object>)entity;
                    var entryCopyValue = historyEntry.GetValue("copyStr", String.Empty);
                    var entryCopyStr = entryCopyValue.ToString();
                    var newCopyStr = assistHistory.GetValue("copyStr", String.Empty).ToString();
                    if (newCopyStr.CompareTo(entryCopyStr) == 0)
                    {
                        return;
                    }
                }
                mHistoryList = addHistoryByDeleteFirst(mHistoryList, assistHistory);
                // If serializing or storing fails, the entry stays in memory but the panel is not
                // redrawn, and the alert names the value that will be missing from the side list.
                try
                {
                    String historyListStr = mHistoryList.Count > 0 ? CommonUtil.JSON.Stringify(mHistoryList) : string.Empty;
                    LDB.Cfg.Set("assist_history", historyListStr);
                    refreshHistoryList(mHistoryList);
                }
                catch
                {
                    Alert("单据已检索，但缓存存储失败\r\n(该单不会出现在客服助手左侧)\r\n信息：" + lastTidOrNick);
                }
            }
        }

        private void refreshHistoryList(List<Object> assistHistoryList)
        {
            Element historyListElement = Q("#history_list");
            historyListElement.ListViewClear();
            // Builds rows newest first by walking the list backwards. Each row has a first cell
            // with a main_info div and a copy_info div, and a second cell with a close_ico div;
            // onClickCloseIco uses the copy_info text to find the entry.
            for (int i = assistHistoryList.Count - 1; i >= 0; i--)
            {
                Object entity = assistHistoryList[i];
                var historyEntry = (IDictionary<string,Object>)entity;
                Element trElement = new Element("tr");

                // td1
                Element td1Element = new Element("td");
                trElement.Append(td1Element);

                // td1 nick_name
                var nickName = historyEntry.GetValue("nickName", String.Empty);
                Element nickNameElement = new Element("div", nickName);
                nickNameElement.SetValue(nickName);
                td1Element.Append(nickNameElement);

                var copyStr = historyEntry.GetValue("copyStr", String.Empty);
                Element copyElement = new Element("div", copyStr);
                copyElement.SetAttr("class", "copy_info");
                
                nickNameElement.SetAttr("class", "main_info");
                nickNameElement.SetValue(copyStr);
                td1Element.Append(copyElement);

                // td1 br
                Element brElement = new Element("br");
                td1Element.Append(brElement);

                // td2
                Element td2Element = new Element("td");

                Element inputElement = new Element("div", string.Empty);
                inputElement.SetAttr("class", "close_ico");
                td2Element.SetAttr("modified", string.Empty);
                td2Element.Append(inputElement);

                trElement.Append(td2Element);
                historyListElement.Append(trElement);
            }
            // Update re-renders the list once, after all rows are appended.
            historyListElement.Update();
        }

        private void ReloadTrade(Element tr, int tradeId)
        {
            // Rebinds the row from a fresh sales.TradeQuery.get result, keyed by trade_id.
            var updTradeInfo = DB.Row("sales.TradeQuery.get", tradeId);
            tr.Bind(updTradeInfo, "trade_id", "sales.TradeQuery.queryByTidOrNick");
        }

        protected override Element RefreshTradeInfo(Element tr = null)
        {
            // Without an argument the checked trade row is used. If none is checked, every detail
            // list and remark field is cleared and null is returned.
            if (tr == null)
            {
                tr = tradeList.Q("tr:checked");
            }

            if (tr == null)
            {
                Q("#goods_list").ListViewClear();
                Q("#reserve_list").ListViewClear();
                Q("#note_list").ListViewClear();
                Q("#task_list").ListViewClear();
                Q("#refund_list").ListViewClear();
                Q("#refund_list_order").ListViewClear();
                Q("#log_list").ListViewClear();
                Q("#buyer_message").SetValue(string.Empty);
                Q("#cs_remark").SetValue(string.Empty);
                Q("#print_remark").SetValue(string.Empty);
                return null;
            }

            // Copies the row's id and version into the base-class fields that later edits use.
            tradeId = tr.RecId();
            versionId = tr.GetData("version_id", 0);
            int noteCount = tr.GetData("note_count", 0);
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty);
            int flagId = tr.GetData("flag_id", 0);
            Q("#trade_flag").SetValue(flagId);

            // Remark values come from the row's editable field inputs, excluding those marked
            // not_update or not_insert. The three keys must be among them, or the dictionary
            // indexer throws.
            Dictionary<string, object> rowInputs = tr.Inputs("[field]:not([not_update]):not([not_insert])");
            Q("#buyer_message").SetValue(rowInputs["buyer_message"]);
            Q("#cs_remark").SetValue(rowInputs["cs_remark"]);
            Q("#print_remark").SetValue(rowInputs["print_remark"]);

            var tradeStatus = tr.GetData("trade_status", 0).ToInteger();
            // For PAID_FORBID_CHECK, ASSIGNED_SKU_FINISH and READY_FOR_START, the customer-service
            // remark title gets the extra remark_title class.
            if (tradeStatus == (int)TRADE_STATUS.PAID_FORBID_CHECK || 
                tradeStatus == (int)TRADE_STATUS.ASSIGNED_SKU_FINISH ||
                tradeStatus == (int)TRADE_STATUS.READY_FOR_START)
                Q("#cs_remark_title").SetAttr("class", "title remark_title");
            else
                Q("#cs_remark_title").SetAttr("class", "title");

            return tr;
        }

        protected override void OnBindTabImpl(string name, Element el, int tradeId, int warehouseId=0)
        {
            // Binds only the tab whose name is passed. An unknown name binds nothing, but the
            // trade refresh below still runs.
            switch (name)
            {
                case "goods_list":
                    goodsList.DbBind("sales.TradeQuery.queryOrdersAdapter", tradeId);
                    RefreshSaveBtnState();
                    break;
                case "discount_list":
                    discountList.DbBind("sales.RawTrade.getDiscountByTradeId", tradeId);
                    break;
                case "reserve_list":
                    stockList.DbBind("sales.TradeQuery.getAvailableReserve", tradeId);
                    break;
                case "trade_log":
                    logList.DbBind("sales.TradeQuery.getLog", tradeId);
                    break;
                case "note_list":
                    noteList.DbBind("setting.CommonNote.queryByOrder", (int)OrderProcess.SALE_ORDER, tradeId);
                    break;
                case "refund_list":
                    refundList.DbBind("aftersales.refund.Refund.getByTradeId", tradeId);
                    break;
                case "refund_list_order":
                    refundListOrder.DbBind("sales.TradeQuery.getRefundDetailByTradeId", tradeId);
                    break;
                case "task_list":
                    taskList.DbBind("oa.Task.getBySales", (int)OrdersProcessType.ALL, tradeId);
                    break;
            }

            // Every tab bind ends with RefreshTrade, which re-reads the trade row and updates the
            // detail fields.
            RefreshTrade(tradeId);
        }

        protected override void RefreshSelectedTrades(string tradeListSelector, List<int> tradeIds)
        {
            // Rebinds the listed rows from sales.TradeQuery.batchQuery, then refreshes the details
            // of the checked row.
            this.RebindSelected(tradeListSelector, "sales.TradeQuery.batchQuery", "trade_id", tradeIds, "sales.TradeQuery.queryByTidOrNick");
            RefreshTradeInfo();
        }

        protected override void RefreshTrade(int tradeId)
        {
            var trade = DB.Row("sales.TradeQuery.get", tradeId);
            // Finds the row by rec_id. If it is not in the list, null is passed on and
            // RefreshTradeInfo falls back to the checked row or clears the panels.
            var tradeTr = Q($"#trade_list > tr[rec_id={tradeId}]");
            if (tradeTr != null)
            {
                tradeTr.Bind(trade, "trade_id", "sales.TradeQuery.query");
            }
            RefreshTradeInfo(tradeTr);
        }

        protected override void BindTradeQuery(Dictionary<string, object> qps, String[] tidOrLogisticsList)
        {
            // Queries in this window come only from queryOrderInfo, so the base query binding does
            // nothing here.
            return;
        }

        [Click("#btn_setting")]
        private void OnClickSetting()
        {
            // After the settings dialog, a change of the frame option reopens this window through
            // the main window, and leaving standalone mode first shows the main window. Otherwise
            // only the topmost and double-copy options are reloaded.
            DoModal<SalesCsAssistSetWindow, bool>(null, false);
            if (openWithFrame != LDB.Cfg.Get("cs_open_with_normal_window", false))
            {
                if (!openWithFrame)
                {
                    showMainWindow();
                }
                Window.FromName("MainWindow").Xcall("ReOpen", "SalesCsAssistWindow");
            }
            else
            {
                LoadConfig();
            }
        }


        [Command("#mnu_reserve_stock_cs,#mnu_cancel_prior_reserve_cs,#mnu_release_stock_cs")]
        private void OnCommandReleaseReserveStock(Element e, BehaviorArguments evt)
        {
            var tradeIds = Q("#trade_list").SelectedRowsId(false);
            if (tradeIds.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            var actionDesc = "优先占用库存";
            // The clicked item's type attribute picks the action: 0 prioritises stock reservation,
            // 1 cancels that priority, 2 releases reserved stock. The value is passed unchanged to
            // csReserveStock and also builds the dialog and error titles.
            var actionType = evt.Target.AttrInt("type", 0);
            if (actionType == 1)
                actionDesc = "取消优先占用库存";
            else if (actionType == 2)
                actionDesc = "释放占用库存";
            if (!Confirm("确定所选订单" + actionDesc + "吗？"))
                return;
            var errRows = (IList)DB.Call("sales.TradeEdit.csReserveStock", tradeIds, actionType);
            if (errRows != null && errRows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = actionDesc + "失败原因",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        {"order_no", "订单编号"},
                        {"error", "错误原因"},
                    },
                    DblClick = OnDblClickErrorList,
                    Rows = errRows
                });
            }
            else
            {
                Alert("处理完成");
            }
            // The selected rows are rebound after either outcome.
            RefreshSelectedTrades("#trade_list", tradeIds);
        }

        [Command("#mnu_to_exception")]
        void OnToExceptionTrade()
        {
            BatchProcess(new Func<List<int>, IList>((List<int> tradeIds) =>
            {
                return ToExceptionTrade(tradeIds);
            }), "确定将订单转入异常单吗？", "转异常单失败原因", true, false, true, false);
        }

        [Command("#mnu_to_handing_preorder")]
        void OnToHandingPreorder()
        {
            // tradeStatusToHandle holds READY_FOR_START only for the duration of the batch call
            // and is reset to 0 afterwards.
            tradeStatusToHandle = (int)TRADE_STATUS.READY_FOR_START;
            BatchProcess(new Func<List<int>, IList>((List<int> tradeIds) =>
            {
                return ToHandingPreorder(tradeIds);
            }), "确定将订单转入待处理预订单吗?", "转待处理预订单失败原因", true, false, true, false);
            tradeStatusToHandle = 0;
        }

        [Command("#mnu_to_queue_preorder")]
        void OnToQueuePreorder()
        {
            tradeStatusToHandle = (int)TRADE_STATUS.READY_FOR_START;
            // The force variant obtains a password through GetForceCheckPwd and passes it to
            // ToQueuePreorder with the ids.
            BatchProcessWithForce<string>(new Func<List<int>, string, IList>((List<int> tradeIds, string forcePwd) =>
            {
                return ToQueuePreorder(tradeIds, forcePwd);
            }), GetForceCheckPwd, "确定将订单转入待分配预订单吗?", "转待分配预订单失败原因", true, "强制审核", null, false, true);

            tradeStatusToHandle = 0;
        }

        [Command("#mnu_to_exchange_preorder")]
        void OnToExchangePreorder()
        {
            tradeStatusToHandle = (int)TRADE_STATUS.READY_FOR_START;
            BatchProcess(new Func<List<int>, IList>((List<int> tradeIds) =>
            {
                return ToExchangePreorder(tradeIds);
            }), "确定将订单转入换货预订单吗?", "转换货预订单失败原因", true, false, true, false);
            tradeStatusToHandle = 0;
        }

        [Command("#mnu_next_step")]
        void OnTradeToNextStep()
        {
            // Uses PAID_FORBID_CHECK as the status to handle and sends each batch to presellCheck
            // with the force password.
            tradeStatusToHandle = (int)TRADE_STATUS.PAID_FORBID_CHECK;
            BatchProcessWithForce<string>(
                new Func<List<int>, string, IList>((List<int> tradeIds, string forcePwd) =>
                {
                    return PresellCheck(tradeIds, forcePwd);
                }), GetForceCheckPwd, string.Empty, "预订单审核失败", false, "强制审核", null, true, true);
            
            tradeStatusToHandle = 0;
        }

        protected IList PresellCheck(List<int> tradeIds, string forcePwd)
        {
            // tradeStatusToHandle is read at call time, so the call depends on the value set by
            // OnTradeToNextStep around it.
            return (IList)DB.Call("sales.TradePreorder.presellCheck", tradeIds, forcePwd, tradeStatusToHandle);
        }

        [Command("#mnu_to_handing")]
        void OnRevertToHanding()
        {
            BatchProcess(new Func<List<int>, IList>((List<int> tradeIds) =>
            {
                return cancelQueue(tradeIds);
            }), "确定待分配 -> 待处理?", "转换处理失败", true, true, true, false);
        }

        protected IList cancelQueue(List<int> tradeIds)
        {
            return (IList)DB.Call("sales.TradePreorder.cancelQueue", tradeIds);
        }

        [Command("#mnu_set_delay_to_time")]
        void SetDelayTimeToQueue(Element e, BehaviorArguments evt)
        {
            // SetDelayTime runs with READY_FOR_START as the status to handle, and the field is
            // reset afterwards.
            tradeStatusToHandle = (int)TRADE_STATUS.READY_FOR_START;
            SetDelayTime(e, evt);
            tradeStatusToHandle = 0;
        }

        [GotFocus("#goods_list [delay_fill]")]
        private void OnLoadGoodsSpec(Htmlayout.Element e)
        {
            // Focusing a delay-filled spec editor refreshes the save button state and fills the
            // editor's options from the row's goods_id.
            RefreshSaveBtnState();
            var specId = e.SelectParent("tr", 0).GetData("goods_id", 0);
            e.FillDelay(specId);
        }

        [Click("#btn_search")]
        private void OnSearch()
        {
            uint curProcessId;
            uint curThreadId = GetWindowThreadProcessId(GetForegroundWindow(), out curProcessId);
            // Queries the search box text directly, without the clipboard length and repeat
            // filters.
            queryOrderInfo(curThreadId, Q("#search_no").GetValue().ToString());
        }

        [Click("#btn_save")]
        private void OnSaveGoodsReplace()
        {
            // The local list hides the goodsList field. It collects one change row per goods line
            // whose selected spec_id differs from the stored one; new_target_type is 1 for a
            // non-suite row and 2 for a suite.
            var goodsList = new List<Dictionary<string, object>>();
            if (A("#goods_list tr:not(.header)").Count() == 0)
            {
                return;
            }

            Q("#goods_list").ForEach(element => {
                var specId = element.GetData("spec_id", 0);
                var newSpecId = element.Field("spec_id").IntegerValue;
                if (specId != newSpecId)
                {
                    var numValue = element.Field("num").DecimalValue;
                    var row = new Dictionary<string, object>
                    {
                        { "rec_id", element.RecId() },
                        { "to_spec_id", newSpecId },
                        { "new_target_type", element.GetData("is_suite", 0) == 0 ? 1 : 2},
                        { "new_target_id", specId },
                        { "num", numValue},
                        { "amount", element.Field("share_amount").DecimalValue},
                        { "tax_rate", element.Field("tax_rate").DecimalValue},
                        { "is_gift", element.GetData("gift_type", 0) != 0},
                        { "batch_id",element.GetData("batch_id", 0)},                        
                        { "remark",element.Field("remark").StringValue}
                    };
                    goodsList.Add(row);
                }
            }, "tr:not(.header)");
            // The trade is checked only after the rows are collected, and its version_id is sent
            // with the update.
            var tr = Q("#trade_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择订单");
                return;
            }
            var tradeId = tr.RecId();
            versionId = tr.GetData("version_id", 0);
            try
            {
                // Any exception is shown and stops the refresh, so the unsaved spec edits stay in
                // the list.
                DB.Call("sales.TradeEdit.update", tradeId, versionId, null, goodsList, false);
            }
            catch (Exception e)
            {
                ShowException(e);
                return;
            }

            // After a save, the trade, the goods list and the save button state are all refreshed.
            RefreshTrade(tradeId);
            Q("#goods_list").DbRefresh();
            RefreshSaveBtnState();
        }

        private void RefreshSaveBtnState()
        {
            // The save button is enabled when any goods row's spec_id editor differs from its
            // stored spec_id, and disabled otherwise.
            var changed = false;
            Q("#goods_list").ForEach(element => {
                var specId = element.GetData("spec_id", 0);
                var newSpecId = element.Field("spec_id").IntegerValue;
                if (specId != newSpecId)
                {
                    changed = true;
                }
            }, "tr:not(.header)");
            if (changed) 
            {
                Q("#btn_save").SetState(0, Element.STATE_DISABLED);
            }
            else 
            {
                Q("#btn_save").SetState(Element.STATE_DISABLED, 0);
            }
            var tradeTr = Q("#trade_list > tr:checked");
            if (tradeTr == null)
                return;
            // Spec editors are disabled when the trade status is outside the editable set, or for
            // any row whose refund_status is above SELLER_CONSENT_REFUND. This pass only disables
            // editors.
            var tradeStatus = tradeTr.GetData("trade_status", 0);
            var edit = tradeStatus == (int)TRADE_STATUS.READY_FOR_START ||
                       tradeStatus == (int)TRADE_STATUS.READY_FOR_CHECK ||
                       tradeStatus == (int)TRADE_STATUS.OUTSOURCE_PRE_HANDLE ||
                       tradeStatus == (int)TRADE_STATUS.OFFLINE_REFUND ||
                       tradeStatus == (int)TRADE_STATUS.PAID_FORBID_CHECK ||
                       tradeStatus == (int)TRADE_STATUS.WAIT_LIST_ASSIGN_SKU ||
                       tradeStatus == (int)TRADE_STATUS.READY_TO_PICK_GOODS ||
                       tradeStatus == (int)TRADE_STATUS.ASSIGNED_SKU_FINISH;
            Q("#goods_list").ForEach(element => {
                if (!edit || element.GetData("refund_status", (int)REFUND_STATUS.NO_REFUND) > (int)REFUND_STATUS.SELLER_CONSENT_REFUND)
                {
                    element.Field("spec_id").SetState(Element.STATE_DISABLED, 0);
                }
            }, "tr:not(.header)");
        }

        private void HandleQianniuAffair(uint curThreadId, string clipboardContent)
        {
            // After the 6-character @WDTQN prefix, characters 6 to 15 hold Unix seconds, 19 and 20
            // a two-letter type, and from 21 up to the next @ an id or parameters. Example: a time
            // of 1000 with the clock at 1005 gives 5 > 3, so the request is ignored.
            int affairTime = clipboardContent.Substring(6, 10).ToInteger();
            int timestamp = (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
            if (timestamp - affairTime > 3)
            {
                return;
            }
            SetErpWinTop(curThreadId);
            string affairId;
            // IndexOf starts at 19, so the first @ after the type marks the end of the id part.
            int index = clipboardContent.IndexOf('@', 19); 
            affairId = clipboardContent.Substring(21, index - 21);
            string affairType = clipboardContent.Substring(19, 2);
            // The text after that @ is placed on the clipboard.
            Utils.SetClipboardText(clipboardContent.Substring(index + 1));
            // Type BF opens the reissue path with the id part decoded as JSON. Any other type
            // treats the id part as a trade id for a sales-return refund.
            if (affairType.Equals("BF"))
            {
                QnReissueSales(affairId); // 补发原订单
            }
            else
            {
                QnCreateRefund(affairId); // 退货退款
            }
        }

        //补发原订单
        private void QnReissueSales(string pars)
        {
            IDictionary<string, Object> qps =
            (IDictionary<string, Object>)CommonUtil.JSON.SafeDecode(pars, null);
            // Reads tid, platformId and tradeId from the decoded object. A comma-separated tid
            // keeps only its first element, so "A,B" becomes "A".
            var tid = qps.GetValue("tid", string.Empty).ToString(); 
            var platformId = qps.GetValue("platformId", 0).ToInteger(); 
            var tradeId = qps.GetValue("tradeId", 0).ToInteger(); 
            if (tid.Contains(","))
            {
                var tids = tid.Split(',');
                tid = tids[0];
            }

            var tradeManualParams = new TradeManualParams
            {
                TradeId = tradeId,
                Type = (int)OPER_MENUAL_TYPE.FROM_SALES_CS_ASSIST_TODO_QIANNIU, // 来源
                PlatformId = platformId
            }; // 补发原订单

            // When a tid is present, an existing reissue for that tid and platform asks for
            // confirmation before the manual trade dialog opens.
            if (tid != string.Empty)
            {
                tradeManualParams.Tid = tid;
                var tidHasReissue = (bool)DB.Call("sales.TradeManual.hasReissue", tid, platformId); 
                if (tidHasReissue && !Confirm("订单已经创建过补发订单了，确认继续创建？"))
                {
                    return;
                }
            }
            DoModal<TradeManualWindow, TradeManualParams>(null, tradeManualParams);
        }

        //退货退款
        private void QnCreateRefund(string operTradeId)
        {
            // Opens the same sales-return refund dialog as OnQuickSalesRefund, without its status
            // and trade-type checks.
            var qps = new RefundParams
            {
                TradeId = operTradeId.ToInteger(), 
                Type = (int)REFUND_ORDER_TYPE.SALES_RETURN
            };
            DoModal<RefundWindow, RefundParams>(null, qps);
        }

        [Command("#mnu_offline_refund"), MouseClick("#mnu_offline_refund")]
        void OnTradeNonGuaranteeRefund()
        {
            var tradeIds = new List<int>();
            var trs = new List<Element>();
            // Collects the checked rows that FxUtils.isFx does not flag.
            Q("#trade_list").ForEach(element => {
                if (!FxUtils.isFx(element.GetData("platform_id", 0))) // 忽略系统供销订单
                {
                    var tradeId = element.RecId();
                    tradeIds.Add(tradeId);
                    trs.Add(element);
                }
            }, "tr:not(.header):checked");
            if (tradeIds.Count() == 0)
            {
                Alert("请选择订单(非系统供销单)");
                return;
            }
            if (!Confirm("确定进行线下退款操作?"))
            {
                return;
            }

            IList errRows = null;
            // The refund runs inside a DB.Protect scope with 180000, three times the 60 * 1000
            // used for queries. It passes tradeStatusToHandle, which is 0 outside the batch
            // handlers.
            using (DB.Protect(false, 180000))
            {
                errRows = (IList)DB.Call("sales.TradeEdit.offlineRefund", tradeStatusToHandle, tradeIds);
            }

            if (errRows != null && errRows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "线下退款失败原因",
                    Key = "order_id",
                    Head = new TupleList
                        {
                            { "order_no","订单编号"},
                            { "error","错误原因"},
                        },
                    DblClick = OnDblClickErrorList,
                    Rows = errRows
                });
            }
            else
            {
                // The list reloads only when every trade succeeded.
                Q("#trade_list").DbRefresh();
            }
        }

        [Command("#mnu_print_remark_set"), MouseClick("#mnu_print_remark_set")]
        void OnSetPrintRemark()
        {
            var tradeIds = Q("#trade_list").SelectedRowsId(false);
            if (tradeIds.Count == 0)
            {
                Alert("请选择订单");
                return;
            }

            // BatchForce supplies a force password to the delegate. The remark dialog receives the
            // ids and the password and reports failures in Errorlist.
            this.BatchForce<Dictionary<string, object>>(delegate(String forcePwd)
            {
                var qps = new TradeRemarkParams { Status = tradeStatusToHandle, TradeIds = tradeIds, BatchForcePwd = forcePwd, isSuperAdd = true };
                if (DoModal<TradePrintRemarkWindow, TradeRemarkParams>(null, qps) == IDOK)
                {
                    if (qps.Errorlist != null && qps.Errorlist.Count > 0)
                    {
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams
                        {
                            Title = "打印备注修改失败原因",
                            Key = "order_id",
                            Head = new TupleList
                            {
                                { "order_no","订单编号"},
                                { "error","错误原因"},
                            },
                            Rows = qps.Errorlist
                        });
                    }

                    // The list reloads after any confirmed dialog, including a partial failure.
                    Q("#trade_list").DbRefresh();
                }
            });
        }

        [Command("#mnu_cs_remark_set"), MouseClick("#mnu_cs_remark_set")]
        void OnSetCSRemark()
        {
            var tradeIds = Q("#trade_list").SelectedRowsId(false);
            if (tradeIds.Count == 0)
            {
                Alert("请选择订单");
                return;
            }

            // Same flow as the print-remark handler, using the customer-service remark dialog.
            this.BatchForce<Dictionary<string, object>>(delegate(String forcePwd)
            {
                var qps = new TradeRemarkParams { Status = tradeStatusToHandle, TradeIds = tradeIds, BatchForcePwd = forcePwd, isSuperAdd = true };
                if (DoModal<TradeCsRemarkWindow, TradeRemarkParams>(null, qps) == IDOK)
                {
                    if (qps.Errorlist != null && qps.Errorlist.Count > 0)
                    {
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams
                        {
                            Title = "客服备注修改失败原因",
                            Key = "order_id",
                            Head = new TupleList
                            {
                                { "order_no","订单编号"},
                                { "error","错误原因"},
                            },
                            Rows = qps.Errorlist
                        });
                    }

                    Q("#trade_list").DbRefresh();
                }
            });
        }

        // 跳转物流跟单界面
        [MouseClick("#trade_list > tr > td[field=logistics_no]")]
        void OnLogisticsTrace(Element e, MouseArguments evt)
        {
            // Reacts only to clicks on the cell's icon.
            if (!evt.IsOnIcon)
            {
                return;
            }
            string logisticsNo = e.StringValue;
            if (logisticsNo == string.Empty)
            {
                // With no tracking number, an already open LogisticsTrackfastWindow is closed
                // after the alert.
                Alert("物流单号为空或对应出库单未出库");
                LogisticsTrackfastWindow logisticsTrackActWin =
                (LogisticsTrackfastWindow)Window.FromName("LogisticsTrackfastWindow");
                if (logisticsTrackActWin != null)
                {
                    logisticsTrackActWin.EndDialog(IDOK);
                }
                return;
            }

            int shopId = e.Parent.GetData("shop_id", 0);
            int logisticsId = e.Parent.GetData("logistics_id", 0);
            string mobile = e.Parent.Field("receiver_mobile").StringValue;
            // Only the last four digits of the receiver mobile are passed, and a value of four
            // characters or fewer becomes empty. Example: 11 digits ending in 5678 give 5678.
            if (mobile.Length > 4)
            {
                mobile = mobile.Substring(mobile.Length - 4, 4);
            }
            else
            {
                mobile = string.Empty;
            }

            var qps = new LogisticsTrackParams
            {
                logisticsId = logisticsId,
                logisticsNo = logisticsNo,
                phone = mobile
            };
            // When a configuration exists for the shop and logistics pair and its trace_type is
            // not PHONE_TRACE, the track mode switches to ARRIVE. With no configuration, type
            // keeps its default.
            var acConf = (IDictionary<string, Object>)DB.Call("statistic.GoodsSendStatistic.queryLogisticsAppointByShop", shopId, logisticsId);
            if (acConf != null)
            {
                int traceType = (int)acConf.GetValue("trace_type", (int)LOGISTICS_TRACE_TYPE.PHONE_TRACE);
                if (traceType != (int)LOGISTICS_TRACE_TYPE.PHONE_TRACE)
                    qps.type = (int)LOGISTICS_FAST_MODE.ARRIVE;
            }

            // 跳转物流跟单界面
            OpenNewWindow.Show<Dictionary<string, Object>>(this, qps);
        }
    }
}
