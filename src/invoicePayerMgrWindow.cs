/*
 * Defines the payer parameter object shared between invoice dialogs and the payer management
 * window, which lists, searches, creates, edits, deletes and picks payers. The window runs in two
 * modes set by its argument. Null means plain management. A PayerParams object means picking: it
 * reveals the select button, makes a double click select rather than edit, and returns the chosen
 * row id in payerId with result 1. Create and edit open the edit window and refresh the list only
 * when it returns 1.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;
using LorreZo.Control;

namespace LorreZo.Control {
    /// <summary>
    /// Carries payer fields between windows by reference; the management window fills only payerId,
    /// while the info window fills the rest.
    /// </summary>
    class PayerParams {
        public int      payerId;
        public string   payerName;
        public string   payerRegisterNo;
        public string   payerPhone;
        public string   payerAddress;
        public string   payerEmail;
        public string   payerBank;
        public string   payerAccount;
        public int      businessType;
    }

	[Window(View = "finance/invoice/payer_mgr.html", Title = "付款方管理", Style = Style.WS_DLGFRAME, Width = 900, Height = 600)]
	class InvoicePayerMgrWindow : BaseWindow<PayerParams> {

		protected override void OnLoad() {
           if (args != null) {
                Q("#btn_select").SetStyleAttr("display", "block");
           }
           // The list is loaded at open using whatever the filter fields in .flat_bar hold.
           OnClickSearch();
		}

        [Click("#btn_search")]
        void OnClickSearch() {
            Dictionary<String, Object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#payer_list").DbPageBind("finance.invoice.Payer.query", queryParam);
        }

        [Click("#btn_new")]
        void OnClickNew() {
            // Passing 0 opens the edit window for a new payer.
            int result = DoModal<InvoicePayerEditWindow, int>(null, 0);
            if (result == 1) {
                Q("#payer_list").DbRefresh();
            }
        }

        [Click("#btn_edit")]
        void OnEdit() {
            Element payerElement = Q("#payer_list").SelectedRow();
            if (payerElement == null) {
                Alert("请选择要修改的付款方");
                return;
            }
            int result = DoModal<InvoicePayerEditWindow, int>(null, payerElement.RecId());
            if (result == 1) {
                Q("#payer_list").DbRefresh();
            }
        }

        [Click("#btn_select")]
        void OnSelect() {
            Element payerElement = Q("#payer_list").SelectedRow();
            if (payerElement == null) {
                Alert("请选择要引用的付款方");
                return;
            }
            args.payerId = payerElement.RecId();
            EndDialog(1);
        }

        [DblClickTR("#payer_list")]
        void OnDbClickPayer() {
            if (args != null) {
                OnSelect();
            } else {
                OnEdit();
            }
        }

        [Click("#btn_delete")]
        void OnClickDelete() {
            // Deletion covers every selected row, and the confirmation states how many rows that
            // is.
            List<int> payerIds = Q("#payer_list").SelectedRowsId();
            int payerIdsCount = payerIds.Count;
            if (payerIdsCount == 0) {
                Alert("请选择要删除的付款方信息");
                return;
            }
            if (!Confirm("确认要删除所选的" + payerIdsCount + "条付款方信息吗？")) {
                return;
            }
            DB.Call("finance.invoice.Payer.delete", payerIds);
            Q("#payer_list").DbRefresh();
		}

	}
}
