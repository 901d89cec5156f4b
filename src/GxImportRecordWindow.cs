/*
 * Lists the after-sale import tasks created in the last 30 days and lets the user act on one row:
 * refresh its result, open its detail window, or import it again. Every search binds the list
 * through one stored query, with ct_from and ct_to computed from Session.Now. Each action that
 * changes data ends by calling OnClickSearch, so the list is rebound with the new state.
 */
using System.Linq;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "fenxiao/provider/refund/refund_record_task.html", Title = "供销售后导入任务", Style = Style.WS_VISIBLE, Width = 1200, Height = 800)]
    class GxImportRecordWindow : BaseWindow<string>
    {
        public GxImportRecordWindow()
        { }
        protected override void OnLoad()
        {
            // Binds the list once when the window opens, using the same query as the search
            // button.
            OnClickSearch();
        }
        [Click("#btn_search")]
        protected void OnClickSearch()
        {
            var qp = Q(".flat_bar").ToQueryParam("[qp]");
            var now = Session.Now;
            // The range is fixed at 30 days: ct_from is now minus 30 days at the same clock time,
            // and ct_to is now. These keys overwrite any ct_from or ct_to read from the bar.
            var ft = now.AddDays(-30);
            var from = ft.ToString("yyyy-MM-dd HH:mm:ss");
            qp["ct_from"] = from;
            qp["ct_to"] = now.ToString("yyyy-MM-dd HH:mm:ss");
            Q("#offline_fx_record_list").DbPageBind("fenxiao.refund.GxRefundRecord.queryRecord", qp);
        }

        [Click("#operate")]
        void OnClickOperate(Element e)
        {
            // The clicked button's parent is taken as the row, and import_no and the record id are
            // both read from it for every branch.
            var row = e.Parent;
            if (row == null)
            {
                Alert("请选择记录");
                return;
            }
            var importNo = row.Field("import_no").StringValue;
            var recordId = row.RecId();
            // Branches on the button's own text, so a label changed in the view no longer matches
            // any case.
            switch (e.StringValue)
            {
                // 刷新导入结果
                case "刷新进度":
                    using (DB.Protect(true, 180000))
                    {
                        DB.Call("fenxiao.refund.GxRefundRecord.queryImportRefundResult", recordId, importNo);
                    }
                    Alert("成功刷新进度");
                    OnClickSearch();
                    break;
                case "查看详情":
                    var win = new RecordDetailParams();
                    win.ImportNo = importNo;
                    win.RecordId = recordId;
                    this.DoModal<GxRefundRecordDetailWindow, RecordDetailParams>(null, win);
                    break;
                // 整体重新导入
                case "重新导入":
                    // Passes a null detail list and false; unlike the refresh branch, this call is
                    // not wrapped in DB.Protect.
                    DB.Call("fenxiao.refund.GxRefundRecord.importGxRefundAgain", recordId, importNo, null, false);
                    Alert("重新导入完成");
                    OnClickSearch();
                    break;
            }
        }

    }
}
