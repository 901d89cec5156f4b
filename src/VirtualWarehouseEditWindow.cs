/*
 * Edits one virtual warehouse in a dialog. An id above zero loads the warehouse and its linked
 * physical-warehouse rows and locks the fields that cannot change; otherwise a blank form is set
 * up. The type select picks which of the shop, distributor or anchor sections is shown, and the
 * disabled, must-lock and sync controls keep each other's enabled state and values in step. Saving
 * sends the header inputs and only the changed rows to the update or create call, then ends with
 * 1. Each start-up click also flips virtual_zlw in args between 20 and 10, which the caller reads
 * afterwards.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// 虚拟仓设置
    /// </summary>
    [Window(View = "setting/strategy/virtual_warehouse_detail.html",
      Title = "虚拟仓设置",
      Width = 700,
      Height = 600)]
    class VirtualWarehouseEditWindow : BaseWindow<Map_Vzlw>
    {
        /// <summary>
        /// 是否停用
        /// 0:启用
        /// 1:停用
        /// </summary>
        private int isDisabled;

        protected override void OnLoad()
        {
            // The anchor settings stay hidden unless virtual_warehouse_open_anchor is on. False is
            // the default passed in for when it is unset.
            bool open_anchor = DB.Cfg.Get("virtual_warehouse_open_anchor", false);
            if (!open_anchor)
            {
                A(".type_anchor_cfg").ForEach(o => o.SetStyleAttr("display", "none"));
            }
            // The create path from the manage window passes id 0, so only a positive id loads
            // stored data.
            if (args.id > 0)
            {
                Q("#warehouse_info").DbBind("setting.strategy.VirtualWarehouse.getWarehouseDetail", args.id);
                // Runs after the bind so the visible section matches the loaded warehouse_type.
                // The shop, distributor and type controls are then locked, so these choices cannot
                // be edited in this dialog.
                TypeSelectChanged();
                Q("#shop_select").SetState(ElementState.STATE_DISABLED);
                Q("#fenxiao_list").SetState(ElementState.STATE_DISABLED);
                // Called directly so the must-lock checkbox's enabled state follows the loaded
                // is_disabled value.
                OnDisabledSelectChanged();
                Q("#warehouse_type").SetState(ElementState.STATE_DISABLED);
                isDisabled = Q("#warehouse_info").Field("is_disabled").IntegerValue;
                Q("#warehouse_list").DbBind("setting.strategy.VirtualWarehouse.getRelationWarehouseList", args.id);
                // A row that is already started up cannot have its release-stock flag edited,
                // matching what OnClickStartUp does when the box is ticked.
                A("#warehouse_list > tr:not(.header)").ForEach(e =>
                {
                    if (e.Field("is_start_up").GetValue().ToBool())
                    {
                        e.Field("is_release_stock").SetState(ElementState.STATE_DISABLED);
                    }
                });
                // In edit mode the sync box keeps its stored value and is only locked. The
                // new-warehouse path, by contrast, also forces its value.
                if (Q("#is_must_lock").GetValue().ToInteger() == 1)
                {
                    Q("#virtual_stock_sync").SetState(ElementState.STATE_DISABLED);
                }
            }
            else
            {
                // For a new warehouse, the sync box is brought in line with the must-lock box's
                // initial value and the matching type section is shown.
                OnIsMustLockChanged();
                TypeSelectChanged();
            }
        }

        [SelectChanged("#is_disabled")]
        private void OnDisabledSelectChanged()
        {
            // An enabled warehouse (0) cannot change must-lock. Any other value frees it by
            // clearing the disabled state.
            if (Q("#is_disabled").GetValue().ToInteger() == 0)
            {
                Q("#is_must_lock").SetState(ElementState.STATE_DISABLED);
            }
            else
            {
                Q("#is_must_lock").SetState(0, ElementState.STATE_DISABLED);
            }
        }

        /// <summary>
        /// 仅对虚拟仓锁定的商品进行同步点击事件
        /// </summary>
        [Click("#is_must_lock")]
        private void OnIsMustLockChanged()
        {
            // Must-lock 1 forces sync on and locks it. Must-lock 0 unlocks sync and resets it to
            // off, so sync stays on only through a later explicit click.
            if (Q("#is_must_lock").GetValue().ToInteger() == 1)
            {
                Q("#virtual_stock_sync").SetState(ElementState.STATE_DISABLED);
                Q("#virtual_stock_sync").SetValue(1);
            }
            else
            {
                Q("#virtual_stock_sync").SetState(0, ElementState.STATE_DISABLED);
                Q("#virtual_stock_sync").SetValue(0);
            }
        }

        /// <summary>
        /// 同步点击事件
        /// </summary>
        [Click("#virtual_stock_sync")]
        private void OnStockSyncChanged()
        {
            // The value seen here is the one after the click toggled it. Cancelling the
            // confirmation writes back the previous value: 1 is restored to 0, and 0 to 1.
            if (Q("#virtual_stock_sync").GetValue().ToInteger() == 1)
            {
                if (!Confirm("是否确认 仅同步 虚拟仓锁定的库存量?"))
                {
                    Q("#virtual_stock_sync").SetValue(0);
                    return;
                }
            }
            else
            {
                if (!Confirm("是否确认 不再同步 虚拟仓锁定的库存量?"))
                {
                    Q("#virtual_stock_sync").SetValue(1);
                    return;
                }
            }
        }

        [Click("[field=is_start_up]")]
        private void OnClickStartUp(Element e)
        {
            if (e == null)
            {
                return;
            }
            // The release-stock checkbox sits in the same tr, so the row is looked up first.
            Element parent = e.SelectParent("tr", 0);
            // vtrue counts start-up clicks across all rows, and its parity sets virtual_zlw below.
            // Example, starting from 0: one click gives 1, which is odd, so 20. A second click on
            // any row gives 2, which is even, so 10.
            args.vtrue += 1;
            // Starting up clears release-stock and locks it. Stopping only unlocks it and leaves
            // its value as it was.
            if (e.GetValue().ToBool())
            {
                parent.Field("is_release_stock").SetValue(0).SetState(ElementState.STATE_DISABLED);
            }
            else
            {
                parent.Field("is_release_stock").SetState(0, ElementState.STATE_DISABLED);
            }
            if (args.vtrue % 2 != 0)
            {
                args.virtual_zlw = 20;
            }
            else
            {
                args.virtual_zlw = 10;
            }
        }

        /// <summary>
        /// 保存
        /// </summary>
        [Click("#btn_save")]
        private void OnSave()
        {
            if (!Validate())
            {
                return;
            }
            // Inputs marked not_update or not_insert are left out of the header values.
            Dictionary<string, object> fields = Q("#warehouse_info").Inputs("[field]:not([not_update]):not([not_insert])");
            fields["warehouse_id"] = args.id;
            // The sync checkbox is folded into setting_mask, as 4 when on and 0 when off. It is
            // then removed so it is not sent as a field of its own.
            fields["setting_mask"] = fields["virtual_stock_sync"].ToBool() ? 4 : 0;
            fields.Remove("virtual_stock_sync");

            int type = Q("#warehouse_type").IntegerValue;
            // Each type has its own required input. Type 0 may go ahead with no shop after a
            // confirmation. Type 1 needs a distributor list and type 2 an anchor id. Any other
            // value is refused.
            if (type == 0)
            {
                string shopList = Q("#warehouse_info").Field("shop_id_list").StringValue;
                if (shopList == null || shopList == string.Empty)
                {
                    if (!Confirm("未选择店铺，当前虚拟仓仅用做锁定库存不让任何订单使用?"))
                    {
                        Alert("请选择店铺");
                        return;
                    }
                }
            }
            else if (type == 1)
            {
                string selList = Q("#warehouse_info").Field("fenxiao_id_list").StringValue;
                if (selList == null || selList == string.Empty)
                {
                    Alert("请选择分销商");
                    return;
                }
            }
            else if (type == 2)
            {
                string platform_anchor_id = Q("#warehouse_info").Field("platform_anchor_id").StringValue;
                if (platform_anchor_id == null || platform_anchor_id == string.Empty)
                {
                    Alert("请填写主播ID！");
                    return;
                }
            }
            else
            {
                Alert("不支持的类型");
                return;
            }

            List<Dictionary<string, object>> detailParams = new List<Dictionary<string, object>>();
            // Only rows carrying the changed attribute are sent; untouched rows stay as stored.
            List<Element> detailEls = A("#warehouse_list > tr[changed]:not(.header)");
            foreach (Element el in detailEls)
            {
                Dictionary<string, object> param;
                int rec_id = el.RecId();
                // A rec_id of 0 marks a row added in this dialog, which sends its chosen warehouse
                // and start-up flag. Saved rows send start-up and release-stock, with the
                // warehouse id taken from the row's data instead of a field.
                if (rec_id == 0)
                {
                    param = el.Fields(true, new string[] { "sys_warehouse_id", "is_start_up" });
                }
                else
                {
                    param = el.Fields(true, new string[] { "is_start_up", "is_release_stock" });
                    param["sys_warehouse_id"] = el.GetData("sys_warehouse_id", 0);
                }
                param["virtual_warehouse_id"] = args.id;
                param["rec_id"] = rec_id;

                detailParams.Add(param);
            }


            int new_is_disabled = Q("#warehouse_info").Field("is_disabled").IntegerValue;
            // 编辑
            if (args.id > 0)
            {
                // Warns only on the move from enabled to disabled. Staying disabled or re-enabling
                // saves without asking.
                if (new_is_disabled == 1 && isDisabled == 0)
                {
                    if (!Confirm("如果停用，当前虚拟仓所占用的库存会全部释放回实体仓，是否继续？"))
                    {
                        return;
                    }
                }
                DB.Call("setting.strategy.VirtualWarehouse.updateVirtualWarehouse", fields, detailParams);
            }
            else // 新建
            {
                // Only changed rows are counted, so a new warehouse needs at least one changed
                // physical-warehouse row.
                if (detailParams.Count < 1)
                {
                    Alert("虚拟仓最少对应一个实体仓");
                    return;
                }

                DB.Call("setting.strategy.VirtualWarehouse.createVirtualWarehouse", fields, detailParams);
            }
            // Result 1 tells the caller the save went through, so it reloads its list.
            EndDialog(1);
        }

        /// <summary>
        /// 虚拟仓类型变化
        /// </summary>
        [SelectChanged("#warehouse_type")]
        private void TypeSelectChanged()
        {
            int type_value = Q("#warehouse_type").IntegerValue;
            // All three sections are hidden first so that exactly one ends up shown. Any value
            // other than 0 or 1 shows the anchor section.
            A(".type_normal").ForEach(o => o.SetStyleAttr("display", "none"));
            A(".type_fenxiao").ForEach(o => o.SetStyleAttr("display", "none"));
            A(".type_anchor").ForEach(o => o.SetStyleAttr("display", "none"));
            if (type_value == 0)
            {
                A(".type_normal").ForEach(o => o.SetStyleAttr("display", "block"));
            }
            else if (type_value == 1)
            {
                A(".type_fenxiao").ForEach(o => o.SetStyleAttr("display", "block"));
            }
            else
            {
                A(".type_anchor").ForEach(o => o.SetStyleAttr("display", "block"));
            }
        }

        /// <summary>
        /// 点击添加实际仓按钮
        /// </summary>
        [MouseClick("#add_warehouse")]
        private void OnClickAdd()
        {
            Element warehouseEl = Q("#warehouse_list");
            // A copy of the template row goes in at index 1, directly below the first row. It has
            // no rec id, so OnSave treats it as new and the delete handler lets it be removed.
            Element temp = Q("#warehouse_list_temp_new > tr");
            Element newEl = temp.Clone();
            warehouseEl.Insert(newEl, 1);
        }

        /// <summary>
        /// 点击删除实际仓按钮
        /// </summary>
        [MouseClick("#delete_warehouse")]
        private void OnClickAdd(Element e)
        {
            Element curParent = e.SelectParent("tr", 0);
            if (curParent == null)
            {
                return;
            }
            int rec_id = curParent.RecId();
            // Only unsaved rows (rec_id 0) can be removed, and only from the page. Saved links are
            // refused with a message.
            if (rec_id != 0)
            {
                Alert("实体仓不允许删除");
                return;
            }
            curParent.Destroy();
        }
    }
}
