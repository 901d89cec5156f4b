/*
 * Provides a dialog for choosing one stock transfer. `StockTransferSelectParams` carries the
 * caller's filters in and the chosen row's fields back out. On load, it narrows the status filter
 * and warehouse dropdowns according to those params, then runs a paged query. Clicking a row loads
 * that transfer's detail lines. Pressing OK or double-clicking copies the checked row into the
 * params and ends the dialog with 1.
 */
using Htmlayout;
using System.Collections.Generic;
using LorreZo;
using LorreZo.Control;

namespace LorreZo.Control
{
    /// <summary>
    /// `Status`, `QueryFrom`, `Settleable` and the two `Right*` fields are inputs. `TransferId`
    /// through `Mode` are overwritten when a row is selected.
    /// </summary>
    class StockTransferSelectParams
    {
        /// <summary>
        /// When non-null, these values are sent as a comma-separated list, for example `{20,80}`
        /// becomes "20,80", and the status filter is hidden.
        /// </summary>
        public int[] Status;
        public int QueryFrom = 0;
        public int TransferId;
        public string TransferNo;
        public int FromWarehouseId;
        public int ToWarehouseId;
        public int LogisticsId;
        public string LogisticsName;
        public string Remark;
        public int VersionId;
        public int Mode;
        /// <summary>
        /// 是否只查可入库的
        /// </summary>
        public bool Settleable;
        /// <summary>
        /// 限定仓库权限 -1全部 0只我发货 1只我收货 2只外部仓库我发货 3只外部仓库我收货
        /// </summary>
        public int RightWareType = -1;
        /// <summary>
        /// 只我管理全部 -1无限制 1只我收货的全部 2只我发货的全部
        /// </summary>
        public int RightAllWareType = -1;
    }
    [Window(
        View = "stock/stock_transfer/stock_transfer_select.html",
        Title = "选择调拨单",
        Style = Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX,
        Width = 960,
        Height = 640
    )]
    class StockTransferSelectWindow : BaseWindow<StockTransferSelectParams>
    {
        public StockTransferSelectWindow()
            : base()
        {
        }
        protected override void OnLoad()
        {
            // Warehouse dropdown restrictions are applied only when a fixed status list was
            // supplied.
            if (args.Status != null)//是传近来的状态限定
            {
                this.QP("status").Parent.SetStyleAttr("display", "none");
                // Values outside 0 to 3, including the default -1, leave both dropdowns untouched.
                switch (args.RightWareType)
                {
                    case 0:
                        Q("#from_warehouse_list").DbBindSelect("setting.Warehouse.mineInternal");
                        break;
                    case 1:
                        Q("#to_warehouse_list").DbBindSelect("setting.Warehouse.mineInternal");
                        break;
                    case 2:
                        Q("#from_warehouse_list").DbBindSelect("setting.Warehouse.outerMine");
                        break;
                    case 3:
                        Q("#to_warehouse_list").DbBindSelect("setting.Warehouse.outerMine");
                        break;
                }
                // This switch runs after the first one, so it overrides it on the same list. For
                // example, `RightWareType` 1 with `RightAllWareType` 1 leaves `#to_warehouse_list`
                // bound to `setting.Warehouse.list`.
                switch (args.RightAllWareType)
                {
                    case 1:
                        Q("#to_warehouse_list").DbBindSelect("setting.Warehouse.list");
                        break;
                    case 2:

                        Q("#from_warehouse_list").DbBindSelect("setting.Warehouse.list");
                        break;

                }
            }
            if (args.Settleable)
            {
                // This applies independently of `Status`. The status filter is fixed at 80 and
                // disabled, so the user cannot change it.
                this.QP("status").SetValue(80).SetState(ElementState.STATE_DISABLED);
            }
            OnClickSearch();
        }
        protected override void OnUnload()
        {

        }
        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> query = this.ToQueryParam(".flat_bar");
            if (args.Status != null)
            {
                query["status"] = string.Join(",", args.Status);
            }
            // `query_from` and `right_ware_type` are always sent. `right_all_ware_type` is sent
            // only when it is not -1.
            query["query_from"] = args.QueryFrom;
            query["right_ware_type"] = args.RightWareType;
            if (args.RightAllWareType != -1)
            {
                query["right_all_ware_type"] = args.RightAllWareType;
            }
            Q("#order_list").DbPageBind("wms.stocktransfer.Manage.query", query);
        }
        [ClickTR("#order_list")]
        void OnClickTr()
        {
            var tr = Q("#order_list>tr:checked");
            // With no checked row, the detail list is not refreshed.
            if (tr == null) return;
            Q("#order_detail_list").DbPageBind("wms.stocktransfer.Manage.getDetail", tr.RecId());
        }
        [Click("#btn_ok")]
        [DblClickTR("#order_list")]
        void OnSelectedDClick()
        {

            var tr = Q("#order_list > tr:checked");
            if (tr == null) return;
            args.TransferId = tr.RecId();
            args.TransferNo = tr.Field("transfer_no").StringValue;
            // A field that is missing from the row falls back to 0.
            args.ToWarehouseId = tr.GetData("to_warehouse_id", 0);
            args.FromWarehouseId = tr.GetData("from_warehouse_id", 0);
            args.LogisticsId = tr.GetData("logistics_id", 0);
            args.LogisticsName = tr.Field("logistics_name").StringValue;
            args.VersionId = tr.GetData("version_id", 0);
            args.Remark = tr.Field("remark").StringValue;
            args.Mode = tr.GetData("mode", 0);
            // The result 1 signals to the caller that `args` now holds the selected transfer.
            EndDialog(1);
        }
    }
}
