/*
 * Drives the purchase-application form. It loads or prefills a header and a detail table of goods
 * rows, keeps each row's num, real_num and recommand_num in step, and saves, submits or confirms
 * the order through DB.Call procedures. OnLoad picks one of three paths from the window
 * parameters: a prefilled spec list, an existing application by id, or a blank new one. It also
 * sets orderStatus, which later gates deletion and the provider display. Row edits, barcode scans,
 * spec picks and bulk apply update rows in the page and mark them changed; OrderSave then sends
 * only changed rows plus the rec ids of deleted saved rows. purchaseApplyId stays zero until the
 * first save creates the record, and the returned version id is stored on the header for the next
 * update.
 */
#region

using System;
using System.Linq;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

#endregion

using System.Collections.Generic;
using Htmlayout;

namespace LorreZo.Control
{
    /// <summary>
    /// Hosts the page as a child window; the handlers below read and write the page's elements
    /// through Q selectors, and only a few fields carry state between events.
    /// </summary>
    [Window(View = "purchase/purchase_apply/purchase_apply.html",
        Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX, Title = "采购申请单", Width = 900, Height = 600)]
    internal class PurchaseApplyWindow : BaseWindow<PurchaseApplyParams>
    {
        /// <summary>
        /// Per-row recalculation signature; OnApply picks a handler by field name, and only num
        /// maps to one.
        /// </summary>
        private delegate void NumChange(Element el);

        /// <summary>
        /// Error list shown by the last import that had failures; OnUnload ends it so it does not
        /// stay open after this window closes.
        /// </summary>
        private ErrorListWindow errorWin;

        /// <summary>
        /// Record id of the application being edited. Zero means nothing is saved yet, so OrderSave
        /// creates instead of updates and OnClickConfirm refuses.
        /// </summary>
        private int purchaseApplyId;


        /// <summary>
        /// Read once from system configuration at load. When true, recommand_num is num minus
        /// stock_num; otherwise the num edit handler sets it equal to num.
        /// </summary>
        private bool isRecommandNumSet;
        /// <summary>
        /// Mode chosen in OnLoad from the loaded status: 10 editable, 20 confirm view, 50 for any
        /// other status, and zero for new or prefilled orders. The value 20 blocks deletion, and 50
        /// switches setProvider to the read-only table.
        /// </summary>
        private int orderStatus;
        /// <summary>
        /// UID of the last detail cell or provider widget to lose focus; OnApply copies that
        /// element's value to other rows.
        /// </summary>
        private uint lastChangeUid;

        protected override void OnLoad()
        {
            // Configuration is read first because the prefill loop below depends on
            // isRecommandNumSet, and the picture toggle must be set before the rows appear.
            LoadSystemConfigurationAboutApply();
            LoadLocalConfiguration();

            // Prefilled path. The caller supplies parallel lists indexed together, so Numbers, and
            // Remarks when present, must have at least as many entries as SpecIds.
            if (args != null && args.SpecIds != null)
            {
                // A warehouse id of zero leaves the page's current choice alone, but the zero is
                // still passed to the row binding below.
                if (args.WarehouseId != 0)
                {
                    Q("#apply_warehouse_id").SetValue(args.WarehouseId);
                }
                Q("body").SetAttr("show_mode", "edit_view");
                Q("#apply_creator").SetValue(args.ApplicantId);
                for (int index = 0; index < args.SpecIds.Count; index++)
                {
                    // Each row is cloned from the template row, appended and bound to the spec
                    // data for the given warehouse before stock_num is read below.
                    var tr = Q("#purchase_apply_detail_new > tr").Clone();
                    tr.AppendTo(Q("#purchase_apply_detail"))
                        .Bind("purchase.PurchaseApply.getSpecForApplyAdapter", args.SpecIds[index], args.WarehouseId)
                        .SetAttr("data-spec_id", args.SpecIds[index])
                        .SetAttr("data-is_suite", 0);

                    tr.Field("num").SetValue(args.Numbers[index]);
                    if (args.Remarks != null)
                    {
                        tr.Field("remark").SetValue(args.Remarks[index]);
                    }
                    // recommand_num starts from num and, with the setting on, has stock
                    // subtracted: num 10 with stock_num 4 gives 6, and num 3 with stock_num 5
                    // gives -2, since nothing clamps it.
                    decimal recommandNum = tr.Field("num").DecimalValue;
                    tr.Field("real_num").SetValue(args.Numbers[index]);
                    if (isRecommandNumSet)
                        recommandNum -= tr.Field("stock_num").DecimalValue;
                    tr.Field("recommand_num").SetValue(ModelUtils.ToGoodsNum(recommandNum));
                }

                // Marks every live row editable, re-enables the cell widgets, and disables
                // real_num and recommand_num so only num and the other fields take edits; the same
                // sequence is repeated for status 10 and after an import.
                Element tb = Q("#purchase_apply_detail");
                tb.ForEach(e => { e.SetAttr("edit", string.Empty); }, ":root > tr:not([deleted]):not(.header) ");
                tb.ForEach(e => { e.SetState(0, ElementState.STATE_DISABLED); }, ":root > tr > td > widget");
                tb.ForEach(e => { e.SetState(ElementState.STATE_DISABLED); }, ":root > tr > td[field = 'real_num']");
                tb.ForEach(e => { e.SetState(ElementState.STATE_DISABLED); },
                    ":root > tr > td[field = 'recommand_num']");

                CalcGoodsTotal();

                // With fromType 1, each row's goods_provider_id data is copied into
                // data-provider_id; missing data gives 0.
                if (args.fromType == 1)
                {
                    tb.ForEach(e =>
                    {
                        int goodsProviderId = e.GetData("goods_provider_id", 0).ToInteger();
                        e.SetAttr("data-provider_id", goodsProviderId);
                    }, ":root > tr:not([deleted]):not(.header)");
                }
            }
            else if (args != null && args.ApplyId != 0)
            {
                // Existing-application path: the header is bound first so its status, version_id
                // and virtual_warehouse_id data are available below.
                purchaseApplyId = args.ApplyId;
                Element purApply = Q("#purchase_apply");
                purApply.DbBind("purchase.PurchaseApply.queryOne", purchaseApplyId);
                // The stored status decides the mode; status 10 reuses the same edit setup as the
                // prefill path.
                int status = Q("#purchase_apply").GetData("status", 0);
                if (status == 10)
                {
                    orderStatus = 10;
                    Q("body").SetAttr("show_mode", "edit_view");
                    Element tb = Q("#purchase_apply_detail");
                    tb.DbBind("purchase.PurchaseApply.getDetailToUpdate", purchaseApplyId);
                    tb.ForEach(e => { e.SetAttr("edit", string.Empty); }, ":root > tr:not([deleted]):not(.header) ");
                    tb.ForEach(e => { e.SetState(0, ElementState.STATE_DISABLED); }, ":root > tr > td > widget");
                    tb.ForEach(e => { e.SetState(ElementState.STATE_DISABLED); },
                        ":root > tr > td[field = 'real_num']");
                    tb.ForEach(e => { e.SetState(ElementState.STATE_DISABLED); },
                       ":root > tr > td[field = 'recommand_num']");
                }
                else if (status == 20)
                {
                    // Status 20 is the confirm view: num, recommand_num and provider cells are
                    // disabled, leaving real_num as the editable quantity that OnClickConfirm
                    // checks.
                    orderStatus = 20;
                    Q("body").SetAttr("show_mode", "submit_view");
                    Element tb = Q("#purchase_apply_detail");
                    tb.ForEach(e => { e.SetState(ElementState.STATE_DISABLED); },
                        ":root > div");
                    tb.DbBind("purchase.PurchaseApply.getDetailToUpdate", purchaseApplyId);
                    tb.ForEach(e => { e.SetAttr("edit", string.Empty); }, ":root > tr:not([deleted]):not(.header)");
                    tb.ForEach(e => { e.SetState(0, ElementState.STATE_DISABLED); }, ":root > tr > td > widget");
                    tb.ForEach(e => { e.SetState(ElementState.STATE_DISABLED); }, ":root > tr > td[field = 'num']");
                    tb.ForEach(e => { e.SetState(ElementState.STATE_DISABLED); },
                       ":root > tr > td[field = 'recommand_num']");
                    tb.ForEach(e => { e.SetState(ElementState.STATE_DISABLED); },
                        ":root > tr > td[qp = 'provider_id']");
                    Q("#purchase_apply").ForEach(e => { e.SetState(ElementState.STATE_DISABLED); },
                        ":root > div");
                }
                else
                {
                    // Any other status shows the separate read-only view table, disables the
                    // header inputs and hides the goods count.
                    orderStatus = 50;
                    Q("body").SetAttr("show_mode", "view");
                    Q("#purchase_apply_detail_view").DbBind("purchase.PurchaseApply.getDetailViewAdapter", purchaseApplyId);
                    Q("#purchase_apply").ForEach(e => { e.SetState(ElementState.STATE_DISABLED); },
                        ":root > div");
                    Q("#goods_count_div").SetStyleAttr("display", "none");
                }
                // Recounts, hides reset and rebuilds the virtual warehouse options for the loaded
                // warehouse, so the stored virtual_warehouse_id is set only after its options are
                // bound.
                CalcGoodsTotal();
                Q("#btn_reset").SetStyleAttr("display", "none");
                Q("#apply_virtual_warehouse_id").DbBindSelect("setting.strategy.VirtualWarehouse.sysWarehouseRelationVirtualWarehouse",
                    Q("#apply_warehouse_id").IntegerValue);
                Q("#apply_virtual_warehouse_id").SetValue(purApply.GetData("virtual_warehouse_id", 0));
            }
            else
            {
                // New order: the detail table starts empty, the creator is the current user, and
                // the warehouse is the last one picked, which OnWarehouseChange keeps in local
                // config (default 0).
                Q("body").SetAttr("show_mode", "edit_view");
                Q("#purchase_apply_detail").Xcall("attach", "purchase.PurchaseApply.getDetailToUpdate");
                Q("#apply_creator").SetValue(Session.UID());
                Q("#apply_warehouse_id").SetValue(LDB.Cfg.Get("purchase_apply_warehouse_id", 0));
            }
            // Provider widgets are filled only after the rows exist, from each row's provider_id
            // data.
            setProvider();
            // Any window parameters mean a caller opened the form, so it opens maximized; the same
            // args check decides whether save and submit close it.
            if (args != null)
                this.Maximize();
        }

        protected override void OnUnload()
        {
            // errorWin is set only when an import reports failures; ending it with 1 closes that
            // list together with this window.
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }

        private void LoadSystemConfigurationAboutApply()
        {
            isRecommandNumSet = DB.Cfg.Get("purchase_apply_recommand_num", false);
        }


        [Click("#btn_add_spec")]
        private void OnClickAddSpec()
        {
            // The warehouse is captured before the picker opens and drives the stock binding of
            // new rows.
            int warehouseId = Q("#apply_warehouse_id").IntegerValue;
            GoodsSpecSelectParams param = new GoodsSpecSelectParams { Multiple = true };
            if (DoModal<GoodsSpecSelectWindow,GoodsSpecSelectParams>(null, param) == IDOK)
            {
                for (int i = 0; i < param.SpecIds.Count; i++)
                {
                    // Only a live row for the same spec counts as a duplicate; if the only match
                    // is a deleted row, a fresh row is appended.
                    Element tr = Q(string.Format("#purchase_apply_detail > tr:not([deleted])[data-spec_id={0}]", param.SpecIds[i]));
                    if (tr == null)
                    {
                        // New rows get rec_id 0, so deleting them destroys them instead of
                        // queueing an id. num, real_num and recommand_num all start at the picked
                        // quantity, and recommand_num is then reduced by stock when the setting is
                        // on.
                        Element trNew = Q("#purchase_apply_detail_new > tr").Clone();
                        trNew.AppendTo(Q("#purchase_apply_detail"))
                            .Bind("purchase.PurchaseApply.getSpecForApplyAdapter", param.SpecIds[i], warehouseId)
                            .SetAttr("data-spec_id", param.SpecIds[i])
                            .SetAttr("data-rec_id", 0)
                            .Field("num").SetValue(ModelUtils.ToGoodsNum(param.Numbers[i]));
                        trNew.Field("real_num").SetValue(ModelUtils.ToGoodsNum(param.Numbers[i]))
                            .SetState(ElementState.STATE_DISABLED);
                        trNew.Field("recommand_num").SetValue(ModelUtils.ToGoodsNum(param.Numbers[i]))
                            .SetState(ElementState.STATE_DISABLED);
                        if (isRecommandNumSet)
                        {
                            // With num 5 and stock_num 2 this writes 3; the value goes through
                            // ToString rather than ToGoodsNum.
                            decimal recommandNum = trNew.Field("num").Value.ToDecimal(0) - trNew.Field("stock_num").Value.ToDecimal(0);
                            trNew.Field("recommand_num").SetValue(recommandNum.ToString());
                        }
                    }
                    else
                    {
                        // Marking the row changed puts it in the details OrderSave and
                        // OnClickConfirm send, which include only rows carrying that attribute.
                        tr.SelectParent("tr").SetAttr("changed", string.Empty);

                        Element field_num = tr.Field("num");
                        Element field_real_num = tr.Field("real_num");
                        Element recommand_num = tr.Field("recommand_num");
                        // For an existing row, the picked quantity is added to all three numbers:
                        // num 5 plus 3 gives 8, and recommand_num also grows by 3 without
                        // re-reading stock.
                        decimal recommandNum = recommand_num.DecimalValue;
                        
                        recommandNum += param.Numbers[i];
                        field_num.SetValue(ModelUtils.ToGoodsNum(field_num.DecimalValue + param.Numbers[i]));
                        field_real_num.SetValue(ModelUtils.ToGoodsNum(field_real_num.DecimalValue + param.Numbers[i]));

                        recommand_num.SetValue(ModelUtils.ToGoodsNum(recommandNum));
                        // Scrolls to the merged row and selects it alone, so the user sees where
                        // the quantity went.
                        tr.ScrollToView();
                        listViewItemSetChecked(tr);
                    }
                }
                // Recounts once after all picks rather than per row.
                CalcGoodsTotal();
            }
        }

        [SelectChanged("#apply_warehouse_id")]
        private void OnWarehouseChange(Element e)
        {
            // Virtual warehouse options depend on the physical warehouse, so they are rebound
            // before anything else.
            Q("#apply_virtual_warehouse_id").DbBindSelect("setting.strategy.VirtualWarehouse.sysWarehouseRelationVirtualWarehouse",
                Q("#apply_warehouse_id").IntegerValue);

            // Remembered locally so the next new order opens on this warehouse.
            LDB.Cfg["purchase_apply_warehouse_id"] = e.IntegerValue;
            // Collects spec ids of live rows; with none there is no stock to refresh.
            List<int> rows = new List<int>();
            ForEach((element =>
            {
                rows.Add(element.GetData("spec_id", 0));
            }), "#purchase_apply_detail > tr:not([deleted]):not(.header)");
            if (rows.Count <= 0)
            {
                return;
            }
            // A single query returns stock for all the specs in the new warehouse; an empty result
            // alerts and leaves the old stock values in place.
            RowSet rowset = DB.Rows("wms.StockSpec.getStockNumNotCheckWarehouse", e.IntegerValue, GoodsType.SPEC, rows);
            if (rowset.Count <= 0)
            {
                Alert("刷新库存数量失败！");
                return;
            }
            //使行顺序和rowset一致
            rows.Sort();
            // Sorted ids and rowset rows are walked in step, one rowset row per id. For example,
            // ids 7 and 3 become 3, 7, and the first rowset row is applied to spec 3. Once the
            // rowset runs out, the remaining ids are skipped.
            rows.ForEach((specId =>
            {
                if (!rowset.Next())
                {
                    return;
                }
                Row row = rowset.CurrentRow;
                Element tr = Q(string.Format("#purchase_apply_detail >tr:not([delete]):not(.header)[data-spec_id={0}]", specId));
                if (tr == null)
                {
                    return;
                }
                tr.Field("stock_num").SetValue(row["stock_num"]);
                // With the setting on, recommand_num is recomputed as num minus the new stock;
                // otherwise it keeps its current value.
                if (isRecommandNumSet)
                {
                   decimal recommandNum = tr.Field("num").DecimalValue;
                   recommandNum -= row["stock_num"].ToDecimal(0);
                   tr.Field("recommand_num").SetValue(ModelUtils.ToGoodsNum(recommandNum));
               }
            }));
        }

        [EditValueChanged("#purchase_apply_detail >tr[edit] >td:not(.readonly)")]
        private void OnValueChange(Element e)
        {
            Element currentTr = e.SelectParent("tr");
            string fieldName = e.Attr("field");
            // An invalid value in the edited field puts focus back on that cell and skips the
            // recalculation.
            if (currentTr.Exists(("td[field=" + fieldName + "][invalid]")))
            {
                e.SetState(ElementState.STATE_FOCUS, 0);
                return;
            }
            // Only num drives the others. recommand_num becomes num minus stock_num with the
            // setting on (10 minus 4 gives 6), or num itself otherwise, and real_num copies num.
            if (fieldName == "num")
            {
                if (isRecommandNumSet)
                {
                    decimal recommandNum = currentTr.Field("num").Value.ToDecimal(0) - currentTr.Field("stock_num").Value.ToDecimal(0);
                    currentTr.Field("recommand_num").SetValue(ModelUtils.ToGoodsNum(recommandNum));
                }
                else
                {
                    decimal recommandNum = currentTr.Field("num").Value.ToDecimal(0);
                    currentTr.Field("recommand_num").SetValue(ModelUtils.ToGoodsNum(recommandNum));
                }
                currentTr.Field("real_num").SetValue(ModelUtils.ToGoodsNum(currentTr.Field("num").DecimalValue));
                CalcGoodsTotal();
            }
        }

        [Click("#btn_del_spec")]
        [DblClickTR("#purchase_apply_detail")]
        private void OnClickDel()
        {
            // Rows cannot be deleted in the confirm view.
            if (orderStatus == 20)
            {
                return;
            }
            Element tb = Q("#purchase_apply_detail");
            if (tb.NoneSelectedRow())
            {
                Alert("请选择单品");
                return;
            }
            if (!Confirm("确定要删除所选单品吗?"))
            {
                return;
            }
            // Saved rows (nonzero RecId) are only flagged deleted and unchecked, so OrderSave can
            // send their ids. Unsaved rows are collected and destroyed after the walk, not during
            // it.
            List<Element> deletingList = new List<Element>();
            tb.ForEach(element =>
            {
                if (element.RecId() != 0)
                {
                    element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED);
                }
                else
                {
                    deletingList.Add(element);
                }
            }, "tr:not(.header):checked");
            deletingList.ForEach(e =>
            {
                e.Destroy();
            });
            // Refreshes the table and calls the page's fix_seq script, then recounts without the
            // removed rows.
            tb.Update().Xcall("fix_seq");
            CalcGoodsTotal();
        }

        [Click("#btn_barcode")]
        private void OnClickBarcode()
        {
            // A warehouse is required because the new row's stock binding uses it.
            int warehouse_id = Q("#apply_warehouse_id").IntegerValue;
            if (warehouse_id == 0)
            {
                Alert("请先选择仓库");
                return;
            }
            String barcode = Q("#edt_barcode").StringValue.Trim();
            if (barcode == string.Empty)
            {
                return;
            }
            // Combination suites are rejected; only single specs go into rows, each marked
            // data-is_suite 0.
            GoodsBriefInfo briefInfo = GoodsFacade.GetGoodsBriefInfoByBarcode(this,barcode);
            if (briefInfo == null)
            {
                Alert("没找到该条码对应的货品");
                return;
            }
            if (briefInfo.IsSuite)
            {
                Alert("暂不支持组合装");
                return;
            }
            int targetId = briefInfo.TargetId;
            Element tr = Q(string.Format("#purchase_apply_detail > tr:not([deleted])[data-spec_id={0}]", targetId));
            // Unknown spec: a new row gets num, real_num and recommand_num of 1, and recommand_num
            // has stock subtracted when the setting is on (1 minus stock 3 gives -2).
            if (tr == null)
            {
                Element trNew = Q("#purchase_apply_detail_new > tr").Clone();
                trNew.AppendTo(Q("#purchase_apply_detail"))
                    .Bind("purchase.PurchaseApply.getSpecForApplyAdapter", targetId, warehouse_id)
                    .SetAttr("data-spec_id", targetId)
                    .SetAttr("data-is_suite", 0)
                    .Field("num").SetValue(1);
                listViewItemSetChecked(trNew);
                trNew.Field("recommand_num").SetState(ElementState.STATE_DISABLED);
                trNew.Field("real_num").SetState(ElementState.STATE_DISABLED);
                Element field_recommand_num = trNew.Field("recommand_num");
                Element field_real_num = trNew.Field("real_num");
                decimal recommandNum = 1;
                decimal realNum = 1;
                if (isRecommandNumSet)
                {
                    recommandNum -= trNew.Field("stock_num").Value.ToDecimal(0);
                }
                field_recommand_num.SetValue(ModelUtils.ToGoodsNum(recommandNum));
                field_real_num.SetValue(ModelUtils.ToGoodsNum(realNum));
            }
            else
            {

                Element field_num = tr.Field("num");
                Element field_real_num = tr.Field("real_num");
                Element field_recommand_num = tr.Field("recommand_num");
                // Known spec: each scan adds 1 to all three numbers without re-reading stock, then
                // selects the row.
                decimal recommandNum = field_recommand_num.Value.ToDecimal(0);
                recommandNum += 1;
                field_num.SetValue(ModelUtils.ToGoodsNum(field_num.DecimalValue + 1));
                field_real_num.SetValue(ModelUtils.ToGoodsNum(field_real_num.DecimalValue + 1));
                field_recommand_num.SetValue(ModelUtils.ToGoodsNum(recommandNum));
                listViewItemSetChecked(tr);
            }
            CalcGoodsTotal();
            // Clearing the input readies it for the next scan.
            Q("#edt_barcode").SetValue(string.Empty);
        }

        [Click("#btn_confirm")]
        private void OnClickConfirm()
        {
            // Confirmation needs a saved application whose header status is 20. Every live row
            // must have a positive real_num; each row is colored red or black so all offenders
            // show at once before the alert.
            Element tb = Q("#purchase_apply_detail");
            int version_id = Q("#purchase_apply").GetData("version_id", 0);
            int status = Q("#purchase_apply").GetData("status", 0);
            if (purchaseApplyId == 0)
            {
                Alert("无效的采购申请单");
                return;
            }
            if (status != 20)
            {
                Alert("采购申请单不是待确认状态");
                return;
            }
            string err = string.Empty;
            tb.ForEach(delegate(Element element)
            {
                decimal real_num = element.Field("real_num").Value.ToDecimal(0);
                if (real_num <= 0)
                {
                    err = "实际采购量应大于0";
                    element.SetStyleAttr("color", "red");
                }
                else
                {
                    element.SetStyleAttr("color", "black");
                }
            }, "tr:not([deleted]):not(.header)");
            if(err != string.Empty)
            {
                Alert(err);
                return;
            }
            // Only changed live rows are sent with the header version id. The returned version is
            // stored; a DbException is shown and keeps the window open.
            List<Dictionary<string,object>> details = tb.Fields("tr[changed]:not([deleted])", "rec_id", "num", "recommand_num", "real_num");
            try
            {
                int newVersionId = (int)DB.Call("purchase.PurchaseApply.confirm", purchaseApplyId, details, version_id);
                Q("#purchase_apply").SetData("version_id", newVersionId);
            }
            catch (DbException ex)
            {
                ShowException(ex);
                return;
            }

            EndDialog(1);
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            // Any invalid element aborts through AlertException before validation and saving.
            if (Exists("[invalid]"))
            {
                throw new AlertException("数据不合法，请检查！");
            }
            if (!Validate())
            {
                return;
            }
            // At least one live detail row is required.
            if (!Exists("#purchase_apply_detail > tr:not(.header):not([deleted])"))
            {
                Alert("请添加采购申请明细");
                return;
            }
            if (OrderSave(false))
            {
                Alert("保存成功！");
            }
            else
            {
                Alert("保存失败！");
                return;
            }
            // A form opened by a caller closes. A standalone form reloads the saved order, so the
            // new id, version and row ids are shown and the warehouse locks.
            if (args != null)
            {
                EndDialog(1);
            }
            else
            {
                LoadPurchaseApplyOrder(purchaseApplyId);
            }
        }

        [Click("#btn_submit")]
        private void OnClickSubmit()
        {
            if (Exists("[invalid]"))
            {
                throw new AlertException("数据不合法，请检查！");
            }
            if (!Validate())
            {
                return;
            }
            if (!Exists("#purchase_apply_detail > tr:not(.header):not([deleted])"))
            {
                Alert("请添加采购申请明细");
                return;
            }
            if (OrderSave(true))
            {
                Alert("提交成功！");
            }
            else
            {
                Alert("提交失败！");
                return;
            }
            if (args != null)
            {
                EndDialog(1);
            }
            else
            {
                // A standalone form clears itself after submit so the next application starts as a
                // new record.
                OnReset();
            }
        }

        [Click("#btn_reset")]
        protected void OnReset()
        {
            // Zeroing the id makes the next save create a new record; the warehouse selector is
            // re-enabled here after LoadPurchaseApplyOrder disabled it.
            purchaseApplyId = 0;
            Q("[field=remark]").SetValue(string.Empty);
            Q("#purchase_apply_detail").ListViewClear();
            Q("#purchase_apply").RemoveAttr("version_id");
            Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(0));
            Q("#apply_warehouse_id").SetState(0, ElementState.STATE_DISABLED);
        }

        protected void LoadPurchaseApplyOrder(int purApplyId)
        {
            // Rebinds the header and rows from the database and disables the warehouse, which
            // stays locked until OnReset.
            Q("#purchase_apply").DbBind("purchase.PurchaseApply.queryOne",purApplyId);
            Q("#purchase_apply_detail").DbBind("purchase.PurchaseApply.getDetailToUpdate",purApplyId);
            Q("#apply_warehouse_id").SetState(ElementState.STATE_DISABLED, 0);
        }

        private void setProvider()
        {
            // The read-only view uses its own table, so status 50 fills providers there.
            if (orderStatus == 50)
            {
                ForEach(element =>
                {
                    element.Q("[qp=provider_id]").Value = element.GetData("provider_id", 0);
                }, "#purchase_apply_detail_view > tr:not([deleted]):not(.header)");
            }
            else
            {
                ForEach(element =>
                {
                    element.Q("[qp=provider_id]").Value = element.GetData("provider_id", 0);
                }, "#purchase_apply_detail > tr:not([deleted]):not(.header)");
            }
        }

        #region 基本采购订单--查看按键

        [Click("#show_pic")]
        private void OnClickTarget(Element e)
        {
            // The checkbox state persists locally; the body nopic attribute is set to true when
            // unchecked and given null when checked.
            bool ck = e.BoolValue;
            LDB.Cfg["purchaseapply_goodspic_show"] = ck;
            Q("body").SetAttr("nopic", ck ? null : "true");
        }
        #endregion

        //加载本地配置
        private void LoadLocalConfiguration()
        {
            // Defaults to false, so pictures start flagged off when nothing is stored.
            bool ck = LDB.Cfg.Get("purchaseapply_goodspic_show", false);
            if (!ck)
            {
                Q("body").SetAttr("nopic", "true");
            }
            // The toggle is looked up before use because the page may not contain it.
            if (null != Q("#show_pic"))
            {
                Q("#show_pic").ChangeState(ck, ElementState.STATE_CHECKED);
            }
        }

        private void listViewItemSetChecked(Element tr)
        {
            if (tr != null)
            {
                // Clears other selections in the row's table so only this row is checked; a row
                // outside any table is left unchanged.
                Element tb = tr.SelectParent("table");
                if (tb != null)
                {
                    tb.UnselectAll();
                    tr.SetState(ElementState.STATE_CHECKED, 0);
                }
            }
        }

        #region 货品数量统计
        private void CalcGoodsTotal()
        {
            // If any num cell is invalid, the displayed total is left as it was instead of summing
            // a bad value.
            if (!OnCheckDecimal()) return;
            decimal goodsCount = new decimal(0);
            ForEach(element =>
            {
                // Sums num over live rows: 3 and 4.5 give 7.5, and deleted rows are excluded.
                goodsCount += element.Field("num").DecimalValue;
            }, ("#purchase_apply_detail > tr:not([deleted]):not(.header)"));
            Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(goodsCount));
        }
        #endregion

        #region 字段处理
        [Click("[import_code='purchase_apply_goods'] button")]
        private void OnImportData(Element btn)
        {
            // Import needs a stored record id, so the current form is saved first; a failed save
            // cancels the import.
            if (!OrderSave(false))
            {
                return;
            }
            try
            {
                RowSet rowset = Q("[import_code=purchase_apply_goods]")
                    .importQuery("purchase.PurchaseApply.importPurchaseApplyGoods", purchaseApplyId);
                if (rowset == null)
                {
                    return;
                }
                List<Dictionary<string, object>> listErrorData = new List<Dictionary<string, object>>();
                // Rows with an empty error_message count as imported. The rest become error
                // entries with a timestamp from Session.Now and their original columns.
                foreach (Row row in rowset)
                {
                    string error = row["error_message"].ToString();
                    if (String.IsNullOrEmpty(error))
                        continue;
                    Dictionary<string, object> temp = new Dictionary<string, object>();
                    temp.Add("state", "失败");
                    temp.Add("created", Session.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    temp.Add("spec_no", row.GetValue("spec_no", string.Empty).ToString());
                    temp.Add("error_message", error);
                    temp.Add("num", row["num"]);
                    temp.Add("provider_name", row.GetValue("provider_name", string.Empty));
                    temp.Add("remark", row.GetValue("remark", string.Empty));
                    listErrorData.Add(temp);
                }
                if (listErrorData.Count > 0)
                {
                    // The list is kept in errorWin so OnUnload can close it. The return inside try
                    // still runs the finally rebind but skips the recount and edit setup after it.
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "导入记录",
                        Head = new TupleList
                        {
                            {"state", "状态"},
                            {"error_message", "失败原因"},
                            {"created", "创建时间"},
                            {"spec_no", "字段1"},
                            {"num", "字段2"},
                            {"provider_name", "字段3"},
                            {"remark", "字段4"}
                        },
                        RowTemplate = "#purchase_apply_temp",
                        Rows = listErrorData
                    });
                    return;
                }
                else
                {
                    Alert("导入成功");
                }
            }
            finally
            {
                // Rebinding from the database shows whatever the import stored, and provider
                // widgets are refilled from each row's provider_id data.
                Q("#purchase_apply").DbBind("purchase.PurchaseApply.queryOne", purchaseApplyId);
                Q("#purchase_apply_detail").DbBind("purchase.PurchaseApply.getDetailToUpdate", purchaseApplyId);
                ForEach(element =>
                {
                    element.Q("[qp=provider_id]").SetValue(element.GetData("provider_id", 0));
                }, "#purchase_apply_detail > tr:not(.header)");
            }
            CalcGoodsTotal();
            // After an import without errors, rows get the same edit state as in OnLoad: editable
            // rows with real_num and recommand_num disabled.
            Element table = Q("#purchase_apply_detail");
            table.ForEach(e => { e.SetAttr("edit", string.Empty); }, ":root > tr:not([deleted]):not(.header)");
            table.ForEach(e => { e.SetState(0, ElementState.STATE_DISABLED); }, ":root > tr > td > widget");
            table.ForEach(e => { e.SetState(ElementState.STATE_DISABLED); },
                ":root > tr > td[field = 'real_num']");
            table.ForEach(e => { e.SetState(ElementState.STATE_DISABLED); },
                ":root > tr > td[field = 'recommand_num']");
        }
        #endregion
        #region 提交代码逻辑
        /// <summary>
        /// 提交代码逻辑
        /// </summary>
        private bool OrderSave(bool isSubmit)
        {
            // Header values come from the form fields; virtual_warehouse_id is read separately and
            // added to the same dictionary.
            Dictionary<string, object> purchase_apply = Q("#purchase_apply").Fields(true, "warehouse_id", "expected_time", "remark", "creator_id", "version_id");
            string remark = purchase_apply["remark"].ToString();
            // Remarks over 255 characters are rejected before any row checks.
            if (remark.Length > 255)
            {
                Alert("备注超长，请修改备注");
                return false;
            }
            int warehouseId = Q("#purchase_apply").Field("warehouse_id").IntegerValue;
            int virtualWarehouseId = Q("#purchase_apply").Field("virtual_warehouse_id").IntegerValue;
            purchase_apply["virtual_warehouse_id"] = virtualWarehouseId;
            // A virtual warehouse without a warehouse is rejected; a warehouse alone is allowed.
            if (virtualWarehouseId > 0 && warehouseId == 0)
            {
                Alert("申请虚拟仓需要和申请仓库一起选择");
                return false;
            }
            Element tb = Q("#purchase_apply_detail");
            string err = string.Empty;
            // Every live row with num of zero or less is colored red and sets the message that
            // stops the save; valid rows are reset to black.
            tb.ForEach(delegate(Element element)
            {
                decimal real_num = element.Field("num").Value.ToDecimal(0);
                if (real_num <= 0)
                {
                    err = "采购量应大于0";
                    element.SetStyleAttr("color", "red");
                }
                else
                {
                    element.SetStyleAttr("color", "black");
                }
            }, "tr:not([deleted]):not(.header)");
            if (err != string.Empty)
            {
                Alert(err);
                return false;
            }
            // Each changed live row's provider comes from its provider widget, looked up by spec
            // id; a null value becomes 0.
            List<Dictionary<string, object>> details = tb.Fields("tr[changed]:not([deleted])", "rec_id", "spec_id", "num", "recommand_num", "real_num", "remark");
            foreach (Dictionary<string, object> item in details)
            {
                object specId = item["spec_id"];
                object providerId = Q(string.Format("#purchase_apply_detail:not([deleted]) > tr[data-spec_id={0}]:not([deleted])", specId)).Q("[qp=provider_id]").Value;
                if (providerId == null)
                {
                    item["provider_id"] = 0;
                }
                else
                {
                    item["provider_id"] = providerId;
                }
            }
            // Saved rows flagged deleted contribute their rec ids, which only the update call
            // receives.
            List<int> deleteIDs = new List<int>();
            tb.ForEach((element => {
                if (element.RecId() != 0)
                {
                    deleteIDs.Add(element.RecId());
                }
            }), "tr[deleted]");
            try
            {
                // The first save creates the record and keeps the returned id. Later saves send
                // rec_id and version_id and store the new version for the next update.
                if (purchaseApplyId == 0)
                {
                    purchaseApplyId = (int)DB.Call("purchase.PurchaseApply.create", purchase_apply, details, isSubmit);
                }
                else
                {
                    purchase_apply["rec_id"] = purchaseApplyId;
                    int versionId = (int)DB.Call("purchase.PurchaseApply.update", purchase_apply, details, deleteIDs, isSubmit);
                    Q("#purchase_apply").SetData("version_id", versionId);
                }
                return true;
            }
            catch (DbException ex)
            {
                ShowException(ex);
            }
            return false;
        }
        #endregion

        #region 数据检查 / 订单统计 /金额计算 / 字段处理

        #region 数量检查
        private bool OnCheckDecimal()
        {
            // Returns true only when no live row has an invalid num cell; the delegate returns
            // true once it finds one.
            Element tb = Q("#purchase_apply_detail");
            bool check = true;
            tb.ForEach(delegate(Element element)
            {
                if (element.Exists("td[field='num'][invalid]"))
                {
                    check = false;
                    return true;
                }
                else
                    return false;
            }, "tr:not([deleted]):not(.header)");
            return check;
        }
        #endregion

        #region 判断单位背景颜色
        private void ChangeColorByNum2(Element tr)
        {
            if (DB.Cfg.Get("purchase_order_unit_color", false))//启用商品单位颜色修改
            {
                if (!OnCheckDecimal())
                    return;
                // For rows with a unit, the row turns green when num2's decimal reading exceeds
                // its integer reading, and black otherwise.
                if (tr.Field("unit_id").IntegerValue != 0)
                {
                    Element number = tr.Field("num2");
                    if (number.DecimalValue > number.IntegerValue)
                    {
                        tr.SetStyleAttr("color", "green");
                    }
                    else
                    {
                        tr.SetStyleAttr("color", "black");
                    }
                }
            }
        }
        #endregion
        #endregion

        #region 右键操作
        [Command("#mnu_sel_provider")]
        private void OnRClickSelectProvider()
        {
            // Sets the chosen provider on every selected row and marks each row changed so
            // OrderSave sends it.
            List<Element> rows = Q("#purchase_apply_detail").SelectedRows();
            if (rows.Count == 0)
            {
                Alert("请选择单品");
                return;
            }
            ProviderSelectParams param = new ProviderSelectParams();
            if (DoModal<ProviderSelectWindow, ProviderSelectParams>(null, param) == IDOK)
            {
                rows.ForEach(e =>
                {
                    e.Q("[qp=provider_id]").SetValue(param.ProviderId);
                    e.SetAttr("changed", string.Empty);
                });
            }
        }
        #endregion

        [Click("#btn_apply_all")]
        private void OnApplyToAll()
        {
            // Targets every non-header row of the detail table.
            string selector = string.Format("#purchase_apply_detail>tr:not(.header)");
            OnApply(selector);
        }

        [MouseClick("#btn_apply_selected")]
        private void OnApplySelected()
        {
            string selector = string.Format("#purchase_apply_detail>tr:checked:not(.header)");
            // At least one checked row is required.
            if (Q(selector) == null)
            {
                Alert("请先选中行！");
                return;
            }
            OnApply(selector);
        }

        private void OnApply(string selector)
        {
            // The element is found again by the UID saved when it lost focus; if it no longer
            // exists, nothing is applied.
            Element element = Element.ElementByUID(Hwnd(), lastChangeUid);
            if (element == null)
            {
                return;
            }
            // A cell with a field attribute is matched by field name, otherwise a widget by its qp
            // attribute; an element with neither has nothing to copy.
            bool isQpField = false;
            string fieldName = element.Attr("field");
            if (string.IsNullOrEmpty(fieldName))
            {
                if (string.IsNullOrEmpty(element.Attr("qp")))
                {
                    return;
                }
                else
                {
                    fieldName = element.Attr("qp");
                    isQpField = true;
                }
            }
            // The value is copied into the matching element of each target row, and each row is
            // marked changed so it is saved.
            object val = element.Value;
            if (isQpField)
            {
                ForEach(e =>
                {
                    e.SetValue(val);
                    e.SelectParent("tr").SetAttr("changed", string.Empty);
                }, string.Format("{0} [qp={1}]", selector, fieldName));
            }
            else
            {
                ForEach(e =>
                {
                    e.SetValue(val);
                    e.SelectParent("tr").SetAttr("changed", string.Empty);
                }, string.Format("{0} [field={1}]", selector, fieldName));
            }
            // Only num has a follow-up: each target row's recommand_num and real_num are reset
            // through OnNumChange, then the total is recounted.
            NumChange numChange = null;
            switch (fieldName)
            {
                case "num":
                    numChange = OnNumChange;
                    break;
            }
            if (numChange != null)
            {
                ForEach(tr =>
                {
                    numChange(tr);
                }, selector);
            }
            CalcGoodsTotal();
        }

        [EditValueChanged("[field=num]")]
        private void OnNumChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            // Both recommand_num and real_num copy num without subtracting stock: num 10 gives 10
            // whatever isRecommandNumSet holds.
            tr.Field("recommand_num").SetValue(ModelUtils.ToGoodsTrimNum(tr.Field("num").Value.ToDecimal(0)));
            tr.Field("real_num").SetValue(ModelUtils.ToGoodsTrimNum(tr.Field("num").Value.ToDecimal(0)));
        }

        #region 记录最后一次编辑
        [LostFocus("#purchase_apply_detail > tr  [field]")]
        private void FieldValueChanged(Element e)
        {
            // Recording on lost focus means the apply buttons use the cell edited last before the
            // button took focus.
            lastChangeUid = e.UID;
        }

        [LostFocus("#purchase_apply_detail > tr  [qp]")]
        private void ProviderValueChanged(Element e)
        {
            lastChangeUid = e.UID;
        }
        #endregion
    }
}
