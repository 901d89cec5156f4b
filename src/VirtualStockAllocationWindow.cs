/*
 * Edits how a virtual warehouse's stock for one system spec is shared out among platform goods
 * rows, then saves the allocation. OnLoad first sums three pools (locked stock, purchase in
 * transit and custom stock) from the stock query into the sum fields. It then binds the allocation
 * rows and recomputes each one through OnValueChanged. Rows with lock_type 0 take fixed
 * quantities, and rows with lock_type 1 take fractions of whatever the open fixed rows leave over.
 * OnClickSave checks those fractions and the remaining pools before writing changed rows. A
 * right-hand panel (goods_list1/goods_list2), opened by OnLoadAllSku and closed by OnClosedRight,
 * edits the fraction rows of other specs that share the same platform goods id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// 平台货品库存同步设置
    /// </summary>
    [Window(View = "setting/strategy/virtual_warehouse_stock_allocation.html", Title = "平台货品库存同步",
        Width = 1400, Height = 600, Style = Style.WS_OVERLAPPED)]
    class VirtualStockAllocationWindow : BaseWindow<VirtualWarehouseOrderObj>
    {
        /// <summary>
        /// The three pool totals below are filled only by OnLoad from #all_goods_list and reset to
        /// zero there; OnValueChanged and OnClickSave copy them into locals and subtract from the
        /// copies, so the fields themselves are not changed by editing.
        /// </summary>
        int sumLockNum = 0;            //锁定数量汇总
        int sumPurchaseNum = 0;        //采购在途量汇总
        int sumFactoryNum = 0;        //自定义量汇总
        /// <summary>
        /// Holds the error list window opened by the import and by the right-panel save so it is
        /// reachable after Show returns.
        /// </summary>
        ErrorListWindow errorWin = null;

        /// <summary>
        /// Incremented on each bottom tab expand and passed to BindTab as the key for that bind
        /// request.
        /// </summary>
        int identityKey = 0; //对绑定参数防止重复操作
        /// <summary>
        /// Maps each shop_name to a list of one-entry goods_id to spec_id dictionaries; it is
        /// rebuilt from the loaded rows on each OnLoad and passed to the import query, so rows
        /// added later are not in it.
        /// </summary>
        IDictionary<string, List<Dictionary<string, string>>> goodsMap = new Dictionary<string, List<Dictionary<string, string>>>();//平台货品导入

        protected override void OnLoad()
        {
            // OnLoad is also called again after the right panel closes, so the totals and goodsMap
            // must be cleared here or the pools would be counted twice.
            sumLockNum = 0;
            sumPurchaseNum = 0;  
            sumFactoryNum = 0;
            goodsMap = new Dictionary<string, List<Dictionary<string, string>>>();
            // The warehouse selector shows the caller's warehouse and is disabled, so all queries
            // in this window stay tied to args.virWarehouseId.
            Q("#virtual_warehouse_id").SetValue(args.virWarehouseId).SetState(ElementState.STATE_DISABLED);

            Dictionary<string, object> param = new Dictionary<string, object>
            {
                {"virtual_warehouse_id",args.virWarehouseId.ToString()},
                {"spec_id" ,args.specId.ToString() }
            };

            // Loads the stock rows for this warehouse and spec; the loop below reads them to build
            // the three pools.
            Q("#all_goods_list").DbPageBind("setting.strategy.VirtualWarehouse.stockQuery", param, null);

            // Nested copies of this window opened from OnStockSyn pass button = false, which
            // removes the all-specs button there.
            if (!args.button)
            {
                Q("#btn_all_sku").Destroy();
            }

            foreach (Element q in Q("#all_goods_list").Rows())
            {
                // Rows with an empty vir_warehouse_name add nothing to the pools.
                if (q.Field("vir_warehouse_name").StringValue == string.Empty)
                {
                    continue;
                }
                // Example: rows with now_lock_num 60 and 40 give sumLockNum 100, which is the lock
                // pool every fraction row is later measured against.
                int nowLockNum = q.Field("now_lock_num").IntegerValue;
                int purchaseNum = q.Field("purchase_num").IntegerValue;
                int factoryNum = q.Field("factory_num").IntegerValue;
                sumLockNum += nowLockNum;
                sumPurchaseNum += purchaseNum;
                sumFactoryNum += factoryNum;

            }

            Q("#goods_list_log").DbPageBind("setting.strategy.VirtualWarehouse.queryApiLogs",
                args.specId, args.virWarehouseId, 1);

            // A null goods id loads the allocation rows of every platform goods for this spec and
            // warehouse.
            Q("#goods_list").DbBind("setting.strategy.VirtualWarehouse.queryApiLockOrderDetail", args.specId, args.virWarehouseId, null);

            Q("#goods_list").ForEach(
                delegate (Element tr)
                {
                    // The footer row holds column totals only, so its is_open and lock_type
                    // widgets are removed and nothing else is done for it.
                    if (tr.Parent.Test("tfoot"))
                    {
                        tr.Field("is_open").Destroy();
                        tr.Field("lock_type").Destroy();
                        return;
                    }
                    // The is_open widget gets its value from the row's data attribute, with 0 when
                    // the attribute is missing.
                    tr.Field("is_open").SetValue(tr.GetData("is_open", 0));

                    string closed = tr.Field("closed").StringValue;
                    // Closed rows keep their values but all inputs are disabled and the row is
                    // greyed.
                    if (closed.Equals("是"))
                    {
                        tr.Field("is_open").SetState(ElementState.STATE_DISABLED);
                        tr.Field("lock_type").SetState(ElementState.STATE_DISABLED);
                        tr.Field("lock_num").SetState(ElementState.STATE_DISABLED);
                        tr.Field("purchase_num").SetState(ElementState.STATE_DISABLED);
                        tr.Field("factory_num").SetState(ElementState.STATE_DISABLED);
                        tr.SetStyleAttr("background-color", "#8d8888");
                    }
                    //是否开启下拉改变
                    int is_open = tr.Field("is_open").IntegerValue;
                    // A row that is not open keeps its is_open switch enabled so it can be turned
                    // back on, while its amounts stay read-only.
                    if (is_open == 0)
                    {
                        tr.Field("lock_type").SetState(ElementState.STATE_DISABLED);
                        tr.Field("lock_num").SetState(ElementState.STATE_DISABLED);
                        tr.Field("purchase_num").SetState(ElementState.STATE_DISABLED);
                        tr.Field("factory_num").SetState(ElementState.STATE_DISABLED);
                    }
                    // The frozen row (data_type 1) loses its is_open widget; every total below
                    // treats a missing is_open as open, so this row always counts.
                    if (tr.GetData("data_type", 0).ToInteger() == 1)
                    {
                        tr.Field("closed").SetValue(string.Empty);
                        tr.Field("is_open").Destroy();
                    }

                    // Rows sharing a shop name are appended to the same list in goodsMap; a new
                    // shop name starts a new list.
                    if (goodsMap.ContainsKey(tr.Field("shop_name").StringValue))
                    {
                        goodsMap[tr.Field("shop_name").StringValue].Add(new Dictionary<string, string>()
                        {
                            { tr.Field("goods_id").StringValue,tr.Field("spec_id").StringValue }
                        }
                        );
                    }
                    else
                    {
                        List<Dictionary<string, string>> temp = new List<Dictionary<string, string>>();
                        temp.Add(new Dictionary<string, string>()
                        {
                            { tr.Field("goods_id").StringValue,tr.Field("spec_id").StringValue }
                        });
                        goodsMap.Add(tr.Field("shop_name").StringValue, temp);

                    }
                    // Recomputes each row as it is loaded; removing "changed" afterwards keeps
                    // rows that were only loaded out of the save list.
                    OnValueChanged(tr);
                    tr.RemoveAttr("changed");
                }, "tr:not([deleted]):not(.header):not(.tfoot)");



        }

        //绑定事件
        [SelectChanged("#lock_type")]
        private void OnVideoDeviceChanged(Element e)
        {
            // Changing a row's lock_type between fixed and fraction reruns the same recalculation
            // as editing a number.
            OnValueChanged(e);
        }


        //添加冻结数量行
        [Click("#btn_add")]
        private void OnClickAdd()
        {
            // Only one frozen row is allowed, so the button does nothing if any row already has
            // data_type 1.
            foreach (Element tr in Q("#goods_list").Rows())
            {
                if (tr.Field("data_type").IntegerValue == 1)
                {
                    return;
                }
            }

            // The template row is cloned from #goods_list_new; it is appended and bound with param
            // below only when the table already has rows.
            Element newRow = Q("#goods_list_new > tr").Clone();

            IDictionary<string, object> param = new Dictionary<string, object>

            {   {"shop_name","冻结数量"},
                { "purchase_num",string.Empty  },
                { "lock_num",string.Empty  },
                { "factory_num",string.Empty  },
                { "assigned_num",string.Empty  },
                { "sum_lock_num",string.Empty  },
                { "can_use_num",0},
                { "transfer_num",string.Empty  },
                { "data_type",1 }
            };
            // An empty table is instead filled from the frozen-row query, and its footer row loses
            // the is_open and lock_type widgets as in OnLoad.
            if (Q("#goods_list").RowCount() == 0)
            {
                Q("#goods_list").DbBind("setting.strategy.VirtualWarehouse.queryApiLockOrderDetailByFrozen");
                Q("#goods_list").ForEach(
                    delegate (Element tr)
                    {
                        if (tr.Parent.Test("tfoot"))
                        {
                            tr.Field("is_open").Destroy();
                            tr.Field("lock_type").Destroy();
                            return;
                        }

                    }, "tr:not([deleted]):not(.header):not(.tfoot)");
            }
            else
            {
                newRow.AppendTo(Q("#goods_list")).Bind(param);
            }

            // The footer is cloned, destroyed and appended again so it stays after the newly added
            // row.
            if (Q("#goods_list>tfoot") != null)
            {
                Element te = Q("#goods_list>tfoot").Clone();
                Q("#goods_list>tfoot").Destroy();
                te.AppendTo(Q("#goods_list"));
            }

            // Only the first frozen row found has its is_open widget removed, which makes the
            // totals treat it as open.
            foreach (Element tr in Q("#goods_list").Rows())
            {
                if (tr.Field("data_type").IntegerValue == 1)
                {
                    tr.Field("is_open").Destroy();
                    break;
                }
            }

            // Writes the 1-based position into the first cell of each row; the loop stops at the
            // row whose position equals RowCount(), so with 4 rows only rows 1 to 3 are numbered.
            int i = 0;
            foreach (Element o in Q("#goods_list").Rows())
            {
                i = i + 1;
                if (i == Q("#goods_list").RowCount())
                {
                    break;
                }
                o.Child(0).SetText(i);

            }

        }


        //改变数值 计算汇总
        [EditValueChanged("#goods_list > tr[edit] > td:not(.readonly)")]
        private void OnValueChanged(Element e)
        {
            // Edits inside the footer do not trigger any recalculation.
            if (e.Parent.Test("tfoot"))
            {
                return;
            }
            // e can be a cell or widget, so the owning row is looked up before any field is read.
            Element tr = e.SelectParent("tr");

            int lockNum = tr.Field("lock_num").IntegerValue;
            int purchaseNum = tr.Field("purchase_num").IntegerValue;
            int factoryNum = tr.Field("factory_num").IntegerValue;

            int assignedNum = tr.Field("assigned_num").IntegerValue;
            int lockType = tr.Field("lock_type").IntegerValue;

            // Each pool starts at its loaded total and is reduced by the fixed amounts of open
            // lock_type 0 rows; what remains is what fraction rows share.
            int surplusLockNum = sumLockNum;             //可得锁定量
            int surplusPurchaseNum = sumPurchaseNum;     //可得采购量
            int surplusFactoryNum = sumFactoryNum;        //可得自定义量

            // The "changed" attribute is what OnClickSave uses to pick rows to send.
            tr.SetAttr("changed", string.Empty);
            // For a fraction row only this row is recomputed, because its own fractions do not
            // change the pools seen by the other rows.
            if (lockType == 1)
            {
                Q("#goods_list").ForEach(
                    delegate (Element goodsTr)
                    {
                        if (goodsTr.Parent.Test("tfoot"))
                        {
                            return;
                        }
                        if (goodsTr.Field("lock_type").IntegerValue == 0)
                        {
                            // A row without an is_open widget, such as the frozen row, counts as
                            // open.
                            if (goodsTr.Field("is_open") == null || goodsTr.Field("is_open").IntegerValue == 1)
                            {
                                surplusLockNum -= goodsTr.Field("lock_num").IntegerValue;
                                surplusPurchaseNum -= goodsTr.Field("purchase_num").IntegerValue;
                                surplusFactoryNum -= goodsTr.Field("factory_num").IntegerValue;
                            }
                        }
                    }, "tr:not([deleted]):not(.header):not(.tfoot)");

                // Example: pools of 70, 20 and 10 left after the fixed rows, with fractions 0.5, 0
                // and 0 on this row, give 35.
                tr.Field("sum_lock_num").SetValue((surplusLockNum * tr.Field("lock_num").DecimalValue + surplusPurchaseNum * tr.Field("purchase_num").DecimalValue + surplusFactoryNum * tr.Field("factory_num").DecimalValue));
                // The product is read back through IntegerValue before transfer_num is added, so
                // the stored total is an integer; 35 with transfer_num 5 gives 40.
                tr.Field("sum_lock_num").SetValue((tr.Field("sum_lock_num").IntegerValue) + tr.Field("transfer_num").IntegerValue);
                // can_use_num is the row total minus assigned_num, so 40 with 10 assigned gives
                // 30.
                tr.Field("can_use_num").SetValue((tr.Field("sum_lock_num").IntegerValue - assignedNum));
            }
            else
            {
                // A fixed row's total is its three amounts plus transfer_num; 30 + 0 + 0 + 5 gives
                // 35.
                tr.Field("sum_lock_num").SetValue((lockNum + purchaseNum + factoryNum) + tr.Field("transfer_num").IntegerValue);
                // can_use_num subtracts assigned_num from that same sum; with 10 assigned, 35
                // gives 25.
                tr.Field("can_use_num").SetValue((lockNum + purchaseNum + factoryNum) - assignedNum + tr.Field("transfer_num").IntegerValue);
                // A changed fixed amount alters the pools, so the leftovers are recounted and then
                // every open fraction row is recomputed in the next pass.
                Q("#goods_list").ForEach(
                delegate (Element goodsTr)
                {
                    if (goodsTr.Parent.Test("tfoot"))
                    {
                        return;
                    }
                    if (goodsTr.Field("lock_type").IntegerValue == 0)
                    {
                        if (goodsTr.Field("is_open") == null || goodsTr.Field("is_open").IntegerValue == 1)
                        {
                            surplusLockNum -= goodsTr.Field("lock_num").IntegerValue;
                            surplusPurchaseNum -= goodsTr.Field("purchase_num").IntegerValue;
                            surplusFactoryNum -= goodsTr.Field("factory_num").IntegerValue;
                        }
                    }
                }, "tr:not([deleted]):not(.header):not(.tfoot)");

                // Same formula as the fraction branch above, applied to every open lock_type 1 row
                // with its own fractions and transfer_num.
                Q("#goods_list").ForEach(
                    delegate (Element goodsTr)
                    {
                        if (goodsTr.Parent.Test("tfoot"))
                        {
                            return;
                        }
                        if (goodsTr.Field("lock_type").IntegerValue == 1)
                        {
                            if (goodsTr.Field("is_open") == null || goodsTr.Field("is_open").IntegerValue == 1)
                            {
                                goodsTr.Field("sum_lock_num").SetValue((surplusLockNum * goodsTr.Field("lock_num").DecimalValue + surplusPurchaseNum * goodsTr.Field("purchase_num").DecimalValue + surplusFactoryNum * goodsTr.Field("factory_num").DecimalValue));
                                goodsTr.Field("sum_lock_num").SetValue((goodsTr.Field("sum_lock_num").IntegerValue) + goodsTr.Field("transfer_num").IntegerValue);
                                goodsTr.Field("can_use_num").SetValue((goodsTr.Field("sum_lock_num").IntegerValue - goodsTr.Field("assigned_num").IntegerValue));
                            }
                        }
                    }, "tr:not([deleted]):not(.header):not(.tfoot)");
            }

            // The footer totals add up only open fixed rows; fraction rows hold ratios and are
            // left out of these sums.
            int sumLockNumTemp = 0;
            int sumPurchaseNumTemp = 0;
            int sumFactoryNumTemp = 0;
            Q("#goods_list").ForEach(
                    delegate (Element goodsTr)
                    {
                        if (goodsTr.Parent.Test("tfoot"))
                        {
                            return;
                        }
                        if (goodsTr.Field("lock_type").IntegerValue == 0)
                        {
                            if (goodsTr.Field("is_open") == null || goodsTr.Field("is_open").IntegerValue == 1)
                            {
                                sumLockNumTemp += goodsTr.Field("lock_num").IntegerValue;
                                sumPurchaseNumTemp += goodsTr.Field("purchase_num").IntegerValue;
                                sumFactoryNumTemp += goodsTr.Field("factory_num").IntegerValue;
                            }
                        }
                    }, "tr:not([deleted]):not(.header):not(.tfoot)");
            Q("#goods_list>tfoot>tr>td[field=lock_num]").SetValue(sumLockNumTemp);
            Q("#goods_list>tfoot>tr>td[field=purchase_num]").SetValue(sumPurchaseNumTemp);
            Q("#goods_list>tfoot>tr>td[field=factory_num]").SetValue(sumFactoryNumTemp);


            // The footer is cloned, destroyed and appended again so it ends up after the body
            // rows.
            Element te = Q("#goods_list>tfoot").Clone();
            Q("#goods_list>tfoot").Destroy();
            te.AppendTo(Q("#goods_list"));
        }

        //指定行删除
        [Click("#btn_del_spec")]
        private void OnClickDelSpec()
        {
            // Only the first frozen row found is removed; fixed and fraction rows cannot be
            // deleted here.
            foreach (Element tr in Q("#goods_list").Rows())
            {
                if (tr.Field("data_type").IntegerValue == 1)
                {
                    tr.Destroy();
                    return;
                }
            }
        }

        //导入店铺货品
        [Click("[import_code=virtual_warehouse_platform_goods_stock] button")]
        private void OnImportStock(Element btn, BehaviorArguments evt)
        {

            //导入并输出信息
            RowSet data = Q("[import_code=virtual_warehouse_platform_goods_stock]").
                importQuery("setting.strategy.VirtualWarehouse.virtualWarehouseStockImport", goodsMap);
            // A null result means the import produced no rows, so nothing in the table is touched.
            if (data == null)
                return;

            var failRows = new List<Row>();
            foreach (Row r in data)
            {
                // Rows the import query already marked with an error_message are collected for the
                // error window and not applied.
                if (r["error_message"] != null && !r["error_message"].ToString().Equals(string.Empty))
                {
                    failRows.Add(r);
                    continue;
                }
                string api_goods_id = r["goods_id"].ToString();
                string api_spec_id = r["spec_id"].ToString();

                // The table row is found through its data-goods_id and data-spec_id attributes,
                // matching the ids returned by the import.
                Element source = Q(string.Format("#goods_list >tr:not(.header)[data-goods_id={0}][data-spec_id={1}]", api_goods_id, api_spec_id));

                // Closed rows are not changed; the row gets an error_message and goes to the
                // failure list instead.
                if ("是".Equals(source.Field("closed").StringValue))
                {
                    r["error_message"] = "该链接未开启库存同步功能，请前往平台货品页面进行设置";
                    failRows.Add(r);
                    continue;
                }

                // An imported row is turned on and takes the imported lock_type and amounts, with
                // a missing amount read as 0.
                source.Field("is_open").SetValue(true);
                source.Field("lock_type").SetValue(r["lock_type"].ToInteger());
                source.Field("lock_num").SetValue(r["lock_num"].ToDecimal(0M));
                source.Field("purchase_num").SetValue(r["purchase_num"].ToDecimal(0M));
                source.Field("factory_num").SetValue(r["factory_num"].ToDecimal(0M));

                // OnIsOpenChange enables the row's inputs and then runs OnValueChanged, which
                // recalculates totals and marks the row changed for saving.
                OnIsOpenChange(source.Field("is_open"));
            }
            // Failed rows are shown together, with shop, goods id, spec id and reason columns,
            // after all rows have been tried.
            if (failRows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "货品导入失败原因",
                    Head = new TupleList
                    {
                        {"shop_name", "店铺"},
                        {"goods_id", "货品ID"},
                        { "spec_id","规格ID" },
                        { "error_message","失败原因" }
                    },
                    Rows = failRows
                });
            }
        }

        //主表保存
        [Click("#btn_save")]
        private void OnClickSave()
        {
            // Validation works on local copies of the pools: fixed rows are subtracted from them
            // and fraction rows add to ratio sums.
            int surplusLockNum = sumLockNum;             //可得锁定量
            int surplusPurchaseNum = sumPurchaseNum;     //可得采购量
            int surplusFactoryNum = sumFactoryNum;        //可得自定义量
            decimal proLockType = 0;                    //占比锁定数量
            decimal proPurchaseType = 0;                 //占比采购在途
            decimal proFactoryType = 0;                 //占比自定义
            List<StockApiLockOrderDetail> changeList = new List<StockApiLockOrderDetail>();
            Q("#goods_list").ForEach(
                delegate (Element tr)
                {
                    if (tr.Parent.Test("tfoot"))
                    {
                        return;
                    }
                    //转移数量用量也单独计算
                    if (tr.Field("lock_type").IntegerValue == 1)
                    {
                        if (tr.Field("is_open") == null || tr.Field("is_open").IntegerValue == 1)
                        {
                            // A fraction row's transfer_num is taken from the lock pool as a
                            // quantity, while its three amounts are added up as ratios.
                            surplusLockNum = surplusLockNum - tr.Field("transfer_num").IntegerValue;
                            proLockType = proLockType + tr.Field("lock_num").DecimalValue;
                            proPurchaseType = proPurchaseType + tr.Field("purchase_num").DecimalValue;
                            proFactoryType = proFactoryType + tr.Field("factory_num").DecimalValue;
                        }
                    }
                    else
                    {
                        if (tr.Field("is_open") == null || tr.Field("is_open").IntegerValue == 1)
                        {
                            // An open fixed row uses its lock amount and its transfer_num from the
                            // lock pool, and its other amounts from their own pools.
                            surplusLockNum -= tr.Field("lock_num").IntegerValue;
                            surplusLockNum -= tr.Field("transfer_num").IntegerValue;
                            surplusPurchaseNum -= tr.Field("purchase_num").IntegerValue;
                            surplusFactoryNum -= tr.Field("factory_num").IntegerValue;
                        }
                    }
                    // A detail record is built for every row, but only rows chosen by the checks
                    // below are added to changeList.
                    StockApiLockOrderDetail item = new StockApiLockOrderDetail
                    {
                        recId = tr.GetData("rec_id", 0).ToInteger(),
                        shopId = tr.GetData("shop_id", 0).ToInteger(),
                        apiGoodsId = tr.Field("goods_id").StringValue,
                        apiSpecId = tr.Field("spec_id").StringValue,
                        virtualWarehouseId = args.virWarehouseId,
                        specId = args.specId,
                        isOpen = tr.Field("is_open") == null ? 1 : tr.Field("is_open").IntegerValue,
                        lockType = tr.Field("lock_type").IntegerValue,
                        dataType = tr.Field("data_type").IntegerValue,
                        lockNum = tr.Field("lock_num").DecimalValue,
                        purchaseNum = tr.Field("purchase_num").DecimalValue,
                        factoryNum = tr.Field("factory_num").DecimalValue,
                        assignedNum = tr.Field("assigned_num").IntegerValue
                    };
                    string closed = tr.Field("closed").StringValue;

                    // A changed row is saved when it is not closed ("否" or empty); return stops
                    // the frozen-row check below from adding it a second time.
                    if (tr.AttrExists("changed"))
                    {
                        if (closed.Equals("否") || closed.Equals(string.Empty))
                        {
                            changeList.Add(item);
                            return;
                        }

                    }
                    // The frozen row is always sent, whether or not it was changed.
                    if (tr.Field("data_type").IntegerValue == 1)
                    {
                        changeList.Add(item);
                    }

                }, "tr:not([deleted]):not(.header):not(.tfoot)");

            // The fractions of all open fraction rows must not exceed 1 in any pool; for example
            // 0.6 and 0.5 in the lock column give 1.1 and the save stops here.
            if (proLockType > 1)
            {
                Alert("锁定库存锁定比例大于1", false, "星辰ERP旗舰版");
                return;
            }
            if (proPurchaseType > 1)
            {
                Alert("采购在途量量锁定比例大于1", false, "星辰ERP旗舰版");
                return;
            }
            if (proFactoryType > 1)
            {
                Alert("自定义库存锁定比例大于1", false, "星辰ERP旗舰版");
                return;
            }

            // A negative pool means fixed amounts plus transfers use more than was loaded; for
            // example a pool of 100 with fixed rows of 70 and 40 leaves -10.
            if (surplusLockNum < 0)
            {
                Alert("锁定库存+转移数量超过可锁数量", false, "星辰ERP旗舰版");
                return;
            }
            if (surplusPurchaseNum < 0)
            {
                Alert("当前采购在途锁定数量超过可锁数量", false, "星辰ERP旗舰版");
                return;
            }
            if (surplusFactoryNum < 0)
            {
                Alert("当前自定义锁定数量超过可锁数量", false, "星辰ERP旗舰版");
                return;
            }

            // The change call runs even when the list is empty, and an empty list then also
            // triggers the delete call for this spec and warehouse.
            DB.Call("setting.strategy.VirtualWarehouse.changeApiLockOrderDetail", changeList);
            //如果是空，删除相应数据
            if (changeList.Count == 0)
            {
                DB.Call("setting.strategy.VirtualWarehouse.deleteApiLockOrderDetail", args.specId, args.virWarehouseId);
            }

            // The dialog closes with IDOK only after every check passes, which is what OnStockSyn
            // waits for in a nested window.
            EndDialog(IDOK);

        }

        //重置所有占比为0
        [Click("#btn_reset")]
        private void OnClickReset()
        {
            Q("#goods_list").ForEach(
                delegate (Element tr)
                {
                    if (tr.Parent.Test("tfoot"))
                    {
                        return;
                    }
                    // Each row's amounts are cleared, so can_use_num becomes minus assigned_num;
                    // with 8 assigned it shows -8.
                    tr.Field("sum_lock_num").SetValue(0);
                    tr.Field("lock_num").SetValue(string.Empty);
                    tr.Field("purchase_num").SetValue(string.Empty);
                    tr.Field("factory_num").SetValue(string.Empty);
                    tr.Field("can_use_num").SetValue(tr.Field("assigned_num").IntegerValue * -1);

                }, "tr:not([deleted]):not(.header):not(.tfoot)");
            // The footer totals are set to 0 directly rather than recounted through
            // OnValueChanged.
            Q("#goods_list>tfoot>tr>td[field=lock_num]").SetValue(0);
            Q("#goods_list>tfoot>tr>td[field=purchase_num]").SetValue(0);
            Q("#goods_list>tfoot>tr>td[field=factory_num]").SetValue(0);
        }

        //改变是否开启监听
        [Click("#goods_list>tr >td>widget[field = 'is_open']")]
        private void OnIsOpenChange(Element e)
        {
            //是否开启下拉改变
            int is_open = e.Field("is_open").IntegerValue;
            // e.Parent.Parent is the row that holds the clicked is_open widget; turning it off
            // makes the row's type and amounts read-only.
            if (is_open == 0)
            {
                e.Parent.Parent.Field("lock_type").SetState(ElementState.STATE_DISABLED);
                e.Parent.Parent.Field("lock_num").SetState(ElementState.STATE_DISABLED);
                e.Parent.Parent.Field("purchase_num").SetState(ElementState.STATE_DISABLED);
                e.Parent.Parent.Field("factory_num").SetState(ElementState.STATE_DISABLED);

            }
            else
            {
                // Turning the row on passes STATE_DISABLED as the second argument, which
                // re-enables the same four inputs.
                e.Parent.Parent.Field("lock_type").SetState(0, ElementState.STATE_DISABLED);
                e.Parent.Parent.Field("lock_num").SetState(0, ElementState.STATE_DISABLED);
                e.Parent.Parent.Field("purchase_num").SetState(0, ElementState.STATE_DISABLED);
                e.Parent.Parent.Field("factory_num").SetState(0, ElementState.STATE_DISABLED);
            }
            // The recalculation also marks the row changed, so a change of the switch is saved.
            OnValueChanged(e);
        }

        //下面重置按钮事件
        //重置所有占比为0
        [Click("#btn_reset1")]
        private void OnClickReset1()
        {
            // Only fraction rows in the right-hand table are cleared; fixed rows are skipped.
            foreach (Element tr in Q("#goods_list2").Rows())
            {
                if (tr.Field("lock_type").IntegerValue == 0)
                {
                    continue;
                }
                tr.Field("sum_lock_num").SetValue(0);
                tr.Field("lock_num").SetValue(string.Empty);
                tr.Field("purchase_num").SetValue(string.Empty);
                tr.Field("factory_num").SetValue(string.Empty);
                tr.Field("can_use_num").SetValue(tr.Field("assigned_num").IntegerValue * -1);
            }
        }

        //查看全部规格
        [Click("#btn_all_sku")]
        private void OnClickAllSku()
        {
            // The selected row is stored in args.e so OnStockSyn can reopen the same right panel
            // after a nested dialog returns.
            Element element = Q("#goods_list").SelectedRow();
            OnLoadAllSku(element);
            args.e = element;
        }

        //改变数值 计算汇总
        [EditValueChanged("#goods_list2 > tr[edit] > td:not(.readonly)")]
        private void OnAllValueChanged(Element e)
        {
            // The event comes from a cell, so e is replaced with its row before any field is read.
            e = e.SelectParent("tr");
            // Fixed rows in the right-hand table become read-only, including is_open, after their
            // total is computed.
            if (e.Field("lock_type").IntegerValue == 0)
            {
                // Example: 10 + 0 + 5 + transfer 2 gives 17.
                e.Field("sum_lock_num")
                    .SetValue(e.Field("lock_num").DecimalValue + 
                    e.Field("purchase_num").DecimalValue + 
                    e.Field("factory_num").DecimalValue + 
                    e.Field("transfer_num").DecimalValue);
                e.Field("lock_num").SetState(ElementState.STATE_DISABLED);
                e.Field("purchase_num").SetState(ElementState.STATE_DISABLED);
                e.Field("factory_num").SetState(ElementState.STATE_DISABLED);
                e.Field("is_open").SetState(ElementState.STATE_DISABLED);

            }
            else
            {
                // A fraction row multiplies each fraction by that row's own sum_api_* data
                // attribute (read as 0 if missing); 0.5 times 200 plus transfer 3 gives 103.
                e.Field("sum_lock_num")
                    .SetValue(e.Field("lock_num").DecimalValue * 
                    e.GetData("sum_api_lock_num",0M).ToInteger() + 
                    e.Field("purchase_num").DecimalValue * 
                    e.GetData("sum_api_purchase_num",0M).ToInteger() + 
                    e.Field("factory_num").DecimalValue * 
                    e.GetData("sum_api_factory_num",0M).ToInteger()+
                    e.Field("transfer_num").DecimalValue);
            }
            // Writing the total back through IntegerValue keeps it an integer before can_use_num
            // is derived from it.
            e.Field("sum_lock_num").SetValue(e.Field("sum_lock_num").IntegerValue);
            // Closed rows are disabled as a whole and greyed.
            if (e.Field("closed").StringValue.Equals("是"))
            {
                
                e.SetState(ElementState.STATE_DISABLED);
                e.SetStyleAttr("background-color", "#8d8888");
            }
            e.Field("can_use_num").SetValue((e.Field("sum_lock_num").IntegerValue - e.Field("assigned_num").IntegerValue));
            // Rows in this table are marked changed on every recalculation, but OnSave1 picks rows
            // by lock_type and closed, not by this mark.
            e.SetAttr("changed",  string.Empty);
        }

        private void OnLoadAllSku(Element element)
        {
            //当店铺货品表被选中时
            Element goodsRow = element;
            // The side panel needs a selected row that is neither the frozen row nor a fixed row.
            if (goodsRow == null)
            {
                Alert("请选择数据行", false, "星辰ERP旗舰版");
                return;
            }
            if (goodsRow.Field("data_type").IntegerValue == 1)
            {
                Alert("冻结数量不支持此功能", false, "星辰ERP旗舰版");
                return;
            }
            if (goodsRow.Field("lock_type").IntegerValue == 0)
            {
                Alert("锁定数量不支持此功能", false, "星辰ERP旗舰版");
                return;
            }
            //父类窗体的布局中需要添加该左右结构
            Q("#left_panel").SetStyleAttr("width", "40%");
            // A copy of the selected row is shown read-only in goods_list1 so its current
            // fractions are saved with the others in OnSave1.
            Element shopGoodsRow = goodsRow.Clone();

            Q("#goods_list1").Clear();
            //记录下绑定的sql编号 用于之后的刷新
            Q("#goods_list1").Xcall("attach", "setting.strategy.VirtualWarehouse.queryApiLockOrderDetail");
            Q("#goods_list1").Append(shopGoodsRow);
            // The is_open and lock_type values are set again on the copy from the source row.
            Q("#goods_list1").Child(1).Field("is_open").SetValue(goodsRow.Field("is_open").IntegerValue);
            Q("#goods_list1").Child(1).Field("lock_type").SetValue(goodsRow.Field("lock_type").IntegerValue);

            shopGoodsRow.SetState(ElementState.STATE_DISABLED);
            // The platform goods id stored in args narrows the next query to entries of the same
            // platform goods.
            args.apiGoodsId = goodsRow.GetData("goods_id", string.Empty);

            //绑定已有的数据信息

            Q("#goods_list2").DbBind("setting.strategy.VirtualWarehouse.queryApiLockOrderDetail", args.specId, args.virWarehouseId, args.apiGoodsId);


            Q("#goods_list2").ForEach(
                delegate (Element e)
                {
                    // A fixed row that has no amounts and is not closed is turned into a fraction
                    // row using the selected row's fractions as a starting point.
                    if (e.Field("lock_type").IntegerValue == 0 &&
                    e.Field("lock_num").StringValue.Equals(string.Empty) &&
                    e.Field("purchase_num").StringValue.Equals(string.Empty) &&
                    e.Field("factory_num").StringValue.Equals(string.Empty) &&
                    e.Field("closed").StringValue.Equals("否")
                    )
                    {
                        e.Field("lock_type").SetValue(1);
                        e.Field("lock_num").SetValue(goodsRow.Field("lock_num").StringValue);
                        e.Field("purchase_num").SetValue(goodsRow.Field("purchase_num").StringValue);
                        e.Field("factory_num").SetValue(goodsRow.Field("factory_num").StringValue);
                    }
                    OnAllValueChanged(e);
                    // lock_type is locked in the right-hand table, so a row's type can only change
                    // through the defaulting above.
                    e.Field("lock_type").SetState(ElementState.STATE_DISABLED);
                    // The entry for the same system spec, goods id and spec id is the one already
                    // shown in goods_list1, so it is marked deleted here.
                    if (e.GetData("sys_spec_id", string.Empty).ToString().Equals(goodsRow.GetData("sys_spec_id", string.Empty).ToString()) &&
                        e.Field("goods_id").StringValue.Equals(goodsRow.Field("goods_id").StringValue) &&
                        e.Field("spec_id").StringValue.Equals(goodsRow.Field("spec_id").StringValue)
                        )
                    {
                        e.SetAttr("deleted", string.Empty);

                    }

                }, "tr:not([deleted]):not(.header):not(.tfoot)");
            // Rows marked deleted are destroyed in a separate pass after the loop instead of while
            // it runs.
            Q("#goods_list2").A(":root>tr[deleted]").ForEach((o) =>
            {
                // 删除要移除的tr标签
                o.Destroy();
            });

            //隐藏主表相应按钮  显示子表相应按钮
            Q("#btn_reset").SetStyleAttr("display", "none");
            Q("#btn_save").SetStyleAttr("display", "none");

            Q("#goods_list").ForEach(
                delegate (Element ele)
                {
                    if (ele.Parent.Test("tfoot"))
                    {
                        return;
                    }
                    ele.SetState(ElementState.STATE_DISABLED);
                }, "tr:not([deleted]):not(.header):not(.tfoot)");
            // The count shown is taken after the duplicate row has been removed.
            Q("#total_count2").SetText(Q("#goods_list2").RowCount());

            //禁用主表的所有功能
            Q("#btn_add").SetState(ElementState.STATE_DISABLED);
            Q("#btn_del_spec").SetState(ElementState.STATE_DISABLED);
            Q("#btn_all_sku").SetState(ElementState.STATE_DISABLED);
            Q("#import_goods_stock").SetState(ElementState.STATE_DISABLED);
        }

        //子表保存
        [Click("#btn_save1")]
        private void OnSave1()
        {
            // Only fraction rows that are not closed are saved from the right-hand tables.
            List<StockApiLockOrderDetail> changeList = new List<StockApiLockOrderDetail>();
            Q("#goods_list2").ForEach(
                delegate (Element tr)
                {
                    StockApiLockOrderDetail item = new StockApiLockOrderDetail
                    {
                        recId = tr.GetData("rec_id", 0).ToInteger(),
                        shopId = tr.GetData("shop_id", 0).ToInteger(),
                        apiGoodsId = tr.Field("goods_id").StringValue,
                        apiSpecId = tr.Field("spec_id").StringValue,
                        virtualWarehouseId = args.virWarehouseId,
                        specId = tr.GetData("sys_spec_id", 0).ToInteger(),
                        isOpen = tr.Field("is_open") == null ? 1 : tr.Field("is_open").IntegerValue,
                        lockType = tr.Field("lock_type").IntegerValue,
                        dataType = tr.Field("data_type").IntegerValue,
                        lockNum = tr.Field("lock_num").DecimalValue,
                        purchaseNum = tr.Field("purchase_num").DecimalValue,
                        factoryNum = tr.Field("factory_num").DecimalValue,
                        assignedNum = tr.Field("assigned_num").IntegerValue
                    };
                    string closed = tr.Field("closed").StringValue;

                    if (closed.Equals("否") || closed.Equals(string.Empty))
                    {
                        if (tr.Field("lock_type").IntegerValue == 1)
                        {
                            changeList.Add(item);
                        }

                    }


                }, "tr:not([deleted]):not(.header):not(.tfoot)");

            // goods_list1 holds the copy of the main row, so it is saved with this window's own
            // spec id.
            Q("#goods_list1").ForEach(
                delegate (Element tr)
                {
                    StockApiLockOrderDetail item = new StockApiLockOrderDetail
                    {
                        recId = tr.GetData("rec_id", 0).ToInteger(),
                        shopId = tr.GetData("shop_id", 0).ToInteger(),
                        apiGoodsId = tr.Field("goods_id").StringValue,
                        apiSpecId = tr.Field("spec_id").StringValue,
                        virtualWarehouseId = args.virWarehouseId,
                        specId = args.specId,
                        isOpen = tr.Field("is_open") == null ? 1 : tr.Field("is_open").IntegerValue,
                        lockType = tr.Field("lock_type").IntegerValue,
                        dataType = tr.Field("data_type").IntegerValue,
                        lockNum = tr.Field("lock_num").DecimalValue,
                        purchaseNum = tr.Field("purchase_num").DecimalValue,
                        factoryNum = tr.Field("factory_num").DecimalValue,
                        assignedNum = tr.Field("assigned_num").IntegerValue
                    };
                    string closed = tr.Field("closed").StringValue;

                    if (closed.Equals("否") || closed.Equals(string.Empty))
                    {
                        if (tr.Field("lock_type").IntegerValue == 1)
                        {
                            changeList.Add(item);
                        }

                    }


                }, "tr:not([deleted]):not(.header):not(.tfoot)");

            // The call returns a list of error rows; an empty list means every row was saved.
            IList param = (IList)DB.Call("setting.strategy.VirtualWarehouse.changeApiLockOrderDetailForOther", changeList);

            if (param.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "保存失败原因",
                    Head = new TupleList
                    {
                        {"order_no", "平台货品规格ID"},
                        {"error", "错误原因"}
                    },
                    Rows = param
                });
            }
            else
            {
                // On success the right panel is closed and the main table reloaded, so the main
                // totals reflect the saved values.
                OnClosedRight();
                OnLoad();
            }
        }

        //隐藏右侧  清空右侧表
        [Click("#closed_right")]
        private void OnClosedRight()
        {
            // Restores the full-width layout and the main buttons that OnLoadAllSku hid or
            // disabled.
            Q("#left_panel").SetStyleAttr("width", "100%");
            Q("#btn_reset").SetStyleAttr("display", "block");
            Q("#btn_save").SetStyleAttr("display", "block");
            Q("#goods_list").ForEach(
                delegate (Element ele)
                {
                    if (ele.Parent.Test("tfoot"))
                    {
                        return;
                    }
                    ele.SetState(0,ElementState.STATE_DISABLED);
                }, "tr:not([deleted]):not(.header):not(.tfoot)");
            //启用主表的所有功能
            Q("#btn_add").SetState(0 ,ElementState.STATE_DISABLED);
            Q("#btn_del_spec").SetState(0, ElementState.STATE_DISABLED);
            Q("#btn_all_sku").SetState(0, ElementState.STATE_DISABLED);
            Q("#import_goods_stock").SetState(0, ElementState.STATE_DISABLED);
            // Reloading rebuilds the pools, goodsMap and all rows, so unsaved edits in the main
            // table are replaced by stored data.
            OnLoad();
        }

        [DblClickTR("#goods_list2")]
        private void OnStockSyn()
        {
            // The double-clicked row's system spec opens a nested copy of this window for that
            // spec, with the all-specs button removed.
            Element goodsRow0 = Q("#goods_list2").SelectedRow();

            VirtualWarehouseOrderObj parameters = new VirtualWarehouseOrderObj();
            parameters.virWarehouseId = args.virWarehouseId;
            parameters.specId = goodsRow0.GetData("sys_spec_id", 0);
            parameters.button = false;

            // When the nested window saves and returns IDOK, the right panel is rebuilt for the
            // row kept in args.e so it shows the new values.
            if (this.DoModal<VirtualStockAllocationWindow, VirtualWarehouseOrderObj>(null, parameters) == IDOK)
            {
                OnLoadAllSku(args.e);
            }
        }

        //清空转移数量
        [Command("#mnu_update_transfer_num")]
        private void OnUpdateTransferNum()
        {
            // Transfer amounts are cleared only after the user confirms.
            if (!Confirm("该操作会清空转移数量，是否继续?", "星辰ERP旗舰版"))
            {
                return;
            }
            List<StockApiLockOrderDetail> changeList = new List<StockApiLockOrderDetail>();
            // Every selected row outside the footer is sent with its current values to the
            // transfer update call.
            Q("#goods_list").SelectedRows().ForEach(
                delegate (Element tr)
                {
                    if (tr.Parent.Test("tfoot"))
                    {
                        return;
                    }
                    StockApiLockOrderDetail item = new StockApiLockOrderDetail
                    {
                        recId = tr.GetData("rec_id", 0).ToInteger(),
                        shopId = tr.GetData("shop_id", 0).ToInteger(),
                        apiGoodsId = tr.Field("goods_id").StringValue,
                        apiSpecId = tr.Field("spec_id").StringValue,
                        virtualWarehouseId = args.virWarehouseId,
                        specId = args.specId,
                        isOpen = tr.Field("is_open") == null ? 1 : tr.Field("is_open").IntegerValue,
                        lockType = tr.Field("lock_type").IntegerValue,
                        dataType = tr.Field("data_type").IntegerValue,
                        lockNum = tr.Field("lock_num").DecimalValue,
                        purchaseNum = tr.Field("purchase_num").DecimalValue,
                        factoryNum = tr.Field("factory_num").DecimalValue,
                        assignedNum = tr.Field("assigned_num").IntegerValue
                    };
                    changeList.Add(item);
                });

            DB.Call("setting.strategy.VirtualWarehouse.updateApiStockTransferNum", changeList);



            // The cells are zeroed on screen after the call, without recomputing the row totals.
            Q("#goods_list").SelectedRows().ForEach(
                delegate (Element tr)
                {
                    tr.Field("transfer_num").SetValue(0);
                });

        }


        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            // Each expand of the tabs uses a new key value for the bind request.
            ++identityKey;
            this.BindTab(
                "#bottom_tabs",
                OnBindTab, identityKey, args.specId
                );
        }

        /// <summary>
        /// Only the log tab is rebound; any other tab name returns without binding, and the key and
        /// specId arguments are not used here.
        /// </summary>
        private void OnBindTab(string name, Element el, int key, int specId)
        {
            string selector;
            switch (name)
            {
                case "goods_list_log":
                    selector = "#goods_list_log";
                    break;
                default:
                    return;
            }
            // The log query uses args, so it always shows logs for this window's spec and
            // warehouse.
            Q(selector).DbPageBind("setting.strategy.VirtualWarehouse.queryApiLogs",
                args.specId, args.virWarehouseId, 1);
        }

    }
}
