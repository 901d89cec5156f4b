/*
 * Drives an editable stock-in order screen: it keeps a goods grid (#goods_list) and its
 * serial-number, pack-code and totals panels in step as users scan barcodes, serial numbers or
 * pack codes, pick goods, suites, batches and positions, or type quantities and dates. Most edits
 * flow through OnEditNumChange, which recomputes the row's auxiliary quantity, weight and volume,
 * then the goods count, the over-expectation mark, the purchase totals row and the actual-weight
 * figures. Actual weights are kept in three shared dictionaries (per spec, per serial row, and per
 * detail row for source type 2), which are filled by InitActualWeight and then adjusted
 * incrementally by serial scans, weight edits and deletions. Saving gathers header inputs and
 * changed rows, runs batchCheck first, then calls the abstract OrderCreate or OrderUpdate supplied
 * by the concrete window. Derived windows must also supply the serial insert, source reset, order
 * reload and warehouse-change steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using static CommonUtil.ExtensionMethods;

using Htmlayout;

namespace LorreZo.Control
{
    /// <summary>
    /// 可编辑的入库单窗口基类
    /// </summary>
    abstract class StockInEditableWindow : BaseWindow<StockinOrderParams>
    {
        /// <summary>
        /// Zero until the order is first created; OrderSave chooses OrderCreate while it is 0 and
        /// OrderUpdate afterwards, and serial actions force a save while it is 0.
        /// </summary>
        protected int stockinId = 0;
        protected int srcOrderType;
        protected int srcOrderId = 0;
        protected int srcOrderVersionId = -1;
        protected int warehouseId;
        /// <summary>
        /// UID of the grid cell edited or picked last; OnApply copies that cell's value to the
        /// other rows, so every handler that changes a cell worth applying records it here.
        /// </summary>
        protected uint lastChangeUid;
        /// <summary>
        /// OnClickDelete refuses to remove rows when the window has arguments and this status is
        /// above 20.
        /// </summary>
        protected int orderStatus = 0;

        /// <summary>
        /// 生产日期是否必填（0表示不勾选，1表示勾选）
        /// </summary>
        protected int dateType;
        /// <summary>
        /// 是否做生产日期校验的单据类型集合
        /// </summary>
        protected List<int> CheckProductionDateOrderTypes;
        /// <summary>
        /// When 1, date conversions shift by one extra day: expiry becomes production plus validity
        /// days plus one, and the day count drops by one.
        /// </summary>
        protected int expireProductionDateType;
        /// <summary>
        /// Gates the serial-number handlers; when false, row clicks and serial deletion do nothing.
        /// </summary>
        protected bool haveSN = true;
        protected CommonUtil.WaveOut audio;
        protected bool allowSameGoods;
        protected bool purchaseOrderStrongControll;
        protected bool stockinoutScanBarcodeVoice;
        /// <summary>
        /// When serialLimit is on, OnScanSerial accepts only serial numbers whose length lies
        /// between serialLimitBegin and serialLimitEnd, both ends included.
        /// </summary>
        protected bool serialLimit;
        protected int serialLimitBegin;
        protected int serialLimitEnd;
        /// <summary>
        /// Global switch for actual-weight handling; with it off InitActualWeight does nothing and
        /// checkGoodsWeight zeroes and disables the actual_weight cell.
        /// </summary>
        protected bool openActualWeightMange;
        protected int actualWeightMangeRules;
        /// <summary>
        /// Sent as version_id with every create or update request.
        /// </summary>
        protected int versionId;
        /// <summary>
        /// Zone used for default-position lookups and passed to the position picker; refZone resets
        /// it to 0 and may restore a stored value.
        /// </summary>
        protected int zoneId;
        /// <summary>
        /// In switch-barcode mode this holds the spec locked by the first scan; -1 means no spec is
        /// locked yet.
        /// </summary>
        protected int lastScanSpecId = -1;

        /// <summary>
        /// Per-spec unit weight and unit volume, read once from a row's weight_unit and volume_unit
        /// data and reused for every later row of the same spec.
        /// </summary>
        Dictionary<int, decimal> weightMap = new Dictionary<int, decimal>();
        Dictionary<int, decimal> volumeMap = new Dictionary<int, decimal>();
        /// <summary>
        /// Total actual weight per spec_id, built from serial weights and detail weights and
        /// adjusted as serials are scanned, edited or deleted.
        /// </summary>
        protected Dictionary<int, decimal> actualWeightMap = new Dictionary<int, decimal>();
        /// <summary>
        /// Actual weight of each serial row, keyed by the serial row's id, so a later edit or
        /// delete can subtract the old value from the totals.
        /// </summary>
        protected Dictionary<int, decimal> actualSNWeightMap = new Dictionary<int, decimal>();
        /// <summary>
        /// For source type 2 the actual weight is tracked per detail row id instead of per spec, so
        /// two detail rows of one spec keep separate totals.
        /// </summary>
        protected Dictionary<int, decimal> transferActualWeightCache = new Dictionary<int, decimal>();

        /// <summary>
        /// Source-order detail rows, loaded lazily by the getDetailBy... helpers the first time a
        /// goods check needs them; Reset clears the first three.
        /// </summary>
        protected IList otherInSpecInfo;
        protected IList purchaseInSpecInfo;
        protected IList transferInSpecInfo;
        protected IList jitRefundInSpecInfo;

        protected Element stockinOrderInfo;

        /// <summary>
        /// Set when a default zone is applied and cleared by the colour-reset actions; OnApply
        /// paints empty position cells pink only while it is true.
        /// </summary>
        protected bool flag = false;
        /// <summary>
        /// The caption of the editor's message boxes: its window title.
        /// </summary>
        protected string name { get { return titleCaption; } }

        /// <summary>
        /// When true (or when strong purchase control is on), goods added to a purchase-sourced
        /// order must appear in the purchase order's details.
        /// </summary>
        protected bool purchaseCheckGoods = false;
        protected bool jitRefundCheckGoods = false;

        /// <summary>
        /// When true, newly added goods get a default position from the current zone, and refZone
        /// restores the zone last stored for this source type.
        /// </summary>
        protected bool defZonePosition = false;

        protected string jitRevertBarcode;     //京东调拨中暂存京东调拨的传入的条码
        protected bool isRevertScanMode = false;    //京东调拨是否为扫描模式
        protected bool isStrongSNInterceptRule = false;    //是否开启强序列号拦截规则

        /// <summary>
        /// Other-in source checks only run while this is 0; Reset sets it back to 0.
        /// </summary>
        protected int mask = 0;  //入库单mask

        /// <summary>
        /// Non-null turns on switch-barcode mode in ScanBarcode: scanning this code unlocks the
        /// spec, and any other spec is refused until it is scanned.
        /// </summary>
        protected string scanSwitchNo;

        /// <summary>
        /// Created on first use when the switch barcode is spoken, and disposed in OnUnload.
        /// </summary>
        protected LorreZo.Service.TTS tts;

        private Element stockGoodsSnList; //入库单明细单品表格
        private Dictionary<string, string> specCustHeaders;  //自定义序列号表头
        protected int lastStockSnId = 0; //上次选中入库单明细单品行id

        protected bool isStockinSnListTable = false;  //selectGoodsListChange事件中调用的OnClickSaveSNInfo方法时记录为true

        /// <summary>
        /// Static, so shared by every window of this kind: it stops checkStockinNum from opening a
        /// second over-quantity alert while one is already up.
        /// </summary>
        private static bool nowAlert = false;

        protected StockInEditableWindow()
        {

        }

        /// <summary>
        /// Reads all stock-in settings in one batch with a default for each key; if the batch comes
        /// back null every field keeps its initial value and CheckProductionDateOrderTypes stays
        /// null.
        /// </summary>
        protected override void OnLoad()
        {
            IDictionary<string, object> cfgMap = DB.Cfg.GetBatch(
                "stockin_date_type",
                "stock_enter_serial_limit",
                "stock_enter_serial_limit_begin",
                "stock_enter_serial_limit_end",
                "expire_production_date_type",
                "stockinout_scan_barcode_voice",
                "stockin_same_goods",
                "stockin_purchase_check_purchase_goods",
                "stockin_def_zone_position",
                "stockin_jit_revert_barcode",
                "purchase_order_new_strong_controll",
                "stockin_check_production_date",
                "stockin_check_production_date_order_type",
                "show_stock_actual_weight_manage_rules",
                "stock_actual_weight_manage_rules"
             );
            if (cfgMap != null)
            {
                dateType = cfgMap.GetValue("stockin_date_type", 0).ToInteger();
                serialLimit = cfgMap.GetValue("stock_enter_serial_limit", false).ToBool();
                serialLimitBegin = cfgMap.GetValue("stock_enter_serial_limit_begin", 0).ToInteger();
                serialLimitEnd = cfgMap.GetValue("stock_enter_serial_limit_end", 0).ToInteger();

                stockinoutScanBarcodeVoice = cfgMap.GetValue("stockinout_scan_barcode_voice", false).ToBool();

                allowSameGoods = cfgMap.GetValue("stockin_same_goods", false).ToBool();
                purchaseOrderStrongControll = cfgMap.GetValue("purchase_order_new_strong_controll", false).ToBool();
                purchaseCheckGoods = cfgMap.GetValue("stockin_purchase_check_purchase_goods", false).ToBool();
                defZonePosition = cfgMap.GetValue("stockin_def_zone_position", false).ToBool();
                jitRevertBarcode = cfgMap.GetValue("stockin_jit_revert_barcode", String.Empty).ToString();

                expireProductionDateType = cfgMap.GetValue("expire_production_date_type", 0).ToInteger();

                openActualWeightMange = cfgMap.GetValue("show_stock_actual_weight_manage_rules", 0).ToBool();
                actualWeightMangeRules = cfgMap.GetValue("stock_actual_weight_manage_rules", 0).ToInteger();

                // The production-date check list is built only when the switch is on and the type
                // list is not blank; otherwise an empty list makes the check in OrderCheck never
                // match.
                bool checkProductionDate = cfgMap.GetValue("stockin_check_production_date", false).ToBool();
                string checkProductionDateType = cfgMap.GetValue("stockin_check_production_date_order_type", string.Empty).ToString().Trim();
                if (checkProductionDate && !string.IsNullOrEmpty(checkProductionDateType))
                {
                    // A setting of "1,5" becomes [1, 5]; int.Parse throws on any entry that is not
                    // a whole number, such as the empty piece in "1,,5".
                    CheckProductionDateOrderTypes = new List<int>(Array.ConvertAll(checkProductionDateType.Split(','), int.Parse));
                }
                else
                {
                    CheckProductionDateOrderTypes = new List<int>();
                }
                
            }

            isStrongSNInterceptRule = (bool)LorreZo.Model.DB.Call("wms.stockin.Base.isSetStrongSNInterceptRule");

            stockinOrderInfo = Q("#stockin_order_info");

            // The serial table is optional; when present its custom column headers are loaded and
            // prop5 and prop6 labels are reused as the custom_price1 and custom_price2 headers
            // before the table is attached to the getSNDetail source.
            stockGoodsSnList = Q("#stockin_sn_list");
            if (stockGoodsSnList != null) {
                specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.STOCK_GOODS_SN, "prop", "#prop_goods_sn");
                specCustHeaders.Add("custom_price1", specCustHeaders.GetValue("prop5", String.Empty));
                specCustHeaders.Add("custom_price2", specCustHeaders.GetValue("prop6", String.Empty));
                stockGoodsSnList.Xcall("attach2", "wms.stockin.Base.getSNDetail", specCustHeaders);
            }
            // Loads the success/failure sounds played as "s" and "f" during scans; many handlers
            // check it for null before playing.
            this.audio = ControlUtils.LoadStdWave(this, "sfn");
        }

        /// <summary>
        /// Releases the sound player and the speech engine, if either was ever created.
        /// </summary>
        protected override void OnUnload()
        {
            if (audio != null)
            {
                audio.Close();
            }
            if (tts != null)
            {
                tts.Dispose();
            }
        }

        protected abstract IDictionary<String, Object> insertSnDetail(int stockinDetailId, string serialNumber);

        /// <summary>
        /// Acts only while #chk_show_sn is checked: it unchecks the box and reveals the serial
        /// panel, so a second call does nothing.
        /// </summary>
        protected void ShowSnList()
        {
            if(Q("#chk_show_sn").BoolValue)
            {
                Q("#chk_show_sn").SetValue(false, true);
                Q("#div_sn").SetStyleAttr("display", "block", true);
            }
        }

        /// <summary>
        /// Same one-shot reveal as ShowSnList, but also shows the pack panel and enlarges the
        /// bottom tabs to 40% height.
        /// </summary>
        protected void ShowSnPackList()
        {
            if (Q("#chk_show_sn").BoolValue)
            {
                Q("#chk_show_sn").SetValue(false, true);
                Q("#bottom_tabs").SetStyleAttr("height", "40%", true);
                Q("#div_sn").SetStyleAttr("display", "block", true);
                Q("#div_pack").SetStyleAttr("display", "block", true);
            }
        }

        /// <summary>
        /// Creates a new pack code for the selected goods row; a warehouse and a selected row are
        /// required first.
        /// </summary>
        [Click("#btn_new_stock_pack")]
        void OnClickAddPackNo()
        {
            int warehouseId = Q("#warehouse_list").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("请选择入库仓库", false, name);
                return;
            }

            Element selectedTr = Q("#goods_list").SelectedRow();
            if (selectedTr == null)
            {
                Alert("请选择货品", false, name);
                return;
            }

            int specId = selectedTr.GetData("spec_id", 0);
            string specNO = selectedTr.Field("spec_no").StringValue;
            string goodsName = selectedTr.Field("goods_name").StringValue;
            // The dialog is offered the quantity still missing: expect_num 10 with num 6 passes 4.
            decimal addNum = selectedTr.Field("expect_num").Value.ToDecimal() - selectedTr.Field("num").Value.ToDecimal();
            // Pack numbers already listed (skipping deleted and header rows) are handed to the
            // dialog along with the quantity.
            IList packNos = new ArrayList();
            Q("#stock_pack_list").ForEach(delegate (Element element) {
                object packNo = element.Field("pack_no").Value;
                packNos.Add(packNo);
            }, "tr:not([deleted]):not(.header)");
            var param = new PackNoEditParams
            {
                warehouseId = warehouseId,
                type = 1,
                specId = specId,
                specNO = specNO,
                goodsName = goodsName,
                expectNum = addNum,
                packNos = packNos,
            };
            // On confirm the new pack row is appended from the template and bound to the returned
            // pack id, and the pack's quantity is added to the goods row before the usual quantity
            // recalculation.
            if (DoModal<PackNoEditWindow, PackNoEditParams>(null, param) == (int)Enums.EDialogResult.Confirm)
            {
                int packId = param.packId;
                decimal num = selectedTr.Field("num").Value.ToDecimal() + param.num;

                Q("#stock_pack_list_temp > tr").Clone().AppendTo(Q("#stock_pack_list")).Bind("wms.GoodsPack.getPackByPackId", packId);
                selectedTr.Field("num").SetValue(num);
                OnEditNumChange(selectedTr.Field("num"));
                selectedTr.SetAttr("changed", "1");
            }
        }

        /// <summary>
        /// Attaches an existing generated pack to the selected goods row after three checks: the
        /// pack is not already listed, its spec matches the row, and the new total does not exceed
        /// expect_num.
        /// </summary>
        [Click("#btn_add_stock_pack")]
        void btnAddStockPack()
        {
            int warehouseId = Q("#warehouse_list").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("请选择仓库", false, name);
                return;
            }
            Element selectedTr = Q("#goods_list").SelectedRow();
            if (selectedTr == null)
            {
                Alert("请选择货品", false, name);
                return;
            }
            StockPackSelectParams stockPackSelectParams = new StockPackSelectParams
            {
                Status = (int)StockGoodsPackStatus.Generated,
                WarehouseId = warehouseId,
                SpecNo = selectedTr.Field("spec_no").StringValue
            };
            int dialogResult = DoModal<StockPackSelectWindow, StockPackSelectParams>(null, stockPackSelectParams);
            if (dialogResult != (int)Enums.EDialogResult.Confirm)
            {
                return;
            }
            String packNo = stockPackSelectParams.packNo;
            List<Element> al = A(string.Format("#stock_pack_list > tr:not([deleted])[data-pack_no={0}]", packNo));
            if (al.Count > 0)
            {
                Alert("该箱码已存在", false, name);
                return;
            }
            int specId = stockPackSelectParams.specId;
            if (specId != selectedTr.GetData("spec_id", 0).ToInteger())
            {
                Alert("请选择对应货品", false, name);
                return;
            }
            // Example: num 6 plus a pack of 5 against expect_num 10 gives 11, which is refused.
            decimal num = stockPackSelectParams.num + selectedTr.Field("num").Value.ToDecimal();
            decimal expectNum = selectedTr.Field("expect_num").Value.ToDecimal();
            if (num > expectNum) {
                Alert("该货品数量已经大于预期数量", false, name);
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                return;
            }
            Q("#stock_pack_list_temp > tr").Clone().AppendTo(Q("#stock_pack_list")).Bind("wms.GoodsPack.getPackByPackId", stockPackSelectParams.packId);
            selectedTr.Field("num").SetValue(num);
            OnEditNumChange(selectedTr.Field("num"));
            selectedTr.SetAttr("changed", "1");
        }

        /// <summary>
        /// Removes the checked pack rows after confirmation and takes each pack's quantity back off
        /// the goods list.
        /// </summary>
        [DblClickTR("#stock_pack_list")]
        [Click("#btn_del_stock_pack")]
        void OnClickStockPackDelete()
        {
            Element stockPackList = Q("#stock_pack_list");
            List<int> list = stockPackList.SelectedRowsId(false);
            if (list.Count == 0)
            {
                Alert("请选择箱码", false, name);
                return;
            }
            if (!Confirm("确定删除所选箱码吗？", name))
            {
                return;
            }
            var addr = stockPackList.FindAll("tr:checked");
            // For each pack, the first non-deleted goods row of the same spec whose num is at
            // least the pack quantity is reduced; with rows at 3 and 8 and a pack of 5, the 3 is
            // skipped and the 8 becomes 3. If no row qualifies, quantities stay as they are but
            // the pack row is still destroyed.
            addr.ForEach(delegate (Element element) {
                decimal decimalNum = element.Attr("data-num").ToDecimal();
                decimal decimalSpecId = element.Attr("data-spec_id").ToDecimal();
                var tridr = A(string.Format("#goods_list > tr:not([deleted])[data-spec_id={0}]", decimalSpecId));
                foreach (var tr in tridr) {
                    decimal oldNum = tr.Field("num").Value.ToDecimal();
                    if (oldNum >= decimalNum) {
                        tr.Field("num").SetValue(oldNum - decimalNum);
                        OnEditNumChange(tr.Field("num"));
                        tr.SetAttr("changed", "1");
                        break;
                    }
                }
                element.Destroy(true);
            });
        }

        /// <summary>
        /// Tab contents are bound only for an order that already has an id; a new order shows its
        /// tabs unbound.
        /// </summary>
        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            if (args != null)
            {
                int stockinOrderId = args.StockinOrderId;
                if (stockinOrderId > 0)
                {
                    this.BindTab("#bottom_tabs", OnBindTab, stockinOrderId);
                }
            }
        }

        /// <summary>
        /// Only the pack tab has a data source; every other tab name is ignored.
        /// </summary>
        private void OnBindTab(string name, Element el, int stockinId)
        {
            switch (name)
            {
                case "stock_pack_list":
                    el.Q("#stock_pack_list").DbBind("wms.GoodsPack.getPackByStockinId", stockinId);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Both print buttons share this handler; #btn_print_more prints with the dialog shown,
        /// #btn_print prints silently.
        /// </summary>
        [Click("#btn_print")]
        [MouseClick("#btn_print_more")]
        void OnClickPrint(Element btn)
        {
            List<Element> list = Q("#stock_pack_list").SelectedRows();
            if (list == null)
            {
                ShowErrMsg("请选择要打印的箱码", false);
                return;
            }
            // At most 50 pack codes can be printed in one run.
            if (list.Count > 50)
            {
                ShowErrMsg("一次打印的箱码数量不能超过50个!", false);
                return;
            }
            List<String> packNoList = new List<string>();
            foreach (Element tr in list)
            {
                String packNo = tr.Field("pack_no").StringValue;
                packNoList.Add(packNo);
            }
            bool slient = true;
            if (btn.Test("#btn_print_more"))
            {
                slient = false;
            }
            OnPrint(packNoList, slient);
        }

        /// <summary>
        /// The print query ignores the template, id list and extra argument it receives and always
        /// uses the pack numbers captured here; for source type 2 it queries by source order,
        /// otherwise by warehouse.
        /// </summary>
        void OnPrint(List<string> packNoList, bool slient = true)
        {
            List<int> stockPackIdList = Q("#stock_pack_list").SelectedRowsId(false);
            if (packNoList == null || packNoList.Count == 0)
            {
                ShowErrMsg("无可打印数据", false);
                return;
            }
            int warehouseId = Q("#warehouse_list").IntegerValue;
            Func<LorreZo.Service.PrintTemplate, List<int>, object, IList> printDataQuery = delegate (LorreZo.Service.PrintTemplate template, List<int> orderIds, object ext) {
                if (srcOrderType == 2)
                {
                    return (IList)DB.Call("wms.GoodsPack.getPrintDataSrcOrder", srcOrderType, srcOrderId, packNoList);
                }
                return (IList)DB.Call("wms.GoodsPack.getPrintData", warehouseId, packNoList);
            };
            // The print log is written only when PrintHelper reports success, using the pack row
            // ids captured before printing.
            if (PrintHelper.Print(this, "箱码", "stockin_pack", null, printDataQuery, slient))
            {
                DB.Call("wms.GoodsPack.setPackLog", stockPackIdList);
            }
        }

        /// <summary>
        /// Shows the message only for failures; a true success flag shows nothing.
        /// </summary>
        private void ShowErrMsg(string messge, bool succ)
        {
            if (!succ)
            {
                Alert(messge, false, name);
            }
        }

        /// <summary>
        /// Toggles the serial and pack panels by the current state of #chk_show_sn: checked hides
        /// both and shrinks the tabs to 13%, unchecked shows both at 40%.
        /// </summary>
        protected void ShowSnPackChange()
        {
            if (Q("#chk_show_sn").BoolValue)
            {
                Q("#div_sn").SetStyleAttr("display", "none", true);
                Q("#div_pack").SetStyleAttr("display", "none", true);
                Q("#bottom_tabs").SetStyleAttr("height", "13%", true);
            }
            else
            {
                Q("#div_sn").SetStyleAttr("display", "block", true);
                Q("#div_pack").SetStyleAttr("display", "block", true);
                Q("#bottom_tabs").SetStyleAttr("height", "40%", true);
            }
        }

        /// <summary>
        /// Refills each goods row's unit selector with the auxiliary units of that row's base unit,
        /// then reselects the unit the row already had.
        /// </summary>
        protected void RefreshAuxUnitList()
        {
            ForEach(delegate (Element element)
            {
                int selectedUnitId = element.GetData("unit_id", 0);
                int baseUnitId = element.GetData("base_unit_id", 0);

                Element sel = element.Q("td > widget[field=unit_id]");
                sel.Xcall("bind_select", "setting.MeasureUnit.getAuxByBaseId", baseUnitId);
                sel.SetValue(selectedUnitId);
            }, "#goods_list > tr:not(.header):not(.lv_filter)");
        }

        protected abstract void srcReset();

        protected abstract int OrderCreate(Dictionary<String, Object> orderParams, List<Dictionary<String, Object>> goodsList, int createMode);

        protected abstract bool OrderUpdate(Dictionary<String, Object> orderParams, List<Dictionary<String, Object>> goodsList,
                                        List<int> deleteList, bool bSubmit);

        [LostFocus("#goods_list > tr [field]")]
        [Click("#goods_list [field='position_no'],#goods_list [field='batch_no']")]
        [EditValueChanged("#goods_list edit[field='remark']")]
        protected void OnLostFocus(Element el)
        {
            lastChangeUid = el.UID;
        }

        /// <summary>
        /// 首先查找系统设置是否允许混码，如果配置【无】，则返回
        /// </summary>
        /// <param name="type">业务单据类型</param>
        protected void loadMixedCodeCheck(int type = -1)
        {
            int mixFlag = DB.Cfg.Get("stockin_forbid_mixing", 0);
            if (mixFlag == 0)
            {
                return;
            }

            String forbidOrderTypes = DB.Cfg.Get("stockin_forbid_mixing_order_type");
            if (forbidOrderTypes == null)
            {
                return;
            }

            string[] orderTypes = (forbidOrderTypes == null ? null : forbidOrderTypes.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            if (orderTypes != null)
            {
                foreach (String s in orderTypes)
                {
                    if (s.Equals(type.ToString()))
                    {
                        scanSwitchNo = DB.Cfg.Get("sku_switch_barcode");
                    }
                }
            }
        }


        /// <summary>
        /// Sums num over non-deleted rows whose num cell is valid and writes the total to
        /// #goods_count.
        /// </summary>
        protected void OnUpdateGoodsCount()
        {
            decimal goodsCount = 0;
            ForEach(delegate (Element element)
            {
                if (!element.Exists("td[field='num'][invalid]"))
                {
                    decimal num = element.Field("num").DecimalValue;
                    goodsCount += num;
                    // A row above 99999999 is zeroed and the running total is reset, but later
                    // rows are still added: rows 5, 100000000 and 3 end with a count of 3.
                    if (num.CompareTo(99999999) > 0)
                    {
                        Alert("数据超限", false, name);
                        goodsCount = 0;
                        element.Field("num").SetValue(0);
                        element.Field("num2").SetValue(0);
                    }
                }
            }, "#goods_list > tr:not(.header):not(.lv_filter):not([deleted])");

            Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(goodsCount));
        }

        /// <summary>
        /// Gathers spec_id, num, pack_no and pack_id from every row the pack list yields, returning
        /// an empty list when the list is missing or empty.
        /// </summary>
        public List<Dictionary<string, Object>> buildParamGoodsPackParams()
        {
            List<Dictionary<string, Object>> stockPackList = new List<Dictionary<string, Object>>();
            Element elementGoods = Q("#stock_pack_list");
            if (elementGoods != null && elementGoods.RowCount() > 0)
            {
                Q("#stock_pack_list").Rows().ForEach(delegate (Element tr) {
                    Dictionary<string, Object> dicPrams = new Dictionary<string, Object>();
                    dicPrams["spec_id"] = tr.GetData("spec_id", 0);
                    dicPrams["num"] = tr.Field("num").GetValue();
                    dicPrams["pack_no"] = tr.Field("pack_no").GetValue();
                    dicPrams["pack_id"] = tr.GetData("pack_id", 0);
                    stockPackList.Add(dicPrams);
                });
            }
            return stockPackList;
        }

        /// <summary>
        /// Groups pack quantities by spec and then by pack number; Dictionary.Add throws if one
        /// spec lists the same pack number twice.
        /// </summary>
        public Dictionary<int, Dictionary<string, int>> buildParamGoodsPackNumMap()
        {
            Dictionary<int, Dictionary<string, int>> goodsPackNumMap = new Dictionary<int, Dictionary<string, int>>();
            Q("#stock_pack_list").Rows().ForEach(delegate (Element tr) {
                int specId = tr.GetData("spec_id", 0);
                string packNo = tr.Field("pack_no").StringValue;
                int num = tr.Field("num").IntegerValue;
                Dictionary<string, int> goodsPackNoMap = goodsPackNumMap.GetValue(specId, null);
                if (goodsPackNoMap == null)
                {
                    Dictionary<string, int> dic = new Dictionary<string, int>();
                    dic.Add(packNo, num);
                    goodsPackNumMap.Add(specId,dic);
                }
                else
                {
                    goodsPackNoMap.Add(packNo, num);
                }
            });
            return goodsPackNumMap;
        }

        /// <summary>
        /// Stores the picture setting under the given key and toggles the nopic attribute on body,
        /// which is set when pictures are turned off.
        /// </summary>
        protected void OnPicShow(string cfgName, bool value)
        {
            LDB.Cfg[cfgName] = value;
            if (!value)
            {
                Q("body").SetAttr("nopic", true);
                return;
            }
            Q("body").RemoveAttr("nopic");
        }

        [Click("#btn_flag")]
        protected void OnClickFlag()
        {
            // The flag list is refreshed after the dialog closes, whatever the dialog returned.
            DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.STOCKIN);
            Q("#stockin_flag").DbRefresh();
        }

        /// <summary>
        /// 批量货品修改为默认存放货位
        /// 左键
        /// </summary>
        [MouseClick("#zone_popup>option[data-zone_id]")]
        void OnClickUseDefaultPosition(Element e, MouseArguments evt)
        {
            // flag is set before any check, so the pink marking in OnApply is enabled even when
            // the zone is invalid or the user cancels.
            int useZoneId = e.GetData("zone_id", 0);
            flag = true;
            if (useZoneId == 0)
            {
                Alert("货区信息异常，请重新加载单据", false, name);
                return;
            }
            if (!Confirm("确定将所有入库货位都设置成默认入库货位吗?", name))
            {
                return;
            }
            UseDefeultPosition(useZoneId);
        }
        /// <summary>
        /// 批量商品设置为默认存放货位
        /// 右键
        /// </summary>
        [Command("#zone_mnu>li[data-zone_id]")]
        void OnUseDefaultPositionMnu(Element e)
        {
            // The right-click variant applies the zone's default positions only to the checked
            // rows, clearing their positions first so rows with no default end up empty.
            int useZoneId = e.GetData("zone_id", 0);
            flag = true;
            if (useZoneId == 0)
            {
                Alert("货区信息异常，请重新加载单据", false, name);
                return;
            }
            if (!Confirm("确定将选择货品的入库货位都设置成默认入库货位吗?", name))
            {
                return;
            }


            this.zoneId = useZoneId;
            List<Dictionary<string, object>> specList = new List<Dictionary<string, object>>();
            Element trchecked = Q("#goods_list > tr:checked");
            if (trchecked == null) { Alert("请选择货品!", false, name); return; }
            ForEach(delegate (Element element)
            {
                Dictionary<string, object> dic = element.Fields(true, "spec_id", "defect");
                specList.Add(dic);
                element.SetData("position_id", 0, true).SetAttr("changed", string.Empty);
                element.Field("position_no").SetValue(string.Empty);
            }, "#goods_list > tr:checked:not(.header):not(.lv_filter)");
            UseSomeDefeultPosition(specList);
        }

        /// <summary>
        /// Clears the position of every row that has a spec_id and asks for defaults for all of
        /// them; rows with no default stay empty and are painted pink afterwards.
        /// </summary>
        protected void UseDefeultPosition(int useZoneId)
        {
            this.zoneId = useZoneId;
            List<Dictionary<string, object>> specList = new List<Dictionary<string, object>>();
            foreach (Element element in Q("#goods_list").Rows())
            {
                Dictionary<string, object> dic = element.Fields(true, "spec_id", "defect");
                if (!dic.ContainsKey("spec_id")) continue;
                specList.Add(dic);
                element.SetData("position_id", 0, true).SetAttr("changed", string.Empty);
                element.Field("position_no").SetValue(string.Empty);
            }
            UseSomeDefeultPosition(specList);
        }

        /// <summary>
        /// Uses the warehouseId field set when a warehouse is chosen, not the current selector
        /// value, together with zoneId.
        /// </summary>
        protected void UseSomeDefeultPosition(List<Dictionary<string, object>> specList)
        {
            RowSet ret = DB.Rows("wms.PositionCapacity.getDefaultPosition", warehouseId, zoneId, specList);
            foreach (Row row in ret)
            {
                int specId = (int)row["spec_id"];
                bool defect = row["defect"].ToBool();
                int positionId = (int)row["position_id"];
                string positionNO = (string)row["position_no"];

                // Each returned default goes to every row of that spec whose defect flag matches,
                // so normal and defective rows of one spec can get different positions.
                Q("#goods_list").ForEach(delegate (Element tr) {
                    if (tr.Field("defect").BoolValue == defect)
                    {
                        tr.SetData("position_id", positionId, true);
                        tr.Field("position_no").SetValue(positionNO);
                        tr.SetAttr("changed", string.Empty);
                    }
                }, string.Format("[data-spec_id={0}]", specId));
            }
            // Stores the zone under a key ending in the source type, which refZone reads back when
            // defZonePosition is on.
            LDB.Cfg["stockin_def_zone_position_" + srcOrderType] = this.zoneId;
            // Colouring covers all rows, not only those in specList: every row with a spec and no
            // position is painted pink, and the rest are made transparent.
            foreach (Element element in Q("#goods_list").Rows())
            {
                Dictionary<string, object> dic = element.Fields(true, "spec_id", "defect");
                if (!dic.ContainsKey("spec_id")) continue;
                String positionNo = element.Field("position_no").StringValue;
                if (String.IsNullOrEmpty(positionNo))
                {
                    // 给不存在内容的输入框染成红色
                    element.Q("#position_no").SetStyleAttr("background-color", "#FFB5C5");
                }
                else
                {
                    element.Q("#position_no").SetStyleAttr("background-color", "transparent");
                }
            }
        }

        /// <summary>
        /// Clears the position and colour of every row with a spec, so the goods are received
        /// without being shelved.
        /// </summary>
        [MouseClick("#btn_no_shelve_up")]
        void OnClickNoShelveUp()
        {
            if (!Confirm("确定入库不上架吗? 同意将清除所有入库货位!", name))
            {
                return;
            }
            foreach (Element element in Q("#goods_list").Rows())
            {
                Dictionary<string, object> dic = element.Fields(true, "spec_id", "defect");
                if (!dic.ContainsKey("spec_id")) continue;
                element.SetData("position_id", 0, true);
                element.Field("position_no").SetValue(string.Empty);
                element.Q("#position_no").SetStyleAttr("background-color", "transparent");
                element.SetAttr("changed", string.Empty);
            }
        }

        /// <summary>
        /// Only the colours are cleared; positions stay, and flag is turned off so OnApply stops
        /// painting empty positions.
        /// </summary>
        [MouseClick("#btn_clear_color")]
        void OnClickClearColorFlag()
        {
            if (!Confirm("确定清空所有货位的颜色标记？", name))
            {
                return;
            }
            this.flag = false;
            foreach (Element element in Q("#goods_list").Rows())
            {
                Dictionary<string, object> dic = element.Fields(true, "spec_id", "defect");
                if (!dic.ContainsKey("spec_id")) continue;
                element.Q("#position_no").SetStyleAttr("background-color", "transparent");
            }
        }

        /// <summary>
        /// Right-click variant of the no-shelve action, limited to the checked rows.
        /// </summary>
        [Command("#mnu_no_shelve_up")]
        void OnClickMnuNoShelveUp()
        {
            if (!Confirm("确定入库不上架吗? 同意将清除所选入库货位!", name))
            {
                return;
            }
            ForEach(delegate (Element element)
            {
                element.SetData("position_id", 0, true);
                element.Field("position_no").SetValue(string.Empty);
                element.Q("#position_no").SetStyleAttr("background-color", "transparent");
                element.SetAttr("changed", string.Empty);
            }, "#goods_list > tr:checked:not(.header):not(.lv_filter)");
        }

        [Command("#mnu_clear_color")]
        void OnClickMnuClearColorFlag()
        {
            if (!Confirm("确定清除所选货位的颜色标记？", name))
            {
                return;
            }
            this.flag = false;
            ForEach(delegate (Element element) {
                element.Q("#position_no").SetStyleAttr("background-color", "transparent");
            }, "#goods_list > tr:checked:not(.header):not(.lv_filter)");
        }

        /// <summary>
        /// Opens the stock details of the first checked row and, on confirm, copies the chosen
        /// position, batch, dates and validity days back into that row.
        /// </summary>
        [Click("#btn_stock_spec_detail")]
        protected void OnClickDetailQuery()
        {
            Element tr = Q("#goods_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择货品", false, name);
                return;
            }
            int specID = tr.GetData("spec_id", 0);
            int warehouseID = Q("#warehouse_list").IntegerValue;
            if (warehouseID <= 0)
            {
                Alert("未选择仓库或没有仓库权限", false, name);
                return;
            }
            bool defect = tr.Field("defect").BoolValue;
            StockDetailsParmas stockDetailsParmas = new StockDetailsParmas
            {
                warehouseID = warehouseID,
                specID = specID,
                defect = defect
            };
            if (DoModal<StockDetailsWindow, StockDetailsParmas>(null, stockDetailsParmas) == (int)Enums.EDialogResult.Confirm)
            {
                tr.SetData("position_id", stockDetailsParmas.positionID, true);
                tr.Field("position_no").SetValue(stockDetailsParmas.positionNO);
                tr.SetData("batch_id", stockDetailsParmas.batchID, true);
                tr.Field("batch_no").SetValue(stockDetailsParmas.batchNO);
                tr.Field("production_date").SetValue(stockDetailsParmas.productionDate);
                tr.Field("expire_date").SetValue(stockDetailsParmas.expireDate);
                tr.Q("td[field='validity_days']").SetValue(stockDetailsParmas.day);
            }
        }

        /// <summary>
        /// Resets every goods row to a white background before marking the given row green, so only
        /// one row is highlighted.
        /// </summary>
        protected void OnRefreshBgColor(Element tr)
        {
            ForEach(delegate (Element o) { o.SetStyleAttr("background", "white"); }, "#goods_list>tr:not(.header):not(.lv_filter)");
            tr.SetStyleAttr("background", "green");
        }

        [SelectChanged("[field='unit_id']")]
        protected void OnChangeUnit(Element e)
        {
            Element tr = e.SelectParent("tr");
            object oRatio = DB.Call("setting.MeasureUnit.getBaseRatio", tr.Field("unit_id").IntegerValue);
            decimal newRation = tr.Field("num").DecimalValue;
            decimal newNum = newRation / oRatio.ToDecimal();
            tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(newNum));
            tr.Field("unit_ratio").SetValue(oRatio);
            if (tr.Field("aux_volume") != null)
            {
                tr.Field("volume").SetValue(ModelUtils.ToAmount(tr.Field("aux_volume").DecimalValue * newNum));
            }
            if (srcOrderType == (int)Enums.EStockInOrderSrcType.Purchase)
            {
                stockInPurchaseRefreshTotal();
            }
        }

        /// <summary>
        /// Rebuilds the actual-weight caches from stored data; read-only views and disabled weight
        /// management skip it.
        /// </summary>
        protected void InitActualWeight(int stockinId, bool isReadonly)
        {
            if (isReadonly)
            {
                return;
            }
            if (!openActualWeightMange)
            {
                return;
            }

            IList stockinDetailSNActualWeightInfo = (IList)DB.Call("wms.stockin.Base.fetchStockinOrderDetailSNActualWeight", stockinId);
            // Serial weights are summed per spec. A repeated serial id replaces its earlier value,
            // and the spec total is adjusted by the difference; serials of 1.2 and 0.8 for one
            // spec give 2.0.
            foreach (IDictionary<String, Object> row in stockinDetailSNActualWeightInfo)
            {
                int specId = row["spec_id"].ToInteger();
                int recId = row["rec_id"].ToInteger();
                decimal weight = row["weight"].ToDecimal(0);

                decimal snWeight = 0;
                if (!actualSNWeightMap.ContainsKey(recId))
                {
                    actualSNWeightMap.Add(recId, weight);
                }
                else
                {
                    snWeight = actualSNWeightMap[recId].ToDecimal(0);
                    actualSNWeightMap[recId] = weight;
                }

                // A weight equal to the earlier value changes nothing; for a first-seen serial the
                // earlier value counts as 0, so a zero weight is not added.
                if (weight.CompareTo(snWeight) == 0)
                {
                    continue;
                }

                if (!actualWeightMap.ContainsKey(specId))
                {
                    actualWeightMap.Add(specId, weight);
                }
                else
                {
                    decimal totalWeight = actualWeightMap[specId];
                    totalWeight = totalWeight - snWeight + weight;
                    actualWeightMap[specId] = totalWeight;
                }
            }

            IList stockinDetailActualWeightInfo = (IList)DB.Call("wms.stockin.Base.fetchStockinOrderDetailActualWeight", stockinId);
            // Detail weights fill a spec total only when the serials did not already set it, so
            // serial sums win over the stored detail value.
            foreach (IDictionary<String, Object> row in stockinDetailActualWeightInfo)
            {
                int specId = row["spec_id"].ToInteger();
                decimal actualWeight = row["actual_weight"].ToDecimal(0);
                int recId = row["rec_id"].ToInteger();
                int srcOrderDetailId = row["src_order_detail_id"].ToInteger();

                if (!actualWeightMap.ContainsKey(specId))
                {
                    actualWeightMap.Add(specId, actualWeight);
                }
                // The per-detail cache keeps the value already held under the source detail id
                // when one exists, otherwise the row's own actual_weight.
                if (transferActualWeightCache.ContainsKey(srcOrderDetailId))
                {
                    transferActualWeightCache.Remove(recId);
                    transferActualWeightCache.Add(recId, transferActualWeightCache[srcOrderDetailId]);
                }
                else
                {
                    transferActualWeightCache.Remove(recId);
                    transferActualWeightCache.Add(recId, actualWeight);
                }
            }

            refreshStockinDetailActualWeight();
        }

        /// <summary>
        /// An edited actual weight only updates that row's average and marks the row changed; the
        /// caches are not touched.
        /// </summary>
        [EditValueChanged("[field='actual_weight']")]
        protected void OnChangeActualWeight(Element e)
        {
            Element selectTr = e.SelectParent("tr");
            refreshActualAvgWeight(e);
            selectTr.SetAttr("changed", 1);
        }

        /// <summary>
        /// Remembers which serial row was edited last so the focus handlers can save it when the
        /// user moves to another row.
        /// </summary>
        [EditValueChanged("#stockin_sn_list > tr[edit] [field]")]
        protected void OnChangeWeight(Element e)
        {
            Element tr = e.SelectParent("tr");
            string field = e.Attr("Field");
            if ("weight".Equals(field))
            {
                checkWeightDecimalPlaces(tr);
            }
            lastStockSnId = tr.RecId();
            tr.SetAttr("changed", String.Empty);
        }

        /// <summary>
        /// 判断重量最多4位小数
        /// </summary>
        /// <param name="tr"></param>
        private void checkWeightDecimalPlaces(Element tr)
        {
            if (tr == null)
            {
                return;
            }
            decimal weight = tr.Field("weight").DecimalValue;
            string decimals = weight.ToString();//小数部分
            int pointIndex = decimals.IndexOf('.');//判断是否有小数点
            int length = pointIndex == -1 ? 0 : decimals.Length - pointIndex - 1;
            if (length > 4)
            {
                Alert("重量最多输入四位小数", false, name);
                return;
            }
        }

        /// <summary>
        /// Saves pending serial properties when focus enters a different changed serial row; weight
        /// cells are left to the lost-focus handler.
        /// </summary>
        [GotFocus("#stockin_sn_list > tr[edit] [field]")]
        protected void OnGotFocusActualWeightChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            // isStockinSnListTable records that focus is now inside the serial table, which stops
            // the lost-focus handler from saving a second time.
            if (tr == null)
            {
                isStockinSnListTable = true;
                return;
            }
            if (!tr.AttrExists("changed"))
            {
                return;
            }
            string field = e.Attr("Field");
            if ("weight".Equals(field))
            {
                return;
            }
            int recId = tr.RecId();
            if (recId != lastStockSnId)
            {
                //切换行时保存
                OnClickSaveSNInfo();
                lastStockSnId = recId;
            }
            isStockinSnListTable = true;
        }


        [LostFocus("#stockin_sn_list > tr[edit] [field]")]
        protected void OnLostFocusActualWeightChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            if (!tr.AttrExists("changed"))
            {
                return;
            }
            string field = e.Attr("Field");
            if (!"weight".Equals(field))
            {
                if (lastStockSnId != 0 && !isStockinSnListTable)
                {
                    //点击入库明细切换序列号行时判断
                    OnClickSaveSNInfo();
                    lastStockSnId = 0;
                }
                isStockinSnListTable = false;
                return;
            }
            checkWeightDecimalPlaces(tr);
            if (srcOrderType == (int)Enums.EStockInOrderSrcType.Transfer)
            {
                calcTransferStrongSnActualWeightChange(e);
                return;
            }
            int specId = tr.GetData("spec_id", 0).ToInteger();
            int recId = tr.RecId();
            decimal weight = tr.Field("weight").DecimalValue;
            decimal totalWeight;
            // The spec total takes out the serial's old weight and adds the new one: total 2.0
            // with a serial going from 0.8 to 1.0 becomes 2.2.
            if (!actualWeightMap.ContainsKey(specId))
            {
                totalWeight = weight;
                actualWeightMap.Add(specId, weight);
            }
            else
            {
                totalWeight = actualWeightMap[specId];
                if (actualSNWeightMap.ContainsKey(recId))
                {
                    decimal snWeight = actualSNWeightMap[recId];
                    totalWeight = totalWeight - snWeight + weight;
                }
                else
                {
                    totalWeight += weight;
                }
                actualWeightMap[specId] = totalWeight;
            }
            if (actualSNWeightMap.ContainsKey(recId))
            {
                actualSNWeightMap[recId] = weight;
            }
            else
            {
                actualSNWeightMap.Add(recId, weight);
            }

            // Clearing changed here means OnClickSaveSNInfo will not pick this row up unless it is
            // edited again; the weight itself is written by updateSNWeightById below.
            tr.RemoveAttr("changed");
            Element linkTr = Q(string.Format("#goods_list > tr[data-spec_id={0}]", specId));
            if (linkTr.Exists("td[field='actual_weight']"))
            {
                linkTr.Field("actual_weight").SetValue(totalWeight);
            }
            if (linkTr.Exists("td[field='actual_avg_weight']"))
            {
                // The average divides by the whole-number part of num, and is left unchanged when
                // that is 0.
                decimal num = linkTr.Field("num").IntegerValue;
                if (num != 0)
                {
                    linkTr.Field("actual_avg_weight").SetValue(ModelUtils.ToAmount(totalWeight / num));
                }
            }
            int snId = tr.GetData("sn_id", 0).ToInteger();
            linkTr.SetAttr("changed", 1);

            //更新序列号表，用于作业统计
            DB.Call("wms.GoodsSN.updateSNWeightById", snId, weight);
        }

        /// <summary>
        /// 强序列号调拨单修改重量
        /// </summary>
        /// <param name="e"></param>
        private void calcTransferStrongSnActualWeightChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            int srcOrderDetailId = tr.GetData("stockin_detail_id", 0).ToInteger();
            int recId = tr.RecId();
            decimal weight = tr.Field("weight").DecimalValue;
            decimal totalWeight;
            if (!transferActualWeightCache.ContainsKey(srcOrderDetailId))
            {
                totalWeight = weight;
                transferActualWeightCache.Add(srcOrderDetailId, weight);
            }
            else
            {
                totalWeight = transferActualWeightCache[srcOrderDetailId];
                if (actualSNWeightMap.ContainsKey(recId))
                {
                    decimal snWeight = actualSNWeightMap[recId];
                    totalWeight = totalWeight - snWeight + weight;
                }
                else
                {
                    totalWeight += weight;
                }
                transferActualWeightCache[srcOrderDetailId] = totalWeight;
            }
            if (actualSNWeightMap.ContainsKey(recId))
            {
                actualSNWeightMap[recId] = weight;
            }
            else
            {
                actualSNWeightMap.Add(recId, weight);
            }
            tr.RemoveAttr("changed");
            Element linkTr = Q(string.Format("#goods_list > tr[data-rec_id={0}]", srcOrderDetailId));
            if (linkTr.Exists("td[field='actual_weight']"))
            {
                linkTr.Field("actual_weight").SetValue(totalWeight);
            }
            if (linkTr.Exists("td[field='actual_avg_weight']"))
            {
                decimal num = linkTr.Field("num").IntegerValue;
                if (num != 0)
                {
                    linkTr.Field("actual_avg_weight").SetValue(ModelUtils.ToAmount(totalWeight / num));
                }
            }
            linkTr.SetAttr("changed", 1);
            int snId = tr.GetData("sn_id", 0).ToInteger();
            //更新序列号表，用于作业统计
            DB.Call("wms.GoodsSN.updateSNWeightById", snId, weight);
        }

        /// <summary>
        /// Writes the cached spec totals into every non-deleted valid row with num above 0; rows
        /// without an entry get 0. A total of 3.0 over num 4 gives an average of 0.75.
        /// </summary>
        protected void refreshStockinDetailActualWeight()
        {
            if (srcOrderType == (int)Enums.EStockInOrderSrcType.Transfer)
            {
                refreshTransferStockinDetailActualWeight();
                return;
            }
            List<Element> elList = Q("#goods_list").Rows().ToList();
            foreach (Element e in elList)
            {
                if (e.AttrExists("deleted"))
                {
                    continue;
                }
                if (!e.Exists("td[field='actual_weight']"))
                {
                    continue;
                }
                if (!e.Exists("td[field='actual_avg_weight']"))
                {
                    continue;
                }
                if (e.Exists("td[field='num'][invalid]"))
                {
                    continue;
                }
                decimal num = e.Field("num").DecimalValue;
                if (new decimal(0).CompareTo(num) >= 0)
                {
                    continue;
                }
                int specId = e.GetData("spec_id", 0).ToInteger();
                decimal actualWeight = 0;
                if (actualWeightMap.ContainsKey(specId))
                {
                    actualWeight = actualWeightMap[specId];
                }

                e.Field("actual_weight").SetValue(actualWeight);
                e.Field("actual_avg_weight").SetValue(ModelUtils.ToAmount(actualWeight / num));
                e.SetAttr("changed", 1);
            }
        }

        /// <summary>
        /// Same refresh for source type 2, reading totals by each row's rec id.
        /// </summary>
        private void refreshTransferStockinDetailActualWeight()
        {
            List<Element> elList = Q("#goods_list").Rows().ToList();
            foreach (Element e in elList)
            {
                if (e.AttrExists("deleted"))
                {
                    continue;
                }
                if (!e.Exists("td[field='actual_weight']"))
                {
                    continue;
                }
                if (!e.Exists("td[field='actual_avg_weight']"))
                {
                    continue;
                }
                if (e.Exists("td[field='num'][invalid]"))
                {
                    continue;
                }
                decimal num = e.Field("num").DecimalValue;
                if (new decimal(0).CompareTo(num) >= 0)
                {
                    continue;
                }
                int recId = e.RecId();
                decimal actualWeight = 0;
                if (transferActualWeightCache.ContainsKey(recId))
                {
                    actualWeight = transferActualWeightCache[recId];
                }

                e.Field("actual_weight").SetValue(actualWeight);
                e.Field("actual_avg_weight").SetValue(ModelUtils.ToAmount(actualWeight / num));
                e.SetAttr("changed", 1);
            }
        }

        /// <summary>
        /// Reloads the serial list for the checked goods row, filtered by the trimmed serial search
        /// text.
        /// </summary>
        [Click("#btn_serial_query")]
        protected void OnSerialQuery()
        {
            Element tr = Q("#goods_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择要查询的货品", false, name);
                return;
            }
            int recId = tr.RecId();

            string eNumber = Q("#edt_serial_number").StringValue;
            eNumber = eNumber.Trim();
            Q("#stockin_sn_list").DbPageBind("wms.stockin.Base.getSNDetail", recId, eNumber);
        }

        /// <summary>
        /// Deletes the checked serials, lowers the goods quantity by one per deleted serial, and
        /// takes their weights back out of the caches.
        /// </summary>
        [Click("#btn_sn_delete")]
        void OnClickSnDelete()
        {
            if (!haveSN)
            {
                return;
            }
            Element trSelected = Q("#goods_list>tr:checked");
            if (trSelected == null)
            {
                Alert("请选择对应货品", false, name);
                return;
            }

            List<int> deleteSnList = Q("#stockin_sn_list").SelectedRowsId(false);
            if (deleteSnList.Count <= 0)
            {
                Alert("请选择要删除的序列号编码", false, name);
                return;
            }

            // Nothing is deleted while any checked serial row has an invalid num cell.
            bool invalidFlag = false;
            ForEach(delegate(Element element) {
                if (element.Exists("td[field='num'][invalid]"))
                {
                    invalidFlag = true;
                }
            }, "#stockin_sn_list>tr:checked");
            if (invalidFlag)  return;

            if (!Confirm("确定删除所选序列号吗?", name))
            {
                return;
            }

            DB.Call("wms.stockin.Base.deleteSNDetail", deleteSnList);

            // num is computed before the serial list is reloaded: 3 serials with 1 deleted leaves
            // 2, and num2 is that divided by unit_ratio.
            decimal num = trSelected.Field("num").DecimalValue - deleteSnList.Count.ToDecimal();
            trSelected.Field("num").SetValue(ModelUtils.ToGoodsNum(num));
            trSelected.Field("num2").SetValue(num / trSelected.Field("unit_ratio").DecimalValue);
            if (trSelected.Field("aux_volume") != null)
            {
                trSelected.Field("volume").SetValue(ModelUtils.ToAmount(trSelected.Field("aux_volume").DecimalValue * num / trSelected.Field("unit_ratio").DecimalValue));
            }
            OnSerialQuery();
            OnEditNumChange(trSelected.Field("num"));

            decimal actualWeight = 0;
            int specId = trSelected.GetData("spec_id", 0).ToInteger();
            int recId = trSelected.RecId();
            // When no weight total is cached for this row (per detail for type 2, per spec
            // otherwise), weights are left alone.
            if (srcOrderType == (int)Enums.EStockInOrderSrcType.Transfer)
            {
                if (!transferActualWeightCache.ContainsKey(recId))
                {
                    return;
                }
            }
            else if (!actualWeightMap.ContainsKey(specId))
            {
                return;
            }

            // Each deleted serial's recorded weight is subtracted: a total of 3.0 minus a serial
            // of 1.0 leaves 2.0, averaging 1.0 over the remaining 2.
            foreach (int delSnId in deleteSnList)
            {
                if (!actualSNWeightMap.ContainsKey(delSnId))
                {
                    continue;
                }
                if (srcOrderType == (int)Enums.EStockInOrderSrcType.Transfer)
                {
                    decimal deleteSNWeight = actualSNWeightMap[delSnId];
                    actualWeight = transferActualWeightCache[recId];
                    actualWeight -= deleteSNWeight;
                    transferActualWeightCache[recId] = actualWeight;
                }
                else
                {
                    decimal deleteSNWeight = actualSNWeightMap[delSnId];
                    actualWeight = actualWeightMap[specId];
                    actualWeight -= deleteSNWeight;
                    actualWeightMap[specId] = actualWeight;
                }
                if (trSelected.Exists("td[field='actual_weight']"))
                {
                    trSelected.Field("actual_weight").SetValue(actualWeight);
                }
                if (trSelected.Exists("td[field='actual_avg_weight']"))
                {
                    if (num == 0)
                    {
                        trSelected.Field("actual_avg_weight").SetValue(0);
                    }
                    else
                    {
                        trSelected.Field("actual_avg_weight").SetValue(ModelUtils.ToAmount(actualWeight / num));
                    }
                }
                actualSNWeightMap.Remove(delSnId);
            }
        }

        /// <summary>
        /// Sets num to expect_num on every non-deleted row that is not strong-serial; strong-serial
        /// rows keep their count because serials drive it.
        /// </summary>
        [Click("#btn_copy_num")]
        protected void OnCopyNum()
        {
            // Every row is marked changed first, including deleted ones, since the selector does
            // not exclude them.
            ForEach(delegate (Element o) { o.SetAttr("changed", 1); }, "#goods_list>tr:not(.header):not(.lv_filter)");
            List<Element> trEleList = Q("#goods_list").Rows().ToList();
            foreach (Element trEle in trEleList)
            {
                if (trEle.AttrExists("deleted"))
                {
                    continue;
                }
                if (trEle.GetData("sn_type", 0) != (int)Enums.GoodsSnType.Strong)
                {
                    decimal expectNum = trEle.Field("expect_num").DecimalValue;
                    trEle.Field("num").SetValue(expectNum);
                    // The per-row recalculation skips the count and purchase totals, which are
                    // refreshed once after the loop.
                    EditNumChange(trEle);
                    refreshActualAvgWeight(trEle);
                }
            }
            OnUpdateGoodsCount();
            stockInPurchaseRefreshTotal();
        }

        /// <summary>
        /// Same as OnCopyNum but copies delivered_num, skips rows whose sn_type is 1, and does not
        /// refresh the average weight.
        /// </summary>
        [MouseClick("#btn_copy_delivered_num")]
        protected void OnCopyDeliveredNum()
        {
            ForEach(delegate (Element o) { o.SetAttr("changed", 1); }, "#goods_list>tr:not(.header):not(.lv_filter)");
            List<Element> trEleList = Q("#goods_list").Rows().ToList();
            foreach (Element trEle in trEleList)
            {
                if (trEle.AttrExists("deleted"))
                {
                    continue;
                }
                if (trEle.GetData("sn_type", 0) != 1)
                {
                    decimal deliveredNum = trEle.Field("delivered_num").DecimalValue;
                    trEle.Field("num").SetValue(deliveredNum);
                    EditNumChange(trEle);
                }
            }
            OnUpdateGoodsCount();
            stockInPurchaseRefreshTotal();
        }

        /// <summary>
        /// The order matters: the row's derived values come first, then the count, the
        /// over-expectation mark, the purchase total, the scaled transfer weight, and finally the
        /// average that depends on that weight.
        /// </summary>
        [EditValueChanged("[field='num']")]
        protected void OnEditNumChange(Element e)
        {
            EditNumChange(e);
            OnUpdateGoodsCount();
            checkStockinNum(e.SelectParent("tr"), true, true);
            stockInPurchaseRefreshTotal();
            refeshActualWeight(e);
            refreshActualAvgWeight(e);
        }

        /// <summary>
        /// 刷新实际重量
        /// </summary>
        /// <param name="e"></param>
        private void refeshActualWeight(Element e)
        {
            if (srcOrderType != 2) // srcOrderType == EStockInOrderSrcType.Transfer
            {
                return;
            }
            Element selectTr = e.SelectParent("tr");
            int snType = selectTr.GetData("sn_type", 0).ToInteger();
            if (snType == 1)
            {
                return;
            }
            // The cache key is the source detail id, falling back to the row's own id when the row
            // has none.
            int key = selectTr.GetData("src_order_detail_id", 0).ToInteger();
            if (key == 0)
            {
                key = selectTr.RecId();
            }
            if (!transferActualWeightCache.ContainsKey(key))
            {
                return;
            }
            decimal actualWeight = transferActualWeightCache[key];
            if (actualWeight == 0)
            {
                return;
            }
            decimal num = selectTr.Field("num").DecimalValue;
            decimal expectNum = selectTr.Field("expect_num").DecimalValue;
            if (expectNum <= 0)
            {
                return;
            }
            if (expectNum == num)
            {
                selectTr.Field("actual_weight").SetValue(actualWeight);
            }
            else
            {
                selectTr.Field("actual_weight").SetValue(ModelUtils.ToAmount(actualWeight / expectNum * num));
            }
        }

        /// <summary>
        /// Only purchase and other-in orders get an estimated weight; any other type returns at
        /// once.
        /// </summary>
        public void CalcWeight(Element e)
        {
            List<int> list = new List<int>
            {
                (int)Enums.EStockInOrderSrcType.Purchase,
                (int)Enums.EStockInOrderSrcType.OtherIn
            };
            if (!list.Contains(srcOrderType))
            {
                return;
            }
            if (null != e)
            {
                // The element may be the row itself (it has rec_id) or a cell inside it.
                e = e.AttrExists("rec_id") ? e : e.SelectParent("tr");
                if (null == e)
                {
                    return;
                }
                // The unit weight comes from cached specWeight, else the row's weight data; when
                // neither is positive it is read from the spec and cached, so the next call skips
                // the lookup. num 3 at 0.25 gives 0.75.
                decimal weight = 0 == e.GetData("specWeight", 0.0M) ? e.GetData("weight", 0.0M) : e.GetData("specWeight", 0.0M);
                if (weight <= 0)
                {
                    IDictionary<string, Object> specInfo = (IDictionary<string, Object>)DB.Call("goods.GoodsSpec.queryBySpecId", e.GetData("spec_id", 0).ToInteger());
                    weight = specInfo.GetValue("weight", 0).ToDecimal();
                    e.SetData("specWeight", weight);
                }
                e.Field("weight").SetValue(ModelUtils.ToAmount(e.Field("num").DecimalValue * weight));
            }

            // The total is summed over all non-deleted rows and shown only if #estimated_weight
            // exists; a null element skips the row step and refreshes just the total.
            decimal totalWeight = 0;
            ForEach(delegate (Element element)
            {
                totalWeight += element.Field("weight").DecimalValue;
            }, "#goods_list > tr:not(.header):not(.lv_filter):not([deleted])");
            if (Exists("#estimated_weight"))
            {
                Q("#estimated_weight").SetValue(ModelUtils.ToAmount(totalWeight));
            }
            refreshActualAvgWeight(e);
        }

        /// <summary>
        /// Recomputes one row's derived values from num; invalid num cells and elements with no row
        /// are skipped.
        /// </summary>
        protected void EditNumChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            if (null == tr || tr.Exists("td[field='num'][invalid]"))
            {
                return;
            }

            decimal num = tr.Field("num").DecimalValue;


            Element expectNumEle = tr.Field("expect_num");
            if (expectNumEle != null)
            {
                decimal expectNum = expectNumEle.DecimalValue;
                // is_enough is set once num reaches expect_num and is never removed here, even if
                // num drops again.
                if (expectNum <= num)
                {
                    tr.SetAttr("is_enough", string.Empty);
                }
            }

            // Weight and volume use the unit values cached per spec and are rounded to 4 places;
            // CalcWeight at the end may overwrite weight for purchase and other-in orders.
            if (tr.Exists("td[field='weight']"))
            {
                int specId = tr.GetData("spec_id", 0);
                if (!weightMap.ContainsKey(specId))
                {
                    decimal weight = tr.GetData("weight_unit", 0M);
                    weightMap.Add(specId, weight);
                }
                decimal weightUnit = weightMap[tr.GetData("spec_id", 0)];
                tr.Field("weight").SetValue(Decimal.Round(tr.Field("num").Value.ToDecimal() * weightUnit, 4));
            }
            if (tr.Exists("td[field='volume']"))
            {
                int specId = tr.GetData("spec_id", 0);
                if (!volumeMap.ContainsKey(specId))
                {
                    decimal volume = tr.GetData("volume_unit", 0M);
                    volumeMap.Add(specId, volume);
                }
                decimal volumeUnit = volumeMap[tr.GetData("spec_id", 0)];
                tr.Field("volume").SetValue(Decimal.Round(tr.Field("num").Value.ToDecimal() * volumeUnit, 4));
            }
            tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(num / tr.Field("unit_ratio").DecimalValue));
            // When an aux_volume cell exists it wins over the volume set just above.
            if (tr.Field("aux_volume") != null)
            {
                tr.Field("volume").SetValue(ModelUtils.ToAmount(tr.Field("aux_volume").DecimalValue * num / tr.Field("unit_ratio").DecimalValue));
            }
            CalcWeight(e);
        }

        [EditValueChanged("[field='num2']")]
        protected void OnEditAuxNumChange(Element e)
        {
            EditAuxNumChange(e);
            OnUpdateGoodsCount();
            stockInPurchaseRefreshTotal();
            refreshActualAvgWeight(e);
        }

        /// <summary>
        /// Reverse of EditNumChange: num is num2 times unit_ratio, with a ratio of 0 treated as 1,
        /// so num2 2 at ratio 12 gives num 24.
        /// </summary>
        protected void EditAuxNumChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            if (tr.Exists("td[field='num2'][invalid]"))
            {
                return;
            }
            decimal unitRatio = tr.Field("unit_ratio").DecimalValue;
            if (unitRatio == 0)
            {
                unitRatio = 1;
            }
            decimal num2 = tr.Field("num2").DecimalValue;
            decimal num = num2 * unitRatio;
            tr.Field("num").SetValue(ModelUtils.ToGoodsNum(num));

            Element expectNumEle = tr.Field("expect_num");
            if (expectNumEle != null)
            {
                decimal expectNum = expectNumEle.DecimalValue;
                if (expectNum <= num)
                {
                    tr.SetAttr("is_enough", string.Empty);
                }
            }

            // Here the aux-based volume is set first and the unit-volume value, when that cell
            // exists, overwrites it, the opposite order to EditNumChange.
            if (tr.Field("aux_volume") != null)
            {
                tr.Field("volume").SetValue(ModelUtils.ToAmount(tr.Field("aux_volume").DecimalValue * num2));
            }
            if (tr.Exists("td[field='weight']"))
            {
                int specId = tr.GetData("spec_id", 0);
                if (!weightMap.ContainsKey(specId))
                {
                    decimal weight = tr.GetData("weight_unit", 0M);
                    weightMap.Add(specId, weight);
                }
                decimal weightUnit = weightMap[tr.GetData("spec_id", 0)];
                tr.Field("weight").SetValue(Decimal.Round(tr.Field("num").Value.ToDecimal() * weightUnit, 4));
            }
            if (tr.Exists("td[field='volume']"))
            {
                int specId = tr.GetData("spec_id", 0);
                if (!volumeMap.ContainsKey(specId))
                {
                    decimal volume = tr.GetData("volume_unit", 0M);
                    volumeMap.Add(specId, volume);
                }
                decimal volumeUnit = volumeMap[tr.GetData("spec_id", 0)];
                tr.Field("volume").SetValue(Decimal.Round(tr.Field("num").Value.ToDecimal() * volumeUnit, 4));
            }
            CalcWeight(e);
        }

        /// <summary>
        /// Recalculates from a new production date: with dateType 0 it sets the expiry, and with
        /// the expiry-driven type it sets the validity days.
        /// </summary>
        [SelectChanged("[field='production_date']")]
        protected void OnProductChange(Element e)
        {
            lastChangeUid = e.UID;
            Element tr = e.SelectParent("tr");
            DateTime productionDate;
            if (!DateTime.TryParse(e.Field("production_date").StringValue, out productionDate))
            {
                return;
            }
            int validityType = tr.Q("widget[field='validity_type']").IntegerValue;
            if (dateType == 0)
            {
                int validityDays = tr.Q("td[field='validity_days']").IntegerValue;
                if (validityDays == 0 && expireProductionDateType == 0)
                {
                    return;
                }
                DateTime expire = new DateTime();
                // Day-based validity adds the days, so production day D with 30 days expires on
                // D+30, or D+31 when expireProductionDateType is 1; month-based validity adds
                // months and converts to local time.
                if (validityType == 0)
                {
                    expire = productionDate.Add(TimeSpan.FromDays(validityDays));
                    if (expireProductionDateType == 1)
                    {
                        expire = expire.Add(TimeSpan.FromDays(1));
                    }
                }
                else
                {
                    expire = productionDate.AddMonths(validityDays);
                    expire = System.TimeZone.CurrentTimeZone.ToLocalTime(expire);
                }
                tr.Q("[field='expire_date']").SetValue(expire);
            }
            else if (dateType == (int)Enums.ExpireProductionDateType.Expire)
            {
                string expireDate = tr.Q("[field='expire_date']").StringValue;
                if (expireDate == "0000-00-00") { return; }
                int day = 0;
                if (validityType == 0)
                {
                    // From production D and expiry D+30 the count is 30, reduced to 29 when
                    // expireProductionDateType is 1, then stored plus one (31 or 30); a negative
                    // result is stored as 0.
                    day = DateTime.Parse(expireDate).Subtract(productionDate).Days;
                    if (expireProductionDateType == 1)
                    {
                        day--;
                    }
                    day = day < 0 ? 0 : day + 1;
                }
                else
                {
                    // Month-based validity cannot be derived from two dates, so the change is
                    // stopped with an alert exception.
                    throw new AlertException("有效期、生产日期已知，只能选择按天计算");
                }
                tr.Q("td[field='validity_days']").SetValue(day);
            }
        }

        /// <summary>
        /// Decides whether a row's actual_weight cell is editable: it is zeroed and disabled unless
        /// weight management is on, the rules are non-zero or the order is type Transfer, and the
        /// row's process mask has the weight-management bits.
        /// </summary>
        protected void checkGoodsWeight(Element tr)
        {
            if (tr == null)
            {
                return;
            }
            if (!tr.Exists("td[field='actual_weight']"))
            {
                return;
            }
            if (!openActualWeightMange)
            {
                tr.Field("actual_weight").SetValue(0).SetState(ElementState.STATE_DISABLED);
                return;
            }
            if (actualWeightMangeRules == 0 && srcOrderType != (int)Enums.EStockInOrderSrcType.Transfer)
            {
                tr.Field("actual_weight").SetValue(0).SetState(ElementState.STATE_DISABLED);
                return;
            }
            int currentWmsMasks = tr.GetData("wms_process_mask", 0).ToInteger();
            if ((currentWmsMasks & (int)Enums.StockInOutProcessWmsMask.OPEN_WEIGHT_MANAGE) != (int)Enums.StockInOutProcessWmsMask.OPEN_WEIGHT_MANAGE)
            {
                tr.Field("actual_weight").SetValue(0).SetState(ElementState.STATE_DISABLED);
                return;
            }
            // Rows that pass every check get the disabled state cleared, so a row disabled earlier
            // becomes editable again.
            if ((currentWmsMasks & (int)Enums.StockInOutProcessWmsMask.OPEN_WEIGHT_MANAGE) == (int)Enums.StockInOutProcessWmsMask.OPEN_WEIGHT_MANAGE)
            {
                tr.Field("actual_weight").SetState(0, ElementState.STATE_DISABLED);
            }
        }

        /// <summary>
        /// 求当月最后一天
        /// </summary>
        /// <param name="datetime"></param>
        /// <returns></returns>
        public DateTime LastDayOfMonth(DateTime datetime)
        {
            // Goes to day 1, adds a month, then steps back a day: the 15th of a 30-day month
            // becomes the 30th.
            return datetime.AddDays(1 - datetime.Day).AddMonths(1).AddDays(-1);
        }

        /// <summary>
        /// Mirror of OnProductChange for a new expiry date: it sets the production date or the
        /// validity days.
        /// </summary>
        [SelectChanged("[field='expire_date']")]
        protected void OnExpireChange(Element e)
        {
            lastChangeUid = e.UID;
            Element tr = e.SelectParent("tr");
            int validityType = tr.Q("widget[field='validity_type']").IntegerValue;
            DateTime expireDate = DateTime.Parse(e.Field("expire_date").StringValue);
            if (dateType == (int)Enums.ExpireProductionDateType.Production)
            {
                int validityDays = tr.Q("td[field='validity_days']").IntegerValue;
                if (validityDays == 0 && expireProductionDateType == 0)
                {
                    return;
                }
                DateTime production = new DateTime();
                if (validityType == 0)
                {
                    // Expiry day E with 30 days gives production E-30, or E-31 when
                    // expireProductionDateType is 1.
                    production = expireDate.Subtract(TimeSpan.FromDays(validityDays));
                    if (expireProductionDateType == 1)
                    {
                        production = production.Subtract(TimeSpan.FromDays(1));
                    }
                }
                else
                {
                    production = expireDate.AddMonths(-validityDays);
                    production = System.TimeZone.CurrentTimeZone.ToLocalTime(production);
                }
                tr.Q("[field='production_date']").SetValue(production);
            }
            else if (dateType == (int)Enums.ExpireProductionDateType.Expire)
            {
                string production = tr.Q("[field='production_date']").StringValue;
                if (production == "0000-00-00") { return; }
                int day = 0;
                if (validityType == 0)
                {
                    // The day count is reduced by one for expireProductionDateType 1, and the
                    // stored value is clamped at 0 or raised by one, matching OnProductChange.
                    day = expireDate.Subtract(DateTime.Parse(production)).Days;
                    if (expireProductionDateType == 1)
                    {
                        day--;
                    }
                }
                else
                {
                    throw new AlertException("有效期、生产日期已知，只能选择按天计算");
                }
                tr.Q("td[field='validity_days']").SetValue(day < 0 ? 0 : day + 1);
            }
        }

        /// <summary>
        /// A validity change moves whichever date the setting says is derived; 0 days with
        /// expireProductionDateType 0 changes nothing, and more than 30000 days is refused.
        /// </summary>
        [EditValueChanged("[field='validity_days']")]
        protected void OnEditValidityChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            int validityType = tr.Q("widget[field='validity_type']").IntegerValue;
            int day = e.Field("validity_days").IntegerValue;
            if (day == 0 && expireProductionDateType == 0)
            {
                return;
            }
            if (day > 30000)
            {
                Alert("保质期太长，请调整！", false, name);
                return;
            }
            if (dateType == 0)
            { //生产日期计算
                string production = tr.Q("[field='production_date']").StringValue;
                if (production == "0000-00-00") { return; }
                DateTime newExpireDate = new DateTime();
                if (validityType == 0)
                {
                    newExpireDate = DateTime.Parse(production).Add(TimeSpan.FromDays(day));
                    if (expireProductionDateType == 1)
                    {
                        newExpireDate = newExpireDate.Add(TimeSpan.FromDays(1));
                    }
                }
                else
                {
                    newExpireDate = DateTime.Parse(production).AddMonths(day);
                    newExpireDate = System.TimeZone.CurrentTimeZone.ToLocalTime(newExpireDate);
                }
                tr.Q("[field='expire_date']").SetValue(newExpireDate);
            }
            else if (dateType == (int)Enums.ExpireProductionDateType.Production)
            {
                string expireDate = tr.Q("[field='expire_date']").StringValue;
                if (expireDate == "0000-00-00") { return; }
                DateTime newProductionDate = new DateTime();
                if (validityType == 0)
                {
                    newProductionDate = DateTime.Parse(expireDate).Subtract(TimeSpan.FromDays(day));
                    if (expireProductionDateType == 1)
                    {
                        newProductionDate = newProductionDate.Subtract(TimeSpan.FromDays(1));
                    }
                }
                else
                {
                    newProductionDate = DateTime.Parse(expireDate).AddMonths(-day);
                    newProductionDate = System.TimeZone.CurrentTimeZone.ToLocalTime(newProductionDate);
                }
                tr.Q("[field='production_date']").SetValue(newProductionDate);
            }
        }

        /// <summary>
        /// Clicking a goods row loads its serials and sets whether their weight cells can be
        /// edited.
        /// </summary>
        [ClickTR("#goods_list")]
        protected void selectGoodsListChange()
        {
            if (!haveSN)
            {
                return;
            }
            Element trSelected = Q("#goods_list > tr:checked");
            if (trSelected == null)
            {
                return;
            }
            int recId = trSelected.RecId();

            Q("#stockin_sn_list").DbPageBind("wms.stockin.Base.getSNDetail", recId, string.Empty);
            checkSnListWeight(trSelected);
        }

        /// <summary>
        /// The picked position, and the zone it belongs to, are taken only on confirm; the position
        /// cell becomes the apply source either way.
        /// </summary>
        [Click(".btn_sel_pos")]
        protected void OnClickPositionSelect(Element e)
        {
            int warehouseId = Q("#warehouse_list").IntegerValue;
            Element tr = e.SelectParent("tr");
            if (tr == null)
            {
                return;
            }
            int specId = tr.GetData("spec_id", 0);
            PositionSelectParams positionSelectParams = new PositionSelectParams
            {
                WarehouseId = warehouseId,
                ZoneId = zoneId,
                SpecId = specId
            };
            if (DoModal<PositionSelectWindow, PositionSelectParams>(null, positionSelectParams) == (int)Enums.EDialogResult.Confirm)
            {
                tr.SetData("position_id", positionSelectParams.PositionId, true);
                tr.Field("position_no").SetValue(positionSelectParams.PositionNO);
                tr.SetAttr("changed", "1");
                tr.Q("#position_no").SetStyleAttr("background-color", "transparent");
                this.zoneId = positionSelectParams.ZoneId;
            }
            lastChangeUid = tr.Field("position_no").UID;
        }

        [Click(".btn_sel_batch")]
        protected void OnClickBatchSelect(Element e)
        {
            // The button sits inside the cell, so the cell is its parent and the row is the cell's
            // parent.
            Element stockInDetailParentElement = e.Parent;
            if (stockInDetailParentElement == null)
            {
                return;
            }
            Element tr = stockInDetailParentElement.Parent;
            if (tr == null)
            {
                return;
            }
            int warehouseId = Q("#warehouse_list").IntegerValue;
            string specNO = tr.Field("spec_no").StringValue;
            bool defect = tr.Field("defect").BoolValue;
            StockBatchSelectParams stockBatchSelectParams = new StockBatchSelectParams
            {
                WarehouseId = warehouseId,
                OtherBatch = false,
                SpecNo = specNO,
                Defect = defect
            };
            if (DoModal<StockBatchSelectWindow, StockBatchSelectParams>(null, stockBatchSelectParams) == (int)Enums.EDialogResult.Confirm)
            {
                stockInDetailParentElement.Q("[field='batch_no']").SetValue(
                    stockBatchSelectParams.BatchNO
                );
                tr.SetData("batch_id", stockBatchSelectParams.BatchId, true).SetAttr("changed", "1");
                lastChangeUid = tr.Field("batch_no").UID;
                // A batch picked with a known position also fills the row's position, and that
                // cell becomes the apply source instead of the batch cell.
                if (stockBatchSelectParams.PositionId != 0 && stockBatchSelectParams.PositionNo != null)
                {
                    tr.Field("position_no").SetValue(stockBatchSelectParams.PositionNo);
                    tr.SetData("position_id", stockBatchSelectParams.PositionId, true);
                    lastChangeUid = tr.Field("position_no").UID;
                }
            }
        }

        /// <summary>
        /// Unselects the whole table before checking and scrolling to the row, so exactly one row
        /// stays checked.
        /// </summary>
        protected void SelectTableRow(Element tr)
        {
            if (tr == null)
            {
                return;
            }
            Element table = tr.SelectParent("table");
            table.UnselectAll();
            tr.SetState(ElementState.STATE_CHECKED);
            tr.ScrollToView();
        }


        /// <summary>
        /// Defers filling the unit dropdown with the row's base unit until it gets focus or opens.
        /// </summary>
        [GotFocus("#goods_list [field='unit_id']")]
        [UpdatePopupUI("#goods_list [field='unit_id']")]
        protected void OnLoadAuxUnit(Element e)
        {
            int base_unit_id = e.SelectParent("tr").GetData("base_unit_id", 0);
            e.FillDelay(base_unit_id);
        }

        [GotFocus("#goods_list .purchase_goods_prop")]
        void OnLoadPurchaseGoodsProp(Element e)
        {
            e.FillDelay(CustomAttrType.PURCHASE_GOODS_PROP, e.AttrInt("src"));
        }

        /// <summary>
        /// Copies the last edited cell to every non-deleted goods row, then refreshes the purchase
        /// totals.
        /// </summary>
        [Click("#btn_apply_all")]
        protected void OnApplyAll()
        {
            string selector = "#goods_list>tr:not([deleted]):not(.header):not(.lv_filter)";
            OnApply(selector);
            stockInPurchaseRefreshTotal();
        }

        [MouseClick("#btn_apply_selected")]
        protected void OnApplySelected()
        {
            string selector = "#goods_list>tr:checked:not(.header):not(.lv_filter)";
            if (Q(selector) == null)
            {
                Alert("请先选中行！", false, name);
                return;
            }
            OnApply(selector);
            stockInPurchaseRefreshTotal();
        }

        /// <summary>
        /// Reads the value of the cell last recorded in lastChangeUid and writes it to the same
        /// field in each row the selector matches; nothing happens if that cell is gone or has no
        /// field.
        /// </summary>
        private void OnApply(string selector)
        {
            Element el = Element.ElementByUID(Hwnd(), lastChangeUid);
            if (el == null)
            {
                return;
            }
            string field = el.Attr("field");
            if (field == null)
            {
                return;
            }
            // Quantities and actual weights are applied only to rows with sn_type 0, since serial
            // rows get their count from scanned serials.
            if (field == "num" || field == "num2" || field == "actual_weight")
            {
                selector = selector + "[data-sn_type=0]";
            }
            ForEach(delegate (Element o) { o.SetValue(el.Value); }, string.Format("{0} [field={1}]", selector, field));
            ForEach(delegate (Element o) { o.SetAttr("changed", 1); }, selector);
            if (field == "actual_weight")
            {
                ForEach(delegate (Element o) { checkGoodsWeight(o); }, "#goods_list>tr:not([deleted]):not(.header):not(.lv_filter)");
            }
            // Position and batch cells carry hidden ids, so the source row's position_id or
            // batch_id is copied along with the text.
            if (field == "position_no")
            {
                int positionID = el.SelectParent("tr").GetData("position_id", 0);
                ForEach(delegate (Element o) { o.SetData("position_id", positionID, true); }, selector);
                ForEach(delegate (Element o) { o.SetAttr("changed", 1); }, selector);
                if (el.GetValue().Equals(string.Empty) && flag)
                {
                    ForEach(delegate (Element o) { o.Q("#position_no").SetStyleAttr("background-color", "#FFB5C5"); }, selector);
                }
                else
                {
                    ForEach(delegate (Element o) { o.Q("#position_no").SetStyleAttr("background-color", "transparent"); }, selector);
                }
            }
            if (field == "batch_no")
            {
                int batchID = el.SelectParent("tr").GetData("batch_id", 0);
                ForEach(delegate (Element e) { e.SetData("batch_id", batchID, true); }, selector);
            }
            // The field picks the per-row recalculation run after the copy; fields without one
            // (remark, position, batch) only get the copied value and the changed mark.
            RowChangeNotify proc = null;
            switch (field)
            {
                case "num":
                    proc = EditNumChange;
                    break;
                case "num2":
                    proc = EditAuxNumChange;
                    break;
                case "validity_days":
                    proc = OnEditValidityChange;
                    break;
                case "production_date":
                    proc = OnProductChange;
                    break;
                case "expire_date":
                    proc = OnExpireChange;
                    break;
                case "actual_weight":
                    proc = refreshActualAvgWeight;
                    break;
                default:
                    break;
            }
            if (proc != null)
            {
                ForEach(delegate (Element element) { proc(element); }, selector);
                if (field.Equals("num") || field.Equals("num2"))
                {
                    OnUpdateGoodsCount();
                }
            }
        }

        protected delegate void RowChangeNotify(Element el);

        /// <summary>
        /// Adds one suite at quantity 1; a source order is required unless the type is 22 or
        /// other-in.
        /// </summary>
        [Click("#btn_add_suite")]
        [MouseClick("#btn_add_suite_single")]
        void OnClickAddSuite()
        {
            if (srcOrderType != 22
                && srcOrderType != (int)Enums.EStockInOrderSrcType.OtherIn
                && srcOrderId == 0)
            {
                Alert("请选择业务单", false, name);
                return;
            }
            int warehouseId = Q("#warehouse_list").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("请选择入库仓库", false, name);
                return;
            }
            GoodsSuiteSelectParams goodsSuiteSelectParams = new GoodsSuiteSelectParams();
            int dialogResult = DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, goodsSuiteSelectParams);
            if (dialogResult == (int)Enums.EDialogResult.Confirm)
            {
                List<GoodsSuiteBriefInfo> suiteInfoList = new List<GoodsSuiteBriefInfo>();
                List<decimal> numberList = new List<decimal>();

                suiteInfoList.Add(goodsSuiteSelectParams.SuiteInfo);
                numberList.Add(1);


                AddSuite(suiteInfoList, numberList, warehouseId);
            }
        }

        /// <summary>
        /// Multi-select variant: the dialog returns several suites, each with its own quantity.
        /// </summary>
        [MouseClick("#btn_add_suite_multiple")]
        void OnClickAddSuiteMult()
        {
            if (srcOrderType != 22
                && srcOrderType != (int)Enums.EStockInOrderSrcType.OtherIn
                && srcOrderId == 0)
            {
                Alert("请选择业务单", false, name);
                return;
            }
            int warehouseId = Q("#warehouse_list").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("请选择入库仓库", false, name);
                return;
            }
            GoodsSuiteSelectParams goodsSuiteSelectParams = new GoodsSuiteSelectParams
            {
                Multiple = true,
                ShowSelectedSuite = true,
                WithNumber = true
            };
            int dialogResult = DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, goodsSuiteSelectParams);
            if (dialogResult != (int)Enums.EDialogResult.Confirm)
            {
                return;
            }

            List<GoodsSuiteBriefInfo> suiteInfoList = goodsSuiteSelectParams.SuiteInfoList;
            List<decimal> numberList = goodsSuiteSelectParams.Numbers;

            AddSuite(suiteInfoList, numberList, warehouseId);
        }

        /// <summary>
        /// Expands each suite into its component specs: a suite of 2 A and 1 B added 3 times adds 6
        /// A and 3 B.
        /// </summary>
        private void AddSuite(List<GoodsSuiteBriefInfo> suiteInfoList, List<decimal> numberList, int warehouseId)
        {
            int suiteCount = suiteInfoList.Count;
            for (int j = 0; j < suiteCount; j++)
            {
                int suiteID = suiteInfoList[j].SuiteId;

                List<int> specIds = new List<int>();
                List<decimal> arrNums = new List<decimal>();
                List<bool> defect = new List<bool>();

                if (suiteID > 0)
                {
                    RowSet rowSet = DB.Rows("goods.Suite.getSuiteSimpleDetailAdapter", suiteID);

                    foreach (Row row in rowSet)
                    {
                        specIds.Add((int)row["spec_id"]);
                        arrNums.Add(row["num"].ToDecimal(0) * numberList[j]);
                        defect.Add(false);
                    }
                    AddSpecsToSpecList(warehouseId, specIds, arrNums);
                }
                else if (suiteCount == 1)
                {
                    Alert("请选择组合装", false, name);
                    return;
                }
            }
        }

        [Click("#btn_add_goods")]
        protected void OnClickAddGoods()
        {
            OnClickAddSpec();
        }

        /// <summary>
        /// Opens the multi-select goods dialog with quantities; the same source-order and warehouse
        /// checks as the suite buttons apply.
        /// </summary>
        [MouseClick("#btn_add_spec")]
        protected void OnClickAddSpec()
        {
            if (srcOrderType != 22
                && srcOrderType != (int)Enums.EStockInOrderSrcType.OtherIn
                && srcOrderId == 0)
            {
                Alert("请选择业务单", false, name);
                return;
            }
            int warehouseId = Q("#warehouse_list").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("请选择入库仓库", false, name);
                return;
            }
            GoodsSpecSelectParams goodsSpecSelectParams = new GoodsSpecSelectParams
            {
                Multiple = true,
                WithNumber = true
            };
            int dialogResult = DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, goodsSpecSelectParams);
            if (dialogResult != (int)Enums.EDialogResult.Confirm)
            {
                return;
            }

            // 将添加到入库货品列表
            List<int> arrIds = goodsSpecSelectParams.SpecIds;
            List<decimal> numArr = goodsSpecSelectParams.Numbers;
            AddSpecsToSpecList(warehouseId, arrIds, numArr);
        }

        /// <summary>
        /// Adds or raises one row per spec. Any check failure returns at once, so specs earlier in
        /// the list stay added and later ones are skipped.
        /// </summary>
        private void AddSpecsToSpecList(int warehouseId, List<int> specIds, List<decimal> numArr)
        {
            Element goodsList = Q("#goods_list");
            Element tmpTr = Q("#goods_list_temp > tr");
            
            Element selectedTr = null;
            for (int i = 0; i < specIds.Count; i++)
            {
                int addSpecId = specIds[i];
                Element tr = null;
                // When duplicate goods are not allowed, an existing row of the same spec, deleted
                // rows included, is raised instead of adding a new one.
                if (!allowSameGoods)
                {
                    tr = Q(string.Format("#goods_list > tr[data-spec_id={0}]", addSpecId));
                } 
                if (purchaseCheckGoods || purchaseOrderStrongControll)
                {
                    if (srcOrderType == (int)Enums.EStockInOrderSrcType.Purchase)
                    {
                        int srcSpecCount = 0;
                        // The purchase order's details are loaded on first use and then reused
                        // until Reset.
                        if (purchaseInSpecInfo == null)
                        {
                            getDetailByPurchaseAdapter();
                        }
                        foreach (Object row in purchaseInSpecInfo)
                        {
                            IDictionary<String, Object> item = (IDictionary<String, Object>)row;
                            int specId = (int)item["spec_id"];
                            if (specId == addSpecId)
                            {
                                srcSpecCount++;
                            }
                        }
                        if (srcSpecCount == 0)
                        {
                            Alert("禁止添加非源单据的货品", false, name);
                            if (stockinoutScanBarcodeVoice && audio != null)
                            {
                                audio.Play("f");
                            }
                            return;
                        }
                    }
                }
                List<Dictionary<string, object>> specList = new List<Dictionary<string, object>>();
                if (tr == null)
                {
                    // New goods outside the source order are refused for any source type other
                    // than other-in, purchase and JIT refund when the order has a source.
                    if (srcOrderType != (int)Enums.EStockInOrderSrcType.OtherIn
                        && srcOrderType != (int)Enums.EStockInOrderSrcType.Purchase
                        && srcOrderType != (int)Enums.EStockInOrderSrcType.JitRefund
                        && srcOrderId != 0)
                    {
                        Alert("禁止添加非源单据的货品", false, name);
                        if (stockinoutScanBarcodeVoice && audio != null)
                        {
                            audio.Play("f");
                        }
                        return;
                    }
                    if (srcOrderType == (int)Enums.EStockInOrderSrcType.OtherIn && srcOrderId != 0 && mask == 0)
                    {
                        int srcSpecCount = 0;
                        if (otherInSpecInfo == null)
                        {
                            getDetailByOtherOutAdapter();
                        }
                        foreach (Object row in otherInSpecInfo)
                        {
                            IDictionary<String, Object> item = (IDictionary<String, Object>)row;
                            int specId = (int)item["spec_id"];
                            if (specId == addSpecId)
                            {
                                srcSpecCount++;
                            }
                        }
                        if (srcSpecCount == 0)
                        {
                            Alert("禁止添加非源单据的货品", false, name);
                            if (stockinoutScanBarcodeVoice && audio != null)
                            {
                                audio.Play("f");
                            }
                            return;
                        }
                    }
                    else if (jitRefundCheckGoods && srcOrderType == (int)Enums.EStockInOrderSrcType.JitRefund
                        && srcOrderId != 0)
                    {
                        int srcSpecCount = 0;
                        if (jitRefundInSpecInfo == null)
                        {
                            getDetailByJitRefundAdapter();
                        }
                        foreach (Object row in jitRefundInSpecInfo)
                        {
                            IDictionary<String, Object> item = (IDictionary<String, Object>)row;
                            int specId = (int)item["spec_id"];
                            if (specId == addSpecId)
                            {
                                srcSpecCount++;
                            }
                        }
                        if (srcSpecCount == 0)
                        {
                            Alert("禁止添加非源单据的货品", false, name);
                            if (stockinoutScanBarcodeVoice && audio != null)
                            {
                                audio.Play("f");
                            }
                            return;
                        }
                    }
                    Row goodsSpecInfo = DB.Row("wms.stockin.Base.getStockSpecInfoAdapter", warehouseId, specIds[i]);
                    if (goodsSpecInfo != null)
                    {
                        Element temp = tmpTr.Clone();
                        // For source type 10 an empty list is bound in one go from the second
                        // adapter with the requested quantity; otherwise the template row is
                        // appended and bound. New rows get rec_id 0 plus the changed and new
                        // marks.
                        if (srcOrderType == 10) {
                            if (goodsList.RowCount() == 0)
                            {
                                goodsList.DbBind("wms.stockin.Base.getStockSpecInfoAdapter2", warehouseId, specIds[i]);
                                goodsList.ForEach(delegate (Element e) {
                                    e.SetAttr("data-is_suite", 0).SetAttr("changed", 1).SetAttr("new", 1);
                                    e.Field("num").SetValue(ModelUtils.ToGoodsNum(numArr[i]));
                                    e.Field("num2").SetValue(ModelUtils.ToGoodsNum(numArr[i]));
                                }, ":root > tr:not(.header):not(.lv_filter)");
                            }
                            else
                            {
                                goodsList.Insert(temp, goodsList.RowCount());
                                temp.Bind(goodsSpecInfo, string.Empty, "wms.stockin.Base.getStockSpecInfoAdapter").SetAttr("rec_id", 0).SetAttr("data-is_suite", 0).SetAttr("changed", 1).SetAttr("new", 1);
                            }
                        } else
                        {
                            temp.AppendTo(Q("#goods_list")).Bind(goodsSpecInfo, string.Empty, "wms.stockin.Base.getStockSpecInfoAdapter").SetAttr("rec_id", 0).SetAttr("data-is_suite", 0).SetAttr("changed", 1).SetAttr("new", 1);
                        }
                        // Strong-serial goods start at zero because each scanned serial adds one.
                        if (goodsSpecInfo["sn_type"].ToInteger() == (int)Enums.GoodsSnType.Strong)
                        {
                            temp.Field("num").SetValue(ModelUtils.ZeroNum);
                        }
                        else
                        {
                            temp.Field("num").SetValue(ModelUtils.ToGoodsNum(numArr[i]));
                        }
                        selectedTr = temp;
                        RefreshTr(temp);
                        if (defZonePosition)
                        {
                            Dictionary<string, object> dic = temp.Fields(true, "spec_id", "defect");
                            if (dic.ContainsKey("spec_id")) specList.Add(dic);
                        }
                        CalcWeight(temp);
                        checkGoodsWeight(temp);
                    }
                }
                else
                {
                    // A deleted row is revived and starts from 0; strong-serial rows gain nothing.
                    // num 4 plus 3 gives 7, a revived row gets 3.
                    bool isDeleted = tr.AttrExists("deleted");
                    tr.RemoveAttr("deleted");
                    int snType = tr.GetData("sn_type", 0);
                    Element numEle = tr.Field("num");
                    decimal updateNum = 0;
                    if (isDeleted)
                    {
                        updateNum += 0;
                    }
                    else
                    {
                        updateNum += numEle.DecimalValue;
                    }
                    if (snType == (int)Enums.GoodsSnType.Strong)
                    {
                        updateNum += 0;
                    }
                    else
                    {
                        updateNum += numArr[i];
                    }
                    numEle.SetValue(ModelUtils.ToGoodsNum(updateNum));
                    RefreshTr(tr);
                    tr.SetAttr("changed", 1).ScrollToView();
                    CalcWeight(tr);
                    refreshActualAvgWeight(tr);
                    selectedTr = tr;
                    SelectTableRow(tr);
                }
                // Default positions are requested per spec as each one is added, and only when a
                // zone is set.
                if (specList.Count > 0 && this.zoneId > 0)
                {
                    UseSomeDefeultPosition(specList);
                }
            }
            
            // The last row touched is checked and run through the full quantity update once the
            // loop ends.
            if (selectedTr != null)
            {
                listViewItemSetChecked(selectedTr);
                OnEditNumChange(selectedTr.Field("num"));
            }
            stockInPurchaseRefreshTotal();
        }

        /// <summary>
        /// Only purchase-sourced orders have a totals row.
        /// </summary>
        private void stockInPurchaseRefreshTotal()
        {
            if (srcOrderType == (int)Enums.EStockInOrderSrcType.Purchase)
            {
                RefreshTotal();
            }
        }

        /// <summary>
        /// Treats the last row as the totals row: every earlier non-deleted row is summed, and the
        /// sum is written into the last row, whose editors and per-row cells are stripped. Rows of
        /// 5 and 7 give a total of 12.
        /// </summary>
        protected void RefreshTotal()
        {
            decimal totalNum = 0;
            decimal totalNum2 = 0;
            int rowCount = 0;
            Element goodsList = Q("#goods_list");
            List<Element> trList = goodsList.Rows().ToList();
            foreach (Element tr in trList)
            {
                rowCount++;
                if (tr.AttrExists("deleted"))
                {
                    continue;
                }
                // rowCount is counted before the deleted check, so a deleted last row is skipped
                // and no total is written.
                if (rowCount == goodsList.RowCount())
                {
                    tr.Field("num").Value = ModelUtils.ToGoodsNum(totalNum);
                    tr.Field("num2").Value = ModelUtils.ToGoodsTrimNum(Math.Round(totalNum2, 2));
                    tr.Child(0).Child(0).SetValue(string.Empty);
                    if (null != tr.Field("img_url"))
                    {
                        tr.Field("img_url").Parent.Clear();
                    }
                    tr.Field("unit_id").RemoveAttr("type").RemoveAttr("delay_fill").Clear();
                    if (tr.Exists("volume"))
                    {
                        tr.Field("volume").RemoveAttr("class").SetValue(string.Empty);
                    }
                    tr.Field("actual_weight").RemoveAttr("class").SetValue(string.Empty);
                    tr.Field("actual_avg_weight").RemoveAttr("class").SetValue(string.Empty);
                    tr.Field("defect").RemoveAttr("type");
                    tr.Field("validity_days").RemoveAttr("class");
                    tr.Field("validity_type").RemoveAttr("type").RemoveAttr("delay_fill").Clear();
                    tr.Field("position_no").Parent.Child(1).Clear().RemoveAttr("type");
                    tr.Field("batch_no").Parent.Child(1).Clear().RemoveAttr("type");
                    if (null != tr.Field("production_date"))
                    {
                        tr.Field("production_date").Parent.Clear();
                    }
                    if (null != tr.Field("expire_date"))
                    {
                        tr.Field("expire_date").Parent.Clear();
                    }
                    if (null != tr.Field("remark"))
                    {
                        tr.Field("remark").Parent.Clear();
                    }
                    tr.Field("num").SetStyleAttr("text-align", "right");
                    tr.Field("num2").SetStyleAttr("text-align", "right");
                }
                else
                {
                    totalNum += tr.Field("num").DecimalValue;
                    totalNum2 += tr.Field("num2").DecimalValue;
                }
            }
        }

        /// <summary>
        /// The average is actual_weight over num, 2.5 over 2 giving 1.25; num at or below 0 shows
        /// 0, and rows missing either weight cell or with an invalid num are left alone.
        /// </summary>
        protected void refreshActualAvgWeight(Element e)
        {
            if (e == null)
            {
                return;
            }
            Element w = e.SelectParent("tr");
            if (null == w)
            {
                return;
            }
            if (w.Exists("td[field='num'][invalid]"))
            {
                return;
            }
            if (!w.Exists("td[field='actual_avg_weight']"))
            {
                return;
            }
            if (!w.Exists("td[field='actual_weight']"))
            {
                return;
            }
            decimal num = w.Field("num").DecimalValue;
            if (new decimal(0).CompareTo(num) >= 0)
            {
                w.Field("actual_avg_weight").SetValue(0);
                return;
            }
            decimal actual_weight = w.Field("actual_weight").DecimalValue;
            w.Field("actual_avg_weight").SetValue(ModelUtils.ToAmount(actual_weight / num));
        }

        protected void getDetailByOtherOutAdapter()
        {
            otherInSpecInfo = (IList)DB.Call("wms.stockin.Other.getDetailByOtherOutAdapter", srcOrderId);
        }

        protected void getDetailByPurchaseAdapter()
        {
            purchaseInSpecInfo = (IList)DB.Call("purchase.PurchaseOrder.queryOrderAllDetail", srcOrderId);
        }

        protected void getDetailByTransferAdapter()
        {
            transferInSpecInfo = (IList)DB.Call("wms.stocktransfer.Manage.queryOrderDetail", srcOrderId);
        }

        protected void getDetailByJitRefundAdapter()
        {
            jitRefundInSpecInfo = (IList)DB.Call("wms.stockin.JitRefund.getDetailByJitRefundAdapter", srcOrderId);
        }

        /// <summary>
        /// Adds a scanned pack code to the goods list; a warehouse is required, and a source order
        /// unless the type is 20 or 22.
        /// </summary>
        [Click("#btn_pack_barcode")]
        void OnClickPackBarcode()
        {
            int warehouseId = Q("#warehouse_list").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("请选择入库仓库", false, name);
                return;
            }
            if (srcOrderType != 20 && srcOrderType != 22 && srcOrderId == 0)
            {
                Alert("请选择要入库的单据", false, name);
                return;
            }
            Element barcodeEdit = Q("#edt_pack_barcode");
            string barcode = barcodeEdit.StringValue.Trim();
            if (String.IsNullOrEmpty(barcode))
            {
                Alert("箱码不能为空", false, name);
                barcodeEdit.SetState(ElementState.STATE_FOCUS);
                return;
            }
            // The input is cleared before the lookup, so every error path leaves it empty.
            barcodeEdit.SetValue(String.Empty);
            Row row;
            // For source type 2 the pack is looked up within the source order named on the header;
            // otherwise by warehouse, and only packs with status 0 are accepted.
            if (srcOrderType == 2)
            {
                int srcOrderId = Q("#stockin_order_info").GetData("src_order_id", 0).ToInteger();
                row = DB.Row("wms.GoodsPack.scanSrcOrder", 2, srcOrderId, barcode);
            }
            else
            {
                row = DB.Row("wms.GoodsPack.scan", warehouseId, barcode);
                if (row != null && row["status"].ToInteger() != 0)
                {
                    Alert("箱码不是未入库状态", false, name);
                    barcodeEdit.SetState(ElementState.STATE_FOCUS);
                    return;
                }
            }
            if (row == null)
            {
                Alert("箱码不存在", false, name);
                barcodeEdit.SetState(ElementState.STATE_FOCUS);
                return;
            }
            Object packNo = row["pack_no"];
            List<Element> list = A(string.Format("#stock_pack_list > tr:not([deleted])[data-pack_no={0}]", packNo));
            if (list.Count > 0)
            {
                Alert("该箱码已存在", false, name);
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                return;
            }
            Object specId = row["spec_id"];
            // The pack's quantity goes onto the first non-deleted row of its spec, and is refused
            // if that would pass expect_num.
            List<Element> trList = A(string.Format("#goods_list > tr:not([deleted])[data-spec_id={0}]", specId));
            if (trList.Count == 0)
            {
                Alert("该货品不存在", false, name);
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                return;
            }
            else
            {
                Element tr = trList[0];
                decimal num = tr.Field("num").Value.ToDecimal() + row["num"].ToDecimal();
                decimal expectNum = tr.Field("expect_num").Value.ToDecimal();
                if (num > expectNum) {
                    Alert("该货品数量已经大于预期数量", false, name);
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    return;
                }
                tr.Field("num").SetValue(num);

                Q("#stock_pack_list_temp > tr").Clone().AppendTo(Q("#stock_pack_list")).Bind("wms.GoodsPack.getPackByPackId", row["pack_id"]);
                OnEditNumChange(tr.Field("num"));
                tr.SetAttr("changed", "1");
            }
        }

        /// <summary>
        /// Reads and clears the barcode input before scanning; in switch mode the previous warning
        /// is cleared as well.
        /// </summary>
        [Click("#btn_barcode")]
        void OnClickBarcode()
        {
            int warehouseId = Q("#warehouse_list").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("请选择入库仓库", false, name);
                return;
            }
            if (srcOrderType != 20 && srcOrderType != 22 && srcOrderId == 0)
            {
                Alert("请选择要入库的单据", false, name);
                return;
            }

            string barcode = Q("#edt_barcode").StringValue.Trim();
            Q("#edt_barcode").SetValue(string.Empty);

            if (scanSwitchNo != null)
            {
                Q("#maxied_msg").SetValue(string.Empty);
            }
            ScanBarcode(warehouseId, barcode);

        }

        /// <summary>
        /// Turns one scanned barcode into a quantity change. Switch codes, strong-serial goods
        /// under type 10, suites and specs other than the locked one stop early; otherwise the
        /// matching row is raised or a new row is added.
        /// </summary>
        protected void ScanBarcode(int warehouseId, string barcode)
        {
            if (barcode == string.Empty)
            {
                if (stockinoutScanBarcodeVoice && audio != null)
                {
                    audio.Play("f");
                }
                return;
            }

            // Scanning the switch code unlocks the spec and, with voice on, speaks a prompt; a
            // failure to start the speech engine shows an alert.
            if (scanSwitchNo != null && scanSwitchNo.Equals(barcode))
            {
                lastScanSpecId = -1;
                if (stockinoutScanBarcodeVoice)
                {
                    try {
                        if (tts == null)
                        {
                            tts = new LorreZo.Service.TTS();
                        }
                        tts.Speak("切换单品");
                    }
                    catch
                    {
                        Alert("TTS引擎加载失败\n请检查或安装“微软TTS语音引擎”后重新配置声音播报", false, name);
                    }
                }
                return;
            }

            //是否进行首命中，采购单扫描关闭首命中
            bool isFirstScan = true;
            // For source type 10 the lookup runs without first-match.
            if (srcOrderType == 10)
            {
                isFirstScan = false;
            }
            GoodsBriefInfo info = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode, isFirstScan);
            if (info == null)
            {
                Alert("没找到该条码对应的货品", false, name);
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                if (stockinoutScanBarcodeVoice && audio != null)
                {
                    audio.Play("f");
                }
                return;
            }
            // Without first-match, a strong-serial barcode only marks and checks that spec's row;
            // quantities change only when serials are scanned.
            if (!isFirstScan && info.SnType == GoodsSnType.STRONG)
            {
                Q("#goods_list").ForEach(element => element.SetAttr("status", String.Empty)
                    , "tr:not(.header):not(.lv_filter)");
                Element el = Q(string.Format("#goods_list>tr[data-spec_id={0}]", info.TargetId));
                if (el != null)
                {
                    el.SetAttr("status", "checked");
                    listViewItemSetChecked(el);
                }
                return;
            }
            if (info.IsSuite)
            {
                Alert("暂不支持组合装", false, name);
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                if (stockinoutScanBarcodeVoice && audio != null)
                {
                    audio.Play("f");
                }
                return;
            }
            int specId = info.TargetId;
            // In switch mode the first scan locks the spec, and any other spec is refused until
            // the switch code is scanned.
            if (scanSwitchNo != null)
            {
                if (lastScanSpecId == -1)
                {
                    lastScanSpecId = specId;
                } else if (!lastScanSpecId.Equals(specId))
                {
                    if (stockinoutScanBarcodeVoice && audio != null)
                    {
                        audio.Play("f");
                    }
                    Q("#maxied_msg").SetValue("货品与上次扫描不同，请先扫描切换条码");
                    return;
                }
            }
            int targetNum = info.TargetNum;
            Element tr = null;
            // One non-deleted row is used directly; several require exactly one of them to be
            // checked; none falls back to the first deleted row, which is revived below.
            List<Element> specRows = FindAll(string.Format("#goods_list>tr:not([deleted])[data-spec_id={0}]", specId));
            if (specRows.Count == 1)
            {
                tr = specRows[0];
            }
            else if (specRows.Count > 1)
            {
                specRows = specRows.FindAll(delegate (Element e) {
                    return e.GetState(ElementState.STATE_CHECKED);
                });
                if (specRows.Count == 0)
                {
                    Alert("该货品在页面中存在多条，请选中要添加数量的行", false, name);
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    if (stockinoutScanBarcodeVoice && audio != null)
                    {
                        audio.Play("f");
                    }
                    return;
                }
                else if (specRows.Count > 1)
                {
                    Alert("请不要同时选中多行货品", false, name);
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    if (stockinoutScanBarcodeVoice && audio != null)
                    {
                        audio.Play("f");
                    }
                    return;
                }
                tr = specRows[0];
            }
            else if (specRows.Count == 0)
            {
                specRows = FindAll(string.Format("#goods_list>tr[deleted][data-spec_id={0}]", specId));
                if (specRows.Count >= 1)
                {
                    tr = specRows[0];
                }
            }
            if (tr == null)
            {
                // A spec with no row can be added only for transfer, other-in, type 22, purchase
                // and JIT refund orders, and then only if the matching source check passes.
                if (srcOrderType != (int)Enums.EStockInOrderSrcType.Transfer
                    && srcOrderType != (int)Enums.EStockInOrderSrcType.OtherIn
                    && srcOrderType != 22
                    && srcOrderType != (int)Enums.EStockInOrderSrcType.Purchase
                    && srcOrderType != (int)Enums.EStockInOrderSrcType.JitRefund)
                {
                    Alert("禁止添加非源单据的货品", false, name);
                    if (stockinoutScanBarcodeVoice && audio != null)
                    {
                        audio.Play("f");
                    }
                    return;
                }

                if (purchaseCheckGoods || purchaseOrderStrongControll)
                {
                    if (srcOrderType == (int)Enums.EStockInOrderSrcType.Purchase)
                    {
                        int srcSpecCount = 0;
                        if (purchaseInSpecInfo == null)
                        {
                            getDetailByPurchaseAdapter();
                        }
                        foreach (Object row in purchaseInSpecInfo)
                        {
                            IDictionary<String, Object> item = (IDictionary<String, Object>)row;
                            int tempSpecId = (int)item["spec_id"];
                            if (tempSpecId == specId)
                            {
                                srcSpecCount++;
                            }
                        }
                        if (srcSpecCount == 0)
                        {
                            Alert("禁止添加非源单据的货品", false, name);
                            if (stockinoutScanBarcodeVoice && audio != null)
                            {
                                audio.Play("f");
                            }
                            return;
                        }
                    }
                }
                if (srcOrderType == 20 && srcOrderId != 0 && mask == 0)
                {
                    int srcSpecCount = 0;
                    if (otherInSpecInfo == null)
                    {
                        getDetailByOtherOutAdapter();
                    }
                    foreach (Object row in otherInSpecInfo)
                    {
                        IDictionary<String, Object> item = (IDictionary<String, Object>)row;
                        int tempSpecId = (int)item["spec_id"];
                        if (tempSpecId == specId)
                        {
                            srcSpecCount++;
                        }
                    }
                    if (srcSpecCount == 0)
                    {
                        Alert("禁止添加非源单据的货品", false, name);
                        if (stockinoutScanBarcodeVoice && audio != null)
                        {
                            audio.Play("f");
                        }
                        return;
                    }
                }
                if (srcOrderType == 2 && srcOrderId != 0)
                {
                    int srcSpecCount = 0;
                    if (transferInSpecInfo == null)
                    {
                        getDetailByTransferAdapter();
                    }
                    foreach (Object row in transferInSpecInfo)
                    {
                        IDictionary<String, Object> item = (IDictionary<String, Object>)row;
                        int tempSpecId = (int)item["spec_id"];
                        if (tempSpecId == specId)
                        {
                            srcSpecCount++;
                        }
                    }
                    if (srcSpecCount == 0)
                    {
                        Alert("禁止添加非源单据的货品", false, name);
                        if (stockinoutScanBarcodeVoice && audio != null)
                        {
                            audio.Play("f");
                        }
                        return;
                    }
                }
                if (jitRefundCheckGoods && srcOrderType == (int)Enums.EStockInOrderSrcType.JitRefund
                    && srcOrderId != 0)
                {
                    int srcSpecCount = 0;
                    if (jitRefundInSpecInfo == null)
                    {
                        getDetailByJitRefundAdapter();
                    }
                    foreach (Object row in jitRefundInSpecInfo)
                    {
                        IDictionary<String, Object> item = (IDictionary<String, Object>)row;
                        int tempSpecId = (int)item["spec_id"];
                        if (tempSpecId == specId)
                        {
                            srcSpecCount++;
                        }
                    }
                    if (srcSpecCount == 0)
                    {
                        Alert("禁止添加非源单据的货品", false, name);
                        if (stockinoutScanBarcodeVoice && audio != null)
                        {
                            audio.Play("f");
                        }
                        return;
                    }
                }
                // Purchase orders take the new row's data from the purchase order itself; other
                // types read it from stock by warehouse.
                Row goodsSpec = null;
                if (srcOrderType == (int)Enums.EStockInOrderSrcType.Purchase)
                {
                    goodsSpec = DB.Row("wms.stockin.Purchase.getSpecForNewOrderAdapter", srcOrderId, warehouseId, specId);
                }
                else
                {
                    goodsSpec = DB.Row("wms.stockin.Base.getStockSpecInfoAdapter", warehouseId, specId);
                }
                // A barcode whose targetNum is not 1 presets the new row's num to that amount.
                if (targetNum != 1 && goodsSpec != null)
                {
                    goodsSpec["num"] = targetNum;
                }
                if (goodsSpec != null)
                {
                    Element temp = Q("#goods_list_temp > tr").Clone();
                    if (srcOrderType == 10)
                    {
                        Element goodsList = Q("#goods_list");
                        if (goodsList.RowCount() == 0)
                        {
                            goodsList.DbBind("wms.stockin.Base.getStockSpecInfoAdapter", warehouseId, specId);
                            goodsList.ForEach(delegate (Element element) {
                                RefreshTr(element);
                                element.SetState(ElementState.STATE_CHECKED);
                            }, ":root > tr:not(.header):not(.lv_filter)");
                        } else
                        {
                            Q("#goods_list").Insert(temp, Q("#goods_list").RowCount());
                            temp.Bind(goodsSpec, string.Empty, "wms.stockin.Base.getStockSpecInfoAdapter").SetAttr("rec_id", 0).SetAttr("data-is_suite", 0).SetAttr("changed", 1).SetAttr("new", 1);
                            RefreshTr(temp);
                            SelectTableRow(temp);
                        }
                    }
                    else
                    {
                        temp.AppendTo(Q("#goods_list")).Bind(goodsSpec, string.Empty, "wms.stockin.Base.getStockSpecInfoAdapter").SetAttr("changed", 1).SetAttr("new", 1);
                        RefreshTr(temp);
                        SelectTableRow(temp);
                    }
                    if (stockinoutScanBarcodeVoice && audio != null)
                    {
                        audio.Play("s");
                    }
                    // The new row gets a default position only when defZonePosition is on and a
                    // zone is set.
                    if (defZonePosition && this.zoneId > 0)
                    {
                        List<Dictionary<string, object>> specList = new List<Dictionary<string, object>>();
                        Dictionary<string, object> dic = temp.Fields(true, "spec_id", "defect");
                        specList.Add(dic);
                        if (dic.ContainsKey("spec_id")) UseSomeDefeultPosition(specList);
                    }
                    OnEditNumChange(temp.Field("num"));
                    checkGoodsWeight(temp);
                }
                else
                {
                    if (stockinoutScanBarcodeVoice && audio != null)
                    {
                        audio.Play("f");
                    }
                }
                listViewItemSetChecked(tr);
                CalcWeight(Q(string.Format("#goods_list > tr[data-spec_id={0}]", specId)));
            }
            else
            {
                // An existing row gains targetNum unless it is strong-serial; a deleted row is
                // revived from 0. num 4 with targetNum 6 becomes 10.
                bool isDeleted = tr.AttrExists("deleted");
                tr.RemoveAttr("deleted");
                int snType = tr.GetData("sn_type", 0);
                Element numEle = tr.Field("num");
                decimal updateNum = 0;
                if (isDeleted)
                {
                    updateNum += 0;
                } 
                else
                {
                    updateNum += numEle.DecimalValue;
                }
                if (snType == (int)Enums.GoodsSnType.Strong)
                {
                    updateNum += 0;
                }
                else
                {
                    updateNum += targetNum;
                }
                numEle.SetValue(ModelUtils.ToGoodsNum(updateNum));
                RefreshTr(tr);
                if (stockinoutScanBarcodeVoice && audio != null)
                {
                    audio.Play("s");
                }
                listViewItemSetChecked(tr);
                tr.SetAttr("changed", 1).ScrollToView();
                CalcWeight(tr);
                OnEditNumChange(tr.Field("num"));
            }
            if (srcOrderType == (int)Enums.EStockInOrderSrcType.Purchase)
            {
                stockInPurchaseRefreshTotal();
            }
        }

        /// <summary>
        /// Like SelectTableRow but checks for a null row and table and does not scroll.
        /// </summary>
        protected void listViewItemSetChecked(Element tr)
        {
            if (tr != null)
            {
                Element table = tr.SelectParent("table");
                if (table != null)
                {
                    table.UnselectAll();
                    tr.SetState(ElementState.STATE_CHECKED);
                }
            }
        }

        /// <summary>
        /// Recomputes num2 and the aux-based volume from num; rows whose base unit name is 无 lose
        /// the unit selector and get ratio 1.00, and a ratio of 0 is treated as 1.
        /// </summary>
        protected void RefreshTr(Element tr)
        {
            if (tr.Exists("td[field='num'][invalid],td[field='num2'][invalid]"))
            {
                return;
            }
            string baseName = tr.Field("base_unit_name").StringValue;
            if (baseName == "无")
            {
                tr.Field("unit_id").SetState(ElementState.STATE_DISABLED);
                tr.Field("unit_ratio").SetValue("1.00");
            }
            decimal num = tr.Field("num").DecimalValue;
            decimal ro = tr.Field("unit_ratio").DecimalValue;
            if (ro.Equals(0M))
            {
                ro = 1;
            }
            decimal num2 = num / ro;
            tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(num2));
            if (tr.Field("aux_volume") != null)
            {
                tr.Field("volume").SetValue(ModelUtils.ToAmount(tr.Field("aux_volume").DecimalValue * num / ro));
            }
        }

        /// <summary>
        /// Binds one scanned serial number to a goods row. The row comes from the serial's own
        /// spec, the intercept rule or the user's selection, and receives one more unit and the
        /// serial's weight.
        /// </summary>
        [Click("#btn_serial")]
        protected void OnScanSerial()
        {
            int warehouseId = Q("#warehouse_list").IntegerValue;
            if (warehouseId <= 0)
            {
                Alert("请选择入库仓库", false, name);
                return;
            }
            Element serialNumberEdit = Q("#serial_number");
            string serialNumber = serialNumberEdit.StringValue.Trim();
            if (string.IsNullOrEmpty(serialNumber))
            {
                Alert("序列号编码不能为空", false, name);
                serialNumberEdit.SetState(ElementState.STATE_FOCUS);
                return;
            }
          
            if (serialLimit)
            {
                // Length limits include both ends: with limits 8 to 12, a 13-character serial is
                // refused and the input cleared.
                if (serialNumber.Length < serialLimitBegin || serialNumber.Length > serialLimitEnd)
                {
                    Alert("序列号长度不满足系统设置区间范围", false, name);
                    serialNumberEdit.SetValue(String.Empty).SetState(ElementState.STATE_FOCUS);
                    return;
                }
            }
            serialNumberEdit.SetValue(String.Empty);

            bool saveOrder = false;
            // Any non-deleted row outside the footer with no saved id forces a save first, so the
            // target row has an id for insertSnDetail.
            Q("#goods_list").ForEach(delegate (Element element) {
                //父标签为tfoot的行跳过
                if (element.Parent.Test("tfoot")) return;
                if (element.RecId() <= 0)
                {
                    saveOrder = true;
                    return;
                }
            }, "tr:not([deleted]):not(.header):not(.lv_filter)");
            Element trSelected = Q("#goods_list>tr:checked");
            if (trSelected == null)
            {
                Alert("请选择需要绑定的货品", false, name);
                serialNumberEdit.SetState(ElementState.STATE_FOCUS);
                return;
            }
            if (saveOrder && !OrderSave(false, false))
            {
                serialNumberEdit.SetState(ElementState.STATE_FOCUS);
                return;
            }
            Element goodsEle = null;
            IDictionary<String, Object> row = (IDictionary<String, Object>)DB.Call("wms.stockin.Base.getSN", serialNumber);
            // An unknown serial either locates its goods through the intercept rule or falls back
            // to the selected row's spec; either way the target is the checked row.
            if (row == null)
            {
                if (isStrongSNInterceptRule)
                {
                    //强序列号拦截：定位序列号对应的货品并选中
                    IDictionary<String, Object> interceptRow = (IDictionary<String, Object>)DB.Call("wms.stockin.Base.getInterceptStrongSNInfo", serialNumber);
                    Q("#goods_list").ForEach(element => element.SetAttr("status", String.Empty)
                        , "tr:not(.header):not(.lv_filter)");
                    int interceptSpecId = interceptRow["spec_id"].ToInteger();
                    Element el = Q(string.Format("#goods_list>tr[data-spec_id={0}]", interceptSpecId));
                    if (el != null)
                    {
                        el.SetAttr("status", "checked");
                        listViewItemSetChecked(el);
                    }
                    else
                    {
                        Alert("当前入库单无扫描的货品", false, name);
                        return;
                    }
                }
                else
                {
                    int selectedSpecId = trSelected.GetData("spec_id", 0);
                    Element el = Q(string.Format("#goods_list>tr[data-spec_id={0}]", selectedSpecId));
                    if (el != null)
                    {
                        el.SetAttr("status", "checked");
                        listViewItemSetChecked(el);
                    }
                }
                goodsEle = Q("#goods_list>tr:checked");
            }
            else
            {
                int specId = row["spec_id"].ToInteger();
                if (specId != 0)
                {
                    // A known serial resolves its row like a barcode: one row, else the one
                    // checked row among several, else the first deleted row, revived.
                    List<Element> goodsList = FindAll(string.Format("#goods_list>tr:not([deleted])[data-spec_id={0}]", specId));
                    if (goodsList.Count == 1)
                    {
                        goodsEle = goodsList[0];
                    }
                    else if (goodsList.Count > 1)
                    {
                        goodsList = goodsList.FindAll(delegate (Element e) {
                            return e.GetState(ElementState.STATE_CHECKED);
                        });
                        if (goodsList.Count == 0)
                        {
                            Alert("该货品在页面中存在多条，请选中要添加数量的行", false, name);
                            Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                            if (stockinoutScanBarcodeVoice && audio != null)
                            {
                                audio.Play("f");
                            }
                            return;
                        }
                        else if (goodsList.Count > 1)
                        {
                            Alert("请不要同时选中多行货品", false, name);
                            Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                            if (stockinoutScanBarcodeVoice && audio != null)
                            {
                                audio.Play("f");
                            }
                            return;
                        }
                        goodsEle = goodsList[0];
                    }
                    else if (goodsList.Count == 0)
                    {
                        goodsList = FindAll(string.Format("#goods_list>tr[deleted][data-spec_id={0}]", specId));
                        if (goodsList.Count >= 1)
                        {
                            goodsEle = goodsList[0];
                            goodsEle.RemoveAttr("deleted");
                        }
                    }
                }
                else
                {
                    //序列号查询不到货品
                    List<Element> goodsList = Q("#goods_list").SelectedRows();
                    if (goodsList.Count == 1)
                    {
                        goodsEle = goodsList[0];
                    }
                    if (goodsList.Count > 1)
                    {
                        Alert("请不要同时选中多行货品", false, name);
                        Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                        if (stockinoutScanBarcodeVoice && audio != null)
                        {
                            audio.Play("f");
                        }
                        return;
                    }
                }
            }
            
            if (goodsEle == null)
            {
                Alert("请选择对应货品", false, name);
                serialNumberEdit.SetState(ElementState.STATE_FOCUS);
                return;
            }
            // A row with an invalid quantity gets nothing, and no message is shown.
            if (goodsEle.Exists("td[field='num'][invalid]")) return;

            int recId = goodsEle.RecId();
            if (recId <= 0)
            {
                Alert("货品不存在", false, name);
                serialNumberEdit.SetState(ElementState.STATE_FOCUS);
                return;
            }
            // A database error from the insert is shown and stops the scan before any quantity
            // changes.
            try
            {
                insertSnDetail(recId, serialNumber);
            }
            catch (DbException ex)
            {
                ShowException(ex);
                serialNumberEdit.SetState(ElementState.STATE_FOCUS);
                return;
            }

            Q("#stockin_sn_list").DbPageBind("wms.stockin.Base.getSNDetail", recId, string.Empty);
            // One serial adds one unit: num 4 becomes 5 and num2 becomes 5 over unit_ratio.
            decimal num = goodsEle.Field("num").DecimalValue + 1;
            goodsEle.Field("num").SetValue(ModelUtils.ToGoodsNum(num));
            goodsEle.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(num / goodsEle.Field("unit_ratio").DecimalValue));
            if (goodsEle.Field("aux_volume") != null)
            {
                goodsEle.Field("volume").SetValue(ModelUtils.ToAmount(goodsEle.Field("aux_volume").DecimalValue * num / goodsEle.Field("unit_ratio").DecimalValue));
            }
            goodsEle.SetAttr("changed", "1");
            OnEditNumChange(goodsEle.Field("num"));

            checkSnListWeight(goodsEle);
            calcStrongSnActualWeight(goodsEle, row);
            refeshActualWeight(goodsEle);
            listViewItemSetChecked(goodsEle);
        }

        /// <summary>
        /// Adds a scanned serial's recorded weight to the totals. It runs when weight management is
        /// on, the row is strong-serial or the row's mask has the weight bits; any one is enough.
        /// </summary>
        protected void calcStrongSnActualWeight(Element selectTr, IDictionary<string, Object> row)
        {
            if (selectTr == null)
            {
                return;
            }
            if (selectTr.Exists("td[field='num'][invalid]"))
            {
                return;
            }
            int currentWmsMasks = selectTr.GetData("wms_process_mask", 0).ToInteger();
            if (!openActualWeightMange && selectTr.GetData("sn_type", 0) != (int)Enums.GoodsSnType.Strong
                && (currentWmsMasks & (int)Enums.StockInOutProcessWmsMask.OPEN_WEIGHT_MANAGE) != (int)Enums.StockInOutProcessWmsMask.OPEN_WEIGHT_MANAGE)
            {
                return;
            }
            if (row == null || row.Count <= 0)
            {
                return;
            }
            decimal weight = row["weight"].ToDecimal(0);
            if (weight <= 0)
            {
                return;
            }
            if (srcOrderType == (int)Enums.EStockInOrderSrcType.Transfer)
            {
                calcTransferStrongSnActualWeight(selectTr, row);
                return;
            }
            int specId = row["spec_id"].ToInteger();
            int recId = row["rec_id"].ToInteger();
            // The serial row is found by the id in the scan result; its id becomes the key in
            // actualSNWeightMap, and Dictionary.Add throws if that id was already recorded.
            Element snTr = Q(string.Format("#stockin_sn_list > [data-sn_id={0}]", recId));
            if (snTr == null)
            {
                return;
            }
           
            if (!actualWeightMap.ContainsKey(specId))
            {
                actualWeightMap[specId] = 0;
            }
            decimal totalWeight = actualWeightMap[specId];
            totalWeight += weight;
            actualWeightMap[specId] = totalWeight;
            actualSNWeightMap.Add(snTr.RecId(), weight);
            if (selectTr.Exists("td[field='actual_weight']"))
            {
                selectTr.Field("actual_weight").SetValue(totalWeight);
            }
            if (selectTr.Exists("td[field='actual_avg_weight']"))
            {
                decimal num = selectTr.Field("num").IntegerValue;
                selectTr.Field("actual_avg_weight").SetValue(ModelUtils.ToAmount(totalWeight / num));
            }
        }

        /// <summary>
        /// Transfer variant: the weight is added to the total held for the goods row's own id
        /// rather than to the spec total.
        /// </summary>
        private void calcTransferStrongSnActualWeight(Element selectTr, IDictionary<string, Object> row)
        {
            int specId = row["spec_id"].ToInteger();
            int recId = row["rec_id"].ToInteger();
            Element snTr = Q(string.Format("#stockin_sn_list > [data-sn_id={0}]", recId));
            if (snTr == null)
            {
                return;
            }
            decimal weight = row["weight"].ToDecimal(0);
            int key = selectTr.RecId();
            if (!transferActualWeightCache.ContainsKey(key))
            {
                transferActualWeightCache[key] = 0;
            }
            decimal totalWeight = transferActualWeightCache[key];
            totalWeight += weight;
            transferActualWeightCache[key] = totalWeight;
            actualSNWeightMap.Add(snTr.RecId(), weight);
            if (selectTr.Exists("td[field='actual_weight']"))
            {
                selectTr.Field("actual_weight").SetValue(totalWeight);
            }
            if (selectTr.Exists("td[field='actual_avg_weight']"))
            {
                decimal num = selectTr.Field("num").IntegerValue;
                selectTr.Field("actual_avg_weight").SetValue(ModelUtils.ToAmount(totalWeight / num));
            }
        }


       
        /// <summary>
        /// Marks a row is_more when num passes a non-zero expect_num; expect_num 10 with num 12
        /// marks it and, when isAlert is set, plays the failure sound and alerts once.
        /// </summary>
        protected virtual void checkStockinNum(Element tr, bool isAlert, bool isUpdate)
        {
            decimal num = tr.Field("num").DecimalValue;
            decimal expectNum = tr.Field("expect_num").DecimalValue;
            if (expectNum == 0 || num <= expectNum)
            {
                tr.RemoveAttr("is_more", isUpdate);
                return;
            }
            tr.SetAttr("is_more", isUpdate);
            if (isAlert && !nowAlert)
            {
                nowAlert = true;
                if (stockinoutScanBarcodeVoice && audio != null)
                {
                    audio.Play("f");
                }
                Alert("入库数量超出预期数量，请确认", false, name);
                nowAlert = false;
            }
        }

        /// <summary>
        /// A new warehouse is refused while the serial list holds more than one child; otherwise it
        /// is stored per source type and the derived window reacts through OnChangeWarehouse.
        /// </summary>
        [SelectChanged("#warehouse_list")]
        void OnSelecWarehouse(Element e)
        {
            if (haveSN && Q("#stockin_sn_list").ChildrenCount > 1)
            {
                Alert("更换仓库,请先删除已经录入的序列号", false, name);
                return;
            }
            this.warehouseId = e.IntegerValue;
            OnChangeWarehouse();
            LDB.Cfg["stockout_warehouse_" + srcOrderType] = this.warehouseId;
            OnUpdateGoodsCount();
        }

        /// <summary>
        /// Generates a batch of serials for the checked strong-serial row; the count must be from 1
        /// to 99.
        /// </summary>
        [Click("#btn_multi_sn")]
        protected void OnClickMultiSn()
        {
            int warehouseId = Q("#warehouse_list").IntegerValue;
            if (warehouseId <= 0)
            {
                Alert("请选择入库仓库", false, name);
                return;
            }
            Element selectTr = Q("#goods_list>tr:checked");
            if (selectTr == null)
            {
                Alert("请选择对应货品", false, name);
                return;
            }
            if (selectTr.GetData("sn_type", 0) != (int)Enums.GoodsSnType.Strong)
            {
                Alert("所选货品没有启用强序列号管理", false, name);
                return;
            }
            int num = Q("#edt_sn_num").IntegerValue;
            if (num < 1)
            {
                Alert("生成数量不能小于1", false, name);
                return;
            }
            if (num >= 100)
            {
                Alert("不建议序列号生成数量大于100,请手动修改!", false, name);
                return;
            }
            int recId = selectTr.RecId();
            // A new order or unsaved row is saved first; because OrderSave runs LoadStockinOrder,
            // the row is looked up again by its index to get its saved id.
            if (stockinId <= 0 || recId <= 0)
            {
                if (!OrderSave(false, false))
                {
                    return;
                }
                int index = selectTr.Index;
                ForEach(delegate (Element element)
                {
                    if (element.Index == index)
                    {
                        selectTr = element;
                    }
                }, "#goods_list > tr");
                recId = selectTr.RecId();
            }
            Element stockinSnList = Q("#stockin_sn_list");
            stockinSnList.DbPageBind("wms.stockin.Base.createSNDetailBatch", recId, num);

            decimal addNum = selectTr.Field("num").DecimalValue + num;
            selectTr.Field("num").SetValue(ModelUtils.ToGoodsNum(addNum));
            selectTr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(addNum / selectTr.Field("unit_ratio").DecimalValue));
            if (selectTr.Field("aux_volume") != null)
            {
                selectTr.Field("volume").SetValue(ModelUtils.ToAmount(selectTr.Field("aux_volume").DecimalValue * addNum / selectTr.Field("unit_ratio").DecimalValue));
            }
            selectTr.SetAttr("changed", "1");
            OnEditNumChange(selectTr.Field("num"));
            selectTr.SetState(ElementState.STATE_CHECKED);
            OnSerialQuery();
            checkSnListWeight(selectTr);
        }

        /// <summary>
        /// Sends the properties of changed serial rows in one call, clears their changed marks, and
        /// reloads the list; nothing happens when no row is marked.
        /// </summary>
        [Click("#btn_save_sn")]
        protected void OnClickSaveSNInfo()
        {
            List<Dictionary<string, object>> saveList = Q("#stockin_sn_list").Fields("tr[changed]:not([deleted]):not(.header):not(.lv_filter)"
                , "rec_id"
                , "sn"
                , "second_sn"
                , "prop1"
                , "prop2"
                , "prop3"
                , "prop4"
                , "custom_price1"
                , "custom_price2");
            if (saveList.Count <= 0)
            {
                return;
            }
            DB.Call("wms.GoodsSN.updateSNPropInfo", saveList);
            ForEach(delegate (Element element) { 
                element.RemoveAttr("changed"); 
            }, "#stockin_sn_list > tr[changed]:not(.header):not(.lv_filter):not([deleted])");
            OnSerialQuery();
        }

        /// <summary>
        /// Sets the editability of the weight cells in the serial list: read-only views lock them,
        /// and strong-serial goods under weight management enable them only when the goods row has
        /// the weight bits.
        /// </summary>
        protected void checkSnListWeight(Element selectTr)
        {
            if (selectTr == null)
            {
                return;
            }
            if (args != null && args.IsReadonly)
            {
                ForEach(delegate (Element o) { o.SetState(ElementState.STATE_READONLY); }, "#stockin_sn_list td[field='weight']");
                return;
            }
            int currentWmsMasks = selectTr.GetData("wms_process_mask", 0).ToInteger();
            if (openActualWeightMange && selectTr.GetData("sn_type", 0) == (int)Enums.GoodsSnType.Strong 
                && (currentWmsMasks & (int)Enums.StockInOutProcessWmsMask.OPEN_WEIGHT_MANAGE) != (int)Enums.StockInOutProcessWmsMask.OPEN_WEIGHT_MANAGE)
            {
                ForEach(delegate (Element o) { o.SetState(ElementState.STATE_DISABLED); }, "#stockin_sn_list td[field='weight']");
                return;
            }
            if (openActualWeightMange && selectTr.GetData("sn_type", 0) == (int)Enums.GoodsSnType.Strong
                && (currentWmsMasks & (int)Enums.StockInOutProcessWmsMask.OPEN_WEIGHT_MANAGE) == (int)Enums.StockInOutProcessWmsMask.OPEN_WEIGHT_MANAGE)
            {
                ForEach(delegate (Element o) { o.SetState(0, ElementState.STATE_DISABLED); }, "#stockin_sn_list td[field='weight']");
            }
        }

        /// <summary>
        /// Imports serials into a saved order: it saves first, shows a dictionary result as an
        /// error, then reloads the order and rebuilds the totals and weight caches.
        /// </summary>
        [Click("[import_code='stockin_sn'] button")]
        protected void OnImportSn(Element btn)
        {
            if (!OrderSave(false, false))
            {
                return;
            }
            object r = Q("[import_code=stockin_sn]").Import(stockinId);
            if (r is Dictionary<string, object>)
            {
                ShowException(r);
            }
            LoadStockinOrder(stockinId);
            Q("#stockin_sn_list").ListViewClear();
            ForEach(delegate (Element o) { checkSnListWeight(o); }, "#stockin_sn_list>tr:not([deleted]):not(.header):not(.lv_filter)");
            stockInPurchaseRefreshTotal();
            CalcWeight(null);
            InitActualWeight(stockinId, false);
            refreshStockinDetailActualWeight();
        }

        protected abstract void LoadStockinOrder(int stockinId);

        /// <summary>
        /// Rows already saved or tied to a source detail are soft-deleted and unchecked, so
        /// OrderSave can send their ids for deletion; new rows are removed from the grid outright.
        /// </summary>
        [DblClickTR("#goods_list")]
        [Click("#btn_delete")]
        void OnClickDelete()
        {
            Element goodsList = Q("#goods_list");
            if (args != null && orderStatus > 20)
            {
                return;
            }
            if (goodsList.NoneSelectedRow())
            {
                Alert("请选择要删除的记录", false, name);
                return;
            }
            if (!Confirm("确定从列表中删除?", name))
            {
                return;
            }
            goodsList.ForEach(delegate (Element element) {
                if (element.RecId() != 0 || element.GetData("src_order_detail_id", 0) != 0)
                {
                    element.SetAttr("deleted", string.Empty, false).SetState(0, ElementState.STATE_CHECKED);//做软删除
                }
                else
                {
                    element.SetAttr("delayDeleted", 1, false);
                }

                // The spec's weight total is dropped for every deleted row, including other rows
                // of the same spec still in the list.
                actualWeightMap.Remove(element.GetData("spec_id", 0).ToInteger());
            }, "tr:not(.header):not(.lv_filter):checked");
            Q("#goods_list").A(":root>tr[delayDeleted]").ForEach(delegate (Element o)
            {
                o.Destroy(false);
            });
            goodsList.Update(true).Xcall("fix_seq");
            if (Exists("#stockin_sn_list"))
            {
                Q("#stockin_sn_list").ListViewClear();
            }
            OnUpdateGoodsCount();
            stockInPurchaseRefreshTotal();
            CalcWeight(null);
        }

        /// <summary>
        /// Copying a row is allowed only when duplicate goods are on and weight management is off;
        /// the copy goes below the original as an unsaved row with zero quantities and weights.
        /// </summary>
        [Command("#mnu_copy")]
        protected void OnCopyAddSpec()
        {
            if (!allowSameGoods || openActualWeightMange)
            {
                Alert("同一货品不允许多行", false, name);
                return;
            }
            Element tr = Q("#goods_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择复制的货品", false, name);
                return;
            }
            Element tmpTr = tr.Clone();
            Q("#goods_list").Insert(tmpTr, tr.Index + 1);
            tmpTr.SetAttr("rec_id", 0).SetAttr("changed", 1);
            tmpTr.Field("num").SetValue(ModelUtils.ToGoodsNum(0));
            tmpTr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(0));
            tmpTr.Field("unit_id").SetValue(tr.Field("unit_id").IntegerValue);
            tmpTr.Field("actual_avg_weight").SetValue(ModelUtils.ToGoodsNum(0));
            tmpTr.Field("actual_weight").SetValue(ModelUtils.ToGoodsNum(0));
            if (tmpTr.Field("aux_volume") != null)
            {
                tmpTr.Field("volume").SetValue(ModelUtils.ToAmount(0));
            }
            SelectTableRow(tmpTr);
            OnEditNumChange(tmpTr.Field("num"));
        }

        /// <summary>
        /// A defective row gets a red background on its defect cell.
        /// </summary>
        [ButtonStateChanged("widget[field='defect']")]
        protected void ChangeAvaliableNum(Element e)
        {
            bool defect = e.BoolValue;
            e.SelectParent("td").SetStyleAttr("background", defect ? "#ff0000" : "none");
        }

        /// <summary>
        /// Returns the screen to an empty new order: it clears the grids, header fields and totals,
        /// reloads the zones, and resets the order and source ids, the mask, the source caches, the
        /// switch lock and the weight maps.
        /// </summary>
        [Click("#btn_reset")]
        protected void Reset()
        {
            srcReset();
            Q("#goods_list").ListViewClear();
            Q("#stockin_order_info").Field("remark").SetValue(string.Empty);
            Q("#stockin_order_info").Field("logistics_no").SetValue(string.Empty);
            Q("#stockin_flag").SetValue(0);
            if (Q("#stockin_order_info").Exists("[field='stockin_no']"))
            {
                Q("#stockin_order_info").Field("stockin_no").SetValue(string.Empty);
            }
            if (Exists("#stockin_sn_list"))
            {
                Q("#stockin_sn_list").ListViewClear();
            }
            if (Q("#stockin_order_info").Exists("[field='src_order_no']"))
            {
                Q("#stockin_order_info").Field("src_order_no").SetValue(string.Empty);
            }
            Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(0));
            if (Exists("#btn_select_order"))
            {
                Q("#btn_select_order").SetState(0, ElementState.STATE_DISABLED);
            }
            if (Exists("#estimated_weight"))
            {
                Q("#estimated_weight").SetValue(0M);
            }
            if (Exists("#stock_pack_list"))
            {
                Q("#stock_pack_list").ListViewClear();
            }
            refZone(this.warehouseId);
            stockinId = 0;
            srcOrderId = 0;
            mask = 0;
            otherInSpecInfo = null;
            purchaseInSpecInfo = null;
            transferInSpecInfo = null;
            if (scanSwitchNo != null)
            {
                lastScanSpecId = -1;
                Q("#maxied_msg").SetValue(string.Empty);
            }
            actualWeightMap.Clear();
            actualSNWeightMap.Clear();
        }

        /// <summary>
        /// 入库前的检查项
        /// </summary>
        /// <returns></returns>
        protected bool OrderCheck(bool bSubmit)
        {
            if (srcOrderType != 22 && srcOrderType != 20 && srcOrderId == 0)
            {
                Alert("请选择业务单", false, name);
                return false;
            }

            int warehouseId = Q("#warehouse_list").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("请选择入库仓库", false, name);
                return false;
            }

            int count = 0;
            bool isToOldPurchase = DB.Cfg.Get("purchase_return_stockin_to_old_purchase", false);
            bool isCheckNum = DB.Cfg.Get("stockin_purchase_check_num", false);
            ForEach(delegate (Element e)
            {
                if (e.Exists("td[field='num'][invalid],td[field='num2'][invalid]"))
                {
                    throw new Htmlayout.AlertException("入库货品相关数据录入不是有效数字");
                }
                // Transfer and stock-out orders may not receive more than expected, and purchase
                // orders may not either when both purchase settings are on.
                if (srcOrderType == (int)Enums.EStockInOrderSrcType.Transfer || srcOrderType == (int)Enums.EStockInOrderSrcType.StockOut)
                {
                    if (e.Attr("deleted") == null
                        && e.Field("expect_num").DecimalValue < e.Field("num").DecimalValue)
                    {
                        e.Field("num").SetState(ElementState.STATE_FOCUS);
                        if (srcOrderType == (int)Enums.EStockInOrderSrcType.Transfer)
                        {
                            throw new AlertException("调入数量不能超出调出数量");
                        }
                        else
                        {
                            throw new Htmlayout.AlertException("退货入库数量不能超过售出数量");
                        }
                    }
                }
                if (srcOrderType == (int)Enums.EStockInOrderSrcType.Purchase)
                {
                    if(isCheckNum && isToOldPurchase)
                    {
                        if (e.Field("expect_num").DecimalValue < e.Field("num").DecimalValue)
                        {
                            throw new Htmlayout.AlertException("已勾选【采购入库数量不允许超过采购量】配置，无法超量入库");

                        }
                    }
                }
                // Production dates are checked only for the order types listed in the setting.
                if (CheckProductionDateOrderTypes.Contains(srcOrderType))
                {
                    CheckProductionDate(e.Field("spec_no").StringValue, e.Field("production_date").StringValue);
                }
                count++;
            }, "#goods_list> tr:not([deleted]):not(.lv_filter):not(.header)");
            if (count == 0)
            {
                Alert("请选择要入库的单品", false, name);
                return false;
            }
            return true;
        }

        //入库生产日期校验
        protected void CheckProductionDate(string specNo, string productionDate)
        {
            // The date is required only when the spec has validity days, and is treated as missing
            // when it shows 0000-00-00.
            IDictionary<string, object> row = (IDictionary<string, object>)DB.Call("goods.GoodsSpec.queryBySpecNo", specNo);
            int validityDays = row["validity_days"].ToInteger();
            if (validityDays > 0 && "0000-00-00".Equals(productionDate))
            {
                throw new Htmlayout.AlertException("请录入生产日期");
            }
        }


        /// <summary>
        /// Creates or updates the order from header inputs and changed rows, then either resets
        /// after a submit or reloads the order; it returns true whenever it finishes.
        /// </summary>
        protected bool OrderSave(bool bSubmit, bool bEndDialog = false)
        {
            Dictionary<String, Object> orderParams = Q("#stockin_order_info").Inputs("[field]:not([not_update]):not([not_insert])");
            orderParams["src_order_id"] = srcOrderId;
            orderParams["src_order_type"] = srcOrderType;
            orderParams["version_id"] = versionId;
            orderParams["stockin_id"] = stockinId;
            // An order with no source goes out with mask 1.
            if (srcOrderId == 0)
            {
                orderParams["mask"] = 1;
            }

            if (srcOrderType == 22)
            {
                orderParams["customer_id"] = Q("#stockin_order_info").GetData("customer_id", 0);
            }

            // Batch numbers are resolved to ids before rows are read, so each saved row carries a
            // current batch_id.
            batchCheck();

            List<Dictionary<string, object>> goodsList = Q("#goods_list").Fields("tr[changed]:not([deleted]):not(.header):not(.lv_filter)",
                "rec_id",
                "src_order_detail_id",
                "spec_id",
                "defect",
                "expect_num",
                "num",
                "num2",
                "base_unit_id",
                "volume",
                "actual_weight",
                "unit_id",
                "unit_ratio",
                "position_id",
                "batch_id",
                "production_date",
                "validity_days",
                "validity_type",
                "expire_date",
                "sn_type",
                "remark",
                "prop1",
                "prop2",
                "prop3",
                "prop4",
                "checked_cost_price"
            );

            // Deleted rows without an id were never saved and are left out of the delete list.
            List<int> deleteGoodsList = new List<int>();
            ForEach(delegate (Element element)
            {
                int recId = element.RecId();
                //软删除
                if (recId == 0)
                {
                    return;
                }
                deleteGoodsList.Add(recId);
            }, "#goods_list >tr[deleted]");

            if (stockinId == 0)
            {
                CreateProcess(OrderCreate, orderParams, goodsList, bSubmit ? 1 : 0);
            }
            else
            {
                UpdateProcess(OrderUpdate, orderParams, goodsList, deleteGoodsList, bSubmit);
            }
            if (bEndDialog)
            {
                Alert(bSubmit ? "提交成功" : "保存成功", false, name);
            }

            if (args != null && bEndDialog)
            {
                EndDialog((int)Enums.EDialogResult.Confirm);
            }

            if (bSubmit)
            {
                Reset();
                stockinId = 0;
            }
            else
            {
                LoadStockinOrder(stockinId);
            }
            stockInPurchaseRefreshTotal();
            return true;
        }

        /// <summary>
        /// Creates and approves in one step with create mode 2; it returns false without doing
        /// anything when the order already exists.
        /// </summary>
        protected bool OrderSaveAndCheck(bool bEndDialog = false)
        {
            Dictionary<String, Object> orderParams = Q("#stockin_order_info").Inputs("[field]:not([not_update]):not([not_insert])");
            orderParams["src_order_id"] = srcOrderId;
            orderParams["src_order_type"] = srcOrderType;
            orderParams["version_id"] = versionId;
            orderParams["stockin_id"] = stockinId;
            if (stockinId != 0)
            {
                return false;
            }
            if (srcOrderId == 0)
            {
                orderParams["mask"] = 1;
            }

            if (srcOrderType == 22)
            {
                orderParams["customer_id"] = Q("#stockin_order_info").GetData("customer_id", 0);
            }

            batchCheck();

            List<Dictionary<String, Object>> goodsList = Q("#goods_list").Fields("tr[changed]:not([deleted]):not(.header):not(.lv_filter)",
                "rec_id",
                "src_order_detail_id",
                "spec_id",
                "defect",
                "expect_num",
                "num",
                "num2",
                "base_unit_id",
                "volume",
                "actual_weight",
                "unit_id",
                "unit_ratio",
                "position_id",
                "batch_id",
                "production_date",
                "validity_days",
                "validity_type",
                "expire_date",
                "sn_type",
                "remark",
                "checked_cost_price",
                "prop1",
                "prop2",
                "prop3",
                "prop4"
            );

            CreateProcess(OrderCreate, orderParams, goodsList, 2);
            Alert("提交并审核成功", false, name);

            if (args != null && bEndDialog)
            {
                EndDialog((int)Enums.EDialogResult.Confirm);
            }
            Reset();
            stockinId = 0;
            stockInPurchaseRefreshTotal();
            return true;
        }

        /// <summary>
        /// Blank batch numbers set batch_id to 0; the rest are sent together, and each returned id
        /// is written to every row whose batch number matches exactly.
        /// </summary>
        public void batchCheck()
        {
            List<String> batchNoList = new List<String>();
            Q("#goods_list").ForEach(delegate (Element e) {
                String batchNo = e.Field("batch_no").StringValue;
                if (String.IsNullOrWhiteSpace(batchNo))
                {
                    e.SetData("batch_id", 0, true);
                    return;
                }
                batchNoList.Add(batchNo);
            }, "tr:not(.header):not(.lv_filter)");
            IList rowset = (IList)DB.Call("wms.stockin.Base.batchNoCheckAndCreate", batchNoList);
            foreach (IDictionary<String, Object> item in rowset)
            {
                string goodsBatchNo = item["batch_no"].ToString();
                int batchId = item["batch_id"].ToInteger();
                Q("#goods_list").ForEach(delegate (Element e)
                {
                    String batchNo = e.Field("batch_no").StringValue;
                    if (batchNo.Equals(goodsBatchNo))
                    {
                        e.SetData("batch_id", batchId, true);
                    }
                }, "tr:not(.header):not(.lv_filter)");
            }
        }

        /// <summary>
        /// The save, save-and-approve and submit buttons all run OrderCheck before the save.
        /// </summary>
        [Click("#btn_save")]
        protected void OnBtnSave()
        {
            if (!OrderCheck(false))
            {
                return;
            }
            OrderSave(false, true);
        }

        [Click("#btn_submit_check")]
        protected void OnBtnSaveAndCheck()
        {
            if (!OrderCheck(false))
            {
                return;
            }
            if (!OrderSaveAndCheck(true))
            {
                Alert("已生成入库单，不能操作提交并审核", false, name);
            }
        }

        [Click("#btn_submit")]
        protected void OnBtnSubmit()
        {
            if (!OrderCheck(true))
            {
                return;
            }
            OrderSave(true, true);
        }

        /// <summary>
        /// Rebuilds the zone popup and menu for a warehouse: the first fixedrows entries are kept
        /// and the rest replaced with one entry per zone; zoneId is cleared and, with
        /// defZonePosition on, restored from the value stored for this source type.
        /// </summary>
        protected void refZone(int warehouseId)
        {
            Element popup = Q("#zone_popup");
            Element mnu = Q("#zone_mnu");
            if (popup == null || mnu == null)
            {
                return;
            }
            zoneId = 0;
            int fixedrows = popup.AttrInt("fixedrows", 0);
            popup.A("option").ForEach(delegate (Element element) {
                if (fixedrows > 0)
                {
                    fixedrows--;
                    return;
                }
                element.Destroy(true);
            });
            int fixedrowsMnu = mnu.AttrInt("fixedrows", 0);
            mnu.A("li").ForEach(delegate (Element element) {
                if (fixedrowsMnu > 0)
                {
                    fixedrowsMnu--;
                    return;
                }
                element.Destroy(true);
            });
            if (warehouseId == 0) {
                return;
            }
            RowSet ret = DB.Rows("setting.WarehousePosition.getZoneList", warehouseId);
            foreach (Row row in ret) {
                Element option = new Element("option").SetData("zone_id", (int)row["zone_id"], true).SetText("使用 " + row["zone_no"] + " 的默认货位", true);
                popup.Append(option);
                Element li = new Element("li").SetData("zone_id", (int)row["zone_id"], true).SetText("使用 " + row["zone_no"] + " 的默认货位", true);
                mnu.Append(li);
            }
            if (defZonePosition)
            {
                this.zoneId = LDB.Cfg.Get("stockin_def_zone_position_" + srcOrderType, 0);
            }
        }

        /// <summary>
        /// The id returned by the create handler becomes stockinId, which is why later saves update
        /// instead of create.
        /// </summary>
        protected void CreateProcess(Func<Dictionary<string, object>, List<Dictionary<string, object>>, int, int> handler
            , Dictionary<string, object> orderParams, List<Dictionary<string, object>> goodsList, int createMode)
        {
            stockinId = handler(orderParams, goodsList, createMode);
        }

        /// <summary>
        /// The update handler's result is not used.
        /// </summary>
        protected void UpdateProcess(Func<Dictionary<string, object>, List<Dictionary<string, object>>, List<int>, bool, bool> handler
            , Dictionary<string, object> orderParams, List<Dictionary<string, object>> goodsList, List<int> deleteList, bool bSubmit)
        {
            handler(orderParams, goodsList, deleteList, bSubmit);
        }


        /// <summary>
        /// Rows whose base unit name is 无 get a disabled unit selector and a ratio of 1.00, as
        /// RefreshTr does.
        /// </summary>
        protected void changedAuxUnit(Element e)
        {
            String baseName = e.Field("base_unit_name").StringValue;
            if (baseName == "无")
            {
                e.Field("unit_id").SetState(ElementState.STATE_DISABLED);
                e.Field("unit_ratio").SetValue("1.00");
            }
        }

        protected abstract void OnChangeWarehouse();
    }
}
