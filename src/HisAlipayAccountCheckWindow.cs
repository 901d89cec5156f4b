/*
 * Searches historical platform account-check records and shows details for the checked row in
 * bottom tabs. On load it attaches each tab grid and the main list to their queries, and defaults
 * the filters to platform 1 and the current month. The tabs are bound through BindTab when a row
 * is clicked or the tab area expands, using the row's record id, platform id and tid. Export
 * passes the current filter bar to the export dialog. The unfile menu item runs a batch call on
 * the selected rows and then refreshes the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "finance/payment/his_alipay_account_check.html", Title = "历史平台对账", Style = Style.WS_SYSMENU | Style.WS_MINIMIZEBOX, Width = 540, Height = 320)]
    public class HisAlipayAccountCheckWindow : BaseWindow<object>
    {
        /// <summary>
        /// A child error window that is closed with result 1 on unload when it is set.
        /// </summary>
        ErrorListWindow errorWin;
        protected override void OnLoad()
        {
            this.BindAttach(new Dictionary<string, string>
            {
                { "#trade_order_list", "finance.HisAlipayAccountCheck.getTradeOrdersByTid" },
                { "#refund_order_list", "finance.HisAlipayAccountCheck.getRefundOrdersByTid" },
                { "#payment_detail_list", "finance.HisAlipayAccountCheck.getRawPaymentDetailByTid" },
                { "#alipay_log_list", "finance.HisAlipayAccountCheck.getLog" },
                { "#note_list", "setting.CommonNote.queryHisByOrder" }
            });


            //filter
            Q("[qp=platform_id]").SetValue("1");

            var now = Session.Now;
            var beginDate = now.ToString("yyyy-MM")+"-01 00:00:00";
            // The range runs from midnight on the first of the month to the last second of today.
            var endDate = now.ToString("yyyy-MM-dd 23:59:59");
            QP("consign_from").SetValue(beginDate).SetAttr("defval",beginDate);
            QP("consign_to").SetValue(endDate).SetAttr("defval", endDate);
            Q("#account_check_list").Xcall("attach", "finance.HisAlipayAccountCheck.query");
           
            
        }



        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            var args = this.ToQueryParam(".flat_bar", "[qp]");
            // A zero date means the bound was cleared, so the key is removed and the query runs
            // without that limit.
            if (args["consign_from"].Equals("0000-00-00 00:00:00"))
            {
                args.Remove("consign_from");
            }
            if (args["consign_to"].Equals("0000-00-00 00:00:00"))
            {
                args.Remove("consign_to");
            }
            Q("#account_check_list").DbPageBind("finance.HisAlipayAccountCheck.query", args);
        }

       
    

private void refreshSelected(List<int> recIds)
        {
            this.RebindSelected("#account_check_list", "finance.HisAlipayAccountCheck.batchQuery", "rec_id", recIds, "finance.HisAlipayAccountCheck.query", true);
        }

        [ClickTR("#account_check_list")]
        [Expanded("#bottom_tabs")]
        void OnSelectOrder()
        {
            var tr = Q("#account_check_list > tr:checked");
            // With no checked row, the note badge is cleared and no tab is bound.
            if (tr == null)
            {
                Q("#note_count").SetValue(string.Empty);
                return;
            }


            var noteCount = Q("#account_check_list > tr:checked").GetData("note_count", 0);
            // The note count shows only when it is positive, so zero leaves the badge blank.
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty);

            var platformId = tr.GetData("platform_id",0);
            var tid = tr.Field("tid").StringValue;

            this.BindTab("#bottom_tabs", OnBindTab, tr.RecId(), platformId, tid);
            
        }
        #region 底部TAB
        /// <summary>
        /// name selects the tab. Orders, refunds and payment details are queried by platform id and
        /// tid, the log by record id, and notes by the constant 100 followed by the record id.
        /// </summary>
        void OnBindTab(string name, Element el, int recId, int platformId, string tid)
        {
            switch (name)
            {
                case "trade_order_list":                                   
                    el.Q("#trade_order_list").DbBind("finance.HisAlipayAccountCheck.getTradeOrdersByTid", platformId, tid);
                    break;
                case "refund_order_list":                                                     
                    el.Q("#refund_order_list").DbBind("finance.HisAlipayAccountCheck.getRefundOrdersByTid",platformId, tid);
                    break;
                case "payment_detail_list":                     
                    el.Q("#payment_detail_list").DbBind("finance.HisAlipayAccountCheck.getRawPaymentDetailByTid",platformId ,tid);
                    break;
                case "alipay_log_list":                 
                    el.Q("#alipay_log_list").DbBind("finance.HisAlipayAccountCheck.getLog", recId);
                    break;                
                case "note_list":
                    el.Q("#note_list").DbBind("setting.CommonNote.queryHisByOrder", 100,recId);
                    break;
            }
        }
        #endregion

        [Click("#btn_export")]
        void OnClickExport()
        {
            var args = this.ToQueryParam(".flat_bar", "[qp]");           
            // The filter dictionary becomes the export dialog's args, and the dialog's result is
            // not used.
            this.DoModal<ExportHisPaymentDeatilWindow, Dictionary<string, object>>(null, args, null);
        }
        [Command("#mnu_unfile")]
        void OnClickfile()
        {
            var ids=Q("#account_check_list").SelectedRowsId();
            // With no selected row, an alert is shown and no call is made.
            if (ids.Count < 1)
            {
                Alert("请选择需要反归档的平台对账单！", false, "旺店通ERP旗舰版");
                return;
            }
            // The using block disposes the DB.Protect scope once the batch call returns or throws,
            // before the list refreshes.
            using (DB.Protect(true, 5 * 60 * 1000))
            {
                DB.Call("finance.HisAlipayAccountCheck.batchAlipayAccountCheckUnFile", ids);
            }                      
            Q("#account_check_list").DbRefresh();
        }
    }
}
