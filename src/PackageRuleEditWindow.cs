/*
 * Edits a single packaging rule, where args is its id and 0 means a new rule. OnLoad binds an
 * existing rule and, when package_type is 3, disables and hides the min and max fields and shows
 * the packing ratio field. changePackageType makes the same switch whenever the type dropdown
 * closes. OnSave checks the numbers and the chosen packaging item. It writes the form through
 * insertOrUpdate and ends the dialog with IDOK.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "setting/strategy/package_rule_edit.html", Width = 460, Height = 270, Style = Style.WS_SYSMENU | Style.WS_THICKFRAME, ExStyle = ExStyle.WS_EX_TOPMOST)]
    class PackageRuleEditWindow : BaseWindow<Int32>
    {
        public PackageRuleEditWindow()
        {

        }

        //加载环节
        protected override void OnLoad()
        {
            // The packing ratio block is hidden by default. It is shown only for type 3.
            Q("#packing_ratio_div").SetStyleAttr("display", "none");
            // A non-zero id loads the stored rule into the form.
            if (args != 0) //编辑
            {
                SetTitle("编辑策略");
                Q("#package_rule").Bind("setting.strategy.Package.get", args);
                //组合包装时不能编辑
                if (Q("[field=package_type]").IntegerValue == 3)
                {
                    Q("widget[field='min_value']").SetState(ElementState.STATE_DISABLED, 0, true);
                    Q("widget[field='max_value']").SetState(ElementState.STATE_DISABLED, 0, true);
                    Q("#max_value_div").SetStyleAttr("display","none");
                    Q("#min_value_div").SetStyleAttr("display", "none");
                    Q("#packing_ratio_div").SetStyleAttr("display","block");
                }
            }
            else
            {
                SetTitle("新建策略");
            }
        }

        //释放环节
        protected override void OnUnload()
        {
        }

        [Click("#btn_save")]
        void OnSave()
        {
            if (!Validate()) return;
            // Any min or max widget flagged invalid stops the save before the numbers are read.
            if (Q("#package_rule").Exists("widget[field='min_value'][invalid],widget[field='max_value'][invalid]"))
            {
                Alert("录入的值不是有效数字");
                return;
            }

            decimal min = Q("widget[field='min_value']").DecimalValue;
            decimal max = Q("widget[field='max_value']").DecimalValue;
            decimal cprs = Q("widget[field='packing_ratio']").DecimalValue;
            int pt = Q("[field=package_type]").IntegerValue;
            int sid = Q("[field=spec_id]").IntegerValue;

            // Evaluates as (type 3 and ratio above 1) or ratio below 0. A ratio of 1.5 is rejected
            // for type 3 but accepted for other types. A ratio of -1 is rejected for every type.
            if (pt == 3 && cprs > 1 || cprs < 0)
            {
                Alert("录入的值不是有效数字");
                return;
            }
            
            if (sid == 0)
            {
                Alert("请选择包装物");
                return;
            }

            //非组合包装时最小值应小于最大值
            if (pt != 3 && min >= max)
            {
                Alert("最小值应小于最大值");
                return;
            }
            Dictionary<string, object> dic = Q("#package_rule").Inputs("[field]:not([not_update]):not([not_insert])");
            // The same call covers both cases, with args 0 for a new rule and the rule id when
            // editing.
            DB.Call("setting.strategy.Package.insertOrUpdate", args, dic);

            Alert("保存成功！");
            EndDialog(IDOK);
        }

        //包装类型改变时修改界面显示
        [Htmlayout.PopupDismissed("[field=package_type]")]
        void changePackageType()
        {
            int pt = Q("[field=package_type]").IntegerValue;
            if(pt == 3){//组合包装时
                // For type 3, min and max are zeroed and disabled, and the packing ratio is
                // enabled and starts at 1. For any other type, the ratio is disabled and reset to
                // 1.
                Q("widget[field='min_value']").SetState(ElementState.STATE_DISABLED, 0, true).SetValue(0, true);
                Q("widget[field='max_value']").SetState(ElementState.STATE_DISABLED, 0, true).SetValue(0, true);
                Q("widget[field='packing_ratio']").SetState(0, ElementState.STATE_DISABLED, true).SetValue(1, true);
                Q("#max_value_div").SetStyleAttr("display","none");
                Q("#min_value_div").SetStyleAttr("display", "none");
                Q("#packing_ratio_div").SetStyleAttr("display","block");
            }else{//单品单量或单品多量时
                Q("widget[field='min_value']").SetState(0, ElementState.STATE_DISABLED, true);
                Q("widget[field='max_value']").SetState(0, ElementState.STATE_DISABLED, true);
                Q("#max_value_div").SetStyleAttr("display","block");
                Q("#min_value_div").SetStyleAttr("display", "block");
                Q("widget[field='packing_ratio']").SetState(ElementState.STATE_DISABLED, 0, true).SetValue(1, true);
                Q("#packing_ratio_div").SetStyleAttr("display","none");
            }
        }
    }
}
