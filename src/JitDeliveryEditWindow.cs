/*
 * Lets the user fill in outbound shipping details for one JIT order, whose integer id arrives as
 * args, and saves them through a DB call. OnLoad binds the order and disables saving at status 40;
 * below 40 it runs the carrier check. That check sets isCheckLogistics, which OnClickSave reads to
 * decide whether a waybill number is required. Saving checks every field and reports all problems
 * in one alert, then SaveDeliveryInfo writes the form and ends the dialog with IDOK.
 */
using System.Collections.Generic;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_out/jit_delivery_edit.html", Title = "填写出仓信息", Width = 850, Height = 450)]
    class JitDeliveryEditWindow : BaseWindow<int>
    {
        /// <summary>
        /// Set only after a successful save, so that closing the window later still reports IDOK to
        /// the caller.
        /// </summary>
        private bool isSaved = false;
        /// <summary>
        /// A waybill number is required until JitLogisticsChanged has looked at the selected
        /// carrier.
        /// </summary>
        private bool isCheckLogistics = true;

        public JitDeliveryEditWindow()
        {
        }
        protected override void OnLoad()
        {
            Element order_info = Q("#order_info");
            order_info.Bind("sales.jit.JitPo.getSalesJitOrderById", args);
            int status = order_info.GetData("status", 0);
            // When the order status is exactly 40, the save button is put into the disabled state.
            Q("#btn_save").ChangeState(status == 40, ElementState.STATE_DISABLED, true);
            // Only statuses below 40 run the carrier check at load. Any other status keeps the
            // default that a waybill number is required.
            if (status < 40)
            {
                JitLogisticsChanged();
            }
        }

        protected override bool OnWindowClosing()
        {
            // The close is always allowed. Only a saved window ends the dialog with IDOK first.
            if (isSaved)
            {
                EndDialog(IDOK);
            }
            return true;
        }

        [SelectChanged("#jit_logistics")]
        void JitLogisticsChanged()
        {
            Element delivery_info = Q("#delivery_info");
            int logistics = delivery_info.Field("logistics_id").IntegerValue;
            // With no carrier chosen (id 0 or negative), isCheckLogistics keeps its previous
            // value.
            if (logistics <= 0) return;
            bool isGetLogisticsFromVip = (bool)DB.Call("sales.jit.JitPo.isGetLogisticsFromVip", logistics);
            if (isGetLogisticsFromVip)
            {
                // Such a carrier makes the waybill number optional; switching to another carrier
                // makes it required again.
                isCheckLogistics = false;
            }
            else
            {
                isCheckLogistics = true;
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // A configuration switch that, when true, drops the waybill-number requirement for
            // every carrier.
            bool skipCheckLogistics = DB.Cfg.Get("jit_skip_check_logistics_to_wms", false);
            Element delivery_info = Q("#delivery_info");
            // Each failed check appends its own message, so all failing fields appear in one alert
            // instead of stopping at the first.
            string msg = string.Empty;
            int logistics_id = delivery_info.Field("logistics_id").IntegerValue;
            if (logistics_id <= 0)
            {
                msg += "请选择物流；";
            }

            if (isCheckLogistics && !skipCheckLogistics)
            {
                string logistics_no = delivery_info.Field("logistics_no").StringValue;
                if (string.IsNullOrWhiteSpace(logistics_no))
                {
                    msg += "请填写运单号；";
                }
            }

            string esti_consign_time = delivery_info.Field("esti_consign_time").StringValue;
            // The value "0000-00-00" counts as a missing date, the same as an empty field.
            if (string.IsNullOrEmpty(esti_consign_time) || esti_consign_time == "0000-00-00")
            {
                msg += "预计发货时间不能为空；";
            }
            string esti_arrive_time = delivery_info.Field("esti_arrive_time").StringValue;
            if (string.IsNullOrEmpty(esti_arrive_time) || esti_arrive_time == "0000-00-00")
            {
                msg += "预计到货时间不能为空；";
            }

            if (msg != string.Empty)
            {
                Alert(msg);
                return;
            }
            SaveDeliveryInfo();
        }

        private void SaveDeliveryInfo()
        {
            Dictionary<string, object> teData = Q("#delivery_info").Fields(false, "logistics_id",
                                                                            "logistics_no", "logistics_mobile",
                                                                            "esti_consign_time", "esti_arrive_time",
                                                                            "logistics_mode", "stockout_remark");
            // The order id from args becomes rec_id, so the save call knows which order the fields
            // belong to.
            teData["rec_id"] = args;
            DB.Call("sales.jit.JitPo.saveOrderDeliveryInfo", teData);
            // Recorded so that a later close through OnWindowClosing also reports IDOK.
            isSaved = true;
            Alert("保存成功！");
            EndDialog(IDOK);
        }
    }
}
