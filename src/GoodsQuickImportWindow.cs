/*
 * Runs the quick goods import with three options kept in LDB.Cfg. OnLoad sets the radio buttons
 * and checkboxes from the saved values, and each control writes its new state back as soon as it
 * changes. OnImport reads the saved values rather than the controls, so the stored settings must
 * stay in step with what the user sees.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "goods/goods_stock/goods_quick_import.html", Title = "货品快速导入", Style = Style.WS_OVERLAPPED, Width = 700, Height = 500, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class GoodsQuickImportWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // When update_goods is true the radio with value 0 is checked, otherwise the one with
            // value 1. OnClickSpecNo stores the same mapping in reverse.
            if (LDB.Cfg.Get("update_goods", false))
            {
                Q("[name='spec_no_is_exist'][value=0]").SetState(ElementState.STATE_CHECKED, 0, true);
            }
            else
            {
                Q("[name='spec_no_is_exist'][value=1]").SetState(ElementState.STATE_CHECKED, 0, true);
            }

            if (LDB.Cfg.Get("update_plan_cost", false))
            {
                Q("#update_plan_cost").SetState(ElementState.STATE_CHECKED, 0, true);
            }

            if (LDB.Cfg.Get("update_real_cost", false))
            {
                Q("#update_real_cost").SetState(ElementState.STATE_CHECKED, 0, true);
            }
        }

        protected override void OnUnload()
        {
        }

        [Click("#update_plan_cost")]
        protected void OnClickPlanCost(Element e)
        {
            LDB.Cfg["update_plan_cost"] = e.BoolValue;
        }

        [Click("#update_real_cost")]
        protected void OnClickRealCost(Element e)
        {
            LDB.Cfg["update_real_cost"] = e.BoolValue;
        }

        [ButtonStateChanged("[name='spec_no_is_exist']")]
        protected void OnClickSpecNo(Element e)
        {
            // Radio value 0 saves true, and any other value saves false.
            LDB.Cfg["update_goods"] = e.AttrInt("value") == 0;
        }

        [Click("[import_code=goods_import_quick] button")]
        private void OnImport(Element btn, BehaviorArguments evt)
        {
            // One handler serves every button in the import block. An import or export attribute
            // on the button picks the action, and any other button opens ImportRecordWindow.
            if (btn.AttrExists("import"))
            {
                // The three options are read from LDB.Cfg with false as the default and passed to
                // Import.
                var param = new Dictionary<string, dynamic>();
                param["update_goods"] = LDB.Cfg.Get("update_goods", false);
                param["update_plan_cost"] = LDB.Cfg.Get("update_plan_cost", false);
                param["update_real_cost"] = LDB.Cfg.Get("update_real_cost", false);
                Q("[import_code=goods_import_quick]").Import(param);
                Alert("导入完成");
            }
            else if (btn.AttrExists("export"))
            {
                ExportByImportCode("goods_import_quick");
            }
            else
            {
                var recordParam = new Dictionary<string, dynamic>();
                recordParam.Add("type", "134");
                DoModal<ImportRecordWindow, Dictionary<string, dynamic>>(null, recordParam);
            }
        }
    }
}
