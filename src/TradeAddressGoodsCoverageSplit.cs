/*
 * Asks how to pick a warehouse and split a trade by address and goods coverage. The choices are
 * returned in TradeAddressGoodsCoverageSplitParams with result 1 on save, or IDCANCEL is returned
 * on cancel.
 */
namespace LorreZo.Control
{
    using CommonUtil;
    using Htmlayout;

    [WindowAttribute(View = "sales/trade_check/trade_address_goods_coverage_split.html", Title = "按地址及货品覆盖情况选仓并拆分", Style = Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN, Width = 420, Height = 200)]
    internal class TradeAddressGoodsCoverageSplitWindow : BaseWindow<TradeAddressGoodsCoverageSplitParams>
    {
        protected override void OnLoad()
        {
        }

        [Click("#btn_save")]
        private void OnSave()
        {
            // The three flags are copied to args whatever their values are.
            bool goodsPriority = this.Q("#goods_priority").GetValue().ToBool();
            bool nearestWarehouse = this.Q("#nearest_warehouse").GetValue().ToBool();
            bool shopWarehouse = this.Q("#shop_warehouse").GetValue().ToBool();
            bool defaultWarehouse = this.Q("#default_warehouse").GetValue().ToBool();
            this.args.goodsPriority = goodsPriority;
            this.args.nearestWarehouse = nearestWarehouse;
            this.args.shopWarehouse = shopWarehouse;
            // defaultWarehouseId is set only when the default warehouse box is ticked; otherwise
            // it keeps its initial -1.
            if (defaultWarehouse)
            {
                this.args.defaultWarehouseId = this.Q("#warehouse").GetValue().ToInteger();
            }

            this.EndDialog(1);
        }

        [Click("#btn_cancel")]
        private void OnClickCancel()
        {
            this.EndDialog(IDCANCEL);
        }
    }

    internal class TradeAddressGoodsCoverageSplitParams
    {
        public bool goodsPriority;
        public bool nearestWarehouse;
        public bool shopWarehouse;
        /// <summary>
        /// -1 means that no default warehouse was chosen.
        /// </summary>
        public int defaultWarehouseId = -1;
    }
}
