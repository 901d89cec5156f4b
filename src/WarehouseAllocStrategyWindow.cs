/*
 * Main window for listing warehouse allocation strategies and ordering the outbound zones of one
 * selected strategy. Search binds a paged query built from the filter bar. New and modify open
 * WarehouseAddStrategyWindow modally and refresh the list on success, and delete removes the
 * selected ids after confirmation. Clicking a strategy row binds its outbound zone sequence. The
 * move buttons swap a checked row with its neighbour, exchange their priority values and mark both
 * rows changed, and save sends only the changed rows' record id and priority pairs before
 * rebinding from the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using Htmlayout;
using System.Security;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/warehouse_alloc_strategy.html", Title = "仓库拣货分组货位分配策略", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768)]
    class WarehouseAllocStrategyWindow : BaseWindow<object>
    {
        /// <summary>
        /// Strategy list element, looked up once in OnLoad and used by the handlers below.
        /// </summary>
        private Element identicalGoodsList;
        protected override void OnLoad()
        {
            identicalGoodsList = Q("#identical_goods_list");
            var qp = Q(".flat_bar").ToQueryParam();
        }
        protected override void OnUnload()
        {

        }

        [ClickAttribute("#btn_search")]
        private void OnClickSearch()
        {
            var qp = Q(".flat_bar").ToQueryParam();
            identicalGoodsList.DbPageBind("wms.WarehousePickAllocStrategy.warehouseAllocQuery", qp);
        }

        [ClickAttribute("#btn_new")]
        private void OnClickNew()
        {
            // The add dialog ends with 1 after saving, so any other result is treated as a cancel
            // and nothing is refreshed.
            var rec_id = DoModal<WarehouseAddStrategyWindow, int>(null, 0);
            if (rec_id != 1)
            {
                return;
            }

            Alert("新建成功", false, DESKTOP);
#pragma warning disable 618
            // Re-queries the list with its existing binding; warning 618 is suppressed only around
            // this call.
            identicalGoodsList.Xcall("refresh"); 
#pragma warning restore 618
        }

        [ClickAttribute("#btn_delete")]
        private void OnClickDelete()
        {
            // Only a null selection is rejected here; when several rows are selected, all their
            // ids are passed to delete.
            var id_list = identicalGoodsList.SelectedRowsId();
            if (id_list == null)
            {
                Alert("请单选要删除的策略", false, DESKTOP);
                return;
            }
            if (!Confirm("确定删除选中策略？", DESKTOP)) return;
            DB.Call("wms.WarehousePickAllocStrategy.delete", id_list);
#pragma warning disable 618
            identicalGoodsList.Xcall("refresh");
#pragma warning restore 618
        }

        [ClickAttribute("#btn_modify")]
        private void OnClickModify()
        {
            var recId_list = identicalGoodsList.SelectedRowsId();
            // Exactly one row must be selected because the edit dialog takes a single record id.
            if (recId_list == null || recId_list.Count != 1)
            {
                Alert("请单选要修改的策略", false, DESKTOP);
                return;
            }
            var element = identicalGoodsList.SelectedRow();
            var recId = element.RecId();
            // Passing a non-zero record id opens the dialog in edit mode; any result other than
            // IDOK is treated as a cancel.
            if (DoModal<WarehouseAddStrategyWindow, int>(null, recId) != IDOK)  //取消
            {
                return;
            }
            Alert("保存成功", false, DESKTOP);
#pragma warning disable 618
            identicalGoodsList.Xcall("refresh");
#pragma warning restore 618
        }


        [ClickTR("#identical_goods_list")]
        private void OnClickList()
        {
            // With more than one row selected, a row click alerts instead of loading a zone
            // sequence.
            var id_list = identicalGoodsList.SelectedRowsId();
            if (id_list == null || id_list.Count != 1)
            {
                Alert("请单选要修改的策略", false, DESKTOP);
                return;
            }
            var element = identicalGoodsList.SelectedRow();
            var rec_id = element.RecId();
            // Rebinding loads the sequence from the database, so unsaved reordering of the
            // previous strategy's zones is discarded.
            Q("#zone_out_sequence_list").DbBind("wms.WarehousePickAllocStrategy.getOutZoneSequence", rec_id);
        }

        [ClickAttribute("#btn_zone_moveup")]
        private void OnClickZoneMoveUp()
        {
            // Acts on the checked row of the zone list.
            var firstZone = Q("#zone_out_sequence_list> tr:checked");
            if (firstZone == null)
            {
                Alert("请选择行！", false, DESKTOP);
                return;
            }
            var prev = firstZone.Prev();
            // The checked row moves up only when its previous sibling has index 1 or more; e.g. a
            // row whose previous sibling is at index 0 stays where it is.
            if (prev == null || prev.Index < 1)
            {
                return;
            }
            // Priorities are exchanged together with the rows, e.g. 2 and 5 become 5 and 2, so the
            // saved priorities follow the visible order.
            var t = prev.GetData("priority", 0);
            // Both rows get the changed attribute so the save handler includes them.
            prev.SetAttr("changed", true, true).SetData("priority", firstZone.GetData("priority", 0), true);
            firstZone.SetAttr("changed", true, true).SetData("priority", t, true);
            firstZone.Swap(prev);
            Q("#zone_out_sequence_list").Update();
        }

        [ClickAttribute("#btn_zone_movedown")]
        private void OnClickZoneMoveDown()
        {
            var firstZone = Q("#zone_out_sequence_list> tr:checked");
            if (firstZone == null)
            {
                Alert("请选择行！", false, DESKTOP);
                return;
            }
            var next = firstZone.Next();
            // At the last row there is no next sibling and nothing happens; moving down has no
            // index bound, unlike moving up.
            if (next == null)
            {
                return;
            }
            var t = next.GetData("priority", 0);
            next.SetAttr("changed", true, true).SetData("priority", firstZone.GetData("priority", 0), true);
            firstZone.SetAttr("changed", true, true).SetData("priority", t, true);
            firstZone.Swap(next);
            Q("#zone_out_sequence_list").Update();
        }

        [ClickAttribute("#btn_save_zone_sequence")]
        private void OnClickZoneSequenceSave()
        {
            var detailParams = new List<object>();
            // Visits only rows carrying the changed attribute and collects a record id and
            // priority pair for each.
            Q("#zone_out_sequence_list").ForEach((e) =>
            {
                var recId = e.RecId();
                var priority = e.GetData("priority", 0);
                detailParams.Add(new Pair<int, int>(recId, priority));

            }, "tr[changed]");
            // If no row was moved since the last bind, nothing is sent and no alert appears.
            if (detailParams.Count == 0)
            {
                return;
            }
            DB.Call("wms.WarehousePickAllocStrategy.updateOutZoneSequence", detailParams);
            Alert("保存成功", false, DESKTOP);
            // Rebinding from the database also drops the changed marks.
            Q("#zone_out_sequence_list").DbRefresh();
        }

    }
}
