/*
 * Reads five purchase-alarm flag settings into the inputs whose key attribute names each setting,
 * and on save collects every [key] input back into a map. When automatic flagging is on, the map
 * is checked before anything is written. Only values whose integer form differs from the loaded
 * snapshot are stored, and the dialog then closes with result 1.
 */
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
	[Htmlayout.WindowAttribute(Title="高优先级滞销货品设置", View="purchase/purchase_auto/purchase_alarm_stock_flag_setting.html", Style=(Htmlayout.Style)1375731712u, Width=500, Height=300)]
	internal class PurchaseStockWarningFlagSettingWindow : BaseWindow<object>
	{
		/// <summary>
		/// Snapshot taken in OnLoad, keyed by config name; OnBtnSave looks up each input's key here
		/// to decide whether to write it.
		/// </summary>
		private IDictionary<string, object> oldConfigs;

		protected override void OnLoad()
		{
			this.oldConfigs = DB.Cfg.GetBatch(new string[]
			{
				"purchase_alarm_stock_flag_auto_set",
				"purchase_alarm_stock_flag_alarm_days",
				"purchase_alarm_stock_flag_alarm_num",
				"purchase_alarm_stock_flag_cancel_days",
				"purchase_alarm_stock_flag_cancel_num"
			});
			foreach (KeyValuePair<string, object> current in this.oldConfigs)
			{
				this.Q(string.Format("[key={0}]", current.Key)).SetValue(current.Value, true);
			}
		}

		[Htmlayout.Click("#btn_save")]
		private void OnBtnSave()
		{
			Dictionary<string, object> param = new Dictionary<string, object>();
			this.ForEach(delegate(Element el)
			{
				string key = el.Attr("key");
				param[key] = el.GetValue();
			}, "[key]");
			// Checks run only when auto-set is on; with it off, empty or zero values go straight
			// to the write loop.
			if (param["purchase_alarm_stock_flag_auto_set"].ToBool())
			{
				bool hasEmptyValue = string.IsNullOrEmpty(param["purchase_alarm_stock_flag_alarm_days"].ToString())
					|| string.IsNullOrEmpty(param["purchase_alarm_stock_flag_alarm_num"].ToString())
					|| string.IsNullOrEmpty(param["purchase_alarm_stock_flag_cancel_days"].ToString())
					|| string.IsNullOrEmpty(param["purchase_alarm_stock_flag_cancel_num"].ToString());
				if (hasEmptyValue)
				{
					this.Alert("开启自动判断时，配置参数不能为空", false, "示例管理系统");
					return;
				}

				// Only the two day values have a lower bound of 1; the two count values only need
				// to be non-empty.
				if (param["purchase_alarm_stock_flag_alarm_days"].ToInteger() < 1 || param["purchase_alarm_stock_flag_cancel_days"].ToInteger() < 1)
				{
					this.Alert("开启自动判断时，天数判断必须大于等于1", false, "示例管理系统");
					return;
				}
			}

			foreach (KeyValuePair<string, object> kv in param)
			{
				string key = kv.Key;
				int value = kv.Value.ToInteger();
				// Values are compared as integers, so an edit whose integer form equals the stored
				// one is not written.
				if (value != this.oldConfigs[key].ToInteger())
				{
					DB.Cfg.Set(key, kv.Value);
				}
			}
			this.EndDialog(1);
		}
	}
}
