/*
 * Lists sales stockout detail rows page by page from wms.stockout.Sales.detailQuery. Rows are
 * filtered either by the .flat_bar query fields or by a batch of numbers imported through a
 * dialog. The last flat-bar filter is kept in queryCommonParams so that the total quantity,
 * queried only when the user clicks for it, matches that search. When the window is opened with
 * args, the spec number filter is fixed to that value and locked, and the date range covers the
 * last 30 days.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/stock_sales_detail.html", Title = "销售出库明细", Style = Style.WS_POPUPWINDOW | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768)]
    class StockSalesDetailWindow : BaseWindow<object>
    {
        /// <summary>
        /// Windows virtual-key code for F5, used to refresh the shop list.
        /// </summary>
        private const uint VK_F5 = 0x74;
        private bool isHiddenCancelled;
        /// <summary>
        /// Filter of the last flat-bar search, reused by OnClickTotal for the total count; batch
        /// imports don't change it.
        /// </summary>
        Dictionary<string, object> queryCommonParams = new Dictionary<string, object>();
        public StockSalesDetailWindow()
        {
        }

        protected override void OnLoad()
        {
            //交易类型
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SALES_TRADE_TYPE_PROP, "prop", "#trade_type_prop", string.Empty);
            //商品属性
            ControlUtils.LoadCustomPropName(this, CustomAttrType.GOODS_PROP, "goods_prop", "#goods_prop", string.Empty);
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "goods_spec_prop", "#goods_spec_prop", string.Empty);
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SUITE_PROP, "goods_suite_prop", "#goods_suite_prop", string.Empty);
            // The total stays hidden until requested through #detail_total_click.
            Q("#detail_total_info").SetStyleAttr("display", "none");
            // The hide-cancelled checkbox is restored from local config here, and
            // clickIsHiddenCancelled saves it again on every change.
            isHiddenCancelled = LDB.Cfg.Get("is_hidden_cancelled_detail", false);
            Q("#is_hidden_cancelled").SetValue(isHiddenCancelled);
            DateTime date = DateTime.Now;
            // With args, tt_from is set to 30 days before now and tt_to to one day after, both as
            // yyyy-MM-dd, and the window is maximized.
            if (args != null)
            {
                Q("#spec_no").SetValue(args);
                Q("#spec_no").SetState(ElementState.STATE_DISABLED | ElementState.STATE_READONLY);
                string ttf = date.AddDays(-30).ToString("yyyy-MM-dd");
                Q("#tt_from").SetValue(ttf);
                string ttt = date.AddDays(1).ToString("yyyy-MM-dd");
                Q("#tt_to").SetValue(ttt);
                this.Maximize();
            }
            setDisabledShopBackground();
            // Three load modes: only attach the list to the query without searching, search after
            // a 10 ms timeout, or search at once.
            if (DB.Cfg.Get("sys_not_show_bigdata_onload", false))
            {
                Q("#stock_sales_list").Xcall("attach", "wms.stockout.Sales.detailQuery");
            }
            else if (DB.Cfg.Get("stock_sales_detail_load_timeout", false))
            {
                Window.SetTimeout(delegate ()
                {
                    OnClickSearch();
                }, 10);
            }
            else
            {
                OnClickSearch();
            }
        }


        [ButtonStateChanged("#is_hidden_cancelled")]
        void clickIsHiddenCancelled()
        {
            isHiddenCancelled = Q("#is_hidden_cancelled").GetValue().ToBool();
            LDB.Cfg.Set("is_hidden_cancelled_detail", isHiddenCancelled);
        }

        /// <summary>
        /// Grays every shop option whose data-disabled is 1; it runs again after an F5 refresh of
        /// the list.
        /// </summary>
        private void setDisabledShopBackground()
        {
            ForEach(delegate (Element element)
            {
                if (element.AttrInt("data-disabled", 0) == 1)
                {
                    element.SetStyleAttr("background", "gray", false);
                }
            }, "#shop_list option");
        }

        [KeyDown("#shop_list")]
        bool OnShopListKey(Element e, KeyArguments evt)
        {
            // Returning true marks F5 as handled; other keys go on to default handling.
            if (evt.KeyCode == VK_F5)
            {
                Q("#shop_list").DbRefresh();
                setDisabledShopBackground();
                return true;
            }
            return false;
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Re-applies and relocks the args spec number on each search.
            if (args != null)
            {
                Q("#spec_no").SetValue(args);
                Q("#spec_no").SetState(ElementState.STATE_DISABLED | ElementState.STATE_READONLY);
            }
            Q("#detail_total_click").SetStyleAttr("display", "inline");
            Q("#detail_total_info").SetStyleAttr("display", "none");
            Dictionary<string, object> qp = this.ToQueryParam(".flat_bar", "[qp]");
            // An empty trade_label is removed so that it isn't sent as a filter.
            if (qp.ContainsKey("trade_label"))
            {
                string tradeLabel = qp["trade_label"].ToString();
                if (string.IsNullOrEmpty(tradeLabel))
                {
                    qp.Remove("trade_label");
                }
            }
            queryCommonParams = qp;
            Q("#stock_sales_list").DbPageBind("wms.stockout.Sales.detailQuery", qp);

        }

        [MouseClick("#btn_search_by_tid,#btn_search_by_logistics,#btn_search_by_tradeno,#btn_search_by_stockout_order_no,#btn_search_by_tid_like")]
        void OnClickSearchByTid(Element e)
        {
            // Maps the clicked button to an import type and column label. The fuzzy order-number
            // import uses type 7 with at most 100 rows; the others allow up to 20000.
            int type = 0;
            string desp = string.Empty;
            string id = e.Attr("id");
            int maxRowCount = 20000;
            if (id == "btn_search_by_tid")
            {
                type = 1;
                desp = "原始单号";
            }
            else if (id == "btn_search_by_logistics")
            {
                type = 2;
                desp = "物流单号";
            }
            else if (id == "btn_search_by_tradeno")
            {
                type = 3;
                desp = "订单编号";
            }
            else if (id == "btn_search_by_stockout_order_no")
            {
                type = 4;
                desp = "出库单号";
            }
            else if (id == "btn_search_by_tid_like")
            {
                type = 7;
                desp = "原始单号";
                maxRowCount = 100;
            }
            else
            {
                return;
            }
            var param = new ExcelColumnImportParams
            {
                Title = "导入" + desp,
                ColumnName = desp,
                MaxCharCount = 39,
                MaxRowCount = maxRowCount
            };
            int orderByCreateTime = Q("[qp='order_by_create_time']").IntegerValue;
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == Window.IDOK)
            {
                var queryParam = new Dictionary<string, object>
                {
                    {"import_no_type", type},
                    {"status", "0"},
                    {"order_by_create_time", orderByCreateTime}
                };
                // Binds with the imported numbers and hides both total links, since the total
                // query uses only the flat-bar filter.
                Q("#stock_sales_list").DbPageBind("wms.stockout.Sales.detailQuery", queryParam, param.ColumnData);
                Q("#detail_total_click").SetStyleAttr("display", "none");
                Q("#detail_total_info").SetStyleAttr("display", "none");
                int importnotype = queryParam["import_no_type"].ToInteger();  //1原始单号 2物流单号 3订单编号 4出库单号 5原始单号精确搜索  
                // Only types 1 to 5 are checked for missing numbers, so the type 7 import returns
                // here.
                if (importnotype < 1 || importnotype > 5)
                {
                    return;
                }
                string msg = (string)DB.Call("sales.TradeQuery.checkBatchFindNo", param.ColumnData, importnotype);
                // A non-empty message lists numbers that weren't found. Confirming that dialog
                // calls this handler again for the same button, which reopens the import dialog.
                if (msg != string.Empty)
                {
                    var queryParam2 = new ImportSelectLackParams();
                    queryParam2.msg = msg;
                    if (DoModal<ImportSelectLackWindow, ImportSelectLackParams>(null, queryParam2) == Window.IDOK)
                    {
                        var orginbutt = this.Q(string.Format("[id={0}]", id));
                        if (orginbutt != null)
                        {
                            OnClickSearchByTid(orginbutt);
                        }
                    }
                }
            }
        }

        [Click("#btn_export")]
        void OnExport()
        {
            this.ExportListView("#stock_sales_list");
        }

        [MouseUp("#detail_total_click")]
        void OnClickTotal()
        {
            Element e = Q("#stock_sales_list");
            // A list with a single child is treated as not yet searched, so a search runs first to
            // fill queryCommonParams.
            if (e != null && e.ChildrenCount == 1)
            {
                OnClickSearch();
            }
            Q("#detail_total_click").SetStyleAttr("display", "none");
            Q("#detail_total_info").SetStyleAttr("display", "inline");
            // The count query runs inside DB.Protect(true, 300 * 1000), and its result is shown
            // through ModelUtils.ToGoodsNum.
            using (DB.Protect(true, 300 * 1000))
            {
                int detailNum = (int)DB.Call("wms.stockout.Sales.detailTotalNumQuery", queryCommonParams);
                Q("#detail_total_num").SetValue(LorreZo.Model.ModelUtils.ToGoodsNum(detailNum));
            }
        }

        [MouseClick("#search")]
        public void OnCommandSearch(Element e, MouseArguments evt)
        {
            // Reacts only to clicks on a cell's icon. For the stockout_no column it copies the
            // cell text into the stockout number filter and clicks the search button; other
            // columns do nothing.
            if (!evt.IsOnIcon)
            {
                return;
            }
            Element tr = e.SelectParent("td");
            if (tr == null)
            {
                return;
            }
            var field = tr.Q("[field]");
            if (field == null)
            {
                return;
            }
            switch (field.Attr("field"))
            {
                case "stockout_no":
                    string tid = field.GetText();
                    Q("edit[qp=stockout_no]").SetText(tid);
                    break;
                default:
                    return;
            }
            Q("#btn_search").SendEvent(BehaviorEvents.BUTTON_CLICK);

        }

    }
}
