/*
 * Edits one blind-box rule. OnLoad fills the rule form and builds one cloned goods-list block for
 * each stored group. Users then add, remove and edit blocks and rows, and save turns the form into
 * a rule dictionary plus goods parameter lists for an insert or update call. Saved rows are not
 * removed at once: they get a changed or deleted attribute, and saved rows of removed blocks go
 * into deleteList so save can still send them as deletions. goodsListCount and maxGroupId are
 * shared counters that keep block numbering and group ids consistent across loading, adding and
 * deleting, and the loading flag suppresses the type-change confirmation while OnLoad runs.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using System.Drawing.Printing;

namespace LorreZo.Control
{
    #region 盲盒策略编辑窗口 BlindBoxEditWindow
    [WindowAttribute(View = "setting/strategy/blind_box_edit.html",
                     Title = "盲盒策略编辑窗口",
                     Style = Style.WS_DLGFRAME | Style.WS_THICKFRAME,
                     Width = 960,
                     Height = 640)]
    class BlindBoxEditWindow : BaseWindow<BlindBoxEditParams>
    {
        /// <summary>
        /// Saved rows from goods-list blocks that were removed whole; save appends each with
        /// deleted set to 1, because their elements no longer exist on the page to be picked up.
        /// </summary>
        List<Dictionary<string, object>> deleteList = new List<Dictionary<string, object>>();
        /// <summary>
        /// Number of blocks currently shown; it drives the 1-based index in each block title and
        /// the 20-block limit in OnAddList.
        /// </summary>
        int goodsListCount = 0;
        /// <summary>
        /// True only while OnLoad runs, so OnRuleTypeChanged skips its confirmation when applying
        /// the stored type.
        /// </summary>
        bool loading;
        protected string oldType = string.Empty;
        private string crmPropJson = string.Empty;
        /// <summary>
        /// Next group id for a new empty block; AddList moves it past each loaded group. Example:
        /// loading groups 1, 2 and 3 leaves it at 4, so the next added block gets 4 and the counter
        /// becomes 5.
        /// </summary>
        int maxGroupId = 1;
        protected override void OnLoad()
        {
            loading = true;
            int ruleId = args.RuleId;
            // A rule id of 0 means a new rule, which starts with one empty block; otherwise the
            // stored rule and its goods groups are loaded.
            if (ruleId != 0)
            {
                // Rules past the edit status get every .cmdbar element hidden, so the window opens
                // without its command buttons.
                if (args.Status > BLIND_BOX_STATUS.STATUS_EDIT.ToInteger())
                {
                    this.ForEach(delegate (Element e)
                    {
                        e.SetStyleAttr("display", "none");
                    }, ".cmdbar");
                }
                Q("#rule_info").DbBind("setting.strategy.BlindBoxRule.getAdapter", new object[] { ruleId });
                Q("[field=rule_no]").SetState(ElementState.STATE_READONLY);
                // Copies the stored spec_ids from the bound rule element onto the goods edit,
                // where OnNewGoodsSpec and save read them.
                Q("edit[field='blind_box_goods']").SetData("spec_ids", Q("#rule_info").GetData("spec_ids", string.Empty));
                // 加载 货品列表
                IList goodsGroupList = (IList)DB.Call("setting.strategy.BlindBoxRule.getBlindBoxGoods", ruleId);
                // Each entry of the returned list holds one group's rows and becomes one block, in
                // the returned order; that order decides the final maxGroupId.
                for (int i = 0; i < goodsGroupList.Count; i++)
                {
                    IList goodsList = goodsGroupList[i] as IList;
                    AddList(goodsList);
                }
                // Applies the stored rule type to the add button's visibility; loading is still
                // true here, so no confirmation appears.
                OnRuleTypeChanged(Q("#sel_rule_type"));
            }
            else
            {
                OnAddList(null);
            }
            this.Maximize();
            // Cleared last, so any type change the user makes afterwards asks for confirmation.
            loading = false;   
        }

        protected override void OnUnload()
        {
        }

        #region 盲盒列表

        [Click("#add_list")]
        void OnAddList(Element e)
        {
            // Checked before adding: with 20 blocks shown, 20 + 1 > 20 rejects the request.
            if (goodsListCount + 1 > 20)
            {
                this.Alert("最多添加20个货品列表", false, "示例管理系统"); return;
            }
            AddList();
        }
        [SelectChanged(".goods_list_div [field=choose_type]")]
        void OnChooseTypeChanged(Element e)
        {
            Element goodsGroup = e.SelectParent(".goods_list_div");
            // Every row of the block is marked changed because save reads choose_type from the
            // block's selector, so the rows must be resent to carry the new value.
            goodsGroup.A(".goods_list > tr:not(.header)").ForEach(item => item.SetAttr("changed"));
            goodsGroup.SetAttr("choose_type", e.IntegerValue, true);
        }
        void AddList(IList data = null)
        {
            // The hidden #template block is cloned and its id cleared so the copy does not share
            // the template's id; the copy is then numbered, appended and shown.
            var goodsListDiv = Q("#template").Clone();
            goodsListDiv.SetAttr("id", string.Empty);
            var indexEle = goodsListDiv.FindFirst(".title .index");
            // Pre-increment makes the first block show 1.
            indexEle.Text = (++goodsListCount).ToString();
            Q("#goods_gourp_list").Append(goodsListDiv);
            goodsListDiv.SetStyleAttr("display", "block");
            if (data != null)
            {
                int chooseType = 0;
                int groupId = 0;
                // Each row is cloned from #gift_template and bound by spec_id. It keeps the stored
                // rec_id as data, which save sends back and which marks the row as already saved.
                for (int i = 0; i < data.Count; ++i)
                {
                    var goodslist = goodsListDiv.Q(".goods_list");
                    OrderedDictionary<string, object> item = data[i] as OrderedDictionary<string, object>;
                    var row = Q("#gift_template > tr").Clone().AppendTo(goodslist);
                    // is_suite arrives as display text; only the value 是 yields 1.
                    row.Bind(item, "spec_id").SetAttr("data-is_suite", (string)item["is_suite"] == "是" ? 1 : 0).SetData("rec_id", item["rec_id"]);
                    chooseType = (int)item["choose_type"];//以最后一行的为准
                    groupId = (int)item["group_id"];//以最后一行的为准
                }
                // The block's selector, group id and choose_type attribute take the values of the
                // last row, so a group with no rows leaves them at 0.
                goodsListDiv.Field("choose_type").SetValue(chooseType);
                goodsListDiv.SetData("group_id", groupId);
                // Assigned from each loaded group rather than only raised, so it ends one past the
                // last group loaded.
                this.maxGroupId = groupId + 1;
                goodsListDiv.SetAttr("choose_type", chooseType);
            }
            else
            {
                // A new empty block takes the current counter and then raises it, so each new
                // block gets a distinct id.
                goodsListDiv.SetData("group_id", maxGroupId++);
            }
        }

        [Click(".delete_list")]
        void OnDeleteList(Element e)
        {
            // The counter drops before the block is destroyed, so the next add sees the freed
            // slot.
            goodsListCount--;
            e.Parent.Parent.Q(".goods_list").A("tr:not(.header)").ForEach(item =>
            {
                // Only rows with a stored rec_id above 0 are recorded; rows that were never saved
                // simply vanish with the block.
                if (item.GetData("rec_id", 0) > 0)
                {
                    deleteList.Add(new Dictionary<string, object>() { 
                                                    { "rec_id", item.GetData("rec_id", 0) }, 
                                                    { "is_suite", item.GetData("is_suite", 0) }, 
                                                    { "spec_id", item.RecId() },
                                                    { "group_id", item.Field("group_id").IntegerValue }
                                                });
                }
            });
            // e.Parent.Parent is taken as the block that holds the delete button; it is removed
            // together with all its rows.
            e.Parent.Parent.Destroy(true);
            int index = 0;
            // Remaining blocks are renumbered from 1 in page order, so removing block 2 of 3 turns
            // the old block 3 into 2.
            A(".goods_list_div .title .index").ForEach(item => item.Text = (++index).ToString());
        }
        #endregion

        #region 策略类型
        [SelectChanged("#sel_rule_type")]
        void OnRuleTypeChanged(Element e)
        {
            // Type 0 keeps only the first block: the add button is hidden and every later block is
            // removed.
            if (e.IntegerValue == 0)
            {
                if (loading == false)
                {
                    // Outside of loading the user must confirm; declining puts the selector back
                    // to 1 and leaves the blocks untouched.
                    if (!this.Confirm("修改类型为盲盒中只有一个货品时，只会保留第一个货品列表，是否确认修改"))
                    {
                        e.SetValue(1);
                        return;
                    }
                }
                Q("#add_list").SetStyleAttr("display", "none");
                List<Element> eleList = A("#goods_gourp_list > .goods_list_div");
                // Runs from the last block down to index 1. Saved rows of each removed block go
                // into deleteList the same way OnDeleteList records them, so save sends them as
                // deletions.
                for (int i = eleList.Count - 1; i >= 0; i--)
                {
                    Element item = eleList[i];
                    if (i != 0)
                    {
                        item.Q(".goods_list").A("tr:not(.header)").ForEach(deleteRow =>
                        {
                            if (deleteRow.GetData("rec_id", 0) > 0)
                            {
                                deleteList.Add(new Dictionary<string, object>() { 
                                                    { "rec_id", deleteRow.GetData("rec_id", 0) }, 
                                                    { "is_suite", deleteRow.GetData("is_suite", 0) }, 
                                                    { "spec_id", deleteRow.RecId() },
                                                    { "group_id", deleteRow.Field("group_id").IntegerValue }
                                                });
                            }
                        });
                        item.Destroy(true);
                    }
                }
            }
            else
            {
                // Any other type shows the add button again; existing blocks stay as they are.
                Q("#add_list").SetStyleAttr("display", "block");
            }
        }
        #endregion

        #region 保存
        [Click("#btn_save_enable")]
        void OnSaveEnable(Element e)
        {
            // Saves with the rule set to the in-use status.
            save(true);
        }

        /// <summary>
        /// 未启用的保存
        /// </summary>
        [Click("#btn_save")]
        void OnSave()
        {
            save();
        }

        #region //OnSave辅助
        /// <summary>
        /// Checks run in order, and any failure returns before the database is touched: form
        /// validation, confirmation for an in-use rule, at least one row not marked deleted, shops
        /// that pass the shop checks, and blind-box goods if they were changed. Rule fields skip
        /// elements marked not_update or not_insert, and status follows the enable flag.
        /// </summary>
        void save(bool enable = false)
        {
            if (!Validate())
            {
                return;
            }
            if (args.Status == BLIND_BOX_STATUS.STATUS_USE.ToInteger() && !Confirm("该策略正在执行中，是否确认修改"))
            {
                return;
            }

            if (!Exists(".goods_list>tr:not(.header):not([deleted])"))
            {
                Alert("请选择盲盒中货品"); return;
            }

            Element ruleInfoEle = Q("#rule_info");
            int ruleId = ruleInfoEle.RecId();
            Dictionary<string, object> ruleInfo = ruleInfoEle.Inputs("[field]:not([not_update]):not([not_insert])");
            ruleInfo["status"] = enable ? BLIND_BOX_STATUS.STATUS_USE.ToInteger() : BLIND_BOX_STATUS.STATUS_EDIT.ToInteger();
            ruleInfo["crm_prop_json"] = this.crmPropJson;
            // shop_list must come back as an int array; anything else counts as no shops selected.
            int[] shops = ruleInfo["shop_list"] as int[];
            if (shops == null || shops.Length == 0)
            {
                Alert("请选择店铺！", false, "示例管理系统"); return;
            }
            //判断是否是自己的店铺
            if (shops != null && shops.Length > 0)
            {
                //获取我自己的店铺
                RowSet shopList = DB.Rows("setting.Shop.mine");
                //获取有权限的店铺
                RowSet hasRightList = DB.Rows("setting.Shop.hasRightList");
                // Shop ids come from the mine query, the has-right query and the form; names of
                // shops that fail are collected in sb for one alert.
                List<int> shopIdList = new List<int>();
                List<int> hasRightShopList = new List<int>();
                List<int> formShopList = new List<int>();
                StringBuilder sb = new StringBuilder();
                foreach (Row item in shopList)
                {
                    shopIdList.Add((int)item["shop_id"]);
                }
                foreach (Row item in hasRightList)
                {
                    hasRightShopList.Add((int)item["shop_id"]);
                }
                formShopList.AddRange(shops);
                List<int> itemList = new List<int>();
                // For a saved rule, each shop in the stored comma list is checked against the
                // user's own shops.
                if (ruleId > 0)
                {
                    RowSet ruleInfoList = DB.Rows("setting.strategy.BlindBoxRule.getAdapter", ruleId);
                    foreach (Row item in ruleInfoList)
                    {
                        string fromRightBefore = (string)item["shop_list"];
                        if (string.IsNullOrEmpty(fromRightBefore)) continue;
                        string[] fromShopBefore = fromRightBefore.Split(',');
                        for (int i = 0; i < fromShopBefore.Length; i++)
                        {
                            int shopId = fromShopBefore[i].ToInteger();
                            bool isDisable = Q($@"[field='shop_list'] option[value={shopId}]").GetData("disabled", 0).ToBool();//是否停用
                            // A stored shop is let through if it is disabled, has been removed
                            // from the form and is still in the has-right list. Any other stored
                            // shop that is not among the user's own shops is reported.
                            bool isDisableSave = isDisable && !formShopList.Contains(shopId) && hasRightShopList.Contains(shopId);
                            if (!shopIdList.Contains(shopId) && !isDisableSave)
                            {
                                var name = Q($@"[field='shop_list'] option[value={shopId}]").StringValue;
                                sb.Append(name + ",");
                            }
                        }
                        if (sb.Length > 0)
                        {
                            // Drops the trailing comma: names A and B build "A,B," and the alert
                            // shows "A,B".
                            string shopNames = sb.ToString().Substring(0, sb.Length - 1);
                            Alert("店铺列表中已停用或无权限店铺：" + shopNames, false, "示例管理系统"); return;
                        }
                    }
                }
                itemList.AddRange(shops);
                // Every selected shop must also be among the user's own shops. Example: with form
                // shops 3 and 5 and only 3 returned as own, the name shown for option 5 is
                // reported and save stops.
                for (int i = 0, count = itemList.Count; i < count; i++)
                {
                    if (!shopIdList.Contains(itemList[i]))
                    {
                        int shopId = itemList[i];
                        var name = Q($@"[field='shop_list'] option[value={shopId}]").StringValue;
                        sb.Append(name + ",");
                    }
                }
                if (sb.Length > 0)
                {
                    string shopNames = sb.ToString().Substring(0, sb.Length - 1);
                    Alert("店铺列表中已停用或无权限店铺：" + shopNames, false, "示例管理系统"); return;
                }
                // Stored back as a comma-joined string, so 3 and 5 become "3,5".
                ruleInfo["shop_list"] = string.Join(",", shops);
            }
           
            List<object> blindGoodsParam = new List<object>();//盲盒货品参数
            // Blind-box goods are sent only when the edit carries the changed attribute; otherwise
            // this list stays empty. Each comma-separated spec id becomes a dictionary with group
            // 0 and every count set to 0.
            if (ruleInfoEle.Q("edit[field='blind_box_goods']").AttrExists("changed"))
            {
                string blindBoxGoods = ruleInfoEle.Q("edit[field='blind_box_goods']").GetData("spec_ids", string.Empty);
                if (string.IsNullOrEmpty(blindBoxGoods))
                {
                    this.Alert("请选择盲盒货品", false, "示例管理系统");
                    return;
                }
                string[] specIds = blindBoxGoods.Split(',');
                foreach (var specId in specIds)
                {
                    var dic = new Dictionary<string, object>()
                {
                    { "spec_id", specId },
                    { "group_id", 0 },
                    { "is_suite", 0 },
                    { "priority", 0 },
                    { "choose_type", 0 },
                    { "num", 0 },
                    { "max_send_count", 0 },
                    { "cur_send_count", 0 },
                };
                    blindGoodsParam.Add(dic);
                }
            }
            // Only rows marked changed are sent; the selector limits the traversal to rows under
            // .goods_list.
            List<object> specParam = new List<object>();//盲盒货品参数
            bool containsZero = false;
            ForEach(element =>
            {
                int num = element.Field("num").IntegerValue;
                int maxSendCount = element.Field("max_send_count").IntegerValue;
                // choose_type comes from the block's selector, not the row, which is why
                // OnChooseTypeChanged marks rows changed.
                int chooseType = element.SelectParent(".goods_list_div").Field("choose_type").IntegerValue;
                var dic = new Dictionary<string, object>()
                {
                    { "num", num  },
                    { "is_suite", element.Attr("data-is_suite") },
                    { "priority", element.Field("priority").IntegerValue },
                    { "rec_id", element.GetData("rec_id", 0).ToString() },
                    { "spec_id", element.RecId() },
                    { "group_id", element.Field("group_id").IntegerValue },
                    { "choose_type", chooseType },
                    { "max_send_count", element.Field("max_send_count").IntegerValue },
                    { "cur_send_count", 0 },
                };
                // Deleted rows go out with deleted 1 whatever their quantity. Among the other
                // rows, a quantity of 0 sets containsZero and skips only that row, because return
                // leaves just this callback.
                if (element.AttrExists("deleted"))
                {
                    dic.Add("deleted", 1);
                }
                else
                {
                    if (num == 0)
                    {
                        containsZero = true; return;
                    }
                    dic.Add("deleted", 0);
                }
                specParam.Add(dic);
            }, ".goods_list> tr[changed]");
            //加上删除的记录
            if (deleteList.Count != 0)
            {
                // Entries from removed blocks are added after the row entries, with deleted forced
                // to 1.
                foreach (var item in deleteList)
                {
                    item["deleted"] = 1;
                    specParam.Add(item);
                }
            }
            // The zero check runs only after all rows are gathered, and a single zero stops the
            // whole save.
            if (containsZero)
            {
                Alert("盲盒列表不能存在数量为0的货品", false, "示例管理系统"); return;
            }
            try
            {
                // A rule id of 0 inserts the rule and writes the returned id onto #rule_info as
                // rec_id; otherwise the existing rule is updated with the same three argument
                // groups.
                if (ruleId == 0)
                {
                    ruleId = (int)DB.Call("setting.strategy.BlindBoxRule.insert", ruleInfo, blindGoodsParam, specParam);
                    ruleInfoEle.SetAttr("rec_id", ruleId);
                }
                else
                {
                    DB.Call("setting.strategy.BlindBoxRule.update", ruleId, ruleInfo, blindGoodsParam, specParam);
                }
                this.Alert("保存成功！", false, "示例管理系统");
            }
            catch (DbException ex)
            {
                // Database errors are mapped to messages by unique key name, and the window stays
                // open so the user can correct the entry.
                this.ShowException(ex, new Dictionary<string, string>()
                {
                    { "UX_blind_box_rule_no", "同编号规则已经存在，请重新输入" }, //唯一键UX_blind_box_rule_no
                    {"UX_blind_box_rule_name", "同名称规则已经存在，请重新输入" }//唯一键UX_blind_box_rule_name
                });
                return;
            }
            // Closes with result 1 only after a successful insert or update.
            EndDialog(1);
        }

        /// <summary>
        /// Returns true if any row under the selector that is neither a header nor marked deleted
        /// shows 停用 in its deleted field; the return inside the callback ends only that row's
        /// callback.
        /// </summary>
        protected bool isContainDelete(string table)
        {
            bool isContain = false;
            Q(table).ForEach(element =>
            {
                string deleted = element.Field("deleted").StringValue;
                if (deleted.Equals("停用"))
                {
                    isContain = true;
                    return;
                }
            }, "tr:not([deleted]):not(.header)");
            return isContain;
        }
        #endregion
        #endregion

        #region 新建盲盒商家编码
        [Click("#btn_add"), MouseClick("#btn_add_spec")]
        void OnNewGoodsSpec(Element e)
        {
            // Allows multiple selection. On OK the chosen ids are joined into the edit's spec_ids
            // data, their spec_no values are shown as its text, and the edit is marked changed so
            // save sends them.
            var paramt = new OmsGoodsSpecSelectParams { Multiple = true };
            if (this.DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, paramt) == IDOK)
            {
                List<string> specNos = new List<string>();
                // SpecIds and Details are read with the same index, so each detail is taken to
                // belong to the id at that position.
                for (int i = 0; i < paramt.SpecIds.Count; ++i)
                {
                    Dictionary<string, object> detail = paramt.Details[i];
                    specNos.Add(detail["spec_no"] as string);
                }
                Q(@"edit[field='blind_box_goods']").SetData("spec_ids", string.Join(",", paramt.SpecIds)).SetText(string.Join(",", specNos)).SetAttr("changed");
            }
        }
        #endregion

        #region 删除指定盲盒商家编码
        [Click("#btn_del")]
        void OnDelGoods(Element e)
        {
            // 找出当前选择的标签页
            Element curTab = Q("#goods_tabs>.strip > [selected]");
            // The selected tab's type attribute picks the table, so type 2 selects #goods_list2.
            int type = curTab.AttrInt("type");
            var goodsList = Q($"#goods_list{type}");
            var checkedItem = goodsList.Q("tr:checked");
            // Stops with a message when no row in that table is checked.
            if (checkedItem == null)
            {
                this.Alert("请选择要删除的单品!", false, "示例管理系统");
                return;
            }
            List<Element> deletingList = new List<Element>();
            goodsList.ForEach(element =>
            {
                // Rows with a non-zero RecId stay in place, marked deleted and changed and
                // unchecked, so save sends them as deletions. The other rows are collected and
                // destroyed after the traversal ends.
                if (element.RecId() != 0)
                {
                    element.SetAttr("deleted").SetAttr("changed").SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED);
                }
                else
                {
                    deletingList.Add(element);
                }
            }, "tr:not(.header):checked");
            deletingList.ForEach(el => el.Destroy(true));
        }
        #endregion

        #region 盲盒货品
        [Click("#btn_new"), MouseClick("#btn_new_spec")]
        void OnNewBlindBoxSpec(Element e)
        {
            // New rows go into the goods table of the block whose button was pressed.
            var goodsList = e.SelectParent(".goods_list_div").Q(".goods_list");
            OmsGoodsSpecSelectParams paramt = new OmsGoodsSpecSelectParams { Multiple = true, WithNumber = true };
            if (this.DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, paramt) == IDOK)
            {
                for (int i = 0; i < paramt.SpecIds.Count; ++i)
                {
                    // Numbers is indexed alongside SpecIds, giving each chosen spec its picked
                    // quantity.
                    AddGoods(goodsList, paramt.SpecIds[i], paramt.Numbers[i], false);
                }
            }
        }

        [MouseClick("#btn_new_suite")]
        void OnNewBlindBoxSuite(Element e)
        {
            var goodsList = e.SelectParent(".goods_list_div").Q(".goods_list");
            var paramt = new GoodsSuiteSelectParams { Multiple = true };
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, paramt) == IDOK)
            {
                for (int i = 0; i < paramt.SuiteInfoList.Count; ++i)
                {
                    // Suites are always added with a quantity of 1.
                    AddGoods(goodsList, paramt.SuiteInfoList[i].SuiteId, Decimal.One, true);
                }
            }
        }
        /// <summary>
        /// Adds one spec or suite to a block's table, or adds to the quantity of a matching
        /// existing row.
        /// </summary>
        void AddGoods(Element el, int specId, Decimal selNum, bool isSuite)
        {
            // 查找是否已经添加
            Element existingRow = el.Q($"tr[rec_id={specId}][data-is_suite={(isSuite ? 1 : 0)}]");
            // A row with the same rec_id and suite flag is reused: its quantity grows (2 plus 3
            // gives 5), it is marked changed, any deleted mark is cleared so a removed row comes
            // back, and it is checked.
            if (existingRow != null)
            {
                Decimal oldNum = existingRow.Field("num").DecimalValue;
                existingRow.Field("num").SetValue(oldNum + selNum);
                existingRow.SetAttr("changed").RemoveAttr("deleted");
                existingRow.SetState(ElementState.STATE_CHECKED);
                return;
            }
            var row = Q("#gift_template > tr").Clone();
            row.AppendTo(el);

            var goodsTableEle = el.SelectParent(".goods_list_div");
            // Specs and suites are read through different queries but bound the same way, with the
            // suite flag set to match and the row marked changed.
            if (!isSuite)
            {
                Row specRow = DB.Row("setting.strategy.BlindBoxRule.getSpec", specId);
                row.Bind(specRow, "spec_id", "setting.strategy.BlindBoxRule.getSpec").SetAttr("data-is_suite", 0).SetAttr("changed");
            }
            else
            {
                Row suiteRow = DB.Row("setting.strategy.BlindBoxRule.getSuite", specId);
                row.Bind(suiteRow, "spec_id", "setting.strategy.BlindBoxRule.getSuite").SetAttr("data-is_suite", 1).SetAttr("changed");
            }

            // New rows start with max_send_count 1 and priority 1. They take the block's group id,
            // or 1 if the block has none, and its current choose_type.
            row.Q("[field=num]").SetValue(selNum);
            row.Q("[field=max_send_count]").SetValue(1);
            row.Q("[field=priority]").SetValue(1);
            row.Q("[field=group_id]").SetValue(goodsTableEle.GetData("group_id", 1));
            row.Q("[field=choose_type]").SetValue(goodsTableEle.Field("choose_type").IntegerValue);
        }

        [Click("#btn_delete")]
        void OnDelGift(Element e)
        {
            var goodsGroup = e.SelectParent(".goods_list_div");
            // Checks only this block's table, so rows checked in other blocks are ignored.
            Element checkedItem = goodsGroup.Q(".goods_list > tr:checked");
            if (checkedItem == null)
            {
                this.Alert("请选择要删除的单品!");
                return;
            }
            var goodsList = goodsGroup.Q(".goods_list");
            List<Element> deletingList = new List<Element>();
            goodsList.ForEach(element =>
            {
                if (element.RecId() != 0)
                {
                    element.SetAttr("deleted").SetAttr("changed").SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED);
                    // Saved rows also get their quantity set to 0. Save handles deleted rows
                    // before its zero-quantity check, so this does not block saving.
                    element.Field("num").SetValue(0);
                }
                else
                {
                    deletingList.Add(element);
                }
            }, "tr:not(.header):checked");
            deletingList.ForEach(el => el.Destroy(true));
        }
        #endregion
    }
    #endregion
}
