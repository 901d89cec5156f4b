/*
 * Edits two stored configuration values, a warehouse selection and a benchmark number, in a small
 * popup dialog. Loading fills both fields from the config store, and saving writes them back and
 * closes the dialog with result 1.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
	[Window(View = "stock/stock_query/actual_custom_stock_setting.html", Title = "实际库存设置", Width = 300, Height = 220, Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_SYSMENU)]
	public class ActualCustomStockSettingWindow : BaseWindow<int>
	{
		protected override void OnLoad()
		{
			var dict = DB.Cfg.GetBatch("actual_custom_stock_warehouse", "actual_custom_stock_num");
			Q("#warehouse_list").SetValue(dict.GetValue("actual_custom_stock_warehouse", string.Empty).ToString());
            Q("#benchmark").SetValue(dict.GetValue("actual_custom_stock_num", "0").ToString());
        }

		protected override void OnUnload()
		{
		}

		[Click("#btn_save")]
		void OnClickSearch()
		{
			DB.Cfg.Set("actual_custom_stock_warehouse", Q("#warehouse_list").StringValue);
            var benchmark = Q("#benchmark").StringValue;
            // An empty benchmark is stored as "0", the same default used when loading, so the key
            // never holds an empty string.
            if (string.IsNullOrEmpty(benchmark)) {
                benchmark = "0";
            }
            DB.Cfg.Set("actual_custom_stock_num", benchmark);
			EndDialog(1);
		}

	}
}
