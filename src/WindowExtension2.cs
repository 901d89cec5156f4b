/*
 * Dialog and report windows built on BaseWindow, each reading and writing elements of its HTML
 * view through Q selectors and sending the values to named database procedures via DB.Call, DB.Row
 * or DbPageBind. A logistics dialog for non-sales stockouts checks the company, the number and the
 * count before one addLogisticsOrder call. Report windows fill default date ranges and page-bind
 * their results. A rights-group picker gathers its checked rows, and a payment form checks its
 * fields before saving. The purchase settlement window draws charts in an embedded web control,
 * holding one pending row while a draw runs and using a one-second timer and a callback from the
 * page to draw it later.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control {
    /// <summary>
    /// Carried to StockOutMultiLogisticsWindow as args: autoLogisticNo lets an empty logistics
    /// number pass the checks, and autoSave makes OnLoad run the save path at once.
    /// </summary>
    internal class StockOutMultiLogisticsInfo {
        public int stockoutId;
        public int srcOrderType;
        public string srcOrderNo;
        public int logisticsID;
        public bool autoLogisticNo;
        public bool autoSave;
    }

    [Window(View = "stock/stock_out/stock_out_multi_logistics.html", Title = "非销售出库物流编辑", Style = Style.WS_OVERLAPPED, Width = 450, Height = 350)]
    internal class StockOutMultiLogisticsWindow : BaseWindow<StockOutMultiLogisticsInfo> {
        /// <summary>
        /// When the source order has this type, OnLoad binds the logistics select to a different
        /// option list before any value is set.
        /// </summary>
        private static int ORDER_TYPE_PURCHASE_RETURN = 14;

        private ErrorListWindow errorWin;

        /// <summary>
        /// The select is rebound first so that the later SetValue picks logisticsID from the right
        /// options. SelectChangeLogistics runs before that to reset the rule, number, weight and
        /// remark fields. With autoSave, a failed check only shows an alert and the dialog stays
        /// open.
        /// </summary>
        protected override void OnLoad() {
            if (args.srcOrderType == ORDER_TYPE_PURCHASE_RETURN) {
                Q("#logistics_id").DbBindSelect("setting.Logistics.purchaseAll");
            }

            SelectChangeLogistics();
            Q("#logistics_id").SetValue(args.logisticsID);

            if (args.autoSave) {
                OnClickBtnSave();
            }
        }

        protected override void OnUnload() {
            if (errorWin != null) {
                errorWin.EndDialog();
            }
        }

        [SelectChanged("#logistics_id")]
        private void SelectChangeLogistics() {
            OnEditValueChange();
            // -1 is the same rule value that OnEditValueChange forces when count is 1 or less.
            Q("#rule").SetValue(-1);
            Q("#logistics_no").Clear();
            Q("#weight").Clear();
            Q("#remark").Clear();
        }

        [Click("#btn_ok")]
        private void OnClickBtnSave() {
            if (GenerateLogisticsMultiNO()) {
                EndDialog(IDOK);
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure with an alert and false: company above
        /// 0, number present unless auto-numbered, count at most 1000. Count 1000 passes and 1001
        /// is refused. Zero or negative counts are not refused here. The weight is read only after
        /// all checks pass, and the result of the procedure call is not examined.
        /// </summary>
        private bool GenerateLogisticsMultiNO() {
            int logisticsID = Q("#logistics_id").IntegerValue;
            if (logisticsID <= 0) {
                Alert("请选择物流公司");
                return false;
            }

            string logisticsNo = Q("#logistics_no").StringValue;
            if (!args.autoLogisticNo && String.IsNullOrEmpty(logisticsNo)) {
                Alert("请填写物流单号");
                return false;
            }

            int count = Q("#count").IntegerValue;
            int rule = Q("#rule").IntegerValue;
            int autoIncVal = Q("#auto_inc_val").IntegerValue;
            string remark = Q("#remark").StringValue;

            if (count > 1000) {
                Alert("一次生成不得超过1000单");
                return false;
            }

            decimal weight = Q("#weight").DecimalValue;
            DB.Call("wms.stockout.Pack.addLogisticsOrder", args.stockoutId, logisticsID, weight, logisticsNo, count, rule, autoIncVal, remark);
            return true;
        }

        [EditValueChanged("#count")]
        private void OnEditValueChange() {
            // With count at most 1, the rule row is disabled and the rule is forced to -1, so a
            // single order never sends a numbering rule. A larger count uses the two-argument
            // SetState form with STATE_DISABLED second, which the file also uses elsewhere to make
            // a field editable again.
            int count = Q("#count").IntegerValue;
            if (count <= 1) {
                Q("#div_rule").SetState(STATE_DISABLED);
                Q("#rule").SetValue(-1);
                Q("#rule").SetState(STATE_DISABLED);
            } else {
                Q("#div_rule").SetState(0, STATE_DISABLED);
                Q("#rule").SetState(0, STATE_DISABLED);
            }
        }

        [Click("#btn_use_src_order_remark")]
        private void OnUseSrcOrderRemark() {
            // The remark is looked up by srcOrderType and srcOrderNo, not by stockoutId.
            // stockoutId 0 only blocks the action. After confirmation the fetched text replaces
            // whatever is in #remark.
            if (args.stockoutId == 0) {
                Alert("请选择出库单");
                return;
            }

            if (!Confirm("确定引用原单据备注?")) {
                return;
            }

            string remark = (string)DB.Call("wms.stockout.Pack.getSrcOrderRemark", args.srcOrderType, args.srcOrderNo);
            Q("#remark").SetValue(remark);
        }
    }

    [Window(Title = "平台货品销售统计表", View = "statistic/sta_sell/api_goods_sell.html",
        Style = Style.WS_OVERLAPPED, Width = 960, Height = 640)]
    class StatApiGoodsWindow : BaseWindow<object> {
        /// <summary>
        /// The default range runs from 30 days before Session.Now to today, both dates in
        /// yyyy-MM-dd form, and each date is also stored in the defval attribute.
        /// </summary>
        protected override void OnLoad() {
            //加载默认查询值
            DateTime now = Session.Now;
            String defStartDate = now.AddDays(-30).ToString("yyyy-MM-dd");
            String defEndDate = now.ToString("yyyy-MM-dd");
            Q("#start_date").SetValue(defStartDate).SetAttr("defval", defStartDate);
            Q("#end_date").SetValue(defEndDate).SetAttr("defval", defEndDate);

            //最近一次统计数据的时间
            DateTime lastTime = ModelUtils.FromZalnozaTimestamp(DB.Cfg.Get("refresh_stat_operator_analyze_time", 0));
            Q("#span_time").SetValue(lastTime.ToString("yyyy-MM-dd HH:mm:ss"));

            // The first search is queued on a 10-unit timeout, so it runs after OnLoad has
            // returned rather than inside it.
            Window.SetTimeout(() => OnClickSearch(), 10);
        }

        [Click("#btn_search")]
        private void OnClickSearch() {
            using (DB.Protect(true, 180 * 1000)) {
                var queryParams = this.ToQueryParam(".flat_bar", "[qp]");
                // A missing or zero type uses the plain statSalesApiGoods query. Any other value
                // uses the pay-time query.
                var type = queryParams.GetValue("type", 0).ToInteger();
                if (type == 0) {
                    Q("#goods_sell_list").DbPageBind("statistic.StatSalesStatistic.statSalesApiGoods", queryParams);
                } else {
                    Q("#goods_sell_list").DbPageBind("statistic.StatSalesStatistic.statSalesApiGoodsForPayTime", queryParams);
                }
            }
        }

    }

    [Window(View = "finance/cost/stock_cost_change.html", Style = Style.WS_OVERLAPPED, Title = "存货成本变化", Width = 900, Height = 600)]
    class StockCostChangeMgrWindow : BaseWindow<object> {
        private bool isMulWarehouseCost; //使用多仓模式计算成本

        /// <summary>
        /// These three lists feed the #src_order_type filter in ChangeType: stockin for search type
        /// 1, stockout for 2 and record for 3.
        /// </summary>
        private OptionList stockin = new OptionList {
            { 0, "全部", "" },
            { 2, "调拨单", "" },
            { 4, "盘点单", "" },
            { 5, "生产单", "" },
            { 6, "生产成品入库单", "" },
            { 8, "正残转换单", "" },
            { 10, "采购单", "" },
            { 14, "采购退货", "" },
            { 12, "销售退货", "" },
            { 20, "其它入库", "" },
            { 23, "入库调整单", "" }
        };

        private OptionList stockout = new OptionList {
            { 0, "全部", "" },
            { 1, "销售订单", "" },
            { 2, "调拨单", "" },
            { 5, "生产单", "" },
            { 8, "正残转换单", "" },
            { 12, "销售退货", "" },
            { 21, "其它出库", "" },
            { 24, "出库调整单", "" }
        };

        private OptionList record = new OptionList {
            { 0, "全部", "" },
            { 10, "采购单", "" }
        };

        protected override void OnLoad() {
            isMulWarehouseCost = DB.Cfg.Get("fa_calculate_cost_by_multiple_warehouse").ToBool();

            //加载默认值
            DateTime currentTime = Session.Now;
            // AddDays(1 - Day) moves back to day 1 of the month. On the 17th, for example, it adds
            // -16.
            String defStartDate = currentTime.AddDays(1 - currentTime.Day).ToString("yyyy-MM-dd"); //默认取当月第一天
            Q("#start_date").SetValue(defStartDate).SetAttr("defval", defStartDate);
            String defEndDate = currentTime.ToString("yyyy-MM-dd");
            Q("#end_date").SetValue(defEndDate).SetAttr("defval", defEndDate);
            ChangeType(Q("#search_type"));

            if (!isMulWarehouseCost) {
                Q("#warehouse_list").SetStyleAttr("display", "none");
            }

            // This attach is issued after ChangeType, so the change-detail procedure is attached
            // last whatever search type the view starts with.
            Q("#stock_cost_change").Xcall("attach", "finance.StockCost.queryStockCostChangeDetail");
        }

        [Click("#btn_search")]
        private void OnClickSearch() {

            var queryParams = this.ToQueryParam(".flat_bar", "[qp]");

            // In single-warehouse mode the warehouse selector is hidden, so the query is pinned to
            // warehouse_id "0".
            if (!isMulWarehouseCost) {
                queryParams.Add("warehouse_id", "0");
            }

            // The indexer requires start_date and end_date to be present in the query parameters.
            // The all-zero date means no bound, so the key is dropped instead of being sent.
            if (queryParams["start_date"].Equals("0000-00-00")) {
                queryParams.Remove("start_date");
            }

            //结束日期
            if (queryParams["end_date"].Equals("0000-00-00")) {
                queryParams.Remove("end_date");
            }

            SearchImpl(queryParams);
        }

        /// <summary>
        /// Reads the search type from the element, not from queryParams. 0 uses the change-detail
        /// query, and any other value, including -1, uses the in/out query.
        /// </summary>
        private void SearchImpl(Dictionary<string, object> queryParams) {
            int searchType = Q("#search_type").IntegerValue;
            if (searchType == 0) {
                Q("#stock_cost_change").DbPageBind("finance.StockCost.queryStockCostChangeDetail", queryParams);
            } else { //入库&出库
                Q("#stock_cost_change").DbPageBind("finance.StockCost.queryStockCostInOutDetail", queryParams);
            }
        }

        [SelectChanged("#search_type")]
        private void ChangeType(Element e) {
            switch (e.IntegerValue) {
                case -1:
                    Q("#stock_cost_change").Xcall("attach", "finance.StockCost.queryStockCostInOutDetail");
                    this.QP("src_order_type").Parent.SetStyleAttr("display", "none");
                    break;
                case 0:
                    Q("#stock_cost_change").Xcall("attach", "finance.StockCost.queryStockCostChangeDetail");
                    this.QP("src_order_type").Parent.SetStyleAttr("display", "none");
                    break;
                case 1:
                    Q("#stock_cost_change").Xcall("attach", "finance.StockCost.queryStockCostInOutDetail");
                    this.QP("src_order_type").Parent.SetStyleAttr("display", "block");
                    this.QP("src_order_type").FillOptions(stockin);
                    break;
                case 2:
                    Q("#stock_cost_change").Xcall("attach", "finance.StockCost.queryStockCostInOutDetail");
                    this.QP("src_order_type").Parent.SetStyleAttr("display", "block");
                    this.QP("src_order_type").FillOptions(stockout);
                    break;
                case 3:
                    Q("#stock_cost_change").Xcall("attach", "finance.StockCost.queryStockCostInOutDetail");
                    this.QP("src_order_type").Parent.SetStyleAttr("display", "block");
                    this.QP("src_order_type").FillOptions(record);
                    break;
                default:
                    Q("#stock_cost_change").Xcall("attach", "finance.StockCost.queryStockCostChangeDetail");
                    this.QP("src_order_type").Parent.SetStyleAttr("display", "none");
                    break;
            }
        }

        /// <summary>
        /// Copies each incoming key into the element marked [qp=key], skipping keys with no
        /// element, then searches with the same dictionary. It therefore skips the warehouse
        /// pinning and the removal of all-zero dates that OnClickSearch applies. A null param does
        /// nothing.
        /// </summary>
        public override void webExcMethod(Dictionary<string, object> param) {
            if (param == null) {
                return;
            }
            foreach (var v in param) {
                String key = v.Key;
                Element rt = Q(String.Format("[qp={0}]", key));
                if (rt == null) {
                    continue;
                }

                rt.SetValue(v.Value);
            }

            SearchImpl(param);
        }
    }

    [Window(View = "setting/safety/right_group_select.html", Title = "批量设置权限组", Style = Style.WS_OVERLAPPED, Width = 600, Height = 400, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class RightsGroupSelectWindow : BaseWindow<List<int>> {
        protected override void OnLoad() {

        }

        [Click("#btn_save")]
        private void OnClickSave() {
            // 角色类型 0修改员工角色 1添加角色
            SaveGroup(0);
        }

        [Click("#btn_chg_group")]
        private void OnClickAddGroup() {
            // 角色类型 0修改员工角色 1添加角色
            SaveGroup(1);
        }

        /// <summary>
        /// Children 0 and 1 of the list are skipped. Each later row whose widget is true adds its
        /// RecId. An empty selection alerts and keeps the dialog open. Otherwise args, the chosen
        /// ids and type are sent in one call, and the dialog closes with IDOK.
        /// </summary>
        private void SaveGroup(int type) {
            var list = Q("#rights_group_list");
            int count = list.ChildrenCount;
            var groupList = new List<int>();
            for (int i = 2; i < count; ++i) {
                var widget = list.Child(i).Q("widget");
                if (!widget.BoolValue) {
                    continue;
                }
                groupList.Add(list.Child(i).RecId());
            }

            if (groupList.Count == 0) {
                this.Alert("请选择权限组");
                return;
            }

            DB.Call("setting.EmployeeRights.batchChangeGroup", args, groupList, type);
            this.EndDialog(IDOK);
        }
    }

    [Window(View = "finance/payment/payment_other_order.html", Title = "其他收付款开单", Style = Style.WS_CHILD, Width = 360, Height = 400)]
    public class PaymentOtherOrderWindow : BaseWindow<PaymentOrderParams> {
        /// <summary>
        /// orderId stays 0 for a new order and is set only when an existing one is loaded. It is
        /// sent as rec_id. objectId holds the chosen counterpart, and 0 means none.
        /// </summary>
        private int orderId;
        private int objectId;

        protected override void OnLoad() {
            // Type 3 selects the receipt title and wording, here and in the save alerts. Any other
            // value selects the payment ones.
            if (args.Type == 3) {
                SetTitle("其他收款单");
            } else {
                SetTitle("其他付款单");
            }
            // When editing, the stored row fills the form, and the object type is locked. The
            // selector and reset buttons are hidden, so the saved counterpart cannot be replaced.
            if (args.OrderId > 0) {
                var row = DB.Row("finance.Payment.get", args.OrderId);
                Q("#payment_other_order").Bind(row);
                objectId = row.GetValue("object_id", 0).ToInteger();
                orderId = args.OrderId;

                Q("widget[field='object_type']").SetState(STATE_DISABLED, 0);
                Q("#btn_sel_object").SetStyleAttr("display", "none");
                Q("edit[field='object_name']").SetStyleAttr("width", "12em");
                Q("#btn_reset").SetStyleAttr("display", "none");
            }

            Q("widget[field='type']").Value = args.Type;
            // The name box starts disabled. OnTypeChange makes it editable only for object types 7
            // and above.
            Q("edit[field='object_name']").SetState(STATE_DISABLED, 0);
        }

        [SelectChanged("widget[field='object_type']")]
        private void OnTypeChange(Element e) {
            //当类型切换时，清空往来对象ID和往来对象名称
            objectId = 0;
            var type = e.IntegerValue;
            Q("edit[field='object_name']").Clear();
            // Types below 7 pick a counterpart through CurrentObjectMapWindow and keep the name
            // read-only.
            if (type < 7) { //选择往来对象
                Q("#btn_sel_object").SetStyleAttr("display", "block");
                Q("edit[field='object_name']").SetStyleAttr("width", "8em").SetState(STATE_DISABLED, 0);
            } else { //切换为其他时
                Q("#btn_sel_object").SetStyleAttr("display", "none");
                Q("edit[field='object_name']").SetStyleAttr("width", "12em").SetState(0, STATE_DISABLED);
            }
        }

        [Click("#btn_sel_object")]
        private void OnSelectCurrentObject() {
            var type = Q("widget[field='object_type']").IntegerValue;
            var op = new CurrentObjectMapParams {
                ObjectType = type
            };

            // On cancel, objectId and the displayed name keep their previous values.
            if (DoModal<CurrentObjectMapWindow, CurrentObjectMapParams>(null, op) != IDOK) {
                return;
            }

            objectId = op.CurrentObjectId;
            Q("edit[field='object_name']").Value = op.CurrentObjectName;
        }

        [Click("#btn_save")]
        private void OnClickSave() {
            SaveSettleOrder(0);
        }

        [Click("#btn_submit")] //提交
        private void OnClickSubmit() {
            SaveSettleOrder(1);
        }
        [Click("#btn_check")]
        private void OnClickCheck() {
            SaveSettleOrder(2);
        }

        private void SaveSettleOrder(int submitType) {
            // Only fields without not_update or not_insert are collected, so the remark field is
            // left out.
            var WidgetInput = Q("#payment_other_order").Inputs("[field]:not([not_update]):not([not_insert])"); //不包括备注

            // Only object type 7 may be saved without a picked counterpart. The name check that
            // follows then requires a typed name.
            if (objectId == 0 && WidgetInput["object_type"].ToInteger() != 7) {
                Alert("请选择往来对象");
                return;
            }

            if (WidgetInput["object_name"].ToString().Equals("")) {
                Alert("往来名称不能为空");
                return;
            }

            if (WidgetInput["amount"].ToDecimal() <= 0) {
                Alert("请填写" + (args.Type == 3 ? "其他收款" : "其他付款") + "金额");
                return;
            }

            if (WidgetInput["account_id"].ToInteger() == 0) {
                Alert("请选择" + (args.Type == 3 ? "其他收款" : "其他付款") + "帐户");
                return;
            }

            // object_name and object_type are taken out of the dictionary. The name travels as its
            // own argument instead, and it is blanked when an object was picked. For example, a
            // picked object sends its id and an empty name, while type 7 with a typed name sends
            // id 0 and that name.
            WidgetInput["rec_id"] = orderId;
            WidgetInput["object_id"] = objectId;

            String objectName = WidgetInput["object_name"].ToString();
            WidgetInput.Remove("object_name");
            WidgetInput.Remove("object_type");

            //选择往来对象场景下，object_name字段保存为空字符串
            if (objectId != 0) {
                objectName = string.Empty;
            }

            // submitType is 0 from Save, 1 from Submit and 2 from Check.
            DB.Call("finance.Payment.saveOtherPaymentOrder", WidgetInput, submitType, objectName);
            Alert("保存成功");
            EndDialog(IDOK);
        }
    }
    #region 采购结算汇总账

    [Window(Title = "采购结算汇总账", View = "statistic/sta_purchase/purchase_settle_collect.html",
         Style = Style.WS_OVERLAPPED, Width = 960, Height = 640)]
    class PurchaseSettleCollectWindow : BaseWindow<object> {
        #region attach stat rank sales - 自动绘图相关
        /// <summary>
        /// A row that waits to be charted while a draw is running. Only the latest one is kept.
        /// </summary>
        private Element nextSpec; //下一次需绘图的商品
        private int timeId; //计时器ID
        /// <summary>
        /// False from the moment a navigation starts until the page callback from GetExternal runs.
        /// </summary>
        private bool isOver = true; //绘图是否完成
        /// <summary>
        /// The same dictionary that was last page-bound. addCharts writes spec_id into it, and it
        /// stays null until the first search.
        /// </summary>
        private Dictionary<string, object> chartParams; //绘图数据
        #endregion

        protected override void OnLoad() {
            //加载默认查询值
            DateTime now = Session.Now;
            // Both start and end default to today.
            String defStartDate = now.ToString("yyyy-MM-dd");
            String defEndDate = now.ToString("yyyy-MM-dd");
            Q("#start_date").SetValue(defStartDate).SetAttr("defval", defStartDate);
            Q("#end_date").SetValue(defEndDate).SetAttr("defval", defEndDate);

            Q("#goods_sell_list").Xcall("attach", "statistic.PurchaseStatistic.purchaseSettleCollectBySpec");
            if (DB.Cfg.Get("fa_calculate_cost_by_multiple_warehouse", false)) {
                Q("#warehouse_search").SetStyleAttr("display", "block");
            } else {
                Q("#warehouse_search").SetStyleAttr("display", "none");
            }

            // Every 1000 units the timer draws the pending row, but only when chart drawing is
            // active, a row is pending and the previous draw has finished.
            timeId = Window.SetInterval(() => {
                if (Q("#table_chart").GetState(STATE_CHECKED) || nextSpec == null) {
                    return;
                }

                if (!isOver) {
                    return;
                }

                addCharts(nextSpec);
            }, 1000);
        }

        protected override void OnUnload() {
            Window.ClearTimer(timeId);
        }

        [Click("#btn_search")]
        private void OnClickSearch() {
            using (DB.Protect(true, 180 * 1000)) {
                var queryParams = this.ToQueryParam(".flat_bar", "[qp]");
                // chartParams holds this dictionary itself, so later chart requests reuse these
                // filters along with the spec_id added to it.
                chartParams = queryParams;
                Q("#goods_sell_list").DbPageBind("statistic.PurchaseStatistic.purchaseSettleCollectBySpec", queryParams);
            }
        }

        [ClickTR("#goods_sell_list")]
        private void OnClickList() {
            // While #table_chart is checked no chart is drawn, either from here, the timer or the
            // switch handler.
            if (Q("#table_chart").GetState(STATE_CHECKED)) {
                return;
            }

            var target = Q("#goods_sell_list > tr:checked");
            if (target == null) {
                return;
            }

            addCharts(target);
        }

        [Click("#table_chart")]
        private void OnSwitchChartTable(Element tableChart) {
            if (Q("#table_chart").GetState(STATE_CHECKED)) {
                return;
            }

            // With no checked row, the first non-header row is checked and charted. If the list
            // has no such row, addCharts gets null and requests spec_id 0.
            var target = Q("#goods_sell_list > tr:checked");
            if (target == null) {
                target = Q("#goods_sell_list > tr:not(.header)");
                if (target != null) {
                    target.SetState(STATE_CHECKED);
                }
            }

            addCharts(target);
        }

        /// <summary>
        /// Does nothing before the first search. During a draw it only records tr in nextSpec,
        /// replacing any earlier pending row. Otherwise it clears the pending row, marks the draw
        /// as busy and navigates the web control to the rank page with the filters plus spec_id.
        /// </summary>
        private void addCharts(Element tr) {
            if (chartParams == null) {
                return;
            }

            if (!isOver) {
                nextSpec = tr;
                return;
            }

            nextSpec = null;

            int spec_id = 0;
            if (tr != null) {
                spec_id = tr.RecId();
            }
            isOver = false;

            dynamic web = AxCtrl("#web_ctrl");
            chartParams["spec_id"] = spec_id;
            web.Navigate(ControlUtils.GetInternalUrl("/stat/purchase/purchase_settle_rank", chartParams, true));
        }

        /// <summary>
        /// isOver becomes true again only through this callback. If it never runs, pending rows
        /// stay in nextSpec and are never drawn.
        /// </summary>
        protected override Object GetExternal() {
            return new StaSpecSalesRankObj(() => {
                isOver = true;
            });
        }
    }
    #endregion
}
