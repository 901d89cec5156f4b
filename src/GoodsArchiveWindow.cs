/*
 * Drives the goods archive screen: a paged, filterable goods list whose checked row feeds a set of
 * bottom tabs (specs, warehouses, logistics, scores, exchanges, log), plus menu and button
 * handlers that apply batch changes to the selected goods through named DB procedures and then
 * rebind or refresh the affected rows. OnLoad reads custom property headers and exchange settings
 * into fields that later searches and tab bindings reuse, so it has to run before any handler
 * binds a list. Most batch handlers share one shape: read the selected row ids, stop with an alert
 * when there are none, ask for confirmation, call the DB, then rebind only the touched rows. Error
 * lists from deletes and provider changes stay open without blocking and are kept in errorWin,
 * which is closed on unload.
 */
namespace LorreZo.Control {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using CommonUtil;
    using Htmlayout;
    using LorreZo.Model;

    /// <summary>
    /// Declares the HTML view, size and title the framework uses to create this window; the Style
    /// value is passed through as given.
    /// </summary>
    [Window(
        View = "goods/goods_stock/goods_stock.html",
        Style = (Htmlayout.Style)1375731712u,
        Title = "货品档案界面",
        Width = 900,
        Height = 600)]
    internal class GoodsArchiveWindow : BaseWindow<object> {
        /// <summary>
        /// Custom goods property headers read in OnLoad; passed to every DbPageBind2 of #goods_list
        /// so custom columns get their labels.
        /// </summary>
        private Dictionary<string, string> goodsCustHeaders;
        /// <summary>
        /// Custom spec property headers plus the two custom_price aliases added in OnLoad; used
        /// whenever #goods_spec_list is bound.
        /// </summary>
        private Dictionary<string, string> specCustHeaders;
        /// <summary>
        /// Copy of the remark_exchange_mode setting: 0 selects the plain exchange list, any other
        /// value the cross list, both in OnLoad and in OnBindTab.
        /// </summary>
        private int exchangeMode;
        /// <summary>
        /// Copy of swapout_quantity_limit; when it is false and exchangeMode is 0, the num header
        /// cells of the exchange list are hidden.
        /// </summary>
        private bool quantityLimit;
        /// <summary>
        /// Non-modal error list left open after a delete or a provider change; OnUnload ends it so
        /// it does not outlive this window.
        /// </summary>
        Window errorWin;

        public GoodsArchiveWindow() {
        }

        protected override void OnLoad() {
            // Syncs the goods_ext attribute with the checkbox before anything else runs, so the
            // first display matches the box.
            OnClickTarget();
            // Reads the goods custom property names; the returned map is kept for every later
            // goods list binding.
            this.goodsCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.GOODS_PROP, "prop", "#prop", string.Empty, true);
            this.specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "prop", string.Empty, string.Empty, true);
            // Adds custom_price1 and custom_price2 carrying the labels found under prop7 and
            // prop8, or an empty label when those keys are absent; Dictionary.Add throws if the
            // returned map already holds either key.
            this.specCustHeaders.Add("custom_price1", specCustHeaders.GetValue("prop7", string.Empty));
            this.specCustHeaders.Add("custom_price2", specCustHeaders.GetValue("prop8", string.Empty));


            // Maps each bottom-tab list to the data source it loads from.
            this.BindAttach(new Dictionary<string, string> {
                { "#goods_log_list", "goods.GoodsLog.getByGoodsId" },
                { "#goods_warehouse_list", "goods.GoodsAssign.getWarehouseByIdAdapter" },
                { "#goods_logistics_list", "goods.GoodsAssign.getLogisticsByIdAdapterGroupBySpec" },
                { "#goods_exchange_list", "goods.goodsExchange.GoodsRemarkExchange.getExchangeList" },
                { "#goods_equal_exchange_list", "goods.goodsExchange.GoodsSpecExchangeMapping.getToSpecByFromSpecAdapter" }
            });

            // Both settings are cached because OnBindTab repeats the same branch every time the
            // exchange tab is bound.
            this.exchangeMode = DB.Cfg.Get("remark_exchange_mode", 0);
            this.quantityLimit = DB.Cfg.Get("swapout_quantity_limit", false);
            if (this.exchangeMode == 0) {
                this.Q("#goods_exchange_list").Xcall("attach", "goods.goodsExchange.GoodsRemarkExchange.getExchangeList");
                if (!this.quantityLimit) {
                    // Hides each num header cell of the exchange list; OnBindTab repeats this
                    // hiding after every rebind of that list.
                    this.Q("#goods_exchange_list").ForEach(x => {
                        x.SetStyleAttr("display", "none");
                    }, ":root > tr.header>td[hf=num] ");
                }
            } else {
                this.Q("#goods_exchange_list").Xcall("attach", "goods.goodsExchange.GoodsRemarkExchange.getExchangeCrossList");
            }

            // Fills the #specprop elements with spec property names; the returned map is not kept.
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, string.Empty, "#specprop", string.Empty, true);
            // The auto-parse button starts hidden and is shown only when sc_open is true.
            this.Q("#btn_auto_parse_spec_no").SetStyleAttr("display", "none");
            if (DB.Cfg.Get("sc_open", false)) {
                this.Q("#btn_auto_parse_spec_no").SetStyleAttr("display", "block");
            }
            // Runs the first search so the list is filled on open, using the same filters a click
            // on the search button would use.
            OnClickSearch();


            // Collapses the class tree and shows the expand button, so the tree always starts
            // collapsed.
            OnClickClose();
        }


        [Click("#show_goods_ext")]
        private void OnClickTarget() {
            if (this.Q("#show_goods_ext").BoolValue)
                SetAttr("goods_ext", true);
            else
                RemoveAttr("goods_ext");
        }

        /// <summary>
        /// Drops both header maps and ends any open error list with result 1.
        /// </summary>
        protected override void OnUnload() {
            this.goodsCustHeaders = null;
            this.specCustHeaders = null;
            if (errorWin != null) {
                errorWin.EndDialog(1);
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch() {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar");
            // Forces deleted to false whatever the filter bar held, so deleted goods never show
            // here.
            param["deleted"] = false;

            var labelNo = Q("[qp='goods_label'] option[value='0']");
            var labels = Q("[qp='goods_label'] > caption");
            if (labels != null) {
                // Length of the caption's current value string; 0 means the caption shows no
                // label.
                var captionLength = labels.GetValue().ToString().Length.ToInteger();
                // Flag 1 means the last label selection left the "no label" option checked.
                if ((Q("[qp='temp_goods_label']").GetValue()).ToInteger() == 1) {//是否是点击标签
                    Q("[qp='goods_label'] option[value='0']").SetState(ElementState.STATE_CHECKED);
                    // With an empty caption the text is set to '无', so the checked option is
                    // visible.
                    if (captionLength == 0) {
                        labels.SetText("无", true);
                    }
                } else {
                    // Clears the checked state of the "no label" option.
                    Q("[qp='goods_label'] option[value='0']").SetState(0, ElementState.STATE_CHECKED);
                    if (captionLength > 0) {
                        // Removes the '无,' entry from the caption: '无,A,B' becomes 'A,B'. A
                        // caption holding only '无' has no comma after it and stays unchanged.
                        labels.SetText(labels.GetText().ToString().Replace("无,", string.Empty), true);
                    }
                }
            }
            // Read after the state above was set, so the parameter follows the restored state
            // rather than the state before the search.
            if (labelNo != null && labelNo.GetState(ElementState.STATE_CHECKED)) {
                param["contain_no_goods_label"] = true;
            }
            // Pages the list through goods.Goods.query with the collected parameters and the
            // custom column labels.
            this.Q("#goods_list").DbPageBind2("goods.Goods.query", this.goodsCustHeaders, param);
        }

        [SelectChanged("[qp=goods_label]")]
        private void changeTradeLable(Element e) {

            var labelNo = Q("[qp='goods_label'] option[value='0']");
            if (labelNo != null && labelNo.GetState(ElementState.STATE_CHECKED)) {
                Q("#temp_goods_label").SetValue("1");
            } else {
                Q("#temp_goods_label").SetValue("0");
            }
        }

        [MouseClick("#btn_search_by_goods_no")]
        private void OnClickSearchByGoodsNo() {
            ExcelColumnImportParams param = new ExcelColumnImportParams { Title = "导入货品编号", ColumnName = "货品编号", MaxCharCount = 39, MaxRowCount = 3000 };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK) {
                // Passes no filter-bar parameters; the imported values go in as the goods_no match
                // list.
                this.Q("#goods_list").DbPageBind2("goods.Goods.query", this.goodsCustHeaders, null, "goods_no", param.ColumnData);
            }
        }

        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo() {
            ExcelColumnImportParams param = new ExcelColumnImportParams { Title = "导入商家编码", ColumnName = "商家编码", MaxCharCount = 39, MaxRowCount = 3000 };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK) {
                this.Q("#goods_list").DbPageBind2("goods.Goods.query", this.goodsCustHeaders, null, "spec_no", param.ColumnData);
            }
        }
        [MouseClick("#btn_search_by_barcode")]
        private void OnClickSearchByBarcode() {
            ExcelColumnImportParams param = new ExcelColumnImportParams { Title = "导入条码", ColumnName = "条码", MaxCharCount = 39, MaxRowCount = 3000 };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK) {
                this.Q("#goods_list").DbPageBind2("goods.Goods.query", this.goodsCustHeaders, null, "barcode", param.ColumnData);
            }
        }

        [Click("#btn_new_goods")]
        private void OnClickAddGoods() {
            GoodsEditParams param = new GoodsEditParams { isNew = true };
            if (this.DoModal<GoodsEditWindow, GoodsEditParams>(null, param) == IDOK) {
                this.Q("#goods_list").DbRefresh();
            }
        }

        [Click("[import_code='goods_spec_new'] button")]
        private void OnImportNew() {
            object result = Q("[import_code=goods_spec_new]").Xcall("import", 0);
            base.ShowException(result);
            this.Q("#goods_list").DbRefresh();
        }

        [Click("[import_code='goods_spec_update'] button")]
        private void OnImportUpdate() {
            object result = Q("[import_code=goods_spec_update]").Xcall("import", 0);
            if (result is Dictionary<string, object>) {
                var errorResult = result as IDictionary<string, object>;
                this.Alert((string)errorResult["error"], false, "旺店通ERP旗舰版");
                return;
            }
            this.Q("#goods_list").DbRefresh();
        }

        [Click("[import_code='import_score'] button")]
        private void OnImportScore() {
            object result = Q("[import_code=count_order1]").Import(0);
            if (result is Dictionary<string, object>) {
                base.ShowException(result);
                return;
            }
            base.Alert("导入完成", false, "旺店通ERP旗舰版");
        }

        [GotFocus("widget[delay_fill]")]
        private void OnLoadGoodsProp(Element e) {
            e.FillDelay(CustomAttrType.GOODS_PROP, e.AttrInt("src", 0));
        }

        [ClickTR("#goods_list")]
        private void OnClickSpecView() {
            Element e = Q("#goods_list > tr:checked");
            if (e == null)
                return;

            int goodsID = e.RecId();
            // BindTab hands the goods id to OnBindTab together with the name of the tab to fill.
            this.BindTab("#bottom_tabs", OnBindTab, goodsID);

            int goodsFlag = e.GetData("flag_id", 0);
            Q("#goods_flag").SetValue(goodsFlag);
        }

        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch() {
            this.OnClickSpecView();
        }

        /// <summary>
        /// Loads one tab's list for goodsID, chosen by tab name; an unknown name loads nothing. The
        /// exchange tab repeats OnLoad's mode choice and, after binding the plain list, hides the
        /// num header cells when no quantity limit is set.
        /// </summary>
        private void OnBindTab(string name, Element el, int goodsID) {
            switch (name) {
                case "goods_spec":
                    el.Q("#goods_spec_list").DbBind2("goods.Goods.getGoodSpecList", this.specCustHeaders, goodsID);
                    break;
                case "goods_warehouse":
                    el.Q("#goods_warehouse_list").DbBind("goods.GoodsAssign.getWarehouseByIdAdapter", goodsID, 0);
                    break;
                case "goods_logistics":
                    el.Q("#goods_logistics_list").DbBind("goods.GoodsAssign.getLogisticsByIdAdapterGroupBySpec", goodsID);
                    break;
                case "goods_score":
                    el.Q("#goods_score_list").DbBind("goods.Goods.getScoreList", goodsID);
                    break;
                case "goods_exchange":
                    if (this.exchangeMode == 0) {
                        el.Q("#goods_exchange_list").DbBind("goods.goodsExchange.GoodsRemarkExchange.getExchangeList", goodsID);
                        if (!this.quantityLimit) {
                            this.Q("#goods_exchange_list").ForEach(x => {
                                x.SetStyleAttr("display", "none", true);
                            }, ":root > tr.header>td[hf=num] ");
                        }
                    } else {
                        el.Q("#goods_exchange_list").DbBind("goods.goodsExchange.GoodsRemarkExchange.getExchangeCrossList", goodsID);
                    }
                    break;
                case "goods_equal_exchange":
                    el.Q("#goods_equal_exchange_list").DbBind("goods.goodsExchange.GoodsSpecExchangeMapping.getToSpecByFromSpecAdapter", goodsID);
                    break;
                case "goods_log":
                    el.Q("#goods_log_list").DbBind("goods.GoodsLog.getByGoodsId", goodsID);
                    break;
            }
        }

        [DblClickTR("#goods_list"), Command("#mnu_modify"), Click("#btn_chg_goods")]
        private void OnClickChgView() {
            Element e = Q("#goods_list > tr:checked");
            if (e == null) {
                this.Alert("选择货品无效，请重新选择!", false, "旺店通ERP旗舰版");
                return;
            }
            // The virtual goods number comes from configuration, with a fixed fallback string when
            // the setting is absent.
            string virtualGoodsNo = LorreZo.Model.DB.Cfg.Get("virtual_sys_goods_goods_no", "&@$^zalnoza_virtual_goods");
            string goodsNo = e.GetData("goods_no", string.Empty);
            // Exact comparison; a row without goods_no gives an empty string, which matches only
            // when the setting itself is empty.
            bool isVirtualGoods = virtualGoodsNo.Equals(goodsNo);
            int type = e.GetData("goods_type", 0);
            GoodsEditParams param = new GoodsEditParams { goodsId = e.RecId(), isNew = false, view = (9 == type || isVirtualGoods) };
            if (this.DoModal<GoodsEditWindow, GoodsEditParams>(null, param) == IDOK) {
                Row row = DB.Row("goods.Goods.get", param.goodsId);
                e.Bind(row, "goods_id", "goods.Goods.query");
            }
        }

        [Click("#btn_deleted")]
        private void OnClickDeleted() {
            this.DoModal<GoodsDeletedWindow, bool>(null, false);
        }

        [Command("#mnu_chg_brand li")]
        private void OnChgBrand(Element e, BehaviorArguments evt) {
            var ids = this.Q("#goods_list").SelectedRowsId(false);
            if (ids.Count == 0) {
                this.Alert("请选择货品", false, "旺店通ERP旗舰版");
                return;
            }
            if (!this.Confirm("确定修改所选货品的品牌吗？", "旺店通ERP旗舰版")) {
                return;
            }
            int brandId = evt.Target.AttrInt("value", 0);
            DB.Call("goods.Goods.chgBrand", ids, brandId);
            this.RebindSelected("#goods_list", "goods.Goods.batchQuery", "goods_id", ids, "goods.Goods.query");

        }

        [SelectChanged("#goods_flag"), Command("#mnu_chg_flag > li")]
        private void OnChgGoodsFlag(Element e) {
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse")) {
                e.SetValue(0);
                return;
            }
            // Kept as object because it is either an int from the menu or the selector's raw
            // value.
            object val = e.TagName == "li" ? e.AttrInt("value", 0) : e.Value;
            List<int> ids = this.Q("#goods_list").SelectedRowsId(false);
            if (ids.Count == 0) {
                this.Alert("请选择货品", false, "旺店通ERP旗舰版");
                return;
            }
            if (!this.Confirm("确定要修改所选货品标记吗？", "旺店通ERP旗舰版")) {
                return;
            }
            LorreZo.Model.DB.Call("goods.Goods.chgFlag", ids, val);
            this.RebindSelected("#goods_list", "goods.Goods.batchQuery", "goods_id", ids, "goods.Goods.query");
        }

        [Click("#btn_flag")]
        private void OnClickFlag() {
            this.DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.GOODS);
            this.Q("#goods_flag").DbRefresh();
            this.Q("#mnu_chg_flag").Xcall("refresh", -2);
        }

        [Command("#mnu_delete"), Click("#btn_del_goods")]
        private void OnClickDeleteGoods() {
            var select = this.Q("#goods_list");
            IList<int> ids = select.SelectedRowsId(false);
            if (ids.Count == 0) {
                this.Alert("请选择货品", false, "旺店通ERP旗舰版");
                return;
            }
            if (!this.Confirm("确定删除所选货品吗？", "旺店通ERP旗舰版")) {
                return;
            }
            IList<object> errors = (IList<object>)DB.Call("goods.Goods.delete", ids);
            if (errors.Count == 0) {
                this.Q("#goods_list").A(":root > tr:checked").ForEach(x => {
                    x.Destroy(true, true);
                });

            } else {
                // Collapses consecutive error rows with the same goods_id into one id, so errorIds
                // holds each failing goods once as long as the errors for one goods arrive
                // together.
                IDictionary<String, Object> error = (IDictionary<String, Object>)errors[0];
                var errorIds = new List<int> { (int)error["goods_id"] };

                for (int i = 1, j = 0; i < errors.Count; i++) {
                    error = (IDictionary<String, Object>)errors[i];
                    if (errorIds[j] == (int)error["goods_id"])
                        continue;
                    j++;
                    errorIds.Add((int)error["goods_id"]);
                }

                // Merges ids against errorIds with two cursors, which needs both in the same
                // order: a row is destroyed when its id differs from the current error id, and j
                // moves on after a match. Example: ids [3,5,8] with two errors for 5 gives
                // errorIds [5]; 3 is destroyed, 5 is kept and j becomes 1, then 8 is destroyed
                // because every error id is used up.
                for (int i = 0, j = 0; i < ids.Count; i++) {
                    var field = ids[i];
                    // Once every error id has been matched, each remaining row is destroyed.
                    if (j == errorIds.Count && i < ids.Count) {
                        this.Q($"#goods_list > tr[rec_id={field}]").Destroy(true, true);
                        continue;
                    }
                    if (ids[i] != errorIds[j]) {
                        this.Q($"#goods_list > tr[rec_id={field}]").Destroy(true, true);
                        continue;
                    }
                    j++;
                }
                // Rows are keyed by goods_id and show goods number and reason for each failure
                // through the #goods_error_temp template.
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams { Title = "货品删除失败原因", Key = "goods_id", Head = { { "goods_no", "货品编码" }, { "error", "失败原因" } }, Rows = errors, RowTemplate = "#goods_error_temp" });
            }
        }

        [Click("#btn_show_goods_remark_exchange")]
        private void OnClickGoodsRemarkExchange() {
            if (DoModal<GoodsRemarkExchangeWindow, Object>(null, new Object()) == IDOK) {
                return;
            }
        }

        [Click("#btn_show_goods_equal_exchange")]
        private void OnClickGoodsEqualExchange() {
            if (DoModal<GoodsSpecExchangeMappingWindow, Object>(null, new Object()) == IDOK) {
                return;
            }
        }
        [Click("#btn_show_goods_stock_exchange")]
        private void OnClickGoodsStockExchange() {
            if (DoModal<GoodsStockExchangeWindow, Object>(null, new Object()) == IDOK) {
                return;
            }
        }

        [Click("#btn_show_spec_suite_exchange")]
        private void OnClickGoodsSpecSuiteExchange() {
            // This window is created by class name rather than by type argument.
            if (DoModal(className: "GoodsSpecSuiteExchangeWindow", initParams: new Object()) == IDOK) {
                return;
            }
        }

        [Event(Code = 1, Cmd = 65540, Target = "#mnu_chg_class > #goods_class option")]
        private void OnGoodsClassChanged(Element e) {
            Q("#goods_class").HidePopup();
            var ids = this.Q("#goods_list").SelectedRowsId(false);
            if (ids.Count == 0) {
                this.Alert("请选择要修改的货品！", false, "旺店通ERP旗舰版");
                return;
            }
            if (!this.Confirm("确定要修改选定行的分类？", "旺店通ERP旗舰版")) {
                return;
            }
            int classId = e.AttrInt("value", 0);
            DB.Call("goods.Goods.chgClass", ids, classId);
            this.RebindSelected("#goods_list", "goods.Goods.batchQuery", "goods_id", ids, "goods.Goods.query");
        }

        [Command("#mnu_chg_label")]
        private void  ChangeGoodsLabel(Element e) {
            var goods = Q("#goods_list");
            var ids = goods.SelectedRowsId(false);
            GoodsLabelSelectParams param = new GoodsLabelSelectParams {
                matchType = 0,
                ids = ids
            };
            DoModal<GoodsLabelSelectWindow, GoodsLabelSelectParams>(null, param);
        }

        [Command("#mnu_make_suite")]
        private void OnChangeToSuite(Element e) {
            var selected = Q("#goods_list >tr:checked");
            if (selected == null) {
                this.Alert("请选择周期送货品", false, "旺店通ERP旗舰版");
                return;
            }
            int type = selected.GetData("goods_type", 0);
            if (type == 9) {
                this.Alert("周期送货品不能转换为组合装", false, "旺店通ERP旗舰版");
                return;
            }
            var goodsId = selected.RecId();
            RowSet rowset = DB.Rows("goods.Goods.getGoodSpecList", goodsId);
            if (rowset.Count > 1) {
                this.Alert("\"多规格货品\"  不能转换为组合装！", false, "旺店通ERP旗舰版");
                return;
            }
            // The count check above leaves at most one spec; its row supplies the spec fields
            // below.
            Row row = rowset.CurrentRow;
            rowset = DB.Rows("goods.Suite.getSuiteBySpecId", row["spec_id"]);
            if (rowset.Count > 0) {
                this.Alert("组合装内的单品不能改为组合装！", false, "旺店通ERP旗舰版");
                return;
            }
            // Runs the goods check procedure before the editor opens; nothing from it is read
            // here.
            DB.Exec("goods.Goods.checkByGoodsId", goodsId);
            // Collects the row's field inputs, leaving out fields marked not_update or not_insert.
            var value = selected.Inputs("[field]:not([not_update]):not([not_insert])");
            var param = new Dictionary<String, Object>();
            param["goods_id"] = goodsId;
            param["class_id"] = selected.GetData("class_id", 0);
            param["brand_id"] = selected.GetData("brand_id", 0);
            param["goods_no"] = value["goods_no"];
            param["goods_name"] = value["goods_name"];
            param["short_name"] = value["short_name"];
            // Units and suiteId are sent as 0 to the suite editor.
            param["unit"] = 0;
            param["aux_unit"] = 0;
            param["suiteId"] = 0;
            param["spec_id"] = row["spec_id"];
            param["retail_price"] = row["retail_price"];
            param["wholesale_price"] = row["wholesale_price"];
            param["member_price"] = row["member_price"];
            param["market_price"] = row["market_price"];
            param["barcode"] = row["barcode"];
            param["weight"] = row["weight"];
            param["length"] = row["length"];
            param["width"] = row["width"];
            param["height"] = row["height"];
            param["goods_type"] = selected.GetData("goods_type", 0);
            if (this.DoModal<GoodsSuiteEditWindow, Dictionary<String, Object>>(null, param) == IDOK) {
                this.Alert("转换成功 ！", false, "旺店通ERP旗舰版");
                selected.Destroy(true, true);
            }
        }

        [Command("#mnu_chg_washing_label")]
        private void OnChangeWashingLabel(Element e) {
            List<Int32> selectIds = Q("#goods_list").SelectedRowsId(false);
            if (selectIds.Count == 0) {
                this.Alert("请先选择货品!", false, "旺店通ERP旗舰版");
                return;
            }
            // Only SelectedRow is read for the prefill, even when several rows are selected.
            Int32 goodsId = this.Q("#goods_list").SelectedRow().RecId();
            IDictionary<string, object> goods = (IDictionary<string, object>)DB.Call("goods.Goods.get", goodsId);
            String washingLabel = goods["washing_label"] == null ? String.Empty : goods["washing_label"].ToString().Trim();
            GoodsWashingMarkParams param = new GoodsWashingMarkParams { washingLabel = washingLabel };
            if (this.DoModal<GoodsWashingLabelWindow, GoodsWashingMarkParams>(null, param) == IDOK) {
                if (!this.Confirm("确定更新所选货品的水洗唛吗?", "旺店通ERP旗舰版")) {
                    return;
                }
                DB.Call("goods.Goods.updateWashingLabel", selectIds, param.washingLabel);
            }

        }

        [Command("#mnu_tmall_goods_submit")]
        private void OnClickTmallGoodsSubmit() {
            Element selected = Q("#goods_list > tr:checked");
            if (selected == null) {
                this.Alert("请先选择货品!", false, "旺店通ERP旗舰版");
                return;
            }
            var param = new TmallWholeSubmitParams { goodsNo = selected.GetData("goods_no", string.Empty), goodsName = selected.Field("goods_name").StringValue, goodsId = selected.RecId() };
            if (DoModal<TmallWholeSubmitWindow, TmallWholeSubmitParams>(null, param) == IDOK) {
                Alert("提报成功", false, "旺店通ERP旗舰版");
            }
        }

        [Command("#mnu_copy_new")]
        private void OnClickCopyNew() {
            Element selected = Q("#goods_list > tr:checked");
            if (selected == null) {
                this.Alert("请先选择货品!", false, "旺店通ERP旗舰版");
                return;
            }
            int type = selected.GetData("goods_type", 0);
            if (type == 9) {
                this.Alert("不可在货品档案创建周期送货品，若需创建请在周期送货品界面操作", false, "旺店通ERP旗舰版");
                return;
            }
            GoodsEditParams param = new GoodsEditParams { goodsId = selected.RecId(), isNew = true };
            if (this.DoModal<GoodsEditWindow, GoodsEditParams>(null, param) == IDOK) {
                this.Q("#goods_list").DbRefresh();
            }
        }

        [Command("#mnu_warehouse_set")]
        private void OnSetStockoutWarehouse() {
            var select = this.Q("#goods_list");
            IList<int> ids = select.SelectedRowsId(false);
            if (ids.Count == 0) {
                this.Alert("请选择货品", false, "旺店通ERP旗舰版");
                return;
            }
            GoodsStockoutWarehouseParams param = new GoodsStockoutWarehouseParams();
            param.ids = ((List<int>)ids);
            param.type = 1;
            this.DoModal<GoodsStockoutWarehouseWindow, GoodsStockoutWarehouseParams>(null, param);
        }

        [Command("#mnu_logistics_set")]
        private void OnSetStockoutLogistics() {
            var select = this.Q("#goods_list");
            IList<int> ids = select.SelectedRowsId(false);
            if (ids.Count == 0) {
                this.Alert("请选择货品", false, "旺店通ERP旗舰版");
                return;
            }
            GoodsStockoutLogisticsParams param = new GoodsStockoutLogisticsParams();
            param.ids = ((List<int>)ids);
            param.type = 1;
            this.DoModal<GoodsStockoutLogisticsWindow, GoodsStockoutLogisticsParams>(null, param);
        }

        [Command("#mnu_update_weight")]
        private void ChangeGoodsWeightBySpec(Element e) {
            List<Int32> selectIds = Q("#goods_list").SelectedRowsId(false);
            if (selectIds.Count == 0) {
                this.Alert("请先选择货品!", false, "旺店通ERP旗舰版");
                return;
            }
            if (!this.Confirm("确定要更新包含单品的组合装重量吗?", "旺店通ERP旗舰版")) {
                return;
            }
            DB.Call("goods.Suite.updateSuitWeightByGoodsArchive", selectIds);
        }

        [Command("#add_goods_to_stock li")]
        private void onAddGoodsToStock(Element e, BehaviorArguments evt) {
            var select = this.Q("#goods_list");
            IList<int> ids = select.SelectedRowsId(false);
            if (ids.Count == 0) {
                this.Alert("请选择货品", false, "旺店通ERP旗舰版");
                return;
            }
            if (!this.Confirm("确定将所选货品添加到wms仓库吗？", "旺店通ERP旗舰版")) {
                return;
            }
            int typeId = evt.Target.AttrInt("value", 0);
            DB.Call("wms.StockSpec.addGoodsByGoodsArchive", ids, typeId);

        }

        [Command("#mnu_goodsspec_logistics_set")]
        private void OnSetSpecStockoutLogistics() {
            var select = this.Q("#goods_spec_list");
            IList<int> ids = select.SelectedRowsId(false);
            if (ids.Count == 0) {
                this.Alert("请选择单品", false, "旺店通ERP旗舰版");
                return;
            }
            GoodsStockoutLogisticsParams param = new GoodsStockoutLogisticsParams();
            param.ids = ((List<int>)ids);
            param.type = 2;
            this.DoModal<GoodsStockoutLogisticsWindow, GoodsStockoutLogisticsParams>(null, param);
        }

        [Command("#mnu_goodsspec_warehouse_set")]
        private void OnSetSpecStockoutWarehouse() {
            var select = this.Q("#goods_spec_list");
            
            IList<int> ids = select.SelectedRowsId(false);
            if (ids.Count == 0) {
                this.Alert("请选择单品", false, "旺店通ERP旗舰版");
                return;
            }
            GoodsStockoutWarehouseParams param = new GoodsStockoutWarehouseParams();
            param.ids = ((List<int>)ids);
            param.type = 2;
            this.DoModal<GoodsStockoutWarehouseWindow, GoodsStockoutWarehouseParams>(null, param);
        }

        [Click("#tax_code_setting")]
        private void OnClickTaxCodeSetting() {
            if (DoModal<TaxGoodsCodeSelectWindow, object>(null, (object)null) == IDOK)
                this.Q("#mnu_chg_tax_code").DbRefresh();
        }

        [Click("#btn_auto_parse_spec_no")]
        private void OnClickAutoParse() {
            var ids = Q("#goods_list").SelectedRowsId(false);
            if (ids.Count == 0) {
                Alert("请选择行", false, "旺店通ERP旗舰版");
                return;
            }

            // Each error row is shown through its order_no and error keys.
            var errors = (IList)DB.Call("goods.Goods.autoParseSpecNo", ids);
            if (errors.Count > 0) {
                var param = new GoodsErrorListParam { Title = "解析失败原因列表", Key = "order_id", Head = { { "order_no", "商家编码/供应商" }, { "error", "错误原因" } }, Rows = errors };
                DoModal<GoodsErrorListWindow, GoodsErrorListParam>(null, param);
                return;
            }
            Alert("解析完成", false, "旺店通ERP旗舰版");
        }

        [Click("#btn_error_rewrite_spec_no_mgr")]
        private void OnClickErrorRewriteSpecNoMgr() {
            Object param = new Object();
            DoModal<RewriteSpecNoErrorJobMgrWindow, Object>(null, param);
        }

        [Command("#mnu_chg_tax_code li")]
        private void OnChgTaxCode(Element e, BehaviorArguments evt) {

            var ids = this.Q("#goods_list").SelectedRowsId(false);
            if (ids.Count == 0) {
                this.Alert("请选择货品", false, "旺店通ERP旗舰版");
                return;
            }
            int id = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
            DB.Call("goods.Goods.chgTaxCode", ids, id);
            Element el = Q("#goods_list").SelectedRow();
            int goodsId = el.RecId();
            Q("#goods_spec_list").DbBind2("goods.Goods.getGoodSpecList", specCustHeaders, goodsId);
        }

        [Command("#mnu_set_score")]
        private void OnSetScore() {
            var el = Q("#goods_score_list");
            var ids = el.SelectedRowsId(false);
            if (ids.Count == 0) {
                this.Alert("请选择规格", false, "旺店通ERP旗舰版");
                return;
            }

            if (this.DoModal<GoodsSpecScoreWindow, List<int>>(null, ids) == IDOK) {
                el.DbRefresh();
            }
        }

        [Click("#btn_expand")]
        private void OnClickExpand() {
            this.ForEach(element => {
                if (element.GetState(ElementState.STATE_COLLAPSED)) {
                    element.SetState(ElementState.STATE_EXPANDED);
                }
            }, "#goods_class option");
            this.Q("#btn_expand").SetStyleAttr("display", "none");
            this.Q("#btn_close").SetStyleAttr("display", "block");
        }

        [Click("#btn_close")]
        private void OnClickClose() {
            this.ForEach(element => {
                if (element.GetState(ElementState.STATE_EXPANDED)) {
                    element.SetState(ElementState.STATE_COLLAPSED);
                }
            }, "#goods_class option");
            this.Q("#btn_expand").SetStyleAttr("display", "block");
            this.Q("#btn_close").SetStyleAttr("display", "none");
        }

        [Command("#mnu_modify_provider")]
        private void OnClickModifyProvider(){
            var selected = Q("#goods_list").SelectedRows();
            if(selected.Count == 0){
                throw new AlertException("请选择行");
            }
            ProviderSelectParams param = new ProviderSelectParams();
            if(DoModal<ProviderSelectWindow,ProviderSelectParams>(null,param) == IDOK){
                List<Int32> goodsIds = new List<Int32>();
                selected.ForEach(e=>{
                    goodsIds.Add(e.RecId());
                });
                var rows = (IList)DB.Call("goods.Goods.batchUpdateGoodsProvider",goodsIds,param.ProviderId);
                if(rows.Count != 0){
                    this.errorWin = ErrorListWindow.Show(this,new ErrorListParams{Title = "批量修改主供应商错误",Head = { {"order_no","名称" },{ "error","错误信息" }}, Rows = rows});
                }
                Q("#goods_list").DbRefresh();
            }
        }

        [Click("#btn_fail_parse_spec_no_mgr")]
        private void OnClickFailParseSpecNoMgr() {
            DoModal<failParseSpecNoWindow, Object>(null, new Object());
        }


        [Click("#btn_tmall_whole_goods_record")]
        private void OnClickTmallWholeGoodsRecord() {
            DoModal<TmallApiGoodsRecordQueryWindow, Object>(null, new Object());
        }

    }
}
