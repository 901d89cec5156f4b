/*
 * Edits the value lists of custom attribute columns and keeps a count of enabled values against a
 * configured cap. `OnLoad` fills the tree labels for each attribute type. Selecting a tree value
 * of 100 or more binds `#prop_list` to that column's values, then `refreshNumLimit` recounts them.
 * Adding, reordering, enabling or disabling rows marks them changed. `OnClickSave` and the
 * disable/enable command both send tuples of record id, priority, value and disabled flag through
 * the same `updateValues` call, then re-query the list and recount. `curCount` is set only by
 * `refreshNumLimit` and is read by `OnClickAdd` to block new rows at the cap.
 */
using System;
using Htmlayout;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using static LorreZo.Model.DB;

namespace LorreZo.Control
{
    /// <summary>
    /// 编辑自定义属性
    /// </summary>
    [Window(View = "setting/prop/setting_table_prop.html", Title = "编辑自定义属性列表", Style = Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU | Htmlayout.Style.WS_THICKFRAME, Width = 1024, Height = 768)]
    class CustomPropValueWindow : BaseWindow<object>
    {
        // 当前表属性
        private int tableProp;
        /// <summary>
        /// Maximum number of enabled values per column; read from config on load, defaulting to
        /// 100.
        /// </summary>
        private int numLimit;
        /// <summary>
        /// Enabled rows counted at the last `refreshNumLimit` call; rows added since then are not
        /// included.
        /// </summary>
        private int curCount;

        protected override void OnLoad()
        {
            // Each call writes one attribute type's names into its tree section, so the tree shows
            // the current custom names.
            ControlUtils.LoadCustomPropName(this, CustomAttrType.GOODS_PROP, string.Empty, "#goods_prop");
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, string.Empty, "#goods_spec_prop");
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SUITE_PROP, string.Empty, "#goods_suite_prop");
            ControlUtils.LoadCustomPropName(this, CustomAttrType.CRM_CUSTOMER_PROP, string.Empty, "#crm_customer_prop");
            ControlUtils.LoadCustomPropName(this, CustomAttrType.LOGISTICS_PROP, string.Empty, "#logistics_prop");
            ControlUtils.LoadCustomPropName(this, CustomAttrType.PURCHASE_GOODS_PROP, string.Empty, "#purchase_goods_prop");
            ControlUtils.LoadCustomPropName(this, CustomAttrType.PURCHASE_ORDER, string.Empty, "#purchase_order_prop");
            ControlUtils.LoadCustomPropName(this, CustomAttrType.TASK_LABEL, string.Empty, "#task_prop");
            ControlUtils.LoadCustomPropName(this, CustomAttrType.STOCK_OTHER_OUT_ORDER, string.Empty, "#stock_other_out_prop");
            ControlUtils.LoadCustomPropName(this, CustomAttrType.STOCK_OTHER_IN_ORDER, string.Empty, "#stock_other_in_prop");
            ControlUtils.LoadCustomPropName(this, CustomAttrType.PURCHASE_RETURN_PROP, string.Empty, "#purchase_return_prop");
            ControlUtils.LoadCustomPropName(this, CustomAttrType.PURCHASE_RETURN_GOODS_PROP, string.Empty, "#purchase_return_goods_prop");

            // The pre-stockin names are loaded only when the config flag is on; otherwise tree
            // option 22 is hidden.
            if (Cfg.Get("custom_attr_pre_stockin_open", false))
            {
                ControlUtils.LoadCustomPropName(this, CustomAttrType.PRE_STOCKIN_PROP, string.Empty, "#pre_stockin_prop");
            }
            else
            {
                Q("#prop_tree option[value=22]").SetStyleAttr(Htmlayout.Attributes.Style.DISPLAY, "none");
            }
            numLimit = Cfg.Get("cfg_custom_prop_num_limit", 100);
        }

        [SelectChanged("#prop_tree")]
        void OnSelectChange(Element e)
        {
            tableProp = e.IntegerValue;
            // Values below 100 carry no column, so the list is cleared and the counter is hidden.
            if (tableProp < 100)
            {
                Q("#prop_list").ListViewClear();
                Q("#num_limit").SetStyleAttr(Htmlayout.Attributes.Style.DISPLAY, "none");
                return;
            }
            // A tree value encodes row and column as row*100+column. For example, 1203 gives
            // `attrRow` 12 and `attrCol` 3.
            int attrRow = tableProp / 100;
            int attrCol = tableProp % 100;
            Q("#prop_list").DbBind("setting.CustomAttr.getValues", attrRow, attrCol, 3);
            refreshNumLimit();
        }

        [Click("#btn_add")]
        void OnClickAdd()
        {
            if (tableProp < 100)
            {
                Alert("请正确选择属性");
                return;
            }
            // The cap is checked against the count from the last refresh.
            if (curCount >= numLimit)
            {
                Alert($"您启用的属性数量已达上限，请停用部分属性后再继续新增");
                return;
            }
            var trTemplate = Q("#prop_list_temp > tr").Clone();
            
            // The cloned template row and the list are both marked changed, so save picks up the
            // new row.
            Q("#prop_list").Append(trTemplate.SetAttr(Fields.CHANGED, string.Empty)).SetAttr(Fields.CHANGED, true);
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!Validate())
            {
                return;
            }
            if (tableProp < 100)
            {
                Alert("请正确选择属性");
                return;
            }

            int attrRow = tableProp / 100;
            int attrCol = tableProp % 100;
            Element propList = Q("#prop_list");

            //检查不能将属性值为例修改为空
            bool changeNum = false;
            // Pass one rejects the save if any stored row (rec_id > 0) has been blanked. Its
            // `return` only ends that row's callback; `changeNum` is already set.
            propList.ForEach(element => {
                if (element.Field(Fields.ATTR_VALUE).StringValue.Trim() == string.Empty && element.AttrInt(Fields.REC_ID) > 0)
                {
                    changeNum = true;
                    return;
                }
            }, "tr:not(.header)");

            if (changeNum)
            {
                Alert("修改内容不能为空");
                return;
            }
            List<object> detailParams = new List<object>();
            // Pass two sends only changed rows. Blank rows that passed the first check are new
            // ones, and they are skipped rather than saved.
            propList.ForEach(element =>
            {
                string value = element.Field(Fields.ATTR_VALUE).StringValue.Trim();
                bool isDisabled = element.Field(Fields.IS_DISABLED).BoolValue;
                int recId = element.RecId();
                int priority = element.GetData("priority", 0);

                if (value == string.Empty)
                {
                    return;
                }

                detailParams.Add(new Tuple<int, int, string, bool>(recId, priority, value, isDisabled));
            }, "tr[changed]");

            // With nothing to send, the handler returns without a message, a refresh or a recount.
            if (detailParams.Count == 0)
            {
                return;
            }

            DB.Call("setting.CustomAttr.updateValues", new object[] { attrRow, attrCol, detailParams });
            Alert("保存成功");
            // The list is re-queried so new rows get their record ids and priorities, then the
            // count is redone.
            propList.DbRefresh();
            refreshNumLimit();
        }

        [Click("#btn_moveup")]
        void OnClickMoveUp()
        {
            // Moving up needs a checked row that is enabled and has an enabled predecessor. Both
            // rows must carry a nonzero priority, so rows without priority data, which read as 0,
            // never move.
            Element select = Q("#prop_list> tr:checked");
            if (select == null)
            {
                Alert("请选择行！");
                return;
            }
            int disabled = select.GetData(Fields.IS_DISABLED, 0);
            if (disabled == 1)
            {
                Alert("已停用的属性不可移动！");
                return;
            }

            Element pre = select.Prev();
            if (pre == null)
            {
                return;
            }
            // A predecessor at index 0 is never swapped with, so no row moves above the list's
            // first child.
            if (pre.Index < 1)
            {
                return;
            }

            int preDisabled = pre.GetData(Fields.IS_DISABLED, 0);
            if (preDisabled == 1)
            {
                Alert("已停用的属性不可移动！");
                return;
            }
            int preP = pre.GetData(Fields.PRIORITY, 0);
            int curP = select.GetData(Fields.PRIORITY, 0);
            if (curP == 0 || preP == 0)
            {
                return;
            }

            // The two priorities are exchanged and both rows are marked changed, so the next save
            // writes both new priorities. The rows are then swapped on screen to match.
            pre.SetAttr(Fields.CHANGED, true).SetData(Fields.PRIORITY, curP);
            select.SetAttr(Fields.CHANGED, true).SetData(Fields.PRIORITY, preP);
            select.Swap(pre);
            Q("#prop_list").Update(true);
        }

        [Click("#btn_movedown")]
        void OnClickMoveDown()
        {
            Element select = Q("#prop_list> tr:checked");
            if (select == null)
            {
                Alert("请选择行！");
                return;
            }
            int disabled = select.GetData(Fields.IS_DISABLED, 0);
            if (disabled == 1)
            {
                Alert("已停用的属性不可移动！");
                return;
            }
            // The same checks as moving up, but no index test is needed here: having no next row
            // ends the handler.
            Element next = select.Next();
            if (next == null)
            {
                return;
            }
            int nextDisabled = next.GetData(Fields.IS_DISABLED, 0);
            if (nextDisabled == 1)
            {
                Alert("已停用的属性不可移动！");
                return;
            }
            int nextP = next.GetData(Fields.PRIORITY, 0);
            int curP = select.GetData(Fields.PRIORITY, 0);
            if (curP == 0 || nextP == 0)
            {
                return;
            }

            next.SetAttr(Fields.CHANGED, true).SetData(Fields.PRIORITY, curP);
            select.SetAttr(Fields.CHANGED, true).SetData(Fields.PRIORITY, nextP);
            select.Swap(next);
            Q("#prop_list").Update(true);
        }

        [Command("#mnu_disable,#mnu_enable")]
        void OnCommandDisable(Element e)
        {
            List<Element> elList = A("#prop_list> tr:checked");
            // The clicked menu id chooses the direction: `mnu_disable` disables and `mnu_enable`
            // enables.
            bool forDisable = (e.Attr("id") == "mnu_disable");
            List<object> detailParams = new List<object>();
            foreach (Element el in elList)
            {
                bool isDisabled = el.Field(Fields.IS_DISABLED).BoolValue;
                // Rows already in the target state are skipped, so only rows that actually change
                // are sent.
                if (isDisabled == forDisable)
                {
                    continue;
                }

                string value = el.Field(Fields.ATTR_VALUE).StringValue.Trim();
                int recId = el.RecId();
                int priority = el.GetData("priority", 0);

                if (value == string.Empty)
                {
                    return;
                }

                detailParams.Add(new Tuple<int, int, string, bool>(recId, priority, value, forDisable));
            }
            int attrRow = tableProp / 100;
            int attrCol = tableProp % 100;
            // Unlike save, this call is made even when no row was collected, and its effect does
            // not wait for save.
            DB.Call("setting.CustomAttr.updateValues", new object[] { attrRow, attrCol, detailParams });

            Alert($"{(forDisable ? "停用" : "启用")}成功");
            Q("#prop_list").DbRefresh();
            refreshNumLimit();
        }

        [Click("[import_code='cfg_custom_prop_import'] button")]
        private void OnImportProp(Element e)
        {
            // After an import, the count is redone from the rows now in the list.
            Q("[import_code='cfg_custom_prop_import']").Import(true);
            refreshNumLimit();
        }

        private void refreshNumLimit()
        {
            Q("#num_limit").SetStyleAttr(Htmlayout.Attributes.Style.DISPLAY, "block");
            // The count starts from zero and includes every non-header row whose disabled field is
            // off. Reaching or passing the cap turns both numbers red; otherwise they are black.
            curCount = 0;
            List<Element> elements = A("#prop_list tr:not(.header)");
            foreach (Element element in elements)
            {
                if (!element.Field(Fields.IS_DISABLED).BoolValue)
                {
                    curCount++;
                }
            }

            Q("#cur_count").SetValue(curCount);
            Q("#total_count").SetValue(numLimit);
            if (curCount >= numLimit)
            {
                Q("#cur_count").SetStyleAttr(Htmlayout.Attributes.Style.COLOR, "red");
                Q("#total_count").SetStyleAttr(Htmlayout.Attributes.Style.COLOR, "red");
            }
            else
            {
                Q("#cur_count").SetStyleAttr(Htmlayout.Attributes.Style.COLOR, "black");
                Q("#total_count").SetStyleAttr(Htmlayout.Attributes.Style.COLOR, "black");
            }
        }
    }
}
