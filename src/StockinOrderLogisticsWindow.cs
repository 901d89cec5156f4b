/*
 * Lets the user choose an arrival logistics record for one purchase order and hands the choice
 * back to the caller through args. The list holds records returned for args.purchaseId. Add, edit
 * and delete each go through a database call and then refresh the list. Add and edit first collect
 * values in a modal input form. OnConfirm copies the checked row into the output fields of args
 * and closes with IDOK.
 */
namespace LorreZo.Control
{
    using fastJSON;
    using Htmlayout;
    using System.Collections.Generic;
    using LorreZo.Model;
    using CommonUtil;

    /// <summary>
    /// purchaseId, expectArriveTime and postfeePayType are read as inputs; purchaseLogisticsId,
    /// logisticsId, logisticsNo and postFee are written by OnConfirm.
    /// </summary>
    public class StockInLogisticsParams
    {
        public int purchaseId;
        public string expectArriveTime = string.Empty;
        public string logisticsNo = string.Empty;
        public int postfeePayType;

        public int purchaseLogisticsId;
        public short logisticsId;
        public decimal postFee;
    }

    [Window(View = "stock/stock_in/purchase/purchase_stockin_logistics.html", Title = "选择到货物流", Style = Style.WS_SYSMENU | Style.WS_THICKFRAME, Width = 960, Height = 640)]
    public class StockinOrderLogisticsWindow : BaseWindow<StockInLogisticsParams>
    {
        protected override void OnLoad()
        {
            // The list is bound once here; add, edit and delete reload it with DbRefresh
            // afterwards.
            onClickSearch();
        }

        void onClickSearch()
        {
            Q("#purchase_order_logistics_list1").DbBind("purchase.PurchaseOrder.queryUsefulPurchaseLogistics", args.purchaseId);
        }

        [Click("#btn_add_logistics")]
        void OnClickAddLogistics()
        {
            // Each input object keeps its entered Value after the modal closes, and the handler
            // reads the values from there.
            TextInput logisticsNo = new TextInput { Title = "物流单号:", AllowEmpty = true, MaxLength = 40 };
            // The company list starts with a fixed entry of key 0 and adds options from
            // setting.Logistics.purchaseList; 0 is selected by default.
            SelectInput logistics = new SelectInput { Title = "物流公司:", BindSQL = "setting.Logistics.purchaseList", Options = new List<KeyValuePair<int, string>>() { new KeyValuePair<int, string>(0, "无") }, Value = 0 };
            // The pay type starts from the value the caller passed in args.postfeePayType.
            SelectInput postFeePayType = new SelectInput { Title = "付款方式:", Options = new List<KeyValuePair<int, string>>() { new KeyValuePair<int, string>(0, "无"), new KeyValuePair<int, string>(1, "现付"), new KeyValuePair<int, string>(2, "到付"), new KeyValuePair<int, string>(3, "包邮") }, Value = args.postfeePayType };
            TextInput postFee = new TextInput { Title = "邮费:", NoValue = "0", Value = "0", Filter = "0~9.", AllowEmpty = true };
            DateTimeInput expectArriveTime = new DateTimeInput { Title = "预计到货时间:", Value = args.expectArriveTime, CheckValid = false };

            // The array order sets the order of fields in the input window; the record is saved
            // only when the window returns IDOK.
            if (DoModal<HeighTextInputWindow, InputField[]>(null, new InputField[] { logisticsNo, logistics, postFeePayType, postFee, expectArriveTime }) == IDOK)
            {
                Dictionary<string, object> purchaseLogistics = new Dictionary<string, object>();
                purchaseLogistics.Add("logistics_no", logisticsNo.Value);
                purchaseLogistics.Add("logistics_id", logistics.Value);
                purchaseLogistics.Add("postfee_pay_type", postFeePayType.Value);
                purchaseLogistics.Add("post_fee", postFee.Value);
                // A new record is tied to the purchase order by purchase_id, while an edit
                // identifies its record by rec_id.
                purchaseLogistics.Add("purchase_id", args.purchaseId);
                purchaseLogistics.Add("esti_arrive_time", expectArriveTime.Value);
                DB.Call("purchase.PurchaseOrder.createPurchaseLogistics", purchaseLogistics);
                Q("#purchase_order_logistics_list1").DbRefresh();
            }
        }

        [Click("#btn_chg_logistics")]
        [DblClickTR("#purchase_order_logistics_list1>tr:checked:not(.header)")]
        void OnClickChgLogistics()
        {
            // Takes the checked non-header row; null when nothing is checked.
            Element logisticsOrder = Q("#purchase_order_logistics_list1>tr:checked:not(.header)");
            if (logisticsOrder == null)
            {
                Alert("请选择要修改的物流信息");
                return;
            }
            TextInput logisticsNo = new TextInput { Title = "物流单号:", AllowEmpty = true, Value = logisticsOrder.Field("logistics_no").StringValue };
            // Pre-fills each input from the row's data or fields; id and pay type fall back to 0
            // when missing.
            SelectInput logistics = new SelectInput { Title = "物流公司:", BindSQL = "setting.Logistics.purchaseList", Options = new List<KeyValuePair<int, string>>() { new KeyValuePair<int, string>(0, "无") }, Value = logisticsOrder.GetData("logistics_id", 0) };
            SelectInput postFeePayType = new SelectInput { Title = "付款方式:", Options = new List<KeyValuePair<int, string>>() { new KeyValuePair<int, string>(0, "无"), new KeyValuePair<int, string>(1, "现付"), new KeyValuePair<int, string>(2, "到付"), new KeyValuePair<int, string>(3, "包邮") }, Value = logisticsOrder.GetData("postfee_pay_type", 0) };
            TextInput postFee = new TextInput { Title = "邮费:", NoValue = "0", Value = logisticsOrder.Field("post_fee").StringValue, Filter = "0~9.", AllowEmpty = true };
            DateTimeInput expectArriveTime = new DateTimeInput { Title = "预计到货时间:", Value = logisticsOrder.GetData("esti_arrive_time", null), CheckValid = false };

            if (DoModal<HeighTextInputWindow, InputField[]>(null, new InputField[] { logisticsNo, logistics, postFeePayType, postFee, expectArriveTime }) == IDOK)
            {
                Dictionary<string, object> purchaseLogistics = new Dictionary<string, object>();
                purchaseLogistics.Add("logistics_no", logisticsNo.Value);
                purchaseLogistics.Add("logistics_id", logistics.Value);
                purchaseLogistics.Add("postfee_pay_type", postFeePayType.Value);
                purchaseLogistics.Add("post_fee", postFee.Value);
                purchaseLogistics.Add("rec_id", logisticsOrder.RecId());
                purchaseLogistics.Add("esti_arrive_time", expectArriveTime.Value);
                DB.Call("purchase.PurchaseOrder.updatePurchaseLogistics", purchaseLogistics);
                Q("#purchase_order_logistics_list1").DbRefresh();
            }
        }

        [Click("#btn_del_logistics")]
        void OnClickDelLogistics()
        {
            Element logisticsOrder = Q("#purchase_order_logistics_list1>tr:checked:not(.header)");

            if (logisticsOrder == null)
            {
                Alert("请选择要删除的物流信息");
                return;
            }

            // Deletion happens only after the user confirms.
            if (!Confirm("确认删除所选物流记录？"))
            {
                return;
            }
            DB.Call("purchase.PurchaseOrder.deletePurchaseLogistics", logisticsOrder.RecId());
            Q("#purchase_order_logistics_list1").DbRefresh();
        }

        [Click("#btn_ok")]
        void OnConfirm()
        {
            Element logisticsOrder = Q("#purchase_order_logistics_list1>tr:checked:not(.header)");
            if (null == logisticsOrder)
            {
                Alert("请选择物流信息");
                return;
            }
            args.purchaseLogisticsId = logisticsOrder.RecId();
            // Cast to short to fit args.logisticsId; a row without logistics_id gives 0.
            args.logisticsId = (short)logisticsOrder.GetData("logistics_id",0);
            args.logisticsNo = logisticsOrder.Field("logistics_no").StringValue;
            args.postFee = logisticsOrder.Field("post_fee").DecimalValue;
            // IDOK tells the caller that the output fields of args now hold the chosen record.
            EndDialog(IDOK);
        }
    }
}
