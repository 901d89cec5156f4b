/*
 * Two dialogs mark goods as leftover stock and send them to stored database calls. The smaller
 * dialog applies one fixed price or one discount, together with a leftover type and a remark, to
 * every item or spec id in its parameters. The larger dialog loads one row per spec id, so each
 * row has its own price, and it can also save merchant company details and a default postage in
 * the same call. Both scan the returned rows for a non-empty error field. If any rows failed they
 * show them in an error list window and keep the dialog open; otherwise they close with result 1.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// Single-form dialog: one price or discount and one leftover type are sent for every id in the
    /// parameters.
    /// </summary>
    [WindowAttribute(View = "fenxiao/provider/leftOverGoods/fenxiao_set_left_over_goods.html",
          Title = "尾货设置",
          Style = Style.WS_CAPTION | Style.WS_DLGFRAME,
          Width = 650, Height = 450)]
    public class LeftOverGoodsSetWindow : BaseWindow<FxSetLeftOverGoodsParams>
    {
        /// <summary>
        /// Optional sign, digits, then at most four decimal places. It is tested against the
        /// converted decimal's text, so 12.5 passes and 12.34567 fails.
        /// </summary>
        public static string RGX_4_DECIMAL = @"^(\-|\+)?\d+(\.\d{0,4})?$";
        /// <summary>
        /// The lookahead needs at least one digit from 1 to 9, so 0 and 0.0000 are rejected. The
        /// rest allows 0 followed by one to four decimals, or 1 with only zero decimals. So 0.85
        /// and 1.00 pass, while 1.5 and 0.12345 fail.
        /// </summary>
        public static string RGX_LIMIT_4_DECIMAL = @"^(?=.*[1-9])(0(\.[0-9]{1,4})?|1(\.[0]{1,4})?)$";
        /// <summary>
        /// Set to the failure list window opened when some rows fail.
        /// </summary>
        ErrorListWindow errorWin;
        protected override void OnLoad()
        {
        }

        [Click("#btn_save")]
        void OnClickBtnSave()
        {
            // Form-level validation runs first; the specific checks below run only once it passes.
            if (!Validate()) return;

            //尾货价格获取校验
            int leftOverPriceType = Q("widget[name=left_over_price_type]:checked").AttrInt("value");
            // All three start at zero so the payload always carries every key; the branch not
            // taken leaves its values at 0.
            decimal tagPrice = 0;
            int discountType = 0;
            decimal discount = 0;
            // A checked price type value of 1 means a fixed leftover price; any other value takes
            // the discount branch.
            if (leftOverPriceType == 1)
            { 
                System.Object priceObj = Q("#fx_left_over_goods_price").GetValue();
                // An empty field stops the save with a prompt before any conversion.
                if (string.IsNullOrEmpty(priceObj.ToString()))
                {
                    Alert("请填写尾货价");
                    return;
                }
                tagPrice = priceObj.ToDecimal();

                // The pattern is matched against the string form of the converted decimal, not the
                // raw input text.
                if (!Regex.IsMatch(tagPrice.ToString(), RGX_4_DECIMAL))
                {
                    Alert("请填写尾货价(小数点后保留4位)");
                    return;
                }
            }
            else
            {
                discountType = Q("#fx_left_over_goods_discount_type").GetValue().ToInteger();
                System.Object discountObj = Q("#fx_left_over_goods_discount").GetValue();
                if (string.IsNullOrEmpty(discountObj.ToString()))
                {
                    Alert("请填写折扣");
                    return;
                }
                discount = discountObj.ToDecimal();
                // The discount must be above 0 and at most 1, with up to four decimals, as
                // RGX_LIMIT_4_DECIMAL defines.
                if (!Regex.IsMatch(discount.ToString(), RGX_LIMIT_4_DECIMAL))
                {
                    Alert("请正确填写折扣率(0~1之间的小数，小数点后保留4位)");
                    return;
                }
            }
            
            //尾货类型
            int tagType = Q("[field=fx_left_over_goods_type]").GetValue().ToInteger();
            // A type of 0 means nothing was selected.
            if (tagType == 0)
            {
                Alert("请选择尾货类型");
                return;
            }

            //尾货情况
            string remark = Q("[field=fx_left_over_goods_remark]").GetValue().ToString();

            // One shared settings map, applied to every id in the list.
            Dictionary<string, object> item = new Dictionary<string, object>();
            item["remark"] = remark;
            item["tag_type"] = tagType;
            item["left_over_price_type"] = leftOverPriceType;
            item["fx_left_over_price"] = tagPrice;
            item["fx_left_over_goods_discount_type"] = discountType;
            item["fx_left_over_goods_discount"] = discount;
            IList ret = new List<object>();
            // TransformFx selects the spec-id call; otherwise the item ids go to the other call
            // together with the goods type.
            if (args.TransformFx)
            {
                ret = DB.Call("fenxiao.leftOverGoods.FxLeftOverGoods.setSysLeftOverGoods", args.SpecIdList, item) as IList;
            }
            else
            {
                ret = DB.Call("fenxiao.leftOverGoods.FxLeftOverGoods.setLeftOverGoods", args.ItemidList, item, args.GoodsType) as IList;
            }
            IList failList = new List<object>();
            // Each returned row whose error field is non-empty counts as a failure; a missing
            // error key is read as empty.
            foreach (Row row in ret)
            {
                if (!string.IsNullOrEmpty(row.GetValue<string, object>("error", string.Empty).ToString()))
                {
                    failList.Add(row);
                }
            }
            if (failList.Count > 0)
            {
                // Rows without an error count as successes: 10 returned rows with 3 errors give 7
                // succeeded and 3 failed.
                int successNum = ret.Count - failList.Count;
                var span = "已成功设置尾货商品" + successNum + "个，设置失败" + failList.Count + "个,具体失败原如下：";
                // The dialog stays open while failures are shown, so the user can correct and save
                // again; EndDialog is reached only when no row failed.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "失败列表",
                    Key = "order_id",
                    Span = span,
                    Head = new TupleList
                    {
                        {"order_no", "商家编码" },
                        {"error", "错误原因"}
                    },
                    Rows = failList
                });
            }
            else
            {
                Alert("设置成功");
                // Result 1 tells the caller the settings were saved.
                EndDialog(1);
            }
        }
    }
    /// <summary>
    /// Per-spec variant: each row gets its own leftover price, and company info plus default
    /// postage may be saved in the same call.
    /// </summary>
    [WindowAttribute(View = "fenxiao/provider/leftOverGoods/fenxiao_set_fxinfo_left_over_goods.html",
          Title = "尾货设置",
          Style = Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_THICKFRAME,
          Width = 1200, Height = 950)]
    public class FxInfoAndLeftOverGoodsSetWindow : BaseWindow<FxSetLeftOverGoodsParams>
    {
        /// <summary>
        /// The integer part is 0, or one to five digits without a leading zero, followed by up to
        /// two decimals. So 99999.99 and 12.5 pass, while 100000, 12.345 and negatives fail.
        /// </summary>
        public static string RGX_5_DECIMAL = @"^(?:[1-9]\d{0,4}|0)(\.\d{1,2})?$";
        ErrorListWindow errorWin;
        /// <summary>
        /// True when a logistics fee already exists. In that case the postage input is hidden, and
        /// no fee other than 0 is validated or sent.
        /// </summary>
        bool hasSetLogisticsFee = false;
        /// <summary>
        /// Starts true and is cleared on load when merchant info already exists, so save then sends
        /// no company data.
        /// </summary>
        bool isSaveComplayInfo = true;
        /// <summary>
        /// Set once the nick name field reports an edit; from then on, company name edits no longer
        /// overwrite it.
        /// </summary>
        bool hasChangeNickName = false;

        protected override void OnLoad()
        {
            // A non-empty nick number after loading means the merchant profile already exists, so
            // the company section is filled read-only and hidden.
            FxUtils.loadNickNo();
            if (FxUtils.nickNo.Length > 0)
            {
                Row row = DB.Row("fenxiao.account.Account.getMerchantInfo");
                Q("#fx_complay_info").Bind(row);
                Q("#fx_complay_info").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
                isSaveComplayInfo = false;
                Q("#fx_complay_info").SetStyleAttr("display", "none");
                Q("#base_info").SetStyleAttr("display", "none");
            }
            List<int> specIdList = this.args.SpecIdList;
            // One row per spec id passed in the parameters.
            Q("#left_over_goods_list").DbBind("goods.GoodsSpec.queryLeftOverGoodsInfoBySpecIdList", specIdList);
            IEnumerable<Element> listElements = Q("#left_over_goods_list").Rows();
            // Each row's leftover price is prefilled from its retail price; a zero retail price
            // turns the row red to flag it.
            listElements.ForEach(e =>
            {
                decimal recommendCostPrice = e.Field("retail_price").DecimalValue;
                e.Field("leftover_stock_price").SetValue(recommendCostPrice);
                if (recommendCostPrice.CompareTo(0) == 0)
                {
                    e.SetStyleAttr("color", "red");
                }
            });
            // Preselects a leftover type, which the user can still change before saving.
            Q("#fx_left_over_goods_type").SetValue(7);
            // If a logistics fee is already configured, the postage input is hidden and skipped on
            // save.
            bool isExistFxFee = DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.isExitFenxiaologisticsFee").ToBool();
            if (isExistFxFee)
            {
                hasSetLogisticsFee = true;
                Q("#default_logistics_postage").SetStyleAttr("display", "none");
            }
        }

        [EditValueChanged("[field=company_name]")]
        void OnCompanyNameChange()
        {
            // Once the nick name has been edited, company name changes stop being copied into it.
            if (hasChangeNickName)
            {
                return;
            }
            string companyName = Q("[field=company_name]").GetValue().ToString();
            Q("[field=nick_name]").SetValue(companyName);
        }

        [EditValueChanged("[field=nick_name]")]
        void OnNickNameChange()
        {
            hasChangeNickName = true;
        }

        [EditValueChanged("[field=leftover_stock_price]")]
        void OnPriceChanged(Element e)
        {
            // Input that doesn't convert becomes 0, so it is flagged red as well.
            decimal retailPrice = e.GetValue().ToDecimal(0);
            // Two levels up from the price input is the element whose colour marks the row.
            Element parant = e.Parent.Parent;
            if (retailPrice.CompareTo(0) <= 0)
            {
                parant.SetStyleAttr("color", "red");
            }
            else
            {
                parant.SetStyleAttr("color", "black");
            }
        }

        [Click("#btn_apply_all")]
        void OnClickBtnApplyAll()
        {
            // The source price comes from the checked data row.
            var currentLeftOverGoodsTrElement = Q("#left_over_goods_list > tr:not(.header):checked");
            if (currentLeftOverGoodsTrElement == null)
            {
                Alert("请选择货品");
                return;
            }
            // The price is read as entered; a null value means that row has none.
            object price = currentLeftOverGoodsTrElement.Field("leftover_stock_price").GetValue();
            if (price == null)
            {
                Alert("选择货品未设置尾货价格");
                return;
            }
            // Copies the price to every data row that is not deleted, a header or a footer; text
            // that doesn't convert becomes 0.
            Q("#left_over_goods_list").ForEach(element => {
                element.Field("leftover_stock_price").SetValue(price.ToDecimal(0));
            }, "tr:not([deleted]):not(.header):not(.tfoot)");
        }

        [Click("#btn_set")]
        void OnClickBtnSet()
        {
            Element ownerListElement = Q("#left_over_goods_list");
            // A count of 1 or less means only the header row is present, so there are no goods.
            if (ownerListElement.ChildrenCount <= 1)
            {
                Alert("请选择货品");
                return;
            }
            if (!Validate())
            {
                return;
            }
            Dictionary<string, object> complayInfoData = null;
            if (isSaveComplayInfo)
            {
                // Only fields without not_update or not_insert markers are collected; the map
                // stays null when company info is not saved.
                complayInfoData = Q("#fx_complay_info").Inputs("[field]:not([not_update]):not([not_insert])");
            }
            List<Dictionary<string, object>> detailList = new List<Dictionary<string, object>>();
            IEnumerable<Element> listElements = Q("#left_over_goods_list").Rows();
            // Each row contributes only its spec id and its leftover price.
            listElements.ForEach(e =>
            {
                Dictionary<string, object> item = e.Fields(true, "spec_id", "leftover_stock_price");
                detailList.Add(item);
            });
            int leftOverGoodsType = Q("#fx_left_over_goods_type").GetValue().ToInteger();
            if (leftOverGoodsType == 0)
            {
                Alert("请选择尾货类型");
                return;
            }
            //尾货情况
            string remark = Q("#fx_left_over_goods_remark").GetValue().ToString();
            // A remark over 25 characters is rejected before any database call.
            if (remark.Length > 25)
            {
                Alert("尾货情况长度不能超过25");
                return;
            }

            decimal logisticsFee = 0;
            // Postage is required and checked only when no fee was configured; otherwise
            // logisticsFee stays 0.
            if (!hasSetLogisticsFee)
            {
                var transFeeObj = Q("[field=default_logistics_postage]").GetValue();
                if (transFeeObj == null || string.IsNullOrEmpty(transFeeObj.ToString()))
                {
                    Alert("请填写尾货分销订单邮费金额（0~99999之间）");
                    return;
                }
                // Re-reads the field and converts it with default 0 so the pattern sees a decimal:
                // 15 passes, 100000 fails.
                logisticsFee = Q("[field=default_logistics_postage]").GetValue().ToDecimal(0);
                if (!Regex.IsMatch(logisticsFee.ToString(), RGX_5_DECIMAL))
                {
                    Alert("尾货分销订单邮费金额需要在0~99999之间");
                    return;
                }
            }

            Dictionary<string, object> item = new Dictionary<string, object>();
            item["tag_type"] = leftOverGoodsType;
            item["remark"] = remark;
            // One call carries the company flag and data, the per-row prices, the shared type and
            // remark, and the postage settings.
            IList ret = DB.Call("fenxiao.leftOverGoods.FxLeftOverGoods.setSysLeftOverGoodsWithPrice", isSaveComplayInfo, complayInfoData, detailList, item, hasSetLogisticsFee, logisticsFee) as IList;
            IList failList = new List<object>();
            foreach (Row row in ret)
            {
                if (!string.IsNullOrEmpty(row.GetValue<string, object>("error", string.Empty).ToString()))
                {
                    failList.Add(row);
                }
            }
            // Unlike the single-form dialog, this failure list has no summary of success and
            // failure counts.
            if (failList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "失败列表",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        {"order_no", "商家编码" },
                        {"error", "错误原因"}
                    },
                    Rows = failList
                });
            }
            else
            {
                Alert("设置成功");
                // Closes with result 1 only when no row returned an error.
                EndDialog(1);
            }
        }
    }
}
