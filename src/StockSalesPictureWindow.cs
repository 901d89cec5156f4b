/*
 * Runs a picture-based outbound inspection screen: a scanned logistics or trade number loads an
 * outbound order's goods as image tiles, and confirming sends the loaded outbound ids to the
 * database for examination. One scan box serves two modes, picked by controlList: picker
 * registration or order lookup. OnBtnInputScanNo routes the scanned text to ScanPicker or
 * ScanTradeNo. ScanTradeNo fills stockoutId, stockoutIdList, logisticsId and shopId, which
 * confirmation, printing, pick-error registration and phone display then read; a successful
 * confirmation moves stockoutId into prevStockoutId and resets it to 0. Display toggles and tile
 * sizes are read from local settings at load and written back as they change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;
using LorreZo.Control;
using Htmlayout;

namespace LorreZo.Control
{
    /// <summary>
    /// Binds the class to its HTML view and opens it as a resizable, captioned 1024x768 window with
    /// minimise and maximise boxes.
    /// </summary>
    [Htmlayout.WindowAttribute(View = "stock/stock_sales/stock_sales_picture.html",
       Title = "图片验货",
       Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
       Width = 1024,
       Height = 768)]
    class StockSalesPictureWindow : BaseWindow<object>
    {
        /// <summary>
        /// 出库单id
        /// </summary>
        private int stockoutId = 0;
        /// <summary>
        /// Holds the order confirmed last, so PrintOrder can still run after OnConfirmStockOut has
        /// reset stockoutId to 0.
        /// </summary>
        private int prevStockoutId = 0;
        private int shopId = 0;
        /// <summary>
        /// Null means no operator table has been accepted; while operateTable is on, ScanTradeNo
        /// refuses orders as long as this is null.
        /// </summary>
        private string operateTableName;                                //操作台
        private bool examineRegPicker = false; //是否登记拣货人
        /// <summary>
        /// Employee number of the picker chosen by scan or dropdown, shown again when a later order
        /// has no picker of its own.
        /// </summary>
        private string pickerEmployeeNo = string.Empty;
        private bool operateTable;                                      //是否打开使用操作台
        private bool openVoicePrompt = false;                                   //是否开启语音提示
        private WaveOut audio = null;
        private bool autoPickErr;//完善拣货出错登记
        private bool isExamAlert;//修改图片验货提示方式,以消息提示替代原警告框
        private bool quickInspectOp;//是否显示勾选验货
        private bool inspectAtScanOnce;//扫描订单号后即出发验货动作
        private bool openSpecNo;//商家编码是否显示
        private bool openSpecName;//规格名是否显示
        private bool openGoodsName;//商品名是否显示
        /// <summary>
        /// Scale factor for the goods tiles; replaced at load by the stored local setting, or
        /// written as that setting when none is stored.
        /// </summary>
        private decimal picSize = ((decimal)0.1);
        private decimal numberSize = ((decimal)0.1);
        /// <summary>
        /// Picker remembered from ScanPicker or the dropdown; ScanTradeNo applies it to orders
        /// whose own picker_id is 0 while picker registration is on.
        /// </summary>
        private int pickerId;
        private int logisticsId;
        /// <summary>
        /// Every outbound id that belongs to the loaded scan; examination, printing, tags and
        /// pick-error registration act on this list, while stockoutId marks that an order is loaded
        /// and feeds the phone lookup.
        /// </summary>
        List<int> stockoutIdList = new List<int>();
        private bool autoPrintTags;
        /// <summary>
        /// Running count of examined outbound ids, shown in #txt_tradecount and reset only by the
        /// clear-zero button.
        /// </summary>
        private int tradeCount;
        /// <summary>
        /// Whole-piece total of the loaded order, added to the scanned-goods counter on
        /// confirmation.
        /// </summary>
        private int totalNum;
        /// <summary>
        /// Dropdown whose value, CONTROL_LIST_PICKER or CONTROL_LIST_TRADE_NO, decides how
        /// OnBtnInputScanNo treats the scanned text.
        /// </summary>
        private Element controlList;
        private const int CONTROL_LIST_PICKER = 1;
        private const int CONTROL_LIST_TRADE_NO = 2;
        /// <summary>
        /// Compared against each detail row's sn_type; only rows equal to this value can be shown
        /// as tiles.
        /// </summary>
        private const int SCAN_TYPE_NONE = 0;
        private const int SCAN_TYPE_PICTURE = 1;
        /// <summary>
        /// Print context fetched under the key picture_examine, the same name OnClickSetting passes
        /// as sendbill.
        /// </summary>
        private BatchPrintUtils.BatchPrintContext printContext;
        /// <summary>
        /// Passed as the third argument to getTradeAndDetailForExamine and toggled by the
        /// stockout_inspection_idential setting.
        /// </summary>
        private bool IdenticalExamine = false;
        /// <summary>
        /// The error-list dialog shown last, either the order chooser or the failed-examination
        /// list; OnUnload ends it.
        /// </summary>
        private ErrorListWindow errorWin;
        /// <summary>
        /// Passed with the id list to the hang-tag detail query.
        /// </summary>
        private const int TYPE_STOCK_OUT = 2;

        /// <summary>
        /// When on, a scan first asks checkPrintStockoutList for matching outbound orders and may
        /// show a chooser instead of loading.
        /// </summary>
        private bool reuseLogisticsNo = false;

        /// <summary>
        /// Reads settings, adjusts the picker controls, applies the stored sizes and sets the
        /// initial focus.
        /// </summary>
        protected override void OnLoad()
        {
            controlList = Q("#control_list");
            reuseLogisticsNo = DB.Cfg.Get("stockout_reuse_logistics_no", false);
            printContext = BatchPrintUtils.BatchPrintContext.getRef("picture_examine");
            examineRegPicker = DB.Cfg.Get("stockout_examine_register_picker", false);
            // Without picker registration the picker dropdown is disabled, the scan box is fixed
            // to order lookup and the picker option is hidden in controlList.
            if (!examineRegPicker)
            {
                Q("#picker_list").SetState(ElementState.STATE_DISABLED);
                controlList.SetValue(CONTROL_LIST_TRADE_NO);
                //下拉框
                controlList.Q("option[value='{0}']", CONTROL_LIST_PICKER).SetStyleAttr("display", "none");
            }
            autoPickErr = DB.Cfg.Get("stockout_examine_auto_pick_err", false);
            isExamAlert = DB.Cfg.Get("stockout_examine_alert", false);
            LoadLocalConfiguration();

            // Both calls also write the current sizes to local settings, so they come after
            // LoadLocalConfiguration has loaded the stored values.
            changePicSize();
            changeNumberSize();
            // A null player is tolerated, because each Play call in this class checks audio first.
            audio = ControlUtils.LoadStdWave(this, "sfn", false);

            // Focus goes to the operator-table box when that mode is on, otherwise to the scan
            // box, and it is set through a 10 ms timer rather than directly.
            Window.SetTimeout(delegate
            {
                if (operateTable)
                {
                    Q("#edt_operate_table").SetState(ElementState.STATE_FOCUS);
                }
                else
                {
                    Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
                }
            }, 10);

            // Empties the goods list so no tiles are shown before the first scan.
            var ul = Q("ul");
            ul.Clear();
        }

        /// <summary>
        /// Releases the sound player and closes any open error-list dialog with IDOK, dropping the
        /// reference.
        /// </summary>
        protected override void OnUnload()
        {
            if (audio != null)
            {
                audio.Close();
            }

            if (errorWin != null)
            {
                errorWin.EndDialog(IDOK);
                errorWin = null;
            }
        }

        /// <summary>
        /// Reads the per-machine display options. Each label in checkLabels has a stockout_exam_
        /// setting; when that setting is false, the body gets an empty attribute of the same name.
        /// So the attribute's presence means the option is off, the convention OnClickTarget keeps
        /// when a box is toggled.
        /// </summary>
        private void LoadLocalConfiguration()
        {
            var checkLabels = new string[] {
                "nowarehouse",
                "nocustomerremark",
                "noreceivable",
                "noremark",
                "nocheck",
                "noappendremark",
                "nopic",
                "nobarcode",
                "noreceivername",
                "nobuyernick",
                "noreceiveraddress",
                "nologisticsinfo",
                "nopreview",
            };

            Element _body = Q("body");

            foreach (string c in checkLabels)
            {
                if (!LDB.Cfg.Get("stockout_exam_" + c, false))
                {
                    _body.SetAttr(c, string.Empty);
                }
            }

            openVoicePrompt = LDB.Cfg.Get("stockout_open_voice_prompt", false);
            operateTable = LDB.Cfg.Get("stockout_register_operate_table", false);
            openSpecNo = LDB.Cfg.Get("stockout_pic_sales_open_spec_no", false);
            openSpecName = LDB.Cfg.Get("stockout_pic_sales_open_spec_name", false);
            openGoodsName = LDB.Cfg.Get("stockout_pic_sales_open_goods_name", false);
            quickInspectOp = LDB.Cfg.Get("stock_quickInspectOp", false);
            inspectAtScanOnce = LDB.Cfg.Get("stock_inspect_at_scan_once", false);
            // A missing size setting is seeded with the field's default; a stored value that can't
            // be parsed becomes 0 through ToDecimal(0).
            string picSizeStr = LDB.Cfg.Get("stockout_picsize");
            if (picSizeStr != null)
            {
                picSize = LDB.Cfg.Get("stockout_picsize").ToDecimal(0);
            }
            else
            {
                LDB.Cfg.Set("stockout_picsize", picSize);
            }

            string numberSizeStr = LDB.Cfg.Get("stockout_numbersize");
            if (numberSizeStr != null)
            {
                numberSize = LDB.Cfg.Get("stockout_numbersize").ToDecimal(0);
            }
            else
            {
                LDB.Cfg.Set("stockout_numbersize", numberSize);
            }

            // When access keys are closed, the save button loses its accesskey attribute.
            bool close_accessKey = LDB.Cfg.Get("stockout_close_accesskey", false);
            if (close_accessKey)
            { 

                Q("#btn_save").RemoveAttr("accesskey");
            }

            // Turning the operator table off also forgets any table name, so ScanTradeNo cannot go
            // on using an old one.
            if (operateTable)
            {
                Q("#operate_table").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#operate_table").SetStyleAttr("display", "none");
                operateTableName = null;
            }
           
            IdenticalExamine = LDB.Cfg.Get("stockout_inspection_idential", false);
        }

        /// <summary>
        /// Handles each element that carries an lp_key attribute and applies the change at once to
        /// the fields and the screen; the key names match those read in LoadLocalConfiguration.
        /// </summary>
        [Click("[lp_key]")]
        void OnClickTarget(Element e)
        {
            string key = e.Attr("lp_key");

            // The prefix is stripped, so stockout_exam_nopic toggles the body attribute nopic:
            // checking the box removes it and unchecking sets it.
            if (key.StartsWith("stockout_exam_"))
            {
                key = key.Substring("stockout_exam_".Length);
                if (e.BoolValue)
                {
                    Q("body").RemoveAttr(key);
                }
                else
                {
                    Q("body").SetAttr(key, string.Empty);
                }
            }
            else if (key == "stockout_open_voice_prompt")
            {
                openVoicePrompt = e.BoolValue;
            }
            else if (key == "stockout_close_accesskey")
           {
                if (e.BoolValue)
                {
                    Q("#btn_save").RemoveAttr("accesskey");
                }
                else
                {
                    // Restores the value !SPACE as the save button's accesskey.
                    Q("#btn_save").SetAttr("accesskey", "!SPACE");
                }
            }
            else if (key == "stockout_register_operate_table")
            {
                operateTable = e.BoolValue;
                if (operateTable)
                {
                    Q("#operate_table").SetStyleAttr("display", "block");
                    Q("#edt_operate_table").SetState(ElementState.STATE_FOCUS);
                }
                else
                {
                    Q("#operate_table").SetStyleAttr("display", "none");
                    // Clearing the box and dropping its read-only state lets a new table number be
                    // typed when the mode is switched back on.
                    Q("#edt_operate_table").Clear().SetState(0, ElementState.STATE_READONLY);
                    operateTableName = null;
                }
            }
            else if (key == "stockout_pic_sales_open_spec_no")
            {
                openSpecNo = e.BoolValue;
                if (e.BoolValue)
                {
                    // Only the tiles already on screen are restyled here; tiles built by a later
                    // scan take the same display from openSpecNo in ScanTradeNo.
                    ForEach((b) =>
                    {
                        b.Field("spec_no").SetStyleAttr("display", "block");
                    }, "ul li");
                }
                else
                {
                    ForEach((b) =>
                    {
                        b.Field("spec_no").SetStyleAttr("display", "none");
                    }, "ul li");
                }
            }
            else if (key == "stockout_pic_sales_open_spec_name")
            {
                openSpecName = e.BoolValue;
                if (e.BoolValue)
                {
                    ForEach((b) =>
                    {
                        b.Field("spec_name").SetStyleAttr("display", "block");
                    }, "ul li");
                }
                else
                {
                    ForEach((b) =>
                    {
                        b.Field("spec_name").SetStyleAttr("display", "none");
                    }, "ul li");
                }
            }
            else if (key == "stockout_pic_sales_open_goods_name")
            {
                openGoodsName = e.BoolValue;
                if (e.BoolValue)
                {
                    ForEach((b) =>
                    {
                        b.Field("goods_name").SetStyleAttr("display", "block");
                    }, "ul li");
                }
                else
                {
                    ForEach((b) =>
                    {
                        b.Field("goods_name").SetStyleAttr("display", "none");
                    }, "ul li");
                }
            }
            else if (key == "stock_quickInspectOp")
            {
                quickInspectOp = e.BoolValue;
                if (e.BoolValue)
                {
                    // Tiles whose checkbox is already ticked are painted #00BFFF as the boxes
                    // reappear, matching OnBtnStateChange.
                    A("ul li").ForEach(li =>
                {
                    if (li.Field("is_checkbox").BoolValue)
                    {
                        li.SetStyleAttr("background", "#00BFFF");
                    }

                    li.Field("is_checkbox").SetStyleAttr("display", "block");

                });
                }
                else
                {
                    ForEach((b) =>
                    {
                        b.Field("is_checkbox").SetStyleAttr("display", "none");
                    }, "ul li");

                    // Hiding the checkboxes also resets every tile background to white, though the
                    // checkbox values themselves are kept.
                    ForEach((b) =>
                    {
                        b.SetStyleAttr("background", "white");
                    }, "ul li");
                }
            }
            else if (key == "stock_inspect_at_scan_once")
            {
                inspectAtScanOnce = e.BoolValue;
            }
            else if (key == "stockout_inspection_idential")
            {
                IdenticalExamine = e.BoolValue;
            }
        }

        /// <summary>
        /// Accepts the trimmed operator-table text. An empty entry keeps the name null and reports
        /// an error; otherwise the box is locked read-only and focus moves to the scan box.
        /// </summary>
        [Click("#btn_operate_table")]
        void OnBtnOperateTable()
        {
            operateTableName = Q("#edt_operate_table").StringValue.Trim();
            if (operateTableName.Equals(string.Empty))
            {
                operateTableName = null;
                Q("#edt_operate_table").SetState(ElementState.STATE_FOCUS);
                ShowErrorMsg("操作台号为空，请重新扫描/输入", false, CONTROL_LIST_TRADE_NO);
                return;
            }
            Q("#edt_operate_table").SetState(ElementState.STATE_READONLY);
            Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
        }

        [Click("#btn_revert_operate_table")]
        void OnBtnRevertOperateTable()
        {
            // Unlocks, focuses and empties the table box; while the mode is on, ScanTradeNo
            // rejects scans until a new table is accepted.
            Q("#edt_operate_table").SetState(0, ElementState.STATE_READONLY).SetState(ElementState.STATE_FOCUS).Clear();
            operateTableName = null;
        }

        /// <summary>
        /// Shows the outbound orders matched by a reused logistics number so the user can pick one,
        /// and returns true when the chooser is shown, which makes ScanTradeNo stop. An empty list
        /// hides any chooser and returns false, so the scan goes on. The chooser button and a
        /// double-click both feed the chosen order_no back into the scan box and rerun
        /// OnBtnInputScanNo.
        /// </summary>
        private bool ShowCheckErrorList(Window owner, IList errorList)
        {
            if (errorList.Count == 0)
            {
                HideErrorList();
                return false;
            }
            TupleList buttons = new TupleList() { { "", "选择出库单" } };

            errorWin = ErrorListWindow.Show(
                owner,
                new ErrorListParams
                {
                    Title = "出库单信息列表",
                    Head = new TupleList() { 
                    { "order_no", "出库单单号" }, 
                    { "error", "备注信息" }, 
                    { "name", "状态" } 
                },
                    Rows = errorList,
                    Key = "order_no",
                    Buttons = buttons,
                    Click = delegate(Window self, string btn)
                    {
                        ErrorListHandle(self, btn);
                    },
                    DblClick = OnDblClickErrorList,
                });
            return true;
        }

        private void OnDblClickErrorList(Window self, Element tr)
        {
            // Rows with an empty order number are ignored.
            string dataLabel = tr.Field("order_no").Text;
            if (string.IsNullOrEmpty(dataLabel))
            {
                return;
            }
            Q("#edt_scan_no").SetValue(dataLabel);
            OnBtnInputScanNo();
        }

        private void ErrorListHandle(Window self, string btnId)
        {
            // With no selected row the button does nothing.
            Element targetTr = self.Q("#error_list").SelectedRow();
            if (targetTr == null)
            {
                return;
            }
            string dataLabel = targetTr.Field("order_no").Text;
            Q("#edt_scan_no").SetValue(dataLabel);
            OnBtnInputScanNo();
        }

        private void HideErrorList()
        {
            if (errorWin != null)
            {
                errorWin.Hide();
            }
        }

        /// <summary>
        /// Loads one order for examination and returns true when its tiles are shown or it was
        /// confirmed. Rejections are checked in order: a missing operator table, empty input, the
        /// reused-number chooser, a lookup exception or status 110, and a user who declines to take
        /// over an order another examiner suspended. None of these touch stockoutId.
        /// </summary>
        private bool ScanTradeNo(string logisticsOrtradeNo)
        {
            if (operateTable && operateTableName == null)
            {
                ShowErrorMsg("请先扫描操作台号", false, CONTROL_LIST_TRADE_NO);
                return false;
            }

            if (string.IsNullOrEmpty(logisticsOrtradeNo))
            {
                ShowErrorMsg("输入不能为空", false, CONTROL_LIST_TRADE_NO);
                return false;
            }

            if (reuseLogisticsNo)
            {
                IList stockoutList = (IList)DB.Call("wms.stockout.Sales.checkPrintStockoutList", logisticsOrtradeNo);
                if (ShowCheckErrorList(this, stockoutList))
                {
                    return false;
                }
            }

            IDictionary<string, object> tradeAndDetails;
            try
            {
                tradeAndDetails = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.getTradeAndDetailForExamine", logisticsOrtradeNo, false, IdenticalExamine, true);

                // A missing status counts as 0; only 110 stops here, with focus back in the scan
                // box.
                int status = (int)tradeAndDetails.GetValue("status", 0);
                if (status == 110)
                {
                    ShowErrorMsg("单据已完成", false, CONTROL_LIST_TRADE_NO);
                    Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
                    return false;
                }
            }
            catch (Exception exc)
            {
                ShowErrorMsg(exc.Message, false, CONTROL_LIST_TRADE_NO);
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
                return false;
            }

            // A non-empty examiner name means the order was suspended earlier by that examiner,
            // and the user must confirm before going on.
            string examiner = (string)tradeAndDetails["examiner"];
            if (!examiner.Equals(string.Empty))
            {
                if (!Confirm("订单之前被验货员 " + examiner + " 挂起过，是否继续验货？", DESKTOP))
                {
                    return false;
                }
            }
            // Scanning the trade number already on screen confirms that order instead of reloading
            // it; this route skips the tick check that OnClickSave makes.
            string trade_no = Q("#sales_trade_base_info").Field("trade_no").StringValue;
            if (!string.IsNullOrEmpty(trade_no) && trade_no.Equals(tradeAndDetails["trade_no"]))
            {
                OnConfirmStockOut();
                return true;
            }

            // The id list is copied element by element, each cast to int; stockoutId, logisticsId
            // and shopId are set before the detail rows are checked.
            IList rows = (IList)tradeAndDetails["details"];
            IList tempStockoutIdList = (IList)tradeAndDetails["stockout_id_list"];
            stockoutIdList.Clear();
            foreach (Object obj in tempStockoutIdList)
            {
                stockoutIdList.Add((int)obj);
            }
            stockoutId = (int)tradeAndDetails["stockout_id"];
            logisticsId = (int)tradeAndDetails["logistics_id"];
            shopId = (int)tradeAndDetails["shop_id"];
            // Utils.Fuzzy is applied to the dictionary before binding; the three fields then
            // marked fuzzy are the ones OnShowPhone listens on.
            Utils.Fuzzy(tradeAndDetails);
            Q("#sales_trade_base_info").Bind(tradeAndDetails);
            Q("#edt_adrr").SetAttr("fuzzy", string.Empty);
            Q("#edt_sendto").SetAttr("fuzzy", string.Empty);
            Q("#customer_nickname").SetAttr("fuzzy", string.Empty);
            // Clears a leftover message from an earlier scan once the new order has loaded.
            if (!string.IsNullOrEmpty(Q("#error_tip").GetValue().ToString()))
            {
                Q("#error_tip").SetValue(string.Empty);
            }
            bool isSplit = (bool)tradeAndDetails["is_split"];
            if (!isSplit)
            {
                Q("#lab_is_split").SetValue(string.Empty);
            }
            else
            {
                Q("#lab_is_split").SetValue("拆分过");
            }
            // Picker precedence: the order's own picker_id when above 0; otherwise blank when
            // registration is off; otherwise the picker remembered from a scan or the dropdown;
            // otherwise blank.
            int tmpPickerId = (int)tradeAndDetails["picker_id"];
            if (tmpPickerId > 0)
            {
                Q("#picker_list").SetValue(tmpPickerId);
                Employee employee = EmployeeModel.GetEmployee(tmpPickerId, EmployeeRole.PICKER);
                Q("#edt_user_no_picker").SetValue(
                    employee == null ? string.Empty : ("工号：" + employee.NO));
            }
            else if (!examineRegPicker)
            {
                Q("#picker_list").SetValue(0);
                Q("#edt_user_no_picker").SetValue(string.Empty);
            }
            else if (pickerId > 0)
            {
                Q("#picker_list").SetValue(pickerId);
                Q("#edt_user_no_picker").SetValue("工号：" + pickerEmployeeNo);
            }
            else
            {
                Q("#picker_list").SetValue(0);
                Q("#edt_user_no_picker").SetValue(string.Empty);
            }

            // Each tile is a clone of the template item, and names are wrapped by JointName with a
            // three-line limit.
            Element template = Q("#select_goods_list_template >ul>li");
            totalNum = 0;
            int type_num = 0;
            var ul = Q("ul");
            ul.Clear();
            foreach (IDictionary<string, object> row in rows)
            {
                // Any item under serial-number management rejects the whole order and empties the
                // list. stockoutId and the ids, already set for the new order, are cleared too.
                int _SnType = (int)row["sn_type"];
                if (_SnType == SCAN_TYPE_NONE)
                {
                    decimal _Num = (decimal)row["num"];
                    string _SpecNo = (string)row["spec_no"];
                    string _ImgUrl = (string)row["img_url"];
                    string _SpecName = JointName((string)row["spec_name"], 3);
                    string _GoodsName = JointName((string)row["goods_name"], 3);
                    int _SpecId = (int)row["spec_id"];
                    int _Type = (int)row["scan_type"];

                    // num is a decimal cast to int, so 2.5 pieces adds 2 to totalNum and shows as
                    // 2; type_num counts the rows.
                    totalNum += (int)_Num;
                    type_num++;
                    Element clone = template.Clone();
                    ImageService.SetElement(clone.Field("img_url"), _ImgUrl, false);
                    clone.Field("spec_no").SetText(_SpecNo);
                    clone.Field("spec_name").SetText(_SpecName);
                    clone.Field("goods_name").SetText(_GoodsName);
                    clone.Field("num").SetText((int)_Num);
                    clone.Field("spec_id").SetText(_SpecId);
                    clone.Field("scan_type").SetText(_Type);
                    ul.Append(clone);
                }
                else
                {
                    ShowErrorMsg("包含序列号管理货品，无法图片验货", false, CONTROL_LIST_TRADE_NO);
                    ul.Clear();
                    stockoutId = 0;
                    stockoutIdList.Clear();
                    return false;
                }
            }
            // New clones get the current display toggles here, since OnClickTarget only restyles
            // the tiles present at that time.
            if (quickInspectOp)
            {
                ForEach((b) =>
                {
                    b.Field("is_checkbox").SetStyleAttr("display", "block");
                }, "ul li");
            }
            else
            {
                ForEach((b) =>
                {
                    b.Field("is_checkbox").SetStyleAttr("display", "none");
                }, "ul li");
            }
            if (openSpecName)
            {
                ForEach((b) =>
                {
                    b.Field("spec_name").SetStyleAttr("display", "block");
                }, "ul li");
            }
            else
            {
                ForEach((b) =>
                {
                    b.Field("spec_name").SetStyleAttr("display", "none");
                }, "ul li");
            }
            if (openSpecNo)
            {
                ForEach((b) =>
                {
                    b.Field("spec_no").SetStyleAttr("display", "block");
                }, "ul li");
            }
            else
            {
                ForEach((b) =>
                {
                    b.Field("spec_no").SetStyleAttr("display", "none");
                }, "ul li");
            }
            if (openGoodsName)
            {
                ForEach((b) =>
                {
                    b.Field("goods_name").SetStyleAttr("display", "block");
                }, "ul li");
            }
            else
            {
                ForEach((b) =>
                {
                    b.Field("goods_name").SetStyleAttr("display", "none");
                }, "ul li");
            }
            Q("#txt_goodscount").SetText(totalNum);
            Q("#txt_goodstypecount").SetText(type_num);
            // Resizing after the list is built applies the current picSize and numberSize to the
            // new tiles.
            changePicSize();
            changeNumberSize();
            // With inspectAtScanOnce the order is confirmed straight after loading, without
            // waiting for checkboxes or the save button.
            if (inspectAtScanOnce)
            {
                OnConfirmStockOut();
                return true;
            }
            return true;
        }

        /// <summary>
        /// Reveals the plain text behind the masked name, recipient and address fields for the
        /// current stockoutId. When getDecryptReportInfo returns a report type above 0, a
        /// DecryptSettingWindow must be confirmed first, and its DecryptType and ExpireDate are
        /// passed on; cancelling shows nothing. Otherwise both values stay 0.
        /// </summary>
        [Event(Code = 1, Cmd = 32771, Target = "#customer_nickname,#edt_sendto,#edt_adrr")]
        private void OnShowPhone(Element e, MouseArguments evt)
        {
            int reportType = (int)DB.Call("sales.Decrypt.getDecryptReportInfo", "stockout", stockoutId);

            int decryptType = 0, expiryDate = 0;
            if (reportType > 0)
            {
                DecryptSettingParam decryptSetting = new DecryptSettingParam
                {
                    ReportType = reportType,
                };
                if (this.DoModal<DecryptSettingWindow, DecryptSettingParam>(null, decryptSetting) == IDOK)
                {
                    decryptType = decryptSetting.DecryptType;
                    expiryDate = decryptSetting.ExpireDate;
                }
                else
                {
                    return;
                }
            }
            PddVirtualUtil.OnShowStockoutPlain(e, evt, stockoutId, 1, decryptType, expiryDate);
        }

        string JointName(string oldName, int line)
        {
            if (oldName.Length <= 5)
            {
                return oldName;
            }

            char[] src = oldName.ToCharArray();
            string result = string.Empty;
            int length = oldName.Length;
            int byteNum = 0;
            int spaceNum = 1;
            int i;
            for (i = 0; i < length; i++)
            {
                result += src[i];
                if (src[i] > 127)
                {
                    byteNum += 2;
                }
                else
                {
                    byteNum++;
                }
                if (byteNum == 10 || byteNum == 9)
                {
                    result += '\r';
                    byteNum = 0;
                    spaceNum++;
                    if (spaceNum > line - 1)
                    {
                        break;
                    }
                }
            }
            // After a break, i still points at the last copied character, so it is advanced before
            // the remainder is taken; when the loop ran to the end, i becomes length + 1 and
            // nothing is appended.
            i++;
            if (length > i)
            {
                result = result + oldName.Substring(i, length - i);
                return result;
            }
            return result;
        }

        /// <summary>
        /// Shows msg in #error_tip, blue on success and red on failure. A failure also plays the f
        /// sound when voice prompts are on, and pops an alert unless bAlert is false or isExamAlert
        /// is set. It switches controlList to type only when type is above 0, so callers pass 0 to
        /// keep the current mode. A success always sets controlList to type.
        /// </summary>
        private void ShowErrorMsg(string msg, bool bSucceed, int type, bool bAlert = true)
        {
            Element tipElem = Q("#error_tip");
            tipElem.SetValue(msg);
            if (bSucceed)
            {
                tipElem.SetStyleAttr("color", "blue");
                controlList.SetValue(type);
            }
            else
            {
                tipElem.SetStyleAttr("color", "red");
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }

                if (bAlert && !isExamAlert)
                {
                    Alert(msg, false);
                }

                if (type > 0)
                {
                    controlList.SetValue(type);
                }
            }
        }

        /// <summary>
        /// Looks up the scanned number as a picker. On success it remembers pickerId and
        /// pickerEmployeeNo, selects the picker in the dropdown and clears the message; an empty or
        /// unknown number reports an error and switches the scan box to picker mode.
        /// </summary>
        private bool ScanPicker(string pickerNo)
        {
            if (string.IsNullOrEmpty(pickerNo))
            {
                ShowErrorMsg("拣货员不能为空", false, CONTROL_LIST_PICKER);
                return false;
            }
            Employee employee = EmployeeModel.GetEmployee(pickerNo, EmployeeRole.PICKER);
            if (employee != null)
            {
                pickerId = employee.Id;
                pickerEmployeeNo = employee.NO;
                Q("#picker_list").SetValue(employee.Id);
                Q("#edt_user_no_picker").SetValue("工号:" + employee.NO);
            }
            else
            {
                ShowErrorMsg("工号不存在或者不是拣货员", false, CONTROL_LIST_PICKER);
                return false;
            }
            Q("#error_tip").SetValue(string.Empty);
            return true;
        }

        /// <summary>
        /// Entry point for the scan box, also rerun by the order chooser. The trimmed text goes to
        /// ScanPicker or ScanTradeNo according to controlList, and the box is emptied and refocused
        /// after either branch returns, whether or not the scan succeeded.
        /// </summary>
        [Click("#btn_input_scan_no")]
        private void OnBtnInputScanNo()
        {
            Element _txt_input = Q("#edt_scan_no");
            string str = _txt_input.StringValue.Trim();

            if (controlList.IntegerValue == CONTROL_LIST_PICKER)
            {
                // The switch to order mode, clearing the tiles and the scanned-goods counter,
                // happens only for a successful picker scan while no order is loaded; otherwise
                // the box stays in picker mode.
                if (examineRegPicker && ScanPicker(str) && stockoutId == 0)
                {
                    controlList.SetValue(CONTROL_LIST_TRADE_NO);
                    Q("ul").Clear();
                    Q("#txt_scan_goodscount").SetValue(0);
                }
            }
            else if (controlList.IntegerValue == CONTROL_LIST_TRADE_NO)
            {
                if (ScanTradeNo(str))
                {
                    controlList.SetValue(CONTROL_LIST_TRADE_NO);
                }
            }
            _txt_input.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
        }

        /// <summary>
        /// Keeps pickerId and pickerEmployeeNo in step with the dropdown and moves to order mode on
        /// a valid choice. Choosing an entry with id 0 only blanks the number label and leaves the
        /// remembered pickerId in place.
        /// </summary>
        [SelectChanged("#picker_list")]
        void OnSelectChangePicker(Element e)
        {
            int employeeId = e.IntegerValue;
            if (employeeId > 0)
            {
                Employee employee = EmployeeModel.GetEmployee(employeeId, EmployeeRole.PICKER);
                if (employee != null)
                {
                    Q("#edt_user_no_picker").SetValue("工号:" + employee.NO);
                    pickerId = employee.Id;
                    pickerEmployeeNo = employee.NO;
                    controlList.SetValue(CONTROL_LIST_TRADE_NO);
                }
                else
                {
                    Q("#edt_user_no_picker").SetValue(string.Empty);
                    pickerId = 0;
                    pickerEmployeeNo = string.Empty;
                }
            }
            else
            {
                Q("#edt_user_no_picker").SetValue(string.Empty);
            }
        }

        /// <summary>
        /// Grows picSize by 0.1 and disables the plus button at 3 or more, while the minus button
        /// is re-enabled. Decimal steps stay exact, so from 2.9 one click gives 3.0 and disables
        /// plus.
        /// </summary>
        [Click("#btn_pic_plus")]
        void OnBtnPicPlus()
        {
            picSize += ((decimal)0.1);
            if (picSize >= 3)
            {
                Q("#btn_pic_plus").SetState(ElementState.STATE_DISABLED);
            }
            Q("#btn_pic_minus").SetState(0, ElementState.STATE_DISABLED);
            changePicSize();
            if (picSize >= 3)
            {
                Q("#btn_pic_plus").SetState(ElementState.STATE_DISABLED);
            }
        }

        /// <summary>
        /// Shrinks picSize by 0.1 and disables minus at 1 or below, so from 1.1 one click reaches
        /// 1.0 and stops there; the plus button is re-enabled.
        /// </summary>
        [Click("#btn_pic_minus")]
        void OnBtnPicMinus()
        {
            picSize -= ((decimal)0.1);
            if (picSize <= 1)
            {
                Q("#btn_pic_minus").SetState(ElementState.STATE_DISABLED);
            }
            Q("#btn_pic_plus").SetState(0, ElementState.STATE_DISABLED);
            changePicSize();
            if (picSize <= 1)
            {
                Q("#btn_pic_minus").SetState(ElementState.STATE_DISABLED);
            }
        }

        /// <summary>
        /// Shows and stores picSize, then scales every tile by 20, 100 and 200 pixels per unit for
        /// font, width and height. Decimal products keep a decimal place, so 1.5 gives 30.0px,
        /// 150.0px and 300.0px.
        /// </summary>
        private void changePicSize()
        {
            Q("#pic_size").SetValue(picSize.ToString());
            LDB.Cfg.Set("stockout_picsize", picSize);
            ForEach(delegate(Element e)
            {
                e.SetStyleAttr("font-size", ((20 * picSize)) + "px");
            }, "ul>li");
            ForEach(delegate(Element e)
            {
                e.SetStyleAttr("width", ((100 * picSize)) + "px");
            }, "ul>li");
            ForEach(delegate(Element e)
            {
                e.SetStyleAttr("height", ((200 * picSize)) + "px");
            }, "ul>li");
        }


        /// <summary>
        /// Same stepping as the picture buttons: plus disables at 3 or more and minus re-enables.
        /// </summary>
        [Click("#btn_number_plus")]
        void OnBtnNumberPlus()
        {
            numberSize += ((decimal)0.1);
            if (numberSize >= 3)
            {
                Q("#btn_number_plus").SetState(ElementState.STATE_DISABLED);
            }
            Q("#btn_number_minus").SetState(0, ElementState.STATE_DISABLED);
            changeNumberSize();
            if (numberSize >= 3)
            {
                Q("#btn_number_plus").SetState(ElementState.STATE_DISABLED);
            }
        }

        /// <summary>
        /// Minus disables at 1 or below and re-enables the plus button.
        /// </summary>
        [Click("#btn_number_minus")]
        void OnBtnNumberMinus()
        {
            numberSize -= ((decimal)0.1);
            if (numberSize <= 1)
            {
                Q("#btn_number_minus").SetState(ElementState.STATE_DISABLED);
            }
            Q("#btn_number_plus").SetState(0, ElementState.STATE_DISABLED);
            changeNumberSize();
            if (numberSize <= 1)
            {
                Q("#btn_number_minus").SetState(ElementState.STATE_DISABLED);
            }
        }

        /// <summary>
        /// Shows and stores numberSize, then sets the font of each tile's .numbersize element to 60
        /// pixels per unit, so 1.2 gives 72.0px.
        /// </summary>
        private void changeNumberSize()
        {
            Q("#number_size").SetValue(numberSize.ToString());
            LDB.Cfg.Set("stockout_numbersize", numberSize);
            ForEach(delegate(Element e)
            {
                e.SetStyleAttr("font-size", ((60 * numberSize)) + "px");
            }, "ul>li .numbersize");
        }

        /// <summary>
        /// Colours the tile of a ticked checkbox #00BFFF and an unticked one white, then confirms
        /// the order once every tile's checkbox is ticked.
        /// </summary>
        [ButtonStateChanged("[field='is_checkbox']")]
        void OnBtnStateChange(Element e)
        {
            bool result = e.BoolValue;
            var liBackGround = e.SelectParent("li");
            if (result)
            {
                liBackGround.SetStyleAttr("background", "#00BFFF");
            }
            else
            {
                liBackGround.SetStyleAttr("background", "white");
            }
            int tmpFlag = 0;
            Q("ul").ForEach(delegate(Element li)
            {
                if (!li.Field("is_checkbox").BoolValue)
                {
                    tmpFlag = 1;
                }
            }, "li");
            if (tmpFlag == 1)
            {
                return;
            }
            else
            {
                OnConfirmStockOut();
            }
        }
        /// <summary>
        /// Submits every id in stockoutIdList to pictureExamine with the dropdown's picker and the
        /// operator table. Any returned row means failure: with several ids the rows go to the
        /// failed-examination list, and with one id the first row's error text is shown without
        /// changing mode. On success the tiles are cleared or locked, tag and order printing run if
        /// enabled, stockoutId moves to prevStockoutId and becomes 0, and the counters grow by the
        /// id count and by totalNum.
        /// </summary>
        private void OnConfirmStockOut(bool isUniversal = false)
        {
            if (stockoutId == 0)
            {
                ShowErrorMsg("请选择订单", false, CONTROL_LIST_TRADE_NO);
                return;
            }

            int tmpPickerId = Q("#picker_list").IntegerValue;
            IList resultList = (IList)DB.Call("wms.stockout.Sales.pictureExamine", stockoutIdList, tmpPickerId, operateTableName);
            if (resultList.Count > 0)
            {
                if (stockoutIdList.Count > 1)
                {
                    ShowErrorList(resultList, tmpPickerId);
                }
                else
                {
                    ShowErrorMsg(((IDictionary<string, object>)resultList[0])["error"].ToString(), false, 0);
                }
                return;
            }

            if (openVoicePrompt && audio != null)
            {
                audio.Play("s");
            }

            // With stockout_open_goods_list_clear off, the tiles stay visible but their checkboxes
            // are disabled.
            bool openGoodListClear = LDB.Cfg.Get("stockout_open_goods_list_clear", false);
            if (openGoodListClear)
            {
                Q("ul").Clear();
            }
            else
            {
                ForEach(delegate(Element e)
                {
                    e.Field("is_checkbox").SetState(ElementState.STATE_DISABLED);
                }, "ul li");
            }
            ShowErrorMsg("验货完成", true, CONTROL_LIST_TRADE_NO);
            if (autoPrintTags)
            {
                PrintTags();
            }

            if (Q("#open_examine_print").BoolValue)
            {
                PrintOrder(false);
            }
            // stockoutIdList and logisticsId are left in place, so a print after this still
            // targets the order just examined.
            prevStockoutId = stockoutId;
            stockoutId = 0;
            tradeCount = tradeCount + stockoutIdList.Count;
            Q("#txt_tradecount").SetValue(tradeCount.ToString());
            // The scanned-goods counter is parsed from its own text and increased by totalNum, so
            // 12 plus an order of 3 pieces shows 15.
            Q("#txt_scan_goodscount").SetText((Q("#txt_scan_goodscount").GetText().ToInteger() + totalNum));
        }

        /// <summary>
        /// Resubmits the given ids and shows whatever still fails; an empty result hides the
        /// dialog.
        /// </summary>
        private void ShowExaminErrorList(IList<int> ids, int tmpPickerId)
        {
            IList failedList = (IList)DB.Call("wms.stockout.Sales.pictureExamine", ids, tmpPickerId, operateTableName);
            ShowErrorList(failedList, tmpPickerId);
        }

        /// <summary>
        /// Shows failed examinations keyed by order_id, with buttons to retry all rows or only the
        /// selected ones; tmpPickerId is captured, so retries use the picker from the first
        /// attempt.
        /// </summary>
        private void ShowErrorList(IList rows, int tmpPickerId)
        {
            if (rows.Count == 0)
            {
                if (errorWin != null)
                {
                    errorWin.Hide();
                }
                return;
            }
            errorWin = ErrorListWindow.Show(this, new ErrorListParams
            {
                Title = "验货失败列表",
                Key = "order_id",
                Head = new TupleList() { 
                { "order_no", "出库单信息" }, 
                { "error", "错误原因" } 
            },
                Rows = rows,
                Buttons = new TupleList() { 
                { "btn_all_examine", "全部验货" }, 
                { "btn_choose_examine", "选中验货" } 
            },
                Click = delegate(Window self, string btn)
                {
                    ExamineErrorListCallback(self, btn, tmpPickerId);
                },
            });

        }

        /// <summary>
        /// Row ids come from the list's order_id key. Retrying all rows does nothing when the list
        /// is empty, and retrying the selection with nothing selected asks the user to choose.
        /// </summary>
        private void ExamineErrorListCallback(Window self, string btnId, int tmpPickerId)
        {
            switch (btnId)
            {
                case "btn_all_examine":
                    IList<int> allTrId = self.Q("#error_list").AllRowsId();
                    if (allTrId.Count == 0)
                    {
                        return;
                    }
                    ShowExaminErrorList(allTrId, tmpPickerId);
                    break;

                case "btn_choose_examine":
                    IList<int> selectTrId = self.Q("#error_list").SelectedRowsId();
                    if (selectTrId.Count == 0)
                    {
                        self.Alert("选择订单", false);
                        return;
                    }
                    ShowExaminErrorList(selectTrId, tmpPickerId);
                    break;
            }
        }

        [Click("#btn_print")]
        void OnClickPrint()
        {
            // force is true here and false when printing follows a confirmation.
            PrintOrder(true);
        }

        /// <summary>
        /// Opens the print settings for the picture_examine bill, then clears printContext, which
        /// was fetched under that same name at load.
        /// </summary>
        [Click("#btn_setting")]
        void OnClickSetting()
        {
            StockoutSalesPostPrintSettingParams param = new StockoutSalesPostPrintSettingParams();
            param.sendbill = "picture_examine";
            this.DoModal<StockoutSalesPostPrintSettingWindow, StockoutSalesPostPrintSettingParams>(null, param);
            printContext.Clear();
        }


        /// <summary>
        /// Resets only the trade counter; the scanned-goods counter is kept.
        /// </summary>
        [Click("#btn_clear_zero")]
        void OnclickClearZero() {
            Q("#txt_tradecount").SetValue(0);
            tradeCount = 0;
        }
        /// <summary>
        /// Needs a current or previous order. The print itself is deferred by a 1 ms timer and
        /// works on stockoutIdList and logisticsId; a failure text is shown in the tip without an
        /// alert, with controlList set to order mode.
        /// </summary>
        private void PrintOrder(bool force)
        {
            if (stockoutId == 0 && prevStockoutId == 0)
            {
                Alert("请扫描订单", false);
                return;
            }

            Window.SetTimeout(delegate
            {
                string result = BatchPrintUtils.PrintOrders(this, printContext, force, 1, new BatchPrintUtils.SomeStockoutAdapter(stockoutIdList, logisticsId), null, false, true);
                if (result != null)
                {
                    ShowErrorMsg("打印失败:" + result, false, 2, false);
                }
            }, 1);
        }

        /// <summary>
        /// Prints hang tags for stockoutIdList through the label application's COM object. It stops
        /// with a message if the application, the detail rows, the printer setting or the shop's
        /// template setting print_temp_tags_ plus shopId is missing, or if the format cannot be
        /// opened and set up.
        /// </summary>
        private void PrintTags()
        {
            //创建BarTender的实例
            dynamic btApp = DynamicScriptObject.GetObject("BarTender.Application");
            if (btApp == null)
            {
                ShowErrorMsg("请打开BarTender条码打印软件！", false, 2);
                return;
            }
            RowSet tagsPrintDetail = DB.Rows("wms.stockout.Sales.queryTagsPrintDetail", stockoutIdList, TYPE_STOCK_OUT);
            if (tagsPrintDetail == null)
            {
                ShowErrorMsg("吊牌打印失败", false, 2);
                return;
            }
            string tagsPrinter = LDB.Cfg.Get("cfg_print_tags_printer", string.Empty);
            if (tagsPrinter == string.Empty)
            {
                ShowErrorMsg("请选择吊牌打印机！", false, 2);
                return;
            }
            int tagsPrinterTemp = LDB.Cfg.Get("print_temp_tags_" + shopId).ToInteger();
            if (tagsPrinterTemp == 0)
            {
                ShowErrorMsg("请选择吊牌打印模板！", false, 2);
                return;
            }
            dynamic bFormat;
            try
            {
                bFormat = btApp.Formats.GetFormat(tagsPrinterTemp);
                dynamic printSetup = bFormat.PrintSetup;
                printSetup.Printer = tagsPrinter;
                bFormat.UseDatabase = false;
            }
            catch (Exception)
            {
                ShowErrorMsg("BarTender调用失败！", false, 2);
                return;
            }
            //吊牌打印
            Row oneRow = tagsPrintDetail.CurrentRow;
            IList<string> keys = new List<string>();
            foreach (var rowItem in oneRow)
            {
                string printKey = rowItem.Key;
                keys.Add(printKey);
            }
            foreach (Row tmpRow in tagsPrintDetail)
            {
                // Rows whose num is below 1 are skipped; otherwise num becomes the copy count, so
                // num 3 prints three identical labels for that row.
                int printNum = tmpRow.GetValue("num", 0).ToInteger();
                if (printNum < 1)
                {
                    continue;
                }
                int i = 0;
                foreach (Object val in tmpRow.Values)
                {
                    try
                    {
                        bFormat.SetNamedSubStringValue(keys[i], val);
                    }
                    catch (Exception)
                    {
                    }
                    i++;
                }
                try
                {
                    //设置打印份数
                    bFormat.IdenticalCopiesOfLabel = printNum;
                    bFormat.PrintOut(0, 0);
                }
                catch (Exception)
                {
                    ShowErrorMsg("BarTender调用失败！", false, 2);
                    return;
                }
            }
        }


        /// <summary>
        /// After a pick error is registered, the message raises an alert only when autoPickErr is
        /// on, since otherwise the user has just confirmed. With stockout_scan_picker and picker
        /// registration on, the scan box then switches to picker mode for a new picker.
        /// </summary>
        [Click("#btn_pick_error")]
        void OnClickPickError()
        {
            if (RegisterPickError(string.Empty))
            {
                ShowErrorMsg("人工登记拣货出错", false, CONTROL_LIST_TRADE_NO, autoPickErr);
                bool open_scan_picker = LDB.Cfg.Get("stockout_scan_picker", false);
                if (open_scan_picker && examineRegPicker)
                {
                    controlList.SetValue(CONTROL_LIST_PICKER);
                }
            }
        }

        /// <summary>
        /// Registers a pick error for every id in stockoutIdList. It needs a loaded order and asks
        /// for confirmation, prefixed by msg, unless autoPickErr is on; a DbException is shown and
        /// returns false. stockoutId is not reset, so the same order stays loaded.
        /// </summary>
        private bool RegisterPickError(string msg)
        {
            if (stockoutId == 0)
            {
                Alert("请选择订单", false);
                return false;
            }
            if (!autoPickErr && !Confirm(msg + "确定该订单拣货出错吗？", DESKTOP))
            {
                return false;
            }
            try
            {
                DB.Exec("wms.stockout.Sales.registerPickError", stockoutIdList, null);
            }
            catch (DbException exc)
            {
                ShowException(exc);
                return false;
            }
            Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);

            return true;
        }

        /// <summary>
        /// Confirms the loaded order; when #open_goods_checkbox is on, every tile must be ticked
        /// first.
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSave()
        {
            if (stockoutId == 0)
            {
                ShowErrorMsg("请选择订单", false, CONTROL_LIST_TRADE_NO);
                return;
            }
            int tmpFlag = 0;
            if (Q("#open_goods_checkbox").BoolValue)
            {
                Q("ul").ForEach(delegate(Element li)
                {
                    if (!li.Field("is_checkbox").BoolValue)
                    {
                        tmpFlag = 1;
                    }
                }, "li");
                if (tmpFlag == 1)
                {
                    Alert("存在未勾选的商品", false);
                    return;
                }

            }
            OnConfirmStockOut();
        }

    }
}
