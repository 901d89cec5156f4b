/*
 * Settings, stock and sales-history windows, each driven by its load handler and by UI event
 * attributes. The two remark template editors load a text from DB.Cfg, append a "{.name.}"
 * placeholder for each clicked option and write the text back on save. The position stock window
 * keeps a query mode in LDB.Cfg that picks between two paged queries, refills the warehouse, zone
 * and sub-zone selects in turn, and runs a batch move that creates a move order, opens it and
 * deletes it if that dialog is not confirmed. The history windows page through stockouts, fill the
 * bottom tabs for the checked row through BindTab, and put masked buyer fields through a
 * decrypt-settings step. The restock window lists goods needing supply by zone or by position and
 * remembers the zone chosen for each warehouse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control {
	/// <summary>
	/// 退款备注回传模板编辑
	/// </summary>
	[WindowAttribute(View = "setting/strategy/refund_remark_template_edit.html", Title = "备注回传模板-编辑", Style = Style.WS_CAPTION | Style.WS_THICKFRAME,Width = 640, Height = 320)]
	public class RefundRemarkTemplateEditWindow : BaseWindow<object>{

		/// <summary>
		/// 缺省构造
		/// </summary>
		public RefundRemarkTemplateEditWindow(){

		}

		/// <summary>
		/// 加载完成事件
		/// </summary>
		protected override void OnLoad() {
            // 加载已保存的内容
            string remark = DB.Cfg.Get("smart_stockin_remark_upload_content");
            // Edits start from the template saved under this config key.
            Q("[field='content']").SetValue(remark, true);
		}

        /// <summary>
        /// 点击选项
        /// </summary>
        /// <param name="e"></param>
        /// <param name="evt"></param>
        [Click("#options")]
        private void OnClickOptions(Element e, BehaviorArguments evt) {
            string value = string.Empty;
            // The handler sits on the #options container, so evt.Target is the element actually
            // clicked inside it.
            Element option = evt.Target;
            string optionText = option.GetText();
            // A click on the container itself, not on an option, adds nothing.
            if (option.Attr("id") == "options")
                return;
            var content = Q("[field='content']").GetValue();
            // The option text is wrapped as a placeholder and always appended at the end; for
            // example, content "Refund " and option text "amount" give "Refund {.amount.}".
            value = content + "{." + optionText + ".}";
            Q("[field='content']").SetValue(value, true);
        }

        /// <summary>
        /// 点击保存
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSave() {
            try {
                object content =  Q("[field='content']").Value;
                // If writing the config throws a DbException, the success alert and EndDialog are
                // skipped and the dialog stays open to show the error.
                DB.Cfg["smart_stockin_remark_upload_content"] = Q("[field='content']").Value;
                Alert("保存成功", false, "示例仓储管理系统");
                // Closing with IDOK lets the caller tell that the template was saved.
                EndDialog(IDOK);
            }
            catch (DbException ex) {
                ShowException(ex, "保存失败");
            }

        }

    }
    /// <summary>
	/// 未退货退款备注回传模板编辑
	/// </summary>
    [WindowAttribute(View = "setting/strategy/refund_not_return_remark_template_edit.html", Title = "备注回传模板-编辑", Style = Style.WS_CAPTION | Style.WS_THICKFRAME, Width = 640, Height = 320)]
    public class RefundNotReturnRemarkTemplateEditWindow : BaseWindow<object>{

        /// <summary>
        /// 缺省构造
        /// </summary>
        public RefundNotReturnRemarkTemplateEditWindow(){

        }

        /// <summary>
        /// 加载完成事件
        /// </summary>
        protected override void OnLoad() {
            // 加载已保存的内容
            string remark = DB.Cfg.Get("refund_not_return_remark_upload_content");
            // Loads from a different config key than the refund editor; the other steps are the
            // same.
            Q("[field='content']").SetValue(remark, true);
        }

        /// <summary>
        /// 点击选项
        /// </summary>
        /// <param name="e"></param>
        /// <param name="evt"></param>
        [Click("#options")]
        private void OnClickOptions(Element e, BehaviorArguments evt) {
            string value = string.Empty;
            Element option = evt.Target;
            string optionText = option.GetText();
            // As in the refund editor, a click on the #options container itself is ignored and
            // only a clicked option appends a placeholder.
            if (option.Attr("id") == "options")
                return;
            var content = Q("[field='content']").GetValue();
            value = content + "{." + optionText + ".}";
            Q("[field='content']").SetValue(value, true);
        }

        /// <summary>
        /// 点击保存
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSave() {
            try {
                object content =  Q("[field='content']").Value;
                // A DbException here keeps the dialog open, the same way as in the refund editor.
                DB.Cfg["refund_not_return_remark_upload_content"] = Q("[field='content']").Value;
                Alert("保存成功", false, "示例仓储管理系统");
                EndDialog(IDOK);
            }
            catch (DbException ex) {
                ShowException(ex, "保存失败");
            }

        }

    }
    /// <summary>
    /// 库存日志窗口
    /// </summary>
    [WindowAttribute(View = "stock/stock_query/stock_spec_position_log.html", Title = "货位库存日志",
        Style = Style.WS_CAPTION | Style.WS_THICKFRAME,
         Width = 1200, Height = 600)]
    public class StockPositionQueryLogWindow : BaseWindow<int> {
        /// <summary>
        /// 缺省构造
        /// </summary>
        public StockPositionQueryLogWindow() : base() {

        }

        /// <summary>
        /// 加载完成事件
        /// </summary>
        protected override void OnLoad() {
            // Queries as soon as the window loads, using the int the opener passed in.
            this.OnClickSearch();
        }

        /// <summary>
        /// 点击查询
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch() {
            // this.args is the only query parameter; StockPositionQueryWindow passes the record id
            // of the checked row.
            Q("#stock_spec_position_log_list").DbPageBind("wms.StockSpec.getPositionLogAdapter", this.args);
        }
    }
    /// <summary>
	/// 货位列表窗口
	/// </summary>
    [WindowAttribute(View = "stock/stock_query/stock_position_query.html", Title = "货位库存管理",
        Style = Style.WS_CAPTION | Style.WS_THICKFRAME ,
        Width = 1024, Height = 768)]
    class StockPositionQueryWindow : BaseWindow<object> {

        #region 变量定义

        /// <summary>
        /// Set from the warehouse select each time OnWarehouseChange runs.
        /// </summary>
        private int warehouseId;
        /// <summary>
        /// Query mode: 1 uses queryDetail, and 0 or any other value uses queryPosition; it is
        /// stored under stock_position_query_type_config.
        /// </summary>
        private int type;

        /// <summary>
        /// Bound to the #stock_spec_list element through the Bind attribute; all main-list queries
        /// and the refresh go through it.
        /// </summary>
        [Bind("#stock_spec_list")]
        Element stockSpecList;
        /// <summary>
        /// When false, a double-click on a row opens no log window.
        /// </summary>
        bool stockSpecPositionLog;
        /// <summary>
        /// Row limit passed to the sub-zone select; it stays 100 until OnLoad reads the configured
        /// value.
        /// </summary>
        int subZoneLoadNum = 100;
        #endregion

        /// <summary>
        /// 缺省构造
        /// </summary>
        public StockPositionQueryWindow() : base() {

        }

        /// <summary>
        /// 加载
        /// </summary>
        protected override void OnLoad() {
            // The mode comes from LDB.Cfg and defaults to 0, while the two settings below come
            // from DB.Cfg.
            this.type = LDB.Cfg.Get("stock_position_query_type_config", 0);
            // Copies the text of the option whose mode attribute matches; type 1, for example,
            // selects option[mode=1].
            Q("#btn_query_type").SetText(Q(string.Format("#opt_query_mode>option[mode={0}]", type)).GetText(), true);
            // Batch move is disabled in mode 1 and enabled otherwise; OnClickQueryMode repeats
            // this rule, so both places must change together.
            if(type == 1) {
                Q("#mnu_stock_batch_move").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
            }else {
                Q("#mnu_stock_batch_move").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
            }
            stockSpecPositionLog = DB.Cfg.Get("sys_stock_spec_position_log", false);
            this.subZoneLoadNum = DB.Cfg.Get("stock_position_query_sub_zone_limit_num", 100).ToInteger();
            // The position-number filter is cleared every time the window opens.
            Q("[qp=position_no]").SetValue(string.Empty, true);
            // OnWarehouseChange binds zones and sub-zones and searches; OnZoneChange then binds
            // the sub-zones again for the zone now selected.
            this.OnWarehouseChange();
            this.OnZoneChange();
        }
        /// <summary>
        /// 双击货品列表
        /// </summary>
        [DblClickTR("#stock_spec_list")]
        private void OnDbClickGoodsList() {
            // The log opens only when position logging is enabled and the mode is not 1.
            if (!stockSpecPositionLog || type == 1)
                return;
            // The checked row's RecId becomes the int argument of the log window.
            var specNo = Q("#stock_spec_list > tr:checked").RecId();
            this.DoModal<StockPositionQueryLogWindow, int>(null, specNo);
        }

        /// <summary>
        /// 点击查询方式
        /// </summary>
        [MouseClick("#opt_query_mode>option")]
        private void OnClickQueryMode(Element e) {
            // The clicked option's mode attribute, or 0 when the attribute is missing.
            this.type = e.AttrInt("mode", 0);
            // Saved right away, so the next OnLoad restores this mode.
            LDB.Cfg["stock_position_query_type_config"] = this.type;
            Q("#btn_query_type").SetText(e.GetText(), true);
            if (type == 1) {
                Q("#mnu_stock_batch_move").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
            }
            else {
                Q("#mnu_stock_batch_move").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
            }
            OnClickSearch();
        }
        /// <summary>
        /// 卸载
        /// </summary>
        protected override void OnUnload() {
        }

        /// <summary>
        /// 仓库发生变更
        /// </summary>
        [SelectChanged("#warehouse_list")]
        private void OnWarehouseChange() {
            this.warehouseId = Q("#warehouse_list").IntegerValue;
            Q("#zone_list").DbBindSelect("setting.WarehousePosition.getZoneList", this.warehouseId);
            // Uses whatever value the zone select holds after it was just refilled.
            Q("#sub_zone_list").DbBindSelect("setting.WarehousePosition.getSubZoneList", Q("#zone_list").GetValue(), subZoneLoadNum);
            OnClickSearch();
        }
        /// <summary>
        /// 发生货位改变
        /// </summary>
        [SelectChanged("#zone_list")]
        private void OnZoneChange() {
            var zoneId = Q("#zone_list").IntegerValue;
            // A zone change refills the sub-zones only; it does not start a search.
            Q("#sub_zone_list").DbBindSelect("setting.WarehousePosition.getSubZoneList", zoneId, subZoneLoadNum);
        }
        /// <summary>
        /// 点击搜索按钮
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch() {
            // No search runs while the low_num widget in #search_info carries the invalid
            // attribute.
            if (Q("#search_info").Exists("widget[qp='low_num'][invalid]")) {
                Alert("录入数字不是有效数字", false, "示例仓储管理系统");
                return;
            }
            var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            // An unknown saved mode falls back to the position query, the same as mode 0.
            switch (this.type) {
                case 0:
                    stockSpecList.DbPageBind("wms.StockSpec.queryPosition", queryParam);
                    break;
                case 1:
                    stockSpecList.DbPageBind("wms.StockSpec.queryDetail", queryParam);
                    break;
                default:
                    stockSpecList.DbPageBind("wms.StockSpec.queryPosition", queryParam);
                    break;
            }
        }
        
        /// <summary>
        /// 点击商家编码查询
        /// </summary>
        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo( ) {

            var param = new ExcelColumnImportParams() {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39
            };
            // When this returns IDOK, param.ColumnData holds the imported codes and is passed on
            // as the extra query argument.
            var result = this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param);
            Dictionary<string, object> queryParams = new Dictionary<string, object>();
            if (result == IDOK) {
                queryParams = this.ToQueryParam(".flat_bar", "[qp]");
                // The typed spec_no filter is dropped and the imported codes are passed as the
                // third argument instead.
                queryParams.Remove("spec_no");
                if (type == 1)
                    stockSpecList.DbPageBind("wms.StockSpec.queryDetail", queryParams, param.ColumnData);
                else { 
                    stockSpecList.DbPageBind("wms.StockSpec.queryPosition", queryParams, param.ColumnData);
                }
            }
            
        }

        /// <summary>
        /// Checks that 1 to 500 rows are selected and that the warehouse id is above 0, in that
        /// order, with an alert for each failed check.
        /// </summary>
        [Command("#mnu_stock_batch_move")]
        void OnCommandBatchMovePosition() {
            var specIds = stockSpecList.SelectedLongRowsId();
            if(specIds.Count == 0) {
                Alert("请选择要批量移位的货品", false, "示例仓储管理系统");
                return;
            }
            if(specIds.Count > 500) {
                Alert("一次性批量移位货品不得超过500条!", false, "示例仓储管理系统");
                return;
            }
           
            // This local copy hides the warehouseId field and is read from the select when the
            // command runs.
            int warehouseId = Q("#warehouse_list").IntegerValue;
            if(warehouseId <=0) {
                Alert("请选择仓库", false, "示例仓储管理系统");
                return;
            }

            PositionSelectParams positionParams = new PositionSelectParams() {
                WarehouseId = warehouseId
            };
            //获取目标货位
            var dialogResult = this.DoModal<PositionSelectWindow, PositionSelectParams>(null, positionParams);
            // If the position dialog is cancelled, the method ends without a refresh.
            if (dialogResult != IDOK) return;

            // If the dialog returns IDOK but no position id above 0, no order is created, and the
            // list is still refreshed below.
            if (positionParams.PositionId > 0) {
                //移位方法
                int orderId = (int)DB.Call("wms.MoveOrder.batchMoveCreate", warehouseId, specIds, positionParams.PositionId, true);

                var drModal = this.DoModal<StockMoveWindow, int>(null, orderId);

                // Any result other than IDOK from the move dialog removes the order that was just
                // created through batchMoveDelete.
                if (drModal != IDOK) {
                    DB.Call("wms.MoveOrder.batchMoveDelete", orderId);
                }

            }
            // The list is refreshed whether or not the move was confirmed.
            stockSpecList.DbRefresh();

        }

    }

    /// <summary>
	/// 历史销售单
	/// </summary>
	[WindowAttribute(View = "stock/stock_sales/stock_sales_query_history.html", Title = "历史销售出库单",Style = Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768)]
	class StockSalesQueryHistoryWindow : BaseWindow<object>{

		/// <summary>
		/// 缺省构造
		/// </summary>
		public StockSalesQueryHistoryWindow(): base(){

		}

		/// <summary>
		/// 加载
		/// </summary>
		protected override void OnLoad(){
			// Fills #trade_type_prop with the custom property names for sales trades before the
			// first query.
			ControlUtils.LoadCustomPropName(this, CustomAttrType.SALES_TRADE_TYPE_PROP, "prop", "#trade_type_prop", string.Empty, true);
            // 绑定子表
            this.BindAttach(new Dictionary<string, string>() {
                {"#stock_sales_detail_list", "wms.stockout.HisStockout.getHisDetail"},
                {"#logistics_list", "wms.stockout.HisStockout.getHisStockoutLogistics"},
                {"#stock_sales_log_list", "wms.stockout.HisStockout.getHisLog"},
                {"#note_list", "setting.CommonNote.queryByOrder"}
            });
            // 是否立即刷新
            if (DB.Cfg.Get("sys_not_show_bigdata_onload", false)) {
                // With sys_not_show_bigdata_onload set, the list only receives the query name
                // through an attach call, and no search runs until the user starts one.
                Q("#stock_sales_list").Xcall("attach", "wms.stockout.HisStockout.hisquery");
            }
            else {
                this.OnClickSearch();
            }
		}

		/// <summary>
		/// 卸载
		/// </summary>
		protected override void OnUnload(){

		}

		/// <summary>
		/// 点击查询按钮开始查询
		/// </summary>
		[Click("#btn_search")]
		private void OnClickSearch(){
			
            Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            //使用数据保护，以便于查询大量数据后不会导致系统冻结的情况
            using (DB.Protect(true, 300000)) {
                Q("#stock_sales_list").DbPageBind("wms.stockout.HisStockout.hisquery", queryParam, null);
            }
            // After each search the note count and note list are reset, because they belong to a
            // row that is no longer selected.
            Q("#note_count").SetValue(string.Empty, true);
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
		}

        /// <summary>
        /// 导入原始单号
        /// </summary>
        /// <param name="e">控件</param>
        [MouseClick("#btn_search_by_tid,#btn_search_by_logistics")]
        private void OnClickSearchByTid(Element e) {
            
            // Button id to import type: 0 for original numbers, 1 for logistics numbers; any other
            // id returns.
            int type;
            var id = e.Attr("id");
            if (id == "btn_search_by_tid")
                type = 0;
            else if (id == "btn_search_by_logistics")
                type = 1;
            else return;

            var param = new ExcelColumnImportParams() {
                Title = type == 0 ? "导入原始单号" : "导入物流单号",
                ColumnName = type == 0 ? "原始单号" : "物流单号",
                MaxCharCount = 39
            };
            var result = this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param);
            if (result == IDOK) {
                if (type == 0) {
                    Dictionary<string, object> queryParams = new Dictionary<string, object>();
                    // Sends import_no_type 1 for original numbers, or 2 for logistics numbers
                    // below, with status "0"; these searches ignore the filter bar and use only
                    // the imported numbers.
                    queryParams.Add("import_no_type", 1);
                    queryParams.Add("status",  "0");
                    Q("#stock_sales_list").DbPageBind("wms.stockout.HisStockout.hisquery", queryParams, param.ColumnData);
                } else {
                    Dictionary<string, object> queryParams = new Dictionary<string, object>();
                    queryParams.Add("import_no_type", 2);
                    queryParams.Add("status","0");
                    Q("#stock_sales_list").DbPageBind("wms.stockout.HisStockout.hisquery", queryParams, param.ColumnData);
                }
                
            }
        }

        /// <summary>
        /// 点击销售出库单
        /// </summary>
        [ClickTR("#stock_sales_list>tr:not(.header)")]
        private void OnClickStockOrderList() {
            // Hidden rows are excluded, and nothing happens when no row is checked.
            var e = this.Q("#stock_sales_list > tr:checked:not([hidden])");
            if (e == null) return;
            int noteCount = e.GetData("note_count", 0);
            // A note count of 0 leaves the field blank.
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty, true);
            //更新渲染列表成功后，需要刷新子表的信息
            int id = e.RecId();
            // OnBindTab receives each tab's name and element together with this stockout id and
            // the checked row.
            this.BindTab("#bottom_tabs", new Action<string, Element, int, Element>(OnBindTab), id, e);
        }

        /// <summary>
        /// 底部选项卡展开了
        /// </summary>
        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch() {
            // Binds the checked row again so that a tab that has just been expanded is filled.
            this.OnClickStockOrderList();
        }

        /// <summary>
        /// Tab names not listed here bind nothing.
        /// </summary>
        private void OnBindTab(string name, Element el, int stockoutId, Element tr) {
            switch (name) {
                case "stock_sales_detail": el.Q("#stock_sales_detail_list").DbBind("wms.stockout.HisStockout.getHisDetail", stockoutId); break;
                case "sales_trade":
                    //绑定销售详情与快递单编辑
                    Dictionary<string, object> param = tr.Inputs("[field]:not([not_update]):not([not_insert])");
                    el.Bind(param, recIdKey: null);
                    //把stockout_id绑到快递单上，用于快递单获取电话号码
                    el.SetData("stockout_id", stockoutId, true);
                    // Runs after the bind so the masking check sees the newly bound values.
                    this.UpdatePhoneFuzzy();

                    
                    break;
                case "logistics_list": el.Q("#logistics_list").DbBind("wms.stockout.HisStockout.getHisStockoutLogistics", stockoutId); break;
                case "stock_sales_log": el.Q("#stock_sales_log_list").DbBind("wms.stockout.HisStockout.getHisLog", stockoutId); break;
                case "note_list":
                    int srcOrderId = tr.GetData("src_order_id", 0);
                    // Notes are looked up by the row's src_order_id, 0 when it is missing, with 1
                    // as the first argument.
                    el.Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 1, srcOrderId);
                    break;
            }
        }
        protected void UpdatePhoneFuzzy() {
            // Each of the five fields whose text contains "*" gets an empty fuzzy attribute; a
            // field without "*" keeps any fuzzy attribute it already had.
            var refMobile = Q("#sales_trade_detail").Field("receiver_mobile");
            var receiverMobile = refMobile.StringValue;
            if (receiverMobile.Contains("*")) {
                refMobile.SetAttr("fuzzy", string.Empty, true);
            }
            var refTelno = Q("#sales_trade_detail").Field("receiver_telno");
            var receiverTelno = refTelno.StringValue;
            if (receiverTelno.Contains("*")) {
                refTelno.SetAttr("fuzzy", string.Empty, true);
            }
            var refBuyerNick = Q("#sales_trade_detail").Field("buyer_nick");
            var buyerNick = refBuyerNick.StringValue;
            if (buyerNick.Contains("*")) {
                refBuyerNick.SetAttr("fuzzy", string.Empty, true);
            }
            var refReceiverName = Q("#sales_trade_detail").Field("receiver_name");
            var receiverName = refReceiverName.StringValue;
            if (receiverName.Contains("*")) {
                refReceiverName.SetAttr("fuzzy", string.Empty, true);
            }
            var refReceiverAddress = Q("#sales_trade_detail").Field("receiver_address");
            var receiverAddress = refReceiverAddress.StringValue;
            if (receiverAddress.Contains("*")) {
                refReceiverAddress.SetAttr("fuzzy", string.Empty, true);
            }
        }

        /// <summary>
        /// 点击查看手机号明文
        /// </summary>
        /// <param name="e">输入框或编辑框</param>
        /// <param name="evt">触发事件</param>
        [MouseUp("#receiver_mobile,#receiver_telno,#buyer_nick,#receiver_name,#receiver_address")]
        protected void OnShowPhone(Element e, MouseArguments evt) {
            //获取配置信息
            var reporType = (int)DB.Call("sales.Decrypt.getDecryptReportInfo", "stockout", Q("[name=sales_trade]").GetData("stockout_id",0));
            // Both values stay 0 when the stockout has no decrypt report configuration.
            var decryptType = 0;
            var expireDate = 0;
            // A positive report type means the settings dialog must be confirmed; cancelling it
            // returns without showing plain text.
            if (reporType > 0) { //存在解密配置
                var decryptParam = new DecryptSettingParam() {
                    ReportType = reporType
                };
                var drModal = this.DoModal<DecryptSettingWindow, DecryptSettingParam>(null, decryptParam);
                if (drModal == IDOK) {
                    //获取配置数据
                    decryptType = decryptParam.DecryptType;
                    expireDate = decryptParam.ExpireDate;
                }
                else
                    return;
            }
            // The stockout id is read back from [name=sales_trade], where OnBindTab stored it.
            PddVirtualUtil.OnShowStockoutPlain(e, evt, Q("[name=sales_trade]").GetData("stockout_id", 0), 3, decryptType, expireDate);
        }
    }
    /// <summary>
    /// 历史销售出库
    /// </summary>
    [WindowAttribute(View = "stock/stock_sales/stock_sales_detail_history.html", Title = "历史销售出库明细", Style = Style.WS_CAPTION | Style.WS_THICKFRAME,
        Width = 1024, Height = 768)]
    class StockSalesDetailHistoryWindow : BaseWindow<object> {

        /// <summary>
        /// 构造函数
        /// </summary>
        public StockSalesDetailHistoryWindow() : base() {

        }

        /// <summary>
        /// 加载完成事件
        /// </summary>
        protected override void OnLoad() {
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SALES_TRADE_TYPE_PROP, "prop", "#trade_type_prop", string.Empty, true);
            if (DB.Cfg.Get("sys_not_show_bigdata_onload", false)) {
                // Same deferred-load rule as the history list: with the setting on, only the query
                // name is attached.
                Q("#stock_sales_list").Xcall("attach", "wms.stockout.HisStockout.hisDetailQuery");
            }
            else {
                OnClickSearch();
            }  
        }

        /// <summary>
        /// 点击查询按钮开始查询
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch() {
            Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            //使用数据保护，以便于查询大量数据后不会导致系统冻结的情况
            using (DB.Protect(true, 300000)) {
                Q("#stock_sales_list").DbPageBind("wms.stockout.HisStockout.hisDetailQuery", queryParam);
            }
        }
       
    }
    /// <summary>
	/// 待补货品窗口
	/// </summary>
    [WindowAttribute(Title = "待补货品", View = "stock/move/stock_shelve_need_supply.html",
        Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX,
        Width = 960, Height = 640)]
    public class StockShelveNeedSupplyWindow : BaseWindow<object> {
        private int warehouseId;
        private int zoneId;
        private long specId;
        /// <summary>
        /// Picks between the zone and position queries and decides which count elements are shown.
        /// </summary>
        private bool supplyGoodsByZone;
        /// <summary>
        /// Passed to getZoneList as the zone-type filter.
        /// </summary>
        private int zoneType = 2;//默认查询出良品区的货区

        /// <summary>
        /// 构造器
        /// </summary>
        public StockShelveNeedSupplyWindow() : base() { }

        /// <summary>
        /// 加载
        /// </summary>
        protected override void OnLoad() {
            //货区库存补货与货位库存补货的查询控制
            supplyGoodsByZone = DB.Cfg.Get("sales_stock_supply_goods_by_zone", false);
            // Zone mode hides every position-count element and renames the stock header; position
            // mode hides the zone-count element.
            if (supplyGoodsByZone) {
                A("#position_num_type").ForEach(o => { o.SetStyleAttr("display", "none", true); });
                Q("td[hf=stock_num]").SetText("当前货区库存", true);
            }
            else {
                Q("#zone_num_type").SetStyleAttr("display", "none", true);
            }

            this.warehouseId = Q("[qp=warehouse_id]").GetValue().ToInteger();
            // OnWarehouseChange reads the warehouse again, fills the zones, restores the saved
            // zone and runs the first search.
            this.OnWarehouseChange(Q("[qp=warehouse_id]"));
            //绑定子表
            this.BindAttach(new Dictionary<string, string>() {
                {"#goods_position_stock_list", "wms.StockSpec.getPositionStockAdapter"},
                {"#goods_stock_detail_list", "wms.StockSpec.getStockDetailAdapter"},
                {"#effect_stockout_detail_list", "wms.StockSpec.getEffectStockoutOrder"}
            });
        }
        /// <summary>
        /// 仓库发生变化
        /// </summary>
        /// <param name="e">控件</param>
        [SelectChanged("[qp=warehouse_id]")]
        private void OnWarehouseChange(Element e) {
            this.warehouseId = e.IntegerValue;
            Q("[qp=zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", this.warehouseId, zoneType);
            // Restores the zone saved for this warehouse under "zone_id" plus its id, so warehouse
            // 3 uses "zone_id3", with 0 by default.
            Q("[qp=zone_id]").SetValue(LDB.Cfg.Get("zone_id" + warehouseId, 0), true);
            //更新货位列表之后更新货位库存列表
            this.zoneId = Q("[qp=zone_id]").IntegerValue;
            this.OnSearch();

        }
        /// <summary>
        /// 发生货位改变
        /// </summary>
        [SelectChanged("[qp=zone_id]")]
        private void OnZoneChange(Element e) {
            this.zoneId = e.IntegerValue;
            this.OnSearch();
        }
        /// <summary>
        /// 标记为暂不补货
        /// </summary>
        [Command("#mnu_mark_neednt")]
        private void OnClickMarkNeednt() {
            var selTrs = Q("#need_supply_query_list").SelectedRows();
            // Only null is rejected; an empty selection that is not null still reaches hideGoods.
            if (selTrs == null) {
                Alert("请选择要标记的货品", false, "示例仓储管理系统");
                return;
            }
            int warehouseId = Q("[qp=warehouse_id]").IntegerValue;
            int zoneId = Q("[qp=zone_id]").IntegerValue;
            // Spec ids come from each row's spec_id data, 0 when it is missing.
            var specIds = selTrs.Select(r => r.GetData("spec_id", 0)).ToList();
            DB.Call("wms.StockShelve.hideGoods", warehouseId, zoneId, specIds, 1);
            Q("#need_supply_query_list").DbRefresh();
        }
        /// <summary>
        /// 搜索
        /// </summary>
        [Click("#btn_search")]
        private void OnSearch() {
            var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            if (supplyGoodsByZone) {
                Q("#need_supply_query_list").DbPageBind("wms.StockShelve.needSupplyGoodsByZone", queryParam);
            }
            else {
                Q("#need_supply_query_list").DbPageBind("wms.StockShelve.needSupplyGoods", queryParam);
            }
            // Saves the zoneId field for the current warehouse after every search;
            // OnWarehouseChange and OnZoneChange keep that field current.
            LDB.Cfg["zone_id" + this.warehouseId] = zoneId;
        }
        /// <summary>
        /// 点击货号查询
        /// </summary>
        [MouseClick("#btn_search_by_specNos")]
        private void OnClickSearchByTid(Element e) {
            var param = new ExcelColumnImportParams() {
                Title = "导入商品编码",
                ColumnName = "商品编码",
                MaxCharCount = 39
            };
            var result = this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param);
            if (result == IDOK) {
                var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
                // Marks the imported list as spec numbers for the server query.
                queryParam["no_list_type"] = "spec_no";
                if (supplyGoodsByZone) {
                    Q("#need_supply_query_list").DbPageBind("wms.StockShelve.needSupplyGoodsByZone", queryParam, param.ColumnData);
                }
                else {
                    Q("#need_supply_query_list").DbPageBind("wms.StockShelve.needSupplyGoods", queryParam, param.ColumnData);
                }
                LDB.Cfg["zone_id" + this.warehouseId] = zoneId;
            }
        }

        /// <summary>
        /// 点击货品列表
        /// </summary>
        [ClickTR("#need_supply_query_list")]
        private void OnClickGoodsList() {
            var e = Q("#need_supply_query_list>tr:checked");
            if (e == null) return;
            // Kept in the field and passed to every tab as a long.
            this.specId = e.LongRecId();
            this.BindTab("#bottom_tabs", new Action<string, Element, long, Element>(this.OnBindTab), this.specId, e);
        }

        /// <summary>
        /// 底部选项卡展开了
        /// </summary>
        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch() {
            this.OnClickGoodsList();
        }
        private void OnBindTab(string name, Element el, long specId, Element tr) {
            switch (name) {
                case "goods_position_stock": el.Q("#goods_position_stock_list").DbBind("wms.StockSpec.getPositionStockAdapter", specId); break;
                case "goods_stock_detail": el.Q("#goods_stock_detail_list").DbBind("wms.StockSpec.getStockDetailAdapter", specId); break;
                // This tab uses the warehouse and zone fields and the row's spec_id data instead
                // of the specId argument.
                case "effect_stockout_detail": el.Q("#effect_stockout_detail_list").DbBind("wms.StockSpec.getEffectStockoutOrder", this.warehouseId, zoneId, tr.GetData("spec_id",0), false); break;
            }
        } 
    }
}
