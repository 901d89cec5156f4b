/*
 * InnerWmsLogisticsWindow edits the ordered list of logistics entries bound to one warehouse,
 * whose id is the window argument. Rows come from a template and can be added, removed or
 * reordered. In each row, the type and ebill API selects filter the logistics select, and picking
 * a logistics entry fills those two selects back in. Each row's chosen id is also kept in its
 * data-logistics_id attribute, which the duplicate check reads. Save sends all ids in their
 * on-screen order.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;


namespace LorreZo.Control
{
    [Window(View = "setting/warehouse/inner_wms_logistics.html", Title = "WMS物流", Width = 500, Height = 450, Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX)]
    class InnerWmsLogisticsWindow : BaseWindow<int>
    {
        override protected void OnLoad()
        {
            Q("#logistics_list").DbBind("setting.Warehouse.getWarehouseBindLogisticsList", new Object[] { args });
        }

        [Click("#btn_add")]
        private void OnAdd()
        {
            // The new row is a clone of the hidden template row. In HTMLayout's state call the
            // first mask sets bits and the second clears them, so passing STATE_DISABLED second
            // clears the disabled flag on each cell widget.
            Element tr = Q("#logistics_list_tmp >tr").Clone().AppendTo(Q("#logistics_list"));
            tr.ForEach(delegate (Element e)
           {
               e.SetState(0u, ElementState.STATE_DISABLED);
           }, "td > widget");
        }

        [Click("#btn_delete")]
        private void OnDelete()
        {
            // Q returns a single element, so each click removes at most one checked row, even when
            // several are checked.
            Element tr = Q("#logistics_list >tr:checked");
            if (tr == null)
            {
                Alert("请选择要删除的物流");
                return;
            }
            tr.Destroy();
        }

        [Click("#btn_moveup")]
        private void OnClickZoneOtherMoveUp()
        {
            var trs = A("#logistics_list> tr:checked");
            if (trs == null || trs.Count == 0)
            {
                Alert("请选择行！");
                return;
            }
            // Checked rows are handled top to bottom, so adjacent checked rows keep their order.
            // For example, if rows 2 and 3 are checked, row 2 moves to 1 and row 3 then moves into
            // slot 2.
            foreach (var tr in trs)
            {
                var prevTr = tr.Prev();
                // A previous sibling at index 0 is never swapped with, so the list's first child
                // stays in place. The return ends the whole loop, not just this row.
                if (prevTr == null || prevTr.Index < 1)
                    return; //不再有上一行了
                tr.Swap(prevTr);
            }
            Q("#logistics_list").Update(true);
        }

        [Click("#btn_movedown")]
        private void OnClickZoneOtherMoveDown()
        {
            var trs = A("#logistics_list> tr:checked");
            if (trs == null || trs.Count == 0)
            {
                Alert("请选择行！");
                return;
            }
            // Walking the checked rows from last to first lets the lowest row move before the ones
            // above it. For example, checked rows 3 and 4 become rows 4 and 5, still in the same
            // order.
            for (var i = trs.Count - 1; i >= 0; i--)
            {
                var tr = trs[i];
                var nextTr = tr.Next();
                if (nextTr == null)
                    return; //不再有下一行了
                tr.Swap(nextTr);
            }
            Q("#logistics_list").Update(true);
        }

        [SelectChanged("td [field=logistics_type],td [field=ebill_api]")]
        private void OnTypeChange(Element e)
        {
            Element logisticTypeElement = e.SelectParent("tr").Q("td [field=logistics_type]");
            Element ebillApiElement = e.SelectParent("tr").Q("td [field=ebill_api]");
            Element logisticsElement = e.SelectParent("tr").Q("td [field=logistics_id]");
            Dictionary<string, object> param = new Dictionary<string, object>();
            // -1 means no choice for that select and adds no filter key. If both are -1, the
            // logistics query gets an empty dictionary.
            if (logisticTypeElement.IntegerValue != -1)
            {
                param.Add("logistics_type", logisticTypeElement.IntegerValue);
            }
            if (ebillApiElement.IntegerValue != -1)
            {
                param.Add("ebill_api", ebillApiElement.IntegerValue);
            }
            // Rebinding replaces the logistics options and resets the value to 0, so any earlier
            // pick in the row is dropped whenever type or ebill API changes.
            BindLogisticsSelect(logisticsElement, param);
        }

        [SelectChanged("td [field=logistics_id]")]
        private void OnLogisticsChange(Element e)
        {
            Element logisticTypeElement = e.SelectParent("tr").Q("td [field=logistics_type]");
            Element ebillApiElement = e.SelectParent("tr").Q("td [field=ebill_api]");
            int logisticsId = e.IntegerValue;
            // Value 0 means no logistics chosen. Clearing the row's data attribute keeps this row
            // out of later duplicate checks.
            if (logisticsId == 0)
            {
                e.SelectParent("tr").SetData("logistics_id", 0);
                return;
            }
            // The duplicate lookup matches on the data-logistics_id attribute that this handler
            // writes on accepted rows, skipping rows marked deleted. On a match the row is reset:
            // logistics to 0 and both filters to -1.
            Element logisticsElement = Q(string.Format("#logistics_list > tr:not([deleted])[data-logistics_id={0}]", logisticsId));
            if (logisticsElement != null)
            {
                Alert("该物流在列表中已存在");
                e.SetValue(0);
                e.SelectParent("tr").SetData("logistics_id", 0);
                logisticTypeElement.SetValue(-1);
                ebillApiElement.SetValue(-1);
                return;
            }
            // The stored logistics record supplies the type and ebill API values that are copied
            // into the row's two selects.
            Row logisticRow = DB.Row("setting.Logistics.get", new Object[] { logisticsId });

            int logisticType = logisticRow["logistics_type"].ToInteger();
            logisticTypeElement.SetValue((logisticType));

            int ebillApi = logisticRow["ebill_api"].ToInteger();
            ebillApiElement.SetValue((ebillApi));

            e.SelectParent("tr").SetData("logistics_id", logisticsId);
        }

        [Click("#btn_save")]
        private void OnSave()
        {
            System.Collections.ArrayList logisticsIds = new System.Collections.ArrayList();
            bool valid = true;
            // Rows are read in display order, so the moves done with up and down decide the order
            // of ids sent on save. The return inside the lambda skips only the current row.
            Q("#logistics_list").ForEach(tr =>
            {
                int logisticsId = tr.Field("logistics_id").IntegerValue;
                if (logisticsId == 0)
                {
                    valid = false;
                    return;
                }
                logisticsIds.Add(logisticsId);
            }, ":root > tr:not(.header)");
            if (!valid)
            {
                Alert("存在没有选择的物流，请选择物流或者删除");
                return;
            }
            // The window argument, which is the warehouse id, goes with the ordered id list in one
            // call. The dialog closes with 1 only after that call.
            DB.Call("setting.Warehouse.warehouseBindLogistics", new Object[] { args, logisticsIds });
            EndDialog(1);
        }

        private void BindLogisticsSelect(Element logisticsELemnet, Dictionary<string, object> param)
        {
            logisticsELemnet.DbBindSelect("setting.Logistics.getLogisticsByType", new Object[] { param });
            logisticsELemnet.SetValue(0);
        }
    }
}
