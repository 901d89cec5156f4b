/*
 * Query window for JIT return stock-in orders, built on StockInQueryEditableWindow. OnLoad
 * attaches the detail, log and note lists, then runs a paged search from the flat bar's [qp]
 * inputs. Clicking a row or expanding a bottom tab binds the active tab to that order's id.
 * Context menu items and buttons send batch actions (submit, check, cancel, return to edit,
 * inspection steps) through the base BatchProcess helpers. After an edit or a remark,
 * RefreshSelectedStockinOrder re-fetches only the affected rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Service;
using LorreZo.Model;
using Htmlayout;
using CommonUtil;
namespace LorreZo.Control
{
    /// <summary>
    /// A popup that lists JIT return stock-in orders and edits them through StockInJitRefundWindow.
    /// </summary>
    [Window(View="stock/stock_in/jit/stockin_jit_refund_query.html", Title="JIT退货入库管理", Width=700, Height=350, Style=Style.WS_POPUP)]
    class StockInJitReturnQueryWindow : StockInQueryEditableWindow
    {
        public StockInJitReturnQueryWindow():base()
        {

        }

        /// <summary>
        /// The base load runs first; the three bottom lists are then attached to their queries
        /// before the first search fills the order list.
        /// </summary>
        protected override void OnLoad()
        {
            base.OnLoad();
            this.BindAttach(new Dictionary<string,string>(){
                {"#stockin_order_detail_list","wms.stockin.Base.getDetail"},
                {"#stockin_order_log_list","wms.StockLog.getInOutLog"},
                {"#note_list","setting.CommonNote.queryByOrder"}
            });
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // A status of -2 in the query is turned into the list "20,30", so one choice searches
            // both statuses together.
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            if (param.ContainsKey("status") && param["status"].ToInteger() == -2)
            {
                param["status"] = string.Join(",", new int[]{20, 30});
            }
            // After a new search no row is selected, so the note count is blanked and the note
            // list is re-attached to clear it.
            Q("#stockin_order_list").DbPageBind("wms.stockin.JitRefund.query", param);
            Q("#note_count").SetValue(string.Empty, true);
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
        }

        /// <summary>
        /// With no checked row only the note count is cleared; otherwise the flag, the note count
        /// (blank when 0) and the active bottom tab are taken from the checked row.
        /// </summary>
        [ClickTR("#stockin_order_list")]
        void OnClickStockOrderList()
        {
            Element el = Q("#stockin_order_list>tr:checked");
            if (el == null)
            {
                Q("#note_count").SetValue(string.Empty, true);
                return;
            }
            int flagID = el.GetData("flag_id", 0);
            Q("#stockin_flag").SetValue(flagID, true);
            int count = el.GetData("note_count", 0);
            Q("#note_count").SetValue(count > 0 ? count.ToString() : string.Empty, true);

            int stockinId = el.RecId();
            this.BindTab("#bottom_tabs", this.OnBindTab, stockinId);
        }

        /// <summary>
        /// Expanding a tab reruns the row handler so the newly shown tab is bound to the current
        /// order.
        /// </summary>
        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            OnClickStockOrderList();
        }

        /// <summary>
        /// Binds only the named tab: details by order id, while the log and note queries also get
        /// 30 ahead of the id.
        /// </summary>
        void OnBindTab(string name, Element el, int stockinId)
        {
            switch (name)
            {
                case "stockin_order_detail":
                    el.Q("#stockin_order_detail_list").DbBind("wms.stockin.JitRefund.getDetail", stockinId);
                    break;
                case "stockin_order_log":
                    Q("#stockin_order_log_list").DbBind("wms.StockLog.getInOutLog", 30, stockinId);
                    break;
                case "note_list":
                    Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 30, stockinId);
                    break;

            }
        }


        /// <summary>
        /// After an IDOK from the edit dialog only the edited order's row is refreshed, not the
        /// whole list.
        /// </summary>
        [DblClickTR("#stockin_order_list")]
        void OnDoubleClickList()
        {
            Element el = Q("#stockin_order_list>tr:checked");
            int checkedStockinId = el.RecId();
            StockinOrderParams editInfo = new StockinOrderParams { StockinOrderId = checkedStockinId };

            if (DoModal<StockInJitRefundWindow, StockinOrderParams>(null, editInfo, null)==IDOK)
            {
                List<int> ids = new List<int>();
                ids.Add(checkedStockinId);
                this.RefreshSelectedStockinOrder(ids);
            }

        }

        /// <summary>
        /// Menu command and toolbar button share one handler, and the batch helper works on the
        /// selected orders.
        /// </summary>
        [Command("#mnu_submit"),Click("#btn_submit")]
        void OnSubmit()
        {
            BatchProcess("wms.stockin.JitRefund.batchSubmit", "确定提交入库单?", "提交错误");
        }

        [Command("#mnu_check"),Click("#btn_check")]
        void OnCheck()
        {
            BatchProcessCheck("wms.stockin.JitRefund.batchCheck", "确定审核入库单?", "审核错误");
        }






        /// <summary>
        /// A cancelled dialog, or a remark that is empty after trimming, ends without writing;
        /// otherwise the remark is added to every selected order and those rows are refreshed.
        /// </summary>
        [Command("#mnu_add_remark")]
        void OnClickAddRemark()
        {
            List<int> ids = Q("#stockin_order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择退换单");
                return;
            }

            TextInput remarkField = new TextInput { Title = "请输入追加备注:" };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { remarkField }, null) != IDOK)
            {
                return;
            }

            string remark = remarkField.Value.Trim();
            if (string.IsNullOrEmpty(remark))
            {
                return;
            }

            DB.Exec("wms.stockin.JitRefund.addRemark", ids,remark);
            this.RefreshSelectedStockinOrder(ids);
        }

        /**
     * 反审核单
     */
        [Command("#mnu_edit")]
        void returnEdit()
        {
            BatchProcess("wms.stockin.JitRefund.returnEdit", "确定返回编辑?", "返回编辑错误");
        }

        [Command("#mnu_cancel")]
        void cancel()
        {
            BatchProcess("wms.stockin.JitRefund.batchCancel", "确定取消入库单?", "取消出错");
        }
        /// <summary>
        /// Uses the check call with three extra true flags, which the base BatchProcessCheck
        /// interprets.
        /// </summary>
        [Command("#mnu_stockin_inspect_check")]
        void OnClickInspectCheck()
        {
            BatchProcessCheck("wms.stockin.JitRefund.batchCheck", "确认入库单质检完成嘛?", "JIT入库单确认质检失败列表", true, true, true);       
        }
        
        /// <summary>
        /// The list is refreshed in full after the split, since splitting can change which rows the
        /// list holds.
        /// </summary>
        [Command("#mnu_stockin_split_inspect")]
        private void OnStockinSplitInspect()
        {
            BatchProcess("wms.stockin.JitRefund.splitInspectOrder", string.Empty, "拆分已质检货品错误列表", false); 
            Q("#stockin_order_list").DbRefresh();
        }

        [Command("#mnu_stockin_not_inspect")]
        private void OnStockinNotInspect()
        {
            BatchProcess("wms.stockin.Base.notInspect", string.Empty, "标记无需质检错误列表"); 
        }
        
        
        [Command("#mnu_stockin_ref_inspect")]
        private void OnStockinRefInspect()
        {
            BatchProcess("wms.stockin.Base.refInspect", string.Empty, "撤销质检返回待审核"); 
        }


        /// <summary>
        /// Menu state follows the checked row's status: 37 enables split, no-inspection and
        /// inspect, 40 enables the inspection check, 37 or 40 enables undoing inspection, 20
        /// enables cancel and submit, and 30 enables return-to-edit and check. For status 30, only
        /// edit and check are enabled among these items. With no checked row the states are left as
        /// they were.
        /// </summary>
        [UpdatePopupUI("#stock_ctx_menu")]
        void OnInitPopupMenu(Element e)
        {
            Element selEl = Q("#stockin_order_list>tr:checked");
            if (selEl != null)
            {
                int status = Q("#stockin_order_list>tr:checked").GetData("status", 0);
                e.ForEach(o =>
                {
                    o.ChangeState(status != 37, ElementState.STATE_DISABLED);
                }, "#mnu_stockin_split_inspect,#mnu_stockin_not_inspect,#mnu_stockin_inspect");
                e.Q("#mnu_stockin_inspect_check").ChangeState(status != 40, ElementState.STATE_DISABLED);
                e.Q("#mnu_stockin_ref_inspect").ChangeState(status != 37 && status != 40, ElementState.STATE_DISABLED);
                e.Q("#mnu_cancel").ChangeState(status != 20, ElementState.STATE_DISABLED);
                e.Q("#mnu_submit").ChangeState(status != 20, ElementState.STATE_DISABLED);
                e.Q("#mnu_edit").ChangeState(status != 30, ElementState.STATE_DISABLED);
                e.Q("#mnu_check").ChangeState(status != 30, ElementState.STATE_DISABLED);
            }
        }

        /// <summary>
        /// The plain button prints silently; the more button turns silent off. The sort type chosen
        /// on the form is captured into the data callback, and a print log is added only after a
        /// successful print.
        /// </summary>
        [Click("#btn_print")]
        [MouseClick("#btn_print_more")]
        void OnClickPrint(Element btn)
        {
            List<int> ids = Q("#stockin_order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要打印的其它入库单");
                return;
            }


            int sortType = Q("#print_otherin_sort_type").IntegerValue;

            Func<PrintTemplate, List<int>, object, IList> getPrintOrderData = (PrintTemplate template, List<int> orderIds, object ext) =>
            {
                return (IList)DB.Call("wms.stockin.Base.getPrintData", orderIds, sortType);
            };

            bool slient = true;
            if (btn.Test("#btn_print_more"))
            {
                slient = false;
            }

            if (PrintHelper.Print(this,
                "其它入库单", "stockin",
                ids, getPrintOrderData, slient))
            {
                DB.Call("wms.StockLog.addPrintLog", ids, "打印其他入库单", 30);
            }
        }
        /// <summary>
        /// The base refresh runs first, then the given rows are re-fetched by stockin_id from
        /// getBatch, with the query call also passed in.
        /// </summary>
        public override void     RefreshSelectedStockinOrder(List<int> ids, bool force = true)
        {
            base.RefreshSelectedStockinOrder(ids, force);
            this.RebindSelected("#stockin_order_list", "wms.stockin.JitRefund.getBatch", "stockin_id", ids, "wms.stockin.JitRefund.query");
        }
    }


}
