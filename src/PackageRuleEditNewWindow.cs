/*
 * Edits one cold-chain packaging rule: its base info, which of five condition types apply, the
 * condition values, the packaging spec or suite, and a list of goods rows. OnLoad either
 * preselects all condition types for a new rule (RuleId 0) or loads the stored rule through
 * LoadPackageRuleInfo. Goods rows are added, merged, marked deleted or destroyed in #goods_list,
 * and each touched row is flagged "changed". OnSave sends only the flagged rows, with the
 * condition inputs packed into a type bitmask and comma strings, to insert or update.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Htmlayout;
using LorreZo.Control;

using LorreZo.Model;
using static CommonUtil.ExtensionMethods;

namespace LorreZo.Control
{
    [Window(View = "setting/strategy/package_for_coldchain_edit.html", Title = "包装策略编辑窗口", Style = Style.WS_OVERLAPPED, Width = 1060, Height = 740)]
    class PackageRuleEditNewWindow : BaseWindow<PackageRuleEditParams>
    {

        /// <summary>
        /// Last selection seen by ChangeRuleType, as the comma-joined string from #sel_rule. It
        /// starts empty, so the first popup close with any selection rebuilds the condition panels.
        /// </summary>
        protected string oldType = string.Empty;
        /// <summary>
        /// UID of the goods_nums or goods_condition editor changed last. OnClickAppyall copies that
        /// editor's value to every live row.
        /// </summary>
        private uint lastChangeUid;
        /// <summary>
        /// Packaging target sent as spec_id: the spec id for a single spec, or the negated suite id
        /// for a suite, so suite 12 goes out as -12.
        /// </summary>
        int specId;

        [Bind("#goods_list")]
        Element goodsList;

        protected override void OnLoad()
        {
            int ruleId = args.RuleId;
            // New rule: all five condition types start selected. Bit n-1 of ruleTypeMask stands for
            // condition type n, so 0b11111 turns on types 1 to 5.
            if (ruleId == 0)
            {
                int ruleTypeMask = 0b11111;
                var selectedTypes = new List<object>();
                int type = 1;
                while (ruleTypeMask > 0)
                {
                    if ((ruleTypeMask & 1) != 0)
                    {
                        selectedTypes.Add(type);
                    }
                    // A set bit passes null for "deleted" and a clear bit passes an empty string,
                    // so each type's condition div is marked by its own bit.
                    Q($"#condition div[type={type}]").SetAttr("deleted", (ruleTypeMask & 1) != 0 ? null : string.Empty, update: true);
                    ruleTypeMask >>= 1;
                    type++;
                }
                // Pushes the same type list into the #sel_rule dropdown, so it matches the
                // condition divs.
                Q("#sel_rule").SetValue(selectedTypes, update: true);
            }
            else
            {
                // A rule whose status is past STATUS_EDIT has every .cmdbar hidden, while its data
                // still loads.
                if (args.Status > PACKAGE_RULR_STATUS.STATUS_EDIT.ToInteger())
                {
                    ForEach(e =>
                    {
                        e.SetStyleAttr("display", "none", update: true);
                    }, ".cmdbar");
                }
                // Must be set before LoadPackageRuleInfo, which binds #rule_package_goods by
                // specId.
                specId = args.SpecId;
                LoadPackageRuleInfo(ruleId);
            }

            this.Maximize();
        }

        [Click("#btn_save")]
        void OnSave()
        {
            // Checks run in this order: form validation, confirmation for an in-use rule, priority
            // range, at least one type, stopped goods, then the all-empty conditions check.
            if (!Validate())
            {
                return;
            }
            // Only an existing rule in STATUS_USE asks for confirmation; new rules skip this step.
            if (args.RuleId != 0 && args.Status == PACKAGE_RULR_STATUS.STATUS_USE.ToInteger() && !Confirm("该策略正在执行中，是否确认修改"))
            {
                return;
            }
            try
            {
                // Any exception while reading the priority is reported as a non-integer. Values
                // from 0 to 127 inclusive pass, so 128 or -1 stops the save.
                int priority = Q("#rule_info").Field("rule_priority").IntegerValue;
                if (priority > 127 || priority < 0)
                {
                    Alert("优先级范围0-127");
                    return;
                }
            }
            catch (Exception)
            {
                Alert("优先级请填写整数");
                return;
            }

            // The rule_type control's value is cast to int[]; null means no type is selected.
            int[] selRules = (int[])Q("[field=rule_type]").Value;
            if (selRules == null)
            {
                Alert("请选择包装规则条件");
                return;
            }

            // isContainDelete looks for live rows whose deleted field reads "停用". The user may
            // still choose to continue.
            if (isContainDelete("#goods_list"))
            {
                if (!Confirm("存在停用的货品，是否继续保存"))
                {
                    return;
                }
            }
            int ruleId = args.RuleId;
            Element ruleInfoEle = Q("#rule_info");
            Element ruleBaseInfoEle = Q("#rule_base_info");
            // Fields marked not_update or not_insert are left out of both parameter dictionaries.
            var ruleInfoPars = ruleBaseInfoEle.Inputs("[field]:not([not_update]):not([not_insert])");
            // Comes from the loaded rule or from the package pickers, so a suite target is sent
            // negative.
            ruleInfoPars["spec_id"] = specId;

            Element ruleConditionEle = Q("#condition");
            var ruleConditionInfoPars = ruleConditionEle.Inputs("[field]:not([not_update]):not([not_insert])");
            // Inputs under #condition also pick up goods-row and *_name display fields. These are
            // stripped so that only condition values reach the database.
            removeUnVaildParams(ruleConditionInfoPars);

            //设置ruleConditionInfoPars['rule_type']---开始
            var binaryStrList = new List<int>();
            // Reverses the decoding in OnLoad. Each type from 1 to 5 gets a slot, and the list is
            // reversed so type 5 becomes the leftmost digit. For example, types 1 and 3 give
            // [1,0,1,0,0], which reverses to "00101" and parses in base 2 to 5.
            for (int i = 0; i < 5; i++)
            {
                binaryStrList.Add(0);
            }

            // Each selected type must be 1 to 5, because type minus one is used as the list index.
            foreach (int selRule in (int[])ruleConditionInfoPars["rule_type"])
            {
                binaryStrList[selRule - 1] = 1;
            }
            binaryStrList.Reverse();
            ruleConditionInfoPars["rule_type"] = Convert.ToInt32(string.Join(string.Empty, binaryStrList), 2);
            //设置ruleConditionInfoPars['rule_type']---结束

            //数组转成,分割的字符串,便于入库
            if ((int[])ruleConditionInfoPars["logistics_list"] != null)
            {
                // A null list stays null, which the all-empty check below relies on. A list like
                // [3,7] becomes "3,7".
                ruleConditionInfoPars["logistics_list"] = string.Join(",", (int[])ruleConditionInfoPars["logistics_list"]);
            }
            if ((int[])ruleConditionInfoPars["warehouse_list"] != null)
            {
                ruleConditionInfoPars["warehouse_list"] = string.Join(",", (int[])ruleConditionInfoPars["warehouse_list"]);
            }
            if ((int[])ruleConditionInfoPars["shop_list"] != null)
            {
                ruleConditionInfoPars["shop_list"] = string.Join(",", (int[])ruleConditionInfoPars["shop_list"]);
            }
            if ((int[])ruleConditionInfoPars["receiver_district_list"] != null)
            {
                ruleConditionInfoPars["receiver_district_list"] = string.Join(",", (int[])ruleConditionInfoPars["receiver_district_list"]);
            }

            // Only rows carrying the "changed" attribute are sent. Each one gives its rec_id,
            // suite flag, quantity and condition, plus deleted as 1 or 0 taken from the row's
            // deleted attribute.
            var goodsParams = new List<object>();
            ForEach(element =>
            {
                var goodsInfo = new Dictionary<string, object>
                {
                    { "rec_id",element.RecId() },
                    { "is_suite",element.GetData("is_suite",0) },
                    { "goods_nums",element.Field("goods_nums").IntegerValue },
                    { "goods_condition",element.Field("goods_condition").IntegerValue }
                };
                if (element.AttrExists("deleted"))
                {
                    goodsInfo.Add("deleted", 1);
                }
                else
                {
                    goodsInfo.Add("deleted", 0);
                }

                goodsParams.Add(goodsInfo);
            }, "#goods_list> tr[changed]");

            // A rule needs at least one condition: either some list is non-null, or a goods row
            // exists that is neither deleted nor the header.
            if (ruleConditionInfoPars["logistics_list"] == null && ruleConditionInfoPars["warehouse_list"] == null && ruleConditionInfoPars["shop_list"] == null
                && ruleConditionInfoPars["receiver_district_list"] == null && Q("#goods_list>tr:not([deleted]):not(.header)") == null)
            {
                Alert("策略作用订单属性值不允许全部为空！");
                return;
            }

            try
            {
                if (ruleId == 0)
                {
                    // The insert returns the new id, which is written back as rec_id on
                    // #rule_info.
                    ruleId = (int)DB.Call("setting.strategy.ColdChainPackage.insert", ruleInfoPars, ruleConditionInfoPars, goodsParams);
                    ruleInfoEle.SetAttr("rec_id", ruleId, update: true);
                }else
                {
                    DB.Call("setting.strategy.ColdChainPackage.update",ruleId, ruleInfoPars, ruleConditionInfoPars, goodsParams);
                }
                Alert("保存成功！");
            }
            catch (DbException ex)
            {
                // Maps the named database constraints to messages for a duplicate rule number or a
                // wrong buyer area setting. On failure the dialog stays open.
                ShowException(ex, new Dictionary<string, string> {
                    {"UX_cfg_package_rule_no","同编号规则已经存在，请重新输入" },
                    {"UK_cfg_warehouse_area","买家地区设置错误"}
                });
                return;
            }
            EndDialog(IDOK);
        }

        /// <summary>
        /// Removing a key that is not present has no effect, so these removals work whichever
        /// fields the condition area contains.
        /// </summary>
        void removeUnVaildParams(Dictionary<string, object> ruleConditionInfoPars)
        {
            ruleConditionInfoPars.Remove("is_suite");
            ruleConditionInfoPars.Remove("spec_code");
            ruleConditionInfoPars.Remove("goods_no");
            ruleConditionInfoPars.Remove("spec_no");
            ruleConditionInfoPars.Remove("goods_name");
            ruleConditionInfoPars.Remove("goods_no");
            ruleConditionInfoPars.Remove("goods_nums");
            ruleConditionInfoPars.Remove("goods_condition");
            ruleConditionInfoPars.Remove("deleted");
            ruleConditionInfoPars.Remove("short_name");
            ruleConditionInfoPars.Remove("spec_name");
            ruleConditionInfoPars.Remove("shop_list_name");
            ruleConditionInfoPars.Remove("warehouse_list_name");
            ruleConditionInfoPars.Remove("logistics_list_name");
            ruleConditionInfoPars.Remove("receiver_district_list_name");
        }

        void LoadPackageRuleInfo(int ruleId)
        {
            Element ruleInfoEle = Q("#rule_info");
            // Fills the form from the getAdapter row and locks rule_no as read-only. It then
            // decodes rule_type with the same bit loop as OnLoad and binds the package target and
            // goods rows.
            Row DbRuleRow = DB.Row("setting.strategy.ColdChainPackage.getAdapter", ruleId);
            ruleInfoEle.Bind(DbRuleRow);
            ruleInfoEle.SetData("rule_no", DbRuleRow["rule_no"], update: true);
            Q("[field=rule_no]").SetState(ElementState.STATE_READONLY, ElementState.STATE_NONE, updateView: true);
            ruleInfoEle.SetData("rule_name", DbRuleRow["rule_name"], update: true);
            ruleInfoEle.SetData("remark", DbRuleRow["remark"], update: true);
            ruleInfoEle.SetData("rule_priority", DbRuleRow["rule_priority"], update: true);
            // Example: rule_type 5 (binary 101) selects types 1 and 3. The loop stops at the
            // highest set bit, so it does not touch the divs for types 4 and 5.
            int rule_type = DbRuleRow["rule_type"].ToInteger();
            var selectedTypes = new List<object>();
            int type = 1;
            while (rule_type > 0)
            {
                if ((rule_type & 1) != 0)
                {
                    selectedTypes.Add(type);
                }
                Q($"#condition div[type={type}]").SetAttr("deleted", (rule_type & 1) != 0 ? null : string.Empty, update: true);
                rule_type >>= 1;
                type++;
            }
            Q("#sel_rule").SetValue(selectedTypes, update: true);
            ruleInfoEle.SetData("warehouse_list", DbRuleRow["warehouse_list"], update: true);
            ruleInfoEle.SetData("warehouse_list_name", DbRuleRow["warehouse_list_name"], update: true);
            ruleInfoEle.SetData("shop_list", DbRuleRow["shop_list"], update: true);
            ruleInfoEle.SetData("shop_list_name", DbRuleRow["shop_list_name"], update: true);
            ruleInfoEle.SetData("logistics_list", DbRuleRow["logistics_list"], update: true);
            ruleInfoEle.SetData("logistics_list_name", DbRuleRow["logistics_list_name"], update: true);
            ruleInfoEle.SetData("receiver_district_list", DbRuleRow["receiver_district_list"], update: true);
            ruleInfoEle.SetData("goods_relation", DbRuleRow["goods_relation"], update: true);
            ruleInfoEle.SetData("within_gift_virtual_goods", DbRuleRow["within_gift_virtual_goods"], update: true);
            // Reads specId, so OnLoad must set it before calling this method.
            Q("#rule_package_goods").Bind("setting.strategy.ColdChainPackage.getSpecOrSuite", specId);
            goodsList.DbBind("setting.strategy.ColdChainPackage.getGoodsCondition", ruleId);
        }

        #region 绑定select
        /// <summary>
        /// The dropdown text holds the name before the first line break, and it is copied into the
        /// name input two siblings later. Text with no "\r\n" is taken whole.
        /// </summary>
        [PopupDismissed("#sel_shop,#sel_logistics,#sel_warehouse,#sel_receiver_district")]
        void OnChangeDropDown(Element e)
        {
            string optionName = e.Text;
            int lineEnd = optionName.IndexOf("\r\n");
            if (lineEnd >= 0) optionName = optionName.Substring(0, lineEnd);
            Element nameInput = e.Next().Next();
            nameInput.SetValue(optionName, update: true);
        }
        #endregion

        #region 包装策略条件

        [PopupDismissed("#sel_rule")]
        void ChangeRuleType()
        {
            // The value is a comma-joined list of selected types, such as "1,3".
            string newType = Q("#sel_rule").StringValue;
            string oldType = this.oldType;
            this.oldType = newType;
            // If the selection is unchanged nothing happens, so closing the popup without edits
            // leaves the panels as they are.
            if (oldType.Equals(newType))
            {
                return;
            }
            // First every type div gets deleted set to a space. Then each selected type's div gets
            // SetAttr("deleted") with no value.
            Q("#condition").ForEach(e =>
            {
                e.SetAttr("deleted", " ", true);
            }, "div[type]");
            if (newType != String.Empty)
            {
                foreach (var type in newType.Split(','))
                {
                    Q(string.Format("#condition div[type={0}]", type)).SetAttr("deleted");
                }
            }
        }

        [Click("#sel_rule>popup>div>button:first-child")]
        void ClickSelAll()
        {
            // Only options whose element is visible are applied to their condition divs.
            Q("#sel_rule").ForEach(element =>
            {
                if (element.IsVisible())
                {
                    int type = element.AttrInt("value");
                    Q($"#condition div[type={type}]").SetAttr("deleted");
                }
            }, "option");
        }

        [Click("#sel_rule>popup>div>button:nth-child(2)")]
        void ClickInverse()
        {
            // Marks every type div first, then reapplies only the options that are checked when
            // this handler runs.
            Q("#condition").ForEach(e =>
            {
                e.SetAttr("deleted", " ", true);
            }, "div[type]");
            ForEach(element =>
            {
                int type = element.AttrInt("value");
                Q($"#condition div[type={type}]").SetAttr("deleted");
            }, "#sel_rule > popup > widget > option:checked");
        }

        [Click("#sel_rule>popup>div>button:nth-child(3)")]
        void ClickReset()
        {
            Q("#condition").ForEach(e =>
            {
                // Uses an empty string for deleted on every div, where the other handlers use a
                // space.
                e.SetAttr("deleted", string.Empty, true);
            }, "div[type]");
        }
        #endregion

        #region 包装货品

        [Click("#btn_add_package_spec")]
        void OnAddPackageSpec(Element e)
        {
            // GoodsType 3 is requested here, while the goods-list pickers below exclude type 3, so
            // the package target and the goods list draw from separate sets.
            var pars = new GoodsSpecSelectParams()
            {
                GoodsType = 3
            };
            // Cancelling, or confirming with no selection, leaves specId and the package fields
            // unchanged.
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, pars) == IDOK
                && pars.SpecInfo != null)
            {
                specId = pars.SpecInfo.SpecId;
                Q("#package_is_suite").SetValue(0, true);
                Q("#package_spec_no").SetValue(pars.SpecInfo.SpecNO, true);
                Q("#package_goods_name").SetValue(pars.SpecInfo.GoodsName, true);
                Q("#package_spec_name").SetValue(pars.SpecInfo.SpecName, true);
                Q("#package_spec_code").SetValue(pars.SpecInfo.SpecCode, true);
                Q("#package_length").SetValue(pars.SpecInfo.Length, true);
                Q("#package_width").SetValue(pars.SpecInfo.Width, true);
                Q("#package_height").SetValue(pars.SpecInfo.Heigth, true);
            }
        }


        [Click("#btn_add_package_suite")]
        void OnAddPackageSuite(Element e)
        {
            var pars = new GoodsSuiteSelectParams()
            {
                GoodsType = 3
            };
            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, pars) == IDOK
                && pars.SuiteInfo != null)
            {
                // Negated so that suites share spec_id with specs. The spec name and code fields
                // are cleared for a suite.
                specId = -pars.SuiteInfo.SuiteId;
                Q("#package_is_suite").SetValue(1, true);
                Q("#package_spec_no").SetValue(pars.SuiteInfo.SuiteNO, true);
                Q("#package_goods_name").SetValue(pars.SuiteInfo.SuiteName, true);
                Q("#package_spec_name").SetValue(string.Empty, true);
                Q("#package_spec_code").SetValue(string.Empty, true);
                Q("#package_length").SetValue(pars.SuiteInfo.Length, true);
                Q("#package_width").SetValue(pars.SuiteInfo.Width, true);
                Q("#package_height").SetValue(pars.SuiteInfo.Heigth, true);
            }
        }

        /// <summary>
        /// 货品按钮
        /// </summary>
        /// <param name="e"></param>
        [Click("#btn_add")]
        [MouseClick("#btn_add_spec")]
        void OnNewGoodsSpec(Element e)
        {
            Element element = Q("#goods_list");
            var excludeGoodsTypes = new List<int>();
            excludeGoodsTypes.Add(3);
            var pars = new GoodsSpecSelectParams()
            {
                Multiple = true,
                ExcludeGoodsTypes = excludeGoodsTypes
            };
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, pars) == IDOK)
            {
                for (int i = 0; i < pars.SpecIds.Count; i++)
                {
                    AddGoods(element, pars.SpecIds[i], false);
                }
            }
        }

        /// <summary>
        /// 组合装按钮
        /// </summary>
        /// <param name="e"></param>
        [MouseClick("#btn_add_suite")]
        void OnNewGoodsSuite(Element e)
        {
            Element element = Q("#goods_list");
            var excludeGoodsTypes = new List<int>();
            excludeGoodsTypes.Add(3);
            var pars = new GoodsSuiteSelectParams()
            {
                Multiple = true,
                ExcludeGoodsTypes = excludeGoodsTypes
            };
            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, pars) == IDOK)
            {
                for (int i = 0; i < pars.SuiteInfoList.Count; i++)
                {
                    AddGoods(element, pars.SuiteInfoList[i].SuiteId, true);
                }
            }
        }

        //包含货品添加一行单行货品
        void AddGoods(Element el, int specId, bool isSuite)
        {
            // A row that already matches both rec_id and the suite flag is merged instead of
            // duplicated. Its quantity goes up by one, and it is flagged changed and undeleted, so
            // picking the same spec twice gives quantity 2.
            Element exist = el.Q(string.Format("tr[rec_id={0}][data-is_suite={1}]"
                , specId, isSuite ? 1 : 0));
            if (exist != null)
            {
                decimal exist_nums = exist.Field("goods_nums").DecimalValue;
                exist.Field("goods_nums").SetValue(exist_nums + 1, true);
                exist.SetAttr("changed", "")
                    .RemoveAttr("deleted", true);
                return;
            }

            if (!isSuite)
            {
                // Specs are looked up by their id and suites by the negated id, the same encoding
                // used for the package target.
                Row row = DB.Row("setting.strategy.ColdChainPackage.getSpecOrSuite", specId);
                Element tr = Q("#goods_template > tr").Clone().AppendTo(el, true);
                tr.Bind(row, "spec_id", "setting.strategy.ColdChainPackage.getSpecOrSuite")
                    .SetAttr("data-is_suite", 0, true)
                    .SetAttr("changed", "", true)
                    .SetAttr("fromnull", "");
                
                tr.Q("[field=goods_nums]").SetValue(1M, true);
            }
            else
            {
                Row row = DB.Row("setting.strategy.ColdChainPackage.getSpecOrSuite", -1 * specId);
                Element tr = Q("#goods_template > tr").Clone().AppendTo(el, true);
                tr.Bind(row, "spec_id", "setting.strategy.ColdChainPackage.getSpecOrSuite")
                    .SetAttr("data-is_suite", 1, true)
                    .SetAttr("changed", "", true)
                    .SetAttr("fromnull", "");
                tr.Q("[field=goods_nums]").SetValue(1M, true);
            }
        }

        /// <summary>
        /// 删除包含的货品
        /// </summary>
        [Click("#btn_del")]
        [DblClickTR("#goods_list")]
        void OnDelGoods()
        {
            Element element = Q("#goods_list");
            // The null check only asks whether any row is checked; the loop below handles every
            // checked non-header row.
            Element tr = element.Q("tr:checked");
            if (tr == null)
            {
                Alert("请选择要删除的包含货品!");
                return;
            }
            List<Element> deletingList = new List<Element>();
            element.ForEach(el =>
            {
                // Rows with a nonzero RecId are kept, marked deleted and changed, and unchecked,
                // so OnSave sends them with deleted 1. Rows with RecId 0 are collected and
                // destroyed after the loop.
                if (el.RecId() != 0)
                {
                    el.SetAttr("deleted", string.Empty, true).SetAttr("changed", string.Empty).SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED, true);
                }
                else
                {
                    deletingList.Add(el);
                }
            }, "tr:not(.header):checked");
            deletingList.ForEach(el => el.Destroy(update: true));

        }

        /// <summary>
        /// 导入商品
        /// </summary>
        /// <param name="btn"></param>
        /// <param name="evt"></param>
        [Click("[import_code=import_package_target_goods] button")]
        void OnImportPackageGoods(Element btn, BehaviorArguments evt)
        {
            // A null rowset ends the import. Type 1 rows are added as specs and every other type
            // as suites, through AddGoods, so repeated ids are merged.
            RowSet rowset = Q("[import_code=import_package_target_goods]").importQuery("setting.strategy.ColdChainPackage.queryImport", true);
            if (rowset == null)
            {
                return;
            }
            Element element = Q("#goods_list");
            foreach (var row in rowset)
            {
                if (row["type"].ToInteger() == 1)
                {
                    AddGoods(element, row["target_id"].ToInteger(), false);
                }
                else
                {
                    AddGoods(element, row["target_id"].ToInteger(), true);
                }
            }
        }


        [EditValueChanged("#goods_list [field='goods_nums']")]
        void OnValueChanged(Element e)
        {
            // Both editors record their UID here for the apply-all button.
            lastChangeUid = e.UID;
        }

        [SelectChanged("#goods_list [field='goods_condition']")]
        void OnSelectChanged(Element e)
        {
            lastChangeUid = e.UID;
        }

        //应用全部
        [Click("#btn_apply_all")]
        void OnClickAppyall()
        {
            // Does nothing if no edit was recorded, the element no longer exists, or it has no
            // field attribute.
            Element curEle = Element.ElementByUID(Hwnd(), lastChangeUid);
            if (curEle == null)
            {
                return;
            }
            string field = curEle.Attr("field");
            if (field == null)
            {
                return;
            }
            object val = curEle.Value;
            // Copies the value to every non-header, non-deleted row and flags each one changed, so
            // OnSave includes them all.
            A("#goods_list > tr:not(.header):not([deleted])").ForEach((tr) => tr.SetAttr("changed", string.Empty, true).Field(field).SetValue(val, true));
        }

        protected bool isContainDelete(string table)
        {
            bool isContain = false;
            // Scans non-deleted data rows. The return only ends the current row's callback, so the
            // scan continues, but the result stays true.
            Q(table).ForEach(element =>
            {
                string goodsStatus = element.Field("deleted").StringValue;
                if (goodsStatus.Equals("停用"))
                {
                    isContain = true;
                    return;
                }
            },"tr:not([deleted]):not(.header)");
            return isContain;
        }

        [Click("#btn_set_receiver_district")]
        void OnReceiverDistrict()
        {
            
            // When the area dialog returns IDOK, the district dropdown reloads from the database.
            if (DoModal("OptionTradeReceiverAreaWindow") == IDOK) 
            {
                Q("#sel_receiver_district").DbRefresh();
            }
            
        }
        #endregion
    }
}
