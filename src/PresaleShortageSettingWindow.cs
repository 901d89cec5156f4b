/*
 * Edits a bit mask of presale shortage options shown as checkboxes, each carrying its bit in a
 * mask_value attribute. Loading checks the boxes for bits 1, 2, 4 and 8 of the stored mask. Saving
 * sums the values of the checked boxes and writes the mask only when it differs from the one
 * loaded. Refresh asks to save pending changes first, then submits the refresh call and closes.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
	[Window(View = "stock/stock_query/presale_shortage_setting.html", Title = "预售欠货设置", Width = 500, Height = 200, Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_SYSMENU)]
	public class PresaleShortageSettingWindow : BaseWindow<int>
	{
		/// <summary>
		/// The mask as loaded, compared against the checkboxes to detect unsaved changes.
		/// </summary>
		int oldMask;
		protected override void OnLoad()
		{
			oldMask = DB.Cfg.Get("stock_presale_shortage_mask", 0);
			if((oldMask & 0x1) != 0) {
				Q("[mask_value=1]").SetValue(1);
			}
			if ((oldMask & 0x2) != 0) {
				Q("[mask_value=2]").SetValue(1);
			}
			if ((oldMask & 0x4) != 0) {
				Q("[mask_value=4]").SetValue(1);
			}
			if ((oldMask & 0x8) != 0) {
				Q("[mask_value=8]").SetValue(1);
			}
		}

		[Click("#btn_save")]
		void OnClickSave()
		{
			Save();
			EndDialog(1);
		}

		void Save()
		{
			int mask = 0;
			ForEach((el) => {
				if (el.BoolValue) {
					// Bits are added rather than OR-ed, so boxes 1 and 4 checked give a mask of 5.
					mask += el.Attr("mask_value").ToInteger();
				}
			}, "[mask_value]");
			if(mask != oldMask) {
				DB.Cfg.Set("stock_presale_shortage_mask", mask);
			}
		}

		[Click("#btn_refresh")]
		void OnClickRefresh()
		{
			int mask = 0;
			ForEach((el) => {
				if (el.BoolValue) {
					mask += el.Attr("mask_value").ToInteger();
				}
			}, "[mask_value]");
			if(mask != oldMask) {
				if (!Confirm("有配置修改未保存，保存后刷新？"))
					return;

				Save();
			}

			DB.Call("statistic.OperatorAnalyze.refActualCustomStockNumLock");
			Alert("刷新任务已提交");

			EndDialog(1);
		}
	}
}
