/*
 * Lists problem barcodes and can delete them or return the spec ids of selected rows. With args
 * from a caller, it presets warehouse and type and binds the list straight from args. If
 * "is_select" is also present, it hides delete and the filter bar and shows the OK button, which
 * turns the window into a picker. Without args it searches from the filter bar.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window( View = "stock/stock_sales/stock_wrong_barcode.html",  Title = "问题条码处理", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768)]
    class StockWrongBarcodeWindow : BaseWindow<Dictionary<string,object>>
    {
        protected override void OnLoad()
        {
            if (args!=null)
                {
                // args must hold warehouse_id and type here, because the indexer throws on a
                // missing key.
                Q("[qp=warehouse_id]").SetValue(args["warehouse_id"].ToInteger(),true);
                Q("[qp=type]").SetValue(args["type"].ToString(),true);
                if (args.ContainsKey("is_select"))
                {
                    Q("#btn_delete").SetStyleAttr("display", "none",true);
                    Q("#btn_ok").SetStyleAttr("display","block",true);
                    Q(".flat_bar").SetStyleAttr("display","none",true);
                }
                // The first bind uses args itself, not the filter fields.
                Q("#wrong_barcode_list").DbPageBind("wms.StockBarcode.queryWrongBarcode",args);
            }
            else
                this.OnClickSearch();
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            string startDate = (string)param.GetValue<string, object>("created_from", string.Empty);
            string endDate = (string)param.GetValue<string, object>("created_to", string.Empty);
            // The check runs only when both dates are set, and a start later than the end stops
            // the search with an alert. DateTime.Parse throws on text it cannot read.
            if (startDate != string.Empty && endDate != string.Empty)
            {
                DateTime startDateTime = DateTime.Parse(startDate);
                DateTime endDateTime = DateTime.Parse(endDate);
                if (startDateTime.CompareTo(endDateTime) > 0)
                {
                    Alert("创建时间不正确，请重新输入!");
                    return;
                }
            }
            Q("#wrong_barcode_list").DbPageBind("wms.StockBarcode.queryWrongBarcode", param);
        }

        [Click("#btn_delete")]
        void OnClickDelete()
        {
            Element list = Q("#wrong_barcode_list");
            List<int> barcodes = list.SelectedRowsId(false);
            if (barcodes.Count == 0)
            {
                Alert("请选择要删除的记录");
                return;
            }
            if (!Confirm("确定要删除所选记录吗？")) return;
            // Deletion applies to the warehouse currently selected in the filter, and the list is
            // refreshed afterwards.
            int warehouse_id = Q("[qp=warehouse_id]").IntegerValue;
            DB.Call("wms.StockBarcode.deleteWrongBarcode", warehouse_id,barcodes);
            list.DbRefresh();
        }

        [Click("#btn_ok")]
        [DblClickTR("#wrong_barcode_list")]
        private void SelectSpec()
        {
            // Only picker mode returns a selection; otherwise the OK button and a double-click do
            // nothing.
            if (args == null || !args.ContainsKey("is_select")) return;
            List<Element> rows = A("#wrong_barcode_list tr:checked:not(.header)");
            if (rows.Count == 0)
            {
                Alert("请选择记录");
                return;
            }
            List<int> specIds = new List<int>();
            foreach (Element row in rows)
            {
                // A row without spec_id data contributes 0.
                specIds.Add(row.GetData("spec_id", 0));
            }
            // The ids are written into the caller's own dictionary, which is how the caller reads
            // them after the dialog ends with 1.
            args["specIds"] = specIds;
            EndDialog(1);
        }
    }
}
