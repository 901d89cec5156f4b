/*
 * Builds an editable list of goods specs to purchase, fills it from one of three sources chosen by
 * args.srcType, and submits the final quantities to create purchase orders. OnLoad decides which
 * of two tables (#pre_purchase_order or #pre_purchase_order2) is visible and fills it from
 * trade-gather lack data, from goods ids, or from stockout ids. changeCount then stores the
 * data-row count in the count field. The user can add specs or suites (merged into existing rows
 * by spec id), delete checked rows, reset, or change a row's provider. OnClickPurchase branches on
 * args.type to build per-spec dictionaries, calls createPurchaseOnSelectBySpec, shows any returned
 * rows in PurchaseErrorListNewWindow and closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// Dialog for reviewing and adjusting suggested purchase quantities before orders are created.
    /// args carries the source type, action type, selected rows, query params, goods ids, warehouse
    /// ids and stockout ids read below.
    /// </summary>
    [Window(View = "purchase/purchase_order/pre_purchase_order.html", Title = "预生成采购单", Width = 900, Height = 550, Style =  Style.WS_BORDER | Style.WS_DLGFRAME)]
    class PrePurchaseOrderWindow : BaseWindow<PrePurchaseOrderParams>
    {
        /// <summary>
        /// Number of data rows in the active table, refreshed by changeCount. OnClickPurchase
        /// refuses to submit while it is below 1.
        /// </summary>
        private int count = 0;
        private void changeCount()
        {
            Element parent = getPrePurchaseOrderTableEle();
            // One is subtracted for the header row, so a table with a header and three data rows
            // gives 3. The result is also shown in #total_count.
            this.count = parent.ChildrenCount - 1;
            this.Q("#total_count").Value = count;
        }
        /// <summary>
        /// OnClickReset also reruns this after clearing both tables, so every branch must rebuild
        /// its table from args alone. Branches on args.srcType: 1 is trade gather, 2 is goods list,
        /// 3 is stockout list, and any other value closes the dialog.
        /// </summary>
        protected override void OnLoad()
        {
            if (args.srcType == 1)//from trade_gather_new
            {
                Q("#pre_purchase_order2").SetStyleAttr("display", "none");
                Q("#pre_purchase_order").SetStyleAttr("display", "block");

                // Passes the gather query name to the table's script through Xcall "attach". The
                // type 1 branch binds with the same query name.
                Q("#pre_purchase_order").Xcall("attach", "statistic.StaTradeGatherLack.getTradeGatherInfoBySpec");

                if (args.type == 0)//采购选中单品
                {
                    // Type 0 needs at least one selected source row. With none, the dialog alerts
                    // and closes before any row is built.
                    if (args.rows.Count < 1)
                    {
                        Alert("请选中行");
                        EndDialog();
                        return;
                    }
                    foreach (Element goodsEle in args.rows)
                    {
                        // Copies the listed fields from each selected row of the caller's grid
                        // into a dictionary, which is then used to bind the new row.
                        Dictionary<string, object> fieldsdic = goodsEle.Fields(true,
                            "spec_id", "spec_no", "goods_no", "short_name", "api_goods_name", "spec_code"
                            , "spec_name", "api_spec_name", "barcode", "warehouse_name"
                            , "pre_sell_count", "sell_count_sum"
                            , "stock_num", "sending_num", "available_num", "refund_num"
                            , "num", "lack_count", "purchase_num"
                            , "provider_name", "provider_no"
                            , "img_url");


                        // Clones the template row of #pre_purchase_order_by_spec and appends it to
                        // the visible table. After binding the fields, the editable final purchase
                        // quantity is seeded with the source row's lack_count.
                        Element newRow = this.Q("#pre_purchase_order_by_spec > tr").Clone();
                        newRow.AppendTo(this.Q("#pre_purchase_order"));
                        Element finalPurchaseNumEle = newRow.Bind(fieldsdic).Q("#final_purchase_num");
                        finalPurchaseNumEle.SetValue(goodsEle.Field("lack_count").Value);
                        // The spec_id stored as row data is what OnClickPurchase and AddSpec read
                        // back to identify the row.
                        newRow.SetData("spec_id", fieldsdic["spec_id"]);
                    }
                }
                else if (args.type == 1)//采购全部单品
                {
                    // Both warehouse_id and provider_id must be present in the query params. If
                    // either is missing, the dialog alerts and closes.
                    if (!args.queryParams.ContainsKey("warehouse_id"))
                    {
                        Alert("请选择仓库");
                        EndDialog();
                        return;
                    }
                    if (!args.queryParams.ContainsKey("provider_id"))
                    {
                        Alert("请选择供应商");
                        EndDialog();
                        return;
                    }
                    // Binds the paged query result into the table using the caller's query params
                    // unchanged.
                    Q("#pre_purchase_order").DbPageBind("statistic.StaTradeGatherLack.getTradeGatherInfoBySpec", args.queryParams);

                    // If no non-header row exists after binding, there is nothing to purchase, so
                    // the dialog alerts and closes.
                    if (Q("#pre_purchase_order > tr:not(.header)") == null)
                    {
                        Alert("没有需要生成采购单的单品");
                        EndDialog();
                        return;
                    }

                    // Each bound row starts with its final purchase quantity equal to lack_count.
                    // Its hidden attribute is removed so it shows.
                    ForEach(element => {
                        element.Q("#final_purchase_num").SetValue(element.Field("lack_count").Value);
                        element.RemoveAttr("hidden");
                    }, "#pre_purchase_order > tr:not(.header)");
                }
            }
            else if (args.srcType == 2)//from goods list
            {
                Q("#pre_purchase_order2").SetStyleAttr("display", "none");
                Q("#pre_purchase_order").SetStyleAttr("display", "block");

                // Passes the goods-id query name to the table's script, as the trade-gather branch
                // does with its own query.
                Q("#pre_purchase_order").Xcall("attach", "statistic.StaTradeGatherLack.querySpecByGoodsIds");

                if (args.type == 1) {
                    if (!args.queryParams.ContainsKey("warehouse_id"))
                    {
                        Alert("请选择仓库");
                        EndDialog();
                        return;
                    }
                    if (!args.queryParams.ContainsKey("provider_id"))
                    {
                        Alert("请选择供应商");
                        EndDialog();
                        return;
                    }
                    object providerId = args.queryParams["provider_id"];
                    // Type 1 queries the given goods ids for the chosen provider with no warehouse
                    // filter.
                    Q("#pre_purchase_order").DbBind("statistic.StaTradeGatherLack.querySpecByGoodsIds", args.goodsIds, providerId, null);

                    if (Q("#pre_purchase_order > tr:not(.header)") == null)
                    {
                        Alert("没有需要生成采购单的货品");
                        EndDialog();
                        return;
                    }
                }
                else {
                    // Any type other than 1 queries by the caller's warehouse ids with no provider
                    // and no empty-result check, so an empty result just leaves the table empty.
                    Q("#pre_purchase_order").DbBind("statistic.StaTradeGatherLack.querySpecByGoodsIds", args.goodsIds, null, args.warehouseIds);
                }

                
                // Runs for both goods-list branches: every data row starts with its final quantity
                // equal to lack_count and is unhidden.
                ForEach(element => {
                    element.Q("#final_purchase_num").SetValue(element.Field("lack_count").Value);
                    element.RemoveAttr("hidden");
                }, "#pre_purchase_order > tr:not(.header)");
            }
            else if (args.srcType == 3)//from stockout list
            {
                // The stockout source uses the second table instead of the first, relabels the
                // purchase button and shows a tip about the selection limit.
                Q("#pre_purchase_order").SetStyleAttr("display", "none");
                Q("#pre_purchase_order2").SetStyleAttr("display", "block");
                Q("#btn_purchase").SetText("确定采购并审核");
                Q("#tips").SetValue("一次最多可选择1W个商品，多出部分请另外创建");
                // Only the first warehouse id is passed, together with all stockout ids, so
                // args.warehouseIds must contain at least one entry.
                Q("#pre_purchase_order2").DbBind("wms.stockout.Sales.queryPrePurchaseGather", args.warehouseIds[0], args.stockoutIds);
            }
            else
            {
                EndDialog();
            }

            // Reached by every branch that did not return early, so count reflects the freshly
            // filled table.
            changeCount();
            this.Maximize();
        }

        /// <summary>
        /// Collects each non-header row's spec_id and final quantity into a list of dictionaries.
        /// The list is passed, with a warehouse id, to createPurchaseOnSelectBySpec. The branch is
        /// chosen by args.type, not args.srcType.
        /// </summary>
        [Click("#btn_purchase")]
        private void OnClickPurchase()
        {
            if (count < 1)
            {
                Alert("请添加需要采购的单品");
                return;
            }
            // Nothing is submitted unless the user confirms the providers and final quantities.
            if (!Confirm("请确认供应商、最终采购量是否正确"))
            {
                return;
            }
            
            // Starts empty, so the result check below is false when no branch assigns a result.
            RowSet rowset = new RowSet(0, new string[0]);
            // Holds an integer warehouse id. The default branch treats 0 as not chosen.
            int warehouseIdStr = 0;
            List<object> specInfoList = new List<object>();

            if (args.type == 1)
            {
                // Type 1 takes the warehouse from the query params. The provider comes from each
                // row's provider_id data and falls back to 0 when none is set.
                warehouseIdStr = args.queryParams["warehouse_id"].ToInteger();
                ForEach(e => {
                    int specId = e.GetData("spec_id", 0);//该单品id
                    decimal finalPurchaseNum = e.Q("#final_purchase_num").GetValue().ToDecimal();//最终采购量
                    int providerIdStr = e.GetData("provider_id", 0);//供应商id
                    specInfoList.Add(new Dictionary<string, object>
                    {
                        { "provider_id", providerIdStr },
                        { "spec_id", specId },
                        { "num", finalPurchaseNum},
                        { "purchase_page", "purchaseTradeGatherNew" }
                    });
                }, "#pre_purchase_order>tr:not(.header)");
                // The third argument is the literal false here. The default branch passes
                // purchaseAlarmParams.isSelected in that position.
                rowset = DB.Rows("statistic.StaTradeGatherLack.createPurchaseOnSelectBySpec", warehouseIdStr, specInfoList, false);
            }
            else if (args.type == 2) {
                // Type 2 reads the second table: the provider from the row's provider_id field
                // (which the user can change), the stockout_ids data string, the price field and
                // #final_purchase_num2.
                warehouseIdStr = args.warehouseIds[0];
                ForEach(e => {
                    int specId = e.GetData("spec_id", 0);//该单品id
                    decimal finalPurchaseNum = e.Q("#final_purchase_num2").GetValue().ToDecimal();//最终采购量
                    object providerIdStr = e.Field("provider_id").GetValue();//供应商id
                    string stockoutIdStr  = e.GetData("stockout_ids", string.Empty);
                    decimal price = e.Field("price").GetValue().ToDecimal();
                    specInfoList.Add(new Dictionary<string, object>
                    {
                        { "provider_id", providerIdStr },
                        { "spec_id", specId },
                        { "stockout_ids", stockoutIdStr},
                        { "num", finalPurchaseNum},
                        { "price", price},
                        { "purchase_page", "purchaseTradeGatherNew" }
                    });
                }, "#pre_purchase_order2>tr:not(.header)");
                // Adds a fifth argument, true, which the other calls of the same query omit.
                rowset = DB.Rows("statistic.StaTradeGatherLack.createPurchaseOnSelectBySpec", warehouseIdStr, specInfoList, false, true);
            }
            else
            {
                // Other types ask for provider and warehouse in
                // PurchaseOrderSelectProviderNewWindow, starting from provider 0 and warehouse 0.
                int providerId = 0;
            

                //或者点击确定
                var purchaseAlarmParams = new PurchaseAlarmParams()
                {
                    providerID = providerId,
                    warehouseID = warehouseIdStr
                };

                // Values are copied back only when that dialog returns IDOK. Otherwise both stay
                // 0.
                if (this.DoModal<PurchaseOrderSelectProviderNewWindow, PurchaseAlarmParams>(null, purchaseAlarmParams, null) == IDOK)
                {
                    providerId = purchaseAlarmParams.providerID;
                    warehouseIdStr = purchaseAlarmParams.warehouseID;
                }

                // A status of 0 from the provider dialog, or a warehouse still at 0, returns
                // without submitting and leaves this window open.
                if (purchaseAlarmParams.status == 0)
                {
                    return;
                }

                if (warehouseIdStr == 0)
                {
                    return;
                }
                // When isSelected is true, the entries carry no provider_id. Otherwise every entry
                // gets the single providerId from the dialog. In both cases isSelected is also
                // passed as the call's third argument.
                if (purchaseAlarmParams.isSelected)
                {
                    ForEach(e =>
                    {
                        int specId = e.GetData("spec_id", 0);//该单品id
                        decimal finalPurchaseNum = e.Q("#final_purchase_num").GetValue().ToDecimal();//最终采购量
                        specInfoList.Add(new Dictionary<string, object>
                        {
                            { "spec_id", specId },
                            { "num", finalPurchaseNum },
                            { "purchase_page", "purchaseTradeGatherNew" }
                        });
                    }, "#pre_purchase_order" + ">tr:not(.header)");
                    rowset = DB.Rows("statistic.StaTradeGatherLack.createPurchaseOnSelectBySpec", warehouseIdStr, specInfoList, purchaseAlarmParams.isSelected);
                    
                }
                else
                {
                    ForEach(e =>
                    {
                        int specId = e.GetData("spec_id", 0);//该单品id
                        decimal finalPurchaseNum = e.Q("#final_purchase_num").GetValue().ToDecimal();//最终采购量
                        specInfoList.Add(new Dictionary<string, object>
                        {
                            { "provider_id", providerId },
                            { "spec_id", specId},
                            { "num", finalPurchaseNum},
                            { "purchase_page", "purchaseTradeGatherNew" }
                        });
                    }, "#pre_purchase_order" +  ">tr:not(.header)");
                    rowset = DB.Rows("statistic.StaTradeGatherLack.createPurchaseOnSelectBySpec", warehouseIdStr, specInfoList, purchaseAlarmParams.isSelected);
                }
            }
            
            
            
            

            // Any returned row is shown in a detail list before this window closes. The window
            // closes whether or not rows came back.
            if (rowset.Count > 0)
            {
                PurchaseErrorListNewParams purchaseErrorListParams = new PurchaseErrorListNewParams();
                purchaseErrorListParams.title = "采购选中货品详情";
                // Each pair is a field name followed by a caption. PurchaseErrorListNewWindow uses
                // index 0 as the key into each decoded result and index 1 as the header text.
                purchaseErrorListParams.head = new List<List<string>>() {
                    new List<string>(){ "spec_no", "商品编码"},
                    new List<string>(){ "purchase_type", "类型"},
                    new List<string>(){ "msg", "操作信息"}
                };
                purchaseErrorListParams.rows = rowset;
                this.DoModal<PurchaseErrorListNewWindow, PurchaseErrorListNewParams>(null, purchaseErrorListParams, null);
            }
            EndDialog();
        }

        /// <summary>
        /// Opens a multi-select spec picker and adds each chosen spec with quantity 1. For example,
        /// picking specs 5 and 9 gives numberMap {"5": 1, "9": 1}.
        /// </summary>
        [Click("#btn_add_spec")]
        private void OnClickAddSpec()
        {
            GoodsSpecSelectParams specSelectParams = new GoodsSpecSelectParams();
            specSelectParams.Multiple = true;
            if (this.DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, specSelectParams, null) == IDOK)
            {
                var numberMap = new Dictionary<string, decimal>();
                foreach (var specId in specSelectParams.SpecIds)
                {
                    // Keys are the spec id as a string, matching how AddSpec and addSpec look them
                    // up.
                    numberMap[specId + ""] = 1.0M;
                }
                AddSpec(specSelectParams.SpecIds, numberMap);
            }
        }

        /// <summary>
        /// Opens a multi-select suite picker and expands each chosen suite into its member specs.
        /// </summary>
        [Click("#btn_add_suite")]
        private void OnClickAddSuite()
        {
            GoodsSuiteSelectParams suiteSelectParams = new GoodsSuiteSelectParams();
            suiteSelectParams.Multiple = true;
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, suiteSelectParams, null) == IDOK)
            {
                AddSuite(suiteSelectParams.SuiteInfoList);
            }
        }

        /// <summary>
        /// Expands each suite into its member specs, using the quantities from the suite detail
        /// call, and passes them to AddSpec one suite at a time. A spec shared by two suites is
        /// therefore added once and then increased by the second suite's quantity.
        /// </summary>
        private void AddSuite(List<GoodsSuiteBriefInfo> suiteInfoList)
        {
            var count = suiteInfoList.Count;
            for (int i = 0; i < count; i++)
            {
                int suiteId = suiteInfoList[i].SuiteId;
                var specIds = new List<int>();
                var numberMap = new Dictionary<string, decimal>();
                // A suite id of 0 or less is skipped. The alert appears only when it is the only
                // suite selected, and the method then returns.
                if (suiteId > 0)
                {
                    var suiteInfo = DB.Rows("goods.Suite.getSuiteSimpleDetailAdapter", suiteId);
                    foreach (var row in suiteInfo)
                    {
                        specIds.Add((int)row["spec_id"]);
                        // Each member's quantity is its num in the suite; for example, a suite
                        // holding 2 of spec 7 maps "7" to 2.
                        numberMap[row["spec_id"] + ""] = row["num"].ToDecimal();
                    }
                    AddSpec(specIds, numberMap);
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
        }

        /// <summary>
        /// Looks up details for the given spec ids. Each result either becomes a new row through
        /// addSpec or adds numberMap's quantity to the matching row's final quantity. changeCount
        /// runs at the end in every case, including after the empty-list alert.
        /// </summary>
        private void AddSpec(List<int> specIds, Dictionary<string, decimal> numberMap)
        {
            if (specIds.Count > 0)
            {
                var rows = DB.Rows("goods.GoodsSpec.queryDetailAdatper", specIds);
                foreach (var row in rows)
                {
                    var specId = row["spec_id"];

                    Element ele;
                    // How an existing row is found depends on the source. Goods-list rows must
                    // also carry warehouse_id data 0, as rows added by addSpec do. Stockout rows
                    // are looked up in the second table, and other sources match by spec_id only.
                    if (args.srcType == (int)EditSalesPurchasePreCreateSrc.GOODS_LIST)
                    {
                        ele = this.Q(string.Format("#pre_purchase_order > tr:not(.header)[data-spec_id={0}][data-warehouse_id=0]", specId));
                    }
                    else if (args.srcType == (int)EditSalesPurchasePreCreateSrc.STOCKOUT_LIST)
                    {
                        ele = this.Q(string.Format("#pre_purchase_order2 > tr:not(.header)[data-spec_id={0}]", specId));
                    }
                    else
                    {
                        ele = this.Q(string.Format("#pre_purchase_order > tr:not(.header)[data-spec_id={0}]", specId));
                    }
                    
                    if (ele == null)
                    {
                        addSpec(row, numberMap);
                    }
                    else
                    {
                        // Merging adds to the current value: a row at 3 receiving 2 becomes 5. The
                        // stockout table keeps its quantity in #final_purchase_num2.
                        if (args.srcType != (int)EditSalesPurchasePreCreateSrc.STOCKOUT_LIST)
                        {
                            var oldNumber = ele.Q("#final_purchase_num").DecimalValue;
                            ele.Q("#final_purchase_num").SetValue(oldNumber + numberMap[specId + ""], true);
                        }
                        else {
                            var oldNumber = ele.Q("#final_purchase_num2").DecimalValue;
                            ele.Q("#final_purchase_num2").SetValue(oldNumber + numberMap[specId + ""], true);
                        }
                        
                    }
                }
            }
            else
            {
                Alert("请选择单品或者组合装！");
            }
            changeCount();
        }

        /// <summary>
        /// Appends a row for a spec not yet in the table, cloned from the template for the active
        /// table, marked with a "new" attribute and bound to the spec detail row. Statistic columns
        /// with no source data show "-", and warehouse_id data is set to 0.
        /// </summary>
        private void addSpec(Row row, Dictionary<string, decimal> numberMap) {
            if (args.srcType != (int)EditSalesPurchasePreCreateSrc.STOCKOUT_LIST)
            {
                var specId = row["spec_id"];
                var newEle = this.Q("#pre_purchase_order_by_spec > tr").Clone().AppendTo(this.Q("#pre_purchase_order"));
                newEle.SetAttr("new", String.Empty);
                newEle.Bind(row);
                newEle.SetData("spec_id", row["spec_id"]);
                newEle.SetData("goods_id", row["goods_id"]);
                newEle.SetData("provider_id", row["provider_id"]);
                newEle.SetData("warehouse_id", 0);
                newEle.Field("api_goods_name").SetValue("-");
                newEle.Field("api_spec_name").SetValue("-");
                newEle.Field("warehouse_name").SetValue("-");
                newEle.Field("pre_sell_count").SetValue("-");
                newEle.Field("sell_count_sum").SetValue("-");
                newEle.Field("stock_num").SetValue("-");
                newEle.Field("sending_num").SetValue("-");
                newEle.Field("available_num").SetValue("-");
                newEle.Field("refund_num").SetValue("-");
                newEle.Field("num").SetValue("-");
                newEle.Field("lack_count").SetValue("-");
                newEle.Field("purchase_num").SetValue("-");
                // numberMap must hold every spec id passed in, since the dictionary indexer throws
                // on a missing key.
                newEle.Q("#final_purchase_num").SetValue(numberMap[specId + ""], true);
            }
            else {
                var specId = row["spec_id"];
                var newEle = this.Q("#pre_purchase_order_by_spec2 > tr").Clone().AppendTo(this.Q("#pre_purchase_order2"));
                newEle.SetAttr("new", String.Empty);
                newEle.Bind(row);
                newEle.SetData("spec_id", row["spec_id"]);
                newEle.SetData("goods_id", row["goods_id"]);
                newEle.SetData("provider_id", row["provider_id"]);
                newEle.SetData("warehouse_id", 0);
                newEle.Field("warehouse_name").SetValue("-");
                newEle.Field("stock_num").SetValue("-");
                newEle.Field("available_num").SetValue("-");
                newEle.Field("num").SetValue("-");
                newEle.Field("lack_count").SetValue("-");
                // Stockout rows get an integer final quantity, converted from the decimal in
                // numberMap with ToInteger.
                newEle.Q("#final_purchase_num2").SetValue(numberMap[specId + ""].ToInteger());
                // Fetches the provider number and type name once when the row is added.
                // OnUnitSelectChanged repeats the same lookup when the provider is changed.
                var providerInfo = (IDictionary<string, object>)DB.Call("setting.PurchaseProvider.getProviderInfoById", row["provider_id"]);
                object providerNo = providerInfo["provider_no"];
                object providerTypeName = providerInfo["provider_type_name"];
                newEle.Field("provider_no").SetValue(providerNo);
                newEle.Field("provider_type").SetValue(providerTypeName);
            }
        }

        /// <summary>
        /// Runs from the delete button or from a double click on any data row of either table. It
        /// destroys the checked rows of the active table, then calls the table script's fix_seq and
        /// recounts.
        /// </summary>
        [Click("#btn_del_goods")]
        [DblClickTR("#pre_purchase_order > tr:not(.header),#pre_purchase_order2 > tr:not(.header)")]
        private void OnClickDelGoods()
        {
            Element parent = getPrePurchaseOrderTableEle();
            if (parent == null)
            {
                return;
            }
            parent.A(":root>tr:not(.header):checked").ForEach(e => e.Destroy());
            parent.Update().Xcall("fix_seq");
            changeCount();
        }

        /// <summary>
        /// Clears both tables and reruns OnLoad, so added, removed or edited rows are replaced by
        /// the original source data.
        /// </summary>
        [Click("#btn_reset")]
        private void OnClickReset()
        {
            this.Q("#pre_purchase_order").ListViewClear();
            this.Q("#pre_purchase_order2").ListViewClear();
            OnLoad();
        }


        /// <summary>
        /// When a row's provider select in the stockout table changes, this reloads provider_no and
        /// the provider type for that row and recomputes its lack_count.
        /// </summary>
        [SelectChanged("#pre_purchase_order2 [field=provider_id]")]
        private void OnUnitSelectChanged(Element e)
        {
            Element parentEle = e.SelectParent("tr");
            int providerId = e.IntegerValue;
            var providerInfo = (IDictionary<string, object>)DB.Call("setting.PurchaseProvider.getProviderInfoById", providerId);
            object providerNo = providerInfo["provider_no"];
            object providerTypeName = providerInfo["provider_type_name"];
            parentEle.Field("provider_no").SetValue(providerNo);
            parentEle.Field("provider_type").SetValue(providerTypeName);
            if ("常规".Equals(providerTypeName))
            {//常规供应商,为超卖量减去采购量
                decimal toPurchaseNum = parentEle.Q("td[field='to_purchase_num']").DecimalValue;
                decimal purchaseNum = parentEle.Q("td[field='purchase_num']").DecimalValue;
                decimal trueLackCount = parentEle.Q("td[field='true_lack_count']").DecimalValue;
                // For that type, lack_count = true_lack_count - to_purchase_num - purchase_num,
                // floored at 0. For example, 10 - 3 - 4 gives 3, and 10 - 8 - 4 gives 0. Any other
                // type shows true_lack_count unchanged.
                decimal lackCount = trueLackCount - toPurchaseNum - purchaseNum;
                parentEle.Q("[field='lack_count']").SetValue(lackCount < 0 ? 0 : lackCount);
            }
            else {
                decimal trueLackCount = parentEle.Q("td[field='true_lack_count']").DecimalValue;
                parentEle.Q("[field='lack_count']").SetValue(trueLackCount);
            }
        }

        /// <summary>
        /// Returns #pre_purchase_order2 for the stockout source and #pre_purchase_order otherwise.
        /// changeCount and OnClickDelGoods both act on whichever table this returns.
        /// </summary>
        private Element getPrePurchaseOrderTableEle() {
            Element parent = null;
            if (args.srcType == (int)EditSalesPurchasePreCreateSrc.STOCKOUT_LIST)
            {
                parent = this.Q("#pre_purchase_order2");
            }
            else {
                parent = this.Q("#pre_purchase_order");
            }
            return parent;
        }

    }
}
