/*
 * Dialog for choosing and ordering warehouse zones for reassigning identical-goods picking. It
 * loads the warehouse's zone out-sequence, asking the server to initialise it when the list comes
 * back with at most one element. The user can swap the priorities of adjacent rows and save only
 * the changed rows. On confirm it writes the selected zone ids and the chosen stockout order
 * status into args, then closes with 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Management;
using System.Timers;
using System.Windows.Forms;
using Htmlayout;
using fastJSON;

using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;
using WebSocketSharp;
using System.Numerics;

namespace LorreZo.Control
{
    /// <summary>
    /// Type and WarehouseId come from the caller; ZoneIds and StockoutOrderStatus are filled in by
    /// the dialog on save.
    /// </summary>
    class chooseZoneSequenceParams
    {
        public int WarehouseId;
        public List<int> ZoneIds;
        //重分配类型(分拣和分拣打包)
        public int Type;
        public int StockoutOrderStatus;
    }

    [Htmlayout.Window(View = "stock/stock_sales/identical_goods_pick_zone_sequence.html", Title = "选区重新分配", Width = 900, Height = 600)]
    class chooseZoneSequenceWindow : BaseWindow<chooseZoneSequenceParams>
    {
        /// <summary>
        /// Every sequence query, initialisation and update here uses this identical-picking order
        /// type.
        /// </summary>
        private int srcOrderType = (int)StockoutTmpOrderType.IDENTICAL_PICKING;

        public chooseZoneSequenceWindow()
        {

        }


        protected override void OnLoad()
        {
            if (args.Type == 1)
            {
                Q("#reassign_type").SetStyleAttr("display", "none");
            }

            var warehouse_id = args.WarehouseId;
			Q("#zone_out_sequence_list").DbBind("setting.Warehouse.getOutZoneSequence",warehouse_id,srcOrderType);
			
			if (Q("#zone_out_sequence_list").Length <= 1) {
				DB.Call("setting.Warehouse.initChooseZoneOutSequence",warehouse_id,srcOrderType);
				Q("#zone_out_sequence_list").DbBind("setting.Warehouse.getOutZoneSequence",warehouse_id,srcOrderType);
			}
        }

        [Click("#btn_zone_moveup")]
        void OnClickZoneMoveUp()
        {
            var el = Q("#zone_out_sequence_list> tr:checked");
            if (el == null)
            {
                Alert("请选择行！");
                return;
            }
            var prevEl = el.Prev();
            if (prevEl == null) return;
            if (prevEl.Index < 1) return;
            // Moving up swaps priorities with the row above and flags both as changed: a selected
            // row with priority 5 under one with 4 ends at 4 and the other at 5. A row above at
            // index 0 blocks the move.
            var priority = prevEl.GetData("priority", 0);
            prevEl.SetAttr("changed", true).SetData("priority", el.GetData("priority", 0));
            el.SetAttr("changed", true).SetData("priority", priority);
            el.Swap(prevEl);
            Q("#zone_out_sequence_list").Update();
        }

        [Click("#btn_zone_movedown")]
        void OnClickZoneMoveDown()
        {
            var el = Q("#zone_out_sequence_list> tr:checked");
            if (el == null)
            {
                Alert("请选择行！");
                return;
            }
            // Moving down swaps priorities with the next row in the same way as moving up.
            var nextEl = el.Next();
            if (nextEl == null) return;
            var priority = nextEl.GetData("priority", 0);
            nextEl.SetAttr("changed", true).SetData("priority", el.GetData("priority", 0));
            el.SetAttr("changed", true).SetData("priority", priority);
            el.Swap(nextEl);
            Q("#zone_out_sequence_list").Update();
        }

        [Click("#btn_save_zone_sequence")]
        void OnClickZoneSequenceSave()
        {
            var detailParams = new List<object>();
            // Only rows flagged changed are sent, as (rec id, priority) pairs; with none, nothing
            // is saved and no message appears, and after saving the list is reloaded from the
            // server.
            Q("#zone_out_sequence_list").ForEach(element =>
            {
                var recId = element.RecId();
                var priority = element.GetData("priority", 0);
                detailParams.Add(new Tuple<int, int>(recId, priority));
            }, "tr[changed]");
            if (detailParams.Count == 0) return;
            DB.Call("setting.Warehouse.updateOutZoneSequence", detailParams, args.WarehouseId, srcOrderType);
            Q("#zone_out_sequence_list").DbRefresh();
            Alert("保存成功");

        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            var rows = Q("#zone_out_sequence_list").SelectedRows();
            if (rows.Count == 0)
            {
                Alert("请选择需要分配的货区");
                return;
            }
            // Takes the zone_id of each selected row, using 0 when a row has none.
            var zoneIds = new List<int>();
            foreach (var el in rows)
            { 
                var zone_id = el.GetData("zone_id", 0); 
                zoneIds.Add(zone_id); 
            }
            args.StockoutOrderStatus = Q("#reassign_stockout_order_status").IntegerValue;
            args.ZoneIds= zoneIds;
            EndDialog(1);
        }
    }
}
