/*
 * Shows raw payment details for export, seeded from the filter dictionary the account check window
 * passes as args. OnLoad copies platform, consign range and the optional status and shop filters
 * into the form, and sets the create-time range defaults. Search reads the filter bar, drops empty
 * create dates and pages the export query.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "finance/payment/export_raw_payment_detail.html", Title = "导出账单明细", Width=1124, Height=600, Style=Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX)]
    class ExportPaymentDeatilWindow : BaseWindow<Dictionary<String, Object>>
    {
        
        protected override void OnLoad()
        {
            var now = Session.Now;
            var thismonth = now.ToString("yyyy-MM") + "-01 00:00:00";
            var thistime = now.ToString("yyyy-MM-dd HH:mm:ss");
            // An all-zero consign_from means no consign range was chosen, so the create range is
            // filled in from the first of the month to now; otherwise only its defaults are set
            // and the fields are left as they are.
            if (args["consign_from"].Equals("0000-00-00 00:00:00"))
            {
                QP("create_begin").SetValue(thismonth, true).SetAttr("defval", thismonth, true);
                QP("create_end").SetValue(thistime, true).SetAttr("defval", thistime, true);
            }
            else
            {
                QP("create_begin").SetAttr("defval", thismonth, true);
                QP("create_end").SetAttr("defval", thistime, true);
            }
            QP("platform_id").SetValue(args["platform_id"], true);
            QP("consign_from").SetValue(args["consign_from"], true);
            QP("consign_to").SetValue(args["consign_to"], true);
            // status and shop_id are optional in args, while consign_from, consign_to and
            // platform_id must be present.
            if (args.ContainsKey("status"))
            {
                QP("status").SetValue(args["status"], true);
            }
            if (args.ContainsKey("shop_id"))
            {
                QP("shop_id").SetValue(args["shop_id"], true);
            }
            Q("#raw_payment_detail").Xcall("attach", "finance.RawPayment.queryExport");
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<String, Object> param = this.ToQueryParam(".flat_bar", "[qp]");
            // All-zero create dates mean an empty picker and are removed so that side of the range
            // is unbounded.
            if (param["create_begin"].Equals("0000-00-00 00:00:00"))
            {
                param.Remove("create_begin");
            }
            if (param["create_end"].Equals("0000-00-00 00:00:00"))
            {
                param.Remove("create_end");
            }
            Q("#raw_payment_detail").DbPageBind("finance.RawPayment.queryExport", param);
        }
    }
}
