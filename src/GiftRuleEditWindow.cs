/*
 * Edits one gift rule in a form with three attend-goods tables, goods_list1 to goods_list3, and
 * four gift tables, gift_list1 to gift_list4. OnLoad either binds an existing rule and its table
 * rows, buyer areas and platform goods price rules, or prepares an empty form with a default set
 * of condition blocks. Add, import and delete handlers flag table rows with the "changed",
 * "deleted" and "fromnull" attributes, and popup dialogs fill the buyerArea, crmPropJson and
 * apiGoodsSpecPriceRuleList fields. OnSave validates everything and sends only the flagged rows,
 * together with the held lists, to the insert or update procedure. Several change handlers also
 * run from OnLoad, so the visible blocks match the loaded values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Htmlayout;
using fastJSON;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// The window is bound to its HTML view and gets its args from GiftRuleEditParams. RuleId
    /// selects new or existing, RuleSetId gives the owning set, Status controls editability and the
    /// save confirmation, and Copy turns a loaded rule into a new one.
    /// </summary>
    [Window(View = "setting/strategy/gift_rule_edit.html", Title = "赠品策略编辑窗口", Style = Style.WS_OVERLAPPED, Width = 960, Height = 640)]
    class GiftRuleEditWindow : BaseWindow<GiftRuleEditParams>
    {
        /// <summary>
        /// Send-count value as bound at load time. OnSave compares the form value against it and
        /// adds cur_gift_send_count_not_updated = 1 when the two are equal.
        /// </summary>
        int curGiftSendCount = 0;
        /// <summary>
        /// Pack-count value as bound at load time. OnSave compares against it in the same way and
        /// sets cur_gift_send_pack_count_not_updated.
        /// </summary>
        int curGiftSendPackCount = 0;

        // 买家地区
        List<AddressItem> buyerArea = new List<AddressItem>();
        // 上一次赠品条件
        protected string oldType = string.Empty;
        // 赠品客户CRM维度
        string crmPropJson = string.Empty;
        // 平台货品规格优惠规则
        List<ApiGoodsSpecPriceRule> apiGoodsSpecPriceRuleList = new List<ApiGoodsSpecPriceRule>();
        // 平台货品ID汇总优惠规则 单次／轮次汇总
        int apiGoodsIdPriceExecuteType = 0;
        // 是否更新平台货品ID优惠规则
        bool isUpdateApiGoodsIdPrice = false;

        /// <summary>
        /// Fills the form and then runs the shared visibility handlers. The order matters: the rule
        /// record must be bound before any field is read back, and the handlers at the end must run
        /// after every value is in place.
        /// </summary>
        protected override void OnLoad()
        {
            // A RuleId of 0 means a brand-new rule. Any other value loads that rule, either for
            // editing or, when args.Copy is set, as the template for a new rule.
            int ruleId = args.RuleId;
            Q("body [field='status']").SetStyleAttr("display", "none");

            // These two fields are kept as locals because both branches below, and the digit
            // filter at the end, use them.
            Element min_customer_trade_count = Q("#condition").Field("min_customer_trade_count");
            Element max_customer_trade_count = Q("#condition").Field("max_customer_trade_count");

            if (ruleId != 0)
            {
                // Existing rules fill the shop select from "setting.Shop.all", while new rules use
                // "setting.Shop.list" in the else branch.
                ElementExtension.DbBindSelect(Q("#sel_shop"), "setting.Shop.all");
                //已生效，不允许编辑和修改
                if (args.Status > GIFT_RULR_STATUS.STATUS_EDIT.ToInteger())
                {
                    // A status above the edit state hides every .cmdbar element, so the loaded
                    // rule can only be viewed.
                    ForEach(e => { e.SetStyleAttr("display", "none"); }, ".cmdbar");
                }

                // This bind fills #rule_info from the stored rule. Every field read that follows,
                // including the counters, the multiple flags, the trade counts and crm_prop_json,
                // depends on it having run first.
                ElementExtension.DbBind(Q("#rule_info"), "setting.strategy.GiftRule.getAdapter", ruleId);

                curGiftSendCount = Q("[field=cur_gift_send_count]").IntegerValue;
                curGiftSendPackCount = Q("[field=cur_gift_send_pack_count]").IntegerValue;

                // Each rule type checked in the #sel_rule popup shows its matching #condition
                // block. Setting "deleted" to null removes the attribute, while an empty string
                // sets it and hides the block.
                ForEach(element =>
                {
                    int value = element.AttrInt("value", 0);
                    Console.WriteLine(value);
                    Q(string.Format("#condition div[type={0}]", value)).SetAttr("deleted", null);
                }, "#sel_rule > popup > widget > option:checked");

                // The rule set id comes from the args, not from the bound record. The keyword-rule
                // visibility is then synced to the loaded value.
                Q("#rule_set").SetValue(args.RuleSetId);
                changeCsremarkWordRuleType();

                if (args.Copy)
                {
                    // Clearing rule_no and setting rec_id to 0 makes OnSave take the insert path.
                    // A new rule number is needed because a duplicate is rejected with the
                    // UX_cfg_gift_rule_no message.
                    Q("[field=rule_no]").SetValue(string.Empty);
                    Q("#rule_info").SetAttr("rec_id", 0);
                }
                else
                {
                    Q("[field=rule_no]").SetState(ElementState.STATE_READONLY, 0);
                }

                // Each of the five multiple flags controls the div[limited] inside its own parent
                // div. A value of 1 shows that div, and any other value hides it. This matches
                // what OnMultiple does on click.
                int bSpecifyMultiple = Q("[field=bspecify_multiple]").Value.ToInteger();
                Q("[field=bspecify_multiple]").SelectParent("div").Q("div[limited]").SetAttr("deleted", bSpecifyMultiple == 1 ? null : string.Empty);

                int bClassMultiple = Q("[field=bclass_multiple]").Value.ToInteger();
                Q("[field=bclass_multiple]").SelectParent("div").Q("div[limited]").SetAttr("deleted", bClassMultiple == 1 ? null : string.Empty);

                int bBrandMultiple = Q("[field=bbrand_multiple]").Value.ToInteger();
                Q("[field=bbrand_multiple]").SelectParent("div").Q("div[limited]").SetAttr("deleted", bBrandMultiple == 1 ? null : string.Empty);

                int bReceivableMultiple = Q("[field=breceivable_multiple]").Value.ToInteger();
                Q("[field=breceivable_multiple]").SelectParent("div").Q("div[limited]").SetAttr("deleted", bReceivableMultiple == 1 ? null : string.Empty);

                int bSpecifySpecMultiple = Q("[field=bspecify_spec_multiple]").Value.ToInteger();
                Q("[field=bspecify_spec_multiple]").SelectParent("div").Q("div[limited]").SetAttr("deleted", bSpecifySpecMultiple == 1 ? null : string.Empty);

                // Table i is loaded with i as its goods type. These are the same 1 to 3 goods_type
                // values that OnSave attaches to the changed rows.
                for (int i = 1; i <= 3; i++)
                {
                    Element el = Q(string.Format("#goods_list{0}", i));
                    el.DbBind("setting.strategy.GiftRule.getAttendGoods", ruleId, i);
                    if (args.Copy)
                    {
                        el.ForEach(e =>
                        {
                            // On copy, every loaded row is marked changed so that OnSave sends all
                            // of them for the new rule. Marking them fromnull as well makes
                            // AddGoods keep them changed if they are deleted and then re-added.
                            e.SetAttr("changed", string.Empty).SetAttr("fromnull", string.Empty);
                        }, ":root > tr:not(.header)");
                    }
                }
                for (int i = 1; i <= 4; i++)
                {
                    // Gift tables are stored under sequence 10 + i, so gift_list3 loads sequence
                    // 13. OnSave writes the same value back as "priority".
                    int seq = i + 10;
                    Element el = Q(string.Format("#gift_list{0}", i));
                    el.DbBind("setting.strategy.GiftRule.getSendGoods", ruleId, seq);
                    if (args.Copy)
                    {
                        el.ForEach(e =>
                        {
                            // Copied gift rows get only "changed", not "fromnull". AddGift always
                            // sets "changed" again, so it does not need that attribute.
                            e.SetAttr("changed", string.Empty);
                        }, ":root > tr:not(.header)");
                    }
                }
                // A stored min and max trade count of -99 both marks the new-customer mode. The
                // form shows the new-customer block, zeroes both counts and sets customer_type to
                // 1. OnSave writes -99 back whenever customer_type is 1.
                if (max_customer_trade_count.IntegerValue == -99 && min_customer_trade_count.IntegerValue == -99)
                {
                    Q("#old_customer").SetStyleAttr("display", "none");
                    Q("#new_customer").SetStyleAttr("display", "block");

                    min_customer_trade_count.SetValue(0);
                    max_customer_trade_count.SetValue(0);
                    Q("#customer_type").SetValue(1);
                }

                // 买家地区
                RowSet rst = DB.Rows("setting.strategy.GiftRule.getBuyerAreaList", ruleId);
                // The display text joins each area as "province city," and keeps a trailing comma,
                // so two rows give "P1 C1,P2 C2,". The same rows fill buyerArea, which OnSave
                // sends in full.
                StringBuilder sbDetail = new StringBuilder();
                foreach (Row row in rst)
                {
                    sbDetail.Append(row["province"]);
                    sbDetail.Append(" ");
                    sbDetail.Append(row["city"]);
                    sbDetail.Append(",");
                    buyerArea.Add(new AddressItem { ProvinceId = (int)row["province_id"], CityId = (int)row["city_id"], ProvinceName = (string)row["province"], CityName = (string)row["city"] });
                }
                Q("#buyer_area").SetValue(sbDetail.ToString());

                // 平台货品ID汇总优惠规则
                RowSet apiGoodsIdPriceRst = DB.Rows("setting.strategy.GiftRule.getApiGoodsIdPriceRule", ruleId);
                // Each stored price rule becomes "平台货品ID:" followed by the id, relation type,
                // value and ";", and is also added to apiGoodsSpecPriceRuleList. Unlike the dialog
                // path, this text has no 1024-character cutoff.
                StringBuilder apiGoodsSpecPriceRuleStr = new StringBuilder();
                foreach (Row row in apiGoodsIdPriceRst)
                {
                    apiGoodsSpecPriceRuleStr.Append("平台货品ID:");
                    apiGoodsSpecPriceRuleStr.Append((string)row["api_goods_id"]);
                    apiGoodsSpecPriceRuleStr.Append((string)row["relation_type"]);
                    apiGoodsSpecPriceRuleStr.Append((decimal)row["value"]);
                    apiGoodsSpecPriceRuleStr.Append(";");
                    ApiGoodsSpecPriceRule apiGoodsSpecPriceRule = new ApiGoodsSpecPriceRule();
                    apiGoodsSpecPriceRule.ApiGoodsId = (string)row["api_goods_id"];
                    apiGoodsSpecPriceRule.RelationType = (string)row["relation_type"];
                    apiGoodsSpecPriceRule.Value = (decimal)row["value"];
                    apiGoodsSpecPriceRuleList.Add(apiGoodsSpecPriceRule);
                }
                Q("#edit_api_goodsspec_price_rule").SetValue(apiGoodsSpecPriceRuleStr.ToString());
                // The execute type is read back from the field that was just bound.
                apiGoodsIdPriceExecuteType = Q("[field='api_goods_id_price_exe_type']").GetValue().ToInteger();

                // The CRM property JSON is kept on #rule_info as data rather than as a field. It
                // defaults to empty, is edited only through OnClickCrmPropSet, and is written into
                // paramx on save.
                crmPropJson = Q("#rule_info").GetData("crm_prop_json", "");

                // These calls apply the loaded select values to the labels and blocks.
                // ChangeApiGoodsType also runs OnChangedGoodsJustCondition, and ChangeGiftListSeq
                // also runs ChangeMixedGiftType.
                ChangeApiGoodsType();
                ChangeExcludeApiGoodsType();
                ChangeGiftListSeq();
            }
            else
            {
                ElementExtension.DbBindSelect(Q("#sel_shop"), "setting.Shop.list");
                // 24 is binary 11000. The loop reads the bits from the lowest up, with i as the
                // rule type: i = 1 to 3 see 0 and are hidden, while i = 4 and 5 see 1 and are
                // selected and shown. The loop stops after i = 5 because j becomes 0. OnSave
                // requires types 4 and 5.
                int ruleMask = 24;
                List<object> selectedRules = new List<object>();
                for (int i = 1, j = ruleMask; j > 0; j >>= 1, i++)
                {
                    if ((j & 1) != 0)
                    {
                        selectedRules.Add(i);
                    }
                    Q(string.Format("#condition div[type={0}]", i)).SetAttr("deleted", (j & 1) != 0 ? null : string.Empty);
                }
                Q("#sel_rule").SetValue(selectedRules);

                for (int i = 1; i <= 3; i++)
                {
                    // New tables only get their data source attached, with no rows. Rows added
                    // later through AddGoods or AddGift bind against the same source names.
                    Q(string.Format("#goods_list{0}", i)).Xcall("attach", "setting.strategy.GiftRule.getAttendGoods");
                }
                for (int i = 1; i <= 4; i++)
                {
                    Q(string.Format("#gift_list{0}", i)).Xcall("attach", "setting.strategy.GiftRule.getSendGoods");
                }
            }
            // The digit filter applies to both branches, so the trade counts accept only the
            // characters 0 to 9.
            min_customer_trade_count.SetAttr("filter", "0~9");
            max_customer_trade_count.SetAttr("filter", "0~9");
            // This runs before OnAmountMultiple because the absolute-value mode resets
            // bspecify_amount_multiple to 0. OnAmountMultiple then reads that reset value and
            // shows the range inputs.
            OnSpecifyAmountCalType(Q("#sel_specify_amount_cal_type"));
            OnAmountMultiple(Q("[field='bspecify_amount_multiple']"));
            this.Maximize();
        }

        protected override void OnUnload()
        {
        }

        /// <summary>
        /// Runs on select change and from OnLoad. A value of 0 shows #rule_unit, and any other
        /// value hides it through the "hidden" attribute.
        /// </summary>
        [SelectChanged("[field=csremark_key_word_rule_type]")]
        void changeCsremarkWordRuleType()
        {
            if (Q("[field=csremark_key_word_rule_type]").GetValue().ToDecimal() == 0)
            {
                Q("#rule_unit").RemoveAttr("hidden");
            }
            else
            {
                Q("#rule_unit").SetAttr("hidden", string.Empty);
            }
        }

        /// <summary>
        /// The choice is written back into args because OnSave takes set_id from args.RuleSetId,
        /// not from the form.
        /// </summary>
        [SelectChanged("#rule_set")]
        void changedRuleSet()
        {
            args.RuleSetId = Q("#rule_set").GetValue().ToInteger();
        }

        /// <summary>
        /// Checks run in a fixed order. Each failure shows an alert and returns with nothing saved
        /// and the window still open. Only a successful database call reaches EndDialog(1).
        /// </summary>
        [Htmlayout.Click("#btn_save")]
        void OnSave()
        {
            if (!Validate(null, true))
            {
                return;
            }
            // Editing a rule that is in use needs confirmation. Declining stops the save.
            if (args.Status == GIFT_RULR_STATUS.STATUS_USE.ToInteger())
            {
                if (!Confirm("该策略正在执行中，是否确认修改", "示例管理系统"))
                {
                    return;
                }
            }

            // 规则级别支持9位数
            string ruleGroup = Q("#rule_info").Field("rule_group").StringValue;
            // The group must be an integer string of at most 9 characters, so "999999999" passes
            // and "1234567890" is rejected by the length check.
            if (!Utils.IsInteger(ruleGroup))
            {
                Alert("分组请填写整数", false, "示例管理系统");
                return;
            }
            if (ruleGroup.Length > 9)
            {
                Alert("分组字段值超出999999999，请修改后重新保存", false, "示例管理系统");
                return;
            }
            try
            {
                // Reading IntegerValue can throw on non-integer text. That case is caught and
                // reported as a format error rather than as out of range. Valid priorities are 0
                // to 127.
                int ruleLevel = Q("#rule_info").Field("rule_priority").IntegerValue;
                if (ruleLevel > 127 || ruleLevel < 0)
                {
                    Alert("优先级范围0-127", false, "示例管理系统");
                    return;
                }
            }
            catch (Exception)
            {
                Alert("优先级请填写整数", false, "示例管理系统");
                return;
            }

            // 检查是否设置了规则条件
            int[] rule_type = (int[])Q("[field=rule_type]").Value;
            // A null array means no rule condition is checked at all.
            if (rule_type == null)
            {
                Alert("请选择赠品规则条件", false, "示例管理系统");
                return;
            }

            // When matching by platform property, each keyword field may hold only one term, so
            // "a,b" in either field stops the save.
            if (Array.IndexOf(rule_type, (int)GIFT_RULE_TYPE.GOODS_KEY_WORD) != -1)
            {
                int apiGoodsType = Q("#api_goods_type").IntegerValue;
                string goodsKeyWord = Q("[field=goods_key_word]").StringValue;
                string specKeyWord = Q("[field=spec_key_word]").StringValue;
                if (apiGoodsType == (int)API_GOODSSPEC_WORD_TYPE.PROPERTY)
                {
                    if (goodsKeyWord.Contains(",") || specKeyWord.Contains(","))
                    {
                        Alert("平台货品属性使用关键字只能填写一个", false, "示例管理系统");
                        return;
                    }
                }
            }

            // 检查指定货品列表是否添加了货品
            if (Array.IndexOf(rule_type, (int)GIFT_RULE_TYPE.SPECIFY_GOODS) != -1 && !Exists("#goods_list1>tr:not(.header):not([deleted])"))
            {
                Alert("请选择货品列表(范围)", false, "示例管理系统");
                return;
            };

            // Each condition type requires at least one live row in its table. Specify-goods and
            // N-parts need goods_list1, the three multiple types need goods_list2, and
            // goods-amount needs goods_list3. A live row is any row that is neither the header nor
            // marked deleted.
            if (Array.IndexOf(rule_type, (int)GIFT_RULE_TYPE.SPECIFY_GOODS_MULTIPLE) != -1 ||
                Array.IndexOf(rule_type, (int)GIFT_RULE_TYPE.GOODS_COUNT_MULTIPLE) != -1 ||
                Array.IndexOf(rule_type, (int)GIFT_RULE_TYPE.SPECIFY_SPEC_MULTIPLE) != -1)
            {
                if (!Exists("#goods_list2>tr:not(.header):not([deleted])"))
                {
                    Alert("请选择货品列表(倍增)", false, "示例管理系统");
                    return;
                }
            }

            if (Array.IndexOf(rule_type, (int)GIFT_RULE_TYPE.GOODS_AMOUNT) != -1 && !Exists("#goods_list3>tr:not(.header):not([deleted])"))
            {
                Alert("请选择货品列表(金额)", false, "示例管理系统");
                return;
            }

            if (Array.IndexOf(rule_type, (int)GIFT_RULE_TYPE.NUMBER_N_PARTS) != -1 && !Exists("#goods_list1>tr:not(.header):not([deleted])"))
            {
                Alert("请选择货品列表(范围)", false, "示例管理系统");
                return;
            }

            int gift_list_seq = Q("[field=gift_list_seq]").IntegerValue;
            // Every mode except mixed sending needs a live row in at least one of the four gift
            // tables.
            if (gift_list_seq != (int)GIFT_LIST_SEQ.MIX_GIFT_SEND && !Exists("#gift_list1>tr:not(.header):not([deleted])") && !Exists("#gift_list2>tr:not(.header):not([deleted])") && !Exists("#gift_list3>tr:not(.header):not([deleted])") && !Exists("#gift_list4>tr:not(.header):not([deleted])"))
            {
                Alert("请选择赠品", false, "示例管理系统");
                return;
            }
            else
            {
                if (gift_list_seq == (int)GIFT_LIST_SEQ.MIX_GIFT_SEND)
                {
                    // In mixed sending with a type other than list one, existing gift rows have no
                    // effect. If the user accepts the prompt, each row is marked deleted and
                    // changed, unchecked and zeroed. Declining leaves the rows in place, and the
                    // save continues either way.
                    if (Q("[field=mixed_gift_type]").IntegerValue != (int)MIXED_GIFT_TYPE.GIFT_LIST_ONE)
                    {
                        bool hasGiftList = false;
                        for (int i = 1; i <= 4; i++)
                        {
                            Element giftList = Q(string.Format("#gift_list{0} > tr:not([deleted]):not(.header)", i));
                            if (giftList != null && giftList.RowCount() > 0)
                            {
                                hasGiftList = true;
                                break;
                            }
                        }
                        if (hasGiftList)
                        {
                            if (Confirm("当前混拍赠送方式下，赠品列表无效，是否清空赠品列表?", "示例管理系统"))
                            {
                                for (int i = 1; i <= 4; i++)
                                {
                                    var list = Q(string.Format("#gift_list{0}", i)).Rows();
                                    foreach (var element in list)
                                    {
                                        element.SetAttr("deleted", string.Empty).SetAttr("changed", string.Empty).SetState(0, ElementState.STATE_CHECKED);
                                        // Zeroed rows are also deleted, so the zero-quantity check
                                        // in the send loop skips them and they are sent with
                                        // deleted = 1.
                                        element.Field("gift_num").SetValue(0);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // 检验统一设置赠品库存
            int giftNumMax = Model.DB.Cfg.Get("gift_rule_gift_num_limit", 100);
            // These modes pick from gift_list1 alone, so that table needs at least two live rows.
            // With fewer, a message specific to the mode is shown and the save stops.
            if (Array.IndexOf(new int[] { (int)GIFT_LIST_SEQ.GIFT_LIST_RANDOM, (int)GIFT_LIST_SEQ.GIFT_LIST_STOCK_DOWN,
                                        (int)GIFT_LIST_SEQ.GIFT_LIST_UP, (int)GIFT_LIST_SEQ.GIFT_LIST_LOOP, (int)GIFT_LIST_SEQ.GIFT_LIST_RANDOM_NOTBOUGHT}, gift_list_seq) != -1)
            {
                int giftCount = 0;
                ForEach(element =>
                {
                    giftCount++;
                }, "#gift_list1> tr:not(.header):not([deleted])");
                if (giftCount < 2)
                {
                    if (gift_list_seq == (int)GIFT_LIST_SEQ.GIFT_LIST_RANDOM)
                    {
                        Alert("提示:您设置了随机赠送赠品列表1中的货品，但是赠品列表1中货品只有" + giftCount + "条", false, "示例管理系统");
                    }
                    if (gift_list_seq == (int)GIFT_LIST_SEQ.GIFT_LIST_STOCK_DOWN)
                    {
                        Alert("提示:您设置了优先赠送赠品列表1中库存多的货品，但是赠品列表1中货品只有" + giftCount + "条", false, "示例管理系统");
                    }
                    if (gift_list_seq == (int)GIFT_LIST_SEQ.GIFT_LIST_UP)
                    {
                        Alert("提示:您设置了优先赠送赠品列表1中库存少的货品，但是赠品列表1中货品只有" + giftCount + "条", false, "示例管理系统");
                    }
                    if (gift_list_seq == (int)GIFT_LIST_SEQ.GIFT_LIST_LOOP)
                    {
                        Alert("提示:您设置了按赠品列表1顺序依次循环赠送，但是赠品列表1中货品只有" + giftCount + "条", false, "示例管理系统");
                    }
                    if (gift_list_seq == (int)GIFT_LIST_SEQ.GIFT_LIST_RANDOM_NOTBOUGHT)
                    {
                        Alert("提示:您设置了随机赠送赠品列表1中的货品(排除已购买)，但是赠品列表1中货品只有" + giftCount + "条", false, "示例管理系统");
                    }
                    return;
                }

                // Limits on row count: with enough_gift_type 1 or 3, more rows than the configured
                // limit (default 100) are rejected, and more than 1000 rows are always rejected.
                // For example, 150 rows fail under type 1 but pass under type 2.
                if (Q("[field=enough_gift_type]").IntegerValue == 1 || Q("[field=enough_gift_type]").IntegerValue == 3)
                {
                    if (giftCount > giftNumMax)
                    {
                        Alert("提示:为了避免影响递交速度,在赠品库存计算为【缺货不送】的情况下,随机赠品列表内货品种类不能超过" + giftNumMax + "。如不需控制库存，可设置库存计算方式为【缺货仍送】。", false, "示例管理系统");
                        return;
                    }
                }

                if (giftCount > 1000)
                {
                    Alert("提示:为了避免影响递交速度,随机赠送赠品时赠品列表1内货品种类不能超过1000。", false, "示例管理系统");
                    return;
                }
            }

            //校验 赠品策略 条件不能同时 指定货品数量倍增 和 指定单品数量倍增
            if (Array.IndexOf(rule_type, (int)GIFT_RULE_TYPE.SPECIFY_GOODS_MULTIPLE) != -1 && Array.IndexOf(rule_type, (int)GIFT_RULE_TYPE.GOODS_COUNT_MULTIPLE) != -1)
            {
                // Reached only when both multiple types are checked together, which is not
                // allowed.
                Alert("“指定货品数量倍增”和“指定单品数量倍增”不能同时使用", false, "示例管理系统");
                return;
            }

            //校验 赠品策略 条件不勾选 指定货品数量倍增 但赠送方式勾选 同款送同款，混拍送低价
            if (Array.IndexOf(rule_type, (int)GIFT_RULE_TYPE.SPECIFY_GOODS_MULTIPLE) == -1 || !Q("[field=bspecify_multiple]").BoolValue)
            {
                // Mixed sending requires the specify-goods-multiple condition to be checked and
                // its bspecify_multiple switch to be on. If either is missing, the save is
                // refused.
                if (gift_list_seq == (int)GIFT_LIST_SEQ.MIX_GIFT_SEND)
                {
                    Alert("只有选择“指定货品数量倍增”，且开启倍增，才能选择“同款送同款,混拍送低价”", false, "示例管理系统");
                    return;
                }
            }

            // 校验客户最大赠送份数
            if (Array.IndexOf(rule_type, (int)GIFT_RULE_TYPE.LIMIT_CUSTOMER_SEND_PACK) != -1)
            {
                // The per-customer pack limit may not exceed the max send count when
                // LIMIT_CUSTOMER_SEND is checked. The else-if compares it with the max pack count
                // only when that first test fails, either because the type is not checked or
                // because the limit is within range.
                int limitPackCount = Q("[field=limit_customer_send_pack]").IntegerValue;
                if (Array.IndexOf(rule_type, (int)GIFT_RULE_TYPE.LIMIT_CUSTOMER_SEND) != -1 && limitPackCount > Q("[field=max_gift_send_count]").IntegerValue)
                {
                    Alert("不能超过最大赠送次数", false, "示例管理系统");
                    return;
                }
                else if (Array.IndexOf(rule_type, (int)GIFT_RULE_TYPE.LIMIT_PACK_SEND) != -1 && limitPackCount > Q("[field=max_gift_send_pack_count]").IntegerValue)
                {
                    Alert("不能超过最大赠送份数", false, "示例管理系统");
                    return;
                }
            }

            Element root = Q("#rule_info");
            // recId is 0 for new and copied rules, and it picks insert or update below.
            int recId = root.RecId();

            // Fields marked not_update or not_insert are left out of the parameter map.
            Dictionary<string, object> paramx = root.Inputs("[field]:not([not_update]):not([not_insert])");
            paramx["set_id"] = args.RuleSetId;
            // Saving always resets the rule to the edit status, whatever status it had before.
            paramx["status"] = GIFT_RULR_STATUS.STATUS_EDIT.ToInteger();
            paramx["crm_prop_json"] = crmPropJson;

            // The selected types become a 49-character string. Each type t sets index t - 1 of a
            // zero list, which is then reversed so type 1 is the last character. For types {4, 5}
            // the string ends in "11000", the mask used for new rules. Types must stay within 1 to
            // 49.
            List<int> rule_type_list = new List<int>();
            for (int j = 0; j < 49; j++)
            {
                rule_type_list.Add(0);
            }
            foreach (int rule in (int[])paramx["rule_type"])
            {
                rule_type_list[rule - 1] = 1;
            }

            // Index 3 is type 4 (shop) and index 4 is type 5 (validity period), so both must be
            // checked.
            if (rule_type_list[3] == 0 || rule_type_list[4] == 0)
            {
                Alert("赠品策略必须设置店铺和策略有效期，请重新编辑！", false, "示例管理系统");
                return;
            }

            rule_type_list.Reverse();
            paramx["rule_type"] = String.Join("", rule_type_list);

            // Selecting the shop condition is not enough: at least one shop must also be chosen.
            int[] shop_list = (int[])paramx["shop_list"];
            if (shop_list == null || shop_list.Length == 0)
            {
                Alert("规则条件勾选了店铺，请选择店铺！", false, "示例管理系统");
                return;
            }
            if (shop_list != null && shop_list.Length > 0)
            {
                // listMyShop holds the user's own shops and myRightShop the shops the user has
                // rights to. Every shop id reported below is one missing from listMyShop.
                RowSet myShopRows = DB.Rows("setting.Shop.mine");
                RowSet rightShopRows = DB.Rows("setting.Shop.hasRightList");
                List<int> listMyShop = new List<int>();
                List<int> myRightShop = new List<int>();
                List<int> newAddShop = new List<int>();
                StringBuilder shopNameStr = new StringBuilder();

                foreach (Row row in myShopRows)
                {
                    listMyShop.Add((int)row["shop_id"]);
                }
                foreach (Row row in rightShopRows)
                {
                    myRightShop.Add((int)row["shop_id"]);
                }
                newAddShop.AddRange(shop_list);
                List<int> shopList = new List<int>();
                if (recId > 0)
                {
                    RowSet rst = DB.Rows("setting.strategy.GiftRule.getAdapter", recId);
                    foreach (Row row in rst)
                    {
                        // For an existing rule, each stored shop missing from listMyShop is
                        // reported. The exception is a shop that is disabled in the select, is in
                        // myRightShop and was not selected again.
                        string oldShopList = (string)row["shop_list"];
                        if (string.IsNullOrEmpty(oldShopList))
                        {
                            continue;
                        }
                        string[] oldShop = oldShopList.Split(',');
                        for (int i = 0; i < oldShop.Length; i++)
                        {
                            int shopId = oldShop[i].ToInteger();
                            bool disabled = Q(string.Format("[field='shop_list'] option[value={0}]", shopId)).GetData("disabled", 0).ToBool();
                            bool disabledList = disabled && !newAddShop.Contains(shopId) && myRightShop.Contains(shopId);
                            if (!listMyShop.Contains(shopId) && !disabledList)
                            {
                                string shopName = Q(string.Format("[field='shop_list'] option[value={0}]", shopId)).StringValue;
                                shopNameStr.Append(shopName + ",");
                            }
                        }
                        if (shopNameStr.Length > 0)
                        {
                            // The trailing comma is removed, so "A,B," is shown as "A,B".
                            string shopStr = shopNameStr.ToString().Substring(0, shopNameStr.Length - 1);
                            Alert("店铺列表中已停用或无权限店铺：" + shopStr, false, "示例管理系统");
                            return;
                        }
                    }
                }

                shopList.AddRange(shop_list);
                int len = shopList.Count;
                // Every shop currently selected must be in listMyShop. Otherwise its option text
                // is collected and the save stops.
                for (int i = 0; i < len; i++)
                {
                    if (!listMyShop.Contains(shopList[i]))
                    {
                        int shop_id = shopList[i];
                        string shopName = Q(string.Format("[field='shop_list'] option[value={0}]", shop_id)).StringValue;
                        shopNameStr.Append(shopName + ",");
                    }
                }
                if (shopNameStr.Length > 0)
                {
                    string shopStr = shopNameStr.ToString().Substring(0, shopNameStr.Length - 1);
                    Alert("店铺列表中已停用或无权限店铺：" + shopStr, false, "示例管理系统");
                    return;
                }

                // The int array is stored as a comma string, so [3, 7] becomes "3,7".
                paramx["shop_list"] = string.Join(",", shop_list);
            }

            string key_word = (string)paramx["csremark_key_word"];
            string unit_key_word = (string)paramx["unit_key_word"];
            // When a unit keyword is set, the CS remark keyword may not contain ";" or its
            // full-width form. This check applies only if that rule type is selected.
            if (Array.IndexOf(rule_type, (int)GIFT_RULE_TYPE.CS_REMARK_KEY_WORD) != -1 && key_word != null && unit_key_word != null && !unit_key_word.Equals(string.Empty))
            {
                if (key_word.Contains(";") || key_word.Contains("；"))
                {
                    Alert("请检查客服备注关键字", false, "示例管理系统");
                    return;
                }
            }

            if (Array.IndexOf(rule_type, (int)GIFT_RULE_TYPE.GOODS_TRADE_REMARK) != -1)
            {
                // A negative sign means no start or end marker was chosen.
                int tradeRemarkSendGiftSign = (int)paramx["trade_remark_send_gift_sign"];
                if (tradeRemarkSendGiftSign < 0)
                {
                    Alert("请选择开始/结束符", false, "示例管理系统");
                    return;
                }
            }

            // Multi-select arrays are sent as comma strings. Null arrays are passed through
            // unchanged.
            if ((int[])paramx["logistics_list"] != null)
            {
                paramx["logistics_list"] = string.Join(",", (int[])paramx["logistics_list"]);
            }
            if ((int[])paramx["warehouse_list"] != null)
            {
                paramx["warehouse_list"] = string.Join(",", (int[])paramx["warehouse_list"]);
            }
            if ((int[])paramx["flag_type"] != null)
            {
                paramx["flag_type"] = string.Join(",", (int[])paramx["flag_type"]);
            }
            if ((int[])paramx["buyer_class_list"] != null)
            {
                paramx["buyer_class_list"] = string.Join(",", (int[])paramx["buyer_class_list"]);
            }

            List<object> specParams = new List<object>();
            // Only rows carrying "changed" are sent. Each row's goods_type is its table number,
            // and deleted becomes 1 or 0 from the attribute. Loaded rows that were never touched
            // are not sent.
            ForEach(element =>
            {
                Dictionary<string, object> param = new Dictionary<string, object> {
                    { "goods_type", 1 },
                    { "rec_id", element.RecId() },
                    { "is_suite", element.GetData("is_suite", 0) }
                };
                if (element.AttrExists("deleted"))
                {
                    param.Add("deleted", 1);
                }
                else
                {
                    param.Add("deleted", 0);
                }
                specParams.Add(param);
            }, "#goods_list1> tr[changed]");
            ForEach(element =>
            {
                Dictionary<string, object> param = new Dictionary<string, object> {
                    { "goods_type", 2 },
                    { "rec_id", element.RecId() },
                    { "is_suite", element.GetData("is_suite", 0) }
                };
                if (element.AttrExists("deleted"))
                {
                    param.Add("deleted", 1);
                }
                else
                {
                    param.Add("deleted", 0);
                }
                specParams.Add(param);
            }, "#goods_list2> tr[changed]");
            ForEach(element =>
            {
                Dictionary<string, object> param = new Dictionary<string, object>
                {
                    { "goods_type", 3 },
                    { "rec_id", element.RecId() },
                    { "is_suite", element.GetData("is_suite", 0) }
                };
                if (element.AttrExists("deleted"))
                {
                    param.Add("deleted", 1);
                }
                else
                {
                    param.Add("deleted", 0);
                }
                specParams.Add(param);
            }, "#goods_list3> tr[changed]");


            int giftNumZero = 0;
            List<object> sendParams = new List<object>();
            // Gift rows are sent with priority 10 + i, matching the sequence used at load. A live
            // row with quantity 0 sets containsZero, and the return inside the lambda skips only
            // that row.
            for (int i = 1; i <= 4; i++)
            {
                bool containsZero = false;
                ForEach(element =>
                {
                    int giftNum = element.Field("gift_num").IntegerValue;
                    Dictionary<string, object> param = new Dictionary<string, object> {
                        { "gift_num", giftNum },
                        { "is_suite", element.GetData("is_suite", 0) },
                        { "priority", 10 + i },
                        { "rec_id", element.RecId() }
                    };
                    if (element.AttrExists("deleted"))
                    {
                        param.Add("deleted", 1);
                    }
                    else
                    {
                        if (giftNum == 0)
                        {
                            containsZero = true;
                            return;
                        }
                        else
                        {
                            param.Add("deleted", 0);
                        }
                    }
                    sendParams.Add(param);
                }, string.Format("#gift_list{0}> tr[changed]", i));
                if (containsZero)
                {
                    // Each zero overwrites giftNumZero, so zeros in lists 1 and 3 produce a
                    // message naming list 3.
                    giftNumZero = i;
                }
            }
            if (giftNumZero != 0)
            {
                Alert("赠品列表" + giftNumZero + "不能存在数量为0的赠品", false, "示例管理系统");
                return;
            }

            // 买家地区 
            List<object> buyerAreaParams = new List<object>();
            // The full buyer area list is sent on every save, whether or not it was edited.
            if (buyerArea.Count > 0)
            {
                foreach (AddressItem addr in buyerArea)
                {
                    Dictionary<string, object> param = new Dictionary<string, object> {
                        { "province_id", addr.ProvinceId },
                        { "city_id", addr.CityId },
                        { "province", addr.ProvinceName },
                        { "city", addr.CityName }
                    };
                    buyerAreaParams.Add(param);
                }
            }

            // 平台货品ID汇总优惠规则
            List<object> apiGoodsSpecPriceRuleParams = new List<object>();
            // Price rules are sent only while that condition type is selected. Otherwise an empty
            // list goes to the procedure.
            if (Array.IndexOf(rule_type, (int)GIFT_RULE_TYPE.API_GOODSSPEC_PRICE) != -1 && apiGoodsSpecPriceRuleList.Count > 0)
            {
                foreach (ApiGoodsSpecPriceRule apiGoodsSpecPriceRule in apiGoodsSpecPriceRuleList)
                {
                    Dictionary<string, object> param = new Dictionary<string, object> {
                        { "api_goods_id", apiGoodsSpecPriceRule.ApiGoodsId },
                        { "relation_type", apiGoodsSpecPriceRule.RelationType },
                        { "value", apiGoodsSpecPriceRule.Value }
                    };
                    apiGoodsSpecPriceRuleParams.Add(param);
                }
            }

            // The || checks stop at the first table that holds a row in the disabled status. The
            // user can still choose to save.
            bool hasDeleted = isContainDelete("#goods_list1")
                || isContainDelete("#goods_list2")
                || isContainDelete("#goods_list3")
                || isContainDelete("#gift_list1")
                || isContainDelete("#gift_list2")
                || isContainDelete("#gift_list3")
                || isContainDelete("#gift_list4");
            if (hasDeleted && !Confirm("存在停用的货品，是否继续保存", "示例管理系统")) return;

            if (Q("#customer_type").IntegerValue == 1)
            {
                paramx["min_customer_trade_count"] = -99;
                paramx["max_customer_trade_count"] = -99;
            }
            // Each counter is compared with its load-time snapshot, and an extra *_not_updated = 1
            // key is added when the value is unchanged.
            if (curGiftSendPackCount == paramx["cur_gift_send_pack_count"].ToInteger())
            {
                paramx["cur_gift_send_pack_count_not_updated"] = 1;
            }
            if (curGiftSendCount == paramx["cur_gift_send_count"].ToInteger())
            {
                paramx["cur_gift_send_count_not_updated"] = 1;
            }


            try
            {
                if (recId == 0)
                {
                    // Insert returns the new id, which is stored on #rule_info as rec_id.
                    recId = (int)DB.Call("setting.strategy.GiftRule.insert", paramx, buyerAreaParams, specParams, sendParams, apiGoodsSpecPriceRuleParams);
                    root.SetAttr("rec_id", recId);
                }
                else
                {
                    DB.Call("setting.strategy.GiftRule.update", recId, paramx, buyerAreaParams, specParams, sendParams, apiGoodsSpecPriceRuleParams);
                }

                Alert("保存成功！", false, "示例管理系统");
            }
            catch (DbException ex)
            {
                // Database errors are mapped to messages by constraint name: a duplicate rule
                // number or a wrong buyer area. After the message the window stays open.
                ShowException(ex, new Dictionary<string, string> { { "UX_cfg_gift_rule_no", "同编号规则已经存在，请重新输入" },
                                                                   { "UK_cfg_warehouse_area", "买家地区设置错误" }});
                return;
            }


            EndDialog(1);
        }

        /// <summary>
        /// Returns true when any live row's "deleted" field shows the disabled-status text. The
        /// return inside the lambda ends only that row's callback; it does not stop the loop.
        /// </summary>
        protected bool isContainDelete(string table)
        {
            bool isContain = false;
            Q(table).ForEach(element =>
            {
                string statusText = element.Field("deleted").StringValue;
                if (statusText.Equals("停用"))
                {
                    isContain = true;
                    return;
                }
            }, "tr:not([deleted]):not(.header)");
            return isContain;
        }

        // 货品选择
        [Htmlayout.Click("#btn_add")]
        [Htmlayout.MouseClick("#btn_add_spec")]
        void OnNewGoodsSpec(Element e)
        {
            // The selected goods tab's "type" attribute picks the target table, so type 2 adds
            // rows to #goods_list2. Each spec chosen in the multi-select dialog is then added
            // through AddGoods.
            Element selType = Q("#goods_tabs>.strip > [selected]");
            selType.SetState(ElementState.STATE_CURRENT);
            int type = selType.AttrInt("type", 0);
            Element list = Q(string.Format("#goods_list{0}", type));

            OmsGoodsSpecSelectParams param = new OmsGoodsSpecSelectParams { Multiple = true, queryMyWhStockSpec = true };
            if (this.DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, param) == IDOK)
            {
                for (int i = 0; i < param.SpecIds.Count; i++)
                {
                    AddGoods(list, param.SpecIds[i], false);
                }
            }
        }

        [Htmlayout.MouseClick("#btn_add_suite")]
        void OnNewGoodsSuite(Element e)
        {
            Element selType = Q("#goods_tabs>.strip > [selected]");
            selType.SetState(ElementState.STATE_CURRENT);
            int type = selType.AttrInt("type", 0);
            Element list = Q(string.Format("#goods_list{0}", type));

            GoodsSuiteSelectParams param = new GoodsSuiteSelectParams { Multiple = true };
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param) == IDOK)
            {
                for (int i = 0; i < param.SuiteInfoList.Count; i++)
                {
                    AddGoods(list, param.SuiteInfoList[i].SuiteId, true);
                }
            }
        }

        /// <summary>
        /// Rows are matched on both rec_id and data-is_suite, so a spec and a suite with the same
        /// id stay separate. Re-adding an existing row un-deletes it. Rows flagged fromnull,
        /// meaning added here or copied, keep "changed", while loaded rows lose it and so are not
        /// sent on save.
        /// </summary>
        void AddGoods(Element el, int specId, bool isSuite)
        {
            Element existing = el.Q(string.Format("tr[rec_id={0}][data-is_suite={1}]", specId, isSuite ? 1 : 0));
            if (existing != null)
            {
                if (existing.AttrExists("fromnull"))
                {
                    existing.RemoveAttr("deleted");
                }
                else
                {
                    existing.RemoveAttr("deleted").RemoveAttr("changed");
                }
                el.Xcall("fix_seq");
                return;
            }
            else if (!isSuite)
            {
                // A new spec row is cloned from #goods_template, bound to the spec record and
                // flagged as a spec. It gets both "changed" and "fromnull", so OnSave sends it.
                Row row = DB.Row("setting.strategy.GiftRule.getSpec", specId);
                Element node =
                Q("#goods_template > tr").Clone().AppendTo(el)
                    .Bind(row, "spec_id", "setting.strategy.GiftRule.getSpec")
                    .SetAttr("data-is_suite", 0)
                    .SetAttr("changed", string.Empty)
                    .SetAttr("fromnull", string.Empty);
            }
            else
            {
                // The same as the spec branch, except the row is bound to the suite query and
                // data-is_suite is 1.
                Row row = DB.Row("setting.strategy.GiftRule.getSuite", specId);
                Element node =
                Q("#goods_template > tr").Clone().AppendTo(el)
                    .Bind(row, "spec_id", "setting.strategy.GiftRule.getSuite")
                    .SetAttr("data-is_suite", 1)
                    .SetAttr("changed", string.Empty)
                    .SetAttr("fromnull", string.Empty);
            }
        }

        /// <summary>
        /// Checked rows with a nonzero rec id stay in place marked deleted and changed, so OnSave
        /// sends them with deleted = 1. Rows with id 0 are destroyed. fix_seq runs afterwards to
        /// renumber the table.
        /// </summary>
        [Htmlayout.Click("#btn_del")]
        void OnDelGoods(Element e)
        {
            Element selType = Q("#goods_tabs>.strip > [selected]");
            int type = selType.AttrInt("type", 0);
            Element list = Q(string.Format("#goods_list{0}", type));
            if (list.Q("tr:checked") == null)
            {
                Alert("请选择要删除的单品!", false, "示例管理系统");
                return;
            }
            List<Element> deletingList = new List<Element>();
            list.ForEach(element =>
            {
                if (element.RecId() != 0)
                {
                    element.SetAttr("deleted", string.Empty).SetAttr("changed", string.Empty).SetState(0, ElementState.STATE_CHECKED);
                }
                else
                {
                    deletingList.Add(element);
                }
            }, "tr:not(.header):checked");
            deletingList.ForEach(el => { el.Destroy(); });
            list.Xcall("fix_seq");
        }

        [Htmlayout.Click("[import_code=gift_rule_goods] button")]
        void OnImportGoods(Element btn, BehaviorArguments evt)
        {
            // A null result ends the handler. Imported rows of type 1 are added as specs and all
            // other types as suites, into the currently selected goods table.
            RowSet rst = Q("[import_code=gift_rule_goods]").importQuery("setting.strategy.GiftRule.queryImport", false);
            if (rst == null)
            {
                return;
            }
            Element selType = Q("#goods_tabs>.strip > [selected]");
            int type = selType.AttrInt("type", 0);
            Element list = Q(string.Format("#goods_list{0}", type));

            foreach (Row row in rst)
            {
                if (row["type"].ToInteger() == 1)
                {
                    AddGoods(list, row["target_id"].ToInteger(), false);
                }
                else
                {
                    AddGoods(list, row["target_id"].ToInteger(), true);
                }
            }
        }

        [Htmlayout.Click("[import_code=import_gift] button")]
        void OnImportGift(Element btn, BehaviorArguments evt)
        {
            // This import passes true rather than false and reads a "num" column, which AddGift
            // uses as the quantity to add.
            RowSet rst = Q("[import_code=import_gift]").importQuery("setting.strategy.GiftRule.queryImport", true);
            if (rst == null)
            {
                return;
            }
            Element selType = Q("#gift_tabs>.strip > [selected]");
            int type = selType.AttrInt("type", 0);
            Element list = Q(string.Format("#gift_list{0}", type));

            foreach (Row row in rst)
            {
                if (row["type"].ToInteger() == 1)
                {
                    AddGift(list, row["target_id"].ToInteger(), row["num"].ToDecimal(), false);
                }
                else
                {
                    AddGift(list, row["target_id"].ToInteger(), row["num"].ToDecimal(), true);
                }
            }
        }

        // 赠品选择
        [Htmlayout.Click("#btn_new")]
        [Htmlayout.MouseClick("#btn_new_spec")]
        void OnNewGiftSpec(Element e)
        {
            // WithNumber makes the dialog return a quantity for each spec. Numbers[i] pairs with
            // SpecIds[i].
            Element selType = Q("#gift_tabs>.strip > [selected]");
            selType.SetState(ElementState.STATE_CURRENT);
            int type = selType.AttrInt("type", 0);
            Element list = Q(string.Format("#gift_list{0}", type));

            OmsGoodsSpecSelectParams param = new OmsGoodsSpecSelectParams { Multiple = true, WithNumber = true, queryMyWhStockSpec = true };
            if (this.DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, param) == IDOK)
            {
                for (int i = 0; i < param.SpecIds.Count; i++)
                {
                    AddGift(list, param.SpecIds[i], param.Numbers[i], false);
                }
            }
        }

        [Htmlayout.MouseClick("#btn_new_suite")]
        void OnNewGiftSuite(Element e)
        {
            // Suites chosen here are always added with a quantity of 1.
            Element selType = Q("#gift_tabs>.strip > [selected]");
            selType.SetState(ElementState.STATE_CURRENT);
            int type = selType.AttrInt("type", 0);
            Element list = Q(string.Format("#gift_list{0}", type));

            GoodsSuiteSelectParams param = new GoodsSuiteSelectParams { Multiple = true };
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param) == IDOK)
            {
                for (int i = 0; i < param.SuiteInfoList.Count; i++)
                {
                    AddGift(list, param.SuiteInfoList[i].SuiteId, 1, true);
                }
            }
        }

        /// <summary>
        /// An existing row, matched on id and suite flag, has the quantity added to its total, so 2
        /// plus 3 gives 5. It is then marked changed, un-deleted and checked. A new row is cloned
        /// from #gift_template with the given quantity.
        /// </summary>
        void AddGift(Element el, int specId, decimal selNum, bool isSuite)
        {
            Element existing = el.Q(string.Format("tr[rec_id={0}][data-is_suite={1}]", specId, isSuite ? 1 : 0));
            if (existing != null)
            {
                decimal oldNum = existing.Field("gift_num").DecimalValue;
                existing.Field("gift_num").SetValue(oldNum + selNum);
                existing.SetAttr("changed", string.Empty).RemoveAttr("deleted");
                existing.SetState(ElementState.STATE_CHECKED, 0);
                el.Xcall("fix_seq");
                return;
            }
            else if (!isSuite)
            {
                Row row = DB.Row("setting.strategy.GiftRule.getSpec", specId);
                Element node =
                Q("#gift_template > tr").Clone().AppendTo(el).
                    Bind(row, "spec_id", "setting.strategy.GiftRule.getSpec").
                    SetAttr("data-is_suite", 0)
                    .SetAttr("changed", string.Empty);
                node.Q("[field=gift_num]").SetValue(selNum);
            }
            else
            {
                Row row = DB.Row("setting.strategy.GiftRule.getSuite", specId);
                Element node =
                Q("#gift_template > tr").Clone().AppendTo(el).
                    Bind(row, "spec_id", "setting.strategy.GiftRule.getSuite").
                    SetAttr("data-is_suite", 1)
                    .SetAttr("changed", string.Empty);
                node.Q("[field=gift_num]").SetValue(selNum);
            }
        }

        /// <summary>
        /// Works like OnDelGoods, and also zeroes gift_num on kept rows. Because deleted rows skip
        /// the zero check, they can still be saved.
        /// </summary>
        [Htmlayout.Click("#btn_delete")]
        void OnDelGift(Element e)
        {
            Element selType = Q("#gift_tabs>.strip > [selected]");
            int type = selType.AttrInt("type", 0);
            Element list = Q(string.Format("#gift_list{0}", type));
            if (list.Q("tr:checked") == null)
            {
                Alert("请选择要删除的单品!", false, "示例管理系统");
                return;
            }
            List<Element> deletingList = new List<Element>();
            list.ForEach(element =>
            {
                if (element.RecId() != 0)
                {
                    element.SetAttr("deleted", string.Empty).SetAttr("changed", string.Empty).SetState(0, ElementState.STATE_CHECKED);
                    element.Field("gift_num").SetValue(0);
                }
                else
                {
                    deletingList.Add(element);
                }
            }, "tr:not(.header):checked");
            deletingList.ForEach(el => { el.Destroy(); });
            list.Xcall("fix_seq");
        }

        /// <summary>
        /// Closing one of the three dropdowns copies its text into a display element.
        /// </summary>
        [Htmlayout.PopupDismissed("#sel_shop,#sel_logistics,#sel_warehouse")]
        void OnChangeDropDown(Element e)
        {
            string text = e.Text;
            // Only the first line is kept; text with no "\r\n" is kept whole.
            int lineEnd = text.IndexOf("\r\n");
            if (lineEnd >= 0) text = text.Substring(0, lineEnd);
            // The display element is the second sibling after the dropdown, so the markup must
            // keep that layout.
            Element el = e.Next().Next();
            el.SetValue(text);
        }

        /// <summary>
        /// oldType keeps repeated closes with no change from resetting the blocks. Otherwise every
        /// condition block is hidden, then each type in the comma list is shown, so "4,5" shows
        /// blocks 4 and 5. An empty value leaves all blocks hidden.
        /// </summary>
        [Htmlayout.PopupDismissed("#sel_rule")]
        void ChangeRuleType()
        {
            string newType = Q("#sel_rule").StringValue;
            if (oldType.Equals(newType))
            {
                return;
            }
            oldType = newType;
            Q("#condition").ForEach(e => { e.SetAttr("deleted", " "); }, "div[type]");
            if (newType != string.Empty)
            {
                string[] newTypes = newType.Split(',');
                foreach (string c in newTypes)
                {
                    Q(string.Format("#condition div[type={0}]", c)).SetAttr("deleted", null);
                }
            }
        }

        [Htmlayout.Click("#sel_rule>popup>div>button:first-child")]
        void ClickSelAll()
        {
            // Shows the block for every visible option. Blocks already shown are left as they are.
            Q("#sel_rule").ForEach(element =>
            {
                if (element.IsVisible())
                {
                    int value = element.AttrInt("value", 0);
                    Q(string.Format("#condition div[type={0}]", value)).SetAttr("deleted", null);
                }
            }, "option");
        }

        [Htmlayout.Click("#sel_rule>popup>div>button:nth-child(2)")]
        void ClickInverse()
        {
            // Hides every condition block, then shows only those whose options are currently
            // checked.
            Q("#condition").ForEach(e => { e.SetAttr("deleted", " "); }, "div[type]");
            ForEach(element =>
            {
                int value = element.AttrInt("value", 0);
                Q(string.Format("#condition div[type={0}]", value)).SetAttr("deleted", null);
            }, "#sel_rule > popup > widget > option:checked");
        }

        [Htmlayout.Click("#sel_rule>popup>div>button:nth-child(3)")]
        void ClickReset()
        {
            // Hides every condition block. The checked options are left as they are.
            Q("#condition").ForEach(e => { e.SetAttr("deleted", string.Empty); }, "div[type]");
        }

        /// <summary>
        /// The same rule as in OnLoad applies here: a value of 1 shows the div[limited] next to the
        /// clicked flag, and any other value hides it.
        /// </summary>
        [Htmlayout.Click("[field=bspecify_multiple],[field=bclass_multiple],[field=bbrand_multiple],[field=breceivable_multiple],[field=bspecify_spec_multiple]")]
        void OnMultiple(Element e)
        {
            int paramValue = e.IntegerValue;
            Element parent = e.SelectParent("div");
            parent.Q("div[limited]").SetAttr("deleted", paramValue == 1 ? null : string.Empty);
        }

        [Htmlayout.Click("[field='bspecify_amount_multiple']")]
        void OnAmountMultiple(Element e)
        {
            // A value of 1 switches to multiple mode: the range rows are hidden, min and max reset
            // to 0, and the multiple rows shown. Any other value shows the range rows and hides
            // the multiple rows, setting the count to 0 and clearing the limit.
            int paramValue = e.IntegerValue;
            Element parent = e.SelectParent("div");
            if (paramValue == 1)
            {
                A(".specify_amount_range").ForEach(r =>
                {
                    r.SetAttr("deleted", string.Empty);
                });
                Q("[field='min_specify_amount']").SetValue(0);
                Q("[field='max_specify_amount']").SetValue(0);
                A(".specify_amount_multi").ForEach(r =>
                {
                    r.SetAttr("deleted", null);
                });
            }
            else
            {
                A(".specify_amount_range").ForEach(r =>
                {
                    r.SetAttr("deleted", null);
                });
                A(".specify_amount_multi").ForEach(r =>
                {
                    r.SetAttr("deleted", string.Empty);
                });
                Q("[field='specify_amount_count']").SetValue(0);
                Q("[field='limit_specify_amount_count']").SetValue(string.Empty);
            }
        }

        [Htmlayout.Click("#btn_add_area")]
        void OnBuyerArea(Element e)
        {
            // The current list is passed to the dialog. Only OK replaces buyerArea and rebuilds
            // the text, in the same "province city," format used at load.
            AreaSelectParams param = new AreaSelectParams { Title = "客户地区选择", SelectedArea = this.buyerArea };
            if (this.DoModal<AreaSelectWindow, AreaSelectParams>(null, param) == IDOK)
            {
                buyerArea = param.SelectedArea;
                StringBuilder sbDetail = new StringBuilder();
                foreach (AddressItem addr in param.SelectedArea)
                {
                    sbDetail.Append(addr.ProvinceName);
                    sbDetail.Append(" ");
                    sbDetail.Append(addr.CityName);
                    sbDetail.Append(",");
                }
                Q("#buyer_area").SetValue(sbDetail.ToString());
            }
        }

        [Htmlayout.SelectChanged("#api_goods_type")]
        void ChangeApiGoodsType()
        {
            // Sets the keyword labels for the ID, code or property mode. Property mode counts rows
            // instead of quantity. Any other value leaves the labels as they were. The
            // just-condition tips are then refreshed, since they depend on this type.
            int apiGoodsType = Q("#api_goods_type").Value.ToInteger();
            switch (apiGoodsType)
            {
                case (int)API_GOODSSPEC_WORD_TYPE.ID:
                    Q("#goods_key_word").SetValue("平台货品ID");
                    Q("#spec_key_word").SetValue("平台规格ID");
                    Q("#api_goods_type_checktip3").SetValue("最小数量");
                    break;
                case (int)API_GOODSSPEC_WORD_TYPE.NO:
                    Q("#goods_key_word").SetValue("平台货品编码");
                    Q("#spec_key_word").SetValue("平台规格编码");
                    Q("#api_goods_type_checktip3").SetValue("最小数量");
                    break;
                case (int)API_GOODSSPEC_WORD_TYPE.PROPERTY:
                    Q("#goods_key_word").SetValue("平台货品名称关键字");
                    Q("#spec_key_word").SetValue("平台规格名称关键字");
                    Q("#api_goods_type_checktip3").SetValue("最小条数");
                    break;
            }
            OnChangedGoodsJustCondition();
        }

        [Htmlayout.SelectChanged("#exclude_api_goods_type")]
        void ChangeExcludeApiGoodsType()
        {
            // Only the ID and property modes relabel the exclude fields. Any other value leaves
            // the labels unchanged.
            int apiGoodsType = Q("#exclude_api_goods_type").Value.ToInteger();
            switch (apiGoodsType)
            {
                case (int)API_GOODSSPEC_WORD_TYPE.ID:
                    Q("#exclude_goods_key_word").SetValue("平台货品ID");
                    Q("#exclude_spec_key_word").SetValue("平台规格ID");
                    break;
                case (int)API_GOODSSPEC_WORD_TYPE.PROPERTY:
                    Q("#exclude_goods_key_word").SetValue("平台货品名称关键字");
                    Q("#exclude_spec_key_word").SetValue("平台规格名称关键字");
                    break;
            }
        }

        [Htmlayout.SelectChanged("#goods_word_just_condition")]
        void OnChangedGoodsJustCondition()
        {
            // GIFT mode shows the max pack count and the calculation tips. The code and ID types
            // count quantities, and other types count rows. Any other mode hides both and shows
            // one tip explaining that keywords and minimums only filter.
            int goodsWordJustCondition = Q("#goods_word_just_condition").IntegerValue;
            int apiGoodsType = Q("#api_goods_type").IntegerValue;
            if (goodsWordJustCondition == (int)GIFT_GOODS_WORD_JUST_CONDITION.GIFT)
            {
                Q("#max_api_pack_count").SetStyleAttr("display", "block");
                Q("#just_as_condition_tips").SetStyleAttr("display", "none");
                Q("#api_goods_type_checktip").SetStyleAttr("display", "block");
                bool countsQuantity = apiGoodsType == (int)API_GOODSSPEC_WORD_TYPE.NO || apiGoodsType == (int)API_GOODSSPEC_WORD_TYPE.ID;
                Q("#api_goods_type_checktip1").SetValue(countsQuantity ? "满足要求的原始单货品数量" : "满足要求的原始单货品条数");
                Q("#api_goods_type_checktip2").SetValue(countsQuantity ? "最小数量" : "最小条数");
                ForEach(element =>
                {
                    element.SetAttr("title", countsQuantity ? "每种货品数量/最小数量，再求和" : "每种货品条数/最小条数，再求和");
                }, ".single_cal");
                ForEach(element =>
                {
                    element.SetAttr("title", countsQuantity ? "所有货品数量和/最小数量" : "所有货品条数和/最小条数");
                }, ".mixed_cal");
            }
            else
            {
                Q("#max_api_pack_count").SetStyleAttr("display", "none");
                Q("#just_as_condition_tips").SetStyleAttr("display", "block").SetValue(apiGoodsType == (int)API_GOODSSPEC_WORD_TYPE.NO || apiGoodsType == (int)API_GOODSSPEC_WORD_TYPE.ID ? "关键词和最小数量仅作为筛选条件，满足关键字及数量即赠送" : "关键词和最小条数仅作为筛选条件，满足关键字及条数即赠送");
                Q("#api_goods_type_checktip").SetStyleAttr("display", "none");
            }
        }

        [Htmlayout.SelectChanged("[field=gift_list_seq]")]
        void ChangeGiftListSeq()
        {
            // Mixed sending shows the per-gift quantity block and disables every .add_gift
            // control. List-one and list-two modes show the top SKU send count.
            if (Q("[field=gift_list_seq]").IntegerValue == (int)GIFT_LIST_SEQ.MIX_GIFT_SEND)
            {
                Q("#per_gift_num_div").RemoveAttr("deleted");
                Q("#gift_tabs").ForEach(e => { e.SetState(ElementState.STATE_DISABLED, 0); }, ".add_gift");
            }
            else
            {
                Q("#per_gift_num_div").SetAttr("deleted", string.Empty);
                Q("#gift_tabs").ForEach(e => { e.SetState(0, ElementState.STATE_DISABLED); }, ".add_gift");
            }

            if (Q("[field=gift_list_seq]").IntegerValue == (int)GIFT_LIST_SEQ.GIFT_LIST_ONE || Q("[field=gift_list_seq]").IntegerValue == (int)GIFT_LIST_SEQ.GIFT_LIST_TWO)
            {
                Q("#top_sku_send_num").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#top_sku_send_num").SetStyleAttr("display", "none");
            }

            // Called last because the .add_gift1 state depends on the sequence value set just
            // above.
            ChangeMixedGiftType();
        }

        [Htmlayout.SelectChanged("[field=mixed_gift_type]")]
        void ChangeMixedGiftType()
        {
            // Only mixed sending with a type other than list one disables .add_gift1. OnSave
            // clears gift rows in that same case.
            if (Q("[field=gift_list_seq]").IntegerValue == (int)GIFT_LIST_SEQ.MIX_GIFT_SEND && Q("[field=mixed_gift_type]").IntegerValue != (int)MIXED_GIFT_TYPE.GIFT_LIST_ONE)
            {
                Q(".add_gift1").SetState(ElementState.STATE_DISABLED, 0);
            }
            else
            {
                Q(".add_gift1").SetState(0, ElementState.STATE_DISABLED);
            }
        }

        [Htmlayout.SelectChanged("#customer_type")]
        void OnBuyTimesCustomerType()
        {
            // Type 1 is the new-customer mode. OnLoad sets it when it finds -99 counts, and OnSave
            // writes -99 back.
            int type = Q("#customer_type").IntegerValue;
            if (type == 1)
            {
                Q("#old_customer").SetStyleAttr("display", "none");
                Q("#new_customer").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#old_customer").SetStyleAttr("display", "block");
                Q("#new_customer").SetStyleAttr("display", "none");
            }
        }

        [Htmlayout.Click("#btn_query_by_group")]
        void OnQueryByGroup()
        {
            // Uses the same integer check as OnSave. The dialog's result does not change anything
            // here.
            string ruleGroup = Q("#rule_info").Field("rule_group").StringValue;
            if (!Utils.IsInteger(ruleGroup))
            {
                Alert("分组请填写整数", false, "示例管理系统");
                return;
            }
            int group = Q("[field=rule_group]").IntegerValue;
            if (this.DoModal<GiftRuleByGroupWindow, int>(null, group) != IDOK)
            {
                return;
            }
        }

        [Htmlayout.Click("#btn_crm_prop_set")]
        public void OnClickCrmPropSet()
        {
            // The dialog edits a copy passed in param. crmPropJson changes only on OK.
            CustomerAttrInfoParams param = new CustomerAttrInfoParams { jsonStr = this.crmPropJson };

            if (this.DoModal<GiftRuleCrmPropWindow, CustomerAttrInfoParams>(null, param) == IDOK)
            {
                this.crmPropJson = param.jsonStr;
            }
        }

        #region 指定商品金额计算
        [SelectChanged("#sel_specify_amount_cal_type")]
        void OnSpecifyAmountCalType(Element e)
        {
            // In absolute-value mode the sum and multiple switches are hidden and reset to 0, the
            // limit is cleared and the range rows are shown. Other modes only show the two
            // switches again.
            int specifyAmountCalType = Q("#sel_specify_amount_cal_type").IntegerValue;
            if (specifyAmountCalType == (int)GIFT_SPECIFY_AMOUNT_CAL_TYPE.ABSOLUTE_VALUE)
            {
                Q("#che_is_specify_sum").SetStyleAttr("display", "none");
                Q("[field='bspecify_amount_multiple']").SetStyleAttr("display", "none");
                A(".specify_amount_multi").ForEach(el => { el.SetAttr("deleted", string.Empty); });
                A(".specify_amount_range").ForEach(el => { el.SetAttr("deleted", null); });
                Q("#che_is_specify_sum").SetValue(0);
                Q("[field='bspecify_amount_multiple']").SetValue(0);
                Q("[field='limit_specify_amount_count']").SetValue(string.Empty);
            }
            else
            {
                Q("#che_is_specify_sum").SetStyleAttr("display", "block");
                Q("[field='bspecify_amount_multiple']").SetStyleAttr("display", "block");
            }
        }
        #endregion

        #region 平台货品规格优惠额

        [Click("#btn_edit_api_goodsspec_price_rule")]
        private void OnClickBtnEditApiGoodsspecPrice()
        {
            // The current execute type and rule list go to the dialog. On OK, both are replaced
            // and the summary text is rebuilt.
            int executeType = Q("[field='api_goods_id_price_exe_type']").GetValue().ToInteger();
            GiftApiGoodsSpecParams param = new GiftApiGoodsSpecParams { ExecuteType = executeType, ApiGoodsSpecPriceRuleList = this.apiGoodsSpecPriceRuleList };
            if (this.DoModal<giftApiGoodsSpecRuleEdit, GiftApiGoodsSpecParams>(null, param) == IDOK)
            {
                this.apiGoodsSpecPriceRuleList = param.ApiGoodsSpecPriceRuleList;
                string apiGoodsSpecPriceRuleStr = string.Empty;
                foreach (var apiGoodsSpecPriceRule in param.ApiGoodsSpecPriceRuleList)
                {
                    apiGoodsSpecPriceRuleStr += "平台货品ID:" + apiGoodsSpecPriceRule.ApiGoodsId + apiGoodsSpecPriceRule.RelationType + apiGoodsSpecPriceRule.Value + ";";
                    // The text stops growing after the first entry that pushes it past 1024
                    // characters. That entry is kept, so the text can slightly exceed 1024.
                    if (apiGoodsSpecPriceRuleStr.Length > 1024)
                    {
                        break;
                    }
                }
                Q("#edit_api_goodsspec_price_rule").SetValue(apiGoodsSpecPriceRuleStr);

                // The chosen execute type is written to the field as well as to the instance
                // field.
                Q("[field='api_goods_id_price_exe_type']").SetValue(param.ExecuteType);
                this.apiGoodsIdPriceExecuteType = param.ExecuteType;
                this.isUpdateApiGoodsIdPrice = true;
            }
        }
        #endregion
    }
}
