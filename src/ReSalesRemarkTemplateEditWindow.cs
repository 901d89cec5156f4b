/*
 * Edits the remark template kept in the configuration key
 * sales_reissue_auto_upload_remark_template. The stored text fills the content field on load;
 * clicking an entry inside #options appends its text as a placeholder; saving writes the field
 * back to the configuration and closes the dialog.
 */
using System.Data;
using System.Diagnostics.Eventing.Reader;
using System.Reflection.Emit;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using CommonUtil;
using fastJSON;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using Utils = CommonUtil.Utils;

namespace LorreZo.Control
{
    [Window(View = "setting/strategy/re_sales_remark_template_edit.html", Title = "备注回传模板-编辑", Width = 640, Height = 280,
         Style = Style.WS_CAPTION)]
    public class ReSalesRemarkTemplateEditWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            string template = DB.Cfg.Get("sales_reissue_auto_upload_remark_template");
            Q("[field='content']").SetValue(template, true);
        }

       
        [Click("#options")]
        void OnClickOptions(Element e, BehaviorArguments evt)
        {
            string wenben = string.Empty;
            var bb = evt.Target;
            var ab = bb.GetText();
            // A click on the #options container itself, not on one of its entries, adds nothing.
            if (bb.Attr("id")=="options")
            {
                return;
            }
            var bq = Q("[field='content']").GetValue();
            // The placeholder is always appended at the end: content "A" plus entry text "x" gives
            // "A{.x.}".
            wenben = bq + "{." + ab + ".}";
            Q("[field='content']").SetValue(wenben, true);
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            try
            {
                var bq = Q("[field='content']").Value;
                DB.Cfg["sales_reissue_auto_upload_remark_template"] = Q("[field='content']").Value;
                Alert("保存成功",false, "示例商务系统");
                EndDialog(1);
            }catch(DbException ex)
            {
                ShowException(ex, "保存失败");
            }
        }
       
    }
}
