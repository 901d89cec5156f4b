/*
 * Runs the outbound-adjustment order form. It either starts a blank order or, when args is a
 * positive order id, loads that order and locks the parts its status no longer allows. The goods
 * table is filled from a referenced transfer or purchase-return order, from the suite and spec
 * pickers, from barcode scans or from file import; the header and rows are then saved or submitted
 * through the OuterOut create and update calls. A few fields (stockOutId, warehouseId,
 * srcOrderType, srcOrderId, isAutoPd) hold the window state that several handlers read and
 * overwrite. Each goods row keeps its keys as data attributes and its editable values as fields,
 * and num and num2 are kept in step through unit_ratio. Serial-number scanning and import need the
 * order and its rows saved first, because serials are stored against row record ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using LorreZo.Service;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// 出库调整开单界面
    /// </summary>
    [Window(View = "stock/stock_outer/stock_outer_out.html",
            Title = "出库调整开单", Style = Style.WS_OVERLAPPED, Width = 1200, Height = 640)]
    public class StockOuterOutWindow : BaseWindow<int>
    {
        #region ========== 事件处理 ==========

        private ErrorListWindow errorWin;
        /// <summary>
        /// Sound player loaded in OnLoad. Failure paths play "f" and a successful barcode add plays
        /// "s"; most of them check openVoicePrompt first, but the duplicate-row checks in
        /// OnScanSerial play "f" whenever the player exists.
        /// </summary>
        private WaveOut audio;
        /// <summary>
        /// Record id of the order on screen. 0 means it has not been created yet, so realSaveOrder
        /// calls create and stores the returned id; any other value makes it call update. OnReset
        /// sets it back to 0.
        /// </summary>
        private int stockOutId = 0;//调整单id
        /// <summary>
        /// Warehouse used for spec, batch and stock lookups. 0 means none is chosen, and that
        /// blocks adding goods, scanning barcodes and saving.
        /// </summary>
        private int warehouseId = 0;
        /// <summary>
        /// Taken from the warehouse row's is_auto_pd, with a missing row counting as false. When
        /// true, the goods table carries a no_check attribute. It is recomputed each time the
        /// warehouse changes.
        /// </summary>
        private bool isAutoPd = false;
        /// <summary>
        /// UID of the last goods cell the user left or edited. OnApply copies that cell's value
        /// into the same field of other rows.
        /// </summary>
        private uint lastChangeUid;

        /// <summary>
        /// Source order id and type. Per the code's own labels, type 0 is a plain adjustment, 2 a
        /// transfer order and 14 a purchase return. Any non-zero type makes AddSpec refuse goods
        /// that are not already in the table, and makes checkOrder require a non-zero srcOrderId.
        /// </summary>
        private int srcOrderId = 0;
        private int srcOrderType = 0;
        private bool openVoicePrompt = false;//语音提示
        /// <summary>
        /// Read once in OnLoad from the stockout_same_goods setting. It only gates OnMenuCopyGoods;
        /// AddSpec always merges into an existing row with the same spec and defect.
        /// </summary>
        private bool allowSameGoods = false;//允许同一种货品存在多行

        /// <summary>
        /// Attaches the table adapters and applies the picture and voice options. When args is
        /// positive it treats args as the order id, binds that order and disables controls
        /// according to its status. Last, it reads the auto flag for whichever warehouse ends up
        /// selected.
        /// </summary>
        protected override void OnLoad()
        {
            allowSameGoods = DB.Cfg.Get("stockout_same_goods", false);

            audio = ControlUtils.LoadStdWave(this, "sf", false);
            // The serial list gets its adapter before ShowSnList may reveal it, so a later
            // DbPageBind fills the expected columns.
            Q("#outer_stockout_sn_list").Xcall("attach", ("wms.outer.OuterOut.getSNDetail"));
            if (LDB.Cfg.Get("outer_stockout_show_sn", false))
            {
                ShowSnList();
            }

            // Attached here so that rows bound later, for a new or an existing order, use the same
            // detail columns.
            Q("#goods_list").Xcall("attach", ("wms.outer.OuterOut.getDetailAdapter"));
            bool showPic = LDB.Cfg.Get("stockouterout_goodspic_show", false);
            // The nopic attribute on body is what hides pictures; OnShowPic toggles it later and
            // stores the choice back to this setting.
            if (!showPic)
            {
                Q("body").SetAttr("nopic", "true");
            }
            // The picture toggle is optional in the view, so its state is only synced when the
            // element exists.
            if (null != Q("#show_pic")) Q("#show_pic").ChangeState(showPic, ElementState.STATE_CHECKED);
            Q(".div_not_show").SetStyleAttr("display", "block");
            // Stays disabled until OnStockoutTypeChange selects a non-zero source type.
            Q("#btn_select_order").SetState(ElementState.STATE_DISABLED, 0);

            warehouseId = Q("#warehouse_list").IntegerValue;
            openVoicePrompt = LDB.Cfg.Get("stockouterout_open_voice_prompt", false);
            Q("#use_alert_voice").SetValue(openVoicePrompt);
            if (args > 0)
            {//编辑模式
                // Edit mode. The .edit_not_show elements are made visible but disabled, so fields
                // such as the order number can be seen but not changed.
                ForEach(delegate(Element it)
                {
                    it.SetStyleAttr("display", "block").SetState(ElementState.STATE_DISABLED, 0);
                }, ".edit_not_show");
                Q("#btn_reset").SetStyleAttr("display", "none");
                // Header and rows come from the stored order; the row is also read directly below
                // because status and the source fields drive which controls stay usable.
                Q("#stock_outer_out_info").Bind("wms.outer.OuterOut.get", args);
                Q("#goods_list").DbBind("wms.outer.OuterOut.getDetailAdapter", args);
                IDictionary<string, object> row = DB.Row("wms.outer.OuterOut.get", args);
                // The direct casts need these columns to be present as int values.
                int status = (int)row["status"];
                srcOrderId = (int)row["src_order_id"];
                srcOrderType = (int)row["src_order_type"];
                // Read again after the stored order is bound, so it follows the selector as it
                // stands after binding rather than the default read above.
                warehouseId = Q("#warehouse_list").IntegerValue;
                stockOutId = args;
                // Per the code's own comment, a status above 20 means the goods have already gone
                // out or the order is finished, so every edit, widget, row and button is disabled
                // and the not-shown sections are hidden.
                if (status > 20)
                {//已经出库了或已经完成
                    ForEach(delegate(Element it)
                    {
                        it.SetState(ElementState.STATE_DISABLED, 0);
                    }, "edit,widget,tr,btn,.btn_dd");
                    Q(".div_not_show").SetStyleAttr("display", "none");
                }

                // Status exactly 20 is the only one that keeps serial editing available.
                // isReloadGoodsList may first rebind the rows from the new-detail adapter. Rows
                // whose base unit name is "无" then get their unit selector locked and a ratio of
                // 1.00, so num2 equals num.
                if (status == 20)
                {
                    isReloadGoodsList();
                    foreach (Element tr in Q("#goods_list").Rows())
                    {
                        string base_unit_name = tr.Field("base_unit_name").StringValue;
                        if (base_unit_name == "无")
                        {
                            tr.Field("unit_id").SetState(ElementState.STATE_DISABLED, 0);
                            tr.Field("unit_ratio").SetValue("1.00");
                        }
                    }
                }
                else
                {
                    // Any other status disables the serial-number controls: the list, barcode
                    // input, delete, entry and import.
                    ForEach(delegate(Element e)
                    {
                        e.SetState(ElementState.STATE_DISABLED, 0);
                    }, "#outer_stockout_sn_list,#edt_barcode,#btn_sn_delete,#serial_number,#btn_import_sn");
                }
                // In edit mode goods cannot be added from the picker, whatever the status.
                ForEach(delegate(Element el)
                {
                    el.SetState(ElementState.STATE_DISABLED, 0);
                }, "#btn_add_goods");
                this.Maximize();
                CalcGoodsTotal();
            }

            // Runs for new and edited orders alike. A missing warehouse row is treated as not
            // auto.
            Row wareHouseRow = DB.Row("setting.Warehouse.getSimple", warehouseId);
            isAutoPd = wareHouseRow == null ? false : wareHouseRow["is_auto_pd"].ToBool();
            if (isAutoPd)
            {
                Q("#goods_list").SetAttr("no_check", String.Empty);
            }
        }

        /// <summary>
        /// Releases the sound player and, if an error-list window is set, ends it with result 1.
        /// </summary>
        protected override void OnUnload()
        {
            if (audio != null)
            {
                audio.Close();
            }
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }

        /// <summary>
        /// Rows whose base unit name is "无" have no auxiliary unit. Locking the unit selector and
        /// forcing the ratio to 1.00 keeps num2 equal to num; RefreshTr and OnLoad apply the same
        /// rule.
        /// </summary>
        private void changedAuxUnit(Element tr)
        {
            string name = tr.Field("base_unit_name").StringValue;
            if (name == "无")
            {
                tr.Field("unit_id").SetState(ElementState.STATE_DISABLED, 0);
                tr.Field("unit_ratio").SetValue("1.00");
            }
        }

        [SelectChanged("#stock_out_type")]
        private void OnStockoutTypeChange(Element e)
        {
            int value = e.IntegerValue;
            // With more than one child in the goods table, the change would discard rows, so the
            // user must confirm. Cancelling puts the selector back to the type stored in
            // srcOrderType.
            if (Q("#goods_list").ChildrenCount > 1)
            {
                if (!Confirm("更改出库类型后，需要重置界面，是否继续？"))
                {
                    Q("#stock_out_type").SetValue(srcOrderType);
                    return;
                }
            }
            // OnReset clears rows, header fields and both source fields, and it zeroes
            // srcOrderType, which is why the new value is stored only at the end.
            OnReset();
            // Source types enable only order selection and disable import and manual additions, so
            // rows come only from the referenced order. Type 0 reverses this and also re-enables
            // the barcode input.
            if (value > 0)
            {
                Q("#btn_select_order").SetState(0, ElementState.STATE_DISABLED);
                Q("#btn_import_goods").SetState(
                    ElementState.STATE_DISABLED, 0);
                ForEach(delegate(Element el)
                {
                    el.SetState(ElementState.STATE_DISABLED, 0);
                }, "#btn_add_goods,#btn_add_suite,"
                    + "#btn_add_suite_single,#btn_add_suite_multiple");
            }
            else
            {
                Q("#btn_select_order").SetState(ElementState.STATE_DISABLED, 0);
                Q("#btn_import_goods").SetState(0,
                   ElementState.STATE_DISABLED);
                ForEach(delegate(Element el)
                {
                    el.SetState(0, ElementState.STATE_DISABLED);
                }, "#btn_add_goods,#edt_barcode,"
                    + "#btn_add_suite,#btn_add_suite_single,#btn_add_suite_multiple");
            }
            srcOrderType = value;
        }

        [Click("#btn_select_order")]
        private void OnClickSelectOrder()
        {
            // Re-read from the selector instead of trusting the field, because the type may not
            // have passed through OnStockoutTypeChange.
            srcOrderType = Q("#stock_out_type").IntegerValue;
            if (srcOrderType == 0)
            {
                Alert("调整出库无需选择原单据");
            }
            if (srcOrderType == 2)
            {//调拨单
                // Transfer picker limited to the listed status codes and the given right-ware
                // type. On OK the table is cleared, and the transfer's id, number and source
                // warehouse become the order's source and warehouse.
                StockTransferSelectParams param =
                    new StockTransferSelectParams()
                    {
                        Status = new int[] { 40, 46, 50 },
                        RightWareType = 2
                    };
                if (this.DoModal<StockTransferSelectWindow, StockTransferSelectParams>(null, param, null) != IDOK)
                {
                    return;
                }
                Q("#goods_list").ListViewClear();

                srcOrderId = param.TransferId;
                Element infoTab = Q("#stock_outer_out_info");
                infoTab.Field("src_order_id").SetValue(srcOrderId);
                infoTab.Field("src_order_no").SetValue(param.TransferNo);
                warehouseId = param.FromWarehouseId;
                Row wareHouseRow = DB.Row("setting.Warehouse.getSimple", warehouseId);
                isAutoPd = wareHouseRow == null ? false : wareHouseRow["is_auto_pd"].ToBool();
                if (isAutoPd)
                {
                    Q("#goods_list").SetAttr("no_check", String.Empty);
                }
                else
                {
                    Q("#goods_list").RemoveAttr("no_check");
                }
                // The warehouse is locked because the rows belong to the referenced transfer's
                // source warehouse.
                infoTab.Field("warehouse_id")
                        .SetValue(param.FromWarehouseId)
                        .SetState(ElementState.STATE_DISABLED, 0);
                Q("#goods_list").DbBind(
                    "wms.stockout.Transfer.getDetailByTransferAdapter",
                    param.TransferId);
            }
            else if (srcOrderType == 14)
            {//采购退货单
                // Purchase-return picker. Unlike the transfer branch, its rows are built one by
                // one below so that lines already fully shipped can be skipped.
                PurchaseReturnSelectParams param =
                    new PurchaseReturnSelectParams()
                    {
                        Status = new int[] { 40 },
                        StockOutStatus = new int[] { 0, 1 },
                        WarehouseType = 2
                    };
                if (this.DoModal<PurchaseReturnSelectWindow, PurchaseReturnSelectParams>(null, param, null) != IDOK)
                {
                    return;
                }
                Q("#goods_list").ListViewClear();

                srcOrderId = param.SinglePurchaseReturn.ReturnId;
                warehouseId = param.SinglePurchaseReturn.WarehouseId;
                Row wareHouseRow = DB.Row("setting.Warehouse.getSimple", warehouseId);
                isAutoPd = wareHouseRow == null ? false : wareHouseRow["is_auto_pd"].ToBool();
                if (isAutoPd)
                {
                    Q("#goods_list").SetAttr("no_check", String.Empty);
                }
                else
                {
                    Q("#goods_list").RemoveAttr("no_check");
                }
                //填写基本信息
                Element infoTab = Q("#stock_outer_out_info");
                infoTab.Field("src_order_id").SetValue(srcOrderId);
                infoTab.Field("src_order_no").SetValue(param.SinglePurchaseReturn.ReturnNo);
                infoTab.Field("warehouse_id")
                    .SetValue(warehouseId)
                    .SetState(ElementState.STATE_DISABLED, 0);
                //获取采购退货单的详细数据，清点数量*
                RowSet rows = DB.Rows("purchase.PurchaseReturn.getDetailAdapter", srcOrderId);
                foreach (Row tr in rows)
                {
                    // Remaining quantity is the returned amount minus what has already gone out;
                    // for example, num 10 and out_num 4 give 6. Lines at 0 or below are skipped.
                    decimal expectNum = tr["num"].ToDecimal(0) - tr["out_num"].ToDecimal(0);
                    if (expectNum.CompareTo(0) <= 0)
                    {
                        continue;
                    }

                    //添加货品到出库单
                    //添加一个新tr,并刷新数据*
                    Element newTr = Q("#goods_list_temp > tr").Clone()
                            .AppendTo(Q("#goods_list"), true)
                            .Bind(tr,
                                "img_url", "spec_no", "goods_name", "goods_no", "spec_name",
                                "spec_code", "barcode", "base_unit_name", 
                                "unit_id", "unit_ratio", "remark");

                    // Keys are stored as data attributes because AddSpec finds rows by
                    // data-spec_id and data-defect, and the serial and apply logic read
                    // data-sn_type.
                    newTr.SetData("spec_id", tr["spec_id"]);
                    newTr.SetData("base_unit_id", tr["base_unit_id"]);
                    newTr.SetData("defect", tr["defect"]);
                    newTr.SetData("batch_id", tr["batch_id"]);
                    int snType = tr["sn_type"].ToInteger();
                    newTr.SetData("sn_type", snType);
                    
                    // The picked quantity starts at 0 and expect_num holds the remaining amount;
                    // OnCopyNum can copy expect_num into num in one step.
                    newTr.Field("num").SetValue(ModelUtils.ToGoodsNum(0));
                    newTr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(0));
                    newTr.Field("stock_num").SetValue(ModelUtils.ToGoodsNum(tr["stock_num"]));
                    newTr.Field("avaliable_num").SetValue(ModelUtils.ToGoodsNum(tr["avaliable_num"]));
                    newTr.Field("expect_num").SetValue(ModelUtils.ToGoodsNum(expectNum));
                    // The defect column shows the yes_no text, while data-defect keeps the raw
                    // value used for matching.
                    newTr.Field("defect").SetValue(Session.Transform("yes_no", tr["defect"]));
                    newTr.Field("batch_no").SetValue(tr["batch_no"]);
                    newTr.Field("expire_date").SetValue(tr["expire_date"]);

                    // The label follows the code's own mapping: 1 is a strong serial number, 2 a
                    // weak one, anything else not enabled. Only type 1 rows get their count from
                    // serial scans.
                    if (snType == 1)
                    {
                        newTr.Field("sn_type").SetValue("强序列号");
                    }
                    else if (snType == 2)
                    {
                        newTr.Field("sn_type").SetValue("弱序列号");
                    }
                    else
                    {
                        newTr.Field("sn_type").SetValue("未启用");
                    }
                }
            }
            // Runs after either branch, and also when the chosen type matched neither. It
            // recomputes the total, applies the no-auxiliary-unit lock and marks every non-header
            // row as changed.
            CalcGoodsTotal();
            foreach(Element elm in Q("#goods_list").Rows()){
                changedAuxUnit(elm);
            }
            ForEach(delegate(Element e)
            {
                e.SetAttr("changed", "1");
            }, "#goods_list>tr:not(.header)");
        }

        /// <summary>
        /// Updates the warehouse and its auto flag, adding or removing no_check. The rows already
        /// in the table are left as they are.
        /// </summary>
        [SelectChanged("#warehouse_list")]
        private void OnWarehouseChange(Element e)
        {
            warehouseId = Q("#warehouse_list").IntegerValue;
            Row wareHouseRow = DB.Row("setting.Warehouse.getSimple", warehouseId);
            isAutoPd = wareHouseRow == null ? false : wareHouseRow["is_auto_pd"].ToBool();
            if (isAutoPd)
            {
                Q("#goods_list").SetAttr("no_check", String.Empty);
            }
            else
            {
                Q("#goods_list").RemoveAttr("no_check");
            }
        }

        /// <summary>
        /// Toggles the body's nopic attribute and keeps the choice for the next time the window
        /// opens.
        /// </summary>
        [ButtonStateChanged("#show_pic")]
        private void OnShowPic(Element e)
        {
            if (e.BoolValue)
            {
                Q("body").RemoveAttr("nopic");
            }
            else
            {
                Q("body").SetAttr("nopic", String.Empty);
            }
            LDB.Cfg["stockouterout_goodspic_show"] = e.BoolValue;
        }

        /// <summary>
        /// Persists the voice toggle and updates openVoicePrompt, which every later sound check
        /// reads.
        /// </summary>
        [ButtonStateChanged("#use_alert_voice")]
        private void OnOpenVoidPromt(Element e)
        {
            LDB.Cfg.Set("stockouterout_open_voice_prompt", e.BoolValue);
            openVoicePrompt = e.BoolValue;
        }

        [Click("#btn_add_suite")]
        [MouseClick("#btn_add_suite_single")]
        private void OnClickAddSuite()
        {
            if (warehouseId == 0)
            {
                Alert("请选择出库仓库");
                return;
            }
            GoodsSuiteSelectParams param = new GoodsSuiteSelectParams();
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param, null) == IDOK)
            {
                List<GoodsSuiteBriefInfo> infos = new List<GoodsSuiteBriefInfo>();
                List<decimal> nums = new List<decimal>();
                infos.Add(param.SuiteInfo);
                nums.Add(1);
                AddSuite(infos, nums);
            }
        }

        [MouseClick("#btn_add_suite_multiple")]
        private void OnClickAddSuiteMult()
        {
            if (warehouseId == 0)
            {
                Alert("请选择出库仓库");
                return;
            }
            GoodsSuiteSelectParams param = new GoodsSuiteSelectParams()
            {
                Multiple = true,
                ShowSelectedSuite = true,
                WithNumber = true
            };
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param, null) != IDOK)
            {
                return;
            }
            List<GoodsSuiteBriefInfo> infos = param.SuiteInfoList;
            List<decimal> nums = param.Numbers;
            AddSuite(infos, nums);
        }

        /// <summary>
        /// Expands each suite into its component specs, each multiplied by the suite count, and
        /// adds them through AddSpec one suite at a time. Errors from each suite get the suite name
        /// prefixed to their goods-info text. A suite id of 0 only raises an alert when it is the
        /// sole entry, and that alert returns before any error list is shown; in a longer list such
        /// entries are skipped.
        /// </summary>
        private void AddSuite(List<GoodsSuiteBriefInfo> suiteInfoList, List<decimal> numberList)
        {
            int count = suiteInfoList.Count;
            List<Row> errorList = new List<Row>();
            // Shared by all suites so that AddSpec can look up the names of any spec it is given;
            // a spec found again keeps its first entry.
            Dictionary<int, GoodsSpecBriefInfo> goodsSpecMap = new Dictionary<int, GoodsSpecBriefInfo>();
            for (int i = 0; i < count; i++)
            {
                int suiteId = suiteInfoList[i].SuiteId;
                string suiteName = suiteInfoList[i].SuiteName;
                List<int> specIds = new List<int>();
                List<decimal> numArr = new List<decimal>();
                List<bool> defects = new List<bool>();
                if (suiteId > 0)
                {
                    RowSet rows = DB.Rows("goods.Suite.getSuiteSimpleDetailAdapter", suiteId);
                    foreach (Row row in rows)
                    {
                        int specId = row["spec_id"].ToInteger();
                        specIds.Add(specId);
                        // Component quantity times suite count; for example, 2 per suite with 3
                        // suites gives 6. All components are added as non-defective.
                        numArr.Add(row["num"].ToDecimal(0) * numberList[i]);
                        defects.Add(false);

                        if(!goodsSpecMap.ContainsKey(specId)){
                            goodsSpecMap.Add(specId, new GoodsSpecBriefInfo(){
                                SpecId = specId, 
                                GoodsName=row["goods_name"].ToString(), 
                                SpecName=row["spec_name"].ToString()
                            });
                        }
                    }
                    List<Row> errors = AddSpec(specIds, numArr, defects, goodsSpecMap);
                    if (errors.Count > 0)
                    {
                        errors.ForEach(delegate(Row o)
                        {
                            // Relies on RecordError building rows from string arrays: index 0 is
                            // the goods-info column, and it gets the suite name in front.
                            string[] vs = (string[])o.Values;
                            vs[0] = "组合装名称：" + suiteName + "," + vs[0];
                            errorList.Add(o);
                        });
                    }
                }
                else
                {
                    if (count == 1)
                    {
                        Alert("请选择组合装");
                        return;
                    }
                }
            }
            showErrorList(errorList);
        }

        [Click("#btn_add_goods")]
        private void OnClickAddSpec()
        {
            if (warehouseId == 0)
            {
                Alert("请选择出库仓库");
                return;
            }
            StockSpecSelectParams param = new StockSpecSelectParams()
            {
                Multiple = true,
                WarehouseId = warehouseId,
                WithNumber = true
            };
            if (this.DoModal<StockSpecSelectWindow, StockSpecSelectParams>(null, param, null) != IDOK)
            {
                return;
            }
            Dictionary<int, GoodsSpecBriefInfo> goodsSpecMap = new Dictionary<int, GoodsSpecBriefInfo>();
            param.Details.ForEach(delegate(Dictionary<string, object> o)
            {
                int specId = o["spec_id"].ToInteger();
                if (!goodsSpecMap.ContainsKey(specId))
                {
                    goodsSpecMap.Add(specId, new GoodsSpecBriefInfo()
                    {
                        SpecId = specId,
                        GoodsName = o["goods_name"].ToString(),
                        SpecName = o["spec_name"].ToString()
                    });
                }
            });
            List<Row> errorList = AddSpec(param.SpecIds, param.Numbers, param.Defects, goodsSpecMap);
            CalcGoodsTotal();
            showErrorList(errorList);
        }

        /// <summary>
        /// 添加货品
        /// </summary>
        /// <param name="specIds">规格ID列表</param>
        /// <param name="numArr">数量列表</param>
        /// <param name="defects">是否残次列表</param>
        /// <param name="goodsSpecMap">剔除组合装时的部分货品name、规格name</param>
        private List<Row> AddSpec(List<int> specIds, List<decimal> numArr, List<bool> defects, Dictionary<int, GoodsSpecBriefInfo> goodsSpecMap)
        {
            // For each spec, looks for an existing row with the same spec and defect. If one
            // exists its quantity is increased; if not, a new row is added, but only for plain
            // adjustments and only when the spec belongs to the warehouse. Problems go into the
            // returned error list instead of stopping the loop, so the other specs are still
            // added.
            Element gTB = Q("#goods_list");
            Element trTemp = Q("#goods_list_temp > tr");
            List<Row> errorList = new List<Row>();
            Element lastAdd = null;
            GoodsSpecBriefInfo goodsSpecInfo = null;
            string goods_spec_info = string.Empty;
            for (int i = 0; i < specIds.Count; i++)
            {
                int specId = specIds[i];
                int defect = defects[i].ToInteger();
                if (goodsSpecMap != null)
                {
                    // When a map is given it must hold every spec id in specIds, or the indexer
                    // throws. With a null map, as in barcode scans, the goods-info text stays
                    // empty.
                    goodsSpecInfo = goodsSpecMap[specId];
                    goods_spec_info = "货品名称:" + goodsSpecInfo.GoodsName + ",规格名称：" + goodsSpecInfo.SpecName;
                }
                // Only direct child rows are matched. The defect flag goes through ToInteger so it
                // can be compared with the data-defect attribute.
                Element tr = gTB.Q(String.Format(":root >tr[data-spec_id={0}][data-defect={1}]", specId, defect));
                if (tr == null)
                {
                    // With a source order, rows can only come from that order, so a spec not
                    // already in the table is reported instead of added.
                    if (srcOrderType != 0)
                    {
                        //非调整单出库不允许直接添加其他货品
                        RecordError(errorList, goods_spec_info, "引用的单据不允许额外添加货品");
                    }
                    else
                    {
                        Row row = DB.Row(
                            "wms.outer.OuterOut.getSpecForNewOrderAdapter",
                            warehouseId, specIds[i], defects[i]);
                        // No row means the spec has no record for this warehouse. It is reported
                        // and focus goes back to the barcode input for the next scan.
                        if (row == null)
                        {
                            if (openVoicePrompt && audio != null)
                            {
                                audio.Play("f");
                            }
                            RecordError(errorList, goods_spec_info, "选择货品不属于该仓库");
                            Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                        }
                        else
                        {
                            // New rows get rec_id 0 and changed 1. realSaveOrder sends them with
                            // their rec_id, and OnClickDelete destroys rows whose record id is 0
                            // instead of flagging them.
                            Element newTr = trTemp.Clone()
                                .AppendTo(gTB, true)
                                .Bind(row, String.Empty, "wms.outer.OuterOut.getSpecForNewOrderAdapter", (string[])null)
                                .SetAttr("changed", "1")
                                .SetAttr("rec_id", 0);
                            // Rows managed by strong serial numbers start at 0, since each scanned
                            // serial adds one.
                            if(row["sn_type"].ToInteger() == 1)
                                newTr.Field("num").SetValue(ModelUtils.ZeroNum);
                            else
                                newTr.Field("num").SetValue(ModelUtils.ToGoodsNum(numArr[i]));
                            RefreshTr(newTr);
                            lastAdd = newTr;
                            SelectTableRow(newTr);
                        }
                    }
                }
                else
                {
                    // Re-adding a spec whose row was flagged deleted revives that row. Its old
                    // quantity is then ignored, so for example a deleted row showing 3 plus an
                    // added 2 becomes 2, while a live row at 3 becomes 5. For sn_type 1 both parts
                    // are skipped, so the field is set to 0.
                    bool isDeleted = tr.AttrExists("deleted");
                    tr.RemoveAttr("deleted");
                    int snType = tr.GetData("sn_type", 0);
                    Element inputNum = tr.Field("num");
                    decimal oldNum = 0;
                    if (isDeleted || snType == 1)
                    {
                        oldNum += 0;
                    }
                    else
                        oldNum += inputNum.DecimalValue;
                    if (snType == 1)
                    {
                        oldNum += 0;
                    }
                    else
                        oldNum += numArr[i];
                    inputNum.SetValue(ModelUtils.ToGoodsNum(oldNum));
                    RefreshTr(tr);
                    lastAdd = tr;
                    SelectTableRow(tr);
                }
            }
            // SelectTableRow already checks each row in turn; this leaves only the last touched
            // row checked and scrolled into view.
            if (lastAdd != null)
            {
                gTB.UnselectAll();
                lastAdd.SetState(ElementState.STATE_CHECKED, 0).ScrollToView();
            }
            return errorList;
        }

        /// <summary>
        /// Does nothing for an empty list. Otherwise it plays the failure sound if enabled and
        /// shows the errors in a modal. The columns match the field names RecordError uses, and the
        /// single return button ends the dialog with 7.
        /// </summary>
        private void showErrorList(List<Row> errorList)
        {
            if (errorList.Count > 0)
            {
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }
                ErrorListParams param = new ErrorListParams();
                param.Title = "错误列表";
                param.Buttons = new TupleList(){
                        {"btn_break","返回"}
                    };
                param.Click = delegate(Window self, string btn)
                {
                    self.EndDialog(7);
                };
                param.Head = new TupleList(){
                        {"goods_info", "货品信息"},
                        {"error_info", "错误原因"}
                    };
                param.Rows = errorList;
                this.DoModal<ErrorListWindow, ErrorListParams>(null, param, null);
            }
        }

        /// <summary>
        /// Builds a row with goods_info at index 0 and error_info at index 1. AddSuite and
        /// OnClickBarcode read the values by these positions.
        /// </summary>
        private void RecordError(List<Row> errorList, string goodsInfo, string errorMsg)
        {
            string[] field = new string[] { "goods_info", "error_info" };
            string[] vals = new string[] { goodsInfo, errorMsg };
            Row row = new Row(field, vals);
            errorList.Add(row);
        }

        #region 扫描条码功能 相关

        [Click("#btn_barcode")]
        private void OnClickBarcode()
        {
            // Handles a scanned barcode by adding one unit of the matching spec. The input is
            // cleared before the lookup, so each scan starts with an empty box whether it succeeds
            // or fails.
            if (warehouseId == 0)
            {
                Alert("请选择出库仓库");
                return;
            }
            string barcode = Q("#edt_barcode").StringValue;
            barcode = barcode.Trim();
            Q("#edt_barcode").SetValue(String.Empty);
            if (barcode == String.Empty)
            {
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }
                return;
            }
            GoodsBriefInfo info = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode);
            if (info == null)
            {
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }
                Alert("没找到该条码对应的货品");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                return;
            }
            // Suite barcodes are rejected here; suites are only added through the suite pickers.
            if (info.IsSuite)
            {
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }
                Alert("暂不支持组合装");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                return;
            }
            List<int> specIdList = new List<int> { info.TargetId };
            List<decimal> numList = new List<decimal> { 1 };
            // Always adds one non-defective unit. The null map means errors carry no goods text,
            // which is why only the message column is shown below.
            List<Row> errorList = AddSpec(specIdList, numList, new List<bool>(){false}, null);
            if (errorList.Count > 0)
            {
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }
                // Only the first error is shown. With a single spec there is at most one.
                string[] val = (string[])errorList[0].Values;
                string error = val[1];
                Alert(error);
                return;
            }
            if (openVoicePrompt && audio != null)
            {
                audio.Play("s");
            }
            CalcGoodsTotal();
        }

        #endregion

        [Click("#btn_apply_all")]
        private void OnClickAppyall()
        {
            // 不包含删除的行和表头行
            string selector = "#goods_list>tr:not([deleted]):not(.header)";
            // Applies the last edited value to every live row; deleted rows are excluded so their
            // stored values are left alone.
            OnApply(selector);
        }

        [MouseClick("#btn_apply_selected")]
        private void OnApplySelected()
        {
            // 选中的行
            string selector = "#goods_list>tr:checked:not(.header)";
            // No element matches when no row is checked.
            if (Q(selector) == null)
            {
                Alert("请先选中行！");
                return;
            }
            OnApply(selector);
        }

        /// <summary>
        /// Copies the value of the last cell the user left or edited into the same field of every
        /// row the selector matches. Returns quietly when that cell no longer exists or has no
        /// field attribute.
        /// </summary>
        private void OnApply(string selector)
        {
            Element el = Element.ElementByUID(Hwnd(true), lastChangeUid);
            if (el == null)
            {
                return;
            }
            string field = el.Attr("field");
            if (field == null)
            {
                return;
            }
            // Quantity fields are only copied to rows with data-sn_type=0, so rows counted by
            // serial numbers keep their counts. For example, the all-rows selector becomes
            // "#goods_list>tr:not([deleted]):not(.header)[data-sn_type=0]".
            if (field == "num" || field == "num2")
            {
                selector += "[data-sn_type=0]";
            }
            ForEach(delegate(Element o)
            {
                o.SetValue(el.Value);
            }, String.Format("{0} [field={1}]", selector, field));

            // Every matched row is marked changed, even when the copied field is not one of the
            // quantities.
            ForEach(delegate(Element o)
            {
                o.SetAttr("changed", "1");
            }, selector);

            // After a quantity copy, the matching change handler runs for each matched row so the
            // paired quantity and the total follow. Other fields need no recalculation.
            RowChangeNotify proc = null;
            switch (field)
            {
                case "num":
                    proc = OnEditNumChange;
                    break;
                case "num2":
                    proc = OnEditAuxNumChange;
                    break;
            }

            if (proc != null) ForEach(delegate(Element element)
            {
                proc(element);
            }, selector);
        }

        protected delegate void RowChangeNotify(Element el);

        /// <summary>
        /// Leaves exactly one checked row in the parent table and scrolls it into view.
        /// </summary>
        protected void SelectTableRow(Element tr)
        {
            if (tr == null) return;
            Element table = tr.SelectParent("table", 0);
            table.UnselectAll();
            tr.SetState(ElementState.STATE_CHECKED, 0).ScrollToView();
        }

        #region 初始化盘点结果

        [Click("#btn_copy_num")]
        protected void OnCopyNum()
        {
            ForEach(delegate(Element o)
            {
                o.SetAttr("changed", "1");
            }, "#goods_list>tr:not(.header)");
            foreach (Element tr in Q("#goods_list").Rows())
            {
                if (tr.AttrExists("deleted"))
                {
                    continue;
                }
                if (tr.GetData("sn_type", 0) != 1)
                {
                    decimal exNum = tr.Field("expect_num").DecimalValue; //理论数量
                    tr.Field("num").SetValue(exNum);
                }
            }
            CalcGoodsTotal();
        }

        #endregion

        #region table 字段自动填充处理

        [LostFocus("#goods_list td[field]")]
        protected void OnLostFocus(Element el)
        {
            // Remembered for OnApply, which copies this cell's value to other rows.
            lastChangeUid = el.UID;
        }

        [DblClickTR("#goods_list")]
        [Click("#btn_delete")]
        private void OnClickDelete()
        {
            Element gTB = Q("#goods_list");
            Element tr = gTB.Q("tr:checked");
            if (tr == null)
            {
                Alert("请选择要删除的记录");
                return;
            }
            if (!Confirm("确定从列表中删除?")) return;

            gTB.ForEach(delegate(Element element)
            {
                if (element.RecId() != 0)
                {
                    element
                        .SetAttr("deleted", String.Empty, false)
                        .SetState(0, ElementState.STATE_CHECKED);
                }
                else
                {
                    element.SetAttr("delayDeleted", 1, false);
                }
            }, "tr:not(.header):checked");
            //清理新增即删除的行
            gTB.A(":root>tr[delayDeleted]").
                ForEach(delegate(Element o)
                {
                    o.Destroy(false, false);
                });
            //修正seq
            gTB.Update().Xcall("fix_seq");
            CalcGoodsTotal();
        }

        [GotFocus("#goods_list [delay_fill]")]
        [UpdatePopupUI("#goods_list [delay_fill]")]
        protected void OnLoadAuxUnit(Element e)
        {
            int unitId = e.SelectParent("tr", 0).GetData("base_unit_id", 0);
            e.FillDelay(unitId);
        }

        [SelectChanged("[field='unit_id']")]
        protected void OnChangeUnit(Element e)
        {
            Element tr = e.SelectParent("tr", 0);
            Object ratio = DB.Call("setting.MeasureUnit.getBaseRatio", tr.Field("unit_id").IntegerValue);
            decimal goodsNum = tr.Field("num").DecimalValue;
            decimal auxNum = goodsNum / ratio.ToDecimal(0);
            tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(auxNum));
            tr.Field("unit_ratio").SetValue(ratio);
        }

        [EditValueChanged("#goods_list edit[field='remark']")]
        [SelectChanged("[field='expire_date']")]
        protected void OnEditChange(Element e)
        {
            lastChangeUid = e.UID;
        }

        [EditValueChanged("[field='num']")]
        protected void OnEditNumChange(Element e)
        {
            Element tr = e.SelectParent("tr", 0);
            //如果输入非法的数字，则不进行计算
            if (tr.Exists("td[field='num'][invalid]"))
            {
                return;
            }
            decimal goodsNum = tr.Field("num").DecimalValue;
            decimal base_ratio = tr.Field("unit_ratio").DecimalValue;
            if (base_ratio == 0)
            {
                base_ratio = 1;
            }
            tr.Field("num2").SetValue(goodsNum / base_ratio);
            lastChangeUid = e.UID;
            CalcGoodsTotal();
        }

        [EditValueChanged("[field='num2']")]
        protected void OnEditAuxNumChange(Element e)
        {
            Element tr = e.SelectParent("tr", 0);
            //如果输入非法的数字，则不进行计算
            if (tr.Exists("td[field='num2'][invalid]"))
            {
                return;
            }
            decimal base_ratio = tr.Field("unit_ratio").DecimalValue;
            if (base_ratio == 0)
            {
                base_ratio = 1;
            }
            decimal auxNum = tr.Field("num2").DecimalValue;
            decimal goodsNum = (auxNum * base_ratio);
            tr.Field("num").SetValue(ModelUtils.ToGoodsNum(goodsNum));
            lastChangeUid = e.UID;
            CalcGoodsTotal();
        }

        #endregion

        #region 保存 提交 添加入库单 重置 入库处理

        [Click("#btn_save")]
        private void OnClickSave()
        {
            if (!SaveOrder(false)) return;

            Alert("保存成功");
            if (args > 0)
            {
                EndDialog(1);
            }
            LoadStockOuterOrder();
        }

        [Click("#btn_submit")]
        private void OnClickSubmit()
        {
            if (!SaveOrder(true)) return;

            Alert("提交成功");
            if (args > 0)
            {
                EndDialog(1);
            }
            OnReset();
        }

        /// <summary>
        /// Returns false only when validation fails; realSaveOrder itself always returns true once
        /// its call comes back.
        /// </summary>
        private bool SaveOrder(bool submit)
        {
            if (!checkOrder(submit)) return false;

            return realSaveOrder(submit);
        }

        [Click("#btn_reset")]
        protected void OnReset()
        {
            stockOutId = 0;
            ForEach(delegate(Element e)
            {
                e.SetState(0, ElementState.STATE_DISABLED);
            }, "div.tool >div:not(.tool),btn:not(#btn_reset)");
            Q("#warehouse_list").SetValue(LDB.Cfg.Get("stock_outer_out_warehouse_id", 0));
            warehouseId = Q("#warehouse_list").IntegerValue;
            Q("#warehouse_list").SetState(0, ElementState.STATE_DISABLED);
            Q("#outer_out_reason").SetValue(0);
            Q("#logistics_list").SetValue(0);
            // The .temp exclusion keeps the hidden template table that new rows are cloned from.
            Q("table:not(.temp)").ListViewClear();

            //清空表格中的数据
            Q("#stock_outer_out_info").Field("src_order_no").SetValue(String.Empty);
            Q("#stock_outer_out_info").Field("src_order_id").SetValue(0);
            Q("#stock_outer_out_info").Field("outer_out_no").SetValue(String.Empty);
            Q("#stock_outer_out_info").Field("creator_name").SetValue(String.Empty);
            Q("#stock_outer_out_info").Field("logistics_no").SetValue(String.Empty);
            Q("#stock_outer_out_info").Field("remark").SetValue(String.Empty);
            Q("#stock_outer_out_info").Field("version_id").SetValue(0);
            Q("#stock_outer_out_info").Field("flag_id").SetValue(0);
            srcOrderId = 0;
            srcOrderType = 0;
            Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(0));
        }

        [Click("#btn_add_reason_type")]
        private void OnClickAddReasonType()
        {
            this.DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, OPER_REASON_TYPE.OUTER_OUT, null);
            Q("#outer_out_reason").DbRefresh();
        }

        [Click("#btn_flag")]
        private void OnClickFlag()
        {
            this.DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.STOCK_OUTER_OUT, null);
            Q("#stock_outer_flag").DbRefresh();
        }

        /// <summary>
        /// Rebinds the header and rows from the stored order by stockOutId and locks the warehouse,
        /// since saved rows belong to it. Rows then carry their record ids, which serial handling
        /// needs.
        /// </summary>
        protected void LoadStockOuterOrder()
        {
            Q("#stock_outer_out_info").DbBind(
                "wms.outer.OuterOut.get", stockOutId);
            Q("#goods_list").DbBind(
                    "wms.outer.OuterOut.getDetailAdapter", stockOutId);
            Q("#warehouse_list").SetState(ElementState.STATE_DISABLED, 0);
        }

        #endregion

        #region 按钮计数

        /// <summary>
        /// Sums num over live rows into #goods_count; for example, rows of 3 and 2.5 give 5.5. If
        /// any live row has an invalid num, the old total is left on screen.
        /// </summary>
        private void CalcGoodsTotal()
        {
            if (!OnCheckDecimal()) return;
            decimal goodsCount = 0;
            ForEach(delegate(Element element)
            {
                goodsCount += element.Field("num").DecimalValue;
            }, "#goods_list > tr:not([deleted]):not(.header)");
            Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(goodsCount));
        }

        /// <summary>
        /// Scans live rows for an invalid num cell. The callback returns true at the first one it
        /// finds, and the result is false as soon as one exists.
        /// </summary>
        private bool OnCheckDecimal()
        {
            Element gTB = Q("#goods_list");
            bool isSucceed = true;
            gTB.ForEach(
                delegate(Element element)
                {
                    if (element.Exists("td[field='num'][invalid]"))
                    {
                        isSucceed = false;
                        return true;
                    }
                    return false;
                }, "tr:not([deleted]):not(.header)");
            return isSucceed;
        }
        #endregion

        #region 通用导入

        [Click("[import_code=outer_out] button")]
        private void OnImportData(Element btn)
        {
            //保存单据
            if (!SaveOrder(false)) return;
            try
            {
                if (!Q("[import_code=outer_out]").DirectImport("wms.outer.OuterOut.importGoods", stockOutId)
                    ) return;
            }
            finally
            {
                Q("#goods_list").DbBind("wms.outer.OuterOut.getDetailAdapter", stockOutId);
                CalcGoodsTotal();
            }
        }

        #endregion

        #region 批次选择
        [Click(".btn_sel_batch")]
        public void OnClickBatchSelect(Element e)
        {

            Element p = e.Parent;
            if (p == null)
            {
                return;
            }
            Element tr = p.Parent;
            if (tr == null)
            {
                return;
            }
            string specNo = tr.Field("spec_no").StringValue;
            bool defect = tr.GetData("defect", 0).ToBool();
            StockBatchSelectParams param =
                    new StockBatchSelectParams()
                    {
                        WarehouseId = warehouseId,
                        OtherBatch = false,
                        SpecNo = specNo,
                        Defect = defect
                    };
            if (this.DoModal<StockBatchSelectWindow, StockBatchSelectParams>(null, param, null) == IDOK)
            {
                p.Q("[field='batch_no']").SetValue(param.BatchNO);
                // Expire date is only overwritten when the picker returns a non-empty value, so a
                // batch without one keeps what the row had.
                if (param.ExpireDate != null && !String.Empty.Equals(param.ExpireDate)) 
                    tr.Field("expire_date").SetValue(param.ExpireDate);
                // batch_id is what realSaveOrder sends; the batch number shown is display text.
                // lastChangeUid points at the batch cell so OnApply can copy it.
                tr.SetData("batch_id", param.BatchId).SetAttr("changed", "1");
                lastChangeUid = tr.Field("batch_no").UID;
            }
        }

        #endregion

        #region 复制货品
        [Command("#menu_copy_goods")]
        public void OnMenuCopyGoods(Element e)
        {
            if (!allowSameGoods)
            {
                Alert("同一货品不允许多行");
                return;
            }
            Element selTr = Q("#goods_list>tr:checked");
            if (selTr == null)
            {
                Alert("请选择复制的货品");
                return;
            }

            Element newTr = selTr.Clone();
            Q("#goods_list").Insert(newTr, selTr.Index + 1);
            // rec_id 0 makes the copy save as a new row, and its quantities start at zero. The
            // unit selection is copied from the source row explicitly.
            newTr.SetAttr("rec_id", 0)
                .SetAttr("changed", 1);
            newTr.Field("num").SetValue(ModelUtils.ToGoodsNum(0));
            newTr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(0));
            newTr.Field("unit_id").SetValue(selTr.Field("unit_id").IntegerValue);
        }
        #endregion

        #region 序列号处理 增加序列号列表
        
        [ButtonStateChanged("#chk_show_sn")]
        private void OnShowSnListChange(Element e)
        {
            LDB.Cfg["outer_stockout_show_sn"] =!e.BoolValue;
        }


        [Click("#btn_serial")]
        protected void OnScanSerial()
        {
            // A local copy of the warehouse, read fresh from the selector; it shadows the field.
            int warehouseId = Q("#warehouse_list").IntegerValue;
            if (warehouseId <= 0)
            {
                Alert("请选择入库仓库");
                return;
            }
            Element serial = Q("#serial_number");
            String val = serial.StringValue.Trim();
            if (String.IsNullOrEmpty(val))
            {
                Alert("序列号编码不能为空");
                serial.SetState(ElementState.STATE_FOCUS, 0);
                return;
            }
            serial.SetValue(String.Empty);
            bool saveOrder = false;
            Q("#goods_list").ForEach(delegate(Element element)
            {
                // Rows under tfoot are ignored; return inside the callback only skips that row.
                if (element.Parent.Test("tfoot"))
                {
                    return;
                }
                if (element.RecId() <= 0)
                {
                    saveOrder = true;
                    return;
                }
            }, "tr:not([deleted]):not(.header)");
            if (saveOrder)
            {
                if (!Confirm("需要先保存出库单才可扫描，是否立即保存？", "星海仓储系统"))
                {
                    serial.SetState(ElementState.STATE_FOCUS, 0);
                    return;
                }
                // Saves as a draft and reloads the order, so rows that had no record id get one
                // before the lookup below.
                saveOrderForSn(false);
            }
            Element tr = null;
            IDictionary<String, Object> s = (IDictionary<String, Object>)DB.Call("wms.stockout.Base.getSN", val);
            if (s == null)
            {
                Alert("序列号不存在");
                return;
            }
            int specId = s["spec_id"].ToInteger();
            var select = String.Format("#goods_list>tr:not([deleted])[data-spec_id={0}]", specId);
            List<Element> trs = FindAll(select);
            if (trs.Count == 1)
            {
                tr = trs[0];
            }
            else if (trs.Count > 1)
            {
                // With several live rows for the spec, exactly one of them must be checked; none
                // or more than one stops the scan with a message and the failure sound.
                trs = trs.FindAll(delegate(Element e)
                {
                    return e.GetState(ElementState.STATE_CHECKED);
                });
                if (trs.Count == 0)
                {
                    Alert("该货品在页面中存在多条，请选中要添加数量的行");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);

                    if (audio != null)
                    {
                        audio.Play("f");
                    }
                    return;
                }
                else if (trs.Count > 1)
                {
                    Alert("请不要同时选中多行货品");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);

                    if (audio != null)
                    {
                        audio.Play("f");
                    }
                    return;
                }
                else
                {
                    tr = trs[0];
                }
            }
            else if (trs.Count == 0)
            {
                // With no live row, a deleted row for the spec is revived and used, keeping its
                // original record id.
                var select1 = String.Format("#goods_list>tr[deleted][data-spec_id={0}]", specId);
                trs = FindAll(select1);
                if (trs.Count >= 1)
                {
                    tr = trs[0];
                    tr.RemoveAttr("deleted");
                }
            }

            if (tr == null)
            {
                Alert("无对应货品");
                serial.SetState(ElementState.STATE_FOCUS, 0);
                return;
            }
            int snType = tr.GetData("sn_type", 0);
            if (snType != 1)
            {
                Alert("所选货品没有启用序列号管理");
                serial.SetState(ElementState.STATE_FOCUS, 0);
                return;
            }
            // A row with an invalid num is skipped without any message.
            if (tr.Exists("td[field='num'][invalid]"))
            {
                return;
            }
            int recId = tr.RecId();
            if (recId <= 0)
            {
                Alert("货品不存在");
                serial.SetState(ElementState.STATE_FOCUS, 0);
                return;
            }
            // A database failure, such as a rejected serial, is shown and focus goes back to the
            // serial input; the row count is left unchanged.
            try
            {
                DB.Call("wms.outer.OuterOut.insertSnDetail", recId, val);
            }
            catch (DbException ex)
            {
                ShowException(ex);
                serial.SetState(ElementState.STATE_FOCUS, 0);
                return;
            }
            // Shows the row's serial list after the insert, then adds one to num; for example, 3
            // becomes 4 and with a ratio of 2 num2 becomes 2.
            Q("#outer_stockout_sn_list").DbPageBind("wms.outer.OuterOut.getSNDetail", recId, string.Empty);
            decimal newNum = tr.Field("num").DecimalValue + 1;
            tr.Field("num").SetValue(ModelUtils.ToGoodsNum(newNum));
            decimal base_ratio = tr.Field("unit_ratio").DecimalValue;
            if (base_ratio == 0)
            {
                base_ratio = 1;
            }
            tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(newNum / base_ratio));
            SelectTableRow(tr);
            // Runs the num handler so num2, lastChangeUid and the total are updated as for a typed
            // edit.
            OnEditNumChange(tr.Field("num"));
        }

        [Click("[import_code='outer_stockout_sn'] button")]
        private void OnImportSN(Element btn)
        {
            if (Confirm("需要先保存出库单才可导入，是否立即保存？", "星海仓储系统"))
            {
                if (!checkOrder(false)) return;
                realSaveOrder(false);
                object r = Q("[import_code=outer_stockout_sn]").Import(stockOutId);
                if (r is Dictionary<string, object>)
                    ShowException(r);
                LoadStockOuterOrder();
                Q("#outer_stockout_sn_list").ListViewClear();
                CalcGoodsTotal();
            }
        }

        [Click("#btn_sn_delete")]
        protected void OnClickSnDelete()
        {
            Element tr = Q("#goods_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择对应货品");
                return;
            }
            List<int> recIds = Q("#outer_stockout_sn_list").SelectedRowsId();
            if (recIds.Count <= 0)
            {
                Alert("请选择要删除的序列号编码");
                return;
            }
            bool invalidFlag = false;
            ForEach(delegate(Element element)
            {
                if (element.Exists("td[field='num'][invalid],td[field='num2'][invalid]"))
                {
                    invalidFlag = true;
                }
            }, "#goods_list>tr:checked");
            if (invalidFlag)
            {
                return;
            }
            if (!Confirm("确定删除所选序列号吗?")) return;
            DB.Call("wms.outer.OuterOut.deleteSNDetail", recIds, stockOutId);
            decimal newNum = tr.Field("num").DecimalValue - recIds.Count.ToDecimal(0);
            tr.Field("num").SetValue(ModelUtils.ToGoodsNum(newNum));
            decimal base_ratio = tr.Field("unit_ratio").DecimalValue;
            if (base_ratio == 0)
            {
                base_ratio = 1;
            }
            tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(newNum / base_ratio));
            OnSerialQuery();
            OnEditNumChange(tr.Field("num"));
        }

        [Click("#btn_serial_query")]
        protected void OnSerialQuery()
        {
            Element tr = Q("#goods_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择要查询的货品");
                return;
            }
            int recId = tr.RecId();
            if (recId == 0)
            {
                return;
            }
            String val = Q("#edt_serial_number").StringValue;
            val = val.Trim();
            Q("#outer_stockout_sn_list").DbPageBind("wms.outer.OuterOut.getSNDetail", recId, val);
        }

        protected void ShowSnList()
        {
            // Shows the serial panel only when the checkbox is checked, and unchecks it as it
            // does.
            if (Q("#chk_show_sn").BoolValue)
            {
                Q("#chk_show_sn").SetValue(false);
                Q("#div_sn").SetStyleAttr("display", "block");
            }
        }

        #endregion

        #region 调整货品数量及单位, 提示消息

        /// <summary>
        /// Re-derives num2 from num and unit_ratio after a row is added or its quantity is raised.
        /// It applies the no-auxiliary-unit lock first so that its ratio of 1.00 is used, treats a
        /// ratio of 0 as 1, and does nothing when either quantity is invalid.
        /// </summary>
        protected void RefreshTr(Element tr)
        {
            //如果输入非法的数字，则不进行计算
            if (tr.Exists("td[field='num'][invalid],td[field='num2'][invalid]"))
            {
                return;
            }
            string baseUnitName = tr.Field("base_unit_name").StringValue;
            if (baseUnitName == "无")
            {
                tr.Field("unit_id").SetState(ElementState.STATE_DISABLED, 0);
                tr.Field("unit_ratio").SetValue("1.00");
            }
            decimal goodsNum = tr.Field("num").DecimalValue;
            decimal ratio = tr.Field("unit_ratio").DecimalValue;
            if (ratio.Equals(0))
            {
                ratio = 1;
            }
            tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(goodsNum / ratio));
        }
        
        #endregion

        #region 调整单保存相关

        /// <summary>
        /// Always saves as a draft; the flag only chooses the message. It then reloads so the rows
        /// get their record ids.
        /// </summary>
        private void saveOrderForSn(bool submit)
        {
            realSaveOrder(false);
            Alert(submit ? "提交成功" : "保存成功");
            LoadStockOuterOrder();
        }

        /// <summary>
        /// Sends the header fields and, for each live row, its keys, quantities, units, batch and
        /// serial type. Rows flagged deleted are sent only as record ids in the delete list.
        /// Flagged rows always have a non-zero record id, so a delete list only matters on update,
        /// where rec_id is added to the header to name the order.
        /// </summary>
        private bool realSaveOrder(bool submit)
        {
            //采集保存到服务器需要的数据
            Element info_tab = Q("#stock_outer_out_info");
            Dictionary<String, Object> info = info_tab.Fields(false,
                        "warehouse_id", "reason_id", "flag_id", "logistics_id",
                        "logistics_no", "version_id", "remark",
                        "src_order_type", "src_order_id", "src_order_no");
            List<Dictionary<String, Object>> rows = new List<Dictionary<String, Object>>();
            List<int> deleteRow = new List<int>();
            foreach (Element tr in Q("#goods_list").Rows())
            {
                if (!tr.AttrExists("deleted"))
                {
                    var row = tr.Fields(true, "rec_id", "spec_id", "defect", "num", "num2",
                        "base_unit_id", "unit_id", "unit_ratio", "remark", "batch_id", "expire_date", "sn_type", "expect_num");
                    rows.Add(row);
                }
                else
                {
                    deleteRow.Add(tr.RecId());
                }
            }
            if (stockOutId == 0)
            {
                // The returned id is kept, so later saves go to update.
                stockOutId = DB.Call("wms.outer.OuterOut.create", info,
                    rows, submit).ToInteger();
            }
            else
            {
                info["rec_id"] = stockOutId;
                DB.Call("wms.outer.OuterOut.update", info, rows, deleteRow, submit);
            }
            return true;
        }

        private bool checkOrder(bool submit)
        {
            if (warehouseId == 0)
            {
                Alert("请指定仓库");
                return false;
            }
            // Re-read from the selector, so the check uses what is on screen.
            srcOrderType = Q("#stock_out_type").IntegerValue;
            if (srcOrderType != 0 && srcOrderId == 0)
            {
                Alert("请选择原始单");
                return false;
            }
            Element gTB = Q("#goods_list");
            if (gTB.Exists("td[field='num'][invalid]"))
            {
                Alert("出库货品相关数据录入不是有效数字");
                return false;
            }
            if (submit)
            {
                List<Element> numCells = gTB.A("tr:not([deleted])>td[field='num']");
                foreach (Element numCell in numCells)
                {
                    if (numCell.GetValue().ToDecimal() <= 0)
                    {
                        Alert("请输入有效的数量!");
                        return false;
                    }
                }
            }
            return true;
        }

        private void isReloadGoodsList()
        {
            bool isExportSn = DB.Call("wms.outer.OuterOut.isExportSn", stockOutId).ToBool();
            if (isExportSn)
            {
                Q("#stock_outer_out_info").DbBind("wms.outer.OuterOut.get", stockOutId);
                Q("#goods_list").DbBind(
                                "wms.outer.OuterOut.getNewDetailAdapter", stockOutId);

                realSaveOrder(false);
            }
        }

        [ClickTR("#goods_list")]
        protected void selectGoodsListChange()
        {
            Element tr = Q("#goods_list > tr:checked");
            if (tr == null)
            {
                return;
            }
            int recId = tr.RecId();
            Q("#outer_stockout_sn_list").DbPageBind("wms.outer.OuterOut.getSNDetail", recId, string.Empty);
        }
        #endregion
        #endregion
    }
}
