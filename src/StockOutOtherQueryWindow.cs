/*
 * Lists other-type stockout orders in a paged grid and runs batch submit, check, force check and
 * print on the selected rows. OnLoad sets the source order type, lets the base window load, and
 * pairs each detail tab's list with a query. OnBindTabImpl later binds the chosen tab to the
 * checked order. Action handlers pass the selected ids through the base BatchProcess helpers to a
 * wms.stockout.Other service, then reload rows through RefreshStockout or RefreshSelectedStockout.
 * The showPositionInput flag decides whether a check password is sent as the ordinary or the
 * position password.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using LorreZo.Control;

namespace LorreZo.Control
{
    #region 其它出库单编辑
    [Window(Title = "其它出库管理", View = "stock/stock_out/other_stockout_query.html", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Width = 700, Height = 350)]
    class StockOutOtherQueryWindow : StockOutQueryEditableWindow
    {
        public StockOutOtherQueryWindow()
        {
        }

        protected override void OnLoad()
        {
            // Assigned before base.OnLoad so the value is already in place while the base load
            // runs.
            srcOrderType = 21;
            base.OnLoad();
            ControlUtils.LoadCustomPropName(this, CustomAttrType.STOCK_OTHER_OUT_ORDER, string.Empty, "#specprop", string.Empty, true);

            // Pairs each tab list selector with the same query name that OnBindTabImpl binds it
            // to.
            this.BindAttach(new Dictionary<string, string>{
                    {"#stockout_order_detail_list", "wms.stockout.Base.getOrderDetailAdapter"},
                    {"#stockout_order_detail_position_list", "wms.stockout.Base.orderDetailExecuteAdapter"},
                    {"#stockout_order_log_list","wms.StockLog.getInOutLog"},
                    { "#note_list", "setting.CommonNote.queryByOrder" }
                });

            if (args != null)
            {
               // When the window is opened with arguments, the status query parameter is preset to
               // 30.
               Q("[qp=status]").SetValue(30, true);
            }
        }

        protected override void OnUnload()
        {
        }

        /// <summary>
        /// Opens the checked order in the modal editor, and reloads only that row from the server
        /// when the editor returns 1.
        /// </summary>
        [DblClickTR("#stockout_order_list")]
        void OnDoubleClickList()
        {
            var tr = Q("#stockout_order_list>tr:checked");
            int stockoutId = tr.RecId();

            var param = new StockoutOrderParams
            {
                StockoutOrderId = stockoutId
            };
            var result = this.DoModal<StockOutOtherWindow, StockoutOrderParams>(null, param);
            if (result == 1)
            {
                RefreshStockout(stockoutId);
            }
        }

        [Command("#mnu_stockout_submit")]
        void OnStockoutSubmit()
        {
            // Hands BatchSubmit to the base helper together with a confirmation prompt and a title
            // for the failure list.
            BatchProcess(BatchSubmit, "确定提交出库单吗?", "提交失败原因");
        }

        /// <summary>
        /// Sends all selected ids in one service call and returns the result as an IList for
        /// BatchProcess.
        /// </summary>
        protected IList BatchSubmit(List<int> stockoutIds)
        {
            return (IList)DB.Call("wms.stockout.Other.batchSubmit", stockoutIds);
        }

        [Command("#mnu_stockout_check")]
        [Click("#btn_check")]
        void OnClickCheck()
        {
            // The one password returned by GetForceCheckPwd goes into the position-password slot
            // when showPositionInput is set, and into the ordinary slot otherwise. The other slot
            // is always an empty string.
            if (showPositionInput)
            {
                BatchProcessWithForce<string>(
                    (stockoutIds, forcePwd) => BatchCheck(stockoutIds, string.Empty, forcePwd),
                    GetForceCheckPwd,
                    string.Empty,
                    "审核失败原因",
                    false,
                    "强制审核");
            }
            else
            {
                BatchProcessWithForce<string>(
                   (stockoutIds, forcePwd) => BatchCheck(stockoutIds, forcePwd, string.Empty),
                   GetForceCheckPwd,
                   string.Empty,
                   "审核失败原因",
                   false,
                   "强制审核");
            }


        }

        /// <summary>
        /// Prompts for one password and returns what was entered: the position password when
        /// showPositionInput is set, otherwise the ordinary one. Cancelling the prompt throws a
        /// plain Exception, so no value is returned on cancel.
        /// </summary>
        protected string GetForceCheckPwd(Window owner)
        {
            var pwd = new TextInput
            {
                Title = "请输入强制审核密码:",
                Password = true
            };
            var forcePositionPwd = new TextInput
            {
                heighTitle=" 请输入货位强制审核密码 ",
                Title="请输入货位强制审核密码",
                Password=true
            };
            if (showPositionInput)
            {
                if (this.DoModal<TextInputWindow, InputField[]>(initParams: new InputField[] { forcePositionPwd }) == IDOK)
                {
                    return forcePositionPwd.Value;
                }
            }
            else
            {
                if (this.DoModal<TextInputWindow, InputField[]>(initParams: new InputField[] { pwd }) == IDOK)
                {
                    return pwd.Value;
                }
            }
               
            throw new Exception();
        }

        [Command("#mnu_stockout_forcecheck")]
        [Click("#btn_force_check")]
        void OnClickForceCheck()
        {
            // Only the input chosen by showPositionInput is shown. Cancelling it stops before any
            // service call. Both values are then read and passed to BatchCheck.
            var pwd = new TextInput
            {
                Title = "请输入强制审核的密码:",
                Password = true,
            };
            var forcePositionPwd = new TextInput
            {
                heighTitle = " 请输入货位强制审核密码 ",
                Title = "请输入货位强制审核密码",
                Password = true
            };
            if(showPositionInput)
            {
               if(this.DoModal<TextInputWindow, InputField[]>(initParams: new InputField[] { forcePositionPwd }) != IDOK)
                {
                    return;
                }
            }
            else
            {
                if(this.DoModal<TextInputWindow, InputField[]>(initParams: new InputField[] { pwd })!=IDOK)
                {
                    return;
                }
            }
            var forcePwd = pwd.Value;
            var forcePositionCheckPwd = forcePositionPwd.Value;
            // Nothing is sent when both values are null or empty, so an empty entry ends the
            // action silently.
            if (string.IsNullOrEmpty(forcePwd) && string.IsNullOrEmpty(forcePositionCheckPwd))
            {
                return;
            }
            // Both passwords go to BatchCheck, and any failures are listed under the same title
            // the normal check uses.
            BatchProcess(
                    stockoutIds => BatchCheck(stockoutIds, forcePwd,forcePositionCheckPwd),
                    string.Empty, //不需要确认框
                    "审核失败原因"
                );
        }

        /// <summary>
        /// Sets menu items from the checked row's status, which counts as 0 when the row has no
        /// status data. Submit is allowed only for NotSubmitted and cancel for NotSubmitted or
        /// Submitted. Check and force check are allowed only for NewWMS, and edit for NewWMS,
        /// Blocked or Checked.
        /// </summary>
        [UpdatePopupUI("#stock_ctx_menu")]
        void OnInitPopupMenu(Element e)
        {
            var tr = Q("#stockout_order_list>tr:checked");
            if (tr != null)
            {
                var status = Q("#stockout_order_list>tr:checked").GetData("status", 0).ToInteger();
                e.ForEach(o => o.ChangeState(status != (int)WMS.NO.NotSubmitted, ElementState.STATE_DISABLED, true), "#mnu_stockout_submit");
                e.ForEach(o => o.ChangeState(status != (int)WMS.NO.NotSubmitted && status != (int)WMS.NO.Submitted, ElementState.STATE_DISABLED, true), "#mnu_stockout_cancel");
                e.ForEach(o => o.ChangeState(status != (int)WMS.NO.NewWMS, ElementState.STATE_DISABLED, true), "#mnu_stockout_check,#mnu_stockout_forcecheck");
                e.ForEach(o => o.ChangeState(status != (int)WMS.NO.NewWMS && status != (int)WMS.NO.Blocked && status != (int)WMS.NO.Checked, ElementState.STATE_DISABLED, true), "#mnu_stockout_edit");
            }
        }

        [Click("#btn_print")]
        [MouseClick("#btn_print_more")]
        void OnClickPrint(Element btn)
        {
            var stockout_ids = Q("#stockout_order_list").SelectedRowsId();
            if (stockout_ids.Count == 0)
            {
                Alert("请选择要打印的其它出库单");
                return;
            }
            // The sort type is read once here and captured by the data callback. Every template
            // fetch therefore uses this sort together with that template's field mask.
            var sortType = Q("#print_otherout_sort_type").IntegerValue;
            Func<PrintTemplate, List<int>, object, IList> func =
                (template, orderIds, ext) =>
                {
                    int fieldMask = SalesPrintTemplateCache.GetStockoutFieldMask(template);
                    return (IList)DB.Call("wms.stockout.Base.getPrintData", orderIds, sortType, fieldMask);
                };

            // Only #btn_print_more clears preview, so the plain print button keeps it on.
            bool preview = true;
            if (btn.Test("#btn_print_more"))
            {
                preview = false;
            }
            // A print log entry for the printed ids is written only when PrintHelper.Print returns
            // true.
            if (PrintHelper.Print(this, "其它出库单", "stockout", stockout_ids, func, preview))
            {
                DB.Call("wms.StockLog.addPrintLog", stockout_ids, "打印其他出库单", LogType.STOCK_STOCKOUT);
            }
        }

        protected IList BatchCheck(List<int> stockoutIds, string forceCheckPwd, string forceCheckPositionPwd)
        {
            return (IList)DB.Call("wms.stockout.Other.batchCheck", stockoutIds, forceCheckPwd, forceCheckPositionPwd);
        }

        /// <summary>
        /// Pages the order list through the other-stockout query using the query parameters the
        /// base window collects.
        /// </summary>
        protected override void BindStockoutQuery(Dictionary<string, object> qps)
        {
            Q("#stockout_order_list").DbPageBind("wms.stockout.OtherQuery.query", qps);
        }

        /// <summary>
        /// Rebinds the given ids in #stockout_order_list through batchQuery, matching rows by
        /// stockout_id.
        /// </summary>
        override protected void RefreshSelectedStockout(string stockoutListSelector, List<int> ids)
        {
            this.RebindSelected("#stockout_order_list", "wms.stockout.OtherQuery.batchQuery", "stockout_id", ids, "wms.stockout.OtherQuery.query", true);
        }

        protected override void RefreshStockout(int stockoutId)
        {
            // Reloads one order and rebinds the grid row whose rec_id equals stockoutId.
            var d = DB.Row("wms.stockout.OtherQuery.get", stockoutId);
            var tr = Q(string.Format("#stockout_order_list > tr[rec_id={0}]", stockoutId));
            tr.Bind(d, "stockout_id", "wms.stockout.OtherQuery.query");
        }

        /// <summary>
        /// Binds the list inside the named tab to the chosen order. The pack order tab and unknown
        /// names bind nothing. The note list is looked up from the window rather than from el.
        /// </summary>
        override protected void OnBindTabImpl(string name, Element el, int stockoutId, int srcOrderId)
        {
      
            switch (name)
            {
                case "stockout_order_detail":
                    el.Q("#stockout_order_detail_list").DbBind("wms.stockout.Base.getOrderDetailAdapter", stockoutId);
                    break;
                case "stockout_order_detail_position":
                    el.Q("#stockout_order_detail_position_list").DbBind("wms.stockout.Base.orderDetailExecuteAdapter", stockoutId);
                    break;
                case "stockout_pack_order":
                    break;
                case "stockout_order_log":
                    el.Q("#stockout_order_log_list").DbBind("wms.StockLog.getInOutLog", (int)WMS.STOCK.Other, stockoutId);
                    break;
                case "note_list":
                    Q("#note_list").DbBind("setting.CommonNote.queryByOrder", (int)WMS.NoteType.StockOut, stockoutId);
                    break;
                default: break;
            }
        }
    }

    #endregion
}
