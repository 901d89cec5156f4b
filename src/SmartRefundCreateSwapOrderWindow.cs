/*
 * Builds a swap-out order for a sales refund. On load it shows the source trade's receiver and
 * shop data, and the user can then pick a receiver from the customer's addresses, reveal masked
 * receiver fields, and fill a goods list from specs, suites or the refunded goods. The phoneFrom
 * and plainFrom fields record whether the receiver data came from the trade or from a chosen
 * address, and later steps query by trade id or address id to match. Goods rows are cloned from a
 * template row and tagged with data-target_type (1 for a spec, 2 for a suite) and data-target_id,
 * so adding the same item again bumps its quantity instead of making a second row. On save, the
 * checked data is written back into args and the dialog ends with IDOK.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [WindowAttribute(
            View = "stock/stock_in/sales_refund/smart_refund_select_swap_goods.html",
            Style = Style.WS_CAPTION | Style.WS_SYSMENU,
            Title = "选择换出货品", Width = 900, Height = 600
        )]
    class SmartRefundCreateSwapOrderWindow : BaseWindow<SmartRefundCreateSwapOrderParams>
    {
        /// <summary>
        /// Customer of the source trade, handed to the address picker so it can list that
        /// customer's addresses; reset to 0 on unload.
        /// </summary>
        private int customerId = 0;
        /// <summary>
        /// Record id of the address chosen in OnApplyAdr; stays 0 until one is chosen, and is then
        /// used both to fetch unmasked data and as phoneFromId on save.
        /// </summary>
        private int addressId = 0;
        /// <summary>
        /// Platform id from args, checked against ShopPlatformId.limitAllDecodePlatformList to
        /// decide whether a reveal fills all four receiver fields at once or just the clicked one.
        /// </summary>
        private int decodePlatformId = 0;
        /// <summary>
        /// Holds "trade" or "address" and is returned to the caller on save, together with the id
        /// that matches it.
        /// </summary>
        private string phoneFrom;
        /// <summary>
        /// Takes the same values as phoneFrom; it decides which backend call OnShowUnFuzzyInfo uses
        /// to get plain text.
        /// </summary>
        private string plainFrom;

        protected override void OnLoad()
        {
            // The trade is the data source until the user picks an address.
            plainFrom = "trade";
            phoneFrom = "trade";
            // 查询换出基本信息
            IDictionary<string, object> resultTrade = (IDictionary<string, object>)DB.Call("sales.TradeQuery.get", args.tradeId);
            // Bind fills the #back_info fields by name from the trade row, then cs_remark is
            // cleared so the new order starts with an empty remark.
            Q("#back_info").Bind(resultTrade);
            Q("#back_info").Field("cs_remark").SetValue("");
            Q("#swap_mobile").SetAttr("filter", "*0~9");
            Q("#swap_telno").SetAttr("filter", "-*0~9");
            Q("#shop_list").SetValue(resultTrade["shop_id"]);
            customerId = resultTrade["customer_id"].ToInteger();
            decodePlatformId = args.platformId;
            // Called directly to load the warehouse options for the shop just set; the warehouse
            // value is set only after this, because it has to match one of those options.
            OnShopChange();
            Q("#warehouse_list").SetValue(resultTrade["warehouse_id"]);
            // 智能选择物流切换
            int tempSmartChooseLogistics = LDB.Cfg.Get("smart_choose_logistics_by_deliver", 0);
            if (tempSmartChooseLogistics != 0)
            {
                Q("#smart_choose_logistics_by_deliver").SetValue(tempSmartChooseLogistics);
            }
            // Runs after binding so the masked trade values are flagged.
            UpdatePhoneFuzzy();

            // The server check runs only when more than one order line is involved; a null result
            // means there is nothing to warn about.
            if (args.tradeOrderList.Count > 1)
            {
                //错误提示
                object tipstring = DB.Call("aftersales.refund.Refund.refundInfoCheck", null, args.tradeOrderList);
                if (tipstring != null)
                {
                    Alert(tipstring.ToString());
                }
            }
        }

        protected override void OnUnload()
        {
            customerId = 0;
        }

        /// <summary>
        /// Any of the four receiver fields whose value contains '*' is treated as masked: it gets
        /// the fuzzy attribute and is made read-only until OnShowUnFuzzyInfo reveals it and removes
        /// both. Fields without '*' are left as they are, so a flag set earlier is never cleared
        /// here.
        /// </summary>
        private void UpdatePhoneFuzzy()
        {
            Element replaceElement = Q("#back_info").Field("receiver_mobile");
            string rtext = replaceElement.StringValue;
            if (rtext.Contains("*"))
            {
                replaceElement.SetAttr("fuzzy", true).SetState(ElementState.STATE_READONLY, 0);
            }

            replaceElement = Q("#back_info").Field("receiver_telno");
            rtext = replaceElement.StringValue;
            if (rtext.Contains("*"))
            {
                replaceElement.SetAttr("fuzzy", true).SetState(ElementState.STATE_READONLY, 0);
            }

            replaceElement = Q("#back_info").Field("receiver_name");
            rtext = replaceElement.StringValue;
            if (rtext.Contains("*"))
            {
                replaceElement.SetAttr("fuzzy", true).SetState(ElementState.STATE_READONLY, 0);
            }

            replaceElement = Q("#back_info").Field("receiver_address");
            rtext = replaceElement.StringValue;
            if (rtext.Contains("*"))
            {
                replaceElement.SetAttr("fuzzy", true).SetState(ElementState.STATE_READONLY, 0);
            }
        }

        [ClickAttribute("#btn_apply_adr")]
        void OnApplyAdr()
        {
            // The picker fills arg in place; only on IDOK are its values copied into the receiver
            // controls and its RecId kept.
            var arg = new CustomerAddressParams();
            arg.CustomerId = this.customerId;
            if (DoModal<CustomerAddressSelectWindow, CustomerAddressParams>(null, arg) == IDOK)
            {
                Q("#swap_receiver").SetValue(arg.Name);
                Q("#swap_mobile").SetValue(arg.Mobile);
                Q("#swap_telno").SetValue(arg.Telno);
                Q("#province").SetValue(arg.Province);
                Q("#city").SetValue(arg.City);
                Q("#district").SetValue(arg.District);
                Q("#swap_address").SetValue(arg.Address);
                this.addressId = arg.RecId;
                UpdatePhoneFuzzy();
                // Switching both sources to "address" makes later reveals and the save use
                // addressId instead of the trade id.
                phoneFrom = "address";
                plainFrom = "address";
            }
        }

        // 点击隐私设置中icon显示解密信息
        [EventAttribute(Code = (uint)EventGroups.HANDLE_MOUSE, Cmd = (uint)MouseEvents.UP | (uint)PHASE_MASK.SINKING, Target = "[field=receiver_mobile],[field=receiver_telno],[field=receiver_name],[field=receiver_address]")]
        void OnShowUnFuzzyInfo(Element e, MouseArguments evt)
        {
            // Only a mouse-up on the field's icon triggers a reveal; other clicks in the field are
            // ignored.
            if (!evt.IsOnIcon)
                return;
            // Maps the field name to the short key the address lookup expects, e.g. receiver_telno
            // gives "telno"; any field not matched falls through to "address".
            string tab = e.Attr("field").Equals("receiver_mobile") ? "mobile" : (e.Attr("field").Equals("receiver_telno") ? "telno" : (e.Attr("field").Equals("buyer_nick") ? "nickname" : (e.Attr("field").Equals("receiver_name") ? "name" : "address")));
            // For platforms not in the list, one row with all four plain values is fetched and
            // every field is filled; otherwise only the clicked field is revealed further down.
            if (!ShopPlatformId.limitAllDecodePlatformList.Contains(this.decodePlatformId))
            {
                Row resultTemp = null;
                switch (plainFrom)
                {
                    case "trade":
                        // A positive log id means the user must pick a decrypt type and expiry
                        // first; the id is passed in as DecryptType and the dialog overwrites it,
                        // and cancelling aborts the reveal. With 0, both values stay 0.
                        int logId = (int)DB.Call("sales.Decrypt.getDecryptReportInfo", "trade", args.tradeId);
                        int decryptType = 0;
                        int decryptExpireDate = 0;
                        if (logId > 0)
                        {
                            // 显示 还原方式选择界面
                            DecryptSettingParam arg = new DecryptSettingParam();
                            arg.DecryptType = logId;
                            if (DoModal<DecryptSettingWindow, DecryptSettingParam>(null, arg) == IDOK)
                            {
                                decryptType = arg.DecryptType;
                                decryptExpireDate = arg.ExpireDate;
                            }
                            else
                            {
                                return;
                            }
                        }
                        string fxgEventId = Utils.CallFxgEventId();
                        // The chosen decrypt settings and an event id from Utils travel with the
                        // request for all plain fields of the trade.
                        resultTemp = DB.Row("sales.TradeQuery.getAllPlainInfo", args.tradeId, e.Attr("field"), decryptType, decryptExpireDate, fxgEventId);
                        break;

                    case "address":
                        // The address path has no decrypt-setting step; it only needs the saved
                        // address id and the field.
                        resultTemp = DB.Row("crm.Customer.getAddressAllUnFuzzyInfo", this.addressId, e.Attr("field"));
                        break;
                }

                // Each field is made editable, filled with its plain value, and loses the changed
                // and fuzzy attributes. For the phone fields the filter is removed before setting
                // the value and added again afterwards.
                Q("[field=receiver_name]").SetState(0, ElementState.STATE_READONLY).SetValue(resultTemp["receiver_name"]).RemoveAttr("changed").RemoveAttr("fuzzy");
                Q("[field=receiver_address]").SetState(0, ElementState.STATE_READONLY).SetValue(resultTemp["receiver_address"]).RemoveAttr("changed").RemoveAttr("fuzzy");
                Q("[field=receiver_mobile]").RemoveAttr("filter").SetState(0, ElementState.STATE_READONLY).SetValue(resultTemp["receiver_mobile"]).RemoveAttr("changed").RemoveAttr("fuzzy").SetAttr("filter", "*0~9");
                Q("[field=receiver_telno]").RemoveAttr("filter").SetState(0, ElementState.STATE_READONLY).SetValue(resultTemp["receiver_telno"]).RemoveAttr("changed").RemoveAttr("fuzzy").SetAttr("filter", "*0~9-+");
                // Also clears fuzzy on every .show_plain element, then returns so the single-field
                // path below does not run.
                A(".show_plain").ForEach(plainElement => plainElement.RemoveAttr("fuzzy")); return;
            }

            //立即显示数据
            string str_plain = string.Empty;
            // isRun stays true only for the two known sources; any other value leaves the field
            // untouched.
            bool isRun = true;
            switch (plainFrom)
            {
                case "trade":
                    str_plain = GetPlainText("sales.TradeQuery.getTradePlain", args.tradeId, e.Attr("field"));
                    break;

                case "address":
                    // The address lookup takes the short tab key, with zero decrypt type and
                    // expiry and an empty event id.
                    str_plain = (string)DB.Call("crm.Customer.getAddressUnFuzzyInfo", this.addressId, tab, 0, 0, string.Empty);
                    break;

                default:
                    isRun = false;
                    break;
            }

            if (isRun)
            {
                // tab is set back to the full field name here to choose how the element is
                // updated; phone fields get their filter removed and set again around SetValue.
                tab = e.Attr("field");
                if (tab.Equals("receiver_mobile") || tab.Equals("receiver_telno"))
                {
                    e.RemoveAttr("filter").SetState(0, ElementState.STATE_READONLY).SetValue(str_plain).RemoveAttr("fuzzy").SetAttr("filter", "+*0~9");
                }
                else if (tab.Equals("buyer_nick"))
                {
                    e.SetValue(str_plain).RemoveAttr("fuzzy");
                }
                else
                {
                    e.SetState(0, ElementState.STATE_READONLY).SetValue(str_plain).RemoveAttr("fuzzy");
                }
            }
        }

        /// <summary>
        /// Calls the given backend method with the source id and field. When pdd_decode is false,
        /// pwd is already the plain text and is returned as is. Otherwise shop_id, tid, pwd, field
        /// and account from the same result are passed to Utils.CallPddGetPlain, and its result is
        /// returned.
        /// </summary>
        private string GetPlainText(string methods, int sourceId, string field)
        {
            string plain;
            IDictionary<string, object> resultTemp = (IDictionary<string, object>)DB.Call(methods, sourceId, field);
            if (!resultTemp["pdd_decode"].ToBool())
            {
                plain = resultTemp["pwd"].ToString();
            }
            else
            {
                plain = Utils.CallPddGetPlain(resultTemp["shop_id"].ToString(), resultTemp["tid"].ToString(), resultTemp["pwd"].ToString(),
                    resultTemp["field"].ToString(), resultTemp["account"].ToString(), "0");
            }
            return plain;
        }

        //添加规格
        [ClickAttribute("#btn_add_spec")]
        void OnClickAddSpec()
        {
            // The selector is limited to the current warehouse and may return several specs with
            // quantities; SpecIds[i] and Details[i] describe the same pick.
            Int32 warehouse_id = Q("#warehouse_list").IntegerValue;

            var arg = new StockSpecSelectParams()
            {
                Multiple = true,
                WarehouseId = warehouse_id,
                WithNumber = true,
            };

            if (DoModal<StockSpecSelectWindow, StockSpecSelectParams>(null, arg) == IDOK)
            {
                Element temp_goods = Q("#swapout_list_temp > tr");

                Element swapout_list = Q("#swapout_list");
                for (int i = 0; i < arg.SpecIds.Count; i++)
                {
                    Element specSelect = null;
                    // Searches visible, non-deleted spec rows (target_type 1) for the same
                    // target_id; if several match, the last one wins.
                    ForEach(element => { if (element.GetData("target_id", 0) == arg.SpecIds[i]) specSelect = element; }, "#swapout_list>tr:not(.header):not(.lv_filter):not([hidden]):not([deleted])[data-target_type=1]");
                    if (specSelect == null)
                    {

                        // A new row takes its data from the server, gets is_suite 0 and the picked
                        // goods_num as num, and is then cloned from the template, bound through
                        // the adapter and tagged with type 1 and the spec id.
                        Row addRow = DB.Row("aftersales.refund.Refund.getGoodsInfoAdapter", arg.SpecIds[i]);
                        Dictionary<string, object> selectResult = arg.Details[i];
                        addRow["is_suite"] = 0;
                        addRow["num"] = selectResult["goods_num"];

                        temp_goods.Clone().AppendTo(swapout_list).Bind(addRow,"","aftersales.refund.Refund.getSwapGoodsAdapter").SetAttr("data-target_type", 1).SetAttr("data-target_id", arg.SpecIds[i]).SetData("oid", "");

                    }
                    else
                    {
                        // An existing row gains one unit and its total is recalculated, e.g. num 2
                        // at price 15 becomes 3 with total 45.
                        Element specNum = specSelect.Field("num");
                        specNum.SetValue(ModelUtils.ToGoodsNum(specNum.DecimalValue+1));
                        decimal price = specSelect.Field("price").DecimalValue;
                        specSelect.Field("total_amount").SetValue(ModelUtils.ToGoodsNum(specNum.DecimalValue * price));
                    }
                }

            }
        }

        [ClickAttribute("#btn_add_suite")]
        void OnClickAddSuite()
        {
            GoodsSuiteSelectParams arg = new GoodsSuiteSelectParams();
            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, arg) == IDOK)
            {
                Element table = Q("#swapout_list");

                // :root limits the match to the table's own rows with the same suite id and type
                // 2.
                Element suiteRow = table.Q(string.Format(":root > tr[data-target_id={0}][data-target_type=2]", arg.SuiteInfo.SuiteId));

                if (suiteRow == null)
                {
                    Row suiteInfo = DB.Row("goods.Suite.get", arg.SuiteInfo.SuiteId);
                    // The price stays 0 if the suite lookup returns nothing.
                    decimal retail_price = 0;
                    if (suiteInfo != null)
                    {
                        retail_price = suiteInfo["retail_price"].ToDecimal();
                    }

                    // A new suite row starts at quantity 1 with a total equal to its retail price.
                    Dictionary<string, object> suite = new Dictionary<string, object>() { 
                    {"merchant_no",arg.SuiteInfo.SuiteNO},
                    {"goods_no",""},
                    {"goods_name",arg.SuiteInfo.SuiteName},
                    {"is_suite",1},
                    {"target_type",2},
                    {"target_id",arg.SuiteInfo.SuiteId},
                    {"num",1},
                    {"price",retail_price},
                    {"spec_code",""},
                    {"total_amount",retail_price}
                    };

                    Element temp_goods = Q("#swapout_list_temp > tr");
                    // The row's data-target_type is set to the suite's target_type 2 here, which
                    // RefreshBySwapGoods and the row matching above rely on.
                    temp_goods.Clone().AppendTo(table).Bind(suite, "", "aftersales.refund.Refund.getSwapGoodsAdapter").SetAttr("rec_id", 0).SetAttr("data-target_type", 2).SetAttr("data-target_id", arg.SuiteInfo.SuiteId).SetData("oid", "");
                }
                else
                {
                    // An existing suite row gains one unit, and the total is the price times the
                    // new quantity, e.g. price 20 and quantity 1 give 2 and 40.
                    Element num = suiteRow.Field("num");
                    decimal num_value = num.DecimalValue + 1;
                    num.SetValue(ModelUtils.ToGoodsNum(num_value));
                    Element total_amount = suiteRow.Field("total_amount");
                    total_amount.SetValue(ModelUtils.ToAmount(suiteRow.Field("price").DecimalValue * num_value));
                }

                // Runs after either path, so a newly added suite row also gets its selector
                // disabled.
                RefreshBySwapGoods();
            }
        }

        //刷新商品选择
        private void RefreshBySwapGoods()
        {
            // Only suite rows are touched; spec rows are left as they are, so a selector is never
            // re-enabled here.
            IEnumerable<Element> allRows = Q("#swapout_list").Rows();

            foreach (Element row in allRows)
            {
                int target_type = row.GetData("target_type", 0);
                if (target_type == 2)
                {
                    //套装禁用选择
                    row.Field("target_id").SetState(ElementState.STATE_DISABLED, 0);
                }
            }
        }

        //复制货品
        [ClickAttribute("#btn_copy_goods")]
        void OnClickCopyGoods()
        {
            // Each refunded item is merged by spec_id into the non-deleted spec rows. A matching
            // row gets refund_num added to its quantity; otherwise a new row is made with num
            // equal to refund_num and total equal to num times price. A missing refund_num counts
            // as 0, and an item whose spec lookup returns no row is skipped.
            List<Dictionary<string, object>> refundGoods = this.args.refundGoodsList;
            Element swapRow = Q("#swapout_list_temp > tr");
            Element swap_list = Q("#swapout_list");
            for (int i = 0; i < refundGoods.Count; i++)
            {
                Element specSelect = null;
                ForEach(delegate(Element element) {
                    if (element.GetData("target_id", 0) == refundGoods[i]["spec_id"].ToInteger())
                    {
                        specSelect = element;
                    }
                }, "#swapout_list>tr:not(.header):not(.lv_filter):not([deleted])[data-target_type=1]");
                if (specSelect == null)
                {
                    Row addRow = DB.Row("aftersales.refund.Refund.getGoodsInfoAdapter", refundGoods[i]["spec_id"]);
                    if (addRow != null)
                    {
                        addRow["is_suite"] = 0;
                        addRow["num"] = ModelUtils.ToGoodsNum(refundGoods[i]["refund_num"].ToDecimal(0));
                        addRow["total_amount"] = ModelUtils.ToAmount(addRow["num"].ToDecimal() * addRow["price"].ToDecimal());
                        swapRow.Clone().AppendTo(swap_list).Bind(addRow, "", "aftersales.refund.Refund.getSwapGoodsAdapter").SetAttr("data-target_type", 1).SetAttr("data-target_id", refundGoods[i]["spec_id"]).SetData("oid", "");
                    }
                }
                else
                {
                    Element specNum = specSelect.Field("num");
                    // E.g. an existing quantity of 1 plus a refund_num of 2 gives 3, and the total
                    // is then 3 times the row's price.
                    specNum.SetValue(ModelUtils.ToGoodsNum((specNum.DecimalValue + refundGoods[i]["refund_num"].ToDecimal(0))));
                    
                    decimal price = specSelect.Field("price").DecimalValue;
                    specSelect.Field("total_amount").SetValue(ModelUtils.ToAmount(specNum.DecimalValue * price));
                }
            }
        }

        //延迟加载数据
        [GotFocus("#swapout_list [delay_fill]")]
        [UpdatePopupUI("#swapout_list [delay_fill]")]
        void OnLoadSpecName(Element e)
        {
            // Only spec rows fill the delayed list; it gets the goods id of the row's current
            // spec. Suite rows are skipped.
            int target_type = e.SelectParent("tr").GetData("target_type", 0);
            if (target_type == 1)
            {
                int target_id = e.SelectParent("tr").GetData("target_id", 0);
                Row resultDefaulTemp = DB.Row("goods.GoodsSpec.get", target_id);
                int goods_id = resultDefaulTemp["goods_id"].ToInteger();
                e.FillDelay(goods_id);
            }
        }

        [SelectChanged("[field=target_id]")]
        void OnTargetIDChanged(Element e)
        {
            // Picking another spec updates the row's target_id data, spec code and merchant number
            // from the spec record and marks the row changed; price and total are left as they
            // are.
            Element tabTR = e.SelectParent("tr");
            int spec_id = e.IntegerValue;
            Row result = DB.Row("goods.GoodsSpec.get", spec_id);
            tabTR.SetData("target_id", spec_id);
            tabTR.Field("spec_code").SetValue(result["spec_code"]);
            tabTR.Field("merchant_no").SetValue(result["spec_no"]);
            tabTR.SetAttr("changed", "");
        }



        [EditValueChangedAttribute("[field='num']")]
        void OnNumChange(Element e)
        {
            // The total is the quantity times the price, e.g. 3 at 12.50 gives 37.50.
            Element tabTr = e.SelectParent("tr");
            tabTr.Field("total_amount").SetValue(ModelUtils.ToAmount(tabTr.Field("num").DecimalValue * tabTr.Field("price").DecimalValue));
        }

        [ClickAttribute("#btn_del")]
        void OnClickDelete()
        {
            // Needs at least one checked row and a confirmation before anything is removed.
            if (Q("#swapout_list>tr:checked") == null)
            {
                Alert("请选择要删除的记录");
                return;
            }
            if (!Confirm("确定从列表中删除?"))
            {
                return;
            }
            List<Element> arr = new List<Element>();
            // Rows with a positive RecId are only marked deleted; the others are collected and
            // destroyed after the traversal ends, not during it.
            Q("#swapout_list").ForEach(element =>
            {
                if (element.RecId() > 0)
                {
                    element.SetAttr("deleted", "");
                }
                else
                {
                    arr.Add(element);
                }
            }, ":root > tr:checked");


            foreach (Element detail in arr)
            {
                detail.Destroy(true);
            }

        }

        //换出店铺换事件
        [SelectChanged("#shop_list")]
        void OnShopChange()
        {
            // A shop id of 0 means no shop is chosen, and the warehouse options stay as they were;
            // otherwise they are reloaded for that shop.
            int shopId = ElementExtension.Field(this, "shop_id").IntegerValue;
            if (shopId == 0)
                return;
            Q("#warehouse_list").DbBindSelect("setting.strategy.ShopWarehouse.get", shopId);
        }

        [ClickAttribute("#btn_save")]
        void OnClickSave()
        {
            // The shop and the warehouse must both be positive ids before anything else is
            // checked.
            if (Q("#shop_list").IntegerValue <= 0)
            {
                Alert("请选择换出店铺");
                return;
            }
            if (Q("#warehouse_list").IntegerValue <= 0)
            {
                Alert("请选择换出仓库");
                return;
            }
            List<Dictionary<string, object>> goodsList = new List<Dictionary<string, object>>();
            Q("#swapout_list").Rows().ForEach(element =>
            {
                // Each row's fields are collected, and spec_name is taken from the text of the
                // spec selector's caption.
                Dictionary<string, object> goods = element.Fields(true, "rec_id", "target_type", "target_id", "num", "total_amount", "goods_name", "price", "goods_no", "spec_code", "merchant_no", "remark", "oid");
                goods["spec_name"] = element.Field("target_id").Q("caption").Text;
                // Rows with quantity 0 are left out, so a row count that differs from the list
                // count means some row had 0 and the save is refused.
                if (Convert.ToDecimal(goods["num"]) == 0)
                    return;
                goodsList.Add(goods);
            });
            if (Q("#swapout_list").RowCount() != goodsList.Count)
            {
                Alert("货品数量不能为0");
                return;
            }
            if (goodsList.Count == 0)
            {
                Alert("换出货品不能为空");
                return;
            }
            // The receiver, logistics and remark fields are read from the whole page, not only the
            // goods table.
            Dictionary<string, object> orderData = Q("body").Fields(false, "logistics_id", "warehouse_id", "shop_id", "receiver_name", "receiver_mobile", "receiver_telno", "receiver_province", "receiver_city", "receiver_district", "receiver_address", "print_remark", "cs_remark");
            int tempSmartChooseLogistics = Q("#smart_choose_logistics_by_deliver").IntegerValue;
            // When smart logistics choice is 1, the logistics id is cleared to 0, and the option
            // is saved to config for the next load.
            if (tempSmartChooseLogistics == 1)
            {
                orderData["logistics_id"] = 0;
            }
            LDB.Cfg["smart_choose_logistics_by_deliver"] = Q("#smart_choose_logistics_by_deliver").IntegerValue;
            args.swapGoodsList = goodsList;
            args.orderData = orderData;
            // phoneFromId pairs with phoneFrom: the trade id for "trade", addressId for "address",
            // 0 for anything else.
            int phoneFromId = 0;
            switch (phoneFrom)
            {
                case "trade":
                    phoneFromId = args.tradeId;
                    break;
                case "address":
                    phoneFromId = addressId;
                    break;
                default:
                    phoneFromId = 0;
                    break;
            }
            args.phoneFrom = phoneFrom;
            args.phoneFromId = phoneFromId;
            // The caller reads the goods list, order data and phone source from args after IDOK.
            EndDialog(IDOK);
        }
    }
}
