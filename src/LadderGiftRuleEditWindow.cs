/*
 * Drives a dialog that creates, edits or copies a tiered gift rule, either an amount ladder
 * (ladderType 0) or a count ladder (ladderType 1), with up to five tiers. Each tier holds a
 * threshold, a max_gift_send_pack_count value, an optional list of required goods and a list of
 * gifts. OnLoad fills the main fields and the tiers from the database, growing tiers through the
 * same add-tier handler the user clicks, and the ladderLevel field tracks the top visible tier
 * throughout. Goods rows stay in the DOM and are marked with new, changed or deleted attributes by
 * AddSpec and the delete handler; OnBtnSave reads those marks to split rows into add, change and
 * delete lists and sends them, with the tier list and main fields, in one insertOrUpdateRule call.
 * LostFocus and change handlers insert or remove inline tip elements beside fields, and save runs
 * them again when validation fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using CommonUtil;
using Htmlayout;

namespace LorreZo.Control
{
    /// <summary>
    /// Ladder_gift_rule 修改
    /// </summary>
    [Window(View = "setting/strategy/ladder_gift_rule_edit.html", Style = Style.WS_OVERLAPPED,
        Width = 900, Height = 600)]
    internal class LadderGiftRuleEditWindow : BaseWindow<RuleParams>
    {
        private class LadderGiftRule
        {
            public string ruleNo;
            public string ruleName;
            public string shopList;
            public int enoughGiftType;
            public decimal limitGiftStock;
            public string timeType;
            public string remark;
            public string ladderType;
            public string amountType;
        }
        /// <summary>
        /// One instance per visible tier is built in OnBtnSave, numbered from 1 upward, and passed
        /// to insertOrUpdateRule as the tier list.
        /// </summary>
        private class LadderGiftSendLevel
        {
            public int ladderLevel;
            public decimal amount;
            public string amountType;
            public int maxGiftSendPackCount;
        }
        /// <summary>
        /// One instance per goods row is built in OnBtnSave; goodsType is GOODS, GIFT or
        /// EXCEPT_GOODS, and recId is filled only for changed and deleted rows, so new rows keep 0.
        /// </summary>
        private class LadderGiftSendGoods
        {
            public int recId;
            public int ladderLevel;
            public string goodsType;
            public int specId;
            public int isSuite;
            public decimal giftNum;
        }

        /// <summary>
        /// Number of the top visible tier, kept between 1 and 5 by the add and delete handlers;
        /// OnBtnSave reads tiers 1 through this value.
        /// </summary>
        private int ladderLevel = 1;
        /// <summary>
        /// Tier count stored on the loaded rule, or null for a new rule or a copy; AddGoodsByRuleId
        /// uses it as the loop bound, and deleting the top tier lowers it by one when the two are
        /// equal.
        /// </summary>
        private int? ruleMaxLevel = null;//编辑某个阶梯最大的level
        /// <summary>
        /// Rule status read from the database; when editing, a value above 1 disables the save
        /// button, and a copy resets it to 1.
        /// </summary>
        private int status = 1;
        //汉字
        string[] transfer = { "零", "一", "二", "三", "四", "五", "六" };
        //销售总额/实际收款/应收金额（不含邮费）
        string[] transferAmountType = { "TOTAL_AMOUNT", "RECEIVABLE", "RECEIVABLE_EXCEPT" };

        /// <summary>
        /// In edit mode the rule row fills the main fields and sets #amount_type to the position of
        /// the stored amount_type string in transferAmountType. For example, RECEIVABLE selects
        /// option 1, and a value matching no entry leaves the selection unchanged.
        /// </summary>
        protected override void OnLoad()
        {
            if (args.ruleId != null)
            {
                var rule = DB.Row("setting.strategy.LadderGiftRule.getRuleById", args.ruleId);
                Q("#main_info").Field("rule_name").SetValue(rule["rule_name"]);
                Q("#main_info").Field("shop_list").SetValue(rule["shop_list"]);
                Q("#main_info").Field("start_time").SetValue(rule["start_time"]);
                Q("#main_info").Field("end_time").SetValue(rule["end_time"]);
                Q("#main_info").Field("time_type").SetValue(rule["time_type"]);
                
                Q("#main_info").Field("enough_gift_type").SetValue(rule["enough_gift_type"]);
                Q("#main_info").Field("limit_gift_stock").SetValue(rule["limit_gift_stock"]);
                Q("#main_info").Field("remark").SetValue(rule["remark"]);
                int count = 0;
                //金额计算方式选中
                for (int i = 0; i < transferAmountType.Length; i++)
                {
                    if (transferAmountType[i].Equals(rule["amount_type"]))
                    {
                        Q("#amount_type").SetValue(i);
                    }
                }
                ruleMaxLevel = rule["ladder_level"].ToInteger();
                status = rule["status"].ToInteger();
            }
            // Amount ladders hide the buy-condition lists and count labels, while count ladders
            // hide the threshold inputs and amount labels, so each tier shows only the inputs that
            // ladder type uses.
            if (args.ladderType == 0)
            {
                SetTitle("新建金额满赠");
                A(".buy_style").ForEach(o =>
                    o.SetStyleAttr("display", "none"));//非购买条件
                A(".num_style").ForEach(o =>
                    o.SetStyleAttr("display", "none"));//非满件数
            }
            else if (args.ladderType == 1)
            {
                SetTitle("新建件数满赠");
                A(".amount").ForEach(o =>
                    o.SetStyleAttr("display", "none"));//非门槛
                A(".amount_style").ForEach(o =>
                    o.SetStyleAttr("display", "none"));//非满金额
            }

            // Tiers are filled before the copy block below, because that block marks every bound
            // row and the rows must already exist when it runs.
            AddGoodsByRuleId(ruleMaxLevel, args.ruleId);
            Q(".other_style").FindFirst(".goods_list").DbBind("setting.strategy.LadderGiftRule.getGoodsByRuleId", args.ruleId, null, "EXCEPT_GOODS");
            // If the rule has any EXCEPT_GOODS rows, the other-setting switch is turned on and its
            // handler is called directly so the panel holding those rows is visible.
            if (Q(".other_style").FindFirst(".goods_list").AllRowsId().Count > 0)
            {
                Q("#other_setting_chenge").SetValue(true);
                OnClickOtherSetting(Q("#other_setting_chenge"));
            }

            // A copy drops the rule id and the stored tier count so the save inserts a new rule.
            // It also adds the new attribute to every bound row, which makes the tr[new] selectors
            // in OnBtnSave send all of them as additions.
            if (args.copy)
            {
                args.ruleId = null;
                ruleMaxLevel = null;
                A(".goods_list").ForEach(o=>
                    o.Rows().ForEach(row=>
                        row.SetAttr("new", string.Empty)));
                status = 1;
            }
            // Runs the amount-type handler once so every .append_text label shows the selected
            // option's text from the start.
            OnSelectChanged(Q("#amount_type"));
            if (args.ruleId != null)
            {
                //编辑中优惠判断
                string startTime = Q("#main_info").Field("start_time").GetValue().ToString();
                DateTime startDateTime = DateTime.Parse(startTime);
                // Only an existing rule (not a copy) reaches here; a status above 1 locks the save
                // button.
                if (status > 1)
                {
                    Q("#btn_save").SetState(ElementState.STATE_DISABLED,0);
                }
            }
            this.Maximize();
        }

        //编辑时添加数据
        private void AddGoodsByRuleId(int? level, int? ruleId)
        {
            if (level == null || ruleId == null)
                return;
            while (level != null && level >= ladderLevel)
            {
                Row sendLevel = DB.Row("setting.strategy.LadderGiftRule.getSendLevelByRuleId", ruleId, ladderLevel);
                Q("#detail_leval" + ladderLevel).FindFirst(".amount").Field("amount").SetValue(sendLevel["amount"]);
                Q("#detail_leval" + ladderLevel).Field("max_gift_send_pack_count").SetValue(sendLevel["max_gift_send_pack_count"]);
                // The buy-condition list is bound only for count ladders; both ladder types bind
                // the gift list.
                if (args.ladderType == 1)
                {
                    Q("#detail_leval" + ladderLevel).FindFirst(".buy_style").FindFirst(".goods_list")
                    .DbBind("setting.strategy.LadderGiftRule.getGoodsByRuleId", ruleId, ladderLevel, "GOODS");
                }
                Q("#detail_leval" + ladderLevel).FindFirst(".gift_style").FindFirst(".goods_list")
                .DbBind("setting.strategy.LadderGiftRule.getGoodsByRuleId", ruleId, ladderLevel, "GIFT");
                // Adds the next tier only while more stored tiers remain; after the last stored
                // tier the loop breaks, so ladderLevel ends equal to level.
                if (level != null && ladderLevel < level)
                {
                    OnClickAddNewDetail();
                }
                else
                {
                    break;
                }
            }
        }

        //file=util/html/setting/strategy/ladder_gift_rule_edit.html, area-name=add_new_detail
        /// <summary>
        /// 添加新优惠
        /// </summary>
        [Click("#add_new_detail")]
        void OnClickAddNewDetail()
        {
            // Caps the ladder at five tiers, which also keeps transfer[ladderLevel + 1] within the
            // seven-entry array (index 6 at most).
            if (ladderLevel == 5)
            {
                Alert("目前最多只能添加到五级优惠");
                return;
            }
            //第一次不隐藏
            if (ladderLevel != 1)
            {
                // Hides the delete link of the current top tier, so only the newest tier can be
                // deleted; OnClickDelete shows it again when that tier becomes the top one.
                Q("#detail_leval" + ladderLevel + " .leval_delete").SetStyleAttr("display", "none");
            }
            ladderLevel++;
            // A tier hidden by delete still holds this id, so it is removed before the new tier
            // is cloned.
            if (Q("#detail_leval" + ladderLevel) != null)
            {
                Q("#detail_leval" + ladderLevel).Destroy();
            }
            // Example: going from tier 2 to 3, the clone is labelled with transfer[3] plus 级优惠,
            // and the add button's text moves to transfer[4].
            Element detail_info = Q("#detail_info_template").Clone();
            detail_info.FindFirst(".leval_discount").SetText(transfer[ladderLevel] + "级优惠");
            Q("#add_new_detail").SetText("添加" + transfer[ladderLevel + 1] + "级优惠");
            Q("#detail_info").Append(detail_info);
            detail_info.SetStyleAttr("display", "block");
            detail_info.SetAttr("id", "detail_leval" + ladderLevel);
            // The template's buy and gift lists both carry id goods_list. Each gets a ladder_level
            // attribute, which AddSpec and OnBtnSave read, and a per-tier id that AddSpec's
            // duplicate lookup builds into its selector.
            detail_info.FindFirst(".buy_style").FindFirst("#goods_list").SetAttr("ladder_level", ladderLevel);
            detail_info.FindFirst(".gift_style").FindFirst("#goods_list").SetAttr("ladder_level", ladderLevel);
            detail_info.FindFirst(".buy_style").FindFirst("#goods_list").SetAttr("id", "goods_list" + ladderLevel);
            detail_info.FindFirst(".gift_style").FindFirst("#goods_list").SetAttr("id", "goods_list" + ladderLevel);
            // At five tiers the add button is hidden; OnClickDelete shows it again once the count
            // drops back to 4.
            if (ladderLevel == 5)
            {
                Q("#add_new_detail").SetStyleAttr("display", "none");
            }
        }

        //是否开启其他设置
        [Click("[key='other_setting']")]
        void OnClickOtherSetting(Element e)
        {
            if (e.BoolValue)
            {
                Q("#other_setting").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#other_setting").SetStyleAttr("display", "none");
            }
        }

        /// <summary>
        /// 优惠删除
        /// </summary>
        /// <param name="e"></param>
        [MouseClick(".leval_delete")]
        void OnClickDelete(Element e)
        {
            // The link's grandparent is taken as the tier container, so this depends on the view's
            // nesting.
            Element detail_info = e.Parent.Parent; //detail_leval1
            detail_info.SetStyleAttr("display", "none");
            // Keeps the stored tier count in step when the deleted tier was the last stored one.
            if (ruleMaxLevel != null && ruleMaxLevel == ladderLevel)
            {
                ruleMaxLevel -= 1;
            }
            ladderLevel--;
            //添加的优惠第一个不显示
            if (ladderLevel != 1)
            {
                Q("#detail_leval" + ladderLevel + " .leval_delete").SetStyleAttr("display", "block");
            }
            if (ladderLevel == 4)
            {
                Q("#add_new_detail").SetStyleAttr("display", "block");
            }
            // Example: deleting tier 3 leaves ladderLevel at 2, and the button text uses
            // transfer[3].
            Q("#add_new_detail").SetText("添加" + transfer[ladderLevel + 1] + "级优惠");
        }

        /// <summary>
        /// 购买条件添加规格
        /// </summary>
        /// <param name="e"></param>
        [Click("#btn_add")]
        [MouseClick("#btn_add_spec")]
        void OnClickAddSpec(Element e)
        {
            // Walks five parents up from the clicked button to reach the block holding the target
            // list; the first .goods_list in that block receives the picked goods.
            Element tag = e.Parent.Parent.Parent.Parent.Parent;
            var param = new OmsGoodsSpecSelectParams
            {
                WithNumber = true,
                Multiple = true,
            };
            Element goodsList = tag.FindFirst(".goods_list");
            // The picker returns spec ids and quantities together, because WithNumber is set.
            // AddSpec receives them with isSuite false.
            if (DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, param) == IDOK)
            {
                AddSpec(param.SpecIds, param.Numbers, goodsList, false);
            }
        }

        //删除
        [Click("#btn_del")]
        void OnClickDel(Element e)
        {
            // The delete button sits three levels below the block whose first .goods_list it acts
            // on.
            Element tag = e.Parent.Parent.Parent;
            Element goodsList = tag.FindFirst(".goods_list");
            var rows = goodsList.SelectedRows();
            if (rows.Count == 0)
            {
                Alert("请选择要删除的记录");
                return;
            }
            if (!Confirm("确定从列表中删除?"))
                return;
            //替身无法删除，我们采用设置AttrName为deleted表示删除优化方案
            goodsList.ForEach(element =>
            {
                // A row with a nonzero RecId came from the database. It stays in the DOM, gains
                // the deleted attribute and is unchecked, so OnBtnSave can report it in the delete
                // list.
                if (element.RecId() != 0)
                {
                    element.SetAttr("deleted", string.Empty, false).SetState(0, ElementState.STATE_CHECKED);
                }
                else
                {
                    // A row with RecId 0 was added in this session and has nothing to delete in
                    // storage. It is tagged and then removed from the DOM by the next statement.
                    element.SetAttr("delayDeleted", 1, false);
                }
            }, "tr:not(.header):checked");
            //DOM删除带有delayDeleted的项
            goodsList.A(":root>tr[delayDeleted]").ForEach(o => o.Destroy(false, false));//refresh=none
            //修改序号
            goodsList.Update().Xcall("fix_seq");
        }
        //添加goods_new_goods_suite file=util/html/strategy/ladder_gift_rule_edit.html 
        /// <summary>
        /// 购买条件添加组合装
        /// </summary>
        /// <param name="e"></param>
        [MouseClick("#btn_add_suite")]
        void OnNewGoodsSuite(Element e)
        {
            // Same five-parent walk as OnClickAddSpec. Only the suite ids are taken from the
            // picker's info list and passed, with its Numbers, to AddSpec as suites.
            Element tag = e.Parent.Parent.Parent.Parent.Parent;
            Element goodsList = tag.FindFirst(".goods_list");
            GoodsSuiteSelectParams param = new GoodsSuiteSelectParams();
            param.Multiple = true;
            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param) == IDOK)
            {
                var suiteList = param.SuiteInfoList;
                List<int> suiteIdList = new List<int>();
                suiteList.ForEach(o =>
                {
                    suiteIdList.Add(o.SuiteId);
                });
                AddSpec(suiteIdList, param.Numbers, goodsList, true);
            }
        }

        [Click("[import_code=import_gift] button")]
        private void OnImportGoods(Element e)
        { 
            // A null result ends the import with no change to any list.
            RowSet rows = Q("[import_code=import_gift]").importQuery("setting.strategy.LadderGiftRule.queryImport", false);
            if (rows == null)
                return;
            Element tag = e.Parent.Parent.Parent.Parent.Parent;
            Element goodsList = tag.FindFirst(".goods_list");
            List<int> SpecIds = new List<int>();
            List<int> SuiteIds = new List<int>();
            List<decimal> specNum = new List<decimal>();
            List<decimal> suiteNum = new List<decimal>();
            List<Row> error = new List<Row>();
            // Rows with a non-empty error go to the error dialog. Rows with type 1 are treated as
            // specs and all other rows as suites, each id kept at the same position as its
            // quantity.
            foreach (Row row in rows)
            {
                if (row["error"] != null && row["error"].ToString().Length > 0)
                {
                    error.Add(row);
                    continue;
                }
                if (row["type"].ToInteger() == 1)
                {
                    SpecIds.Add(row["target_id"].ToInteger());
                    specNum.Add(row["num"].ToDecimal());
                }
                else
                {
                    SuiteIds.Add(row["target_id"].ToInteger());
                    suiteNum.Add(row["num"].ToDecimal());
                }
            }
            // Specs and suites are added in two calls because AddSpec takes one isSuite flag per
            // call; an empty id list returns early.
            AddSpec(SpecIds, specNum, goodsList, false);
            AddSpec(SuiteIds, suiteNum, goodsList, true);
            if (error.Count > 0)
            {
                var param = new ErrorListParams
                {
                    Title = "货品导入失败原因",
                    Head = new TupleList {
                    {"order_no","商家编码"},
                    {"error","失败原因"},
                },
                    Rows = error,
                };
                ErrorListWindow.Show(this, param);
            }
        }

        /// <summary>
        /// 购买条件添加规格 所有和购买条件添加规格相关的都用到该方法
        /// </summary>
        /// <param name="specIds">货品ID集合</param>
        /// <param name="numArr">数量</param>
        /// <param name="e">添加规格元素</param>
        private void AddSpec(List<int> specIds, List<decimal> numArr, Element e, bool isSuite)
        {
            Element template = Q("#goods_template >tr");
            if (specIds.Count == 0)
            {
                return;
            }
            RowSet rows = DB.Rows("setting.strategy.LadderGiftRule.getGoodsById", specIds, isSuite);
            if (rows == null)
            {
                return;
            }

            // The list's tier number is copied into each row before binding and is also part of
            // the duplicate lookup's selector.
            string ladderLevel = e.Attr("ladder_level");
            for (int i = 0; i < rows.Count; i++)
            {
                Row row = rows[i];
                row["ladder_level"] = ladderLevel;
                //the spec id or suite id.
                var goodsId = row["spec_id"];
                int type = isSuite ? 1 : 0;
                //防止在原有的基础上重复添加，避免显示倍数和实际添加的数量不相符的情况(当前标记的添加的数量)
                var element = e.Parent.FindFirst(String.Format("#goods_list{0} > tr[data-spec_id={1}][data-is_suite={2}]", ladderLevel, goodsId, type));
                if (element == null)
                {
                    var clone = template.Clone();
                    // New rows get the new attribute, which OnBtnSave collects as additions.
                    clone.AppendTo(e).Bind(row, string.Empty, "setting.strategy.LadderGiftRule.getGoodsById").SetAttr("new", 1);
                    if (numArr == null)
                    {
                        clone.Field("gift_num").SetValue(ModelUtils.ToGoodsNum(1));
                    }
                    else
                    {
                        clone.Field("gift_num").SetValue(ModelUtils.ToGoodsNum(numArr[i]));
                    }
                }
                else//货品和组合装已经存在 数量+1  
                {
                    //已经存在 + 初始化为0
                    bool delete = element.AttrExists("deleted");
                    // Clearing deleted and setting changed turns the row into an update. A row
                    // that also has new still goes out as an addition, because the changed
                    // selector excludes new rows.
                    element.RemoveAttr("deleted");
                    element.SetAttr("changed", string.Empty);
                    var numTag = element.Field("gift_num");
                    decimal totalNum = 0;
                    totalNum += numTag.DecimalValue;
                    if (numArr != null)
                    {
                        if (!delete)
                        {
                            // Example: an existing quantity of 2 plus an import of 3 gives 5, but
                            // if the row was marked deleted the quantity becomes 3.
                            totalNum += numArr[i];
                        }
                        else//如果删除状态下替身是存在的直接覆盖
                        {
                            totalNum = numArr[i];
                        }
                    }
                    numTag.SetValue(ModelUtils.ToGoodsNum(totalNum));
                }
            }
        }

        /// <summary>
        /// 选择金额计算方式
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("#amount_type")]
        void OnSelectChanged(Element e)
        {
            string text = e.FindFirst("#amount_type > popup > option:checked").Text;
            A(".append_text").ForEach(o => o.SetText(text));
        }

        //titile数据校验通过直接显示
        [LostFocus("#main_info [field='rule_name']")]
        void OnValueChange(Element e)
        {
            if (e == null)
            {
                return;
            }
            int index = e.Parent.Index;
            if (e.StringValue != null && e.StringValue != string.Empty)
            {
                if (e.Parent.Next() != null && e.Parent.Next().Attr("class").Equals("error"))
                {
                    e.Parent.Next().Destroy();
                }
                return;
            }
            if (e.Parent.Next() != null && e.Parent.Next().Attr("class").Equals("error"))
            {
                return;
            }
            //构建警告元素
            Element tip = new Element("div", e.Attr("v_tip").ToString());
            tip.AppendToIndex(e.Parent.Parent, index + 1); //.Parent
            tip.SetAttr("class", "error");
        }

        //实现左对齐金额不能为空
        [LostFocus("[field='amount']")]
        void OnDetailInfoValueChange(Element e)
        {
            if (e == null)
            {
                return;
            }
            int index = e.Parent.Index;
            if (e.StringValue != null && e.StringValue != string.Empty)
            {
                if (e.Parent.Next() != null && e.Parent.Next().Attr("class").Equals("error1"))
                {
                    e.Parent.Next().Destroy();
                }
                int newAmt = e.IntegerValue;
                Element prevTier = e.Parent.Parent.Prev();//.Attr("class")
                if (prevTier != null)
                {
                    int preAmt = prevTier.FindFirst(".amount").Field("amount").IntegerValue;
                    if (preAmt > newAmt)
                    {
                        //构建警告元素
                        Element thresholdTip = new Element("div", "金额需大于上一级门槛");
                        thresholdTip.AppendToIndex(e.Parent.Parent, index + 1); //.Parent
                        thresholdTip.SetAttr("class", "error1");
                    }
                }
                return;
            }
            if (e.Parent.Next() != null && e.Parent.Next().Attr("class").Equals("error1"))
            {
                return;
            }
            //构建警告元素
            Element tip = new Element("div", e.Attr("v_tip").ToString());
            tip.AppendToIndex(e.Parent.Parent, index + 1); //.Parent
            tip.SetAttr("class", "error1");
        }

        //实现左对齐不能为空
        [LostFocus("[field='max_gift_send_pack_count']")]
        void OnMaxGiftValueChange(Element e)
        {
            if (e == null)
            {
                return;
            }
            int index = e.Parent.Index;
            if (e.StringValue != null && e.StringValue != string.Empty)
            {
                if (e.Parent.Next() != null && e.Parent.Next().Attr("class").Equals("error2"))
                {
                    e.Parent.Next().Destroy();
                }
                return;
            }
            if (e.Parent.Next() != null && e.Parent.Next().Attr("class").Equals("error2"))
            {
                return;
            }
            //构建警告元素
            Element tip = new Element("div", e.Attr("v_tip").ToString());
            tip.AppendToIndex(e.Parent.Parent, index + 1); //.Parent
            tip.SetAttr("class", "error2");
        }

        [EditValueChanged("[field='start_time'],[field='end_time']")]
        void OnTimeValueChange(Element e)
        {
            if (e == null)
            {
                return;
            }
            // Changes to either time field rerun the shop and time overlap check, passing the
            // current rule id so the server can leave the rule itself out.
            checkShopTime(args.ruleId.ToInteger());
        }

        //file=util/html/setting/strategy/ladder_gift_rule_edit.html, area-name=start-end-time
        [SelectChanged("[field='shop_list']")]
        void OnShopValueChange(Element e)
        {
            if (e == null)
            {
                return;
            }
            // A shop selection change runs the same overlap check as the time fields.
            checkShopTime(args.ruleId.ToInteger());
        }

        //file=util/html/setting/strategy/hand_push_gift_edit.html, area-name=start-end-time
        //file=util/html/setting/strategy/ladder_gift_rule_edit.html, area-name=start-end-time
        void checkShopTime(int ruleId)
        {
            var dic = Q("#main_info").Fields(false, "shop_list", "start_time", "end_time");
            if (dic["shop_list"] == null) return;
            if ("0000-00-00 00:00:00".Equals(dic["start_time"].ToString())) return;
            if ("0000-00-00 00:00:00".Equals(dic["end_time"].ToString())) return;
            var timeShopThis = DB.Call("setting.strategy.LadderGiftRule.valueChangeCheckEdit", dic["start_time"], dic["end_time"], dic["shop_list"], ruleId);
            var element = Q("#times");
            if (timeShopThis != null)
            {
                if (element.Next() != null && element.Next().Attr("class").Equals("error3") && element.Next().StringValue.Equals(timeShopThis))
                {
                    return;
                }
                if (element.Next() != null && element.Next().Attr("class").Equals("error3"))
                {
                    element.Next().Destroy();
                }
                int index = element.Index;
                Element tip = new Element("div", timeShopThis.ToString());
                tip.AppendToIndex(element.Parent, index + 1);
                tip.SetAttr("class", "error3");
            }
            else if (element.Next() != null && element.Next().Attr("class").Equals("error3"))
            {
                element.Next().Destroy();
            }
        }

        //保存
        [Click("#btn_save")]
        void OnBtnSave()
        {
            //点击错误格式显示，如果为null则点击退出 点击是错误信息 参数:(结果，true退出)
            if (!Validate(null, true))
            {
                // When validation fails, every field check runs so all tips appear at once, then
                // the save stops.
                checkShopTime(args.ruleId.ToInteger());
                OnValueChange(Q("#rule_name"));
                A("[field='amount']").ForEach(o => OnDetailInfoValueChange(o));
                A("[field='max_gift_send_pack_count']").ForEach(o => OnMaxGiftValueChange(o));
                return;
            }
            var dic = Q("#main_info").Fields(false, "rule_name", "shop_list", "enough_gift_type", "limit_gift_stock", "time_type", "ladder_type", "remark", "ladder_level", "start_time", "end_time");
            // The server's conflict check for the time range and shops returns a message to show,
            // or null to continue.
            var startAndEnd = DB.Call("setting.strategy.LadderGiftRule.checkEdit", args.ruleId, dic["start_time"], dic["end_time"], dic["shop_list"]);
            if (startAndEnd != null)
            {
                Alert(startAndEnd.ToString());
                return;
            }
            if (args.ladderType == 0)
            {
                dic["ladder_type"] = "AMOUNT";
            }
            else if (args.ladderType == 1)
            {
                dic["ladder_type"] = "COUNT";
            }
            // A missing shop selection is sent as an empty string rather than null.
            if (dic["shop_list"] == null)
            {
                dic["shop_list"] = string.Empty;
            }
            List<LadderGiftSendLevel> levelInfoList = new List<LadderGiftSendLevel>();
            //获取当前规则栏金额类型
            int amountIndex = Q("#amount_type").GetValue().ToInteger();
            // The selected option's position maps back to the stored amount_type string, the
            // reverse of the lookup in OnLoad.
            string amountType = transferAmountType[amountIndex];
            // Starts at -1 so any non-negative first threshold passes. For amount ladders, each
            // tier must be at least the one before it: 100, 200, 150 stops at tier 3 with an
            // alert, while 100, 100 passes.
            decimal index = -1; //记录优惠门槛的递增属性

            for (int i = 1; i <= this.ladderLevel; i++)
            {
                //获取当前阶梯中的结果集合
                var levelDic = Q("#detail_leval" + i).Fields(false, "amount", "max_gift_send_pack_count");
                LadderGiftSendLevel sendLevel = new LadderGiftSendLevel();
                sendLevel.ladderLevel = i;
                sendLevel.amount = levelDic["amount"].ToDecimal();
                sendLevel.amountType = amountType;
                sendLevel.maxGiftSendPackCount = levelDic["max_gift_send_pack_count"].ToInteger();

                //如果是阶梯金额，需对金额大小进行检查
                if (args.ladderType == 0 && index > sendLevel.amount)
                {
                    Alert("优惠门槛金额不满足阶梯规则");
                    return;
                }
                index = sendLevel.amount;
                levelInfoList.Add(sendLevel);
            }
            //获取货品的信息
            List<LadderGiftSendGoods> addGoodsList = new List<LadderGiftSendGoods>();
            List<LadderGiftSendGoods> changeGoodsList = new List<LadderGiftSendGoods>();
            List<LadderGiftSendGoods> deleteGoodsList = new List<LadderGiftSendGoods>();
            bool hasEmptyGoodsList = false;
            //获取购买条件
            A(".buy_style").ForEach(e =>
            {
                //检查购买条件是否为空
                var goodsLists = e.FindAll(".goods_list");
                goodsLists.ForEach(o =>
                {
                    int buyLevel = o.Attr("ladder_level").ToInteger();
                    // A buy list counts as empty only when it belongs to a visible tier, is not
                    // inside the hidden template, has no rows, and the ladder counts goods. Amount
                    // ladders keep their buy lists hidden, so those lists never block the save.
                    if (buyLevel <= this.ladderLevel && !o.Parent.Parent.Parent.Attr("id").Equals("detail_info_template") && o.RowCount() == 0 && args.ladderType == 1)
                    {
                        hasEmptyGoodsList = true;
                    }
                });
                goodsLists.ForEach(o =>
                {
                    int ladderLevel = o.Attr("ladder_level").ToInteger();
                    o.ForEach(row =>
                    {
                        LadderGiftSendGoods sendGoods = new LadderGiftSendGoods();
                        sendGoods.ladderLevel = ladderLevel;
                        sendGoods.goodsType = "GOODS";
                        sendGoods.specId = row.GetData("spec_id", 0);
                        sendGoods.isSuite = row.GetData("is_suite", 0);
                        sendGoods.giftNum = row.Field("gift_num").IntegerValue;
                        // New rows in a hidden tier above ladderLevel are dropped; changed and
                        // deleted rows are collected whatever their tier.
                        if (ladderLevel <= this.ladderLevel)
                        {
                            addGoodsList.Add(sendGoods);
                        }
                    }, "tr[new]");
                });
                goodsLists.ForEach(o =>
                {
                    int ladderLevel = o.Attr("ladder_level").ToInteger();
                    o.ForEach(row =>
                    {
                        LadderGiftSendGoods sendGoods = new LadderGiftSendGoods();
                        sendGoods.ladderLevel = ladderLevel;
                        sendGoods.recId = row.RecId();
                        sendGoods.goodsType = "GOODS";
                        sendGoods.specId = row.GetData("spec_id", 0);
                        sendGoods.isSuite = row.GetData("is_suite", 0);
                        sendGoods.giftNum = row.Field("gift_num").IntegerValue;
                        changeGoodsList.Add(sendGoods);
                    }, "tr[changed]:not([new]):not([deleted])");
                });
                goodsLists.ForEach(o =>
                {
                    int ladderLevel = o.Attr("ladder_level").ToInteger();
                    o.ForEach(row =>
                    {
                        LadderGiftSendGoods sendGoods = new LadderGiftSendGoods();
                        sendGoods.ladderLevel = ladderLevel;
                        sendGoods.recId = row.RecId();
                        sendGoods.goodsType = "GOODS";
                        sendGoods.specId = row.GetData("spec_id", 0);
                        sendGoods.isSuite = row.GetData("is_suite", 0);
                        sendGoods.giftNum = row.Field("gift_num").IntegerValue;
                        deleteGoodsList.Add(sendGoods);
                    }, "tr[deleted]");
                });
            });
            //获取赠品的
            A(".gift_style").ForEach(e =>
            {
                //检查赠品是否为空
                var goodsLists = e.FindAll(".goods_list");
                goodsLists.ForEach(o =>
                {
                    int buyLevel = o.Attr("ladder_level").ToInteger();
                    // Gift lists are checked for any ladder type, so every visible tier needs at
                    // least one gift.
                    if (buyLevel <= this.ladderLevel && !o.Parent.Parent.Parent.Attr("id").Equals("detail_info_template") && o.RowCount() == 0)
                    {
                        hasEmptyGoodsList = true;
                    }
                });
                goodsLists.ForEach(o =>
                {
                    int ladderLevel = o.Attr("ladder_level").ToInteger();
                    o.ForEach(row =>
                    {
                        LadderGiftSendGoods sendGoods = new LadderGiftSendGoods();
                        sendGoods.ladderLevel = ladderLevel;
                        sendGoods.goodsType = "GIFT";
                        sendGoods.specId = row.GetData("spec_id", 0);
                        sendGoods.isSuite = row.GetData("is_suite", 0);
                        sendGoods.giftNum = row.Field("gift_num").IntegerValue;
                        if (ladderLevel <= this.ladderLevel)
                        {
                            addGoodsList.Add(sendGoods);
                        }
                    }, "tr[new]");
                });
                goodsLists.ForEach(o =>
                {
                    int ladderLevel = o.Attr("ladder_level").ToInteger();
                    o.ForEach(row =>
                    {
                        LadderGiftSendGoods sendGoods = new LadderGiftSendGoods();
                        sendGoods.ladderLevel = ladderLevel;
                        sendGoods.recId = row.RecId();
                        sendGoods.goodsType = "GIFT";
                        sendGoods.specId = row.GetData("spec_id", 0);
                        sendGoods.isSuite = row.GetData("is_suite", 0);
                        sendGoods.giftNum = row.Field("gift_num").IntegerValue;
                        changeGoodsList.Add(sendGoods);
                    }, "tr[changed]:not([new]):not([deleted])");
                });
                goodsLists.ForEach(o =>
                {
                    int ladderLevel = o.Attr("ladder_level").ToInteger();
                    o.ForEach(row =>
                    {
                        LadderGiftSendGoods sendGoods = new LadderGiftSendGoods();
                        sendGoods.ladderLevel = ladderLevel;
                        sendGoods.recId = row.RecId();
                        sendGoods.goodsType = "GIFT";
                        sendGoods.specId = row.GetData("spec_id", 0);
                        sendGoods.isSuite = row.GetData("is_suite", 0);
                        sendGoods.giftNum = row.Field("gift_num").IntegerValue;
                        deleteGoodsList.Add(sendGoods);
                    }, "tr[deleted]");
                });
            });
            // The emptiness check runs after all collection, so one alert covers both buy and gift
            // lists.
            if (hasEmptyGoodsList)
            {
                Alert("货品或赠品列表不能为空！");
                return;
            }
            // Excluded goods are sent only while the switch is on. They always use tier 0 and type
            // EXCEPT_GOODS, whatever the list's own ladder_level attribute holds.
            if (Q("#other_setting_chenge").BoolValue)
            {
                A(".other_style").ForEach(e =>
                {
                    var goodsLists = e.FindAll(".goods_list");
                    goodsLists.ForEach(o =>
                    {
                        int ladderLevel = o.Attr("ladder_level").ToInteger();
                        o.ForEach(row =>
                        {
                            LadderGiftSendGoods sendGoods = new LadderGiftSendGoods();
                            sendGoods.ladderLevel = 0;
                            sendGoods.goodsType = "EXCEPT_GOODS";
                            sendGoods.specId = row.GetData("spec_id", 0);
                            sendGoods.isSuite = row.GetData("is_suite", 0);
                            sendGoods.giftNum = row.Field("gift_num").IntegerValue;
                            addGoodsList.Add(sendGoods);
                        }, "tr[new]");
                    });
                    goodsLists.ForEach(o =>
                    {
                        int ladderLevel = o.Attr("ladder_level").ToInteger();
                        o.ForEach(row =>
                        {
                            LadderGiftSendGoods sendGoods = new LadderGiftSendGoods();
                            sendGoods.ladderLevel = 0;
                            sendGoods.recId = row.RecId();
                            sendGoods.goodsType = "EXCEPT_GOODS";
                            sendGoods.specId = row.GetData("spec_id", 0);
                            sendGoods.isSuite = row.GetData("is_suite", 0);
                            sendGoods.giftNum = row.Field("gift_num").IntegerValue;
                            changeGoodsList.Add(sendGoods);
                        }, "tr[changed]:not([new]):not([deleted])");
                    });
                    goodsLists.ForEach(o =>
                    {
                        int ladderLevel = o.Attr("ladder_level").ToInteger();
                        o.ForEach(row =>
                        {
                            LadderGiftSendGoods sendGoods = new LadderGiftSendGoods();
                            sendGoods.ladderLevel = 0;
                            sendGoods.recId = row.RecId();
                            sendGoods.goodsType = "EXCEPT_GOODS";
                            sendGoods.specId = row.GetData("spec_id", 0);
                            sendGoods.isSuite = row.GetData("is_suite", 0);
                            sendGoods.giftNum = row.Field("gift_num").IntegerValue;
                            deleteGoodsList.Add(sendGoods);
                        }, "tr[deleted]");
                    });
                });
            }
            //调用数据库语句
            object res = DB.Call("setting.strategy.LadderGiftRule.insertOrUpdateRule", args.ruleId, dic, levelInfoList, addGoodsList, changeGoodsList, deleteGoodsList, this.ladderLevel, Q("#other_setting_chenge").BoolValue);
            // A result of -1 shows a notice about orders that need gifts added by hand, and is
            // then treated as 0.
            if (res.ToInteger() == -1)
            {
                Alert("结束时间修改为当前时间后，中间时间的订单需要手动添加阶梯赠品。例如：当前3月10日，策略3月8日已经结束，结束时间修改为3月15日那么3月8日到10日的阶梯送赠的赠品需要手动添加。");
                res = 0;
            }
            // The resulting id is written back into args so the caller can read it after the
            // dialog closes with result 1.
            args.ruleId = res.ToInteger();

            EndDialog(1);
        }
    }
}
