/*
 * Screens for reseller account finance: recharge slip editing and review, supplier and reseller
 * account lists, flow and recharge records, and amount statistics. Five supplier windows load the
 * role mask first and refuse to open unless its lowest bit is set. Some of them then open the
 * base-info dialog when no mobile number is set and the alert time has come. Lists are filled by
 * reading the filter bar with ToQueryParam, adding window-specific keys and binding a named DB
 * query. Actions call DB procedures and then rebind or refresh the lists they affect. Child
 * windows open with DoModal and get their input through args, such as RechargeInfo for the editor
 * or CheckedFolwParam for the flow windows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Control;
using LorreZo.Service;

namespace LorreZo.Control {
    /// <summary>
    /// Dialog that creates or edits one recharge slip. A nonzero rechargeID or args.recId selects
    /// edit mode; otherwise saving creates a new slip. The sections shown depend on the recharge
    /// type, and a successful save ends the dialog with 1 so the caller can refresh.
    /// </summary>
    [Window(Title="账款充值", View="fenxiao/provider/finance/recharge_edit.html",
        Width = 400, Height = 480, Style = Style.WS_DLGFRAME)]
    class ProviderRechargeEditWindow : RechargeEditWindow {

        /// <summary>
        /// Id of the slip being edited, where 0 means a new slip. OrderSave overwrites it from the
        /// form's rec_id before it chooses between create and update, and after a create it holds
        /// the returned id.
        /// </summary>
        int rechargeID;

        // 最后选取的收款账号保存KEY
        private string accountCacheKey = "gx_beneficiary_account_list";

        /// <summary>
        /// In edit mode the stored slip is bound, reseller and type are locked, and the sections
        /// are laid out for that type. In new mode the base-info dialog may be shown first. In both
        /// modes a reseller in args.fxNickNo is then preselected, and the last receipt account is
        /// loaded from the cache key.
        /// </summary>
        protected override void OnLoad() {

            FxUtils.loadRoleMask();

            // Only the lowest bit of the role mask is tested; when it is clear, AlertException is
            // thrown and the window does not open.
            if ((FxUtils.roleMask & 0x1) == 0) {
                throw new AlertException("未开通供销商模块");
            }

            // 编辑充值单
            if (rechargeID != 0 || (args != null && args.recId != 0)) {
                var row = DB.Row("fenxiao.finance.AccountRecharge.getRechargeInfo", args.recId);
                // rec_id and version_id are stored on the form root so OrderSave can read them
                // back: RecId() gives the id that selects an update, and version_id is sent with
                // that update.
                Q("#recharge_info").Bind(row).SetAttr("rec_id", row["rec_id"].ToInteger())
                    .SetData("version_id", row["version_id"].ToInteger());
                // 供销商只允许修改附件和备注
                var nickNo = row["fenxiao_nick_no"].ToString();
                // The option is matched by its data-fenxiao_nick_no attribute among the dropdown's
                // grouped options and is checked only when one matches; the list value is set
                // either way.
                var option = Q(string.Format("#fenxiao_list > popup > optgroup > option[data-fenxiao_nick_no='{0}']", nickNo));
                if (option != null) {
                    option.SetState(ElementState.STATE_CHECKED);
                }
                Q("#fenxiao_list").Value = nickNo;
                // Locking reseller and type in edit mode keeps an existing slip on its reseller
                // and type, because OrderSave sends whatever the form holds.
                Q("#fenxiao_list").SetState(ElementState.STATE_DISABLED);
                Q("[field='type']").SetState(ElementState.STATE_DISABLED);
                // Called directly so the section layout matches the stored type; otherwise it runs
                // only when #recharge_type fires SelectChanged.
                OnChangeSelect();

            } else { // 新建充值单

                // 判断是否设置了手机号
                if (!FxUtils.hasMobile()) {
                    if (FxUtils.hasArriveTimeToAlert()) {
                        // 初始化线上营销类型
                        FxUtils.firstLoadGxMarketingClass();
                        // Reached only when no mobile number is set and hasArriveTimeToAlert
                        // returns true, and only after the marketing classes are initialised.
                        DoModal<FenxiaoSetBaseInfoWindow, int>();
                    }
                }
            }

            // This runs in both modes, so a reseller passed in args replaces the value that an
            // edited slip set just above.
            if (args != null && args.fxNickNo != null) {
                var nickNo = args.fxNickNo;
                var option = Q(string.Format("#fenxiao_list > popup > optgroup > option[data-fenxiao_nick_no='{0}']", nickNo));
                Q("#fenxiao_list").Value = nickNo;
                if (option != null) {
                    option.SetState(ElementState.STATE_CHECKED);
                }
            }

            // 加载最后输入的账号
            OnFocusReceiptAccount(accountCacheKey);

        }

        /// <summary>
        /// Types 2 and 3 hide payment type and receipt account but keep the attachment section.
        /// Types 4 and 5 hide all three. Any other value shows all three. OrderSave uses the same
        /// split, filling the hidden fields itself for types 2 to 5, so both switches must change
        /// together.
        /// </summary>
        [SelectChanged("#recharge_type")]
        void OnChangeSelect() {
            var selectm = Q("#recharge_type").Value.ToInteger();
            switch (selectm) {
                case 2:
                    Q("#payment_type_div").SetStyleAttr("display", "none");
                    Q("#receipt_account_div").SetStyleAttr("display", "none");
                    Q("#payment_div").SetStyleAttr("display", "block");
                    break;
                case 3:
                    Q("#payment_type_div").SetStyleAttr("display", "none");
                    Q("#receipt_account_div").SetStyleAttr("display", "none");
                    Q("#payment_div").SetStyleAttr("display", "block");
                    break;

                case 4:
                    Q("#payment_type_div").SetStyleAttr("display", "none");
                    Q("#receipt_account_div").SetStyleAttr("display", "none");
                    //账期调整不需要上传附件
                    Q("#payment_div").SetStyleAttr("display", "none");
                    break;
                case 5:
                    Q("#payment_type_div").SetStyleAttr("display", "none");
                    Q("#receipt_account_div").SetStyleAttr("display", "none");
                    //账期调整不需要上传附件
                    Q("#payment_div").SetStyleAttr("display", "none");
                    break;
                default:
                    Q("#payment_type_div").SetStyleAttr("display", "block");
                    Q("#receipt_account_div").SetStyleAttr("display", "block");
                    Q("#payment_div").SetStyleAttr("display", "block");
                    break;
            }
        }

        /// <summary>
        /// The dialog closes with 1 only when OrderSave returns true; after a failed check it stays
        /// open with the alert shown.
        /// </summary>
        [Click("#btn_save")]
        void btnSave() {
            if (OrderSave()) {
                EndDialog(1);
            }
        }

        /// <summary>
        /// Takes the same path as save: OrderSave and then EndDialog(1) on success.
        /// </summary>
        [Click("#btn_submit")]
        void btnSubmit() {
            if (OrderSave()) {
                EndDialog(1);
            }
        }

        /// <summary>
        /// Validates the form, applies the per-type rules, adds the reseller from the dropdown
        /// caption, and then creates or updates the slip. It returns false after any failed check
        /// without calling the DB. Example: type 1 with a blank account stops at the account check,
        /// while type 4 with a blank account passes with payment_type 10.
        /// </summary>
        private bool OrderSave() {

            if (!Validate()) {
                return false;
            }

            var order = Q("#recharge_info");
            // A nonzero id on the form root means the slip already exists and is updated further
            // down.
            rechargeID = order.RecId();
            // 原始数据，不进行干预修改
            var originParam = order.Inputs();
            // 额外处理
            var typeParam = originParam["type"].ToInteger();

            // 根据不同充值类型，跳过部分校验
            if (typeParam != 2 && typeParam != 3
                && typeParam != 4 && typeParam != 5) {
                // 收款账号 必填
                if (string.IsNullOrWhiteSpace(originParam["beneficiary_account"].ToString())) {
                    Alert("收款账号不能为空！");
                    return false;
                }
                // The account is cached under accountCacheKey only after it passes the blank
                // check, so OnLoad offers only non-blank accounts next time.
                SaveReceiptAccountCache(originParam["beneficiary_account"].ToString(), accountCacheKey);
            } else {
                // For types 2 to 5 the hidden fields get fixed values instead of user input:
                // payment type 10 and an account of a single space.
                originParam["payment_type"] = 10;
                originParam["beneficiary_account"] = " ";
            }
            // 备注为选填，填写备注时校验字符长度 最长255个字符
            if (originParam["remark"].ToString().Length > 255) {
                Alert("备注长度不能超过255");
                return false;
            }
            // 获取分销商信息
            var fxNickInfo = Q("#fenxiao_list > caption");
            // The reseller comes from data on the dropdown's caption, not from the form inputs.
            // When the caption has no such data, empty strings are sent.
            originParam["fenxiao_nick_no"] = fxNickInfo.GetData("fenxiao_nick_no", string.Empty);
            originParam["fenxiao_nick_name"] = fxNickInfo.GetData("fenxiao_nick_name", string.Empty);

            // 默认添加一种业务，添加时使用新建方法
            if (rechargeID == 0) {
                // create returns the new id, which is cast to int and kept in rechargeID.
                rechargeID = (int)DB.Call("fenxiao.finance.AccountRecharge.create", originParam);
            } else {    // 更新业务
                // Sends the version_id stored when the slip was loaded, or 0 when the form has
                // none.
                originParam["version_id"] = order.GetData("version_id", 0).ToInteger();
                DB.Call("fenxiao.finance.AccountRecharge.update", rechargeID, originParam);
            }
            Alert("保存成功！");

            return true;
        }

    }


    /// <summary>
    /// Review list for recharge slips. Before the base order window loads, it sets the status to
    /// handle to 30. It adds check, cancel and edit actions on the checked rows.
    /// </summary>
    [Window(Title = "充值审核", View = "fenxiao/provider/finance/recharge_checked_order.html",
        Width = 1024, Height = 768, Style = Style.WS_DLGFRAME)]
    public class ProviderRechargeCheckWindow : RechargeBaseOrderWindow {

        /// <summary>
        /// Closed in OnUnload when it is set.
        /// </summary>
        ErrorListWindow errorWin;

        protected override void OnLoad() {

            FxUtils.loadRoleMask();

            if ((FxUtils.roleMask & 0x1) == 0) {
                throw new AlertException("未开通供销商模块");
            }

            // Assigned before base.OnLoad so the base window sees the value while it loads. The
            // popup menu also treats 30 as the only status that allows check and cancel.
            orderStatusToHandle = 30;

            base.OnLoad();
        }

        protected override void OnUnload() {
            if (errorWin != null) {
                errorWin.EndDialog(1);
            }
        }

        // 初始化右键菜单
        [UpdatePopupUI("#order_context_menu")]
        void OnInitPopupMenu(Element e) {
            // Uses the checked row's status: check and cancel are disabled unless it is 30, so
            // status 40 disables both. With no checked row, the menu states stay as they were.
            var selectOrder = Q("#flow_order_list >tr:checked");
            if (selectOrder != null) {
                var status = selectOrder.GetData("status", 0);
                e.ForEach((Element el) => {
                    // 只有 审核中 可以审核
                    el.ChangeState(status != 30, ElementState.STATE_DISABLED);
                }, "#mnu_check,#mnu_cancel");
            }
        }

        [Click("#btn_check")]
        [Command("#mnu_check")]
        void OnClickSubmit() {
            // The base window's BatchProcess gets the procedure name, the confirm text and the
            // heading for the failure reasons.
            BatchProcess("fenxiao.finance.AccountRecharge.check", "确定审核选中的充值单？", "充值单审核失败原因：");
        }

        [Click("#btn_cancle")]
        [Command("#mnu_cancel")]
        void OnClickCancel() {
            BatchProcess("fenxiao.finance.AccountRecharge.cancel", "确定取消选中的充值单？", "充值单取消失败原因：");
        }

        [DblClickTR("#flow_order_list")]
        void OnEdit() {
            var order = Q("#flow_order_list>tr:checked");
            if (order == null) {
                Alert("请选择需要修改的充值单");
                return;
            }
            // 分销商新建的充值单 供销商不可编辑
            if (order.GetData("type", 0) == 8) {
                Alert("分销商新建的充值单不可编辑");
                return;
            }

            // Only the id is passed, and the editor loads the rest of the slip from the DB with
            // it.
            var param = new RechargeInfo { recId = order.RecId() };

            // Both lists refresh only when the editor returns IDOK, which is the 1 it ends with
            // after a save.
            if (DoModal<ProviderRechargeEditWindow, RechargeInfo>(null, param) == IDOK) {
                // 刷新当前
                Q("#flow_order_list").DbRefresh();
                Q("#flow_order_log_list").DbRefresh();
            }

        }

        [Click("#btn_new_recharge")]
        void OnRechargeEdit() {
            var param = new RechargeInfo();
            // The search runs after the dialog closes whatever it returned, whereas OnEdit
            // refreshes only on IDOK.
            DoModal<ProviderRechargeEditWindow, RechargeInfo>(null, param);
            // 关闭后查询一下
            OnClickSearch();
        }

    }


    /// <summary>
    /// Recharge management list. It differs from the review list by passing status 0 to the base
    /// window and by showing the base-info dialog when it is due.
    /// </summary>
    [Window(Title = "充值管理", View = "fenxiao/provider/finance/recharge_mgr.html",
        Width = 1024, Height = 768, Style = Style.WS_DLGFRAME)]
    public class ProviderRechargeMgrWindow : RechargeBaseOrderWindow {

        protected override void OnLoad() {

            FxUtils.loadRoleMask();

            if ((FxUtils.roleMask & 0x1) == 0) {
                throw new AlertException("未开通供销商模块");
            }

            // 判断是否设置了手机号
            if (!FxUtils.hasMobile()) {
                if (FxUtils.hasArriveTimeToAlert()) {
                    // 初始化线上营销类型
                    FxUtils.firstLoadGxMarketingClass();
                    DoModal<FenxiaoSetBaseInfoWindow, int>();
                }
            }

            orderStatusToHandle = 0;
            base.OnLoad();
        }


    }

    /// <summary>
    /// Supplier view of reseller accounts. It lists accounts by the filter bar and shows the
    /// credit-term log of the clicked reseller in the bottom tabs. It also runs freeze, unfreeze,
    /// payment-day and flow actions on the checked rows.
    /// </summary>
    [Window(Title = "账款管理", View = "fenxiao/provider/finance/fenxiao_finance_mgr.html",
        Width = 1024, Height = 768, Style = Style.WS_DLGFRAME)]
    public class ProviderFinanceMgrWindow : BaseWindow<object> {

        ErrorListWindow errorWin;

        protected override void OnLoad() {

            FxUtils.loadRoleMask();

            if ((FxUtils.roleMask & 0x1) == 0) {
                throw new AlertException("未开通供销商模块");
            }

            // 判断是否设置了手机号
            if (!FxUtils.hasMobile()) {
                if (FxUtils.hasArriveTimeToAlert()) {
                    // 初始化线上营销类型
                    FxUtils.firstLoadGxMarketingClass();
                    DoModal<FenxiaoSetBaseInfoWindow, int>();
                }
            }

            // The credit-term log list is attached to its query before the first search, which
            // ends with a DbRefresh of that list.
            WindowExtension.BindAttach(this, new Dictionary<string, string>() {
                {"#credit_term_log_list", "fenxiao.finance.AccountRecharge.getCreditTermLog"}
            });

            OnClickSearch();
        }

        /// <summary>
        /// Callback for BindTab: the credit_term_log tab binds its log list to the reseller number,
        /// and other tab names do nothing.
        /// </summary>
        void OnBindTab(string name, Element el, string fxNickNo) {
            switch (name) {
                case "credit_term_log":
                    el.Q("#credit_term_log_list").DbBind("fenxiao.finance.AccountRecharge.getCreditTermLog", fxNickNo);
                    break;
            }
        }

        /// <summary>
        /// 点击一个分销商
        /// </summary>
        [ClickTR("#fenxiao_list")]
        [Expanded("#bottom_tabs")]
        void OnSelectOrder() {
            // Runs on a row click and when the bottom tabs expand; nothing is bound when no row is
            // checked.
            var orderTr = Q("#fenxiao_list > tr:checked");
            if (orderTr == null) {
                return;
            }

            WindowExtension.BindTab(this, "#bottom_tabs", OnBindTab, orderTr.GetData("fenxiao_nick_no", string.Empty));
        }

        protected override void OnUnload() {
            if (errorWin != null) {
                errorWin.EndDialog(1);
            }
        }

        [Click("#btn_search")]
        void OnClickSearch() {

            // When the bar yields a reseller-name key, its value is replaced by the
            // fenxiao_nick_name data on the selector's caption, or by an empty string when the
            // caption has none.
            var queryParam = this.ToQueryParam(".flat_bar");
            if (queryParam.ContainsKey("fenxiao_nick_name")) {
                var selValue = Q("[qp=fenxiao_nick_name] > caption").GetData("fenxiao_nick_name", string.Empty);
                queryParam["fenxiao_nick_name"] = selValue;
            }
            Q("#fenxiao_list").DbBind("fenxiao.finance.AccountRecharge.queryFxAccount", queryParam);
            Q("#credit_term_log_list").DbRefresh();
        }

        [Click("#btn_query_checked_order")]
        [Command("#mnu_query_checked_order")]
        void mnuCheckedOrder() {
            // With no checked row, an empty number and name are passed, and the flow window then
            // preselects no reseller. Type 0 makes that window show its reseller list.
            var checkRow = Q("#fenxiao_list > tr:checked");
            var nickNo = string.Empty;
            var nickName = string.Empty;
            if (checkRow != null) {
                nickNo = checkRow.GetData("fenxiao_nick_no", string.Empty);
                nickName = checkRow.Field("fenxiao_nick_name").StringValue;
            }
            var param = new CheckedFolwParam { Type = 0, no = nickNo, name = nickName };
            DoModal<ProviderRechargeCheckedOrder, CheckedFolwParam>(null, param);
        }

        [Click("#btn_down")]
        void OnDownLoad() {
            if (!Confirm("确定下载流水信息？")) {
                return;
            }
            // The call's result is not used; the alert only reports that the task was submitted.
            DB.Call("fenxiao.finance.AccountRecharge.downGxCheckedFlow");
            Alert("下载任务已提交，请稍后");
        }

        [Click("#btn_forzen_credit")]
        [Command("#mnu_forzen_credit")]
        void OnForzenCredit() {
            if (!Exists("#fenxiao_list > tr:checked")) {
                Alert("请选择要冻结授信的分销商");
                return;
            }
            if (!Confirm("确定要冻结所选分销商的授信？")) {
                return;
            }

            // 组装选中的分销商数据
            var forzenList = new Dictionary<string, string>();

            // Maps each checked row's nick number to its name. Dictionary.Add throws
            // ArgumentException if two checked rows carry the same number.
            var selectList = Q("#fenxiao_list").A(":root > tr:checked");
            foreach (var sel in selectList) {
                forzenList.Add(sel.Field("fenxiao_nick_no").StringValue, sel.Field("fenxiao_nick_name").StringValue);
            }

            // 1 冻结  
            var list = (IList)DB.Call("fenxiao.finance.AccountRecharge.fxCreditForzen", forzenList, 1, String.Empty);
            // A non-empty result lists the resellers that failed, with their reasons, in an error
            // window kept in errorWin so OnUnload can close it. The account list is searched again
            // either way.
            if (list.Count > 0) {

                errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "冻结授信失败列表",
                    Head = new TupleList { { "fenxiao_nick_name", "分销商名称" }, { "error_msg", "失败原因" } },
                    RowTemplate = "#fenxiao_operate_temp",
                    Rows = list
                });
            }
            OnClickSearch();
        }

        [Click("#btn_unforzen_credit")]
        [Command("#mnu_unforzen_credit")]
        void OnUnForzenCredit() {
            // Same steps as freezing, except that flag 0 is sent instead of 1 and the error window
            // has its own title.
            if (!Exists("#fenxiao_list > tr:checked")) {
                Alert("请选择要解冻授信的分销商");
                return;
            }
            if (!Confirm("确定要解冻所选分销商的授信？")) {
                return;
            }

            // 组装选中的分销商数据
            var forzenList = new Dictionary<string, string>();

            var selectList = Q("#fenxiao_list").A(":root > tr:checked");
            foreach (var sel in selectList) {
                forzenList.Add(sel.Field("fenxiao_nick_no").StringValue, sel.Field("fenxiao_nick_name").StringValue);
            }

            // 0 不冻结
            var list = (IList)DB.Call("fenxiao.finance.AccountRecharge.fxCreditForzen", forzenList, 0, String.Empty);
            if (list.Count > 0) {

                errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "解冻授信失败列表",
                    Head = new TupleList { { "fenxiao_nick_name", "分销商名称" }, { "error_msg", "失败原因" } },
                    RowTemplate = "#fenxiao_operate_temp",
                    Rows = list
                });
            }
            OnClickSearch();
        }

        [Click("#btn_setting_payment_days_strategy")]
        [Command("#mnu_setting_payment_days_strategy")]
        void OnPaymentDayStrategySetting() {

            // Maps number to name for the checked rows, or for every row in the list when none is
            // checked. With 3 of 20 rows checked, 3 entries go to the dialog; with none checked,
            // all 20 go.
            Dictionary<string, string> dic = new Dictionary<string, string>();
            if (Exists("#fenxiao_list > tr:checked")) {
                var selectList = Q("#fenxiao_list").A(":root>tr:checked");
                foreach (var row in selectList) {
                    var nickNo = row.Field("fenxiao_nick_no").StringValue;
                    var nickName = row.Field("fenxiao_nick_name").StringValue;
                    dic.Add(nickNo, nickName);
                }
            } else {
                // 如果没有打勾，则设置所有查询出来分销商账期
                var tableRows = Q("#fenxiao_list").Rows();
                foreach (var row in tableRows) {
                    var nickNo = row.Field("fenxiao_nick_no").StringValue;
                    var nickName = row.Field("fenxiao_nick_name").StringValue;
                    dic.Add(nickNo, nickName);
                }
            }
            DoModal<PaymentDaysStrategyWindow, Dictionary<string, string>>(null, dic);
            // The credit-term log refreshes after the dialog closes, whatever it returned.
            this.Q("#credit_term_log_list").DbRefresh();
        }


    }

    /// <summary>
    /// Reseller-side account window. It pages the supplier list and opens the flow or recharge
    /// records of the checked supplier.
    /// </summary>
    [Window(Title = "分销商-账户管理", View = "fenxiao/fenxiao/finance/fenxiao_finance_mgr.html",
        Width = 1024, Height = 768, Style = Style.WS_DLGFRAME)]
    public class FenxiaoFinanceMgrWindow : BaseWindow<object> {

        protected override void OnLoad() {
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch() {
            var queryParam = this.ToQueryParam(".flat_bar");
            Q("#provider_list").DbPageBind("fenxiao.account.Account.queryFenxiaoList", queryParam);
        }


        [Click("#btn_query_checked_order")]
        [Command("#mnu_query_checked_order")]
        void mnuCheckedOrder() {
            var selectRow = Q("#provider_list > tr:checked");
            if (selectRow == null) {
                Alert("请选中列表的一行");
                return;
            }

            // Type 1 and the supplier number reach fxQueryCheckedFlow as type and
            // provider_nick_no.
            var param = new CheckedFolwParam {
                Type = 1,
                no = selectRow.GetData("provider_nick_no", string.Empty)
            };
            DoModal<FenxiaoRechargeCheckedOrder, CheckedFolwParam>(null, param);
        }

        // 查看供销商充值记录
        [Click("#btn_query_order")]
        [Command("#mnu_query_order")]
        void mnuOrder() {
            var selectRow = Q("#provider_list > tr:checked");
            if (selectRow == null) {
                Alert("请选中列表的一行");
                return;
            }
            var field = selectRow.Field("provider_nick_no");
            // The field value becomes the args of FenxiaoRechargeOrder, which adds it to its
            // search as provider_nick_no.
            DoModal<FenxiaoRechargeOrder, object>(null, field.Value);
        }

        [Click("#btn_down")]
        void OnDownLoad() {
            if (!Confirm("确定下载流水信息？")) {
                return;
            }
            DB.Call("fenxiao.finance.AccountRecharge.downFxCheckedFlow");
            Alert("下载任务已提交，请稍后");
        }

    }

    /// <summary>
    /// Input for the flow windows: Type is sent on to the flow query, and no and name identify the
    /// other party. Supplier screens pass 0 with a reseller, and the reseller screen passes 1 with
    /// a supplier number.
    /// </summary>
    class CheckedFolwParam {
        public int Type = 0;
        public string no = string.Empty;
        public string name = string.Empty;
    }

    [Window(Title = "供销商-流水记录", View = "fenxiao/fenxiao/finance/fenxiao_recharge_checked_order.html",
    Width = 1200, Height = 700, Style = Style.WS_DLGFRAME)]
    class ProviderRechargeCheckedOrder : BaseWindow<CheckedFolwParam> {

        /// <summary>
        /// Type 0 shows the reseller name list. When a number is passed, the list text becomes
        /// name-number, so a name of shop A with number 1001 shows as "shop A-1001", and the
        /// matching option is checked.
        /// </summary>
        protected override void OnLoad() {
            var now = Session.Now;
            // 从供销商获取，需要查出来选择的分销商

            if (args.Type == 0) {
                Q("#fenxiao_name_list").SetStyleAttr("display", "block");
            }

            // 存储分销商信息
            if (!String.IsNullOrEmpty(args.no)) {
                var nickNo = args.no;
                var name = args.name;
                // The reseller options are filled first, so the handed-in one can be found and checked.
                Q("#fenxiao_options").DbBindSelect("fenxiao.account.FenxiaoRelation.allFenxiaoList");
                var option = Q(string.Format("#fenxiao_list > popup > widget > option[data-fenxiao_nick_no='{0}']", nickNo));
                Q("#fenxiao_list").SetValue(name + "-" + nickNo);
                if (option != null) {
                    option.SetState(ElementState.STATE_CHECKED);
                }
            }

            // 开始时间 结束时间
            var start = now.ToString("yyyy-MM-dd 00:00:00");
            // Both dates default to the current Session.Now day, running from 00:00:00 to
            // 23:59:59, and the same text is stored in defval.
            Q("#start_date").SetValue(start).SetAttr("defval", start);
            var end = now.ToString("yyyy-MM-dd 23:59:59");
            Q("#end_date").SetValue(end).SetAttr("defval", end);

            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch() {

            // The nick numbers of the checked options are joined with commas, so two checked give
            // "A01,B02" and none checked sends an empty string.
            var param = this.ToQueryParam(".flat_bar");
            // 分销商账户
            var fenxiaoList = new List<string>();
            ForEach((element) => {
                var value = element.GetData("fenxiao_nick_no", string.Empty);
                fenxiaoList.Add(value);
            }, "#fenxiao_list > popup > widget > option:checked");

            param["type"] = args.Type;
            param["fenxiao_nick_no"] = string.Join(",", fenxiaoList);
            // 账户查询流水数据
            Q("#checked_flow").DbPageBind("fenxiao.finance.AccountRecharge.gxQueryCheckedFlow", param);

        }

    }

    [Window(Title = "分销商-流水记录", View = "fenxiao/fenxiao/finance/fenxiao_recharge_checked_order.html",
    Width = 1200, Height = 700, Style = Style.WS_DLGFRAME)]
    class FenxiaoRechargeCheckedOrder : BaseWindow<CheckedFolwParam> {

        protected override void OnLoad() {
            var now = Session.Now;
            // 开始时间 结束时间
            var start = now.ToString("yyyy-MM-dd 00:00:00");
            Q("#start_date").SetValue(start).SetAttr("defval", start);
            var end = now.ToString("yyyy-MM-dd 23:59:59");
            Q("#end_date").SetValue(end).SetAttr("defval", end);

            OnClickSearch();

        }

        [Click("#btn_search")]
        void OnClickSearch() {

            // The filter bar is sent with Type and the supplier number taken from args.
            var param = this.ToQueryParam(".flat_bar");
            param["type"] = args.Type;
            param["provider_nick_no"] = args.no;
            Q("#checked_flow").DbPageBind("fenxiao.finance.AccountRecharge.fxQueryCheckedFlow", param);
        }

    }

    [Window(Title = "分销商-充值记录", View = "fenxiao/fenxiao/finance/fenxiao_recharge_order.html",
        Width = 1234, Height = 700, Style = Style.WS_DLGFRAME)]
    public class FenxiaoRechargeOrder : BaseWindow<object> {

        protected override void OnLoad() {
            OnSearch();
        }


        /// <summary>
        /// Runs on open and on search, and adds the supplier number held in args to the filter bar
        /// values.
        /// </summary>
        [Click("#btn_search")]
        void OnSearch() {
            var param = this.ToQueryParam(".flat_bar");
            // 将供销商编号放在搜索参数里面
            param.Add("provider_nick_no", args);

            // 查询当前供销商的充值订单
            Q("#recharge_list").DbPageBind("fenxiao.finance.AccountRecharge.fxQueryRechargeList", param);
        }

    }


    /// <summary>
    /// 分销商-账户管理 统计金额
    /// </summary>
    [Window(Title = "账款统计", View = "fenxiao/provider/finance/fenxiao_finance_statistics_amount.html",
        Width = 1234, Height = 700, Style = Style.WS_DLGFRAME)]
    public class FenxiaoStatisticsAmount : BaseWindow<object> {

        // 统计类型：0=分销商+首个充值时间  1=分销商+日期
        int type = 0;

        /// <summary>
        /// Sets today's range and shows the last refresh and first times from the DB config, where
        /// a missing value reads as 0. It restores the statistics mode saved in local config and
        /// attaches the matching query.
        /// </summary>
        protected override void OnLoad() {

            FxUtils.loadRoleMask();

            if ((FxUtils.roleMask & 0x1) == 0) {
                throw new AlertException("未开通供销商模块");
            }

            var date = DateTime.Now;
            var spanTime = date.ToString("yyyy-MM-dd") + " 00:00:00";
            Q("#start_date").SetValue(spanTime).SetAttr("defval", spanTime);
            var end = date.ToString("yyyy-MM-dd") + " 23:59:59";
            Q("#end_date").SetValue(end).SetAttr("defval", end);

            var refreshTime = ModelUtils.FromZalnozaTimestamp(DB.Cfg.Get("fx_refresh_his_statistics_amount_last_time", 0));
            Q("#span_time").SetValue(refreshTime.ToString("yyyy-MM-dd HH:mm:ss"));

            var firstTime = ModelUtils.FromZalnozaTimestamp(DB.Cfg.Get("fx_refresh_his_statistics_amount_first_time", 0));
            Q("#first_time").SetValue(firstTime.ToString("yyyy-MM-dd HH:mm:ss"));

            this.type = LDB.Cfg.Get("fenxiao_finance_statistics_amount_type", 0);
            this.changeType();
        }

        /// <summary>
        /// Mode 1 groups by reseller and day. Any other value uses the summary query, so an unknown
        /// stored value acts like 0. OnSearch picks the same query names, so the two switches must
        /// stay in step.
        /// </summary>
        private void changeType() {

            switch (this.type) {
                case 1:
                    Q("#btn_query_type").SetText("按分销商+日期统计");
                    Q("#fenxiao_account_list").Xcall("attach", "fenxiao.finance.AccountRecharge.statisticsFxAccountAmountQueryGroupDay");
                    break;
                default:
                    Q("#btn_query_type").SetText("按分销商汇总");
                    Q("#fenxiao_account_list").Xcall("attach", "fenxiao.finance.AccountRecharge.statisticsFxAccountAmountQuery");
                    break;
            };
        }

        [MouseClick("#opt_query_mode>option")]
        void OnClickQueryMode(Element e) {
            // The option's mode attribute, 0 when absent, is saved to local config so the next
            // open restores it. The query is then reattached and the search runs at once.
            this.type = e.AttrInt("mode", 0);
            LDB.Cfg["fenxiao_finance_statistics_amount_type"] = this.type;
            this.changeType();
            this.OnSearch();
        }

        [Click("#btn_search")]
        void OnSearch() {

            var param = this.ToQueryParam(".flat_bar");
            var query = string.Empty;

            switch (this.type) {
                case 1:
                    query = "fenxiao.finance.AccountRecharge.statisticsFxAccountAmountQueryGroupDay";
                    break;
                default:
                    query = "fenxiao.finance.AccountRecharge.statisticsFxAccountAmountQuery";
                    break;
            };

            Q("#fenxiao_account_list").DbPageBind(query, param);
        }

    }

}
