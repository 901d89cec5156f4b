/*
 * Editor for numbering settings. It loads every configuration row. The change button or a
 * double-click makes the checked row editable and enables its widgets. Save validates the form,
 * then writes each changed row whose postfix length is between 1 and 10, and reports the result.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "setting/sys_no_setting.html", Title = "编号设置", Width = 800, Height = 580, Style = Style.WS_POPUPWINDOW | Style.WS_CAPTION, ExStyle = ExStyle.WS_EX_TRANSPARENT)]
    class SysNoWindow : BaseWindow<object>
    {

        public SysNoWindow()
        {
        }

        protected override void OnLoad()
        {
            Q("#sys_no_list").DbBind("setting.SysNoCfg.all");
        }

        [Click("#btn_chg")]
        [DblClickTR("#sys_no_list")]
        void OnClickChg()
        {
            var selected = Q("#sys_no_list > tr:checked");
            if (selected == null)
            {
                return;
            }
            selected.SetAttr("editable", 1);
            // Clears the disabled state on the row's widgets so they can be edited.
            selected.Q("widget").SetState(0, ElementState.STATE_DISABLED);
        }

        [Click("#btn_save")]
		void OnClickSave()
        {
            if (!Validate(null, true))
            {
                return;
            }
			// 0 means no changed rows, 1 means a length check failed, and 2 means the last row
			// handled was saved.
			int changed = 0;
            Q("#sys_no_list").ForEach(element => 
            {
                var id = element.Attr("rec_id");
                string prefix = element.Field("prefix").StringValue.Trim();
                int date_form = element.Field("date_form").IntegerValue;
                int postfix_len = element.Field("postfix_len").IntegerValue;
                // The postfix length must be 1 to 10; for example, 0 or 11 shows a message and
                // that row is not written.
                if (postfix_len <= 0)
				{
				    changed = 1;
					Alert("自增值位数要大于零", false, "旺店通ERP旗舰版");
					return true;
				}
				if (postfix_len > 10)
				{
					changed = 1;
					Alert("自增值位数不能大于10", false, "旺店通ERP旗舰版");
					return true;
				}
                DB.Call("setting.SysNoCfg.update", id, prefix, date_form, postfix_len);
                // A saved row leaves edit mode and its date format widget is disabled again.
                element.RemoveAttr("editable").Field("date_form").SetState(ElementState.STATE_DISABLED, 0);
                changed = 2;
                return false;
            }, "tr[changed]");
			if (changed == 2) {
				Alert("保存成功", false, "旺店通ERP旗舰版");
			} else if (changed == 0) {
				Alert("没有任何修改", false, "旺店通ERP旗舰版"); 
			}
		}
    }
}
