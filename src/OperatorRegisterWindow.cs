/*
 * Registers which employee performed a chosen function on scanned stockout orders, and keeps a
 * running count of registrations. The operator number is checked against the employees, then each
 * scanned order number is sent to the register procedure with the employee id, the function and
 * two option flags. Four checkboxes are copied into local config on every toggle and read back on
 * load. One of them decides whether failures appear inline or as alerts, and another switches the
 * scan prompt. When reuseLogisticsNo is on, a non-empty check result opens a picker whose chosen
 * order number goes back through the same confirm path.
 */
namespace LorreZo.Control
{
    using CommonUtil;
    using Htmlayout;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using LorreZo.Model;
    using LorreZo.Service;

    [Window(View = "stock/stock_sales/operator_register.html", Title = "操作员登记", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768, ExStyle = ExStyle.WS_EX_TOOLWINDOW | ExStyle.WS_EX_TOPMOST)]
    internal class OperatorRegisterWindow : BaseWindow<object>
    {
        /// <summary>
        /// Plays the success and failure cues. It may be null, so every use checks it first.
        /// </summary>
        private WaveOut audio;
        /// <summary>
        /// Running total of the counts returned by the register procedure since load, reset or
        /// clear.
        /// </summary>
        public int operatorNumber;
        /// <summary>
        /// The last picker window opened by ShowErrorList, kept so HideErrorList can hide it.
        /// </summary>
        protected ErrorListWindow errorWin;
        /// <summary>
        /// Read once on load from the database config. When true, confirm first checks the scanned
        /// number for a list of candidate orders.
        /// </summary>
        private bool reuseLogisticsNo;

        protected override void OnLoad()
        {
            Q("#register_again").SetValue(LDB.Cfg.Get("operator_register_again", false), true);
            Q("#show_operator_error_list").SetValue(LDB.Cfg.Get("show_operator_error_list", false), true);
            Q("#operator_overwrite").SetValue(LDB.Cfg.Get("operator_overwrite", false), true);
            Q("#one_pick_register_operator").SetValue(LDB.Cfg.Get("one_pick_register_operator", false), true);
            this.LoadOperatorText();
            Q("#operatorNumber").SetValue(0, true);
            this.reuseLogisticsNo = DB.Cfg.Get("stockout_reuse_logistics_no", false);
            this.audio = ControlUtils.LoadStdWave(this, "sf", false);
            // Focus is set after a 10 ms delay so it applies once the view is ready.
            Window.SetTimeout(() => {
                Q("#operator_no").SetState(ElementState.STATE_FOCUS, 0, true);
            }, 10, false);
        }

        protected override void OnUnload()
        {
            // The audio handle is released when the window unloads.
            if (this.audio != null)
            {
                this.audio.Close();
            }
        }

        [Click("#btn_operator_check")]
        private void OnInputComplete()
        {
            string stringValue = Q("#operator_no").StringValue.Trim();
            if (stringValue == string.Empty)
            {
                this.ShowErrorMsg("操作员工号为空，请重试！", false);
                Q("#operator_no").SetState(ElementState.STATE_FOCUS, 0, true);
                Q("#operator_name").SetValue(string.Empty, true);
            }
            else
            {
                // A null result means no employee has this number. The name field is also cleared
                // so a stale name is not left on screen.
                IDictionary<string, object> dictionary = DB.Call("setting.Employee.getByNo", stringValue) as IDictionary<string, object>;
                if (dictionary == null)
                {
                    this.ShowErrorMsg("该操作员在系统中不存在！", false);
                    Q("#operator_no").SetValue(string.Empty, true);
                    Q("#operator_name").SetValue(string.Empty, true);
                    Q("#operator_no").SetState(ElementState.STATE_FOCUS, 0, true);
                }
                else
                {
                    Q("#operator_name").SetValue((string) dictionary["shortname"], true);
                    // On success, focus moves to the order field so the next scan lands there.
                    Q("#order_no").SetState(ElementState.STATE_FOCUS, 0, true);
                    Q("#txt_error").SetValue(string.Empty, true);
                }
            }
        }

        /// <summary>
        /// Returns true when the picker was shown, which tells confirm to stop and wait for a
        /// choice. An empty list hides any earlier picker and returns false.
        /// </summary>
        private bool ShowErrorList(Window owner, IList errorList)
        {
            if (errorList.Count == 0)
            {
                this.HideErrorList();
                return false;
            }
            TupleList buttons = new TupleList {
                { string.Empty, "选择出库单" }
            };
            // Both the button click and a row double-click copy the row's order_no into #order_no
            // and rerun OnClickConfirm. A choice therefore goes through the same checks as a scan.
            this.errorWin = ErrorListWindow.Show(owner, new ErrorListParams { 
                Title = "出库单信息列表", Head = new TupleList { { "order_no", "出库单单号" }, { "error", "备注信息" }, { "name", "状态" } }, Rows = errorList, Key = "order_no", Buttons = buttons, Click = (Window self, string btn) => this.ErrorListHandle(self, btn), DblClick = (Window self, Element tr) => this.OnDblClickErrorList(self, tr)
             });
            return true;
        }

        private void OnDblClickErrorList(Window self, Element tr)
        {
            string orderNo = tr.Field("order_no").Text;
            if (!string.IsNullOrEmpty(orderNo))
            {
                Q("#order_no").SetValue(orderNo, true);
                this.OnClickConfirm();
            }
        }

        private void ErrorListHandle(Window self, string btnId)
        {
            // If no row is selected, the button does nothing.
            Element selectedRow = self.Q("#error_list").SelectedRow();
            if (selectedRow != null)
            {
                string orderNo = selectedRow.Field("order_no").Text;
                Q("#order_no").SetValue(orderNo, true);
                this.OnClickConfirm();
            }
        }

        private void HideErrorList()
        {
            if (this.errorWin != null)
            {
                this.errorWin.Hide();
            }
        }

        [Click("#btn_confirm")]
        private void OnClickConfirm()
        {
            int registeredCount;
            string operatorNo = Q("#operator_no").StringValue.Trim();
            // The employee is looked up again here rather than relying on the earlier check, so a
            // number typed without pressing check still works. An employee_id of 0 is rejected
            // like a missing employee.
            IDictionary<string, object> employee = DB.Call("setting.Employee.getByNo", operatorNo) as IDictionary<string, object>;
            if (employee == null)
            {
                this.ShowErrorMsg("请扫描操作员", false);
                Q("#operator_no").SetState(ElementState.STATE_FOCUS, 0, true);
            }
            else
            {
                int employeeId = (int) employee["employee_id"];
                if (employeeId == 0)
                {
                    this.ShowErrorMsg("请扫描操作员", false);
                    Q("#operator_no").SetState(ElementState.STATE_FOCUS, 0, true);
                }
                else
                {
                    string orderNo = Q("#order_no").StringValue.Trim();
                    if (orderNo == string.Empty)
                    {
                        this.ShowErrorMsg("请扫描单据编号", false);
                        Q("#order_no").SetState(ElementState.STATE_FOCUS, 0, true);
                    }
                    else
                    {
                        // With reuse on, a non-empty check result opens the picker and stops here.
                        // The chosen order number then comes back through this method and must
                        // give an empty list to get past this point.
                        if (this.reuseLogisticsNo && this.ShowErrorList(this, DB.Call("wms.stockout.Sales.checkPrintStockoutList", orderNo) as IList))
                        {
                            return;
                        }
                        // Read from config, not from the checkbox; OnButtonRegisterAgain keeps the
                        // two in step.
                        bool registerAgain = LDB.Cfg.Get("operator_register_again", false);
                        try
                        {
                            bool overwrite = Q("#operator_overwrite").BoolValue;
                            int operatorFunction = Q("#operator_function").IntegerValue;
                            bool onePickRegister = Q("#one_pick_register_operator").BoolValue;
                            // A function value of 0 means none was chosen. Returning here leaves
                            // the order number in place so it can be sent again.
                            if (operatorFunction == 0)
                            {
                                this.ShowErrorMsg("请选择操作员职能", false);
                                return;
                            }
                            // The procedure returns how many registrations it made. For example, 3
                            // adds 3 to the running count below.
                            registeredCount = (int) DB.Call("wms.stockout.Sales.registerOperator", orderNo, employeeId, operatorFunction, overwrite, onePickRegister);
                            // With register-again on, all three fields are cleared and focus goes
                            // back to the operator field, so each order needs a new operator scan.
                            // Otherwise the operator stays filled in for the next order.
                            if (registerAgain)
                            {
                                Q("#operator_no").SetValue(string.Empty, true);
                                Q("#operator_name").SetValue(string.Empty, true);
                                Q("#order_no").SetValue(string.Empty, true);
                                Q("#operator_no").SetState(ElementState.STATE_FOCUS, 0, true);
                            }
                        }
                        catch (DbException exception)
                        {
                            // On failure the counter is left as it was and the order field is
                            // cleared for the next scan.
                            this.ShowErrorMsg(exception.Message, false);
                            Q("#order_no").SetValue(string.Empty, true);
                            Q("#order_no").SetState(ElementState.STATE_FOCUS, 0, true);
                            return;
                        }
                        Q("#order_no").SetValue(string.Empty, true);
                        this.operatorNumber += registeredCount;
                        Q("#operatorNumber").SetValue(this.operatorNumber, true);
                        this.ShowErrorMsg("登记成功！", true);
                    }
                }
            }
        }

        [Click("#btn_reset")]
        private void OnClickReset()
        {
            // Clears every edit, switches all four options off and writes the off values to
            // config, so the reset still holds after the next load.
            this.ForEach(e => e.SetValue(string.Empty, true), "edit");
            Q("#operator_no").SetState(ElementState.STATE_FOCUS, 0, true);
            Q("#operator_overwrite").SetValue(0, true);
            Q("#register_again").SetValue(0, true);
            Q("#operator_function").SetValue(0, true);
            Q("#show_operator_error_list").SetValue(0, true);
            Q("#one_pick_register_operator").SetValue(0, true);
            Q("#operator_name").SetAttr("operator_id", 0, true);
            Q("#txt_error").SetValue(string.Empty, true);
            Q("#operatorNumber").SetValue(0, true);
            this.operatorNumber = 0;
            LDB.Cfg["show_operator_error_list"] = Q("#show_operator_error_list").BoolValue;
            LDB.Cfg["operator_register_again"] = Q("#register_again").BoolValue;
            LDB.Cfg["operator_overwrite"] = Q("#operator_overwrite").BoolValue;
            LDB.Cfg["one_pick_register_operator"] = Q("#one_pick_register_operator").BoolValue;
            // Runs after the config writes, because LoadOperatorText reads the saved flag rather
            // than the checkbox.
            this.LoadOperatorText();
        }

        [Click("#btn_add_reason_type")]
        private void OnClickAddReasonType()
        {
            base.DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, OPER_REASON_TYPE.OPERATOR_FUNCTION, null);
            // The function list is refreshed after the dialog so newly added functions appear
            // without reopening the window.
            Q("#operator_function").DbRefresh();
        }

        private void ShowErrorMsg(string errMsg, bool issucess)
        {
            // This option chooses between an inline red message and a modal alert for failures.
            // Success messages always show inline in blue.
            bool showErrorList = Q("#show_operator_error_list").BoolValue;
            if (issucess)
            {
                if (this.audio != null) this.audio.Play("s");
                Element txtError = Q("#txt_error");
                txtError.SetStyleAttr("color", "blue", true);
                txtError.SetValue(errMsg, true);
            }
            else
            {
                if (this.audio != null) this.audio.Play("f");
                if (!showErrorList)
                {
                    Element txtError = Q("#txt_error");
                    txtError.SetStyleAttr("color", "red", true);
                    txtError.SetValue(errMsg, true);
                    return;
                }
                // The inline text is cleared so an older message does not stay next to the alert.
                Q("#txt_error").SetValue(string.Empty, true);
                base.Alert(errMsg, false, "星海ERP旗舰版");
            }
        }

        [ButtonStateChanged("#show_operator_error_list")]
        private void OnButtonShowErrorsList()
        {
            LDB.Cfg["show_operator_error_list"] = Q("#show_operator_error_list").BoolValue;
        }

        [ButtonStateChanged("#register_again")]
        private void OnButtonRegisterAgain()
        {
            LDB.Cfg["operator_register_again"] = Q("#register_again").BoolValue;
        }

        [ButtonStateChanged("#operator_overwrite")]
        private void OnButtonOperatorOverwrite()
        {
            LDB.Cfg["operator_overwrite"] = Q("#operator_overwrite").BoolValue;
        }

        [ButtonStateChanged("#one_pick_register_operator")]
        private void OnButtonOneBatchRegisterOperator()
        {
            LDB.Cfg["one_pick_register_operator"] = Q("#one_pick_register_operator").BoolValue;
            // The flag is saved before this call because LoadOperatorText reads the config value.
            this.LoadOperatorText();
        }

        [Click("#btn_clear_zero")]
        private void OnClickClearZero()
        {
            // Resets only the counter; fields and options stay as they are.
            Q("#operatorNumber").SetValue("0", true);
            this.operatorNumber = 0;
        }

        private void LoadOperatorText()
        {
            if (LDB.Cfg.Get("one_pick_register_operator", false))
            {
                Q("#spanText1").SetHtml("扫描分拣波次内任一物流单/出库单号:", 0);
            }
            else
            {
                Q("#spanText1").SetHtml("扫描物流单号/出库单/分拣波次:", 0);
            }
        }
    }
}
