/*
 * Runs an operation over the orders selected in a list grid and then reports the results. The
 * caller confirms, optionally supplies an argument through a dialog, and the handler returns the
 * orders that failed. Successful rows are removed or refreshed, and failures appear in an error
 * list window whose buttons can retry with force. Most wrappers end up in the full
 * BatchProcessImpl overload, adapting one-argument handlers to the two-argument form. The password
 * helpers read each on/off setting from DB once and cache it in a nullable field. The error window
 * is kept in errorWin and receives the handler, argument supplier, ids, title and delete flag so
 * that a click can run the operation again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;
using TupleList = CommonUtil.TupleList;

namespace LorreZo.Control
{
    abstract partial class TradeEditableWindow : BaseWindow<Dictionary<String, Object>>
    {
        /// <summary>
        /// Returns "1" when the forced-invoice password setting is off; otherwise asks for the
        /// password in a masked modal input and returns what was typed. Cancelling throws a bare
        /// Exception. When this method is passed as argSuppiler with showDig true, BatchProcessImpl
        /// catches that exception and ends the batch silently, so the handler never runs.
        /// </summary>
        protected String GetForceInvoicePwd(Htmlayout.Window owner)
        {
            // The setting is fetched only while the cached flag is null, so at most one DB call is
            // made per window instance and later calls reuse the first answer.
            if (forceInvoicePwdOpen == null)
                forceInvoicePwdOpen = (bool)DB.Call("setting.SysSetting.isSet", "order_invoice_force_check_pwd");
            if (forceInvoicePwdOpen == false)
                return "1";

            TextInput pwdField = new TextInput()
            {
                Title = "请输入强制开票密码:",
                Password = true
            };
            // Only an OK result returns the value, so an empty password typed and confirmed still
            // gets through as an empty string.
            if (DoModal<TextInputWindow, InputField[]>(owner, null, new InputField[] { pwdField }) == IDOK)
                return pwdField.Value;
            else
                throw new Exception();
        }

        /// <summary>
        /// Same flow as GetForceInvoicePwd, but uses the forced-review setting key and its own
        /// cached flag.
        /// </summary>
        protected String GetForceFaCheckPwd(Htmlayout.Window owner)
        {
            if (forceFaCheckPwdOpen == null)
                forceFaCheckPwdOpen = (bool)DB.Call("setting.SysSetting.isSet", "order_fc_force_check_pwd");
            if (forceFaCheckPwdOpen == false)
                return "1";

            TextInput pwdField = new TextInput()
            {
                Title = "请输入强制审核密码:",
                Password = true
            };
            if (DoModal<TextInputWindow, InputField[]>(owner, null, new InputField[] { pwdField }) == IDOK)
                return pwdField.Value;
            else
                throw new Exception();
        }

        /// <summary>
        /// Same flow as GetForceInvoicePwd, but uses the forced-checkout setting key and its own
        /// cached flag.
        /// </summary>
        protected String GetForceCheckoutPwd(Htmlayout.Window owner)
        {
            if (forceCheckOutPwdOpen == null)
                forceCheckOutPwdOpen = (bool)DB.Call("setting.SysSetting.isSet", "order_force_checkout_pwd");
            if (forceCheckOutPwdOpen == false)
                return "1";

            TextInput pwdField = new TextInput()
            {
                Title = "请输入强制签出密码:",
                Password = true
            };
            if (DoModal<TextInputWindow, InputField[]>(owner, null, new InputField[] { pwdField }) == IDOK)
                return pwdField.Value;
            else
                throw new Exception();
        }

        /// <summary>
        /// Differs from the other password helpers: it never throws. It records whether to proceed
        /// in doRevert, so callers must read that flag rather than rely on an exception to stop.
        /// </summary>
        protected String GetForceRevertPwd(Htmlayout.Window owner)
        {
            if (forceRevertPwdOpen == null)
                forceRevertPwdOpen = (bool)DB.Call("setting.SysSetting.isSet", "order_force_revert_pwd");
            if (forceRevertPwdOpen == false)
            {
                // With the setting off, the revert proceeds without a prompt and "1" is returned,
                // matching the other helpers.
                this.doRevert = true;
                return "1";
            }

            TextInput pwdField = new TextInput()
            {
                Title = "请输入强制驳回密码:",
                Password = true
            };
            if (DoModal<TextInputWindow, InputField[]>(owner, null, new InputField[] { pwdField }) == IDOK)
            {
                this.doRevert = true;
                return pwdField.Value;
            }
            else
            {
                this.doRevert = false;
                // Cancel returns an empty string with doRevert false, so the empty value alone
                // does not show whether the user cancelled.
                return string.Empty; // 驳回时不再抛出异常
            }
        }

        /// <summary>
        /// Opens an unowned reason picker filtered to sales-revert reasons and returns the ReasonID
        /// the dialog wrote back into param. Cancel throws, which aborts the caller the same way a
        /// cancelled password prompt does.
        /// </summary>
        protected int GetRevertReason(Htmlayout.Window owner)
        {
            ReasonSelectParams param = new ReasonSelectParams()
            {
                Title = "驳回原因",
                Type = OPER_REASON_TYPE.SALES_REVERT
            };

            if (DoModal<ReasonSelectWindow, ReasonSelectParams>(null, param) == IDOK)
                return param.ReasonID;

            throw new Exception();
        }

        /// <summary>
        /// Adapts a handler that takes only ids. The bool argument is ignored, and it is always
        /// default(false) because this path never shows an argument dialog. sumError is passed
        /// through to the plain error window.
        /// </summary>
        protected void BatchProcess(Func<List<int>, IList> handler, String tip,
            String errorTitle, bool showTip, bool deleteWhenOk, bool isNeedRefresh, bool sumError = false)
        {
            // This adapter is used for the first run and is also handed to the error window for
            // retries. That window gets a null argument supplier.
            var argSuppiler = new Func<List<int>, bool, IList>((tradeIds, args) => { return handler(tradeIds); });

            BatchProcessImpl(argSuppiler, tip, showTip, "#trade_list", deleteWhenOk, (errorList, ids) =>
            {
                DefaultBatchErrorHander<bool>(errorList, errorTitle, string.Empty, string.Empty, ids, argSuppiler, null, deleteWhenOk, sumError);
            }, isNeedRefresh);
        }

        /// <summary>
        /// Like BatchProcess, but shows a progress window and a completion alert when nothing
        /// fails. rightCode is passed in the forceButtonTitle position, so a non-empty value adds a
        /// "btn_force" button titled with it, while the default empty string shows a window with no
        /// buttons.
        /// </summary>
        protected void BatchProcessSuccess(Func<List<int>, IList> handler, String tip,
            String errorTitle, bool showTip, bool deleteWhenOk, bool isNeedRefresh = true, String rightCode = "")
        {
            var argSuppiler = new Func<List<int>, bool, IList>((tradeIds, args) => { return handler(tradeIds); });

            this.BatchProcessShowSuccessImpl(argSuppiler, tip, showTip, "#trade_list", deleteWhenOk, (errorList, ids) =>
            {
                DefaultBatchErrorHander<bool>(errorList, errorTitle, rightCode, string.Empty, ids, argSuppiler, null, deleteWhenOk, false);
            }, isNeedRefresh);
        }

        /// <summary>
        /// Like BatchProcessSuccess, but successTip replaces the generic completion alert. The
        /// error window never gets a force button here.
        /// </summary>
        protected void BatchProcessSuccessTips(Func<List<int>, IList> handler, String tip,
            String errorTitle, bool showTip, bool deleteWhenOk, string successTip, bool isNeedRefresh = true)
        {
            var argSuppiler = new Func<List<int>, bool, IList>((tradeIds, args) => { return handler(tradeIds); });

            this.BatchProcessShowSuccessTipsImpl(argSuppiler, tip, showTip, "#trade_list", deleteWhenOk, (errorList, ids) =>
            {
                DefaultBatchErrorHander<bool>(errorList, errorTitle, string.Empty, string.Empty, ids, argSuppiler, null, deleteWhenOk, false);
            }, successTip, isNeedRefresh);
        }

        /// <summary>
        /// 带有强制功能的没有模态框操作
        /// </summary>
        protected void BatchForceProcessSuccessTips<T>(Func<List<int>, T, IList> handler, Func<Htmlayout.Window, T> argSuppiler, String tip,
            String errorTitle, bool showTip, string forceButtonTitle, string forceRightCode, bool deleteWhenOk, string successTip, bool isNeedRefresh = true)
        {
            // The generic variant with success alerts. The argument supplier is not called before
            // the first run, so the handler first receives default(T), and argSuppiler only
            // reaches the error window for forced retries.
            this.BatchProcessShowSuccessTipsImpl<T>(handler, tip, showTip, "#trade_list", deleteWhenOk, (errorList, ids) =>
            {
                DefaultBatchErrorHander<T>(errorList, errorTitle, forceButtonTitle, forceRightCode, ids, handler, argSuppiler, deleteWhenOk, false);
            }, successTip, isNeedRefresh);
        }

        /// <summary>
        /// Same as BatchProcess, but reads the selection from and refreshes the "#unmerge_list"
        /// grid instead of the trade list.
        /// </summary>
        protected void BatchProcessUnmerge(Func<List<int>, IList> handler, String tip, String errorTitle, bool showTip, bool deleteWhenOk, bool isNeedRefresh = true)
        {
            var argSuppiler = new Func<List<int>, bool, IList>((tradeIds, args) => { return handler(tradeIds); });
            BatchProcessImpl(argSuppiler, tip, showTip, "#unmerge_list", deleteWhenOk, (errorList, ids) =>
            {
                DefaultBatchErrorHander<bool>(errorList, errorTitle, string.Empty, string.Empty, ids, argSuppiler, null, deleteWhenOk, false);
            }, isNeedRefresh);
        }

        /// <summary>
        /// 独立于其它操作。批量执行带强制功能的操作
        /// </summary>
        /// <typeparam name="T">强制审核[结算品牌]，参数类型为字符串 </typeparam>
        /// <param name="handler">具体执行的操作，List&lt;int&gt;为操作的对象的ID集合，T为argSuppiler获取的参数</param>
        /// <param name="argSuppiler">获取传入操作方法 handler 的参数</param>
        /// <param name="tip">提示语</param>
        /// <param name="errorTitle">错误弹出层的Title</param>
        /// <param name="showTip">是否总是显示提示语</param>
        /// <param name="normalList">错误弹出层非强制操作集合，List[0]=ButtonName,List[1]=ButtonTitle</param>
        /// <param name="forceList">错误弹出层强制操作集合，List[0]=ButtonName,List[1]=ButtonTitle,List[2]=RightCode</param>
        protected void BatchProcessWithForce<T>(Func<List<int>, T, IList> handler, Func<Htmlayout.Window, T> argSuppiler, String tip,
            String errorTitle, bool showTip, List<ButtonParams> normalList, List<ButtonParams> forceList, bool deleteWhenOk, bool isNeedRefresh = true)
        {
            // Uses the error-window overload that builds its buttons from ButtonParams lists,
            // normal buttons first and then force buttons.
            this.BatchProcessImpl(handler, tip, showTip, "#trade_list", deleteWhenOk, (errorList, ids) =>
            {
                DefaultBatchErrorHander<T>(errorList, errorTitle, normalList, forceList, ids, handler, argSuppiler, deleteWhenOk);
            }, isNeedRefresh);
        }
        /// <summary>
        /// A nine-argument call ending in deleteWhenOk and a bool binds to the overload below,
        /// because C# prefers a candidate that needs no default arguments. That bool becomes
        /// isNeedRefresh, so sumError is set only when all ten arguments are given.
        /// </summary>
        protected void BatchProcessWithForce<T>(Func<List<int>, T, IList> handler, Func<Htmlayout.Window, T> argSuppiler, String tip,
            String errorTitle, bool showTip, string forceButtonTitle, string forceRightCode, bool deleteWhenOk, bool sumError, bool isNeedRefresh = true)
        {
            this.BatchProcessImpl(handler, tip, showTip, "#trade_list", deleteWhenOk, (errorList, ids) =>
            {
                DefaultBatchErrorHander<T>(errorList, errorTitle, forceButtonTitle, forceRightCode, ids, handler, argSuppiler, deleteWhenOk, sumError);
            }, isNeedRefresh);
        }

        /// <summary>
        /// Runs the handler with default(T) and shows the single-title force error window without
        /// sums.
        /// </summary>
        protected void BatchProcessWithForce<T>(Func<List<int>, T, IList> handler, Func<Htmlayout.Window, T> argSuppiler, String tip,
           String errorTitle, bool showTip, string forceButtonTitle, string forceRightCode, bool deleteWhenOk, bool isNeedRefresh = true)
        {
            this.BatchProcessImpl(handler, tip, showTip, "#trade_list", deleteWhenOk, (errorList, ids) =>
            {
                DefaultBatchErrorHander<T>(errorList, errorTitle, forceButtonTitle, forceRightCode, ids, handler, argSuppiler, deleteWhenOk, false);
            }, isNeedRefresh);
        }

        /// <summary>
        /// 独立于其它操作。批量执行带强制功能的操作，同时输入显示计算数量的判断条件，为简单的Alert，只有选择/不选择两种情况
        /// </summary>
        /// <typeparam name="T">强制审核[结算品牌]，参数类型为字符串 </typeparam>
        /// <param name="handler">具体执行的操作，List&lt;int&gt;为操作的对象的ID集合，T为argSuppiler获取的参数</param>
        /// <param name="argSuppiler">获取传入操作方法 handler 的参数</param>
        /// <param name="tip">提示语</param>
        /// <param name="errorTitle">错误弹出层的Title</param>
        /// <param name="showTip">是否总是显示提示语</param>
        /// <param name="forceButtonTitle">错误弹出层强制操作集合，button的title</param>
        /// <param name="forceRightCode">错误弹出层强制操作集合，button的权限code</param>
        protected void BatchProcessWithForce<T>(Func<List<int>, T, IList> handler, Func<Htmlayout.Window, T> argSuppiler, String tip,
            String errorTitle, bool showTip, string forceButtonTitle, string forceRightCode, bool deleteWhenOk, Htmlayout.Window w, bool showDig, bool isNeedRefresh = true)
        {
            // The only overload here that passes showDig and an owner window. With showDig true,
            // argSuppiler(w) runs before the handler, and an exception from it cancels the batch.
            this.BatchProcessImpl(handler, tip, showTip, "#trade_list", deleteWhenOk, (errorList, ids) =>
            {
                DefaultBatchErrorHander<T>(errorList, errorTitle, forceButtonTitle, forceRightCode, ids, handler, argSuppiler, deleteWhenOk, false);
            }, w, argSuppiler, showDig, false, null, isNeedRefresh);
        }

        /// <summary>
        /// Shortest form: no argument dialog, no progress window and no success alert, so the
        /// handler always receives default(T).
        /// </summary>
        protected void BatchProcessImpl<T>(Func<List<int>, T, IList> handler, String tip, bool showTip, String tradeList, bool deleteWhenOk, Action<IList, List<int>> errorHandler, bool isNeedRefresh = true)
        {
            BatchProcessImpl(handler, tip, showTip, tradeList, deleteWhenOk, errorHandler, null, null, false, false, null, isNeedRefresh);
        }

        protected void BatchProcessImpl<T>(Func<List<int>, T, IList> handler, String tip, bool showTip, String tradeList, bool deleteWhenOk, Action<IList, List<int>> errorHandler, Htmlayout.Window w, Func<Htmlayout.Window, T> argSuppiler, bool showDig, bool isAlertSucess, string successTip, bool isNeedRefresh = true)
        {
            // An empty selection stops the batch with an alert before any confirmation or handler
            // call.
            var ids = Q(tradeList).SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择订单");
                return;
            }

            // A confirm dialog appears only for a non-empty tip and only if showTip is set or
            // several rows are selected. For example, with showTip false, one selected order runs
            // without asking, while three selected orders ask first. Declining ends the batch.
            if (!String.IsNullOrEmpty(tip) && (showTip || ids.Count > 1) && !Confirm(tip))
                return;

            T arg;
            if (showDig)
            {
                try
                {
                    // Any exception, including a cancelled password or reason prompt, returns
                    // quietly with nothing processed.
                    arg = argSuppiler(w);
                }
                catch (Exception) { return; }
            }
            else
            {
                // For T = bool this is false, and for reference types such as string it is null.
                arg = default(T);
            }

            if (isAlertSucess)
            {
                // The progress window opens only in the success-alert variants, but it is closed
                // on every handler failure below.
                AProgressWindow.Show(this, "0", "处理中...");
            }
            IList errorList = null;

            try
            {
                // The handler returns the rows that failed. Null or empty both count as complete
                // success.
                errorList = handler(ids, arg);
            }
            catch
            {
                AProgressWindow.close();
                // The progress window is closed before the exception is rethrown with its stack
                // intact, so no grid refresh or error window happens after a failure.
                throw;
            }

            if (deleteWhenOk)
            {
                // Removes only the rows that are not in errorList, so failed orders stay visible.
                DeleteTradeRowOfSucccess(ids, errorList);
            }
            else if (isNeedRefresh && ids.Count > DEFAULT_REFRESH_TRADE_MAX_COUNT)
            {
                // More than DEFAULT_REFRESH_TRADE_MAX_COUNT selected orders reloads the whole grid
                // rather than refreshing row by row. With isNeedRefresh false, the selected rows
                // are still refreshed one by one, however many there are.
                Q(tradeList).DbRefresh();
            }
            else
            {
                RefreshSelectedTrades(tradeList, ids);
            }

            if (isAlertSucess)
            {
                // The progress window is closed before the error window or success alert, so it
                // never covers them.
                AProgressWindow.setValue("100");
                AProgressWindow.close();
            }
            if (errorList != null && errorList.Count > 0)
            {
                // The error handler receives the full original id list as well as the failures, so
                // that a retry can use it.
                errorHandler(errorList, ids);
            }
            else
            {
                if (isAlertSucess)
                {
                    // A null or empty successTip falls back to the generic completion message.
                    if (successTip == null || successTip == String.Empty)
                    {
                        Alert("处理完成");
                    }
                    else { Alert(successTip); }
                }
            }
        }

        /// <summary>
        /// Turns on the progress window and completion alert, with no argument dialog and the
        /// default message.
        /// </summary>
        protected void BatchProcessShowSuccessImpl<T>(Func<List<int>, T, IList> handler, String tip, bool showTip, String tradeList, bool deleteWhenOk, Action<IList, List<int>> errorHandler, bool isNeedRefresh = true)
        {
            BatchProcessImpl(handler, tip, showTip, tradeList, deleteWhenOk, errorHandler, null, null, false, true, null, isNeedRefresh);
        }
        /// <summary>
        /// Same as BatchProcessShowSuccessImpl, but successTip is used as the completion message.
        /// </summary>
        protected void BatchProcessShowSuccessTipsImpl<T>(Func<List<int>, T, IList> handler, String tip, bool showTip, String tradeList, bool deleteWhenOk, Action<IList, List<int>> errorHandler, string successTip, bool isNeedRefresh = true)
        {
            BatchProcessImpl(handler, tip, showTip, tradeList, deleteWhenOk, errorHandler, null, null, false, true, successTip, isNeedRefresh);
        }

        /// <summary>
        /// A constant supplier that can be passed as argSuppiler when T is bool and no input is
        /// needed.
        /// </summary>
        protected bool BoolArgument(Htmlayout.Window owner)
        {
            return true;
        }

        /// <summary>
        /// Builds the buttons in order, normal ones first and then force ones. An item without a
        /// RightCode is added without a right requirement. Unlike the string-based overload, this
        /// one does not set SumError.
        /// </summary>
        private void DefaultBatchErrorHander<T>(IList errorList, string errorTitle, List<ButtonParams> normalList, List<ButtonParams> forceList,
            List<int> ids, Func<List<int>, T, IList> handler, Func<Htmlayout.Window, T> argSuppiler, bool deleteWhenOk)
        {
            TupleList buttons = new TupleList();
            if (normalList != null && normalList.Count > 0)
            {
                foreach (var item in normalList)
                {
                    if (String.IsNullOrEmpty(item.RightCode))
                        buttons.Add(item.ButtonName, item.ButtonTitle);
                    else
                        buttons.Add(item.ButtonName, item.ButtonTitle, item.RightCode);
                }
            }
            if (forceList != null && forceList.Count > 0)
            {
                foreach (var item in forceList)
                {
                    if (String.IsNullOrEmpty(item.RightCode))
                        buttons.Add(item.ButtonName, item.ButtonTitle);
                    else
                        buttons.Add(item.ButtonName, item.ButtonTitle, item.RightCode);
                }
            }
            // Each call replaces errorWin, so only the latest error window is kept in the field.
            errorWin = ErrorListWindow.Show(this, new ErrorListParams()
            {
                Title = errorTitle,
                Key = "order_id",
                Head = new TupleList
                {
                    { "order_no", "订单编号" },
                    { "error", "错误原因" },
            },
                Buttons = buttons,
                Rows = errorList,
                Click = this.ForceDefaultHandle<T>,
                Params = new Object[] { handler, argSuppiler, ids, errorTitle, deleteWhenOk },
                DblClick = OnDblClickErrorList
            });
        }

        /// <summary>
        /// An empty forceButtonTitle gives a button-less window whose second column is labelled as
        /// result feedback. Otherwise buttons are chosen by rules checked in order, and the
        /// split-recompute and error-title rules replace earlier choices outright.
        /// </summary>
        public void DefaultBatchErrorHander<T>(IList errorList, string errorTitle, string forceButtonTitle, string forceRightCode,
            List<int> ids, Func<List<int>, T, IList> handler, Func<Htmlayout.Window, T> argSuppiler, bool deleteWhenOk, bool sumError)
        {
            if (string.IsNullOrEmpty(forceButtonTitle))
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = errorTitle,
                    Key = "order_id",
                    Head = new TupleList
                    {
                        { "order_no", "订单编号" },
                        { "error", "结果反馈" },
                    },
                    DblClick = OnDblClickErrorList,
                    Rows = errorList,
                    SumError = sumError
                });
            }
            else
            {
                TupleList buttons;
                // "forceBatchCheck" is a marker value rather than display text: it yields one
                // batch forced-merge button with a fixed right code.
                if (forceButtonTitle.Equals("forceBatchCheck"))
                {
                    buttons = new TupleList
                    {
                        { "check_batch_merge", "批量强制合并" ,"sales_forcecheck_batch_merge"},
                    };

                }
                else if (String.IsNullOrEmpty(forceRightCode))
                {
                    buttons = new TupleList
                    {
                        { "btn_force", forceButtonTitle },
                    };
                }
                else if (forceRightCode.Equals("sales_check_btn_forcecheck"))// 强制审核使用
                {
                    // The forced-review case starts with five buttons. With the seize right it
                    // gains one more, and every forced-review case gains two more, so the window
                    // shows up to eight buttons.
                    buttons = new TupleList
                    {
                        {"btn_select_all","全选"},
                        { "btn_force", forceButtonTitle, forceRightCode },
                        {"mun_show_lacknum_order","展示全部缺货货品"},
                        {"stall_mask_split_check", "按档口标签拆分"},
                        {"show_selected","查看"}
                    };
                }
                else
                {
                    buttons = new TupleList
                    {
                        { "btn_force", forceButtonTitle, forceRightCode },
                    };
                }

                // The seize-and-review button is skipped for the forceBatchCheck marker. The
                // revert and block buttons below have no such check, so they are added for any
                // call whose right code is the forced-review code.
                if (!forceButtonTitle.Equals("forceBatchCheck") && forceRightCode != null && forceRightCode.Equals("sales_check_btn_forcecheck")
                    && ModelUtils.HasRight("sales_check_btn_seizecheck"))
                {
                    buttons.Add("seize_stock_and_check", "抢占并审核");
                }
                if (forceRightCode != null && forceRightCode.Equals("sales_check_btn_forcecheck"))
                {
                    buttons.Add("revert_unmerge_order", "驳回同名订单");
                    buttons.Add("block_unmerge_order", "拦截同名订单");
                }
                if (forceButtonTitle != null && forceButtonTitle.Equals("split_trade_force_recompute"))
                {
                    var isRealForce = ModelUtils.HasRight("split_trade_force_recompute", true);
                    // The right check decides between one forced-recompute button and an empty
                    // button list. Either result replaces every button chosen above.
                    buttons = !isRealForce ? new TupleList() : new TupleList
                    {
                        { "force_recompute_gift", "已拆分订单强制重算" },
                    };
                }
                //如果错误类型是 'completeCombineSkuTradeOids出现异常，可能是自流转订单的生成异常'则按键为'批量勾选、强制组合拆分审核、查看'
                if (errorTitle.Equals("自流转订单审核失败原因"))
                {
                    // Matching this exact title discards all earlier button choices, including the
                    // recompute case. The force button then carries forceRightCode, which may be
                    // null or empty here.
                    buttons = new TupleList
                    {
                        {"btn_select_all","全选"},
                        { "btn_force", forceButtonTitle, forceRightCode },
                        {"show_selected","查看"}
                    };
                }
                // Uses the same window layout and retry parameters as the list-based overload, and
                // adds the SumError option.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = errorTitle,
                    Key = "order_id",
                    Head = new TupleList
                {
                    { "order_no", "订单编号" },
                    { "error", "错误原因" },
                },
                    Buttons = buttons,
                    Rows = errorList,
                    Click = this.ForceDefaultHandle<T>,
                    Params = new Object[] { handler, argSuppiler, ids, errorTitle, deleteWhenOk },
                    DblClick = OnDblClickErrorList,
                    SumError = sumError
                });
            }
        }
    }
}
