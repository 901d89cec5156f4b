/*
 * Test-runs the gift rules of a chosen rule set against a made-up order. The user picks shop,
 * warehouse, times, remarks and a list of goods or suites, and AddGift turns each pick into rows
 * cloned from a template, merging repeated picks into quantities. OnClickTrial checks the inputs,
 * binds the result list from the server trial, and stores the rule set, order header and goods
 * rows in LDB.Cfg as JSON. OnClickUseLastInfo later decodes that JSON to rebuild the form. Editing
 * a row's quantity or shared amount recomputes its unit price, and each result row can open the
 * gift rule editor.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using LorreZo.Model;
using LorreZo.Service;

using Htmlayout;
using LorreZo.Control;
using CommonUtil;

namespace LorreZo.Control
{
    [WindowAttribute(View = "setting/strategy/trial_all_gift_rule.html",
        Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Title = "全部赠品试算", Width = 1024, Height = 768, ExStyle = ExStyle.WS_EX_TOPMOST)]
    class TrialAllGiftRuleWindow : BaseWindow<object>
    {
        public TrialAllGiftRuleWindow()
        {

        }

        protected override void OnLoad()
        {

            // Order time defaults to midnight today and payment time to one second later; each
            // value is also stored as defval.
            string temp_start_time = Session.Now.ToString("yyyy-MM-dd 00:00:00");
            string temp_end_time = Session.Now.ToString("yyyy-MM-dd 00:00:01");

            Q("#trade_time").SetValue(temp_start_time).SetAttr("defval", temp_start_time);
            Q("#pay_time").SetValue(temp_end_time).SetAttr("defval", temp_end_time);

        }

        [Click("#btn_new")]
        [MouseClick("#btn_new_spec")]
        void OnNewGiftSpec(Htmlayout.Element e)
        {
            OmsGoodsSpecSelectParams spec_param = new OmsGoodsSpecSelectParams() { Multiple = true, WithNumber = true, queryMyWhStockSpec = true };
            if (DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, spec_param) == IDOK)
            {
                // SpecIds and Numbers are read by the same index, so the dialog must return them
                // in step.
                for (var i = 0; i < spec_param.SpecIds.Count; i++)
                {
                    this.AddGift(Q("#gift_list"), spec_param.SpecIds[i], spec_param.Numbers[i], false);
                }
            }
        }

        [MouseClick("#btn_new_suite")]
        void OnNewGiftSuite(Htmlayout.Element e)
        {
            GoodsSuiteSelectParams suite_param = new GoodsSuiteSelectParams() { Multiple = true, ShowSelectedSuite = true, WithNumber = true };
            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, suite_param) == IDOK)
            {
                for (var i = 0; i < suite_param.SuiteInfoList.Count; i++)
                {
                    // A suite is passed to AddGift by its SuiteId with isSuite true.
                    this.AddGift(Q("#gift_list"), suite_param.SuiteInfoList[i].SuiteId, suite_param.Numbers[i], true);
                }
            }
        }

        /// <summary>
        /// For a spec, a picked quantity merges into an existing standalone row: a row holding 2
        /// that gets 3 more shows 5. For a suite, each component row is matched by spec, suite and
        /// is_suite 1. The same spec from another suite, or bought alone, therefore stays on its
        /// own row.
        /// </summary>
        void AddGift(Htmlayout.Element el, int specId, decimal selNum, bool isSuite)
        {
            if (!isSuite)
            {
                var gift_tr = el.Q(string.Format("tr[data-spec_id={0}][data-is_suite={1}]", specId, 0));
                if (gift_tr != null)
                {
                    var cur_num = gift_tr.Field("num").Field("num").DecimalValue;
                    gift_tr.Field("num").Field("num").SetValue(cur_num + selNum);
                    return;
                }
                // New rows start with zero price and zero shared amount, and show the "no" label
                // for is_suite.
                var row = DB.Row("setting.strategy.GiftRule.getSpec", specId);

                var r = Q("#gift_template > tr").Clone().AppendTo(el);
                r.SetData("spec_id", specId);
                r.SetData("is_suite", 0);
                r.Field("spec_no").SetValue(row["spec_no"]);
                r.Field("goods_no").SetValue(row["goods_no"]);
                r.Field("goods_name").SetValue(row["goods_name"]);
                r.Field("spec_name").SetValue(row["spec_name"]);
                r.Field("spec_code").SetValue(row["spec_code"]);
                r.Field("share_price").SetValue(0);
                r.Field("num").Field("num").SetValue(selNum);
                r.Field("share_amount").Field("share_amount").SetValue(0);
                r.Field("is_suite").SetValue("否");
                return;
            }
            else
            {
                // Each component's quantity is scaled by the suite count: a component with num 2
                // in a suite picked 3 times adds 6.
                var rows = DB.Rows("goods.Suite.getDetailAdapterWithSpecNo", specId);
                decimal temp_num = selNum;
                foreach (Row row in rows)
                {
                    object specId_r = row["spec_id"];
                    var gift_tr = el.Q(string.Format("tr[data-spec_id={0}][data-suite_id={1}][data-is_suite={2}]", specId_r, specId, 1));
                    if (gift_tr != null)
                    {
                        var cur_num = gift_tr.Field("num").Field("num").DecimalValue;
                        gift_tr.Field("num").Field("num").SetValue(cur_num + row["num"].ToInteger() * selNum);

                        // The row's suite_num data grows by the picked count, and the shown
                        // suite_num is refreshed from it.
                        gift_tr.SetData("suite_num", gift_tr.GetData("suite_num", 0).ToInteger() + selNum);
                        temp_num = gift_tr.GetData("suite_num", 0);
                        gift_tr.Field("suite_num").SetValue(temp_num);
                        continue;
                    }

                    var r = Q("#gift_template > tr").Clone().AppendTo(el);
                    r.SetData("suite_id", specId);
                    r.SetData("suite_num", selNum);
                    r.SetData("spec_id", row["spec_id"]);
                    r.SetData("is_suite", 1);
                    r.Field("spec_no").SetValue(row["spec_no"]);
                    r.Field("goods_no").SetValue(row["goods_no"]);
                    r.Field("goods_name").SetValue(row["goods_name"]);
                    r.Field("spec_name").SetValue(row["spec_name"]);
                    r.Field("spec_code").SetValue(row["spec_code"]);
                    r.Field("share_price").SetValue(0);
                    r.Field("num").Field("num").SetValue(row["num"].ToInteger() * selNum);
                    r.Field("suite_num").SetValue(temp_num);
                    r.Field("share_amount").Field("share_amount").SetValue(0);
                    r.Field("is_suite").SetValue("是");
                }
            }
        }

        [Htmlayout.Click("#btn_delete")]
        [Htmlayout.DblClickTR("#gift_list")]
        void OnClickDelete()
        {
            // Only the first checked row is tested, to detect an empty selection; all checked rows
            // are then destroyed.
            Htmlayout.Element r = Q("#gift_list > tr:checked");
            if (r == null)
            {
                Alert("请选择要删除的记录", false);
                return;
            }

            Q("#gift_list").A(":root > tr:checked").ForEach((Htmlayout.Element e) =>
            {
                e.Destroy(true, true);
            });

        }

        [Htmlayout.EditValueChanged("#num_temp")]
        void OnNumChange(Htmlayout.Element e)
        {
            // Unit price is the shared amount divided by the quantity, rounded to four places: 10
            // over 3 gives 3.3333. A zero quantity shows 0 instead, since decimal division by zero
            // throws.
            decimal num = e.Field("num").GetValue().ToDecimal();
            // The edited control sits two levels below its row, so the grandparent holds the other
            // fields.
            Htmlayout.Element res = e.Parent.Parent;
            if (res == null) return;
            decimal share_amount = res.Field("share_amount").Field("share_amount").GetValue().ToDecimal();
            res.Field("share_price").SetValue(
                num == 0 ? 0 : Math.Round(share_amount / num, 4));
        }

        [Htmlayout.EditValueChanged("#share_amount_temp")]
        void OnShareAmountChange(Htmlayout.Element e)
        {
            // Same price rule as OnNumChange, with the amount taken from the edited field and the
            // quantity read from the row.
            decimal share_amount = e.Field("share_amount").GetValue().ToDecimal();
            Htmlayout.Element res = e.Parent.Parent;
            if (res == null) return;
            decimal num = res.Field("num").Field("num").GetValue().ToDecimal();
            res.Field("share_price").SetValue(
                num == 0 ? 0 : Math.Round(share_amount / num, 4));
        }

        [Htmlayout.Click("#btn_trial")]
        void OnClickTrial()
        {
            // Each required input is checked in order and only the first failure is reported: rule
            // set -1, shop or warehouse 0, or a time still set to the zero date.
            if (Q("#rule_set").IntegerValue == -1)
            {
                Alert("策略集不能为空", false);
                return;
            }
            if (Q("#sel_shop").IntegerValue == 0)
            {
                Alert("店铺不能为空", false);
                return;
            }
            if (Q("#sel_warehouse").IntegerValue == 0)
            {
                Alert("仓库不能为空", false);
                return;
            }
            if (Q("#trade_time").StringValue.Equals("0000-00-00 00:00:00"))
            {
                Alert("下单时间不能为空", false);
                return;
            }
            if (Q("#pay_time").StringValue.Equals("0000-00-00 00:00:00"))
            {
                Alert("付款时间不能为空", false);
                return;
            }

            // Header values sent to the trial and later stored for replay.
            Dictionary<string, object> tradeInfo = new Dictionary<string, object>
            {
                {"shop_id",Q("#sel_shop").IntegerValue}
                ,{"warehouse_id", Q("#sel_warehouse").IntegerValue}
                ,{"trade_time",Q("#trade_time").StringValue}
                ,{"pay_time",Q("#pay_time").StringValue}
                ,{"cs_remark",Q("#cs_remark").StringValue}
                ,{"buyer_message",Q("#buyer_message").StringValue}
            };

            // The flags are set inside the row loop and reported only after all rows are
            // collected: empty list first, then blank fields, then zero quantity.
            bool checkNull = false;
            bool checkZero = false;
            List<Dictionary<string, object>>
            tradeOrderList = new List<Dictionary<string, object>>();
            Q("#gift_list").ForEach(delegate(Element element)
            {
                if (null == element) return;

                Dictionary<string, object> tradeOrder = new Dictionary<string, object>();
                // Standalone spec rows carry no suite data, so suite_id and suite_num default to
                // 0.
                tradeOrder["spec_id"] = element.GetData("spec_id", 0);

                tradeOrder["suite_id"] = element.GetData("suite_id", 0);
                tradeOrder["suite_num"] = element.GetData("suite_num", 0);

                // num is sent as an integer and share_amount as a decimal.
                tradeOrder["num"] = element.Field("num").Field("num").IntegerValue;
                tradeOrder["share_amount"] = element.Field("share_amount").Field("share_amount").DecimalValue;
                if (string.IsNullOrEmpty(element.Field("num").Field("num").StringValue)
                    || string.IsNullOrEmpty(element.Field("share_amount").Field("share_amount").StringValue))
                {
                    checkNull = true;
                }
                if (element.Field("num").Field("num").IntegerValue == 0)
                {
                    checkZero = true;
                }
                tradeOrderList.Add(tradeOrder);
            }, "tr:not(.header):not(deleted)");

            if (tradeOrderList.Count == 0)
            {
                Alert("货品信息不能为空", false);
                return;
            }
            if (checkNull)
            {
                Alert("货品数量、分摊后总价不能为空", false);
                return;
            }
            if (checkZero)
            {
                Alert("货品数量不能为0", false);
                return;
            }

            // Saved before the trial so OnClickUseLastInfo can rebuild this form; these keys must
            // stay in step with the ones it reads.
            LDB.Cfg["trail_set_id"] = Q("#rule_set").IntegerValue;
            LDB.Cfg["trail_trade_info"] = JSON.Stringify(tradeInfo);
            LDB.Cfg["trail_trade_order_info"] = JSON.Stringify(tradeOrderList);

            // The trial receives the header, the rows and the rule set id as separate arguments.
            Q("#result_list").DbBind("setting.strategy.GiftRule.trialAllGiftRule",
                tradeInfo,
                tradeOrderList,
                Q("#rule_set").IntegerValue);

            // With one child or fewer in the result list, no gift row came back, and the user is
            // told so.
            if (Q("#result_list").ChildrenCount <= 1)
            {
                Alert("该订单没有赠品可送", false);
            }
        }

        [Click("#operate")]
        void OnToUpdate(Htmlayout.Element e)
        {
            Htmlayout.Element op = e.Parent;
            if (op == null)
            {
                Alert("请选择记录", false);
                return;
            }

            // Rule and rule set ids come from the row's data and default to 0 when missing.
            int ruleId = op.GetData("rule_id", 0).ToInteger();
            // The editor is always opened with status 1, and its result is not acted on.
            int status = 1;
            int ruleSetId = op.GetData("rule_set_id", 0).ToInteger();

            GiftRuleEditParams Stgpm = new GiftRuleEditParams() { RuleId = ruleId, Status = status, RuleSetId = ruleSetId };
            if (DoModal<GiftRuleEditWindow, GiftRuleEditParams>(null, Stgpm) == IDOK)
            {
            }
        }

        [Click("#btn_use_last_info")]
        private void OnClickUseLastInfo(Element e)
        {
            // Reads the keys OnClickTrial writes; when either JSON text is empty, nothing has been
            // saved and the form is left as it is.
            int last_set_id = LDB.Cfg.Get("trail_set_id", 0);
            string last_trade_info = LDB.Cfg.Get("trail_trade_info", string.Empty);
            string last_trade_order_info = LDB.Cfg.Get("trail_trade_order_info", string.Empty);
            if (string.IsNullOrEmpty(last_trade_info) || string.IsNullOrEmpty(last_trade_order_info))
            {
                return;
            }

            Q("#rule_set").SetValue(last_set_id);

            object last_trade_info_obj = JSON.Decode(last_trade_info);
            IDictionary last_trade_info_dict = (IDictionary)last_trade_info_obj;
            // The decoded header must be a dictionary and the rows a list of dictionaries, or
            // these casts throw.
            List<object> last_trade_order_info_list = (List<object>)JSON.Decode(last_trade_order_info);

            Q("#sel_shop").SetValue(last_trade_info_dict["shop_id"]);
            Q("#sel_warehouse").SetValue(last_trade_info_dict["warehouse_id"]);
            Q("#trade_time").SetValue(last_trade_info_dict["trade_time"]);
            Q("#pay_time").SetValue(last_trade_info_dict["pay_time"]);
            Q("#cs_remark").SetValue(last_trade_info_dict["cs_remark"]);
            Q("#buyer_message").SetValue(last_trade_info_dict["buyer_message"]);

            // The gift list is cleared first, so replayed rows replace the current ones instead of
            // merging as AddGift does.
            Q("#gift_list").ListViewClear();
            last_trade_order_info_list.ForEach(delegate(object t)
            {
                IDictionary tradeOrder = (IDictionary)t;
                Row row = DB.Row("setting.strategy.GiftRule.getSpec", tradeOrder["spec_id"]);

                Element r = Q("#gift_template > tr").Clone().AppendTo(Q("#gift_list"));
                r.SetData("spec_id", tradeOrder["spec_id"]);
                r.SetData("suite_id", tradeOrder["suite_id"]);
                r.SetData("suite_num", tradeOrder["suite_num"]);
                // is_suite comes from suite_id: any nonzero suite id marks a suite component row.
                r.SetData("is_suite", tradeOrder["suite_id"].ToInteger() == 0 ? 0 : 1);
                r.Field("spec_no").SetValue(row["spec_no"]);
                r.Field("goods_no").SetValue(row["goods_no"]);
                r.Field("goods_name").SetValue(row["goods_name"]);
                r.Field("spec_name").SetValue(row["spec_name"]);
                r.Field("spec_code").SetValue(row["spec_code"]);
                r.Field("num").Field("num").SetValue(tradeOrder["num"]);
                // The unit price is recomputed from the stored amount and quantity by the same
                // four-place rule used on edits.
                r.Field("share_price").SetValue(tradeOrder["num"].ToDecimal() == 0 ? 0 : Math.Round(tradeOrder["share_amount"].ToDecimal() / tradeOrder["num"].ToDecimal(), 4));
                r.Field("suite_num").SetValue(r.GetData("suite_num", 0));
                r.Field("share_amount").Field("share_amount").SetValue(tradeOrder["share_amount"]);
                r.Field("is_suite").SetValue(tradeOrder["suite_id"].ToInteger() == 0 ? "否" : "是");
            });
        }
    }
}
