/*
 * Manages JIT refund orders. A paged list sits on top, and the tabs below are bound to the checked
 * row. Batch actions (archive, check, push to or revert from WMS, change warehouse, cancel,
 * deliver, undo cancel, reject) send the selected record ids to a named server procedure. Each
 * action gets back a list of failed rows, shows them in an ErrorListWindow held in errorWin, and
 * otherwise alerts success. The list is refreshed after each call, and the popup menu enables
 * actions by the checked row's status.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Control;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "sales/jit/jit_refund_mgr.html",
        Title = "唯品会退换管理", Width = 1024, Height = 768,
        Style = Style.WS_BORDER | Style.WS_THICKFRAME)]
    // JIT退换管理窗体
    internal class JitRefundMgrWindow : BaseWindow<object>
    {
        /// <summary>
        /// Holds the last error list opened by any batch action. Each new failure replaces the
        /// reference, so OnUnload closes only the most recent one.
        /// </summary>
        private ErrorListWindow errorWin;
        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }
        protected override void OnLoad()
        {
            // Pairs each list or tab element with the procedure name it is bound with; the same
            // names are used when OnClickSearch and OnBindTab bind data.
            this.BindAttach(new Dictionary<string, string> {
                {"#refund_list","sales.jit.JitRefund.queryRefundList"},
                {"#refund_detail_list","sales.jit.JitRefund.getRefundDetailByJitRefundNo"},
                {"#jit_refund_box_detail","sales.jit.JitRefund.getBoxDetailByJitRefundNo"},
                {"#jit_refund_log", "sales.jit.JitRefund.getRefundOrderLog"}
            });
            this.OnClickSearch(); // 查询条件
        }

        /// <summary>
        /// 查询按钮事件
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> obj = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#refund_list").DbPageBind("sales.jit.JitRefund.queryRefundList", obj);
        }

        /// <summary>
        /// 归档事件
        /// </summary>
        [Command("#mnu_file")]
        private void OnFile()
        {
            // The ids come from the selected rows of the main list; an empty selection stops here,
            // before the confirm prompt.
            List<int> jitRefundNoList = Q("#refund_list").SelectedRowsId(false);
            int count = jitRefundNoList.Count;
            if (count == 0)
            {
                Alert("请选择jit退换单");
                return;
            }

            if (!Confirm("确定归档？"))
                return;

            // The archive call and the display of its result run inside the DB.Protect block; the
            // list refresh comes after the block has been disposed.
            using (DB.Protect(true, 300000))
            {
                // The procedure returns the failed rows, each giving order_no and error for the
                // two columns below; an empty result is reported as success.
                IList a = (IList)DB.Call("sales.jit.HisJitPo.batchJitRefundFile", jitRefundNoList);

                if (a.Count != 0)
                {
                    this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "归档失败列表",
                        Key = "order_id",
                        Head = new CommonUtil.TupleList
                        {
                            {"order_no", "退换单号"},
                            {"error", "错误原因"}
                        },
                        Rows = a
                    });
                }
                else
                {
                    Alert("归档成功！");
                }
            }
            // The refresh runs whether or not any rows failed.
            Q("#refund_list").DbRefresh();
        }

        /// <summary>
        /// 左边点击退货单列表响应
        /// </summary>
        /// <param name="tr"></param>
        [ClickTR("#refund_list>tr:not(.header)")]
        private void OnClickRefundList(Element tr)
        {
            // A null row comes from OnSwitchBottomTabs, and the checked row is looked up instead;
            // with no row checked, the tabs are left as they are.
            if (tr == null)
            {
                tr = Q("#refund_list > tr:checked");
            }
            if (tr == null)
            {
                return;
            }
            string jit_refund_no = tr.GetData("jit_refund_no", string.Empty);
            // BindTab calls OnBindTab with the row's record id and its platform refund number;
            // different tabs are keyed by different values from these two.
            this.BindTab("#bottom_tabs", this.OnBindTab, tr.RecId(), jit_refund_no);
        }

        /// <summary>
        /// 切换到"订单明细页签"的响应
        /// </summary>
        [Expanded("#bottom_tabs")]
        private void OnSwitchBottomTabs()
        {
            // Passing null makes OnClickRefundList use the checked row, so switching tabs re-binds
            // from the current selection.
            this.OnClickRefundList(null);
        }

        /// <summary>
        /// 绑定退换单明细
        /// </summary> 
        private void OnBindTab(string name, Element el, int recId, string jitRefundNo)
        {
            // name is the tab id. The log tab is keyed by record id, while the detail and box tabs
            // use the refund number, and only the detail list is paged. An unrecognised name binds
            // nothing.
            switch (name)
            {
                case "refund_detail_list":
                    el.Q("#refund_detail_list").DbPageBind("sales.jit.JitRefund.getRefundDetailByJitRefundNo", jitRefundNo);
                    break;
                case "jit_refund_log":
                    el.Q("#jit_refund_log").DbBind("sales.jit.JitRefund.getRefundOrderLog", recId);
                    break;
                case "jit_refund_box_detail":
                    el.Q("#jit_refund_box_detail").DbBind("sales.jit.JitRefund.getBoxDetailByJitRefundNo", jitRefundNo);
                    break;
            }
        }

        /// <summary>
        /// 审核退货单
        /// </summary>
        [Click("#btn_refund_check"),Command("#mnu_refund_check")]
        private void OnClickCheckRefund()
        {
            Element jitList = Q("#refund_list");
            List<int> jitRefundNos = jitList.SelectedRowsId(false);
            // The selected ids go straight to the check procedure with no prompt. The refresh runs
            // before the result is shown, so the list behind the error window already shows the
            // new states.
            IList a = (IList)DB.Call("sales.jit.JitRefund.checkRefundOrder", jitRefundNos);
            jitList.DbRefresh();

            if (a.Count != 0)
            {
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "审核失败列表",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList
                    {
                        { "order_no", "退货单号" }, { "error", "错误原因" }
                    },
                    Rows = a
                });
            }
            else
            {
                Alert("审核成功！");
            }
        }

        /// <summary>
        /// 推送到WMS
        /// </summary>
        [Command("#mnu_push_wms")]
        private void OnClickPushWms()
        {
            // BatchProcess adds the empty-selection check and the confirm prompt; the third
            // argument becomes the title of the error window.
            this.BatchProcess("sales.jit.JitRefund.pushToWms", "确定推送到WMS吗？", "推送WMS失败的原因 :");
        }

        /// <summary>
        /// 从WMS撤回
        /// </summary>
        [Command("#mnu_cancel_wms")]
        private void OnClickCancelWms()
        {
            this.BatchProcess("sales.jit.JitRefund.revertFromWms", "确定从WMS撤回吗？", "从WMS撤回失败原因 :");
        }

        /// <summary>
        /// A shared batch runner. sql is the procedure name, tip is an optional confirm prompt
        /// (null or empty skips the prompt), and error is the title of the failure list. It returns
        /// true only when rows were selected, the user confirmed, and the procedure returned no
        /// failed rows. It shows no success alert, and the callers here ignore its result.
        /// </summary>
        private bool BatchProcess(string sql, string tip, string error)
        {
            Element jitList = Q("#refund_list");
            List<int> jitRefundNos = jitList.SelectedRowsId(false);

            if (jitRefundNos.Count == 0)
            {
                Alert("请选择退货单！");
                return false;
            }
            if (!string.IsNullOrEmpty(tip))
            {
                if (!Confirm(tip))
                {
                    return false;
                }
            }
            IList a = (IList)DB.Call(sql, jitRefundNos);
            jitList.DbRefresh();

            if (a.Count > 0)
            {
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = error,
                    Key = "order_id",
                    Head = new CommonUtil.TupleList
                    {
                        { "order_no", "退货单号" }, { "error", "错误原因" }
                    },
                    Rows = a
                });
                return false;
            }
            return true;
        }

        /// <summary>
        /// 导出明细数据
        /// </summary>
        [Click("#btn_detail_export")]
        private void OnClickExportDetail()
        {
            // Opens the export window modally; that window runs its own search on load and does
            // not use this window's selection.
            this.DoModal<JitRefundDetailWindow, bool>();
        }

        /// <summary>
        /// 下载订单
        /// </summary>
        [Click("#btn_download")]
        private void OnClickDownLoad()
        {
            // The download dialog fills this empty dictionary. When it returns 1, the same
            // instance holds shop_id, warehouse_id, jit_refund_no, begin_time and out_time_start
            // for the download call.
            var args = new Dictionary<string, object>();
            int cloneId = this.DoModal<JitRefundDownloadWindow, Dictionary<string, object>>(null, args);
            if (cloneId ==1)
            {
                // The download, the success alert and the refresh all run inside DB.Protect; the
                // alert follows directly after the call.
                using (DB.Protect(true, 180000))
                {
                    DB.Call("sales.jit.JitRefund.downloadRefundByJitNo", args);
                    this.Alert("下载成功");
                    this.Q("#refund_list").DbRefresh();
                }
            }
        }

        /// <summary>
        /// 退货单修改收货仓库
        /// </summary>
        [Command("#mnu_chg_warehouse li")]
        private void ChangeWarehouse(Element e)
        {
            Element jitList = Q("#refund_list");
            List<int> jitRefundNos = jitList.SelectedRowsId(false);
            // The handler receives the clicked element. For an li item the warehouse id is read
            // from its value attribute, giving 0 if the attribute is missing; for any other
            // element it is the element's integer value.
            int warehouseId = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;

            // The warehouse id is passed first, then the selected ids; any returned rows are
            // failures shown below.
            IList a = (IList)DB.Call("sales.jit.JitRefund.changeRefundStockInWarehouse", warehouseId, jitRefundNos);
            jitList.DbRefresh();

            if (a.Count != 0)
            {
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "修改仓库失败列表",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList
                    {
                        { "order_no", "退货单号" }, { "error", "错误原因" }
                    },
                    Rows = a
                });
            }
            else
            {
                Alert("修改仓库成功！");
            }
        }

        /// <summary>
        /// 退货单取消
        /// </summary>
        [Command("#mnu_refund_cancle")]
        private void CancelJitRefund()
        {
            Element jitList = Q("#refund_list");
            List<int> jitRefundNos = jitList.SelectedRowsId(false);

            // The count in the prompt comes from the same list that is sent to the procedure; with
            // 2 rows selected, the prompt asks about 2 refunds.
            if (!Confirm("确定取消选中的" + jitRefundNos.Count + "个退货单吗？"))
            {
                return;
            }
            IList a = (IList)DB.Call("sales.jit.JitRefund.cancelJitRefund", jitRefundNos);
            jitList.DbRefresh();

            if (a.Count != 0)
            {
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "取消失败列表",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList
                    {
                        { "order_no", "退货单号" }, { "error", "错误原因" }
                    },
                    Rows = a
                });
            }
            else
            {
                Alert("取消成功！");
            }

        }

        /// <summary>
        /// 退货单递交
        /// </summary>
        [Command("#mnu_refund_deliver")]
        private void OnClickDeliver()
        {
            Element jitList = Q("#refund_list");
            List<int> jitRefundNos = jitList.SelectedRowsId(false);
            IList a;
            // Only the delivery call sits inside DB.Protect, here with false as its first
            // argument. The refresh and the result display come after the block, which is why a is
            // declared outside it.
            using (DB.Protect(false, 300000))
            {
                a = (IList)DB.Call("sales.jit.JitRefund.deliveryRefundOrder", jitRefundNos);
            }
            jitList.DbRefresh();

            if (a.Count != 0)
            {
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "递交失败列表",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList
                    {
                        { "order_no", "退货单号" }, { "error", "错误原因" }
                    },
                    Rows = a
                });
            }
            else
            {
                Alert("递交成功！");
            }
        }
        /// <summary>
        /// 退货单撤销取消
        /// </summary>
        [Command("#mnu_refund_undo_cancel")]
        private void OnUndoCancel()
        {
            Element jitList = Q("#refund_list");
            List<int> jitRefundNos = jitList.SelectedRowsId(false);

            // As with cancel, the prompt shows the number of selected ids that will be sent.
            if (!Confirm("确定撤销选中的" + jitRefundNos.Count + "个退货单的取消操作吗？"))
            {
                return;
            }
            IList a = (IList)DB.Call("sales.jit.JitRefund.undoCancelJitRefund", jitRefundNos);
            jitList.DbRefresh();

            if (a.Count != 0)
            {
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "撤销取消失败列表",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList
                    {
                        { "order_no", "退货单号" }, { "error", "错误原因" }
                    },
                    Rows = a
                });
            }
            else
            {
                Alert("撤销取消成功！");
            }
        }
        /// <summary>
        /// 退货单驳回
        /// </summary>
        [Command("#mnu_refund_back")]
        private void OnRevertCheck()
        {
            Element mod = Q("#refund_list");
            List<int> jitRefundNos = mod.SelectedRowsId(false);

            // The confirm prompt comes before any call, and declining leaves the list untouched.
            if (!Confirm("确定驳回选中的" + jitRefundNos.Count + "个退货单吗？"))
            {
                return;
            }
            IList a = (IList)DB.Call("sales.jit.JitRefund.revertJitRefund", jitRefundNos);
            mod.DbRefresh();

            if (a.Count != 0)
            {
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "驳回失败列表",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList
                    {
                        { "order_no", "退货单号" }, { "error", "错误原因" }
                    },
                    Rows = a
                });
            }
            else
            {
                Alert("驳回成功！");
            }
        }



        /// <summary>
        /// 批量搜索按钮事件
        /// </summary>
        [MouseClick("#btn_search_by_jit_refund_no,#btn_search_by_wms_code")]
        private void OnClickBatchSearch(Element e)
        {
            // The clicked button's id selects the import type and the column label: 1 for platform
            // refund numbers, 2 for WMS codes. Any other id leaves the type at 0 and the label
            // empty.
            string id = e.Attr("id");
            int importNoType = 0;
            string columnName = string.Empty;
            if ("btn_search_by_jit_refund_no".Equals(id))
            {
                importNoType = 1;
                columnName = "平台退货单号";
            }
            else if ("btn_search_by_wms_code".Equals(id))
            {
                importNoType = 2;
                columnName = "WMS业务单号";
            }


            // These are the limits passed to the import dialog: up to 1000 rows of 39 characters
            // each. The imported values come back in args.ColumnData.
            ExcelColumnImportParams args = new ExcelColumnImportParams()
            {
                Title = "导入" + columnName,
                ColumnName = columnName,
                MaxCharCount = 39,
                MaxRowCount = 1000,
            };
            int ret = this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, args);
            if (ret == 1)
            {
                Dictionary<string, object> param = new Dictionary<string, object>();
                param.Add("import_no_type", importNoType);
                // The batch search replaces the query bar filters: only import_no_type is sent,
                // with the imported values passed as a further argument.
                Q("#refund_list").DbPageBind("sales.jit.JitRefund.queryRefundList", param, args.ColumnData);
            }
        }

        /// <summary>
        /// 点击时间，popup菜单的可用状态
        /// </summary>
        /// <param name="e"></param>
        [UpdatePopupUI("#refund_menu")]
        private void OnInitPopupMenu(Element e)
        {
            // Menu states depend only on the checked row's status; with no row checked, the items
            // keep whatever state they had.
            Element tr = Q("#refund_list >tr:checked");
            if (tr != null)
            {
                // In each ChangeState call, the first argument says whether the matched items get
                // the disabled state. For example, status 33 leaves reject and push to WMS
                // enabled, while deliver, check, cancel, undo cancel, stop wait and WMS revert are
                // disabled.
                int status = tr.GetData("status", 0);

                //（待接收）
                e.ForEach(el => el.ChangeState(status != 10, ElementState.STATE_DISABLED, true), "#mnu_refund_deliver");

                //（已审核，已同步WMS）
                e.ForEach(el => el.ChangeState(status != 30 && status != 33, ElementState.STATE_DISABLED, true), "#mnu_refund_back");

                //审核(待审核)
                e.ForEach(el => el.ChangeState(status != 25, ElementState.STATE_DISABLED, true), "#mnu_refund_check");

                //取消(已同步WMS的不能重复取消，已取消的也不能再次取消)
                e.ForEach(el => el.ChangeState(status >= 30 || status == 5, ElementState.STATE_DISABLED, true), "#mnu_refund_cancle,#mnu_chg_warehouse_li");

                // 撤销取消
                e.ForEach(el => el.ChangeState(status != 5, ElementState.STATE_DISABLED, true), "#mnu_refund_undo_cancel");

                // 停止等待
                e.ForEach(el => el.ChangeState(status != 40, ElementState.STATE_DISABLED, true), "#mnu_refund_stop_wait");
                
                // 推送到WMS
                e.ForEach(el => el.ChangeState(status != 33, ElementState.STATE_DISABLED, true), "#mnu_push_wms");

                // 从WMS撤回
                e.ForEach(el => el.ChangeState(status != 35 && status != 30, ElementState.STATE_DISABLED, true), "#mnu_cancel_wms");

            }
        }
    }
}
