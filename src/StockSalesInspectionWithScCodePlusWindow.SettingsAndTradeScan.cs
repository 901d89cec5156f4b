/*
 * Handles the settings checkboxes and tool buttons of the sales stock-out inspection window, and
 * loads a scanned order or logistics number for inspection. OnClickTarget routes every element
 * carrying an lp_key attribute by that key and keeps the inspection modes mutually exclusive:
 * batch (picklist), identical-goods, fast and unique-code inspection. Each refused switch rolls
 * back three things together: the field, the checkbox and the LDB.Cfg entry. ScanTradeNo checks
 * the operate-table and input preconditions, fetches the trade through DB.Call, fills the
 * unique-code collections when isScOpen is set, and hands the result to loadTrade. The remaining
 * handlers cover the electronic scale, the error list window, masking of receiver data, voice
 * prompts and the operate-table input.
 */
namespace LorreZo.Control {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using CommonUtil;
    using fastJSON;
    using LorreZo.Model;
    using LorreZo.Service;
    using Htmlayout;

    internal partial class StockSalesInspectionWithScCodePlusWindow : BaseWindow<object> {
        #region UI Event

        /// <summary>
        /// Fires for any clicked element that has an lp_key attribute; the attribute value alone
        /// picks the branch, and keys matching no branch are ignored.
        /// </summary>
        [Click("[lp_key]")]
        private void OnClickTarget(Element e) {
            string lpKey = e.Attr("lp_key");
            if (lpKey.StartsWith("stockout_exam_")) {
                // Checkbox inspection is refused while isScOpen is set. The box is unchecked and
                // the stored setting cleared before returning, so nothing below runs for this
                // click.
                if (lpKey == "stockout_exam_nocheck" && e.BoolValue && isScOpen) {
                    this.Alert("开启档口模式，不允许使用勾选验货", false, "示例ERP旗舰版");
                    e.SetValue(false, true);
                    LDB.Cfg.Set("stockout_exam_nocheck", false);
                    return;
                }
                // Strips the prefix to get a body attribute name, e.g. "stockout_exam_nocheck"
                // becomes "nocheck". The attribute is present on body only while the box is
                // unchecked, and it is removed once the box is checked.
                lpKey = lpKey.Substring("stockout_exam_".Length);
                if (e.BoolValue) {
                    Q("body").RemoveAttr(lpKey, true);
                } else {
                    Q("body").SetAttr(lpKey, string.Empty,true);
                }
            } else if (lpKey == "stockout_open_goods_sequence") {
                this.openGoodsSequence = e.BoolValue;
            } else if (lpKey == "stockout_open_voice_prompt"){
                this.openVoicePrompt = e.BoolValue;
            }
            else if (lpKey == "stockout_close_accesskey"){
                // Checking this box removes the accesskey from the save button; unchecking it
                // restores the "!SPACE" key binding.
                if (e.BoolValue) {
                    Q("#btn_save").RemoveAttr("accesskey", true);
                }
                else {
                    Q("#btn_save").SetAttr("accesskey", "!SPACE", true);
                }
            }
             else if (lpKey == "auto_print_tags") {
                // The tag settings button is visible only while automatic tag printing is on.
                this.autoPrintTags = e.BoolValue;
                if (autoPrintTags) {
                    Q("#btn_tags_setting").SetStyleAttr("display", "block", true);
                }
                else
                {
                    Q("#btn_tags_setting").SetStyleAttr("display", "none", true);
                }
            } else if (lpKey == "stockout_fast_examine") {
                // Fast inspection cannot coexist with batch or unique-code inspection. In either
                // case the field, the checkbox and the stored setting are all reverted to off
                // before returning.
                this.fastExamine = e.BoolValue;
                if (this.fastExamine) {
                    if (this.examineByPicklist) {
                        this.Alert("按波次验货，不允许使用快速验货", false, "示例ERP旗舰版");
                        e.SetValue(!this.fastExamine, true);
                        LDB.Cfg.Set("stockout_fast_examine", false);
                        this.fastExamine = !this.fastExamine;
                        return;
                    }
                    if (this.useScCode) {
                        this.Alert("唯一码验货，不允许使用快速验货", false, "示例ERP旗舰版");
                        e.SetValue(!this.fastExamine, true);
                        LDB.Cfg.Set("stockout_fast_examine", false);
                        this.fastExamine = !this.fastExamine;
                        return;
                    }
                    Q("#inspection_type").SetStyleAttr("display", "block", true);
                    Q("#inspection_type").SetValue("快速验货", true);
                }
                else {
                    Q("#inspection_type").SetStyleAttr("display", "none", true);
                }
                // Reached only when the switch was accepted, so the stored value matches the
                // field.
                LDB.Cfg.Set("stockout_fast_examine", fastExamine);
            } else if (lpKey == "stockout_register_operate_table") {
                this.operateTable = e.BoolValue;
                if (this.operateTable) {
                    Q("#operate_table").SetStyleAttr("display", "block", true);
                    Q("#edt_operate_table").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE);
                }
                else {
                    Q("#operate_table").SetStyleAttr("display", "none", true);
                    // Turning the operate table off clears the input and makes it read-only.
                    // Nulling operateTableName matters because ScanTradeNo tests it only while
                    // operateTable is on.
                    Q("#edt_operate_table").Clear(true).SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY);
                    operateTableName = null;
                }
            } else if (lpKey == "stockout_register_package") {
                this.registerPackage = e.BoolValue;
                if (this.registerPackage) {
                    Q("#package").SetStyleAttr("display", "block", true);
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE);
                }
                else {
                    // Turning package registration off resets the package id to -1 and mirrors it
                    // into lastPackageId and the hidden package_id field, so no stale package is
                    // carried into the next submit.
                    this.isScanPackage = false;
                    Q("#package").SetStyleAttr("display", "none", true);
                    Q("#edt_barcode").Clear(true).SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY);
                    this.packageId = -1;
                    this.lastPackageId = this.packageId;
                    Q("[field='package_id']").SetValue(this.packageId,true);
                }
                // The package check before submit always follows the registration setting,
                // whichever way it was toggled.
                this.checkPackageBeforeSubmit = this.registerPackage;
            }else if (lpKey == "scan_packager_after_examin") {
                this.scanPackagerAfterExamin = e.BoolValue;
            } else if (lpKey == "stockout_inspection_use_sc_code") {
                this.useScCode = e.BoolValue;
                // The mode cannot change while an inspection is loaded. That means a nonzero
                // stockoutId or any filled unique-code collection. The toggle is reverted, then
                // AlertException is thrown, which leaves the handler without clearing any state.
                if (this.stockoutId > 0 || allScCodeList.Count > 0 || scanScCodeList.Count > 0 || allScCode2Spec.Count > 0) {
                    this.useScCode = !this.useScCode;
                    e.SetValue(this.useScCode, true);
                    LDB.Cfg.Set("stockout_inspection_use_sc_code", this.useScCode);
                    throw new AlertException("当前验货未完成，无法修改");
                }
                // Enabling unique-code mode needs confirmation. Once confirmed, it switches off
                // batch, identical and fast inspection, each with its checkbox, stored setting and
                // related UI.
                if (this.useScCode) {
                    if (!this.Confirm("唯一码验货模式下，不支持波次验货、爆款验货、快速验货，是否要开启？", "示例ERP旗舰版")) {
                        this.useScCode = !this.useScCode;
                        e.SetValue(this.useScCode, true);
                        LDB.Cfg.Set("stockout_inspection_use_sc_code", this.useScCode);
                        return;
                    }
                    if (examineByPicklist) {
                        examineByPicklist = false;
                        Q("#stockout_examine_by_picklist").SetValue(examineByPicklist, true);
                        LDB.Cfg.Set("stockout_examine_by_picklist", examineByPicklist);
                        if (this.hasSplitAndExamineRight) {
                            Q("#btn_split_and_examine").SetStyleAttr("display", "block", true);
                        }
                    }
                    if (this.IdenticalExamine) {
                        this.IdenticalExamine = false;
                        Q("#stockout_inspection_idential").SetValue(this.IdenticalExamine, true);
                        LDB.Cfg.Set("stockout_inspection_idential", this.IdenticalExamine);
                        Q("#weigh").SetStyleAttr("display", "none", true);
                    }
                    if (fastExamine) {
                        fastExamine = false;
                        Q("#stockout_fast_examine").SetValue(false, true);
                        LDB.Cfg.Set("stockout_fast_examine", false);
                        Q("#inspection_type").SetStyleAttr("display", "none", true);
                    }
                    // Unique-code mode selects control list value 3 and shows the stock-out list,
                    // the wall list and option 6. The else branch reverts to value 2 and hides
                    // them.
                    this.controlList.SetValue(3, true);
                    Q("#chk_show_stockoutlist").SetStyleAttr("display", "block", true);
                    Q("#stockout_list").SetStyleAttr("display", "block", true);
                    this.controlList.Q("option[value='{0}']", 6).SetStyleAttr("display", "block", true);
                    Q("#wall_list").SetStyleAttr("display", "block", true);
                } else {
                    this.controlList.SetValue(2, true);
                    Q("#chk_show_stockoutlist").SetStyleAttr("display", "none", true);
                    Q("#stockout_list").SetStyleAttr("display", "none", true);
                    this.controlList.Q("option[value='{0}']", 6).SetStyleAttr("display", "none", true);
                    Q("#wall_list").SetStyleAttr("display", "none", true);
                }
                // Runs after either direction of the switch. It clears the goods list and all
                // unique-code collections and sets stockoutId to 0, so the next scan starts from
                // an empty state.
                Q("#goods_list").ListViewClear();
                this.controlList.Q("option[value='{0}']", 2).SetStyleAttr("display", "block", true);
                this.controlList.Q("option[value='{0}']", 5).SetStyleAttr("display", "none", true);
                this.allScCodeList.Clear();
                this.scanScCodeList.Clear();
                this.allScCode2Spec.Clear();
                this.stockoutId = 0;
                LDB.Cfg.Set("stockout_inspection_use_sc_code", this.useScCode);
            } else if (lpKey == "stockout_inspection_suit_info") {
                this.suiteInfo = e.BoolValue;
            } else if (lpKey == "stockout_inspection_idential") {
                // Identical-goods inspection is refused under batch or unique-code inspection,
                // using the same three-part rollback as fast inspection.
                this.IdenticalExamine = e.BoolValue;
                if (this.IdenticalExamine) {
                    if (this.examineByPicklist) {
                        this.Alert("按波次验货，不允许使用爆款验货", false, "示例ERP旗舰版");
                        e.SetValue(!this.IdenticalExamine, true);
                        LDB.Cfg.Set("stockout_inspection_idential", false);
                        this.IdenticalExamine = !this.IdenticalExamine;
                        return;
                    }
                    if (this.useScCode) {
                        this.Alert("唯一码验货，不允许使用爆款验货", false, "示例ERP旗舰版");
                        e.SetValue(!this.IdenticalExamine, true);
                        LDB.Cfg.Set("stockout_inspection_idential", false);
                        this.IdenticalExamine = !this.IdenticalExamine;
                        return;
                    }
                }
                if (this.useScCode && this.IdenticalExamine) {
                    this.useScCode = false;
                    Q("[lp_key='stockout_inspection_use_sc_code']").SetValue(this.useScCode, true);
                    LDB.Cfg.Set("stockout_inspection_use_sc_code", false);
                }
                // The weigh panel appears only in identical mode. The scale is attached here only
                // if automatic reading is already on; otherwise the stock-out auto-read toggle
                // attaches it later.
                if (this.IdenticalExamine) {
                    Q("#weigh").SetStyleAttr("display", "block", true);
                    if (this.autoReadEscale) {
                        if (!ElectronicScale.Advise(this.Hwnd(),(Action<decimal>)WeightChanged)) {
                            ShowErrorMsg("电子称链接失败");
                        } else {
                            ShowErrorMsg("电子称链接成功", true);
                        }
                    } 
                }else {
                    Q("#weigh").SetStyleAttr("display", "none", true);
                }
                LDB.Cfg.Set("stockout_inspection_idential", this.IdenticalExamine);
            } else if (lpKey == "stock_outInspect_auto_read_escale") {
                // The weight field is read-only exactly while values come from the scale.
                // WeightChanged is then registered as the scale callback, and a failed link is
                // reported without changing the setting.
                this.autoReadEscale = e.BoolValue;
                LDB.Cfg.Set("stock_outInspect_auto_read_escale", autoReadEscale);
                this.Field("weight").ChangeState(autoReadEscale, ElementState.STATE_READONLY);
                if (autoReadEscale) {
                    if (!ElectronicScale.Advise(this.Hwnd(), (Action<decimal>)WeightChanged)) {
                        ShowErrorMsg("电子称链接失败");
                    }else {
                        ShowErrorMsg("电子称链接成功", true);
                    }
                }
            } else if (lpKey == "stockout_examine_by_picklist") {
                // Switching batch inspection on is blocked while a stock-out is loaded (stockoutId
                // not 0). Switching it off is blocked while a pick order is started but not fully
                // examined.
                this.examineByPicklist = e.BoolValue;
                if (this.examineByPicklist) {
                    if (this.stockoutId != 0) {
                        this.Alert("有未完成验货的订单，无法切换波次验货", false, "示例ERP旗舰版");
                        this.examineByPicklist = !this.examineByPicklist;
                        e.SetValue(this.examineByPicklist, true);
                        LDB.Cfg.Set("stockout_examine_by_picklist", examineByPicklist);
                        return;
                    }
                    // After confirmation, batch mode turns off fast, identical and unique-code
                    // inspection and hides the split-and-examine button for users who have that
                    // right.
                    if (!this.Confirm("波次验货模式下，不支持快速验货、爆款验货、唯一码验货、拆分验货，是否要开启？", "示例ERP旗舰版")) {
                        e.SetValue(!this.examineByPicklist, true);
                        LDB.Cfg.Set("stockout_examine_by_picklist", false);
                        this.examineByPicklist = !this.examineByPicklist;
                        return;
                    }
                    if (this.fastExamine) {
                        this.fastExamine = false;
                        Q("#stockout_fast_examine").SetValue(false, true);
                        LDB.Cfg.Set("stockout_fast_examine", false);
                        Q("#inspection_type").SetStyleAttr("display", "none", true);
                    }
                    if (this.IdenticalExamine) {
                        this.IdenticalExamine = false;
                        Q("#stockout_inspection_idential").SetValue(false, true);
                        LDB.Cfg.Set("stockout_inspection_idential",false);
                        Q("#weigh").SetStyleAttr("display", "none", true);
                    }
                    if (useScCode) {
                        useScCode = false;
                        Q("#stockout_inspection_use_sc_code").SetValue(false, true);
                        LDB.Cfg.Set("stockout_inspection_use_sc_code", false);
                    }
                    if (hasSplitAndExamineRight) {
                        Q("#btn_split_and_examine").SetStyleAttr("display", "none", true);
                    }
                    // Batch mode selects control list value 5, shows option 5, hides option 6 and
                    // the wall list, and empties the stock-out list so a new picklist can fill it.
                    this.controlList.SetValue(5, true);
                    this.controlList.Q("option[value='{0}']", 5).SetStyleAttr("display", "block", true);
                    this.controlList.Q("option[value='{0}']", 6).SetStyleAttr("display", "none", true);
                    Q("#chk_show_stockoutlist").SetStyleAttr("display", "block", true);
                    Q("#stockout_list").SetStyleAttr("display", "block", true);
                    Q("#stockout_list").ListViewClear();
                    Q("#wall_list").SetStyleAttr("display", "none", true);
                } else {
                    if (lastPickOrderId != 0 && !isAllExamined) {
                        this.Alert("有未完成验货的订单，无法切换波次验货", false, "示例ERP旗舰版");

                        this.examineByPicklist = !this.examineByPicklist;
                        e.SetValue(this.examineByPicklist, true);
                        LDB.Cfg.Set("stockout_examine_by_picklist", this.examineByPicklist);
                        return;
                    }
                    // Leaving batch mode returns the control list to value 2, hides the stock-out
                    // list and restores the split-and-examine button for users with that right.
                    this.controlList.SetValue(2, true);
                    this.controlList.Q("option[value='{0}']", 2).SetStyleAttr("display", "block", true);
                    this.controlList.Q("option[value='{0}']", 5).SetStyleAttr("display", "none", true);
                    Q("#stockout_list").SetStyleAttr("display", "none", true);
                    Q("#chk_show_stockoutlist").SetStyleAttr("display", "none", true);
                    if (hasSplitAndExamineRight) {
                        Q("#btn_split_and_examine").SetStyleAttr("display", "block", true);
                    }
                }
                //跳转清除商品信息列表
                Q("#goods_list").ListViewClear();
                // Option 2 is hidden in batch mode and shown otherwise.
                this.controlList.Q("option[value='{0}']", 2).SetStyleAttr("display", this.examineByPicklist ? "none" : "block", true);
                // Also persists the final value for the accepted paths. Refused paths already
                // stored the reverted value and returned earlier.
                LDB.Cfg.Set("stockout_examine_by_picklist", this.examineByPicklist);
            }
        }

        [Click("#btn_escale_setting")]
        private void OnClickEscaleSetting() {
            // The scale is re-attached only when the settings dialog returns IDOK, so new port
            // settings take effect. A cancelled dialog leaves the existing link untouched.
            if (this.DoModal<EScaleSettingWindow, bool>(null, false) == IDOK) {
                if(!ElectronicScale.Advise(this.Hwnd(), (Action<decimal>)WeightChanged)) {
                    ShowErrorMsg("电子称链接失败");
                } else {
                    ShowErrorMsg("电子称链接成功", true);
                }
            }
        }

        /// <summary>
        /// Keeps the weight field in step with manual edits.
        /// </summary>
        [EditValueChanged("[field='weight']")]
        private void OnEditChangeWeight(Element e) {
            this.weight = e.DecimalValue;
        }
        /// <summary>
        /// Callback registered with ElectronicScale.Advise. With auto-read on, the scale reading
        /// overwrites the field. With it off, the typed field value is kept and the reading is
        /// dropped.
        /// </summary>
        private void WeightChanged(decimal weight) {
            if (autoReadEscale) {
                Q("[field='weight']").SetValue(weight,true);
                this.weight = weight;
            }else {
                this.weight = Q("[field='weight']").DecimalValue;
            }
        }

        /// <summary>
        /// Returns true only when a window was shown, which tells ScanTradeNo to stop. An empty
        /// list hides any open error window and returns false.
        /// </summary>
        private bool ShowCheckErrorList(Window owner, IList errorList) {
            if (errorList.Count == 0) {
                HideErrorList();
            return false;
            }
            // The only button has an empty id; ErrorListHandle ignores the id and acts on the
            // selected row.
            CommonUtil.TupleList buttons = new CommonUtil.TupleList() {
                {string.Empty, "选择出库单"}
            };

            // Keeps the window in errorWin so HideErrorList can close it on a later scan whose
            // check finds no problems.
            errorWin = ErrorListWindow.Show(owner,
                    new ErrorListParams() {
                        Title = "出库单信息列表",
                        Head = new CommonUtil.TupleList { { "order_no", "出库单单号" }, { "error", "备注信息" }, { "name", "状态" } },
                        Rows = errorList,
                        Key = "order_no",
                        Buttons = buttons,
                        Click = (Window self, string btn) => ErrorListHandle(self, btn),
                        DblClick = OnDblClickErrorList
                    }
                    );

            return true;
        }

        /// <summary>
        /// Double-clicking a row loads its order number into the scan box and runs the normal scan
        /// path. A row without a number does nothing.
        /// </summary>
        private void OnDblClickErrorList(Window self, Element tr) {
            string orderNo = tr.Field("order_no").Text;
            if (string.IsNullOrEmpty(orderNo)) {
                return;
            }
            Q("#edt_scan_no").SetValue(orderNo, true);
            OnBtnInputScanNo();
        }

        /// <summary>
        /// Does the same for the selected row when the dialog button is pressed. With no selection,
        /// nothing happens.
        /// </summary>
        private void ErrorListHandle(Window self, string btnId) {
            Element tr = self.Q("#error_list").SelectedRow();
            if(tr == null) {
                return;
            }
            string orderNo = tr.Field("order_no").Text;
            Q("#edt_scan_no").SetValue(orderNo, true);
            OnBtnInputScanNo();
        }
        private void HideErrorList() {
            if (errorWin != null) {
                errorWin.Hide();
            }
        }
        /// <summary>
        /// controlType chooses where ShowErrorMsg reports the early checks. The preconditions are
        /// checked in order: operate table scanned (when that option is on), then non-empty input,
        /// then the reused logistics number check.
        /// </summary>
        private bool ScanTradeNo(string logisticsOrtradeNo,int controlType =2) {
            if (operateTable && operateTableName == null) {
                ShowErrorMsg("请先扫描操作台号", false, controlType);
                return false;
            }
            if (string.IsNullOrEmpty(logisticsOrtradeNo)) {
                ShowErrorMsg("输入不能为空", false, controlType);
                return false;
            }
            // When logistics numbers can be reused, the server returns the stock-outs that match
            // the input. Any rows stop the scan so the user can pick one from the error list.
            if (reuseLogisticsNo) {
                IList errorList = DB.Call("wms.stockout.Sales.checkPrintStockoutList", logisticsOrtradeNo) as IList;
                if (ShowCheckErrorList(this, errorList)) {
                    return false;
                }
            }
            IDictionary<string, object> tradeInfo;
            int status = 0;
            // Reset before loading so the new trade starts unchecked.
            isChecked = false;
            try {
                // The flags tell the server whether to include suite details and whether
                // identical-goods inspection is on. The result is expected to be a dictionary.
                tradeInfo = DB.Call("wms.stockout.Sales.getTradeAndDetailForExamine", logisticsOrtradeNo, suiteInfo, IdenticalExamine, false) as IDictionary<string, object>;
                status = (int)CommonUtil.ExtensionMethods.GetValue(tradeInfo, "status", 0);
                // Status 110 is treated as already finished. The stock-out is unloaded and the
                // scan box refocused.
                if (status == 110) {
                    this.stockoutId = 0;
                    // Picks the message target: batch mode gives 5 when all are examined, else 3;
                    // otherwise unique-code mode gives 3 and plain mode gives 2. For example,
                    // batch on with isAllExamined false yields 3.
                    this.ShowErrorMsg("单据已完成", false, examineByPicklist ? isAllExamined ? 5 : 3 : useScCode ? 3 : 2);
                    Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE);
                    return false;
                }

                // With the unique-code feature open, the four collections are rebuilt from this
                // trade alone, so codes from the previous order never mix in.
                if (isScOpen) {
                    allScCodeList.Clear();
                    scanScCodeList.Clear();
                    allScCode2Spec.Clear();
                    barcode2numList.Clear();
                    IList scCodeList = tradeInfo["sc_code_list"] as IList;   
                    isScCode = (bool)tradeInfo["is_sc_code"];    
                    // A trade carrying any unique codes, or flagged is_sc_code, is refused in
                    // batch, identical or fast mode.
                    if (examineByPicklist || IdenticalExamine || fastExamine) {
                        if (scCodeList.Count > 0 || isScCode) {
                            ShowErrorMsg("该单据包含唯一码，不支持波次验货、爆款验货、快速验货，请关闭重试", false, controlType);
                            return false;
                        }
                    }
                    // Codes are stored upper-cased so later scans can be matched regardless of
                    // case. The same code appearing twice makes Dictionary.Add throw, and the
                    // catch below reports that exception.
                    foreach (IDictionary row in scCodeList) {
                        string scCode = row["sc_code"].ToString();
                        int specId = CommonUtil.ExtensionMethods.ToInteger(row["spec_id"]);

                        allScCodeList.Add(scCode.ToUpper());
                        allScCode2Spec.Add(scCode.ToUpper(), specId);
                    }
                    Q("#stockout_list").ListViewClear();
                    //构建 tr
                    object src_order_no = CommonUtil.ExtensionMethods.GetValue(tradeInfo, "src_order_no", string.Empty);
                    object stockout_id = CommonUtil.ExtensionMethods.GetValue(tradeInfo, "stockout_id", 0);
                    object stockout_no = CommonUtil.ExtensionMethods.GetValue(tradeInfo, "stockout_no", string.Empty);
                    object picklist_seq = CommonUtil.ExtensionMethods.GetValue(tradeInfo, "picklist_seq", 0);
                    object status_str = CommonUtil.ExtensionMethods.GetValue(tradeInfo, "status_str", string.Empty);
                    object consign_status_str = CommonUtil.ExtensionMethods.GetValue(tradeInfo, "consign_status_str", string.Empty);
                    object block_reason = CommonUtil.ExtensionMethods.GetValue(tradeInfo, "block_reason", string.Empty);
                    // Adds one row for this stock-out by cloning the hidden template row. Its id,
                    // number and picklist sequence are stored as attributes on the row for later
                    // lookup.
                    Element tr = Q("#stockout_list_temp > tr").Clone().AppendTo(Q("#stockout_list"), true).SetAttr("stockout_id", stockout_id, true).SetAttr("stockout_no", stockout_no, true).SetAttr("picklist_seq",picklist_seq, true);
                    tr.Field("src_order_no").SetValue(src_order_no, true);
                    tr.Field("picklist_seq").SetValue(picklist_seq, true);
                    tr.Field("status_str").SetValue(status_str, true);
                    tr.Field("block_reason").SetValue(block_reason, true);
                    tr.Field("consign_status_str").SetValue(consign_status_str, true);

                    // These casts require both keys to be present and integer-valued. A missing
                    // key or other type throws and is caught below.
                    logisticsPrintStatus = (int)tradeInfo["logistics_print_status"];
                    logisticsId = (int)tradeInfo["logistics_id"];
                    // For a unique-code trade whose logistics bill is unprinted, the saved
                    // template is looked up by print service type and logistics id. A missing
                    // template or "0" means none is set, and the user is offered the settings
                    // dialog.
                    if (logisticsPrintStatus == 0 && isScCode) {
                        PrintTemplateType type = (PrintTemplateType)LDB.Cfg.Get("print_service_logistics_" + logisticsId,0);
                        string printTemplate = LDB.Cfg.Get("print_temp_logistics_" + BatchPrintUtils.GetNameFromType(type, false) + "_"+logisticsId);
                        if (printTemplate == null || printTemplate.Equals("0")) {
                            if (Confirm("物流单未打印，是否马上设置物流单模板？", "示例ERP旗舰版")) {
                                OnClickSetting();
                            }
                        }
                    }
                }
            }
            catch(Exception e) {
                // Any failure while fetching or parsing unloads the stock-out, shows the exception
                // message with the same target rule as status 110, and refocuses the scan box.
                this.stockoutId = 0;
                this.ShowErrorMsg(e.Message, false, examineByPicklist ? isAllExamined ? 5 : 3 : useScCode ? 3 : 2);
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE);
                return false;
            }
            // loadTrade's result becomes the scan result. The target is recomputed from the
            // current modes rather than taken from controlType.
            return loadTrade(tradeInfo, examineByPicklist ? isAllExamined ? 5 : 3 : useScCode ? 3 : 2, 0, logisticsOrtradeNo);

            
        }

        /// <summary>
        /// Replaces the three receiver fields in place with masked copies. Remove followed by Add
        /// avoids a duplicate-key failure on Add, and a missing key simply gets the masked empty
        /// string.
        /// </summary>
        private void Fuzzy(IDictionary<string, object> tradeInfo) {
            string receiver_name = (string)CommonUtil.ExtensionMethods.GetValue(tradeInfo, "receiver_name", string.Empty);
            string receiver_address = (string)CommonUtil.ExtensionMethods.GetValue(tradeInfo, "receiver_address", string.Empty);
            string buyer_nick = (string)CommonUtil.ExtensionMethods.GetValue(tradeInfo, "buyer_nick", string.Empty);

            receiver_name = FuzzyInfo(receiver_name, "receiver_name");
            receiver_address = FuzzyInfo(receiver_address, "receiver_address");
            buyer_nick = FuzzyInfo(buyer_nick, "buyer_nick");

            tradeInfo.Remove("receiver_name");
            tradeInfo.Remove("receiver_address");
            tradeInfo.Remove("buyer_nick");
            tradeInfo.Add("receiver_name", receiver_name);
            tradeInfo.Add("receiver_address", receiver_address);
            tradeInfo.Add("buyer_nick", buyer_nick);
        }

        /// <summary>
        /// Null or empty input gives an empty string, and a single character is returned unmasked.
        /// </summary>
        private string FuzzyInfo(string value, string field) {
            if (value == null || value == string.Empty) {
                return string.Empty;
            }
            int len = value.Length;
            if (len<=1) {
                return value;
            }
            // Names and nicknames keep only their first character, e.g. a 4-letter name becomes
            // its first letter plus "***".
            if("receiver_name".Equals(field) || "buyer_nick".Equals(field)) {
                return value.Substring(0, 1)+"***";
            } else {
                // Addresses keep the first two thirds, using integer division, e.g. length 9 gives
                // index 6, so 6 characters plus "*****"; length 2 gives index 1.
                int index = len*2/3;
                return value.Substring(0, index)+"*****";
            }
            
        }

        /// <summary>
        /// Shows plain receiver details for the nickname, recipient and address fields.
        /// </summary>
        [Event(Code = 1, Cmd = 0x8003, Target = "#customer_nickname,#edt_sendto,#edt_adrr")]
        private void OnShowPhone(Element e, MouseArguments evt) {
            int decryptStockoutId = this.stockoutId;
            // Once the current stock-out is unloaded (id 0), the previous one is used, so details
            // remain viewable after an inspection completes.
            if (this.stockoutId == 0) {
                decryptStockoutId = prevStockoutId;
            }

            int reportType = (int)DB.Call("sales.Decrypt.getDecryptReportInfo", "stockout", decryptStockoutId);
            int decryptType = 0;
            int decryptTime = 0;
            // A positive report type requires the decrypt settings dialog first; cancelling it
            // aborts, and its chosen type and expiry are passed on.
            if(reportType > 0) {
                DecryptSettingParam param = new DecryptSettingParam() { ReportType = reportType };
                if (this.DoModal<DecryptSettingWindow, DecryptSettingParam>(null, param) == IDOK) {
                    decryptType = param.DecryptType;
                    decryptTime = param.ExpireDate;
                    }
                    else {
                        return;
                    }
            }
            PddVirtualUtil.OnShowStockoutPlain(e, evt, decryptStockoutId,1, decryptType,decryptTime);
        }

        /// <summary>
        /// Persists the selected goods labels as a comma-joined list of ids, or an empty string
        /// when nothing is selected. The control may return int[] or object[], so both are handled.
        /// </summary>
        [SelectChanged("#goods_label")]
        void OnSelectChangeGoodsLabels() {
            string labelVal = string.Empty;
            if (Q("#goods_label").Value != null) {
                object value = Q("#goods_label").Value;
                if(value is int[]) {
                    labelVal = string.Join(",", (int[])value);
                } else {
                    labelVal = string.Join(",", (object[])value);
                }
                
            }
            LDB.Cfg.Set("stockout_sales_examine_labels", labelVal);
        }



        /// <summary>
        /// Adds the name of each selected label whose bit is set in the goods mask to speakInfo,
        /// skipping names already queued. A mask of 0 or below, or no selection, adds nothing.
        /// </summary>
        private void prePlayVoice(long mask) {
            if(mask <=0) {
                return;
            }
            //如果没有设置商品维度,不播放
            List<object> labelList;
            if(Q("#goods_label").Value != null) {
                object value = Q("#goods_label").Value;
                if (value is int[]) {
                    labelList = new List<object>(Array.ConvertAll((int[])value, i => (object)i));
                } else {
                    labelList = new List<object>((object[])value);
                }
            } else {
                return;
            }

            if (labelList.Count <= 0) {
                return;
            }

            for (int i = 0; i < labelList.Count; i++) {

                // Label ids act as bit flags: with mask 6 (binary 110), label 2 matches (6 & 2 =
                // 2) while label 1 does not (6 & 1 = 0).
                long label_id = CommonUtil.ExtensionMethods.ToLong(labelList[i]);
                //获取维度的值
                if (((mask & label_id) >= 1) && !speakInfo.Contains(allGoodsLabels.GetValue(label_id, string.Empty))) {
                    speakInfo.Add(allGoodsLabels.GetValue(label_id, string.Empty));
                }
            }
        }

        /// <summary>
        /// Speaks the text with a single shared engine. It is created on first use with the
        /// configured rate, and any failure in creation or speech shows the engine-missing alert.
        /// </summary>
        private void playVoice(string speakStr) {
            try {
                if(tts == null) {
                    tts = new TTS();
                    tts.SetRate(voiceSpeakRate);
                }
                tts.Speak(speakStr);
            } catch {
                this.Alert("TTS引擎加载失败\n请检查或安装“微软TTS语音引擎”后重新配置声音播报", false, "示例ERP旗舰版");
            }
        }

        [Click("#btn_voice_setting")]
        private void OnClickVoiceSetting() {
            if (this.DoModal<CheckVoiceSettingWindow, bool>(null, false) == IDOK) {
                // After the settings dialog returns IDOK, the rate is re-read from config and
                // applied to the existing engine, or to a new one if none exists yet.
                voiceSpeakRate = LDB.Cfg.Get("check_voice_rate", 0);
                try {
                    if (tts == null) {
                        tts = new TTS();
                    }
                    tts.SetRate(voiceSpeakRate);
                } catch {
                    this.Alert("TTS引擎加载失败\n请检查或安装“微软TTS语音引擎”后重新配置声音播报", false, "示例ERP旗舰版");
                }
            }
        }

        /// <summary>
        /// Accepts the typed or scanned operate-table name. A blank value is stored as null so
        /// ScanTradeNo keeps refusing scans.
        /// </summary>
        [Click("#btn_operate_table")]
        private void OnBtnOperateTable() {
            operateTableName = Q("#edt_operate_table").StringValue.Trim();
            if (operateTableName == string.Empty) {
                operateTableName = null;
                Q("#edt_operate_table").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE);
                ShowErrorMsg("操作台号为空，请重新扫描/输入", false);
                return;
            }
            // A valid name locks the input and moves focus to the order scan box for the next
            // step.
            Q("#edt_operate_table").SetState(ElementState.STATE_READONLY, ElementState.STATE_NONE);
            Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE);
        }

        /// <summary>
        /// Unlocks, focuses and clears the input and forgets the name, so a new table must be
        /// entered before scanning continues.
        /// </summary>
        [Click("#btn_revert_operate_table")]
        private void OnBtnRevertOperateTable() {
            Q("#edt_operate_table").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY).SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE).Clear(true);
            operateTableName = null;
        }
        #endregion
    }
}
