/*
 * Lists auxiliary measurement units, lets the user reorder enabled ones, and edits single units in
 * a dialog. A configurable cap on enabled units, with a default of 100, is counted from the table
 * rows, and adding is blocked once the count reaches it. Moving a row swaps its priority with its
 * neighbour's and tags both rows changed. Nothing reaches the database until the save-priority
 * button sends the changed rows. The dialog locks the base unit when editing, rejects fractional
 * conversion ratios and closes with 1 so the list rebinds the row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(
        Title = "辅助计量单位",
        View = "setting/measure_unit/second_unit.html",
        Style = Style.WS_BORDER,
        Width = 900,
        Height = 600
    )]
    class SecondUnitWindow : BaseWindow<object>
    {
        /// <summary>
        /// Cap and enabled-unit count; curCount is only current after refreshNumLimit has recounted
        /// the rows.
        /// </summary>
        int numLimit;
        int curCount;

        protected override void OnLoad()
        {
            Q("#second_unit").DbBind("setting.MeasureUnit.auxAll");

            numLimit = DB.Cfg.Get("cfg_aux_unit_num_limit", 100);

            refreshNumLimit();
            
        }

        [Click("#btn_add")]
        void OnAdd()
        {
            if (curCount >= numLimit)
            {
                Alert("您启用的辅助单位数量已达上限，请停用部分辅助单位后再继续新增");
                return;
            }

            if (DoModal<SecondUnitEditWindow, int>() == IDOK)
            {
                Q("#second_unit").DbRefresh();

                refreshNumLimit();
            }
        }

        [Click("#btn_modify")]
        [DblClickTR("#second_unit")]
        void OnModify()
        {
            var tr_checked = Q("#second_unit > tr:checked");
            if (tr_checked == null)
            {
                Alert("请选择要修改的行！");
                return;
            }

            int unitId = tr_checked.RecId();

            if (DoModal<SecondUnitEditWindow, int>(null, unitId) == IDOK)
            {
                // Rebinds just the edited row from a single-row query, then recounts so the
                // numbers follow that row's data.
                RefreshAuxUnit(unitId);

                refreshNumLimit();
            }
        }

        [Click("#btn_moveup")]
        void OnClickMoveUp()
        {
            var choose_row = Q("#second_unit> tr:checked");

            if (choose_row == null)
            {
                Alert("请选择行！");
                return;
            }

            // Disabled rows cannot be reordered; a row without is_disabled data counts as enabled.
            var is_disabled = choose_row.GetData("is_disabled", 0);
            if (is_disabled == 1) 
            {
                Alert("已停用的辅助单位不可移动！");
                return;
            }

            var sibling = choose_row.Prev();

            if (sibling == null) return;
            // A previous row at index 0 is never swapped with, so the selected row cannot move
            // into the table's first position.
            if (sibling.Index < 1) return;

            var siblingIsDisabled = sibling.GetData("is_disabled", 0);
            if (siblingIsDisabled == 1)
            {
                Alert("已停用的辅助单位不可移动！");
                return;
            }

            var siblingPriority = sibling.GetData("priority", 0);
            // The rows exchange priorities and are tagged changed. E.g. a selected row with
            // priority 3 under a row with 2 ends up with 2, and the other with 3, matching their
            // order after the swap.
            sibling.SetAttr("changed", true).SetData("priority", choose_row.GetData("priority", 0));
            choose_row.SetAttr("changed", true).SetData("priority", siblingPriority);

            choose_row.Swap(sibling);
            // Only the display is redrawn here; the new priorities stay in the rows until the save
            // button sends them.
            Q("#second_unit").Update();
        }

        [Click("#btn_movedown")]
        void OnClickMoveDown()
        {
            var choose_row = Q("#second_unit> tr:checked");

            if (choose_row == null)
            {
                Alert("请选择行！");
                return;
            }

            var is_disabled = choose_row.GetData("is_disabled", 0);
            if (is_disabled == 1) 
            {
                Alert("已停用的辅助单位不可移动！");
                return;
            }

            var sibling = choose_row.Next();
            if (sibling == null) return;

            var siblingIsDisabled = sibling.GetData("is_disabled", 0);
            if (siblingIsDisabled == 1)
            {
                Alert("已停用的辅助单位不可移动！");
                return;
            }

            // Same priority exchange as moving up, with the row below.
            var siblingPriority = sibling.GetData("priority", 0);
            sibling.SetAttr("changed", true).SetData("priority", choose_row.GetData("priority", 0));
            choose_row.SetAttr("changed", true).SetData("priority", siblingPriority);

            choose_row.Swap(sibling);
            Q("#second_unit").Update();
        }

        [Click("#btn_save_priority")]
        void OnClickSave()
        {
            // Each row tagged changed becomes a tuple of record id and priority; rows never moved
            // are left out.
            List<object> detailParams = new List<object>();
            Q("#second_unit").ForEach(element =>
            {
                int propId = element.RecId();
                int priority = element.GetData("priority", 0);

                detailParams.Add(new Tuple<int, int>(propId, priority));
            }, "tr[changed]");

            // With no moved rows, nothing is sent and no message appears.
            if (detailParams.Count == 0)
            {
                return;
            }

            DB.Call("setting.MeasureUnit.updatePriority", detailParams);
            Alert("保存成功");

            // Reloads the table from the database after the priority update.
            Q("#second_unit").DbRefresh();
        }

        [Click("[import_code='second_unit'] button")]
        void OnImportProp(Element e)
        {
            // Runs this section's import, then recounts enabled rows from the table as it now
            // stands.
            Q("[import_code='second_unit']").Import(true);
            
            refreshNumLimit();
        }

        /// <summary>
        /// 刷新辅助单位数量与数量限制
        /// </summary>
        void refreshNumLimit()
        {
            // Header rows are skipped and rows with no is_disabled data count as enabled; reaching
            // the cap turns both numbers red, otherwise they show black.
            curCount = 0;
            var rows = A("#second_unit tr:not(.header)");

            foreach(var tr in rows)
            {
                bool isDisabled = tr.GetData("is_disabled", 0).ToBool();

                if (!isDisabled) 
                {
                    ++curCount;
                }
            }

            Q("#cur_count").SetValue(curCount);
            Q("#total_count").SetValue(numLimit);

            if (curCount >= numLimit)
            {
                Q("#cur_count").SetStyleAttr("color", "red");
                Q("#total_count").SetStyleAttr("color", "red");
            }
            else 
            {
                Q("#cur_count").SetStyleAttr("color", "black");
                Q("#total_count").SetStyleAttr("color", "black");
            }
        }

        void RefreshAuxUnit(int unitId)
        {
            // Uses a single-row query and the rec_id key to rebind only the matching row.
            var data = DB.Row("setting.MeasureUnit.getAuxRow", unitId);
            var tr = Q($"#second_unit > tr[rec_id={unitId}]");
            tr.Bind(data, "rec_id", "setting.MeasureUnit.auxAll");
        }
    }

    [Window(
        Title = "辅助计量单位编辑",
        View = "setting/measure_unit/secondunit_edit.html",
        Style = Style.WS_CHILD | Style.WS_BORDER,
        Width = 600,
        Height = 400
    )]
    class SecondUnitEditWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            // A positive args is an existing unit's id. Its data is bound and the base unit
            // selector is disabled, so an edit cannot change it.
            if (args > 0)
            {
                Q("#second_unit_edit").DbBind("setting.MeasureUnit.getAux", args);
                Q("#base_unit_id").SetState(ElementState.STATE_DISABLED, 0, true);
            }
        }

        [Click("#btn_save")]
        void OnSave()
        {
            // A failed validation stops the save before any input is read.
            if (!Validate()) 
            {
                return;
            }

            var updateParams = Q("#second_unit_edit").Inputs("[field]:not([not_update]):not([not_insert])");

            // A missing base_ratio defaults to 1. The ratio is refused when it is greater than its
            // integer conversion, so 2.5 is refused whenever that conversion gives 2.
            decimal base_ratio = updateParams.GetValue("base_ratio", "1").ToDecimal();
            int newInt = base_ratio.ToInteger();

            if (base_ratio > newInt)
            {
                Alert("换算系数不能为小数");
                return;
            }

            DB.Call("setting.MeasureUnit.insertOrUpdateAux", args, updateParams);

            Alert("保存成功！");
            // The list window rebinds the edited row only when this result equals IDOK.
            EndDialog(1);
        }
    }
}
