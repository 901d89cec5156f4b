/*
 * Collects one batch change for the gift rules in args.ruleIds and sends it in a single server
 * call. OnLoad attaches the three goods tables and the four gift tables to their server lookups.
 * The add, import and delete handlers then edit those tables: they flag each touched row with
 * changed, and removed rows also with deleted. The #sel_rule handlers use the same deleted
 * attribute to show or hide condition blocks. OnSave validates the form, packs the chosen rule
 * types into a digit string and gathers only changed rows. It then calls batchEditGiftRule and
 * leaves any returned errors in args.errorList before ending the dialog with 1.
 */
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "setting/strategy/gift_rule_batch_edit.html", Title = "批量修改赠品策略", Width = 1200, Height = 600, Style = Style.WS_BORDER | Style.WS_SYSMENU | Style.WS_THICKFRAME, ExStyle = ExStyle.WS_EX_TOPMOST)]
    class GiftRuleBatchEditProcessWindow : BaseWindow<GiftRuleBatchProcessParams>
    {
        protected ErrorListWindow errorWin = null;
        /// <summary>
        /// Last selection string read from #sel_rule. ChangeRuleType compares against it so that
        /// closing the popup without a change leaves the condition blocks alone.
        /// </summary>
        protected String oldType = String.Empty;
        public GiftRuleBatchEditProcessWindow()
        {
        }

        //界面加载时
        protected override void OnLoad()
        {
            //继承过来的不能修改
            Q("#condition div[type=4]").SetAttr("deleted", null);
            Q("#sel_rule").SetValue("4");//默认选中

            // Goods tables 1 to 3 and gift tables 1 to 4 each get their own server lookup. The
            // numeric suffix is the same number that the tab strips' type attribute later uses to
            // pick a table.
            for(int i=1;i<=3;i++){
                Q("#goods_list"+i).Xcall("attach","setting.strategy.GiftRule.getAttendGoods");
            }

            for (int i = 1; i <= 4; i++)
            {
                Q("#gift_list" + i).Xcall("attach", "setting.strategy.GiftRule.getSendGoods");
            }
            this.Maximize();
        }

        [Click("#btn_save")]
        void OnSave()
        {
            if (!Validate()) return;
            // Null when no rule type is checked. Each check below tests for null first, so an
            // empty selection passes them as long as a goods operation is chosen.
            Int32[] ruleTypes = (Int32[])Q("[field=rule_type]").Value;
            if(ruleTypes == null && Q("[name='goods_operate']:checked").Attr("value").ToInteger() == 0){
                //两种操作的复选框都没选中就不操作
                Alert("请选择修改的赠品规则条件或货品列表");
                return;
            }

            // Picking rule type 5, 31 or 34 requires its matching operate-type field to be
            // non-zero. Otherwise the save stops with that field's alert.
            if (ruleTypes != null && Array.IndexOf(ruleTypes, 5) != -1 && Q("[field='shop_operate_type']").GetValue().ToInteger() == 0)
            {
                Alert("请选择店铺列表操作方式");
                return;
            }
            if (ruleTypes != null && Array.IndexOf(ruleTypes, 31) != -1 && Q("[field='csremark_key_word_operate_type']").GetValue().ToInteger() == 0)
            {
                Alert("请选择客服备注关键字操作方式");
                return;
            }
            if (ruleTypes != null && Array.IndexOf(ruleTypes, 34) != -1 && Q("[field='buyer_message_key_word_operate_type']").GetValue().ToInteger() == 0)
            {
                Alert("请选择买家留言包含关键词操作方式");
                return;
            }

            int goodsOperate = Q("[name='goods_operate']:checked").Attr("value").ToInteger();//1覆盖，2追加
            // A goods operation needs at least one live row somewhere. Header rows and rows marked
            // deleted do not count, in any of the seven tables.
            if (goodsOperate != 0 && 
                !Exists("#goods_list1>tr:not(.header):not([deleted])") 
                && !Exists("#goods_list2>tr:not(.header):not([deleted])")
                && !Exists("#goods_list3>tr:not(.header):not([deleted])")
                && !Exists("#gift_list1>tr:not(.header):not([deleted])") 
                && !Exists("#gift_list2>tr:not(.header):not([deleted])")
                && !Exists("#gift_list3>tr:not(.header):not([deleted])")
                && !Exists("#gift_list4>tr:not(.header):not([deleted])"))
            {
                Alert("请选择货品列表");
                return;
            }

            var ruleInfo = Q("#rule_info");
            // Fields marked not_update or not_insert are left out of the payload. set_id is added
            // from #rule_set, which lies outside #rule_info.
            var dic = ruleInfo.Inputs("[field]:not([not_update]):not([not_insert])");
            dic["set_id"] = Q("#rule_set").GetValue();

            // Builds one digit per rule type 1 to 47, set to 1 when that type is checked. A
            // checked type of 0 is skipped, and any other value outside 1..47 would index past the
            // list. For example, types {1, 3} set positions 0 and 2. After the reverse, the string
            // ends in "101", with rule 1 as the last digit.
            List<int> list = new List<int>();
            for (int i = 0; i < 47; i++)
            {
                list.Add(0);
            }
            if (dic["rule_type"] != null)
            {
                foreach (int ruleType in (Int32[])dic["rule_type"])
                {
                    if (ruleType != 0)
                    {
                        list[ruleType - 1] = 1;
                    }
                }
            }
            list.Reverse();//列表信息是倒序的
            dic["rule_type"] = String.Join("", list);

            dic["goods_operate"] = goodsOperate;

            List<Object> specParams = new List<object>();
            // Only rows marked changed are sent. That includes rows marked deleted, which are
            // sent with deleted set to 1.
            ForEach((element) =>
            {
                // goods_type matches the table number: 1 here, then 2 and 3 below. This lets the
                // server tell the three goods tables apart. is_suite comes from the row's
                // data-is_suite set when the row was added.
                var dict = new Dictionary<string, object>()
                {
                    {"goods_type",1},
                    {"rec_id",element.RecId()},
                    {"is_suite",element.GetData("is_suite",0)}
                };
                dict.Add("deleted", element.AttrExists("deleted") ? 1 : 0);
                specParams.Add(dict);
            }, "#goods_list1> tr[changed]");
            ForEach((element) =>
            {
                var dict = new Dictionary<string, object>()
                {
                    {"goods_type",2},
                    {"rec_id",element.RecId()},
                    {"is_suite",element.GetData("is_suite",0)}
                };
                dict.Add("deleted", element.AttrExists("deleted") ? 1 : 0);
                specParams.Add(dict);
            }, "#goods_list2> tr[changed]");

            ForEach((element) =>
            {
                var dict = new Dictionary<string, object>()
                {
                    {"goods_type",3},
                    {"rec_id",element.RecId()},
                    {"is_suite",element.GetData("is_suite",0)}
                };
                dict.Add("deleted", element.AttrExists("deleted") ? 1 : 0);
                specParams.Add(dict);
            }, "#goods_list3> tr[changed]");

            List<Object> sendParams = new List<object>();

            // Holds the number of the last gift table that has a zero-quantity row. If tables 2
            // and 4 both have one, it ends at 4, and the alert names only table 4.
            Int32 containsZero = 0;//用于判定是否存在数量为0的赠品
            for (int i = 1; i <= 4; i++)
            {
                // Reset for each table, so that only tables with a zero row update containsZero.
                bool isContainZero = false;
                ForEach((element) =>
                {
                    var giftNum = element.Field("gift_num").IntegerValue;
                    

                    Dictionary<string, object> dict = new Dictionary<string, object>()
                    {
                        {"gift_num",giftNum},
                        {"is_suite",element.GetData("is_suite",0)},
                        {"priority",(10+i)},
                        {"rec_id",element.RecId()}
                    };

                    // A zero-quantity row is left out of sendParams and then blocks the whole save
                    // below. Rows zeroed by the delete button are not counted.
                    if (giftNum == 0 && !element.AttrExists("deleted"))
                    {
                        // The return leaves only this row's lambda. The remaining rows of the
                        // table are still visited.
                        isContainZero = true;
                        return;
                    }
                    dict.Add("deleted", element.AttrExists("deleted") ? 1 : 0);
                    sendParams.Add(dict);

                }, "#gift_list"+i+"> tr[changed]");
                if (isContainZero) {
                    containsZero = i;
                }
            }
            //如果赠品列表存在0的赠品
            if (containsZero != 0) {
                Alert("赠品列表"+containsZero+"不能存在数量为0的赠品");
                return;
            }

            // Looks for live rows whose deleted cell reads 停用. Only an append operation (2) asks
            // for confirmation about them.
            bool containsDelete = isContainDelete("#goods_list1") || isContainDelete("#goods_list2") || isContainDelete("#goods_list3") || isContainDelete("#gift_list1") || isContainDelete("#gift_list2") || isContainDelete("#gift_list3") || isContainDelete("#gift_list4");
            if (goodsOperate == 2 && containsDelete)
            {
                if (!Confirm("存在停用的货品，是否追加"))
                {
                    return;
                }
            }

            // Rule conditions other than those with their own operate type replace the old values
            // on every selected rule. That is why this second confirmation is always asked.
            if (!Confirm("确认对选中的" + args.ruleIds.Count + "条赠品策略执行批量修改？（除指定修改方式条件外，其他选中条件均会覆盖原策略）"))
            {
                return;
            }
            
            using (DB.Protect(true, 180000))
            {
                // Arguments are the rule ids, the field dictionary with the digit string, the
                // changed goods rows and the changed gift rows. A non-empty result is handed back
                // to the caller through args.errorList.
                IList errorList = (IList)DB.Call("setting.strategy.GiftRule.batchEditGiftRule", args.ruleIds, dic, specParams, sendParams);
                if (errorList != null && errorList.Count > 0)
                {
                    args.errorList = errorList;
                }
            }
            
            // Ends with 1 whether or not the server reported errors. The caller must check
            // args.errorList to tell the two cases apart.
            EndDialog(1);


        }

        //判断指定表格中是否存在停用的货品
        protected bool isContainDelete(String table)
        {
            // Header rows and rows already marked deleted are skipped. Only the text of the
            // deleted cell decides the result.
            bool isContain = false;
            Q(table).ForEach((element) =>
            {
                var deleted = element.Field("deleted").StringValue;
                if (deleted.Equals("停用"))
                {
                    isContain = true;
                }
            }, "tr:not([deleted]):not(.header)");
            return isContain;
        }

        //下拉框关闭事件，改变选项时触发(基本规则条件改变)
        [Htmlayout.PopupDismissed("#sel_rule")]
        void ChangeRuleType()
        {
            string str = Q("#sel_rule").StringValue;
            if (oldType.Equals(str)) {
                return;
            }
            oldType = str;
            //重置condition中元素的状态
            Q("#condition").ForEach((e) =>
            {
                e.SetAttr("deleted", " ");
            }, "div[type]");
            if (str != String.Empty)
            {
                String[] values = str.Split(',');
                bool isSetDefaultSel = true;//是否清空默认下拉框
                foreach (var value in values)
                {
                    Q("#condition div[type=" + value + "]").SetAttr("deleted", null);
                    // A selection of "4,5" shows blocks 4 and 5 and resets #rule_set to -1. A
                    // selection that contains "0" keeps the current #rule_set value. An empty
                    // selection leaves every block hidden and #rule_set unchanged.
                    if ("0".Equals(value))
                    {
                        isSetDefaultSel = false;
                    }
                }
                if (isSetDefaultSel)
                {
                    Q("#rule_set").SetValue(-1);
                }

            }
        }

        [Htmlayout.Click("#sel_rule>popup>div>button:first-child")]
        void ClickSelAll()
        {
            // Unmarks the block of each visible option. Blocks already shown stay shown, because
            // nothing is marked deleted here.
            Q("#sel_rule").ForEach((element) =>
            {
                if (element.IsVisible())
                {
                    int value = element.AttrInt("value", 0);
                    Q("#condition div[type=" + value + "]").SetAttr("deleted", null);
                }

            }, "option");
        }

        [Htmlayout.Click("#sel_rule>popup>div>button:nth-child(2)")]
        void ClickInverse()
        {
             //重置condition中元素的状态
            Q("#condition").ForEach((e) =>
            {
                e.SetAttr("deleted", " ");
            }, "div[type]");

            ForEach((element) =>
            {
                int value = element.AttrInt("value", 0);
                Q("#condition div[type=" + value + "]").SetAttr("deleted", null);
            }, "#sel_rule > popup > widget > option:checked");

           
        }

        [Htmlayout.Click("#sel_rule>popup>div>button:nth-child(3)")]
        void ClickReset()
        {
            // Setting an empty value still leaves the deleted attribute present, so every
            // condition block ends up marked.
            Q("#condition").ForEach((e) =>
            {
                e.SetAttr("deleted", String.Empty);
            }, "div[type]");

        }
        /**************************#goods_list*******/
        //添加新的商品明细
        [Htmlayout.Click("#btn_add"), Htmlayout.MouseClick("#btn_add_spec")]
        void OnNewGoodsSpec(Element e)
        {
            // The selected tab's type attribute names the goods table to fill. For example, type 2
            // targets #goods_list2.
            var par = Q("#goods_tabs>.strip > [selected]");
            par.SetState(ElementState.STATE_CURRENT, 0, true);

            int type = par.AttrInt("type");
            var el = Q("#goods_list" + type);

            OmsGoodsSpecSelectParams param = new OmsGoodsSpecSelectParams() { Multiple = true, queryMyWhStockSpec = true };
            if (DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, param) == IDOK)
            {
                for (int i = 0; i < param.SpecIds.Count; i++)
                {
                    AddGoods(el, param.SpecIds[i], false);
                }
            }
        }

        //添加新的商品明细
        [Htmlayout.MouseClick("#btn_add_suite")]
        void OnNewGoodsSuite(Element e)
        {
            var par = Q("#goods_tabs>.strip > [selected]");
            par.SetState(ElementState.STATE_CURRENT, 0, true);

            int type = par.AttrInt("type");
            var el = Q("#goods_list" + type);
            GoodsSuiteSelectParams param = new GoodsSuiteSelectParams() { Multiple = true };
            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param) == IDOK)
            {
                for (int i = 0; i < param.SuiteInfoList.Count; i++)
                {
                    AddGoods(el, param.SuiteInfoList[i].SuiteId, true);
                }
            }
        }

        //添加新的商品明细 to 判断是否产生重复map
        void AddGoods(Element el, Int32 specId, bool isSuite)
        {
            // Rows are keyed by record id and suite flag together, so a spec and a suite with the
            // same id become separate rows.
            var item = el.Q("tr[rec_id=" + specId + "][data-is_suite=" + (isSuite ? 1 : 0) + "]");
            if (item != null)
            {
                // A row added in this session (fromnull) keeps changed so it is still sent. A row
                // loaded from the server also loses changed, so undeleting it leaves nothing to
                // send.
                if (item.AttrExists("fromnull"))
                {
                    item.RemoveAttr("deleted");
                }
                else
                {
                    item.RemoveAttr("deleted").RemoveAttr("changed");
                }
                return;
            }
            if (!isSuite)
            {
                var row = DB.Row("setting.strategy.GiftRule.getSpec", specId);
                // New rows are bound from getSpec and marked changed and fromnull. changed puts
                // them in OnSave's payload. fromnull lets AddGoods treat them as new if they are
                // removed and added again.
                var trEl = Q("#goods_template > tr").Clone().AppendTo(el).Bind(row, "spec_id", "setting.strategy.GiftRule.getSpec")
                    .SetAttr("data-is_suite", 0).SetAttr("changed", String.Empty).SetAttr("fromnull", String.Empty);
            }
            else
            {
                var row = DB.Row("setting.strategy.GiftRule.getSuite", specId);
                var trEl = Q("#goods_template > tr").Clone().AppendTo(el).Bind(row, "spec_id", "setting.strategy.GiftRule.getSuite")
                    .SetAttr("data-is_suite", 1).SetAttr("changed", String.Empty).SetAttr("fromnull", String.Empty);
            }
        }

        //删除按钮单击
        [Htmlayout.Click("#btn_del")]
        void OnDelGoods(Element e)
        {
            var par = Q("#goods_tabs>.strip > [selected]");
            int type = par.AttrInt("type");
            var el = Q("#goods_list" + type);
            // At least one checked row is needed before anything is removed.
            var item = el.Q("tr:checked");
            if (item == null)
            {
                Alert("请选择要删除的单品!");
                return;
            }
            List<Element> deletingList = new List<Element>();
            el.ForEach((element) =>
            {
                if (element.RecId() != 0)
                {
                    // Rows with a record id are kept but marked deleted and changed, and
                    // unchecked, so OnSave sends them with deleted set to 1. Rows without one are
                    // only gathered here and destroyed once the traversal has finished.
                    element.SetAttr("deleted", String.Empty).SetAttr("changed", String.Empty).SetState(0, ElementState.STATE_CHECKED);

                }
                else
                {
                    deletingList.Add(element);
                }

            }, "tr:not(.header):checked");
            deletingList.ForEach((row) =>
            {
                row.Destroy();
            });
        }

        /////////////////////////////////////////////////////商品FUNC///////////////////////////////////////////////////////

        // 导入按钮的单击添加商品规格列表(指定的list搜索全部有效（未删除）单品，排除套餐)
        [Htmlayout.Click("[import_code=gift_rule_goods] button")]
        void OnImportGoods(Element btn, BehaviorArguments evt)
        {
            // A null result means nothing was imported, so the method returns without touching the
            // table. A type of 1 adds a spec; every other type adds a suite.
            var rs = Q("[import_code=gift_rule_goods]").importQuery("setting.strategy.GiftRule.queryImport", false);
            if (rs == null) return;
            int type = Q("#goods_tabs>.strip > [selected]").AttrInt("type");
            var el = Q("#goods_list" + type);
            foreach (var r in rs)
            {
                if (r["type"].ToInteger() == 1)
                {
                    AddGoods(el, r["target_id"].ToInteger(), false);
                }
                else
                {
                    AddGoods(el, r["target_id"].ToInteger(), true);
                }
            }
        }
        // 导入按钮的单击添加商品规格列表(指定的list搜索全部有效（未删除）单品，排除套餐)
        [Htmlayout.Click("[import_code=import_gift] button")]
        void OnImportGift(Element btn, BehaviorArguments evt)
        {
            // Gift imports pass true to the query and carry each row's num into AddGift as the
            // quantity.
            var rs = Q("[import_code=import_gift]").importQuery("setting.strategy.GiftRule.queryImport", true);
            if (rs == null) return;
            int type = Q("#gift_tabs>.strip > [selected]").AttrInt("type");
            var el = Q("#gift_list" + type);
            foreach (var r in rs)
            {
                if (r["type"].ToInteger() == 1)
                {
                    AddGift(el, r["target_id"].ToInteger(), r["num"].ToDecimal(), false);
                }
                else
                {
                    AddGift(el, r["target_id"].ToInteger(), r["num"].ToDecimal(), true);
                }
            }
        }

        ///////////////////////////////////////////////////////////赠品列表////////////////////////////////////////////////////
        [Htmlayout.Click("#btn_new"),Htmlayout.MouseClick("#btn_new_spec")]
        void OnNewGiftSpec(Element e)
        {
            var par = Q("#gift_tabs>.strip > [selected]");
            par.SetState(ElementState.STATE_CURRENT, 0, true);

            int type = par.AttrInt("type");
            var el = Q("#gift_list" + type);
            // WithNumber makes the picker fill Numbers alongside SpecIds. Both are read with the
            // same index.
            OmsGoodsSpecSelectParams param = new OmsGoodsSpecSelectParams() { Multiple = true, WithNumber = true, queryMyWhStockSpec = true };
            if (DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, param) == IDOK)
            {
                for (int i = 0; i < param.SpecIds.Count; i++)
                {
                    AddGift(el, param.SpecIds[i], param.Numbers[i], false);
                }
            }
        }

        //添加新的赠品明细
        [Htmlayout.MouseClick("#btn_new_suite")]
        void OnNewGiftSuite(Element e)
        {
            var par = Q("#gift_tabs>.strip > [selected]");
            par.SetState(ElementState.STATE_CURRENT, 0, true);

            int type = par.AttrInt("type");
            var el = Q("#gift_list" + type);
            GoodsSuiteSelectParams param = new GoodsSuiteSelectParams() { Multiple = true };
            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param) == IDOK)
            {
                for (int i = 0; i < param.SuiteInfoList.Count; i++)
                {
                    // Suites picked from this dialog always start with a quantity of 1.
                    AddGift(el, param.SuiteInfoList[i].SuiteId, 1, true);
                }
            }

        }

        //添加新的赠品明细
        void AddGift(Element el, Int32 specId, decimal selNum, bool isSuite)
        {
            // When the row already exists, the picked quantity is added to it. 2 on the row plus 3
            // picked gives 5. A gift zeroed by OnDelGift comes back with just the picked amount.
            // The row is then marked changed, undeleted and checked.
            var item = el.Q("tr[rec_id=" + specId + "][data-is_suite=" + ((isSuite == true) ? 1 : 0) + "]");
            if (item != null)
            {
                decimal giftNum = item.Field("gift_num").DecimalValue;
                item.Field("gift_num").SetValue(giftNum + selNum);
                item.SetAttr("changed", String.Empty).RemoveAttr("deleted");
                item.SetState(ElementState.STATE_CHECKED, 0);
                return;
            }
            if (isSuite == false)
            {
                var row = DB.Row("setting.strategy.GiftRule.getSpec", specId);
                // Unlike goods rows, new gift rows get no fromnull marker. A new row's quantity is
                // set after binding.
                var trEl = Q("#gift_template > tr").Clone().AppendTo(el).Bind(row, "spec_id", "setting.strategy.GiftRule.getSpec")
                    .SetAttr("data-is_suite", 0).SetAttr("changed", String.Empty);
                trEl.Q("[field=gift_num]").SetValue(selNum);
            }
            else
            {
                var row = DB.Row("setting.strategy.GiftRule.getSuite", specId);
                var trEl =Q("#gift_template > tr").Clone().AppendTo(el).Bind(row, "spec_id", "setting.strategy.GiftRule.getSuite")
                    .SetAttr("data-is_suite", 1).SetAttr("changed", String.Empty);
                trEl.Q("[field=gift_num]").SetValue(selNum);
            }
            
        }

        //删除按钮单击
        [Htmlayout.Click("#btn_delete")]
        void OnDelGift(Element e)
        {
            var par = Q("#gift_tabs>.strip > [selected]");
            int type = par.AttrInt("type");
            var el = Q("#gift_list" + type);
            var item = el.Q("tr:checked");
            if (item == null)
            {
                Alert("请选择要删除的单品!");
                return;
            }
            // Rows without a record id are collected and destroyed after the traversal. Rows with
            // one are marked deleted, changed and unchecked.
            List<Element> deletingList = new List<Element>();
            el.ForEach((element) =>
            {
                if (element.RecId() != 0)
                {
                    element.SetAttr("deleted", String.Empty).SetAttr("changed", String.Empty).SetState(0, ElementState.STATE_CHECKED);
                    // A deleted gift with a record id is set to quantity 0. Its row is still
                    // selected as changed, so OnSave sends it as deleted.
                    element.Field("gift_num").SetValue(0);
                }
                else
                {
                    deletingList.Add(element);
                }

            }, "tr:not(.header):checked");
            deletingList.ForEach((row) =>
            {
                row.Destroy();
            });
        }
        /////////////////////////////////////////////////////赠品FUNC///////////////////////////////////////////////////////

        //下拉框关闭事件，改变选项时触发
        [Htmlayout.PopupDismissed("#sel_shop")]
        void OnChangeDropDown(Element e)
        {
            string content = e.Text;
            // Keeps the text up to the first CRLF. Without a CRLF, IndexOf returns -1 and
            // Substring throws. The result goes into the element two siblings after the dropdown.
            content = content.Substring(0, content.IndexOf("\r\n"));
            Element next = e.Next().Next();
            next.SetValue(content);
        }
    }
}
