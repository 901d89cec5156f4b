/*
 * Lists receivable/payable current-account orders in a paged grid and drives the actions on them:
 * filtering, flag changes, batch payment or receipt, verification and reversal. OnLoad sets a
 * default 30-day date window, filters the source-order-type options by the current type, and then
 * runs OnSearch, which resyncs the object-type fields before it queries. PAY_CONDITION and
 * REC_CONDITION choose which selected rows go to PaymentOrderBatchWindow, after
 * MissVerifyCondition has checked that the selection is uniform. Row clicks rebind the clicked row
 * and its bottom tabs, and the verify, unverify and flag actions refresh the grid afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// 应收应付核销单
    /// </summary>
    [Window(View = "finance/current/current_order.html", Title = "应收应付", Style = Style.WS_OVERLAPPED, Width = 540, Height = 320)]
    class CurrentOrderWindow : BaseWindow<object>
    {
        /// <summary>
        /// Row filter for batch payment: the verify_status must be 0 or 1, and then the row must
        /// have current_type 2 with a positive amount, or current_type 1 with a negative amount.
        /// For example, status 1, type 2, amount 50 gives true, and type 1, amount -20 also gives
        /// true. An amount of 0 never matches.
        /// </summary>
        private static Predicate<Element> PAY_CONDITION = delegate(Element row)
        {
            int verify = row.GetData("verify_status", 0);
            if (verify == 0 || verify == 1)
            {
                int currentType = row.GetData("current_type", 0);
                decimal amount = row.Field("amount").DecimalValue;
                if (currentType == 2 && amount > 0)
                {
                    return true;
                }
                if (currentType == 1 && amount < 0)
                {
                    return true;
                }
            }
            return false;
        };
        /// <summary>
        /// Mirror of PAY_CONDITION for batch receipt, with the two current types swapped: type 1
        /// with a positive amount, or type 2 with a negative amount, again only when verify_status
        /// is 0 or 1.
        /// </summary>
        private static Predicate<Element> REC_CONDITION = delegate(Element row)
        {
            int verify = row.GetData("verify_status", 0);
            if (verify == 0 || verify == 1)
            {
                int currentType = row.GetData("current_type", 0);
                decimal amount = row.Field("amount").DecimalValue;
                if (currentType == 1 && amount > 0)
                {
                    return true;
                }
                if (currentType == 2 && amount < 0)
                {
                    return true;
                }
            }
            return false;
        };

        public CurrentOrderWindow()
        {
        }

        protected override void OnLoad()
        {
            this.BindAttach(new Dictionary<string, string>
                { 
                    { "#verify_list", "finance.CurrentAccount.getOrderVerifyList" }
                });
            // The default range runs from 00:00:00 thirty days before Session.Now to 23:59:59 on
            // the same day. Each value is written both as the field value and as its defval
            // attribute.
            var dateTimeNowAddDays = Session.Now.AddDays(-30).ToString("yyyy-MM-dd") + " 00:00:00";
            var dateTimeNowDate = Session.Now.ToString("yyyy-MM-dd") + " 23:59:59";
            Q("[qp=create_from]").SetValue(dateTimeNowAddDays, true).SetAttr("defval", dateTimeNowAddDays, true);
            Q("[qp=create_to]").SetValue(dateTimeNowDate, true).SetAttr("defval", dateTimeNowDate, true);
            // The order matters: options are filtered for the current type first, then shop
            // visibility is worked out from the reset source type, and only then does the first
            // query run.
            ChangeSrcOrderType(Q("[qp=current_type]").IntegerValue);
            OnSrcOrderTypeChange(Q("[qp=src_order_type]"));
            OnSearch();
        }
        [Click("#btn_search")]
        void OnSearch()
        {
            // Field visibility and enabled state are resynced with the selected object type before
            // the query parameters are read.
            OnObjectTypeChanged(this.QP("object_type"));
            var param = this.ToQueryParam();
            int objectType = this.QP("object_type").IntegerValue;
            if (objectType == ObjectTypeConst.LOGISTICS)
            {
                // For logistics objects the name filter is taken from the object_src_name field,
                // which is the only name field shown for that type.
                param.Add("object_name", this.QP("object_src_name").StringValue);
            }
            Q("#current_order_list").DbPageBind("finance.CurrentAccount.queryOrder", param);
        }

        

        /// <summary>
        /// Handles both the flag dropdown and the flag context menu. Menu items carry the flag id
        /// in their value attribute, while the dropdown supplies it as its integer value.
        /// </summary>
        [SelectChanged("#account_current_flag")]
        [Command("#mnu_chg_flag li")]
        void OnChgTradeFlag(Element e, BehaviorArguments evt)
        {
            // Picking an option marked with unuse resets the dropdown to 0 and changes nothing.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))//选择disable的option节点，退回原来的selectedValue
            {
                e.SetValue(0);
                return;
            }
            int flagId = e.TagName == "li" ? e.AttrInt("value") : e.IntegerValue;
            var list = Q("#current_order_list").SelectedRowsId();
            DB.Call("finance.CurrentAccount.chgFlag", list, flagId);
            RefreshSelectedOrder(list);
        }

        /// <summary>
        /// With at most 50 ids, only the selected rows are rebound. With more, the list is cleared
        /// and refilled with the id of every row in the grid, and all of them are rebound. For
        /// example, 60 selected rows cause a full rebind of the grid.
        /// </summary>
        private void RefreshSelectedOrder(List<int> ids)
        {
            if (ids.Count <= 50)
            {
                this.RebindSelected("#current_order_list", "finance.CurrentAccount.batchQuery", "rec_id", ids, "finance.CurrentAccount.queryOrder");
            }
            else
            {
                ids.Clear();
                ids = Q("#current_order_list").AllRowsId();
                Q("#current_order_list").DbBindIds("finance.CurrentAccount.batchQuery", ids);
            }
        }

        [Click("#btn_pay")]
        void OnClickPay()
        {
            var rows = Q("#current_order_list").SelectedRows();
            // Only the first row's object_type is passed on, which is sound because
            // MissVerifyCondition has already rejected mixed object types.
            if (MissVerifyCondition(rows)) return;
            List<int> ids = new List<int>();
            // Rows that fail PAY_CONDITION are dropped silently. An alert appears only when none
            // of the selected rows qualify.
            foreach (Element row in rows)
            {
                if (PAY_CONDITION(row))
                {
                    ids.Add(row.RecId());
                }
            }
            if (ids.Count() == 0)
            {
                Alert("无可付款单据，【付款】条件提示：1、应收应付单据类型为【正应付/负应收】；2、单据核销状态为【未核销、部分核销】");
                return;
            }
            PaymentOrderBatchParams args = new PaymentOrderBatchParams();
            // Type 2 marks this batch as payment. OnClickRec sends 1 for receipt.
            args.Type = 2;
            args.ObjectType = rows.First().GetData("object_type");
            args.OrderIds = ids;
            DoModal<PaymentOrderBatchWindow, PaymentOrderBatchParams>(null, args);
        }

        [Click("#btn_rec")]
        void OnClickRec()
        {

            var rows = Q("#current_order_list").SelectedRows();
            if (MissVerifyCondition(rows)) return;
            List<int> ids = new List<int>();
            foreach (Element row in rows)
            {
                if (REC_CONDITION(row))
                {
                    ids.Add(row.RecId());
                }
            }
            if (ids.Count() == 0)
            {
                Alert("无可收款单据，【收款】条件提示：1、应收应付单据类型为【正应收/负应付】；2、单据核销状态为【未核销、部分核销】");
                return;
            }
            PaymentOrderBatchParams args = new PaymentOrderBatchParams();
            args.Type = 1;
            args.ObjectType = rows.First().GetData("object_type");
            args.OrderIds = ids;
            DoModal<PaymentOrderBatchWindow, PaymentOrderBatchParams>(null, args);
        }

        /// <summary>
        /// Returns true, after showing an alert, when nothing is selected or when the selected rows
        /// differ in src_order_type or object_type. For example, rows with src_order_type 1, 1 and
        /// 3 give two distinct values and are rejected. Callers stop when it returns true.
        /// </summary>
        private bool MissVerifyCondition(List<Element> rows)
        {
            if (rows == null || rows.Count == 0)
            {
                Alert("请选择单据");
                return true;
            }
            //判断业务类型是否一致
            var distinctOrderType = rows.Select(it => it.GetData("src_order_type").ToInteger()).Distinct();
            if (distinctOrderType.Count() > 1)
            {
                Alert("业务类型不一致");
                return true;
            }
            //判断对象类型是否一致
            var distinctObjectType = rows.Select(it => it.GetData("object_type").ToInteger()).Distinct();
            if (distinctObjectType.Count() > 1)
            {
                Alert("对象类型不一致");
                return true;
            }
            return false;
        }

        [Click("#btn_flag")]
        void OnClickFlag()
        {
            // Flags can be edited in the modal, so the flag dropdown is reloaded after it closes.
            DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.ACCOUNT_CURRENT);
            //重新刷新标记列表
            Q("#account_current_flag").DbRefresh();
        }

        [SelectChanged("[qp=object_type]")]
        void OnObjectTypeChanged(Element e)
        {
            // Exactly one filter container is shown per branch: object_name for customer and for
            // the fallback, provider_id for provider, object_src_name for logistics, and
            // employee_id for employee. The customer branch sets STATE_DISABLED on object_src_no
            // and object_name. The other branches clear it on object_src_no, and the fallback
            // clears it on object_name too.
            if (e.IntegerValue == ObjectTypeConst.CUSTOMER)
            {
                this.QP("object_src_no").SetState(STATE_DISABLED, 0);
                this.QP("object_name").SetState(STATE_DISABLED, 0);
                this.QP("employee_id").Parent.SetStyleAttr("display", "none");
                this.QP("provider_id").Parent.SetStyleAttr("display", "none");
                this.QP("object_src_name").Parent.SetStyleAttr("display", "none");
                this.QP("object_name").Parent.SetStyleAttr("display", "block");
            }
            else if (e.IntegerValue == ObjectTypeConst.PROVIDER)
            {
                this.QP("object_src_no").SetState(0, STATE_DISABLED);
                this.QP("employee_id").Parent.SetStyleAttr("display", "none");
                this.QP("object_name").Parent.SetStyleAttr("display", "none");
                this.QP("object_src_name").Parent.SetStyleAttr("display", "none");
                this.QP("provider_id").Parent.SetStyleAttr("display", "block");
            }
            else if (e.IntegerValue == ObjectTypeConst.LOGISTICS)
            {
                this.QP("object_src_no").SetState(0, STATE_DISABLED);
                this.QP("employee_id").Parent.SetStyleAttr("display", "none");
                this.QP("object_name").Parent.SetStyleAttr("display", "none");
                this.QP("provider_id").Parent.SetStyleAttr("display", "none");
                this.QP("object_src_name").Parent.SetStyleAttr("display", "block");
            }
            else if (e.IntegerValue == ObjectTypeConst.EMPLOYEE)
            {
                this.QP("object_src_no").SetState(0, STATE_DISABLED);
                this.QP("object_src_name").Parent.SetStyleAttr("display", "none");
                this.QP("object_name").Parent.SetStyleAttr("display", "none");
                this.QP("provider_id").Parent.SetStyleAttr("display", "none");
                this.QP("employee_id").Parent.SetStyleAttr("display", "block");
            }
            else
            {
                this.QP("object_src_no").SetState(0, STATE_DISABLED);
                this.QP("object_name").SetState(0, STATE_DISABLED);
                this.QP("employee_id").Parent.SetStyleAttr("display", "none");
                this.QP("provider_id").Parent.SetStyleAttr("display", "none");
                this.QP("object_src_name").Parent.SetStyleAttr("display", "none");
                this.QP("object_name").Parent.SetStyleAttr("display", "block");
            }
        }

        [SelectChanged("[qp=current_type]")]
        void OnCurrentTypeChange(Element e)
        {
            // ChangeSrcOrderType resets src_order_type to -1, so the shop filter must then be
            // re-evaluated for that reset value.
            ChangeSrcOrderType(e.IntegerValue);
            OnSrcOrderTypeChange(Q("[qp=src_order_type]"));
        }

        [SelectChanged("[qp=src_order_type]")]
        void OnSrcOrderTypeChange(Element e)
        {
            int currentType = Q("[qp=current_type]").GetValue().ToInteger();
            // The shop filter is shown only for current_type 1 with source type 1 or 12. For
            // example, type 1 with source 12 shows it, while type 2 with source 1 hides it. In
            // both cases the shop is reset to -1 first.
            if (currentType == 1 && (e.IntegerValue == 1 || e.IntegerValue == 12))
            {
                Q("[qp=shop_id]").SetValue(-1);//置为全部
                Q("#shop_id").SetStyleAttr("display", "block");

            }
            else
            {
                Q("[qp=shop_id]").SetValue(-1);//置为全部
                Q("#shop_id").SetStyleAttr("display", "none");
            }
        }

        /// <summary>
        /// Resets the source type to -1, hides every option, then shows only the options with class
        /// "sot" plus the type, such as ".sot2" for type 2.
        /// </summary>
        private void ChangeSrcOrderType(int currentType)
        {
            var e = Q("[qp=src_order_type]");
            e.SetValue(-1);
            e.A("option").ForEach(element => { element.SetStyleAttr("display", "none"); });
            e.A(".sot" + currentType).ForEach(element => { element.SetStyleAttr("display", "block"); });
        }

        [Click("#btn_select_customer")]
        void OnAddCustomer()
        {
            // The chosen customer nick is written into object_src_name only when the modal returns
            // IDOK.
            CustomerSelectParams arg = new CustomerSelectParams();
            arg.fuzzy = false;
            if (DoModal<CustomerSelectWindow, CustomerSelectParams>(null, arg) != IDOK) return;
            this.QP("object_src_name").SetValue(arg.CustomerNick);
        }

        /// <summary>
        /// Runs on a row click and when the bottom tabs expand. The checked row is reloaded by id
        /// so the flag and tabs reflect fresh data.
        /// </summary>
        [ClickTR("#current_order_list")]
        [Expanded("#bottom_tabs")]
        void OnSelectOrder()
        {
            Element row = Q("#current_order_list > tr:checked");
            if (row == null) return;
            row.Bind("finance.CurrentAccount.queryOrderById", row.RecId());
            // A missing flag_id defaults to 0 in the flag dropdown.
            int accountCurrentFlag = row.GetData("flag_id", 0);
            Q("#account_current_flag").SetValue(accountCurrentFlag);
            this.BindTab("#bottom_tabs", OnBindTab, row.RecId());
        }

        private void OnBindTab(string name, Element el, int objectId)
        {
            // Only the verify_list tab is bound. Any other tab name is ignored.
            switch (name)
            {
                case "verify_list":
                    el.Q("#verify_list").DbBind("finance.CurrentAccount.getOrderVerifyList", objectId);
                    break;
            }
        }

        /// <summary>
        /// The action is refused when no row is selected, when current_type is 1, or when
        /// verify_status is 2. Otherwise the server must report at least one candidate before
        /// VerifyOrderWindow opens.
        /// </summary>
        [Command("#mnu_verify")]
        private void OnClickVerify()
        {
            Element row = Q("#current_order_list").SelectedRow();
            if (row == null)
            {
                Alert("请选择需核销的账单");
                return;
            }
            int currentType = row.GetData("current_type", 0);
            if (currentType == 1)
            {
                Alert("应收账单暂不支持核销功能");
                return;
            }
            if (row.GetData("verify_status", 0) == 2)
            {
                Alert("该账单已核销");
                return;
            }
            int orderType = row.GetData("src_order_type").ToInteger();
            bool isSameCurrentType = false;
            // IsSameCurrentType is true for source type 14, and for source type 10 unless
            // current_type is 4.
            if (row.GetData("src_order_type").ToInteger() == 14)
            {
                isSameCurrentType = true;
            }
            else if (row.GetData("src_order_type").ToInteger() == 10 && currentType != 4)
            {
                isSameCurrentType = true;
            }
            int objectId = row.GetData("object_id", 0);
            long count = DB.Call("finance.CurrentAccount.getUnverifyCount", row.RecId(), objectId, currentType, orderType).ToLong();
            if (count == 0)
            {
                Alert("无可核销" + (currentType == 3 ? "应收账单" : "应付账单"));
                return;
            }
            CurrentOrderParams arg = new CurrentOrderParams();
            arg.OrderId = row.RecId();
            arg.ObjectId = objectId;
            arg.ObjectName = row.Field("object_name").StringValue;
            arg.CurrentType = currentType;
            arg.UnverifyAmount = row.Field("unverify_amount").DecimalValue;
            arg.OrderType = orderType;
            arg.IsSameCurrentType = isSameCurrentType;
            // The grid is requeried only after a confirmed verification.
            if (DoModal<VerifyOrderWindow, CurrentOrderParams>(null, arg) != IDOK) return;
            OnSearch();
        }

        [Command("#mnu_unverify")]
        private void OnClickUnVerify()
        {
            Element row = Q("#current_order_list").SelectedRow();
            if (row == null)
            {
                Alert("请选择要操作的单据");
                return;
            }
            // Only verify_status 1 or 2 may be reversed, and only after the user confirms.
            if (row.GetData("verify_status", 0) != 2 && row.GetData("verify_status", 0) != 1)
            {
                Alert("单据不是部分核销/已核销状态");
                return;
            }
            if (!Confirm("确认对单据进行反核销处理吗"))
            {
                return;
            }
            DB.Call("finance.CurrentAccount.unverify", row.RecId());
            OnSearch();
        }

        [Click("[import_code='current_order_new'] button")]
        private void OnImportNew(Element e)
        {
            Q("[import_code='current_order_new']").Import(false);
        }
    }

    /// <summary>
    /// Inputs for VerifyOrderWindow, filled from the selected row in OnClickVerify.
    /// </summary>
    class CurrentOrderParams
    {
        /// <summary>
        /// 账单ID
        /// </summary>
        public int OrderId;

        /// <summary>
        /// 对象ID
        /// </summary>
        public int ObjectId;

        /// <summary>
        /// 单据类型
        /// </summary>
        public int OrderType;

        /// <summary>
        /// 对象名
        /// </summary>
        public string ObjectName;

        /// <summary>
        /// 账单类型
        /// </summary>
        public int CurrentType;

        /// <summary>
        /// 待核销金额
        /// </summary>
        public decimal UnverifyAmount;

        /// <summary>
        /// 是否相同账单类型
        /// </summary>
        public bool IsSameCurrentType;
    }
}
