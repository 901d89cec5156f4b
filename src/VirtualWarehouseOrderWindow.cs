/*
 * Lists virtual warehouse orders and drives their lifecycle: searching, submitting, checking,
 * cancelling, re-editing, remarks, bulk import, and two system switches stored through
 * setting.SysSetting. OnLoad reads both switches into their widgets and then runs the first
 * search. Clicking or expanding a row binds the detail and log tabs for that row. Batch actions
 * call stored procedures by name, show any returned failures in an ErrorListWindow, then refresh
 * the list. A second window pages and exports order details, and VirtualWarehouseOrderObj carries
 * data into modal dialogs, which write their results back into its fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using HTMLayout = Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [HTMLayout.Window(View = "setting/strategy/virtual_warehouse_order.html", Title = "虚拟仓单据", Style = Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX | Style.WS_MINIMIZEBOX, Width = 1024, Height = 768)]
    class VirtualWarehouseOrderWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Holds the error list most recently opened by submit, check or import, so that OnLoad can
        /// close it with EndDialog(1) if it is still set.
        /// </summary>
        private ErrorListWindow errorWin;
        public VirtualWarehouseOrderWindow()
        {
        }
        protected override void OnLoad()
        {
            // Links the detail and log list selectors to the same query names that OnBindTab later
            // binds with the checked row's id.
            this.BindAttach(new Dictionary<string, string>{{"#warehouse_order_detail_list", "setting.strategy.VirtualWarehouse.orderDetailList"}, {"#warehouse_order_log_list", "setting.strategy.VirtualWarehouse.orderLog"}});
            
            //错误提示界面关闭
            if(errorWin != null)
            {
                errorWin.EndDialog(1);
            }
            
            // Both switches are read before the first search; a null result leaves the widget at
            // whatever value its markup gives it.
            var SettingStatus = DB.Call("setting.SysSetting.get", "virtual_warehouse_stock_limit_status");
            var AutoOrderTransfer = DB.Call("setting.SysSetting.get","virtual_warehouse_order_auto_transfer");
            if (SettingStatus != null)
            {
                Q("#virtual_warehouse_stock_limit_status").SetValue(SettingStatus,true);
            }
            if (AutoOrderTransfer!= null)
            {
                Q("#virtual_warehouse_order_auto_transfer").SetValue(AutoOrderTransfer,true);
            }
            OnClickSearch();
        }
        //开启欠货生成订单
        [HTMLayout.Click("widget[field = 'virtual_warehouse_stock_limit_status']")]
        void OnStockLimitStatusChange(Element e)
        {
            // GetValue is read as the state the user has just switched to, so true means enabling.
            // If the user declines, the widget is reset from the stored setting rather than
            // toggled back, so it always ends up matching the database.
            if (e.GetValue().ToBool())//打开分配订单的上限
            {
                if (!Confirm("是否启用商品分配上限？"))
                {
                    Q("#virtual_warehouse_stock_limit_status").SetValue(DB.Call("setting.SysSetting.get","virtual_warehouse_stock_limit_status"),true);
                    return;
                }
            }
            else {
                if (!Confirm("是否停用商品分配上限？"))
                {
                    Q("#virtual_warehouse_stock_limit_status").SetValue(DB.Call("setting.SysSetting.get","virtual_warehouse_stock_limit_status"),true);
                    return;
                }
            }
            // The value saved is read back from the widget, not taken from e, and the fourth
            // argument "system" is passed with every save in this window.
            DB.Call("setting.SysSetting.set","virtual_warehouse_stock_limit_status", Q("#virtual_warehouse_stock_limit_status").GetValue(),"system");
            Alert("修改成功！");
        }
        //商品分配上限
        [HTMLayout.Click("#btn_stock_limit")]
        void OnClickStockLimit()
        {
            DoModal<VirtualWarehouseStockLimitWindow, object>(null, new object());
        }
        //自动调拨
        [HTMLayout.Click("widget[field = 'virtual_warehouse_order_auto_transfer']")]
        void OnStockAutoTransferStatusChange(Element e)
        {
            if (e.GetValue().ToBool())//打开自动生成调拨单
            {
                if (!Confirm("是否启用自动调拨？"))
                {
                    Q("#virtual_warehouse_order_auto_transfer").SetValue(DB.Call("setting.SysSetting.get","virtual_warehouse_order_auto_transfer"),true);
                   return;
                }
            }
             else
            {
                if (!Confirm("是否停用自动调拨？"))
                {                    
                    Q("#virtual_warehouse_order_auto_transfer").SetValue(DB.Call("setting.SysSetting.get","virtual_warehouse_order_auto_transfer"),true);
                    return;
                }
            }
            // Same confirm, reset and save sequence as the stock limit switch, applied to the auto
            // transfer setting.
            DB.Call("setting.SysSetting.set","virtual_warehouse_order_auto_transfer", Q("#virtual_warehouse_order_auto_transfer").GetValue(),"system");
            Alert("修改成功！");
        }
        //自动调拨
        [HTMLayout.Click("#btn_auto_transfer")]
        void OnClickStockAutoTransfer()
        {
            DoModal<VirtualWarehouseStockAutoTransfer, object>(null, new object());
        }
        //查询单据
        [HTMLayout.Click("#btn_search")]
        void OnClickSearch()
        {
            // Collects the [qp] inputs inside .flat_bar into a name-to-value map that both paged
            // queries receive unchanged.
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            // Example: status 2 uses virtualWarehouseOrderQuery. Status 3, a missing status or an
            // empty map all fall to the else branch, which uses the Status query and also adds the
            // help icon to the header.
            if(param.Count != 0 && param.ContainsKey("status") && param["status"].ToInteger() != 3)
            {
                Q("#warehouse_order_list").DbPageBind("setting.strategy.VirtualWarehouse.virtualWarehouseOrderQuery", param);
            }
            else
            {
                Q("#warehouse_order_list").DbPageBind("setting.strategy.VirtualWarehouse.virtualWarehouseOrderQueryStatus", param);
                // Finds the header cell of the to_virtual_id column, puts the help image at child
                // index 0 and sets a tooltip on it.
                var rows = Q("#warehouse_order_list > tr[class='header'] > td[hf='to_virtual_id']");
                var img = new Element("img");
                img.SetAttr("src","/theme/help.png",true);
                img.SetAttr("style","width: 1.05em; float:right; ",true);
                rows.Insert(img,0,true);
                rows.SetAttr("title","虚拟仓间调拨类型单据的调入虚拟仓，其他类型单据无数据",true);
            }
            // 超时未递交的单子显示红色
            foreach (Element el in Q("#warehouse_order_list").Rows())
            {
                // Marks an order as overdue when it has a planned check time but no actual check
                // time and the planned time is already past. Only rows bound on the current page
                // are scanned. A value that Convert.ToDateTime cannot parse throws
                // FormatException.
                string preCheckTime = el.Field("pre_check_time").StringValue;
                string checkedTime  = el.Field("checked_time").StringValue;
                if (preCheckTime.Length > 0 && checkedTime.Length <= 0)
                {
                    DateTime dt = DateTime.Now;
                    DateTime dt1 = Convert.ToDateTime(preCheckTime);
                    if (dt1 < dt)
                    {
                        el.Field("pre_check_time").SetStyleAttr("background-color", "red", true);
                    }
                }
            }
        }
        //弹出菜单
        [HTMLayout.UpdatePopupUI("#stock_ctx_menu")]
        void OnInitPopupMenu(Element e)
        {
            //当前选中行
            Element row = Q("#warehouse_order_list >tr:checked");
            if (row != null)
            {
                //获取单据状态
                int orderStatus = row.GetData<int>("order_status", 0);
                // Enabling depends on order_status. Example: 10 enables submit and cancel. 20 to
                // 25 inclusive enables check and edit and leaves cancel on. 30 or above disables
                // all four items. With no checked row, the menu states are left unchanged.
                e.ForEach((Element el) => el.ChangeState(orderStatus != 10, ElementState.STATE_DISABLED, true), "#mnu_stockout_submit");
                e.ForEach((Element el) => el.ChangeState(orderStatus > 25 || orderStatus < 20, ElementState.STATE_DISABLED, true), "#mnu_stockout_check,#mnu_stockout_edit");
                e.ForEach((Element el) => el.ChangeState(orderStatus >= 30, ElementState.STATE_DISABLED, true), "#mnu_stockout_cancel");
            }
        }
        //点击行时更新明细信息
        [HTMLayout.ClickTR("#warehouse_order_list")]
        [HTMLayout.Expanded("#bottom_tabs")]
        void OnClickGoodsList()
        {
            // Runs on both a row click and a tab expand. BindTab passes each tab name and the row
            // id to OnBindTab.
            Element row = Q("#warehouse_order_list>tr:checked");
            if (row == null) return;
            this.BindTab("#bottom_tabs", OnBindTab, row.RecId());
        }
        //刷新选中行详情
        void OnBindTab(string name, Element el, int recId)
        {
            switch (name)
            {
                case "warehouse_order_detail":
                    el.Q("#warehouse_order_detail_list").DbBind("setting.strategy.VirtualWarehouse.orderDetailList", recId);
                    break;
                case "warehouse_order_log":
                    // The log query also receives a second argument, 1, which the detail query
                    // does not.
                    el.Q("#warehouse_order_log_list").DbBind("setting.strategy.VirtualWarehouse.orderLog", recId, 1);
                    break;
            }
        }
        //点击新单按钮
        [HTMLayout.Click("#btn_new")]
        void OnIconNew()
        {
            if (!ModelUtils.HasRight("virtual_warehouse_order_new", false))
            {
                Alert("无该功能权限");
                return;
            }
            VirtualWarehouseOrderObj obj = new VirtualWarehouseOrderObj();
            // orderId 0 is sent for a new order, while OnSelectedDClick sends the row's id. The
            // list refreshes only when the edit dialog returns IDOK.
            obj.orderId = 0;
            if (DoModal(className: "VirtualWarehouseOrderEditWindow", initParams: obj) == IDOK)
            {
                Q("#warehouse_order_list").DbRefresh();
            }
        }
        //菜单点击递交
        [HTMLayout.Click("#btn_delivery")]
        [HTMLayout.Command("#mnu_stockout_submit")]
        void OnClickSubmit()
        {
            List<int> orderIds = Q("#warehouse_order_list").SelectedRowsId();
            // Submits between 1 and 20 selected orders in one call. Example: 21 selected rows only
            // raise an alert, and nothing is sent.
            if (orderIds.Count == 0)
            {
                Alert("请选择单据");
                return;
            }
            if (orderIds.Count > 20)
            {
                Alert("单次允许递交的单据数量为20");
                return;
            }
            // Each returned row is a failed order with order_id, order_no and error. The list is
            // refreshed whether or not any orders failed.
            IList retList = (IList)DB.Call("setting.strategy.VirtualWarehouse.deliveryOrder", orderIds);
            if (retList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "递交失败原因",
                    Key = "order_id",
                    Head = new TupleList { { "order_no", "虚拟仓单据编号" }, { "error", "错误原因" } },
                    Rows = retList
                });
            }
            Q("#warehouse_order_list").DbRefresh();
        }
        //菜单点击审核
        [HTMLayout.Click("#btn_check")]
        [HTMLayout.Command("#mnu_stockout_check")]
        void OnClickCheck()
        {
            List<int> orderIds = Q("#warehouse_order_list").SelectedRowsId();
            if (orderIds.Count == 0)
            {
                Alert("请选择单据");
                return;
            }
            if (orderIds.Count > 20)
            {
                Alert("单次允许审核的单据数量为20");
                return;
            }
            // Checking runs in stages. First the quantity difference check, then the release
            // check, then the stock limit check, and finally batchCheckOrder. Any stage can end
            // the flow early.
            IList checkDiffRetList = (IList)DB.Call("setting.strategy.VirtualWarehouse.findDiffNum", orderIds);
            VirtualWarehouseOrderObj obj = new VirtualWarehouseOrderObj
            {
                recIds = orderIds,
                isUpdateStockMethod = true
            };
            // isUpdateStockMethod starts true and is cleared only when differences exist. The diff
            // dialog must set it back to true for checking to go on.
            if (checkDiffRetList.Count > 0)
            {
                obj.isUpdateStockMethod = false;
                DoModal<VirtualWarehouseTransferOrderDiff, VirtualWarehouseOrderObj>(null, obj);
            }
            if (!obj.isUpdateStockMethod)
            {
                return;
            }
            
            //包含释放出库数量大于虚拟仓可用数弹框提示
            var releaseNumRet = (bool)DB.Call("setting.strategy.VirtualWarehouse.checkReleaseNumFormOrderId", orderIds);
            if (!releaseNumRet && !Confirm("释放出库数量大于虚拟仓可用数，释放可能导致已分配库存订单无法发货，是否确认要释放?"))
            {
                return;
            }
            
            
            IList errorList = (IList)DB.Call("setting.strategy.VirtualWarehouse.batchCheckOrderStockLimit",orderIds);
            int orderMode =  0;
            if (errorList.Count > 0)
            {
                // A fresh object is used, so clickBtn starts at 0. The dialog's choice becomes
                // orderMode. Cancelling the dialog, or returning IDOK with clickBtn 0, aborts the
                // check. If there are no errors, orderMode stays 0.
                obj= new VirtualWarehouseOrderObj();
                obj.errorList = errorList;
                if (DoModal<VirtualWarehouseStockLimitError, VirtualWarehouseOrderObj>(null, obj) == IDOK)
                {
                    if (obj.clickBtn == 0)
                    {
                        return;
                    }
                    orderMode = obj.clickBtn;
                }
                else
                {
                    return;
                }
            }
            IList retList = (IList)DB.Call("setting.strategy.VirtualWarehouse.batchCheckOrder", orderIds, orderMode);
            if (retList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "审核失败原因",
                    Key = "order_id",
                    Head = new TupleList { { "order_no", "虚拟仓单据编号" }, { "error", "错误原因" } },
                    Rows = retList
                });
            }
            Q("#warehouse_order_list").DbRefresh();
        }
        //取消、废弃
        [HTMLayout.Click("#btn_cancel")]
        [HTMLayout.Command("#mnu_stockout_cancel")]
        void CommandOrderCancel()
        {
            // Acts on the single checked row, with no confirmation. Afterwards only that row is
            // re-read and rebound by order_id, and the detail list is refreshed, instead of
            // re-querying the whole list.
            Element row = Q("#warehouse_order_list>tr:checked");
            if (row == null)
            {
                Alert("请选择单据");
                return;
            }
            int orderId = row.RecId();
            DB.Call("setting.strategy.VirtualWarehouse.virtualOrderCancel", orderId);
            Alert("取消成功");
            //更新右侧列表
            Row news = DB.Row("setting.strategy.VirtualWarehouse.queryOneOrderInfoAdapter", orderId);
            row.Bind(news, "order_id", "setting.strategy.VirtualWarehouse.virtualWarehouseOrderQuery");
            Q("#warehouse_order_detail_list").DbRefresh();
        }
        //重新修改审核不通过单据
        [HTMLayout.Click("#btn_remodify")]
        [HTMLayout.Command("#mnu_stockout_edit")]
        void OrderReModify()
        {
            Element row = Q("#warehouse_order_list>tr:checked");
            if (row == null)
            {
                Alert("请选择单据");
                return;
            }
            int orderId = row.RecId();
            // The same row-level rebind follows as after cancelling, so the list reflects the
            // order's new status without a full search.
            DB.Call("setting.strategy.VirtualWarehouse.remodifyOrder", orderId);
            //更新右侧列表
            Row news = DB.Row("setting.strategy.VirtualWarehouse.queryOneOrderInfoAdapter", orderId);
            row.Bind(news, "order_id", "setting.strategy.VirtualWarehouse.virtualWarehouseOrderQuery");
            Q("#warehouse_order_detail_list").DbRefresh();
        }
        //双击行编辑单据
        [HTMLayout.DblClickTR("#warehouse_order_list")]
        void OnSelectedDClick()
        {
            // Editing requires the same right as creating a new order.
            if (!ModelUtils.HasRight("virtual_warehouse_order_new", false))
            {
                Alert("无该功能权限");
                return;
            }
            Element row = Q("#warehouse_order_list > tr:checked");
            if (row == null)
            {
                Alert("未选中列表！");
                return;
            }
            int orderId = row.RecId();
            VirtualWarehouseOrderObj obj = new VirtualWarehouseOrderObj();
            obj.orderId = orderId;
            if (DoModal(className: "VirtualWarehouseOrderEditWindow", initParams: obj) == IDOK)
            {
                //更新右侧列表
                Row news = DB.Row("setting.strategy.VirtualWarehouse.queryOneOrderInfoAdapter", orderId);
                row.Bind(news, "order_id", "setting.strategy.VirtualWarehouse.virtualWarehouseOrderQuery");
                Q("#warehouse_order_detail_list").DbRefresh();
            }
        }
        //输入备注
        [HTMLayout.Command("#mnu_remark_edit")]
        void CommandChangeRemark()
        {
            Element row = Q("#warehouse_order_list > tr:checked");
            if (row == null)
            {
                Alert("未选中列表！");
                return;
            }
            int recId = row.RecId();
            string oldRemark = row.Field("remark").StringValue;

            TextInput txt = new TextInput
            {
                Title = "输入备注:",
                Value = oldRemark,
                Wide = true,
            };
            // The dialog edits txt in place, so txt.Value holds the new text once IDOK is
            // returned.
            if (DoModal<HeighTextInputWindow, InputField[]>(null, new InputField[] { txt }) != IDOK)
            {
                return;
            }
            string newRemark = txt.Value;
            int len = newRemark.Length;
            // Caps the remark at 249 characters. Example: a 300-character entry keeps its first
            // 249, and a 40-character entry is stored whole.
            if (len > 249)
            {
                len = 249;
            }
            newRemark = newRemark.Substring(0, len);
            DB.Call("setting.strategy.VirtualWarehouse.editVirtualOrderRemark", recId, newRemark);
            Alert("修改成功");
            // The cell is updated locally after the save, without reloading the row.
            row.Field("remark").SetValue(newRemark,true);
        }
        //导出单据明细
        [HTMLayout.Click("#btn_detail_export")]
        void OnClickExportDetail()
        {
            DoModal<VirtualWarehouseOrderDetailWindow, bool>(null, false);
        }

        [HTMLayout.Click("[import_code=virtual_multiorder_create] button")]
        void OnImportData(Element btn)
        {
            // A null result ends the method silently. Any row that comes back is treated as a
            // failure and its error_msg is collected.
            RowSet rows = Q("[import_code=virtual_multiorder_create]").importQuery("setting.strategy.VirtualWarehouse.importMultyOrders");
            if (rows == null)
            {
                return;
            }
            List<Dictionary<string, dynamic>> errorMsg = new List<Dictionary<string, dynamic>>();
            foreach (Row r in rows)
            {
                string msg = r["error_msg"].ToString();
                Dictionary<string, dynamic> dic = new Dictionary<string, dynamic>();
                dic.Add("error_msg", msg);
                errorMsg.Add(dic);
            }
            // Example: two returned rows open an error list with two entries, while an empty row
            // set shows the completion alert.
            if (errorMsg.Count > 0)
            {
                //显示错误提示列表
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "导入失败",
                    Head = new TupleList { { "error_msg", "错误原因" } },
                    Rows = errorMsg
                });
            }
            else
            {
                Alert("导入完成");
            }
        }
    }
    //单据明细
    [HTMLayout.Window(Title = "虚拟仓单据明细导出", View = "setting/strategy/virtual_warehouse_order_export.html", Style = Style.WS_THICKFRAME | Style.WS_CAPTION | Style.WS_SYSMENU, Width = 1600, Height =  1000)]
    class VirtualWarehouseOrderDetailWindow : BaseWindow<bool>
    {
        public VirtualWarehouseOrderDetailWindow()
        {
        }

        protected override void OnLoad()
        {
            //查询列表
            OnClickSearch();
        }

        //搜索
        [HTMLayout.Click("#btn_search")]
        void OnClickSearch()
        {
            //查询
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            // Same split as the order search but keyed on order_type. Type 3, a missing type or an
            // empty map uses the transfer detail query.
            if (param.Count != 0 && param.ContainsKey("order_type") && param["order_type"].ToInteger() != 3)
            {
                Q("#virtual_order_detail_list").DbPageBind("setting.strategy.VirtualWarehouse.queryVirtualOrderDetail", param);
            }
            else
            {
                Q("#virtual_order_detail_list").DbPageBind("setting.strategy.VirtualWarehouse.queryVirtualOrderDetailByTransfer", param);
            }
        }

        //导出
        [HTMLayout.Click("#btn_export")]
        void OnClickExport()
        {
            // Exports the rows of the detail list view, with false passed as the export option.
            ExportListView("#virtual_order_detail_list", false);
        }
    }
    /// <summary>
    /// Mutable carrier passed into modal dialogs, which report back by setting its fields. The
    /// check flow reads isUpdateStockMethod and clickBtn after each dialog returns, and the edit
    /// window receives orderId.
    /// </summary>
    class VirtualWarehouseOrderObj
    {
        public bool button = true;
        public int orderId;//编辑调拨单传入
        public List<int> specIds;
        public List<decimal> numArrs;
        public int virWarehouseId;
        public string virWarehouseName;
        public int sysWarehouseId;
        public List<int> recIds;
        /// <summary>
        /// Cleared before the difference dialog opens. Checking continues only if the dialog sets
        /// it back to true.
        /// </summary>
        public bool isUpdateStockMethod;
        public int specId;//添加商品
        public string apiGoodsId;//添加平台原始id
        public Element e;
        public IList errorList;
        /// <summary>
        /// Choice returned by the stock limit error dialog. Zero aborts the check, and any other
        /// value is passed to batchCheckOrder as the order mode.
        /// </summary>
        public int clickBtn;
        public int orderMode;
    }
}
