/*
 * Lack-of-stock summary for identical goods, plus the parameter class for locking identical goods.
 * The window reuses LackStockGatherWindow and replaces its search with a paged server query.
 */
using fastJSON;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Management;
using System.Timers;
using System.Windows.Forms;
using Htmlayout;

using LorreZo.Service;
using LorreZo.Model;
using CommonUtil;
using DbRow = System.Collections.Generic.Dictionary<string, object>;

namespace LorreZo.Control
{
    [Htmlayout.Window(View = "stock/stock_sales/identical_goods_gather.html", Title = "缺货汇总", Width = 1200, Height = 700)]
    class IdenticalLackStockWindow : LackStockGatherWindow
    {
        public IdenticalLackStockWindow()
        {
        }
        [Htmlayout.SelectChanged("[qp=warehouse_id]")]
        private void OnWarehouseChanged(Htmlayout.Element el)
        {
            // Changing the warehouse reloads the zone filter with that warehouse's pick,
            // pick-and-return and sort-wall zones.
            var zoneTypeList = new List<int> {(int)WarehouseZoneType.PICK, (int)WarehouseZoneType.PICK_AND_RETURN , (int)WarehouseZoneType.SORT_WALL };
            Q("[qp=zone_id]").DbBindSelect("setting.WarehousePosition.getZoneListByTypes", el.IntegerValue, zoneTypeList);
        }

        protected override void OnSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            // Filter bar values are sent with the identical ids and the type held in args.
            Q("#tradegoods_gather").DbPageBind("wms.stockout.SalesPick.queryBkGather", param, args.identicalIds, args.type);
        }

    }


    class IdenticalGoodsLockParams
    {
        public bool Multiple;
        public bool WithNumber;
        public bool WithRemark;
        public int WarehouseId;
        public bool IsSuite;
        public List<int> SpecIds;
        public List<bool> Defects;
        public List<decimal> Numbers;
        public List<int> groupId;
    }

}
