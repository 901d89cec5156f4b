/*
 * Records stock-count quantities for a selected count order, typed in or scanned by barcode, and
 * saves them, optionally running the count to completion. When opened with a nonzero order id the
 * window loads that order at once and closes itself after a successful save; otherwise the user
 * picks an order first. LoadPdOrder leaves args as the loaded order id, or 0 when the order isn't
 * at status 30, and the import, scan and save paths refuse to act while args is 0. Each detail row
 * keeps new_num and num2 linked as num2 = new_num / unit_ratio, and edits recolour the row and
 * recompute the total.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using System.Windows.Forms;

using CommonUtil;

using LorreZo.Model;

namespace LorreZo.Control
{
    //移动端盘点录入
    [WindowAttribute(View = "stock/stock_outer/stock_outer_pd_entry.html", Title = "盘点录入", Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 1024, Height = 768)]
    public class OuterStockPdEntryWindow : BaseWindow<int>
    {
        //是否浮层
        private bool popup = false;
        //是否开启声音提示
        private bool openVoicePrompt = false;
        //是否按订单顺序拣货
        private bool checkGoodsInOrder = false;
        //声音提示
        private CommonUtil.WaveOut audio = null;

        /// <summary>
        /// Set to the UID of the batch_no field last filled from the batch picker.
        /// </summary>
        private uint lastChangeUid = 0;

        /// <summary>
        /// Comes from OuterPd.isOpen for the order about to load; LoadPdOrder reads it to decide
        /// whether expiry date and batch fields stay editable, so both callers set it first.
        /// </summary>
        private bool isOpenOuterStockSpecDetail = false;

        protected override void OnLoad()
        {
            // The voice setting is read from LDB.Cfg, the store OnClickChangeVoice writes to,
            // while the in-order check comes from DB.Cfg.
            openVoicePrompt = LorreZo.Model.LDB.Cfg.Get("outer_stockpd_open_voice_prompt", false);
            checkGoodsInOrder = LorreZo.Model.DB.Cfg.Get("stock_pd_check_goodsinorder", false);
            // PlaySound and OnUnload both check audio for null before using it.
            audio = ControlUtils.LoadStdWave(this, "sfn");
            // A nonzero argument is an order id from the caller; it marks the window as a popup so
            // that a successful save ends the dialog with IDOK.
            if (args != 0)
            {
                isOpenOuterStockSpecDetail = (bool)DB.Call("wms.outer.OuterPd.isOpen", args);
                popup = true;
                LoadPdOrder(args);
                this.Maximize();
            }
        }

        protected override void OnUnload()
        {
            if (audio != null)
            {
                audio.Close();
            }
        }

        /// <summary>
        /// 加载盘点单
        /// </summary>
        /// <param name="pdId">盘点单id</param>
        private bool LoadPdOrder(int pdId)
        {
            var pdInfoEl = Q("#pd_info");
            // The header is bound first because the status check below reads its bound data; a
            // missing status reads as 0 and is rejected.
            pdInfoEl.DbBind("wms.outer.OuterPd.get", pdId);
            var detail_list1_el = Q("#stock_pd_detail_list1");
            var status = pdInfoEl.GetData("status", 0);
            //待盘点
            if (status != 30)
            {
                Alert("该盘点单的状态不是待盘点");
                // Zeroing args makes the scan, import and save handlers refuse to act until an
                // order at status 30 is loaded.
                this.args = 0;
                // Only elements with a field attribute are cleared, wiping the header left from
                // the previous order.
                Q("#pd_info").ForEach(e => e.SetValue(""), "[field]");
                detail_list1_el.ListViewClear();
                return false;
            }
            this.args = pdId;
            // Rows are bound from the entry detail of args, then adjusted one by one below.
            detail_list1_el.DbBind("wms.outer.OuterPd.getEntryDetail", this.args);

            foreach (var rowEl in detail_list1_el.Rows())
            {
                var baseUnitId = rowEl.GetData("base_unit_id", 0);
                // A row with no base unit id gets its unit selector disabled.
                if (baseUnitId == 0)
                {
                    rowEl.Field("aux_unit_id").SetState(ElementState.STATE_DISABLED);
                }

                //没有开启 
                if (isOpenOuterStockSpecDetail == false)
                {
                    rowEl.Field("expire_date").SetState(ElementState.STATE_DISABLED);
                    rowEl.Q("#batch_no").SetState(ElementState.STATE_DISABLED);
                }
            }
            CalcGoodsTotal();

            return true;
        }

        //改变语音提示方式
        [Click("#open_voice_prompt")]
        private void OnClickChangeVoice()
        {
            openVoicePrompt = Q("#open_voice_prompt").BoolValue;
            // Storing the value in LDB.Cfg makes the choice the default at the next OnLoad.
            LDB.Cfg["outer_stockpd_open_voice_prompt"] = openVoicePrompt;
        }

        //选择盘点单
        [Click("#btn_pd_select")]
        private void OnClickPdSelect()
        {
            // The picker is limited to status 30, the only status LoadPdOrder accepts.
            var pdFilterParam = new OuterStockPdSelectParams
            {
                Status = 30,
                warehouseType = 2
            };

            if (this.DoModal<OuterStockPdSelectWindow, OuterStockPdSelectParams>(null, pdFilterParam) != IDOK) return;

            // PdID is filled by the picker on IDOK, and isOpen is fetched before LoadPdOrder
            // because that method reads it.
            int pdId = pdFilterParam.PdID;
            isOpenOuterStockSpecDetail = (bool)DB.Call("wms.outer.OuterPd.isOpen", pdId);
            LoadPdOrder(pdId);
            //显示扫描界面
            Q("body").SetAttr("show", 0);
        }

        [Click("[import_code='outer_pd_goods2'] button")]
        private void OnImportGoods(Element e)
        {
            if (this.args == 0)
            {
                Alert("请选择盘点单");
                return;
            }
            var is_cover = false;
            bool hasNoZEROValue = false;
            // Looks for a positive new_num among rows not marked deleted; only then is the user
            // asked whether imported quantities overwrite, so a list of blanks or zeros imports
            // with is_cover false and no prompt.
            this.ForEach(ele =>
            {
                var numELement = ele.DecimalValue;
                if (numELement.CompareTo(0) > 0)
                {
                    hasNoZEROValue = true;
                }
            }, "#stock_pd_detail_list1 tr:not([deleted]) td[field='new_num']");
            if (hasNoZEROValue && Confirm("已经录入数量,是否数量覆盖?"))
            {
                is_cover = true;
            }
            // Blanks are set to 0 before saving because Save refuses rows with an empty new_num;
            // the import then runs against the saved order and the list is reloaded.
            this.OnClickSetZero();
            this.Save(false);
            Dictionary<string, object> param = new Dictionary<string, object>();
            param["pd_id"] = this.args;
            param.Add("import_type", 2);
            param.Add("warehouse_id", Q("#sel_warehouse_list").IntegerValue);
            param.Add("is_cover", is_cover);

            Q("[import_code=outer_pd_goods2]").Import(param);
            this.LoadPdOrder(args);
        }

        [EditValueChanged("[field='new_num']")]
        private void OnEditValueChange(Element e)
        {
            var selectTr = e.SelectParent("tr");
            // e.g. new_num 24 with unit_ratio 12 makes num2 2.
            var newNum = selectTr.Field("new_num").DecimalValue;
            //单位换算
            selectTr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(newNum / selectTr.Field("unit_ratio").DecimalValue));
            RefreshRowColor(selectTr);
            CalcGoodsTotal();
        }

        /// <summary>
        /// A row turns green once new_num holds any text, including 0, and white when blank; update
        /// false lets a batch caller redraw once at the end.
        /// </summary>
        private void RefreshRowColor(Element selectTr, bool update = true)
        {
            string val = selectTr.Field("new_num").StringValue;
            if (string.IsNullOrEmpty(val))
            {
                selectTr.SetStyleAttr("background", "white", update);
            }
            else
            {
                selectTr.SetStyleAttr("background", "green", update);
            }
        }


        [Click("#btn_barcode")]
        private void OnClickBarcode()
        {
            if (this.args == 0)
            {
                PlaySound(false);
                Alert("没有选择盘点单,不允许添加货品");
                return;
            }
            var barcodeEl = Q("#edt_barcode");
            // The input is cleared before the lookup so the next scan starts from an empty box
            // whatever the outcome.
            var barcode = barcodeEl.StringValue.Trim();
            barcodeEl.SetValue(string.Empty);
            if (string.IsNullOrEmpty(barcode)) return;

            GoodsBriefInfo goodsResult;
            try
            {
                //查找对应的商品
                goodsResult = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode);

                if (goodsResult == null)
                {
                    PlaySound(false);
                    Alert("没找到该条码对应的货品");
                    barcodeEl.SetState(ElementState.STATE_FOCUS);
                    return;
                }
            }
            catch (DbException e)
            {
                PlaySound(false);
                ShowException(e);
                return;
            }

            //如果是组合商品
            if (goodsResult.IsSuite)
            {
                PlaySound(false);
                Alert("暂不支持组合装");
                barcodeEl.SetState(ElementState.STATE_FOCUS);
                return;
            }
            //如果不是组合商品,则添加到单据明细表中
            var specId = goodsResult.TargetId;

            var list1 = Q("#stock_pd_detail_list1");
            var templateEl = Q(list1.Attr("row_template"));

            Element lastSelectEl = null;
            // Resolves which visible row of this spec receives the scan; an empty error with a
            // null element means the spec has no row yet.
            var dicResult = findSelectSpecElement("#stock_pd_detail_list1 > tr:not([deleted])[data-spec_id={0}]", specId);
            var errMsg = dicResult["errMsg"].ToString();
            if (!errMsg.Equals(string.Empty))
            {
                Alert(errMsg);
                return;
            }
            Element lastSpecEl = (Element)dicResult["element"];
            // With in-order checking on, goods outside the order are refused instead of added.
            if (lastSpecEl == null && checkGoodsInOrder)
            {
                Alert("货品不属于该盘点单!");
                return;
            }
            if (lastSpecEl == null)
            {
                // A null result is reported as the goods missing from the warehouse; otherwise a
                // new row is cloned from the list's row template and bound to this data.
                var row = LorreZo.Model.DB.Row("wms.outer.OuterPd.getPdOrderSpecAdapter", specId);
                if (row != null)
                {
                    //有记录
                    var cloneTemple = templateEl.Clone();
                    // This scan adds the row without adding 1 to its new_num; later scans of the
                    // spec find the row and count up.
                    cloneTemple.AppendTo(list1).Bind(row, "rec_id", "wms.outer.OuterPd.getEntryDetail");
                    cloneTemple.Field("remark").SetValue("该货品手动添加到盘点单");
                    var baseUnitId = cloneTemple.GetData("base_unit_id", 0);
                    if (baseUnitId == 0)
                    {
                        cloneTemple.Field("aux_unit_id").SetState(ElementState.STATE_DISABLED);
                    }
                    lastSelectEl = cloneTemple;
                    RefreshRowColor(cloneTemple);

                    list1.UnselectAll();
                    lastSelectEl.SetState(ElementState.STATE_CHECKED).ScrollToView();

                    PlaySound(true);
                    return;
                }
                else
                {
                    PlaySound(false);
                    Alert("对应仓库不存在此货品");
                    return;
                }
            }
            else
            {
                //如果货品已经存在,则直接数量+1
                var titleEl = lastSpecEl.Field("new_num");
                // e.g. new_num 5 becomes 6, and with unit_ratio 6 num2 becomes 1.
                titleEl.SetValue(ModelUtils.ToGoodsNum(titleEl.DecimalValue + 1));
                //数量
                lastSpecEl.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(titleEl.DecimalValue / lastSpecEl.Field("unit_ratio").DecimalValue));

                RefreshRowColor(lastSpecEl);

                list1.UnselectAll();
                lastSpecEl.SetState(ElementState.STATE_CHECKED).ScrollToView(toTop: false);
                PlaySound(true);
            }
            CalcGoodsTotal();
        }

        //全部录入0
        [Click("#btn_set_zero")]
        private void OnClickSetZero()
        {
            // Only blank rows are touched, so entered counts survive; each SetValue defers the
            // redraw and one Update follows.
            Q("#stock_pd_detail_list1").ForEach(tr =>
            {
                if (tr.Field("new_num").StringValue.Trim() == string.Empty)
                {
                    tr.Field("new_num").SetValue(0, false);
                    tr.Field("num2").SetValue(0, false);
                    RefreshRowColor(tr, false);
                }
            }, "tr:not([deleted]):not(.header)");
            Q("#stock_pd_detail_list1").Update();
        }

        private bool Save(bool confirm)
        {
            if (args == 0)
            {
                PlaySound(false);
                Alert("请先选择盘点单");
                return false;
            }
            List<object> detailList = new List<object>();
            //明细
            Boolean hasNotEntered = false;

            Q("#stock_pd_detail_list1").ForEach(tr =>
            {
                // Each non-deleted row is sent with its entered fields plus rec_id, spec_id and
                // batch_id from its row data, so a batch picked in OnClickBatchSelect goes with
                // it.
                var rowData = tr.Fields(false, new string[] { "new_num", "defect", "remark", "batch_id", "expire_date" });
                rowData.Add("rec_id", tr.GetData("rec_id", 0));
                rowData.Add("spec_id", tr.GetData("spec_id", 0));
                rowData.Add("batch_id", tr.GetData("batch_id", 0));

                if (string.IsNullOrEmpty((string)rowData["new_num"]))
                {
                    hasNotEntered = true;
                }
                detailList.Add(rowData);

            }, "tr:not([deleted]):not(.header)");

            // A single blank new_num blocks the whole save; OnClickSetZero fills blanks with 0
            // when unscanned goods should count as zero.
            if (hasNotEntered)
            {
                Alert("存在未录入的货品");
                return false;
            }

            //删除
            var deleteIdList = new List<int>();
            // Rows marked deleted that carry a record id have their ids sent for removal;
            // OnClickDelete destroys unsaved rows instead of marking them.
            Q("#stock_pd_detail_list1").ForEach(element =>
            {
                if (element.RecId() != 0)
                {
                    deleteIdList.Add(element.RecId());
                }
            }, "tr[deleted]");

            DB.Call("wms.outer.OuterPd.entrySave", args, Q("[field=remark]").StringValue, detailList, deleteIdList);
            if (confirm)
            {
                // Confirming saves first, then calculates the result and opens
                // StockPdExecuteWindow; any result other than IDOK returns false, so OnClickSave
                // neither reports completion nor closes.
                DB.Call("wms.outer.OuterPd.calcExecute", args);
                if (this.DoModal<StockPdExecuteWindow, int>(null, args) != IDOK)
                {
                    Alert("已生成盈亏");
                    return false;
                }
            }

            return true;
        }

        //保存/保存,并盘点
        [Click("#btn_save,#btn_confirm")]
        private void OnClickSave(Element e)
        {
            // Both buttons share this handler, and only #btn_confirm runs the count after saving.
            var confirm = e.Attr("id") == "btn_confirm";
            if (!Save(confirm))
            {
                return;
            }
            Alert(confirm ? "盘点完成" : "保存盘点");
            // In popup mode the caller gets IDOK after a successful save or confirm.
            if (this.popup)
            {
                this.EndDialog(IDOK);
            }
        }

        [GotFocus("#stock_pd_detail_list1 [delay_fill]")]
        private void OnLoadAuxUnit(Element e)
        {
            var baseUnitId = e.SelectParent("tr").GetData("base_unit_id", 0);
            // The unit list is filled lazily on focus, keyed by the row's base unit id.
            e.FillDelay(baseUnitId);
        }

        [SelectChanged("[field=aux_unit_id]")]
        private void OnUnitSelectChanged(Element e)
        {
            var row = e.SelectParent("tr");
            var auxUnitId = e.IntegerValue;
            var unitRatioEl = row.Field("unit_ratio");
            var num2El = row.Field("num2");
            // Unit 0 gives a ratio of 1, so new_num and num2 are equal.
            if (auxUnitId == 0)
            {
                unitRatioEl.SetValue(1);
                row.SetStyleAttr("color", "black");
            }
            else
            {
                var unit = LorreZo.Model.DB.Row("setting.MeasureUnit.getAux", auxUnitId);
                unitRatioEl.SetValue(unit["base_ratio"]);
            }

            // With new_num blank only the ratio changes; otherwise num2 is recomputed, e.g.
            // new_num 30 with base_ratio 10 gives 3.
            if (string.IsNullOrEmpty(row.Field("new_num").StringValue)) return;
            num2El.SetValue(ModelUtils.ToGoodsTrimNum(row.Field("new_num").DecimalValue / unitRatioEl.DecimalValue));

        }

        [EditValueChanged("[field='num2']")]
        private void OnEditAxuValueChange(Element e)
        {
            var selectTr = e.SelectParent("tr");
            if (string.IsNullOrEmpty(selectTr.Field("num2").StringValue))
            {
                selectTr.Field("new_num").SetValue(string.Empty);
                RefreshRowColor(selectTr);
            }
            else
            {
                // The reverse of OnEditValueChange: num2 2 with unit_ratio 12 sets new_num 24, and
                // blanking num2 blanks new_num so the row turns white.
                selectTr.Field("new_num").SetValue(ModelUtils.ToGoodsNum(selectTr.Field("num2").DecimalValue * selectTr.Field("unit_ratio").DecimalValue));
                RefreshRowColor(selectTr);
                CalcGoodsTotal();
            }
        }

        private void CalcGoodsTotal()
        {
            // Sums new_num over the window's non-header rows and shows it formatted by
            // ModelUtils.ToGoodsNum.
            var goodsCount = 0.0M;
            ForEach(tr =>
                {
                    goodsCount += tr.Field("new_num").DecimalValue;
                }, "tr:not(.header)");
            Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(goodsCount));
        }

        /// <summary>
        /// 播放声音
        /// </summary>
        /// <param name="sucess"></param>
        private void PlaySound(bool sucess)
        {
            // Sounds play only when voice prompts are on and the wave loaded, "s" on success and
            // "f" on failure.
            if (openVoicePrompt && audio != null)
            {
                audio.Play(sucess ? "s" : "f");
            }
        }

        /**
         *  查找被选中的 货品的 Element
         *  查找方式：根据选择被器查找
         *    return 
         *      1、errMsg :如果有错误信息，则返回错误提示信息
         *      2：element:返回符合条件Elemnet 对象
         */
        private Dictionary<string, object> findSelectSpecElement(string selector, int specId)
        {
            // The selector's {0} slot receives the spec id, so only rows whose data-spec_id equals
            // the scanned spec match.
            string _selector = string.Format(selector, specId);
            var _children = FindAll(_selector);
            Element element = null;
            string errMsg = string.Empty;
            // One match is used directly; several need exactly one checked row, otherwise an error
            // comes back with no element; no match gives a null element and an empty error.
            if (_children.Count == 1)
            {
                element = _children[0];
            }
            else if (_children.Count > 1)
            {
                var _lastChildren = _children.FindAll(e => e.GetState(ElementState.STATE_CHECKED));
                if (_lastChildren.Count == 0)
                {
                    errMsg = "该货品在页面中存在多条，请选中要添加数量的行";
                }
                else if (_lastChildren.Count > 1)
                {
                    errMsg = "请不要同时选中多行货品";
                }
                else
                {
                    element = _lastChildren[0];
                }
            }
            return new Dictionary<string, object>()
            {
                {"errMsg",errMsg},   {"element",element}
            };
        }


        [Command("#mnu_clone")]
        private void OnClickClone()
        {
            var rowEl = Q("#stock_pd_detail_list1").SelectedRow();
            if (rowEl == null) return;
            // The copy has rec_id set to 0 so it carries no existing record id, and it goes right
            // after the original.
            var clone = rowEl.Clone();
            clone.SetAttr("rec_id", 0);
            Q("#stock_pd_detail_list1").Insert(clone, rowEl.Index + 1);
        }

        [Command("#mnu_delete")]
        private void OnClickDelete()
        {
            var listEl = Q("#stock_pd_detail_list1");
            if (listEl.NoneSelectedRow())
            {
                Alert("请至少选择一条记录!");
                return;
            }
            if (!Confirm("确定要删除所选记录吗?")) return;

            List<Element> deletingList = new List<Element>();
            // Checked rows with a record id are only marked deleted and unchecked so Save can send
            // their ids; rows never saved are destroyed outright.
            listEl.ForEach(element =>
            {
                if (element.RecId() != 0)
                {
                    element.SetAttr("deleted", string.Empty, false).SetState(0, ElementState.STATE_CHECKED);
                }
                else
                {
                    deletingList.Add(element);
                }
            }, "tr:not(.header):checked");
            deletingList.ForEach(e => e.Destroy());
            listEl.Update().Xcall("fix_seq");
        }

        [Click(".btn_sel_batch")]
        protected void OnClickBatchSelect(Element e)
        {
            // The button sits in a cell whose parent is the row, so parent is the batch cell and
            // upperParent the row.
            Element parent = e.Parent;
            if (parent == null) return;

            Element upperParent = parent.Parent;
            if (upperParent == null) return;

            //获取仓库ID
            var warehouseId = Q("#sel_warehouse_list").IntegerValue;
            var specNo = upperParent.Field("spec_no").StringValue;
            bool defect = upperParent.Field("defect").BoolValue;

            // The picker is filtered by warehouse, spec number and the row's defect flag, and on
            // OK supplies BatchNO, ExpireDate and BatchId.
            StockBatchSelectParams param = new StockBatchSelectParams
            {
                WarehouseId = warehouseId,
                OtherBatch = false,
                SpecNo = specNo,
                Defect = defect
            };
            if (this.DoModal<StockBatchSelectWindow, StockBatchSelectParams>(null, param) == IDOK)
            {
                parent.Q("[field='batch_no']").SetValue(param.BatchNO);
                // An empty expiry from the picker keeps the row's current date.
                if (param.ExpireDate != null && !"".Equals(param.ExpireDate))
                {
                    upperParent.Field("expire_date").SetValue(param.ExpireDate);
                }
                upperParent.SetData("batch_id", param.BatchId);
                // batch_id is stored in the row data, which Save reads, and the row is marked
                // changed.
                upperParent.SetAttr("changed", "1", true);
                lastChangeUid = upperParent.Field("batch_no").UID;
            }
        }
    }
}
