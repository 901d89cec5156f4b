/*
 * Runs a desktop window for browsing and maintaining goods variants, which are rows of #spec_list
 * loaded page by page through goods.GoodsSpec.query with filters read from the .flat_bar controls.
 * Checking a variant row binds the bottom tabs to that row's spec id and goods id, and each tab
 * loads one related list: platform goods, 1688 links, barcodes, warehouses, logistics or logs.
 * Toolbar and menu handlers pass the selected ids to DB.Call or to modal dialogs, then show any
 * returned failure rows in an ErrorListWindow held in errorWin. Affected rows are then refreshed,
 * either the whole list or only the selected rows. Inline editing keeps state across focus events
 * in oldValue and pastVal and marks changed rows, and a later save sends only those rows.
 */
using System;
using LorreZo.Model;
using Htmlayout;
using CommonUtil;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace LorreZo.Control
{
    /// <summary>
    /// Receives the shop chosen in the CRM shop dialog. The upload handler creates it empty and
    /// reads shopId back after the dialog returns.
    /// </summary>
    class CRMShop
    {
        /// <summary>
        /// Stays at the int default of 0 unless the dialog sets it.
        /// </summary>
        public int shopId;
    }

    [Window(View = "goods/goods_spec/goods_spec.html",
        Style = Style.WS_CAPTION | Style.WS_BORDER | Style.WS_SYSMENU | Style.WS_THICKFRAME,
        Title = "单品列表",
        Width = 900,
        Height = 600)]
    internal class GoodsSpecWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Holds the most recently opened error list window, so that OnUnload can close it together
        /// with this window.
        /// </summary>
        private Window errorWin;
        /// <summary>
        /// Maps column keys to display names for custom spec properties, with custom_price1 and
        /// custom_price2 added as aliases. It is passed to every DbPageBind2 call on #spec_list.
        /// </summary>
        private Dictionary<String, String> SpecCustHeaders;
        /// <summary>
        /// Holds the value of the most recently focused editable cell. OnLostFocusOnEdit compares
        /// the cell's current text against it.
        /// </summary>
        private String oldValue = string.Empty;
        /// <summary>
        /// Holds the value that oldValue had before the latest focus event, one step older. A cell
        /// that goes back to either value is not marked modified.
        /// </summary>
        private String pastVal = string.Empty;

        public GoodsSpecWindow()
        { }

        /// <summary>
        /// Lets the config flag decide whether the CRM upload button is shown, loads the custom
        /// property names, binds the tab lists to their data methods, and then runs the first
        /// search. The headers have to be loaded before OnClickSearch, because the search passes
        /// them to the list binding.
        /// </summary>
        protected override void OnLoad()
        {
            if (DB.Cfg.Get("sys_open_crm_add_gift", false))
            {
                Q("#btn_upload_crm_goods").SetStyleAttr("display", "block");
            }
            SpecCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "prop", "#prop");
            // Dictionary.Add throws on a duplicate key. These two lines therefore assume that
            // LoadCustomPropName never returns custom_price1 or custom_price2 itself. The price
            // columns reuse the names configured for prop7 and prop8.
            SpecCustHeaders.Add("custom_price1", SpecCustHeaders.GetValue("prop7"));
            SpecCustHeaders.Add("custom_price2", SpecCustHeaders.GetValue("prop8"));
            Q("#custom_price1").SetValue(SpecCustHeaders.GetValue("prop7"));
            Q("#custom_price2").SetValue(SpecCustHeaders.GetValue("prop8"));
            this.BindAttach(new Dictionary<string, string> {
               {"#goods_api_list", "goods.ApiGoods.getBySysId"},
               {"#purchase_1688_goods_list", "purchase.ProviderGoods.queryPurchase1688Goods"},
               {"#goods_barcode_list", "goods.Barcode.queryBarcodeBySpecId"},
               {"#spec_warehouse_list", "goods.GoodsAssign.getWarehouseByIdAdapter"},
               {"#spec_logistics_list", "goods.GoodsAssign.getLogisticsByIdAdapter"},
               {"#spec_log_list", "goods.GoodsLog.get"}
            });
            OnClickSearch();
        }
        /// <summary>
        /// Fills a delay_fill widget only when it first gets focus. The widget's src attribute,
        /// read as an int, selects what FillDelay loads for the spec property type.
        /// </summary>
        [GotFocus("widget[delay_fill]")]
        private void OnLoadSpecProp(Element e)
        {
            e.FillDelay(CustomAttrType.SPEC_PROP, e.AttrInt("src"));
        }

        /// <summary>
        /// Passes 1 to EndDialog on any error window that is still recorded, so it does not outlive
        /// this window.
        /// </summary>
        protected override void OnUnload()
        {
            if (errorWin != null) 
            {
                errorWin.EndDialog(1);
            }
        }
        /// <summary>
        /// Builds the query from every [qp] control in .flat_bar and always excludes deleted
        /// variants. It also keeps the "no label" option (value 0) of the goods_label select in
        /// step with the hidden temp_goods_label field, which changeTradeLable sets.
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            queryParam["deleted"] = false;
            var tradeLable = Q("[qp='goods_label'] option[value='0']");
            var tradeLableCaption = Q("[qp='goods_label'] > caption");
            // The caption and the hidden field are kept in step because the select's option state
            // and its caption text can drift apart. For example, with temp_goods_label = 1 and an
            // empty caption, option 0 is checked again and the caption is given a text.
            if (tradeLableCaption != null)
            {
                int tradeLableLength = tradeLableCaption.GetValue().ToString().Length;
                if (Q("[qp='temp_goods_label']").GetValue().ToInteger() == 1)
                {
                    Q("[qp='goods_label'] option[value='0']").SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE);
                    if (tradeLableLength == 0)
                    {
                        tradeLableCaption.SetText("无");
                    }
                }
                else
                {
                    Q("[qp='goods_label'] option[value='0']").SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED);
                    if (tradeLableLength > 0)
                    {
                        // When the hidden field is not 1, option 0 is unchecked, and its caption
                        // entry is removed by deleting the text "无," from the caption.
                        tradeLableCaption.SetText(tradeLableCaption.GetText().ToString().Replace("无,",string.Empty));
                    }
                }
            }
            // Option 0 cannot go into the query as an ordinary label value, so the flag
            // contain_no_goods_label is added instead. This check runs after the state sync above,
            // so it sees the corrected state.
            if (tradeLable != null && tradeLable.GetState(ElementState.STATE_CHECKED))
            {
                queryParam["contain_no_goods_label"] = true;
            }
            Q("#spec_list").DbPageBind2("goods.GoodsSpec.query", SpecCustHeaders, queryParam);
        }

        /// <summary>
        /// Writes the checked state of option 0 to #temp_goods_label as "1" or "0". The next search
        /// uses this value to restore the option before it builds the query.
        /// </summary>
        [SelectChanged("[qp=goods_label]")]
        private void changeTradeLable(Element e)
        {
            var tradeLable = Q("[qp='goods_label'] option[value='0']");
            if (tradeLable != null && tradeLable.GetState(ElementState.STATE_CHECKED))
            {
                Q("#temp_goods_label").SetValue("1");
            }
            else
            {
                Q("#temp_goods_label").SetValue("0");
            }
        }

        /// <summary>
        /// Lets the user paste or import a list of goods numbers, at most 3000 rows of at most 39
        /// characters each. The list is sent as no_list with no_list_type "goods_no". The normal
        /// filter-bar parameters are still included, so both restrict the result.
        /// </summary>
        [MouseClick("#btn_search_by_goods_no")]
        private void OnClickSearchByGoodsNo()
        {
            var dp = new ExcelColumnImportParams
            {
                Title = "导入货品编号",
                ColumnName = "货品编号",
                MaxCharCount = 39,
                MaxRowCount = 3000
            };
            var rst = DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, dp);
            // If the dialog returns anything other than IDOK, the list is left as it was.
            // dp.ColumnData is read only after IDOK, because that is when the dialog has filled
            // it.
            if (rst == IDOK)
            {
                var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
                queryParam["deleted"] = false;
                queryParam["no_list_type"] = "goods_no";
                queryParam["no_list"] = dp.ColumnData;
                Q("#spec_list").DbPageBind2("goods.GoodsSpec.query", SpecCustHeaders, queryParam);
            }

        }

        /// <summary>
        /// Works like the goods-number search, with the same limits, but the imported values are
        /// merchant codes and no_list_type is "spec_no".
        /// </summary>
        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo()
        {
            var dp = new ExcelColumnImportParams
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39,
                MaxRowCount = 3000
            };
            var rst = DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, dp);
            if (rst == IDOK)
            {
                var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
                queryParam["deleted"] = false;
                queryParam["no_list_type"] = "spec_no";
                queryParam["no_list"] = dp.ColumnData;
                Q("#spec_list").DbPageBind2("goods.GoodsSpec.query", SpecCustHeaders, queryParam);
            }
        }

        /// <summary>
        /// Works like the goods-number search, with the same limits, but the imported values are
        /// barcodes and no_list_type is "barcode".
        /// </summary>
        [MouseClick("#btn_search_by_barcode")]
        private void OnClickSearchByBarcode()
        {
            var dp = new ExcelColumnImportParams
            {
                Title = "导入条码",
                ColumnName = "条码",
                MaxCharCount = 39,
                MaxRowCount = 3000
            };
            int rst = DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, dp);
            if (rst == IDOK)
            {
                Dictionary<String, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
                queryParam["deleted"] = false;
                queryParam["no_list_type"] = "barcode";
                queryParam["no_list"] = dp.ColumnData;
                Q("#spec_list").DbPageBind2("goods.GoodsSpec.query", SpecCustHeaders, queryParam);
            }
        }

        /// <summary>
        /// Opens the window of deleted variants. The list is reloaded only when that window returns
        /// IDOK.
        /// </summary>
        [Click("#btn_deleted")]
        private void OnClickDeleted()
        {
            int rst = DoModal<GoodsSpecDeletedWindow, bool>(null, false);
            if (rst == IDOK)
            {
                Q("#spec_list").DbRefresh();
            }
        }

        /// <summary>
        /// Exports the contents of #spec_list. The second argument is false in this call.
        /// </summary>
        [Click("#btn_export")]
        private void OnExportSpec()
        {
            this.ExportListView("#spec_list", false);
        }

        /// <summary>
        /// Binds the bottom tabs to the checked variant, passing its record id as the spec id and
        /// its goods_id data (0 if absent) as the goods id. If no row is checked, the tabs are left
        /// as they are.
        /// </summary>
        [ClickTR("#spec_list")]
        private void OnSelectSpecList()
        {
            var el = Q("#spec_list > tr:checked");
            if (el == null)
                return;
            int id = el.RecId();
            int goodsId = el.GetData("goods_id", 0);
            this.BindTab("#bottom_tabs", OnBindTab, id, goodsId);
        }

        /// <summary>
        /// Rebinds the tabs whenever one is expanded, so the newly opened tab loads data for the
        /// current row.
        /// </summary>
        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            OnSelectSpecList();
        }

        /// <summary>
        /// Called by BindTab with the name of the tab to fill. Each case binds one list with its
        /// own argument order. For example, api_goods passes 1 before the spec id, the warehouse
        /// and logistics lists pass 1 after it, and spec_log passes 1, then the goods id, then the
        /// spec id. A name not listed here binds nothing.
        /// </summary>
        private void OnBindTab(string name, Element el,int specID,int goodsID)
        {
            switch (name)
            {
                case "api_goods":
                    Q("#goods_api_list").DbBind("goods.ApiGoods.getBySysId", 1, specID);
                    break;
                case "purchase_1688_goods":
                    Q("#purchase_1688_goods_list").DbBind("purchase.ProviderGoods.queryPurchase1688Goods", specID);
                    break;
                case "goods_barcode":
                    Q("#goods_barcode_list").DbBind("goods.Barcode.queryBarcodeBySpecId", specID);
                    break;
                case "spec_warehouse":
                    Q("#spec_warehouse_list").DbBind("goods.GoodsAssign.getWarehouseByIdAdapter", specID, 1);
                    break;
                case "spec_logistics":
                    Q("#spec_logistics_list").DbBind("goods.GoodsAssign.getLogisticsByIdAdapter", specID, 1);
                    break;
                case "spec_log":
                    Q("#spec_log_list").DbBind("goods.GoodsLog.get", 1, goodsID, specID);
                    break;
            }

        }

        /// <summary>
        /// Deletes the selected variants in a single call. The call returns one row for each
        /// failure, keyed by spec_id, and an empty list means every id was deleted.
        /// </summary>
        [Click("#btn_del_spec")]
        private void OnClickDelSpec()
        {
            var ids = Q("#spec_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择要删除的单品");
                return;
            }
            if (!Confirm("确定要删除所选择的单品吗？"))
                return;
            IList delResult = (IList)DB.Call("goods.GoodsSpec.delete", ids);
            // From here the code removes only the rows that were deleted. The failure rows are
            // first reduced to a list of distinct spec ids, and only consecutive duplicates are
            // merged.
            if (delResult.Count > 0)
            {
                List<int> resultCodes = new List<int>()
                {
                    (int)((IDictionary<String, Object>)delResult[0])["spec_id"]
                };
                // With failure spec_ids [5, 5, 9], resultCodes ends as [5, 9].
                for (int j = 0, index = 0; j < delResult.Count; j++)
                {
                    if (resultCodes[index] == (int)((IDictionary<String, Object>)delResult[j])["spec_id"])
                    {
                        continue;
                    }
                    ++index;
                    resultCodes.Add((int)((IDictionary<String, Object>)delResult[j])["spec_id"]);

                }
                // Walks the selected ids and the failure ids together. This assumes both lists
                // come in the same order. An id that does not match the current failure id was
                // deleted, so its row is destroyed. A matching id moves to the next failure id.
                // For example, ids [3, 5, 8, 9] with failures [5, 9] destroy the rows for 3 and 8.
                for (int j = 0, index = 0; j < ids.Count; j++)
                {
                    int id = ids[j];
                    // When every failure id has been matched, all the remaining selected ids count
                    // as deleted.
                    if (index == resultCodes.Count && j < ids.Count)
                    {
                        Q(String.Format("#spec_list > tr[rec_id={0}]", id)).Destroy();
                        continue;
                    }
                    if (ids[j] != resultCodes[index])
                    {
                        Q(String.Format("#spec_list > tr[rec_id={0}]", id)).Destroy();

                        continue;
                    }
                    ++index;
                }
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "单品删除失败原因",
                    Key = "spec_id",
                    Head = new TupleList{
                                {"spec_no", "商家编码" },
                                {"error", "失败原因" },
                            },
                    Rows = delResult
                });
            }
            else
            {
                // With no failures, every checked row is removed from the list and nothing is
                // reloaded.
                this.Q("#spec_list").A(":root > tr:checked").ForEach(e => e.Destroy());
            }
        }

        /// <summary>
        /// Opens the stockout-logistics dialog for the selected variants. type 2 is passed with the
        /// ids, and the list is not refreshed afterwards.
        /// </summary>
        [Command("#mnu_goodsspec_logistics_set")]
        private void OnSetSpecStockoutLogistics()
        {
            var el = Q("#spec_list");
            List<int> ids = el.SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择单品");
                return;
            }
            var dp = new GoodsStockoutLogisticsParams();
            dp.ids = ids;
            dp.type = 2;
            DoModal<GoodsStockoutLogisticsWindow, GoodsStockoutLogisticsParams>(null, dp);
        }

        /// <summary>
        /// Works like the logistics handler, but opens the warehouse assignment dialog with type 2.
        /// </summary>
        [Command("#mnu_goodsspec_warehouse_set")]
        private void OnSetSpecStockoutWarehouse()
        {
            var el = Q("#spec_list");
            List<int> ids = el.SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择单品");
                return;
            }
            var dp = new GoodsStockoutWarehouseParams();
            dp.ids = ids;
            dp.type = 2;
            DoModal<GoodsStockoutWarehouseWindow, GoodsStockoutWarehouseParams>(null, dp);
        }

        /// <summary>
        /// Reloads only the given rows through goods.GoodsSpec.batchQueryRefresh, matching them on
        /// spec_id. goods.GoodsSpec.query is also passed along.
        /// </summary>
        private void RefreshSelectedOrders(List<int> ids)
        {
            this.RebindSelected("#spec_list", "goods.GoodsSpec.batchQueryRefresh", "spec_id", ids, "goods.GoodsSpec.query");
        }

        /// <summary>
        /// Adds an empty row, cloned from the hidden #barcode_template, to the barcode list of the
        /// checked variant. The row is marked with dcurrent, the same marker OnChgBarcode uses.
        /// Nothing is saved until OnClickBarcodeSave runs.
        /// </summary>
        [Click("#btn_barcode_new")]
        [Command("#mnu_barcode_new")]
        private void OnNewBarcode()
        {
            if (this.Q("#spec_list > tr:checked") == null)
            {
                Alert("请选择货品");
                return;
            }
            this.Q("#barcode_template > tr")
                .Clone()
                .AppendTo(Q("#goods_barcode_list"))
                .SetAttr("dcurrent", string.Empty)
                ;
        }

        /// <summary>
        /// Puts the checked barcode row back into the dcurrent state, so the save handler can pick
        /// up its edits.
        /// </summary>
        [Click("#btn_barcode_chg")]
        [Command("#mnu_chg")]
        [DblClickTR("#goods_barcode_list")]
        private void OnChgBarcode()
        {
            var el = this.Q("#goods_barcode_list > tr:checked");
            if (el == null)
            {
                Alert("请选择要修改的条码");
                return;
            }
            el.SetAttr("dcurrent", string.Empty);
        }

        [Click("#btn_barcode_del")]
        [Command("#mnu_del")]
        private void OnDelBarcode()
        {
            var el = this.Q("#goods_barcode_list > tr:checked");
            if (el == null)
            {
                Alert("请选择要删除的货品条码");
                return;
            }
            if (!Confirm("确定要删除此条码嘛？"))
                return;
            int recId = el.RecId();
            // A row with record id 0 has not been saved yet. The handler returns without calling
            // delete and leaves that row in the list.
            if (recId == 0)
                return;
            List<int> ids = new List<int>();
            ids.Add(recId);
            DB.Call("goods.Barcode.delete", string.Empty, ids);
            // The barcode list and the checked variant row are both reloaded, because a barcode
            // change also changes data shown on the variant row.
            this.Q("#goods_barcode_list").DbRefresh();
            RefreshSpecList();
        }

        /// <summary>
        /// Sets the WMS process for at most 50 variants at a time. goodsType is sent only when
        /// exactly one row is selected, and it is -1 in every other case.
        /// </summary>
        [Command("#mnu_goodsspec_wms_process_set")]
        private void OnSetWmsProcess(Element e)
        {
            var el = Q("#spec_list");
            List<int> ids = el.SelectedRowsId(false);
            if (ids == null || ids.Count == 0)
            {
                Alert("请选择单品");
                return;
            }

            if (ids.Count > 50)
            {
                Alert("每次最多批量修改50个单品");
                return;
            }

            int goodsType = -1;
            if (ids.Count == 1)
            {
                var specEl = this.Q("#spec_list > tr:checked");
                goodsType = specEl.GetData("goods_type", -1); 
            }

            var dp = new GoodsSpecWmsProcessSetParams();
            dp.ids = ids;
            dp.goodsType = goodsType;
            var result = this.DoModal<GoodsSpecWmsProcessSetWindow, GoodsSpecWmsProcessSetParams>(null, dp);
            // Only an IDOK result refreshes the selected rows and reports success.
            if (result != IDOK)
            {
                return;
            }
            RefreshSelectedOrders(ids);
            Alert("设置成功");
        }

        /// <summary>
        /// Runs the offshelves action for at most 50 selected variants. Returned rows are failures
        /// and are shown in the error list. An empty result shows nothing.
        /// </summary>
        [Command("#mnu_chg_execute_offshelves")]
        private void OnChgExecuteOffshelves()
        {
            var el = Q("#spec_list");
            List<int> ids = el.SelectedRowsId(false);
            if (ids == null || ids.Count == 0)
            {
                Alert("请选择单品");
                return;
            }

            if (ids.Count > 50)
            {
                Alert("每次最多批量修改50个单品");
                return;
            }

            IList delResult = (IList)DB.Call("goods.GoodsSpec.executeOffshelves", ids);
            if (delResult.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "单品执行下架原因",
                    Key = "spec_id",
                    Head = new TupleList{
                                {"spec_no", "商家编码" },
                                {"error", "失败原因" },
                            },
                    Rows = delResult
                });
            }
        }

        /// <summary>
        /// Saves every edited barcode row of the checked variant. Each row is linked to the variant
        /// through target_id, with is_suite set to 0.
        /// </summary>
        [Click("#btn_barcode_save")]
        private void OnClickBarcodeSave()
        {
            bool changed = false;
            int specID = Q("#spec_list > tr:checked").RecId();
            // Returning inside this lambda skips only the current row, and the loop continues with
            // the next one.
            this.ForEach(element =>
            {
                try
                {
                    int id = element.RecId();

                    string orignStrVal = element.GetData("barcode", string.Empty);
                    // The stored target_num defaults to "-1". A row that has never been saved
                    // therefore does not match its current integer value, even when that value is
                    // 0.
                    string orignIntVal = element.GetData("target_num", "-1");
                    // A row whose barcode and target number both match the stored data is skipped.
                    if (orignStrVal == element.Field("barcode").StringValue)
                    {
                        if (orignIntVal == element.Field("target_num").IntegerValue.ToString())
                        {
                            return;
                        }
                    }
                    // A barcode longer than 50 characters shows an alert, and that row is not
                    // saved.
                    if (element.Field("barcode").StringValue.Length > 50)
                    {
                        Alert("条码超长!");
                        return;
                    }
                    Dictionary<String, String> row = new Dictionary<string, string>();
                    row.Add("is_suite", "0");
                    row.Add("target_id", specID.ToString());
                    row.Add("barcode", element.Field("barcode").StringValue);
                    row.Add("target_num", element.Field("target_num").IntegerValue.ToString());
                    row.Add("rec_id", id.ToString());
                    // Record id 0 means a new row, so it is inserted. Any other id is updated.
                    if (id == 0)
                        DB.Call("goods.Barcode.insert", row);
                    else
                        DB.Call("goods.Barcode.update", row);
                    // The saved values become the new stored values, so saving again without
                    // further edits skips this row.
                    element.SetData("barcode", element.Field("barcode").StringValue);
                    element.SetData("target_num", element.Field("target_num").IntegerValue.ToString());
                }
                catch (DbException ex)
                {
                    this.ShowException(ex, "条码不能重复");
                    // changed always holds the outcome of the last row that was attempted. If one
                    // row fails and a later row succeeds, it still ends as true.
                    changed = false;
                    return;
                }
                changed = true;
            }, "#goods_barcode_list > tr:not(.header)");
            // The reload and the success message happen only when changed is true.
            if (changed)
            {
                Alert("保存成功!");
                RefreshSpecList();
                this.Q("#goods_barcode_list").DbRefresh();
            }
        }

        /// <summary>
        /// Makes the checked barcode the master barcode. It has to be saved first, and unsaved rows
        /// have record id 0. Afterwards the variant row and the barcode list are reloaded.
        /// </summary>
        [Command("#mnu_made_master")]
        private void OnCommandMadeMaster()
        {
            var el = Q("#goods_barcode_list > tr:checked");
            if (el == null)
            {
                Alert("请选择要设为主条码的条码");
                return;
            }
            if (el.RecId() == 0)
            {
                Alert("请先保存在设置主条码");
                return;
            }

            DB.Call("goods.Barcode.setMaster", el.RecId());
            RefreshSpecList();
            this.Q("#goods_barcode_list").DbRefresh();
        }

        /// <summary>
        /// Opens the platform page of the checked platform goods row. The shop id comes from the
        /// row's data, and the goods and spec ids are read from its fields as strings.
        /// </summary>
        [Command("#mnu_open_page")]
        private void OnOpenPlatformPage()
        {
            var el = Q("#goods_api_list > tr:checked");
            if (el == null)
            {
                Alert("请选择货品");
                return;
            }
            int shopId = el.GetData("shop_id", 0);
            string goodsId = el.Field("goods_id").StringValue;
            string specId = el.Field("spec_id").StringValue;
            GoodsFacade.LaunchGoodsPage(this, shopId, goodsId, specId);
        }

        /// <summary>
        /// Reloads just the checked variant row, using its record id as a list of one.
        /// </summary>
        private void RefreshSpecList()
        {
            int refreshId = Q("#spec_list > tr:checked").RecId();
            List<int> ids = new List<int>();
            ids.Add(refreshId);
            RefreshSelectedOrders(ids);
        }

        /// <summary>
        /// Sends the selected variant ids to the label dialog with matchType 1. Only an IDOK result
        /// rebinds those rows.
        /// </summary>
        [Command("#mnu_chg_label")]
        private void ChangeGoodsLabel(Element e)
        {
            var el = Q("#spec_list");
            List<int> ids = el.SelectedRowsId(false);
            var dp = new GoodsLabelSelectParams
            {
                matchType = 1,
                ids = ids
            };
            var rst = DoModal<GoodsLabelSelectWindow, GoodsLabelSelectParams>(null, dp);
            if (rst == IDOK)
            {
                RefreshSelectedOrders(ids);
            }
        }

        /// <summary>
        /// Switches every variant row into edit mode. Each row gets the edit attribute, and the
        /// disabled state is removed from its widgets and buttons. The focus handlers and
        /// OnClickSaveModify only act on rows that have edit.
        /// </summary>
        [Click("#btn_batch_modify")]
        private void OnClickBatchModify()
        {
            this.A("#spec_list > tr:not(.header)")
                .ForEach(tr => tr.SetAttr("edit", string.Empty).
                ForEach(o => o.SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED), "td > widget,td button"))
                ;
        }

        /// <summary>
        /// After IDOK from the provider dialog, this sets dp.ProviderId on all selected rows in one
        /// call. Failures are listed, and the whole list is refreshed in either case.
        /// </summary>
        [Command("#mnu_modify_provider")]
        private void OnClickModifyProvider()
        {
            var els = Q("#spec_list").SelectedRows();
            if (els.Count == 0)
            {
                throw new AlertException("请选择行");
            }

            var dp = new ProviderSelectParams();
            var rst = DoModal<ProviderSelectWindow, ProviderSelectParams>(null, dp);
            if (rst == IDOK)
            {
                List<int> specIds = new List<int>();
                els.ForEach(e =>
                {
                    specIds.Add(e.RecId());
                });

                var result = (IList)DB.Call("goods.GoodsSpec.batchModifyProvider", specIds, dp.ProviderId);
                if (result.Count != 0)
                {
                    this.errorWin = ErrorListWindow.Show(this,
                        new ErrorListParams
                        {
                            Title = "批量修改主供应商错误",
                            Head = new TupleList{
                                {"order_no", "名称" },
                                {"error", "错误信息" },
                            },
                            Rows = result
                        }
                    );
                }

                this.Q("#spec_list").DbRefresh();
            }
        }

        /// <summary>
        /// Passes the provider_id of each selected row to the provider-type dialog, using 0 for a
        /// row without one. The list is refreshed on IDOK.
        /// </summary>
        [Command("#mnu_modify_provider_type")]
        private void OnClickModifyProviderType()
        {
            var els = Q("#spec_list").SelectedRows();
            if (els.Count == 0)
            {
                throw new AlertException("请选择行");
            }
            var providerIds = new List<int>();
            els.ForEach(e =>
            {
                providerIds.Add(e.GetData("provider_id", 0));
            });
            var dp = new ProviderTypeSelectParams
            { 
                providerIds = providerIds
            };
            var rst = DoModal<ProviderTypeSelectWindow, ProviderTypeSelectParams>(null, dp);
            if (rst == IDOK)
            {
                this.Q("#spec_list").DbRefresh();
            }
        }

        /// <summary>
        /// Moves the previous focus value into pastVal and stores this cell's value in oldValue.
        /// Together they cover the last two cells that received focus.
        /// </summary>
        [GotFocus("#spec_list > tr:not(.header)[edit] > td")]
        private void OnGetFocusOnEdit(Element e)
        {
            pastVal = oldValue;
            oldValue = e.GetValue().ToString();
        }

        /// <summary>
        /// Marks the row as modified only when the cell's text differs from both remembered values.
        /// For example, with pastVal "A", oldValue "B" and current text "C", the row is marked.
        /// </summary>
        [LostFocus("#spec_list > tr:not(.header)[edit] > td")]
        private void OnLostFocusOnEdit(Element e)
        {
            var tr = e.Parent;
            if (e.StringValue.Equals(pastVal) || e.StringValue.Equals(oldValue))
                return;
            tr.SetAttr("modified", string.Empty);
        }

        /// <summary>
        /// Collects the spec_no field and the record id of each row that has both edit and
        /// modified, and sends them in one batch. If no row is marked, it throws an AlertException
        /// instead of making the call.
        /// </summary>
        [Click("#btn_save_modify")]
        private void OnClickSaveModify()
        {
            var fields = new string[] { "spec_no" };
            var param = new List<Dictionary<string, Object>>();
            this.A("#spec_list > tr:not(.header)[edit][modified]")
                .ForEach(e =>
                {
                    var row = e.Fields(false, fields);
                    row["spec_id"] = e.RecId();
                    param.Add(row);
                })
                ;
            if (param.Count == 0)
            {
                throw new AlertException("没有修改的数据");
            }
            var result = (IList)DB.Call("goods.GoodsSpec.batchModifySpec", param);
            if (result.Count != 0)
            {
                this.errorWin = ErrorListWindow.Show(this,
                    new ErrorListParams
                    {
                        Title = "错误列表",
                        Head = new TupleList{
                            {"order_no", "错误单品"},
                            {"error", "错误信息" },
                        },
                        Rows = result
                    }
                );
            }
            else
            {
                Alert("修改完成");
            }
            // Both focus values are cleared after saving, so they do not carry over into the next
            // edit session.
            oldValue = string.Empty;
            pastVal = string.Empty;
            this.Q("#spec_list").DbRefresh();
        }

        /// <summary>
        /// Opens the dialog for rewrite-spec-no error jobs. The object passed in carries no data.
        /// </summary>
        [Click("#btn_error_rewrite_spec_no_mgr")]
        private void OnClickErrorRewriteSpecNoMgr()
        {
            object param = new object();
            DoModal<RewriteSpecNoErrorJobMgrWindow, Object>(null, param);
        }

        /// <summary>
        /// Sends the record ids of all selected variants to the 1688 mapping dialog. The list is
        /// not refreshed afterwards.
        /// </summary>
        [Click("#btn_1688_goods_map")]
        private void OnClickBtn1688GoodsMap()
        {
            var els = this.Q("#spec_list").SelectedRows();
            if (els == null || els.Count == 0)
            {
                throw new AlertException("请选择行");
            }
            var sysSpecIdList = new List<int>();
            els.ForEach(el =>
            {
                sysSpecIdList.Add(el.RecId());
            });
            var param = new Map1688GoodsParams
            {
                sysSpecIdList = sysSpecIdList
            };
            DoModal<Map1688GoodsWindow, Map1688GoodsParams>(null, param);
        }

        /// <summary>
        /// Sets a ratio on the selected 1688 link rows. The StringBuilder starts empty and is
        /// passed to the dialog, and after IDOK its text is sent as the ratio value.
        /// </summary>
        [Click("#btn_1688_set_num_rate")]
        private void OnSetPlatformGoodsRate()
        {
            var el = Q("#purchase_1688_goods_list");
            var ids = el.SelectedRowsId(false);
            if (ids == null || ids.Count < 1)
            {
                Alert("请先选择货品链接！");
                return;
            }
            StringBuilder rate = new StringBuilder();
            rate.Append(String.Empty);
            var ret = DoModal<PurchasePlatformGoodsRatioWindow, StringBuilder>(null, rate);
            if (ret != IDOK)
            {
                return;
            }
            var list = (IList)DB.Call("purchase.ProviderGoods.batchSetPlatformGoodsRatio", ids, rate.ToString());
            if (list.Count > 0)
            {
                this.errorWin = ErrorListWindow.Show(this,
                    new ErrorListParams
                    {
                        Title = "设置失败原因列表",
                        Head = new TupleList{
                            {"msg", "错误信息" },
                        },
                        Rows = list
                    }
                );
            }
            else
            {
                MessageWindow.Show(this, "设置成功");
            }
            el.DbRefresh();
        }

        /// <summary>
        /// Deletes the selected 1688 platform goods after confirmation. Any returned rows are
        /// listed as failures, and the list is refreshed in both cases.
        /// </summary>
        [Click("#btn_1688_del")]
        private void OnClickDelPlatformGoods()
        {
            var el = Q("#purchase_1688_goods_list");
            var ids = el.SelectedRowsId(false);
            if (ids == null || ids.Count < 1)
            {
                Alert("请先选择平台货品！");
                return;
            }
            if (!Confirm("确定删除平台货品吗?"))
            {
                return;
            }
            var list = (IList)DB.Call("purchase.ProviderGoods.batchDeletePlatformGoods", ids);
            if (list.Count > 0)
            {
                this.errorWin = ErrorListWindow.Show(this,
                    new ErrorListParams
                    {
                        Title = "删除失败原因列表",
                        Head = new TupleList{
                            {"msg", "错误信息" },
                        },
                        Rows = list
                    }
                );
            }
            else
            {
                MessageWindow.Show(this, "删除成功");
            }
            el.DbRefresh();
        }

        /// <summary>
        /// Uploads the checked variant to the shop chosen in the CRM dialog. The shop dialog is
        /// shown before the confirmation, so cancelling either one stops the upload.
        /// </summary>
        [Click("#btn_upload_crm_goods")]
        [Command("#mnu_upload_crm_goods")]
        private void OnUploadToCRM()
        {                   
            var el = Q("#spec_list > tr:checked");
            if (el == null)
            {
                Alert("请选择单品");
                return;
            }
            var selectCountMax = DB.Cfg.Get("crm_gift_upload_goods_count_max",200);            
            var dp = new CRMShop
            {
                
            };
            // The shop window fills dp.shopId. Its result is checked against IDOK.
            var ret = DoModal<CRMGoodsShop, CRMShop>(null, dp);
            if (ret != IDOK)
            {
                return;
            }
            if (!Confirm("确定将选中的货品上传到CRM吗？"))
            {
                return;
            }
            // Only the one checked row is uploaded, sent as a single-element list together with
            // dp.shopId.
            int specId = el.RecId();
            List<int> specIdList = new List<int>();
            specIdList.Add(specId);
            DB.Call("goods.GoodsSpec.crmGoodsInfoUpload", dp.shopId,specIdList);
            Alert("上传成功");
        }

    }
}
