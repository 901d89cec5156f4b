/*
 * Two windows for stock-in instant cost. StockInCostQueryWindow searches stock-in orders and, for
 * the checked order, fills bottom tabs with cost details, the stock log and notes. It also lets
 * users add or edit notes. ExportStockinCostDetailWindow, opened from the export button, lists
 * cost details for export over the same default range. Both reload the logistics dropdown whenever
 * the source order type changes.
 */
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(
            View = "statistic/sta_stock/stockin_cost_query.html",
            Title = "入库瞬时成本",
            Style = Style.WS_BORDER | Style.WS_THICKFRAME,
            Width = 700,
            Height = 350
        )]
    class StockInCostQueryWindow : BaseWindow<object>
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public StockInCostQueryWindow()
        {
        }

        protected override void OnLoad()
        {
            // The default range runs from 00:00:00 on the first of the current month to 23:59:59
            // today.
            DateTime now = Session.Now;
            var from = now.ToString("yyyy-MM") + "-01 00:00:00";
            var to = now.ToString("yyyy-MM-dd") + " 23:59:59";
            Q("#cs_from").SetValue(from, true).SetAttr("defval", from, true);
            Q("#cs_to").SetValue(to, true).SetAttr("defval", to, true);

            // The tab lists are attached to their queries here. Rows are bound per order in
            // OnBindTab.
            Q("#stockin_order_detail_list").Xcall("attach", "statistic.StockinCollect.getCostDetail");
            Q("#stockin_order_log_list").Xcall("attach", "wms.StockLog.getInOutLog");
            // After a 10 ms delay, this loads logistics options for the current source type, runs
            // the first search and focuses the stock-in number input.
            Window.SetTimeout(() => 
            {
                OnClickStockOrderType(Q("#src_order_type"));
                OnClickSearch();
                Q("[qp='stockin_no']").SetState(ElementState.STATE_FOCUS, 0, true);
            }, 10);          
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            using (DB.Protect(true, 180000))
            {
                var QP = this.ToQueryParam(".flat_bar", "[qp]");
                // A reason filter with a missing or different source type shows an alert and skips
                // the search.
                if (QP.ContainsKey("reason_id"))
                {
                    if (!QP.ContainsKey("src_order_type") || QP["src_order_type"].ToInteger() != 20) //只有其他入库(20)才需要选择原因
                    {
                        Alert("必须选择其他入库才可以进行原因筛选");
                        return;
                    }
                }
                //新的搜索
                Q("#stockin_order_list").DbPageBind("statistic.StockinCollect.queryCost", QP);
                //note
                Q("#note_count").SetValue(string.Empty);
                Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
            }
        }

        [SelectChanged("#src_order_type")]
        void OnClickStockOrderType(Element e)
        {
            // Types 12 and 22 share the sales-return list. Any value not listed gets the other
            // list.
            switch (e.IntegerValue)
            {
                case -1://全部
                    Q("#logistics_id").DbBindSelect("setting.Logistics.allList");
                    break;
                case 10://采购入库
                    Q("#logistics_id").DbBindSelect("setting.Logistics.purchaseList");
                    break;
                case 12://退货入库
                    Q("#logistics_id").DbBindSelect("setting.Logistics.salesReturnList");
                    break;
                case 22://退 款入库
                    Q("#logistics_id").DbBindSelect("setting.Logistics.salesReturnList");
                    break;
                default://其他
                    Q("#logistics_id").DbBindSelect("setting.Logistics.otherList");
                    break;
            }
        }
        [ClickTR("#stockin_order_list")]
        void OnClickStockOrderList()
        {
            // With no checked row, only the note count is cleared and the tabs keep their current
            // content.
            Element rec = Q("#stockin_order_list>tr:checked");
            if (rec == null)
            {
                Q("#note_count").SetValue(string.Empty);
                return;
            }
            int recId = rec.RecId();
            var note_count = rec.GetData("note_count", 0);
            // A count of 0 shows as blank, not "0".
            Q("#note_count").SetValue(note_count > 0 ? note_count.ToString() : string.Empty);
            // Hands OnBindTab the checked order's rec_id as the stock-in id.
            this.BindTab("#bottom_tabs", OnBindTab, recId);
        }
        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Switching tabs reruns the row handler, so the newly expanded tab is bound for the
            // checked order.
            OnClickStockOrderList();
        }
        /// <summary>
        /// 绑定tab
        /// </summary>
        /// <param name="name">tab 名字</param>
        /// <param name="el">tab容器</param>
        /// <param name="stockinId">列表行rec_id</param>
        void OnBindTab(string name, Element el, int stockinId)
        {
            // Only these three tab names bind anything. The detail list is found inside the tab
            // container, the other two through the window. The log and note queries both pass 30
            // before the id, the same 30 used as Type when adding a note.
            switch (name)
            {
                case "stockin_order_detail":
                    el.Q("#stockin_order_detail_list").DbBind("statistic.StockinCollect.getCostDetail", stockinId);
                    break;
                case "stockin_order_log":
                    Q("#stockin_order_log_list").DbBind("wms.StockLog.getInOutLog", 30, stockinId);
                    break;
                case "note_list"://订单便签
                    Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 30, stockinId);
                    break;
            }
        }

        #region note 便签
        //订单便签
        [Click("#btn_add_note")]
        protected void OnAddNote()
        {
            // A note can only be added to a checked stock-in order.
            Element rec = Q("#stockin_order_list > tr:checked");
            if (rec == null)
            {
                Alert("请选择入库单");
                return;
            }
            int stockinId = rec.RecId();
            var param = new NoteEditParams
            {
                Type = 30,
                OrderId = stockinId
            };

            if (DoModal<NoteEditWindow, NoteEditParams>(null, param) == IDOK)
            {
                // After a save, the new note count goes into the row's data and the count label,
                // and the note list is refreshed.
                Q(string.Format("#stockin_order_list > tr[rec_id={0}]", stockinId)).SetData("note_count", param.NoteCount, true);
                Q("#note_count").SetValue(param.NoteCount);
                Q("#note_list").DbRefresh();
            }
        }

        [Click("#btn_chg_note")]
        [DblClickTR("#note_list > tr")]
        protected void OnModifyNote()
        {
            // The edit button and a double-click on a note row both edit the checked note.
            Element rec = Q("#note_list > tr:checked");
            if (rec == null)
            {
                Alert("请选择便签");
                return;
            }
            var param = new NoteEditParams
            {
                NoteRecId = rec.RecId(),
                Message = rec.Field("message").Text,
            };
            if (DoModal<NoteEditWindow, NoteEditParams>(null, param) == IDOK)
            {
                Q("#note_list").DbRefresh();
            }
        }
        #endregion
        [Click("#btn_export")]
        void OnClickExport()
        {
            // Opens the export window with argument 0 as a modal dialog.
            DoModal<ExportStockinCostDetailWindow, int>(null, 0);
        }
    }

    [Window(
            View = "statistic/sta_stock/stockin_cost_detail_export.html",
            Title = "导出入库瞬时成本明细",
            Style = Style.WS_BORDER | Style.WS_SYSMENU,
            Width = 1124,
            Height = 600
        )]
    class ExportStockinCostDetailWindow : BaseWindow<int>
    {
        public ExportStockinCostDetailWindow()
        {
        }
        /// <summary>
        /// Uses the same month-to-today default range, then loads logistics options and searches
        /// right away, with no deferral.
        /// </summary>
        protected override void OnLoad()
        {
            DateTime now = Session.Now;
            var from = now.ToString("yyyy-MM") + "-01 00:00:00";
            var to = now.ToString("yyyy-MM-dd") + " 23:59:59";
            Q("#cs_from").SetValue(from, true).SetAttr("defval", from, true);
            Q("#cs_to").SetValue(to, true).SetAttr("defval", to, true);
            OnClickStockOrderType(Q("#src_order_type"));
            OnClickSearch();
        }
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> QP = this.ToQueryParam(".flat_bar", "[qp]");
            // Binds the export detail query with the toolbar parameters as they are, without the
            // reason check used by the query window.
            Q("#stockin_order_list").DbPageBind("statistic.StockinCollect.queryDetailExport", QP);
        }
        [SelectChanged("#src_order_type")]
        void OnClickStockOrderType(Element e)
        {
            switch (e.IntegerValue)
            {
                case -1://全部
                    Q("#logistics_id").DbBindSelect("setting.Logistics.allList");
                    break;
                case 10://采购入库
                    Q("#logistics_id").DbBindSelect("setting.Logistics.purchaseList");
                    break;
                case 12://退货入库
                    Q("#logistics_id").DbBindSelect("setting.Logistics.salesReturnList");
                    break;
                case 22://退 款入库
                    Q("#logistics_id").DbBindSelect("setting.Logistics.salesReturnList");
                    break;
                default://其他
                    Q("#logistics_id").DbBindSelect("setting.Logistics.otherList");
                    break;
            }
        }
    }
}
