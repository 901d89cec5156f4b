/*
 * Popup dialogs for editing order remarks: a customer-service remark dialog and a print remark
 * dialog share TradeRemarkParams and one view, a shop dialog lets the user pick an offline shop,
 * and a goods dialog edits a single goods-line remark. Each dialog gets its params object as args,
 * fills the view in OnLoad, and on save writes the edited text back into args.Remark before ending
 * with Ok. For the two order remark dialogs, save sends either one batch request over QueryParams,
 * when isBatchOperate is set, or one per-order call over TradeIds. The checked remark process type
 * is kept in local config and decides which quick-note buttons are enabled. While type "2" is
 * checked, the text box is emptied and its text is parked in the message field until another type
 * is chosen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using TaskUnit.Util;

using LorreZo.Model;

namespace LorreZo.Control
{
    #region CS备注
    /// <summary>
    /// Input and output of both order remark dialogs: the caller fills Remark and either TradeIds
    /// or the batch fields, and the dialog writes back Remark and Errorlist.
    /// </summary>
    internal class TradeRemarkParams
    {
        /// <summary>
        /// CS备注内容
        /// </summary>
        public string Remark = string.Empty;
        /// <summary>
        /// 订单状态
        /// </summary>
        public int Status;
        /// <summary>
        /// 订单id
        /// </summary>
        public int TradeId = 0;
        /// <summary>
        /// 存储的是失败的单号信息
        /// </summary>
        public List<int> TradeIds = null;
        /// <summary>
        /// 传出的Error值
        /// </summary>
        public IList Errorlist;
        /// <summary>
        /// Sent only by the print remark per-order save; the customer-service save does not pass
        /// it.
        /// </summary>
        public string BatchForcePwd;
        /// <summary>
        /// 是否追加
        /// </summary>
        public bool isSuperAdd = false;
        /// <summary>
        /// 是否批量操作
        /// </summary>
        public bool isBatchOperate = false;
        /// <summary>
        /// 操作条数
        /// </summary>
        public int CountNum = 0;
        /// <summary>
        /// 是否异步
        /// </summary>
        public bool isAsync = false;
        /// <summary>
        /// 批量查询条件
        /// </summary>
        public Dictionary<string, object> QueryParams = null;
        //打印备注追加时新增的
        public string[] idList = null;
    }

    /// <summary>
    /// Customer-service remark dialog. It uses the same remark_note.html view as
    /// TradePrintRemarkWindow but has its own config key, the reason class "cs_remark", the
    /// remark_flag widget and batch type 10.
    /// </summary>
    [Window(View = "common/remark_note.html", Title = "客服备注",
    Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_BORDER, Width = 900, Height = 450)]//普通订单编辑备注
    internal class TradeCsRemarkWindow : BaseWindow<TradeRemarkParams>
    {
        /// <summary>
        /// Holds the text box contents while type "2" is checked, so that choosing another type
        /// restores them; OnSave reads a local of the same name, not this field.
        /// </summary>
        string message = string.Empty;

        protected override void OnLoad()
        {
            Q("#message").SetValue(this.args.Remark, true);
            Q("#message_btn").SendEvent(BehaviorEvents.BUTTON_CLICK, IntPtr.Zero);
            Q("#btn_save").SetAttr("title", "ALT + ENTER", true);
            // Only in batch mode is the batch banner shown, with CountNum as the number of orders
            // the operation will touch.
            if (this.args.isBatchOperate)
            {//批量操作
                this.Q("#batch_message").SetStyleAttr("display", "block", true);
                this.Q("#count_num").SetText(this.args.CountNum, true);
            }
            // Restores the last saved process type, defaulting to 0, and checks its radio button;
            // OnSave writes the chosen value back under the same key.
            int remarkProcessType = LDB.Cfg.Get("remark_process_type", 0);
            Q("[name=remark_process_type][value=" + remarkProcessType + "]").SetAttr("checked", string.Empty, true).SetState(ElementState.STATE_CHECKED, 0, true);
            Q("#remark_type").SetText("客服备注", true);
            this.loadAddBtn(remarkProcessType);
            // The box is disabled first; OnChangeType then enables it again unless the restored
            // type is "2", in which case it also moves the initial remark into the message field
            // and blanks the box.
            Q("#message").SetState(ElementState.STATE_DISABLED, 0, true);
            this.OnChangeType(Q("[name=remark_process_type]"));
        }

        [Click("#btn_save")]
        void OnSave()
        {
            string message = Q("#message").StringValue;
            // The flag is read from the checked remark_flag widget and goes into both the batch
            // and the per-order request.
            string flag = Q("widget[name=remark_flag]:checked").Attr("value");
            bool is_super_add = false;
            string remark_process_type = Q("widget[name=remark_process_type]:checked").Attr("value");
            // The choice is stored before any confirmation, so it is kept even when the user
            // cancels one of the prompts below.
            LDB.Cfg["remark_process_type"] = remark_process_type;
            // "0" sets is_super_add. "2" always asks before clearing. "1" asks only when the text
            // is empty, because an empty text would clear the remarks. Any other value saves with
            // no prompt and with is_super_add false.
            if ("0".Equals(remark_process_type))
            {
                is_super_add = true;
            }
            else if ("2".Equals(remark_process_type))
            {
                if (!Confirm("保存后会将选中订单的客服备注都清空，确定保存？", TaskUtil.zalnozaPcName)) return;
            }
            else if ("1".Equals(remark_process_type))
            {
                if (string.IsNullOrEmpty(message) && !Confirm("客服备注内容未填写，保存后会将选中订单的客服备注都清空，确定保存？", TaskUtil.zalnozaPcName)) return;
            }

            if (this.args.isBatchOperate)
            {
                string pwd = null;
                // Batches of 10000 or more rows need a password from a modal input, and cancelling
                // it aborts the save. For example, CountNum 9999 sends pwd as null, while 10000
                // prompts for it.
                if (this.args.CountNum >= 10000)
                {
                    TextInput ipwd = new TextInput();
                    ipwd.Title = "请输入筛选批量处理密码:";
                    ipwd.Password = true;
                    if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { ipwd }) != ModalResult.Ok) return;
                    pwd = ipwd.Value;
                }
                // The asynchronous path makes a single call, reports success and closes with no
                // progress window.
                if (this.args.isAsync)//如果选择事件处理程序
                {
                    Dictionary<string, object> specParam = new Dictionary<string, object>();
                    specParam["cs_remark"] = message;
                    specParam["is_super_add"] = is_super_add;
                    specParam["remark_flag"] = flag;
                    // Apart from these keys and the type value, the request is the same as the
                    // print remark one, which sends print_remark and type 12.
                    specParam["type"] = 10;
                    DB.Call("sales.TradeEdit.batchOperateTrade", specParam, this.args.QueryParams, this.args.CountNum, this.args.isAsync, pwd);
                    this.Alert("操作成功");
                    this.EndDialog(ModalResult.Ok);
                }
                else
                {
                    // The synchronous path shows a progress window at "0". The try/finally closes
                    // it even when the call throws; the exception then propagates and the dialog
                    // stays open.
                    SyncBatchOperateTaskWindow.Show(this, "0", "处理中...");
                    try
                    {
                        // Wraps the blocking call in DB.Protect. The time value comes from config
                        // key message_pump_delay_exec_time, which defaults to 5*60*1000 = 300000.
                        using (DB.Protect(true, DB.Cfg.Get("message_pump_delay_exec_time", 5 * 60 * 1000)))
                        {
                            Dictionary<string, object> specParam = new Dictionary<string, object>();
                            specParam["cs_remark"] = message;
                            specParam["is_super_add"] = is_super_add;
                            specParam["remark_flag"] = flag;
                            specParam["type"] = 10;
                            DB.Call("sales.TradeEdit.batchOperateTrade", specParam, this.args.QueryParams, this.args.CountNum, this.args.isAsync, pwd);
                        }
                        this.Alert("操作成功");
                        // The progress bar is set to "100" only after a successful call and the
                        // success alert.
                        SyncBatchOperateTaskWindow.setValue("100");
                    }
                    finally
                    {
                        SyncBatchOperateTaskWindow.close();
                    }
                    this.EndDialog(ModalResult.Ok);
                }
                
            }
            else if (this.args.TradeIds != null && this.args.TradeIds.Count > 0)
            {
                // Outside batch mode a call is made only when TradeIds has entries. Errorlist
                // receives the result cast with as, so it is null when the result is not an IList.
                // With no ids nothing is sent and only Remark goes back to the caller.
                this.args.Errorlist = DB.Call("sales.TradeEdit.changeCsRemark", this.args.Status, this.args.TradeIds, message, flag, is_super_add) as IList;
            }
            
            // Every path that was not aborted hands the edited text back in Remark.
            this.args.Remark = message;
            this.EndDialog(ModalResult.Ok);
        }

        /// <summary>
        /// 添加alt+Enter组合键事件
        /// </summary>
        /// <param name="e">备注输入框</param>
        /// <param name="evt"></param>
        [KeyDown("body")]
        bool KeyDownSave(Element e, KeyArguments evt)
        {
            // KeyCode 13 is Enter. The equality test means the Alt state must match exactly, not
            // just include Alt. Returning true reports the key as consumed.
            if (evt.KeyCode == 13 && (evt.AltState == (uint)KeyboardStates.ALT_KEY_PRESSED))
            {
                this.OnSave();
                return true;
            }
            return false;
        }

        #region 备注追加
        [Click("#btn_more_note")]
        void OnClickMore()
        {
            // Opens the reason editor for CS_REMARK. Only when it ends with Ok are the quick-note
            // buttons reloaded, using the currently checked process type.
            if (DoModal <OperReasonWindow, OPER_REASON_TYPE>(null, OPER_REASON_TYPE.CS_REMARK) != ModalResult.Ok) return;
            int remarkProcessType = Q("widget[name=remark_process_type]:checked").Attr("value").ToInteger();
            this.loadAddBtn(remarkProcessType);
        }

        [Click(".btn_add_note")]
        [SelectChanged("#note")]
        void OnClickAddNote(Element e)
        {
            string add_note = string.Empty;
            // Handles both a quick-note button click and a selection change in the #note widget;
            // for the widget, the text comes from its checked option.
            if (e.TagName == "widget")
            {
                add_note = Q("#note > popup > option:checked").Text;
            }
            else
            {
                add_note = e.Text;
            }
            // Ignores "无", which loadAddBtn puts on empty button slots, and the "请选择..."
            // placeholder.
            if (add_note == "无" || add_note == "请选择...") return;
            // Nothing is appended while type "2" is checked, because that mode clears the remark.
            if (Q("widget[name=remark_process_type]:checked").Attr("value").Equals("2")) return;
            string message = Q("#message").StringValue;
            // Notes are joined with a full-width semicolon, so "A" plus "B" becomes "A；B", while
            // an empty box just becomes "B".
            if (message == string.Empty)
                Q("#message").SetValue(message + add_note, true);
            else
                Q("#message").SetValue(message + "；" + add_note, true);
        }


        /// <summary>
        /// Runs whenever the process type radio changes and once from OnLoad. It reads the checked
        /// radio again rather than relying on the element passed in.
        /// </summary>
        [ButtonStateChanged("widget[name='remark_process_type']")]
        void OnChangeType(Element e)
        {
            var buttons = this.A(".btn_add_note");

            if (Q("widget[name=remark_process_type]:checked").Attr("value").Equals("2"))
            {
                Q("#message").SetState(ElementState.STATE_DISABLED, 0, true);
                // The text is saved in the field before the box is blanked, so the user's text is
                // not lost while type "2" is checked.
                this.message = Q("#message").StringValue;
                Q("#message").SetValue(string.Empty, true);

                /*添加禁用状态*/
                buttons.ForEach((b) =>
                {
                    b.SetAttr("disabled", string.Empty, true);
                });
            }
            else
            {
                // The text is restored only when something was parked, and the field is then
                // emptied so a later switch cannot restore it twice.
                if (!string.IsNullOrEmpty(this.message))
                {
                    Q("#message").SetValue(this.message, true);
                    this.message = string.Empty;
                }

                Q("#message").SetState(0, ElementState.STATE_DISABLED, true);

                /*去掉禁用状态*/
                buttons.ForEach((b) =>
                {
                    b.RemoveAttr("disabled", true);
                });
            }
        }

        /// <summary>
        /// 更新添加按钮组件
        /// 1.追加状态 勾选5个
        /// 2.覆盖 按钮禁用
        /// </summary>
        /// <param name="remarkProcessType">追加方式</param>
        void loadAddBtn(int remarkProcessType)
        {
            // Shows the flag controls, binds the #note select to the limited reason query with
            // "cs_remark" and 5, and fetches the full reason list to label the buttons.
            Q("#flag_font").SetStyleAttr("visibility", "visible", true);
            Q("#flags").SetStyleAttr("visibility", "visible", true);
            Q("#note").Xcall("bind_select", "setting.OperationReason.queryByClassAdapterByLimit",  "cs_remark", 5);
            RowSet add_note_list = DB.Rows("setting.OperationReason.queryByClassAdapter", "cs_remark");
            var buttons = this.A(".btn_add_note");
            // Every button is first reset to "无". In type "2" the buttons are also disabled;
            // otherwise they are enabled.
            if (remarkProcessType == 2)//覆盖
            {
                buttons.ForEach((e) =>
                {
                    e.SetText("无", true).SetAttr("title", "无", true).SetAttr("disabled", string.Empty, true);
                });
            }
            else
            {
                buttons.ForEach((e) =>
                {
                    e.SetText("无", true).SetAttr("title", "无", true).RemoveAttr("disabled", true);
                });
            }
            int i = 0;
            foreach (Row r in add_note_list)
            {
                // At most five reasons are shown. If there are 3 rows, buttons 0 to 2 get titles
                // and buttons 3 and 4 stay "无". There must be at least as many .btn_add_note
                // buttons as rows used.
                if (i > 4)
                    break;
                string title = (string)r["title"];
                buttons[i].SetText(title, true).SetAttr("title", title, true);
                i++;
            }
        }
        #endregion
    }
    #endregion

    #region 指定线下门店
    /// <summary>
    /// Filled by TradeShopRemarkWindow only when a shop is selected; ShopNo and ShopName stay null
    /// if the dialog is closed any other way.
    /// </summary>
    public class TradeShopRemarkParams
    {
        /// <summary>
        /// 门店号
        /// </summary>
        public string ShopNo;
        /// <summary>
        /// 门店名称
        /// </summary>
        public string ShopName;
    }

    /// <summary>
    /// Shop dialog: it lists shop records, adds, edits and deletes them, and returns the selected
    /// shop through args.
    /// </summary>
    [Window(View = "common/shop_remark_note.html", Title = "指定线下门店",
    Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_BORDER, Width = 900, Height = 380)]
    internal class TradeShopRemarkWindow : BaseWindow<TradeShopRemarkParams>
    {
        protected override void OnLoad()
        {
            // Runs the search on open, so the list starts with the current filter values.
            this.OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Query parameters are collected from the [qp] elements inside .flat_bar.
            Dictionary<string, object> queryParam = this.Q(".flat_bar").ToQueryParam("[qp]");
            Q("#shop_list").DbPageBind("setting.ShopRemark.getRemarkList", queryParam);
        }

        [Click("#btn_selete")]
        void OnClickBtnSelect()
        {
            Element tr = this.Q("#shop_list").SelectedRow();
            if (tr == null)
            {
                this.Alert("请选择门店");
                return;
            }
            // A row whose RecId is 0 cannot be picked, because, as the alert says, it must be
            // saved first.
            if (tr.RecId() == 0)
            {
                this.Alert("请保存后再选择");
                return;
            }

            string shopNo = tr.Field("shop_no").StringValue;
            string shopName = tr.Field("shop_name").StringValue;
            this.args.ShopNo = shopNo;
            this.args.ShopName = shopName;
            this.EndDialog(ModalResult.Ok);
        }
        
        [Click("#btn_new")]
        void OnClickBtnNew()
        {
            // Clones the template row and marks it edit and changed, so OnClickBtnSave picks it
            // up. Its widgets are then enabled for input.
            var tr = this.Q("#shop_list_temp > tr").Clone().SetAttr("edit", string.Empty, true).SetAttr("changed", string.Empty, true).AppendTo(this.Q("#shop_list"), true);
            tr.ForEach((e) =>
            {
                e.SetState(0, ElementState.STATE_DISABLED, true);
            }, "td > widget");
        }

        [Click("#btn_save")]
        void OnClickBtnSave()
        {
            var parent = this.Q("#shop_list");
            // Only changed rows that are not deleted are checked, and the first empty shop number
            // or name stops the whole save.
            var shopList = this.Q("#shop_list").FindAll(":root > tr:not([deleted])[changed]");
            foreach (var shop in shopList)
            {
                //检查门店号
                string shopNo = shop.Field("shop_no").StringValue;
                if (string.IsNullOrEmpty(shopNo))
                {
                    this.Alert("门店编号不能为空");
                    return;
                }
                //检查门店名称
                string shopName = shop.Field("shop_name").StringValue;
                if (string.IsNullOrEmpty(shopName))
                {
                    this.Alert("门店名称不能为空");
                    return;
                }
            }

            //收集保存数据
            var specParams = new List<Dictionary<string, object>>();
            // Each deleted row is sent with just its rec_id and deleted = 1.
            parent.ForEach((element) =>
            {
                var specParam = new Dictionary<string, object>
                {
                    { "rec_id", element.RecId() },
                    { "deleted", 1 }
                };
                specParams.Add(specParam);
            }, "tr[deleted]");

            parent.ForEach((element) =>
            {
                // Changed rows send their [field] inputs, leaving out not_update and not_insert
                // fields, with a trimmed shop_no, their rec_id and deleted = 0.
                var specParam = element.Inputs("[field]:not([not_update]):not([not_insert])");
                if (specParam["shop_no"] != null)
                {
                    specParam["shop_no"] = specParam["shop_no"].ToString().Trim();
                }
                specParam["rec_id"] = element.RecId();
                specParam["deleted"] = 0;
                specParams.Add(specParam);
            }, "tr:not([deleted])[changed]");

            // Deletions and updates go to the server as one list in one call, with the deletions
            // first.
            DB.Call("setting.ShopRemark.update", specParams);

            this.Alert("保存成功");
            // Rebinds the list with the current filter after the save.
            this.OnClickSearch();

        }

        [Click("#btn_delete")]
        void OnClickBtnDelete()
        {
            // Deletes the selected row ids directly, after a confirmation; this does not depend on
            // unsaved edits.
            List<int> recIds = this.Q("#shop_list").SelectedRowsId();
            if (recIds.Count <= 0)
            {
                this.Alert("请选择要删除的门店信息");
                return;
            }
            if (!this.Confirm("确定要删除选中的门店信息吗？")) return;
            DB.Call("setting.ShopRemark.delete", recIds);
            this.Alert("删除成功");
            this.OnClickSearch();
        }
 
    }
    #endregion

    #region 打印备注
    /// <summary>
    /// Print remark dialog. It shares the view with the customer-service dialog but uses the
    /// print_process_type key, the "print_remark" reason class, batch type 12, the extra idList and
    /// BatchForcePwd values, and a shop-picker button.
    /// </summary>
    [Window(View = "common/remark_note.html", Title = "打印备注",
    Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_BORDER, Width = 900, Height = 380)]//普通订单编辑备注
    internal class TradePrintRemarkWindow : BaseWindow<TradeRemarkParams>
    {
        /// <summary>
        /// Holds the box text while type "2" is checked; this works as in TradeCsRemarkWindow.
        /// </summary>
        string message = string.Empty;

        protected override void OnLoad()
        {
            Q("#message").SetValue(this.args.Remark, true);
            Q("#message_btn").SendEvent(BehaviorEvents.BUTTON_CLICK, IntPtr.Zero);
            if (this.args.isBatchOperate)
            {//批量操作
                this.Q("#batch_message").SetStyleAttr("display", "block", true);
                this.Q("#count_num").SetText(this.args.CountNum, true);
            }
            // Restores the stored print process type, defaulting to 0, independently of the
            // customer-service setting.
            int remarkProcessType = LDB.Cfg.Get("print_process_type", 0);
            Q("[name=remark_process_type][value=" + remarkProcessType + "]").SetAttr("checked", string.Empty, true).SetState(ElementState.STATE_CHECKED, 0, true);
            Q("#btn_save").SetAttr("title", "ALT + ENTER", true);
            Q("#remark_type").SetText("打印备注", true);
            this.loadAddBtn(remarkProcessType);
            Q("#message").SetState(ElementState.STATE_DISABLED, 0, true);
            // Only this dialog shows the button that opens TradeShopRemarkWindow.
            Q("#btn_select_shop_info").SetStyleAttr("display", "block", true);
            this.OnChangeType(Q("[name=remark_process_type]"));
        }

        [Click("#btn_save")]
        void OnSave()
        {
            string message = Q("#message").StringValue;
            bool is_super_add = false;
            string remark_process_type = Q("widget[name=remark_process_type]:checked").Attr("value");
            LDB.Cfg["print_process_type"] = remark_process_type;
            if ("0".Equals(remark_process_type))
            {
                is_super_add = true;
            }
            else if ("2".Equals(remark_process_type))
            {
                if (!Confirm("保存后会将选中订单的打印备注都清空，确定保存？", TaskUtil.zalnozaPcName)) return;
            }
            else if ("1".Equals(remark_process_type))
            {
                if (string.IsNullOrEmpty(message) && !Confirm("打印备注内容未填写，保存后会将选中订单的打印备注都清空，确定保存？", TaskUtil.zalnozaPcName)) return;
            }
            // Appending an empty text is refused with an alert and closes the dialog with Cancel.
            // This check comes after the type is stored and after the prompts.
            if (is_super_add && string.IsNullOrEmpty(message))
            {
                this.Alert("无法追加空字符");
                this.EndDialog(ModalResult.Cancel);
                return;
            }

            if (this.args.isBatchOperate)
            {
                string pwd = null;
                if (this.args.CountNum >= 10000)
                {
                    TextInput ipwd = new TextInput();
                    ipwd.Title = "请输入筛选批量处理密码:";
                    ipwd.Password = true;
                    if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { ipwd }) != ModalResult.Ok) return;
                    pwd = ipwd.Value;
                }

                if (this.args.isAsync)//如果选择事件处理程序
                {
                    Dictionary<string, object> specParam = new Dictionary<string, object>();
                    specParam["print_remark"] = message;
                    specParam["is_super_add"] = is_super_add;
                    specParam["type"] = 12;
                    // Same as the customer-service batch call, plus idList as a trailing argument.
                    DB.Call("sales.TradeEdit.batchOperateTrade", specParam, this.args.QueryParams, this.args.CountNum, this.args.isAsync, pwd, this.args.idList);
                    this.Alert("操作成功");
                    this.EndDialog(ModalResult.Ok);
                }
                else
                {
                    SyncBatchOperateTaskWindow.Show(this, "0", "处理中...");
                    try
                    {
                        using (DB.Protect(true, DB.Cfg.Get("message_pump_delay_exec_time", 5 * 60 * 1000)))
                        {
                            Dictionary<string, object> specParam = new Dictionary<string, object>();
                            specParam["print_remark"] = message;
                            specParam["is_super_add"] = is_super_add;
                            specParam["type"] = 12;
                            DB.Call("sales.TradeEdit.batchOperateTrade", specParam, this.args.QueryParams, this.args.CountNum, this.args.isAsync, pwd, this.args.idList);
                        }
                        this.Alert("操作成功");
                        SyncBatchOperateTaskWindow.setValue("100");
                    }
                    finally
                    {
                        SyncBatchOperateTaskWindow.close();
                    }
                    this.EndDialog(ModalResult.Ok);
                }
                
            }
            else if (this.args.TradeIds != null && this.args.TradeIds.Count > 0)
            {
                // The per-order print call passes TradeIds, the text, BatchForcePwd and
                // is_super_add, but not Status.
                this.args.Errorlist = DB.Call("sales.TradeEdit.changePrintRemark", this.args.TradeIds, message, this.args.BatchForcePwd, is_super_add) as IList;
            }
            this.args.Remark = message;
            this.EndDialog(ModalResult.Ok);
        }

        /// <summary>
        /// 添加alt+Enter组合键事件
        /// </summary>
        /// <param name="e">备注输入框</param>
        /// <param name="evt"></param>
        [KeyDown("body")]
        bool KeyDownSave(Element e, KeyArguments evt)
        {
            if (evt.KeyCode == 13 && (evt.AltState == (uint)KeyboardStates.ALT_KEY_PRESSED))
            {
                this.OnSave();
                return true;
            }
            return false;
        }

        #region 备注追加
        [Click("#btn_more_note")]
        void OnClickMore()
        {
            // Opens the reason editor for PRINT_REMARK, then reloads the buttons with the current
            // type.
            if (DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, OPER_REASON_TYPE.PRINT_REMARK) != ModalResult.Ok) return;
            int remarkProcessType = Q("widget[name=remark_process_type]:checked").Attr("value").ToInteger();
            this.loadAddBtn(remarkProcessType);
        }

        [Click(".btn_add_note")]
        [SelectChanged("#note")]
        void OnClickAddNote(Element e)
        {
            string add_note = string.Empty;
            if (e.TagName == "widget")
            {
                add_note = Q("#note > popup > option:checked").Text;
            }
            else
            {
                add_note = e.Text;
            }
            if (add_note == "无" || add_note == "请选择...") return;
            if (Q("widget[name=remark_process_type]:checked").Attr("value").Equals("2")) return;
            string message = Q("#message").StringValue;
            if (message == string.Empty)
                Q("#message").SetValue(message + add_note, true);
            else
                Q("#message").SetValue(message + "；" + add_note, true);
        }


        [ButtonStateChanged("widget[name='remark_process_type']")]
        void OnChangeType(Element e)
        {
            var buttons = this.A(".btn_add_note");

            if (Q("widget[name=remark_process_type]:checked").Attr("value").Equals("2"))
            {
                Q("#message").SetState(ElementState.STATE_DISABLED, 0, true);
                this.message = Q("#message").StringValue;
                Q("#message").SetValue(string.Empty, true);

                /*添加禁用状态*/
                buttons.ForEach((b) =>
                {
                    b.SetAttr("disabled", string.Empty, true);
                });
            }
            else
            {
                if (!string.IsNullOrEmpty(this.message))
                {
                    Q("#message").SetValue(this.message, true);
                    this.message = string.Empty;
                }

                Q("#message").SetState(0, ElementState.STATE_DISABLED, true);

                /*去掉禁用状态*/
                buttons.ForEach((b) =>
                {
                    b.RemoveAttr("disabled", true);
                });
            }
        }

        /// <summary>
        /// 更新添加按钮组件
        /// 1.追加状态 勾选5个
        /// 2.覆盖 按钮禁用
        /// </summary>
        /// <param name="remarkProcessType">备注追加方式</param>
        void loadAddBtn(int remarkProcessType)
        {
            // Unlike the customer-service version, this does not touch the flag controls and
            // queries the "print_remark" reason class.
            Q("#note").Xcall("bind_select", "setting.OperationReason.queryByClassAdapterByLimit", "print_remark", 5);
            RowSet add_note_list = DB.Rows("setting.OperationReason.queryByClassAdapter", "print_remark");
            var buttons = this.A(".btn_add_note");
            if (remarkProcessType == 2)//覆盖
            {
                buttons.ForEach((e) =>
                {
                    e.SetText("无", true).SetAttr("title", "无", true).SetAttr("disabled", string.Empty, true);
                });
            }
            else
            {
                buttons.ForEach((e) =>
                {
                    e.SetText("无", true).SetAttr("title", "无", true).RemoveAttr("disabled", true);
                });
            }
            int i = 0;
            foreach (Row r in add_note_list)
            {
                // Stops after five reasons, so buttons beyond the returned rows keep "无".
                if (i > 4)
                    break;
                string title = (string)r["title"];
                buttons[i].SetText(title, true).SetAttr("title", title, true);
                i++;

            }
        }
        #endregion
        [Click("#btn_select_shop_info")]
        void OnClickBtnSelectShop()
        {
            // The shop dialog fills this object in place, and the fields are read only when it
            // returns Ok.
            TradeShopRemarkParams parmas = new TradeShopRemarkParams();
            var result = DoModal<TradeShopRemarkWindow, TradeShopRemarkParams>(null, parmas);
            if (result == ModalResult.Ok)
            {
                // 填入备注信息的格式【(门店编号)门店名称】
                string shopStr = "【(" + parmas.ShopNo + ")" + parmas.ShopName + "】";
                // Appends the shop tag with the same "；" separator. For example, "ABC" with shop
                // "001" and name "X" becomes "ABC；【(001)X】".
                string message = Q("#message").StringValue;
                if (message == string.Empty)
                    Q("#message").SetValue(message + shopStr, true);
                else
                    Q("#message").SetValue(message + "；" + shopStr, true);
            }
        }
    }
    #endregion

    #region 货品备注
    /// <summary>
    /// Input and output of TradeGoodsRemarkWindow: Status and OrderId are passed to the save call,
    /// and Remark is returned.
    /// </summary>
    internal class GoodsPrintRemarkParams
    {
        /// <summary>
        /// 备注内容
        /// </summary>
        public string Remark = string.Empty;
        /// <summary>
        /// 要修改的备注字段
        /// </summary>
        public int Status = 0;
        /// <summary>
        /// 标题内容
        /// </summary>
        public string Title = string.Empty;
        /// <summary>
        /// 货品明细ID
        /// </summary>
        public int OrderId = 0;
    }

    /// <summary>
    /// Dialog that edits the remark of a single goods line.
    /// </summary>
    [Window(View = "common/note.html", Title = "货品备注",
    Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_BORDER, Width = 600, Height = 400)]//货品备注
    internal class TradeGoodsRemarkWindow : BaseWindow<GoodsPrintRemarkParams>
    {
        protected override void OnLoad()
        {
            // The window title is replaced only when the caller supplied one.
            if (!string.IsNullOrEmpty(this.args.Title)) this.SetTitle(this.args.Title);
            Q("#message").SetValue(this.args.Remark, true);
        }

        [Click("#btn_save")]
        void OnSave()
        {
            string message = Q("#message").StringValue;
            // The server is called only when OrderId is positive; otherwise the text is only
            // returned through Remark.
            if (args.OrderId > 0)
            {
                DB.Call("sales.TradeEdit.changeOrderRemark", args.Status, args.OrderId, message);
            }
            this.args.Remark = message;
            this.EndDialog(ModalResult.Ok);
        }
    }
    #endregion
}
