/*
 * Three dialog windows share one pattern: each takes a typed args object from BaseWindow, binds
 * data into its HTML view on load, and reports back through EndDialog codes or values written into
 * args. The goods gather window pages a database query over the selected stockout ids and lets the
 * user show and resize goods pictures. The batch re-pick window collects a zone choice, and the
 * offline logistics alert can store a do-not-remind setting.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web;

using fastJSON;
using Htmlayout;

using LorreZo;
using LorreZo.Model;
using LorreZo.Control;
using CommonUtil;

namespace LorreZo.Control
{
    class GoodsStockGatherParams
    {
        public List<int> stockoutIds;
    }

    // 销售出库单，选中出库单货品汇总
    [Htmlayout.Window(View = "stock/stock_sales/stock_sales_goods_gather.html", Title="选中出库单货品汇总", Width = 1200, Height = 700)]
    class SalesQueryGoodsStockWindow : BaseWindow<GoodsStockGatherParams>
    {
        /// <summary>
        /// Query conditions passed to DbPageBind together with args.stockoutIds; the shown code
        /// only reads this field.
        /// </summary>
        public IDictionary<string, object> queryParams;

        protected override void OnLoad()
        {
            OnSearch();
        }

        private void OnSearch()
        {
            // The grid is bound first and the picture toggle is reapplied afterwards, so the
            // img_url pictures in the loaded rows follow the current checkbox state.
            Q("#tradegoods_gather").DbPageBind("wms.stockout.Sales.querySalesGoodsGather", queryParams ,args.stockoutIds);
            //是否显示图片
            OnClickTarget(Q("#show_goods_pic"));
        }

        // 点击切换
        [Htmlayout.SelectChanged("#show_goods_pic")]
        protected void OnClickTarget(Element e)
        {
            var el = Q("#change_pic_size");
            // When checked, the size from #change_pic_size is applied before the pictures are
            // shown and goods_pic is set; when unchecked, goods_pic is removed, the size control
            // is hidden, and each picture's size is cleared as well as hidden.
            if (e.BoolValue)
            {
                changePixel(Q("#change_pic_size"));
                SetAttr("goods_pic", true);
                el.SetStyleAttr("display","block");
                ForEach((td) =>
                {
                    td.SetStyleAttr("display", "block");
                }, "picture[field='img_url']");
            }
            else
            {
                RemoveAttr("goods_pic");
                el.SetStyleAttr("display", "none");
                ForEach((td) =>
                {
                    td.SetStyleAttr("size", null);
                    td.SetStyleAttr("display", "none");
                }, "picture[field='img_url']");
            }
        }

        [Htmlayout.SelectChanged("#change_pic_size")]
        void changePixel(Element e)
        {
            // The size box value becomes an integer pixel count used for both dimensions, so a
            // value of 80 gives a size style of "80px 80px".
            string pixelSize = e.GetValue().ToInteger() + "px";
            ForEach((td) =>
            {
                td.SetStyleAttr("size",  pixelSize + " " + pixelSize);
            }, "picture[field='img_url']");
        }
    }

    class BatchLackPicParams
    {
        public int warehouseId;
        public int zoneId;
        public int needBatchLackPickedCount;
    }

    // 批量补拣
    [Htmlayout.Window(View = "stock/stock_sales/stock_batch_lack_pick.html", Title="批量补拣", Width = 400, Height = 240)]
    class BatchLackPickWindow : BaseWindow<BatchLackPicParams>
    {
        protected override void OnLoad()
        {
            var zoneTypes = new List<int> { 2, 
                                            3,
                                            6 };
            Q("#need_batch_lack_pick_count").SetValue(args.needBatchLackPickedCount);
            // Fills the zone selector with the warehouse's zones whose types are listed in
            // zoneTypes.
            Q("[qp=zone_id]").DbBindSelect("setting.WarehousePosition.getZoneListByTypes", args.warehouseId, zoneTypes);
        }

        [Htmlayout.Click("#btn_save")]
        private void OnClickSave()
        {
            // The chosen zone is written back into args before returning 1, so the caller reads
            // args.zoneId after the dialog closes.
            args.zoneId = Q("#zone_id").IntegerValue;
            EndDialog(1);
        }
    }

    [Htmlayout.Window(View = "stock/stock_sales/sales_logistics_sync_offline_alert.html", Title = "线下订单物流同步提醒", Width = 650, Height = 300,
        Style = Style.WS_DLGFRAME | Style.WS_SYSMENU)]
    class SalesLogisticsSyncOfflineTempAlertWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
        }

        protected override void OnUnload()
        {
        }

        [Htmlayout.Click("#btn_ok")]
        void OnClickBtnOk()
        {
            // Ticking the checkbox stores no_alert under this alert key before closing with 1;
            // cancel closes with 2 and stores nothing.
            if ((bool)Q("#offline_alert").Value)
            {
                DB.Cfg.SetNoSaveLog("logistics_sync_offline_alert_xiaoshou", "no_alert");
            }

            EndDialog(1);
        }

        [Htmlayout.Click("#btn_cancle")]
        void OnClickBtnCancle()
        {
            EndDialog(2);
        }
    }

}
