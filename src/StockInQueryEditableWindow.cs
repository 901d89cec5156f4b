/*
 * Shared base for stock-in order query windows built around a "#stockin_order_list" table: batch
 * server calls over the checked orders, notes, flags, service cases, quality inspection, archiving
 * and search by imported order or logistics numbers. Batch calls that return error rows open an
 * ErrorListWindow held in errorWin; that window is hidden when a later check passes and is ended
 * when this window unloads. Check calls can loop: the error window's force button re-runs the same
 * procedure with its force argument true for the rows picked there, and that result goes back
 * through ShowCheckErrorList. After data changes, RefreshSelectedStockinOrder gets the affected
 * ids; its body here is empty, so any visible update depends on an override.
 */
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    /*===================================================================================================
     * 入库单查询可编辑窗口 基类
    ===================================================================================================*/
    abstract class StockInQueryEditableWindow : CommonPrintAbstractWindow
    {
        /// <summary>
        /// The error list window most recently opened by the batch methods; each new error display
        /// replaces the reference.
        /// </summary>
        protected ErrorListWindow errorWin;
        /*===================================================================================================
         * 获取打印数据(实现抽象函数)
        ===================================================================================================*/
        public override IList getPrintData(Element tempChild, string barcode) { return null; }

        /*===================================================================================================
         * 窗口关闭后
        ===================================================================================================*/
        protected override void OnUnload()
        {
            // Ends the error list dialog together with this window, so it is not left open after
            // its owner unloads.
            if (errorWin != null) errorWin.EndDialog(1);
        }

        /*===================================================================================================
         * 隐藏错误列表
        ===================================================================================================*/
        protected void HideErrorList()
        {
            if (this.errorWin != null)
                this.errorWin.Hide();
        }

        /// <summary>
        /// Runs one stored procedure over the checked orders. An empty or null tip skips the
        /// confirmation. The call is expected to return a list of error rows with order_id,
        /// order_no and error fields. Unlike the check path, a clean run does not hide an earlier
        /// error window.
        /// </summary>
        protected void BatchProcess(string sql, string tip, string title, bool refresh = true)
        {
            var ids = Q("#stockin_order_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择入库单");
                return;
            }
            if (!String.IsNullOrEmpty(tip))
            {
                if (!Confirm(tip)) return;
            }
            // A null or empty result means every order passed, and no window is opened.
            IList err = (IList)DB.Call(sql, ids);
            if (err != null && err.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = title,
                    Key = "order_id",
                    Head = new TupleList{
                        {"order_no", "入库单编号"},
                        {"error", "错误原因"},
                    },
                    Rows = err
                });
            }
            // Refresh runs even when errors were shown, so orders that did succeed show their new
            // state.
            if (refresh)
            {
                RefreshSelectedStockinOrder(ids);
            }
        }

        /// <summary>
        /// Check variant: the third call argument is false here and true only in
        /// ErrorListCheckHandle after the force button. When isCheckInspect is set, an extra true
        /// is appended. The success alert appears only when no error row comes back.
        /// </summary>
        protected void BatchProcessCheck(string sql, string tip, string title, bool canForce = true, bool refresh = true, bool isCheckInspect = false)
        {
            var ids = Q("#stockin_order_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择入库单");
                return;
            }
            if (!String.IsNullOrEmpty(tip))
            {
                if (!Confirm(tip)) return;
            }
            IList rows = null;
            // The call runs inside the DB.Protect scope, which the using block disposes before any
            // dialog is shown.
            using (DB.Protect(true, 180000))
            {
                if (isCheckInspect)
                {
                    rows = (IList)DB.Call(sql, ids, false, true);
                }
                else
                {
                    rows = (IList)DB.Call(sql, ids, false);
                }
            }
            // ShowCheckErrorList returns true exactly when it displayed errors, which suppresses
            // the success alert.
            if (ShowCheckErrorList(rows, ids, sql, title, canForce, refresh, isCheckInspect)) return;
            Alert("审核成功");
        }

        /// <summary>
        /// Expects a non-null rows list. An empty list hides any earlier error window, refreshes
        /// and returns false. Otherwise it opens an error window, with or without a force button,
        /// refreshes and returns true.
        /// </summary>
        protected bool ShowCheckErrorList(IList rows, List<int> ids, string sql, string title, bool canForce, bool refresh = true, bool isCheckInspect = false)
        {
            if (rows.Count == 0)
            {
                HideErrorList();
                if (refresh) RefreshSelectedStockinOrder(ids);
                return false;
            }

            // The force button's handler captures sql, title and the flags, so forcing calls the
            // same procedure the user started with.
            if (canForce)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = title,
                    Key = "order_id",
                    Head = new TupleList{
                        {"order_no", "入库单"},
                        {"error", "错误原因"},
                    },
                    Buttons = new TupleList
                {
                    {"btn_is_force", "强制审核"},
                },
                    Click = new Action<Window, string>((self, btn) => ErrorListCheckHandle(self, btn, sql, title, canForce, refresh, isCheckInspect)),
                    Rows = rows
                });
            }
            else
            {
                // Without force, the same error list is shown with no buttons and no click
                // handler.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = title,
                    Key = "order_id",
                    Head = new TupleList{
                        {"order_no", "入库单编号"},
                        {"error", "错误原因"},
                    },
                    Rows = rows
                });
            }
            // Refreshes even when errors are shown, so orders that passed in this run are updated.
            if (refresh) RefreshSelectedStockinOrder(ids);
            return true;
        }

        /// <summary>
        /// Click handler of the error window; any button other than btn_is_force is ignored.
        /// </summary>
        protected void ErrorListCheckHandle(Window self, string btnId, string sql, string title, bool canForce, bool refresh = true, bool isCheckInspect = false)
        {
            if (btnId != "btn_is_force")
                return;
            // Ids come from rows checked in the error window's own list (keyed by order_id), not
            // from the main order list.
            List<int> ids = self.Q("#error_list").SelectedRowsId(true);
            if (ids.Count == 0)
            {
                self.Alert("请选择入库单");
                return;
            }
            IList rows = null;
            if (isCheckInspect)
            {
                rows = (IList)DB.Call(sql, ids, true, true);
            }
            else
            {
                rows = (IList)DB.Call(sql, ids, true);

            }
            // The forced result goes through ShowCheckErrorList again. A clean run hides the error
            // window; remaining errors open a new one that can again offer force when canForce is
            // set.
            this.ShowCheckErrorList(rows, ids, sql, title, canForce, refresh);
        }

        /// <summary>
        /// Correction supports exactly one order. Zero and several checked rows both get the "no
        /// batch" alert, and a null result from the lookup returns silently.
        /// </summary>
        protected void OnCommonStockinCorrect()
        {
            var orders = Q("#stockin_order_list").Fields("#stockin_order_list>tr:checked", "stockout_id", new string[] { "warehouse_id" });
            if (orders == null) return;

            if (orders.Count != 1)
            {
                Alert("不支持批量操作");
                return;
            }

            // The value read from the stockout_id field is passed to the correction window under
            // the key stockin_id.
            var data = new Dictionary<string, object>{
                            {"stockin_id", orders[0]["stockout_id"]},
                            {"warehouse_id", orders[0]["warehouse_id"]},
                        };
            if (DoModal<StockinOrderCorrectionWindow, Dictionary<string, object>>(null, data) == IDOK)
            {
                Alert("入库纠错成功");
            }
        }

        /*===================================================================================================
         * 刷新选中的入库单
        ===================================================================================================*/
        public virtual void RefreshSelectedStockinOrder(List<int> ids, bool force = true)
        {

        }

        /*===================================================================================================
         * 添加便签
        ===================================================================================================*/
        [Click("#btn_add_note")]
        protected void OnAddNote()
        {
            // A null result is treated as no order checked; the note is attached to the order this
            // lookup yields.
            var orders = Q("#stockin_order_list > tr:checked");
            if (orders == null)
            {
                Alert("请选择入库单");
                return;
            }

            int stockinId = orders.RecId();
            var data = new NoteEditParams
            {
                Type = OrderTypeConst.WMS_STOCKIN,
                OrderId = stockinId
            };
            // NoteCount is read after IDOK, so the note dialog writes the new count back into
            // data. The order row, the count field and the note list are then updated without
            // reloading the order list.
            if (DoModal<NoteEditWindow, NoteEditParams>(null, data) == IDOK)
            {
                Q("#stockin_order_list > tr[rec_id=" + stockinId + "]").SetData("note_count", data.NoteCount, true);
                Q("#note_count").SetValue(data.NoteCount, true);
                Q("#note_list").DbRefresh();
            }
        }

        /*===================================================================================================
         * 修改便签
        ===================================================================================================*/
        [Click("#btn_chg_note")]
        [DblClickTR("#note_list > tr")]
        protected void OnModifyNote()
        {
            var note = Q("#note_list > tr:checked");
            if (note == null)
            {
                Alert("请选择便签");
                return;
            }

            // Editing sets only NoteRecId and Message, not Type or OrderId; double-clicking a note
            // row runs the same handler.
            var data = new NoteEditParams
            {
                NoteRecId = note.RecId(),
                Message = note.Field("message").Text
            };
            if (DoModal<NoteEditWindow, NoteEditParams>(null, data) == IDOK)
            {
                Q("#note_list").DbRefresh();
            }
        }

        /*===================================================================================================
         * 管理入库单标记
        ===================================================================================================*/
        [Click("#btn_flag")]
        protected void OnClickFlag()
        {
            // The flag dialog's result is ignored. Both the flag select and the flag menu are
            // reloaded afterwards, since flags may have been added or removed.
            DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.STOCKIN);
            Q("#stockin_flag").DbRefresh();
            // 重新加载标记菜单
            Q("#mnu_chg_flag").Xcall("refresh", -2);
        }

        /*===================================================================================================
         * 改变标记
        ===================================================================================================*/
        [SelectChanged("#stockin_flag")]
        [Command("#mnu_chg_flag > li")]
        protected void OnChgFlag(Element e)
        {
            // Handles two sources: a "li" item of the flag menu, or a change of the #stockin_flag
            // select. Only the select takes the unuse check.
            if (e.TagName != "li")
            {
                // 如果还原的标记被删除了，则只记录
                if (e.Q("option:checked").AttrExists("unuse"))
                {
                    e.SetValue(0);
                    return;
                }
            }


            // The flag is applied to every checked order, not just the first.
            var ids = Q("#stockin_order_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择要修改的订单");
                return;
            }
            if (!Confirm("确定要修改标记吗?")) return;

            // The flag id comes from the li's value attribute, or from the select's integer value.
            // For example, a menu item with value="5" sets flag 5 on all checked ids.
            int flagId = e.TagName == "li" ? e.AttrInt("value") : e.IntegerValue;
            // No error list is shown for flag changes; the result of the call is not used.
            DB.Call("wms.stockin.Base.changeFlag", ids, flagId);

            RefreshSelectedStockinOrder(ids);
        }

        /*===================================================================================================
         * 新建问题件
        ===================================================================================================*/
        [Command("#mnu_new_servicecase")]
        void OnCommandNewServiceCase()
        {
            // A service case is created for one order only.
            var orders = Q("#stockin_order_list > tr:checked");

            if (orders == null)
            {
                Alert("请选择入库单！");
                return;
            }

            TaskParams args = new TaskParams();
            args.orderType = OrderTypeConst.WMS_STOCKIN;
            args.orderID = orders.RecId();
            args.orderNO = orders.Field("stockin_no").StringValue;
            args.warehouseID = orders.GetData("warehouse_id", 0);
            args.objectId = orders.GetData("logistics_id", 0);
            // When the row has no logistics_id, GetData yields 0, and the name is left empty
            // without reading the logistics_name field.
            args.objectName = args.objectId == 0 ? string.Empty : orders.Field("logistics_name").StringValue;
            args.objectType = ObjectTypeConst.LOGISTICS;
            DoModal<NewServiceCaseWindow, TaskParams>(null, args);
        }

        /*===================================================================================================
         * 归类入库单
        ===================================================================================================*/
        [Command("#mnu_collect_order")]
        void OnCollectOrder()
        {
            // Unlike the single-row handlers, every checked row is collected by its RecId.
            List<Element> orders = A("#stockin_order_list > tr:checked");

            if (orders.Count == 0)
            {
                Alert("请选择入库单！");
                return;
            }

            List<int> stockIns = new List<int>();
            for (int i = 0; i < orders.Count; i++)
            {
                stockIns.Add(orders[i].RecId());
            }

            // The dialog result is ignored, and the list is not refreshed afterwards.
            DoModal<StockinCollectSelectedWindow, List<int>>(null, stockIns);
        }

        /*===================================================================================================
         * 入库往来单 质检
        ===================================================================================================*/
        [Command("#mnu_stockin_inspect")]
        void OnCommandInspect()
        {
            var element = Q("#stockin_order_list > tr:checked");
            if (element == null)
            {
                Alert("请选择入库单！");
                return;
            }

            StockInOrderSelectParams args = new StockInOrderSelectParams();
            args.stockInId = element.RecId();
            args.stockInNo = element.Field("stockin_no").StringValue;
            args.WarehouseId = element.GetData("warehouse_id", 0);
            // On IDOK only the inspected order is refreshed, as a one-element id list.
            if (DoModal<StockinQualityInspectWindow, StockInOrderSelectParams>(null, args) == IDOK)
            {
                var ids = new List<int>();
                ids.Add(args.stockInId);
                RefreshSelectedStockinOrder(ids);
            }
        }

        // 点击 显示图片
        [Click("#show_pic")]
        private void OnClickTarget(Element e)
        {
            // Stores the checkbox state in the refundstockin_goodspic_show config key. Pictures
            // are hidden by setting nopic on the body and shown by removing it.
            bool isShow = e.BoolValue;
            LDB.Cfg["refundstockin_goodspic_show"] = isShow;
            if (!isShow)
            {
                Q("body").SetAttr("nopic", true, true);
            }
            else
            {
                Q("body").RemoveAttr("nopic", true);
            }
        }

        /*===================================================================================================
         * 入库单导入
        ===================================================================================================*/
        [MouseClick("#btn_search_jit_refund_stockin_no,#btn_search_other_stockin_no,#btn_search_process_stockin_no,#btn_search_purchase_stockin_no,#btn_search_refund_stockin_no,#btn_search_transfer_stockin_no,#btn_search_refund_logistics_no,#btn_search_other_logistics_no")]
        void OnClickSearchByTid(Element e)
        {
            // Maps the clicked button to a query procedure, an id_type and a column label. id_type
            // stays "0" except for the other and refund searches: "1" for stock-in numbers, "2"
            // for logistics numbers, which also relabel the column. For example,
            // btn_search_refund_logistics_no gives Refund.query with id_type "2" and the label
            // 物流单号. Transfer reads its status from a different field and sends it under
            // stockin_status.
            string columnName = "入库单号";
            string id = e.Attr("id");

            string sql = string.Empty;
            string status = Q("[qp='status']").StringValue;
            string statusKey = "status";
            string idType = "0";
            if (id == "btn_search_jit_refund_stockin_no")
            {
                sql = "wms.stockin.JitRefund.query";
            }
            else if (id == "btn_search_other_stockin_no" || id == "btn_search_other_logistics_no")
            {
                if (id == "btn_search_other_stockin_no")
                {
                    idType = "1";
                }
                else
                {
                    idType = "2";
                    columnName = "物流单号";
                }
                sql = "wms.stockin.Other.query";
            }
            else if (id == "btn_search_process_stockin_no")
            {
                sql = "wms.stockin.Process.query";
            }
            else if (id == "btn_search_purchase_stockin_no")
            {
                sql = "wms.stockin.Purchase.query";
            }
            else if (id == "btn_search_refund_stockin_no" || id == "btn_search_refund_logistics_no")
            {
                if (id == "btn_search_refund_stockin_no")
                {
                    idType = "1";
                }
                else
                {
                    idType = "2";
                    columnName = "物流单号";
                }
                sql = "wms.stockin.Refund.query";
            }
            else if (id == "btn_search_transfer_stockin_no")
            {
                status = Q("[qp='stockin_status']").StringValue;
                statusKey = "stockin_status";
                sql = "wms.stockin.Transfer.query";
            }

            ExcelColumnImportParams args = new ExcelColumnImportParams();
            args.Title = "导入" + columnName;
            args.ColumnName = columnName;
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, args) == IDOK)
            {
                // At most 100 values, each up to 40 characters, are accepted. For example, 101
                // pasted numbers stop with an alert and no query runs.
                if (args.ColumnData.Length > 100)
                {
                    Alert("查询数量不能大于100");
                    return;
                }
                foreach (var item in args.ColumnData)
                {
                    if (item.Length > 40)
                    {
                        Alert(columnName + "过长，请检查分隔符是否正确。");
                        return;
                    }
                }
                //审核状态 -1 全部   -2 已审核
                if ("-2".Equals(status)) { status = string.Join(",", new int[] { 20, 30 }); }
                else if ("-1".Equals(status)) { status = string.Empty; }
                // The mapped status is sent under statusKey together with id_type, and the
                // imported numbers go as a separate argument. A "-2" selection, for example, is
                // sent as "20,30".
                Q("#stockin_order_list").DbPageBind(sql, new Dictionary<string, object> { { statusKey, status }, { "id_type", idType } }, args.ColumnData);
            }
        }

        /*===================================================================================================
        * 批量归档入库单
       ===================================================================================================*/
        [Command("#mnu_stockin_file")]
        void OnStockinFile()
        {
            // BatchProcess already calls RefreshSelectedStockinOrder; the whole list is then
            // re-queried as well.
            BatchProcess("wms.stockin.HisStockin.batchFileStockIn", "确定归档所选中的记录？", "归档失败订单列表");
            Q("#stockin_order_list").DbRefresh();
        }
    }
}
