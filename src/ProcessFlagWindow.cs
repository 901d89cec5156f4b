/*
 * Edits reminder flags in an HTML table: loading binds #flag_list to a database query, and saving
 * validates only rows marked changed, gathers their six fields into one list and sends it in a
 * single database call.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using CommonUtil;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
	[Window(View = "goods/bom_process/process_flag.html", Title = "提醒设置", Style = (Style)1342242816u, Width = 670, Height = 200)]
	public class ProcessFlagWindow : BaseWindow<int>
	{
		public ProcessFlagWindow()
		{
		}

		protected override void OnLoad()
		{
			Element element = Q("#flag_list");
			element.DbBind("process.ext.ProcessExt.queryByClass");
		}

		protected override void OnUnload()
		{
		}

		[Click("#btn_save")]
		private void OnClickSave()
		{
			if (Validate("#flag_list > tr[changed]", true))
			{
				List<Dictionary<string, object>> changeList = new List<Dictionary<string, object>>();
				ForEach(delegate(Element element)
				{
					Dictionary<string, object> item = element.Fields(true, "remind_name", "remind_time", "time_type", "bg_color", "font_color", "is_disabled");
					changeList.Add(item);
				}, "#flag_list > tr[changed]");
				DB.Call("process.ext.ProcessExt.saveFlag", changeList);
				// Reached only when validation passes; result 1 follows the save call.
				EndDialog(1);
			}
		}
	}
}
