/*
 * Drives the suite management window: a searchable, paged suite list with detail tabs below it,
 * batch commands on the selected rows, image handling and inline editing of suite numbers. On load
 * it reads settings, loads the custom property headers, registers the tab lists and runs a first
 * search. Clicking a row binds the current bottom tab through OnBindTab and records the row id in
 * currentRecId, which the image commands use. Most batch commands follow the same path: collect
 * the selected ids, confirm, call a goods.Suite service method, then refresh the whole list or
 * rebind only those rows. Inline editing depends on the focus handlers tracking earlier cell
 * values, so that only changed rows are marked modified and sent on save.
 */
using Htmlayout;
using LorreZo.Service;
using CommonUtil;
using LorreZo.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Control;



namespace LorreZo.Control
{

    /// <summary>
    /// The attribute sets the HTML view, the caption, the window style and the initial size of 700
    /// by 350.
    /// </summary>
    [Window(
        View = "goods/goods_suite/goods_suite.html",
        Title = "组合装管理",
        Style = (Style)1375731712u,
        Width = 700, Height = 350)]
    class GoodsSuiteWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Loaded in OnLoadLocationInfo and closed in OnUnload; ShowErrMsg plays it only while
        /// openVoicePrompt is true.
        /// </summary>
        private WaveOut audio;
        /// <summary>
        /// Voice prompt switch, read from the local config key stock_pack_print_open_voice.
        /// </summary>
        private bool openVoicePrompt;
        /// <summary>
        /// Value of the cell that most recently gained focus during inline editing;
        /// OnClickSaveModify resets it to empty.
        /// </summary>
        private string oldValue = string.Empty;
        /// <summary>
        /// Value oldValue held before the latest focus change, so the lost-focus check can compare
        /// against the two most recent focus values.
        /// </summary>
        private string pastVal = string.Empty;
        /// <summary>
        /// Most recent error list window; each failing batch overwrites the reference, and OnUnload
        /// ends whichever one is held.
        /// </summary>
        protected ErrorListWindow errorWin;

        /// <summary>
        /// Custom property column names, loaded once in OnLoad and passed to every DbPageBind2 call
        /// so custom columns stay in the list after each search.
        /// </summary>
        private Dictionary<string, string> suiteCustHeaders;

        //左(ture)右(False)切换
        private bool switchFlag;
        /// <summary>
        /// Id of the last clicked suite row; 0 means no row has been clicked yet, and the three
        /// image handlers refuse to run in that state.
        /// </summary>
        private int currentRecId;

        /// <summary>
        /// Read from DB.Cfg; only OnFillPrice consults it, to choose between a full refresh and
        /// rebinding the selected rows.
        /// </summary>
        private bool onlyRefreshSelectedLine;

        protected override void OnLoad()
        {
            // Runs first so the saved warehouse selection is restored before any tab reads
            // #warehouse_list.
            OnLoadLocationInfo();
            // Must finish before OnClickSearch below, because the search passes these headers to
            // the page bind.
            suiteCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.SUITE_PROP, "prop", "#prop");
            // Registers the data method for each of these tab lists, so later DbBind calls in
            // OnBindTab have a source to use.
            this.BindAttach(new Dictionary<string, string>(){
                { "#suite_logistics_list","goods.GoodsAssign.getLogisticsByIdAdapter"},
                { "#suite_log_list","goods.GoodsLog.get"},
            });
            //绑定货品统计数量
            Q("#suite_stock_num_list").Xcall("attach", "goods.Suite.getStockBySuitId");
            // Initial search with whatever the filter bar holds at load time.
            OnClickSearch();
        }

        private void OnLoadLocationInfo()
        {
            // Audio is loaded with the key "sfn"; ShowErrMsg later plays "s" or "f" through it.
            audio = ControlUtils.LoadStdWave(this, "sfn");
            // This switch comes from DB.Cfg, while the two settings below come from LDB.Cfg, a
            // separate store.
            onlyRefreshSelectedLine = DB.Cfg.Get("goods_only_refresh_selected_line", false);
            openVoicePrompt = LDB.Cfg.Get("stock_pack_print_open_voice", false);
            // The warehouse selection is saved as a comma-separated id string by
            // OnSelectWarehouse, for example "3,7".
            string warehouseIds = LDB.Cfg.Get("goods_suite_warehouse", string.Empty);
            // With nothing saved, the list keeps its default value instead of being set to an
            // empty string.
            if (warehouseIds != string.Empty)
            {
                Q("#warehouse_list").SetValue(warehouseIds, true);
            }
        }
        //自定义Suite商品属性
        [GotFocus("widget[delay_fill]")]
        void OnLoadSuitProp(Element e)
        {
            // Delay-fills the widget with suite custom attributes the first time it gains focus,
            // using the widget's src attribute as the argument.
            e.FillDelay(CustomAttrType.SUITE_PROP, e.AttrInt("src"));
        }

        protected override void OnUnload()
        {
            // Ends an open error list with result 1 and drops the reference so it is not ended
            // twice.
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
                errorWin = null;
            }
            if (audio != null)
            {
                // Releases the audio device; the field may be null if loading failed.
                audio.Close();
            }
        }

        [Click("#btn_stock_and_price_search")]
        void OnClickStockAndPriceSearch()
        {
            // The result of goods.Suite.queryMultiWarehouse is cast to bool and passed as the
            // dialog's parameter.
            DoModal<StockAndPriceSearchWindow, bool>(null, (bool)DB.Call("goods.Suite.queryMultiWarehouse"));
        }

        /// <summary>
        /// Also called by OnBottomTabsSwitch, so switching tabs rebinds the newly shown tab for the
        /// checked row.
        /// </summary>
        [ClickTR("#goods_suite_list")]
        void OnClickSuiteList()
        {
            Element selected = Q("#goods_suite_list>tr:checked");
            if (selected == null)
            {
                // With no checked row, nothing is bound and currentRecId keeps its earlier value.
                return;
            }

            // BindTab calls OnBindTab with the tab name, the panel element and this row's id.
            this.BindTab("#bottom_tabs", OnBindTab, selected.RecId());
            ShowWarehouseStock();
            int selectFlag = selected.GetData("flag_id");
            // Mirrors the row's flag_id into the flag dropdown.
            Q("#goods_flag").SetValue(selectFlag, true);
            //勾选开关时，绑定库存表里面的商家编码列
            if (switchFlag)
            {
                // Only while the left/right switch toggled by OnClickSwitchLeft is on does the
                // stock count list get rebound for this row.
                Q("#suite_stock_num_list").DbBind("goods.Suite.getStockBySuitId", selected.RecId());
            }

            // Set last, after all the tab binds for this row have run.
            currentRecId = selected.RecId();
        }

        void ShowWarehouseStock()
        {
            // The body attribute no_warehouse_stock is removed only when the current tab panel is
            // goods_spec, and set for every other tab.
            if (Q("#bottom_tabs").Q(".strip > [panel]:current").Attr("panel") == "goods_spec")
            {
                Q("body").RemoveAttr("no_warehouse_stock", true);
            }
            else
            {
                Q("body").SetAttr("no_warehouse_stock", true, true);
            }
        }

        [Command("#mnu_goodssuite_warehouse_set")]
        void OnSetSpecStockoutWarehouse()
        {
            // Empty selection stops here; otherwise the ids go to the warehouse dialog with type
            // 3.
            List<int> ids = Q("#goods_suite_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择组合装");
                return;
            }

            DoModal<GoodsStockoutWarehouseWindow, GoodsStockoutWarehouseParams>(null, new GoodsStockoutWarehouseParams
            {
                ids = ids,
                type = 3
            });
        }

        [Command("#mnu_exchange_goods")]
        void OnExchangeGoods()
        {
            List<int> ids = Q("#goods_suite_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择组合装");
                return;
            }
            // Caps a batch at 200 suites; 201 selected rows are rejected before the dialog opens.
            if (ids.Count > 200)
            {
                Alert("最多批量修改200个组合装");
                return;
            }
            GoodsSuiteExchangeGoodsParams param = new GoodsSuiteExchangeGoodsParams();
            param.ids = ids;
            if (DoModal<GoodsSuiteExchangeGoodsWindow, GoodsSuiteExchangeGoodsParams>(null, param) == IDOK)
            {
                // On OK, only the affected rows are reloaded through batchQuery, matched by
                // suite_id.
                this.RebindSelected("#goods_suite_list", "goods.Suite.batchQuery", "suite_id", ids, "goods.Suite.query", true);
            }
        }

        [SelectChanged("#warehouse_list")]
        void OnSelectWarehouse(Element e)
        {
            // The selection is saved even when no row is checked, so it is restored on the next
            // load.
            string warehouseIds = GetWarehouseIds();
            LDB.Cfg["goods_suite_warehouse"] = warehouseIds;
            Element selected = Q("#goods_suite_list>tr:checked");
            if (selected == null)
            {
                return;
            }
            int recId = selected.RecId();
            // Detail stock is bound for the checked suite, restricted to the chosen warehouses.
            Q("#goods_spec_list").DbBind("goods.Suite.getDetailStock", warehouseIds, recId);
            // Summary stock figures for the same suite and warehouses; a null row leaves the
            // figures unchanged.
            Row row = DB.Row("goods.Suite.getStock", recId, warehouseIds);
            if (row != null)
            {
                Q("#suite_virtual_stock_num").SetValue(ModelUtils.ToGoodsNum(row["suite_virtual_stock_num"]), true);
                Q("#suite_avaliable_num").SetValue(ModelUtils.ToGoodsNum(row["suite_avaliable_num"]), true);
                Q("#total_amount").SetValue(ModelUtils.ToAmount(row["total_amount"]), true);

                // A null suite_cost_price is treated as no permission: both cost labels then show
                // the literal text 无权限 instead of an amount.
                object suiteCostPrice = row["suite_cost_price"];
                object suiteStockNum = row["suite_stock_num"];
                if (suiteCostPrice != null)
                {
                    Q("#span_suite_single_cost").SetValue(ModelUtils.ToAmount(row["suite_single_cost"]), true);
                    // A cost that converts to zero, for example 0.00, is displayed as a formatted
                    // zero amount; any other value is formatted as it is.
                    if (suiteCostPrice.ToDecimal(0.00m) == 0.00m)
                    {
                        Q("#span_suite_cost").SetValue(ModelUtils.ToAmount(0), true);

                    }
                    else
                    {
                        Q("#span_suite_cost").SetValue(ModelUtils.ToAmount(suiteCostPrice), true);
                    }
                }
                else
                {
                    Q("#span_suite_cost").SetValue("无权限", true);
                    Q("#span_suite_single_cost").SetValue("无权限", true);
                }


            }
        }

        string GetWarehouseIds()
        {
            // The widget value is cast to an int array; for [3, 7] this returns "3,7", and a null
            // value yields an empty string.
            int[] warehouseIds = (int[])Q("#warehouse_list").Value;
            string ids = string.Empty;
            if (warehouseIds != null)
            {
                ids = string.Join(",", warehouseIds);
            }
            return ids;
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // When no row is checked, OnClickSuiteList returns before its own ShowWarehouseStock
            // call, so the attribute is updated again here.
            OnClickSuiteList();
            ShowWarehouseStock();
        }

        // 绑定关联数据
        void OnBindTab(string name, Element el, int suiteId)
        {
            // Tab names not listed here are ignored; each case loads only the data for that tab,
            // for the given suite id.
            switch (name)
            {
                case "goods_spec":
                    // The warehouse list element is passed only to satisfy the handler's
                    // signature; OnSelectWarehouse reads the warehouses itself.
                    OnSelectWarehouse(Q("#warehouse_list"));
                    break;
                case "image":
                    // The image tab reads img_url from the suite record into #suite_pic.
                    Row row = DB.Row("goods.Suite.get", suiteId);
                    Q("#suite_pic").SetValue(row["img_url"], true);
                    break;
                case "api_goods":
                    Q("#api_goods_list").DbBind("goods.ApiGoods.getBySysId", 2, suiteId);
                    break;
                case "suite_warehouse":
                    Q("#suite_warehouse_list").DbBind("goods.GoodsAssign.getWarehouseByIdAdapter", suiteId, 3);
                    break;
                case "suite_logistics":
                    Q("#suite_logistics_list").DbBind("goods.GoodsAssign.getLogisticsByIdAdapter", suiteId, 3);
                    break;
                case "suite_log":
                    Q("#suite_log_list").DbBind("goods.GoodsLog.get", 2, suiteId, 0);
                    break;
            }
        }

        [Click("#btn_add"), Command("#mnu_new")]
        void OnClickAddSuite()
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            // suiteId 0 is what this code sends to the edit window when adding; the full list is
            // refreshed on OK so the new row appears.
            param["suiteId"] = 0;
            if (DoModal<GoodsSuiteEditWindow, Dictionary<string, object>>(null, param) == IDOK)
            {
                Q("#goods_suite_list").DbRefresh();
            }
        }

        [Click("#btn_chg"), Command("#mnu_modify"), DblClickTR("#goods_suite_list")]
        void OnClickEditSuite()
        {
            Element selected = Q("#goods_suite_list>tr:checked");
            if (selected == null)
            {
                Alert("请选择要修改的组合装");
                return;
            }
            int recId = selected.RecId();
            Dictionary<string, object> param = new Dictionary<string, object>();
            param["suiteId"] = recId;
            // After OK, the single suite is read again and bound into the checked row, and the
            // picture is updated, with no full refresh.
            if (DoModal<GoodsSuiteEditWindow, Dictionary<string, object>>(null, param) == IDOK)
            {
                Row row = DB.Row("goods.Suite.get", recId);
                selected.Bind(row, "suite_id", "goods.Suite.query");
                Q("#suite_pic").SetValue(row["img_url"], true);
            }
        }

        [Command("#mnu_copy_new")]
        void OnClickCopyNew()
        {
            Element selected = Q("#goods_suite_list>tr:checked");
            if (selected == null)
            {
                Alert("请选择要复制的组合装");
                return;
            }
            int recId = selected.RecId();
            Dictionary<string, object> param = new Dictionary<string, object>();
            param["suiteId"] = recId;
            // Copy passes the source suite id together with isCopyNew = 1; the copy is a new row,
            // so the whole list is refreshed.
            param["isCopyNew"] = 1;
            if (DoModal<GoodsSuiteEditWindow, Dictionary<string, object>>(null, param) == IDOK)
            {
                Q("#goods_suite_list").DbRefresh();

            }
        }

        [Click("#btn_del"), Command("#mnu_del")]
        void OnClickDeleteSuite()
        {
            List<int> ids = Q("#goods_suite_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请先选择组合装！");
                return;
            }
            if (!Confirm("确定要删除所选组合装吗？"))
            {
                return;
            }
            // The service returns a list of failures; each row is shown with order_no as the suite
            // name and error as the reason.
            IList errors = (IList)DB.Call("goods.Suite.delete", ids);
            if (errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "失败列表",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        {"order_no","组合装名称"},
                        {"error","错误原因"}
                    },
                    Rows = errors
                });
            }
            // Refreshes even after failures, so suites that were deleted leave the list.
            Q("#goods_suite_list").DbRefresh();
        }

        [Command("#fill_price")]
        void OnFillPrice()
        {
            List<int> ids = Q("#goods_suite_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择组合装!");
                return;
            }
            if (!Confirm("确定要填充所选组合装的价格？"))
            {
                return;
            }
            // After filling prices, the config switch decides between reloading every page row and
            // rebinding only the selected ids through batchQueryForReFresh.
            DB.Call("goods.Suite.FillPrice", ids);
            if (!onlyRefreshSelectedLine)
            {
                Q("#goods_suite_list").DbRefresh();
            }
            else
            {
                this.RebindSelected("#goods_suite_list", "goods.Suite.batchQueryForReFresh", "suite_id", ids, "goods.Suite.query", true);
            }
        }

        [Command("#mnu_goodssuite_logistics_set")]
        void OnSetSpecStockoutLogistics()
        {
            List<int> ids = Q("#goods_suite_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择组合装");
                return;
            }

            // Logistics counterpart of OnSetSpecStockoutWarehouse, also with type 3.
            DoModal<GoodsStockoutLogisticsWindow, GoodsStockoutLogisticsParams>(null, new GoodsStockoutLogisticsParams
            {
                ids = ids,
                type = 3
            });
        }

        [Command("#mnu_chg_label")]
        void ChangeGoodsLabel(Element e)
        {
            List<int> ids = Q("#goods_suite_list").SelectedRowsId();
            // matchType 2 and the selected ids go to the label dialog; the selected rows are
            // rebound only on OK.
            GoodsLabelSelectParams param = new GoodsLabelSelectParams
            {
                matchType = 2,
                ids = ids
            };
            if (DoModal<GoodsLabelSelectWindow, GoodsLabelSelectParams>(null, param) == IDOK)
            {
                this.RebindSelected("#goods_suite_list", "goods.Suite.batchQuery", "suite_id", ids, "goods.Suite.query", true);
            }
        }

        [Command("#mnu_update_weight")]
        void ChangeGoodsWeightBySpec(Element e)
        {
            List<int> ids = Q("#goods_suite_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请先选择组合装！");
                return;
            }
            if (!Confirm("确定要更新所选组合装重量吗？"))
            {
                return;
            }
            // Updates suite weights from their components and then refreshes the whole list.
            DB.Call("goods.Suite.updateSuitWeightBySpec", ids);
            Q("#goods_suite_list").DbRefresh();
        }


        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Collects every [qp] input inside .flat_bar; deleted is forced to false, so the list
            // shows only suites that are not deleted.
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            param["deleted"] = false;
            Q("#goods_suite_list").DbPageBind2("goods.Suite.query", suiteCustHeaders, param);
        }

        /*
         * 导入商家编码
         */
        [MouseClick("#btn_search_by_suite_no")]
        void OnClickSearchBySpecNo()
        {
            // Searches by a pasted or imported column of suite numbers, each limited to 39
            // characters.
            ExcelColumnImportParams param = new ExcelColumnImportParams();
            param.Title = "导入商家编码";
            param.ColumnName = "商家编码";
            param.MaxCharCount = 39;
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                // This query replaces the filter bar entirely: only the imported list and deleted
                // = false are sent.
                Dictionary<string, object> param2 = new Dictionary<string, object>
                {
                    { "no_list",param.ColumnData },
                    { "deleted", false }
                };
                Q("#goods_suite_list").DbPageBind2("goods.Suite.query", suiteCustHeaders, param2);
            }
        }

        /*
        * 导入组合装名称
        */
        [MouseClick("#btn_search_by_suite_name")]
        void OnClickSearchBySuiteName()
        {
            // Same flow as the number import, but for suite names of up to 254 characters, sent as
            // name_list.
            ExcelColumnImportParams param = new ExcelColumnImportParams();
            param.Title = "导入组合装名称";
            param.ColumnName = "组合装名称";
            param.MaxCharCount = 254;
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                Dictionary<string, object> param2 = new Dictionary<string, object>
                {
                    { "name_list",param.ColumnData },
                    { "deleted", false }
                };
                Q("#goods_suite_list").DbPageBind2("goods.Suite.query", suiteCustHeaders, param2);
            }
        }

        /*
         * 导入单品商家编码
         */
        [MouseClick("#btn_search_by_spec_no")]
        void OnClickSearchBySpec()
        {
            // Imports single item codes as spec_no_list, so the search matches suites by their
            // components.
            ExcelColumnImportParams param = new ExcelColumnImportParams();
            param.Title = "导入单品商家编码";
            param.ColumnName = "单品商家编码";
            param.MaxCharCount = 39;
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                Dictionary<string, object> param2 = new Dictionary<string, object>
                {
                    { "spec_no_list",param.ColumnData },
                    { "deleted", false }
                };
                Q("#goods_suite_list").DbPageBind2("goods.Suite.query", suiteCustHeaders, param2);
            }
        }

        [Click("#btn_print")]
        [MouseClick("#btn_print_more")]
        void OnClickPrint(Element btn)
        {
            List<int> suiteIds = Q("#goods_suite_list").SelectedRowsId();
            if (suiteIds.Count == 0)
            {
                Alert("请选择要打印的组合装");
                return;
            }
            // The plain print button prints silently; only #btn_print_more turns silent off so
            // print options are shown.
            bool slient = true;
            if (btn.Test("#btn_print_more"))
            {
                //打印选项
                slient = false;
            }
            OnPrint(suiteIds, slient);
        }

        void OnPrint(List<int> suiteIds, bool slient = true)
        {
            // An empty id list goes through ShowErrMsg, which can also play the failure sound.
            if (suiteIds == null || suiteIds.Count == 0)
            {
                ShowErrMsg("无可打印数据");
                return;
            }
            // The accessor ignores its template, ids and extra arguments and always queries the
            // suite ids captured from this call.
            Func<PrintTemplate, List<int>, object, IList> accessor = delegate (PrintTemplate template, List<int> orderIds, object ext)
            {
                return (IList)DB.Call("goods.Suite.queryGoodsSuiteForPrint", suiteIds);
            };
            PrintHelper.Print(this, "组合装名称", "goods_suite", null, accessor, slient, null, 1);
        }

        /// <summary>
        /// With succ true only the success sound plays and no alert is shown; every call in this
        /// window uses the default false.
        /// </summary>
        void ShowErrMsg(string messge, bool succ = false)
        {
            if (openVoicePrompt && audio != null)
            {
                audio.Play(succ ? "s" : "f");
            }
            if (!succ)
            {
                Alert(messge);
            }
        }

        [Click("#btn_recyle")]
        void OnClickRecyle()
        {
            DoModal<GoodsSuiteDeleteWindow, bool>(null, false);
        }

        /**
       * 修改标记
       * */
        [Click("#btn_flag")]
        void OnClickFlag()
        {
            // The flag dropdown is refreshed whatever the dialog returns, so flag edits made there
            // show up.
            DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.GOODS);
            //刷新标记列表
            Q("#goods_flag").DbRefresh();
        }
        /*
         * 修改组合装修改标记 
         */
        [SelectChanged("#goods_flag")]
        void OnChgFlag(Element e)
        {
            // The flag chosen in the dropdown is applied to all selected suites after
            // confirmation; the selected rows are then rebound.
            int flag = e.IntegerValue;
            List<int> ids = Q("#goods_suite_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择组合装");
                return;
            }
            if (!Confirm("确定修改所选组合装的标记吗？"))
            {
                return;
            }
            DB.Exec("goods.Suite.chgFlag", ids, flag);
            this.RebindSelected("#goods_suite_list", "goods.Suite.batchQuery", "suite_id", ids, "goods.Suite.query", true);

        }

        /*
         * 修改货品品牌
         * */
        [Command("#goods_suite_ctx_menu > #mnu_chg_brand")]
        void OnChgBrand(Element e, BehaviorArguments evt)
        {
            List<int> ids = Q("#goods_suite_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择组合装");
                return;
            }
            if (!Confirm("确定修改所选组合装的品牌吗？"))
            {
                return;
            }
            // The brand id comes from the value attribute of the menu item that raised the
            // command.
            DB.Exec("goods.Suite.chgBrand", ids, evt.Target.AttrInt("value"));
            this.RebindSelected("#goods_suite_list", "goods.Suite.batchQuery", "suite_id", ids, "goods.Suite.query", true);
        }

        /**
         * 修改打印内容
         * */
        [Command("#mnu_chg_print > li")]
        void OnChgPrint(Element e)
        {
            List<int> ids = Q("#goods_suite_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择组合装");
                return;
            }
            if (!Confirm("确定修改所选组合装的打印内容吗？"))
            {
                return;
            }
            // Print type changes can fail per suite; failures are listed by suite number, and the
            // selected rows are rebound either way.
            IList errors = (IList)DB.Call("goods.Suite.chgPrintType", ids, e.Attr("value"));
            if (errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "失败列表",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        {"order_no","商家编码"},
                        {"error","错误原因"}
                    },
                    Rows = errors
                });
            }
            this.RebindSelected("#goods_suite_list", "goods.Suite.batchQuery", "suite_id", ids, "goods.Suite.query", true);
        }

        [Command("#mnu_open_page")]
        void OnOpenPlatformPage()
        {
            // Works on the platform goods tab rather than the suite list, using the row's shop_id
            // data and its goods_id and spec_id fields.
            Element selected = Q("#api_goods_list > tr:checked");
            if (selected == null)
            {
                Alert("请选择货品");
                return;
            }
            int shopId = selected.GetData("shop_id");
            string platformGoodsId = selected.Field("goods_id").StringValue;
            string platformSpecId = selected.Field("spec_id").StringValue;
            GoodsFacade.LaunchGoodsPage(this, shopId, platformGoodsId, platformSpecId);
        }

        [Event(Code = 1, Cmd = 65540, Target = "#goods_class option")]
        void OnGoodsClassChanged(Element e)
        {
            // Closes the class popup before any alert or confirm is shown.
            Q("#goods_class").HidePopup();
            List<int> ids = Q("#goods_suite_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要修改的组合装！");
                return;
            }
            if (!Confirm("确定要修改选定行的分类？"))
            {
                return;
            }
            // The class id comes from the chosen option's value attribute.
            DB.Exec("goods.Suite.chgClass", ids, e.AttrInt("value"));
            this.RebindSelected("#goods_suite_list", "goods.Suite.batchQuery", "suite_id", ids, "goods.Suite.query", true);
        }

        [Click("#btn_export")]
        void OnClickExport()
        {
            DoModal<GoodsSuiteExportWindow, bool>(null, false);
        }

        [Command("#mnu_cmd_refresh_rate")]
        void OnChgPrint()
        {
            List<int> ids = Q("#goods_suite_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择组合装");
                return;
            }
            if (!Confirm("确定更新所选组合装吗？"))
            {
                return;
            }
            // Failures are shown, but the list is not refreshed afterwards.
            IList errors = (IList)DB.Call("goods.Suite.refreshRate", ids);
            if (errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "失败列表",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        {"order_no","组合装名称"},
                        {"error","错误原因"}
                    },
                    Rows = errors
                });
            }
        }

        [Click("#stock_list_switch_left")]
        void OnClickSwitchLeft()
        {
            // Only affects later row clicks; the stock list already shown is not rebound here.
            switchFlag = !switchFlag;
        }

        [Click("#btn_add_image")]
        void OnAddImage()
        {
            if (currentRecId == 0)
            {
                Alert("请选择组合装");
                return;
            }
            // Asks for an image URL; after OK the URL is written to #suite_pic, and that widget's
            // value is saved for currentRecId.
            TextInput input = new TextInput
            {
                Title = "请输入图片URL："
            };

            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[]{
                input
            }) == IDOK)
            {
                Element element = Q("#suite_pic");
                element.SetValue(input.Value, true);
                DB.Call("goods.Suite.updateImage", Q("#suite_pic").StringValue, currentRecId);
            }
        }

        [Click("#btn_upload_image")]
        void OnUploadImage()
        {
            if (currentRecId == 0)
            {
                Alert("请选择组合装");
                return;
            }
            // A null or empty path means no file was chosen, and nothing changes.
            string localPath = Utils.GetOpenFile(Hwnd(true), "PNG,JPG,GIF|PNG;*.png;JPG;*.jpg;GIF;*.gif;|");
            if (String.IsNullOrEmpty(localPath))
            {
                return;
            }
            // A null URL from the upload stops the handler before the picture or record is
            // touched.
            string url = ImageService.UploadToCOS(Hwnd(true), localPath);
            if (url == null)
            {
                return;
            }
            Element element = Q("#suite_pic");
            element.SetValue(url, true);
            DB.Call("goods.Suite.updateImage", element.StringValue, currentRecId);
        }

        [Click("#btn_delete_image")]
        void OnDeletedImage()
        {
            if (currentRecId == 0)
            {
                Alert("请选择组合装");
                return;
            }
            // An empty string clears the stored image first, then the preview.
            DB.Call("goods.Suite.updateImage", string.Empty, currentRecId);
            Q("#suite_pic").SetValue(string.Empty, true);
        }

        /// <summary>
        /// 组合装库存查询
        /// </summary>
        [Command("#mnu_suite_stock_query")]
        void OnSuiteStockQuery()
        {
            // Only a null row list is rejected; each selected row's id is collected for the stock
            // dialog.
            List<Element> rows = Q("#goods_suite_list").SelectedRows();
            if (rows == null)
            {
                return;
            }
            List<int> suiteIds = new List<int> { };
            rows.ForEach(e => suiteIds.Add(e.RecId()));
            GoodsSuiteStockParams param = new GoodsSuiteStockParams
            {
                suiteIds = suiteIds
            };
            DoModal<GoodsSuiteStockWindow, GoodsSuiteStockParams>(null, param);
        }

        [GotFocus("#goods_suite_list > tr:not(.header)[edit] > td")]
        void OnGetFocusOnEdit(Element e)
        {
            // Shifts the previous value into pastVal before recording this cell's value, keeping
            // the two most recent focus values.
            pastVal = oldValue;
            oldValue = e.GetValue().ToString();
        }

        [LostFocus("#goods_suite_list > tr:not(.header)[edit] > td")]
        void OnLostFocusOnEdit(Element e)
        {
            Element parent = e.Parent;
            // Comparing against both values covers either order of the focus events; for example
            // "A01" edited to "A02" matches neither and marks the row.
            if (e.StringValue.Equals(pastVal) || e.StringValue.Equals(oldValue))
            {
                return;
            }
            // An empty modified attribute on the row is what OnClickSaveModify selects on.
            parent.SetAttr("modified", string.Empty, true);
        }

        /// <summary>
        /// 批量编辑
        /// </summary>
        [Click("#btn_batch_modify")]
        void OnClickBatchModify()
        {
            // Marks every data row editable and disables the widgets and buttons inside its cells
            // so they do not interfere with editing.
            this.A("#goods_suite_list > tr:not(.header)").ForEach(tr =>
            {
                tr.SetAttr("edit", string.Empty, true)
              .ForEach(o => o.SetState(0, ElementState.STATE_DISABLED, true),
              "td > widget,td button");
            });
        }

        [Click("#btn_save_modify")]
        void OnClickSaveModify()
        {
            // Only suite_no is collected from each modified row.
            string[] fields = new string[] {
                "suite_no"
            };
            List<Dictionary<string, object>> param = new List<Dictionary<string, object>>();
            A("#goods_suite_list > tr:not(.header)[edit][modified]").ForEach(e =>
            {
                // Each entry holds the row's editable fields plus its suite_id, for example
                // suite_no "S-9" with suite_id 42.
                Dictionary<string, object> param1 = e.Fields(false, fields);
                param1["suite_id"] = e.RecId();
                param.Add(param1);
            });
            if (param.Count == 0)
            {
                // Saving with no modified rows raises an AlertException instead of calling the
                // service.
                throw new AlertException("没有修改的数据");
            }
            IList errors = (IList)DB.Call("goods.Suite.batchModifySuite", param);
            if (errors.Count != 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "失败列表",
                    Head = new TupleList
                    {
                        {"order_no","错误组合装"},
                        {"error","错误信息"}
                    },
                    Rows = errors,
                });
            }
            else
            {
                Alert("修改完成");
            }
            // Both trackers are cleared so values from before the save cannot hide changes made in
            // the next edit session.
            oldValue = string.Empty;
            pastVal = string.Empty;
            Q("#goods_suite_list").DbRefresh();
        }

        /// <summary>
        /// 商家编码重写任务管理
        /// </summary>
        [Click("#btn_error_rewrite_spec_no_mgr")]
        void OnClickErrorRewriteSpecNoMgr()
        {
            // The job manager dialog receives a plain placeholder object as its parameter.
            object param = new object();
            DoModal<RewriteSpecNoErrorJobMgrWindow, object>(null, param);
        }

        /// <summary>
        /// 包含单品
        /// </summary>
        [Click("#btn_contain_spec")]
        void OnClickContainSpec()
        {
            // #contain_spec holds comma-separated item ids; "12,,34" parses to [12, 34] because
            // empty entries are removed.
            string containSpecText = Q("#contain_spec").Value.ToString();
            List<int> targetIds = new List<int>();
            int containGoodsCount = Q("[qp=contain_goods_count]").IntegerValue;
            int goodsRelation = Q("[qp=goods_relation]").IntegerValue;
            int containMode = Q("[qp=contain_mode]").IntegerValue;
            if (containSpecText != string.Empty)
            {
                string[] strIds = containSpecText.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (strIds != null)
                {
                    foreach (string strId in strIds)
                    {
                        targetIds.Add(int.Parse(strId));
                    }
                }
                else
                {
                    targetIds = null;
                }
            }
            TradeSelectGoodsParams param = new TradeSelectGoodsParams()
            {
                curTargetIds = targetIds,
                goodsRelevation = goodsRelation,
                showOnly = false,
                onlySpec = true,
                mode = containMode
            };

            if (DoModal<TradeSelectGoodsWindow, TradeSelectGoodsParams>(null, param) == IDOK)
            {
                // On OK, the chosen ids are written back as a comma string, and #spec_txt shows
                // their count, such as "2种" for two ids.
                string container = string.Join(",", param.curTargetIds);
                string containerInput = string.Empty;
                if (param.curTargetIds.Count > 0)
                {
                    containerInput = param.curTargetIds.Count.ToString() + "种";
                }
                Q("#spec_txt").SetValue(containerInput, true);
                Q("#contain_spec").SetValue(container, true);
                Q("[qp=contain_mode]").SetValue(param.mode, true);
                // A positive relation stores the selected count and the relation; otherwise both
                // filters are reset to empty and 0.
                if (param.goodsRelevation > 0)
                {
                    containGoodsCount = param.curTargetIds.Count;
                    Q("[qp=contain_goods_count]").SetValue(containGoodsCount, true);
                    Q("[qp=goods_relation]").SetValue(param.goodsRelevation, true);
                }
                else
                {
                    Q("[qp=contain_goods_count]").SetValue(string.Empty, true);
                    Q("[qp=goods_relation]").SetValue(0, true);
                }
            }
            else
            {
                // On cancel, the related filters are cleared only when no ids are stored, so an
                // existing selection survives.
                if (Q("#contain_spec").GetValue().ToString() == string.Empty)
                {
                    Q("#spec_txt").SetValue(string.Empty, true);
                    Q("[qp=contain_goods_count]").SetValue(string.Empty, true);
                    Q("[qp=goods_relation]").SetValue(0, true);
                    Q("[qp=contain_mode]").SetValue(0, true);
                }
            }
        }

        [Command("#mnu_chg_tax_code li")]
        void OnChgTaxCode(Element e, BehaviorArguments evt)
        {
            List<int> ids = Q("#goods_suite_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择组合装");
                return;
            }
            // An li item supplies its value attribute; any other element supplies its integer
            // value.
            int taxCodeId = e.TagName == "li" ? e.AttrInt("value") : e.IntegerValue;
            DB.Call("goods.Suite.chgTaxCode", ids, taxCodeId);
            this.RebindSelected("#goods_suite_list", "goods.Suite.batchQuery", "suite_id", ids, "goods.Suite.query", true);
        }

        [Click("#tax_code_setting")]
        void OnClickTaxCodeSetting()
        {
            if (DoModal<TaxGoodsCodeSelectWindow, object>(null, (object)null) == IDOK) 
            {
                // On OK, the tax code menu is reloaded so new codes can be chosen.
                Q("#mnu_chg_tax_code").DbRefresh();
            }

        }


    }
}
