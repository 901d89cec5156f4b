/*
 * Edits per-printer left/top print offsets for the template whose id arrives in args. Each row
 * under #printer_list holds a printer field followed by the left and top inputs. Each offset is
 * saved as JSON under "print_temp_offset_<templateId>_<printer>". OnLoad sets templateId, and save
 * builds its keys from it.
 */
using System.Collections.Generic;
using System.Linq;
using Htmlayout;

using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
	[Window(View = "setting/print/print_offset.html", Title = "打印机偏移设置",
		Style = Style.WS_DLGFRAME, Width = 800, Height = 400)]
	class PrinterOffsetWindow : BaseWindow<int>
	{
		private int templateId;

		public PrinterOffsetWindow() : base() { }

		protected override void OnLoad()
		{
			templateId = args;
			// For example, template 3 and printer "P1" give the key "print_temp_offset_3_P1".
			var prefix = "print_temp_offset_" + templateId + "_";
			ForEach((element) =>
			{
				var pp = element.Field("printer");
				var v = LDB.Cfg.Get(prefix + pp.GetValue());
				if (v != null)
				{
					dynamic jo = JSON.Parse(v);
					// Relies on element order: the left input follows the printer field, and the
					// top input follows the left input.
					pp.Next().SetValue(jo["left"]).Next().SetValue(jo["top"]);
				}
			}, "#printer_list > div");
		}

		[Click("#btn_save")]
		private void OnClickSave()
		{
			var prefix = "print_temp_offset_" + templateId + "_";

			ForEach((element) =>
			{
				var attr = element.Inputs("[field]:not([not_update]):not([not_insert])");
				// An offset of zero on both axes removes the stored entry instead of saving zeros.
				if (attr["left_offset"].ToDecimal() == 0
					&& attr["top_offset"].ToDecimal() == 0)
				{
					LDB.Exec("delete from config where key=?", prefix + attr["printer"]);
				}
				else
				{
					LDB.Cfg[prefix + attr["printer"]] = JSON.Stringify(new Dictionary<string, object>(){
						{"left", attr["left_offset"]}, {"top", attr["top_offset"]}
					});
				}
			}, "#printer_list > div");

			EndDialog(1);
		}
	}
}
