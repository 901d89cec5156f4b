/*
 * Lists virtual warehouses, searching once on load and again on the search button. It opens the
 * edit dialog for a new warehouse (id 0) or the checked one, and reloads the list whenever a
 * dialog returns 1. A row click or a bottom-tab expand binds the active tab for the checked row's
 * id. Shop and distributor assignments are changed through a multi-select dialog and saved by one
 * shared update call. Priorities are swapped locally between neighbouring rows, marked changed,
 * and written only when the priority save button is pressed.
 */
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// 虚拟仓管理界面
    /// </summary>
    [Window(View = "setting/strategy/virtual_warehouse_mgr.html",
      Title = "虚拟仓管理",
      Width = 1024,
      Height = 768,
      Style = (Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX))]
    public class VirtualWarehouseManageWindow : BaseWindow<object>
    {
        /// <summary>
        /// 普通虚拟仓
        /// </summary>
        public static int WAREHOUSE_TYPE_NORMAL = 0;

        /// <summary>
        /// 分销虚拟仓
        /// </summary>
        public static int WAREHOUSE_TYPE_FENXIAO = 1;

        /// <summary>
        /// Window初始化
        /// </summary>
        protected override void OnLoad()
        {
            // The mapping button stays hidden unless open_warehouse_mapping_setting is on. The
            // list is then filled using the current filter inputs.
            bool open_warehouse_mapping_setting = DB.Cfg.Get("open_warehouse_mapping_setting", false);
            if (open_warehouse_mapping_setting)
            {
                Q("#warehouse_mapping").RemoveAttr("hidden");
            }
            OnSearch();
        }

        protected override void OnUnload()
        {
        }

        [Click("#warehouse_mapping")]
        private void onClickWarehouseMapping()
        {
            // The mapping dialog returns 1 after a save, which triggers a reload.
            int result = DoModal<VirtualWarehouseMappingWindow, int>(null);
            if (result == 1)
            {
                Q("#warehouse_list").DbRefresh();
            }
        }

        /// <summary>
        /// 点击新建按钮
        /// </summary>
        [Click("#btn_add")]
        private void OnClickNewWarehouse()
        {
            // id 0 makes the edit dialog take its create path.
            Map_Vzlw info = new Map_Vzlw
            {
                id = 0, //新建
                virtual_zlw = 10
            };

            int result = DoModal<VirtualWarehouseEditWindow, Map_Vzlw>(null, info);
            if (result == 1)
            {
                Q("#warehouse_list").DbRefresh();
            }
        }

        /// <summary>
        /// 修改虚拟仓
        /// </summary>
        [Click("#btn_chg"), DblClickTR("#warehouse_list")]
        private void OnClickChgWarehouse()
        {
            // Works on the checked row; if none is checked, the user is asked to choose again.
            Element el = Q("#warehouse_list > tr:checked");
            if (el == null)
            {
                Alert("选择的仓库无效,请重新选择!");
                return;
            }

            // virtual_zlw is reset to 10 for each edit. The edit dialog leaves it at 20 after an
            // odd number of start-up clicks and at 10 after an even number.
            Map_Vzlw info = new Map_Vzlw
            {
                id = el.RecId(),            //修改
                virtual_zlw = 10
            };

            int result = DoModal<VirtualWarehouseEditWindow, Map_Vzlw>(null, info);
            if (result == 1)
            {
                // A value of 20 after a save brings up the reminder to refresh virtual-warehouse
                // orders for added shops or warehouses.
                if (info.virtual_zlw == 20)
                {
                    Alert("如有新增仓库/店铺，需要去订单审核界面对新增店铺、仓库单据右键“刷新虚拟仓订单");
                }
                Q("#warehouse_list").DbRefresh();
            }
        }

        /// <summary>
        /// 模糊搜索
        /// </summary>
        [Click("#btn_search")]
        private void OnSearch()
        {
            // Filter values come from the inputs inside the .flat_bar toolbar.
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar");
            Q("#warehouse_list").DbBind("setting.strategy.VirtualWarehouse.warehouseQuery", param);
        }

        /// <summary>
        /// 选中虚拟仓或展开底部tab
        /// </summary>
        [ClickTR("#warehouse_list"), Expanded("#bottom_tabs")]
        private void OnClickLogistics(Element e, BehaviorArguments evt)
        {
            // Both a row click and a tab expand come here. Tab content always follows the checked
            // row, and nothing is bound when no row is checked.
            Element el = Q("#warehouse_list>tr:checked");
            if (null == el)
            {
                return;
            }

            int warehouseId = el.RecId();
            // OnBindTab is handed over as a callback that takes a tab name, an element and the
            // warehouse id given here.
            this.BindTab("#bottom_tabs", new Action<string, Element, int>(OnBindTab), warehouseId);
        }

        private void OnBindTab(string name, Element el, int warehouseId)
        {
            // Each tab name maps to one list and one query keyed by the warehouse id. The log tab
            // uses paged binding, and unknown names bind nothing.
            switch (name)
            {
                case "virtual_warehouse_shop":
                    Q("#sys_shop_list").DbBind("setting.strategy.VirtualWarehouse.warehouseShopList", warehouseId);
                    break;
                case "virtual_warehouse_fenxiao":
                    Q("#sys_fenxiao_list").DbBind("setting.strategy.VirtualWarehouse.warehouseFenxiaoList", warehouseId);
                    break;
                case "virtual_warehouse_warehouse":
                    Q("#sys_warehouse_list").DbBind("setting.strategy.VirtualWarehouse.getRelationWarehouseList", warehouseId);
                    break;
                case "virtual_warehouse_log":
                    Q("#sys_log_list").DbPageBind("setting.strategy.VirtualWarehouse.virtualwarehouselog", warehouseId);
                    break;
                default:
                    break;
            }
        }

        [Command("#modify_shop")]
        private void modifyShop()
        {
            // Only the checked row is used; with no checked row there is nothing to modify.
            Element row = Q("#warehouse_list>tr:checked");
            if (row == null)
            {
                Alert("选择的仓库无效,请重新选择!");
                return;
            }
            int id = row.RecId();
            // warehouse_type 2 (anchor) has no shop list, and type 1 (distributor) is handled by
            // modifyFx, so only type 0 reaches the shop editor.
            int type = row.GetData("warehouse_type", 0);
            if (type == 2)
            {
                Alert("该虚拟仓类型为主播类型，无须修改");
                return;
            }
            else if (type == 1)
            {
                Alert("该虚拟仓类型为分销类型，只能修改分销商");
                return;
            }
            // The current shop ids preselect the dialog; each returned item is cast to int.
            var rows = (IList)DB.Call("setting.strategy.VirtualWarehouse.getVirtualShop", id);
            var intValues = rows.Cast<int>().ToArray();
            var selectValues = new MultipleSelectInput()
            {
                Title = "虚拟仓店铺:",
                BindSQL = "setting.Shop.mine",
                Value = intValues
            };

            // Any result other than IDOK leaves the assignment unchanged.
            if (DoModal<HeighTextInputWindow, InputField[]>(null, new[] { selectValues }) != IDOK)
            {
                return;
            }
            // A null selection becomes an empty list. Clearing every shop is therefore saved
            // without the confirmation, which appears only when at least one shop remains.
            if (selectValues.Value == null)
            {
                selectValues.Value = new int[] { };
            }
            List<int> listIntvalue = selectValues.Value == null ? new List<int>() : new List<int>(selectValues.Value);
            if (listIntvalue.Count > 0)
            {
                if (!Confirm("确定保存修改?(注:如果取消店铺，店铺对应虚拟仓订单会将已占用库存释放回虚拟仓)"))
                {
                    return;
                }
            }
            // The save runs inside DB.Protect with the arguments true and 180000. Shops go in the
            // first slot and null in the distributor slot of the shared update call.
            using (DB.Protect(true, 180000))
            {
                DB.Call("setting.strategy.VirtualWarehouse.updateVirtualWarehouseShop", listIntvalue, null, id);
            }
            Alert("保存成功");
            // Shown after every shop save, because added shops may need their orders refreshed.
            Alert("如有新增仓库/店铺，需要去订单审核界面对新增店铺、仓库单据右键“刷新虚拟仓订单");
        }

        [Command("#modify_fx")]
        private void modifyFx()
        {
            Element row = Q("#warehouse_list>tr:checked");
            if (row == null)
            {
                Alert("选择的仓库无效,请重新选择!");
                return;
            }
            int id = row.RecId();
            int type = row.GetData("warehouse_type", 0);
            // Only type 0 is turned away here, so both distributor and anchor warehouses reach
            // this editor.
            if (type == 0)
            {
                Alert("该虚拟仓类型为普通类型，只能修改店铺");
                return;
            }
            var rows = (IList)DB.Call("setting.strategy.VirtualWarehouse.getVirtualFx", id);
            var intValues = rows.Cast<int>().ToArray();
            var selectValues = new MultipleSelectInput()
            {
                Title = "虚拟仓分销商:",
                BindSQL = "setting.strategy.VirtualWarehouse.fenxiaoList",
                Value = intValues
            };

            if (DoModal<HeighTextInputWindow, InputField[]>(null, new[] { selectValues }) != IDOK)
            {
                return;
            }
            // An enabled warehouse (is_disabled 0) must keep a selection when Value comes back
            // null. A disabled one may have its distributors cleared.
            int is_disabled = row.GetData("is_disabled", 0);
            if (is_disabled == 0 && selectValues.Value == null)
            {
                Alert("未选择分销商");
                return;
            }
            List<int> listIntvalue = selectValues.Value == null ? new List<int>() : new List<int>(selectValues.Value);
            if (listIntvalue.Count > 0)
            {
                if (!Confirm("确定保存修改?(注:如果取消店铺，店铺对应虚拟仓订单会将已占用库存释放回虚拟仓)"))
                {
                    return;
                }
            }
            using (DB.Protect(true, 180000))
            {
                // Same update call as modifyShop, but with null for shops and the distributor ids
                // in the second slot.
                DB.Call("setting.strategy.VirtualWarehouse.updateVirtualWarehouseShop", null, listIntvalue, id);
            }
            Alert("保存成功");
        }

        /// <summary>
        /// 向上向下移动
        /// </summary>
        [Click("#btn_movedown,#btn_moveup")]
        private void OnClickMove(Element e)
        {
            Element select_el = Q("#warehouse_list> tr:checked");
            if (select_el == null)
            {
                Alert("请选择行！");
                return;
            }
            // Neither the selected row nor its neighbour may be disabled.
            int sel_is_disabled = select_el.GetData("is_disabled", 0);
            if (sel_is_disabled == 1)
            {
                Alert("已停用的虚拟仓不可移动！");
                return;
            }
            // The button's move attribute picks the direction: "up" takes the previous row, and
            // anything else takes the next.
            Element el = e.Attr("move").Equals("up") ? select_el.Prev() : select_el.Next();

            // Index 0 is never a target, so a row cannot move above the first position. No
            // neighbour means no move.
            if (el == null || el.Index < 1)
            {
                return;
            }
            int inv_is_disabled = el.GetData("is_disabled", 0);
            if (inv_is_disabled == 1)
            {
                Alert("已停用的虚拟仓不可移动！");
                return;
            }
            // The two rows trade priority values and are both marked changed before their elements
            // are swapped. Example: the selected row has priority 5 and the row above has 4.
            // Moving up leaves the selected row at 4 and the other at 5, matching their new order
            // on screen.
            int priority = el.GetData("priority", 0);
            el.SetAttr("changed", true, true).SetData("priority", select_el.GetData("priority", 0), true);
            select_el.SetAttr("changed", true, true).SetData("priority", priority, true);
            select_el.Swap(el);
            Q("#warehouse_list").Update();
        }

        /// <summary>
        /// 点击优先级调整后的保存按钮
        /// </summary>
        [Click("#btn_save_priority")]
        private void OnClickSave()
        {
            // Collects only rows marked changed by OnClickMove, each as its rec_id and new
            // priority.
            var detailParams = new List<object>();

            //保存优先级
            Q("#warehouse_list").ForEach((Element element) =>
            {
                int rec_id = element.RecId();
                int priority = element.GetData("priority", 0);
                detailParams.Add(new { rec_id = rec_id, priority = priority });
            }, "tr[changed]");

            // With no changed rows, nothing is sent.
            if (detailParams.Count == 0)
            {
                return;
            }
            DB.Call("setting.strategy.VirtualWarehouse.updatePriority", detailParams);
            Alert("保存成功");
            // Reloads the list from the database after the save.
            Q("#warehouse_list").DbRefresh();
        }
    }
}
