/*
 * Adds one or more logistics orders to a single stockout record, either as plain extra waybills
 * or, when the chosen logistics supports it, as parent/child waybills.
 * StockSalesMultiLogisticsInfo carries the input and receives the final logistics id and the
 * parent-support flag. Each logistics change refreshes the ebillApi field, the field states and
 * the parent option. Saving then routes to the parent-waybill call or to the plain add call. In
 * change-logistics mode the receiver fields are bound from the trade data and marked fuzzy where
 * masked; with autoSave set, an ebill logistics is submitted as soon as the dialog loads.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using sys = System;

namespace LorreZo.Control
{
    using Model;
    using CommonUtil;
using System.Collections;

    internal class StockSalesMultiLogisticsInfo
    {
        public int stockoutID;
        public int logisticsID;
        /// <summary>
        /// Overwritten by the server's support check in the change handler, which OnLoad runs
        /// before any save path reads this flag.
        /// </summary>
        public bool isParentWaybill;
        /// <summary>
        /// Passed through unchanged to the plain add call.
        /// </summary>
        public bool freeMode;
        public bool isChangeLogistics;
        public IDictionary<string, object> tradeInfo;
        /// <summary>
        /// Triggers an immediate save on load, but only when the initial logistics has ebill_api
        /// above 0.
        /// </summary>
        public bool autoSave;
        public bool sync2CsRemark;
    }

    [WindowAttribute(View = "stock/stock_sales/stock_sales_multi_logistics.html", Title = "多物流单编辑", Style = Style.WS_POPUP, Width = 400, Height = 350)]
    internal class StockSalesMultiLogisticsWindow : BaseWindow<StockSalesMultiLogisticsInfo>
    {
        private int ebillApi;
        /// <summary>
        /// Ended with cancel in OnUnload when it is set.
        /// </summary>
        private ErrorListWindow errorWin;

        protected override void OnLoad()
        {
            Q("#logistics_id").SetValue(args.logisticsID);
            // Runs the change handler once, so the initial logistics gets its field states, parent
            // check and count visibility before the mode-specific setup below.
            SelectChangeLogistics();
            if (args.isChangeLogistics)
            {
                Q("#change_logistics_info").SetStyleAttr("display", "block");
                Q("#weight_div").SetStyleAttr("display", "none");
                var receiverInfoDiv = Q("#receiver_info_div");
                // Order matters here: the filter attribute is absent while the trade values are
                // bound and present again for later input.
                Q("#receiver_mobile").RemoveAttr("filter");
                receiverInfoDiv.Bind(args.tradeInfo);
                Q("#receiver_mobile").SetAttr("filter", "*0~9");
                //如果 receiver_mobile 中有*号，表示是模糊的，需设置fuzzy
                string mobile = (string)args.tradeInfo.GetValue("receiver_mobile", string.Empty);
                if (mobile.Contains("*"))
                {
                    Q("#receiver_mobile").SetAttr("fuzzy", true);
                }
                // Address and name get the same fuzzy marking when they contain *; a missing key
                // reads as empty and leaves the field unmarked.
                string address = (string)args.tradeInfo.GetValue("receiver_address", string.Empty);
                if (address.Contains("*"))
                {
                    Q("#receiver_address").SetAttr("fuzzy", true);
                }
                string name = (string)args.tradeInfo.GetValue("receiver_name", string.Empty);
                if (name.Contains("*"))
                {
                    Q("#receiver_name").SetAttr("fuzzy", true);
                }
            }
            else
            {
                List<int> idList = new List<int>();
                idList.Add(args.stockoutID);
                // Only normal mode asks the server whether appending is allowed. A non-empty reply
                // is shown and the dialog closes as cancelled, which also skips the remark toggle
                // and auto-save below.
                string allowAppendWaybill = (string)DB.Call("setting.Logistics.checkAllowAppendWaybill", idList);
                if (!string.IsNullOrEmpty(allowAppendWaybill))
                {
                    Alert(allowAppendWaybill);
                    EndDialog(ModalResult.RR_CANCEL);
                    return;
                }
            }
            if (args.sync2CsRemark)
            {
                Q("#sync_2_cs_remark").SetStyleAttr("display", "block");
            }
            // ebillApi here reflects the initial logistics, set by the handler call above.
            if (args.autoSave && ebillApi > 0)
            {
                OnClickBtnSave();
            }
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(ModalResult.RR_CANCEL);
            }
        }
        
        [SelectChanged("#logistics_id")]
        void SelectChangeLogistics()
        {
            // Ids missing from the cache read as "0", giving ebillApi 0 and a manual number field
            // with rule -1.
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

            // Support is asked from the server on every change and kept in args, so the save
            // handler can choose the parent path.
            bool isSupport = (bool)DB.Call("setting.Logistics.checkIsSupportParentWaybill", Q("#logistics_id").IntegerValue);

            args.isParentWaybill = isSupport;

            // Re-evaluates the rule section, because it depends on both count and the ebillApi
            // value just refreshed.
            OnEditValueChange();
            if (isSupport)
            {
                OnParentWaybillChange();
            }
            else
            {
                Q("#logistics_id").SetStyleAttr("margin", "0 0 0 0");
                Q("#rule").Clear();
                Q("#logistics_no").Clear();
                Q("#weight").Clear();
                Q("#remark").Clear();
                // Without parent support, the parent option is hidden and unchecked.
                Q("#is_parent_get").SetStyleAttr("display", "none");
                Q("#is_parent_get").SetState(0, ElementState.STATE_CHECKED);
            }

            int ebillType = Cache.GetItem("setting.Logistics.salesAll:logistics_type", Q("#logistics_id").IntegerValue).ToInteger();
            // The count section is hidden only for logistics type 103 together with ebill_api
            // exactly 1.
            if(ebillType == 103 && ebillApi == 1){
                Q("#count_div").SetStyleAttr("display", "none");
            }else{
                Q("#count_div").SetStyleAttr("display", "block");
            }
        }

        void OnParentWaybillChange()
        {
            // Clears the same inputs as the non-parent branch, then widens the margin around the
            // logistics select and shows the parent option.
            Q("#rule").Clear();
            Q("#logistics_no").Clear();
            Q("#weight").Clear();
            Q("#remark").Clear();
            Q("#logistics_id").SetStyleAttr("margin", "20px 0 20px 0");
            Q("#is_parent_get").SetStyleAttr("display", "block");
        }

        [Click("#btn_fill")]
        void OnClickBtnFill()
        {
            //判断单号是否存在
            if (!string.IsNullOrEmpty(Q("#logistics_no").StringValue))
            {
                Alert("已经存在单号");
            }
            // Closes with OK only when GenerateLogisticsMultiNO passes its checks and submits.
            if (GenerateLogisticsMultiNO())
            {
                EndDialog(ModalResult.RR_OK);
            }
        }

        [Click("#btn_ok")]
        void OnClickBtnSave()
        {
            bool isParentGet = Q("#is_parent_get").BoolValue;

            // The parent path keeps the dialog open and reports through an alert or an error
            // window; only the plain path closes it.
            if (args.isParentWaybill && isParentGet)
            {
                ParentLogisticsNO();
            }
            else if (GenerateLogisticsMultiNO())
            {
                EndDialog(ModalResult.RR_OK);
            }

        }

        /// <summary>
        /// Requests parent/child waybills for this one stockout with the selected logistics and the
        /// typed count. A non-empty error list opens an error window; otherwise a success alert is
        /// shown.
        /// </summary>
        void ParentLogisticsNO()
        {
            int count = Q("#count").IntegerValue;

            List<Dictionary<string, object>> dtos = new List<Dictionary<string, object>>();
            dtos.Add(new Dictionary<string, object>{
                {"stockoutId", args.stockoutID},
                {"logisticsId", Q("#logistics_id").IntegerValue}
                });

            bool sync2CsRemark = Q("#sync_2_cs_remark>widget").BoolValue;

            IList errors = (IList)DB.Call("wms.stockout.waybill.SubParentWaybill.getParentWaybill", dtos, count.ToInteger(), false, sync2CsRemark);
            if (errors.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "子母单错误信息",
                    Head = new TupleList { 
                            { "no", "出库单号"},
                            { "error", "错误原因"},
                        },
                    Rows = errors,
                    RowTemplate = "#no_temp"
                });
            }
            else
            {
                Alert("获取成功");
            }
        }

        private bool GenerateLogisticsMultiNO()
        {
            // The chosen logistics id is written to args before validation, so the caller sees it
            // even when the count or remark check fails.
            args.logisticsID =  Q("#logistics_id").IntegerValue;
            int count = Q("#count").IntegerValue;
            int rule = Q("#rule").IntegerValue;
            int autoIncVal = Q("#auto_inc_val").IntegerValue;
            string remark = Q("#remark").StringValue;

            // Per-call cap from config, default 10; for example, count 11 without a config entry
            // is refused.
            int bigCount = DB.Cfg.Get("logistics_multiple_count", 10);
            if (count > bigCount)
            {
                Alert("一次生成不得超过" + bigCount + "单");
                return false;
            }
            // Remarks of up to 256 characters pass; 257 or more are refused.
            if(remark.Length > 256)
            {
                Alert("备注超过256个字符");
                return false;
            }

            string initialNO = Q("#logistics_no").StringValue;
            decimal weight = Q("#weight").DecimalValue;
            bool sync2CsRemark = Q("#sync_2_cs_remark>widget").BoolValue;

            // The call's result is not read; reaching the return counts as success for the
            // callers.
            DB.Call("wms.stockout.Sales.addLogisticsOrder", args.stockoutID, args.logisticsID, weight, initialNO, count, rule, autoIncVal, remark, args.freeMode, sync2CsRemark);
            return true;
        }

        [EditValueChanged("#count")]
        void OnEditValueChange()
        {
            int count = Q("#count").IntegerValue;
            // Rule is enabled only when count is above 1 and ebillApi is 0; for example, count 2
            // with ebillApi 1 stays disabled.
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
