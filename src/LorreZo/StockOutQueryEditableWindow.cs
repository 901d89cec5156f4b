using Htmlayout;

using CommonUtil;

using System;
using System.Web;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;

using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo
{
    /// <summary>
    /// Base for outbound-order query screens; subclasses bind the query, refresh rows and fill the
    /// bottom tabs, while batch actions and their error lists live here.
    /// </summary>
    abstract internal class StockOutQueryEditableWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Holds the last error list shown; every new batch failure overwrites it, and only
        /// CloseErrorList ends it.
        /// </summary>
        protected ErrorListWindow errorWin = null;
        protected int srcOrderType = 0;
        /// <summary>
        /// Null means the setting has not been read yet; it is fetched on first use and cached for
        /// the life of the window.
        /// </summary>
        protected bool? forceCheckOutPwdOpen = null;
        protected bool showPositionInput = false;
        abstract protected void BindStockoutQuery(Dictionary<string, object> qps);
        abstract protected void RefreshSelectedStockout(string stockoutListSelector, List<int> stockoutIds);
        abstract protected void RefreshStockout(int stockoutId);
        abstract protected void OnBindTabImpl(string name, Element el, int stockoutId, int srcOrderId);

        protected override void OnLoad()
        {
            // The setting is matched by substring, so a type like 1 would also match a list
            // holding 12.
            string s = DB.Cfg.Get("move_order_strong_reserve_open", string.Empty);
            if (s.Contains(srcOrderType.ToString()))
            {
                showPositionInput = true;
            }
            // When opened with a status argument, the status filter is forced to 50 and the
            // warehouse comes from the arguments; the passed status value itself is not used.
            if (args != null && args.ContainsKey("status"))
            {
                Q("[qp=status]").SetValue(50, true);
                Q("[qp=warehouse_id]").SetValue(args["warehouse_id"], true);
            }
            //弹窗判定数据加载完成后搜索的结果焦点是想停留在单号框内的
            Window.SetTimeout(new Action(() => {
                Q("[qp='stockout_no']").SetState(ElementState.STATE_FOCUS, ElementState.STATE_EMPTY, true);
            }), 10, false);
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            CloseErrorList();
        }

        /// <summary>
        /// Ends the dialog and drops the reference, so a second call does nothing; HideErrorList
        /// keeps the window alive.
        /// </summary>
        protected void CloseErrorList()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(IDOK);
                errorWin = null;
            }
        }

        protected void HideErrorList()
        {
            if (errorWin != null)
            {
                errorWin.Hide();
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var qps = Q(".flat_bar").ToQueryParam();
            // A status of -2 stands for two states at once, sent as a comma-joined list of the
            // check and distribute statuses.
            if (qps.ContainsKey("status") && (qps["status"]).ToInteger() == -2)
            {
                qps["status"] = string.Join(",", new int[] { (int)STOCKOUT_ORDER_STATUS.WMS_CHECK, (int)STOCKOUT_ORDER_STATUS.WMS_DISTRIBUT });
            }
            BindStockoutQuery(qps);
            // The note count is cleared because no row is selected after a new search.
            Q("#note_count").SetValue(string.Empty, true);
            Q("#stockout_order_detail_list").Xcall("attach", new object[]{ "wms.stockout.Base.getOrderDetailAdapter" });
            Q("#note_list").Xcall("attach", new object[]{ "setting.CommonNote.queryByOrder" });
        }

        /// <summary>
        /// Returns "1" when the password setting is off; when on, asks for the password and throws
        /// on cancel, which the batch callers catch as an abort.
        /// </summary>
        protected string GetForceCheckoutPwd(Window owner)
        {
            if (forceCheckOutPwdOpen == null)
            {
                forceCheckOutPwdOpen = (bool)DB.Call("setting.SysSetting.isSet", "order_force_checkout_pwd");
            }
            if ((bool)forceCheckOutPwdOpen == false)
            {
                return "1";
            }
            else
            {
                TextInput input = new TextInput() { Title = "请输入强制签出密码:", Password = true };
                var r = DoModal<TextInputWindow, InputField[]>(owner, null, new InputField[] { input });
                if (r == IDOK)
                {
                    return input.Value;
                }
                else
                {
                    throw new Exception();
                }
            }
        }

        [Command("#mnu_checkout,#mnu_force_checkout")]
        private void OnChgStockoutCheckout(Element e)
        {
            // Force checkout asks for the password before the first call and shows no force button
            // on failure. Plain checkout sends a default (null) password and offers a "强制签出" retry
            // that asks for it then.
            if (e.Attr("id").Equals("mnu_force_checkout"))
            {
                BatchProcessWithForce((stockoutIds, forcePwd) => { 
                    return Checkout(stockoutIds, forcePwd); 
                }, (owner)=>{
                    return GetForceCheckoutPwd(owner);
                }, string.Empty, "签出失败", false, string.Empty, string.Empty, this, true);
            }
            else
            {
                BatchProcessWithForce((stockoutIds, forcePwd)=>{
                    return Checkout(stockoutIds, forcePwd);
                }, (owner)=>{
                    // Only invoked from the force retry button, since showDig is false on this
                    // path.
                    return GetForceCheckoutPwd(owner);
                }, string.Empty, "签出失败", false, "强制签出", string.Empty);
            }
        }
        
        protected IList Checkout(List<int> stockoutIds, string forcePwd)
        {
            return (IList)DB.Call("wms.stockout.Base.checkout", stockoutIds, forcePwd);
        }

        [Command("#mnu_checkin")]
        private void OnChgStockoutCheckin(Element e)
        {
            BatchProcess((stockoutIds) =>
            {
                return Checkin(stockoutIds);
            }, "确定签入出库单嘛?", "出库单签入失败原因", false);
        }
        
        protected IList Checkin(List<int> stockoutIds)
        {
            return (IList)DB.Call("wms.stockout.Base.checkin", stockoutIds);
        }

        [Command("#mnu_freeze,#mnu_unfreeze")]
        private void OnChgStockoutFreeze(Element e)
        {
            // Unfreeze keeps reasonID at 0, which both marks the call as unfreeze and turns on the
            // confirmation prompt.
            bool freeze = e.Attr("id") == "mnu_freeze";
            int reasonID = 0;
            if (freeze)
            {
                ReasonSelectParams p = new ReasonSelectParams() { Title = "冻结原因", Type = OPER_REASON_TYPE.STOCKOUT_FREEZE };
                if (DoModal<ReasonSelectWindow, ReasonSelectParams>(null, p) != IDOK)
                {
                    return;
                }
                reasonID = p.ReasonID;
                // The dialog can return OK without a choice, so a zero reason is rejected here.
                if (reasonID == 0)
                {
                    Alert("请选择或者添加冻结原因");
                    return;
                }
            }

            BatchProcess((tradeIds) =>
            {
                return FreezeTrades(tradeIds, reasonID);
            }, reasonID > 0 ? string.Empty : "确定解冻订单吗？", "冻结/解冻失败原因", false);
        }
        
        protected IList FreezeTrades(List<int> stockoutIds, int freezeReason)
        {
            return (IList)DB.Call("wms.stockout.Base.freeze", stockoutIds, freezeReason);
        }
        
        [Click("#btn_flag")]
        private void OnClickFlag()
        {
            DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.STOCKOUT);
            Q("#stockout_flag").DbRefresh();
            // -2 is passed as the refresh argument to the flag menu after the flag list may have
            // changed.
            Q("#mnu_chg_flag").Xcall("refresh", -2);            
        }

        [SelectChanged("#stockout_flag")]
        [Command("#mnu_chg_flag > li")]
        private void OnChgFlag(Element e)
        {
            // Choosing an option marked "unuse" from the drop-down only resets it to 0 and changes
            // no order.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0, true);
                return;
            }

            // Menu items carry the flag in their value attribute; the drop-down supplies it as its
            // own value.
            int flagId = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
            BatchProcess((stockoutIds) =>
            {
                return ChangeFlag(stockoutIds, flagId);
            }, "确定修改出库单标记吗？", "修改出库标记失败原因", false);
        }
         
        protected IList ChangeFlag(List<int> stockoutIds, int flagId)
        {
            return (IList)DB.Call("wms.stockout.Base.changeFlag", stockoutIds, flagId);
        }
        [Command("#mnu_stockout_cancel")]
        private void OnStockoutCancel()
        {
            BatchProcess((stockoutIds) =>
            {
                return BatchCancel(stockoutIds);
            }, "确定提交出库单吗?", "提交失败原因", false);
        }
        
        protected IList BatchCancel(List<int> stockoutIds)
        {
            return (IList)DB.Call("wms.stockout.Base.batchCancel", stockoutIds);
        }
        
        [Click("#btn_edit")]
        [Command("#mnu_stockout_edit")]
        private void OnStockoutEdit()
        {
            BatchProcess((stockoutIds) =>
            {
                return BatchReturnEdit(stockoutIds);
            }, "确定返回编辑出库单吗?", "返回编辑失败原因", true);
        }
        
        protected IList BatchReturnEdit(List<int> stockoutIds)
        {
            return (IList)DB.Call("wms.stockout.Base.batchReturnEdit", stockoutIds);
        }
        
        [ClickTR("#stockout_order_list > tr:not(.header)")]
        private void OnClickStockoutList(Element tr)
        {
            // Called from the tab switch with the checked row, which may be absent.
            if (tr == null)
            {
                return;
            }
            int flagId = tr.GetData("flag_id", 0);
            Q("#stockout_flag").SetValue(flagId, true);

            int stockoutId = tr.RecId();
            int noteCount = tr.GetData("note_count", 0);
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty, true);
            int srcOrderId = tr.GetData("src_order_id", 0);
            this.BindTab("#bottom_tabs", OnBindTab, stockoutId, srcOrderId);
        }

        [Expanded("#bottom_tabs")]
        private void OnSwitchBottomTabs()
        {
            Element tr = Q("#stockout_order_list>tr:checked");
            OnClickStockoutList(tr);
        }

        private void OnBindTab(string name, Element el, int stockoutId, int srcOrderId)
        {
            OnBindTabImpl(name, el, stockoutId, srcOrderId);
        }

        [Click("#btn_add_note")]
        private void OnAddNote()
        {
            Element tr = Q("#stockout_order_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择出库单");
                return;
            }

            int stockoutId = tr.RecId();
            NoteEditParams p = new NoteEditParams() { Type = (int)ORDER_TYPE.STOCK_OUT, OrderId = stockoutId };
            if (DoModal<NoteEditWindow, NoteEditParams>(null, p) == IDOK)
            {
                // The row's cached note count is updated so reselecting it shows the new number
                // without a reload.
                Q(string.Format("#stockout_order_list > tr[rec_id={0}]", stockoutId)).SetData("note_count", p.NoteCount);
                Q("#note_count").SetValue(p.NoteCount, true);
                Q("#note_list").DbRefresh();
            }
        }
        
        [Click("#btn_chg_note")]
        [DblClickTR("#note_list > tr")]
        private void OnModifyNote()
        {
            Element tr = Q("#note_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择便签");
                return;
            }

            NoteEditParams p = new NoteEditParams()
            {
                NoteRecId = tr.RecId(),
                Message = tr.Field("message").Text
            };
            if (DoModal<NoteEditWindow, NoteEditParams>(null, p) == IDOK)
            {
                Q("#note_list").DbRefresh();
            }
        }

        [Command("#mnu_new_servicecase")]
        private void OnCommandNewServiceCase()
        {
            Element tr = Q("#stockout_order_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择出库单");
                return;
            }
            TaskParams p = new TaskParams();
            p.orderType = (int)ORDER_TYPE.STOCK_OUT;
            p.orderID = tr.RecId();
            p.orderNO = tr.Field("stockout_no").StringValue;
            p.warehouseID = tr.GetData("warehouse_id", 0);
            p.objectId = tr.GetData("logistics_id", 0);
            p.objectName = tr.Field("logistics_name").StringValue;
            p.objectType = (int)TASK_OBJECT_TYPE.WARE_LOGISTICS;
            DoModal(className: "NewServiceCaseWindow", initParams: p);
        }
        
        [Command("#mnu_stockout_file")]
        private void OnStockinFile()
        {
            BatchProcess((stockoutIds)=>{ 
                return StockoutFile(stockoutIds); 
            }, "确定归档所选中的记录？", "归档失败订单列表", true);
            // The whole list is reloaded even after the per-row refresh in BatchProcess, so
            // archived orders drop out.
            Q("#stockout_order_list").DbRefresh();          
        }

        protected IList StockoutFile(List<int> stockoutIds)
        {
            return (IList)DB.Call("wms.stockout.HisStockout.batchFileStockOut", stockoutIds);
        }

        [Command("#mnu_add_remark")]
        private void OnClickAddRemark(Element e)
        {
            TextInput input = new TextInput() { Title = "请输入追加备注:"};
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input }) != IDOK)
                return;
            // Trimmed before checking, so whitespace-only input counts as empty; the 255 limit
            // applies to the trimmed text.
            string remark = input.Value.Trim();
            if (string.IsNullOrEmpty(remark))
            {
                Alert("请添加备注");
                return;
            }
            if (remark.Length > 255) {
                Alert("追加备注超长,请修改");
                return;
            }


            BatchProcess((stockoutIds) =>
            {
                return AddRemark(stockoutIds, remark);
            }, "确定追加备注吗？", "追加备注失败原因", false);
        }
        
        protected IList AddRemark(List<int> stockoutIds, string remark)
        {
            return (IList)DB.Call("wms.stockout.Base.batchAddRemark", stockoutIds, remark);
        }

        /// <summary>
        /// Adapts a one-argument handler to the two-argument form; the extra argument is ignored,
        /// and no force button is offered.
        /// </summary>
        protected void BatchProcess(Func<List<int>, IList> handler, string tip, string errorTitle, bool showTip = true)
        {
            // The same adapted delegate is handed to the error list, so a retry from there runs
            // the same call.
            Func<List<int>, bool, IList> cb = (stockoutIds, args) => { return handler(stockoutIds); };
            BatchProcessImpl(cb, tip, showTip, "#stockout_order_list", (errorList, ids) =>
            {
                DefaultBatchErrorHander(errorList, errorTitle, string.Empty, string.Empty, ids, cb, null);
            });
        }

        /// <summary>
        /// Error buttons come from the two lists; both lists are merged in order, and each button
        /// gets a right code only when one is given.
        /// </summary>
        protected void BatchProcessWithForce<T>(Func<List<int>, T, IList> handler, Func<Window, T> argSuppiler, string tip, string errorTitle, bool showTip, 
            List<ButtonParams> normalList, List<ButtonParams> forceList)
        {
            BatchProcessImpl(handler, tip, showTip, "#stockout_order_list", (errorList, ids) =>
            {
                DefaultBatchErrorHander(errorList, errorTitle, normalList, forceList, ids, handler, argSuppiler);
            });
        }

        protected void BatchProcessWithForce<T>(Func<List<int>, T, IList> handler, Func<Window,T> argSuppiler, string tip, string errorTitle, bool showTip, 
            string forceButtonTitle, string forceRightCode = null)
        {
            BatchProcessImpl(handler, tip, showTip, "#stockout_order_list", (errorList, ids) =>
            {
                DefaultBatchErrorHander(errorList, errorTitle, forceButtonTitle, forceRightCode, ids, handler, argSuppiler);
            });
        }

        protected void BatchProcessWithForce<T>(Func<List<int>, T, IList> handler, Func<Window, T> argSuppiler, string tip, string errorTitle, bool showTip, 
            string forceButtonTitle, string forceRightCode, Window w, bool showDig)
        {
            BatchProcessImpl(handler, tip, showTip, "#stockout_order_list", (errorList, ids) =>
            {
                DefaultBatchErrorHander(errorList, errorTitle, forceButtonTitle, forceRightCode, ids, handler, argSuppiler);
            }, w, argSuppiler, showDig);
        }

        protected void BatchProcessImpl <T>(Func<List<int>, T, IList> handler, string tip, bool showTip, 
            string stockoutList, Action<IList, List<int>> errorHandler)
        {
            BatchProcessImpl(handler, tip, showTip, stockoutList, errorHandler, null, null, false);
        }

        /// <summary>
        /// Runs a batch action on the selected rows: confirm, optionally fetch an argument, call,
        /// refresh, then report failures.
        /// </summary>
        protected void BatchProcessImpl <T>(Func<List<int>, T, IList> handler, string tip, bool showTip, 
            string stockoutList, Action<IList, List<int>> errorHandler, Window w, Func<Window,T> argSuppiler, bool showDig)
        {
            List<int> stockoutIds = Q(stockoutList).SelectedRowsId();
            if (stockoutIds.Count == 0)
            {
                Alert("请选择出库单!");
                return;
            }
            if (!string.IsNullOrEmpty(tip))
            {
                // With showTip false, the prompt only appears when more than one row is selected.
                if (showTip || stockoutIds.Count > 1)
                {
                    if (!Confirm(tip))
                    {
                        return;
                    }
                }
            }
        
            T arg;
            // When showDig is false the handler gets default(T), e.g. a null password.
            if (showDig)
            {
                try
                {
                    arg = argSuppiler(w);
                }
                catch (Exception)
                {
                    // Any exception from the argument supplier, such as a cancelled password
                    // dialog, aborts the batch before the server call.
                    return;
                }
            }
            else
            {
                arg = default(T);
            }
            IList errorList = handler(stockoutIds,arg);
            // Up to 100 rows are refreshed one by one; more than that reloads the whole list
            // instead.
            if (stockoutIds.Count <= 100)
            {
                RefreshSelectedStockout(stockoutList, stockoutIds);
            }
            else
            {
                Q(stockoutList).DbRefresh();
            }
            
            if (errorList != null && errorList.Count > 0)
            {
                errorHandler(errorList, stockoutIds);
            }
        }

        protected bool BoolArgument(Window owner)
        {
            return true;
        }

        /// <summary>
        /// Error list with buttons from the given lists; a click reruns the handler on the whole
        /// original selection, not just the failed rows.
        /// </summary>
        private void DefaultBatchErrorHander<T>(IList errorList, string errorTitle,  
            List<ButtonParams> normalList, List<ButtonParams> forceList, List<int> ids, Func<List<int>, T,IList> handler, Func<Window,T> argSuppiler)
        {
            TupleList buttons = new TupleList();
            if (normalList != null && normalList.Count > 0)
            {
                foreach (ButtonParams p in normalList)
                {
                    if (string.IsNullOrEmpty(p.RightCode))
                    {
                        buttons.Add(p.ButtonName, p.ButtonTitle);
                    }
                    else
                    {
                        buttons.Add(p.ButtonName, p.ButtonTitle, p.RightCode);
                    }
                }
            }
            if (forceList != null && forceList.Count > 0)
            {
                foreach (ButtonParams p in forceList)
                {
                    if (string.IsNullOrEmpty(p.RightCode))
                    {
                        buttons.Add(p.ButtonName, p.ButtonTitle);
                    }
                    else
                    {
                        buttons.Add(p.ButtonName, p.ButtonTitle, p.RightCode);
                    }
                }
            }
            errorWin = ErrorListWindow.Show(this, new ErrorListParams()
            {
                Title = errorTitle,
                Key = "order_id",
                Head = new TupleList()
                        {
                            {"order_no", "出库单编号"}, 
                            {"error", "错误原因"}
                        },
                Buttons = buttons,
                Rows = errorList,
                Click = new Action<Func<List<int>, T, IList>, Func<Window, T>, List<int>, string, Window, string>(this.ForceDefaultHandle),
                Params = new object[] { handler, argSuppiler, ids, errorTitle }
            });
        }

        private void DefaultBatchErrorHander<T>(IList errorList, string errorTitle, string forceButtonTitle, string forceRightCode, List<int> ids, Func<List<int>, T,IList> handler, Func<Window,T> argSuppiler)
        {
            // Without a force title the list is read-only, with no buttons or click handler.
            if (string.IsNullOrEmpty(forceButtonTitle))
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = errorTitle,
                    Key = "order_id",
                    Head = new TupleList()
                        {
                            {"order_no", "出库单编号"}, 
                            {"error", "错误原因"}
                        },
                    Rows = errorList
                });
            }
            else
            {
                TupleList buttons;
                if (string.IsNullOrEmpty(forceRightCode))
                    buttons = new TupleList() { { "btn_force", forceButtonTitle } };
                else
                    buttons = new TupleList() { { "btn_force", forceButtonTitle, forceRightCode } };
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = errorTitle,
                    Key = "order_id",
                    Head = new TupleList()
                        {
                            {"order_no", "出库订单编号"}, 
                            {"error", "出库错误原因"}
                        },
                    Buttons = buttons,
                    Rows = errorList,
                    Click = new Action<Func<List<int>, T, IList>, Func<Window, T>, List<int>, string, Window, string>(this.ForceDefaultHandle),
                    Params = new object[] { handler, argSuppiler, ids, errorTitle }
                });
            }
        }

        [Command("#mnu_out_collect_order")]
        private void OnOutCollectOrder()
        {
            List<int> selectStockOutIds = Q("#stockout_order_list").SelectedRowsId();
            if (selectStockOutIds.Count == 0)
            {
                Alert("请选择出库单！");
                return;
            }
            DoModal(className: "StockoutCollectSelectedWindow", initParams: selectStockOutIds);
        }

        /// <summary>
        /// Handles an error-list button: ids with "force" after the first character get a fresh
        /// argument from the supplier, others get default(T).
        /// </summary>
        private void ForceDefaultHandle<T>(Func<List<int>, T,IList> handler, Func<Window,T> argSuppiler, List<int> ids, string errorTitle, Window self, string btnId)
        {
            T arg;
            try {
                // IndexOf > 0 means an id beginning with "force" does not count, only one that has
                // it later, like "btn_force".
                if (btnId.IndexOf("force") > 0) {
                    arg = argSuppiler(self);
                }
                else {
                    arg = default(T);
                }
            } catch (Exception) {
                return;
            }
            IList stockinErrorList = handler(ids, arg);
            if (ids.Count <= 100)
            {
                RefreshSelectedStockout("#stockout_order_list", ids);
            }
            else
            {
                Q("#stockout_order_list").DbRefresh();
            }

            if (stockinErrorList != null && stockinErrorList.Count > 0)
            {
                // Remaining failures open a new list over the old one; that dialog stays open and
                // errorWin points to the new list.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = errorTitle,
                    Key = "order_id",
                    Head = new TupleList()
                    {
                        {"order_no", "出库单编号"}, 
                        {"error", "错误原因"}
                    },
                    Rows = stockinErrorList
                });
            }
            else
            {
                // Only a retry that fully succeeds closes the error dialog.
                self.EndDialog(IDOK);
            }
        }

        /// <summary>
        /// Removes rows of orders that succeeded, keeping those named in the error list by their
        /// order_id.
        /// </summary>
        protected void DeleteTradeRowOfSucccess(List<int> selectStockoutIds, IList errorList)
        {
            HashSet<int> orderIdSet = new HashSet<int>();
            if (null != errorList && 0 != errorList.Count)
            {
                foreach (var tmp in errorList)
                {
                    var row = (IDictionary<string, object>)tmp;
                    // Each error row must hold an int under "order_id"; any other type throws
                    // here.
                    int id = (int)row["order_id"];
                    orderIdSet.Add(id);
                }
            }

            // Duplicate error ids are counted once. E.g. 150 selected with 40 failed leaves 110
            // and reloads; with 60 failed it deletes 90 rows.
            int refreshCount = selectStockoutIds.Count - orderIdSet.Count;
            if (refreshCount > 100)
            {
                Q("#stockout_order_list").DbRefresh();
            }
            else
            {
                foreach (int x in selectStockoutIds)
                {
                    if (orderIdSet.Contains(x))
                        continue;

                    Q(string.Format("#stockout_order_list > tr[rec_id={0}]", x)).Destroy(true, true);
                }
            }
        }

        protected void DeleteTradeAndShowError(List<int> selectStockoutIds, IList errorList, string errorTitle)
        {
            DeleteTradeRowOfSucccess(selectStockoutIds, errorList);
            if (errorList != null && errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = errorTitle,
                    Key = "order_id",
                    Head = new TupleList()
                    {
                        {"order_no", "订单编号"}, 
                        {"error", "错误原因"}
                    },
                    Rows = errorList
                });
            }
        }
    }
}
