/*
 * Edits a list of fallback warehouses, each with a fixed_diff amount, plus a last_warehouse_id.
 * All of it is kept in args.str as JSON of the form
 * {"warehouseList":[{"warehouse_id":..,"fixed_diff":..}],"lastWarehouseId":..}. OnLoad rebuilds
 * one row per saved entry, or adds blank rows when the string is empty. OnClickSave validates the
 * rows and writes the JSON back.
 */
using System;
using System.Collections.Generic;


using fastJSON;
using CommonUtil;
using LorreZo.Model;

using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "goods/goods_select/goods_warehouse_postage.html", Title = "按资费选仓选物流", Width = 400, Height = 490)]
    public class GoodsWarehousePostageWindow: BaseWindow<GoodsWarehousePostageParams>
    {
        /// <summary>
        /// Number of blank rows shown only when args.str is empty.
        /// </summary>
        private int warehouseCount = 10; //设置备选仓库的数量
        protected override void OnLoad()
        {
            Element warehousePostage = Q("#warehouse_content_template > div").Clone();
            if (!string.IsNullOrEmpty(args.str))
            {
                // With saved JSON, the row count follows the saved list rather than
                // warehouseCount.
                var jsonObject = (OrderedDictionary<string, object>)fastJSON.JSON.Parse(args.str);
                Q("[field='last_warehouse_id']").SetValue(jsonObject["lastWarehouseId"]);
                List<object> itemsList = jsonObject["warehouseList"] as List<object>;
                itemsList.ForEach(item =>
                {
                    OrderedDictionary<string, object> itemInfo = item as OrderedDictionary<string, object>;
                    Element newElementChild = warehousePostage.Clone();
                    Q("#warehouse_list").Append(newElementChild);
                    newElementChild.Bind(itemInfo);
                });
            }
            else
            {
                for (int i = 0; i < warehouseCount; i++)
                {
                    Element newElementChild = warehousePostage.Clone();
                    Q("#warehouse_list").Append(newElementChild);
                }
            }
        }


        [Click("#btn_save")]
        private void OnClickSave()
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();
            List<Dictionary<string, object>> itemList = new List<Dictionary<string, object>>();
            List<int> warehouseIdList = new List<int>();
            List<Element> list = A("#warehouse_list .warehouse_postage");
            foreach (Element elementWare in list)
            {
                int warehouse_id = elementWare.Field("warehouse_id").IntegerValue;
                // Blank rows (id 0) may repeat; only a nonzero id seen twice is rejected.
                if (warehouse_id != 0 && warehouseIdList.Contains(warehouse_id))
                {
                    Alert("仓库不能重复");
                    return;
                }
                if (warehouse_id != 0)
                {
                    warehouseIdList.Add(warehouse_id);
                }
                // Every row is saved, including blank ones with id 0, so the same number of rows
                // comes back on the next load.
                Dictionary<string, object> item = new Dictionary<string, object>();
                item.Add("warehouse_id", warehouse_id);
                item.Add("fixed_diff", elementWare.Field("fixed_diff").DecimalValue);
                itemList.Add(item);
            }
            // At least one row must name a warehouse.
            if (warehouseIdList.Count == 0)
            {
                Alert("至少填写一个备选仓库");
                return;
            }
            dic.Add("warehouseList", itemList);
            dic.Add("lastWarehouseId", Q("[field='last_warehouse_id']").IntegerValue);
            var jsonStr = fastJSON.JSON.ToJSON(dic);
            args.str = jsonStr;
            EndDialog(1);
        }
    }

    public class GoodsWarehousePostageParams
    {
        public string str;
    }


}
