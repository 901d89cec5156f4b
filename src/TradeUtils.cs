/*
 * Provides static helpers for trade lists: one fills a logistics list from the selected rows'
 * warehouse, another checks a quantity and returns an error text or an empty string.
 */
using CommonUtil;
using System;
using System.Linq;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    public static class TradeUtils
    {
        /// <summary>
        /// 在订单列表中加载指定仓库绑定的物流公司列表
        /// </summary>
        public static void AppendWarehouseBindLogisticsList(Element tableList, Element logisticsList)
        {
            // A value of -1 means mixed or none: rows 3,3 give 3, while rows 3,5 give -1 and stop
            // the loop; with no selection all sales logistics are listed, and a missing
            // warehouse_id reads as 0.
            int warehouseId = -1;
            foreach (Element tr in tableList.SelectedRows())
            {
                int row_warehouse_id = tr.GetData("warehouse_id", 0);
                if (warehouseId != row_warehouse_id && warehouseId != -1)
                {
                    warehouseId = -1;
                    break;
                }
                warehouseId = row_warehouse_id;
            }

            logisticsList.Clear(true);
            RowSet rows;
            if (warehouseId == -1)
            {
                rows = DB.Rows("setting.Logistics.salesList");
            }
            else
            {
                rows = DB.Rows("setting.Warehouse.getWarehouseBindLogisticsList", warehouseId, 1);
            }
            foreach (Row row in rows)
            {
                // Each row becomes one li whose value is logistics_id and whose text is
                // logistics_name.
                Element option = new Element("li").SetAttr("value", row["logistics_id"]).SetText(row["logistics_name"]);
                logisticsList.Append(option, true);
            }
        }

        /// <summary>
        /// Returns empty when valid, otherwise preError followed by the message.
        /// </summary>
        public static string checkGoodsNum(bool numMustInt = true, decimal num = 0,string preError = "")
        {
            if (numMustInt)
            {
                // Integer mode needs num above 0 with no fractional part; 2.0 passes because its
                // floor equals it, while 2.5 fails.
                if (num <= 0 || (num.ToString().IndexOf(".") != -1 && Math.Floor(num).CompareTo(num) != 0))
                {
                    return preError + "数量必须大于0,且只能填写整数";
                }
            }
            if (!numMustInt)
            {
                if (num.CompareTo(0.0001M) < 0)
                {
                    return preError + "数量不能小于0.0001";
                }
                // Counts the characters after the point in the text, so 1.2345 gives 5 and passes,
                // while 1.23456 gives 6 and fails.
                if (num.ToString().IndexOf(".") > -1 && num.ToString().Length - num.ToString().IndexOf(".") > 5)
                {
                    return preError + "数量最多支持填写四位小数";
                }
            }
            return string.Empty;
        }
    }
}
