/*
 * Edits two print-content strategies kept in config: "cs_remark_print_strategy" and
 * "buyer_message_print_strategy". Each is stored as "prefix;tail" when enabled and as an empty
 * string when disabled. OnLoad splits each stored value into a checkbox and two text fields.
 * OnClickSave joins the fields back into the same form and writes both keys only if either one
 * changed.
 */
using System;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using static LorreZo.Model.DB;


namespace LorreZo.Control
{
	/// <summary>
	/// 打印内容策略
	/// </summary>
	[Window(View = "setting/print/print_remark_strategy.html", Title = "打印内容策略",
			Style = Style.WS_DLGFRAME, Width = 600, Height = 400)]
	class PrintRemarkStrategyWindow : BaseWindow<int>
	{
		/// <summary>
		/// Field names in the order of the split parts: index 0 is the prefix and index 1 is the
		/// tail.
		/// </summary>
		static string[] csLabels = new string[] { "cs_prefix", "cs_tail" };
		static string[] bmLabels = new string[] { "bm_prefix", "bm_tail" };

		public PrintRemarkStrategyWindow() : base() { }

		protected override void OnLoad()
		{
			// string.Empty is passed as the fallback for each key, so an unset key leaves the
			// checkbox and fields untouched.
			var liveCs = Cfg.GetBatch("cs_remark_print_strategy", "buyer_message_print_strategy");
			var cs = liveCs.GetValue("cs_remark_print_strategy", string.Empty).ToString();
			var bm = liveCs.GetValue("buyer_message_print_strategy", string.Empty).ToString();
			if (!string.IsNullOrEmpty(cs))
			{
				var csParts = cs.Split(';');
				// Exactly two parts are required. For example, "[;]" splits into "[" and "]" and
				// fills both fields, while a value with any other part count is not loaded at all.
				if (csParts.Length == csLabels.Length)
				{
					Q("[field='cs_remark_print_strategy']").SetValue(true, true);
					for (int i = 0; i < csParts.Length; i++)
					{
						var name = csLabels[i];
						Q("[field='" + name + "']").SetValue(csParts[i], true);
					}
				}
			}

			if (!string.IsNullOrEmpty(bm))
			{
				var bmParts = bm.Split(';');
				if (bmParts.Length == bmLabels.Length)
				{
					Q("[field='buyer_message_print_strategy']").SetValue(true, true);
					for (int i = 0; i < bmLabels.Length; i++)
					{
						var name = bmLabels[i];
						Q("[field='" + name + "']").SetValue(bmParts[i], true);
					}
				}
			}
		}

		[Click("#btn_save")]
		void OnClickSave()
		{
			var liveCs = Cfg.GetBatch("cs_remark_print_strategy", "buyer_message_print_strategy");
			var old_cs = liveCs.GetValue("cs_remark_print_strategy", string.Empty).ToString();
			var old_bm = liveCs.GetValue("buyer_message_print_strategy", string.Empty).ToString();
			// When the checkbox is unchecked, the value becomes the empty string, which OnLoad
			// treats as disabled.
			string cs = Q("[field='cs_remark_print_strategy']").BoolValue
				? Q("[field='cs_prefix']").StringValue + ";" + Q("[field='cs_tail']").StringValue
				: string.Empty;
			string bm = Q("[field='buyer_message_print_strategy']").BoolValue
				? Q("[field='bm_prefix']").StringValue + ";" + Q("[field='bm_tail']").StringValue
				: string.Empty;

			// Both keys are written together even if only one changed. The success alert appears
			// only on a change, but the dialog closes with 1 either way.
			if (!old_cs.Equals(cs) || !old_bm.Equals(bm))
			{
				Cfg.Set("cs_remark_print_strategy", cs);
				Cfg.Set("buyer_message_print_strategy", bm);
				Alert("更新成功!");
			}

			EndDialog(1);
		}

		[Click(".btn_cancel")]
		void OnClickCancel()
		{
			// Cancel returns the same result code, 1, as save.
			EndDialog(1);
		}


	}
}
