/*
 * Three parameter classes and two dialogs for identical-goods picking. IdenticalGoodsPickSetting
 * loads zone, cart and setting data for one record, saves the edited fields back, and has buttons
 * that step the pick order size by a whole box. IdenticalGoodsAnalyseWindow searches trades or
 * stockout orders by date range and warehouse and shows the goods of a clicked row. It then either
 * returns the chosen order to its caller through args or registers it on the server, depending on
 * whether a warehouse id was passed in; the bk_lock_mode setting decides whether a pick group must
 * be chosen.
 */
using fastJSON;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Management;
using System.Timers;
using System.Windows.Forms;
using Htmlayout;

using LorreZo.Service;
using LorreZo.Model;
using CommonUtil;


namespace LorreZo.Control
{
    class IdenticalGoodsErrorLogParams
    {
        public int type;
        public string error_info = string.Empty;
    }

    class IdenticalGoodsPickSettingParams
    {
        public int WarehouseId;
        public long recId;
        public int countPerBox;
    }

    [Htmlayout.Window(View = "stock/stock_sales/identical_goods_pick_setting.html", Title = "爆款拣货设置", Width = 350, Height = 400)]
    class IdenticalGoodsPickSetting : BaseWindow<IdenticalGoodsPickSettingParams>
    {
        /// <summary>
        /// Step for both whole-box buttons, copied from args on load.
        /// </summary>
        int countPerBox;
        public IdenticalGoodsPickSetting()
        {

        }

        protected override void OnLoad()
        {
            countPerBox = args.countPerBox;
            var warehouse_id = args.WarehouseId;
            // The saved zone is read per warehouse, with the key ending in the warehouse id, and
            // is preselected only when above 0.
            var pickZoneId = LDB.Cfg.Get("identical_goods_prepare_pick_zone_id_" + warehouse_id, 0);
            // Zone choices are limited to the pick, pick-and-return and sort-wall zone types.
            var zoneTypeList = new List<int> { (int)WarehouseZoneType.PICK, (int)WarehouseZoneType.PICK_AND_RETURN, (int)WarehouseZoneType.SORT_WALL };
            var sel = Q("#pick_zone_id");
            sel.DbBindSelect("setting.WarehousePosition.getZoneListByTypes",warehouse_id,zoneTypeList);
            if (pickZoneId > 0) sel.Value = pickZoneId;
            Q("#pick_cart_ids").DbBindSelect("wms.stockout.PickingCart.getBaoKuanPickCartList",args.WarehouseId);

            Q("#pick_setting_info").DbBind("wms.stockout.SalesPick.getIdenticalGoodsPickInfo",args.recId);
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            decimal weight = Q("#weight").DecimalValue;
            // Only these five fields of the settings block are sent, with rec_id added from args;
            // the dialog closes with 1 once the server call returns.
            var fields = Q("#pick_setting_info").Fields(false, "pick_order_size", "pick_cart_ids", "pick_zone_id", "pick_remark", "weight");
            fields["rec_id"] = args.recId;
            DB.Call("wms.stockout.SalesPick.updateIdenticalGoodsPickSetting", fields);

            EndDialog(1);
        }

        [Click("#btn_sub_whole_box")]
        void OnClickSubWholeBox()
        {
            // Subtracting clamps at 0: size 30 with 24 per box gives 6, and a second click gives 0
            // rather than -18.
            int cnt = Q("#pick_order_size").IntegerValue-countPerBox;
            if (cnt < 0) cnt = 0;
            Q("#pick_order_size").SetValue(cnt);
        }

        [Click("#btn_add_whole_box")]
        void OnClickAddWholeBox()
        {
            // Adding caps at 9999: size 9990 with 24 per box becomes 9999, not 10014.
            int cnt = Q("#pick_order_size").IntegerValue+countPerBox;
            if (cnt > 9999) cnt = 9999;
            Q("#pick_order_size").SetValue(cnt);
        }
    }

    class IdenticalGoodsAnalyseParams
    {
        public int warehouseId;
        public int orderType;
        public int orderId;
    }

    [Htmlayout.Window(View = "stock/stock_sales/identical_goods_analyse.html", Title = "爆款货品分析", Width = 1200, Height = 650)]
    class IdenticalGoodsAnalyseWindow : BaseWindow<IdenticalGoodsAnalyseParams>
    {

        /// <summary>
        /// Read once when the window object is built; 0 hides the pick group section, 1 makes a
        /// pick group choice required, and any other value sends a single -100 group entry, as mode
        /// 0 does.
        /// </summary>
        int bkLockMode = DB.Cfg.Get("bk_lock_mode", 0);

        public IdenticalGoodsAnalyseWindow()
        {
        }
        protected override void OnLoad()
        {
            if (bkLockMode == 0) Q("#group_pick_info").SetStyleAttr("display", "none");
            Q("#goods_list").Xcall("attach", "wms.stockout.Sales.getDetail");
            // The default range starts six days before the session date and ends the day after it;
            // defval stores the same values as the fields' defaults.
            var dateBgn = Session.Now.AddDays(-6).ToString("yyyy-MM-dd");
            var dateEnd = Session.Now.AddDays(1).ToString("yyyy-MM-dd");
            var f = Q("[qp=start_date]");
            f.SetValue(dateBgn).SetAttr("defval", dateBgn);
            f = Q("[qp=end_date]");
            f.SetValue(dateEnd).SetAttr("defval", dateEnd);

            // Called once on load so the body flags and the attached query match the initial order
            // type.
            OnSelectChangedOrderType();
        }


        /// <summary>
        /// The dropdown text holds several lines; only the part before the first CRLF is copied
        /// into the input two siblings further on. Text with no CRLF is copied whole.
        /// </summary>
        [Htmlayout.PopupDismissed("#sel_group_pick")]
        void OnChangeDropDown(Htmlayout.Element e)
        {
            var text = e.Text;
            var lineEnd = text.IndexOf("\r\n");
            if (lineEnd >= 0) text = text.Substring(0, lineEnd);
            var input = e.Next().Next();
            input.SetValue(text);
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            var condition = Q(".flat_bar").ToQueryParam("[qp]");
            // A warehouse passed in args wins; with 0 the search uses the warehouse chosen in the
            // filter bar.
            condition["warehouse_id"] = args.warehouseId == 0 ? Q("[qp='warehouse_id']").IntegerValue : args.warehouseId;
            int orderType = Q("#order_type").IntegerValue;
            using (DB.Protect(true, 300000))
            {
                // Order type picks the query: sales trades use the trade query, every other type
                // the stockout pick query.
                if (orderType == OrderTypeConst.SALES_TRADE)
                {
                    Q("#trade_list").DbBind("sales.TradeQuery.identicalGoodsAnalyse", condition);
                }
                else
                {
                    Q("#trade_list").DbBind("wms.stockout.SalesPick.identicalGoodsAnalyse", condition);
                }
            }
        }

        [SelectChanged("#order_type")]
        void OnSelectChangedOrderType()
        {
            var type = Q("#order_type").IntegerValue;
            // With a warehouse passed in, show_identical_tied_sell is removed and a search runs at
            // once; with none, that flag is set and the query for the type is only attached to the
            // list, leaving the search to the user.
            if (args.warehouseId != 0)
            {
                if (type == OrderTypeConst.SALES_TRADE)
                {
                    Q("body").SetAttr("show_trade", string.Empty);
                    Q("body").RemoveAttr("show_stockout");
                    Q("body").RemoveAttr("show_identical_tied_sell");
                }
                else
                {
                    Q("body").RemoveAttr("show_trade");
                    Q("body").SetAttr("show_stockout", string.Empty);
                    Q("body").RemoveAttr("show_identical_tied_sell");
                }
                OnSearch();
                return;
            }
            if (type == OrderTypeConst.SALES_TRADE)
            {
                Q("body").SetAttr("show_trade", string.Empty);
                Q("body").RemoveAttr("show_stockout");
                Q("body").SetAttr("show_identical_tied_sell", string.Empty);
                Q("#trade_list").Xcall("attach", "sales.TradeQuery.identicalGoodsAnalyse");
            }
            else
            {
                Q("body").RemoveAttr("show_trade");
                Q("body").SetAttr("show_stockout", string.Empty);
                Q("body").SetAttr("show_identical_tied_sell", string.Empty);
                Q("#trade_list").Xcall("attach", "wms.stockout.SalesPick.identicalGoodsAnalyse");
            }
        }

        [ClickTR("#trade_list")]
        void OnClickRow()
        {
            var row = Q("#trade_list").SelectedRow();
            // No selection clears the goods list; otherwise it loads a trade's orders by trade_id
            // or a stockout's detail by stockout_id, following the order type.
            if (row == null)
            {
                Q("#goods_list").ListViewClear();
                return;
            }
            int orderType = Q("#order_type").IntegerValue;
            if (orderType == OrderTypeConst.SALES_TRADE)
            {
                Q("#goods_list").DbBind("sales.TradeQuery.getTradeOrders", row.GetData("trade_id", 0));
            }
            else
            {
                Q("#goods_list").DbBind("wms.stockout.Sales.getDetail", row.GetData("stockout_id", 0));
            }
        }

        /// <summary>
        /// Reached from the manual-lock menu command, the two select buttons and a double-click on
        /// a trade row.
        /// </summary>
        [Command("#mnu_man_lock"), Click("#btn_select,#btn_select_and_lock"), DblClickTR("#trade_list")]
        void OnSelectGoods(Htmlayout.Element btn)
        {
            bool lockRightNow = false;
            var row = Q("#trade_list").SelectedRow();
            if (row == null)
            {
                Alert("请选择爆款货品");
                return;
            }
            var baoKuanGroup = new List<int>();
            // Mode 1 needs a pick group before anything else, even when the dialog only returns a
            // selection.
            if (bkLockMode == 1)
            {
                if (Q("#sel_group_pick").Value == null)
                {
                    Alert("请选择拣货分组");
                    return;
                }
                baoKuanGroup = new List<int>((int[])Q("#sel_group_pick").Value); 
            }
            else
            {
                baoKuanGroup.Add(-100);
            }
            int orderType = Q("#order_type").IntegerValue;
            // Without a warehouse the dialog only picks: the order type and the trade or stockout
            // id are written into args for the caller, and it closes with 1 without any server
            // call.
            if (args.warehouseId == 0)
            {
                args.orderType = orderType;
                if (orderType == OrderTypeConst.SALES_TRADE)
                {
                    args.orderId = row.GetData("trade_id", 0);
                }
                else
                {
                    args.orderId = row.GetData("stockout_id", 0);
                }
                EndDialog(1);
                return;
            }
            // Locking at once is chosen by the select-and-lock button or by an element whose value
            // is the manual-lock menu text.
            if (btn.Test("#btn_select_and_lock") || "人工锁定".Equals(btn.GetValue()))
            {
                lockRightNow = true;
            }
            int wmsId= args.warehouseId == 0 ? Q("[qp='warehouse_id']").IntegerValue : args.warehouseId;
            if (orderType == OrderTypeConst.SALES_TRADE)
            {
                DB.Call("wms.stockout.SalesPick.addIdenticalGoodsByTradeId", wmsId, row.GetData("trade_id", 0), baoKuanGroup, lockRightNow);
            }
            else
            {
                DB.Call("wms.stockout.SalesPick.addIdenticalGoodsByStockoutId", wmsId, row.GetData("stockout_id", 0), baoKuanGroup, lockRightNow);
            }

            // A plain add closes the dialog with 1; an add with lock keeps it open and alerts
            // success instead.
            if (!lockRightNow)
            {
                EndDialog(1);
                return;
            }
            Alert("新建并锁定成功");
        }
    }
}
