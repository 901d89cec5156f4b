/*
 * Shows a dialog for picking purchase return orders. The caller fills a PurchaseReturnSelectParams
 * to fix or hide filters, OnLoad applies them and runs the first search, and clicking a row loads
 * that order's details into the lower list. On confirm, the checked rows are copied into
 * PurchaseReturnInfo objects and written back into the same params object, which the caller reads
 * after EndDialog(1). The provider, warehouse and status values fixed by the caller are re-applied
 * on every search, so the user cannot widen the search past them.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// One selected return order as read from a list row; the fee fields hold 0 when the row shows
    /// the no-permission text instead of an amount.
    /// </summary>
    class PurchaseReturnInfo
    {
        public int ReturnId;
        public string ReturnNo;

        public int LogisticsId;

        public int ProviderId;
        public string ProviderName;

        public int WarehouseId;

        public decimal PostFee;
        public decimal TotalFee;
        public string Remark;
        public int VersionId;
    }

    /// <summary>
    /// Serves as both the dialog's input and its result: the first group of fields restricts the
    /// search, while SinglePurchaseReturn or PurchaseReturnList (chosen by Multiple) and
    /// FollowerName are filled in on confirm.
    /// </summary>
    class PurchaseReturnSelectParams
    {
        public int[] Status;
        public int[] StockOutStatus;
        public int ProviderId;
        public string FollowerName;
        public int WarehouseId;

        public bool Multiple;               // 是否多选
        /// <summary>
        /// Used as bits: bit 1 and bit 2 each pick a warehouse list source in OnLoad, and the whole
        /// value is sent as warehouse_type on each search.
        /// </summary>
        public int WarehouseType;           // 仓库类型

        public bool Settleable;
        public PurchaseReturnInfo SinglePurchaseReturn;
        public List<PurchaseReturnInfo> PurchaseReturnList;
    }

    [WindowAttribute(View = "purchase/purchase_return/purchase_return_select.html",
                      Style = Style.WS_CAPTION, 
                      Title = "选择采购退货单", Width = 960, Height = 640)]
    class PurchaseReturnSelectWindow : BaseWindow<PurchaseReturnSelectParams>
    {
        protected override void OnLoad()
        {
            // When the caller fixes the statuses, the filter's container is hidden and
            // OnClickSearch sends the caller's list instead.
            if (args.Status != null && args.Status.Length > 0)
            {
                this.QP("status").Parent.SetStyleAttr("display", "none");
            }

            if (args.StockOutStatus != null && args.StockOutStatus.Length > 0)
            {
                this.QP("stockout_status").Parent.SetStyleAttr("display", "none");
            }
            
            // 初始化界面传进来的供应商和指定仓库
            if (args.ProviderId != 0)
            {
                this.QP("provider_id").SetValue(args.ProviderId).SetState(ElementState.STATE_DISABLED);
            }
            if (args.WarehouseId != 0) {
                this.QP("warehouse_id").SetValue(args.WarehouseId).SetState(ElementState.STATE_DISABLED);
            }
            // Settleable locks both status selectors, and OnClickSearch then sends settle_status
            // -1 to include every settle state.
            if (args.Settleable) {
                this.QP("settle_status").SetState(ElementState.STATE_DISABLED);
                this.QP("status").SetState(ElementState.STATE_DISABLED);
            }

            // 显示为指定仓库类型下的可选仓库
            if ((args.WarehouseType & 1) != 0) {
                this.QP("warehouse_id").DbBindSelect("setting.Warehouse.mineInternal");
            }
            if ((args.WarehouseType & 2) != 0) {
                this.QP("warehouse_id").DbBindSelect("setting.Warehouse.outerMine");
            }

            // Attaches the detail list before the first search so that later row clicks can bind
            // details into it.
            Q("#purchase_return_detail_list").Xcall("attach", "purchase.PurchaseReturn.getDetailByReturnID");
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar");

            // 系统界面的状态筛选不显示，按照系统界面的状态传递参数
            if (args.Status != null && !param.ContainsKey("status")) {
                param["status"] = string.Join(",", args.Status);
            }
            if (args.StockOutStatus != null && !param.ContainsKey("stockout_status")) {
                param["stockout_status"] = string.Join(",", args.StockOutStatus);
            }

            // Re-applied on every search so the fixed provider overrides whatever the form field
            // holds.
            if (args.ProviderId != 0)
            {
                param["provider_id"] = args.ProviderId.ToString();
                this.QP("provider_id").SetValue(args.ProviderId).SetState(ElementState.STATE_DISABLED);
            }

            if (args.WarehouseId != 0) {
                param["warehouse_id"] = args.WarehouseId;
                this.QP("warehouse_id").SetValue(args.WarehouseId).SetState(ElementState.STATE_DISABLED);
            }

            if (args.Settleable) {
                param["settle_status"] = -1;   // 支持全选
            }

            param["warehouse_type"] = args.WarehouseType;

            Q("#purchase_return_list").DbPageBind("purchase.PurchaseReturn.query", param);
        }

        [ClickTR("#purchase_return_list")]
        void OnSelectOrderList()
        {
            // Nothing happens when the click leaves no row checked.
            Element tr = Q("#purchase_return_list > tr:checked");
            if(tr == null) return;

            int returnId = tr.RecId();

            Q("#purchase_return_detail_list").DbBind("purchase.PurchaseReturn.getDetailByReturnID", returnId);
        }

        /// <summary>
        /// Builds a PurchaseReturnInfo from a row. Ids and the remark come from the row's data,
        /// with 0 or an empty string as the default, and each fee becomes 0 when its cell shows the
        /// no-permission text rather than a number.
        /// </summary>
        PurchaseReturnInfo RowToOrderInfo(Element tr) {
            return new PurchaseReturnInfo()
            {
                ReturnId = tr.RecId(),
                ReturnNo = tr.Field("return_no").StringValue,
                WarehouseId = tr.GetData("warehouse_id", 0),
                LogisticsId = tr.GetData("logistics_type",0),
                ProviderId = tr.GetData("provider_id", 0),
                ProviderName = tr.Field("provider_name").StringValue,
                PostFee = (tr.Field("post_fee").StringValue.Equals("无权限"))? 0: tr.Field("post_fee").DecimalValue,
                TotalFee = (tr.Field("total_fee").StringValue.Equals("无权限"))? 0: tr.Field("total_fee").DecimalValue,
                Remark = tr.GetData("remark", string.Empty),
                VersionId = tr.GetData("version_id", 0)
            };
        }


        /// <summary>
        /// Runs on the OK button and on a row double-click, and ends the dialog only after at least
        /// one row is checked.
        /// </summary>
        [Click("#btn_ok"), DblClickTR("#purchase_return_list")]
        void OnClickOK()
        {
            if (!args.Multiple)
            {
                Element tr = Q("#purchase_return_list > tr:checked");
                if (tr == null)
                {
                    Alert("请选择采购退货单");
                    return;
                }

                args.SinglePurchaseReturn = RowToOrderInfo(tr);
            }
            else
            {
                List<PurchaseReturnInfo> orderList = new List<PurchaseReturnInfo>();
                // Collects every checked row, in list order.
                this.ForEach((tr) =>
                {
                    orderList.Add(RowToOrderInfo(tr));
                }, "#purchase_return_list > tr:checked");

                if(orderList.Count == 0)
                {
                    Alert("请选择采购退货单");
                    return;
                }

                args.PurchaseReturnList = orderList;
            }

            // In both modes, the follower name is read from the row that the checked-row query
            // returns.
            args.FollowerName = Q("#purchase_return_list > tr:checked").Field("follower_name").StringValue;
            EndDialog(1);
        }
    }
}
