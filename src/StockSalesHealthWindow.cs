/*
 * Shows outbound health figures for one warehouse and lets each figure open a detail window.
 * LoadHealthDegree runs on load and on each warehouse change. It binds the panel's [field]
 * elements from one database result or blanks them. Clicking a .div_data element builds arguments
 * from the warehouse and that element's field, then asks the main window to reopen the window
 * named in the element's target attribute.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// 出库健康度窗口
    /// </summary>
    [Window(View = "stock/stock_sales/stock_sales_health_report.html", Title = "健康度测试", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768)]
    class StockSalesHealthWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            this.LoadHealthDegree();
        }

        protected override void OnUnload()
        {

        }

        [SelectChanged("#sel_warehouse")]
        void OnWarehouseChange()
        {
            LoadHealthDegree();
        }

        void LoadHealthDegree()
        {
            Element panelElem = Q("#panel");
            int warehouseID = Q("#sel_warehouse").IntegerValue;
            //清空数据
            if (warehouseID == 0)
            {
                panelElem.ForEach(el=>el.SetValue(string.Empty, true), "[field]");
            }
            else
            {
                // Any exception from the call or the cast blanks the panel rather than leaving
                // values from the previous warehouse.
                try
                {
                    IDictionary<String, Object> result = (IDictionary<String, Object>)DB.Call("wms.stockout.Sales.getHealthDegree", warehouseID);
                    panelElem.Bind(result);
                }
                catch (Exception)
                {
                    //出错清空数据
                    panelElem.ForEach(el => el.SetValue(string.Empty, true), "[field]");
                }
            }
        }

        [Click(".div_data")]
        void OnClickDataDiv(Element e)
        {
            string target = e.Attr("target");
            string field = e.Attr("field");
            int warehouseID = Q("#sel_warehouse").IntegerValue;
            // Every case starts from warehouse_id, and fields not listed below pass only that.
            var args = new Dictionary<string, object>() { { "warehouse_id", warehouseID } };
            switch (field)
            {
                //进入条码列表
                case "wrong_position_barcode_num":
                    args.Add("type", "1");
                    break;
                case "wrong_goods_barcode_num":
                    // The string "4,20" passes two type values in one argument.
                    args.Add("type", "4,20");
                    break;
                case "order_shortage_num":
                    // The range runs from Session.Now minus one day to Session.Now, both formatted
                    // as yyyy-MM-dd with no time.
                    DateTime now = Session.Now;
                    args.Add("start_date", now.AddDays(-1).ToString("yyyy-MM-dd"));
                    args.Add("end_date", now.ToString("yyyy-MM-dd"));
                    break;
                case "noBarcode_num":
                    DateTime nowTime = Session.Now;
                    // This range covers only the current day, from 00:00:00 to 23:59:59.
                    args.Add("start_date", nowTime.ToString("yyyy-MM-dd") + " 00:00:00");
                    args.Add("end_date", nowTime.ToString("yyyy-MM-dd") + " 23:59:59");
                    break;
                //打开库存查询窗口， -2 采购收货 
                case "position_purchase":
                    args.Add("special_position_id", -2);
                    break;
                //委外商品上架
                case "position_unconsign":
                    args.Add("special_position_id", -3);
                    break;
                //盘点调整损益位置
                case "position_pd_temp":
                    args.Add("special_position_id", -4);
                    break;
                //-5 退货入库上架
                case "position_sales_return":
                    args.Add("special_position_id", -5);
                    break;
                //-6  其他入库
                case "position_other_offshelf":
                    args.Add("special_position_id", -6);
                    break;
                // -7 代销商品入库上架(供销下架)
                case "position_supply_offshelf":
                    args.Add("special_position_id", -7);
                    break;
                //质检委外未上架-11   
                case "position_inspect_unconsign":
                    args.Add("special_position_id", -11);
                    break;
                default:
                    break;
            }
            // The main window is found by name, and its ReOpen call receives the target and the
            // built args.
            Window w = Window.FromName("MainWindow");
            w.Xcall("ReOpen", target, args);
        }
    }
}
