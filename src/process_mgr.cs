/*
 * Drives the production-order management screen and a companion window that totals the materials
 * and products of several orders. ProcessMgrWindow binds a paged order list from the search bar.
 * Selecting a row fills the lower tabs and sets the flag selector and note count from that row's
 * data. Most status actions go through BatchProcess or WMSBatchProcess: they call a stored
 * procedure for the checked ids, re-query only those rows and show any returned failures in an
 * error list. ExportMaterialProductCollectWindow takes the checked order ids as its argument and
 * builds purchase orders from the checked material rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "goods/bom_process/process_mgr.html", Title = "生产单管理", Width = 1024, Height = 768)]
    class ProcessMgrWindow : BaseWindow<object>
    {   //错误提示窗口
        /// <summary>
        /// Holds the error list most recently opened by BatchProcess or WMSBatchProcess, so
        /// OnUnload can end that dialog when this window closes.
        /// </summary>
        ErrorListWindow errorWin;
        /// <summary>
        /// Custom spec property names, filled in OnLoad and passed to every attach2 and DbBind2
        /// call so the detail grids show the same custom columns.
        /// </summary>
        Dictionary<string, string> specCustHeaders = null;

        public ProcessMgrWindow()
        {
                              
        }

        protected override void OnLoad()
        {
            // Must run before the attach2 calls below, which receive this dictionary; while it is
            // still null they would get no custom headers.
            specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "prop");
            Q("#material_list").Xcall("attach2", "process.Process.getMaterialDetail", specCustHeaders);
            Q("#product_list").Xcall("attach2", "process.Process.getProductDetail", specCustHeaders);
            Q("#process_stockout_list").Xcall("attach2", "wms.stockout.Base.getSimpleByType", specCustHeaders);
            Q("#process_stockin_list").Xcall("attach2", "wms.stockin.Base.queryByType", specCustHeaders);
            Q("#process_log_list").Xcall("attach", "process.Process.getLog");
            // Runs the initial search before the spec inputs are disabled, so the first query uses
            // whatever the search bar holds at load time.
            OnClickSearch();
            // Called with the default false, so the spec no/name/code inputs start cleared and
            // disabled until a goods type is chosen.
            setEditStateByGoodsType();
        }

        protected override void OnUnload()
        {
            // Only the last error list stored in errorWin is closed here; lists opened without
            // storing the reference stay open.
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
                errorWin = null;
            }
        }


        //查询
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Collects every element with a qp attribute inside .flat_bar into the query
            // parameters, so adding a search field only needs a matching qp attribute in the view.
            var qparam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#process_list").DbPageBind("process.Process.query", qparam);

            // A new search leaves no row selected, so the note count of the previous selection is
            // cleared and the note grid is re-attached with no order bound.
            Q("#note_count").SetValue(string.Empty);  //清空备注数量
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
        }

        //新建
        [Click("#btn_new")]
        void OnNew()
        {
            DoModal<ProcessNewWindow, Dictionary<string, object>>(null, null, null);
        }


        [ClickTR("#process_list")]
        void OnSelectProcess()
        {
            // With no checked row, only the note count is cleared; the tabs keep whatever they
            // last showed.
            var tr = Q("#process_list > tr:checked");
            if (tr == null)
            {
                Q("#note_count").SetValue(string.Empty);
                return;
            }
            // Puts the selected row's flag into the flag selector, falling back to 0 when the row
            // has no flag_id data.
            Q("#process_flag").SetValue(tr.GetData("flag_id", 0));
            int processID = tr.RecId();
            int noteCount = tr.GetData("note_count", 0);
            // A count of 0 shows as blank rather than "0".
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty);

            // BindTab calls OnBindTab for the tab currently expanded, passing processID through,
            // so only the visible tab is queried.
            this.BindTab("#bottom_tabs", OnBindTab, processID);
        }


        [SelectChanged("[qp=is_product]")]
        [MouseClick(".more_search > popup")]
        void OnGoodsTypeChanged()
        {
            var cobGoodsType = Q("[qp=is_product]");
            object goodsType = cobGoodsType.GetValue();
            // The value -1 is treated as "no goods type chosen": for example, choosing type 1
            // enables the spec inputs, while going back to -1 clears and disables them.
            int type = goodsType.ToInteger();

            setEditStateByGoodsType(type != -1);
        }

        [MouseClick("[class=clear_search]")]
        void OnClickClearSearch()
        {
            // Resets the conditions first so that the goods-type check and the search both see the
            // cleared values.
            clearConditions();
            OnGoodsTypeChanged();
            OnClickSearch();
        }

        void setEditStateByGoodsType(bool isEnable = false)
        {
            // Only these three qp inputs depend on the goods type; an input missing from the view
            // is skipped.
            var enableEditNameList = new string[] { "spec_no", "spec_name", "spec_code" };

            enableEditNameList.ForEach(editName => {
                var editElement = Q(string.Format("[qp={0}]", editName));
                if (editElement == null)
                    return;

                if (isEnable)
                {
                    // Removes the disabled state and blanks the hint tooltip, since a goods type
                    // is now selected.
                    editElement.SetState(0, ElementState.STATE_DISABLED);
                    A("#select_type_tips").ForEach(tips => {
                        tips.SetAttr("title", string.Empty);
                    });
                    
                }
                else
                {
                    // Clears the value before disabling, so a spec filter typed earlier is not
                    // silently kept in the next query.
                    editElement.Clear();
                    editElement.SetState(ElementState.STATE_DISABLED, 0);
                    A("#select_type_tips").ForEach(tips => {
                        tips.SetAttr("title", "请先选择货品类型");
                    });
                    
                }               
            });
        }

        //当用户点了标签
        void OnBindTab(string name, Element el, int processID)
        {
            // Tab names must match the tab names in the view; an unknown name binds nothing.
            switch (name)
            {
                case "material":
                    Q("#material_list").DbBind2("process.Process.getMaterialDetail", specCustHeaders, processID);
                    // The header cell of the checked_cost column is rewritten after each bind,
                    // presumably because the bind rebuilds it, and gets a tooltip and a help icon.
                    var tmaterialTitle = Q("#material_list > tr[class='header'] > td[hf='checked_cost']");
                    tmaterialTitle.SetAttr("title", "生产单审核时的存货成本/计划成本");
                    tmaterialTitle.SetHtml("成本价"+"<img style='position: top left; width: 13px; height: 13px;' src='../../statistic/sta_sell/order_warning/help.png' />");
                    break;
                case "product":
                    Q("#product_list").DbBind2("process.Process.getProductDetail", specCustHeaders, processID);
                    var tproductTitle = Q("#product_list > tr[class='header'] > td[hf='checked_cost']");
                    tproductTitle.SetAttr("title", "生产单审核时的存货成本/计划成本");
                    tproductTitle.SetHtml("成本价" + "<img style='position: top left; width: 13px; height: 13px;' src='../../statistic/sta_sell/order_warning/help.png' />");
                    break;
                case "process_log":
                    // These three tabs query within el, the tab panel, while the material and
                    // product tabs query the whole window.
                    el.Q("#process_log_list").DbBind("process.Process.getLog", processID);
                    break;
                case "process_stockout":
                    el.Q("#process_stockout_list").DbBind("wms.stockout.Base.getSimpleByType", 5, processID);
                    break;
                case "process_stockin":
                    el.Q("#process_stockin_list").DbBind("wms.stockin.Process.queryByType", 5, 6, processID);
                    break;
                case "note_list":
                    // Uses the same order type 5 that OnAddNote passes when creating a note, so
                    // notes added there appear in this list.
                    el.Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 5, processID);
                    break;
            }
        }

        [Expanded("#bottom_tabs")]
        void OnChangeTabs()
        {
            // Re-running the selection handler binds the newly expanded tab for the currently
            // checked order.
            OnSelectProcess();
        }
        //添加备注
        [Click("#btn_add_note")]
        void OnAddNote()
        {
            var tr = Q("#process_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择生产单");
                return;
            }

            int processID = tr.RecId();

            var param = new NoteEditParams
            {
                Type = 5,
                OrderId = processID
            };

            // After OK, the dialog has written NoteCount back into param. The row's cached
            // note_count is updated so that reselecting the row shows the new count without a
            // re-query.
            if (DoModal<NoteEditWindow, NoteEditParams>(null, param) == IDOK)
            {
                Q(string.Format("#process_list > tr[rec_id={0}]", processID)).SetData("note_count", param.NoteCount);
                Q("#note_count").SetValue(param.NoteCount);
                Q("#note_list").DbRefresh();
            }
        }

        //修改备注
        [Click("#btn_chg_note")]
        [DblClickTR("#note_list >tr")]
        void OnModeifyNote()
        {
            Element tr = Q("#note_list > tr:checked");
            if (tr == null)
            {
                return;
            }
            // Only the note's own id and text are passed; type and order id are left unset because
            // an existing note is being edited.
            var param = new NoteEditParams
            {
                NoteRecId = tr.RecId(),
                Message = tr.Field("message").Text
            };
            if (DoModal<NoteEditWindow, NoteEditParams>(null, param) == IDOK)
            {
                Q("#note_list").DbRefresh();
            }
        }


        //递交
        [Command("#mnu_submit")]
        void OnClickSumbit()
        {
            BatchProcess("process.Process.submit", "确定递交选中的生产单吗？", "生产单递交失败原因");
        }

        [Click("#btn_check")]
        [Command("#mnu_check")]
        void OnClickOrderCheck()
        {
            BatchProcess("process.Process.check", "确定要审核选中的生产单吗？", "生产单审核失败原因");
        }

        void BatchProcess(string sql, string tip, string error)
        {
            // SelectedRowsId returns the ids of all checked rows, so a batch action can cover many
            // orders at once.
            var orderIdList = Q("#process_list").SelectedRowsId();
            if (orderIdList.Count == 0)
            {
                Alert("请选择生产单");
                return;
            }

            // An empty tip skips the confirmation; every caller here passes a non-empty tip.
            if (!string.IsNullOrEmpty(tip) && !Confirm(tip))
            {
                return;
            }

            //延长PUMP等待时间
            using (DB.Protect(
                true, DB.Cfg.Get("message_pump_delay_exec_time", 300000)
                ))
            {
                // The called procedure returns an IList of failed orders, each with order_no and
                // error fields; an empty list means every order succeeded. This call runs inside
                // the protected scope, whose wait time comes from message_pump_delay_exec_time
                // with a default of 300000.
                IList list = (IList)DB.Call(sql, orderIdList);
                //刷新
                this.RebindSelected("#process_list",
                    "process.Process.querySome", "process_id", orderIdList,
                    "process.Process.query"
                    );
                if (list.Count > 0)
                {
                    //打开错误列表
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = error,
                        Key = "order_id",
                        Head = new TupleList{ 
                        { "order_no", "生产单编号" },
                        { "error", "错误原因"  }},
                        Rows = list
                    });
                }
            } // 回退PUMP等待时间
        }



        [Click("#btn_flag")]
        void OnClickFlag()
        {
            // The flag dialog may add or change flags, so both the flag selector and the flag
            // submenu are reloaded after it closes.
            DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.PROCESS);
            Q("#process_flag").DbRefresh();
            Q("#mnu_chg_flag").Xcall("refresh", -2);
        }

        [SelectChanged("#process_flag")]
        [Command("#mnu_chg_flag > li")]
        void OnChgFlag(Element e)
        {
            // The handler has two triggers: the flag select (not an li) and a submenu li. For the
            // select, choosing an option marked unuse resets it to 0 and changes nothing.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0);
                return;
            }
            var orderIdList = Q("#process_list").SelectedRowsId();
            int orderCount = orderIdList.Count;

            if (orderCount == 0)
            {
                Alert("请选择要修改的订单");
                return;
            }
            if (!Confirm("确定要修改标记吗?"))
            {
                return;
            }
            // A submenu item carries its flag in its value attribute, with 0 as the fallback; the
            // select gives its current integer value.
            int newFlag = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
            DB.Exec("process.Process.changeFlag", orderIdList, newFlag);

            //更改列表状态旗帜
            Q("#process_flag").SetValue(newFlag);
            this.RebindSelected("#process_list",
               "process.Process.querySome", "process_id", orderIdList,
               "process.Process.query", true);
        }

        /// <summary>
        /// Works like BatchProcess but without the extended message-pump wait, and heads the result
        /// column "反馈消息" because the rows are feedback from the WMS calls.
        /// </summary>
        void WMSBatchProcess(string sql, string tip, string error)
        {
            var orderIdList = Q("#process_list").SelectedRowsId();
            if (orderIdList.Count == 0)
            {
                Alert("请选择生产单");
                return;
            }

            if (!string.IsNullOrEmpty(tip) && !Confirm(tip))
            {
                return;
            }

            IList list = (IList)DB.Call(sql, orderIdList);
            //刷新
            this.RebindSelected("#process_list",
                "process.Process.querySome", "process_id", orderIdList,
                "process.Process.query"
                );
            if (list.Count > 0)
            {
                //打开错误列表
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = error,
                    Key = "order_id",
                    Head = new TupleList{ 
                        { "order_no", "生产单编号" },
                        { "error", "反馈消息"  }},
                    Rows = list
                });
            }
        }

        [Click("#btn_producing")]
        [Command("#mnu_producing")]
        void OnClickProcessFinish()
        {
            var tr = Q("#process_list >tr:checked");
            if (tr == null)
            {
                Alert("请选择生产单");
                return;
            }
            int status = tr.GetData("status", 0);
            // Only statuses 45, 50 and 57 may open the producing dialog. The popup menu enables
            // #mnu_producing only for 45 and 50, so status 57 reaches the dialog only through the
            // button.
            if (status != 45
                && status != 50
                && status != 57)
            {
                Alert("生产单状态不正确");
                return;
            }
            int processID = tr.RecId();

            // The dialog gets just the order id; on OK, the row is re-queried and the tabs are
            // rebound so they show the new state.
            if (DoModal<ProcessProducingWindow, int>(null, processID) == IDOK)
            {
                RefreshSelectedProcess(processID);
                OnSelectProcess();
            }
        }

        [Click("#btn_export")]
        void OnClickExport()
        {
            if (DoModal("ExportProcessOutWindow") == IDOK)
            {
                return;
            }
        }

        /// <summary>
        /// Re-queries a single order by wrapping its id in a one-item list for querySome and binds
        /// the result onto the existing row with rec_id equal to that id.
        /// </summary>
        private void RefreshSelectedProcess(int processID)
        {
            List<int> processIdList = new List<int>();
            processIdList.Add(processID);

            var row = DB.Row("process.Process.querySome", processIdList);
            var tr = Q(string.Format("#process_list > tr[rec_id={0}]", processID));
            tr.Bind(row, "process_id", "process.Process.query");

        }

        [DblClickTR("#process_list")]
        void OnDoubleClickList()
        {
            // Reads the id of the row that was double-clicked and checked; ProcessNewWindow opens
            // in view mode because of bomID 0.
            var processID = Q("#process_list>tr:checked").RecId();
            var param = new Dictionary<string, object>
            {
                { "processID", processID },
                { "bomID", 0 }          //取为0时只显示单据信息
            };
            if (DoModal<ProcessNewWindow, Dictionary<string, object>>(null, param) == IDOK)
            {
                RefreshSelectedProcess(processID);
                OnSelectProcess();
            }
        }

        [UpdatePopupUI("#process_menu")]
        void OnInitPopupMenu(Element e)
        {
            // With no checked row, the menu items keep their previous states.
            var tr = Q("#process_list>tr:checked");
            if (tr != null)
            {
                int status = tr.GetData("status", 0).ToInteger();

                // ChangeState(condition, DISABLED) disables an item when the condition is true.
                // For example, status 30 enables check and edit, and status 20 enables submit and
                // cancel while check and edit are disabled.
                e.ForEach(el => el.ChangeState(status != 30, ElementState.STATE_DISABLED), "#mnu_check,#mnu_edit");

                e.ForEach(el =>
                {
                    // Uncheck and reserve-stock are enabled only for status 40 or 80.
                    el.ChangeState(status != 40 
                                    && status != 80, ElementState.STATE_DISABLED);
                }, "#mnu_uncheck,#mnu_reserve_stock");

                e.ForEach(el => el.ChangeState(status != 20, ElementState.STATE_DISABLED), "#mnu_submit");

                e.ForEach(el => el.ChangeState(status != 20, ElementState.STATE_DISABLED), "#mnu_cancel");

                e.ForEach(el => el.ChangeState(status != 10, ElementState.STATE_DISABLED), "#mnu_resume");

                // Producing and the stop command share the same rule: they are enabled for status
                // 45 or 50.
                e.ForEach(el => el.ChangeState(status != 45
                                                && status != 50, ElementState.STATE_DISABLED),
                                                "#mnu_producing");
                e.ForEach(el => el.ChangeState(status != 45
                                                && status != 50, ElementState.STATE_DISABLED),
                                               "#mnu_process_process_stop");
                // #mnu_process_stop, handled by OnProcessStopWait, is enabled only for status 60;
                // the release-stock and WMS items are not touched here.
                e.ForEach(el => el.ChangeState(status != 60, ElementState.STATE_DISABLED),
                                              "#mnu_process_stop");
            }
        }

        [Command("#mnu_cancel")]
        void OnProcessCancle()
        {
            BatchProcess("process.Process.cancel", "确定要取消选中的生产单吗？", "生产单取消失败原因");
        }

        [Command("#mnu_resume")]
        void OnProcessResume()
        {
            BatchProcess("process.Process.resume", "确定要恢复选中的生产单吗？", "生产单恢复失败原因");
        }

        [Command("#mnu_reserve_stock")]
        void OnProcessReserveStock()
        {
            BatchProcess("process.Process.reserveStock", "确定要锁定选中的生产单的库存吗？", "生产单锁定库存失败原因");
        }

        [Command("#mnu_release_stock")]
        void OnProcessReleaseStock()
        {
            BatchProcess("process.Process.releaseStock", "确定要解除锁定选中的生产单的库存吗？", "生产单解除锁定库存失败原因");
        }

        [Command("#mnu_uncheck")]
        [Click("#btn_uncheck")]
        void OnProcessUncheck()
        {
            BatchProcess("process.Process.uncheck", "确定要反审核选中的生产单吗？", "生产单反审核失败原因");
        }

        [Command("#mnu_process_process_stop")]
        [Click("#btn_process_stop")]
        void OnProcessStop()
        {
            BatchProcess("process.Process.stop", "确定要终止选中的生产单吗？", "生产单终止失败原因");
        }

        [Command("#mnu_deliver_process_out_order")]
        void OnPushOutOrderToWMS()
        {
            WMSBatchProcess("process.Process.pushOutOrderToWMS", "确定要向WMS推送生产出库单吗？", "生产单出库单推送反馈");
        }

        [Command("#mnu_cancel_process_out_order")]
        void OnCancelOutOrderFromWms()
        {
            WMSBatchProcess("process.Process.cancelOutOrderFromWMS", "确定要从WMS撤销生产出库单吗？", "生产单出库单撤销反馈");
        }

        [Command("#mnu_deliver_process_in_order")]
        void OnPushInOrderToWMS()
        {
            WMSBatchProcess("process.Process.pushInOrderToWMS", "确定要向WMS推送生产入库单吗？", "生产单出入单推送反馈");
        }

        [Command("#mnu_cancel_process_in_order")]
        void OnCancelInOrderFromWms()
        {
            WMSBatchProcess("process.Process.cancelInOrderFromWMS", "确定要从WMS撤销生产入库单吗？", "生产单入库单撤销反馈");
        }

        [Command("#mnu_deliver_process_order")]
        void OnPushOrderToWms()
        {
            WMSBatchProcess("process.Process.pushOrderToWMS", "确定要向WMS推送仓内加工单吗？", "仓内加工单推送反馈");
        }

        [Command("#mnu_cancel_process_order")]
        void OnCancelOrderFromWms()
        {
            WMSBatchProcess("process.Process.cancelOrderFromWMS", "确定要从WMS撤销仓内加工单吗？", "仓内加工单撤销反馈");
        }

        [Command("#mnu_edit")]
        void OnProcessEdit()
        {
            BatchProcess("process.Process.toEdit", "确定要返回编辑选中的生产单吗？", "生产单返回编辑失败原因");
        }

        [Command("#mnu_process_stop")]
        void OnProcessStopWait()
        {
            BatchProcess("process.Process.stopToWait", "确定要停止等待选中的生产单吗？", "生产单停止等待失败原因");
        }

        //打印
        [Click("#btn_print")]
        [MouseClick("#btn_print_more")]
        void OnClickPrint(Element btn)
        {
            var checkIds = Q("#process_list").SelectedRowsId();
            if (checkIds.Count == 0)
            {
                Alert("请选择要打印的生产单单");
                return;
            }

            int sortType = Q("#print_process_sort_type").IntegerValue;
            int goodsType = Q("#print_process_goods_type").IntegerValue;
            // The print callback ignores the template and extra arguments the helper passes in,
            // and uses the sort and goods-type options read before printing starts.
            Func<PrintTemplate, List<int>, object, IList> getPrintData =
                (template, orderIds, ext) =>
               (IList)DB.Call("process.Process.getPrintData", orderIds, sortType, goodsType);

            bool gridPrint = true;
            // Only the button matching #btn_print_pack_more turns off grid printing; every other
            // trigger prints as a grid.
            if (btn.Test("#btn_print_pack_more"))
            {
                gridPrint = false;
            }

            // The print log is written only when PrintHelper.Print returns true.
            if (PrintHelper.Print(this, "生产单", "goods_process", checkIds, getPrintData, gridPrint))
            {
                DB.Call("process.Process.setPrintLog", checkIds);
            }
        }

        [Command("#mnu_material_product_collect")]
        void OnClickMaterialProductCollect()
        {
            var checkIds = Q("#process_list").SelectedRowsId();
            if (checkIds.Count == 0)
            {
                Alert("请选择生产单");
                return;
            }
            DoModal<ExportMaterialProductCollectWindow, List<int>>(null, checkIds);
        }

        [Click("#btn_create_vir_allocation")]
        void OnCreateVirAllocation()
        {
            // Header rows are excluded explicitly, so only checked data rows are counted against
            // the 1 to 50 limit.
            var checked_list = Q("#process_list").A(":root > tr:not(.header):checked");
            if (checked_list.Count <= 0)
            {
                Alert("请选择生产单");
                return;
            }
            if (checked_list.Count > 50)
            {
                Alert("最多选择50条生产单");
                return;
            }
            List<int> refreshIdList = new List<int>();
            List<string> refreshNoList = new List<string>();
            string purchaseNos = string.Empty;
            checked_list.ForEach(o => {
                var processId = o.RecId();
                refreshIdList.Add(processId);
                refreshNoList.Add(o.Field("process_no").StringValue);

                // Builds a comma-separated preview of order numbers that stops growing once it
                // reaches 25 characters. With 11-character numbers, the lengths go 12, 24, 36, so
                // three numbers are kept.
                if (purchaseNos.Length < 25)
                    purchaseNos = purchaseNos + o.Field("process_no").StringValue + ",";
            });
            //判断是否可以生成策略
            var canCreateStrategy = (bool)DB.Call("setting.strategy.VirtualWarehouse.checkProcessOrderForVirtualWarehouseAllocation", refreshIdList);
            if (canCreateStrategy)
            {
                // A single order goes straight through; several orders need an extra confirmation.
                if (checked_list.Count > 1)
                {
                    if (!Confirm("是否要针对所选的多个单据创建虚拟仓库存分配策略？"))
                        return;
                }

            }
            else
            {
                Alert("只有审核后的单据才可以生成策略！");
                return;
            }

            //判断是否有非空仓
            var rs = (IList)DB.Call("setting.strategy.VirtualWarehouse.queryPurchaseInAllocation", refreshIdList, 0, 3, new ArrayList());
            if (rs.Count > 0)
            {
                // This error list is not stored in errorWin, so OnUnload does not close it.
                ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "生成失败原因",
                    Head = new TupleList {
                               { "order_no", "单据编号" },
                               { "error", "错误原因"  }
                        },
                    Rows = rs
                });
                return;
            }
            else
            {
                // The first row is always appended because the string starts empty, so a trailing
                // comma always exists. For "P1,P2," this removes the last comma, leaving "P1,P2".
                purchaseNos = purchaseNos.Remove(purchaseNos.LastIndexOf(","), 1);
                var param_ = new VirtualWarehouseAllocationParams();
                param_.purchaseOrderIds = refreshIdList;
                param_.purchaseNos = purchaseNos;
                param_.purchaseOrderNos = refreshNoList;
                param_.type = 3;
                if (DoModal<VirtualWarehouseAllocationStrategyWindow, VirtualWarehouseAllocationParams>(null, param_) == IDOK)
                {
                    Alert("创建成功");
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Shows the combined material and product details of the order ids passed in as args, and
    /// turns checked material rows into purchase orders, either through one chosen provider or
    /// grouped by each row's own provider.
    /// </summary>
    [Window(View = "goods/bom_process/material_product_collect_export.html", Title = "导出原料清单成品列表", Width = 1124, Height = 600)]
    class ExportMaterialProductCollectWindow : BaseWindow<List<int>>
    {
        /// <summary>
        /// Custom spec property names, loaded in OnLoad and shared by the attach2 calls and the
        /// collect queries.
        /// </summary>
        Dictionary<string, string> specCustHeaders = null;

        
        //错误提示窗口
        ErrorListWindow showlist;
        /// <summary>
        /// Holds the batch-purchase result list so OnUnload can close it along with this window.
        /// </summary>
        public ExportMaterialProductCollectWindow()
        {
            
        }

        protected override void OnLoad()
        {
            specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "prop");
            Q("#material_collect_list").Xcall("attach2", "process.Process.getMaterialDetail", specCustHeaders);
            Q("#product_collect_list").Xcall("attach2", "process.Process.getProductDetail", specCustHeaders);
            // Binds the initially expanded tab right away; later tab changes reach the same path
            // through the Expanded handler.
            OnChangeTabs();
        }
        protected override void OnUnload()
        {
            if (showlist != null)
            {
                showlist.EndDialog(1);
                showlist = null;
            }
        }

        [Expanded("#bottom_tabs")]
        void OnChangeTabs()
        {
            OnSelectProcess();
        }

        void OnSelectProcess()
        {
            // Passes the whole list of order ids from args, so each tab shows totals over all the
            // selected orders.
            this.BindTab("#bottom_tabs", OnBindTab, args);
        }

        void OnBindTab(string name, Element el, List<int> processID)
        {
            switch (name)
            {
                case "material":
                    // The collect procedures take the id list and return merged rows, unlike the
                    // single-order detail queries used in ProcessMgrWindow.
                    Q("#material_collect_list").DbBind2("process.Process.getMaterialDetailCollect", specCustHeaders, processID);
                    break;
                case "product":
                    Q("#product_collect_list").DbBind2("process.Process.getProductDetailCollect", specCustHeaders, processID);
                    break;
            }
        }

        [Command("#mnu_purchase_select")]
        void OnClickPurchase()
        {
            // Returns early when no row is selected.
            var tr = Q("#material_collect_list").SelectedRow();
            if (tr == null)
            {
                Alert("请选择要采购的货品");
                return;
            }

            int warehouseId = 0;
            int providerId = 0;
            //根据勾选的商品采购，供应商默认取明细里勾选的
            var select_list = A("#material_collect_list > tr:checked");
            // The default provider is the first checked row whose provider_id is above 0; when
            // there is none, providerId stays 0.
            foreach (var select_tr in select_list)
            {
                providerId = select_tr.GetData("provider_id", 0);
                if (providerId > 0)
                    break;
            }

            var param = new PurchaseAlarmParams
            {
                providerID = providerId,
                warehouseID = warehouseId, //将仓库名义上默认定为0
                warehouseIDs = string.Empty
            };

            // The dialog receives param itself, so after OK the provider and warehouse read from
            // param are whatever the dialog left in it.
            if (DoModal<PurchaseOrderSelectProviderWindow, PurchaseAlarmParams>(null, param) == IDOK)
            {
                Dictionary<int, decimal> specInfo = new Dictionary<int, decimal>();

                    // Sums plan_num per spec_id across the checked rows. For example, spec 7
                    // checked in two rows with 3 and 2 gives a single entry of 5.
                    ForEach(element =>
                    {
                        int specId = element.GetData("spec_id", 0);
                        var planNum = element.Field("plan_num").DecimalValue;
                        //计报警数量相同的合并
                        specInfo[specId] = planNum + specInfo.GetValue(specId, 0);
                    }, "#material_collect_list > tr:checked");

                    var paramNew = new PurchaseOrderParam
                    {
                        providerID = param.providerID,
                        warehouseID = param.warehouseID,
                        specInfo = specInfo
                    };
                    DoModal<PurchaseOrderNewWindow, PurchaseOrderParam>(null, paramNew);
            }
        }

        [Command("#mnu_purchase_batch")]
        void OnBtnBulkPurchase()
        {
            // Returns early when no row is selected.
            var tr = Q("#material_collect_list").SelectedRow();
            if (tr == null)
            {
                Alert("请选择要采购的货品");
                return;
            }
            if (!Confirm("本操作将根据选中的货品批量生成一个或多个采购单，是否继续？"))
            {
                return;
            }

            int warehouseId = 0;
            var wType = new SelectInput
            {
                Title = "选择仓库:",
                BindSQL = "setting.Warehouse.list",
                Value = warehouseId
            };
            // The warehouse picker writes the chosen id back into wType.Value; cancelling creates
            // no orders.
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { wType }) != IDOK)
            {
                return;
            }
            warehouseId = wType.Value;

            List<Dictionary<string, object>> specInfo = new List<Dictionary<string, object>>();
            // Rows with provider_id 0 are skipped. Rows are not merged by spec here, so each
            // checked row becomes its own entry, tagged with purchase_page MaterialCollect.
            ForEach(element =>
            {
                int specId = element.GetData("spec_id", 0);
                var enableNum = element.Field("plan_num").DecimalValue;
                int providerId = element.GetData("provider_id", 0);
                if (providerId != 0)
                {
                    specInfo.Add(new Dictionary<string, object> {
                            { "provider_id",  providerId},
                            { "spec_id",  specId},
                            { "num", enableNum},
                            { "purchase_page", "MaterialCollect" }});
                }
            }, "#material_collect_list > tr:checked");

            // The selection can be non-empty and still give nothing to send when every checked row
            // lacks a provider.
            if (specInfo.Count == 0)
            {
                Alert("请选择有供应商信息的单品进行采购单生成");
                return;
            }
            //根据paramInfo生成各供应商采购单，返回失败列表
            IList failedList = (IList)DB.Call("purchase.PurchaseAlarm.insertPurchase", warehouseId, specInfo);
            if (failedList.Count > 0)
            {
                showlist = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "批量生成采购单明细——结果展示",
                    Head = new TupleList{
                            { "purchase_no", "采购单编号" },
                            { "provider_name", "供应商名称"},
                            { "provider_no", "供应商编号" },
                            { "goods_type_count", "货品种类" },
                            { "goods_count", "货品总数" },
                            { "goods_fee", "货品总额" }},
                    Rows = failedList
                });
            }
        }
    }

    #region Goods Process Select

    /// <summary>
    /// A plain record of one production order's header values; it has no behaviour of its own.
    /// </summary>
    class GoodsProcessInfo
    {
        public int processId;       //主键ID
        public string processNo;    //工艺单编号
        public int warehouseId;     //仓库ID
        public string remark;       //备注
        public int versionId;       //版本号
        public int producerId;      //生产人ID
        public int goodsType;       //货品类型
        public int processType;     //生产单类型
    }
    /// <summary>
    /// Carries the filter for a production-order selection: the status values to match, a
    /// warehouse, optional order header data and the in/out range in inOutType.
    /// </summary>
    class GoodsProcessSelectParams
    {
        /// <summary>
        /// Holds several status values, so one selection can cover more than one status.
        /// </summary>
        public int[] status;        //用于查询的订单状态
        public int warehouseId;     //仓库ID
        public GoodsProcessInfo orderInfo;
        // 多重扩展参数
        public int inOutType = -1;  //出入库范围的订单才显示（0=入库，1=出库，-1=不限制）
    }
  

    #endregion
}
