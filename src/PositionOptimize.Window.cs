/*
 * Creates, edits or views a position-optimize order for one warehouse and one pick zone, with a
 * list of goods rows pairing current and target positions. A positive args opens an existing
 * order, loads its head and details and locks warehouse, zone and operator; any status other than
 * 20 makes it read-only. warehouseId and zoneId mirror the two selectors and guard the setting,
 * optimize and save actions, and changing either after rows exist clears the list once the user
 * confirms. SaveOrder creates or updates depending on optimizeOrderId, and afterwards the window
 * either closes or resets for another new order.
 */
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    //调优开单
    [WindowAttribute(
        View = "stock/position_optimize/position_optimize.html",
        Title = "调优开单",
        Style = Style.WS_THICKFRAME,
        Width = 1200,
        Height = 640
    )]
    class PositionOptimizeWindow : BaseWindow<int>
    {
        private int warehouseId;        //仓库
        private int zoneId;             //拣货区
        /// <summary>
        /// 0 means a new order; SaveOrder creates when it is 0 and updates that record otherwise.
        /// </summary>
        private int optimizeOrderId;

        public PositionOptimizeWindow()
        {

        }

        protected override void OnLoad()
        {


            // args holds the id of the order to open; 0 or less starts a new one.
            if (args > 0)
            {
                //编辑模式

                SetTitle("编辑调优单");

                optimizeOrderId = args;

                var ret = (IDictionary<string, object>)DB.Call("wms.PositionOptimize.get", optimizeOrderId);

                // warehouseId is set before the detail and zone bindings because both queries take
                // it as an argument.
                warehouseId = (int)ret["warehouse_id"];
                Q("#optimize_goods_list").DbBind("wms.PositionOptimize.getDetailAdapter", optimizeOrderId,warehouseId);

                zoneId = (int)ret["zone_id"];
                Q("[qp=zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId, (int)WarehouseZoneType.PICK);

                Q("[field=optimize_no]").SetValue(ret["optimize_no"], true);
                Q("[field=creator_name]").SetValue(ret["creator_name"], true);
                Q("[field=warehouse_id]").SetValue(ret["warehouse_id"], true);
                Q("[qp=zone_id]").SetValue(zoneId, true);
                Q("[field=remark]").SetValue(ret["remark"], true);
                Q("[field=created]").SetValue(ret["created"], true);
                Q("[qp=operator_id]").SetValue(ret["operator_id"], true);

                // The .div_not_show elements are shown and disabled, so an existing order displays
                // them but they cannot be edited.
                ForEach(e => e.SetStyleAttr("display","block",true), ".div_not_show");
                ForEach(it => it.SetState(ElementState.STATE_DISABLED, 0, true), ".div_not_show");

                Q("#warehouse_list").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#zone_id").SetState(ElementState.STATE_DISABLED, 0, true); 

                Q("[qp=operator_id]").SetState(ElementState.STATE_DISABLED, 0, true);

                var status = (int)ret["status"];
                if (status != 20)//流程状态不是 待处理
                {
                    // Besides the title, the body's show_mode attribute and disabled toolbars and
                    // detail rows keep the order from being changed.
                    SetTitle("查看调优单");
                    Q("body").SetAttr("show_mode", "show_view", true);
                    ForEach(it => it.SetState(ElementState.STATE_DISABLED, 0, true), ".cmdbar,#optimize_goods_list>tr");
                    //禁用工具栏
                    //禁用底部内容输入框
                    Q("#remark").SetState(ElementState.STATE_DISABLED, 0, true);
                }

                this.Maximize();
            }
            else
            {
                //新建模式
                if (Q("#warehouse_list").IntegerValue > 0)
                {
                    warehouseId = Q("#warehouse_list").IntegerValue;
                    Q("[qp=zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId, (int)WarehouseZoneType.PICK);
                }
                if (Q("#zone_id").IntegerValue > 0)
                {
                    zoneId = Q("#zone_id").IntegerValue;
                }

                // Only the query name is handed to the list's attach call, with no warehouse or
                // zone; OnClickOptimize later binds the same query with both.
                Q("#optimize_goods_list").Xcall("attach", "wms.PositionOptimize.getPendingOptimizeGoods");
                
            }


        }

        protected override void OnUnload()
        {
        }

        [SelectChanged("#warehouse_list")]
        private void OnWarehouseChange(Element e)
        {
            // More than one child means at least one data row besides the header row that
            // SaveOrder skips.
            if (Q("#optimize_goods_list").ChildrenCount > 1)
            {
                if (!Confirm("修改值将会清空调优列表，是否继续？"))
                {
                    //仓库为只读框，故hold住重新将其值设为之前仓库
                    e.SetValue(warehouseId, true);
                    // warehouseId still holds the earlier value at this point, which is why the
                    // revert above can use it.
                    return;
                }
                Q("#optimize_goods_list").ListViewClear();
            }

            warehouseId = e.IntegerValue;

            Q("[qp=zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId, (int)WarehouseZoneType.PICK);
            // The zone list was just rebound for the new warehouse, so zoneId is reset and a zone
            // must be picked again before setting, optimizing or saving.
            zoneId = 0;
        }


        [SelectChanged("#zone_id")]
        private void OnZoneIdChange(Element e)
        {
            if (Q("#optimize_goods_list").ChildrenCount > 1)
            {
                if (!Confirm("修改值将会清空调优列表，是否继续？"))
                {
                    // Restores the previous zone the same way the warehouse handler does, leaving
                    // the list untouched.
                    e.SetValue(zoneId, true);
                    return;
                }
                Q("#optimize_goods_list").ListViewClear();
            }
            zoneId = e.IntegerValue;
        }

        [Click("#btn_optimize_setting")]
        private void OnClickSetting()
        {
            if (warehouseId == 0)
            {
                Alert("请选择仓库");
                return;
            }

            if (zoneId == 0)
            {
                Alert("请选择拣货区");
                return;
            }


            // Both the setting window and one-click optimize need the default goods-to-position
            // binding of this warehouse and zone to be one position per item.
            bool isDefaultPositionOneToOne = (bool)DB.Call("wms.PositionCapacity.isDefaultPositionOneToOne", warehouseId, zoneId);
            if (isDefaultPositionOneToOne == false)
            {
                Alert("货品货位绑定不是一位一品，不允许使用一键调优");
                return;
            }

            PositionOptimizeSettingParams par = new PositionOptimizeSettingParams();
            par.buttonType = 100;
            par.parent = this;
            par.warehouseId = warehouseId;
            par.zoneId = zoneId;

            DoModal<PositionOptimizeSettingGoodsWindow, PositionOptimizeSettingParams>(null, par);

        }

        [Click("#btn_optimize")]
        private void OnClickOptimize()
        {
            if (warehouseId == 0)
            {
                Alert("请选择仓库");
                return;
            }

            if (zoneId == 0)
            {
                Alert("请选择拣货区");
                return;
            }

            bool isDefaultPositionOneToOne = (bool)DB.Call("wms.PositionCapacity.isDefaultPositionOneToOne", warehouseId, zoneId);
            if (isDefaultPositionOneToOne == false)
            {
                Alert("货品货位绑定不是一位一品，不允许使用一键调优");
                return;
            }

            

            // The query uses the zone selector's current value rather than the zoneId field.
            int zone_id = Q("#zone_id").IntegerValue;
            // Only an existing order asks before clearing; a new order's list is rebound without
            // asking.
            if (optimizeOrderId > 0 && Q("#optimize_goods_list").ChildrenCount > 1)
            {
                if (!Confirm("点击一键调优将会清空调优列表，是否继续？"))
                {
                    return;
                }
                Q("#optimize_goods_list").ListViewClear();
            }
            Q("#optimize_goods_list").DbBind("wms.PositionOptimize.getPendingOptimizeGoods", warehouseId, zone_id);
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            if (SaveOrder(false))
            {
                Alert("保存成功");
            }
            else
            {
                return;
            }

            // An edited order closes the dialog with 1; a new order resets the form so another can
            // be entered with the same warehouse and zone.
            if (this.args != 0)
            {
                EndDialog(1);
                return;
            }
            OnClickReset();



        }

        [Click("#btn_submit")]
        private void OnClickSubmit()
        {
            if (SaveOrder(true))
            {
                Alert("提交成功");
            }
            else
            {
                return;
            }
            if (this.args != 0)
            {
                EndDialog(1);
                return;
            }
            OnClickReset();
           
        }

        private bool SaveOrder(bool isSubmit)
        {
            if (warehouseId == 0)
            {
                Alert("请选择仓库");
                return false;
            }

            if (zoneId == 0)
            {
                Alert("请选择拣货区");
                return false;
            }

            var head = Q("#basic_info").Fields(false, "optimize_no", "warehouse_id", "zone_id", "operator_id", "remark");
            // Header rows are skipped, so an empty list yields no details and saving stops with an
            // alert.
            var details = Q("#optimize_goods_list").Fields("tr:not(.header)", "rec_id", "position_id", "spec_id", "goods_sales", "optimize_position_id", "optimize_spec_id", "optimize_goods_sales"
                , "optimize_profit", "remark");


            if (details == null || details.Count == 0)
            {
                Alert("待调优列表为空");
                return false;
            }

            try
            {
                if (optimizeOrderId == 0)
                {
                    int details_limit = DB.Cfg.Get("position_optimize_detail_limit", 0); //每张货位调优单需要最大明细数
                    int limit_num = 0;
                    if (details_limit > 0)  //意味着要限制明细数
                    {
                        // Ceiling division gives the number of orders the server will create: 25
                        // details with a limit of 10 give (25 + 9) / 10 = 3; a limit of 0 skips
                        // the split and the prompt.
                        limit_num = (details.Count + details_limit - 1) / details_limit;  //几张调拨单 （ 商品长度除以每张需要的明细数 再向上取整）
                        if (!Confirm("本次将生成调优单" + limit_num + "个，是否继续？"))
                        {
                            return false;
                        }
                    }
                    DB.Call("wms.PositionOptimize.create", head, details, isSubmit);
                }
                else
                {
                    // rec_id is added to the head so the update targets the order that was loaded.
                    head["rec_id"] = optimizeOrderId;
                    DB.Call("wms.PositionOptimize.update", head, details, isSubmit);
                }
            }
            catch (DbException ex)
            {
                // Returning false keeps the callers from showing success, closing or resetting.
                ShowException(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unlocks the warehouse and zone selectors and empties the list, but warehouseId and
        /// zoneId are kept, so the next order starts with the same selections.
        /// </summary>
        private void OnClickReset()
        {
            Q("#warehouse_list").SetState(0, ElementState.STATE_DISABLED, true);
            Q("#zone_id").SetState(0, ElementState.STATE_DISABLED, true);
            Q("#optimize_goods_list").ListViewClear();
        }
        [DblClickTR("#optimize_goods_list")]
        [Click("#btn_delete")]
        private void OnClickDelete()
        {
            Element optimizeGoodsList = Q("#optimize_goods_list");
            Element trEle = optimizeGoodsList.Q("tr:checked");
            if (trEle == null)
            {
                Alert("请选择要删除的记录");
                return;
            }
            if (!Confirm("确定从列表中删除?"))
            {
                return;
            }
            // Every checked row is removed, not just one; afterwards the list is updated and its
            // fix_seq script is called.
            optimizeGoodsList.A(":root > tr:checked").ForEach(e => e.Destroy(false, false));
            optimizeGoodsList.Update(true).Xcall("fix_seq");
        }


    }

    /// <summary>
    /// Passed to the optimize-setting modal; buttonType is 100 for the call from OnClickSetting,
    /// and parent is the calling window.
    /// </summary>
    public class PositionOptimizeSettingParams
    {
        public int buttonType;
        public Window parent;
        public int warehouseId;
        public int zoneId;
    }

}
