/*
 * Collects tracking numbers for returned parcels, either one scan at a time or from a spreadsheet
 * import, and shows them in a grid. An in-memory list of the same numbers is used for duplicate
 * checks. The whole grid is sent to saveLogistics in one call. count, logisticsInfo and the grid
 * rows change together: add, import and delete update all three, and save resets them. The sound
 * toggle, the refund-exists sound toggle and the auto-save toggle are kept in local config, and
 * errors from saving or importing are shown in an ErrorListWindow.
 */
namespace LorreZo.Control {
    using System;
    using System.Linq;
    using Control;
    using Htmlayout;
    using Service;
    using Model;
    using System.Collections.Generic;
    using System.Collections;
    using CommonUtil;

    /// <summary>
    /// Opened from the register with argument 0.
    /// </summary>
    [Window(Title = "退货物流录入", View = "stock/stock_in/sales_refund/refund_logistics_edit.html", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Width = 1024, Height = 600)]
    internal class RefundLogisticsEditWindow : BaseWindow<int> {
        WaveOut audio = null; //声音
        bool isAudio = false; //是否开启声音
        bool isRefundAudio = false; //是否展示有退单物流声音
        /// <summary>
        /// Number of pending rows in the grid, kept equal to the size of logisticsInfo and shown in
        /// #logistics_count.
        /// </summary>
        int count = 0; //计数
        bool autoSave = false; //是否开始自动保存
        /// <summary>
        /// Cap on pending rows for manual entry and for import, and the upper limit for the
        /// auto-save threshold.
        /// </summary>
        int maxCount = 500; //每次录入物流数量超过500个的提示
        int autoSaveCount = 1; //自动保存触发个数
        /// <summary>
        /// Numbers already in the grid, as stored after keyword trimming; it is cleared on save.
        /// </summary>
        ArrayList logisticsInfo = new ArrayList();//已录入物流单号集合
        ErrorListWindow errorWin = null;
        /// <summary>
        /// Stays null when the keyword setting is empty, and is passed as it is to
        /// RefundUtils.subStrByKey.
        /// </summary>
        string[] keyWordList;
        protected override void OnLoad() {
            //加载音频
            audio = ControlUtils.LoadStdWave(this, "sf");
            //设置checked选线
            this.isAudio = LDB.Cfg.Get("refund_logistics_edit_is_audio", false);
            this.isRefundAudio = LDB.Cfg.Get("has_refund_by_logisitcs_audio", false);
            this.autoSave = LDB.Cfg.Get("refund_logistics_auto_save", false);
            Q("#refund_logistics_edit_is_audio").SetValue(this.isAudio);
            Q("#has_refund_by_logisitcs_audio").SetValue(this.isRefundAudio);
            Q("#refund_logistics_auto_save").SetValue(this.autoSave);
            //初始化已录入物流单号集合
            this.logisticsInfo = new ArrayList();
            //自动保存数量
            Q("#auto_logistics").SetValue(LDB.Cfg.Get("auto_logistics_save", 1));
            // The threshold is read back from the field after it is set, so the value in force is
            // whatever the field holds.
            this.autoSaveCount = Q("#auto_logistics").Value.ToInteger();

            // The keywords come from the shared DB config as a comma-separated list, not from the
            // local LDB config that holds the toggles.
            string keywords = DB.Cfg.Get("smart_stockin_filter_logistics_keywords");
            if (!string.IsNullOrEmpty(keywords)) {
                this.keyWordList = keywords.Split(',');
            }

            // Runs once at load so that the refund-sound checkbox is enabled or disabled to match
            // the loaded sound setting.
            this.changeAutoFill();
        }

        /// <summary>
        /// 修改是否开启声音
        /// </summary>
        [ButtonStateChanged("#refund_logistics_edit_is_audio")]
        private void changeAutoFill() {
            this.isAudio = Q("#refund_logistics_edit_is_audio").BoolValue;
            LDB.Cfg["refund_logistics_edit_is_audio"] = Q("#refund_logistics_edit_is_audio").BoolValue;
            // The refund-exists sound depends on sound being on: turning sound off unticks and
            // disables it, and the call below then stores false for it as well.
            if (!this.isAudio) {
                Q("#has_refund_by_logisitcs_audio").SetValue(false).SetState(ElementState.STATE_DISABLED);
            } else {
                Q("#has_refund_by_logisitcs_audio").ChangeState(false, ElementState.STATE_DISABLED);
            }
            this.changeRefundAutoFill();
        }

        [ButtonStateChanged("#has_refund_by_logisitcs_audio")]
        private void changeRefundAutoFill() {
            this.isRefundAudio = Q("#has_refund_by_logisitcs_audio").BoolValue;
            LDB.Cfg["has_refund_by_logisitcs_audio"] = Q("#has_refund_by_logisitcs_audio").BoolValue;
        }

        [ButtonStateChanged("#refund_logistics_auto_save")]
        private void changeAutoSave() {
            this.autoSave = Q("#refund_logistics_auto_save").BoolValue;
            LDB.Cfg["refund_logistics_auto_save"] = Q("#refund_logistics_auto_save").BoolValue;
        }
        protected override void OnUnload() {
            if (audio != null) {
                audio.Close();
            }
            // Closing the window always ends the dialog with 1.
            EndDialog(1);
        }

        /// <summary>
        /// On success only a sound plays and errMsg is ignored. On failure a sound plays when sound
        /// is enabled, and the message is always shown.
        /// </summary>
        private void ShowErrorMsg(string errMsg, bool issucess) {
            if (issucess) {
                if (audio != null && isAudio) {
                    audio.Play("s");
                }
            } else {
                if (audio != null && isAudio) {
                    audio.Play("f");
                }
                Alert(errMsg);
            }
        }

        [Click("#btn_add")]
        void OnClickAdd() {
            var logisticsId = Q("#logistics_id").Value.ToInteger();
            if (logisticsId <= 0) {
                this.ShowErrorMsg("请选择物流公司", false);
                return;
            }
            // Once 500 rows are pending, further scans are refused until the user saves; the input
            // is cleared so the next scan starts empty.
            if (this.count >= this.maxCount) {
                this.ShowErrorMsg("当前界面物流单号过多,请先保存后再重新录入", false);
                Q("#logistics_no").SetValue("").SetState(ElementState.STATE_FOCUS);
                return;
            }
            //获取物流公司名称
            var logisticsName = Q("#logistics_id").Q(string.Format("option[value='{0}']", logisticsId)).GetText().ToString();
            // Line breaks and tabs from the scanner are removed before the empty and length
            // checks, and the 40-character limit is checked before keyword trimming.
            var logisticsNo = Q("#logistics_no").StringValue.Replace("\n", string.Empty).Replace("\t", string.Empty).Replace("\r", string.Empty).Trim();

            if (logisticsNo == string.Empty) {
                Q("#logistics_no").SetState(ElementState.STATE_FOCUS);
                return;
            }
            if (logisticsNo.Length > 40) {
                this.ShowErrorMsg("物流单号超长", false);
                return;
            }
            // The number is trimmed by the configured keywords before it is checked, stored and
            // shown, so the duplicate check compares it with the stored cut values.
            logisticsNo = RefundUtils.subStrByKey(logisticsNo, this.keyWordList, 7);
            if (this.logisticsInfo.Contains(logisticsNo)) {
                this.ShowErrorMsg(logisticsNo + "此物流单号已录入", false);
                Q("#logistics_no").SetValue("").SetState(ElementState.STATE_FOCUS);
                return;
            }

            this.logisticsInfo.Add(logisticsNo);
            // Each new row is a copy of the hidden template row in #logistics_list_temp; the
            // company id is kept as a data attribute so that save can read it.
            var logistics_list_tr = Q("#logistics_list_temp > tr").Clone().AppendTo(Q("#refund_logistics_list"));
            logistics_list_tr.Field("logistics_no").SetValue(logisticsNo);
            logistics_list_tr.Field("logistics_name").SetValue(logisticsName);
            logistics_list_tr.SetAttr("data-logistics_id", logisticsId);
            this.count++;
            //判断是否开启自动保存
            if (this.autoSave && this.count >= this.autoSaveCount) {
                this.OnLogisticSave();
            }

            Q("#logistics_count").SetValue(this.count);
            Q("#logistics_no").SetValue("").SetState(ElementState.STATE_FOCUS);

            // With the refund sound on (and sound itself on), the number is looked up: if no
            // refund is found, the failure sound plays with no alert; otherwise the success sound
            // plays.
            if (this.isRefundAudio) {
                if (audio != null && isAudio) {
                    var result = (bool)DB.Call("wms.stockin.RefundLogistics.isExitRefund", new object[] { logisticsNo });
                    if (!result) {
                        audio.Play("f");
                    } else {
                        this.ShowErrorMsg(string.Empty, true);
                    }
                }
            } else {
                this.ShowErrorMsg(string.Empty, true);
            }
        }

        [Click("#btn_save")]
        private void OnLogisticSave() {
            // If validation fails, nothing is saved, including an auto-save started from
            // OnClickAdd, and the rows stay pending.
            if (!this.Validate()) {
                return;
            }
            var paramList = new List<object>();
            Q("#refund_logistics_list").ForEach(element => {
                // Each non-header row becomes a map of four fields; manual scans never set
                // stockin_flag or remark, so those keep the template row's values.
                var param = element.Fields(true, new[] { "logistics_no", "logistics_id", "stockin_flag", "remark" });
                paramList.Add(param);
            }, "tr:not(.header)");
            if (paramList.Count <= 0) {
                this.ShowErrorMsg("请先添加物流单号", false);
                return;
            }
            // The grid is cleared even when some rows fail. Failed numbers with their reasons are
            // only shown in the error window and have to be entered again.
            var errors = (IList)DB.Call("wms.stockin.RefundLogistics.saveLogistics", paramList);
            if (errors.Count > 0) {
                ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "物流单号错误列表",
                    Head = new CommonUtil.TupleList {
                        {"order_no","物流单号"},
                        {"error","错误原因"}
                    },
                    Rows = errors
                });
            }
            Q("#refund_logistics_list").ListViewClear(); //清空退货列表
            this.logisticsInfo.Clear();
            this.count = 0;
            Q("#logistics_count").SetValue(this.count);
            Q("#logistics_no").SetValue("").SetState(ElementState.STATE_FOCUS);
        }

        /// <summary>
        /// 双击删除录入列表
        /// </summary>
        [DblClickTR("#refund_logistics_list")]
        void OnDbClickLogisticsList() {
            if (!Confirm("是否要删除此物流单号")) {
                return;
            }
            var logisticsNo = Q("#refund_logistics_list > tr:checked").Field("logistics_no").Value;
            // Removing the number from logisticsInfo lets it be scanned again, and count is
            // lowered to match the removed row.
            this.logisticsInfo.Remove(logisticsNo);
            Q("#refund_logistics_list > tr:checked").Destroy(true);
            this.count--;
            Q("#logistics_count").SetValue(this.count);
            Q("#logistics_no").SetValue("").SetState(ElementState.STATE_FOCUS);
        }

        /// <summary>
        /// 修改autologistics的值后，失去焦点事件
        /// </summary>
        [EditValueChanged("#auto_logistics")]
        [LostFocus("#auto_logistics")]
        void OnChangAutoLogistics(Element e) {
            var currNum = Q("#auto_logistics").Value.ToInteger();
            // A value of 0 or less is rejected, and the previous threshold stays in force.
            if (currNum <= 0) {
                this.ShowErrorMsg("请输入自动保存的数量", false);
                return;
            }
            // Values above maxCount are clamped: entering 800 stores 500 in the config, the field
            // and autoSaveCount.
            if (currNum > this.maxCount) {
                this.ShowErrorMsg("数量过大,请重新录入", false);
                LDB.Cfg.Set("auto_logistics_save", this.maxCount);
                this.autoSaveCount = this.maxCount;
                e.SetValue(this.maxCount);
                e.SetState(ElementState.STATE_FOCUS);
                return;
            }
            LDB.Cfg.Set("auto_logistics_save", currNum);
            this.autoSaveCount = currNum;
        }

        [Click("[import_code=refund_logistics_import] button")]
        void OnImportData(Element btn) {
            // Import needs an empty grid, so the imported rows and count start from zero.
            if (this.count > 0) {
                Alert("请先保存或者删除当前录入物流单号再执行导入");
                return;
            }
            //导入后的数据
            var rows = Q("[import_code=refund_logistics_import]").importQuery("wms.stockin.RefundLogistics.importRefundLogistics");
            // A null result ends the import with no message. Each returned row carries error_msg,
            // which is empty for rows that can be used.
            if (rows == null) {
                return;
            }
            var tempList = new List<Row>();
            var errorList = new List<Dictionary<string, object>>();
            // Rows with an error message are copied, with their display fields, into errorList for
            // the error window; all other rows go on to the grid.
            foreach (Row row in rows) {
                var error = row["error_msg"].ToString();
                if (string.IsNullOrEmpty(error)) {
                    tempList.Add(row);
                } else {
                    var temp = new Dictionary<string, object>();
                    temp.Add("logistics_name", row.GetValue("logistics_name", string.Empty).ToString());
                    temp.Add("logistics_no", row.GetValue("logistics_no", string.Empty).ToString());
                    temp.Add("stockin_flag_str", row.GetValue("stockin_flag_str", string.Empty).ToString());
                    temp.Add("remark", row.GetValue("remark", string.Empty).ToString());
                    temp.Add("error", error);
                    errorList.Add(temp);
                }
            }
            foreach (Row row in tempList) {
                var logisticsId = row["logistics_id"].ToInteger();
                var logisticsName = row["logistics_name"].ToString();
                var logisticsNo = row["logistics_no"].ToString();
                var stockinFlag = row["stockin_flag"].ToInteger();
                var remark = row["remark"].ToString();
                // Numbers repeated in the file are skipped without a message, and imported numbers
                // are not trimmed by the keywords.
                if (this.logisticsInfo.Contains(logisticsNo)) {
                    continue;
                }
                this.logisticsInfo.Add(logisticsNo);
                var logistics_list_tr = Q("#logistics_list_temp > tr").Clone().AppendTo(Q("#refund_logistics_list"));
                logistics_list_tr.Field("logistics_no").SetValue(logisticsNo);
                logistics_list_tr.Field("logistics_name").SetValue(logisticsName);
                logistics_list_tr.Field("stockin_flag").SetValue(stockinFlag);
                logistics_list_tr.Field("remark").SetValue(remark);
                logistics_list_tr.SetAttr("data-logistics_id", logisticsId);
                this.count++;
                // The check comes after the append. With 600 usable rows, exactly 500 are shown,
                // the alert appears, and the rest are dropped without being added to errorList.
                if (this.count >= this.maxCount) {
                    Alert("导入超出" + this.maxCount + "的数据不展示");
                    break;
                }
            }
            // When any row failed, the error window is shown instead of the completion message.
            if (errorList.Count > 0) {
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "导入失败的退货物流",
                    Head = new CommonUtil.TupleList {
                        {"logistics_name","物流公司"},
                        {"logistics_no","物流单号"},
                        {"stockin_flag_str","入库标记"},
                        {"remark","备注"},
                        {"error","错误原因"}
                    },
                    Rows = errorList
                });
            } else {
                Alert("导入完成");
            }
        }
    }
}
