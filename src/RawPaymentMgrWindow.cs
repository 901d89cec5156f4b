/*
 * Manages platform payment bills in a paged grid. The user filters and totals them, confirms,
 * rejects, deletes or re-matches the shop of selected bills, and imports bills for a chosen shop.
 * Each batch action gets back a list of failed rows. When that list has entries it opens in an
 * ErrorListWindow, which the main window keeps and closes when it unloads. Confirm and reject then
 * reload only the affected rows. Delete and re-matching refresh the whole grid. The smaller
 * dialogs in this file edit JD merchant numbers and two finance config switches, or show a fixed
 * image or help page. The main window reads those switches again after its dialog closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "finance/payment/raw_payment_mgr.html", Title = "平台账单", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 540, Height = 320)]
    class RawPaymentMgrWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Holds only the most recent error list, so OnUnload can close it along with this window.
        /// </summary>
        ErrorListWindow errorWin;

        protected override void OnLoad()
        {
            DateTime now = Session.Now;

            // The default range runs from the first day of the current month up to today.
            string create_from_date = now.ToString("yyyy-MM") + "-01";
            string create_to_date = now.ToString("yyyy-MM-dd");
            QP("create_begin").SetValue(create_from_date, true).SetAttr("defval", create_from_date);
            QP("create_end").SetValue(create_to_date, true).SetAttr("defval", create_to_date);

            // The consign time and pay time filters appear only when that config switch is on.
            if (!DB.Cfg.Get("fa_open_consign_pay_time", false))
            {
                Q("#consign_time").SetStyleAttr("display", "none");
                Q("#pay_time").SetStyleAttr("display", "none");
            }
            // With this switch on, the grid is attached but not filled until the user searches.
            if (DB.Cfg.Get("sys_not_show_bigdata_onload", false))
            {
                Q("#payment_order_list").Xcall("attach", "finance.RawPayment.query");
                RefTotal();
            }
            else
            {
                OnSearch();
            }
        }

        protected override void OnUnload()
        {
            // The error list is shown non-modally, so it must be closed here or it outlives this
            // window.
            if (errorWin != null) errorWin.EndDialog(1);
        }

        [Click("#btn_search")]
        private void OnSearch()
        {
            Dictionary<String, Object> qp = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#payment_order_list").DbPageBind("finance.RawPayment.query", qp);
            RefTotal();
        }

        [MouseUp("#total_click")]
        void OnClickTotal()
        {
            Q("#total_click").SetStyleAttr("display", "none");
            Q("#total_info").SetStyleAttr("display", "inline");

            // No rows means zero sums, with no database call.
            if (Q("#total_count").IntegerValue == 0)
            {
                Q("#total_in_amount").SetValue(0);
                Q("#total_out_amount").SetValue(0);
                return;
            }

            // The filters are read again from the bar at click time. If the inputs changed after
            // the search, the totals follow the new inputs rather than the grid.
            Dictionary<String, Object> qp = this.ToQueryParam(".flat_bar", "[qp]");
            Row total = DB.Row("finance.RawPayment.queryTotalRawPaymentInfo", qp);

            Q("#total_in_amount").SetValue(total["in_amount"]);
            Q("#total_out_amount").SetValue(total["out_amount"]);
        }
        private void RefTotal()
        {
            Q("#total_click").SetStyleAttr("display", "inline");
            Q("#total_info").SetStyleAttr("display", "none");
            Q("#total_in_amount").SetValue(String.Empty);
            Q("#total_out_amount").SetValue(String.Empty);
        }

        private void refreshSelected(List<Int32> recIds)
        {
            // Reloads only the given rows through batchQuery, matched by rec_id, so the rest of
            // the page and its position stay as they are.
            this.RebindSelected("#payment_order_list", "finance.RawPayment.batchQuery", "rec_id", recIds, "finance.RawPayment.query");
        }

        [Click("#btn_confirm")]
        private void OnClickConfirm()
        {
            Element table = Q("#payment_order_list");
            if (table.NoneSelectedRow())
            {
                Alert("请选择要确认的收付单号", false);
                return;
            }

            if (!Confirm("确认选中收付单号么?")) return;

            List<Int32> recIds = table.SelectedRowsId(false);
            // The call returns the rows that failed. An empty list means all selected bills were
            // confirmed.
            IList errorIds = (IList)DB.Call("finance.RawPayment.confirm", recIds);
            if (errorIds.Count != 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "确认收付单号失败列表",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList() { { "order_no", "收付单号" }, { "error", "错误原因" } },
                    Rows = errorIds
                });
            }

            // Reloads the selected rows even after partial failures, so their states show what the
            // server did.
            refreshSelected(recIds);
        }

        [MouseClick("#btn_confirm_all")]
        private void OnClickConfirmAll()
        {
            // Confirms every bill matching the current filters, not just this page. The server
            // runs it as a task, so the grid is not refreshed.
            Dictionary<String, Object> qp = this.ToQueryParam(".flat_bar", "[qp]");
            if (!Confirm("确定要确认查询的所有收付单号吗?")) return;
            DB.Call("finance.RawPayment.confirmAll", qp);

            Alert("确认任务已执行,请稍后", false);
        }


        [Click("#btn_revert")]
        private void OnClickRevert()
        {
            Element table = Q("#payment_order_list");
            if (table.NoneSelectedRow())
            {
                Alert("请选择要驳回的收付单号", false);
                return;
            }

            if (!Confirm("确定驳回选中收付单号么?")) return;

            List<Int32> recIds = table.SelectedRowsId(false);
            IList errorIds = (IList)DB.Call("finance.RawPayment.revert", recIds);

            if (errorIds.Count != 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "驳回收付单号失败列表",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList() { { "order_no", "收付单号" }, { "error", "错误原因" } },
                    Rows = errorIds
                });
            }

            refreshSelected(recIds);
        }

        [Click("#btn_delete")]
        private void OnClickDelete()
        {
            Element table = Q("#payment_order_list");
            if (table.NoneSelectedRow())
            {
                Alert("请选择要删除的收付单号", false);
                return;
            }

            if (!Confirm("确认要删除选的收付单号吗?")) return;

            List<Int32> recids = table.SelectedRowsId(false);
            IList errorids = (IList)DB.Call("finance.RawPayment.delete", recids);
            if (errorids.Count != 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "删除收付单号失败列表",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList() { { "order_no", "收付单号" }, { "error", "错误原因" } },
                    Rows = errorids
                });
            }
            // Deleted rows must disappear, so the whole grid is refreshed instead of just the
            // selected rows.
            table.DbRefresh();
        }

        [Click("[import_code='raw_payment_order'] button")]
        private void OnImport(Element btn)
        {
            ShopSelectParams shopSelectParams = new ShopSelectParams();
            // Import needs a shop. Cancelling the shop picker cancels the import.
            if (this.DoModal<ShopSelectWindow, ShopSelectParams>(null, shopSelectParams) != IDOK)
                return;
             Q("[import_code='raw_payment_order']").Import(shopSelectParams.ShopId);
        }

        [Click("#btn_jingdong_setting")]
        private void JingDongSettingBtn()
        {
            DoModal("JingDongSettingWindow", null);
        }

        [Click("#btn_consign_pay_time")]
        private void btnConsignPayTime()
        {
            // The dialog may change the switch, so it is read again. The two filters are then
            // shown or hidden to match it, unlike OnLoad, which only hides them.
            DoModal("ConsignPayTimeWindow", null);

            if (!DB.Cfg.Get("fa_open_consign_pay_time", false))
            {
                Q("#consign_time").SetStyleAttr("display", "none");
                Q("#pay_time").SetStyleAttr("display", "none");
            }
            else
            {
                Q("#consign_time").SetStyleAttr("display", "block");
                Q("#pay_time").SetStyleAttr("display", "block");
            }
        }

        [Click("#btn_refresh_bill_shop")]
        private void btnRefreshBillShop()
        {
            Element table = Q("#payment_order_list");
            if (table.NoneSelectedRow())
            {
                Alert("请选择单据", false);
                return;
            }

            List<Int32> recIds = table.SelectedRowsId(false);
            // Each failure is listed. Successful rows appear after the full refresh below.
            IList errorIds = (IList)DB.Call("finance.RawPayment.reMatchPaymentShop", recIds);
            if (errorIds.Count != 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "刷新账单店铺失败列表",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList() { { "order_no", "收付单号" }, { "error", "错误原因" } },
                    Rows = errorIds
                });
            }

            table.DbRefresh();
        }

        [Click("#btn_help")]
        private void btnHelp()
        {
            DoModal("PageHelpWindow", null);
        }
    }


    /// <summary>
    /// Lists shops with their merchant numbers and saves edits made to that number on every listed
    /// row.
    /// </summary>
    [Window(View = "finance/payment/raw_payment_jingdong_setting.html", Title = "设置京东结算账户", Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_DLGFRAME, Width = 500, Height = 400)]
    class JingDongSettingWindow : BaseWindow<Object>
    {
        protected override void OnLoad()
        {
            Dictionary<String, Object> qp = this.ToQueryParam(".cmdbar", "[qp]");
            Q("#shop_list").DbBind("setting.Shop.getMerchantNo", qp);

        }

        [Click("#btn_add")]
        private void ClickAddBtn()
        {
            Dictionary<String, Object> qp = this.ToQueryParam(".cmdbar", "[qp]");
            // Rebinds with the current filters, then refreshes the grid.
            Q("#shop_list").DbBind("setting.Shop.getMerchantNo", qp);
            Q("#shop_list").DbRefresh();
        }

        [Click("#btn_save")]
        private void ClickSaveBtn()
        {
            // Nothing is saved unless every field passes validation.
            if (!Validate(null, true))
                return;

            Element table = Q("#shop_list");
            // Collects shop_id and merchant_no from every non-header row, so unchanged rows are
            // saved too.
            List<Dictionary<string, Object>> rowParams = table.Fields("tr:not(.header)", "shop_id", "merchant_no");
            DB.Call("setting.Shop.saveMerchantNo", rowParams);
            Alert("保存成功", false);
            Q("#shop_list").DbRefresh();
        }

        [MouseUp("#show_pic")]
        private void ClickShowPic()
        {
            // Shows the bundled image in the shared input dialog, as a single image field with an
            // empty title.
            ImageInput inputImage = new ImageInput() { Title = String.Empty, imgPath = "/theme/performance/finance_account_platform.png", width = "40em" };
            this.DoModal<ImageInputWindow, InputField[]>(null, new InputField[] { inputImage });
        }
    }


    /// <summary>
    /// Edits two finance config switches in checkboxes. OK writes both back and closes with 1. Any
    /// other close leaves the config unchanged.
    /// </summary>
    [Window(View = "finance/payment/raw_payment_consign_pay.html", Title = "填充无数据字段", Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_DLGFRAME, Width = 400, Height = 350)]
    class ConsignPayTimeWindow : BaseWindow<Object>
    {
        protected override void OnLoad()
        {
            Q("#fa_open_consign_pay_time").SetValue(DB.Cfg.Get("fa_open_consign_pay_time", false));
            Q("#fa_sync_stockout_no").SetValue(DB.Cfg.Get("fa_sync_stockout_no", false));
        }

        [Click("#btn_ok")]
        private void ClickAddBtn()
        {
            DB.Cfg.Set("fa_open_consign_pay_time", Q("#fa_open_consign_pay_time").GetValue());
            DB.Cfg.Set("fa_sync_stockout_no", Q("#fa_sync_stockout_no").GetValue());
            EndDialog(1);
        }
    }

    /// <summary>
    /// Reuses the text input dialog and view under its own title and size to show images.
    /// </summary>
    [Window(View = "common/text_input.html", Title = "图片显示", Width = 520, Height = 350)]
    class ImageInputWindow : TextInputWindow
    {

    }


    /// <summary>
    /// Shows the static help page. It needs no setup.
    /// </summary>
    [Window(View = "finance/payment/raw_payment_help.html", Title = "页面帮助", Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_DLGFRAME, Width = 520, Height = 400)]
    class PageHelpWindow : BaseWindow<Object>
    {
        protected override void OnLoad()
        {

        }
    }

}
