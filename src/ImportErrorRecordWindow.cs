/*
 * Shows a paged list of import error records for one settlement, whose id arrives as the window
 * argument. The business type sent with it is the fixed code 25.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "finance/settle/import_error.html", Title = "导入异常", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 900, Height = 600)]
    class ImportErrorRecordWindow : BaseWindow<int>
    {
        public ImportErrorRecordWindow()
        {
        }

        protected override void OnLoad()
        {
            Dictionary<String, Object> qp = new Dictionary<String, Object>();
            // args is the int settle id passed by whoever opens this window with DoModal.
            qp.Add("settle_id", args);
            qp.Add("business_type", 25);
            Q("#stock_fail_list").DbPageBind("finance.ImportError.findImportErrorRecord", qp);
        }
    }
}
