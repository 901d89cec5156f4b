/*
 * Runs a stock count order window: the user picks a warehouse and count mode, searches stock into
 * #stock_goods_list, copies checked rows into #select_goods_list, then saves, submits or imports
 * goods against the order. The fields warehouseId, pdId and lastPdMode are shared by the handlers:
 * every search sends warehouseId, Save inserts while pdId is 0 and updates afterwards, and OnReset
 * zeroes pdId so the next save creates a new order. Opened with a nonzero argument, the window
 * loads that order instead and disables editing unless its status is 20. An abstract base window
 * seeds a seven-day search range, and a separate dialog loads and stores the autocheck_* settings.
 */
using System;
using System.Collections.Generic;
using LorreZo.Model;
using System.Windows.Forms;
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;
using LorreZo.Control;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_pd/stock_pd.html", Title = "盘点开单", Width = 1060, Height = 670, Style = Style.WS_VSCROLL, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class StockPdWindow : BaseWindow<int>
    {
        /// <summary>
        /// True only when the window was opened on an existing order; save and submit then end the
        /// dialog with 1 instead of keeping the form open.
        /// </summary>
        bool popup;
        /// <summary>
        /// Set from the warehouse selector on load and on change, or from the loaded order's
        /// warehouse_id; a value of 0 blocks both save paths.
        /// </summary>
        int warehouseId;
        /// <summary>
        /// Id of the order being edited; 0 means none yet, so Save inserts and stores the returned
        /// id here.
        /// </summary>
        int pdId;
        /// <summary>
        /// Mode that was selected before the current change, restored when the user declines to
        /// clear the selection list.
        /// </summary>
        int lastPdMode;
        protected override void OnLoad()
        {
            warehouseId = Q("#sel_warehouse_list").IntegerValue;
            Q("#stock_goods_list").Xcall("attach", "wms.StockSpec.query");
            if (args != 0)//显示盘点单详情
            {
                popup = true;
                pdId = args;
                Q("#basic_info").DbBind("wms.StockPd.get", pdId);
                Q("#select_goods_list").DbBind("wms.StockPd.getPdGoods", pdId);
                Q("#btn_save_by_search").SetStyleAttr("display", "none");
                // Read after #basic_info is bound, so the order's own warehouse replaces the
                // selector value read at the top of OnLoad.
                warehouseId = Q("#basic_info").GetData("warehouse_id", 0);
                var status = Q("#basic_info").GetData("status", 0);
                // Only status 20 stays editable and gets a search; any other status disables the
                // header, buttons, import controls and edit widgets.
                if (status != 20)
                {
                    SetTitle("查看盘点单");
                    Q("body").SetAttr("show_mode", "show_view");
                    this.ForEach(el => el.SetState(ElementState.STATE_DISABLED), "#basic_info,btn,[import_code],.edit_with_btn");
                }
                else
                {
                    SetTitle("编辑盘点单");
                    OnSearch();
                }
                Q("#btn_reset").SetStyleAttr("display", "none");
                this.Maximize();
            }
            else
            {
                // For a new order this empties the selection list, sets up the day-limit input for
                // the current mode and runs the first search.
                OnPdModeChange(Q("#sel_pd_mode"));
            }
            Q("#btn_add").SetAttr("not_show", string.Empty);
            // Recorded after loading so the first mode change has a value to revert to.
            lastPdMode = Q("#sel_pd_mode").IntegerValue;
        }
        /// <summary>
        /// Switching mode empties #select_goods_list; when it holds more than one child the user is
        /// asked first, and cancelling puts the selector back to lastPdMode without searching.
        /// </summary>
        [SelectChanged("#sel_pd_mode")]
        void OnPdModeChange(Element e)
        {
            if (Q("#select_goods_list").ChildrenCount > 1 && !Confirm("切换盘点方案会清空下方选择列表是否切换", "示例ERP旗舰版"))
            {
                e.SetValue(lastPdMode);
                return;
            }
            Q("#select_goods_list").ListViewClear();
            lastPdMode = e.IntegerValue;
            // Blanks the day limit so a value typed under the previous mode is not sent with the
            // next search.
            Q("[qp=limit_day]").SetValue(string.Empty);
            // Modes 2 and 1 show the day-limit input with different captions and any other mode
            // hides it. Example: switching to 1 shows the input, then OnSearch queries by
            // position.
            if (lastPdMode == 2)
            {
                Q("#limit_day_msg_div").SetHtml("天库存发生变化", 0);
                Q("#limit_day_div").SetStyleAttr("display", "block"); ;
            }
            else if (lastPdMode == 1)
            {
                Q("#limit_day_msg_div").SetHtml("天货位库存发生变化", 0);
                Q("#limit_day_div").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#limit_day_div").SetStyleAttr("display", "none");
            }
            OnSearch();
        }

        [SelectChanged("#sel_warehouse_list")]
        void OnWarehouseChange(Element e)
        {
            warehouseId = Q("#sel_warehouse_list").IntegerValue;
            OnSearch();
        }

        /// <summary>
        /// Builds query params from the [qp] inputs under .flat_bar, adds warehouseId and
        /// page-binds the stock list: mode 1 uses wms.StockPd.queryPosition, every other mode
        /// wms.StockSpec.query. It then sets not_show on #btn_add, which only a checked row clears
        /// again.
        /// </summary>
        [Click("#btn_search")]
        void OnSearch()
        {
            var pdMode = Q("#sel_pd_mode").IntegerValue;
            var queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            if (pdMode == 1)
            {
                queryParams["warehouse_id"] = warehouseId;
                Q("#stock_goods_list").DbPageBind("wms.StockPd.queryPosition", queryParams);
            }
            else
            {
                queryParams["warehouse_id"] = warehouseId;
                Q("#stock_goods_list").DbPageBind("wms.StockSpec.query", queryParams);
            }
            Q("#btn_add").SetAttr("not_show", string.Empty);
        }

        /// <summary>
        /// Imports a column of spec codes and reruns the same mode-dependent search, filtered by
        /// no_list with no_list_type spec_no; nothing changes unless the dialog returns IDOK.
        /// </summary>
        [MouseClick("#btn_search_by_spec_no")]
        void OnClickSearchBySpecNo()
        {
            var p = new LorreZo.Control.ExcelColumnImportParams()
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39,
            };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, p) == IDOK)
            {
                var queryParams = this.ToQueryParam(".flat_bar", "[qp]");
                var pdMode = Q("#sel_pd_mode").IntegerValue;
                queryParams.Add("no_list", p.ColumnData);
                queryParams.Add("no_list_type", "spec_no");
                if (pdMode == 1)
                {
                    queryParams["warehouse_id"] = warehouseId;
                    Q("#stock_goods_list").DbPageBind("wms.StockPd.queryPosition", queryParams);
                }
                else
                {
                    queryParams["warehouse_id"] = warehouseId;
                    Q("#stock_goods_list").DbPageBind("wms.StockSpec.query", queryParams);
                }
                Q("#btn_add").SetAttr("not_show", string.Empty);
            }
        }

        /// <summary>
        /// Only mode 1 accepts position codes, so other modes get an alert and no dialog; this
        /// import always queries by position.
        /// </summary>
        [MouseClick("#btn_search_by_position_no")]
        void OnClickSearchByPositionNo()
        {
            var pdMode = Q("#sel_pd_mode").IntegerValue;
            if (pdMode != 1)
            {
                Alert("仅支持货位盘点", false, "示例ERP旗舰版");
                return;
            }
            var p = new LorreZo.Control.ExcelColumnImportParams()
            {
                Title = "导入货位编号",
                ColumnName = "货位编号",
                MaxCharCount = 39,
            };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, p) == IDOK)
            {
                var queryParams = this.ToQueryParam(".flat_bar", "[qp]");
                queryParams.Add("no_list", p.ColumnData);
                queryParams.Add("no_list_type", "position_no");
                queryParams["warehouse_id"] = warehouseId;
                Q("#stock_goods_list").DbPageBind("wms.StockPd.queryPosition", queryParams);
                Q("#btn_add").SetAttr("not_show", string.Empty);
            }
        }
        /// <summary>
        /// Clears not_show on #btn_add once any stock row is checked; it is set again only by
        /// searches and refresh.
        /// </summary>
        [MouseClick("#stock_goods_list")]
        void OnClickStockGoodsList()
        {
            var selectTr = Q("#stock_goods_list > tr:checked");
            if (selectTr != null)
            {
                Q("#btn_add").RemoveAttr("not_show");
            }
        }
        /// <summary>
        /// Re-runs the stock list's current query and sets not_show on #btn_add again.
        /// </summary>
        [Command("#mnu_refresh")]
        void OnClickRefresh()
        {
            Q("#stock_goods_list").DbRefresh();
            Q("#btn_add").SetAttr("not_show", string.Empty);
        }
        /// <summary>
        /// Copies each checked stock row into the selection list through the template row, keyed by
        /// spec_id plus position_id, so a pair already listed is never added twice. Example:
        /// checking (5,0) and (5,3) while (5,0) is listed adds only (5,3), and the existing (5,0)
        /// row is checked and scrolled into view.
        /// </summary>
        [DblClickTR("#stock_goods_list")]
        [Click("#btn_add")]
        [Command("#mnu_add")]
        void OnClickAdd()
        {
            if (Q("#stock_goods_list > tr:checked") == null)
                return;
            var selectGoodsList = Q("#select_goods_list");
            var tempTr = Q("#select_goods_list_template > tr");
            var marked = false;
            this.ForEach(element =>
            {
                var specId = element.GetData("spec_id", 0);
                var positionId = element.GetData("position_id", 0);
                var findEl = selectGoodsList.Q(string.Format("tr[data-spec_id='{0}'][data-position_id='{1}']", specId, positionId));
                if (findEl != null)
                {
                    // Only the first duplicate found is checked and scrolled to; later ones are
                    // skipped silently.
                    if (!marked)
                    {
                        findEl.SetState(ElementState.STATE_CHECKED).ScrollToView();
                        marked = true;
                    }
                    return;
                }
                // Takes field values except those flagged not_update or not_insert; the ids are
                // stored as data on the new row because duplicate lookups and Save read them from
                // there.
                var keyValuePair = element.Inputs("[field]:not([not_update]):not([not_insert])");
                var newTr = tempTr.Clone().AppendTo(selectGoodsList, true);
                newTr.Bind(keyValuePair, null, null, (string[])null).SetData("spec_id", specId, true).SetData("position_id", positionId, true);
            }, "#stock_goods_list > tr:checked");
        }
        /// <summary>
        /// Double-click, button and menu all delete every checked row after confirmation; fix_seq
        /// then runs on the updated list.
        /// </summary>
        [DblClickTR("#select_goods_list")]
        [Click("#btn_delete")]
        [Command("#mnu_delete")]
        void OnClickDelete()
        {
            if (!Confirm("确定删除所选货品？", "示例ERP旗舰版"))
                return;
            Q("#select_goods_list").A(":root > tr:checked").ForEach(e => e.Destroy(false, false));
            Q("#select_goods_list").Update(true).Xcall("fix_seq");
        }
        [Click("#btn_clear_remark")]
        void OnClearRemark()
        {
            // Clears only the remark field of checked rows; with none checked the user is alerted
            // instead.
            var list = Q("#select_goods_list").A(":root > tr:checked");
            if (list.Count == 0)
            {
                Alert("请选择货品", false, "示例ERP旗舰版");
            }
            else
            {
                list.ForEach(e => e.Field("remark").SetValue(string.Empty));
            }            
        }
        /// <summary>
        /// Checks warehouseId, collects header fields and one detail per non-header row (spec_id,
        /// remark and the row's position_id), then inserts or updates depending on pdId and passes
        /// isSubmit through. A DbException is shown and turned into false, so callers stop before
        /// their success messages.
        /// </summary>
        bool Save(bool isSubmit)
        {
            if (warehouseId == 0)
            {
                Alert("请选择盘点仓库", false, "示例ERP旗舰版");
                return false;
            }
            var head = Q("#basic_info").Fields(false, "warehouse_id", "mode", "defect_mode", "remark", "operator_id");
            var detailParams = new List<object>();
            Q("#select_goods_list").ForEach(element =>
            {
                var data = element.Fields(true, "spec_id", "remark");
                data["position_id"] = element.GetData("position_id", 0);
                detailParams.Add(data);
            }, "tr:not(.header)");
            try
            {
                if (pdId == 0)
                {
                    // The insert result becomes pdId, so saving the same window again updates that
                    // order instead of inserting another.
                    pdId = (int)DB.Call("wms.StockPd.insert", head, detailParams, isSubmit);
                }
                else
                {
                    head["rec_id"] = pdId;
                    DB.Call("wms.StockPd.update", head, detailParams, isSubmit);
                }
                return true;
            }
            catch (DbException e)
            {
                ShowException(e);
                return false;
            }
        }
        /// <summary>
        /// Re-enables import controls, buttons other than reset and both selectors, blanks the
        /// header fields and the selection list, and zeroes pdId so the next Save inserts; the
        /// stock search results stay as they are.
        /// </summary>
        [Click("#btn_reset")]
        void OnReset()
        {
            this.ForEach(e => e.SetState(0, ElementState.STATE_DISABLED), "[import_code],btn:not(#btn_reset),#sel_warehouse_list, #sel_pd_mode");
            Q("[field=pd_no]").SetValue(string.Empty);
            Q("[field=creator_name]").SetValue(string.Empty);
            Q("[field=remark]").SetValue(string.Empty);
            Q("[field=operator_id]").SetValue("0");
            Q("#select_goods_list").ListViewClear();
            pdId = 0;
        }
        /// <summary>
        /// Saves first so the import has a pd_id to send, then reloads the order, which locks
        /// warehouse and mode before the import runs with pd_id, warehouse_id, pdType 1 and
        /// pd_mode.
        /// </summary>
        [Click("[import_code='pd_goods1'] button")]
        void OnImportGoods(Element btn)
        {
            if (!Save(false))
                return;
            LoadStocPdOrder(pdId);//导入时加载
            var param = new Dictionary<string, object>();
            param["pd_id"] = pdId;
            param["warehouse_id"] = warehouseId;
            param.Add("pdType", 1);
            param["pd_mode"] = Q("#sel_pd_mode").IntegerValue;
            var pRet = Q("[import_code=pd_goods1]").Import(param);
            // A dictionary result carries an error to show; otherwise the result is cast to int,
            // where 0 leaves the list alone and any other value rebinds it from the stored order.
            if (pRet is Dictionary<string, object>)
            {
                //错误提示
                ShowException(pRet);
                return;
            }
            if ((int)pRet == 0) return;
            Q("#select_goods_list").DbBind("wms.StockPd.getPdGoods", pdId);
        }
        /// <summary>
        /// Saves without submitting; a popup ends with 1, otherwise the saved header and rows are
        /// rebound and the selectors locked.
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!Save(false))
                return;
            Alert("保存成功", false, "示例ERP旗舰版");
            if (popup)
            {
                EndDialog(1);
            }
            else
            {
                LoadStocPdOrder(pdId);
            }
        }
        /// <summary>
        /// Submits; outside a popup the form is reset so the next order starts again with pdId 0.
        /// </summary>
        [Click("#btn_submit")]
        void OnClickSubmit()
        {
            if (!Save(true))
                return;
            Alert("提交成功", false, "示例ERP旗舰版");
            if (popup)
            {
                EndDialog(1);
            }
            else
            {
                OnReset();
            }          
        }
        /// <summary>
        /// Rebinds header and selection list from the stored order and disables the warehouse and
        /// mode selectors; OnReset is what enables them again.
        /// </summary>
        protected void LoadStocPdOrder(int pdId)//加载
        {
            Q("#basic_info").DbBind("wms.StockPd.get", pdId);
            Q("#select_goods_list").DbBind("wms.StockPd.getPdGoods", pdId);
            //锁定
            this.ForEach(e => e.SetState(ElementState.STATE_DISABLED), "#sel_warehouse_list, #sel_pd_mode");
        }
        /// <summary>
        /// Creates an order straight from the current search filters rather than the selection
        /// list, sending a header without operator_id. On success OnReset zeroes the returned pdId,
        /// so the form starts a new order; on error nothing is reset.
        /// </summary>
        [MouseClick("#btn_save_by_search")]
        void OnClickSaveBySearch()
        {
            if (warehouseId == 0)
            {
                Alert("请选择盘点仓库", false, "示例ERP旗舰版");
                return;
            }
            var head = Q("#basic_info").Fields(false, "warehouse_id", "mode", "defect_mode", "remark");
            var queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            queryParams["warehouse_id"] = warehouseId;
            try
            {
                pdId = (int)DB.Call("wms.StockPd.insertBySearch", queryParams, head);
            }
            catch (DbException e)
            {
                ShowException(e);
                return;
            }
            Alert("保存成功", false, "示例ERP旗舰版");
            OnReset();
        }
    }

    /// <summary>
    /// Base for windows whose search range defaults to the seven days ending at Session.Now, with
    /// the same values also stored as defval on #pd_from and #pd_to. Subclasses supply the
    /// #btn_search handler.
    /// </summary>
    abstract class PdAbnormalWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            var endDate = Session.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Same time of day as the end value, seven days earlier.
            var startDate = Session.Now.Subtract(TimeSpan.FromDays(7)).ToString("yyyy-MM-dd HH:mm:ss");
            Q("#pd_from").SetValue(startDate).SetAttr("defval", startDate);
            Q("#pd_to").SetValue(endDate).SetAttr("defval", endDate);
        }
        protected override void OnUnload()
        {
            base.OnUnload();
        }
        [Click("#btn_search")]
        protected abstract void OnClickSearch();
    }

    /// <summary>
    /// Loads the autocheck_* settings into checkboxes, the flag list and a date range, and writes
    /// them back when saved.
    /// </summary>
    [Window(View = "sales/trade_check/trade_quick_check.html", Title = "订单快速审核", Width = 800, Height = 600, Style = Style.WS_VSCROLL, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class TradeFastCheckConfigWindow : BaseWindow<bool>
    {
        protected override void OnLoad()
        {
            //加载
            Q("#cb_no_customer_remark").SetValue(LDB.Cfg.Get("autocheck_nobuyermessage", 0));
            Q("#cb_no_remark").SetValue(LDB.Cfg.Get("autocheck_nocsremark", 0));
            Q("#cb_no_favourable").SetValue(LDB.Cfg.Get("autocheck_nodiscount", 0));
            Q("#cb_no_invoice").SetValue(LDB.Cfg.Get("autocheck_noinvoice", 0));
            Q("#cb_no_gift").SetValue(LDB.Cfg.Get("autocheck_nogift", 0));
            Q("#cb_stock_enough").SetValue(LDB.Cfg.Get("autocheck_stockenough", 0));
            Q("#cb_flag_red").SetValue(LDB.Cfg.Get("autocheck_flagred", 0));
            Q("#cb_flag_yellow").SetValue(LDB.Cfg.Get("autocheck_flagyellow", 0));
            Q("#cb_flag_green").SetValue(LDB.Cfg.Get("autocheck_flaggreen", 0));
            Q("#cb_flag_blue").SetValue(LDB.Cfg.Get("autocheck_flagblue", 0));
            Q("#cb_flag_purple").SetValue(LDB.Cfg.Get("autocheck_flagpurple", 0));
            Q("#cb_no_flag").SetValue(LDB.Cfg.Get("autocheck_noremarkflag", 0));
            Q("#cb_no_adr").SetValue(LDB.Cfg.Get("autocheck_noaddr", 0));
            Q("#cb_no_unmerged").SetValue(LDB.Cfg.Get("autocheck_nounmerged", 0));
            Q("#cb_trade_flag").SetValue(LDB.Cfg.Get("autocheck_btradeflag", false));
            Q("#sd_trade_flag_list").SetValue(LDB.Cfg.Get("autocheck_tradeflags", "0"));

            // Defaults the range to all of today, 00:00:00 to 23:59:59; stored autocheck_start and
            // autocheck_end replace it unless empty or the all-zero timestamp.
            var now = Session.Now;
            var startDate = now.ToString("yyyy-MM-dd");
            startDate += " 00:00:00";
            Q("#start_date").SetValue(startDate);
            var endDate = now.ToString("yyyy-MM-dd");
            endDate += " 23:59:59";
            Q("#end_date").SetValue(endDate);
            var start = LDB.Cfg.Get("autocheck_start", string.Empty);
            if (!string.IsNullOrEmpty(start) && start != "0000-00-00 00:00:00")
            {
                Q("#start_date").SetValue(start);
            }
            var end = LDB.Cfg.Get("autocheck_end", string.Empty);
            if (!string.IsNullOrEmpty(end) && end != "0000-00-00 00:00:00")
            {
                Q("#end_date").SetValue(end);
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            LDB.Cfg["autocheck_nobuyermessage"] = Q("#cb_no_customer_remark").BoolValue;
            LDB.Cfg["autocheck_nocsremark"] = Q("#cb_no_remark").BoolValue;
            LDB.Cfg["autocheck_nodiscount"] = Q("#cb_no_favourable").BoolValue;
            LDB.Cfg["autocheck_noinvoice"] = Q("#cb_no_invoice").BoolValue;
            LDB.Cfg["autocheck_nogift"] = Q("#cb_no_gift").BoolValue;
            LDB.Cfg["autocheck_stockenough"] = Q("#cb_stock_enough").BoolValue;
            LDB.Cfg["autocheck_flagred"] = Q("#cb_flag_red").BoolValue;
            LDB.Cfg["autocheck_flagyellow"] = Q("#cb_flag_yellow").BoolValue;
            LDB.Cfg["autocheck_flaggreen"] = Q("#cb_flag_green").BoolValue;
            LDB.Cfg["autocheck_flagblue"] = Q("#cb_flag_blue").BoolValue;
            LDB.Cfg["autocheck_flagpurple"] = Q("#cb_flag_purple").BoolValue;
            LDB.Cfg["autocheck_noremarkflag"] = Q("#cb_no_flag").BoolValue;
            LDB.Cfg["autocheck_noaddr"] = Q("#cb_no_adr").BoolValue;
            LDB.Cfg["autocheck_nounmerged"] = Q("#cb_no_unmerged").BoolValue;
            // Every setting up to autocheck_tradeflags is written before the start date check, so
            // an empty start still stores them but keeps the dialog open and leaves
            // autocheck_start and autocheck_end unchanged.
            var startDateString = Q("#start_date").StringValue;
            LDB.Cfg["autocheck_btradeflag"] = Q("#cb_trade_flag").BoolValue;
            LDB.Cfg["autocheck_tradeflags"] = Q("#sd_trade_flag_list").StringValue;
            if (string.IsNullOrEmpty(startDateString) || startDateString == "0000-00-00 00:00:00")
            {
                Alert("开始日期不能为空", false, "示例ERP旗舰版");
                return;
            }
            LDB.Cfg["autocheck_start"] = startDateString;
            // The end date is stored as typed, with no emptiness check, and the dialog then ends
            // with 1.
            var endDateString = Q("#end_date").StringValue;
            LDB.Cfg["autocheck_end"] = endDateString;
            EndDialog(1);
        }
    }
}
