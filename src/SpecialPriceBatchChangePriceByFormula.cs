/*
 * A dialog for a batch price formula that checks three numeric fields and two checkboxes and
 * writes the results into the caller's FenxiaoPriceFormula args before ending with 1. A blank add
 * price becomes 0 and a blank discount becomes 1.
 */
using System.Collections.Generic;
using LorreZo.Model;
using CommonUtil;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "fenxiao/provider/goods/special_price_batch_chg_price.html", Title = "批量调整价格", Width = 800, Height = 270)]
    public class SpecialPriceBatchChangePriceByFormula : BaseWindow<FenxiaoPriceFormula>
    {
        public SpecialPriceBatchChangePriceByFormula()
        { }

        protected override void OnLoad()
        {
        }

        [Click("#btn_save")]
        void btnSave()
        {
            Dictionary<string, object> formData = Q("#price_setting").Inputs("[field]:not([not_update]):not([not_insert])");
            string addPrice = formData["add_price"].ToString();
            if (string.IsNullOrEmpty(addPrice))//未填写的时候
            {
                formData["add_price"] = 0;
            }
            else
            {
                //正则表达式匹配
                if (!System.Text.RegularExpressions.Regex.IsMatch(addPrice, @"^(\-|\+)?\d+(\.\d{0,2})?$"))
                {
                    Alert("请正确填写固定加价(小数点后保留两位)");
                    return;
                }
            }
            // Parsing the original string with default 0 makes a blank add price come out as 0.
            args.AddPrice = addPrice.ToDecimal(0);

            string basePriceDis = formData["base_price_dis"].ToString();
            if (string.IsNullOrEmpty(basePriceDis))//未填写的时候
            {
                formData["base_price_dis"] = 1;
            }
            else
            {
                // At least one non-zero digit is required, with 0 or 1 plus up to two decimals, or
                // 2 with zero decimals: "0.85", "1.5" and "2.00" pass, while "0", "0.00" and "2.5"
                // fail.
                if (!System.Text.RegularExpressions.Regex.IsMatch(basePriceDis, "^(?=.*[1-9])([01](\\.[0-9]{1,2})?|2(\\.[0]{1,2})?)$"))
                {
                    Alert("请正确填写基础价折扣(0~2之间的小数，小数点后保留两位)");
                    return;
                }
            }

            // A blank discount parses to the default 1, which leaves the base price unchanged.
            args.BasePriceDis = basePriceDis.ToDecimal(1);

            string fixedPricePct = formData["fixed_price_pct"].ToString();
            if (string.IsNullOrEmpty(fixedPricePct))//未填写的时候
            {
                formData["fixed_price_pct"] = 1;
            }
            else
            {
                // The fixed price discount follows the same 0 to 2 rule as the base discount.
                if (!System.Text.RegularExpressions.Regex.IsMatch(fixedPricePct, "^(?=.*[1-9])([01](\\.[0-9]{1,2})?|2(\\.[0]{1,2})?)$"))
                {
                    Alert("请正确填写固定价折扣(0~2之间的小数，小数点后保留两位)");
                    return;
                }
            }
            args.FixedPriceDis = fixedPricePct.ToDecimal(1);

            // At least one of the two price kinds must be ticked, otherwise args keeps its
            // previous flags and the dialog stays open.
            if (!formData["is_base_price"].ToBool() && !formData["is_fixed_price"].ToBool())
            {
                Alert("基础价或固定价至少选择一个");
                return;
            }
            args.IsBasePrice = formData["is_base_price"].ToBool();
            args.IsFixedPrice = formData["is_fixed_price"].ToBool();
            EndDialog(1);
        }
    }
}
