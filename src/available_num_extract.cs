/*
 * Two dialog windows that drive server-side virtual warehouse routines through DB.Call and element
 * binding. The first opens for one order, whose id and type come in its params. It picks one of
 * three goods tables by order type and binds it. The user can add spec rows from a picker and mark
 * rows for deletion, and saving splits the rows into added, edited and deleted lists sent in one
 * call. The second lists lock strategies page by page, with search, start, stop and delete
 * commands and a detail tab for the selected row. The two fields are set in OnLoad, and the add,
 * delete and save handlers use them afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using CommonUtil;
using Htmlayout;
using LorreZo.Model;


namespace LorreZo.Control
{
    /// <summary>
    /// 设置释放优先级仓库
    /// </summary>
    [Window(View = "setting/strategy/available_num_extract_reserve.html",
        Title = "设置虚拟仓释放优先级",Style = Style.WS_DLGFRAME,Width = 1200,Height = 800)]
    public class AvailableNumExtractReserveWindow : BaseWindow<AvailableNumExtractReserveParams>
    {
        /// <summary>
        /// Template row cloned once per added spec; OnLoad picks it by order type, so it always
        /// matches the visible table.
        /// </summary>
        private Element goodsTemp;
        
        /// <summary>
        /// The visible goods table; the add, delete and save handlers all read and write its rows
        /// and their marker attributes.
        /// </summary>
        private Element goodsList;

        protected override void OnLoad()
        {
            
            // With a zero id or type there is no order to work on, so the dialog closes before any
            // table is chosen or queried.
            if (args.orderId == 0 || args.orderType == 0)
            {
                Alert("单据类型错误！");
                EndDialog(IDOK);
                return;
            }

            // Default pair for any type other than PDD and TransferNotice; for example a
            // TransferNotice order switches to goods_list_new2 and goods_list2.
            goodsTemp = Q("#goods_list_new > tr");
            goodsList = Q("#goods_list");
            
            if (args.orderType == BillType.PDD)
            {
                goodsTemp = Q("#goods_list_new4 > tr");
                goodsList = Q("#goods_list4");
            }
            else if (args.orderType == BillType.TransferNotice)
            {
                goodsTemp = Q("#goods_list_new2 > tr");
                goodsList = Q("#goods_list2");
            }

            // Only the chosen table is made visible here; the others keep whatever style the view
            // gives them.
            goodsList.SetStyleAttr("display", "block");
            
            try
            {
                // The result is cast straight to bool; an exception from the call or the cast is
                // shown and ends the dialog before any rows are bound.
                bool ret = (bool) DB.Call("setting.strategy.VirtualWarehouse.checkEditAvailableNumExtractReserve", args.orderType, args.orderId);
                // 有出库的单据兼容策略失效 disable 保存等操作 只能取消关联
                if (ret == false)
                {
                    Q("#btn_save").SetStyleAttr( "display", "none");
                }
            }
            catch (Exception ex)
            {
                Alert(ex.Message);
                EndDialog(IDOK);
                return;
            }
            
            // The query is chosen by the same order type branches as the table above, so each
            // table is filled by its own routine.
            if (args.orderType == BillType.PDD)
            {
                goodsList.DbBind("setting.strategy.VirtualWarehouse.queryAvailableNumExtractReservePd", args.orderType,
                    args.orderId);
            }
            else if (args.orderType == BillType.TransferNotice)
            {
                goodsList.DbBind("setting.strategy.VirtualWarehouse.queryAvailableNumExtractReserveTransfer", args.orderType,
                    args.orderId);
            }
            else  
            { 
                goodsList.DbBind("setting.strategy.VirtualWarehouse.queryAvailableNumExtractReserve", args.orderType,
                    args.orderId);
            }
        }
        
        [Click("#btn_add_spec")]
        void OnClickAddSpec()
        {
            var spec = new GoodsSpecSelectParams
            {
                Multiple = true
            };
            // SpecIds is read only when the picker returns IDOK; on cancel no rows are added.
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, spec) == IDOK)
            {
                addSpecList(spec.SpecIds);
            }

            // The refresh uses the same table the new rows are added to.
            goodsList.Update();
        }

        void addSpecList(IList specIdList)
        {
            // The loop reads this result by the same index as the id list, so it relies on one
            // entry per requested spec id, in the same order.
            var list = (IList) DB.Call("setting.strategy.VirtualWarehouse.getExtractGoodsList", specIdList, args.orderId,
                args.orderType);

            IDictionary<string, object> map = new Dictionary<string, object>();
            for (int index = 0; index < specIdList.Count; index++)
            {
                map = (IDictionary<string, object>) list[index];
                var row = goodsTemp.Clone();
                // New rows get rec_id 0 and a new flag: save finds them by tr[new], and delete
                // destroys them outright because their RecId is 0.
                row.AppendTo(goodsList).Bind(map, string.Empty, "setting.strategy.VirtualWarehouse.getExtractGoodsList").SetAttr("data-spec_id", specIdList[index])
                    .SetAttr("data-rec_id", 0).SetAttr("new", 1);
            }
        }

        [Click("#btn_del_spec")]
        private void OnClickDelSpec()
        {
            delete(goodsList);
        }
        
        public void delete(Element list)
        {
            var el = list;
            // Q returns null when no row is checked, which is the only case that stops here.
            var rows = el.Q("tr:checked");
            if (rows == null)
            {
                Alert("请选择要删除的记录");
                return;
            }

            if (!Confirm("确定从列表中删除?"))
            {
                return;
            }

            // A stored row, with nonzero RecId, is only marked deleted and kept checked so save
            // can send it as a deletion. An unsaved row is queued for removal. Clearing changed
            // and new keeps a deleted row out of the edit and add lists.
            el.ForEach(element =>
            {
                if (element.RecId() != 0)
                {
                    element.SetAttr("deleted", "", false).SetState(0, ElementState.STATE_CHECKED, true);
                }
                else
                {
                    element.SetAttr("delayDeleted", 1, false);
                }

                element.RemoveAttr("changed").RemoveAttr("new");
            }, "tr:not(.header):checked");
            // Unsaved rows are destroyed in a second pass, after the marking pass over the checked
            // rows has finished.
            el.A(":root>tr[delayDeleted]").ForEach(o =>
            {
                o.Destroy(false, false);
            });

            el.Update().Xcall("fix_seq");
        }
        
        

        [Click("#btn_save")]
        void OnClickSave()
        {
            #region 之前保存的

            // Validation pass over every row not marked deleted, new ones included: the first row
            // with an empty or non-positive num, e.g. "0", stops the save before any DB call.
            var editData = goodsList.Fields("tr:not([deleted]):not(.header)", "rec_id", "spec_id", "num", "priority", "warehouse_id",
                "virtual_warehouse_id");
            
            var editData1 = new List<Dictionary<string, object>>();
            foreach (var data in editData)
            {
                if (data["num"] == null || data["num"] == "" || data["num"].ToDecimal() <= 0)
                {
                    Alert("请填写虚拟仓出库数量！");
                    return;
                }
                editData1.Add(data);
            }
            
            // TransferNotice rows also carry to_virtual_warehouse_id, so all three lists built
            // below include it for that type.
            var keys = new[] { "spec_id", "num", "priority", "virtual_warehouse_id" };
            if (args.orderType == BillType.TransferNotice)
            {
                keys = new[] { "spec_id", "num", "priority", "virtual_warehouse_id", "to_virtual_warehouse_id" };
            }
            
            
            // 处理添加的记录
            var addData = goodsList.Fields("tr[new]:not([deleted]):not(.header)", "rec_id", keys);
            // Only new rows with a positive num go into the add list.
            var addData1 = new List<Dictionary<string, object>>();
            
            foreach (var data in addData)
            {
                if (data["num"] == null || data["num"] == "" || data["num"].ToDecimal() <= 0)
                {
                    continue;
                }
                
                addData1.Add(data);
            }

            
            // 处理删除的记录
            var delData = goodsList.Fields("tr[deleted]:not(.header)", "rec_id", keys);
            
            // 处理编辑后的记录
            var editData2 = goodsList.Fields("tr[changed]:not([new]):not(.header)", "rec_id", keys);
            

            // 变更后出库数为空/为0 则视为删除 做影响仓库删除逻辑
            var editData3 = new List<Dictionary<string, object>>();
            // Only stored rows carrying changed are seen here, so a new row edited before saving
            // is sent in the add list alone.
            foreach (Dictionary<string, object> data in editData2)
            {
                if (data["num"] == null || data["num"] == "" || data["num"].ToDecimal() <= 0)
                {
                    delData.Add(data);
                    continue;
                }
                
                editData3.Add(data);
            }
            
            
            // 没有选放货仓库 提示选择虚拟仓
            foreach (var data in editData1)
            {
                // A missing or -1 virtual warehouse on any kept row blocks the save; this runs
                // after the lists are built but before the call, so nothing is written.
                if (!data.ContainsKey("virtual_warehouse_id") || data["virtual_warehouse_id"].ToInteger() == -1)
                {
                    Alert("请选择虚拟仓");
                    return;
                }
            }
            
            
            // One call carries all three lists plus the order id and type.
            DB.Call("setting.strategy.VirtualWarehouse.reserveExtractSave", addData1,editData3,delData,args.orderId,args.orderType);

            #endregion
            EndDialog(IDOK);
        }
        
        [Click("#btn_cancel")]
        private void OnClickCancel()
        {
            // Cancel returns IDOK just like save, so a caller cannot tell the two apart by the
            // result.
            EndDialog(IDOK);
        }
        
        [Click("#btn_cancel_relation")]
        private void OnClickCancelRelation()
        {
            if (!Confirm("是否确认取消业务单与策略的关联关系？取消后出库将不按照原有策略出库"))
            {
                return;
            }

            // The dialog stays open after the relation is cancelled.
            DB.Call("setting.strategy.VirtualWarehouse.cancelExtractOrder",args.orderId,args.orderType);
            Alert("取消成功");
        }
        
        

    }
    
    /// <summary>
    /// Both values must be nonzero or the dialog closes on load; orderType is compared against
    /// BillType values.
    /// </summary>
    public class AvailableNumExtractReserveParams
    {
        public int orderId;
        public int orderType;
    }
    
    [Window(View = "setting/strategy/virtual_warehouse_lock_strategy.html",
        Title = "虚拟仓库存锁定策略", Style = Style.WS_CHILD, Width = 900, Height = 600)]
    class VirtualWarehouseLockStrategyWindow : BaseWindow<object>
    {
        /// <summary>
        /// Binds the first page using the filter bar's current values.
        /// </summary>
        protected override void OnLoad()
        {
            OnSearch();
        }
        
        [Click("#btn_add")]
        void OnAddRule()
        {
            // The edit window gets 0 for a new rule and a record id when modifying.
            if (DoModal<VirtualWarehouseLockStrategyEditWindow,int>(null,0) == IDOK)
            {
                Q("#rule_list").DbRefresh();
            }
        }
        
        [Command("#mnu_modify")]
        [DblClickTR("#rule_list")]
        void OnModifyRule()
        {
            var el = Q("#rule_list > tr:checked");
            if (el == null)
            {
                Alert("请选择要修改的同步策略!");
                return;
            }
            // The id comes from SelectedRow, after the null check above confirms a checked row
            // exists.
            if (DoModal<VirtualWarehouseLockStrategyEditWindow,int>(null,Q("#rule_list").SelectedRow().RecId()) == IDOK)
            {
                Q("#rule_list").DbRefresh();
            }
        }
        
        [Click("#btn_search")]
        void OnSearch()
        {
            // Collects the [qp] fields inside .flat_bar into query parameters.
            var qp = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#rule_list").DbPageBind("setting.strategy.VirtualWarehouse.lockStrategyQuery", qp, null);
        }
        
        
        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo(Element e)
        {
            // The handler is keyed on the element id; only btn_search_by_spec_no sets a title and
            // column name, and any other id leaves both empty.
            var elemId = e.Attr("id");
            var title = string.Empty;
            var columnName = string.Empty;

            if (elemId == "btn_search_by_spec_no")
            {
                title = "导入商家编码";
                columnName = "商家编码";
            }

            var arg = new ExcelColumnImportParams
            {
                Title = title,
                ColumnName = columnName,
                MaxCharCount = 39
            };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, arg) == IDOK)
            {
                var qp = this.ToQueryParam(".flat_bar", "[qp]");
                if (elemId == "btn_search_by_spec_no")
                {
                    // The flag and the imported ColumnData go to the same query that OnSearch
                    // uses.
                    qp.Add("search_by_spec_no", 1);
                }
                Q("#rule_list").DbPageBind("setting.strategy.VirtualWarehouse.lockStrategyQuery", qp,arg.ColumnData);
            }
        }
        
        [Command("#mnu_start")]
        void OnStart()
        {
            var recIdList = Q("#rule_list").SelectedRowsId(false);
            if (recIdList.Count == 0)
            {
                Alert("请选择策略！");
                return;
            }
            // recIdList only guards against an empty selection; the check and the update both pass
            // the id of SelectedRow. A non-null result is shown as a confirmation, while null lets
            // the update go ahead. Action code 1 here matches code 1 in the update call.
            var chk = DB.Call("setting.strategy.VirtualWarehouse.checkStrategy", 1, Q("#rule_list").SelectedRow().RecId());
            if (chk != null)
            {
                if (!Confirm(chk.ToString()))
                    return;
            }

            DB.Call("setting.strategy.VirtualWarehouse.updateLockStrategyStatus", 1, Q("#rule_list").SelectedRow().RecId());;
            Q("#rule_list").DbRefresh();
        }

        [Command("#mnu_stop")]
        void OnDisabled()
        {
            var recIdList = Q("#rule_list").SelectedRowsId(false);
            if (recIdList.Count == 0)
            {
                Alert("请选择策略！");
                return;
            }
            
            // Same flow as start, with action code 2 in both the check and the update.
            var chk = DB.Call("setting.strategy.VirtualWarehouse.checkStrategy", 2, Q("#rule_list").SelectedRow().RecId());
            if (chk != null)
            {
                if (!Confirm(chk.ToString()))
                    return;
            }
            
            DB.Call("setting.strategy.VirtualWarehouse.updateLockStrategyStatus", 2, Q("#rule_list").SelectedRow().RecId());;
            Q("#rule_list").DbRefresh();
        }
        
        [Click("#btn_delete")]
        private void OnDeleteRule()
        {
            var recIdList = Q("#rule_list").SelectedRowsId(false);
            
            if (recIdList.Count == 0)
            {
                Alert("请选择策略！");
                return;
            }

            if (!Confirm("确认删除选中策略?"))
                return;

            // Unlike start and stop, deletion sends the whole list of selected ids.
            DB.Call("setting.strategy.VirtualWarehouse.deleteAllocation", recIdList);
            Q("#rule_list").DbRefresh();
        }
        
        [ClickTR("#rule_list")]
        [Expanded("#bottom_tabs")]
        void OnClickGoodsList()
        {
            // With no checked row the tabs keep their previous content.
            var selRow = Q("#rule_list>tr:checked");
            if (selRow == null)
                return;
            this.BindTab("#bottom_tabs", OnBindTab, selRow.RecId());
        }

        /// <summary>
        /// Only the strategy_detail tab is bound; any other tab name is ignored.
        /// </summary>
        void OnBindTab(string name, Element el, int recId)
        {
            switch (name)
            {
                case "strategy_detail":
                    el.Q("#strategy_detail").DbPageBind("setting.strategy.VirtualWarehouse.lockStrategyDetailQuery", recId);
                    break;
            }
        }
        
        [UpdatePopupUI("#strategy_rule_menu")]
        void OnInitPopupMenu(Element e)
        {
            var el = Q("#rule_list >tr:checked");
            // With no checked row the menu items keep their current state.
            if (el != null)
            {
                // rule_status defaults to 0 when absent; stop is enabled only for status 1, so a
                // rule with status 2 or 0 gets a disabled stop item.
                var orderStatus = el.GetData("rule_status", 0);
                e.ForEach(delegate(Element item)
                {
                    item.ChangeState(orderStatus != 1, ElementState.STATE_DISABLED, true);
                }, "#mnu_stop");
            }
        }
    }
}
