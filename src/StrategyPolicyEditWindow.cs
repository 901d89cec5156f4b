/*
 * Builds and edits one strategy rule: condition rows gathered into condition groups, plus one
 * action section picked by the chosen set's type. OnLoad either rebuilds a saved rule from its
 * JSON params and data or starts blank. A copy keeps the loaded content but clears the name and
 * rule id, so saving creates a new rule. groupConditionDictionary, keyed by the uuid attribute of
 * each group div, records which condition item ids a group holds, so the add dropdown hides them
 * and duplicates are refused. Picker buttons open modal selectors and write results into
 * attributes; OnSave walks the groups and the visible action section, validates them, then calls
 * update or create.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    /// <summary>
    /// The view file supplies the static markup that this class queries by selector: the first
    /// .condition_group, the .action sections, the goods lists and the row templates.
    /// </summary>
    [Window(Title = "新建递交策略", View = "setting/strategy/strategy_policy_edit.html", Style = (Style)0x52010000, Width = 900, Height = 768)] 
    class StrategyPolicyEditWindow : BaseWindow<StrategyPolicyEditParam>
    {
        /// <summary>
        /// Maps a group's uuid attribute to the item ids of the conditions in that group.
        /// generateUUID adds an entry with an empty list, AddConditionElement appends ids,
        /// OnCommandWangWang removes one id and OnDelGroup drops the whole entry. Every group div
        /// must be registered here before conditions are added to it, or the lookups by uuid throw.
        /// </summary>
        private Dictionary<string, List<int>> groupConditionDictionary = new Dictionary<string, List<int>>();
        /// <summary>
        /// Loaded once in OnLoad; OnClickAddCondition reads column 0 as the item id and column 1 as
        /// the option text.
        /// </summary>
        private RowSet optionSet;
        /// <summary>
        /// Passed as maxCount to the warehouse and logistics pickers; stays 100 unless the config
        /// call returns another value.
        /// </summary>
        private int maxAppointCount = 100;
        /// <summary>
        /// Nonzero makes OnSave update this rule; zero makes it create a new one.
        /// </summary>
        private int ruleId;

        protected override void OnLoad()
        {
            //为第一个分组添加ID
            generateUUID(Q(".condition_group"));
            //加载条件列表
            optionSet = DB.Rows("setting.strategy.StrategyPolicy.conditionList");
            // Read before any picker can open, since OnChooseWarehouse and OnChooseLogistics pass
            // this value as their limit.
            maxAppointCount = DB.Cfg.Get("strategy_policy_appoint_max_count", 100);
            // An existing rule is loaded and its set fixed; a new rule with a setId only gets its
            // set preselected.
            if (args.ruleId > 0)
            {
                this.ruleId = args.ruleId;
                //加载策略信息
                OnLoadProlicy();
            }
            else if (args.setId > 0)
            {
                // onSetChange below reads this field through getSetType, so the matching action
                // section shows on open.
                Q("[field=set_id]").SetValue(args.setId);
            }

            // Runs after the load, so the copy keeps the conditions and action of the source rule.
            // Clearing both ruleId fields sends OnSave down the create path. The set field stays
            // disabled as OnLoadProlicy left it, so a copy keeps the same set.
            if (args.copy)
            {
                Q("edit[field=name]").SetValue("");
                ruleId = 0;
                args.ruleId = 0;
            }

            // Called directly so the action section for the current set is visible when the window
            // opens; the handler does not use its element argument.
            onSetChange(null);
            // Shows the swap sub-panel that matches the current #swap_goods_type value, including
            // values Bind restored during the load.
            SwapGoodsTypeSelect();
        }

        /// <summary>
        /// 加载物流策略信息
        /// </summary>
        private void OnLoadProlicy()
        {
            // The row carries name, remark, set_id, params (JSON of the condition groups) and data
            // (JSON of the action inputs). params holds group_count plus group_1 to group_N, each
            // a list of condition objects with the name, type, compare, value and value2 keys that
            // OnSave writes.
            Row prolicy = DB.Row("setting.strategy.StrategyPolicy.get", ruleId);
            Q("edit[field=name]").SetValue(prolicy["name"].ToString());
            Q("edit[field=remark]").SetValue(prolicy["remark"].ToString());
            // Disabled because the set type decides which action section and data layout apply, so
            // an edited rule keeps its set.
            Q("[field=set_id]").SetValue(prolicy["set_id"].ToInteger()).SetState(ElementState.STATE_DISABLED);
            //策略信息
            IDictionary<string, object> param = (IDictionary<string, object>)JSON.Decode(prolicy["params"].ToString());
            //条件组数量
            int groupCount = param["group_count"].ToInteger();
            // Keys are 1-based to match OnSave's group_id numbering. For example, group_count 2
            // fills the existing first group from group_1 and then builds a second group from
            // group_2.
            for (int i = 1; i <= groupCount; i++)
            {
                //每个组的条件集合
                List<object> conditions = (List<object>)JSON.Decode(JSON.Stringify(param["group_" + i]));
                //内容div
                Element content;
                //第一个div默认就存在了，不需要在添加
                if (i == 1)
                {
                    // Q returns the first .condition_content, which belongs to the group that
                    // OnLoad already gave a uuid.
                    content = Q(".condition_content");
                }
                else
                {
                    //添加新的条件组
                    Element addDiv = AddGroup();
                    // AddGroup has already appended the group to the page and registered its uuid,
                    // so AddConditionElement can find its entry.
                    content = addDiv.Q(".condition_content");
                }

                // The item row is looked up by the saved field name. SetElementValue then finds
                // the row by field_name inside this content, so it must run after
                // AddConditionElement has built the inputs.
                foreach (IDictionary<string, object> o in conditions)
                {
                    Row policyItem = DB.Row("setting.strategy.StrategyPolicy.getPolicyItemByName", o["name"]);
                    AddConditionElement(policyItem, content);
                    SetElementValue(o, content);
                }
            }

            //执行结果
            IDictionary<string, object> data = (IDictionary<string, object>)JSON.Decode(prolicy["data"].ToString());

            //隐藏掉不用的执行结果区域
            A(".action").ForEach(e => e.SetAttr("hidden"));

            //显示具体的执行结果区域
            Element action = getAction();
            // Shown by the set type, which OnLoadProlicy fixed above from the saved set_id.
            action.RemoveAttr("hidden");

            // Fills the section's inputs from the saved data by field name. The list attributes
            // below are kept on elements outside those inputs, so they are restored separately.
            action.Bind(data);

            //指定仓库列表解析
            if (data.ContainsKey("appoint_warehouse_list"))
            {
                // The saved list sits in attributes, not inputs. select_type records the
                // action_type the list was built under; OnSave and OnChooseWarehouse compare it
                // with "6" to tell a JSON probability list from a comma-separated id list.
                Q("#appoint_warehouse_list").SetAttr("select_value", data["appoint_warehouse_list"].ToString());
                Q("#appoint_warehouse_list").SetAttr("select_type", data["action_type"].ToString());
            }
            //指定快递列表解析
            if (data.ContainsKey("appoint_logistics_list"))
            {
                // The logistics list is a comma-separated id string, as OnChooseLogistics writes
                // it.
                string appointLogisticsList = data["appoint_logistics_list"].ToString();
                Q("#appoint_logistics_list").SetAttr("select_value", appointLogisticsList);
            }

            // Original goods go into the old list with isSrc 1; repeated spec ids add up in one
            // row.
            if (data.ContainsKey("from_goods_list"))
            {
                List<object> fromGoodsList = (List<object>) data["from_goods_list"];
                foreach (OrderedDictionary<string, object> order in fromGoodsList)
                {
                    AddTradeGoods(order["spec_id"].ToInteger(), order["num"].ToDecimal(), 1);
                }
            }

            // Replacement entries flagged is_suite become suite rows; the rest become goods rows
            // in the new list with isSrc 2.
            if (data.ContainsKey("to_goods_list"))
            {
                List<object> toGoodsList = (List<object>) data["to_goods_list"];
                foreach (OrderedDictionary<string, object> order in toGoodsList)
                {
                    // A suite row is keyed by its suite id, so it must not be merged with a goods
                    // row that has the same number.
                    if (order["is_suite"].ToBool())
                    {
                        AddTradeSuite(order["spec_id"].ToInteger(), order["num"].ToDecimal());
                        continue;
                    }
                    AddTradeGoods(order["spec_id"].ToInteger(), order["num"].ToDecimal(), 2);   
                }
            }

            // Swap-by-SKU entries store no quantity, so each row is added with 0.
            if (data.ContainsKey("sawp_goods_list"))
            {
                List<Object> swapGoodsList = (List<object>)data["sawp_goods_list"];
                foreach (OrderedDictionary<string, object> order in swapGoodsList)
                {
                    AddTradeGoods(order["spec_id"].ToInteger(), 0, 3);
                }
            }
        }


        /// <summary>
        /// 策略类型变化设置
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("#rule_set")]
        void onSetChange(Element e)
        {
            //隐藏掉不用的执行结果区域
            A(".action").ForEach(el => el.SetAttr("hidden"));

            // Every .action section is hidden first, so only the one for the current set type
            // stays visible.
            Element action = getAction();
            action.RemoveAttr("hidden");
        }

        /// <summary>
        /// 根据策略类型获取相应对应的区域
        /// </summary>
        /// <returns></returns>
        private Element getAction()
        {
            // Maps the set type to its action section; for example, type 2 returns
            // #logistics_action. A type outside 1 to 5 returns null.
            switch (getSetType())
            {
                case 1:
                    return Q("#warehouse_action");
                case 2:
                    return Q("#logistics_action");
                case 3:
                    return Q("#trade_label_action");
                case 4:
                    return Q("#trade_flag_action");
                case 5:
                    return Q("#swap_goods_action");
                default:
                    return null;
            }
        }

        /// <summary>
        /// 根据设置id获取策略类型
        /// </summary>
        /// <returns></returns>
        private int getSetType()
        {
            // Reads the selected set id and asks the database for its type on every call, so
            // getAction and OnSave each query it again.
            int setId = Q("[field=set_id]").IntegerValue;
            int setType = (int)DB.Call("setting.strategy.StrategyPolicy.getSetType", setId);
            return setType;
        }

        /// <summary>
        /// 添加一个条件组
        /// </summary>
        [Click("#btn_add_group")]
        void OnAddGroup()
        {
            // The new group is appended at the end of the container, so it is scrolled into view.
            Element add = AddGroup();
            add.ScrollToView();
        }


        /// <summary>
        /// div.condition_group = div.condition_title + div.condition_content
        /// </summary>
        /// <returns></returns>
        private Element AddGroup()
        {
            // The new group is appended to the first .condition element, the same container that
            // holds the group from the view.
            Element condition = Q(".condition");

            //新增组条件div
            Element div = new Element("div");
            // The markup mirrors the view's first group: .span_del is handled by OnDelGroup,
            // .btn_add_element by OnClickAddCondition, and the uuid attribute links the div to
            // groupConditionDictionary.
            div.SetAttr("class", "condition_group");
            generateUUID(div);

            //条件组标题div
            Element title = new Element("div");
            title.SetAttr("class", "condition_title");

            //条件组标题
            Element titleSpan = new Element("span", "条件组");
            title.Append(titleSpan);

            // 删除条件组按钮
            Element delSpan = new Element("span", "删除");
            delSpan.SetAttr("class", "span_del");
            title.Append(delSpan);

            //条件内容
            Element content = new Element("div");
            content.SetAttr("class", "condition_content");

            //添加条件区域
            Element add = new Element("div");
            add.SetAttr("class", "condition_add");
            Element addSpan = new Element("span", "点击添加条件");
            addSpan.SetAttr("class", "btn_add_element");
            add.Append(addSpan);

            div.Append(title);
            div.Append(content);
            div.Append(add);

            condition.Append(div);

            return div;
        }


        private void generateUUID(Element conditionGroup)
        {
            // A new guid is drawn until it is not already a key, then registered with an empty
            // item list. Calling this twice on one element would leave the first uuid's entry
            // orphaned in the dictionary.
            string uuid = System.Guid.NewGuid().ToString();
            while (groupConditionDictionary.ContainsKey(uuid))
            {
                uuid = System.Guid.NewGuid().ToString();
            }

            conditionGroup.SetAttr("uuid", uuid);
            groupConditionDictionary.Add(uuid, new List<int>());
        }

        /// <summary>
        /// 添加条件
        /// </summary>
        /// <param name="e"></param>
        [Click(".btn_add_element")]
        void OnClickAddCondition(Element e)
        {
            // e is the clicked span; its parent is normally .condition_add. A click can also
            // arrive from a nested element, so one more level is climbed when the parent is not
            // .condition_add.
            Element add_span = e.Parent;
            //兼容从过滤条件后点击事件
            if (!add_span.Test(".condition_add"))
            {
                add_span = add_span.Parent;
            }

            // Despite its name, this variable holds the .condition_group div, the parent of
            // .condition_add and the owner of the uuid.
            Element condition_add = add_span.Parent;
            string uuid = condition_add.Attr("uuid");

            //选择过滤条件的select
            Element selectElement = new Element("widget").SetAttr("type", "select-dropdown")
                .SetAttr("class", "dd_search condition_select");

            Element popup = new Element("popup");
            Element option = new Element("option").SetAttr("value", 0).SetText("请选择");
            popup.Append(option);
            // Items already in this group are left out of the dropdown, so each condition can
            // appear at most once per group. The "0" placeholder option is ignored by
            // OnConditionListChange.
            List<int> itemList = groupConditionDictionary[uuid];
            foreach (Row row in optionSet)
            {
                int itemId = row[0].ToInteger();

                //根据条件组判断策略是否已经添加过，添加过不再添加到列表中
                if (itemList.Contains(itemId))
                {
                    continue;
                }
                var op = new Element("option").SetAttr("value", itemId).SetText(row[1].ToString());
                popup.Append(op);
            }

            selectElement.Append(popup);

            // Each click appends another pending selector row; it has no field_name, so OnSave
            // skips it and OnCommandWangWang deletes it without touching the dictionary.
            Element select = new Element("div", "请选择过滤条件");
            select.SetAttr("class", "with_label");
            select.Append(selectElement);
            condition_add.FindFirst(".condition_content").Append(select);
        }

        /// <summary>
        /// 删除一行
        /// </summary>
        /// <param name="e"></param>
        [MouseClick(".condition_content > .with_label")]
        void OnCommandWangWang(Element e, MouseArguments evt)
        {
            // Only a click on the row's icon deletes it; other clicks inside the row do nothing
            // here.
            if (!evt.IsOnIcon) return;
            //未选择具体条件的直接删除
            if (!e.Test("[field_name]"))
            {
                e.Destroy();
                return;
            }
            // e.Parent is .condition_content and its parent is the group div that carries the
            // uuid.
            Element conditionGroup = e.Parent.Parent;
            string uuid = conditionGroup.Attr("uuid");
            List<int> itemList = groupConditionDictionary[uuid];
            // Freeing the item id makes the condition appear again in this group's add dropdown. A
            // missing attribute yields 0, which matches no registered id.
            itemList.Remove(e.AttrInt("item_id", 0));

            e.Destroy();
            
        }


        /// <summary>
        /// 添加具体过滤条件
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged(".condition_select")]
        void OnConditionListChange(Element e)
        {
            // 0 is the "please choose" placeholder, so nothing is built for it.
            int rec_id = e.IntegerValue;
            if (rec_id == 0)
            {
                return;
            }
            // e.Parent is the pending .with_label wrapper and its parent is the group's
            // .condition_content; the wrapper is destroyed and replaced by the real condition row.
            Element condition_select = e.Parent;
            Element condition_content = condition_select.Parent;
            condition_select.Destroy();
            Row row = DB.Row("setting.strategy.StrategyPolicy.getPolicyItem", rec_id);
            AddConditionElement(row, condition_content);
            condition_content.ScrollToView();
        }


        /// <summary>
        /// 根据行数据包装div数据
        /// </summary>
        /// <param name="row"></param>
        /// <param name="content"></param>
        private bool AddConditionElement(Row row, Element content)
        {
            // content.Parent is the group div, so the row joins the item list of that group.
            string uuid = content.Parent.Attr("uuid");
            List<int> itemList = groupConditionDictionary[uuid];

            int itemId = row["rec_id"].ToInteger();

            // Returns false without adding anything when the group already holds this item, for
            // example when a saved rule lists the same condition name twice in one group.
            if (itemList.Contains(itemId))
            {
                //已经存在相同的过滤条件
                return false;
            }

            string type = row["type"].ToString();
            string field = row["field_name"].ToString();

            //配置元素
            Element div = new Element("div", row["name"].ToString());
            div.SetAttr("class", "with_label");
            div.SetAttr("type", type);
            //用于区分筛选条件
            div.SetAttr("field_name", field);
            div.SetAttr("label_name", row["name"].ToString());
            div.SetAttr("item_id", itemId);
            // The div is appended before its inputs are built, because the sql-bound selects are
            // appended and bound after this point.
            content.Append(div);

            // Each type builds the inputs that OnSave later reads by field name: compare, value
            // and value2.
            switch (type)
            {
                case "select_multiple":
                    AddSelectMultipleElement(div, field, row["extra"].ToString());
                    break;
                case "decimal":
                    AddDecimalElement(div);
                    break;
                case "time":
                    AddTimeElement(div);
                    break;
                case "keywords":
                    AddKeyWordsElement(div);
                    break;
                case "edit":
                    AddEditElement(div);
                    break;
                case "window":
                    AddWindowElement(div, field);
                    break;
                case "select":
                    AddSelectElement(div, row["extra"].ToString());
                    break;
                // An unknown type alerts, removes the half-built row and leaves the item
                // unregistered.
                default:
                    Alert("暂不支持该类型");
                    div.Destroy();
                    return false;
            }
            // The id is registered only after its inputs were built, so a failed type can still be
            // added later.
            itemList.Add(itemId);
            return true;

        }

        /// <summary>
        /// 根据配置还原条件
        /// </summary>
        /// <param name="con"></param>
        /// <param name="content"></param>
        private void SetElementValue(IDictionary<string, object> con, Element content)
        {
            // The row is found by field_name inside this group's content. Each case fills the same
            // inputs that the matching Add*Element method created.
            Element e = content.Q("[field_name=" + con["name"] + "]");
            switch (con["type"].ToString())
            {
                case "select_multiple":
                case "select":
                    // Both select types hold their value on the first widget in the row.
                    e.Q("widget").SetValue(con["value"]);
                    break;
                case "decimal":
                case "time":
                    // Decimal and time rows have two value fields; value2 is filled even when
                    // compare is not a range.
                    e.Q("[field=compare]").SetValue(con["compare"]);
                    e.Q("[field=value]").SetValue(con["value"]);
                    e.Q("[field=value2]").SetValue(con["value2"]);
                    break;
                case "keywords":
                    e.Q("[field=compare]").SetValue(con["compare"]);
                    e.Q("[field=value]").SetValue(con["value"]);
                    break;
                case "edit":
                    e.Q("edit").SetValue(con["value"]);
                    break;
                case "window":
                    e.Q("[field=compare]").SetValue(con["compare"]);
                    // For window rows the value goes into the attribute the pickers read, not into
                    // an input. The visible title edit keeps its placeholder text until a picker
                    // runs again.
                    e.Q("[field=value]").SetAttr("value", con["value"].ToString());
                    break;
            }

        }
        
        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="e"></param>
        [Click(".span_del")]
        void OnDelGroup(Element e)
        {
            // e is the .span_del span inside the title div, so two levels up is the group div.
            Element conditionGroup = e.Parent.Parent;
            string uuid = conditionGroup.Attr("uuid");
            conditionGroup.Destroy();

            // The dictionary entry goes with the group, so its uuid and item list are no longer
            // tracked.
            groupConditionDictionary.Remove(uuid);
        }

        /// <summary>
        /// extra either starts with "sql-", where the rest names a query bound through
        /// DbBindSelect, or has a five-character prefix followed by a JSON object whose keys become
        /// option values and whose values become option texts. For example, "sql-abc" binds query
        /// "abc".
        /// </summary>
        private void AddSelectMultipleElement(Element div, string field, string extra)
        {
            Element selectElement = new Element("widget");
            selectElement.SetAttr("type", "select-dropdown");
            selectElement.SetAttr("field", field);
            selectElement.SetAttr("class", "dd_checks select_drop");
            //这个数据是从数据库读取出来的
            if (extra.StartsWith("sql-"))
            {
                // Appended before DbBindSelect so the select is already in the document when it is
                // bound.
                div.Append(selectElement);
                selectElement.DbBindSelect(extra.Substring(4));
            }
            else
            {
                IDictionary<string, object> optionMap = (IDictionary<string, object>)JSON.Decode(extra.Substring(5));
                optionMap.Keys.ForEach(o =>
                {
                    selectElement.Append(new Element("option", optionMap[o]).SetAttr("value", o));
                });
                div.Append(selectElement);
            }
        }

        /// <summary>
        /// The "=" option submits "==". The last option is a range: OnSave then requires value2 as
        /// well as value.
        /// </summary>
        private void AddDecimalElement(Element div)
        {
            Element selectElement = new Element("widget");
            selectElement.SetAttr("type", "select-dropdown");
            selectElement.SetAttr("field", "compare");
            selectElement.Append(new Element("option", "=").SetAttr("value", "=="));
            selectElement.Append(new Element("option", ">=").SetAttr("value", ">="));
            selectElement.Append(new Element("option", ">").SetAttr("value", ">"));
            selectElement.Append(new Element("option", "<=").SetAttr("value", "<="));
            selectElement.Append(new Element("option", "<").SetAttr("value", "<"));
            selectElement.Append(new Element("option", "介于").SetAttr("value", "介于"));
            div.Append(selectElement);

            Element edit = new Element("edit");
            edit.SetAttr("field", "value");
            edit.SetAttr("filter", ".0~9");
            div.Append(edit);

            Element edit_second = new Element("edit");
            edit_second.SetAttr("field", "value2");
            edit_second.SetAttr("filter", ".0~9");
            div.Append(edit_second);
        }

        /// <summary>
        /// Offers no equality option; both ends are datetime pickers, and OnSave treats "0000-00-00
        /// 00:00:00" as empty.
        /// </summary>
        private void AddTimeElement(Element div)
        {
            Element selectElement = new Element("widget");
            selectElement.SetAttr("type", "select-dropdown");
            selectElement.SetAttr("field", "compare");
            selectElement.Append(new Element("option", ">=").SetAttr("value", ">="));
            selectElement.Append(new Element("option", ">").SetAttr("value", ">"));
            selectElement.Append(new Element("option", "<=").SetAttr("value", "<="));
            selectElement.Append(new Element("option", "<").SetAttr("value", "<"));
            selectElement.Append(new Element("option", "介于").SetAttr("value", "介于"));
            div.Append(selectElement);

            Element dateElement1 = new Element("widget");
            dateElement1.SetAttr("type", "date");
            dateElement1.SetAttr("field", "value");
            dateElement1.SetAttr("datetime");
            div.Append(dateElement1);

            Element dateElement2 = new Element("widget");
            dateElement2.SetAttr("type", "date");
            dateElement2.SetAttr("field", "value2");
            dateElement2.SetAttr("datetime");
            div.Append(dateElement2);

        }

        /// <summary>
        /// One compare choice and one text value; OnSave stores both and sets value2 empty.
        /// </summary>
        private void AddKeyWordsElement(Element div)
        {
            Element selectElement = new Element("widget");
            selectElement.SetAttr("type", "select-dropdown");
            selectElement.SetAttr("field", "compare");
            selectElement.Append(new Element("option", "包含").SetAttr("value", "包含"));
            selectElement.Append(new Element("option", "不包含").SetAttr("value", "不包含"));
            selectElement.Append(new Element("option", "仅包含").SetAttr("value", "仅包含"));
            div.Append(selectElement);

            Element edit = new Element("edit");
            edit.SetAttr("field", "value");
            edit.SetAttr("class" , "edit_with_btn");
            div.Append(edit);
        }


        /// <summary>
        /// A single free-text value; OnSave stores it with empty compare and value2.
        /// </summary>
        private void AddEditElement(Element div)
        {
            Element edit = new Element("edit");
            edit.SetAttr("field", "value");
            edit.SetAttr("class", "edit_with_btn");
            div.Append(edit);
        }

        /// <summary>
        /// 带弹出窗口样式元素
        /// </summary>
        /// <param name="div"></param>
        /// <param name="btnName"></param>
        private void AddWindowElement(Element div, string btnName)
        {
            // The value div holds the picked ids in its value attribute; the disabled edit only
            // shows a count or the placeholder.
            div.SetAttr("class", "with_label with_more_btn");
            //值
            Element valueElement = new Element("div");
            valueElement.SetAttr("field", "value");
            div.Append(valueElement);

            //选择行为
            Element selectElement = new Element("widget");
            selectElement.SetAttr("type", "select-dropdown");
            selectElement.SetAttr("field", "compare");
            selectElement.Append(new Element("option", "包含").SetAttr("value", "包含"));
            selectElement.Append(new Element("option", "不包含").SetAttr("value", "不包含"));
            // Only the spec_list field gets the two extra modes that restrict a match to the
            // listed goods, one for "or" and one for "and".
            if ("spec_list".Equals(btnName))
            {
                selectElement.Append(new Element("option", "仅包含(或)").SetAttr("value", "仅包含(或)"));
                selectElement.Append(new Element("option", "仅包含(与)").SetAttr("value", "仅包含(与)"));
            }
            div.Append(selectElement);

            //显示标题的元素，上面的value是值，这个用来显示标题
            Element titleElement = new Element("edit");
            titleElement.SetText("*** ***");
            div.Append(titleElement);
            titleElement.SetState(ElementState.STATE_DISABLED);

            //弹出按钮
            Element openButton = new Element("btn");
            // The button id routes the click to a handler by field name. For example, field
            // receiver_area gives #select_receiver_area, handled by OnClickReceiverArea.
            openButton.SetAttr("id", "select_" + btnName);
            div.Append(openButton);
        }


        /// <summary>
        /// Uses the same extra format as AddSelectMultipleElement but builds a single-choice select
        /// named "value".
        /// </summary>
        private void AddSelectElement(Element div, string extra)
        {
            Element widgetElement = new Element("widget");
            widgetElement.SetAttr("field", "value");
            widgetElement.SetAttr("type", "select-dropdown");
            if (extra.StartsWith("sql-"))
            {
                div.Append(widgetElement);
                widgetElement.DbBindSelect(extra.Substring(4));
            }
            else
            {
                IDictionary<string, object> optionMap = (IDictionary<string, object>)JSON.Decode(extra.Substring(5));
                optionMap.Keys.ForEach(o =>
                {
                    widgetElement.Append(new Element("option", optionMap[o]).SetAttr("value", o));
                });
                div.Append(widgetElement);
            }
        }

        #region 根据元素设置打开相应的搜索界面

        /// <summary>
        /// 选择收件人地区
        /// </summary>
        /// <param name="btn"></param>
        [Click("#select_receiver_area")]
        void OnClickReceiverArea(Element btn)
        {
            // btn.Parent is the condition row, and its [field=value] div holds the area ids as a
            // comma list. RemoveEmptyEntries drops empty pieces, and int.Parse throws on a piece
            // that is not a number. For example, "11,12" becomes two items with CityId 11 and 12.
            Element c = btn.Parent;
            Element v = c.Q("[field=value]");
            string areaIds = v.Attr("value");
            string[] ids = areaIds == null ? null : areaIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<AddressItem> addressList = new List<AddressItem>();
            if (ids != null)
            {
                foreach (string id in ids)
                {
                    addressList.Add(new AddressItem() { CityId = int.Parse(id) });
                }
            }
            AreaSelectParams param = new AreaSelectParams()
            {
                Title = "选择收件人地区",
                SelectedArea = addressList
            };
            // Only confirmation writes back. The ids are joined again in the order the window
            // returns them, and the title edit is not changed here.
            if (this.DoModal<AreaSelectWindow, AreaSelectParams>(null, param) == IDOK)
            {
                List<int> areaIdList = new List<int>();
                foreach (AddressItem addressItem in param.SelectedArea)
                {
                    areaIdList.Add(addressItem.CityId);
                }
                v.SetAttr("value", string.Join(",", areaIdList));
            }
        }


        /// <summary>
        /// 设置商品
        /// </summary>
        /// <param name="btn"></param>
        [Click("#select_spec_list")]
        void OnClickSpecList(Element btn)
        {
            // The value is a comma list of spec ids, parsed the same way as the area list.
            Element c = btn.Parent;
            Element v = c.Q("[field=value]");
            string specIds = v.Attr("value");
            string[] ids = specIds == null ? null : specIds.Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries);
            List<int> specIdList = new List<int>();
            if (ids != null)
            {
                foreach (string id in ids)
                {
                    specIdList.Add(int.Parse(id));
                }
            }
            GoodsSpecSelectParams param = new GoodsSpecSelectParams
            {
                Multiple = true,
                SpecIds = specIdList,
                AllowEmpty = true,
                IsFlowChart = true
            };
            // AllowEmpty lets the user confirm with nothing chosen; the value then becomes "" and
            // the title returns to the placeholder. For example, 3 specs give the text "3种".
            if (this.DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, param) == IDOK)
            {
                v.SetAttr("value", string.Join(",", param.SpecIds));
                if(param.SpecIds.Count == 0){
                    c.Q("edit").SetText("*** ***");
                }else{
                    c.Q("edit").SetText(param.SpecIds.Count + "种");
                }
            }
        }

        /// <summary>
        /// 设置商品
        /// </summary>
        /// <param name="btn"></param>
        [Click("#select_spec_num_list")]
        void OnClickSpecNumList(Element btn)
        {
            // The value is a JSON array of [specId, number] pairs, for example [[5,2],[7,1]], and
            // each pair is split into two lists that stay in step.
            Element c = btn.Parent;
            Element v = c.Q("[field=value]");
            string specIdAndNum = v.Attr("value");
            //货品集合
            List<int> specIdList = new List<int>();
            //数量集合
            List<decimal> specNumList = new List<decimal>(); 
            if (!string.IsNullOrEmpty(specIdAndNum))
            {
                List<object> specNumPairs = (List<object>)JSON.Decode(specIdAndNum);
                foreach (List<object> l in specNumPairs)
                {
                    specIdList.Add((int)l[0]);
                    specNumList.Add((int)l[1]);
                }
            }
            GoodsSpecSelectParams param = new GoodsSpecSelectParams
            {
                Multiple = true,
                WithNumber = true,
                SpecIds = specIdList,
                Numbers = specNumList
            };
            // Numbers comes back indexed in step with SpecIds, and each number is cast to int
            // before it is written back as JSON pairs.
            if (this.DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, param) == IDOK)
            {
                List<object> ol = new List<object>();
                for (int i = 0; i < param.SpecIds.Count; i++)
                {
                    int specId = param.SpecIds[i];
                    int specNum = (int)param.Numbers[i];
                    ol.Add(new List<object>(){specId,specNum});
                }
                v.SetAttr("value", JSON.Stringify(ol));
                if (param.SpecIds.Count == 0)
                {
                    c.Q("edit").SetText("*** ***");
                }
                else
                {
                    c.Q("edit").SetText(param.SpecIds.Count + "种");
                }
            }
        }

        /// <summary>
        /// 设置组合装
        /// </summary>
        /// <param name="btn"></param>
        [Click("#select_suite_list")]
        void OnClickSuiteList(Element btn)
        {
            // Suite ids are kept as a comma list; the window returns SuiteInfoList, and only its
            // SuiteId values are stored.
            Element c = btn.Parent;
            Element v = c.Q("[field=value]");
            string specIds = v.Attr("value");
            string[] ids = specIds == null ? null : specIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<int> idsList = new List<int>();
            if (ids != null)
            {
                foreach (string id in ids)
                {
                    idsList.Add(int.Parse(id));
                }
            }
            GoodsSuiteSelectParams param = new GoodsSuiteSelectParams()
            {
                Multiple = true,
                ShowSelectedSuite = true,
                SelectedSuiteIdList = idsList,
                type = 1
            };
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param) == IDOK)
            {
                List<int> sIds = new List<int>();
                for (int i = 0; i < param.SuiteInfoList.Count; i++)
                {
                    sIds.Add(param.SuiteInfoList[i].SuiteId);
                }
                v.SetAttr("value", string.Join(",", sIds));
                if (sIds.Count == 0)
                {
                    c.Q("edit").SetText("*** ***");
                }
                else
                {
                    c.Q("edit").SetText(sIds.Count + "种");
                }
            }
        }

        /// <summary>
        /// 设置组合装(排除赠品)
        /// </summary>
        /// <param name="btn"></param>
        [Click("#select_suite_list_exclude_gift")]
        void OnClickSuiteListExcludeGift(Element btn)
        {
            // Builds the same parameters and writes the same comma list as OnClickSuiteList; only
            // the button it answers differs.
            Element c = btn.Parent;
            Element v = c.Q("[field=value]");
            string specIds = v.Attr("value");
            string[] ids = specIds == null ? null : specIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<int> idsList = new List<int>();
            if (ids != null)
            {
                foreach (string id in ids)
                {
                    idsList.Add(int.Parse(id));
                }
            }
            GoodsSuiteSelectParams param = new GoodsSuiteSelectParams()
            {
                Multiple = true,
                ShowSelectedSuite = true,
                SelectedSuiteIdList = idsList,
                type = 1
            };
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param) == IDOK)
            {
                List<int> sIds = new List<int>();
                for (int i = 0; i < param.SuiteInfoList.Count; i++)
                {
                    sIds.Add(param.SuiteInfoList[i].SuiteId);
                }
                v.SetAttr("value", string.Join(",", sIds));
                if (sIds.Count == 0)
                {
                    c.Q("edit").SetText("*** ***");
                }
                else
                {
                    c.Q("edit").SetText(sIds.Count + "种");
                }
            }
        }

        /// <summary>
        /// 设置组合装
        /// </summary>
        /// <param name="btn"></param>
        [Click("#select_suite_num_list")]
        void OnClickSuiteNumList(Element btn)
        {
            // Same JSON pair format as OnClickSpecNumList, but with suite ids; the numbers are
            // read by index alongside SuiteInfoList.
            Element c = btn.Parent;
            Element v = c.Q("[field=value]");
            string specIdAndNum = v.Attr("value");
            //货品集合
            List<int> specIdList = new List<int>();
            //数量集合
            List<decimal> specNumList = new List<decimal>();
            if (!string.IsNullOrEmpty(specIdAndNum))
            {
                List<object> suiteNumPairs = (List<object>)JSON.Decode(specIdAndNum);
                foreach (List<object> l in suiteNumPairs)
                {
                    specIdList.Add((int)l[0]);
                    specNumList.Add((int)l[1]);
                }
            }
            GoodsSuiteSelectParams param = new GoodsSuiteSelectParams
            {
                Multiple = true,
                ShowSelectedSuite = true,
                SelectedSuiteIdList = specIdList,
                type = 1,
                WithNumber = true,
                Numbers = specNumList
            };
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param) == IDOK)
            {
                List<object> ol = new List<object>();
                for (int i = 0; i < param.SuiteInfoList.Count; i++)
                {
                    int suiteId = param.SuiteInfoList[i].SuiteId;
                    int suiteNum = (int)param.Numbers[i];
                    ol.Add(new List<object>() { suiteId, suiteNum });
                }
                // Joining a single string gives that string unchanged, so the value is just the
                // JSON text of the pairs.
                v.SetAttr("value", string.Join(",",new string[]{JSON.Stringify(ol)}));
                if (param.SuiteInfoList.Count == 0)
                {
                    c.Q("edit").SetText("*** ***");
                }
                else
                {
                    c.Q("edit").SetText(param.SuiteInfoList.Count + "种");
                }
            }
        }
        #endregion

        /// <summary>
        /// 保存和修改策略
        /// </summary>
        [Click("#btn_save")]
        void OnSave()
        {
            // ruleData holds the inputs of #policy_info and is sent as a whole to update or
            // create; the name is the only field checked here.
            var ruleData = Q("#policy_info").Inputs();
            if (ruleData["name"] == null || String.IsNullOrEmpty(ruleData["name"].ToString()))
            {
                Alert("请填写策略名称");
                return;
            }
            List<IDictionary<string, object>> conditionList = new List<IDictionary<string, object>>();
            // i counts only groups that have conditions, so group_id is packed without gaps. For
            // example, with three groups and an empty middle one, the third group's conditions get
            // group_id 2.
            List<Element> groupList = A(".condition_content");
            //第几个筛选条件
            int i = 1;
            foreach (Element g in groupList)
            {
                // Only rows with field_name are real conditions; pending selectors are skipped.
                // Each condition gets the keys that SetElementValue reads back: name, type,
                // group_id, compare, value and value2.
                List<Element> conditionNodeList = g.A(".with_label[field_name]");
                if (conditionNodeList.Count == 0)
                {
                    continue;
                }

                foreach (Element d in conditionNodeList)
                {
                    string type = d.Attr("type");
                    Dictionary<string, object> condition = new Dictionary<string, object>();
                    condition["name"] = d.Attr("field_name");
                    condition["type"] = type;
                    condition["group_id"] = i;


                    if (type.Equals("select_multiple"))
                    {
                        // A null value means nothing is selected, which aborts the save with an
                        // alert naming the condition.
                        Element input = d.Q("[field]");
                        object value = input.Value;
                        if (value == null)
                        {
                            Alert("'" + d.Attr("label_name") + "'" + "条件不能为空");
                            return;
                        }
                        condition["compare"] = string.Empty;
                        condition["value"] = value;
                        condition["value2"] = string.Empty;
                    }
                    else if (type.Equals("decimal") || type.Equals("time") || type.Equals("keywords"))
                    {

                        // Decimal, time and keyword rows share one shape: compare, value and an
                        // optional value2.
                        Dictionary<string, object> data = d.Inputs();
                        string valueStr = data["value"].ToString();

                        // An empty string or the all-zero datetime both count as an empty value.
                        if (valueStr == string.Empty || valueStr == "0000-00-00 00:00:00")
                        {
                            Alert("'" + d.Attr("label_name") + "'" + "条件不能为空");
                            return;
                        }

                        //数字区间
                        string compare = data["compare"].ToString();

                        condition["compare"] = compare;
                        condition["value"] = data["value"];

                        // Only the range mode keeps value2 and requires it to be filled; other
                        // modes store it empty.
                        if ("介于".Equals(compare))
                        {
                            string valueStr2 = data["value2"].ToString();
                            if (valueStr2 == string.Empty || valueStr2 == "0000-00-00 00:00:00")
                            {
                                Alert("'" + d.Attr("label_name") + "'" + "条件不能为空");
                                return;
                            }
                            condition["value2"] = data["value2"];
                        }
                        else
                        {
                            condition["value2"] = string.Empty;
                        }
                    }
                    else if (type.Equals("window"))
                    {
                        // Window rows keep their value in the div's attribute, as the pickers
                        // wrote it.
                        Element vElement = d.Q("[field=value]");
                        string val = vElement.Attr("value");
                        if (string.IsNullOrEmpty(val))
                        {
                            Alert("'" + d.Attr("label_name") + "'" + "条件不能为空");
                            return;
                        }
                        condition["compare"] = d.Q("[field=compare]").Value;
                        condition["value"] = val;
                        condition["value2"] = string.Empty;
                    }else if(type.Equals("edit")){
                        Element vElement = d.Q("[field]");
                        object val = vElement.Value;
                        if (val == null || String.IsNullOrEmpty(val.ToString()))
                        {
                            Alert("'" + d.Attr("label_name") + "'" + "条件不能为空");
                            return;
                        }
                        condition["compare"] = string.Empty;
                        condition["value"] = val;
                        condition["value2"] = string.Empty;
                    }
                    else
                    {
                        // Single selects are stored without an empty check.
                        Element vElement = d.Q("[field]");
                        object val = vElement.Value;
                        condition["compare"] = string.Empty;
                        condition["value"] = val;
                        condition["value2"] = string.Empty;
                    }
                    conditionList.Add(condition);
                }
                i++;
            }

            // At least one condition is required across all groups.
            if (conditionList.Count == 0)
            {
                Alert("请添加条件");
                return;
            }
            // The action section comes from the current set type, the same one onSetChange showed.
            Element actionElement = getAction();

            Dictionary<string, object> ret = actionElement.Inputs();

            if (ret.Count == 0)
            {
                Alert("请选择执行结果");
                return;
            }

            // Each set type validates its own action fields and may add list values kept outside
            // the inputs.
            switch (getSetType())
            {
                case 1:
                    //指定仓库列表
                    string appointWarehouseList = Q("#appoint_warehouse_list").Attr("select_value");
                    int action_type = ret["action_type"].ToInteger();

                    if (!String.IsNullOrEmpty(appointWarehouseList))
                    {
                        //排序指定仓库时不直接覆盖仓库列表
                        string select_type = Q("#appoint_warehouse_list").Attr("select_type");
                        // Action type 6 needs a list built in mode 6 (JSON id and probability
                        // pairs). Any other type takes the stored list only if it was not built in
                        // mode 6, so a stale probability list is dropped and the checks below then
                        // see no list.
                        if (action_type == 6)
                        {
                            //概率指定仓库时当前仓库指定仓库组件和保存的选模式不相同则提示仓库列表不能为空
                            if (!"6".Equals(select_type))
                            {
                                Alert("按指定概率选仓库时，仓库列表不能为空");
                                return;
                            }
                            else
                            {
                                ret["appoint_warehouse_list"] = appointWarehouseList;   
                            }
                        }
                        else
                        {
                            //指定仓库时当前仓库指定仓库组件和保存的选模式不相同则不覆盖指定仓库列表
                            if (!"6".Equals(select_type))
                            {
                                ret["appoint_warehouse_list"] = appointWarehouseList;
                            }
                        }
                        
                    }
                    //判断排序类型
                    int sort_type = ret["sort_type"].ToInteger();
                    // Without a list, action types 1 and 6 fail; other action types fail only when
                    // sort_type is 1.
                    if (!ret.ContainsKey("appoint_warehouse_list"))
                    {
                        if (action_type == 1)
                        {
                            Alert("指定仓库时，仓库列表不能为空");
                            return;
                        }
                        else if (action_type == 6)
                        {
                            Alert("按指定概率选仓库时，仓库列表不能为空");
                            return;
                        }
                        else 
                        {
                           
                            if (sort_type == 1)
                            {
                                Alert("按指定仓库列表排序时，仓库列表不能为空");
                                return;
                            }
                        }
                    }
                    // Sort type 2 is accepted only when enable_shop_warehouse is on.
                    if (sort_type == 2 && !ret["enable_shop_warehouse"].ToBool())
                    {
                        Alert("按店铺使用仓库排序时，必须启用店铺使用仓库");
                        return;
                    }
                    break;
                case 2:
                    //指定物流列表
                    string appointLogistics = Q("#appoint_logistics_list").Attr("select_value");
                    if (!String.IsNullOrEmpty(appointLogistics))
                    {
                        ret["appoint_logistics_list"] = appointLogistics;
                    }
                    if (!ret.ContainsKey("appoint_logistics_list"))
                    {
                        int actionType = ret["action_type"].ToInteger();
                        if (actionType == 1)
                        {
                            Alert("指定物流时，物流列表不能为空");
                            return;
                        }
                    }
                    break;
                case 3:
                    // The label section must have a chosen value.
                    string name = ret["trade_label_action"].ToString();
                    if (String.IsNullOrEmpty(name))
                    {
                        this.Alert("请选择订单标签");
                        return;
                    }
                    break;
                case 4:
                    // The flag section must have a chosen value.
                    string remark = ret["trade_flag_action"].ToString();
                    if (String.IsNullOrEmpty(remark))
                    {
                        this.Alert("请选择订单标记");
                        return;
                    }
                    break;
                case 5:
                    // The swap type decides which list is saved: 0 saves the original and
                    // replacement goods lists, any other value saves the SKU swap list.
                    object swap_goods_type_value = Q("#swap_goods_type").GetValue();
                    int swap_goods_type = swap_goods_type_value.ToInteger();
                    ret["swap_goods_type"] = swap_goods_type;

                    if (swap_goods_type == 0)
                    {
                        //获取当前需要换的货品信息
                        List<Dictionary<string, object>> fromGoodsList = new List<Dictionary<string, object>>();
                        List<Dictionary<string, object>> toGoodsList = new List<Dictionary<string, object>>();

                        // Header and filter rows are excluded by the selector. A quantity of zero
                        // or less throws AlertException from inside the callback, which leaves
                        // OnSave before anything is written.
                        Q("#old_goods_list").ForEach(element =>
                        {
                            Dictionary<string, object> g = new Dictionary<string, object>();
                            g["spec_id"] = element.RecId();
                            decimal goodsNum = element.Field("num").DecimalValue;
                            if (goodsNum <= 0)
                            {
                                throw new Htmlayout.AlertException("原货品数量必须大于0");
                            }
                            g["num"] = goodsNum;
                            g["goods_name"] = element.Field("goods_name").StringValue;
                            g["spec_name"] = element.Field("spec_name").StringValue;
                            fromGoodsList.Add(g);
                        },"tr:not(.header):not(.lv_filter)");

                        if (fromGoodsList.Count == 0)
                        {
                            Alert("原货品不能为空");
                            return;
                        }

                        Q("#new_goods_list").ForEach(element =>
                        {
                            Dictionary<string, object> g = new Dictionary<string, object>();
                            g["spec_id"] = element.RecId();
                            decimal goodsNum = element.Field("num").DecimalValue;
                            if (goodsNum <= 0)
                            {
                                throw new Htmlayout.AlertException("更换货品数量必须大于0");
                            }
                            g["num"] = goodsNum;
                            // is_suite is 1 for rows added by AddTradeSuite and 0 for goods rows,
                            // so suites and goods with the same id stay apart in the saved list.
                            g["is_suite"] = element.GetData("is_suite", 0);
                            g["goods_name"] = element.Field("goods_name").StringValue;
                            g["spec_name"] = element.Field("spec_name").StringValue;
                            toGoodsList.Add(g);
                        }, "tr:not(.header):not(.lv_filter)");

                        if (toGoodsList.Count == 0)
                        {
                            Alert("更换货品不能为空");
                            return;
                        }

                        ret["from_goods_list"] = fromGoodsList;
                        ret["to_goods_list"] = toGoodsList;
                    }
                    else
                    {
                        List<Dictionary<string, object>> swapGoodsList = new List<Dictionary<string, object>>();

                        // SKU swap rows carry ids and names but no quantity.
                        Q("#sawp_goods_list").ForEach(element =>
                        {
                            Dictionary<string, object> g = new Dictionary<string, object>();
                            g["spec_id"] = element.RecId();
                            g["goods_name"] = element.Field("goods_name").StringValue;
                            g["spec_no"] = element.Field("spec_no").StringValue;
                            swapGoodsList.Add(g);
                        }, "tr:not(.header):not(.lv_filter)");

                        if (swapGoodsList.Count == 0)
                        {
                            Alert("更换货品不能为空");
                            return;
                        }

                        ret["sawp_goods_list"] = swapGoodsList;
                    }
                    break;
            }

            // A nonzero ruleId updates the rule, otherwise a new one is created; a copy reaches
            // create because OnLoad zeroed ruleId.
            if (ruleId > 0)
            {
                DB.Call("setting.strategy.StrategyPolicy.update", ruleId, ruleData, conditionList, ret);
            }
            else
            {
                DB.Call("setting.strategy.StrategyPolicy.create", ruleData, conditionList, ret);
            }


            Alert("保存成功");
            // The dialog returns 1 only after a successful save.
            EndDialog(1);
        }

        /// <summary>
        /// 选择排序方式
        /// </summary>
        [Click("#btn_choose_warehouse")]
        void OnChooseWarehouse()
        {
            // now is the stored list, access_select_type the mode it was built in, and select_type
            // the mode chosen now.
            string now = Q("#appoint_warehouse_list").Attr("select_value");
            string access_select_type = Q("#appoint_warehouse_list").Attr("select_type");

            string select_type = Q("#warehouse_type").GetValue().ToString();

            //根据之前保存的排序类型进行反选择
            if ("6".Equals(select_type))
            {
                if (!"6".Equals(access_select_type))
                {
                    now = null;
                }

                List<int> nowWhList = new List<int>();
                List<int> nowPossibilityList = new List<int>();

                if (!string.IsNullOrEmpty(now))
                {
                    List<object> whPossibilityPairs = (List<object>)JSON.Decode(now);
                    foreach (List<object> l in whPossibilityPairs)
                    {
                        nowWhList.Add((int) l[0]);
                        nowPossibilityList.Add((int) l[1]);
                    }
                }

                SelectProBabilityParam param = new SelectProBabilityParam
                {
                    sql = "setting.strategy.StrategyPolicy.warehouseAction",
                    maxCount = maxAppointCount,
                    ids = nowWhList,
                    probabilitys = nowPossibilityList
                };

                if (this.DoModal<SelectProBabilityWindow, SelectProBabilityParam>(null, param) == IDOK)
                {
                    List<object> ol = new List<object>();
                    for (int i = 0; i < param.ids.Count; i++)
                    {
                        int id = param.ids[i];
                        int pro = param.probabilitys[i];
                        ol.Add(new List<object>() { id, pro });
                    }
                    // The new mode is stored with the list, so OnSave can match them later.
                    Q("#appoint_warehouse_list").SetAttr("select_value", JSON.Stringify(ol));   
                    Q("#appoint_warehouse_list").SetAttr("select_type",select_type);
                }
            }
            else
            {
                //根据之前保存的排序类型进行反选择
                if ("6".Equals(access_select_type))
                {
                    now = null;
                }

                List<int> nowList = new List<int>();
                if (!String.IsNullOrEmpty(now))
                {
                    // Empty pieces are not removed here, so int.Parse throws on a list with a
                    // stray comma.
                    string[] idStrArray = now.Split(new char[] { ',' });
                    idStrArray.ForEach(o =>
                    {
                        nowList.Add(int.Parse(o));
                    });
                }

                SelectSortParam param = new SelectSortParam
                {
                    sql = "setting.strategy.StrategyPolicy.warehouseAction",
                    maxCount = maxAppointCount,
                    ids = nowList
                };
                if (this.DoModal<SelectSortWindow, SelectSortParam>(null, param) == IDOK)
                {
                    // The ids are stored in the order the sort window returns them, with the mode
                    // that built them.
                    Q("#appoint_warehouse_list").SetAttr("select_value", string.Join(",", param.ids));
                    Q("#appoint_warehouse_list").SetAttr("select_type", select_type);
                }
            }


        }

        /// <summary>
        /// 选择指定物流列表和物流顺序
        /// </summary>
        [Click("#btn_choose_logistics")]
        void OnChooseLogistics()
        {
            // The logistics list has a single comma-separated format, so there is no mode to
            // compare.
            string now = Q("#appoint_logistics_list").Attr("select_value");
            List<int> nowList = new List<int>();
            if (!String.IsNullOrEmpty(now))
            {
                string[] idStrArray = now.Split(new char[] { ',' });
                idStrArray.ForEach(o =>
                {
                    nowList.Add(int.Parse(o));
                });
            }
            SelectSortParam param = new SelectSortParam
            {
                sql = "setting.strategy.StrategyPolicy.logisticsAction",
                maxCount = maxAppointCount,
                ids = nowList
            };
            if (this.DoModal<SelectSortWindow, SelectSortParam>(null, param) == IDOK)
            {
                Q("#appoint_logistics_list").SetAttr("select_value", string.Join(",", param.ids));
            }
        }


        #region 换货策略信息
        /// <summary>
        /// 换货类型切换
        /// </summary>
        [SelectChanged("#swap_goods_type")]
        void SwapGoodsTypeSelect()
        {
            // All swap panels are hidden first; type 0 shows the strategy panel, type 1 the SKU
            // panel, and any other value shows none.
            this.A(".swap_select").ForEach(e => 
            {
                e.SetAttr("hidden");
            });

            object swap_goods_type_value = this.Q("#swap_goods_type").GetValue();
            int swap_goods_type = swap_goods_type_value.ToInteger();

            switch (swap_goods_type)
            {
                case 0:
                    this.Q("#swap_goods_for_strategy").RemoveAttr("hidden");
                    break;
                case 1:
                    this.Q("#swap_goods_for_sku").RemoveAttr("hidden");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 添加SKU信息
        /// </summary>
        [Click("#add_swap_goods")]
        void AddSwapGoodsInfo()
        {
            // Each picked spec becomes a swap row with no quantity; a spec already in the list is
            // not added again.
            GoodsSpecSelectParams param = new GoodsSpecSelectParams()
            {
                Multiple = true
            };
            if (this.DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, param) == IDOK)
            {
                List<int> specIdList = param.SpecIds;

                specIdList.ForEach(o =>
                {
                    AddTradeGoods(o, 0, 3);
                });
            }
        }

        /// <summary>
        /// 添加优先级规则
        /// </summary>
        [Click("#add_change_priority_rule")]
        void AddChangePriorityRule()
        {
            if (this.DoModal<ChangeGoodsByPrioritySelectWindow, object>(null, new object()) == IDOK)
            {

            }
        }

        /// <summary>
        /// 导入商品替换设置
        /// </summary>
        [Click("#add_swap_rule")]
        void ImportReplaceStrategy()
        {
            // justCollect is set on the parameters; on confirmation the returned goods lists
            // replace both current lists rather than adding to them.
            TradeReplaceGoodsParams param = new TradeReplaceGoodsParams();
            param.justCollect = true;

            if (this.DoModal<TradeBatchReplaceGoodsWindow, TradeReplaceGoodsParams>(null, param) == IDOK)
            {
                Q("#old_goods_list").ListViewClear();
                Q("#new_goods_list").ListViewClear();
                
                foreach (Dictionary<string, object> fromGoods in param.fromGoodsList)
                {
                    // Original goods are merged by spec id into the cleared old list.
                    AddTradeGoods(fromGoods["spec_id"].ToInteger(), fromGoods["num"].ToDecimal(), 1);
                }

                foreach (Dictionary<string, object> toGoods in param.toGoodsList)
                {
                    if (toGoods["is_suite"].ToBool())
                    {
                        // A suite stays its own row even where its id equals a goods spec id.
                        AddTradeSuite(toGoods["spec_id"].ToInteger(), toGoods["num"].ToDecimal());
                        continue;
                    }

                    AddTradeGoods(toGoods["spec_id"].ToInteger(), toGoods["num"].ToDecimal(), 2);
                }
            }
            // This runs after the if, so replace_type is set from param.strategyType whether or
            // not the window was confirmed.
            this.Q("#replace_type").SetValue(param.strategyType);
        }

        protected void AddTradeGoods(int specId, decimal selNum, int isSrc)
        {
            // isSrc selects the target list: 1 the old list, 2 the new list, and any other value
            // the swap list.
            Element g = null;
            Element src = Q("#old_goods_list");
            Element dest = Q("#new_goods_list");
            Element swap = Q("#sawp_goods_list");
            if (isSrc == 1)
            {
                g = src.Q(String.Format(":root > tr[rec_id={0}]", specId));
            }
            else if (isSrc == 2)
            {
                // In the new list only non-suite rows are matched, so a goods spec never merges
                // with a suite row that has the same id.
                g = dest.Q(String.Format(":root > tr[rec_id={0}][data-is_suite=0]", specId));
            }
            else 
            {
                g = swap.Q(String.Format(":root > tr[rec_id={0}]", specId));
            }
            // An existing row gets the amount added instead of a second row; for example, 2 plus 3
            // gives 5, passed through ModelUtils.ToGoodsNum. A row without a num field leaves the
            // duplicate ignored.
            if (g != null)
            {
                if (g.Field("num") != null)
                {
                    decimal old = g.Field("num").Value.ToDecimal();
                    g.Field("num").SetValue(ModelUtils.ToGoodsNum(old + selNum.ToDecimal()));
                    SelectRow(isSrc == 1 ? src : isSrc == 2? dest : swap, g);
                }
                return;
            }

            Element newTr = null;
            if (isSrc == 1)
            {
                // New rows are cloned from a hidden template. Old list rows get the edit
                // attribute; new and swap list rows become the selected row.
                newTr = Q("#goods_spec_temp > tr").Clone();
                newTr.AppendTo(src).SetAttr("edit");
            }
            else if (isSrc == 2)
            {
                newTr = Q("#goods_spec_temp >tr").Clone();
                newTr.AppendTo(dest);
                SelectRow(dest, newTr);
            }
            else {
                newTr = Q("#goods_spec_temp2 > tr").Clone();
                newTr.AppendTo(swap);
                SelectRow(swap, newTr);
            }

            // Binding keys the row by spec_id, which the rec_id selectors above match. is_suite
            // text and data are both set to the goods case.
            Row r = DB.Row("goods.GoodsSpec.get", specId);
            r["num"] = ModelUtils.ToGoodsNum(selNum);
            r["is_suite"] = "否";
            newTr.Bind(r, "spec_id");
            newTr.SetData("is_suite", 0);
        }

        /// <summary>
        /// Suites go only into the replacement list. A suite row is keyed by the suite id in
        /// rec_id, so only a row marked as a suite with that rec_id is merged with it.
        /// </summary>
        protected void AddTradeSuite(int suiteId, decimal num)
        {
            Element src = Q("#old_goods_list");
            Element dest = Q("#new_goods_list");
            // Only rows flagged as suites are matched, and their amount is added up like goods
            // rows.
            Element g = dest.Q(String.Format(":root > tr[rec_id={0}][data-is_suite=1]", suiteId));
            if (g != null)
            {
                g.Field("num").SetValue(ModelUtils.ToGoodsNum(g.Field("num").DecimalValue + num));
                g.SetState(ElementState.STATE_CHECKED);
                return;
            }
            Element newTr = Q("#goods_spec_temp >tr").Clone();
            newTr.AppendTo(dest);

            // The suite's number and name are copied into the goods column names so the goods
            // template binds them, and the data flag 1 lets AddTradeGoods and OnSave tell the row
            // apart.
            Row r = DB.Row("goods.Suite.get", suiteId);
            r["spec_id"] = suiteId;
            r["spec_no"] = r["suite_no"];
            r["goods_name"] = r["suite_name"];
            r["num"] = ModelUtils.ToGoodsNum(num);
            r["is_suite"] = "是";
            newTr.Bind(r, "spec_id");
            newTr.SetData("is_suite", 1);
        }

        protected void SelectRow(Element list, Element row)
        {
            // Keeps one checked, current row per list: any other checked row is cleared before
            // this row is marked.
            Element s = list.Q("tr:checked");
            if (s != null && s != row)
            {
                s.SetState(0, ElementState.STATE_CHECKED | ElementState.STATE_CURRENT, true);
            }
            row.SetState(ElementState.STATE_CHECKED | ElementState.STATE_CURRENT, 0, true);
        }

        #endregion

        #region 更换货品右键移除菜单
        /// <summary>
        /// Removes the checked, visible rows of the swap list. An empty selection, or more than 500
        /// rows, alerts and deletes nothing.
        /// </summary>
        [Command("#mnu_swap_delete_sel")]
        void OnMnuDeleteSelect()
        {
            List<Element> ls = A("#sawp_goods_list > tr:checked:not([hidden])");
            if (ls.Count == 0)
            {
                Alert("请选择货品!");
                return;
            }
            if (ls.Count > 500)
            {
                Alert("选择条数不能超过500条");
                return;
            }
            foreach (Element e in ls)
            {
                e.Destroy();
            }
        }
        #endregion
    }
}
