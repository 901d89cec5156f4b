/*
 * Provides a dialog that edits a list of platform goods price rules, each holding a goods id, a
 * relation type and a price. On load it shows the rules passed in as cloned template rows, or one
 * blank row when there are none. Save checks every row, replaces the rule list and the execute
 * type in args, and closes with result 1. currentCount follows every row added or deleted, so
 * adding stops at maxCount, which is read from config.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using System.Text.RegularExpressions;

using LorreZo.Model;

using Htmlayout;

namespace LorreZo.Control
{
    public class GiftApiGoodsSpecParams
    {
        /// <summary>
        /// Round-trips through the #api_goods_id_price_exe_type control: it is shown on load and
        /// read back on save.
        /// </summary>
        public int ExecuteType;
        public List<ApiGoodsSpecPriceRule> ApiGoodsSpecPriceRuleList;
    }

    /// <summary>
    /// One row of the dialog; Value is kept only after it passes the price pattern in
    /// OnClickBtnSave.
    /// </summary>
    public class ApiGoodsSpecPriceRule
    {
        public string ApiGoodsId;
        public string RelationType;
        public decimal Value;
    }

    [Window(View = "setting/strategy/gift_rule_api_goodsspec_price_edit.html", Title = "平台货品价格设置", Style = Style.WS_CHILD | Style.WS_VISIBLE, Width = 500, Height = 470)]
    public class giftApiGoodsSpecRuleEdit : BaseWindow<GiftApiGoodsSpecParams>
    {
        /// <summary>
        /// Raised by every add or append and lowered by every delete, so it must match the rows on
        /// screen for the cap to hold.
        /// </summary>
        int currentCount = 0;
        int maxCount = 50;

        protected override void OnLoad()
        {
            // Defaults to 50 when the config key is absent.
            maxCount = DB.Cfg.Get("gift_api_goodsspec_price_max_count", 50);
            if (null != args.ApiGoodsSpecPriceRuleList && 0 < args.ApiGoodsSpecPriceRuleList.Count)
            {
                OnAppendPriceList(args.ApiGoodsSpecPriceRuleList);
            }
            else
            {
                // With no rules passed in, one blank row is added; currentCount is still 0 here,
                // so the cap cannot block it.
                OnClickBtnNew();
            }

            Q("#api_goods_id_price_exe_type").SetValue(args.ExecuteType);
        }

        [Click("#btn_save")]
        void OnClickBtnSave()
        {
            // Any edit flagged invalid by the view blocks saving before any row is read.
            var invalid = A(".rule_item edit[invalid]");
            if (0 < invalid.Count)
            {
                 Alert("数据不合法，请检查！", false, "云仓ERP旗舰版");
                return;
            }

            // 只能输入数字，整数位8位 小数位 4位
            string priceMatchStr = "^(0(?:\\.\\d{1,4})?|[1-9]\\d{0,7}(\\.\\d{1,4})?)$";

            // 搜集数据
            var list = A("#api_goodsspec_price_list > .content-rule");
            // Rules are gathered into a new list, and args is touched only after every row passes,
            // so an abort leaves the caller's list unchanged.
            List<ApiGoodsSpecPriceRule> updatedRules = new List<ApiGoodsSpecPriceRule>();
            foreach(var one in list)
            {
                var priceRule = new ApiGoodsSpecPriceRule();
                // 获取值
                string apiGoodsId = one.Field("api_goods_id").Value.ToString();

                // The first failing row aborts the whole save with an alert.
                if (string.IsNullOrEmpty(apiGoodsId))
                {
                     Alert("平台货品ID不能为空", false, "云仓ERP旗舰版");
                    return;
                }

                if (512 < apiGoodsId.Length)
                {
                     Alert("平台货品ID长度不能超过512", false, "云仓ERP旗舰版");
                    return;
                }

                // The empty check runs on the raw text, because ToDecimal(0) would turn empty
                // input into a valid 0.
                if (string.IsNullOrEmpty(one.Field("value").Value.ToString()))
                {
                     Alert("价格不能为空", false, "云仓ERP旗舰版");
                    return;
                }

                // The pattern allows 0 with up to 4 decimals, or up to 8 integer digits without a
                // leading zero plus up to 4 decimals. For example, 12.5 passes, while 0.12345 and
                // 123456789 fail, and a negative value fails because the pattern has no sign.
                Regex reg = new Regex(priceMatchStr);
                decimal value = one.Field("value").Value.ToDecimal(0);
                if (!reg.IsMatch(value.ToString()))
                {
                     Alert("价格必须在0~99999999范围内", false, "云仓ERP旗舰版");
                    return;
                }

                string relationType = one.Field("relation_type").Value.ToString();

                // 设置规则参数
                priceRule.ApiGoodsId = apiGoodsId;
                priceRule.RelationType = relationType;
                priceRule.Value = value;

                updatedRules.Add(priceRule);
            }

            args.ApiGoodsSpecPriceRuleList = updatedRules;
            args.ExecuteType = Q("#api_goods_id_price_exe_type").GetValue().ToInteger();

            // 关闭弹出
            EndDialog(1);
        }

        [Click("#btn_add")]
        void OnClickBtnNew()
        {
            if(currentCount >= maxCount )
            {
                Alert("目前最多设置" + maxCount + "条价格条件", false, "云仓ERP旗舰版");
                return;
            }

            //添加content_rule，每次用一个副本作为模板。
            var newEle = Q("#content_rule_template>div").Clone();
            // Cloning leaves the template in place for the next add.
            Q("#api_goodsspec_price_list").Append(newEle);
            currentCount++;
        }

        void OnAppendPriceList(List<ApiGoodsSpecPriceRule> priceList)
        {
            foreach (var one in priceList)
            {
                //添加content_rule，每次用一个副本作为模板。
                var newEle = Q("#content_rule_template>div").Clone();
                Q("#api_goodsspec_price_list").Append(newEle);
                // Fields are filled after Append, so each value lands in the row already in the
                // list.
                newEle.Field("api_goods_id").SetValue(one.ApiGoodsId); ;
                newEle.Field("relation_type").SetValue(one.RelationType); ;
                newEle.Field("value").SetValue(one.Value);

                currentCount++;
            }
        }

        [Click(".delete")]
        void OnClickBtnDel(Htmlayout.Element e)
        {
            // Removes the whole rule row around the clicked delete button and frees one slot under
            // maxCount.
            var delEle = e.SelectParent(".content-rule");
            delEle.Destroy();
            currentCount--;
        }
    }
}
