/*
 * Registers a picker, meaning an employee with the PICKER role, against stockout orders, in one of
 * two modes chosen by the #order_no_before_picker checkbox. In picker-first mode OnInputComplete
 * validates the picker. Each order scan then passes from OnClickOrderCheck to OnClickConfirm,
 * which registers that one order on the server and adds its count to a running total. In
 * order-first mode each scan resolves to stockout ids gathered in orderList, and oldOrderList
 * blocks repeated scans. The later picker scan submits the whole batch at once and resets the
 * gathered state. Failures are reported through ShowErrorMsg or an ErrorListWindow, and checkbox
 * options are kept in LDB.Cfg.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// Loads the named HTML view as a visible child window; the ids in the Bind and Click
    /// attributes below refer to elements of this view.
    /// </summary>
    [Window(View = "stock/stock_sales/picker_register.html", Title = "拣货员登记",
        Style = (Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN),
        Width = 1024, Height = 768)]
    internal class PickerRegisterWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Section whose markup is swapped with secondPart's in order-first mode; Q lookups by id
        /// still work after the swap because SetHtml re-creates the same ids from the cached
        /// markup.
        /// </summary>
        [Bind("#first")]
        private Element firstPart;

        [Bind("#second")]
        private Element secondPart;

        /// <summary>
        /// Caption whose text OnButtonOrderNoBeforePicker switches between "scanned" and
        /// "registered" wording to match the mode.
        /// </summary>
        [Bind("#txt_message")]
        private Element txtMessage;

        /// <summary>
        /// Sound player that plays "s" on success and "f" on failure; it may stay null, so every
        /// use checks it first.
        /// </summary>
        private CommonUtil.WaveOut audio;
        /// <summary>
        /// Stockout ids gathered in order-first mode and submitted in one batch by OnInputComplete;
        /// one scanned number can add several ids.
        /// </summary>
        private List<int> orderList = new List<int>();
        /// <summary>
        /// Raw order-number strings already accepted into the current batch; used only to reject
        /// the same scan twice.
        /// </summary>
        private ArrayList oldOrderList = new ArrayList();
        /// <summary>
        /// Running total of orders registered in picker-first mode, shown in #operatorNumber.
        /// </summary>
        private int registeredCount = 0;
        /// <summary>
        /// Mirror of the #picker_register_operate_table checkbox, set in OnLoad and OnClickTarget.
        /// </summary>
        private bool operateTable;
        /// <summary>
        /// Confirmed operating-table name; null means none is confirmed, which OnClickConfirm
        /// treats as missing while operateTable is on.
        /// </summary>
        private string operateTableName;
        /// <summary>
        /// Original markup of both sections, captured once in OnLoad so that either order can be
        /// rebuilt.
        /// </summary>
        private string firstPartHtml;
        private string secondPartHtml;
        /// <summary>
        /// Last error list window opened; it is closed in OnUnload and hidden when a later check
        /// returns no rows.
        /// </summary>
        protected ErrorListWindow errorWin;
        /// <summary>
        /// Read from DB.Cfg rather than LDB.Cfg; when true, each order scan is first checked with
        /// checkPrintStockoutList.
        /// </summary>
        private bool reuseLogisticsNo;

        protected override void OnLoad()
        {
            orderList.Clear();
            Q("#operatorNumber").SetValue(0);
            // Checkbox states are restored from LDB.Cfg, and each defaults to unchecked.
            Q("#register_again").SetValue(LDB.Cfg.Get("picker_register_again", false));
            Q("#show_error_list").SetValue(LDB.Cfg.Get("show_error_list", false));
            Q("#overwrite").SetValue(LDB.Cfg.Get("picker_overwrite", false));
            Q("#order_no_before_picker").SetValue(LDB.Cfg.Get("order_no_before_picker", false));
            Q("#picker_register_operate_table").SetValue(LDB.Cfg.Get("picker_register_operate_table", false));
            Q("#consign_after_picker_register").SetValue(LDB.Cfg.Get("consign_after_picker_register", false));
            // Must run before OnButtonOrderNoBeforePicker, which clears both sections and may
            // rebuild them swapped; capturing afterwards would store the swapped markup as the
            // original.
            firstPartHtml = firstPart.GetHtml(true);
            secondPartHtml = secondPart.GetHtml(true);
            OnButtonOrderNoBeforePicker();
            audio = ControlUtils.LoadStdWave(this, "sfn", false);
            reuseLogisticsNo = DB.Cfg.Get("stockout_reuse_logistics_no", false);

            // When table mode is off, operateTableName is set to null so no old table name is sent
            // with a registration.
            operateTable = Q("#picker_register_operate_table").BoolValue;
            if ( operateTable)
            {
                Q("#operate_table").SetStyleAttr("display", "block", true);
            }
            else
            {
                Q("#operate_table").SetStyleAttr("display", "none", true);
                operateTableName = null;
            }

            //页面加载后，业务员光标停留在拣货员工号输入框
            SetTimeout(delegate
            {
                Q("#picker_no").SetState(ElementState.STATE_FOCUS, 0);
            }, 10, false);
        }

        protected override void OnUnload()
        {
            // Releases the sound player and ends any open error list window together with this
            // view.
            if (audio != null)
                audio.Close();
            if (errorWin != null)
                errorWin.EndDialog(1);
        }

        [Click("#btn_order_check")]
        private void OnClickOrderCheck()
        {
            // Order-first mode gathers ids here; in picker-first mode the scan goes straight to
            // OnClickConfirm, which registers that single order.
            if (Q("#order_no_before_picker").BoolValue)
            {
                Element err = Q("#txt_error");
                err.SetValue(string.Empty, true);
                // The limit counts ids already gathered, not scans: with 999 ids, a scan that
                // resolves to 5 still passes and leaves 1004.
                if (orderList.Count >= 1000)
                {
                    ShowErrorMsg("无法扫描！当前已扫描物流单/出库单过多，请先进行提交", false);
                    return;
                }
                bool overwrite = Q("#overwrite").BoolValue;
                string orderNo = Q("#order_no").StringValue.Trim();
                if (orderNo == string.Empty)
                {
                    ShowErrorMsg("请扫描单据编号", false);
                    Q("#order_no").SetState(ElementState.STATE_FOCUS, 0);
                    return;
                }

                // Compares the trimmed scanned string with the scans already accepted into this
                // batch.
                if (oldOrderList.Contains(orderNo))
                {
                    ShowErrorMsg("已输入过该单号", false);
                    Q("#order_no").SetState(ElementState.STATE_FOCUS, 0);
                    return;
                }

                try
                {
                    // A non-empty result opens a list of related stockouts and stops. Choosing a
                    // row there writes its number into #order_no and re-enters this method, so the
                    // chosen number is checked again. If its list is empty, the error window is
                    // hidden and the scan goes on.
                    if (reuseLogisticsNo)
                    {
                        var logisticsNoErr = (IList)DB.Call("wms.stockout.Sales.checkPrintStockoutList", orderNo);
                        if (ShowErrorList(this, logisticsNoErr))
                        {
                            return;
                        }
                    }

                    // overwrite is applied when the number is resolved. Both branches of the next
                    // condition leave the checkbox disabled, so the whole batch uses one setting
                    // until OnInputComplete or OnButtonOrderNoBeforePicker enables it again.
                    var list = (IList)DB.Call("wms.stockout.Sales.getOrderNoList", orderNo, overwrite);
                    if (Q("#overwrite").GetState(ElementState.STATE_DISABLED) != true || orderList.Count != 0)
                        Q("#overwrite").SetState(ElementState.STATE_DISABLED, 0);
                    foreach (int stockoutId in list)
                    {
                        orderList.Add(stockoutId);
                    }

                    // The counter shows gathered ids, not scans. The scan is added to oldOrderList
                    // only after the server call succeeds, so a number that failed can be scanned
                    // again.
                    Q("#operatorNumber").SetValue(orderList.Count);
                    oldOrderList.Add(orderNo);
                    Q("#order_no").SetValue(string.Empty);
                    if (audio != null)
                    {
                        audio.Play("s");
                    }
                }
                catch (DbException ex)
                {
                    ShowErrorMsg(ex.Message, false);
                    Q("#order_no").SetValue(string.Empty);
                    return;
                }
            }
            else
                OnClickConfirm();
        }

        [Click("#btn_picker_check")]
        private void OnInputComplete()
        {
            // In order-first mode the picker scan is the submit step, so it is refused until at
            // least one id has been gathered.
            if (Q("#order_no_before_picker").BoolValue && orderList.Count == 0)
            {
                ShowErrorMsg("请先扫描单据编号", false);
                Q("#order_no").SetState(ElementState.STATE_FOCUS, 0);
                return;
            }

            string pickerNo = Q("#picker_no").StringValue.Trim();
            if (pickerNo == string.Empty)
            {
                ShowErrorMsg("拣货员工号为空，请重试！", false);
                Q("#picker_no").SetState(ElementState.STATE_FOCUS, 0);
                Q("#picker_name").SetValue(string.Empty);
                return;
            }
            // The lookup is limited to the PICKER role, so null covers both an unknown number and
            // an employee who is not a picker.
            var empInfo = EmployeeModel.GetEmployee(pickerNo, EmployeeRole.PICKER);
            if (empInfo == null)
            {
                ShowErrorMsg("该员工不是拣货员 或者 该拣货员在系统中不存在！", false);
                Q("#picker_no").SetValue(string.Empty);
                Q("#picker_name").SetValue(string.Empty);
                Q("#picker_no").SetState(ElementState.STATE_FOCUS, 0);
                return;
            }

            Q("#picker_name").SetValue(empInfo.ShortName);
            Q("#order_no").SetState(ElementState.STATE_FOCUS, 0);

            if (Q("#order_no_before_picker").BoolValue)//是否单号扫描优先模式
            {
                bool overwrite = Q("#overwrite").BoolValue;
                try
                {
                    // Sends the whole id list with the picker's id; the returned rows are failures
                    // only, keyed name/no/error to match the columns below.
                    IList failList = (IList)DB.Call("wms.stockout.Sales.batchRegisterPickerByStockoutIdList", orderList, empInfo.Id, overwrite);
                    if (failList.Count > 0)
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams
                        {
                            Title = "登记失败原因列表",
                            Head = new CommonUtil.TupleList { { "name", "波次序号" }, { "no", "物流单号" }, { "error", "错误原因" } },
                            Rows = failList
                        });
                    else
                        ShowErrorMsg("登记成功！", true);
                }
                catch (DbException ex)
                {
                    ShowErrorMsg(ex.Message, false);
                    Q("#order_no").SetValue(string.Empty);
                }
                // This cleanup runs after success, partial failure and DbException alike. A failed
                // batch is therefore dropped and must be scanned again. Overwrite is enabled again
                // and focus returns to the picker field for the next batch.
                Q("#operatorNumber").SetValue(0);
                oldOrderList.Clear();
                orderList.Clear();
                Q("#overwrite").SetState(0, ElementState.STATE_DISABLED, true);
                Q("#picker_no").SetValue(string.Empty);
                Q("#picker_name").SetValue(string.Empty);
                Q("#order_no").SetValue(string.Empty);
                Q("#picker_no").SetState(ElementState.STATE_FOCUS, 0);
                // 拣货员登记操作台
            }
            else if (operateTable)
            {
                if (operateTableName == null)
                {
                    Q("#edt_operate_table").SetState(ElementState.STATE_FOCUS, 0);
                }
                else
                {
                    Q("#order_no").SetState(ElementState.STATE_FOCUS, 0);
                }

                Element err = Q("#txt_error");
                err.SetValue(string.Empty, true);
            }
            else
            {
                Q("#order_no").SetState(ElementState.STATE_FOCUS, 0);

                Element err = Q("#txt_error");
                err.SetValue(string.Empty, true);
            }
        }

        //扫描确认拣货台
        [Click("#btn_operate_table")]
        private void OnBtnOperateTable()
        {
            // Empty input is stored as null, the value the other checks use for "no table". A
            // valid name locks the field read-only until OnBtnRevertOperateTable.
            operateTableName = Q("#edt_operate_table").StringValue.Trim();
            if (operateTableName == string.Empty)
            {
                operateTableName = null;
                Q("#edt_operate_table").SetState(ElementState.STATE_FOCUS, 0);
                ShowErrorMsg("操作台号为空，请重新扫描/输入", false);
                return;
            }
            Q("#edt_operate_table").SetState(ElementState.STATE_READONLY, 0);
            Q("#order_no").SetState(ElementState.STATE_FOCUS, 0);
        }

        /// <summary>
        /// Returns true when errorList has rows and a selectable list was shown, which tells the
        /// caller to stop. An empty list hides any earlier window and returns false. Both the
        /// button and a double-click feed the chosen order_no back through OnClickOrderCheck.
        /// </summary>
        private bool ShowErrorList(Window owner, IList errorList)
        {
            if (errorList.Count <= 0)
            {
                HideErrorList();
                return false;
            }

            var buttons = new CommonUtil.TupleList { { string.Empty, "选择出库单" } };

            errorWin = ErrorListWindow.Show(owner, new ErrorListParams
            {
                Title = "出库单信息列表",
                Head = new CommonUtil.TupleList { { "order_no", "出库单单号" }, { "error", "备注信息" }, { "name", "状态" } },
                Rows = errorList,
                Key = "order_no",
                Buttons = buttons,
                Click = (Window self, string btn) => ErrorListHandle(self, btn),
                DblClick = OnDblClickErrorList
            });

            return true;
        }

        /// <summary>
        /// Rows without an order_no are ignored.
        /// </summary>
        private void OnDblClickErrorList(Window self, Element tr)
        {
            string orderNo = tr.Field("order_no").Text;
            if (string.IsNullOrEmpty(orderNo))
                return;
            Q("#order_no").SetValue(orderNo);
            OnClickOrderCheck();
        }

        private void ErrorListHandle(Window self, string btnId)
        {
            // Acts on the row selected in the error window, not on the button id; if no row is
            // selected, nothing happens.
            Element tr = self.Q("#error_list").SelectedRow();
            if (tr == null)
                return;
            string orderNo = tr.Field("order_no").Text;
            Q("#order_no").SetValue(orderNo);
            OnClickOrderCheck();
        }

        private void HideErrorList()
        {
            if (errorWin != null)
                errorWin.Hide();
        }

        [Click("#btn_confirm")]
        private void OnClickConfirm()
        {
            // Validates in this order: picker, order number, operating table, then the
            // printed-stockout check. Each failure focuses the field to rescan and returns before
            // any registration.
            string pickerNo = Q("#picker_no").StringValue.Trim();

            var emp = EmployeeModel.GetEmployee(pickerNo, EmployeeRole.PICKER);
            if (emp == null)
            {
                ShowErrorMsg("请扫描拣货员", false);
                Q("#picker_no").SetState(ElementState.STATE_FOCUS, 0);
                return;
            }
            int pickerId = emp.Id;
            // An employee found with id 0 is treated the same as no employee.
            if (pickerId == 0)
            {
                ShowErrorMsg("请扫描拣货员", false);
                Q("#picker_no").SetState(ElementState.STATE_FOCUS, 0);
                return;
            }

            string orderNo = Q("#order_no").StringValue.Trim();
            // What counts as an order depends on the mode: gathered ids in order-first mode, the
            // #order_no text otherwise.
            if ((Q("#order_no_before_picker").BoolValue && orderList.Count == 0) || (!Q("#order_no_before_picker").BoolValue && orderNo == string.Empty))
            {
                ShowErrorMsg("请扫描单据编号", false);
                Q("#order_no").SetState(ElementState.STATE_FOCUS, 0);
                return;
            }

            if (operateTable && operateTableName == null)
            {
                ShowErrorMsg("请扫描操作台号", false);
                Q("#edt_operate_table").SetState(ElementState.STATE_FOCUS, 0);
                return;
            }

            if (reuseLogisticsNo)
            {
                var logisticsNoErr = (IList)DB.Call("wms.stockout.Sales.checkPrintStockoutList", orderNo);
                if (ShowErrorList(this, logisticsNoErr))
                {
                    return;
                }
            }

            // Order-first mode hands off to OnInputComplete, which reads the picker again and
            // submits the batch.
            if (Q("#order_no_before_picker").BoolValue)  //先单号后拣货员，批量注册
            {
                OnInputComplete();
                return;
            }

            // Read from LDB.Cfg, which OnButtonRegisterAgain keeps in step with the checkbox. When
            // set, the picker is cleared after each registration. Otherwise only the order field
            // is cleared, so one picker can register many orders in a row.
            bool registerAgain = LDB.Cfg.Get("picker_register_again", false);
            try
            {
                bool overwrite = Q("#overwrite").BoolValue;
                bool consignOnSucc = Q("#consign_after_picker_register").BoolValue;
                // Registers one order and returns registerCount and an error list. consignOnSucc
                // asks the same call to also ship on success, which changes the success message
                // below.
                var ret = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.registerPicker", orderNo, pickerId, operateTableName, overwrite, consignOnSucc);
                // registeredCount is a running total across registrations until the clear-zero button resets
                // it; registerCount comes from the server, so a partial failure adds only what
                // succeeded.
                registeredCount += (int)ret["registerCount"];
                Q("#operatorNumber").SetValue(registeredCount);
                var failList = (IList)ret["error"];
                // Row keys here are order_name/order_no/error, unlike the batch path's name/no, to
                // match this call's result.
                if (failList.Count > 0)
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "登记失败原因列表",
                        Head = new CommonUtil.TupleList { { "order_name", "波次序号" }, { "order_no", "物流单号" }, { "error", "错误原因" } },
                        Rows = failList
                    });
                else
                {
                    var errMsg = "登记成功！";
                    if (consignOnSucc)
                    {
                        errMsg = "登记并发货成功！";
                    }
                    ShowErrorMsg(errMsg, true);
                }

                if (registerAgain)
                {
                    Q("#picker_no").SetValue(string.Empty);
                    Q("#picker_name").SetValue(string.Empty);
                    Q("#order_no").SetValue(string.Empty);
                    Q("#picker_no").SetState(ElementState.STATE_FOCUS, 0);
                }
            }
            catch (DbException ex)
            {
                // On DbException the total and lists stay as they are; only the order field is
                // cleared before the early return.
                ShowErrorMsg(ex.Message, false);
                Q("#order_no").SetValue(string.Empty);
                return;
            }

            Q("#order_no").SetValue(string.Empty);
            orderList.Clear();
        }

        [Click("#btn_reset")]
        private void OnClickReset()
        {
            // Clears every edit element and unchecks the options, then writes the unchecked values
            // of five options back to LDB.Cfg so they stay off after a reload.
            ForEach(e => e.SetValue(string.Empty), "edit");
            Q("#picker_no").SetState(ElementState.STATE_FOCUS, 0);
            Q("#overwrite").SetValue(0);
            Q("#picker_register_operate_table").SetValue(0);
            Q("#picker_name").SetAttr("picker_id", 0);
            Q("#txt_error").SetValue(string.Empty);
            Q("#register_again").SetValue(0);
            Q("#show_error_list").SetValue(0);
            Q("#order_no").SetValue(string.Empty);
            Q("#order_no_before_picker").SetValue(0);
            Q("#consign_after_picker_register").SetValue(0);
            LDB.Cfg["order_no_before_picker"] = Q("#order_no_before_picker").BoolValue;
            LDB.Cfg["show_error_list"] = Q("#show_error_list").BoolValue;
            LDB.Cfg["picker_register_again"] = Q("#register_again").BoolValue;
            LDB.Cfg["picker_overwrite"] = Q("#overwrite").BoolValue;
            LDB.Cfg["consign_after_picker_register"] = Q("#consign_after_picker_register").BoolValue;
            Q("#overwrite").SetState(0, ElementState.STATE_DISABLED);
            // Unlocks and clears the table field. The final OnButtonOrderNoBeforePicker call then
            // rebuilds the picker-first layout and, through OnClickTarget, hides the table section
            // because its checkbox is now off.
            Q("#edt_operate_table").SetState(0, ElementState.STATE_READONLY).Clear();
            operateTableName = null;
            OnButtonOrderNoBeforePicker();
        }

        // 操作台 - 重新扫描操作台 ===========================
        [Click("#btn_revert_operate_table")]
        private void OnBtnRevertOperateTable()
        {
            // Unlocks the table field for a new scan; setting the name to null makes
            // OnClickConfirm refuse registration until a table is confirmed again.
            Q("#edt_operate_table")
                .SetState(0, ElementState.STATE_READONLY)
                .SetState(ElementState.STATE_FOCUS, 0)
                .Clear();
            operateTableName = null;
        }

        [Click("[lp_key]")]
        private void OnClickTarget(Element e)
        {
            // Runs for every element with an lp_key attribute, but only the operate-table checkbox
            // is acted on; other keys do nothing here.
            var key = e.Attr("lp_key");
            if (key == "picker_register_operate_table")
            {
                operateTable = e.BoolValue;
                if ( operateTable)
                {
                    Q("#operate_table").SetStyleAttr("display", "block", true);
                    Q("#edt_operate_table").SetState(ElementState.STATE_FOCUS, 0);
                }
                else
                {
                    // Turning table mode off clears the table field and name, then focuses the
                    // picker field if it is empty, or the order field otherwise.
                    Q("#operate_table").SetStyleAttr("display", "none", true);

                    Q("#edt_operate_table")
                        .Clear(true)
                        .SetState(0, ElementState.STATE_READONLY);

                    var pickerNoField = Q("#picker_no");
                    if  (string.IsNullOrEmpty(pickerNoField.StringValue))
                        pickerNoField.SetState(ElementState.STATE_FOCUS, 0);
                    else
                        Q("#order_no").SetState(ElementState.STATE_FOCUS, 0);

                    operateTableName = null;
                }
            }
        }

        /// <summary>
        /// Success plays "s" and shows blue text. Failure plays "f" and shows red text. With
        /// #show_error_list checked, a failure instead clears the text and raises a modal Alert.
        /// </summary>
        private void ShowErrorMsg(string errMsg, bool issucess)
        {
            bool showErrorsList = Q("#show_error_list").BoolValue;

            if (issucess)
            {
                if (audio != null)
                {
                    audio.Play("s");
                }
                Element err = Q("#txt_error");
                err.SetStyleAttr("color", "blue", true);
                err.SetValue(errMsg, true);
                return;
            }

            if (audio != null)
            {
                audio.Play("f");
            }

            if (!showErrorsList)
            {
                Element err = Q("#txt_error");
                err.SetStyleAttr("color", "red", true);
                err.SetValue(errMsg, true);
                return;
            }

            Element err1 = Q("#txt_error");
            err1.SetValue(string.Empty, true);
            Alert(errMsg, false, "示例管理系统");
        }

        [ButtonStateChanged("#order_no_before_picker")]
        private void OnButtonOrderNoBeforePicker() //先单号后拣货员
        {
            // Switching mode drops the current batch, counter and message and enables overwrite
            // again, so nothing gathered carries across modes.
            var isOrderNo = Q("#order_no_before_picker").BoolValue;
            Q("#picker_no").SetState(ElementState.STATE_FOCUS, 0);
            Q("#picker_name").SetAttr("picker_id", 0);
            Q("#txt_error").SetValue(string.Empty);
            Q("#order_no").SetValue(string.Empty);
            Q("#operatorNumber").SetValue(0);
            oldOrderList.Clear();
            orderList.Clear();
            Q("#overwrite").SetState(0, ElementState.STATE_DISABLED, true);
            if (isOrderNo)
            {
                txtMessage.SetText("已扫描物流单", true);
                // Order-first puts the original second section first and forces register_again on
                // and disabled; picker-first restores the original order and enables the box
                // again.
                firstPart.Clear(true);
                secondPart.Clear(true);
                firstPart.SetHtml(secondPartHtml);
                secondPart.SetHtml(firstPartHtml);

                Q("#register_again").SetValue(1);
                Q("#register_again").SetState(ElementState.STATE_DISABLED, 0);
            }
            else
            {
                txtMessage.SetText("已登记物流单", true);
                firstPart.Clear(true);
                secondPart.Clear(true);
                firstPart.SetHtml(firstPartHtml);
                secondPart.SetHtml(secondPartHtml);
                Q("#register_again").SetState(0, ElementState.STATE_DISABLED, true);
            }

            // Applies the operate-table visibility and focus again from its checkbox.
            OnClickTarget(Q("#picker_register_operate_table"));
        }

        [ButtonStateChanged("#show_error_list")]
        private void OnButtonShowErrorsList()
        {
            // Saves the option as soon as it is toggled.
            LDB.Cfg["show_error_list"] = Q("#show_error_list").BoolValue;
        }

        [ButtonStateChanged("#register_again")]
        private void OnButtonRegisterAgain()
        {
            // Saves the option as soon as it is toggled; OnClickConfirm reads this stored value.
            LDB.Cfg["picker_register_again"] = Q("#register_again").BoolValue;
        }

        [Click("#btn_clear_zero")]
        private void OnClickClearZero()
        {
            // Resets the counter and running total and replaces orderList with an empty list.
            Q("#operatorNumber").SetValue("0");
            orderList = new List<int>();
            registeredCount = 0;
        }
    }
}
