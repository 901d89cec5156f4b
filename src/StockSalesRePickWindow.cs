/*
 * Regroups the stock-out orders passed in `args` into a new pick wave for a chosen warehouse,
 * zone, picker and radio option. The three select handlers keep `warehouseId`, `zoneId` and
 * `pickerId` in step with the form. OnLoad calls the warehouse and picker handlers once so these
 * fields hold the initial selections. Confirm sends everything to the server in one call. Success
 * and failure play a sound and show an alert. Every outcome closes the dialog with result 1, so
 * server-side row errors reach the caller only through `args.Errorlist`.
 */
using System;
using System.IO.Compression;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using System.Collections;
using System.Collections.Generic;




namespace LorreZo.Control
{
    [Window(
         View = "stock/stock_sales/stock_sales_rclick_repick.html",
         Title = "前置打单重组波次",
         Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
         Width = 400,
         Height = 300)]

    class StockSalesRePickWindow : BaseWindow<SelectOrdersForRepick>
    {

        private int pickerId;
        private int warehouseId;
        private int zoneId;
        /// <summary>
        /// May stay null when no wave file loads, so every use checks for null first.
        /// </summary>
        private WaveOut audio;

        public StockSalesRePickWindow() { }

        protected override void OnLoad()
        {
            OnWarehouseChange(Q("[qp=warehouse_id]"));
            OnPickerChange(Q("[qp=picker_id]"));
            audio = ControlUtils.LoadStdWave(this, "sfn");
        }


        protected override void OnUnload()
        {
            if (audio != null)
            {
                audio.Close();
            }
        }


        [SelectChanged("[qp=warehouse_id]")]
        void OnWarehouseChange(Element e)
        {
            warehouseId = e.IntegerValue;
            // Only zones of types 2, 3 and 6 are listed; after the rebind the zone id is read
            // again, because the previous zone may belong to another warehouse.
            List<int> types = new List<int> { 2, 3, 6 };
            Q("[qp=zone_id]").DbBindSelect("setting.WarehousePosition.getZoneListByTypes", warehouseId, types);
            zoneId = Q("[qp=zone_id]").IntegerValue;
            OnZoneChange(Q("[qp=zone_id]"));
        }

        [SelectChanged("[qp=zone_id]")]
        void OnZoneChange(Element e)
        {
            zoneId = Q("[qp=zone_id]").IntegerValue;
        }

        [SelectChanged("[qp=picker_id]")]
        void OnPickerChange(Element e)
        {
            pickerId = e.IntegerValue;
        }

        private void ShowError(string errorMessage)
        {
            if (audio != null)
            {
                audio.Play("f"); //播放负向声
            }

            Alert(errorMessage);
            EndDialog(1);
        }

        private void ShowSuccess(string tip)
        {

            if (audio != null)
            {
                audio.Play("s");  //    播放正向声
            }
            Alert(tip);

            EndDialog(1);
        }



        [Click("#btn_confirm")]
        void OnClickConfirm()
        {
            // The option comes from the checked radio's `value` attribute, or 0 when none is
            // checked.
            int optionVal = Q("widget[type=radio]:checked").AttrInt("value", 0);

            // A zone id of 0 means no zone is selected; the dialog stays open so the user can
            // choose one.
            if (zoneId == 0)
            {
                Alert("请选择货区");
                return;
            }

            try
            {

                IDictionary res = (IDictionary)DB.Call("wms.stockout.Sales.createdPickOrderForRePickRightClick", warehouseId, args.stockoutIds, pickerId, zoneId, optionVal);
                IList errorlist = (IList)res["error_list"];

                // Per-order errors produce no alert or sound here; the list is stored on `args`
                // and the dialog closes, leaving the caller to show them.
                if (errorlist.Count > 0)
                {
                    args.Errorlist = errorlist;
                    EndDialog(1);
                }
                else
                {
                    ShowSuccess("重组波次成功，波次号：" + (string)res["pick_no"]);
                }

            }
            catch (Exception ex)
            {

                // The full exception text, including the stack trace, is shown before the dialog
                // closes.
                ShowError(ex.ToString());

            }
        }

    }
}
