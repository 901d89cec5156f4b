/*
 * Edits one other-inbound settlement order. `args` is the settle id, with 0 meaning a new order. A
 * new order starts by picking a checked or used stock-in order, which fills the header and loads
 * its goods as rows. Price changes recompute the row total and the header `total_cost`; above 100
 * rows the header total is deferred and only flagged as changed. The post fee can be shared over
 * rows by amount or by quantity, with the rounding remainder put on the last row. Saving collects
 * the header and row fields and sends them with a submit flag, then closes with IDOK.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "finance/settle/other_in.html",
        Title = "其它入库业务结算", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_SYSMENU | Style.WS_THICKFRAME,
        Width = 540, Height = 320)]
    class OtherInSettleWindow : BaseWindow<int>
    {
        /// <summary>
        /// Id of the source stock-in order. 0 means none chosen, and SaveSettleOrder refuses to
        /// save.
        /// </summary>
        int otherInId;

        /// <summary>
        /// UID of the `.appl` element that last lost focus. The apply-to-all and apply-to-selected
        /// buttons copy its value.
        /// </summary>
        uint lastChangeUid;

        [Bind("#other_order_info")]
        Element otherSettleInfo;

        [Bind("#goods_list")]
        Element goodsList;

        protected override void OnLoad()
        {
            // Editing an existing order: loads the header, the source order id, the share flag and
            // the editable detail rows, and hides the reset button.
            if (args > 0)
            {
                otherSettleInfo.DbBind("finance.settle.OtherIn.get", args);
                otherInId = otherSettleInfo.GetData("other_id", 0);
                Q("#is_share_post_fee").SetValue(otherSettleInfo.GetData("is_share_post_fee", false));
                goodsList.DbBind("finance.settle.OtherIn.getDetailByEdit", args);
                Q("body").SetAttr("selected", string.Empty);
                Q("#btn_reset").SetStyleAttr("display", "none");
            }

            // The share buttons start disabled whenever the share-post-fee flag is off, for new
            // and existing orders alike.
            if (!this.Field("is_share_post_fee").BoolValue)
            {
                Q("#btn_share_type").SetState(ElementState.STATE_DISABLED, 0);
            }

            this.Maximize();
        }

        [Click("#btn_select")]
        void OnClickSelect()
        {
            // Only stock-in orders in CHECK or USED status are offered.
            var param = new StockOtherInSelectParams() 
            {
                Status = new int[] {
                    (int)StockOtherInSheetStatus.STOCKIN_OTHER_CHECK, 
                    (int)StockOtherInSheetStatus.STOCKIN_OTHER_USED
                }
            };

            if (this.DoModal<StockOtherInSelectWindow, StockOtherInSelectParams>(null, param) != IDOK)
            {
                return;
            }

            // The select dialog writes the chosen order into the same `param` object, so it is
            // read only after IDOK.
            var stockOtherInInfo = param.StockOtherInInfo;

            otherInId = stockOtherInInfo.OtherInOrderId;
            otherSettleInfo.SetData("other_id", otherInId);
            otherSettleInfo.Field("other_in_no").SetValue(stockOtherInInfo.OtherInOrderNo);
            otherSettleInfo.Field("warehouse_id").SetValue(stockOtherInInfo.WarehouseId);
            otherSettleInfo.Field("logistics_id").SetValue(stockOtherInInfo.LogisticsId);
            otherSettleInfo.Field("logistics_no_list").SetValue(stockOtherInInfo.LogisticsNo);
            otherSettleInfo.Field("remark").SetValue(stockOtherInInfo.Remark);
            // A newly chosen source order starts with a post fee of 0.
            otherSettleInfo.Field("post_fee").SetValue(0);

            goodsList.DbBind("finance.settle.OtherIn.getDetailBySettle", otherInId);

            // `true` recomputes every row's total_price from price × settle_num, because the
            // freshly bound rows have none yet.
            RefreshSettleOrder(true);
            Q("body").SetAttr("selected", string.Empty);
        }

        [Click("#btn_reset")]
        void OnclickReset()
        {
            otherSettleInfo.Field("other_in_no").SetValue(string.Empty);
            otherSettleInfo.Field("logistics_id").SetValue(string.Empty);
            otherSettleInfo.Field("logistics_no_list").SetValue(string.Empty);
            otherSettleInfo.Field("warehouse_id").SetValue(0);
            otherSettleInfo.Field("post_fee").SetValue(ModelUtils.ToAmount(0));
            otherSettleInfo.Field("remark").SetValue(string.Empty);

            // Clears the rows and sets `otherInId` back to 0, so saving is blocked until another
            // order is chosen.
            goodsList.ListViewClear();
            otherInId = 0;
            Q("body").RemoveAttr("selected");

        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            SaveSettleOrder(0);
        }

        [Click("#btn_submit")]
        void OnClickSubmit()
        {
            SaveSettleOrder(1);
        }

        /// <summary>
        /// `submit` is 1 from the submit button and 0 from save. Checks run in order: a source
        /// order is chosen, a zero total is confirmed, a zero post fee with a logistics company is
        /// confirmed, and no row has an empty price. At least one row must exist.
        /// </summary>
        void SaveSettleOrder(int submit)
        {
            if (otherInId == 0)
            {
                Alert("请选择其他入库业务单");
                return;
            }
            var settleOrderFields = otherSettleInfo.Fields(true, "other_id", "logistics_id", "logistics_no_list",
                "object_id", "total_cost", "warehouse_id", "post_fee", "remark");

            var totalCost = otherSettleInfo.Field("total_cost").DecimalValue;
            if (totalCost == 0 && !Confirm("货品总额为0,是否继续操作？"))
            {
                return;
            }

            // A logistics company with a post fee of 0 gets a confirmation, because no payable
            // bill is created for it.
            if (settleOrderFields.GetValue("logistics_id", 0).ToDecimal(0) != 0
                && settleOrderFields.GetValue("post_fee", 0).ToDecimal(0) == 0 && !Confirm("邮费为0，选择物流公司不会创建对应的应付账单,是否继续？"))
            {
                return;
            }

            // The share flag is read from its checkbox and added to the header fields.
            settleOrderFields["is_share_post_fee"] = Q("#is_share_post_fee").Value;
            var detailFields = new List<Dictionary<string, Object>>();
            foreach (var row in goodsList.Rows())
            {
                var rowFields = row.Fields(true, "spec_id", "defect",
                    "settle_num", "price", "stockin_price", "share_post_fee", "remark");
                // One empty price aborts the save and nothing is sent, including rows already
                // collected.
                if (rowFields["price"].ToString() == string.Empty)
                {
                    Alert("单价不允许为空");
                    return;
                }

                detailFields.Add(rowFields);
            }

            if (detailFields.Count == 0)
            {
                Alert("无结算货品");
                return;
            }
            // `args` travels as the order id, 0 for a new order. The dialog closes with IDOK right
            // after the call so the manager window reloads.
            DB.Call("finance.settle.OtherIn.save", args, settleOrderFields, detailFields, submit);
            EndDialog(IDOK);
        }

        /// <summary>
        /// 按照商品金额分摊邮费
        /// </summary>
        [Click("#btn_share_byamount")]
        void OnClickShareByAmount()
        {
            // Shares by each row's total_price against the header total_cost. A total of 0 or less
            // would divide by zero, so it is refused.
            var totalAmount = otherSettleInfo.Field("total_cost").DecimalValue;
            if (totalAmount <= 0)
            {
                Alert("总货款为0不可按金额分摊");
                return;
            }

            if (!Confirm("确定按金额分摊邮费吗?"))
            {
                return;
            }

            OnClickPostShare("total_price", totalAmount);
        }

        /// <summary>
        /// 按照商品数量分摊邮费
        /// </summary>
        [MouseClick("#btn_share_bynum")]
        private void OnClickShareByNum()
        {
            decimal totalNum = 0;
            // The quantity total is summed from the rows at click time, not read from the header.
            goodsList.Rows().ForEach(tr =>
            {
                totalNum += tr.Field("settle_num").DecimalValue;
            });

            if(totalNum <= 0)
            {
                Alert("总数量为0不可按金额分摊");
                return;
            }

            if (!Confirm("确定按数量分摊邮费吗?"))
            {
                return;
            }
            OnClickPostShare("settle_num", totalNum);
        }


        /// <summary>
        /// 邮费分摊逻辑
        /// </summary>
        /// <param name="field">分摊的金额字段</param>
        /// <param name="total">分摊字段总和</param>
        private void OnClickPostShare(string field, decimal total)
        {
            // Each row gets `post_fee × row value / total`, formatted by ModelUtils.ToAmount, and
            // the formatted share is subtracted from the remainder. For example, a fee of 10.00
            // over three rows of equal value: if ToAmount yields 3.33 for each, 0.01 is left over.
            var totalPostFee = otherSettleInfo.Field("post_fee").DecimalValue;
            decimal leftPostFee = totalPostFee;
            Element lastElement = null;
            foreach (var tr in goodsList.Rows())
            {
                var rowFieldValue = tr.Field(field).DecimalValue;
                var tempPostFee = ModelUtils.ToAmount((rowFieldValue * totalPostFee / total));
                var tempPostFeeShare = tempPostFee.ToDecimal(0);
                leftPostFee -= tempPostFeeShare;
                lastElement = tr;
                tr.Field("share_post_fee").SetValue(tempPostFeeShare);
            }
            // The leftover goes to the last row, so the shares add up to the post fee. In the
            // example the last row becomes 3.34.
            if ((lastElement != null) && (leftPostFee != 0))
            {
                lastElement.Field("share_post_fee").SetValue(ModelUtils.ToAmount(lastElement.Field("share_post_fee").DecimalValue + leftPostFee));
            }
        }

        [ButtonStateChanged("[field=is_share_post_fee]")]
        void OnShareOtherFeeChange(Element e)
        {
            // Turning the flag on only enables the share buttons. Existing shares are kept.
            if (e.BoolValue)
            {
                Q("#btn_share_type").SetState(0, ElementState.STATE_DISABLED);
            }
            else
            {
                Q("#btn_share_type").SetState(ElementState.STATE_DISABLED, 0);
                // Turning the flag off disables the buttons at once. Shares are zeroed only if the
                // user confirms; declining leaves them with the buttons disabled.
                if (!Confirm("确定清除所有的运费分摊吗？"))
                {
                    return;
                }
                goodsList.Rows().ForEach(tr =>
                {
                    tr.Field("share_post_fee").SetValue(0);
                });
            }
        }

        [EditValueChanged("[field=price]")]
        void OnChangePrice(Element e)
        {
            // The edited price field's parent is taken as its row, holding settle_num and
            // total_price.
            var row = e.Parent;
            var price = row.Field("price").DecimalValue;
            var settleNum = row.Field("settle_num").DecimalValue;
            row.Field("total_price").SetValue(ModelUtils.ToAmount(price * settleNum));
            // Updates the header total_cost, or defers it on large lists.
            TryRefresh(row);
        }

        /// <summary>
        /// 研究设置元素变化处理记录属性
        /// </summary>
        [LostFocus("#goods_list .appl")]
        void OnApplyElementLostFocus(Element e)
        {
            // Only one element carries the `appl` attribute: it is removed from the previous
            // element and set on this one.
            var lastChanged = Element.ElementByUID(Hwnd(), lastChangeUid);
            if (lastChanged != null)
            {
                lastChanged.RemoveAttr("appl");
            }
            lastChangeUid = e.UID;
            e.SetAttr("appl", string.Empty);
        }

        [Click("#btn_apply_to_all")]
        void OnClickApplyToAll()
        {
            var lastChanged = Element.ElementByUID(Hwnd(), lastChangeUid);
            if (lastChanged == null)
            {
                return;
            }
            // The `field` attribute names what to copy, and the value is parsed as a decimal with
            // 0 as fallback.
            var changeAttr = lastChanged.Attr("field").ToString();
            var val = lastChanged.Value.ToDecimal(0);
            goodsList.Rows().ForEach(element =>
            {
                RefreshRow(element, changeAttr, val);
            });
        }

        [MouseClick("#btn_apply_to_selected")]
        void OnClickApplyToSelected()
        {
            var lastChanged = Element.ElementByUID(Hwnd(), lastChangeUid);
            if (lastChanged == null)
            {
                return;
            }
            var changeAttr = lastChanged.Attr("field").ToString();
            var val = lastChanged.Value.ToDecimal(0);
            goodsList.SelectedRows().ForEach(element =>
            {
                RefreshRow(element, changeAttr, val);
            });
        }

        /// <summary>
        /// Only `price` is handled. It sets the value and reruns OnChangePrice so row and header
        /// totals follow. Any other field is ignored.
        /// </summary>
        void RefreshRow(Element tr, String changeAttr, decimal val)
        {
            switch (changeAttr)
            {
                case "price":
                    tr.Field(changeAttr).SetValue(val);
                    OnChangePrice(tr.Field(changeAttr));
                    break;
            }
        }

        void TryRefresh(Element tr)
        {
            // Up to 100 children the header total is recomputed on each change. Beyond that only
            // the `changed` attribute is set, and OnClickCalcData recomputes later.
            if (goodsList.ChildrenCount <= 100)
            {
                RefreshSettleOrder(false);
            }
            else
            {
                otherSettleInfo.SetAttr("changed", string.Empty);
            }
        }

        void RefreshSettleOrder(bool refreshAll)
        {
            decimal totalCost = 0;
            // Header rows are excluded by the selector. With `refreshAll` false the stored
            // total_price values are summed as they stand.
            ForEach(e =>
            {
                if (refreshAll)
                {
                    e.Field("total_price").Value = ModelUtils.ToAmount(e.Field("price").DecimalValue * e.Field("settle_num").DecimalValue);
                }
                totalCost += e.Field("total_price").DecimalValue;
            }, "#goods_list >tr:not(.header)");
            otherSettleInfo.Field("total_cost").SetValue(totalCost);
        }

        /// <summary>
        /// Fires for `[dyn_calc]` elements only while the header carries `changed`. It recomputes
        /// the total and removes the flag, so it runs once per deferred batch.
        /// </summary>
        [Event("#other_order_info[changed] [dyn_calc]")]
        void OnClickCalcData()
        {
            RefreshSettleOrder(false);
            otherSettleInfo.RemoveAttr("changed");
        }

        [MouseClick("#opt_provider,#opt_last_price,#opt_last_second_price,#opt_low_price,#opt_planned_cost,#opt_avg_cost")]
        void OnClickPrice(Element e)
        {
            List<int> specIds = new List<int>();
            // The first child of the object_id field carries the object_src_id sent to the price
            // lookup.
            var goodsInfo = Q("[field=object_id]").Child(0);
            int objSrcId = goodsInfo.GetData("object_src_id", 0);
            int warehouseId = Q("[field=warehouse_id]").Value.ToInteger();
            // First pass collects the spec ids of rows that are not deleted or header rows,
            // skipping rows inside a tfoot.
            Q("#goods_list").ForEach(element =>
            {
                if (element.Parent.Test("tfoot"))
                {
                    return;
                }

                specIds.Add(element.GetData("spec_id",0));
            }, "tr:not([deleted]):not(.header):not(.tfoot)");

            if (specIds.Count <= 0)
            {
                return;
            }

            var id = e.Attr("id");
            int priceType = 0;
            // Maps the clicked option to a price type from 1 to 6. An unknown id falls back to 1.
            switch (id)
            {
                case "opt_provider":priceType = 1;
                    break;
                case "opt_last_price":priceType = 2;
                    break;
                case "opt_last_second_price":priceType = 3;
                    break;
                case "opt_low_price":priceType = 4;
                    break;
                case "opt_planned_cost":priceType = 5;
                    break;
                case "opt_avg_cost":priceType = 6;
                    break;
                default:
                    priceType = 1;
                    break;
            }

            // Returns one row whose keys are spec ids as strings, each mapped to a price.
            var priceMap = DB.Row("finance.settle.OtherIn.getPriceBySpec", specIds, priceType,objSrcId, warehouseId);
            int count = 0;
            Q("#goods_list").ForEach(element =>
            {
                // Stops once as many rows have been priced as spec ids were collected in the first
                // pass.
                if (count == specIds.Count)
                {
                    return;
                }

                var price = ModelUtils.ToAmount(priceMap[element.GetData("spec_id", 0).ToString()]);
                element.Field("price").SetValue(price);
                var settleNum = element.Field("settle_num").DecimalValue;
                // Total price is recomputed from the formatted price, then TryRefresh updates the
                // header total, or defers it on large lists.
                element.Field("total_price").SetValue(ModelUtils.ToAmount(price.ToDecimal(0) * settleNum));

                TryRefresh(element);
                count++;
            }, "tr:not([deleted]):not(.header)");
        }
    }
}
