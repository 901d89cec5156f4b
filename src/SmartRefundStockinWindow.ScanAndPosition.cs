/*
 * Handles scanner input and row positioning for the refund stock-in window. A scan first goes to
 * SpecialBarcodeHandle, which checks the configured control codes: they switch the search mode,
 * save or print. Any other scan goes to ScanGoodsBarcode, which resolves it to goods, guards
 * against repeated unique codes through allRows, scRows and scanScCodeList, and may load a refund
 * found by the code's stockout. Storage positions come from one batched
 * "wms.PositionCapacity.getPosition" query keyed by spec_id and defect. That query is rerun when
 * defect changes, when a row is copied, or for all rows through FillDefaultPosition. The print
 * template list is filled from BarTender formats or from cached database templates.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using LorreZo.Model;

namespace LorreZo.Control {
    // 快速退货入库单窗口
    internal partial class SmartRefundStockinWindow : BaseWindow<object> {

        /// <summary>
        /// Returns true when scanNo matched a configured control code and was handled, and false
        /// for any other code. The universal barcode is checked before the remote-picking flag, so
        /// it works even when remote picking is off; with more than one goods row it shows an error
        /// and returns false, the same as an unmatched code.
        /// </summary>
        private bool SpecialBarcodeHandle(string scanNo) {
            if(scanOpenUniversalBarcode && scanNo == this.scanUniversalBarcode) {
                Int32 rowCount = goodsDetailList.RowCount();
                if(rowCount > 1) {
                    ShowErrMsg("使用万能条码仅限于单一货品退货！", false, this.errAttention);
                    return false;
                }
                // With exactly one row, the stock-in quantity is copied from the refund quantity
                // and the order is saved; with zero rows nothing is copied but SaveOrder still
                // runs.
                goodsDetailList.Rows().ForEach(element => {
                    element.Field("stockin_num").SetValue(element.Field("refund_num").Value);
                });
                SaveOrder();
                return true;
            } else if(!this.scanOpenRemotePicking) { // 没有开启远程拣货
                return false;
            } else if(scanNo == this.scanLogisticsNo) {
                // Each search-type code switches the search mode, then focuses and empties the
                // search box so the next scan becomes the search value.
                this.ChangeSearchType(SEARCH_BY_LOGISTICS);
                this.searchValueElement.SetState(ElementState.STATE_FOCUS, 0, true);
                this.searchValueElement.SetValue(string.Empty);
                return true;
            } else if(scanNo == this.scanTelNo) {
                this.ChangeSearchType(SEARCH_BY_MOBILE);
                this.searchValueElement.SetState(ElementState.STATE_FOCUS, 0, true);
                this.searchValueElement.SetValue(string.Empty);
                return true;
            } else if(scanNo == this.scanBarcode) {
                this.ChangeSearchType(SEARCH_BY_BARCODE);
                this.searchValueElement.SetState(ElementState.STATE_FOCUS, 0, true);
                this.searchValueElement.SetValue(string.Empty);
                return true;
            } else if(scanNo == this.scanSrcNo) {
                this.ChangeSearchType(SEARCH_BY_RAW_NO);
                this.searchValueElement.SetState(ElementState.STATE_FOCUS, 0, true);
                this.searchValueElement.SetValue(string.Empty);
                return true;
            } else if(scanNo == this.scanSave) {
                this.SaveOrder();
                return true;
            } else if(scanNo == this.scanPrintOrderAll) {
                // The search box is cleared before printing so the next scan starts fresh.
                this.searchValueElement.SetState(ElementState.STATE_FOCUS, 0, true);
                this.searchValueElement.SetValue(string.Empty);
                this.PrintTradeAll();
                return true;
            }
            return false;
        }

        /// <summary>
        /// The alert flag only controls the message shown when BarTender cannot be reached; the
        /// list is reset either way.
        /// </summary>
        private void ReloadPrintTemplate(bool alert = true) {
            var templateList = Q("#print_template");
            var top = templateList.Q("popup");
            // The popup is rebuilt from scratch, and "无" with value 0 is always the first option.
            top.Clear();
            top.Append((new Element("option", "无")).SetAttr("value", 0));
            // Print type 0 lists BarTender formats by their 1-based index, so option values are
            // 1..Count; every other type lists database templates valued by rec_id.
            if(goodsPrintType == 0) { // 内置模板
                dynamic bartender = DynamicScriptObject.GetObject("BarTender.Application");
                if(null == bartender) {
                    templateList.SetValue(0);
                    if(alert) {
                        ShowErrMsg("无法连接到BarTender！", false, true);
                    }
                    return;
                }
                dynamic formats = bartender.Formats;
                dynamic countAll = formats.Count;
                int i = 1;
                while(i <= countAll) {
                    dynamic item = formats.GetFormat(i);
                    string name = (string)(item.Title);
                    Element popupItem = (new Element("option", name)).SetAttr("value", i);
                    top.Append(popupItem);
                    i++;
                }
                if(top.ChildrenCount != 0) {
                    templateList.SetValue(1);
                }
            } else {
                RowSet printTemplates = GetNativeTemplates();
                foreach(Row row in printTemplates) {
                    top.Append((new Element("option", row["title"])).SetAttr("value", row["rec_id"]));
                }
            }
            // The value saved for this print type (default 0) is applied last, so it replaces any
            // selection made above.
            templateList.SetValue(LorreZo.Model.LDB.Cfg.Get("cfg_smart_barcode_template_" + goodsPrintType, 0));
        }

        private RowSet GetNativeTemplates() {
            // The first call queries the database; later calls return the same RowSet while the
            // field is non-null.
            if(this.nativeTemplates == null) {
                this.nativeTemplates = DB.Rows("setting.PrintTemplate.getAvailableByType", new object[] { "barcode" });
            }
            return this.nativeTemplates;
        }

        [SelectChanged("#printer_list")]
        private void OnPrinterChange(Element e) {
            // The chosen printer is stored in config immediately on each change.
            LDB.Cfg["cfg_smart_barcode_printer"] = e.Value;
        }

        [SelectChanged("#print_template")]
        private void OnTemplateChange(Element e) {
            // The key carries goodsPrintType, so each print type remembers its own template,
            // matching what ReloadPrintTemplate reads back.
            LDB.Cfg["cfg_smart_barcode_template_" + goodsPrintType] = e.Value;
        }

        [Click("#btn_refresh")]
        private void OnRefresh() {
            this.ReloadPrintTemplate();
        }

        /// <summary>
        /// Resolution order: unique-code checks, then AddSnGoods, then a barcode lookup; only goods
        /// that reach the end are added through AddOneGoods, with the search box refocused on every
        /// exit path after the lookup.
        /// </summary>
        private void ScanGoodsBarcode(string scanNo) {
            this.addScCode = true;
            scCode = null;
            // An "SC" code exactly 12 characters long is looked up in allRows to set scCode, then
            // rejected if scRows already holds it; scCode stays set even when the scan is
            // rejected.
            if(scanNo != null && scanNo.StartsWith("SC") && scanNo.Length == 12 && allRows != null) {// 扫码入库中的唯一码
                foreach(IDictionary<string, object> scRow in allRows) {
                    if(scRow["sc_code"].ToString() == scanNo) {
                        scCode = scRow;
                        break;
                    }
                }
                foreach(IDictionary<string, object> row in this.scRows) { //如果已经扫描，提示唯一码应扫描过
                    if(row["sc_code"].ToString() == scanNo) {
                        this.Alert("唯一码应扫描过");
                        return;
                    }
                }
            }
            // When AddSnGoods consumes the code, nothing else runs.
            if(this.AddSnGoods(scanNo)) { //增加唯一码
                return;
            }
            GoodsBriefInfo goods = GoodsFacade.GetGoodsBriefInfoByBarcode(this, scanNo);
            // When an SC row matched, the lookup is redone with the warehouse filter, and that
            // result replaces the first one.
            if(this.scCode != null) {  //仓库中增加该仓的判断
                goods = GoodsFacade.GetGoodsBriefInfoByBarcode(this, scanNo, true, false, this.warehouseId);
            }
            if(goods == null) {
                ShowErrMsg("该输入码: " + scanNo + " 不存在!", false, this.errAttention);
                searchValueElement.SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            // Suites are added with quantity 1 and skip unique-code tracking entirely.
            if(goods.IsSuite) {
                this.AddSuiteGoods(goods.TargetId, 1);
                searchValueElement.SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            if(goods.scCodeInfo != null) {
                // scanScCodeList maps a goods TargetId to the unique codes already scanned for it,
                // so the same code twice for the same goods is refused.
                if(scanScCodeList.ContainsKey(goods.TargetId) && scanScCodeList[goods.TargetId].Contains(scanNo)) {
                    ShowErrMsg("扫码错误，该唯一码已经扫描过", false, this.errAttention);
                    searchValueElement.SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                }
                // 增加查唯一码对应出库单的处理
                if(tradeId == 0 && tradeIds == null && goods.scCodeInfo.stockoutId > 0) {
                    IDictionary<string, object> row = (IDictionary<string, object>)DB.Call("wms.stockin.SmartRefund.findRefundListByStockoutId",
                       new object[] { goods.scCodeInfo.stockoutId, stockinWarehouseId, stockinZoneId });
                    if(row != null) {
                        scanScCodeList.Clear(); // 清空历史唯一码记录
                        addRefundInfo(row, SEARCH_BY_BARCODE, scanNo);
                    }
                }
                if(scanScCodeList.ContainsKey(goods.TargetId)) {
                    scanScCodeList[goods.TargetId].Add(scanNo);
                } else {
                    scanScCodeList.Add(goods.TargetId, new List<string>() { scanNo });
                }
            }
            // Mode 2 confirms a successful scan as well as errors.
            if(openVoicePrompt == 2) {
                ShowErrMsg("扫码成功", true, errAttention);
            }
            AddOneGoods(goods.TargetId, true, true);
            searchValueElement.SetState(ElementState.STATE_FOCUS, 0, true);
        }

        // 扫描订单显示的提示信息
        private void DrawTable() {
            // The header row is always written; each scRows entry then adds one row of trade
            // number, unique code, spec number and provider.
            StringBuilder html = new StringBuilder();
            html.Append("<tr .header><td hf='logistics_name'>订单号</td><td hf='logistics_no'>唯一码编号</td>" +
                "<td hf='logistics_print_status'>商家编码</td><td hf='sendbill_print_status'>供应商</td></tr>");
            foreach(IDictionary<string, object> row in scRows) {
                html.Append("<tr>");
                html.Append("<td>" + row["trade_no"] + "</td>");
                html.Append("<td>" + row["sc_code"] + "</td>");
                html.Append("<td>" + row["spec_no"] + "</td>");
                html.Append("<td>" + row["provider_name"] + "</td>");
                html.Append("</tr>");
            }
            if(html.ToString() != string.Empty) {
                Q("#stockout_list").SetHtml(html.ToString()); //显示表格
            }
        }

        private void ResetScRowMap() {
            // Counts scanned unique codes per trade and spec by joining trade_no and spec_no; for
            // example two rows with trade "T1" and spec "A" give "T1A" → 2. The dictionary is
            // rebuilt on every call rather than updated.
            tradeSpecCount = new Dictionary<string, int>();
            foreach(IDictionary<string, object> row in this.scRows) {
                string key = row["trade_no"].ToString() + row["spec_no"].ToString();
                if(tradeSpecCount.ContainsKey(key)) {
                    tradeSpecCount[key] = tradeSpecCount[key] + 1;  //自动加1
                } else {
                    //用单号加商家编码对应对应关系
                    tradeSpecCount.Add(key, 1);
                }
            }
        }

        private void SelectThisRow(Element tr) {
            // Makes tr the only checked row in its table and scrolls to it; does nothing if tr or
            // its table is missing.
            if(tr != null) {
                var table = tr.SelectParent("table");
                if(table != null) {
                    table.UnselectAll();
                    tr.SetState(ElementState.STATE_CHECKED, 0, true);
                    tr.ScrollToView();
                }
            }
        }

        private void AddGoodsList(IList<Object> rows, bool merge = false, bool scroll = false) {
            // The row template is fetched once and reused for every row, and bindSnList runs once
            // after all rows are added.
            var rowTemplate = Q("#stock_refund_goods_detail_temp > tr");
            foreach(IDictionary<string, object> row in rows) {
                AddGoods(row, merge, rowTemplate, true, scroll);
            }
            bindSnList();
        }

        [ButtonStateChanged("[field='defect']")]
        private void ChangeDefect(Element e) {
            var tr = e.SelectParent("tr");
            bool value = e.BoolValue;
            // The checkbox state is mirrored into row data as 0 or 1, because the position
            // selectors and queries read data-defect.
            tr.SetData("defect", value.ToInteger());
            changeDefectDeleteSn(tr);

            if(autoWmsAndDaifaStrongSNStockin) {
                // 如果 次品改变时 要将扫描好的次品删除 因为次品是不确定位置的 如果复制货品 位置唯一码重复会引起冲突
                // 所以改变次品时 先将已经扫描的次品删掉
                List<Element> deleteSnTrList = new List<Element>();
                //之前存的值，当条件改变，需要的时候要重新去除之前存过的唯一码的值
                var snList = tr.Field("sn_list").StringValue;
                // sn_list holds comma-separated codes; matching rows in stockinDetailSnList are
                // collected first and destroyed afterwards, so the list is not changed while
                // ForEach walks it.
                string[] snArray = snList.Split(',');
                for(int i = 0; i < snArray.Length; i++) {
                    var storedSn = snArray[i];
                    stockinDetailSnList.ForEach(delegate (Element element) {
                        String sn = element.Q("[field=sn]").StringValue;
                        if(sn == storedSn) {
                            deleteSnTrList.Add(element);
                        }
                    }, "tr:not(.header)");
                }
                foreach(Element deleteSnTr in deleteSnTrList) {
                    deleteSnTr.Destroy();
                }
                tr.Field("sn_list").SetValue(string.Empty);
            }

            //更改次品状态时，货位号要重新查询
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();// 需要查询货位的值都存储到这个批量list对象中
            list.Add(tr.Fields(true, "spec_id", "defect"));
            // The position is cleared before the query, so if warehouse or zone is 0, or nothing
            // is returned, the row is left with no position and id 0.
            tr.Field("position_no").SetValue(string.Empty);
            tr.SetData("position_id", 0);
            if(this.stockinWarehouseId != 0 && this.stockinZoneId != 0) {
                // 有一行改变重新查询一次。
                IList positionList = (IList)DB.Call("wms.PositionCapacity.getPosition", new object[] { this.stockinWarehouseId, this.stockinZoneId, list });
                // A null result counts as empty; if several rows come back, the last one wins.
                foreach(IDictionary<string, object> row in positionList ?? new ArrayList()) {
                    tr.Field("position_no").SetValue(row["position_no"].ToString());
                    tr.SetData("position_id", row["position_id"]);
                }
            }

        }

        private void FillDefaultPosition() {
            // Without both warehouse and zone, positions are cleared on every live row and no
            // query is made.
            if(this.stockinWarehouseId == 0 || this.stockinZoneId == 0) {
                goodsDetailList.ForEach(delegate (Element tr) {
                    tr.Field("position_no").SetValue(string.Empty);
                    tr.SetData("position_id", 0);
                }, "tr:not([deleted]):not(.header)");
            } else {
                List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
                // One batched query covers all rows, and every position is cleared first so rows
                // without a result stay empty.
                foreach(Element tr in goodsDetailList.Rows()) {
                    list.Add(tr.Fields(true, "spec_id", "defect"));
                    tr.Field("position_no").SetValue(string.Empty);
                    tr.SetData("position_id", 0);
                }
                IList positionList = (IList)DB.Call("wms.PositionCapacity.getPosition", new object[] { this.stockinWarehouseId, this.stockinZoneId, list });
                if(positionList == null) {
                    return;
                }
                foreach(IDictionary<string, object> row in positionList) {
                    int specId = row["spec_id"].ToInteger();
                    int defect = row["defect"].ToInteger();
                    // Each result is applied to every row whose data matches its spec_id and
                    // defect; for example spec 5 with defect 1 selects
                    // "[data-spec_id=5][data-defect=1]", so copied rows of the same goods get the
                    // same position.
                    int positionId = (int)row["position_id"];
                    string positionNO = (string)row["position_no"];
                    goodsDetailList.ForEach(delegate (Element tr) {
                        tr.Field("position_no").SetValue(positionNO);
                        tr.SetData("position_id", positionId);
                    }, string.Format("[data-spec_id={0}][data-defect={1}]", specId, defect));
                }
            }
        }

        [Command("#menu_copy_goods")]
        protected void OnCopyAddSpec() {
            // Copying needs multi-row goods to be allowed and a checked row; the clone is inserted
            // directly after the original.
            if(!allowSameGoods) {
                this.Alert("同一货品不允许多行");
                return;
            }
            var tr = Q("#stock_refund_goods_detail>tr:checked");
            if(tr == null) {
                this.Alert("请选择复制的货品");
                return;
            }
            var newTr = tr.Clone();
            Q("#stock_refund_goods_detail").Insert(newTr, tr.Index + 1);

            var defect = newTr.Field("defect").IntegerValue;
            // Defect is copied from the clone's field into its data so position queries use the
            // visible state.
            newTr.SetData("defect", defect);
            // The copy starts with quantity 0 and no unique codes, then runs the same handler as
            // an edited quantity.
            newTr.Field("stockin_num").SetValue(0);
            if(newTr.Field("sn_list") != null) {// 复制之后默认把唯一码置为空
                newTr.Field("sn_list").SetValue(string.Empty);
            }
            this.OnInNumChange(newTr.Field("stockin_num"));

            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();// 需要查询货位的值都存储到这个批量list对象中
            list.Add(newTr.Fields(true, "spec_id", "defect"));
            newTr.Field("position_no").SetValue(string.Empty);
            newTr.SetData("position_id", 0);
            // Batch id -1 and the "默认" labels put batch and expiry back to default; the position
            // is then queried again for the copy alone.
            newTr.SetData("batch_id", -1);
            newTr.Q(".btn_sel_expire").SetText("默认");
            newTr.Q(".btn_sel_bat").SetText("默认");
            newTr.Field("batch_no").SetValue("");
            newTr.Field("expire_date").SetValue("");
            if(this.stockinWarehouseId != 0 && this.stockinZoneId != 0) {
                IList positionList = (IList)DB.Call("wms.PositionCapacity.getPosition", new object[] { this.stockinWarehouseId, this.stockinZoneId, list });
                foreach(IDictionary<string, object> row in positionList ?? new ArrayList()) {
                    newTr.Field("position_no").SetValue(row["position_no"].ToString());
                    newTr.SetData("position_id", row["position_id"]);
                }
            }
        }

        [EditValueChanged("[field=position_no]")]
        private void OnPositionEmptyChange(Element td) {
            var tr = td.SelectParent("tr");
            var value = td.StringValue;
            // Clearing the text resets position_id to 0 and marks the row changed; non-empty text
            // leaves the id as it is.
            if(value == null || value.Equals(string.Empty)) {
                tr.SetData("position_id", 0).SetAttr("changed", "1");
            }
        }

        [Command("#menu_cancel_check")]
        protected void OnCancelCheckSpec() {
            Q("#stock_refund_goods_detail").UnselectAll();
        }

        [Click(".btn_sel_pos")]
        protected void OnClickPositionSelect(Element e) {
            var td = e.Parent;
            var tr = td.Parent;
            // With needStockinPosition set, picking is refused when the stock-in warehouse differs
            // from the position warehouse. The modal receives warehouse, spec, defect and zone,
            // and only an OK result writes the chosen position back and marks the row changed.
            var inWarehouseId = Q("#stockin_warehouse_list").IntegerValue;
            var positionWarehouseId = Q("#warehouse_list").IntegerValue;
            if(needStockinPosition && !inWarehouseId.Equals(positionWarehouseId)) {
                this.Alert("入库仓与货位仓不一致,不允许进行选择");
                return;
            }
            var parms = new PositionSelectParams {
                WarehouseId = positionWarehouseId,
                SpecId = tr.GetData("spec_id", 0).ToInteger(),
                Defect = tr.GetData("defect", 0).ToInteger(),
                ZoneId = Q("#zone_list").IntegerValue,
            };
            if(this.DoModal<PositionSelectWindow, PositionSelectParams>(null, parms) == IDOK) {
                td.Q("[field='position_no']").SetValue(parms.PositionNO);
                tr.SetData("position_id", parms.PositionId).SetAttr("changed", "1");
            }
        }
    }
}
