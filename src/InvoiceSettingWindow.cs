/*
 * Lists shop invoice settings and manages them. The list is queried with the filter bar's [qp]
 * inputs on open and on each search. New and modify open InvoiceSettingEditWindow as a modal,
 * passing 0 for new or the row's rec_id for edit. Delete removes all selected rows in one batch
 * call. Each completed change refreshes the list with its current query.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "finance/invoice/invoice_setting.html", Title = "店铺开票设置", Style = Style.WS_CAPTION | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 648)]
    public class InvoiceSettingWindow : BaseWindow<Object>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#setting_list").DbPageBind("finance.invoice.InvoiceSetting.query", param);
        }

        [Click("#btn_new")]
        void OnClickNew()
        {
            if (this.DoModal<InvoiceSettingEditWindow, int>(null, 0, null) == IDOK)
            {
                Q("#setting_list").DbRefresh();
            }
        }

        [Click("#btn_modify")]
        [DblClickTR("#setting_list")]
        void OnClickModify()
        {
            var rec = Q("#setting_list").SelectedRow();
            if (rec == null)
            {
                Alert("请选择要修改的店铺开票设置");
                return;
            }
            // Reached by the button or by double-clicking a row; the list is refreshed only when
            // the dialog returns IDOK, so cancelling leaves it untouched.
            if (this.DoModal<InvoiceSettingEditWindow, int>(null, rec.RecId(), null) == IDOK)
            {
                Q("#setting_list").DbRefresh();
            }
        }

        [Click("#btn_delete")]
        void OnClickDelete()
        {
            List<int> rec_ids = Q("#setting_list").SelectedRowsId(false);
            if (rec_ids.Count == 0)
            {
                Alert("请选择要删除的店铺开票设置");
                return;
            }
            // Nothing is deleted unless the user confirms.
            if (!Confirm("确定要删除所选店铺的开票设置?"))
            {
                return;
            }
            DB.Call("finance.invoice.InvoiceSetting.batchDelete", rec_ids);
            Q("#setting_list").DbRefresh();
        }
    }
}
