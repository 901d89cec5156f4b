/*
 * Runs a scan-driven packing window for sales stockout orders, where a scanned logistics or
 * stockout number loads the order, its logistics rows and its goods lines. Barcode scans,
 * double-clicks and edits move quantities from the order lines into the pack-detail rows of the
 * checked logistics row, and OnChangeTr keeps the packed and remaining counts in step. Unsaved
 * pack edits are tracked by an is_changed attribute on the logistics row named by currentRecId,
 * and OnClickSavePack sends them to the server. Saving can go on to examine, auto-print logistics
 * and pack slips, and open the add-logistics dialog, depending on the toggles read in OnLoad. The
 * fields stockoutId, logisticsId, logisticsNo, status and isHasRefund hold the loaded order, and
 * most actions check them first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// Window bound to its HTML view; all state lives in the fields below and is replaced each time
    /// OnClickConfirm loads an order.
    /// </summary>
    [Window(View = "stock/stock_sales/stock_sales_add_logistics.html",
        Title = "物流操作",
        Width = 700,
        Height = 350,
        Style = Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX)
    ]
    class StockSalesAddLogisticsWindow : BaseWindow<object>
    {
        // 音频
        private WaveOut audio;
        // 语音播报
        private bool enableAudio;
        /// <summary>
        /// When set, ShowMsg also raises an Alert for error messages, not only the coloured status
        /// text.
        /// </summary>
        private bool enableMsgbox;
        /// <summary>
        /// When set, a successful save that still leaves unpacked goods opens the add-logistics
        /// dialog in autoSave mode.
        /// </summary>
        private bool autoAddLogistic;
        /// <summary>
        /// When set, a save that leaves every order line fully packed runs Examine at once.
        /// </summary>
        private bool autoExamine;
        private bool autoPrintLogistics;
        /// <summary>
        /// Radio value read from config: 0 prints all logistics after Examine, 1 prints the checked
        /// rows after every save, 2 prints all after a save that completes packing.
        /// </summary>
        private int autoPrintLogisticsType;
        private bool autoPrintPack;
        /// <summary>
        /// Same value scheme as autoPrintLogisticsType, applied to pack slips.
        /// </summary>
        private int autoPrintPackType;
        /// <summary>
        /// When set, one scan or double-click packs the whole remaining quantity of a line instead
        /// of a single unit.
        /// </summary>
        private bool scanGoodsOnce;
        /// <summary>
        /// When set, each successful barcode scan checks the affected pack row and moves focus to
        /// the remark edit.
        /// </summary>
        private bool scanGoodsAfterScanRmark;
        private int tradeId = 0;
        private string logisticsNo = string.Empty;
        private string stockoutNo = string.Empty;
        private int stockoutId;
        private int logisticsId;
        /// <summary>
        /// Shared batch-print context taken by key in OnLoad and released by the same key in
        /// OnUnload; OnClickSetting clears it so new settings take effect.
        /// </summary>
        private BatchPrintUtils.BatchPrintContext printContext = null;
        /// <summary>
        /// Status thresholds: at or above 90 the change-logistics button is enabled; at or above
        /// 110 packing edits, deletions and saves are refused.
        /// </summary>
        private int STATUS_DELAY_CONSIGNED = 90;
        private int STATUS_COMPLETE = 110;
        /// <summary>
        /// Record id of the logistics row whose pack details are shown; save and row switching find
        /// that row through this id to read its is_changed flag.
        /// </summary>
        private int currentRecId;
        private int status = 0;
        /// <summary>
        /// Config flag that makes OnClickConfirm check the print list first and makes
        /// BtnChangeLogistics reload by stockout number.
        /// </summary>
        private bool reuseLogisticsNo = false;
        /// <summary>
        /// Set by OnClickConfirm from the server; gates adding and changing logistics.
        /// </summary>
        private bool isHasRefund = false;

        /// <summary>
        /// Container of the trade fields; OnClickConfirm clears and rebinds every element carrying
        /// a field attribute inside it.
        /// </summary>
        [Bind("#trade_info")]
        private Element tradeInfoElement;

        /// <summary>
        /// Kept so HideErrorList can close the list when a later check returns no rows.
        /// </summary>
        protected ErrorListWindow errorWin;

        private bool showCsReamrk;

        /// <summary>
        /// Lets a refunded order still add or change logistics after a confirm prompt.
        /// </summary>
        private bool refundCanChangeLogistic = false;

        public StockSalesAddLogisticsWindow()
        {
        }

        /// <summary>
        /// Reads every toggle from local config, restores the radio choices, attaches the three
        /// lists to their server data sources and takes the print-context reference.
        /// </summary>
        protected override void OnLoad()
        {
            enableAudio = LDB.Cfg.Get("stockout_sales_addlogistics_audio", false);
            enableMsgbox = LDB.Cfg.Get("stockout_sales_addlogistics_msgbox", false);
            autoAddLogistic = LDB.Cfg.Get("stockout_sales_addlogistics_auto", false);
            autoExamine = LDB.Cfg.Get("stockout_sales_addlogistics_auto_examine", false);
            scanGoodsOnce = LDB.Cfg.Get("stockout_sales_addlogistics_scan_goods_once", false);
            scanGoodsAfterScanRmark = LDB.Cfg.Get("stockout_sales_addlogistics_scan_goods_after_scan_remark", false);
            refundCanChangeLogistic = LDB.Cfg.Get("stockout_sales_refund_can_change_logistic", false);

            showScanRemark();

            autoPrintLogistics = LDB.Cfg.Get("stockout_sales_addlogistics_auto_print_logistics", false);
            autoPrintLogisticsType = LDB.Cfg.Get("stockout_sales_addlogistics_auto_print_type", 0);
            // Checks the radio whose value equals the stored type; the selector is built from the
            // number, so a stored value with no matching radio checks nothing.
            Q("widget[name='stockout_sales_addlogistics_auto_print_type']" + "[value = '" + autoPrintLogisticsType + "']")
                .SetValue(true, true);

            autoPrintPack = LDB.Cfg.Get("stockout_sales_addlogistics_auto_print_pack", false);
            autoPrintPackType = LDB.Cfg.Get("stockout_sales_addlogistics_auto_print_pack_type", 0);
            Q("widget[name='stockout_sales_addlogistics_auto_print_pack_type']" + "[value = '" + autoPrintPackType + "']")
                .SetValue(true, true);

            // Must be paired with releaseRef in OnUnload under the same key.
            printContext = BatchPrintUtils.BatchPrintContext.getRef("sales_add_logistics");

            // Attaching only names the data source; rows are fetched later by DbBind calls with
            // the stockout or logistics record id.
            Q("#logistics_list").Xcall("attach", new Object[] { "wms.stockout.Sales.getLogisticsOrderList" });
            Q("#stockout_order_detail_list").Xcall("attach", new Object[] { "wms.stockout.Pack.queryDiff" });
            Q("#stock_pack_detail_list").Xcall("attach", new Object[] { "wms.stockout.Pack.queryPackDetail" });

            audio = ControlUtils.LoadStdWave(this, "sfn", false);

            // Read from the DB config rather than the local LDB config used for the other flags.
            reuseLogisticsNo = DB.Cfg.Get("stockout_reuse_logistics_no", false);

            showCsReamrk = LDB.Cfg.Get("stockout_sales_addlogistics_show_cs_remark", false);
            if (showCsReamrk)
            {
                this.Q("#cs_remark").SetStyleAttr("display", "block");
            }
            else
            {
                this.Q("#cs_remark").SetStyleAttr("display", "none");
            }

            // Delayed by 10 ms so the focus is set after the view has finished loading.
            Window.SetTimeout(() =>
            {
                Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);
            }, 10);           
        }

        /// <summary>
        /// Shows the remark input only while remark-after-scan mode is on; called at load and
        /// whenever that checkbox toggles.
        /// </summary>
        private void showScanRemark()
        {
            if (scanGoodsAfterScanRmark)
            {
                Q("#scan_remark").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#scan_remark").SetStyleAttr("display", "none");
            }
        }

        /// <summary>
        /// Releases the print-context reference taken in OnLoad.
        /// </summary>
        protected override void OnUnload()
        {
            BatchPrintUtils.BatchPrintContext.releaseRef("sales_add_logistics");
        }

        /// <summary>
        /// Each checkbox names its setting in lp_key; this handler only updates the matching
        /// in-memory flag, and two keys also toggle element visibility.
        /// </summary>
        [ButtonStateChanged("widget[type=checkbox]")]
        private void OnSwitchChange(Element e)
        {
            switch (e.Attr("lp_key"))
            {
                case "stockout_sales_addlogistics_audio":
                    this.enableAudio = e.BoolValue;
                    break;
                case "stockout_sales_addlogistics_msgbox":
                    this.enableMsgbox = e.BoolValue;
                    break;
                case "stockout_sales_addlogistics_auto":
                    autoAddLogistic = e.BoolValue;
                    break;
                case "stockout_sales_addlogistics_auto_examine":
                    autoExamine = e.BoolValue;
                    break;
                case "stockout_sales_addlogistics_auto_print_logistics":
                    autoPrintLogistics = e.BoolValue;
                    break;
                case "stockout_sales_addlogistics_auto_print_pack":
                    autoPrintPack = e.BoolValue;
                    break;
                case "stockout_sales_addlogistics_scan_goods_once":
                    scanGoodsOnce = e.BoolValue;
                    break;
                case "stockout_sales_addlogistics_scan_goods_after_scan_remark":
                    scanGoodsAfterScanRmark = e.BoolValue;
                    showScanRemark();
                    break;
                case "stockout_sales_refund_can_change_logistic":
                    refundCanChangeLogistic = e.BoolValue;
                    break;
                case "stockout_sales_addlogistics_show_cs_remark":
                    showCsReamrk = e.BoolValue;
                    if (showCsReamrk)
                    {
                        this.Q("#cs_remark").SetStyleAttr("display", "block");
                    }
                    else
                    {
                        this.Q("#cs_remark").SetStyleAttr("display", "none");
                    }
                    break;
            }
        }

        /// <summary>
        /// Radio groups persist their choice to local config here, so the next OnLoad restores it.
        /// </summary>
        [ButtonStateChanged("widget[type=radio]")]
        private void OnRadioChanged(Element e)
        {
            switch (e.Attr("name"))
            {
                case "stockout_sales_addlogistics_auto_print_type":
                    this.autoPrintLogisticsType = e.AttrInt("value");
                    LDB.Cfg.Set("stockout_sales_addlogistics_auto_print_type", autoPrintLogisticsType);
                    break;
                case "stockout_sales_addlogistics_auto_print_pack_type":
                    this.autoPrintPackType = e.AttrInt("value");
                    LDB.Cfg.Set("stockout_sales_addlogistics_auto_print_pack_type", autoPrintPackType);
                    break;
            }
        }

        /// <summary>
        /// Returns true only when the list has rows and was shown, which tells OnClickConfirm to
        /// stop; an empty list hides any earlier list window and returns false.
        /// </summary>
        private bool ShowErrorList(Window owner, IList errorList)
        {
            if (errorList.Count == 0)
            {
                HideErrorList();
                return false;
            }
            TupleList buttons = new TupleList
                {
                    {"", "选择出库单"},
                };
            // Rows are keyed by order_no; both the button and a double-click put that number in
            // the scan edit and re-run OnClickConfirm.
            errorWin = ErrorListWindow.Show(owner, new ErrorListParams
            {
                Title = "出库单信息列表",
                Head = new TupleList
                    {
                        {"order_no", "出库单单号"},
                        {"error", "备注信息"},
                        {"name", "状态"}
                    },
                Rows = errorList,
                Key = "order_no",
                Buttons = buttons,
                Click = (Window self, string btn) =>
                {
                    ErrorListHandle(self, btn);
                },
                DblClick = OnDblClickErrorList
            });
            return true;
        }

        /// <summary>
        /// Rows with an empty order number are ignored; otherwise the picked order is loaded as if
        /// it had been typed.
        /// </summary>
        private void OnDblClickErrorList(Window self, Element tr)
        {
            var orderNo = tr.Field("order_no").Text;
            if (string.IsNullOrEmpty(orderNo))
            {
                return;
            }
            Q("#edt_trade_no").SetValue(orderNo);
            OnClickConfirm();
        }

        /// <summary>
        /// Uses the row selected in the list window; with nothing selected the button does nothing.
        /// </summary>
        private void ErrorListHandle(Window self, string btnId)
        {
            var row = self.Q("#error_list").SelectedRow();
            if (row == null)
            {
                return;
            }
            var code = row.Field("order_no").Text;
            Q("#edt_trade_no").SetValue(code);
            OnClickConfirm();
        }

        private void HideErrorList()
        {
            if (errorWin != null)
            {
                errorWin.Hide();
            }
        }

        /// <summary>
        /// Loads an order from the typed logistics or stockout number: resolves duplicates, clears
        /// the form, fetches and masks the trade, binds the three lists and selects the main
        /// logistics row.
        /// </summary>
        [Click("#btn_confirm")]
        private void OnClickConfirm()
        {
            isHasRefund = false;
            var editElement = Q("#edt_trade_no");
            var tradeNo = editElement.StringValue.Trim();
            if (tradeNo == string.Empty)
            {
                ShowMsg("请输入物流单号或出库单号", true);
                return;
            }
            // A count above 1 means the number matches several stockout orders, so the user picks
            // one and its stockout number replaces the typed value; cancelling stops the load.
            var count = (int)DB.Call("wms.stockout.Sales.getStockOrderCount", tradeNo);
            if (count > 1)
            {
                StockOutOrderSelectParams act = new StockOutOrderSelectParams
                {
                    logisticsno = tradeNo,
                    isshow = false
                };
                if (DoModal<StockOutOrderSelectWindow, StockOutOrderSelectParams>(null, act) != ModalResult.OK)
                {
                    return;
                }
                tradeNo = act.stockOutNo;

            }

            Q("#btn_change_logistics").SetState(ElementState.STATE_DISABLED);
            Q("#txt_tradeerror").SetValue(string.Empty);

            // The edit and the trade fields are cleared before the server calls, so a failed load
            // leaves the form empty.
            editElement.SetValue(string.Empty);
            tradeInfoElement.ForEach((e) =>
            {
                e.SetValue(string.Empty);
            }, "[field]");
            if (reuseLogisticsNo)
            {
                var errorList = (IList)DB.Call("wms.stockout.Sales.checkPrintStockoutList", tradeNo);
                if (ShowErrorList(this, errorList))
                {
                    return;
                }
            }
            try
            {
                // The FREE scan operation is passed to the lookup; Fuzzy masks the personal fields
                // before they are bound to the view.
                var tradeInfo = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.getTrade", tradeNo, ScanOperation.FREE);
                Fuzzy(tradeInfo);
                tradeInfoElement.Bind(tradeInfo);
                tradeId = tradeInfo["trade_id"].ToInteger();
                stockoutId = tradeInfo["stockout_id"].ToInteger();
                logisticsId = tradeInfo["logistics_id"].ToInteger();
                logisticsNo = tradeInfo["logistics_no"].ToString();
                // The stockout number is read back from the bound #stockout_no element, not from
                // the trade dictionary.
                stockoutNo = Q("#stockout_no").GetValue().ToString();
                status = tradeInfo["status"].ToInteger();
                // SetState's second argument clears a state, so this removes the disabled state
                // set earlier; orders below 90 keep the button disabled.
                if (status >= STATUS_DELAY_CONSIGNED)
                {
                    Q("#btn_change_logistics").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
                }

                Q("#logistics_list").DbBind("wms.stockout.Sales.getLogisticsOrderList", new object[] { stockoutId });
                Q("#stockout_order_detail_list").DbBind("wms.stockout.Pack.queryDiff", new object[] { stockoutId });
                // Lines with nothing left to pack are marked is_over and greyed, which the scan
                // and double-click handlers check before adding more.
                Q("#stockout_order_detail_list").ForEach((Element element) =>
                {
                    var diffNum = element.Field("diff_num").DecimalValue;
                    if (diffNum == 0)
                    {
                        element.SetAttr("is_over", 1).SetStyleAttr("background", "gray");
                    }
                }, "tr:not(.header):not([deleted])");
                Q("#stock_pack_detail_list").ListViewClear();
                // Finds the logistics row holding the main logistics number; currentRecId is set
                // to it first, so OnClickPackListTr sees no pending edits and loads that row's
                // pack details.
                var trEle = Q($"#logistics_list > tr[data-logistics_no = {logisticsNo}]");
                if (trEle != null)
                {
                    trEle.SetState(ElementState.STATE_CHECKED);
                    currentRecId = trEle.RecId();
                    OnClickPackListTr(trEle);
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                }

                // The refund check runs after the order is fully shown, so a refunded order is
                // still displayed while the flag blocks later actions.
                isHasRefund = (bool)DB.Call("wms.stockout.Sales.isHasRefund", stockoutId);
                if (isHasRefund)
                {
                    ShowMsg("订单有退款", true);
                    return;
                }
            }
            catch (Exception ex)
            {
                // On any failure the ids and status are reset so later actions treat the window as
                // having no order.
                stockoutId = 0;
                status = 0;
                currentRecId = 0;
                this.Q("#logistics_list").ListViewClear();
                this.Q("#stockout_order_detail_list").ListViewClear();
                ShowMsg(ex.ToString(), true);
                editElement.SetState(ElementState.STATE_FOCUS);
            }
        }

        /// <summary>
        /// Fires on mouse-down in the four masked fields but acts only when the click lands on the
        /// field icon.
        /// </summary>
        [Event(Code = (uint)EventGroups.HANDLE_MOUSE,
        Cmd = (uint)MouseEvents.DOWN,
        Target = "widget[field='receiver_mobile'],widget[field='receiver_name'],widget[field='buyer_nick'],widget[field='receiver_address']")]
        private void OnShowPhone(Element e, MouseArguments evt)
        {
            if (!evt.IsOnIcon)
            {
                return;
            }
            // A positive report type means a decrypt setting must be chosen first; cancelling that
            // dialog leaves the field masked.
            var reportType = (int)DB.Call("sales.Decrypt.getDecryptReportInfo", "trade", args);
            var decryptType = 0;
            var expireDate = 0;
            if (reportType > 0)
            {
                DecryptSettingParam act = new DecryptSettingParam
                {
                    ReportType = reportType
                };
                if (DoModal<DecryptSettingWindow, DecryptSettingParam>(null, act) == ModalResult.OK)
                {
                    decryptType = act.DecryptType;
                    expireDate = act.ExpireDate;
                }
                else
                {
                    return;
                }
            }
            var eventId = Utils.CallFxgEventId();
            var field = e.Attr("field");
            // Fetches the unmasked value for this field of the loaded trade and shows it in place
            // of the masked text.
            var value = DB.Call("sales.TradeQuery.getUnFuzzyInfo", tradeId, field, decryptType, expireDate, eventId);
            e.SetValue(value);
        }

        /// <summary>
        /// Replaces the four personal fields in the trade dictionary with masked copies; a missing
        /// key becomes an empty string.
        /// </summary>
        private void Fuzzy(IDictionary<string, object> tradeInfo)
        {
            var mobile = (string)tradeInfo.GetValue("receiver_mobile", string.Empty);
            var receiverName = (string)tradeInfo.GetValue("receiver_name", string.Empty);
            var receiverAddress = (string)tradeInfo.GetValue("receiver_address", string.Empty);
            var nickName = (string)tradeInfo.GetValue("buyer_nick", string.Empty);

            mobile = FuzzyInfo(mobile, "receiver_mobile");
            receiverName = FuzzyInfo(receiverName, "receiver_name");
            receiverAddress = FuzzyInfo(receiverAddress, "receiver_address");
            nickName = FuzzyInfo(nickName, "buyer_nick");

            // Each key is removed before Add because IDictionary.Add rejects a key that is already
            // present.
            tradeInfo.Remove("receiver_mobile");
            tradeInfo.Remove("receiver_name");
            tradeInfo.Remove("receiver_address");
            tradeInfo.Remove("buyer_nick");

            tradeInfo.Add("receiver_mobile", mobile);
            tradeInfo.Add("receiver_name", receiverName);
            tradeInfo.Add("receiver_address", receiverAddress);
            tradeInfo.Add("buyer_nick", nickName);
        }

        /// <summary>
        /// Masks a value by field kind; empty or null gives an empty string and a single character
        /// is returned unchanged.
        /// </summary>
        private string FuzzyInfo(string value, string field)
        {
            if (value == null || value == string.Empty)
            {
                return string.Empty;
            }

            var valueLen = value.Length;
            if (valueLen <= 1)
            {
                return value;
            }

            // Names keep only the first character, so a three-letter name becomes its first letter
            // followed by three asterisks.
            if (("receiver_name").Equals(field) || ("buyer_nick").Equals(field))
            {
                return value.Substring(0, 1) + "***";
            }

            if (("receiver_address").Equals(field))
            {
                // Addresses keep the first two thirds by integer division: a 30-character address
                // keeps 20 characters and gets five asterisks.
                var len = (valueLen * 2) / 3;
                return value.Substring(0, len) + "*****";
            }
            // Other values (the mobile) longer than 8 keep the first length-8 and last 4
            // characters: an 11-digit number keeps 3, then four asterisks, then the last 4.
            if (valueLen > 8)
            {
                return value.Substring(0, valueLen - 8) + "****" + value.Substring(valueLen - 4);
            }
            // Values of 5 to 8 characters keep the first length-5 and last 2 characters: 6
            // characters give 1, three asterisks, then 2; 5 characters give three asterisks and
            // the last 2. Values of 4 or fewer are returned unchanged.
            if (valueLen > 4)
            {
                return value.Substring(0, valueLen - 5) + "***" + value.Substring(valueLen - 2);
            }

            return value;
        }

        [Click("#btn_add_logistics")]
        private void OnAddLogistics()
        {
            OnAddLogistics(false);
        }

        #region 追加物流
        /// <summary>
        /// Confirms the checked logistics row with the server; with no row checked it returns
        /// without a message.
        /// </summary>
        [Command("#mnu_btn_confirm_logistic")]
        private void OnConfirmAppendLogistics()
        {           
            var ele = Q("#logistics_list > tr:checked");
            if (stockoutId == 0)
            {
                Alert("请选择出库单");
                return;
            }

            if (ele != null)
            {
                var recId = ele.RecId();
                var confirmFlag = (bool)DB.Call("wms.stockout.Sales.confirmAppendLogistics", recId);
                if (!confirmFlag)
                {
                    Alert("确认预支单号失败或者不支持");
                    return;
                }              
            }           
        }
        #endregion

        /// <summary>
        /// Opens the multi-logistics dialog for the loaded order; autoSave is true only when
        /// reached from a save with goods still unpacked.
        /// </summary>
        private void OnAddLogistics(bool autoSave)
        {
            if (isHasRefund)
            {
                // A refunded order proceeds only when refundCanChangeLogistic is on and the user
                // confirms; otherwise the refund message is shown.
                if ((refundCanChangeLogistic && !Confirm("该订单有退款，是否继续追加物流?")) || !refundCanChangeLogistic)
                {
                    ShowMsg("订单有退款", true);
                    return;
                }
            }
            
            Q("#txt_tradeerror").SetValue(string.Empty);

            var logisticEle = this.Q("#logistics_list > tr:checked");
            if (logisticEle != null)
            {
                // Pending pack edits on the current row are offered for saving first; a successful
                // save ends this call, so the dialog opens on the next attempt.
                var curEle = this.Q($"#logistics_list > tr[rec_id={currentRecId}]");
                if (curEle != null)
                {
                    var isChange = curEle.AttrInt("is_changed", 0);
                    if (isChange == 1)
                    {
                        if (Confirm("保存装箱单!"))
                        {
                            if (OnClickSavePack())
                            {
                                return;
                            }
                        }
                    }
                    curEle.RemoveAttr("is_changed");
                }
            }
            if (stockoutId == 0)
            {
                Alert("请选择出库单");
                return;
            }
            if (string.IsNullOrEmpty(logisticsNo))
            {
                Alert("尚未填写主物流单号");
                return;
            }
            // The dialog gets the main logistics id and the stockout id, runs in free mode and
            // copies to the customer-service remark.
            StockSalesMultiLogisticsInfo act = new StockSalesMultiLogisticsInfo
            {
                logisticsID = logisticsId,
                stockoutID = stockoutId,
                freeMode = true,
                autoSave = autoSave,
                sync2CsRemark = true
            };
            if (DoModal<StockSalesMultiLogisticsWindow, StockSalesMultiLogisticsInfo>(null, act) == IDOK)
            {
                Q("#logistics_list").DbRefresh();
            }

            // After the dialog, the first logistics row with no pack details is checked and loaded
            // so scanning can continue into the new box.
            var appendLogisticsModeELe = this.Q("#logistics_list > tr[data-is_contain_details = 0]");
            if (appendLogisticsModeELe != null)
            {
                appendLogisticsModeELe.SetState(ElementState.STATE_CHECKED);
                currentRecId = appendLogisticsModeELe.RecId();
                OnClickPackListTr(appendLogisticsModeELe);
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
            }
        }
        #region 删除物流

        /// <summary>
        /// Deletes the selected non-main logistics row on the server, then empties its pack rows
        /// locally and returns their quantities to the order lines.
        /// </summary>
        [Click("#btn_del_logistics")]
        [Command("#mnu_btn_del_logistics")]
        private void OnDeleteLogistics()
        {
            if (stockoutId == 0)
            {
                Alert("请选择出库单");
                return;
            }
            var selectedRow = this.Q("#logistics_list").SelectedRow();
            if (selectedRow == null)
            {
                Alert("请选择要删除的物流单");
                return;
            }
            // This local holds the row's record id and hides the logisticsId field inside this
            // method.
            var logisticsId = selectedRow.RecId();
            var isMainLogisticsNo = (bool)DB.Call("wms.stockout.Sales.isMainLogisticsNo", stockoutId, logisticsId);
            if (isMainLogisticsNo)
            {
                ShowMsg("无法删除主物流单", true);
                return;
            }

            if (status >= STATUS_COMPLETE)
            {
                ShowMsg("出库单已发货", true);
                return;
            }
            if (!Confirm("是否清空装箱单并删除物流单"))
            {
                return;
            }
            // Read before the delete; with no pack rows shown the method ends after the server
            // call without refreshing.
            var detailEle = Q("#stock_pack_detail_list > tr");
            var deleteList = new List<int> { logisticsId };
            DB.Exec("wms.stockout.Sales.deleteLogisticsOrder", stockoutId, deleteList);
            if (detailEle == null)
                return;

            ForEach((Element element) =>
            {
                var specId = element.GetData("spec_id", 0);
                var num = element.Field("num").DecimalValue;
                var orderEle = this.Q($"#stockout_order_detail_list > tr[data-spec_id={specId}]");
                // Rows already saved (nonzero record id) are kept, marked deleted, unchecked and
                // zeroed; rows never saved are removed outright.
                if (element.RecId() != 0)
                {
                    element.SetAttr("deleted", string.Empty).SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED)
                    .Field("num").SetValue(0);
                }
                else
                    element.Destroy();
                // Passing false to OnChangeTr subtracts the row's quantity from pack_num and adds
                // it back to diff_num.
                if (orderEle != null)
                    OnChangeTr(orderEle, num, false);
            }, "#stock_pack_detail_list > tr:not(.header)");
            OnCalcGoodsNum();
            Q("#logistics_list").DbRefresh();
        }
        #endregion

        #region 打印物流
        /// <summary>
        /// Prints the checked logistics rows after checking that an order and a main logistics
        /// number are loaded.
        /// </summary>
        [Click("#btn_print")]
        [Command("#mnu_btn_print")]
        private void OnClickPrint()
        {
            if (stockoutId == 0)
            {
                Alert("请选择出库单");
                return;
            }
            if (string.IsNullOrEmpty(logisticsNo))
            {
                Alert("尚未填写主物流单号");
                return;
            }
            var element = Q("#logistics_list");
            if (element.NoneSelectedRow())
            {
                Alert("请选择要打印的物流单");
                return;
            };
            // Groups the checked rows' record ids by their logistics_id, so each logistics company
            // is printed as one batch.
            var logisticsToOrderMap = new Dictionary<int, List<int>>();
            element.ForEach((Element tr) =>
            {
                var orderId = tr.RecId();
                var logisticsIdItem = tr.GetData("logistics_id", 0);
                List<int> orderIds;
                if (!logisticsToOrderMap.ContainsKey(logisticsIdItem))
                {
                    orderIds = new List<int>();
                    logisticsToOrderMap[logisticsIdItem] = orderIds;
                }
                else
                {
                    orderIds = logisticsToOrderMap[logisticsIdItem];
                }
                orderIds.Add(orderId);
            }, ":root > tr:checked");
            printLogistics(logisticsToOrderMap);
        }

        /// <summary>
        /// Same grouping as OnClickPrint but over every logistics row not marked deleted; used by
        /// the auto-print paths.
        /// </summary>
        private void PrintAllLogistic()
        {
            var logisticsToOrderMap = new Dictionary<int, List<int>>();
            Q("#logistics_list").ForEach((Element tr) =>
            {
                var orderId = tr.RecId();
                var logisticsIdItem = tr.GetData("logistics_id", 0);
                List<int> orderIds;
                if (!logisticsToOrderMap.ContainsKey(logisticsIdItem))
                {
                    orderIds = new List<int>();
                    logisticsToOrderMap[logisticsIdItem] = orderIds;
                }
                else
                {
                    orderIds = logisticsToOrderMap[logisticsIdItem];
                }
                orderIds.Add(orderId);
            }, "tr:not(.header):not([deleted])");
            printLogistics(logisticsToOrderMap);
        }

        /// <summary>
        /// Asks the server per group whether any row was printed before; declining a reprint for
        /// any group cancels all printing.
        /// </summary>
        private void printLogistics(Dictionary<int, List<int>> logisticsToOrderMap)
        {
            var refusedReprint = false;
            bool repeatPrint = false;
            foreach (var kvp in logisticsToOrderMap)
            {
                List<int> orderIds = kvp.Value;
                repeatPrint = (bool)DB.Call("wms.stockout.Sales.isPrintedLogisticsOrder", orderIds);
                if (repeatPrint && !Confirm("存在已经打印的物流单，是否重复打印？"))
                {                    
                    refusedReprint = true;
                    break;
                }
            }
            if (refusedReprint)
                return;

            // A reprint also needs the free-print right; without it nothing is printed.
            if (repeatPrint && !ModelUtils.HasRight("stock_salesout_print_free", true))
            {
                Alert("无自由打印权限，打印失败！");
                return;
            }

            // Printing is deferred by 1 ms and done under the shared print lock, one batch per
            // logistics id.
            Window.SetTimeout(() =>
            {
                lock (BatchPrintUtils.lockProtect)
                {
                    foreach (var kvp in logisticsToOrderMap)
                    {
                        var logisticsIdItem = kvp.Key;
                        List<int> orderIds = kvp.Value;
                        var message = BatchPrintUtils.PrintOrders(this , printContext, false, 2, new BatchPrintUtils.SomeStockoutAdapter(orderIds, logisticsIdItem, null),
                              new BatchPrintUtils.MultiLogisticsPrintDataFetchAdapter(), false, true);

                        // A null message means the batch printed, so a print log is written; any
                        // other message is shown in blue as non-error text.
                        if (message == null)
                            DB.Call("wms.stockout.Sales.addLogisticsPrintLog", orderIds);
                        else
                            ShowMsg(message, false);
                        Q("#logistics_list").DbRefresh();
                    }
                }
            }, 1);
        }
        #endregion
        #region 打印设置
        /// <summary>
        /// After the settings dialog closes the print context is cleared so the next print reads
        /// the new settings.
        /// </summary>
        [Click("#btn_setting")]
        private void OnClickSetting()
        {
            var act = new StockoutSalesPostPrintSettingParams();
            act.sendbill = "sales_add_logistics";
            DoModal<StockoutSalesPostPrintSettingWindow, StockoutSalesPostPrintSettingParams>(null, act);
            printContext.Clear();
        }
        #endregion

        #region 更改主物流单号

        /// <summary>
        /// Asks the server to make the checked logistics row the main one for the loaded stockout
        /// order.
        /// </summary>
        [Command("#mnu_update_main_logisticsNo")]
        private void UpdateMainLogisticsNo()
        {
            var ele = this.Q("#logistics_list > tr:checked");
            if (ele == null)
            {
                Alert("请选择要设置的物流单");
                return;
            }

            var orderId = ele.RecId();
            if (!Confirm("确定将选中物流单指定为主物流单？"))
            {
                return;
            }

            DB.Call("wms.stockout.Sales.updateMainLogisticsNo", stockoutId, orderId);
            Alert("修改成功");
        }
        #endregion

        /// <summary>
        /// 清空物流单邮费
        /// </summary>
        [Command("#mnu_clear_logistics_postage")]
        [Click("#btn_clear_logistics_postage")]
        private void ClearLogisticsPostage()
        {
            var logisticsIdItems = new List<int>() { };
            var element = this.Q("#logistics_list");

            // Sends the ids of all selected rows; with none selected an alert is shown and nothing
            // is sent.
            var selectedRows = element.SelectedRowsId();
            if (selectedRows.Count == 0)
            {
                Alert("请选择邮费置0的物流单");
                return;
            }
            else
            {
                logisticsIdItems = selectedRows;
            }
            if (!Confirm("确定将选中物流单的估算邮资置为0？"))
                return;

            DB.Call("wms.stockout.Sales.clearLogisticsPostage", stockoutId, logisticsIdItems);
            Alert("修改成功");
            element.DbRefresh();
        }
        #region 物流变更

        /// <summary>
        /// Opens the change-logistics dialog for an order that has a main logistics number, with
        /// the same refund gate as adding logistics.
        /// </summary>
        [Click("#btn_change_logistics")]
        private void BtnChangeLogistics()
        {
            if (stockoutId == 0)
            {
                Alert("请选择出库单");
                return;
            }
            if (string.IsNullOrEmpty(logisticsNo))
            {
                Alert("尚未填写主物流单号");
                return;
            }
            if (isHasRefund)
            {
                if ((refundCanChangeLogistic && !Confirm("该订单有退款，是否继续物流变更?")) || !refundCanChangeLogistic)
                {
                    ShowMsg("订单有退款", true);
                    return;
                } 
            }
            // This local copy hides the stockoutNo field; assigning it below leaves the field
            // unchanged.
            var stockoutNo = this.stockoutNo;
            var tradeInfo = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.getSendedTrade", stockoutNo);
            StockSalesMultiLogisticsInfo act = new StockSalesMultiLogisticsInfo
            {
                logisticsID = logisticsId,
                stockoutID = stockoutId,
                tradeInfo = tradeInfo,
                isChangeLogistics = true,
                freeMode = true
            };
            if (DoModal<StockSalesChangeLogisticsWindow, StockSalesMultiLogisticsInfo>(null, act) == ModalResult.OK)
            {
                // After a change, the new main logistics number is read back, and the trade is
                // reloaded by stockout number when reuseLogisticsNo is on, otherwise by the new
                // logistics number.
                IDictionary<string, object> logisticesInfo = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.getLogisticsOrderById", stockoutId);
                logisticsNo = (string)logisticesInfo.GetValue("logistics_no", string.Empty);
                stockoutNo = (reuseLogisticsNo ? this.stockoutNo : logisticsNo);
                var newTradeInfo = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.getTrade", stockoutNo, ScanOperation.FREE);
                // The reloaded trade is masked again before binding, and the stored ids, number
                // and status are replaced.
                Fuzzy(newTradeInfo);
                this.tradeInfoElement.Bind(newTradeInfo);
                this.stockoutId = newTradeInfo["stockout_id"].ToInteger();
                this.logisticsId = newTradeInfo["logistics_id"].ToInteger();
                this.logisticsNo = newTradeInfo["logistics_no"].ToString();
                status = newTradeInfo["status"].ToInteger();
                Q("#logistics_list").DbRefresh();
                Alert("变更成功");
            }
        }

        [Click("#btn_batch_change_logistics")]
        private void BtnBatchChangeLogistics()
        {
            DoModal<StockSalesFetchLogisticsInfoWindow, object>(null, new object());
        }
        #endregion

        /// <summary>
        /// Writes the message in red for errors or blue otherwise, plays the matching sound when
        /// audio is on, and alerts only on errors with msgbox mode on.
        /// </summary>
        private void ShowMsg(string msg, bool error)
        {
            Q("#txt_tradeerror").SetValue(msg).SetStyleAttr("color", error ? "red" : "blue");
            if (enableAudio && audio != null)
            {
                audio.Play(error ? "f" : "s");
            }
            if (enableMsgbox && error)
            {
                Alert(msg);
            }
        }

        #region 装箱
        /// <summary>
        /// Reloads pack details for the checked row only when the current row has no unsaved edits;
        /// OnClickPackListTr handles the prompt path.
        /// </summary>
        [ClickTR("#logistics_list > tr:not(.header)")]
        private void Onclicktr()
        {
            var logisticsEle = Q("#logistics_list > tr:checked");
            if (logisticsEle == null)
                return;
            var packEle = Q("#stock_pack_detail_list");
            var currEle = Q($"#logistics_list > tr[rec_id={currentRecId}]");
            if (currEle != null)
            {
                var isChange = currEle.AttrInt("is_changed", 0);
                if (isChange == 0)
                {
                    packEle.DbBind("wms.stockout.Pack.queryPackDetail", logisticsEle.RecId());
                    OnCalPredictTotalWeight();
                }
            }         
        }

        /// <summary>
        /// Switches the shown pack details to the checked logistics row; unsaved edits on the
        /// current row are offered for saving, and a successful save stops the switch.
        /// </summary>
        [MouseClick("#logistics_list > tr:not(.header)")]
        private void OnClickPackListTr(Element e)
        {
            Q("#txt_tradeerror").SetValue(string.Empty);
            var logisticsEle = Q("#logistics_list > tr:checked");
            if (logisticsEle == null)
                return;
            var curEle = Q($"#logistics_list > tr[rec_id={currentRecId}]");
            if (curEle != null)
            {
                var isChange = curEle.AttrInt("is_changed", 0);
                if (isChange == 1)
                {
                    if (Confirm("保存装箱单!"))
                    {
                        if (OnClickSavePack())
                        {
                            return;
                        }

                    }
                }
                // Declining the save drops the flag, so those unsaved edits are discarded when the
                // list is rebound.
                curEle.RemoveAttr("is_changed");
            }
            // currentRecId moves to the new row only here, after the old row's pending edits have
            // been handled.
            currentRecId = logisticsEle.RecId();
            var packEle = Q("#stock_pack_detail_list");
            packEle.ListViewClear();
            packEle.DbBind("wms.stockout.Pack.queryPackDetail", currentRecId);
            // The order lines are refetched and fully packed lines greyed again so the counters
            // match the server after the switch.
            Q("#stockout_order_detail_list").DbRefresh();
            Q("#stockout_order_detail_list").ForEach((Element element) =>
            {
                var diffNum = element.Field("diff_num").DecimalValue;
                if (diffNum == 0)
                {
                    element.SetAttr("is_over", 1).SetStyleAttr("background", "gray");
                }
            }, "tr:not(.header):not([deleted])");

            OnCalcGoodsNum();
            OnCalPredictTotalWeight();
        }

        /// <summary>
        /// Saves the current row's pack edits and returns true only when the server call succeeded;
        /// returns false when shipped, the row is missing or nothing changed.
        /// </summary>
        [Click("#btn_save")]
        private bool OnClickSavePack()
        {
            if (status >= STATUS_COMPLETE)
            {
                ShowMsg("出库单已发货", true);
                return false;
            }
            var logisticsEle = Q($"#logistics_list > tr[rec_id={currentRecId}]");
            if (logisticsEle == null)
            {
                return false;
            }
            var logisticIsChange = logisticsEle.AttrInt("is_changed", 0);
            if (logisticIsChange == 0)
            {
                return false;
            }
            // Collects changed rows that are not deleted for insert or update, and deleted rows
            // that already have a record id for deletion.
            var orderList = new List<Dictionary<string, object>>();
            var deleteList = new List<int>();
            var packEle = Q("#stock_pack_detail_list");
            packEle.ForEach((Element element) =>
                {
                    var item = new Dictionary<string, object>();
                    item["rec_id"] = element.GetData("rec_id", 0);
                    item["spec_id"] = element.AttrInt("data-spec_id");
                    item["num"] = element.Field("num").Value;
                    item["defect"] = element.GetData("defect", 0);
                    item["batch_id"] = element.GetData("batch_id", 0);
                    item["expire_date"] = element.Field("expire_date").Value;
                    item["remark"] = element.Field("remark").Value;
                    orderList.Add(item);
                }, "tr[changed]:not([deleted])");
            packEle.ForEach((Element element) =>
            {
                var id = element.RecId();
                if (id == 0)
                    return;
                deleteList.Add(id);
            }, "tr[deleted]");

            try
            {
                DB.Call("wms.stockout.Pack.insertOrUpdate", currentRecId, orderList, deleteList);
                logisticsEle.RemoveAttr("is_changed");
                ShowMsg("装箱成功！", false);
                Q("#logistics_list").DbRefresh();
                // The refresh rebuilds the rows, so the row is looked up again by currentRecId
                // before it is re-checked.
                logisticsEle = Q($"#logistics_list > tr[rec_id={currentRecId}]");
                logisticsEle.SetState(ElementState.STATE_CHECKED | ElementState.STATE_CURRENT);
                packEle.DbRefresh();
            }
            catch (DbException ex)
            {
                if (enableAudio && audio != null)
                {
                    audio.Play("f");
                }
                ShowException(ex);
                return false;
            }

            // A silent check: a non-null list means every order line has zero remaining and no
            // line has a serial-number type.
            var detailList = ExamineCheck(false, true);
            if (autoExamine && detailList != null)
            {
                Examine(detailList);
            }

            // A printer conflict stops the auto steps but the save still reports success.
            if (!PrintCheck())
            {
                return true;
            }

            lock (BatchPrintUtils.lockProtect)
            {
                // Type 2 prints everything only when packing is complete; type 1 prints the
                // checked rows after every save.
                if (autoPrintLogistics && autoPrintLogisticsType == 2 && detailList != null)
                {
                    PrintAllLogistic();
                }
                if (autoPrintPack && autoPrintPackType == 2 && detailList != null)
                {
                    PrintAllPack();
                }
                if (autoPrintLogistics && autoPrintLogisticsType == 1)
                {
                    OnClickPrint();
                }
                if (autoPrintPack && autoPrintPackType == 1)
                {
                    OnClickPrintPack(Q("#btn_print_pack"));
                }

                if (autoAddLogistic)
                {
                    // A null result from the check without serial checking means goods are still
                    // unpacked, so another box is opened in autoSave mode.
                    var newDetailList = ExamineCheck(false, false);
                    if (newDetailList == null)
                    {
                        OnAddLogistics(true);
                    }
                }
            }

            // Focus returns to the order-number edit only when the order is fully packed.
            if (detailList != null)
            {
                Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);
            }

            return true;
        }

        /// <summary>
        /// Packs one unit, or the whole remaining quantity when scanGoodsOnce is on, of the
        /// double-clicked order line into the checked box.
        /// </summary>
        [DblClickTR("#stockout_order_detail_list")]
        private void OnDClickTr()
        {
            if (status >= STATUS_COMPLETE)
            {
                ShowMsg("出库单已发货", true);
                return;
            }
            // A nonzero not_allow_delete attribute on the list blocks manual adding by
            // double-click.
            var isNotAllow = Q("#stockout_order_detail_list").AttrInt("not_allow_delete");
            if (isNotAllow != 0)
                return;
            var logisticsEle = Q("#logistics_list > tr:checked");
            if (logisticsEle == null)
            {
                ShowMsg("请选择需要增加货品的箱子", true);
                return;
            }
            var orderEle = Q("#stockout_order_detail_list > tr:checked");
            if (orderEle == null)
                return;
            // Marks the line as packed by hand; ExamineCheck sends this scan_type instead of the
            // default 1.
            orderEle.SetData("scan_type", 2);
            if (orderEle.AttrInt("is_over", 0) != 0)
            {
                ShowMsg("该货品已经完成装箱", true);
                return;
            }
            var specId = orderEle.GetData("spec_id", 0);
            var packEle = Q("#stock_pack_detail_list");
            Element packDetailEle = null;
            // Looks for a non-suite pack row of the same spec; with several, exactly one must be
            // checked to choose where the quantity goes.
            var packDetailEleList = FindAll($"#stock_pack_detail_list > tr[data-spec_id={specId}][data-is_suite=0]");
            if (packDetailEleList.Count == 1)
            {
                packDetailEle = packDetailEleList[0];
            }
            if (packDetailEleList.Count > 1)
            {
                packDetailEleList = packDetailEleList.FindAll((Element e) => { return e.GetState(ElementState.STATE_CHECKED); });
                if (packDetailEleList.Count == 0)
                {
                    ShowMsg("该货品在页面中存在多条，请选中要添加数量的行", true);
                    this.Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    return;
                }
                else if (packDetailEleList.Count > 1)
                {
                    ShowMsg("请不要同时选中多行货品", true);
                    this.Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    return;
                }
                packDetailEle = packDetailEleList[0];
            }

            var inpack = 1m;
            if (scanGoodsOnce)
            {
                inpack = orderEle.Field("diff_num").DecimalValue;
            }
            if (packDetailEle == null)
            {
                // With no matching row, a new one is cloned from the hidden template, filled from
                // the order line and marked unsaved with record id 0 and changed.
                var newPackEle = Q("#stock_pack_detail_list_temp > tr").Clone().AppendTo(packEle);
                newPackEle.Q("[field=weight]").SetValue(orderEle.Field("weight").Value);
                newPackEle.Q("[field=total_weight]").SetValue(orderEle.Field("weight").Value.ToDecimal(0) * inpack);
                newPackEle.Q("[field=spec_no]").SetValue(orderEle.Field("spec_no").Value);
                newPackEle.Q("[field=goods_no]").SetValue(orderEle.Field("goods_no").Value);
                newPackEle.Q("[field=goods_name]").SetValue(orderEle.Field("goods_name").Value);
                newPackEle.Q("[field=spec_code]").SetValue(orderEle.Field("spec_code").Value);
                newPackEle.Q("[field=spec_name]").SetValue(orderEle.Field("spec_name").Value);
                newPackEle.Q("[field=barcode]").SetValue(orderEle.Field("barcode").Value);
                newPackEle.Q("[field=num]").SetValue(inpack);
                newPackEle.Q("[field=defect]").SetValue("否");
                // data-oldnum keeps the quantity last accepted, which OnEditNumChange compares
                // against when the user types a new number.
                newPackEle.SetAttr("data-defect", 0).SetAttr("data-spec_id", orderEle.GetData("spec_id", 0))
                    .SetAttr("data-goods_id", orderEle.GetData("goods_id", 0)).SetAttr("rec_id", 0)
                    .SetAttr("data-is_suite", 0).SetAttr("data-oldnum", inpack).SetAttr("changed", "1");
            }
            else
            {
                packDetailEle.RemoveAttr("deleted");
                var numEle = packDetailEle.Field("num"); 
                // Adds to the existing row: with 2 already packed and inpack 1 the row shows 3,
                // and total weight becomes weight times 3.
                var newNum = numEle.Value.ToDecimal(0) + inpack;               
                numEle.SetValue(newNum.ToString());
                packDetailEle.SetAttr("data-oldnum", newNum.ToString())
                    .SetAttr("changed", "1");
                var packTotalWeightEle = packDetailEle.Field("total_weight");
                var newTotalWeight = packDetailEle.Field("weight").Value.ToDecimal(0) * newNum;
                packTotalWeightEle.SetValue(newTotalWeight);
                packDetailEle.ScrollToView();
            }
            // When the order line cannot take the quantity, the totals and the row's is_changed
            // flag are left as they were.
            if (!OnChangeTr(orderEle, inpack, true))
            {
                return;
            }
            OnCalcGoodsNum();
            OnCalPredictTotalWeight();
            logisticsEle.SetAttr("is_changed", 1);
        }

        /// <summary>
        /// Moves inNum between an order line's remaining and packed counts: true packs (pack_num
        /// up, diff_num down), false returns (pack_num down, diff_num up). With num 10, pack 7,
        /// diff 3, packing 2 gives pack 9, diff 1 and a white background; packing 1 more gives diff
        /// 0, marked is_over and grey.
        /// </summary>
        private bool OnChangeTr(Element tr, decimal inNum, bool type)
        {
            var num = tr.Field("num").DecimalValue;
            var packNum = tr.Field("pack_num").DecimalValue;
            var diffNum = tr.Field("diff_num").DecimalValue;
            if (type)
            {
                if (inNum > 0)
                {
                    // Packing more than remains (diff 1, inNum 2) returns false before anything is
                    // written.
                    if (diffNum < inNum)
                        return false;
                    tr.Q("[field=pack_num]").SetValue((packNum + inNum).ToString(0, false));
                    diffNum = diffNum - inNum;
                    tr.Q("[field=diff_num]").SetValue(diffNum.ToString(0, false));
                }
            }
            else
            {
                tr.Q("[field=pack_num]").SetValue((packNum - inNum).ToString(0, false));
                diffNum = diffNum + inNum;
                tr.Q("[field=diff_num]").SetValue(diffNum.ToString(0, false));
            }
            // Returns false when the new remaining count falls outside 0 to num; otherwise it
            // updates the is_over mark and colour.
            if (diffNum < 0 || diffNum > num)
            {
                return false;
            }
            if (diffNum == 0)
            {
                tr.SetAttr("is_over", 1).SetStyleAttr("background", "gray");
            }
            else
            {
                tr.RemoveAttr("is_over").SetStyleAttr("background", "white");
            }
            return true;
        }

        /// <summary>
        /// Sums total_weight over pack rows not marked deleted and shows it as the predicted
        /// weight.
        /// </summary>
        private void OnCalPredictTotalWeight()
        {
            decimal sumTotalWeight = 0;
            this.ForEach((Element element) =>
            {
                var totalWeight = element.Field("total_weight").DecimalValue;
                sumTotalWeight += totalWeight;
            }, "#stock_pack_detail_list > tr:not(.header):not([deleted])");
            this.Q("#predict_total_weight").SetValue(sumTotalWeight);
        }

        /// <summary>
        /// Packed count sums pack_num over undeleted order lines, the order count sums num over all
        /// lines, and the rest is their difference; with 10 ordered and 7 packed it shows 3.
        /// </summary>
        private void OnCalcGoodsNum()
        {
            decimal packCount = 0;
            this.ForEach((Element element) =>
            {
                var packNum = element.Field("pack_num").DecimalValue;
                packCount += packNum;
            }, "#stockout_order_detail_list > tr:not(.header):not([deleted])");
            this.Q("#pack_count").SetValue(packCount);

            decimal orderCount = 0;
            this.ForEach((Element element) =>
            {
                var num = element.Field("num").DecimalValue;
                orderCount += num;
            }, "#stockout_order_detail_list > tr:not(.header)");
            this.Q("#order_count").SetValue(orderCount);
            this.Q("#last_count").SetValue(orderCount - packCount);
        }

        /// <summary>
        /// Appends the typed remark to the checked pack row; the edit is cleared first, so an empty
        /// entry does nothing.
        /// </summary>
        [Click("#btn_remark")]
        private void OnClickRemark()
        {
            var remarkEdit = Q("#edt_remark");
            string remark = remarkEdit.StringValue.Trim();
            remarkEdit.SetValue(string.Empty);
            if (remark == string.Empty)
            {
                return;
            }
            var packEle = Q("#stock_pack_detail_list > tr:checked");
            if (packEle == null)
            {
                ShowMsg("请选择添加备注的明细", true);
                return;
            }
            var remarkValue = packEle.Field("remark").StringValue;
            // Adds a comma separator unless the remark is empty or already ends with one: "A" plus
            // "B" gives "A,B", and "A," plus "B" gives "A,B" too.
            if (!string.IsNullOrEmpty(remarkValue) && !remarkValue.EndsWith(","))
            {
                packEle.Field("remark").SetValue(remarkValue + "," + remark);
            }
            else
            {
                packEle.Field("remark").SetValue(remarkValue + remark);
            }

            if (enableAudio && audio != null)
            {
                audio.Play("s");
            }
            Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
        }

        /// <summary>
        /// Handles a scan: a special barcode triggers save, otherwise the goods are looked up and
        /// packed into the checked box the same way as a double-click.
        /// </summary>
        [Click("#btn_barcode")]
        private void OnClickBarcode()
        {
            if (status >= STATUS_COMPLETE)
            {
                ShowMsg("出库单已发货", true);
                return;
            }
            var barcodeEdit = Q("#edt_barcode");
            string barcode = barcodeEdit.StringValue.Trim();
            barcodeEdit.SetValue(string.Empty);
            if (barcode == string.Empty)
            {
                return;
            }
            // This fixed barcode value saves the current box instead of adding goods.
            if (barcode == "pack_save_01")
            {
                OnClickSavePack();
                return;
            }
            var logisticsEle = Q("#logistics_list > tr:checked");
            if (logisticsEle == null)
            {
                ShowMsg("请选择需要增加货品的箱子", true);
                return;
            }
            var info = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode, false, false, 0, false);
            if (info == null)
            {
                ShowMsg("没找到该条码对应的货品", true);
                this.Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                return;
            }
            else
            {
                // Suite goods are refused; only single specs can be packed here.
                if (info.IsSuite)
                {
                    ShowMsg("暂不支持组合装", true);
                    this.Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    return;
                }
            }
            var specId = info.TargetId;
            var packEle = Q("#stock_pack_detail_list");

            var orderEle = Q($"#stockout_order_detail_list > tr[data-spec_id={specId}]");
            if (orderEle != null)
            {
                if (orderEle.AttrInt("is_over", 0) != 0)
                {
                    ShowMsg("该货品已经完成装箱", true);
                    this.Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    return;
                }
                Element packDetailEle = null;
                var packDetailEleList = FindAll($"#stock_pack_detail_list > tr[data-spec_id={specId}][data-is_suite=0]");
                if (packDetailEleList.Count == 1)
                {
                    packDetailEle = packDetailEleList[0];
                }
                if (packDetailEleList.Count > 1)
                {
                    packDetailEleList = packDetailEleList.FindAll((Element e) => { return e.GetState(ElementState.STATE_CHECKED); });
                    if (packDetailEleList.Count == 0)
                    {
                        ShowMsg("该货品在页面中存在多条，请选中要添加数量的", true);
                        this.Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                        return;
                    }
                    else if (packDetailEleList.Count > 1)
                    {
                        ShowMsg("请不要同时选中多行货品", true);
                        this.Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                        return;
                    }
                    packDetailEle = packDetailEleList[0];
                }
                // Starts from the quantity the barcode stands for, or the whole remaining count
                // with scanGoodsOnce; anything above the remaining count falls back to 1, so a
                // barcode for 6 with 4 remaining packs 1.
                var inpack = info.TargetNum;
                var diffNum = orderEle.Field("diff_num").IntegerValue;
                if (scanGoodsOnce)
                {
                    inpack = diffNum;
                }
                if (inpack > diffNum)
                {
                    inpack = 1;
                }
                if (packDetailEle == null)
                {
                    var newPackEle = Q("#stock_pack_detail_list_temp > tr").Clone().AppendTo(packEle);
                    newPackEle.Q("[field=weight]").SetValue(orderEle.Field("weight").Value);
                    newPackEle.Q("[field=total_weight]").SetValue(orderEle.Field("weight").Value.ToDecimal(0) * inpack);
                    newPackEle.Q("[field=spec_no]").SetValue(orderEle.Field("spec_no").Value);
                    newPackEle.Q("[field=goods_no]").SetValue(orderEle.Field("goods_no").Value);
                    newPackEle.Q("[field=goods_name]").SetValue(orderEle.Field("goods_name").Value);
                    newPackEle.Q("[field=spec_code]").SetValue(orderEle.Field("spec_code").Value);
                    newPackEle.Q("[field=spec_name]").SetValue(orderEle.Field("spec_name").Value);
                    newPackEle.Q("[field=barcode]").SetValue(orderEle.Field("barcode").Value);
                    newPackEle.Q("[field=num]").SetValue(inpack);
                    newPackEle.Q("[field=defect]").SetValue("否");
                    newPackEle.SetAttr("data-defect", 0).SetAttr("data-spec_id", orderEle.GetData("spec_id", 0))
                        .SetAttr("data-goods_id", orderEle.GetData("goods_id", 0)).SetAttr("rec_id", 0)
                        .SetAttr("data-is_suite", 0).SetAttr("data-oldnum", inpack).SetAttr("changed", "1");
                    // Only the scanned order line is left checked so it is easy to find in the
                    // list.
                    this.ForEach((Element o) =>
                    {
                        o.SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED);
                    }, "#stockout_order_detail_list > tr");
                    orderEle.SetState(ElementState.STATE_CHECKED);
                    packDetailEle = newPackEle;
                }
                else
                {
                    packDetailEle.RemoveAttr("deleted");
                    var numEle = packDetailEle.Field("num");
                    var oldNum = numEle.Value.ToDecimal(0);
                    var newNum = oldNum + inpack;
                    numEle.SetValue(newNum.ToString());
                    packDetailEle.SetAttr("data-oldnum", newNum.ToString()).SetAttr("changed", "1");
                    var packTotalWeightEle = packDetailEle.Field("total_weight");
                    var newTotalWeight = packDetailEle.Field("weight").Value.ToDecimal(0) * newNum;
                    packTotalWeightEle.SetValue(newTotalWeight);
                    packDetailEle.ScrollToView();
                    this.ForEach((Element o) =>
                    {
                        o.SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED);
                    }, "#stockout_order_detail_list > tr");
                    orderEle.SetState(ElementState.STATE_CHECKED);
                }
                if (!OnChangeTr(orderEle, inpack, true))
                {
                    return;
                }
                OnCalcGoodsNum();
                OnCalPredictTotalWeight();
                logisticsEle.SetAttr("is_changed", 1);
                if (enableAudio && audio != null)
                {
                    audio.Play("s");
                }

                // In remark mode the affected pack row becomes the only checked row, so
                // OnClickRemark writes to it.
                if (scanGoodsAfterScanRmark)
                {
                    Q("#stock_pack_detail_list").ForEach((Element element) =>
                    {
                        element.SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED);
                    }, "tr:not(.header)");
                    
                    packDetailEle.SetState(ElementState.STATE_CHECKED);
                    Q("#edt_remark").SetState(ElementState.STATE_FOCUS);

                }
                
            }
            else
            {
                ShowMsg("当前出库单不存在该货品", true);
            }
        }

        /// <summary>
        /// Removes the checked pack rows of the current box and returns their quantities to the
        /// order lines, marking the box as changed.
        /// </summary>
        [Click("#btn_delete")]
        private void OnClickDelete()
        {
            if (status >= STATUS_COMPLETE)
            {
                ShowMsg("出库单已发货", true);
                return;
            }
            var logisticsEle = Q("#logistics_list > tr:checked");
            if (logisticsEle == null)
            {
                Alert("请选择装箱单");
                return;
            }
            var packEle = Q("#stock_pack_detail_list > tr:checked");
            if (packEle == null)
            {
                Alert("请选择删除明细");
                return;
            }
            ForEach((Element element) =>
            {
                var specId = element.GetData("spec_id", 0);
                var num = element.Field("num").DecimalValue;
                var orderEle = this.Q($"#stockout_order_detail_list > tr[data-spec_id={specId}]");
                if (element.RecId() != 0)
                {
                    element.SetAttr("deleted", string.Empty).SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED)
                    .Field("num").SetValue(0);
                }
                else
                    element.Destroy();
                if (orderEle != null)
                    OnChangeTr(orderEle, num, false);
            }, "#stock_pack_detail_list > tr:checked:not(.header)");
            OnCalcGoodsNum();
            OnCalPredictTotalWeight();
            logisticsEle.SetAttr("is_changed", 1);
        }

        /// <summary>
        /// Reacts to a typed quantity by moving only the difference from data-oldnum between the
        /// pack row and its order line.
        /// </summary>
        [EditValueChanged("[field='num']")]
        private void OnEditNumChange(Element e)
        {
            if (status >= STATUS_COMPLETE)
            {
                ShowMsg("出库单已发货", true);
                return;
            }

            var logisticsEle = Q("#logistics_list > tr:checked");
            if (logisticsEle == null)
            {
                return;
            }

            var curTr = e.SelectParent("tr");
            // A quantity the edit has flagged invalid is ignored until it is valid.
            if (curTr.Exists("td[field='num'][invalid]"))
            {
                return;
            }
            var newBoxNum = curTr.Field("num").DecimalValue;
            curTr.Field("num").SetValue(newBoxNum);
            var specId = curTr.GetData("spec_id", 0);
            var orderEle = Q($"#stockout_order_detail_list > tr[data-spec_id={specId}]");
            if (orderEle == null)
            {
                return;
            }
            orderEle.SetData("scan_type", 2);
            var oldNum = curTr.GetData("oldnum", string.Empty).ToDecimal(0);
            // Equal values move nothing; a smaller value returns the difference to the order line.
            if (oldNum == newBoxNum)
            {
            }
            else if (oldNum > newBoxNum)
            {
                if (!OnChangeTr(orderEle, oldNum - newBoxNum, false))
                {
                    return;
                }
            }
            else
            {
                // A larger value must fit the remaining count: with oldnum 3, a new value of 5 and
                // 1 remaining the check fails, the field goes back to 3 and the caret moves to the
                // end.
                if (!OnChangeTr(orderEle, newBoxNum - oldNum, true))
                {
                    var diffNum = oldNum;
                    curTr.Field("num").SetValue(diffNum);
                    var element = curTr.Q("edit[field='num']");
                    var index = element.StringValue.Length;
                    element.Xcall("setSelection", new Object[] { index, index });
                    return;
                }
            }
            // The accepted value becomes the new baseline, and the caret is put at the end so
            // typing can continue.
            curTr.SetAttr("data-oldnum", newBoxNum).SetAttr("changed", 1);
            var numSelection = curTr.Q("edit[field='num']");
            var iStart = numSelection.StringValue.Length;
            numSelection.Xcall("setSelection", new Object[] { iStart, iStart });

            OnCalcGoodsNum();
            //根据货品数量动态设置总重量
            curTr.Field("total_weight").SetValue(curTr.Field("weight").Value.ToDecimal(0) * curTr.Field("num").Value.ToDecimal(0));
            OnCalPredictTotalWeight();

            logisticsEle.SetAttr("is_changed", 1);
        }

        /// <summary>
        /// Any remark edit marks the row and its box as changed so the next save sends it.
        /// </summary>
        [EditValueChanged("[field='remark']")]
        private void OnEditRemarkChange(Element e)
        {
            if (status >= STATUS_COMPLETE)
            {
                ShowMsg("出库单已发货", true);
                return;
            }

            var logisticsEle = Q("#logistics_list > tr:checked");
            if (logisticsEle == null)
            {
                return;
            }
            var curTr = e.SelectParent("tr");
            curTr.SetAttr("changed", 1);
            logisticsEle.SetAttr("is_changed", 1);
        }
        #endregion
        #region 打印装箱单
        /// <summary>
        /// Prints pack slips for the selected logistics rows, silently unless the more button was
        /// used.
        /// </summary>
        [Click("#btn_print_pack")]
        [Command("#mnu_btn_print_pack")]
        [MouseClick("#btn_print_pack_more")]
        private void OnClickPrintPack(Element btn)
        {
            var ids = Q("#logistics_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要打印的装箱单");
                return;
            }

            bool slient = true;
            if (btn.Test("#btn_print_pack_more"))
            {
                slient = false;
            }
            PrintPack(ids, slient);
        }

        /// <summary>
        /// Prints pack slips for every logistics row; also called by the auto-print paths.
        /// </summary>
        [MouseClick("#btn_print_all_pack")]
        private void PrintAllPack()
        {
            var ids = Q("#logistics_list").AllRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要打印的装箱单");
                return;
            }
            PrintPack(ids, true);
        }

        /// <summary>
        /// Hands the ids to the shared print helper with a callback that fetches the print data for
        /// the given ids from the server.
        /// </summary>
        private void PrintPack(List<int> ids, bool slient = true)
        {
            Func<PrintTemplate, List<int>, object, IList> dataFunc = (PrintTemplate template, List<int> orderIds, object ext) =>
            {
                return (IList)DB.Call("wms.stockout.Pack.getPrintData", orderIds);
            };
            PrintHelper.Print(this, "装箱单", "stockout_pack", ids, dataFunc, slient);
        }

        /// <summary>
        /// Only when both auto-prints are on, makes sure the pack printer differs from the
        /// add-logistics printer and from each logistics id's printer; an empty pack printer name
        /// never conflicts.
        /// </summary>
        private bool PrintCheck()
        {
            if (autoPrintLogistics && autoPrintPack)
            {
                var packPrinterName = LDB.Cfg.Get("print_printer_stockout_pack", string.Empty);
                var addLogisticesPrintName = (string)LDB.Cfg["sales_add_logistics_printer"];

                if (packPrinterName != string.Empty && packPrinterName == addLogisticesPrintName)
                {
                    Alert("装箱单打印机不能和发货单打印机选择一致");
                    return false;
                }

                var logisticsIdList = new List<int>();
                var logisticsElementList = Q("#logistics_list");
                int rowLogisticsId = 0;
                var isIdentical = false;
                // Checks the printers of all undeleted rows when nothing is selected, otherwise
                // only the checked rows, each logistics id once.
                if (logisticsElementList.NoneSelectedRow())
                {
                    logisticsElementList.ForEach((Element tr) =>
                    {
                        rowLogisticsId = tr.GetData("logistics_id", 0);
                        if (logisticsIdList.Contains(rowLogisticsId))
                        {                         
                            return;
                        }
                        logisticsIdList.Add(rowLogisticsId);
                        var printerName = LDB.Cfg.Get("print_printer_logistics_" + rowLogisticsId, string.Empty);
                        if (packPrinterName != string.Empty && packPrinterName == printerName)
                        {
                            isIdentical = true;
                            return;                            
                        }
                    }, "tr:not(.header):not([deleted])");
                }
                else
                {
                    logisticsElementList.ForEach((Element tr) =>
                    {
                        rowLogisticsId = tr.GetData("logistics_id", 0);
                        if (logisticsIdList.Contains(rowLogisticsId))
                        {
                            return;
                        }
                        logisticsIdList.Add(rowLogisticsId);
                        var printerName = LDB.Cfg.Get("print_printer_logistics_" + rowLogisticsId, string.Empty);
                        if (packPrinterName != string.Empty && packPrinterName == printerName)
                        {
                            isIdentical = true;
                            return;
                        }
                    }, ":root > tr:checked");
                }

                if (isIdentical)
                {
                    Alert("装箱单打印机不能和物流单打印机选择一致");
                    return false;
                }
            }
            return true;
        }
        #endregion
        #region 验货
        /// <summary>
        /// Builds the examine detail list from the order lines; returns null with no order, with
        /// any line still unpacked, or, when checkSn is set, with any serial-number line.
        /// </summary>
        private List<Dictionary<string, object>> ExamineCheck(bool check, bool checkSn)
        {
            if (stockoutId == 0)
            {
                Alert("请选择出库单");
                return null;
            }
            var detailList = new List<Dictionary<string, object>>();
            var error = string.Empty;
            Q("#stockout_order_detail_list").ForEach((Element element) =>
            {
                // ForEach visits every row, so once an error is recorded the later rows are
                // skipped here.
                if (!error.Equals(string.Empty))
                {
                    return;
                }
                var diffNum = element.Field("diff_num").DecimalValue;
                if (diffNum != 0)
                {
                    var specNo = element.Field("spec_no").StringValue;
                    error = "商家编码 " + specNo + " 未完成装箱，不能验货";
                    return;
                }
                var snType = element.GetData("sn_type", 0);
                if (snType != 0 && error.Equals(string.Empty) && checkSn)
                {
                    var specNo = element.Field("spec_no").StringValue;
                    error = "商家编码 " + specNo + " 是序列号货品，不支持此方式验货";
                    return;
                }
                // Lines default to scan type 1, lines packed by hand carry 2, and lines that need
                // no examination are sent as 4.
                var scanType = element.GetData("scan_type", 1);
                if (element.GetData("is_not_need_examine", 0) != 0)
                {
                    scanType = 4;
                }
                var specId = element.GetData("spec_id", 0);
                var num = element.Field("num").IntegerValue;
                Dictionary<string, object> detail = new Dictionary<string, object>
                {
                    {"spec_id", specId},
                    {"num", num},
                    {"scan_type", scanType},
                    {"stockout_id", stockoutId}
                };
                detailList.Add(detail);
            }, "tr:not(.header):not([deleted])");
            // The error is shown only when check is true; the silent calls from save get just the
            // null result.
            if (check && !error.Equals(string.Empty))
            {
                ShowMsg(error, true);
                return null;
            }
            if (!error.Equals(string.Empty))
            {
                return null;
            }
            return detailList;
        }

        /// <summary>
        /// Manual examine: shows any blocking error, otherwise examines and returns focus to the
        /// order-number edit.
        /// </summary>
        [Click("#btn_examine")]
        private void OnClickExamine()
        {
            var detailList = ExamineCheck(true, true);
            if (detailList == null)
            {
                return;
            }
            Examine(detailList);
            Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);
        }

        /// <summary>
        /// Examines the loaded stockout order with the collected details; a non-empty result holds
        /// errors and only the first is shown.
        /// </summary>
        private void Examine(List<Dictionary<string, object>> detailList)
        {
            var ids = new List<int>();
            ids.Add(stockoutId);
            var orgData = (IList)DB.Call("wms.stockout.Sales.batchExamine", ids, detailList, 0, 0, string.Empty,
                -1, false, new decimal(-1), 0);
            if (orgData.Count > 0)
            {
                ShowMsg(((IDictionary<string, object>)orgData[0])["error"].ToString().ToString(), true);
                return;
            }
            else
            {
                ShowMsg("验货成功！", false);
                // After a successful examine, type 0 auto-prints run here, subject to the printer
                // check.
                if (!PrintCheck())
                {
                    return;
                }
                lock (BatchPrintUtils.lockProtect)
                {
                    if (autoPrintLogistics && autoPrintLogisticsType == 0)
                    {
                        PrintAllLogistic();
                    }
                    if (autoPrintPack && autoPrintPackType == 0)
                    {
                        PrintAllPack();
                    }
                }
            }
        }
        #endregion
    }
}
