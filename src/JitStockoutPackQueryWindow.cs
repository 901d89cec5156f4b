/*
 * Lists JIT packing lists, shows details for the clicked row and prints the selected lists. A row
 * click passes the row id to BindTab. Printing checks the selection and builds a getter that loads
 * print data for the selected ids from the database. It then calls PrintHelper.Print with the
 * "stockout_jit" type; the plain print button prints silently, while the "more" button turns
 * silent off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_out/jit_stockout_pack_query.html", Title = "装箱单查询", Style = Style.WS_OVERLAPPED, Width = 1500, Height = 1000)]
    class JitStockoutPackQueryWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Htmlayout.Click("#btn_search")]
        void OnClickSearch()
        {
            var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stock_pack_list").DbPageBind("wms.stockout.JitOrder.query", queryParam);
        }

        [Htmlayout.ClickTR("#stock_pack_list > tr:not(.header)")]
        void OnClickPackListTr(Htmlayout.Element e)
        {
            var item = Q("#stock_pack_list>tr:checked");
            if (item == null) { return; }

            // Passes the row's RecId as the tab argument, and only the detail tab queries with it.
            this.BindTab("#bottom_tabs", new Action<string, Element, int>(OnBindTab), item.RecId());
        }

        void OnBindTab(string name, Element el, int recId)
        {
            switch (name)
            {
                case "stock_pack_detail":
                    Q("#stock_pack_detail_list").DbBind("wms.stockout.JitOrder.queryPackDetail", recId);
                    break;
            }
        }

         [Htmlayout.Click("#btn_print")]
        [Htmlayout.MouseClick("#btn_print_more")]
        void OnClickPrint(Htmlayout.Element btn)
        {
            var rows = Q("#stock_pack_list").SelectedRowsId();
            // A row id of 0 is refused as an unfinished packing list, and a single such row blocks
            // printing of the whole selection.
            if (rows.Contains(0))
            {
                Alert("存在未完成的装箱单！");
                return;
            }
            // Checked after the zero test, so only an empty selection reaches this alert.
            if (rows.Count == 0)
            {
                Alert("请选择要打印的装箱单！");
                return;
            }
            Func<PrintTemplate, List<int>, object, IList> printDataGettor = (template, orderIds, ext) =>
            {
                // Ignores the template and ext arguments and yields null when the call result is
                // not an IList.
                return Model.DB.Call("wms.stockout.JitOrder.getPrintData", orderIds) as IList;
            };
            // Stays true for #btn_print; only #btn_print_more sets it to false.
            bool slient = true;
            if (btn.Test("#btn_print_more"))
            {
                slient = false;
            }
            PrintHelper.Print(this, "jit装箱单", "stockout_jit", rows, printDataGettor, slient);
        }
    }
}
