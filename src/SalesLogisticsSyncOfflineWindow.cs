/*
 * Shows a result table with one row per entry of the passed list and lets the user export it. Each
 * entry is a string-keyed dictionary that must hold trade_no, tid, logistics_no, stockout_no and
 * message.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using sys = System;

namespace LorreZo.Control
{
    using Model;
    using CommonUtil;

    [WindowAttribute(View = "stock/stock_sales/sales_logistics_sync_offline.html", Title = "执行结果", Width = 650, Height = 300)]
    internal class SalesLogisticsSyncOfflineWindow : BaseWindow<IList<Object>>
    {
        protected override void OnLoad()
        {
            IList<object> objs = args;
            foreach (object obj in objs)
            {
                IDictionary<string, object> row = (IDictionary<string, object>)obj;
                // Each row is cloned from the template row and appended to the list before its
                // fields are filled. The indexer is used for each of the five keys rather than a
                // lookup with a default.
                Element tr = Q("#sync_offline_list_temp > tr").Clone();
                tr.AppendTo(Q("#sync_offline_list"));
                tr.Field("trade_no").SetValue(row["trade_no"]);
                tr.Field("tid").SetValue(row["tid"]);
                tr.Field("logistics_no").SetValue(row["logistics_no"]);
                tr.Field("stockout_no").SetValue(row["stockout_no"]);
                tr.Field("message").SetValue(row["message"]);
            }
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_ok")]
        void OnClickBtnOk()
        {
            EndDialog(ModalResult.RR_OK);
        }

        [Click("#btn_export")]
        void OnClickBtnCancle()
        {
            // Exports the filled list, not the template table.
            ExportListView("#sync_offline_list");
        }
    }
}
