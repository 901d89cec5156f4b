/*
 * Shows one stock-in order, identified by the integer window argument, with its goods lines and a
 * paged serial-number list for the selected line. Load checks the id, binds the order header and
 * goods, then maximizes the window. Clicking a goods row or querying by serial fills the serial
 * list.
 */
using System;
using Htmlayout;
using CommonUtil;
using LorreZo;
using LorreZo.Control;
using LorreZo.Service;
using LorreZo.Model;

namespace LorreZo.Control
{
	[Window(View = "stock/stock_in/stock_in.html", Title = "入库单", Style = Style.WS_CHILD, Width = 1024, Height = 768)]
	class StockInWindow : BaseWindow<int>
	{
        protected override void OnLoad()
        {
            // Attaches the serial-number API to the list before any bind, so later DbPageBind
            // calls can page it.
            Q("#stockin_sn_list").Xcall("attach", "wms.stockin.Base.getSNDetail");
                
            // An id of 0 means no order was passed, so the window closes with result 1 before any
            // query.
            if (args == 0)
            {
                Alert("找不到入库单");
                EndDialog(1);
                return;
            }

            LoadStockinOrder(args);

            // 最大化窗口
            this.Maximize();
        }

        protected void LoadStockinOrder(int stockinId)
        {
            var info = Q("#stockin_order_info");
            var stockinOrder = DB.Row("wms.stockin.Base.queryOne", stockinId);
            // A missing row closes the window with result 1 and skips the header, count and goods
            // binds.
            if (stockinOrder == null)
            {
                Alert("入库单已归档");
                EndDialog(1);
                return;
            }
            info.Bind(stockinOrder);

            var goodsCount = stockinOrder["goods_count"];
           
            Q("#goods_count").SetValue(goodsCount);
            Q("#goods_list").DbBind("wms.stockin.Base.getDetail", stockinId);
        }

        [ButtonStateChanged("#chk_show_sn")]
        void OnShowSnListChange(Element e)
        {
            // The button value is saved to the stockin_show_sn setting.
            LDB.Cfg["stockin_show_sn"] = e.BoolValue;
        }

        // 单击货品列表
        [ClickTR("#goods_list")]
        protected void selectGoodsListChange()
        {
            var node = Q("#goods_list > tr:checked");
            if (node == null || !node.IsValid())
                return;

            int stockinDetailId = node.RecId();
            // The empty string is the serial filter, so a row click lists every serial of that
            // line.
            Q("#stockin_sn_list").DbPageBind("wms.stockin.Base.getSNDetail", stockinDetailId, string.Empty);
        }

        [Click("#btn_serial_query")]
        protected void OnSerialQuery()
        {
            var node = Q("#goods_list>tr:checked");
            if (node == null)
            {
                Alert("请选择要查询的货品");
                return;
            }
            int stockinDetailId = node.RecId();
            String serialNumber = Q("#edt_serial_number").StringValue;
            // Trimmed so that spaces around the typed serial do not affect the query.
            serialNumber = serialNumber.Trim();

            Q("#stockin_sn_list").DbPageBind("wms.stockin.Base.getSNDetail", stockinDetailId, serialNumber);
        }
	}
}
