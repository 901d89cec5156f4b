/*
 * Drives a stock-in quality inspection screen. One or several stock-in orders are loaded into a
 * goods table, then barcodes or serial numbers are scanned to raise each row's checked, correct
 * and defect counts. The results are posted to the database together with the chosen inspector.
 * Options read from local config at load time (voice prompts, printing on scan, defect barcode
 * handling, batch selection, error dialogs and write mode) steer the scan handlers, and each is
 * written back when its checkbox changes. stockinIds, allSerialIds and defectSerialIds are reset
 * when a new order set is loaded, and stockinIds is emptied after saving. Labels go either to a
 * running BarTender instance over COM or to a local print template, depending on printType.
 */
using CommonUtil;
using Htmlayout;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
namespace LorreZo.Control
{
    ///<summary>
    ///入库质检窗口
    ///</summary>
    [Window(View = "stock/stock_in/stockin_quality_inspect.html",
        Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME,//允许改变大小，有标题栏，有系统菜单,透明
        Width = 1024, Height = 768, Title = "入库质检")]
    public class StockinQualityInspectWindow : BaseWindow<StockInOrderSelectParams>
    {
        /// <summary>
        /// 发声器
        /// </summary>
        private WaveOut audio;
        /// <summary>
        /// 货品列表
        /// </summary>
        private Element goodsList;//货品列表
        /// <summary>
        /// 开启声音提示
        /// </summary>
        private bool openVoicePrompt = false;
        /// <summary>
        /// 是否需要在质检时打印
        /// </summary>
        private bool needPrint = false;
        /// <summary>
        /// 残次品条码是否增加质检数
        /// </summary>
        private bool defectNotAdd = false;
        /// <summary>
        /// 能否选择多单质检
        /// </summary>
        private bool canSelectBatch = false;
        /// <summary>
        /// 关闭错误弹框提示
        /// </summary>
        private bool closeShowErr = false;
        /// <summary>
        /// 开启更换货品提示
        /// </summary>
        private bool changeGoodsNotice = false;
        /// <summary>
        /// 质检列写模式
        /// =0双写 =1残次品 =2质检量
        /// </summary>
        private int writeType = 0;
        /// <summary>
        /// 当前入库单残次品条码
        /// </summary>
        private string defectBarcode = string.Empty;
        /// <summary>
        /// 当前入库单Id
        /// </summary>
        private List<int> stockinIds = new List<int>();
        /// <summary>
        /// 上次扫描码
        /// </summary>
        private string lastScanNo = string.Empty;
        /// <summary>
        /// Created on the first goods-switch announcement in OnBtnInputScanNo and reused for later
        /// announcements.
        /// </summary>
        private TTS tts;
        /// <summary>
        /// 货品残次品序列号
        /// spec_id=>残次品序列号id
        /// </summary>
        private Dictionary<int, List<int>> defectSerialIds;
        /// <summary>
        /// 已扫描的序列号集合
        /// </summary>
        private List<int> allSerialIds;
        /// <summary>
        /// 当前扫描为残次品
        /// </summary>
        private bool scanIsDefect = false;
        /// <summary>
        /// 最后扫描验货量
        /// </summary>
        private int lastCheckNum = 0;
        /// <summary>
        /// 最后扫描待验货量
        /// </summary>
        private int lastInspectNum = 0;
        /// <summary>
        /// 打印类型
        /// =0BarTender =1ZalnozaWms本地打印
        /// </summary>
        private int printType = 0;
        /// <summary>
        /// 云打印模板
        /// </summary>
        private LorreZo.Model.RowSet nativeTemplates;
        /// <summary>
        /// 正在弹框提示数量错误
        /// </summary>
        private bool nowAlert = false;
        /// <summary>
        /// Restores each option from local config into its field and checkbox, and reads the shared
        /// defect barcode from the database config. It then fills the template list and, when the
        /// window was opened with an order, loads that order at once.
        /// </summary>
        protected override void OnLoad()
        {
            audio = ControlUtils.LoadStdWave(this, "sfn", false);
            this.goodsList = Q("#goods_list");
            bool nopic = LorreZo.Model.LDB.Cfg.Get("stockin_inspect_nopic", false);
            Q("#show_pic").SetValue(nopic);
            // The value saved under this key is the show_pic checkbox state (see OnClickShowPic).
            // False therefore means pictures are hidden through the nopic attribute on body.
            if (!nopic) Q("body").SetAttr("nopic", true);
            openVoicePrompt = LorreZo.Model.LDB.Cfg.Get("stockin_inspect_open_voice_prompt", false);
            Q("#open_voice_prompt").SetValue(openVoicePrompt);
            needPrint = LorreZo.Model.LDB.Cfg.Get("stockin_inspect_need_print", false);
            Q("#need_print").SetValue(needPrint);
            defectNotAdd = LorreZo.Model.LDB.Cfg.Get("stockin_inspect_defect_barcode_not_add", false);
            Q("#defect_not_add").SetValue(defectNotAdd);
            canSelectBatch = LorreZo.Model.LDB.Cfg.Get("stockin_inspect_can_select_batch", false);
            Q("#can_select_batch").SetValue(canSelectBatch);
            closeShowErr = LorreZo.Model.LDB.Cfg.Get("stockin_inspect_close_showerr", false);
            Q("#close_show_err").SetValue(closeShowErr);
            changeGoodsNotice = LorreZo.Model.LDB.Cfg.Get("stockin_inspect_change_goods_notice", false);
            Q("#open_change_goods_notice").SetValue(changeGoodsNotice);
            writeType = LorreZo.Model.LDB.Cfg.Get("stockin_inspect_write_type", 0);
            Q("#inspect_write_type").SetValue(writeType);
            //更新写列模式
            changeWriteType();
            // Only the defect barcode comes from the database config. If the batch lookup returns
            // null, defectBarcode keeps its initial value and the defect-barcode branch of
            // scanning does not match.
            IDictionary<string, object> wmsCfg = LorreZo.Model.DB.Cfg.GetBatch(
                new string[] {"stockin_inspect_defect_barcode"}
            );
            if (wmsCfg != null)
            {
                // Trimmed so that it can be compared with the scan input, which is trimmed as
                // well.
                defectBarcode = wmsCfg.GetValue("stockin_inspect_defect_barcode", string.Empty).ToString().Trim();
            }
            printType = LorreZo.Model.LDB.Cfg.Get("stockin_inspect_print_type", 0);
            //更新模板
            OnReLoadPrintTemplate();
            //初始质检员
            Q("#inspector_list").SetValue(LorreZo.Service.Session.UID());
            // args is the order passed in by the caller. In this mode the dialog ends with result
            // 2 if that order has nothing to inspect. Otherwise manual selection is hidden and the
            // window is maximized.
            if (this.args != null)//如果有传入入库单信息
            {
                if (!AddSelectOrder(args))
                    EndDialog(2);
                //隐藏选择按钮
                Q("#div_select").SetStyleAttr("display", "none");
                this.Maximize();
            }
            //加载规格列挂载扩展列 
            Q("#goods_list").Xcall("attach", "wms.stockin.Process.insepectGoodsSpecCol");
        }
        /// <summary>
        /// Saves the new print type and rebuilds the template list, because BarTender formats and
        /// cloud templates use different option values.
        /// </summary>
        [SelectChanged("#print_type")]
        private void OnPrintTypeChange()
        {
            printType = Q("#print_type").IntegerValue;
            LorreZo.Model.LDB.Cfg["stockin_inspect_print_type"] = printType;
            OnReLoadPrintTemplate();
        }
        [SelectChanged("#print_template")]
        private void OnTemplateChange(Element e)
        {
            // The choice is stored per print type. For example, with printType 1 the choice is
            // saved under stockin_inspect_template_1, so switching back to type 0 restores the
            // BarTender choice separately.
            LorreZo.Model.LDB.Cfg["stockin_inspect_template_" + printType] = e.Value;
        }
        /// <summary>
        /// 刷新可用模板
        /// </summary>
        [Click("#btn_refresh")]
        private void OnReLoadPrintTemplate()
        {
            // Option value 0 is added first and stands for no template. Both print paths refuse 0
            // before printing.
            Element select = Q("#print_template");
            Element popup = select.Q("popup");
            popup.Clear();
            popup.Append(new Element("option", "无").SetAttr("value", 0));
            if (printType == 0)
            {
                // GetObject attaches to a BarTender instance that is already running. A null
                // result selects the placeholder option, reports the error and stops.
                dynamic loApplication = DynamicScriptObject.GetObject("BarTender.Application");
                if (loApplication == null) //这里说明没有打开BarTender应用程序
                {
                    select.SetValue(0);
                    ShowErrMsg("无法连接到BarTender！", false);
                    return;
                }
                dynamic formats = loApplication.Formats;
                dynamic totalFormat = formats.Count;
                // Formats are indexed from 1, and that index becomes the option value that
                // getComFormat later passes back to GetFormat. For example, three open formats
                // produce options 1, 2 and 3 after the placeholder 0.
                for (int i = 1; i <= totalFormat; i++)
                {
                    dynamic format = formats.GetFormat(i);
                    Element option = new Element("option", format.Title);
                    option.SetAttr("value", i);
                    popup.Append(option);
                }
                // Preselecting the first format is overridden right afterwards by the stored
                // template choice for this print type.
                int popupOptionTotal = popup.ChildrenCount;
                if (popupOptionTotal != 0)
                {
                    select.SetValue(1);
                }
            }
            else
            {
                //云打印
                RowSet nativeTemplates = GetNativeTemplates();
                // Cloud templates use their rec_id as the option value. The list is fetched once
                // through GetNativeTemplates and kept in the nativeTemplates field.
                foreach (Row item in nativeTemplates)
                {
                    popup.Append(new Element("option", item["title"]).SetAttr("value", item["rec_id"]));
                }
            }
            // Restores the saved choice for the current print type. It falls back to 0 (no
            // template) when nothing was saved.
            select.SetValue(LorreZo.Model.LDB.Cfg.Get("stockin_inspect_template_" + printType, 0));
        }
        private RowSet GetNativeTemplates()
        {
            // Lazy cache: the first call queries the available templates of type barcode and
            // stores them, and later calls reuse that RowSet for the life of the window.
            return nativeTemplates ?? (nativeTemplates = DB.Rows("setting.PrintTemplate.getAvailableByType", "barcode"));
        }
        /// <summary>
        /// 选择入库单
        /// </summary>
        [Click("#btn_select_order")]
        private void OnClickSelectOrder()
        {
            // Opens the order selection dialog for the chosen warehouse and the given status.
            // Multiple selection is allowed only when batch inspection is switched on.
            int warehouseId = Q("#warehouse_list").IntegerValue;
            //已生成
            int status = 37;
            StockInOrderSelectParams parms = new StockInOrderSelectParams()
            {
                WarehouseId = warehouseId,
                status = status,
                Multiple = canSelectBatch
            };
            // 打开订单选择窗口
            if (DoModal<StockInOrderSelectWindow, StockInOrderSelectParams>(null, parms) != IDOK)
            {
                // A cancelled dialog leaves the currently loaded list untouched.
                return;
            };
            //选择了单号
            if (parms.stockInIds == null || parms.stockInIds.Count == 1)//开启批量质检但只选择一个		
            {
                // A single pick, or no id list at all, goes through AddSelectOrder, which reads
                // stockInId. Several ids go through the batch path, which re-queries the orders by
                // id.
                AddSelectOrder(parms);
            }
            else
            {
                AddBatchOrderById(parms.stockInIds);
            }
        }

        /// <summary>
        /// Loads one order. It resets serial tracking and the order id list, then builds one table
        /// row from the template row for each detail with a nonzero pending quantity. It returns
        /// false, with stockinIds left empty, when the query gives no details, so scans and saves
        /// are refused until another order is loaded.
        /// </summary>
        private bool AddSelectOrder(StockInOrderSelectParams pars)
        {
            defectSerialIds = new Dictionary<int, List<int>>();
            allSerialIds = new List<int>();
            stockinIds = new List<int>();
            stockinIds.Add(pars.stockInId);
            RowSet details = DB.Rows("wms.stockin.Base.getDetailNeedInspect", pars.stockInId);
            // The table is cleared before the empty check, so an order with nothing to inspect
            // also removes the rows loaded before.
            goodsList.ListViewClear();
            if (details.Count == 0)
            {
                Q("#stockin_no").SetValue(string.Empty);
                stockinIds = new List<int>();
                ShowErrMsg("入库单无需质检", false);
                return false;
            }
            Q("#warehouse_list").SetValue(pars.WarehouseId);
            Q("#stockin_no").SetValue(pars.stockInNo);
            Element tempChild = Q("#goods_list_temp>tr");
            foreach (Row row in details)
            {
                // Details with a zero pending quantity are skipped. If every detail is like that,
                // the method still returns true but the table stays empty.
                if (row["need_inspect_num"].ToDecimal(0) == 0)
                {
                    continue;
                }
                Element clone = tempChild.Clone();
                goodsList.Append(clone);
                // Binds the detail to the cloned row and stores spec_id and sn_type as data
                // attributes. Scanning finds rows through the data-spec_id selector, and serial
                // scanning reads sn_type.
                clone.Bind(row, "rec_id").SetAttr("rec_id", row["rec_id"])
                    .SetData("spec_id", row["spec_id"].ToInteger())
                    .SetData("sn_type", row["sn_type"].ToInteger())
                    .Field("print_count");
                // For serial-managed goods the three count editors are disabled, so these counts
                // are not typed in by hand.
                if (row["sn_type"].ToInteger() != 0)
                {
                    clone.Q("[field=correct_num]").SetState(ElementState.STATE_DISABLED, 0);
                    clone.Q("[field=defect_num]").SetState(ElementState.STATE_DISABLED, 0);
                    clone.Q("[field=check_num]").SetState(ElementState.STATE_DISABLED, 0);
                }
            }
            // Reapplies the read-only column of the current write mode to the newly cloned cells.
            ChangeWriteType();
            return true;
        }
        /// <summary>
        /// 按入库单Id批量选择
        /// </summary>
        /// <param name="stockinIds"></param>
        private void AddBatchOrderById(List<int> stockinIds)
        {
            // A count mismatch means some ids were not returned by the query, and the whole
            // selection is refused. A single result is refused too, because this path is taken
            // only when several ids were picked.
            IList cofs = (IList)DB.Call("wms.stockin.Base.querySome", stockinIds);
            if (cofs.Count != stockinIds.Count)
            {
                ShowErrMsg("存在无效的入库单号", false);
                return;
            }
            if (cofs.Count == 1)
            {
                ShowErrMsg("单号选择异常", false);
                return;
            }
            AddBatchOrder(cofs);
        }
        /// <summary>
        /// 按入库单号批量选择
        /// </summary>
        /// <param name="stockinNos"></param>
        private void AddBatchOrderByNo(List<string> stockinNos)
        {
            // Uses the same count check as loading by id. Unlike that path, a single match is
            // accepted, and AddBatchOrder then loads it as a normal single order.
            IList cofs = (IList)DB.Call("wms.stockin.Base.querySomeByNo",
                stockinNos);
            if (cofs.Count != stockinNos.Count)
            {
                ShowErrMsg("存在无效的入库单号", false);
                return;
            }
            AddBatchOrder(cofs);
        }
        /// <summary>
        /// 批量添加入库单
        /// </summary>
        /// <param name="stockInfo"></param>
        private void AddBatchOrder(IList stockInfo)
        {
            // stockinIds is cleared first, so every refusing exit below leaves no order ids
            // loaded. Scanning and saving are then refused until a valid selection is made.
            stockinIds = new List<int>();
            if (stockInfo.Count == 0)
            {
                ShowErrMsg("未找到可用的入库单", false);
                return;
            }
            // Each entry is read as a dictionary with warehouse_id, stockin_id and stockin_no. The
            // first entry fixes the warehouse that all the others must match.
            IDictionary<string, object> first = (IDictionary<string, object>)stockInfo[0];
            // A single order is passed to AddSelectOrder with a params object built from the query
            // result. The batch-enabled check is not applied in that case.
            if (stockInfo.Count == 1)
            {
                StockInOrderSelectParams sparam = new StockInOrderSelectParams()
                {
                    WarehouseId = first["warehouse_id"].ToInteger(),
                    stockInId = first["stockin_id"].ToInteger(),
                    stockInNo = first["stockin_no"].ToString()
                };
                //入库单只有一个
                AddSelectOrder(sparam);
                return;
            }
            if (!canSelectBatch)
            {
                ShowErrMsg("未开启多单同时质检功能", false);
                return;
            }
            // Serial tracking is reset only after the batch option check has passed. If that check
            // refuses the batch, the previous serial maps are kept.
            defectSerialIds = new Dictionary<int, List<int>>();
            allSerialIds = new List<int>();
            int warehouseId = first["warehouse_id"].ToInteger();
            foreach (IDictionary<string, object> item in stockInfo)
            {
                // Orders from different warehouses are refused as a whole, and stockinIds is
                // emptied again so that no partial batch remains. For example, orders in
                // warehouses 3, 3 and 5 fail at the third entry.
                if (warehouseId != item["warehouse_id"].ToInteger())
                {
                    ShowErrMsg("入库单仓库不相同", false);
                    stockinIds = new List<int>();
                    return;
                }
                stockinIds.Add(item["stockin_id"].ToInteger());
            }
            // The details of all orders come from one call, and each becomes a row as in
            // AddSelectOrder. Rows of the same goods from different orders share a spec_id, so
            // scanning that goods needs a checked row to pick one.
            IList details = (IList)DB.Call("wms.stockin.Base.getBatchDetailNeedInspect", stockinIds);
            goodsList.ListViewClear();
            if (details.Count == 0)
            {
                Q("#stockin_no").SetValue(string.Empty);
                stockinIds = new List<int>();
                ShowErrMsg("入库单无需质检", false);
                return;
            }
            Q("#warehouse_list").SetValue(warehouseId);
            // In batch mode the order number box shows a fixed label instead of a number.
            Q("#stockin_no").SetValue("多单同时质检");
            //拷贝货品列
            Element tempChild = Q("#goods_list_temp>tr");
            foreach (IDictionary<string, object> item in details)
            {
                if (item["need_inspect_num"].ToDecimal(0) == 0)
                {
                    continue;
                }
                Element clone = tempChild.Clone();
                goodsList.Append(clone);
                clone.Bind(item, "rec_id").SetAttr("rec_id", item["rec_id"])
                    .SetData("spec_id", item["spec_id"].ToInteger())
                    .SetData("sn_type", item["sn_type"].ToInteger())
                    .Field("print_count");
                if (item["sn_type"].ToInteger() != 0)
                {
                    clone.Q("[field=correct_num]").SetState(ElementState.STATE_DISABLED, 0);
                    clone.Q("[field=defect_num]").SetState(ElementState.STATE_DISABLED, 0);
                    clone.Q("[field=check_num]").SetState(ElementState.STATE_DISABLED, 0);
                }
            }
            ChangeWriteType();
        }

        /// <summary>
        /// 改变列的可写状态
        /// </summary>
        private void ChangeWriteType()
        {
            // Applies the current writeType to the rows without reading the selector or saving
            // config. Mode 0 locks correct_num, 1 locks defect_num and 2 locks check_num, which is
            // the column that checkNumColor computes from the other two; any other value locks
            // nothing.
            switch (writeType)
            {
                case 0:
                    A("[field=correct_num]").ForEach(o => { o.SetState(ElementState.STATE_READONLY, 0, false); });
                    break;
                case 1:
                    A("[field=defect_num]").ForEach(o => { o.SetState(ElementState.STATE_READONLY, 0, false); });
                    break;
                case 2:
                    A("[field=check_num]").ForEach(o => { o.SetState(ElementState.STATE_READONLY, 0, false); });
                    break;
            }
            // Redraws the list once after all the state changes.
            goodsList.Update(true);
        }
        /// <summary>
        /// 改变声音模式
        /// </summary>
        [Click("#open_voice_prompt")]
        private void OnClickChangeVoice()
        {
            // ShowErrMsg reads this flag on every call, so the change applies from the next
            // message.
            openVoicePrompt = Q("#open_voice_prompt").BoolValue;
            LorreZo.Model.LDB.Cfg["stockin_inspect_open_voice_prompt"] = openVoicePrompt;
        }


        /// <summary>
        /// 改变图片显示模式
        /// </summary>
        [Click("#show_pic")]
        private void OnClickShowPic()
        {
            // The checkbox value is saved under the nopic key, which OnLoad reads back. Unchecked
            // adds the nopic attribute to body, and checked removes it.
            bool pic = Q("#show_pic").BoolValue;
            LorreZo.Model.LDB.Cfg["stockin_inspect_nopic"] = pic;
            if (!pic)
            {
                Q("body").SetAttr("nopic", true);
                return;
            }
            Q("body").RemoveAttr("nopic");
        }

        /// <summary>
        /// 改变打印
        /// </summary>
        [Click("#need_print")]
        private void OnClickNeedPrint()
        {
            // Takes effect on the next successful scan, which prints the scanned row while this
            // flag is set.
            needPrint = Q("#need_print").BoolValue;
            LorreZo.Model.LDB.Cfg["stockin_inspect_need_print"] = needPrint;
        }

        /// <summary>
        /// 改变残次品添加模式
        /// </summary>
        [Click("#defect_not_add")]
        private void OnClickDefectNotAdd()
        {
            // Changes what scanning the defect barcode does. When set, it adds one to the checked
            // row's defect count; when clear, it toggles the scan type.
            defectNotAdd = Q("#defect_not_add").BoolValue;
            LorreZo.Model.LDB.Cfg["stockin_inspect_defect_barcode_not_add"] = defectNotAdd;
        }
        /// <summary>
        /// 改变批量质检模式
        /// </summary>
        [Click("#can_select_batch")]
        private void OnClickCanSelectBatch()
        {
            // Affects only later selections, and batches already loaded stay loaded. OnClickSave
            // also reads this flag for its full-inspection check in batch mode.
            canSelectBatch = Q("#can_select_batch").BoolValue;
            LorreZo.Model.LDB.Cfg["stockin_inspect_can_select_batch"] = canSelectBatch;
        }
        /// <summary>
        /// 改变错误提示方式
        /// </summary>
        [Click("#close_show_err")]
        private void OnClickClossShowErr()
        {
            // When set, failure messages appear only in the error tip, with no dialog.
            closeShowErr = Q("#close_show_err").BoolValue;
            LorreZo.Model.LDB.Cfg["stockin_inspect_close_showerr"] = closeShowErr;
        }
        /// <summary>
        /// 更换货品文字播放
        /// </summary>
        [Click("#open_change_goods_notice")]
        private void OnClickChangeGoodsNotice()
        {
            // When set, a goods switch asks for confirmation before the scan is applied.
            changeGoodsNotice = Q("#open_change_goods_notice").BoolValue;
            LorreZo.Model.LDB.Cfg["stockin_inspect_change_goods_notice"] = changeGoodsNotice;
        }

        /// <summary>
        /// 输入扫描码
        /// </summary>
        [Click("#btn_input_scan_no")]
        private void OnBtnInputScanNo()
        {
            // Handles one barcode scan. It checks the input and the loaded order, announces a
            // goods switch, and handles the defect barcode. It then resolves the barcode to a spec
            // and a single row and raises check_num, plus either defect_num or correct_num, by the
            // barcode's quantity.
            Element edtScanNo = Q("#edt_scan_no");
            string scanNo = edtScanNo.StringValue.Trim();
            if (string.IsNullOrEmpty(scanNo))
            {
                ShowErrMsg("扫描码不能为空", false);
                return;
            }
            if (stockinIds.Count == 0)
            {
                ShowErrMsg("请先选择入库单", false);
                return;
            }
            // A switch is announced only when a previous scan exists, the new code differs from
            // it, and the previous row was still short of its pending quantity. For example, if
            // the last scan left a row at 3 of 5, another code triggers the prompt; at 5 of 5
            // nothing is announced.
            if (lastScanNo != string.Empty && scanNo != lastScanNo && lastInspectNum > lastCheckNum)
            {
                //运行说话
                if (changeGoodsNotice)
                {
                    // Declining the confirmation drops the scan, and the input box keeps its text.
                    if (!Confirm("货品已切换", "示例仓储系统")) return;
                }
                try
                {
                    // A failure while creating or speaking shows a dialog, and the scan then
                    // continues as usual.
                    if (tts == null) tts = new TTS();
                    tts.Speak("货品已切换");
                }
                catch
                {
                    Alert("TTS引擎加载失败\n请检查或安装“微软TTS语音引擎”后重新配置声音播报", false, "示例仓储系统");
                }
            }
            // The configured defect barcode is never looked up as a goods barcode.
            if (defectBarcode != string.Empty && defectBarcode == scanNo)
            {
                if (defectNotAdd)
                {
                    // Uses the checked goods row. Each successful scan checks only the row it
                    // updated, so this is normally the goods scanned last.
                    Element select = goodsList.Q("tr:checked:not(.header)");
                    if (select == null)
                    {
                        ShowErrMsg("请选中货品", false);
                        return;
                    }
                    // Adds one defect without changing check_num, and checkNumColor then derives
                    // the dependent column. For example, in mode 0 a row with check 4 and defect 1
                    // shows correct 3.
                    select.Q("[field=defect_num]").SetValue((select.Q("[field=defect_num]").DecimalValue + 1).ToGoodsNum());
                    checkNumColor(select);
                }
                else
                {
                    // Without the not-add option, the defect barcode only flips the scan type for
                    // the scans that follow.
                    changeScanType();
                }
                edtScanNo.SetValue(string.Empty);
                Q("#error_tip").SetValue(string.Empty);
                return;
            }
            // TargetId is the spec the barcode resolves to, and TargetNum is the quantity that one
            // scan adds.
            GoodsBriefInfo spec = GoodsFacade.GetGoodsBriefInfoByBarcode(this, scanNo, true, false, 0, false);
            if (spec == null)
            {
                ShowErrMsg("没找到该条码对应的货品", false);
                return;
            }
            // Suites are refused before any row lookup.
            if (spec.IsSuite)
            {
                ShowErrMsg("暂不支持组合装", false);
                return;
            }
            int specId = spec.TargetId;
            int addNum = spec.TargetNum;
            // Rows are matched on the data-spec_id attribute set when the row was built, and the
            // header row is excluded.
            List<Element> eles = goodsList.A("tr[data-spec_id=" + specId + "]:not(.header)");
            if (eles.Count == 0)
            {
                ShowErrMsg("当前列表中没有这个货品", false);
                return;
            }
            Element scanRow = null;//选中的货品
            // When several rows share the spec, for example the same goods on two orders in batch
            // mode, one of them must be checked before scanning.
            if (eles.Count > 1)
            {
                scanRow = goodsList.Q("tr[data-spec_id=" + specId + "]:checked:not(.header)");
                if (scanRow == null)
                {
                    ShowErrMsg("扫描的货品当前列表存在多行记录，请选中一行", false);
                    return;
                }
            }
            else
            {
                scanRow = eles[0];
            }
            ShowErrMsg(string.Empty, true);
            // check_num always grows by the scanned quantity, and scanIsDefect decides whether the
            // same amount goes to defect_num or correct_num. For example, a barcode with TargetNum
            // 6 in normal mode turns check 0 and correct 0 into 6 and 6.
            scanRow.Q("[field=check_num]").SetValue((scanRow.Q("[field=check_num]").DecimalValue + addNum).ToGoodsNum());
            if (scanIsDefect)
            {
                scanRow.Q("[field=defect_num]").SetValue((scanRow.Q("[field=defect_num]").DecimalValue + addNum).ToGoodsNum());
            }
            else
            {
                scanRow.Q("[field=correct_num]").SetValue((scanRow.Q("[field=correct_num]").DecimalValue + addNum).ToGoodsNum());
            }
            // Read after the increment, so lastCheckNum already includes this scan for the next
            // goods-switch check.
            int inspectNum = scanRow.Q("[field=need_inspect_num]").GetValue().ToInteger();
            int checkNum = scanRow.Q("[field=check_num]").GetValue().ToInteger();
            //最后一次扫描信息，用于提示货品是否切换
            lastScanNo = scanNo;
            lastCheckNum = checkNum;
            lastInspectNum = inspectNum;
            // Recomputes the derived column and the row colour. It also shows a dialog when
            // correct plus defect now exceeds the pending quantity.
            checkNumColor(scanRow);
            if (needPrint)
            {
                // Prints one label for the scanned row with the active print type.
                OnPrintOne(scanRow);
            }
            //只选中被扫出的那个
            goodsList.UnselectAll();
            scanRow.SetState(ElementState.STATE_CHECKED);
            // The input is cleared only on success, and every error return above leaves the code
            // in the box.
            edtScanNo.SetValue(string.Empty);
            Q("#error_tip").SetValue(string.Empty);
        }


        /// <summary>
        /// 扫描序列号
        /// </summary>
        [Click("#btn_serial")]
        private void OnScanSerial()
        {
            // Serial scanning works only with a single loaded order. It checks that the serial
            // exists, belongs to a listed row that uses serial management and was not scanned
            // before, then adds one to that row.
            if (stockinIds.Count > 1)
            {
                Alert("多单同时质检，不支持扫描序列号", false, "示例仓储系统");
                return;
            }
            Element snBarcodeEle = Q("#serial_number");
            string snBarcode = snBarcodeEle.StringValue.Trim();
            if (string.IsNullOrEmpty(snBarcode))
            {
                ShowErrMsg("序列号编码不能为空", false);
                return;
            }
            if (stockinIds.Count == 0)
            {
                ShowErrMsg("请先选择入库单", false);
                return;
            }
            // The lookup may return several records for one serial. spec_id is taken from the
            // first record, and the matching record is chosen below by detail id.
            List<object> snRecords = (List<object>)DB.Call("wms.GoodsSN.getStockInDetailSn", snBarcode);
            if (snRecords.Count == 0)
            {
                ShowErrMsg("该序列号不存在", false);
                return;
            }
            int specId = ((IDictionary<string, object>)snRecords[0])["spec_id"].ToInteger();
            int addNum = 1;
            List<Element> eles = goodsList.A("tr[data-spec_id=" + specId + "]:not(.header)");
            if (eles.Count == 0)
            {
                ShowErrMsg("当前列表中没有这个货品", false);
                return;
            }
            Element select = null;//选中的货品

            if (eles.Count > 1)
            {
                select = goodsList.Q("tr[data-spec_id=" + specId + "]:checked:not(.header)");
                if (select == null)
                {
                    ShowErrMsg("扫描的货品当前列表存在多行记录，请选中一行", false);
                    return;
                }
            }
            else
            {
                select = eles[0];
            }
            // sn_type was stored on the row when it was built, and rows without serial management
            // refuse serial scans.
            int snType = select.GetData("sn_type", 0);
            if (snType == LorreZo.Model.GoodsSnType.NONE.ToInteger())
            {
                ShowErrMsg("所选货品没有启用序列号管理", false);
                return;
            }
            IDictionary<string, object> snInfo = null;
            IDictionary<string, object> selectSnInfo = null;
            // The row's rec_id is the stock-in detail id that the serial record must reference. If
            // several records match, the last one is used, because the loop keeps overwriting
            // selectSnInfo.
            int inbondDetailId = select.RecId();
            snRecords.ForEach(o =>
            {
                snInfo = (IDictionary<string, object>)o;
                if (snInfo["stockin_detail_id"]
                     .ToInteger() == inbondDetailId)
                {
                    selectSnInfo = snInfo;
                }
            });
            if (selectSnInfo == null)
            {
                ShowErrMsg("所选货品不包含扫描的序列号货品", false);
                return;
            }
            List<int> snList = new List<int>();
            int snId = selectSnInfo["rec_id"].ToInteger();
            // allSerialIds holds every serial id scanned since the order was loaded, in normal and
            // in defect mode, so the same serial cannot be counted twice.
            if (allSerialIds.Contains(snId))
            {
                ShowErrMsg("序列号已扫描，请切换序列号后重新扫描", false);
                return;
            }
            allSerialIds.Add(snId);
            // Defect serials are grouped by spec id. The first defect serial of a spec creates its
            // list, and later ones are appended to that same list object, which OnClickSave sends
            // as defect_sn.
            if (scanIsDefect)
            {
                if (defectSerialIds.ContainsKey(specId))
                {
                    snList = defectSerialIds[specId];
                    snList.Add(snId);
                }
                else
                {
                    snList.Add(snId);
                    defectSerialIds.Add(specId, snList);
                }
            }
            ShowErrMsg(string.Empty, true);
            // Each serial counts as exactly one unit, whatever the barcode quantity would be.
            select.Q("[field=check_num]").SetValue((select.Q("[field=check_num]").DecimalValue + addNum).ToGoodsNum());
            if (scanIsDefect)
            {

                select.Q("[field=defect_num]").SetValue((select.Q("[field=defect_num]").DecimalValue + addNum).ToGoodsNum());


            }
            else
            {
                select.Q("[field=correct_num]").SetValue((select.Q("[field=correct_num]").DecimalValue + addNum).ToGoodsNum());

            }
            checkNumColor(select);
            if (needPrint)
            {
                OnPrintOne(select);
            }
            //只选中被扫出的那个
            goodsList.UnselectAll();
            select.SetState(ElementState.STATE_CHECKED);
            snBarcodeEle.SetValue(string.Empty);
            Q("#error_tip").SetValue(string.Empty);
        }

        /// <summary>
        /// 面板双击切换扫描状态
        /// 正常<->残次品
        /// </summary>
        [MouseDblClick("#scan_type")]
        private void changeScanType()
        {
            // Called by a double click on the panel, or by the defect barcode when the not-add
            // option is off. The attribute and label are set before the flag flips, so they
            // describe the new mode.
            Element scanType = Q("#scan_type");
            if (scanIsDefect)
            {
                scanType.RemoveAttr("is_defect");
                scanType.SetText("正品");
            }
            else
            {
                scanType.SetAttr("is_defect", string.Empty);
                scanType.SetText("残次品");
            }
            scanIsDefect = !scanIsDefect;
        }

        /// <summary>
        /// 检查入库质检数上色
        /// </summary>
        /// <param name="tr">项Element</param>
        private void checkNumColor(Element tr, bool update = true)
        {
            // Recomputes the column that the write mode derives from the other two, clamped at
            // zero, then colours the row. The row turns pink when check exceeds a positive pending
            // amount or defect exceeds check, green when check equals a positive pending amount,
            // and transparent otherwise.
            decimal checkNum = tr.Q("[field=check_num]").DecimalValue;
            decimal defectNum = tr.Q("[field=defect_num]").DecimalValue;
            decimal correctNum = tr.Q("[field=correct_num]").DecimalValue;
            decimal inspectNum = tr.Q("[field=need_inspect_num]").DecimalValue;//质检量
            switch (writeType)
            {
                case 0://双写
                    // Mode 0 example: check 5 and defect 2 give correct 3. Check 1 and defect 2
                    // give -1, which is clamped to 0, and the row turns pink because defect
                    // exceeds check.
                    correctNum = checkNum - defectNum;
                    correctNum = correctNum < 0 ? 0 : correctNum;
                    tr.Q("[field=correct_num]").SetValue(correctNum, false);
                    break;
                case 1://只写残次品
                    // Mode 1 example: check 5 and correct 4 give defect 1.
                    defectNum = checkNum - correctNum;
                    defectNum = defectNum < 0 ? 0 : defectNum;
                    tr.Q("[field=defect_num]").SetValue(defectNum, false);
                    break;
                case 2://只写质检量
                    // Mode 2 sums the other two: correct 3 plus defect 1 sets check to 4.
                    checkNum = correctNum + defectNum;
                    checkNum = checkNum < 0 ? 0 : checkNum;
                    tr.Q("[field=check_num]").SetValue(checkNum, false);
                    break;
            }
            // Uses the values after derivation. For example, pending 5 with correct 4 and defect 2
            // gives 6 > 5 and shows the dialog. nowAlert stops a nested dialog if this runs again
            // while one is open.
            if (correctNum + defectNum > inspectNum && !nowAlert)
            {
                nowAlert = true;
                Alert("质检量不能大于入库单待质检数量。", false, "示例仓储系统");
                nowAlert = false;
            }
            // Example: with pending 5, check 6 is pink and check 5 is green. With pending 0 the
            // row never turns green, and it turns pink only when defect exceeds check.
            if ((checkNum > inspectNum && inspectNum > 0) || defectNum > checkNum)
            {
                tr.SetStyleAttr("background-color", "#FFB5C5", update);
            }
            else if (checkNum == inspectNum && inspectNum > 0)
            {
                tr.SetStyleAttr("background-color", "#00CD00", update);
            }
            else
            {
                tr.SetStyleAttr("background-color", "transparent", update);
            }
        }
        /// <summary>
        /// 数量改变
        /// </summary>
        /// <param name="e"></param>
        [EditValueChanged("#goods_list edit")]
        private void OnValueChanged(Element e)
        {
            // Any edit inside the goods list recalculates its own row.
            Element tr = e.SelectParent("tr");
            checkNumColor(tr);
        }
        /// <summary>
        /// 展示错误信息
        /// </summary>
        /// <param name="messge"></param>
        /// <param name="bSucceed"></param>
        private void ShowErrMsg(string messge, bool bSucceed)
        {
            // Shows the message in blue on success and red on failure, and plays the matching
            // sound when voice prompts are on and a sound was loaded. On failure it also opens a
            // dialog unless error dialogs are switched off. Called with an empty string and true,
            // it just clears the tip.
            Element div = Q("#error_tip");
            div.SetValue(messge);
            if (bSucceed)
            {
                if (openVoicePrompt && audio != null)
                    audio.Play("s");
                div.SetStyleAttr("color", "blue");
            }
            else
            {
                div.SetStyleAttr("color", "red");
                if (openVoicePrompt && audio != null)
                    audio.Play("f");
            }
            if (!bSucceed && !closeShowErr)
            {
                Alert(messge, false, "示例仓储系统");
            }
        }
        #region 打印选中
        /// <summary>
        /// 点击打印按钮
        /// </summary>
        [Click("#btn_print")]
        private void OnPrint()
        {
            // Prints labels for every checked row with the active print type, and needs at least
            // one checked row.
            List<Element> checkList = goodsList.A("tr:checked:not(.header)");
            int count = checkList.Count;
            if (count == 0)
            {
                ShowErrMsg("没有需要打印的数据，请选择！", false);
                return;
            }
            if (printType == 0)
            {
                OnBarTenderPrint(checkList);
            }
            else
            {
                OnLocalPrint(checkList);
            }
        }
        /// <summary>
        /// 本地打印
        /// </summary>
        /// <param name="trList"></param>
        private void OnLocalPrint(List<Element> trList)
        {
            // A printer and a nonzero template id are both required. The template is loaded once
            // and reused for every row.
            string strPrinter = Q("#printer_list").StringValue;
            if (strPrinter == string.Empty)
            {
                ShowErrMsg("请选择打印机！", false);
                return;
            }
            int tple = Q("#print_template").IntegerValue;
            if (tple == 0)
            {
                ShowErrMsg("请选择打印模板！", false);
                return;
            }
            PrintTemplate printTemplate = PrintTemplate.Load(tple, strPrinter, false, false);
            foreach (Element tr in trList)
            {
                // The row's pending inspection quantity is passed as the print quantity, so the
                // number of labels follows the order rather than the scans.
                int targetQty = tr.Q("[field=need_inspect_num]").IntegerValue;
                // getPrintData returns a list that holds one map for the row.
                IList dataList = getPrintData(tr);
                List<PrintData> dataItems = PrintHelper.ListMapToPrintData(dataList, null);
                foreach (PrintData dataItem in dataItems)
                {
                    PrintTemplate.SimplePrint(
                            printTemplate,
                            "条码",
                            dataItem,
                            targetQty,
                            string.Empty
                       );
                }
            }
        }
        /// <summary>
        /// 获取可以打印的数据
        /// </summary>
        /// <param name="tempChild"></param>
        /// <returns></returns>
        private IList getPrintData(Element tempChild)
        {
            // Builds one dictionary from the row's bound fields by name, with each value taken as
            // the field's text, numbers included. It is wrapped in a list for PrintHelper.
            List<Dictionary<string, object>> printRows = new List<Dictionary<string, object>>();
            Dictionary<string, object> printRow = new Dictionary<string, object>();
            printRow.Add("img_url", tempChild.Field("img_url").StringValue);
            printRow.Add("barcode", tempChild.Field("barcode").StringValue);
            printRow.Add("spec_no", tempChild.Field("spec_no").StringValue);
            printRow.Add("goods_no", tempChild.Field("goods_no").StringValue);
            printRow.Add("goods_name", tempChild.Field("goods_name").StringValue);
            printRow.Add("short_name", tempChild.Field("short_name").StringValue);
            printRow.Add("spec_name", tempChild.Field("spec_name").StringValue);
            printRow.Add("spec_code", tempChild.Field("spec_code").StringValue);
            printRow.Add("position_no", tempChild.Field("position_no").StringValue);
            printRow.Add("batch_no", tempChild.Field("batch_no").StringValue);
            printRow.Add("expire_date", tempChild.Field("expire_date").StringValue);
            printRow.Add("need_inspect_num", tempChild.Field("need_inspect_num").StringValue);
            printRow.Add("correct_num", tempChild.Field("correct_num").StringValue);
            printRow.Add("defect_num", tempChild.Field("defect_num").StringValue);
            printRow.Add("check_num", tempChild.Field("check_num").StringValue);
            printRow.Add("length", tempChild.Field("length").StringValue);
            printRow.Add("width", tempChild.Field("width").StringValue);
            printRow.Add("height", tempChild.Field("height").StringValue);
            printRow.Add("weight", tempChild.Field("weight").StringValue);
            printRows.Add(printRow);
            return printRows;
        }
        /// <summary>
        /// BarTender打印
        /// </summary>
        /// <param name="trList">打印货品</param>
        private void OnBarTenderPrint(List<Element> trList)
        {
            // getComFormat already reports its own error, so a null format just ends here. The
            // confirmation is asked once for the whole selection.
            dynamic format = getComFormat();

            if (format == null)
            {
                return; //这里说明没有打开BartTender应用程序/打印机/打印模板
            }
            if (!Confirm("确定打印条码？", "提示"))//防止误操作
            {
                return;
            }
            // Header cell texts serve as BarTender named substrings: cell i of each row is written
            // into the substring named after header cell i.
            List<object> headers = getHeader();
            foreach (Element tr in trList)
            {
                int targetQty = tr.Q("[field=need_inspect_num]").IntegerValue;
                for (int i = 0; i < tr.ChildrenCount; i++)
                {
                    string childText = tr.Child(i).GetText();
                    try
                    {
                        // A failure while setting one substring is ignored, so the remaining cells
                        // are still written.
                        format.SetNamedSubStringValue(headers[i], childText);
                    }
                    catch (Exception)
                    {

                    }
                }

                // The first print failure reports an error and ends the loop, so the rows after it
                // are not printed.
                try
                {
                    //打印份数
                    format.IdenticalCopiesOfLabel = targetQty;
                    //0表示关闭对话框
                    format.PrintOut(0, 0);
                }
                catch (Exception)
                {
                    ShowErrMsg("BarTender调用失败！", false);
                    return;
                }
            }
        }

        /// <summary>
        /// 根据选择的打印机和打印模板得到format对象
        /// </summary>
        /// <returns></returns>
        private dynamic getComFormat()
        {
            //得到选择打印机
            string strPrinter = Q("#printer_list").StringValue;
            // Returns the BarTender format chosen in the template list, set to the selected
            // printer and not using a database. It returns null after showing an error when the
            // printer, the template or the BarTender instance is missing, or when a COM call
            // fails.
            if (strPrinter == string.Empty)
            {
                ShowErrMsg("请选择打印机", false);
                return null;
            }
            //得到选择打印模板
            int formatIdx = Q("#print_template").IntegerValue;
            if (formatIdx == 0)
            {
                ShowErrMsg("请选择打印模板", false);
                return null;
            }


            dynamic loApplication = DynamicScriptObject.GetObject("BarTender.Application");
            if (loApplication == null) //这里说明没有打开BartTender应用程序
            {
                ShowErrMsg("请打开BarTender条码打印软件！", false);
                return null;
            }
            dynamic formats = null;
            dynamic format = null;
            try
            {
                formats = loApplication.Formats;
                // formatIdx is the 1-based index that OnReLoadPrintTemplate stored as the option
                // value.
                format = formats.GetFormat(formatIdx);
                //选择打印机
                format.PrintSetup.Printer = strPrinter;
                //不使用数据库
                format.UseDatabase = false;
            }
            catch (Exception)
            {
                ShowErrMsg("BarTender调用失败！", false);
                return null;
            }
            return format;

        }


        /// <summary>
        /// 获取列名
        /// </summary>
        /// <returns></returns>
        private List<object> getHeader()
        {
            //第一行是表头
            Element header = this.goodsList.Child(0);
            // Reads the cell texts of the list's first child, the header row. Index i here lines
            // up with cell i of each goods row.
            List<object> headers = new List<object>();
            for (int i = 0; i < header.ChildrenCount; i++)
            {
                string childText = header.Child(i).GetText();
                headers.Add(childText);
            }
            return headers;
        }

        private void OnPrintOne(Element tr)
        {
            // Called after each successful scan to print a single label with the active print
            // type.
            if (printType == 0)
            {
                OnBarTenderPrintOne(tr);
            }
            else
            {
                OnLocalPrintOne(tr);
            }
        }
        /// <summary>
        /// 本地打印一项
        /// </summary>
        /// <param name="tr"></param>
        private void OnLocalPrintOne(Element tr)
        {
            string strPrinter = Q("#printer_list").StringValue;
            if (strPrinter == string.Empty)
            {
                ShowErrMsg("请选择打印机！", false);
                return;
            }
            int tple = Q("#print_template").IntegerValue;
            if (tple == 0)
            {
                ShowErrMsg("请选择打印模板！", false);
                return;
            }
            PrintTemplate printTemplate = PrintTemplate.Load(tple, strPrinter, false, false);
            // One label per scan, whatever the row's quantity.
            int targetQty = 1;

            IList dataList = getPrintData(tr);
            List<PrintData> dataItems = PrintHelper.ListMapToPrintData(dataList, null);
            foreach (PrintData dataItem in dataItems)
            {
                PrintTemplate.SimplePrint(
                            printTemplate,
                            "条码",
                            dataItem,
                            targetQty,
                            string.Empty
                   );
            }
        }
        /// <summary>
        /// 打印一项
        /// </summary>
        /// <param name="tr"></param>
        private void OnBarTenderPrintOne(Element tr)
        {
            //没有选择打印机?没有打开打印软件?没有选择打印模板?
            dynamic format = getComFormat();

            if (format == null)
            {
                return; //这里说明没有打开BartTender应用程序
            }

            // Header texts map row cells to named substrings, in the same way as the batch print.
            List<object> headers = getHeader();

            for (int i = 0; i < tr.ChildrenCount; i++)
            {
                string childText = tr.Child(i).GetText();
                try
                {
                    format.SetNamedSubStringValue(headers[i], childText);
                }
                catch (Exception)
                {

                }
            }

            try
            {
                //打印份数
                format.IdenticalCopiesOfLabel = 1;
                //0表示关闭对话框
                format.PrintOut(0, 0);
            }
            catch (Exception)
            {
                // Unlike the batch print, a failure here is only reported, and the scan has
                // already been counted.
                ShowErrMsg("BarTender调用失败！", false);
            }
        }
        #endregion

        /// <summary>
        /// 确认质检
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSave()
        {
            // Validates every row, builds one map per row and submits all of them in a single call
            // with the order ids and the inspector. The first invalid row aborts the save, and
            // nothing is sent.
            if (stockinIds.Count == 0)
            {
                ShowErrMsg("请先选择入库单", false);
                return;
            }
            int inspector = Q("#inspector_list").IntegerValue;
            if (inspector == 0)
            {
                ShowErrMsg("请先选择质检员", false);
                return;
            }
            // Values are read from the table fields, so hand edits count as well as scans.
            var fields = goodsList.Fields("tr:not(.header)", "rec_id", "spec_id", "need_inspect_num", "check_num", "defect_num", "correct_num");

            List<Object> data = new List<Object>();
            foreach (var field in fields)
            {
                int checkNum = field["check_num"].ToInteger();
                int defectNum = field["defect_num"].ToInteger();
                int inspectNum = field["need_inspect_num"].ToInteger();
                // Example: pending 5 with check 6 is refused. A row with pending 0 is not limited
                // by this check.
                if (checkNum > inspectNum && inspectNum > 0)
                {
                    ShowErrMsg("验货量不能大于入库单待验货数量", false);
                    return;
                }
                if (defectNum > checkNum)
                {
                    ShowErrMsg("残次品数量不能大于验货量", false);
                    return;
                }
                // In batch mode every row must be checked exactly to its pending quantity; for
                // example, 4 of 5 blocks the save.
                if (canSelectBatch && stockinIds.Count > 1 && inspectNum != checkNum)
                {
                    ShowErrMsg("批量质检必须全部验货", false);
                    return;
                }
                int specId = field["spec_id"].ToInteger();
                Dictionary<string, Object> map = new Dictionary<string, Object>();
                map.Add("rec_id", field["rec_id"].ToInteger());
                map.Add("spec_id", specId);
                map.Add("need_inspect_num", inspectNum);
                map.Add("check_num", checkNum);
                map.Add("defect_num", defectNum);
                map.Add("correct_num", field["correct_num"].ToInteger());
                // Defect serial ids are attached per spec, so when two rows share a spec, both
                // maps carry the same list.
                if (defectSerialIds.ContainsKey(specId))
                {
                    map.Add("defect_sn", defectSerialIds[specId]);
                }
                data.Add(map);
            }
            DB.Call("wms.stockin.Base.inspect",
                          data,
                          stockinIds,
                          inspector
                );
            // After the call, the loaded order ids and the table are cleared, so the next scan
            // needs a new selection. Serial tracking is reset on the next load.
            stockinIds = new List<int>();
            goodsList.ListViewClear();
            Q("#stockin_no").SetValue(string.Empty);
            //如果有传入质检信息
            if (this.args != null)
            {
                // When the window was opened for a passed-in order, it ends with result 1 after
                // saving, and with result 2 when that order needs no inspection.
                Alert("入库完成", false, "示例仓储系统");
                EndDialog(1);
            }
        }
        /// <summary>
        /// 全部写入质检量
        /// </summary>
        [Click("#all_check")]
        private void onClickAllClick()
        {
            // Sets check_num to the pending quantity and correct_num to pending minus defect for
            // every goods row, and keeps defect as entered. For example, pending 5 and defect 2
            // give check 5, correct 3 and a green row. Defect 6 gives a pink row, and correct is
            // left unchanged because 5 - 6 is not positive.
            if (!Confirm("标记所有货品已质检量等于待质检量？", "示例仓储系统"))
            {
                return;
            }
            goodsList.ForEach(tr =>
            {
                decimal defectNum = tr.Q("[field=defect_num]").DecimalValue;
                decimal inspectNum = tr.Q("[field=need_inspect_num]").DecimalValue;
                decimal correctNum = inspectNum - defectNum;
                // With pending 0, check is not written, and the row turns transparent, or pink if
                // defect is positive.
                if (inspectNum > 0)
                    tr.Q("[field=check_num]").SetValue(inspectNum.ToGoodsNum(), false);
                if (correctNum > 0)
                    tr.Q("[field=correct_num]").SetValue(correctNum.ToGoodsNum(), false);

                if (defectNum > inspectNum)
                {
                    tr.SetStyleAttr("background-color", "#FFB5C5", false);
                }
                else if (inspectNum > 0)
                {
                    tr.SetStyleAttr("background-color", "#00CD00", false);
                }
                else
                {
                    tr.SetStyleAttr("background-color", "transparent", false);
                }
            }, "tr:not(.header)");
            // The list is refreshed once here, after the loop.
            goodsList.Update(true);
        }
        /// <summary>
        /// 输入质检员
        /// </summary>
        [Click("#btn_input_inspector")]
        private void OnInputPackager()
        {
            // Looks up an employee number with the inspector role. A match becomes the selected
            // inspector, while a failure resets the inspector to 0, which OnClickSave refuses.
            string no = Q("#edt_inspectorno").StringValue.Trim();
            if (no == string.Empty)
            {
                ShowErrMsg("质检员不能为空", false);
                return;
            }
            // The input is cleared before the lookup, so it is empty after either outcome.
            Q("#edt_inspectorno").SetValue(string.Empty);
            Employee emp = EmployeeModel.GetEmployee(no, EmployeeRole.INSPECTOR);
            if (emp != null)
            {
                Q("#inspector_list").SetValue(emp.Id);
                Q("#span_user_no_inspector").SetValue("工号" + emp.NO);
            }
            else
            {
                ShowErrMsg("工号:" + no + " 不为质检员或者不存在", false);
                Q("#edt_inspectorno").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                Q("#inspector_list").SetValue(0);
                Q("#span_user_no_inspector").SetValue(string.Empty);
                return;
            }
        }
        /// <summary>
        /// 改变质检列写模式
        /// </summary>
        [SelectChanged("#inspect_write_type")]
        private void changeWriteType()
        {
            // Runs for the mode selector and also from OnLoad. It saves the mode, clears read-only
            // on all three count columns, then locks the column that the new mode derives, so
            // switching modes leaves exactly one column locked.
            writeType = Q("#inspect_write_type").IntegerValue;
            LorreZo.Model.LDB.Cfg["stockin_inspect_write_type"] = writeType;
            ForEach(e => { e.SetState(0, ElementState.STATE_READONLY, false); }, "[field=check_num],[field=defect_num],[field=correct_num]");
            switch (writeType)
            {
                case 0:
                    A("[field=correct_num]").ForEach(o => { o.SetState(ElementState.STATE_READONLY, 0, false); });
                    break;
                case 1:
                    A("[field=defect_num]").ForEach(o => { o.SetState(ElementState.STATE_READONLY, 0, false); });
                    break;
                case 2:
                    A("[field=check_num]").ForEach(o => { o.SetState(ElementState.STATE_READONLY, 0, false); });
                    break;
            }
            goodsList.Update(true);
        }


        [MouseClick("#btn_scan_order")]
        private void OnClickScanOrder()
        {
            // Collects a column of order numbers in an import dialog and loads them as a batch. A
            // single number is loaded as a normal order.
            var param = new ExcelColumnImportParams
            {
                Title = "扫描入库单",
                ColumnName = "入库单号",
                MaxCharCount = 39,
            };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                //过滤出入库单
                AddBatchOrderByNo(new List<string>(param.ColumnData));
            }
        }
    }
}
