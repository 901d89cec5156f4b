/*
 * Lets the user assign batch numbers to goods lines of the trades whose ids are the window
 * argument. On load, the goods table and the warehouse batch stock table are bound from database
 * calls keyed by those ids. Clicking a goods row highlights the matching batch row.
 * Double-clicking a batch row copies its batch code onto the goods row with the same spec number
 * and flags that row as changed. Saving sends only the changed rows, with the trade ids, in one
 * call, then either lists per-order failures in a child window or closes with IDOK.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using System;
using System.Collections.Generic;
using System.Collections;
namespace LorreZo.Control
{
    [Window(View = "sales/trade_check/trade_add_batch_no.html",
        Title = "指定批次", Style = Style.WS_DLGFRAME, Width = 1200, Height = 700)]
    class TradeAddBatchNoWindow : BaseWindow<List<int>>
    {
        /// <summary>
        /// Kept so OnUnload can close the failure list when this dialog goes away.
        /// </summary>
        private ErrorListWindow errorWin;
        #region 窗口初始化
        public TradeAddBatchNoWindow()
            : base()
        {

        }

        protected override void OnUnload()
        {
            if (this.errorWin != null)
                this.errorWin.EndDialog(IDOK);
        }
        protected override void OnLoad()
        {
            Q("#spec_list").DbBind("sales.TradeCheck.queryTotalSpec", this.args);

            // Only the batch query is guarded. The goods table is bound outside the try, so a
            // failure there is not caught here.
            try
            {
                Q("#batch_list").DbBind("sales.TradeCheck.queryStockByWms", this.args);
            }
            catch (System.Exception e)
            {
                //将列加到表头上，这样可以进行批次的排序
                Q("#batch_list").Xcall("attach", "sales.TradeCheck.queryStockByWms");
                this.Alert(e.Message);
            }

        }
        #endregion
        #region 单击批次列表里面的记录行，需要将此条记录框的批次复制给选中记录框
        [DblClickTR("#batch_list > tr")]
        private void OnClickBatchTr(Element e)
        {
            // Reads the checked, visible batch row rather than using e, so a double-click that did
            // not leave a row checked reports an invalid selection.
            var tr = Q("#batch_list > tr:checked:not([hidden])");
            if (tr == null)
            {
                this.Alert("选择批次无效，请重新选择!");
                return;
            }
            var item_code = tr.GetData("item_code", string.Empty);
            // Batch rows carry item_code and goods rows carry spec_no, and the pairing relies on
            // these being equal. For example, a batch row with item_code A01 targets the goods row
            // whose data-spec_no is A01.
            var element = Q("#spec_list > tr[data-spec_no='" + item_code + "']");

            // Selection moves to the goods row even if the batch code turns out empty. When no
            // goods row matches, nothing is selected and nothing is copied.
            this.listViewItemSetChecked(element);

            if (element != null)  //#spec_list表格对应的记录行上设置批次
            {
                var batch_code = tr.Field("batch_code").StringValue;
                if (string.IsNullOrEmpty(batch_code))
                {
                    return;
                }
                element.Field("batch_no").SetValue(batch_code);
                // OnClickSave selects rows by this changed attribute, so a row not marked here is
                // not submitted.
                element.SetAttr("changed");
            }
        }
        #endregion



        #region 删除批次

        /// <summary>
        /// Shared by the delete button and by double-clicking a goods row. Both act on the
        /// currently checked row rather than on e.
        /// </summary>
        [Click("#btn_delete")]
        [DblClickTR("#spec_list > tr")]
        private void OnDbClickSpecTr(Element e)
        {          
            var updateTr = Q("#spec_list > tr:checked:not([hidden])");
            if (updateTr == null)
            {
                this.Alert("选择货品无效，请重新选择!");
                return;
            }
            var batch_no = updateTr.Field("batch_no").StringValue;
            if (string.IsNullOrEmpty(batch_no))
            {
                // Rows without a batch number are skipped without prompting.
                return;
            }
            if (!this.Confirm("删除批次号？"))
                return;
            // Clearing stores an empty batch and marks the row changed, so the next save sends
            // this row with an empty batch_no.
            updateTr.Field("batch_no").SetValue(string.Empty);
            updateTr.SetAttr("changed");
        }
        #endregion

        #region 单击货品（仓库库存）列表里面的记录行

        [ClickTR("#spec_list > tr")]
        private void OnClickSpecTr(Element e)
        {
            var tr = Q("#spec_list > tr:checked:not([hidden])");
            if (tr == null)
            {
                this.Alert("选择货品无效，请重新选择!");
                return;
            }
            var item_code = tr.GetData("spec_no", string.Empty);
            var element = Q("#batch_list > tr[data-item_code='" + item_code + "']");
            this.listViewItemSetChecked(element);

        }
        #endregion

        #region 控制表格行的选中状态
        /// <summary>
        /// Unselects every row of the enclosing table before checking tr, so only tr stays checked,
        /// then scrolls it into view. A null tr, or one outside a table, is ignored.
        /// </summary>
        protected void listViewItemSetChecked(Element tr)
        {
            if (tr != null)
            {
                var table = tr.SelectParent("table");   //得到父节点
                if (table != null)
                {
                    table.UnselectAll();
                    tr.SetState(ElementState.STATE_CHECKED, 0);
                    tr.ScrollToView();
                }
            }
        }
        #endregion
        #region 查看说明        
        [MouseClick("#view_info")]
        private void ViewInfo()
        {
            DoModal<WmsStockDetailConfigDescWindow, bool>(null, true);
        }
        #endregion


        #region 批次保存时，调用此函数将页面数据处理成存储过程需要的数据格式
        [Click("#btn_save")]
        private void OnClickSave()
        {
            var specParams = new List<Dictionary<string, object>>();
            Q("#spec_list").ForEach((element) =>
            {
                // Each changed, non-deleted row contributes its field inputs, excluding not_update
                // and not_insert ones, plus spec_id, which defaults to 0 when missing.
                var param = element.Inputs("[field]:not([not_update]):not([not_insert])");
                param.Add("spec_id", element.GetData("spec_id", 0));
                specParams.Add(param);
            }, "tr:not([deleted])[changed]");//查找界面上的所有数据行，行上存在属性更新或者插入的tr，继续执行后续的ForEach函数
            if (specParams.Count <= 0)
            {
                this.Alert("没有设置批次的货品");
                return;
            }
            try
            {
                // The DB.Protect scope is disposed after the call, whether the call returns or
                // throws.
                using (DB.Protect(true, 180000))
                {
                    IList errList = (IList)DB.Call("sales.TradeCheck.setBatchNo", specParams, this.args);
                    // A non-empty result lists failures keyed by order_id. The dialog stays open
                    // so the user can correct the batches and save again.
                    if (errList != null && errList.Count > 0)
                    {
                        this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
                        {
                            Title = "设置批次失败原因",
                            Key = "order_id",
                            Head = new TupleList	//显示失败的货品信息
						    {
                                {"order_no", "订单编号" },
                                {"error", "错误原因" },
                            },
                            Rows = errList,
                        });
                    }
                    else
                    {
                        this.EndDialog(IDOK);
                    }
                }
            }
            catch (System.Exception e)
            {
                // Any exception from the call is shown as an alert and the dialog stays open.
                this.Alert(e.Message);
            }

        }
        #endregion


    }
}
