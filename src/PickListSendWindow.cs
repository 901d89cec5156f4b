/*
 * Runs a dialog that sends all stockout orders of one pick list through a single consign call. The
 * pick list is found from a scanned pick-list number, or from a logistics or stockout number in
 * mode 1. A scan binds the pick-list header and the stockout list, then copies that list's row ids
 * into stockoutIds. Confirming reads the weight, package, packager and operate-table values, which
 * the UI handlers keep in step, and sends them with those ids. Rows returned as failures open an
 * error window whose buttons resend the chosen ids with force set. Local and database settings
 * decide at load which inputs are active, whether the scale fills the weight and whether a scan
 * sends at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// Fields marked Bind are elements looked up by selector. The remaining fields hold the state
    /// that OnBtnConfirm and ShowConsignErrorList send to the server.
    /// </summary>
    [Window(View = "stock/stock_sales/pick_list_send.html", Title = "分拣波次发货", Style = Style.WS_DLGFRAME, Width = 700, Height = 350)]
    public class PickListSendWindow : BaseWindow<object>
    {
        [Bind("#control_list")]
        private Element controlList;

        [Bind("#picklist_info")]
        private Element picklistInfo;

        [Bind("#stockout_list")]
        private Element stockoutList;

        [Bind("#goods_list")]
        private Element goodsList;

        [Bind("#edt_scan_no")]
        private Element scanNo;

        [Bind("#message")]
        private Element message;

        /// <summary>
        /// True when a packager must be entered. It comes from the pick_list_nopackager setting or
        /// its checkbox; when false, OnBtnConfirm sends packager id 0.
        /// </summary>
        private bool registerPackager;

        private ErrorListWindow errorWin;

        /// <summary>
        /// When true, the scale callback writes each reading into the weight field. When false, the
        /// typed value is kept.
        /// </summary>
        private bool autoReadEscale = true;

        private CommonUtil.WaveOut audio;

        /// <summary>
        /// Read from a database setting. When set, the barcode edit is enabled, and a package
        /// barcode scan confirms instead of autoSend.
        /// </summary>
        private bool isPackageBarcode;

        private bool weighingVoice = true;

        private bool autoSend;

        /// <summary>
        /// Package id sent with every consign call; it stays -1 until chosen in the select or set
        /// by a barcode.
        /// </summary>
        private int packageId = -1;

        private int packagerId;

        /// <summary>
        /// Record ids of the rows shown in the stockout list. It is rebuilt by stockoutIdsRefresh
        /// and emptied by ClearAll and after a send that returns no errors. While it is empty,
        /// OnBtnConfirm refuses to send.
        /// </summary>
        private List<int> stockoutIds = new List<int>();

        private bool operateTable;

        private string operateTableName;

        private decimal weight;

        /// <summary>
        /// Status of the loaded pick list; a value below 30 makes OnBtnConfirm ask before sending.
        /// </summary>
        private int status;

        private bool isIdenticalGoods;

        private bool reuseLogisticsNo;


        /// <summary>
        /// Time value for DB.Protect around the consign call; replaced at load by a database
        /// setting with the same default.
        /// </summary>
        private int messagePumpDelayExecTime = 300000;

        public PickListSendWindow()
            : base()
        {
        }

        protected override void OnLoad()
        {
            stockoutList.Xcall("attach", "wms.stockout.Sales.fetchStockoutNoByPickNo");
            goodsList.Xcall("attach", "wms.stockout.Sales.fetchPickListGoodsById");
            LoadLocalConfiguration();
        }

        private void LoadLocalConfiguration()
        {
            audio = ControlUtils.LoadStdWave(this, "sf");
            // For each of the three keys whose local setting is false, an empty attribute of that
            // name is set on body. OnClickTarget later adds or removes these same attributes when
            // the matching checkbox changes.
            string[] cfgs = new string[] { "noweigh", "nopackager", "notable" };
            Element ele = Q("body");
            foreach (String cfg in cfgs)
            {
                if (!LDB.Cfg.Get("pick_list_" + cfg, false))
                {
                    ele.SetAttr(cfg, string.Empty, true);
                }
            }
            registerPackager = LDB.Cfg.Get("pick_list_nopackager", false);
            if (registerPackager)
            {
                // The focus is queued on a 10 ms timeout instead of being set directly during
                // OnLoad.
                Window.SetTimeout(delegate
                {
                    Q("#edt_packagerno").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                }, 10, false);
            }
            operateTable = LDB.Cfg.Get("pick_list_notable", false);
            autoSend = LDB.Cfg.Get("pick_list_auto_send", false);
            autoReadEscale = LDB.Cfg.Get("pick_list_auto_read_escale", true);
            // Ties the read-only state of the weight field to autoReadEscale; OnBtnStateChange
            // repeats this when the checkbox changes.
            this.Field("weight").ChangeState(autoReadEscale, ElementState.STATE_READONLY);
            isPackageBarcode = DB.Cfg.Get("stockout_weight_package_barcode", false);
            if (isPackageBarcode)
            {
                Q("#edt_barcode").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
            }
            // Subscribes to the scale only when auto-read is on. A failed subscription shows a red
            // message, but loading goes on.
            if (autoReadEscale && !ElectronicScale.Advise(Hwnd(), (Action<decimal>)WeightChanged))
            {
                ShowMsg("电子称链接失败", false);
            }
            isIdenticalGoods = LDB.Cfg.Get("identical_goods", false);
            messagePumpDelayExecTime = DB.Cfg.Get("message_pump_delay_exec_time", 300000);
            //是否允许重复使用物流单号（重复发货）
            reuseLogisticsNo = DB.Cfg.Get("stockout_reuse_logistics_no", false);

        }

        [Click("#btn_input_packager")]
        private void OnInputPackager()
        {
            // Looks the entered number up as a packager. On success it stores the id and selects
            // it in the packager list. Otherwise it refocuses the empty input and resets the list
            // to 0. The input is cleared before the lookup in both cases.
            string packagerNo = Q("#edt_packagerno").StringValue.Trim();
            if (packagerNo == string.Empty)
            {
                Alert("打包员不能为空");
                return;
            }
            Q("#edt_packagerno").SetValue(string.Empty, true);
            Employee packager = EmployeeModel.GetEmployee(packagerNo, EmployeeRole.PACKAGER);
            if (packager != null)
            {
                packagerId = packager.Id;
                Q("#packager_list").SetValue(packager.Id, true);
            }
            else
            {
                ShowMsg("工号:" + packagerNo + " 不为打包员或者不存在", false);
                Q("#edt_packagerno").SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                Q("#packager_list").SetValue(0, true);
                return;
            }
        }

        [EditValueChanged("#btn_operate_table")]
        [Click("#btn_operate_table")]
        private void OnBtnOperateTable()
        {
            // A blank entry resets operateTableName to null so no table is sent. A non-blank one
            // moves focus to the scan input and clears the message. OnBtnConfirm reads the field
            // again in any case.
            operateTableName = Q("#edt_operate_table").StringValue.Trim();
            if (operateTableName == string.Empty)
            {
                operateTableName = null;
                Q("#edt_operate_table").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                ShowMsg("操作台号为空，请重新扫描/输入", false);
                return;
            }
            Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
            ShowMsg(string.Empty, true);
        }
        [Click("[lp_key]")]
        private void OnClickTarget(Element e)
        {
            // Only keys starting with pick_list_ are handled. For example, pick_list_notable
            // toggles a body attribute named notable: checked removes it, unchecked sets it,
            // matching LoadLocalConfiguration.
            string lpKey = e.Attr("lp_key");
            if (lpKey.StartsWith("pick_list_"))
            {
                lpKey = lpKey.Substring("pick_list_".Length);
                if (e.BoolValue)
                {
                    Q("body").RemoveAttr(lpKey, true);
                }
                else
                {
                    Q("body").SetAttr(lpKey, string.Empty, true);
                }
            }
        }

        #region 扫描出库单

        /// <summary>
        /// 检查出库单发货合法性
        /// </summary>
        /// <param name="errorList"></param>
        /// <returns>如果有错误发生则返回true，否则返回false</returns>
        private bool ShowCheckErrorList(Window owner, IList errorList)
        {
            // Returning true stops the scan that called this. An empty list hides any open error
            // window and returns false so the scan goes on.
            if (errorList.Count == 0)
            {
                HideErrorList();
                return false;
            }

            TupleList buttons = new TupleList()
		    {
			    {"","选择出库单"}
		    };

            // Kept in errorWin so HideErrorList, ShowErrorList and OnUnload can reach it. Both the
            // button and a double-click rescan a chosen order number.
            errorWin = ErrorListWindow.Show(owner, new ErrorListParams()
            {
                Title = "出库单信息列表",
                Head = new TupleList()
                {
                    {"order_no","出库单单号"},
                    {"error","备注信息"},
                    {"name","状态"}
                },
                Rows = errorList,
                Key = "order_no",
                Buttons = buttons,
                Click = delegate(Window self, string btn)
                {
                    ErrorListHandle(self, btn);
                },
                DblClick = OnDblClickErrorList
            });
            return true;
        }

        private void OnDblClickErrorList(Window self, Element tr)
        {
            // Puts the row's order number into the scan input and runs the scan again; rows
            // without a number are ignored.
            string orderNo = tr.Field("order_no").Text;
            if (string.IsNullOrEmpty(orderNo))
            {
                return;
            }
            scanNo.SetValue(orderNo, true);
            OnBtnInputScanNo();
        }

        private void ErrorListHandle(Window self, string btnId)
        {
            // Same rescan as a double-click, but for the selected row; without a selection nothing
            // happens.
            var errorListTree = self.Q("#error_list");
            Element selTR = errorListTree.SelectedRow();
            if (selTR == null)
            {
                return;
            }
            string orderno = selTR.Field("order_no").Text;
            scanNo.SetValue(orderno, true);
            OnBtnInputScanNo();
        }

        private void HideErrorList()
        {
            if (errorWin != null)
            {
                errorWin.Hide();
            }
        }

        #endregion 扫描出库单

        [Click("#scan_no")]
        private void OnBtnInputScanNo()
        {
            // controlListSel is passed to the server lookup and decides the empty-input prompt. A
            // value of 1 also enables the reuse pre-check below.
            int controlListSel = controlList.IntegerValue;
            String scanNoValue = scanNo.StringValue.Trim();
            if (scanNoValue == string.Empty)
            {
                if (controlListSel == 1)
                {
                    Alert("请扫描物流/出库单！");
                }
                else
                {
                    Alert("请扫描分拣波次！");
                }
                return;
            }
            // ClearAll also empties the scan input, which is why the trimmed value is captured
            // first.
            ClearAll();
            // The server pre-check runs only when reused logistics numbers are allowed and mode 1
            // is active. Any returned rows open a chooser and stop here; picking a row there
            // restarts the scan with that order number.
            if (reuseLogisticsNo && controlListSel == 1)
            {
                var checkErrorList = (IList)DB.Call("wms.stockout.Sales.checkPrintStockoutList", scanNoValue);
                if (ShowCheckErrorList(this, checkErrorList))
                {
                    return;
                }
            }
            Row row = DB.Row("wms.stockout.Sales.getPickListIfoByPickNo", scanNoValue, controlListSel, isIdenticalGoods);

            picklistInfo.Bind(row, null, null, (string[])null);

            // A rec_id of 0 or less means no pick list was found. The header is still bound so the
            // empty result is shown.
            int picklistId = row["rec_id"].ToInteger();
            if (picklistId <= 0)
            {
                return;
            }
            status = row["status"].ToInteger();
            stockoutList.DbBind("wms.stockout.Sales.fetchStockoutNoByPickId", picklistId);
            // Rebuilds stockoutIds from the rows just bound; if none remain, nothing can be sent.
            stockoutIdsRefresh();
            if (stockoutIds.Count == 0)
            {
                Alert("该分拣波次已全部完成或取消");
                return;
            }
            // With identical goods, the goods of the first order are shown, and row clicks in the
            // stockout list no longer change the goods list.
            if (isIdenticalGoods)
            {
                goodsList.DbBind("wms.stockout.Sales.fetchPickListGoodsById", stockoutIds[0]);
            }
            // Barcode mode waits for a package scan, which confirms on its own. Otherwise autoSend
            // confirms at once.
            if (isPackageBarcode)
            {
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
            }
            else if (autoSend)
            {
                OnBtnConfirm();
            }
        }

        /// <summary>
        /// Clears stockoutIds, then adds each row's record id in list order, so it matches the list
        /// at the time of the call.
        /// </summary>
        public void stockoutIdsRefresh()
        {
            stockoutIds.Clear();
            stockoutList.Rows().ForEach(delegate(Element element)
            {
                var stockoutId = element.RecId();
                stockoutIds.Add(stockoutId);
            });
        }

        private void ShowErrorList(IList rows)
        {
            // No returned rows counts as success: the ids are cleared so a second confirm cannot
            // resend them, and any error window is hidden. Otherwise the stockout list is fetched
            // again and stockoutIds rebuilt before the failures are listed.
            if (rows.Count == 0)
            {
                ShowMsg("发货成功！", true);
                stockoutIds.Clear();
                if (errorWin != null)
                {
                    errorWin.Hide();
                }
                return;
            }
            ShowMsg("发货失败！", false);
            stockoutList.DbRefresh();
            stockoutIdsRefresh();
            // Rows are keyed by order_id, and the force buttons read those keys back as the ids to
            // resend.
            errorWin = ErrorListWindow.Show(this, new ErrorListParams()
            {
                Title = "确认出库失败列表",
                Key = "order_id",
                Head = new TupleList()
                {
                    { "order_no", "出库单信息" },
                    { "error", "错误原因" }
                },
                Rows = rows,
                Buttons = new TupleList()
                {
                    {"btn_all_force_weighing", "全部强制称重"},
                    {"btn_choose_force_weighing", "选中强制称重"}
                },
                Click = ConsignErrorListCallback,
                Params = new object[] { this }
            });
        }

        private void ConsignErrorListCallback(Element cb, Window self, string btnId)
        {
            // Both buttons call ShowConsignErrorList with force true, using the current weight,
            // package, packager and table values. One sends all rows, the other only the checked
            // ones; an empty selection only raises an alert.
            switch (btnId)
            {
                case "btn_all_force_weighing":
                    List<int> ids = self.Q("#error_list").AllRowsId();
                    if (ids.Count == 0)
                    {
                        return;
                    }
                    ShowConsignErrorList(ids, true);
                    break;
                case "btn_choose_force_weighing":
                    List<int> ids2 = self.Q("#error_list").SelectedRowsId(true);
                    if (ids2.Count == 0)
                    {
                        self.Alert("选择订单");
                        return;
                    }
                    ShowConsignErrorList(ids2, true);
                    break;
                default:
                    break;
            }
        }

        [ButtonStateChanged("widget[type=checkbox]")]
        private void OnBtnStateChange(Element e)
        {
            // The lp_key of each checkbox names the flag it sets, and the change applies to the
            // next scan or confirm.
            switch (e.Attr("lp_key"))
            {
                case "pick_list_auto_read_escale":
                    autoReadEscale = e.BoolValue;
                    this.Field("weight").ChangeState(autoReadEscale, ElementState.STATE_READONLY);
                    break;
                case "pick_list_nopackager":
                    registerPackager = e.BoolValue;
                    if (registerPackager)
                    {
                        Q("#edt_packagerno").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                    }
                    break;
                case "pick_list_notable":
                    operateTable = e.BoolValue;
                    break;
                case "pick_list_weighing_voice":
                    weighingVoice = e.BoolValue;
                    break;
                case "pick_list_auto_send":
                    autoSend = e.BoolValue;
                    break;
                case "identical_goods":
                    isIdenticalGoods = e.BoolValue;
                    break;
                default:
                    break;
            }
        }

        [Click("#btn_escale_setting")]
        private void OnClickEscaleSetting()
        {
            // Only after the settings dialog returns IDOK is the scale subscribed again, with the
            // outcome shown in blue or red.
            if (DoModal<EScaleSettingWindow, bool>() == IDOK)
            {
                if (!ElectronicScale.Advise(Hwnd(), (Action<decimal>)WeightChanged))
                {
                    ShowMsg("电子称链接失败", false);
                }
                else
                {
                    ShowMsg("电子称链接成功", true);
                }
            }
        }

        [EditValueChanged("[field='weight']")]
        private void OnEditChangeWeight(Element e)
        {
            // Keeps weight in step with manual edits; OnBtnConfirm reads the field again before
            // sending.
            decimal newWeight = e.DecimalValue;
            weight = newWeight;
        }

        /// <summary>
        /// Scale callback. In auto-read mode the reading is written to the field and stored.
        /// Otherwise the reading is dropped and the field's current value is stored.
        /// </summary>
        private void WeightChanged(decimal weight)
        {
            if (autoReadEscale)
            {
                Q("[field='weight']").SetValue(weight, true);
                this.weight = weight;
            }
            else
            {
                this.weight = Q("[field='weight']").DecimalValue;
            }
        }

        private void ClearAll()
        {
            // Resets per-scan state before a new lookup. The packager, package and table choices
            // are kept across scans.
            stockoutIds.Clear();
            stockoutList.ListViewClear();
            scanNo.Clear(true);
            message.Clear(true);
            status = 0;
        }

        [Click("#btn_confirm")]
        private void OnBtnConfirm()
        {
            if (stockoutIds.Count == 0)
            {
                Alert("请扫描分拣波次！");
                return;
            }
            // The weight is read from the field, so the typed or scale value is the one sent. With
            // voice on, it is played after Utils.TrimZero.
            weight = Q("[field='weight']").DecimalValue;
            if (weighingVoice)
            {
                string weightStr = weight.ToString();
                weightStr = Utils.TrimZero(weightStr);
                if (audio != null)
                {
                    audio.Play(weightStr);
                }
            }
            // The table name is sent only when the table option is on and the field is not blank;
            // otherwise null is sent.
            operateTableName = Q("#edt_operate_table").StringValue.Trim();
            if (!operateTable || operateTableName == string.Empty)
            {
                operateTableName = null;
            }
            if (!registerPackager)
            {
                packagerId = 0;
            }
            // A status below 30 needs the user's confirmation before the pick list is sent.
            if (status < 30)
            {
                if (!Confirm("分拣单未拣货完成，是否继续？"))
                {
                    return;
                }
            }
            ShowConsignErrorList(stockoutIds, false);
        }

        private void ShowConsignErrorList(List<int> ids, bool force)
        {
            // The consign call runs inside DB.Protect with the configured time value. The rows it
            // returns decide between success and the failure list.
            using (DB.Protect(true, messagePumpDelayExecTime))
            {
                IList errorList = (IList)DB.Call("wms.stockout.Sales.pickListConsign", ids, weight, packageId, packagerId, operateTableName, force);
                ShowErrorList(errorList);
            }
        }

        protected override void OnUnload()
        {
            // Unsubscribes the scale, closes the audio and ends any error window before this
            // window goes away.
            ElectronicScale.Unadvise(Hwnd());
            if (audio != null)
            {
                audio.Close();
            }
            if (null != errorWin)
            {
                errorWin.EndDialog();
                errorWin = null;
            }
        }

        [SelectChanged("[field='package_id']")]
        private void OnSelectChangePackage(Element e)
        {
            // Overwrites packageId, which the next consign call sends.
            packageId = e.IntegerValue;
        }

        [SelectChanged("[field='packager_id']")]
        private void OnSelectChangePackager(Element e)
        {
            packagerId = e.IntegerValue;
        }

        [Click("#btn_input_barcode")]
        private void OnClickInputBarcode()
        {
            // In barcode mode, a valid package barcode sets packageId, and the select too when the
            // id is nonzero, then confirms. An empty or unknown barcode alerts, clears and
            // refocuses the edit, and returns. The final clear runs on every other path.
            if (isPackageBarcode)
            {
                string barcode = Q("#edt_barcode").StringValue;
                if (barcode == string.Empty)
                {
                    Alert("请扫描包装条码");
                    Q("#edt_barcode").SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                    return;
                }
                GoodsBriefInfo brief = GoodsFacade.GetPackageBriefInfoByBarcode(this, barcode);
                if (brief == null)
                {
                    Alert("无效包装!");
                    Q("#edt_barcode").SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                    return;
                }
                packageId = brief.TargetId;
                if (packageId != 0)
                {
                    Q("[field='package_id']").SetValue(packageId, true);
                }
                OnBtnConfirm();
            }
            Q("#edt_barcode").Clear(true);
        }

        private void ShowMsg(String msg, bool success)
        {
            // Success text is shown in blue, failure text in red.
            if (success)
            {
                message.SetValue(msg, true).SetStyleAttr("color", "blue", true);
            }
            else
            {
                message.SetValue(msg, true).SetStyleAttr("color", "red", true);
            }
        }

        [ClickTR("#stockout_list")]
        private void OnClickShowGoodsList()
        {
            // With identical goods, the goods list stays bound to the first order, so row clicks
            // are ignored.
            if (isIdenticalGoods)
            {
                return;
            }
            Element selTR = Q("#stockout_list > tr:checked");
            if (selTR == null)
            {
                Alert("请选择出库单");
                return;
            }
            // Reads the row's stockout_id data value, 0 if absent, and shows that order's goods.
            int stockoutId = selTR.GetData("stockout_id", 0).ToInteger();
            goodsList.DbBind("wms.stockout.Sales.fetchPickListGoodsById", stockoutId);
        }
    }
}
