/*
 * Builds, edits and saves one production order made of material rows taken from an out warehouse
 * and product rows put into an in warehouse, plus a header holding a BOM fee and a process count.
 * OnLoad reads config flags and captures the table header rows. It rebuilds both tables for the
 * process type through changeModelByType, then fills them from a saved order (LoadOrder), from one
 * BOM (bomID) or from a batch BOM dictionary passed under "bom". Edit handlers recompute each
 * row's total_num as process count times unit num, recompute the total fee, colour material rows
 * that lack stock, and keep production date, expiry date and validity days in step. Removed rows
 * are only marked with a deleted attribute, so ProcessSave and ProcessSaveByQuick can send their
 * rec ids as a delete list. Type 0 uses the quick templates, the quick-only date handlers and the
 * quick save procedures, while other types use create and update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;



namespace LorreZo.Control
{
    /// <summary>
    /// The window is bound to the HTML view and receives args as a string-to-object dictionary.
    /// That dictionary carries processID and bomID when an order or a BOM is opened, or a "bom"
    /// entry when a batch of BOMs is passed in.
    /// </summary>
    [Window(View = "goods/bom_process/process_new.html",
        Title = "生产开单",
        Style = Style.WS_OVERLAPPED,
        Width = 1224,
        Height = 768)]
    class ProcessNewWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// 生产开单窗体
        /// </summary>

        int processID;
        /// <summary>
        /// The BOM this window was opened for. When it is nonzero, OnClickDeleteBom reloads that
        /// BOM's rows instead of clearing the form.
        /// </summary>
        int bomID;
        /// <summary>
        /// Status of a loaded order. Any value other than 20 makes LoadOrder disable the form, and
        /// OnDoubleClick then refuses to mark rows deleted.
        /// </summary>
        int status;
        /// <summary>
        /// Current process type. 0 selects the quick header rows and templates and turns on the
        /// date-recalculation handlers, and every other value uses the step templates. It is set in
        /// OnLoad, LoadOrder and OnChangeType.
        /// </summary>
        int type;
        /// <summary>
        /// UID of the material field that last lost focus. MaterialNumToAll copies that field's
        /// value, and the UID stays 0 until some material field has lost focus.
        /// </summary>
        uint lastMateChangeUid;
        /// <summary>
        /// UID of the product field that last lost focus, which ProductNumToAll reads the same way.
        /// </summary>
        uint lastProdChangeUid;
        /// <summary>
        /// From config "goods_product_order_production_num_is_edit", default true. When false, the
        /// num field of material rows is disabled as they are added, imported, loaded or swapped
        /// in.
        /// </summary>
        bool isEditOfNum = true;
        /// <summary>
        /// Set by ExchangeProductMaterial. While it is true, the next save of an existing order
        /// calls the create or quick-create procedure with the swap flag and stores the returned id
        /// instead of updating, then sets it back to false.
        /// </summary>
        bool isSwap = false;
        /// <summary>
        /// When true, new product rows get a null production date instead of today's "yyyy-MM-dd".
        /// Code that derives an expiry from that date skips those rows.
        /// </summary>
        bool productionDateDefaultNull = false;
        /// <summary>
        /// Only the BOM-reference paths check this flag (OnClickAddProcess and
        /// materialAndProductCalculation). Manual adds and imports check isEditOfNum instead.
        /// </summary>
        bool isLockOfNum = false;//锁定数量且不可编辑
        /// <summary>
        /// Rec ids of rows that were already in the tables when a BOM reference replaced them.
        /// ProcessSave appends them to its delete list and empties the list after a successful
        /// update. OnClickAddProcess trims back what it queued if its dialog is cancelled.
        /// </summary>
        List<int> deleteIds = new List<int>();

        /// <summary>
        /// Header rows for the step (sub_step_product) and quick layouts of both tables, captured
        /// once in OnLoad. changeModelByType clears each table, header included, and appends one of
        /// these rows back.
        /// </summary>
        Element subStepProduct;
        Element quickProduct;
        Element pSubStepProduct;
        Element pQuickProduct;

        /// <summary>
        /// 0 derives the expiry date from the production date, 1 derives the production date from
        /// the expiry date, and 2 derives validity days from both dates. The three date handlers at
        /// the end branch on this value.
        /// </summary>
        int calculateType = 0;//有效期计算类型
        /// <summary>
        /// When 1, forward calculations add one extra day to the expiry and backward ones subtract
        /// one extra day from the production date. It also lets a zero validity-days value still
        /// trigger a recalculation.
        /// </summary>
        protected int expireProductionDateType = 0;//有效计算类型

        /// <summary>
        /// When 1 and the type is 0, picking an out warehouse whose type is 3 forces the in
        /// warehouse to the same id and locks it (see OnClickQueryMode).
        /// </summary>
        int storeprocessToggle = 0;

        /// <summary>
        /// Runs once when the window opens. The order of steps matters: templates must be captured
        /// before the first changeModelByType, and the args branches decide whether the default
        /// producer is set at the end.
        /// </summary>
        protected override void OnLoad()
        {
            // All six settings are fetched in one batch call, and each GetValue below supplies its
            // own default when a key is absent.
            var result = DB.Cfg.GetBatch("goods_product_order_production_num_is_edit",
                                                                         "goods_product_order_production_num_is_lock",
                                                                         "stockin_date_type",
                                                                         "expire_production_date_type",
                                                                         "goods_product_order_production_date_null",
                                                                         "sys_open_storeprocess_toggle");
            isEditOfNum = result.GetValue("goods_product_order_production_num_is_edit", true).ToBool();
            isLockOfNum = result.GetValue("goods_product_order_production_num_is_lock", false).ToBool();
            calculateType = result.GetValue("stockin_date_type", 0).ToInteger();
            expireProductionDateType = result.GetValue("expire_production_date_type", 0).ToInteger();

            // 防止快捷键打开时调用 Command 命令
            Q("body").SetAttr("no_use", true);
            // The type comes from the form's initial dropdown value and is used for the first
            // table rebuild before any args are examined.
            type = Q("[field=process_type]").IntegerValue;

            // Zone menus for both sides are filled from whatever warehouses the selectors start
            // with. A warehouse id of 0 leaves only the fixed rows.
            int in_ware_id = Q("#sel_inware").IntegerValue;
            int out_ware_id = Q("#sel_outware").IntegerValue;

            this.refZone(in_ware_id, "in");
            this.refZone(out_ware_id, "out");

            // These selectors must run before changeModelByType, because that method clears both
            // tables and the header rows would otherwise be lost.
            subStepProduct = Q("#material_model > tr[mode='sub_step_product']");
            quickProduct = Q("#material_model > tr[mode='quick_product']");
            pSubStepProduct = Q("#product_model > tr[mode='sub_step_product']");
            pQuickProduct = Q("#product_model > tr[mode='quick_product']");

            // processID is still 0 here, so any rows already in the tables are snapshotted and
            // re-created under the new layout.
            changeModelByType(type);
            // This flag is read after the first changeModelByType call, so that call sees the
            // field's initial false value.
            productionDateDefaultNull = result.GetValue("goods_product_order_production_date_null", false).ToBool();

            //判断“仓库拆分开礼盒开关”是否开启
            storeprocessToggle = result.GetValue("sys_open_storeprocess_toggle", 0).ToInteger();
            // With args but no "bom" key, both "processID" and "bomID" are read by indexer, so
            // both keys must be present.
            if(args != null && !args.ContainsKey("bom"))
            {
                // Example: args {processID: 0, bomID: 12} skips LoadOrder and loads BOM 12 below,
                // while {processID: 5, ...} opens order 5 for viewing.
                processID = args["processID"].ToInteger();
                bomID = args["bomID"].ToInteger();

                //禁用类型下拉选项
                Q("#process_info widget[field=process_type]").SetState(ElementState.STATE_DISABLED, 0, true);

                //  查看订单
                if (processID != 0)
                {
                    // Returning here skips the default-producer lookup at the end, so a loaded
                    // order keeps the producer bound from its own row.
                    LoadOrder(processID);
                    Q("#btn_reset").SetStyleAttr("display", "none");
                    return;
                }
                else if (bomID > 0)//选择物料单子
                {
                    // Opening from a BOM forces type 0 and a process count of one unit, formatted
                    // by ModelUtils.ToGoodsNum.
                    Q("[field=process_type]").SetValue(0,true);
                    Q("#process_count").SetValue(ModelUtils.ToGoodsNum(1), true);
                    //重新获取类型，不适用窗体启动时设置默认为系统配置
                    type = Q("[field=process_type]").IntegerValue;
                    // The tables are rebuilt again for type 0 because the dropdown value was just
                    // changed programmatically.
                    changeModelByType(type);
                    
                    Q("body").RemoveAttr("no_use");
                    //因为窗体启动时设置Type值，并且onchange事件隐藏shuiping按钮，Type不改变事件调用，导致隐藏按钮
                    ForEach(e => e.SetStyleAttr("display", "none"), "#btn_save,#btn_submit,#btn_add_process,#btn_batch_add_process");

                    // The header is bound straight from args, so BOM fields such as name and
                    // remark come from the caller's dictionary.
                    Q("#header").Bind(args);

                    int in_ware = Q("#sel_inware").IntegerValue;
                    int out_ware = Q("#sel_outware").IntegerValue;

                    // Materials are bound with the out warehouse and flag 0, and products with the
                    // in warehouse and flag 1, through the same procedure.
                    Q("#material_list").DbBind("process.Process.getDetailByBom", type, out_ware, bomID, 0);
                    Q("#product_list").DbBind("process.Process.getDetailByBom", type, in_ware, bomID, 1);

                    // With a count of 1, the total fee equals the BOM fee, so both fields take
                    // args["fee"].
                    Q("[field=bom_fee]").SetValue(ModelUtils.ToAmount(args["fee"]), true);
                    Q("[field=total_fee]").SetValue(ModelUtils.ToAmount(args["fee"]), true);

                    MaterialListColorChange();
                }
            }

            // Batch path: args["bom"] holds an ordered dictionary with the sub-dictionaries
            // bomInfos, materialInfos, productInfos, totalFee and totalProcessCount.
            if (args != null && args.ContainsKey("bom"))
            {
                OrderedDictionary<string, object> bomData = new OrderedDictionary<string, object>();
                // A null "bom" value leaves the empty dictionary in place, so the Count check
                // below skips the whole batch path.
                if (args.ContainsKey("bom") && args["bom"] != null)
                {
                    bomData = (OrderedDictionary<string, object>)args["bom"];
                }
                if (bomData != null && bomData.Count > 0)
                {
                    BomBatchSelectParam param = new BomBatchSelectParam();

                    param.bomInfos = new Dictionary<int, int>();
                    param.materialInfos = new Dictionary<int, decimal>();
                    param.productInfos = new Dictionary<int, decimal>();
                    // Keys arrive as strings and are turned into ints. Quantity values are unboxed
                    // with a (decimal) cast, so they must already be boxed decimals.
                    foreach (var info in (OrderedDictionary<string, object>)bomData["bomInfos"])
                    {
                        param.bomInfos.Add(info.Key.ToInteger(), info.Value.ToInteger());
                    }

                    foreach (var info in (OrderedDictionary<string, object>)bomData["materialInfos"])
                    {
                        param.materialInfos.Add(info.Key.ToInteger(), (decimal)info.Value);
                    }

                    foreach (var info in (OrderedDictionary<string, object>)bomData["productInfos"])
                    {
                        param.productInfos.Add(info.Key.ToInteger(), (decimal)info.Value);
                    }

                    // Only the last entry survives. If totalFee held two entries, the second one's
                    // value would become param.totalFee.
                    foreach (var info in (OrderedDictionary<string, object>)bomData["totalFee"])
                    {
                        param.totalFee = info.Value.ToDecimal(0);
                    }
                    // totalProcessCount is parsed into the parameter, but the process count shown
                    // below is always set to 1.
                    foreach (var info in (OrderedDictionary<string, object>)bomData["totalProcessCount"])
                    {
                        param.totalProcessCount = info.Value.ToInteger();
                    }

                    //清空原来界面数据
                    Q("#material_list").ListViewClear();
                    Q("#product_list").ListViewClear();

                    //界面赋值
                    Q("#process_count").SetValue(1, true);
                    // edt_total and bom_fee both take the batch's total fee, which matches count 1
                    // times that fee.
                    Q("#edt_total").SetValue(param.totalFee, true);
                    Q("#bom_name").SetValue("批量引用物料单", true);
                    Q("#bom_remark").SetValue("批量引用物料单", true);
                    Q("#bom_fee").SetValue(param.totalFee, true);

                    //显示原料和成品界面数据
                    if (param.bomInfos.Count > 0)
                    {
                        // Each BOM adds only the specs not already in the tables. When two BOMs
                        // share a material, the second one does not add a new row for it.
                        foreach (var info in param.bomInfos)
                        {
                            materialAndProductCalculation(info.Key, param.materialInfos, param.productInfos);
                        }
                    }

                    //汇总
                    FeeTotalChange();
                    //原料合格成品数量合计
                    TotalNumChange();
                    //生产数据标色
                    MaterialListColorChange();
                }
            }

            //设置默认生产员
            int empID = LDB.Cfg.Get("process_producer_id", 0);
            // The producer remembered by OnClickProducer is used only if it still exists and is
            // not disabled. Otherwise the selector is reset to 0.
            Row row = DB.Row("setting.Producer.get", empID);
            if (row == null || row.GetValue("is_disabled", true).ToBool())
            {
                Q("[field=producer_id]").SetValue(0,true);
            }
            else
            {
                Q("[field=producer_id]").SetValue(empID,true);
            }
        }


        /// <summary>
        /// Fills the form from a saved order. It also calls changeModelByType, and both OnLoad and
        /// OnClickSave call it after processID has been set.
        /// </summary>
        private void LoadOrder(int processId)
        {
            Q("#process_info widget[field=process_type]").SetState(ElementState.STATE_DISABLED, 0, true);

            Element process = Q("#process_info");
            Element header = Q("#header");
            List<int> ids = new List<int>();
            // The query uses the processID field rather than the parameter, and every caller
            // passes that same field, so the two agree.
            ids.Add(processID);
            Row row = DB.Row("process.Process.querySome", ids);
            // One row feeds both the process info block and the header, and each element binds the
            // columns whose fields it owns.
            process.Bind(row);
            header.Bind(row);

            status = row["status"].ToInteger();
            type = row["process_type"].ToInteger();
            // processID is nonzero here, so changeModelByType does not snapshot rows and simply
            // rebuilds empty tables before the DbBind calls fill them.
            changeModelByType(type);

            object inWarehouseId = row["in_warehouse_id"];
            object outWarehouseId = row["out_warehouse_id"];

            Q("#process_count").SetValue(ModelUtils.ToGoodsNum(row["process_count"]), true);

            //显示
            Q("#product_list").DbBind("process.Process.getProduceInfo2", type, inWarehouseId, processID, 1);
            Q("#material_list").DbBind("process.Process.getProduceInfo", type, outWarehouseId, processID, 0);

            if (!isEditOfNum)
            {
                // Only live material rows are disabled. Rows marked deleted and the header row are
                // skipped by the selector.
                Q("#material_list").ForEach(e => e.Field("num").SetState(ElementState.STATE_DISABLED, 0, true), ":root > tr:not(.header):not([deleted])");
            }

            // 查看状态的界面设为禁止状态
            if (status != 20)
            {
                // Every editable area and both list menus are disabled, and the command bar is
                // hidden, so an order in any status but 20 can only be viewed.
                Q("#process_info").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#header").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#material_menu").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#product_menu").SetState(ElementState.STATE_DISABLED, 0, true);
                Q(".cmdbar").SetStyleAttr("display", "none");
                Q("#product_list").ForEach(
                        e => e.SetState(ElementState.STATE_DISABLED, 0, true),
                        "edit[field='num'],#material_list edit[field='num']");
            }

            // 快速生产时更改为 1
            if (type != 0)
            {
                // no_use is kept for non-quick types and removed for type 0, matching what
                // OnChangeType does.
                Q("body").SetAttr("no_use", true);
            }
            else
            {
                Q("body").RemoveAttr("no_use");
            }
        }

        #region 货位

        /// <summary>
        /// Rebuilds the "use zone default position" entries for one side. type is "in" or "out" and
        /// completes the ids zone_popup_ and zone_mnu_.
        /// </summary>
        protected void refZone(int warehouseId, string type)
        {
            Element popup = Q("#zone_popup_" + type);
            Element menu = Q("#zone_mnu_" + type);

            if (popup == null || menu == null)
            {
                return;
            }

            // 清除表头行往后的所有货位
            int fixedrows = popup.AttrInt("fixedrows", 0);
            popup.A("option").ForEach(element =>
            {
                if (fixedrows > 0)
                {
                    fixedrows--;
                    return;
                }
                element.Destroy();
            });
            int fixedrowsMnu = menu.AttrInt("fixedrows", 0);
            menu.A("li").ForEach(element =>
            {
                if (fixedrowsMnu > 0)
                {
                    fixedrowsMnu--;
                    return;
                }
                element.Destroy();
            });

            // Clearing happens before this check, so switching to warehouse 0 leaves only the
            // fixed entries.
            if (warehouseId == 0)
            {
                return;
            }

            // 从数据库查询货区
            RowSet rs = DB.Rows("setting.WarehousePosition.getZoneList", warehouseId);
            // Each zone gives one popup option and one menu item, both carrying data-zone_id, and
            // the click handlers below match on that attribute.
            foreach (Row row in rs)
            {
                Element option = new Element("option")
                    .SetData("zone_id", (int)row["zone_id"])
                    .SetText("使用 " + row["zone_no"] + " 的默认货位");
                popup.Append(option);
                Element li = new Element("li")
                    .SetData("zone_id", (int)row["zone_id"])
                    .SetText("使用 " + row["zone_no"] + " 的默认货位");
                menu.Append(li);
            }
        }

        /// <summary>
        /// Applies a zone's default positions to every product row of the in warehouse after a
        /// confirmation.
        /// </summary>
        [MouseClick("#zone_popup_in>option[data-zone_id]")]
        void OnClickUseDefaultPositionIn(Element e, MouseArguments evt)
        {
            // A zone_id of 0 means the option has no zone data, so nothing changes and the user is
            // asked to reload.
            int zone_id = e.GetData("zone_id", 0);
            if (zone_id == 0)
            {
                Alert("货区信息异常，请重新加载单据");
                return;
            }

            if (!Confirm("确定将所有入库货位都设置成默认入库货位吗?"))
            {
                return;
            }
            this.UseDefeultPosition(Q("#sel_inware").IntegerValue, zone_id, Q("#product_list"));
        }

        /// <summary>
        /// Same as the in handler, but it works on the material list with the out warehouse.
        /// </summary>
        [MouseClick("#zone_popup_out>option[data-zone_id]")]
        void OnClickUseDefaultPositionOut(Element e, MouseArguments evt)
        {
            int zone_id = e.GetData("zone_id", 0);
            if (zone_id == 0)
            {
                Alert("货区信息异常，请重新加载单据");
                return;
            }

            if (!Confirm("确定将所有出库货位都设置成默认入库货位吗?"))
            {
                return;
            }
            this.UseDefeultPosition(Q("#sel_outware").IntegerValue, zone_id, Q("#material_list"));
        }

        /// <summary>
        /// Resets every row's position and then asks for defaults. Rows the query gives no default
        /// for end up empty and highlighted by UseSomeDefeultPosition.
        /// </summary>
        protected void UseDefeultPosition(int warehouseId, int useZoneId, Element element)
        {
            var spec_list = new List<Dictionary<string, object>>();
            foreach (Element tr in element.Rows())
            {
                // Fields(true, "spec_id") gives a dictionary carrying the row's spec id. defect
                // false is added so the query looks up positions for non-defect stock.
                Dictionary<string, object> item = tr.Fields(true, "spec_id");
                item["defect"] = false; // 修补好的
                spec_list.Add(item);

                // 把之前的货位清空
                tr.SetData("position_id", 0).SetAttr("changed", string.Empty);
                tr.Field("position_no").SetValue(string.Empty);
            }

            this.UseSomeDefeultPosition(spec_list, warehouseId, useZoneId, element);
        }

        /// <summary>
        /// Looks up one default position per spec in the given zone and writes it to every row of
        /// the element with that data-spec_id.
        /// </summary>
        protected void UseSomeDefeultPosition(List<Dictionary<string, object>> specList, int warehouseId, int zoneId, Element element)
        {
            // Each returned row carries spec_id, position_id and position_no. Specs without a
            // default simply do not appear in the result.
            RowSet rs = DB.Rows("wms.PositionCapacity.getDefaultPosition", warehouseId, zoneId, specList);
            foreach(Row row in rs)
            {
                int spec_id = (int)row["spec_id"];
                int position_id = (int)row["position_id"];
                string position_no = (string)row["position_no"];

                // Every row sharing the spec id gets the position, so two rows of the same spec
                // get the same default position.
                element.ForEach(tr =>
                {
                    tr.SetData("position_id", position_id);
                    tr.Field("position_no").SetValue(position_no);
                    tr.SetAttr("changed", string.Empty);
                }, string.Format("[data-spec_id={0}]", spec_id));
            }

            // 清除无货位的颜色
            foreach(Element tr in element.Rows())
            {
                // A row left without a position number after the lookup gets a pink background on
                // its position cell. A row with one is reset to transparent.
                string position_no = tr.Field("position_no").StringValue;
                if (string.IsNullOrEmpty(position_no))
                {
                    tr.Q("#position_no").SetStyleAttr("background-color", "#FFB5C5");

                }
                else
                {
                    tr.Q("#position_no").SetStyleAttr("background-color", "transparent");
                }
            }
        }

        /// <summary>
        /// Clears every position on one side after a confirmation. The side comes from the button's
        /// parent: zone_popup_out means materials, anything else means products.
        /// </summary>
        [MouseClick("#btn_no_shelve_up")]
        void OnClickNoShelveUp(Element element)
        {
            if (!Confirm("确定入库不上架吗? 同意将清除所有入库货位!"))
            {
                return;
            }

            Element listElement = element.Parent.Attr("id").Equals("zone_popup_out")
                                  ? Q("#material_list")
                                  : Q("#product_list");

            // position_id goes to 0 and changed is set, so a later save sends position 0 for each
            // of these rows.
            foreach (Element tr in listElement.Rows())
            {
                tr.SetData("position_id", 0);
                tr.Field("position_no").SetValue(string.Empty);
                tr.Q("#position_no").SetStyleAttr("background-color", "transparent");
                tr.SetAttr("changed", string.Empty);
            }
        }

        /// <summary>
        /// Removes only the highlight from every position cell on the chosen side, leaving position
        /// data untouched.
        /// </summary>
        [MouseClick("#btn_clear_color")]
        void OnClickClearColorFlag(Element element)
        {
            if (!Confirm("确定清空所有货位的颜色标记？"))
            {
                return;
            }

            Element listElement = element.Parent.Attr("id").Equals("zone_popup_out")
                                  ? Q("#material_list")
                                  : Q("#product_list");
            foreach (Element tr in listElement.Rows())
            {
                tr.Q("#position_no").SetStyleAttr("background-color", "transparent");
            }
        }

        /// <summary>
        /// Menu form of OnClickNoShelveUp: only checked, non-header rows of the side named by the
        /// menu's parent id are cleared.
        /// </summary>
        [Command("#mnu_no_shelve_up")]
        void OnClickMnuNoShelveUp(Element e)
        {
            if (!Confirm("确定入库不上架吗? 同意将清除所选入库货位!"))
            {
                return;
            }

            string selector = e.Parent.Attr("id").Equals("zone_mnu_out") ? "#material_list" : "#product_list";

            ForEach(
                element =>
                {
                    element.SetData("position_id", 0);
                    element.Field("position_no").SetValue(string.Empty);
                    element.Q("#position_no").SetStyleAttr("background-color", "transparent");
                    element.SetAttr("changed", string.Empty);
                },
                selector + " > tr:checked:not(.header)");
        }

        /// <summary>
        /// Menu form of OnClickClearColorFlag, limited to checked non-header rows.
        /// </summary>
        [Command("#mnu_clear_color")]
        void OnClickMnuClearColorFlag(Element e)
        {
            if (!Confirm("确定清除所选货位的颜色标记？"))
            {
                return;
            }

            string selector = e.Parent.Attr("id").Equals("zone_mnu_out") ? "#material_list" : "#product_list";
            ForEach(
                element =>
                {
                    element.Q("#position_no").SetStyleAttr("background-color", "transparent");
                },
                selector + " > tr:checked:not(.header)");
        }

        /// <summary>
        /// Menu form of the default-position action, limited to checked rows. The parent menu id
        /// picks both the list and the warehouse.
        /// </summary>
        [Command("#zone_mnu_out>li[data-zone_id],#zone_mnu_in>li[data-zone_id]")]
        void OnUseDefaultPositionMnu(Element e)
        {
            int zoneId = e.GetData("zone_id", 0);
            if (zoneId == 0)
            {
                Alert("货区信息异常，请重新加载单据");
                return;
            }
            if (!Confirm("确定将选择货品的入库货位都设置成默认入库货位吗?"))
            {
                return;
            }
            string pmlist = e.Parent.Attr("id").Equals("zone_mnu_out") ? "material_list" : "product_list";
            // Material rows use the out warehouse and product rows the in warehouse, the same
            // pairing the popup handlers use.
            int warehouseId = pmlist.Equals("material_list")
                              ? Q("#sel_outware").IntegerValue
                              : Q("#sel_inware").IntegerValue;
            var specList = new List<Dictionary<string, object>>();

            // Q returns the first match or null, so null here means no row on that side is
            // checked.
            Element selectedTr = Q("#" + pmlist + " > tr:checked");
            if(selectedTr == null)
            {
                Alert("请选择货品!");
                return;
            }
            ForEach(
                element =>
                {
                    // Each checked row contributes its spec id with defect false, and its position
                    // is cleared first so rows without a default get highlighted afterwards.
                    var item = element.Fields(true, "spec_id");
                    item["defect"] = false; // 修补好的
                    specList.Add(item);

                    // 把之前的货位清空, 为了取默认值后画色
                    element.SetData("position_id", 0).SetAttr("changed", string.Empty);
                    element.Field("position_no").SetValue(string.Empty);
                },
                "#" + pmlist + " > tr:checked:not(.header)");
            // The string overload is called with the list id, so the lookup works on the list
            // re-queried by that id.
            this.UseSomeDefeultPosition(specList, warehouseId, zoneId, pmlist);
        }

        /// <summary>
        /// Does the same work as the element overload, but takes the list id and re-queries the
        /// list for each result row and for the colouring pass.
        /// </summary>
        protected void UseSomeDefeultPosition(List<Dictionary<string, object>> specList, int warehouseId, int zoneId, string pmList)
        {
            RowSet rs = DB.Rows("wms.PositionCapacity.getDefaultPosition", warehouseId, zoneId, specList);
            foreach(Row row in rs)
            {
                int spec_id = (int)row["spec_id"];
                int position_id = (int)row["position_id"];
                string position_no = (string)row["position_no"];

                Q("#" + pmList).ForEach(tr =>
                {
                    tr.SetData("position_id", position_id);
                    tr.Field("position_no").SetValue(position_no);
                    tr.SetAttr("changed", string.Empty);
                }, string.Format("[data-spec_id={0}]", spec_id));
            }

            // 清除无货位的颜色
            foreach (Element tr in Q("#" + pmList).Rows())
            {
                string position_no = tr.Field("position_no").StringValue;
                if (string.IsNullOrEmpty(position_no))
                {
                    tr.Q("#position_no").SetStyleAttr("background-color", "#FFB5C5");

                }
                else
                {
                    tr.Q("#position_no").SetStyleAttr("background-color", "transparent");
                }
            }
        }

        //行选择货位 - 默认货位
        [Click(".btn_sel_pos")]
        protected void OnClickPositionSelect(Element e)
        {
            // Walks up from the button to its cell, row and table, stopping if any parent is
            // missing. The table id decides the warehouse.
            Element td = e.Parent;
            if (td == null)
            {
                return;
            }
            Element tr = td.Parent;
            if (tr == null)
            {
                return;
            }
            Element table = tr.Parent;
            if (table == null)
            {
                return;
            }
            // A row in product_list uses the in warehouse. Any other table uses the out warehouse.
            int warehouseId = table.Attr("id").Equals("product_list")
                ? Q("#sel_inware").IntegerValue
                : Q("#sel_outware").IntegerValue;

            // Defect 0 asks the picker for normal positions of this row's spec in that warehouse.
            var param = new PositionSelectParams
                        {
                            WarehouseId = warehouseId,
                            SpecId = tr.GetData("spec_id", 0).ToInteger(),
                            Defect = 0
                        };

            // Only on OK are the position number, position_id and changed "1" written. Cancelling
            // leaves the row as it was.
            if (DoModal<PositionSelectWindow, PositionSelectParams>(null, param) == IDOK)
            {
                td.Q("[field='position_no']").SetValue(param.PositionNO);
                tr.SetData("position_id", param.PositionId).SetAttr("changed", "1");
            }
        }

        #endregion

        [SelectChanged("[field=producer_id]")]
        void OnClickProducer()
        {
            // The chosen producer is stored in local config, and OnLoad reads it back as the
            // default next time.
            object empId = Q("[field=producer_id]").GetValue();
            LDB.Cfg.Set("process_producer_id", empId);
        }

        #region 引用物料单

        //引用物料单
        [Click("#btn_add_process")]
        void OnClickAddProcess()
        {
            // With a batch "bom" in args the single-BOM reference is refused.
            if (args != null && args.ContainsKey("bom"))
            {
                Alert("只有新建单据时可以引用物料清单");
                return;
            }

            // The current length of deleteIds is remembered so a cancelled dialog can remove
            // exactly the ids queued below.
            int queued = deleteIds.Count;
            // When either table has rows, the user is warned and every row's rec id, including new
            // rows, is queued for deletion before the dialog opens.
            if (Q("#material_list > tr:not(.header)") != null || Q("#product_list > tr:not(.header)") != null)
            {
                Alert("引用物料单会清空已选货品");
                Q("#material_list").ForEach(element =>
                {
                    deleteIds.Add(element.RecId());
                }, "tr:not(.header)");
                Q("#product_list").ForEach(element =>
                {
                    deleteIds.Add(element.RecId());
                }, "tr:not(.header)");
            }
            Dictionary<string, object> param = new Dictionary<string, object>();

            // BomSelectWindow fills param with the header values and bom_id. Only on OK are they
            // bound and the rows loaded.
            if (DoModal<BomSelectWindow, Dictionary<string, object>>(null, param) == IDOK)
            {
                Q("#header").Bind(param);

                int in_ware = Q("#sel_inware").IntegerValue;
                int out_ware = Q("#sel_outware").IntegerValue;

                Q("#material_list").DbBind("process.Process.getDetailByBom", type, out_ware, param["bom_id"].ToInteger(), 0);
                // Products come from getDetailByBom2 while materials come from getDetailByBom,
                // each with its own warehouse and flag.
                Q("#product_list").DbBind("process.Process.getDetailByBom2", type, in_ware, param["bom_id"].ToInteger(), 1);
                if (isLockOfNum)
                {
                    Q("#material_list").ForEach(e => e.Field("num").SetState(ElementState.STATE_DISABLED, 0, true), ":root > tr:not(.header):not([deleted])");
                }
                // Example: with productionDateDefaultNull false, every product row gets today as
                // its production date and its defval, or null when the flag is true.
                String productDateNow = productionDateDefaultNull ? null : Session.Now.ToString("yyyy-MM-dd");
                //成品恢复成生产时间为当天，保质期不自动截止
                Q("#product_list").ForEach(e =>
                {
                    e.Field("production_date").SetValue(productDateNow).SetAttr("defval", productDateNow);
                    // For type 0 with a real date, OnProductChange derives each row's expiry date
                    // from the new production date.
                    if(type == 0&&productDateNow!= null)
                    {
                        OnProductChange(e);
                    }
                    if (isLockOfNum)
                    {
                        e.Field("num").SetState(ElementState.STATE_DISABLED, 0, true);
                    }
                 }, ":root > tr:not(.header):not([deleted])");

                //汇总
                FeeTotalChange();
                //原料合格成品数量合计
                TotalNumChange();
                //生产数据标色
                MaterialListColorChange();

            }
            else
            {
                // Cancelling undoes the queueing. Example: queued was 3 and the count is now 7, so
                // four ids are removed starting at index 3.
                deleteIds.RemoveRange(queued, deleteIds.Count - queued);
            }
        }

        //批量引用物料单
        [Click("#btn_batch_add_process")]
        [MouseClick("#btn_batch_add_process")]
        void OnClickBatchAddProcess()
        {
            // This guard passes when args is null or holds "bom", and returns when args exists
            // without "bom".
            if (args != null && !args.ContainsKey("bom"))
            {
                Alert("只有新建单据时可以引用物料清单");
                return;
            }

            if (Q("#material_list > tr:not(.header)") != null || Q("#product_list > tr:not(.header)") != null)
            {
                Alert("引用物料单会清空已选货品");
                Q("#material_list").ForEach(element =>
                {
                    deleteIds.Add(element.RecId());
                }, "tr:not(.header)");
                Q("#product_list").ForEach(element =>
                {
                    deleteIds.Add(element.RecId());
                }, "tr:not(.header)");
            }
            // BomBatchSelectWindow fills bomInfos, materialInfos, productInfos and totalFee, which
            // are used the same way as in OnLoad's batch path.
            BomBatchSelectParam param = new BomBatchSelectParam();
            if (DoModal<BomBatchSelectWindow, BomBatchSelectParam>(null, param) == IDOK)
            {
                //清空原来界面数据
                Q("#material_list").ListViewClear();
                Q("#product_list").ListViewClear();

                //界面赋值
                Q("#process_count").SetValue(1, true);
                Q("#edt_total").SetValue(param.totalFee, true);
                Q("#bom_name").SetValue("批量引用物料单", true);
                Q("#bom_remark").SetValue("批量引用物料单", true);
                Q("#bom_fee").SetValue(param.totalFee, true);

                //显示原料和成品界面数据
                if (param.bomInfos.Count > 0)
                {
                    foreach (var info in param.bomInfos)
                    {
                        materialAndProductCalculation(info.Key, param.materialInfos, param.productInfos);
                    }
                }

                //汇总
                FeeTotalChange();
                //原料合格成品数量合计
                TotalNumChange();
                //生产数据标色
                MaterialListColorChange();
            }
        }

        //批量引用物料单（增加原料，新增成品）
        [MouseClick("#btn_batch_add_multiprocess")]
        void OnClickBatchAddMultiProcess()
        {

            // isMulti is set and the dialog is shown, but its result and the parameter are not
            // read afterwards.
            BomBatchSelectParam param = new BomBatchSelectParam();
            param.isMulti = true;
            DoModal<BomBatchSelectWindow, BomBatchSelectParam>(null, param);
        }

        /// <summary>
        /// Adds one BOM's rows to both tables. Specs already present are skipped, and quantities
        /// come from the materialInfos and productInfos dictionaries keyed by spec id, not from the
        /// BOM rows.
        /// </summary>
        void materialAndProductCalculation(int bomId, Dictionary<int, decimal> materialInfos, Dictionary<int, decimal> productInfos)
        {
            int in_ware = Q("#sel_inware").IntegerValue;
            int out_ware = Q("#sel_outware").IntegerValue;

            var MaterialList = DB.Call("process.Process.getDetailByBom", type, out_ware, bomId, 0) as IList<object>;
            foreach (Row row in MaterialList)
            {
                int specId = row["spec_id"].ToInteger();
                // Existing rows are matched by a rec_id attribute equal to the spec id.
                Element material = Q(string.Format("#material_list > tr[rec_id={0}]", specId));
                // The dictionary indexer throws KeyNotFoundException if the BOM returns a spec
                // missing from materialInfos, so every spec of every BOM must have an entry.
                string pnum = ModelUtils.ToGoodsNum(materialInfos[specId]);
                if (material == null)
                {
                    // The step template is the default, and type 0 swaps in the quick template
                    // before anything is appended.
                    Element template = Q("#template > tr").Clone();
                    if (type == 0)
                    {
                        template = Q("#quick_template > tr").Clone();
                    }
                    // 填充字段与数据
                    template.AppendTo(Q("#material_list"), true).Bind(row, "spec_id", "process.Process.getDetailByBom").Field("num").SetValue(pnum);
                    template.Field("total_num").SetValue(pnum);
                    if (isLockOfNum)
                    {
                        template.Field("num").SetState(ElementState.STATE_DISABLED, 0, true);
                    }
                }

            }

            var ProductList = DB.Call("process.Process.getDetailByBom2", type, in_ware, bomId, 1) as IList<object>;
            foreach (Row row in ProductList)
            {
                int specId = row["spec_id"].ToInteger();
                int validityDays = row["validity_days"].ToInteger();
                Element product = Q(string.Format("#product_list > tr[rec_id={0}]", specId));
                // Same rule as for materials: every product spec returned must be a key in
                // productInfos.
                string pnum = ModelUtils.ToGoodsNum(productInfos[specId]);
                if (product == null)
                {
                    Element template = Q("#product_template > tr").Clone();
                    if (type == 0)
                    {
                        template = Q("#quick_product_template > tr").Clone();
                    }
                    // 填充字段与数据
                    Element tr = template.AppendTo(Q("#product_list"), true).Bind(row, "spec_id", "process.Process.getDetailByBom2");
                    tr.Field("num").SetValue(pnum);
                    if (isLockOfNum)
                    {
                        tr.Field("num").SetState(ElementState.STATE_DISABLED, 0, true);
                    }
                    tr.Field("total_num").SetValue(pnum);
                    String productDateNow = productionDateDefaultNull ? null : Session.Now.ToString("yyyy-MM-dd");
                    //成品恢复成生产时间为当天，保质期不自动截止
                    tr.Field("production_date").SetValue(productDateNow).SetAttr("defval", productDateNow);
                    // Example: validity_days 15 and a production date of day 30 give an expiry of
                    // day 45. This runs only for type 0, calculateType 0 and a non-null date.
                    if (type == 0 && validityDays != 0 && calculateType == 0 && productDateNow != null)
                    {
                        DateTime pd = DateTime.Parse(productDateNow);
                        tr.Field("expire_date").SetValue(pd.Add(TimeSpan.FromDays(validityDays)));
                    }
                }
            }
        }
        #endregion

        #region 抓取原料
        /// <summary>
        /// After import, available stock is refreshed against the out warehouse and the rows are
        /// coloured, since imported rows carry their own available_num.
        /// </summary>
        [Click("[import_code='goods_material'] button")]
        void OnImportMaterialGoods(Element btn)
        {
            importProcessMaterialGoods("#material_list", false);
            WarehouseChange(Q("#material_list"),Q("#sel_outware").IntegerValue);
            MaterialListColorChange();
        }

        /// <summary>
        /// Products are imported without a stock refresh or colouring.
        /// </summary>
        [Click("[import_code='goods_product'] button")]
        void OnImportProductGoods(Element btn)
        {
            importProcessGoods("#product_list", true);
        }

        //导入原料，已存在的货品累加数量
        void importProcessMaterialGoods(string listName, bool isProduct)
        {
            // The import query is given the in warehouse and the isProduct flag along with the
            // current type.
            int in_ware = Q("#sel_inware").IntegerValue;
            RowSet rs = Q("[import_code=goods_material]").importQuery("process.Process.importProcessGoods", isProduct, type, in_ware);
            if (rs == null)
            {
                return;
            }
            Element template = Q("#template >tr");
            if (type == 0)
            {
                template = Q("#quick_template > tr");
            }
            foreach (Row row in rs)
            {
                // An import row whose spec already has a live row is merged. Example: existing num
                // 2, imported num 3 and process count 4 give num 5 and total_num 20.
                int specId = row["spec_id"].ToInteger();
                Element exist = Q(string.Format("{0} > tr:not([deleted])[data-spec_id={1}]", listName, specId));
                if (exist != null)
                {
                    Element numField = exist.Field("num");
                    numField.SetValue(numField.DecimalValue + row["num"].ToDecimal(0), true);
                    exist.Field("total_num").SetValue(ModelUtils.ToGoodsNum(numField.DecimalValue * Q("#process_count").DecimalValue), true);
                    continue;
                }
                // A new row binds only the listed columns, gets the spec id as data, and gets
                // rec_id 0 so the save treats it as new.
                Element tr = template.Clone();
                tr.AppendTo(Q(listName), true)
                    .Bind(row, new[] { "goods_name", "spec_name", "spec_code", "num", "barcode", "spec_no", "goods_no", "available_num" })
                    .SetData("spec_id", row["spec_id"]).SetAttr("rec_id", 0)
                    .Field("total_num").SetValue(ModelUtils.ToGoodsNum(row["num"].ToDecimal(0) * Q("#process_count").DecimalValue), true);
                if (!isEditOfNum)
                {
                    tr.Field("num").SetState(ElementState.STATE_DISABLED, 0, true);
                }
            }
        }

        //导入成品，已存在的货品累加数量
        void importProcessGoods(string listName, bool isProduct)
        {
            // Same import and merge rules as importProcessMaterialGoods, but it uses the product
            // templates, binds validity_days too and sets the default production date.
            int in_ware = Q("#sel_inware").IntegerValue;
            RowSet rs = Q("[import_code=goods_material]").importQuery("process.Process.importProcessGoods", isProduct, type, in_ware);
            if (rs == null)
            {
                return;
            }
            Element template = Q("#product_template >tr");
            if (type == 0)
            {
                template = Q("#quick_product_template >tr");
            }
            foreach (Row row in rs)
            {
                int specId = row["spec_id"].ToInteger();
                Element exist = Q(string.Format("{0} > tr:not([deleted])[data-spec_id={1}]", listName, specId));
                if (exist != null)
                {
                    Element numField = exist.Field("num");
                    numField.SetValue(numField.DecimalValue + row["num"].ToDecimal(0), true);
                    exist.Field("total_num").SetValue(ModelUtils.ToGoodsNum(numField.DecimalValue * Q("#process_count").DecimalValue), true);
                    continue;
                }
                Element tr = template.Clone();
                tr.AppendTo(Q(listName), true)
                    .Bind(row, new[] { "goods_name", "spec_name", "spec_code", "num", "barcode", "spec_no", "goods_no", "validity_days", "available_num" })
                    .SetData("spec_id", row["spec_id"]).SetAttr("rec_id", 0)
                    .Field("total_num").SetValue(ModelUtils.ToGoodsNum(row["num"].ToDecimal(0) * Q("#process_count").DecimalValue), true);
                // Only newly added product rows get the default production date. Merged rows keep
                // their own date.
                String productDateNow = productionDateDefaultNull ? null : Session.Now.ToString("yyyy-MM-dd");
                tr.Field("production_date").SetValue(productDateNow).SetAttr("defval", productDateNow);
            }
        }

        #endregion

        #region 添加原料和成品
        [Click("#btn_add_material,#btn_add_product")]
        void OnAddMaterial(Element e)
        {
            // Both buttons open the picker with the out warehouse and per-spec quantities, and the
            // id of the clicked button decides which table receives the result.
            int warehouseId = Q("#sel_outware").IntegerValue;
            var param = new OmsGoodsSpecSelectParams { Multiple = true, WarehouseId = warehouseId, WithNumber = true };
            if (DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, param) == IDOK)
            {
                // This local string shadows the type field, so the process type is read as
                // this.type further down.
                string type = e.Attr("id");
                List<int> specIds = param.SpecIds; 
                List<int> newSpecIds = new List<int>();
                List<decimal> numbers = param.Numbers;
                List<decimal> newNumbers = new List<decimal>();

                // Picked specs already live in the target table only get their quantity added.
                // Example: existing num 4 plus picked 2 gives 6. Only the rest go into newSpecIds
                // and newNumbers.
                for(var i=0;i<specIds.Count;i++)
                {
                    if (type == "btn_add_material")
                    {
                        //原料已存在时累加数量
                        Element existingTr = Q(string.Format("#material_list >tr[data-spec_id={0}]:not([deleted])", specIds[i]));
                        if (existingTr != null)
                        {
                            existingTr.Q("edit[field='num']").SetValue(ModelUtils.ToGoodsNum(existingTr.Q("edit[field='num']").DecimalValue + numbers[i]));
                            continue;
                        }
                    }
                    else
                    {
                        //成品已存在时累加数量
                        Element existingTr = Q(string.Format("#product_list >tr[data-spec_id={0}]:not([deleted])", specIds[i]));
                        if (existingTr != null)
                        {

                            existingTr.Q("edit[field='num']").SetValue(ModelUtils.ToGoodsNum(existingTr.Q("edit[field='num']").DecimalValue + numbers[i]));
                            continue;
                        }
                    }
                    newSpecIds.Add(specIds[i]);
                    newNumbers.Add(numbers[i]);
                }

                if (newSpecIds.Count > 0)
                {
                    RowSet rs;
                    int lastId = 0;
                    Element material_template = Q("#template > tr");
                    Element product_template = Q("#product_template > tr");
                    if (type == "btn_add_material")
                    {
                        if (this.type == 0)
                        {
                            material_template = Q("#quick_template > tr");
                        }
                        int out_ware = Q("#sel_outware").IntegerValue;
                        Element material_list = Q("#material_list");
                        // newNumbers[i] is matched to rs[i] by position, so getSpec must return
                        // one row per id in the same order as newSpecIds.
                        rs = DB.Rows("process.Process.getSpec", newSpecIds, this.type, out_ware);
                        for (int i = 0; i < rs.Count; i++)
                        {
                            var row = rs[i];
                            lastId = (int)row["spec_id"];
                            Element newMaterialTr = material_template.Clone();
                            // New material rows get rec_id 0, are bound through getSpec's columns
                            // and take the picked quantity as num.
                            newMaterialTr.AppendTo(material_list, true).Bind(row, "spec_id", "process.Process.getSpec").SetAttr("rec_id", 0).Field("num").SetValue(ModelUtils.ToGoodsNum(newNumbers[i]));
                            if (!isEditOfNum)
                            {
                                newMaterialTr.Field("num").SetState(ElementState.STATE_DISABLED, 0, true);
                            }
                        }
                    }
                    else
                    {
                        if (this.type == 0)
                        {
                            product_template = Q("#quick_product_template > tr");
                        }
                        int in_ware = Q("#sel_inware").IntegerValue;
                        Element product_list = Q("#product_list");
                        rs = DB.Rows("process.Process.getSpec", newSpecIds, this.type, in_ware);
                        for (int i = 0; i < rs.Count; i++)
                        {
                            var row = rs[i];
                            lastId = (int)row["spec_id"];
                            Element newProductTr = product_template.Clone();
                            Element tr = newProductTr.AppendTo(product_list, true).Bind(row, "spec_id", "process.Process.getSpec").SetAttr("rec_id", 0);
                            // Each new product row gets the default production date, or null, as
                            // both its value and its defval.
                            String productDateNow = productionDateDefaultNull ? null : Session.Now.ToString("yyyy-MM-dd");
                            tr.Field("production_date").SetValue(productDateNow).SetAttr("defval", productDateNow);
                            tr.Field("num").SetValue(ModelUtils.ToGoodsNum(newNumbers[i]));
                        }
                    }
                }
                // Merged quantities above change only num, so totals and stock colours are
                // recomputed here for both tables.
                TotalNumChange();
                MaterialListColorChange();
            }
        }

        #endregion

        #region 选批次
        //选择批次-明细表
        [Click(".btn_sel_batch")]
        protected void OnClickBatchSelect(Element e)
        {
            // Batches are always looked up in the out warehouse by the row's spec_no, without
            // other-batch entries.
            Element td = e.Parent;
            if (td == null)
            {
                return;
            }
            Element tr = td.Parent;
            if (tr == null)
            {
                return;
            }
            int warehouseId = Q("#sel_outware").IntegerValue;
            string specNo = tr.Field("spec_no").StringValue;
            var param = new StockBatchSelectParams { WarehouseId = warehouseId, OtherBatch = false, SpecNo = specNo };

            if (DoModal<StockBatchSelectWindow, StockBatchSelectParams>(null, param) == IDOK)
            {
                td.Q("[field='batch_no']").SetValue(param.BatchNO);
                tr.SetData("batch_id", param.BatchId);
                // When the chosen batch brings a position, that position replaces the row's.
                // Otherwise the row keeps its current position.
                if (param.PositionId != 0 && param.PositionNo != null)
                {//选择批次时顺便带入货位号，增加对话框弹出及切换批次判断货位是否变化
                    tr.Field("position_no").SetValue(param.PositionNo);
                    tr.SetData("position_id", param.PositionId);
                }
                // changed "1" is set whether or not the position was replaced.
                tr.SetAttr("changed", "1");

            }
        }

        #endregion

        #region 删除表格
        //删除行,只对明细表有效
        [Click("#material_delete,#product_delete")]
        [DblClickTR("#material_list,#product_list")]
        [Command("#material_delete,#product_delete")]
        void OnDoubleClick(Element e)
        {
            // For an opened order whose status is not 20, deletion is refused. The (int) cast
            // requires args["processID"] to be a boxed int.
            if (args != null && args.ContainsKey("processID") && (int)args["processID"] != 0 && status.ToInteger() != 20)
            {
                return;
            } List<Element> list = new List<Element>();
            // The id of the clicked element picks the table: material_delete, product_delete, or,
            // for a double-click, the element's own id used as a table selector.
            string id = e.Attr("id");
            if (id == "material_delete")
            {
                list = A("#material_list > tr:checked");
            }
            else if (id == "product_delete")
            {
                list = A("#product_list > tr:checked");
            }
            else
            {
                list = A($"#{id} > tr:checked");
            }

            // With no checked rows nothing happens.
            if (list.Count == 0)
            {
                return;
            }
            // Rows are only marked deleted and unchecked, never removed, so the save code can
            // still collect their rec ids from tr[deleted].
            list.ForEach(el =>
            {
                // 标记删除
                el.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED);
            });
        }
        #endregion

        #region 复制数量到所有

        [LostFocus("#material_list > tr [field]")]
        protected void OnLostFocusMaterial(Element el)
        {
            // Remembers the field so the copy-to-all buttons can find it later by UID.
            this.lastMateChangeUid = el.UID;
        }

        [LostFocus("#product_list > tr [field]")]
        protected void OnLostFocusProduct(Element el)
        {
            this.lastProdChangeUid = el.UID;
        }

        [Click("#material_num_to_all")]
        void MaterialNumToAll()
        {
            // ElementByUID may return null once the element is gone, and in that case the copy is
            // skipped.
            Element element = Element.ElementByUID(Hwnd(), lastMateChangeUid);
            if (element == null)
            {
                return;
            }
            // The value is formatted once with ToGoodsNum and then written to every edit with a
            // field attribute in the material table, not only the num edits.
            string num = ModelUtils.ToGoodsNum(element.DecimalValue);
            // Totals are refreshed through FeeTotalChange, which recomputes total_num and the
            // colours.
            Q("#material_list").ForEach(e => e.SetValue(num), "tr edit[field]");
            //原料合格成品数量合计
            FeeTotalChange();
        }

        [Click("#product_num_to_all")]
        void ProductNumToAll()
        {
            Element element = Element.ElementByUID(Hwnd(), lastProdChangeUid);
            if (element == null)
            {
                return;
            }
            string num = ModelUtils.ToGoodsNum(element.DecimalValue);
            // For products only the num edits of the table's own rows are overwritten.
            Q("#product_list").ForEach(e => e.SetValue(num), ":root > tr edit[field='num']");
            //原料合格成品数量合计
            FeeTotalChange();
        }
        #endregion 

        #region 算出总额
        [EditValueChanged("#process_count,#bom_fee")]
        void OnSelectFeeTotalChange(Element e)
        {
            // Changing either the process count or the BOM fee recomputes the whole order.
            FeeTotalChange();
        }

        /// <summary>
        /// Recomputes the total fee and then each row's total. The early return on an invalid
        /// bom_fee also skips the row totals and colouring.
        /// </summary>
        void FeeTotalChange()
        {
            //如果成品BOM金额栏异常退出return
            if (Q("#header").Q("widget[field='bom_fee'][invalid]") != null)
            {
                return;
            }

            string processCountText = Q("#process_count").StringValue;
            decimal processCount = 0;
            if (!string.IsNullOrEmpty(processCountText))
            {
                // decimal.Parse throws FormatException on text that is not a number, and empty
                // text counts as a count of 0.
                processCount = decimal.Parse(processCountText);
            }

            //根据物料单计算出生产单总金额，用于后续界面显示和数据提交。
            decimal bomFee = Q("#bom_fee").DecimalValue;
            // Example: count 3 and BOM fee 12.50 give a total of 37.50. A negative count or fee
            // leaves the total unchanged.
            if (processCount >= 0 && bomFee >= 0)
            {
                Q("#edt_total").SetValue(ModelUtils.ToAmount(processCount * bomFee), true);
            }

            //生产数量变化时，原料合格成品数量合计
            TotalNumChange();
            //生产数据标色
            MaterialListColorChange();
        }

        /// <summary>
        /// Sets each live row's total_num to process count times that row's unit num. Example:
        /// count 4 and num 2.5 give 10.
        /// </summary>
        void TotalNumChange()
        {
            string processCountText = Q("#process_count").StringValue;
            decimal count = 0;
            //数量为空返回0
            if (!string.IsNullOrEmpty(processCountText))
            {
                count = decimal.Parse(processCountText);
            }

            Element materiallist = Q("#material_list");
            Element productlist = Q("#product_list");


            materiallist.ForEach(element =>
            {
                // Material rows with a negative num keep their old total. A num of 0 gives a total
                // of 0.
                decimal unit_num = element.Q("[field=num]").DecimalValue;
                if (unit_num < 0)
                {
                    return;
                }
                element.Q("[field=total_num]").SetValue(ModelUtils.ToGoodsNum(count * unit_num));
            }, "tr:not([deleted]):not(.header)");
            productlist.ForEach(element =>
            {
                // Product rows with a num of zero or less keep their old total, so a zero product
                // num is never written as a zero total.
                decimal unit_num = element.Q("[field=num]").DecimalValue;
                if (unit_num <= 0)
                {
                    return;
                }
                element.Q("[field=total_num]").SetValue(ModelUtils.ToGoodsNum(count * unit_num));
            }, "tr:not([deleted]):not(.header)");
        }

        /// <summary>
        /// Marks material rows whose total need exceeds stock. Example: available 8 and total 10
        /// give blue text on red. Equal or greater stock resets to black on white.
        /// </summary>
        void MaterialListColorChange()
        {
            Element materiallist = Q("#material_list");
            materiallist.ForEach(element =>
            {
                decimal totalnum = element.Q("[field=total_num]").DecimalValue;
                decimal availableNum = element.Q("[field=available_num]").DecimalValue;
                if (availableNum < totalnum)
                {
                    element.SetStyleAttr("color", "blue");
                    element.SetStyleAttr("background", "red");
                }
                else
                {
                    element.SetStyleAttr("color", "black");
                    element.SetStyleAttr("background", "white");
                }

            }, "tr:not([deleted]):not(.header)");
        }

        /// <summary>
        /// Resets product rows to black on white. ExchangeProductMaterial calls it so rows that
        /// came from the material table lose their shortage colour.
        /// </summary>
        void CleanProductListColorChange()
        {
            Element productlist = Q("#product_list");
            productlist.ForEach(element =>
            {
                element.SetStyleAttr("color", "black");
                element.SetStyleAttr("background", "white");
            }, "tr:not([deleted]):not(.header)");
        }
        #endregion


        #region 递交，保存

        /// <summary>
        /// Collects the header and detail rows and calls the create or update procedure. It returns
        /// true on success, while a DbException is shown and gives false.
        /// </summary>
        bool ProcessSave(bool isSubmit)
        {
            // Only inputs not marked not_update or not_insert are sent, and the header's inputs
            // are merged into the same collection.
            var process_data = Q("#process_info").Inputs("[field]:not([not_update]):not([not_insert])");
            process_data.Append(Q("#header").Inputs("[field]:not([not_update]):not([not_insert])"));
            // The three numeric header values are converted through their string form, and text
            // that does not convert becomes 0.
            process_data["bom_fee"] = process_data["bom_fee"].ToString().ToDecimal(0);
            process_data["total_fee"] = process_data["total_fee"].ToString().ToDecimal(0);
            process_data["process_count"] = process_data["process_count"].ToString().ToDecimal(0);


            Element material = Q("#material_list");
            Element product = Q("#product_list");
            var detailList = new List<Dictionary<string, object>>();
            var deleteList = new List<int>();

            // Material details carry is_product 0 and product details is_product 1. Both carry
            // position_id and rec_id, and new rows have rec_id 0.
            material.ForEach(element =>
            {
                var item = element.Fields(true, "spec_id", "num");
                item["is_product"] = 0;
                item["position_id"] = element.GetData("position_id", 0);
                item["rec_id"] = element.RecId();
                detailList.Add(item);
            }, "tr:not([deleted]):not(.header)");
            product.ForEach(element =>
            {
                var item = element.Fields(true, "spec_id", "num", "production_date");
                item["validity_days"] = element.Field("validity_days").IntegerValue;
                item["batch_id"] = element.GetData("batch_id", 0);
                item["is_product"] = 1;
                item["position_id"] = element.GetData("position_id", 0);
                item["rec_id"] = element.RecId();
                detailList.Add(item);
            }, "tr:not([deleted]):not(.header)");
            // The delete list is built from rows marked deleted plus the ids queued by a BOM
            // reference.
            material.ForEach(element =>
            {
                deleteList.Add(element.RecId());
            }, "tr[deleted]");
            product.ForEach(element =>
            {
                deleteList.Add(element.RecId());
            }, "tr[deleted]");
            if (deleteIds.Count > 0)
            {
                deleteList.AddRange(deleteIds);
            }

            try
            {
                if (processID == 0)
                {
                    // A new order stores the id returned by create, so a later save of the same
                    // form goes down the update path.
                    processID = (int)DB.Call("process.Process.create", process_data, detailList, isSubmit);

                }
                else
                {
                    process_data["process_id"] = processID;
                    if (isSwap)
                    {
                        // After a swap the existing order is created again with the swap flag. The
                        // returned id replaces processID and the flag is cleared, while deleteIds
                        // is left as it is.
                        processID = (int)DB.Call("process.Process.create", process_data, detailList, isSubmit, isSwap);
                        isSwap = false;
                    }
                    else
                    {
                        // deleteIds is emptied only after a successful update, so ids queued for
                        // deletion are sent once.
                        DB.Call("process.Process.update", process_data, detailList, deleteList, isSubmit);
                        deleteIds = new List<int>();
                    }
                }
                return true;
            }
            catch (DbException ex)
            {
                ShowException(ex);
            }

            return false;
        }

        [Click("#btn_submit")]
        void OnClickSubmit()
        {
            // OnCheckInputs returns true when saving must stop.
            if (OnCheckInputs())
            {
                return;
            }
            if (ProcessSave(true))
            {
                Alert("递交成功！");
            }
            else
            {
                Alert("递交失败！");
                return;
            }

            // In dialog mode the window closes with result 1. Otherwise the form is cleared for a
            // new order and processID is reset, so the next save creates instead of updating.
            if (args != null)
            {
                EndDialog(1);
            }
            else
            {
                Q("#process_count").SetValue(ModelUtils.ToGoodsNum(0), true);
                Q("[field=remark]").SetValue(string.Empty, true);
                Q("[field=bom_name]").SetValue(string.Empty, true);
                Q("[field=bom_fee]").SetValue(ModelUtils.ToAmount(0), true);
                Q("[field=bom_remark]").SetValue(string.Empty, true);
                Q("#material_list ").ListViewClear();
                Q("#product_list").ListViewClear();
                Q("#edt_total").SetValue(ModelUtils.ToAmount(0), true);
                // The BOM-reference buttons disabled by a previous save are enabled again for the
                // new order.
                Q("#btn_add_process").RemoveAttr("disabled");
                Q("#btn_batch_add_process").RemoveAttr("disabled");
                processID = 0;
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            if (OnCheckInputs())
            {
                return;
            }

            if (ProcessSave(false))
            {
                // After a plain save, both BOM-reference buttons are disabled.
                Q("#btn_add_process").SetAttr("disabled", string.Empty);
                Q("#btn_batch_add_process").SetAttr("disabled", string.Empty);
                Alert("保存成功！");
            }
            else
            {
                Alert("保存失败！");
                return;
            }
            // EndDialog(1) is called in dialog mode, and LoadOrder still runs afterwards with the
            // saved id to reload the order.
            if (args != null)
            {
                EndDialog(1);
            }
            LoadOrder(processID);
        }

        /// <summary>
        /// Returns true and shows a message at the first failed check: producer, invalid fee
        /// fields, form validation, at least one live row in each table, a positive process count,
        /// stock, then material and product quantities.
        /// </summary>
        private bool OnCheckInputs()
        {
            if (Q("#sel_creator").IntegerValue <= 0)
            {
                Alert("请选择生产员！");
                return true;
            }

            //物料单金额异常退出return
            if (Q("#header").Q("widget[field='bom_fee'][invalid]") != null || Q("#process_info").Q("widget[field='total_fee'][invalid]") != null)
            {
                Alert("生产单相关数据录入不是有效数据");
                return true;
            }

            //验证数据
            if (!Validate(null, true))
            {
                return true;
            }
            // Each table needs at least one row that is neither the header nor marked deleted.
            if (Q("#material_list> tr:not(.header):not([deleted])") == null)
            {
                Alert("请添加原料");
                return true;
            }
            if (null == Q("#product_list> tr:not(.header):not([deleted])"))
            {
                Alert("请添加成品");
                return true;
            }
            //生产次数，不能为0
            decimal processCount = Q("#process_count").DecimalValue;
            if (processCount <= 0)
            {
                Alert("生产次数不能为0");
                return true;
            }
            Element materiallist = Q("#material_list");
            Element productlist = Q("#product_list");

            //原料数量为0或者空给出提示
            bool materialFlag = false;
            bool productFlag = false;
            // Zero, empty or negative material quantities are only flagged here. The alert for
            // them is shown after the stock check.
            materiallist.ForEach(element =>
            {
                if (!(element.Q("[field=num]").DecimalValue > 0))
                {
                    materialFlag = true;
                }
            }, "tr:not([deleted]):not(.header)");

            //当仓库为出库仓且单据类型不是成品入库时检查可出库量
            List<Row> errorList = new List<Row>();
            // The stock check runs unless the dropdown type is 1 and the out warehouse is 0.
            int type = Q("#process_type").IntegerValue;
            int warehouse =  Q("#sel_outware").IntegerValue;
            if (type != 1 || warehouse != 0)
            {
                materiallist.ForEach(element =>
                {
                    Decimal totalNum = element.Q("td[field='total_num']").DecimalValue;
                    Decimal availableNum = element.Q("td[field='available_num']").DecimalValue;
                    // Each material row whose total need exceeds available stock becomes one row
                    // in the error list, using the goods name and a fixed reason text.
                    if (availableNum < totalNum)
                    {
                        var pars = new[] { "goods_name", "error" };
                        var vals = new[] { element.Q("td[field='goods_name']").StringValue, "出库量大于可出库量" };
                        var row = new Row(pars, vals);
                        errorList.Add(row);
                    }
                }, "tr:not([deleted]):not(.header)");
            }
            if (errorList.Count > 0)
            {
                var par = new ErrorListParams
                {
                    Title = "列表",
                    Buttons = new TupleList { { "btn_break", "返回" }, { "process_new_btn_continue", "继续" } },
                    Click = new Action<Window, string>((self, btn) => {
                        unblockErrorHandle(self, btn);
                    }),
                    Head = new TupleList { { "goods_name", "货品名称" }, { "error", "错误原因" } },
                    Rows = errorList
                };
                // The error dialog lets the user go on. Only an IDOK result continues the checks,
                // and any other result stops the save.
                if (DoModal<ErrorListWindow, ErrorListParams>(null, par) != IDOK)
                {
                    return true;
                }
            }
            if (materialFlag)
            {
                Alert("原料数量不能为空或0");
                return true;
            }
            //成品数量为0或空给出提示
            productlist.ForEach(element =>
            {
                // A product row with a num of zero or less, or empty, blocks the save.
                if (!(element.Q("[field=num]").DecimalValue > 0))
                {
                    productFlag = true;
                }
            }, "tr:not([deleted]):not(.header)");
            if (productFlag)
            {
                Alert("成品数量不能为空或0");
                return true;
            }

            return false;
        }
        /// <summary>
        /// Closes the error list with 1 for the continue button and 7 for any other button, and
        /// OnCheckInputs treats only IDOK as continue.
        /// </summary>
        void unblockErrorHandle(Window self, string btnId)
        {
            if (btnId.Equals("process_new_btn_continue"))
            {
                self.EndDialog(1);
            }
            else
            {
                self.EndDialog(7);
            }
        }


        #endregion

        #region 保存并完成(快捷生产模式)
        [Click("#btn_producing")]
        void OnClickProducing()
        {
            // The quick save with warehouse checks is used. On success the window closes in dialog
            // mode or the form is cleared, without the processID reset that OnClickSubmit does.
            if (ProcessSaveByQuick(true))
            {
                if (args != null)
                {
                    EndDialog(1);
                }
                else
                {
                    Q("#process_count").SetValue(ModelUtils.ToGoodsNum(0), true);
                    Q("[field=remark]").SetValue(string.Empty, true);
                    Q("[field=bom_name]").SetValue(string.Empty, true);
                    Q("[field=bom_fee]").SetValue(ModelUtils.ToAmount(0), true);
                    Q("[field=bom_remark]").SetValue(string.Empty, true);
                    Q("#material_list ").ListViewClear();
                    Q("#product_list").ListViewClear();
                    Q("#edt_total").SetValue(ModelUtils.ToAmount(0), true);
                }
            }
        }

        /// <summary>
        /// Quick-mode save. isCheck requires both warehouses and chooses the check variants of the
        /// quick procedures. It returns true on success and false after showing a DbException.
        /// </summary>
        bool ProcessSaveByQuick(bool isCheck)
        {
            //检查仓库入库
            int pos_in_ware_id = Q("#sel_inware").IntegerValue;
            int pos_out_ware_id = Q("#sel_outware").IntegerValue;
            if (isCheck)
            {
                if (pos_in_ware_id == 0)
                {
                    Alert("请选择入库仓库");
                    return false;
                }
                if (pos_out_ware_id == 0)
                {
                    Alert("请选择出库仓库");
                    return false;
                }
            }

            Element material = Q("#material_list");
            Element product = Q("#product_list");
            var deleteList = new List<int>();
            var process_data = Q("#process_info").Inputs("[field]:not([not_update]):not([not_insert])");
            // The operator check runs on process_info's inputs before the header's inputs are
            // merged. A missing operator_id throws AlertException instead of returning false.
            if (process_data.GetValue("operator_id", null) == null)
            {
                //部分用户没有统计生产员权限，快捷生产必须录入生产员故在此校验
                throw new AlertException("无生产员权限");
            }
            process_data.Append(Q("#header").Inputs("[field]:not([not_update]):not([not_insert])"));
            process_data["bom_fee"] = process_data["bom_fee"].ToString().ToDecimal(0);
            process_data["total_fee"] = process_data["total_fee"].ToString().ToDecimal(0);
            process_data["process_count"] = process_data["process_count"].ToString().ToDecimal(0);

            var detailList = new List<Dictionary<string, object>>();
            // Quick details also carry unit, aux_unit, unit_ratio and batch_id from the row data,
            // with defaults 0, 0, "1" and 0.
            material.ForEach(element =>
            {
                var item = element.Fields(true, "spec_id", "num");
                item["is_product"] = 0;
                item["rec_id"] = element.RecId();
                item["unit"] = element.GetData("unit", 0);
                item["aux_unit"] = element.GetData("aux_unit", 0);
                item["position_id"] = element.GetData("position_id", 0);
                item["unit_ratio"] = element.GetData("unit_ratio", "1");
                item["batch_id"] = element.GetData("batch_id", 0);
                detailList.Add(item);
            }, "tr:not([deleted]):not(.header)");
            product.ForEach(element =>
            {
                var item = element.Fields(true, "spec_id", "num", "production_date");
                item["validity_days"] = element.Field("validity_days").IntegerValue;
                item["batch_id"] = element.GetData("batch_id", 0);
                item["is_product"] = 1;
                item["rec_id"] = element.RecId();
                item["unit"] = element.GetData("unit", 0);
                item["aux_unit"] = element.GetData("aux_unit", 0);
                item["position_id"] = element.GetData("position_id", 0);
                item["unit_ratio"] = element.GetData("unit_ratio", "1");
                detailList.Add(item);
            }, "tr:not([deleted]):not(.header)");
            // Unlike ProcessSave, this delete list holds only rows marked deleted, without
            // deleteIds.
            material.ForEach(element =>
            {
                deleteList.Add(element.RecId());
            }, "tr[deleted]");
            product.ForEach(element =>
            {
                deleteList.Add(element.RecId());
            }, "tr[deleted]");

            try
            {
                // For a new order the quick procedure is called with swap false, and its return
                // value is not stored, so processID stays 0.
                if (processID == 0)
                {
                    if (isCheck)
                    {
                        DB.Call("process.Process.quickProcess", false, process_data, detailList);
                    }
                    else
                    {
                        DB.Call("process.Process.quickcreateProcess", false, process_data, detailList);
                    }


                }
                else
                {
                    process_data["process_id"] = processID;
                    // After a swap the existing order goes through the create-style quick
                    // procedure with the swap flag, and the returned id is kept.
                    if (isSwap)
                    {
                        if (isCheck)
                        {
                            processID = (int)DB.Call("process.Process.quickProcess", isSwap, process_data, detailList);
                        }
                        else
                        {
                            processID = (int)DB.Call("process.Process.quickcreateProcess", isSwap, process_data, detailList);
                        }

                        isSwap = false;
                    }
                    else if (isCheck)
                    {
                        // Without a swap an existing order is updated, through the check variant
                        // when isCheck is true.
                        DB.Call("process.Process.quickUpdateProcessCheck", process_data, detailList, deleteList);
                    }
                    else
                    {
                        DB.Call("process.Process.quickUpdateProcess", process_data, detailList, deleteList);
                    }
                    
                }
                return true;
            }
            catch (DbException ex)
            {
                ShowException(ex);
            }

            return false;
        }


        //保存并完成
        [Click("#btn_producing_not_submit")]
        void OnClickProductSubmit()
        {
            // Quick save without the warehouse checks, which uses the quickcreateProcess and
            // quickUpdateProcess procedures.
            if (ProcessSaveByQuick(false))
            {
                Alert("提交完毕！");
                if (args != null)
                {
                    EndDialog(1);
                }
                else
                {
                    Q("#process_count").SetValue(ModelUtils.ToGoodsNum(0), true);
                    Q("[field=remark]").SetValue(string.Empty, true);
                    Q("[field=bom_name]").SetValue(string.Empty, true);
                    Q("[field=bom_fee]").SetValue(ModelUtils.ToAmount(0), true);
                    Q("[field=bom_remark]").SetValue(string.Empty, true);
                    Q("#material_list ").ListViewClear();
                    Q("#product_list").ListViewClear();
                    Q("#edt_total").SetValue(ModelUtils.ToAmount(0), true);
                }
            }
        }
            #endregion


        #region 清空物料单
        [Click("#btn_reset")]
        void OnClickDeleteBom()
        {
            // With an originating BOM, its rows are reloaded with warehouse 0, the count and
            // warehouse selectors are set to zero, and the header is bound again from args.
            if (bomID != 0)
            {
                var bomArgs = args;

                Q("#material_list ").ListViewClear();
                Q("#product_list").ListViewClear();

                Q("#material_list").DbBind("process.Process.getDetailByBom", type, 0, bomID, 0);
                Q("#product_list").DbBind("process.Process.getDetailByBom", type, 0, bomID, 1);
                // The count field and both warehouse selectors get a formatted zero, then the next
                // line sets the count and total edits to the string "0".
                ForEach(e => e.SetValue(ModelUtils.ToGoodsNum(0)), "[field=process_count],#sel_outware,#sel_inware");
                ForEach(e => e.SetValue("0"), "#process_count,#edt_total");

                Q("#header").Bind(bomArgs);
            }
            else
            {
                // Without a BOM everything is cleared, including the producer and warehouses, and
                // processID goes to 0 so the next save creates a new order.
                Q("[field=bom_name]").SetValue(string.Empty, true);
                Q("[field=bom_fee]").SetValue("0");
                Q("[field=bom_remark]").SetValue(string.Empty, true);

                Q("#material_list ").ListViewClear();
                Q("#product_list").ListViewClear();

                processID = 0;

                ForEach(e => e.SetValue(0), "[field=process_count],#sel_creator,#sel_outware,#sel_inware");
                ForEach(e => e.SetValue("0"), "#process_count,#edt_total");
                Q("#btn_add_process").RemoveAttr("disabled");
                Q("#btn_batch_add_process").RemoveAttr("disabled");
            }

            // The type dropdown, disabled when an order or BOM was opened, is enabled again in
            // both branches.
            Q("#process_info widget[field=process_type]").SetState(0, ElementState.STATE_DISABLED);
        }
        #endregion

        #region 按生产单最大数量
        [Click("#btn_process_maximum")]
        void OnProcessMaximum()
        {
            decimal maxtime;
            // At least one live material row is required, and every live material num must be
            // positive before any ratio is computed.
            if (null == Q("#material_list> tr:not(.header):not([deleted])"))
            {
                Alert("请添加原料");
                return;
            }
            Element materiallist = Q("#material_list");
            //原料数量不能为空或0
            bool materiallistFlag = false;
            materiallist.ForEach(element =>
            {
                decimal unitNum = element.Q("[field=num]").DecimalValue;
                if (unitNum <= 0)
                {
                    materiallistFlag = true;
                    return;
                }

            }, "tr:not([deleted]):not(.header)");
            if (materiallistFlag)
            {
                Alert("原料数量不能为空或0");
                return;
            }

            //原料表格第二行是判断最大数量的基准，分母不能为0
            decimal firstAvailable = Q("#material_list >tr:nth-child(2)").Q("[field=available_num]").DecimalValue;
            decimal firstUnitNum = Q("#material_list >tr:nth-child(2)").Q("[field=num]").DecimalValue;
            if (firstAvailable > 0)
            {
                maxtime = firstAvailable / firstUnitNum;
            }
            else
            {
                Q("#process_count").SetValue(ModelUtils.ToGoodsNum(0));
                return;
            }
            //原料明细第一行是基准
            materiallist.ForEach(element =>
            {
                decimal available = element.Q("[field=available_num]").DecimalValue;
                decimal unitNum = element.Q("[field=num]").DecimalValue;
                if (available > 0)
                {
                    decimal ratio = available / unitNum;
                    if (ratio < maxtime)
                    {
                        maxtime = ratio;
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    maxtime = 0;
                }

            }, "tr:not([deleted]):not(.header)");
            // The ratio is converted with ToInteger before being written, and totals and fee are
            // then recomputed for the new count.
            Q("#process_count").SetValue(maxtime.ToInteger(), true);
            //生产数量变化时，原料合格成品数量合计
            TotalNumChange();
            FeeTotalChange();//生产数量
        }
        #endregion
        #region 切换开单类型
        [SelectChanged("#process_type")]
        void OnChangeType(Element e)
        {
            // The tables are rebuilt before this.type is updated. Rows carry over only when
            // processID is still 0, which is then forced below.
            int type = e.IntegerValue;
            changeModelByType(type);
            this.type = type;
            // Non-quick types show save and submit and set no_use. Type 0 hides them and removes
            // no_use.
            if (type != 0)
            {
                Q("body").SetAttr("no_use", true);
                ForEach(el => el.SetStyleAttr("display", "block"), "#btn_save,#btn_submit");
            }
            else
            {
                Q("body").RemoveAttr("no_use");
                ForEach(el => el.SetStyleAttr("display", "none"), "#btn_save,#btn_submit");
            }
            // Switching type clears the remark and header inputs and zeroes the count and both fee
            // fields, so the order starts over under the new type.
            ForEach(el => el.SetValue(string.Empty), "#remark,#header>div>edit,#header>div>widget");
            ForEach(el => el.SetValue(ModelUtils.ToGoodsNum(0)), "#process_count");
            ForEach(el => el.SetValue(ModelUtils.ToAmount(0)), "#bom_fee,#total_fee");
            processID = 0;
        }
        #endregion
        #region 选择其它仓库
        [SelectChanged("#sel_outware,#sel_inware")]
        void OnChangeWarehouse(Element e)
        {
            // The selector's id decides the side: sel_outware refreshes zones and material stock,
            // and sel_inware refreshes zones and product stock.
            string warehouse = e.Attr("id");
            int warehouseID = e.IntegerValue;
            if (warehouse == "sel_outware")
            {
                refZone(warehouseID, "out");
                Element detailList =  Q("#material_list");
                // ChildrenCount above 1 means the table holds more than its header row, so stock
                // is refreshed only when rows exist.
                if(detailList.ChildrenCount>1)
                {
                    WarehouseChange(detailList, warehouseID);
                }
                
                // Only the out warehouse can lock the in warehouse, through OnClickQueryMode.
                OnClickQueryMode(e, warehouseID);
            }
            else
            {
                refZone(warehouseID, "in");
                Element detailList = Q("#product_list");
                if (detailList.ChildrenCount > 1)
                {
                    WarehouseChange(detailList, warehouseID);
                }
            }
            //生产数量变化时，原料合格成品数量合计
            TotalNumChange();

            MaterialListColorChange();

        }

        void OnClickQueryMode(Element e,int warehouseID)
        {
            // Reads the type from the dropdown, not from the field. The warehouse-type lookup
            // happens only when the toggle is 1 and the type is 0.
            int type = Q("#process_type").IntegerValue;
            if (storeprocessToggle == 1 && type == 0)
            {
                int warehouseType = (int) DB.Call("setting.Warehouse.checkWarehouseType", warehouseID);
                // A warehouse of type 3 is copied into sel_inware and that selector is disabled.
                // Any other case enables sel_inware again.
                if (warehouseType == 3)
                {
                    Q("#sel_inware").SetValue(warehouseID, true);
                    Q("#sel_inware").SetAttr("disabled", string.Empty);
                }
                else
                {
                    Q("#sel_inware").RemoveAttr("disabled");
                }
            }
            else
            {
                Q("#sel_inware").RemoveAttr("disabled");
            }
        }


        //根据仓库ID，刷新货品的可用库存
        void WarehouseChange(Element detailList, int warehouseID)
        {
            // Refreshes available_num of every live row from the given warehouse. The list counts
            // as materials when its target attribute equals material_list's.
            List<int> specIDs = new List<int>();
            bool isMaterialList = false;
            Element materialList = Q("#material_list");
            if (detailList.Attr("target") == materialList.Attr("target"))
            {
                isMaterialList = true;
            }
            detailList.ForEach(element =>
            {
                specIDs.Add(element.GetData("spec_id", 0));
            }, "tr:not([deleted]):not(.header)");
            if (specIDs.Count > 0)
            {
                // Spec ids found in the result are removed from the list, and the ids left over
                // get 0. Example: specs [5, 7, 9] with results for 5 and 9 set spec 7's available
                // to 0.
                RowSet rowset = DB.Rows("process.Process.queryAvailableNum", warehouseID, specIDs, false);
                foreach (Row row in rowset)
                {
                    object specID = row["spec_id"];
                    specIDs.Remove(specID.ToInteger());
                    Element detailTr = detailList.Q($"tr:not([deleted])[data-spec_id={specID}]");
                    if (detailTr != null)
                    {
                        detailTr.Q("[field=available_num]").SetValue(ModelUtils.ToGoodsNum(row["available_num"].ToDecimal(0)));
                    }
                }
                foreach (var specID in specIDs)
                {
                    Element detailTr = detailList.Q($"tr:not([deleted])[data-spec_id={specID}]");
                    if (detailTr != null)
                    {
                        detailTr.Q("[field=available_num]").SetValue(ModelUtils.ToGoodsNum(0));
                    }
                }
            }
            // Only material rows are recoloured here, and only their text colour: blue when the
            // total exceeds stock, black otherwise.
            detailList.ForEach(element =>
            {
                if (isMaterialList)
                {
                    decimal totalNum = element.Q("[field=total_num]").DecimalValue;
                    decimal availableNum = element.Q("[field=available_num]").DecimalValue;
                    if (availableNum < totalNum)
                    {
                        element.SetStyleAttr("color", "blue");
                    }
                    else
                    {
                        element.SetStyleAttr("color", "black");
                    }
                }
            }, "tr:not([deleted]):not(.header)");
           


        }
        #endregion



        #region 表格输入框输入数量，数据自动增加


        //明细数量修改，明细的总数量变化,
        [Click("#btn_copy_num")]
        [EditValueChanged("[field=num]")]
        void OnSelectNumChange(Element e)
        {
            // An empty value is ignored. The row total becomes process count times this value,
            // e.g. count 3 and num 4 give 12.
            string num = e.StringValue;
            if (string.IsNullOrEmpty(num))
            {
                return ;
            }
            string processCountText = Q("#process_count").StringValue;
            // Only a null count text returns here. Empty text goes on to ToDecimal.
            if (processCountText == null)
            {
                return;
            }
            Decimal processCount = processCountText.ToDecimal();
            Decimal unitNum = e.DecimalValue;
            Element tr = e.SelectParent("tr");
            Element table = e.SelectParent("table");
            string whichTable = table.Attr("target");

            //原料清单，用于判断数量大于可用库存时，整行标色
            tr.Q("[field=total_num]").SetValue(ModelUtils.ToGoodsNum(processCount * unitNum));
            // Shortage colouring applies only when the surrounding table's target is
            // "material_list_temp".
            if (whichTable == "material_list_temp")
            {
                decimal totalnum = tr.Q("[field=total_num]").DecimalValue;
                decimal availableNum = tr.Q("[field=available_num]").DecimalValue;
                if (availableNum < totalnum)
                {
                    tr.SetStyleAttr("color", "blue");
                    tr.SetStyleAttr("background", "red");
                }
                else
                {
                    tr.SetStyleAttr("color", "black");
                    tr.SetStyleAttr("background", "white");
                }
            }
            


        }



        #endregion

        #region 调换生产物品和原料物品

        [Click("#swap_product_material")]
        void ExchangeProductMaterial()
        {
            // Swaps the contents of the two tables. Positions are cleared first, the visible
            // fields are read, both tables are emptied, and each side's rows are rebuilt from the
            // other side's values.
            var beforeSwam = new List<Dictionary<string, object>>();
            var afterSwam = new List<Dictionary<string, object>>();
            var productEleList = new List<Element>();
            var materialELeList = new List<Element>();
            //取消切换前的成品的位置
            Q("#product_list").ForEach(tr =>
            {
                // Position data and highlight are cleared on the live product rows, and the
                // elements are kept in order so their hidden data can be copied to the rebuilt
                // rows.
                tr.SetData("position_id", 0);
                tr.Field("position_no").SetValue(string.Empty);
                tr.Q("#position_no").SetStyleAttr("background-color", "transparent");
                productEleList.Add(tr);
            }, ":root > tr:not(.header):not([deleted])");
            // Quick mode reads expire_date too, since only the quick product layout has that
            // column.
            if (type != 0)
            {
                beforeSwam = Q("#product_list").RightFields(":root > tr:not(.header):not([deleted])", "rec_id",
                      "spec_no", "goods_no", "goods_name", "spec_code", "spec_name",
                      "barcode", "position_no", "batch_no", "production_date", "validity_days",
                      "available_num", "num", "total_num");
            }
            else
            {
                beforeSwam = Q("#product_list").RightFields(":root > tr:not(.header):not([deleted])", "rec_id",
                                                      "spec_no", "goods_no", "goods_name", "spec_code", "spec_name",
                                                      "barcode", "position_no", "batch_no", "production_date", "validity_days", "expire_date",
                                                      "available_num", "num", "total_num");
            }

            //取消切换前的原料材料的位置
            Q("#material_list").ForEach(tr =>
            {
                tr.SetData("position_id", 0);
                tr.Field("position_no").SetValue(string.Empty);
                tr.Q("#position_no").SetStyleAttr("background-color", "transparent");
                materialELeList.Add(tr);
            }, ":root > tr:not(.header):not([deleted])");

            // Quick mode reads batch_no from the material rows as well.
            if (type != 0)
            {
                afterSwam = Q("#material_list").RightFields(":root > tr:not(.header):not([deleted])", "rec_id",
                    "spec_no", "goods_no", "goods_name", "spec_code", "spec_name",
                    "barcode", "position_no", "available_num", "num", "total_num");
            }
            else
            {
                afterSwam = Q("#material_list").RightFields(":root > tr:not(.header):not([deleted])", "rec_id",
                                    "spec_no", "goods_no", "goods_name", "spec_code", "spec_name",
                                    "barcode", "position_no", "available_num", "batch_no", "num", "total_num");
            }

            Q("#material_list").ListViewClear();
            Q("#product_list").ListViewClear();

            int productItemIndex = 0;
            // The i-th value set is paired with the i-th collected element, so RightFields must
            // return rows in the same order as the ForEach above.
            foreach (var material in afterSwam)
            {
                Element product = Q("#product_template > tr").Clone();
                if (type == 0)
                {
                    product = Q("#quick_product_template > tr").Clone();
                }
                // Cell widgets of each rebuilt row are enabled and given the edit attribute.
                product.AppendTo(Q("#product_list"), true).ForEach(e => e.SetState(0, ElementState.STATE_DISABLED).
                                                                        SetAttr("edit", string.Empty), "td > widget");
                //选择项必须放在bind前面执行
                Element tempRowOfSpecId = materialELeList[productItemIndex++];
                // aux_unit, spec_id, unit and unit_ratio are data attributes, not bound fields, so
                // they are copied from the original element at the same index.
                product.Bind(material).SetData("aux_unit", tempRowOfSpecId.GetData("aux_unit", 0)).
                                       SetData("spec_id", tempRowOfSpecId.GetData("spec_id", 0)).
                                       SetData("unit", tempRowOfSpecId.GetData("unit", 0)).
                                       SetData("unit_ratio", tempRowOfSpecId.GetData("unit_ratio", "1"));

                //recid必须放在bind设置样式前面执行,否则导致recid变化，tr可编辑
                product.SetAttr("rec_id", tempRowOfSpecId.RecId());
            }
            int materialItemIndex = 0;
            foreach (var product in beforeSwam)
            {
                Element material = Q("#template > tr").Clone();
                if (type == 0)
                {
                    material = Q("#quick_template > tr").Clone();
                }

                material.AppendTo(Q("#material_list"), true).ForEach(e => e.SetState(0, ElementState.STATE_DISABLED).
                                                                             SetAttr("edit", string.Empty), "td > widget");

                //选择项必须放在bind前面执行
                Element tempRowOfSpecId = productEleList[materialItemIndex++];
                material.Bind(product).SetData("aux_unit", tempRowOfSpecId.GetData("aux_unit", 0)).
                                       SetData("spec_id", tempRowOfSpecId.GetData("spec_id", 0)).
                                       SetData("unit", tempRowOfSpecId.GetData("unit", 0)).
                                       SetData("unit_ratio", tempRowOfSpecId.GetData("unit_ratio", "1"));
                //recid必须放在bind设置样式前面执行,否则导致recid变化，tr可编辑
                material.SetAttr("rec_id", tempRowOfSpecId.RecId());

                //changeModelByType里面已经处理生产数量为0时原料批次可输的情况
                if (!isEditOfNum)
                {
                    // Rows that become materials get their num disabled when quantities are not
                    // editable.
                    material.Field("num").SetState(ElementState.STATE_DISABLED, 0, true);
                }
            }
            // Setting isSwap makes the next save recreate an existing order with the swap flag
            // instead of updating it.
            isSwap = true;
            MaterialListColorChange();
            CleanProductListColorChange();
        }
        #endregion

        #region 保质期、生产日期、到期日期变更关系

        //生产日期修改日期变化
        [SelectChanged("[field='production_date']")]
        protected void OnProductChange(Element e)
        {
            // Only quick-mode rows keep their dates linked. Other types return at once, and the
            // two handlers below do the same.
            if (type != 0)
            {
                return;
            }

            Element tr = e.SelectParent("tr");
            // An empty or unset production date leaves the row as it is. Callers skip this
            // handler when the default date is null.
            DateTime productionDate;
            if (!DateTime.TryParse(e.Field("production_date").StringValue, out productionDate))
            {
                return;
            }
            int validityType = tr.Q("widget[field='validity_type']").IntegerValue;
            // Forward calculation. Example: production day 30 and validity 10 days give expiry day
            // 40, or day 41 when expireProductionDateType is 1. A non-zero validity_type adds
            // months and converts the result with ToLocalTime.
            if (calculateType == 0)
            {//生产日期修改,计算有效期至(保质期保持不变)
                int validityDays = tr.Q("td[field='validity_days']").IntegerValue;
                // With zero days and expireProductionDateType 0 the expiry is left as is.
                if (validityDays == 0 && expireProductionDateType == 0)
                {
                    return;
                }
                DateTime validityTime = new DateTime();
                if (validityType == 0)
                {
                    validityTime = productionDate.Add(TimeSpan.FromDays(validityDays));
                    if (expireProductionDateType == 1)//有效期至当天截止不应该算作有效期
                    {
                        validityTime = validityTime.Add(TimeSpan.FromDays(1));
                    }
                }
                else
                {
                    validityTime = productionDate.AddMonths(validityDays);
                    validityTime = TimeZone.CurrentTimeZone.ToLocalTime(validityTime);
                }
                tr.Q("[field='expire_date']").SetValue(validityTime);

            }
            else if (calculateType == 2)
            {
                // An expiry text of "0000-00-00" counts as unset and leaves validity days
                // unchanged.
                string validityTime = tr.Q("[field='expire_date']").StringValue;
                if (validityTime == "0000-00-00")
                {
                    return;
                }
                int validityDays = 0;
                if (validityType == 0)
                {
                    validityDays = DateTime.Parse(validityTime).Subtract(productionDate).Days;
                    if (expireProductionDateType == 1)
                    {
                        validityDays = validityDays - 1;
                    }
                    validityDays = validityDays < 0 ? 0 : validityDays + 1;
                }
                else
                {
                    // Month-based validity cannot be derived from two dates, so it is rejected
                    // with AlertException.
                    throw new AlertException("有效期、生产日期已知，只能选择按天计算");
                }
                tr.Q("td[field='validity_days']").SetValue(validityDays);

            }
        }

        //有效期至修改，日期变化
        [SelectChanged("[field='expire_date']")]
        protected void OnExpireChange(Element e)
        {
            if (type != 0)
            {
                return;
            }
            Element tr = e.SelectParent("tr");
            int validityType = tr.Q("widget[field='validity_type']").IntegerValue;
            // The changed expiry date is parsed; a cleared field leaves the row as it is.
            DateTime validityTime;
            if (!DateTime.TryParse(e.Field("expire_date").StringValue, out validityTime))
            {
                return;
            }
            // calculateType 1 keeps validity days and moves the production date. calculateType 0
            // does not react to expiry edits.
            if (calculateType == 1)
            {//有效期至计算,计算生产日期(保质期保持不变)
                int validityDays = tr.Q("td[field='validity_days']").IntegerValue;
                if (validityDays == 0 && expireProductionDateType == 0)
                {
                    return;
                }
                DateTime productionDate = new DateTime();
                if (validityType == 0)
                {
                    // Works backwards from the expiry date for day-based shelf life, the inverse
                    // of the forward calculation. With expiry on day 40 and 10 validity days,
                    // production becomes day 30. When expire_production_date_type is 1, it moves
                    // one more day back, to day 29.
                    productionDate = validityTime.Subtract(TimeSpan.FromDays(validityDays));
                    if (expireProductionDateType == 1)
                    {
                        productionDate = productionDate.Subtract(TimeSpan.FromDays(1));
                    }
                }
                else
                {
                    // Month-based validity subtracts whole months from the expiry and converts the
                    // result with ToLocalTime, as the forward path does.
                    productionDate = validityTime.AddMonths(-validityDays);
                    productionDate = TimeZone.CurrentTimeZone.ToLocalTime(productionDate);
                }
                tr.Q("[field='production_date']").SetValue(productionDate);
            }
            else if (calculateType == 2)
            {
                // With calculateType 2 the production date must be set. "0000-00-00" leaves
                // validity days unchanged.
                string productionDate = tr.Q("[field='production_date']").StringValue;
                if (productionDate == "0000-00-00")
                {
                    return;
                }

                int validityDays = 0;
                if (validityType == 0)
                {
                    validityDays = validityTime.Subtract(DateTime.Parse(productionDate)).Days;
                    if (expireProductionDateType == 1)
                    {
                        validityDays = validityDays - 1;
                    }
                }
                else
                {
                    throw new AlertException("有效期、生产日期已知，只能选择按天计算");
                }
                // Example: production day 30 and expiry day 40 give 10, stored as 11. A negative
                // span is stored as 0.
                tr.Q("td[field='validity_days']").SetValue(validityDays < 0 ? 0 : validityDays + 1);
            }
        }

        //保质期天数修改，天数变化
        [EditValueChanged("[field='validity_days']")]
        protected void OnEditValidityChange(Element e)
        {
            if (type != 0)
            {
                return;
            }

            Element tr = e.SelectParent("tr");
            int validityType = tr.Q("widget[field='validity_type']").IntegerValue;
            // The new day count drives the recalculation, and values above 30000 are refused
            // before any date changes.
            int validityDays = e.Field("validity_days").IntegerValue;
            //保质期天数为0的情况下，不需要去刷新生产日期和有效期至
            if (validityDays == 0 && expireProductionDateType == 0)
            {
                return;
            }
            if (validityDays > 30000)
            {
                Alert("保质期太长，请调整！");
                return;
            }

            // calculateType 0 moves the expiry and calculateType 1 moves the production date. With
            // calculateType 2 nothing is recalculated here.
            if (calculateType == 0)
            {
                //保质期天数修改,计算有效期至(生产日期保持不变)
                string productionDate = tr.Q("[field='production_date']").StringValue;
                if (productionDate == "0000-00-00")
                {
                    return;
                }
                DateTime validityTime = new DateTime();
                //计算时，需要去判断保质期是按照天计算的还是按照月计算的
                if (validityType == 0)
                {
                    // Example: production day 30 and 20 days give expiry day 50, or day 51 when
                    // expireProductionDateType is 1.
                    validityTime = DateTime.Parse(productionDate).Add(TimeSpan.FromDays(validityDays));
                    if (expireProductionDateType == 1)//有效期至当天截止不应该算作有效期
                    {
                        validityTime = validityTime.Add(TimeSpan.FromDays(1));
                    }
                }
                else
                {
                    validityTime = DateTime.Parse(productionDate).AddMonths(validityDays);
                    validityTime = TimeZone.CurrentTimeZone.ToLocalTime(validityTime);
                }
                tr.Q("[field='expire_date']").SetValue(validityTime);

            }
            else if (calculateType == 1)
            {
                //保质期天数修改,计算生产日期(有效期至保持不变)
                string validityTime = tr.Q("[field='expire_date']").StringValue;
                if (validityTime == "0000-00-00")
                {
                    return;
                }
                DateTime productionDate = new DateTime();
                //计算时，需要去判断保质期是按照天计算的还是按照月计算的
                if (validityType == 0)
                {
                    // Uses the same backward formula as OnExpireChange, so both edit paths give
                    // the same production date. With expiry on day 40 and 10 validity days, the
                    // result is day 30, or day 29 when expire_production_date_type is 1.
                    productionDate = DateTime.Parse(validityTime).Subtract(TimeSpan.FromDays(validityDays));
                    if (expireProductionDateType == 1)//有效期至当天截止不应该算作有效期
                    {
                        productionDate = productionDate.Subtract(TimeSpan.FromDays(1));
                    }
                }
                else
                {
                    productionDate = DateTime.Parse(validityTime).AddMonths(-validityDays);
                    productionDate = TimeZone.CurrentTimeZone.ToLocalTime(productionDate);
                }
                tr.Q("[field='production_date']").SetValue(productionDate);
            }
        }



        #endregion

        #region 表格样式更换
        /// <summary>
        /// Switches both tables to the step or quick layout. While processID is 0 the live rows are
        /// snapshotted and re-created from the new templates, and otherwise the tables are left
        /// empty for the caller to fill.
        /// </summary>
        void changeModelByType(int type)
        {
            // 将表型表头模板保存起来
            Element material = Q("#material_list");
            Element product = Q("#product_list");
            var material_pars = new List<Dictionary<string, object>>();
            var product_pars = new List<Dictionary<string, object>>();
            // Only fields named here survive a type change. batch_no is read for products but not
            // for materials, and expire_date is not kept for products.
            if (processID == 0)
            {
                // 将表型表头模板保存起来
                material.ForEach(element =>
                {
                    var item = element.Fields(true, "rec_id", "spec_id", "unit", "aux_unit", "unit_ratio", "position_id", "spec_no", "goods_no", "goods_name", "spec_code", "spec_name",
                                                                                  "barcode", "position_no", "available_num", "num", "total_num");
                    material_pars.Add(item);
                }, "tr:not([deleted]):not(.header)");
                product.ForEach(element =>
                {
                    var item = element.Fields(true, "rec_id", "spec_id", "unit", "aux_unit", "unit_ratio", "position_id", "batch_id", "spec_no", "goods_no", "goods_name", "spec_code", "spec_name",
                                                                                    "barcode", "position_no", "batch_no", "production_date", "validity_days", "validity_type", "available_num", "num", "total_num");
                    product_pars.Add(item);
                }, "tr:not([deleted]):not(.header)");
            }

            // 清空表头
            material.Clear();
            product.Clear();
            if (type != 0)
            {
                material.Append(subStepProduct);
                material.SetAttr("row_template", "#template > tr");
                product.Append(pSubStepProduct);
                product.SetAttr("row_template", "#product_template > tr");
            }
            else
            {
                material.Append(quickProduct);
                material.SetAttr("row_template", "#quick_template > tr");
                product.Append(pQuickProduct);
                product.SetAttr("row_template", "#quick_product_template > tr");
            }

            // The attach script call gets the same procedure names that LoadOrder uses to bind
            // these tables.
            material.Xcall("attach", new object[] { "process.Process.getProduceInfo" });
            product.Xcall("attach", new object[] { "process.Process.getProduceInfo2" });

            Element m_Template = Q("#template > tr");
            Element p_Template = Q("#product_template > tr");
            if (type == 0)
            {
                m_Template = Q("#quick_template > tr");
                p_Template = Q("#quick_product_template > tr");
            }
            String productDateNow = productionDateDefaultNull ? null : Session.Now.ToString("yyyy-MM-dd");
            
            String initNum = ModelUtils.ToGoodsNum(0);
            // 填充字段与数据
            foreach (var material_par in material_pars)
            {
                Element tr = m_Template.Clone();
                // Re-created rows get rec_id 0 and changed 1, so their former rec ids are not kept
                // and a save treats them as new rows.
                tr.AppendTo(material).SetAttr("rec_id", 0).SetAttr("changed", 1).SetData("spec_id", material_par["spec_id"]).
                    SetData("unit", material_par["unit"]).SetData("aux_unit", material_par["aux_unit"]).
                    SetData("unit_ratio", material_par["unit_ratio"]).
                    SetData("position_id", material_par.GetValue("position_id", 0));
                tr.ForEach(element =>
                {
                    string field = element.Attr("field");
                    object value = material_par[field];
                    // total_num is reset to a formatted zero instead of copying the old total, so
                    // totals stay zero until a recompute such as TotalNumChange.
                    if (field == "total_num")
                    {
                        element.SetValue(initNum);
                    }
                    else
                    {
                        element.SetValue(value);
                    }
                }, "[field]:not([field='batch_no']):not([isCheck])");
            }
            foreach (var product_par in product_pars)
            {
                Element tr = p_Template.Clone();
                //原料表格的位置，改动需要需要保留到生成的行中
                tr.AppendTo(product).SetAttr("rec_id", 0).SetAttr("changed", 1).
                    SetData("spec_id", product_par["spec_id"]).
                    SetData("unit", product_par["unit"]).
                    SetData("aux_unit", product_par["aux_unit"]).//辅助计量单位
                    SetData("unit_ratio", product_par["unit_ratio"]).//辅助单位比例
                    SetData("position_id", product_par.GetValue("position_id", 0)).
                    SetData("batch_id", product_par.GetValue("batch_id", 0));
                // Only a template with a production_date field gets the default date as defval.
                if (tr.Field("production_date") != null)
                {
                    tr.Field("production_date").SetAttr("defval", productDateNow);
                }
                tr.ForEach(element =>
                {
                    string field = element.Attr("field");
                    object value = product_par[field];
                    if (field == "total_num")
                    {
                        element.SetValue(initNum);
                    }
                    else if(field == "validity_days")
                    {
                        // validity_days is converted with ToInteger before being written.
                        element.SetValue(value.ToInteger());
                    }
                    else
                    {
                        element.SetValue(value);
                    }
                }, "[field]:not([field='expire_date']):not([isCheck])");
            }

            // Material rows are recoloured after the rebuild, based on their reset totals.
            MaterialListColorChange();
        }


        #endregion

    }
}
