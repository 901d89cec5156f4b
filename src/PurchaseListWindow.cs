/*
 * Shows a list of goods to purchase, one row per provider and spec, and turns the user's
 * quantities into purchase orders through a database call. OnLoad builds the rows from the
 * ProviderGoodsInfo entries passed in the window arguments. Each row keeps its provider id, spec
 * id and unit ratio as element data. The purchase, delete and minimum-quantity handlers read that
 * data back. When rows leave the table, their entries are also removed from ProviderGoodsInfo
 * under the key spec id + "+" + provider id, so the arguments stay in step with the table. The two
 * quantity columns, num and num2, are linked through the unit ratio.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// 采购提醒页面 商品列表参数
    /// </summary>
    class PurchaseListParams
    {
        /// <summary>
        /// 商品清单
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> ProviderGoodsInfo;
        /// <summary>
        /// 查询条件参数
        /// </summary>
        public Dictionary<string, object> ParamsMap;
        /// <summary>
        /// 查询总数量
        /// </summary>
        public int Count;
        /// <summary>
        /// 是否为最后一页
        /// </summary>
        public bool IsEnd;
    }

    /// <summary>
    /// 采购提醒页面 商品列表
    /// </summary>
    [Window(View = "purchase/purchase_auto/purchase_alarm_list.html",
        Title = "采购列表", Width = 1000, Height = 600)]
    class PurchaseListWindow : BaseWindow<PurchaseListParams>
    {
        /// <summary>
        /// 采购批量添加结果列表页面
        /// </summary>
        ErrorListWindow showlist = null;

        protected override void OnLoad()
        {
            // Each displayed row is a clone of this template row. Every entry's inner dictionary
            // must hold all the keys read below, because the indexer throws if one is missing.
            Element tr = Q("#purchase_list_temp > tr");

            foreach (var providergood in this.args.ProviderGoodsInfo)
            {
                // The clone is appended to the live list first, and only then are its fields
                // filled.
                Element newTr = tr.Clone();
                Q("#purchase_list").Append(newTr);
                newTr.Field("provider_no").SetValue(providergood.Value["providerNo"]);
                newTr.Field("provider_name").SetValue(providergood.Value["providerName"]);
                newTr.Field("spec_no").SetValue(providergood.Value["specNo"]);
                newTr.Field("goods_name").SetValue(providergood.Value["goodsName"]);
                newTr.Field("goods_no").SetValue(providergood.Value["goodsNo"]);
                newTr.Field("spec_name").SetValue(providergood.Value["specName"]);
                newTr.Field("spec_code").SetValue(providergood.Value["specCode"]);
                newTr.Field("num").SetValue(providergood.Value["num"].ToDecimal());
                newTr.Field("num2").SetValue(providergood.Value["num2"].ToDecimal());
                newTr.Field("min_purchase_num").SetValue(providergood.Value["minPurchaseNum"].ToDecimal());
                // These three values are not shown as cells. They are stored on the row and read
                // back by the purchase handlers, OnClickDel, and the num/num2 conversions.
                newTr.SetData("provider_id", providergood.Value["providerId"]);
                newTr.SetData("spec_id", providergood.Value["specId"]);
                newTr.SetData("unit_ratio", providergood.Value["unit_ratio"]);
            }
        }

        protected override void OnUnload()
        {
            // The result window opened after a purchase is kept in showlist, so it can be closed
            // together with this window.
            if (showlist != null)
            {
                showlist.EndDialog(IDOK);
            }
        }

        /// <summary>
        /// 采购选中单品
        /// </summary>
        [MouseClick("#opt_select_purchase")]
        void OnBtnBulkPurchase()
        {
            // The warehouse selector's value is cast to int. A value of 0 means no warehouse was
            // chosen.
            int warehouse_id = (int)Q("[qp=warehouse_id]").Value;
            if (warehouse_id == 0)
            {
                Alert("请选择一个仓库");
                return;
            }

            if (Q("#purchase_list").SelectedRow() == null)
            {
                Alert("请选择要采购的货品");
                return;
            }

            if (!Confirm("本操作将根据选中的货品批量生成一个或多个采购单，是否继续？"))
            {
                return;
            }

            List<Dictionary<string, object>> specInfo = new List<Dictionary<string, object>>();
            // Only checked rows with num above 0 and a nonzero provider are sent. Other rows are
            // skipped without any message. For example, checked rows (num 5, provider 7), (num 0,
            // provider 7) and (num 2, provider 0) yield a single entry.
            ForEach(delegate (Element element)
            {
                decimal purchaseNum = element.Field("num").DecimalValue;
                if (0 < purchaseNum)
                {
                    int specID = element.GetData("spec_id", 0);
                    int providerID = element.GetData("provider_id", 0);                    
                    if (providerID != 0)
                    {
                        specInfo.Add(new Dictionary<string, object>
                {
                    { "provider_id", providerID},
                    { "spec_id", specID},
                    { "num", purchaseNum},
                    { "purchase_page", "purchaseDayWarning" }
                });
                    }
                }
            }, "#purchase_list > tr:checked");

            // Reached when rows were checked but every one of them was filtered out above.
            if (specInfo.Count == 0)
            {
                Alert("至少有一条采购数量不为0");
                return;
            }

            // Passes the warehouse and the collected entries. Each returned row is shown under the
            // headings below and must carry provider_id, which is used for the row removal that
            // follows. An empty list opens no window and leaves the table unchanged.
            IList errorList = (IList)DB.Call("purchase.PurchaseAlarm.insertPurchase", warehouse_id,specInfo);
            if (errorList.Count > 0)
            {
                // The window reference is stored so that OnUnload can end it.
                showlist = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "批量生成采购单明细——结果展示",
                    Head = new TupleList 
                        {
                            {"purchase_no","采购单编号"},
                            {"provider_name","供应商名称"},
                            {"provider_no","供应商编号"},
                            {"goods_type_count","货品种类"},
                            {"goods_count","货品总数"},
                            {"goods_fee","货品总额"},
                        },
                    Rows = errorList
                });
                // For every provider that received an order, that provider's checked rows with a
                // quantity above 0 are marked and dropped from ProviderGoodsInfo. A provider's rows are matched by
                // provider alone, not by spec.
                foreach (IDictionary<string, object> error in errorList)
                {
                    int providerID = error["provider_id"].ToInteger();
                    ForEach(delegate (Element element)
                    {
                        int rowProviderID = element.GetData("provider_id", 0);
                        int specID = element.GetData("spec_id", 0);
                        if (rowProviderID == providerID && 0 < element.Field("num").DecimalValue)
                        {
                            element.SetAttr("deleted", string.Empty);
                            // The key is built as spec id, "+", provider id. For example, spec 12
                            // and provider 3 give "12+3". Removing a key that is not present just
                            // returns false and changes nothing.
                            this.args.ProviderGoodsInfo.Remove(specID + "+" + providerID);
                        }
                    }, "#purchase_list > tr:checked");
                    // Rows are first marked with the deleted attribute and then destroyed in a
                    // separate pass over every tr carrying that attribute.
                    Q("#purchase_list").A(":root>tr[deleted]").ForEach(delegate (Element e)
                    {
                        e.Destroy(false, false);
                    });
                }
                // Runs the list's fix_seq script once, after all providers have been processed.
                Q("#purchase_list").Xcall("fix_seq");
            }
        }

        /// <summary>
        /// 采购所有单品
        /// </summary>
        [MouseClick("#opt_all_purchase")]
        void  OnBtnAllPurchase()
        {
            int warehouse_id = (int)Q("[qp=warehouse_id]").Value;
            if (warehouse_id == 0)
            {
                Alert("请选择一个仓库");
                return;
            }

            // A null result means the list has no rows apart from the header.
            if (Q("#purchase_list>tr:not(.header)") == null)
            {
                Alert("无货品采购");
                return;
            }

            if (!Confirm("本操作将根据选中的货品批量生成一个或多个采购单，是否继续？"))
            {
                return;
            }

            List<Dictionary<string, object>> specInfo = new List<Dictionary<string, object>>();
            // Unlike the selected-only handler, this walks every non-header row not marked
            // deleted, checked or not. The same rule applies: num must be above 0 and the provider
            // nonzero.
            ForEach(delegate (Element element)
            {
                decimal purchaseNum = element.Field("num").DecimalValue;
                if (0 < purchaseNum)
                {
                    int specID = element.GetData("spec_id", 0);
                    int providerID = element.GetData("provider_id", 0);
                    if (providerID != 0)
                    {
                        specInfo.Add(new Dictionary<string, object>
                {
                    { "provider_id", providerID},
                    { "spec_id", specID},
                    { "num", purchaseNum},
                    { "purchase_page", "purchaseDayWarning" }
                });
                    }
                }
            }, "#purchase_list>tr:not(.header):not([deleted])");

            if (specInfo.Count == 0)
            {
                Alert("至少有一条采购数量不为0");
                return;
            }

            // The same call as in OnBtnBulkPurchase. Any returned rows are displayed and then used
            // to drop every row of their providers.
            IList errorList = (IList)DB.Call("purchase.PurchaseAlarm.insertPurchase", warehouse_id, specInfo);
            if (errorList.Count > 0)
            {
                showlist = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "批量生成采购单明细——结果展示",
                    Head = new TupleList 
                        {
                            {"purchase_no","采购单编号"},
                            {"provider_name","供应商名称"},
                            {"provider_no","供应商编号"},
                            {"goods_type_count","货品种类"},
                            {"goods_count","货品总数"},
                            {"goods_fee","货品总额"},
                        },
                    Rows = errorList
                });
                foreach (IDictionary<string, object> error in errorList)
                {
                    int providerID = error["provider_id"].ToInteger();
                    // Matching is by provider only. Every remaining row of that provider with num
                    // above 0 is removed, whichever spec it holds.
                    ForEach(delegate (Element element)
                    {
                        int rowProviderID = element.GetData("provider_id", 0);
                        int specID = element.GetData("spec_id", 0);
                        if (rowProviderID == providerID && 0 < element.Field("num").DecimalValue)
                        {
                            element.SetAttr("deleted", string.Empty);
                            this.args.ProviderGoodsInfo.Remove(specID + "+" + providerID);
                        }
                    }, "#purchase_list>tr:not(.header):not([deleted])");
                    Q("#purchase_list").A(":root>tr[deleted]").ForEach(delegate (Element e)
                    {
                        e.Destroy(false, false);
                    });
                }
                // Runs fix_seq once, after all removals.
                Q("#purchase_list").Xcall("fix_seq");
            }
        }

        /// <summary>
        /// 删除商品列表选中单品
        /// </summary>
        [Click("#btn_del")]
        [DblClickTR("#purchase_list")]
        void OnClickDel()

        {
            // Also runs on a double-click of a row in the list, through the DblClickTR attribute.
            Element purchase_list = Q("#purchase_list");
            if (purchase_list.NoneSelectedRow())
            {
                Alert("请选择单品");
                return;
            }

            if (!Confirm("确定要删除所选单品吗?"))
            {
                return;
            }

            // Each checked non-header row loses its ProviderGoodsInfo entry and is marked deleted.
            // No quantity or provider check is applied here.
            purchase_list.ForEach(delegate (Element element)
            {
                int rowProviderID = element.GetData("provider_id", 0);
                int specID = element.GetData("spec_id", 0);
                this.args.ProviderGoodsInfo.Remove(specID + "+" + rowProviderID);
                element.SetAttr("deleted", string.Empty);
            }, "tr:not(.header):checked");

            // Marked rows are destroyed in a second pass, after the first walk has finished.
            purchase_list.A(":root>tr[deleted]").ForEach(delegate (Element e)
            {
                e.Destroy(false, false);
            });
            purchase_list.Xcall("fix_seq");
        }

        /// <summary>
        /// 点击修改最低采购数量
        /// </summary>
        [Click("#btn_purchase_min_num")]
        void OnClickPurchaseMinNum()
        {
            // Rounds num up to a multiple of min_purchase_num on each checked row, then recomputes
            // num2 from it. Rows whose minimum is 0 are left as they are.
            if (!Exists("#purchase_list > tr:checked"))
            {
                Alert("请选择货品！");
                return;
            }
            Q("#purchase_list").ForEach(delegate(Element element)
            {
                decimal purchaseNum = element.Field("num").DecimalValue;
                decimal min_purchase_num = element.Field("min_purchase_num").DecimalValue;
                if(!min_purchase_num.Equals(0))
                {
                    // An empty quantity becomes exactly the minimum. For example, with a minimum
                    // of 6, num 0 becomes 6.
                    if (purchaseNum.Equals(0))
                        purchaseNum = min_purchase_num;
                    else
                    {
                        // A nonzero remainder rounds up to the next multiple. With a minimum of 6,
                        // num 10 leaves remainder 4, giving (1 + 1) * 6 = 12. A num of 12 has no
                        // remainder and stays 12.
                        if((purchaseNum % min_purchase_num) > 0)
                            purchaseNum = ((int)(purchaseNum / min_purchase_num) + 1) * min_purchase_num;
                    }
                    element.Field("num").SetValue(purchaseNum.ToGoodsNum());
                    // num2 is num divided by the row's unit_ratio. For example, 12 with a ratio of
                    // 6 gives 2.
                    element.Field("num2").SetValue((purchaseNum / element.GetData("unit_ratio", string.Empty).ToDecimal()).ToGoodsTrimNum());
                }
            },"tr:not(.header):checked");
        }

        /// <summary>
        /// 当值改变时 判断  num  和 num2 转换
        /// </summary>
        [EditValueChanged("#purchase_list > tr > td:not(.readonly)")]
        void OnValueChanged(Element e)
        {
            Element tr = e.SelectParent("tr");
            string field = e.Attr("field");
            // If the edited cell is flagged invalid, focus is taken off it and no conversion runs,
            // so the other column keeps its last value.
            if (tr.Exists(string.Format("td[field={0}][invalid]", field)))
            {
                e.SetState(ElementState.STATE_FOCUS, 0);
                return;
            }
            switch (field)
            {
                case "num":
                    {
                        // Editing num recomputes num2 as num divided by unit_ratio. For example,
                        // 18 with a ratio of 6 gives 3.
                        decimal baseNum = tr.Field("num").DecimalValue;
                        string auxNumText  = (baseNum / tr.GetData("unit_ratio", String.Empty).ToDecimal()).ToGoodsTrimNum();

                        tr.Field("num2").SetValue(auxNumText, true);
                        break;
                    }
                case "num2":
                    {
                        // Editing num2 recomputes num as num2 multiplied by unit_ratio. For
                        // example, 3 with a ratio of 6 gives 18.
                        decimal baseNum = tr.Field("num2").DecimalValue * tr.GetData("unit_ratio", string.Empty).ToDecimal();
                        tr.Field("num").SetValue(baseNum.ToGoodsNum(), true);
                        break;
                    }
            }
        }
    }
}
