/*
 * Opens a dialog that requests several logistics orders at once for a list of stockout records
 * chosen by the caller. BatchGetMultiLogisticsArgs carries the ids and the preselected logistics
 * id in, and carries the server's error list back out after OK. On load the server can veto the
 * append. After that, the logistics choice decides which inputs are usable, through the ebillApi
 * field that the count handler also reads. Saving checks the count and the remark length, makes
 * one batch server call and closes with OK.
 */
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using System.Collections;

namespace LorreZo.Control
{
    internal class BatchGetMultiLogisticsArgs
    {
        /// <summary>
        /// Stockout record ids, sent both to the append check on load and to the single batch call
        /// on save.
        /// </summary>
        public List<int> stockoutIdList;
        /// <summary>
        /// Assigned only on confirm, from the server's reply; on cancel it keeps whatever the
        /// caller put there.
        /// </summary>
        public IList errorList;
        public int logisticsID;
    }

    [WindowAttribute(View = "stock/stock_sales/stock_sales_batch_get_multi_logistics.html", Title = "批量获取多物流", Style = Style.WS_POPUP, Width = 400, Height = 350)]
    internal class BatchGetMultiLogisticsWindow : BaseWindow<BatchGetMultiLogisticsArgs>
    {
        /// <summary>
        /// Cached ebill_api setting for the selected logistics, 0 when absent. Above 0 locks the
        /// number field and forces rule 0; any non-zero value keeps the rule section disabled.
        /// </summary>
        private int ebillApi;
        
        protected override void OnLoad()
        {
            // A non-empty string from the server is a blocking message: it is shown and the dialog
            // closes as cancelled before any field is set.
            string allowAppendWaybill = (string)DB.Call("setting.Logistics.checkAllowAppendWaybill", args.stockoutIdList);
            if (!string.IsNullOrEmpty(allowAppendWaybill))
            {
                Alert(allowAppendWaybill);
                EndDialog(Window.IDCANCEL);
                return;
            }

            Q("#rule").SetState(ElementState.STATE_DISABLED);
            Q("#auto_inc_val").SetState(ElementState.STATE_DISABLED);
            Q("#logistics_id").SetValue(args.logisticsID);
            // Runs the change handler once, so the preselected logistics gets the same field
            // states and count visibility as a later user choice.
            SelectChangeLogistics();
            ebillApi = Cache.GetItem("setting.Logistics.salesAll:ebill_api", args.logisticsID, "0").ToInteger();
            if (ebillApi > 0)
            {
                Q("#logistics_no").SetState(ElementState.STATE_DISABLED);
                Q("#rule").SetValue(0);
            }
        }

        protected override void OnUnload()
        {
        }

        [SelectChanged("#logistics_id")]
        void SelectChangeLogistics()
        {
            // Ids missing from the cache fall back to "0". ebillApi is then 0, which re-enables
            // the manual number field and sets rule to -1.
            ebillApi = Cache.GetItem("setting.Logistics.salesAll:ebill_api", Q("#logistics_id").IntegerValue, "0").ToInteger();
            if (ebillApi > 0)
            {
                Q("#logistics_no").SetState(ElementState.STATE_DISABLED);
                Q("#rule").SetValue(0);
            }
            else
            {
                Q("#logistics_no").SetState(0, ElementState.STATE_DISABLED);
                Q("#rule").SetValue(-1);
            }
            Q("#logistics_id").SetStyleAttr("margin", "0 0 0 0");
            // Number, weight and remark are cleared on every change, so values typed for the
            // previous logistics are not submitted with the new one.
            Q("#logistics_no").Clear();
            Q("#weight").Clear();
            Q("#remark").Clear();
            int ebillType = Cache.GetItem("setting.Logistics.salesAll:logistics_type", Q("#logistics_id").IntegerValue, "0").ToInteger();
            // The count section is hidden only when the logistics type is 103 and ebill_api is
            // exactly 1; any other pair shows it.
            if(ebillType == 103 && ebillApi == 1){
                Q("#count_div").SetStyleAttr("display", "none");
            }else{
                Q("#count_div").SetStyleAttr("display", "block");
            }
        }

        [Click("#btn_ok")]
        void OnClickBtnSave()
        {
           
            int logisticsID = Q("#logistics_id").IntegerValue;
            int count = Q("#count").IntegerValue;
            int rule = Q("#rule").IntegerValue;
            int autoIncVal = Q("#auto_inc_val").IntegerValue;
            string remark = Q("#remark").StringValue;

            // The per-call cap comes from config, default 10; for example, count 11 with no config
            // entry is refused with an alert and the dialog stays open.
            int bigCount = DB.Cfg.Get("logistics_multiple_count", 10);
            if (count > bigCount)
            {
                Alert("一次生成不得超过" + bigCount + "单");
                return;
            }
            // Remarks of up to 256 characters pass; 257 or more are refused.
            if (remark.Length > 256)
            {
                Alert("备注超过256个字符");
                return;
            }

            string initialNO = Q("#logistics_no").StringValue;
            decimal weight = Q("#weight").DecimalValue;
            bool sync2CsRemark = Q("#sync_2_cs_remark>widget").BoolValue;

            IList res = (IList)DB.Call("wms.stockout.Sales.batchAddLogisticsOrder", args.stockoutIdList, logisticsID,
                weight, initialNO, count, rule, autoIncVal, remark, true, sync2CsRemark);
            // The reply list goes back to the caller through args; the dialog closes with OK even
            // when the list has entries.
            args.errorList = res;
            EndDialog(ModalResult.RR_OK);
        }

        [EditValueChanged("#count")]
        void OnEditValueChange()
        {
            int count = Q("#count").IntegerValue;
            // The rule section is enabled only for a manual-number logistics with more than one
            // order. Count 3 with ebillApi 0 enables it; count 1, or any ebillApi other than 0,
            // disables it.
            if (count <= 1 || ebillApi != 0)
            {
                Q("#div_rule").SetState(ElementState.STATE_DISABLED);
            }
            else
            {
                Q("#div_rule").SetState(0, ElementState.STATE_DISABLED);
            }
        }
    }
}
