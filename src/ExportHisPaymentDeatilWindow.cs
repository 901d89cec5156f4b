/*
 * Lists raw payment detail rows for export, filtered by the values passed in from the
 * account-check window. On load it sets default creation dates, copies the caller's platform,
 * consign range and optional status and shop into query fields, and attaches the grid to the
 * export query. Search rebinds that query with the current filter bar.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
namespace LorreZo.Control
{
    [Window(View = "finance/payment/export_his_raw_payment_detail.html", Title = "导出账单明细", Style = Style.WS_SYSMENU, Width = 1124, Height = 600)]
    class ExportHisPaymentDeatilWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            var now = Session.Now;
            // The defaults run from midnight on the first of the current month to the current
            // time.
            var beginDate = now.ToString("yyyy-MM") + "-01 00:00:00";
            var endDate = now.ToString("yyyy-MM-dd HH:mm:ss");
            //处理关账问题
            if (args["consign_from"].Equals("0000-00-00 00:00:00"))
            {
                // A zero consign start fills the creation fields. Otherwise only their defval
                // attributes are set.
                QP("create_begin").SetValue(beginDate).SetAttr("defval", beginDate);
                QP("create_end").SetValue(endDate).SetAttr("defval", endDate);
            }
            else
            {
                QP("create_begin").SetAttr("defval", beginDate);
                QP("create_end").SetAttr("defval", endDate);
            }


            //处理export目标值相关
            QP("platform_id").SetValue(args["platform_id"]);
            QP("consign_from").SetValue(args["consign_from"]);
            QP("consign_to").SetValue(args["consign_to"]);
            if (args.ContainsKey("status"))
            {
                QP("status").SetValue(args["status"]);
            }
            if (args.ContainsKey("shop_id"))
            {
                QP("shop_id").SetValue(args["shop_id"]);
            }
            
            Q("#raw_payment_detail").Xcall("attach", "finance.HisAlipayAccountCheck.queryExport");
        }


        [Click("#btn_search")]
        void OnClickSearch()
        {
            var args = this.ToQueryParam(".flat_bar", "[qp]");
            // A zero date means no bound, so the key is dropped rather than sent as a filter.
            if (args["create_begin"].Equals("0000-00-00 00:00:00"))
            {
                args.Remove("create_begin");
            }
            if (args["create_end"].Equals("0000-00-00 00:00:00"))
            {
                args.Remove("create_end");
            }
            Q("#raw_payment_detail").DbPageBind("finance.HisAlipayAccountCheck.queryExport", args);
        }
    }
}
