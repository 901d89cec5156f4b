/*
 * Two settings windows for smart consignment merging. The rule window extends the shared config
 * window, hides or shows the per-shop section through a not_show attribute driven by the
 * more-goods switch, and opens the shop window modally. The shop window lists per-shop maximum
 * goods counts and lets rows be added from a template row, edited or deleted. On save it checks
 * every row for a chosen, non-duplicate shop, then sends only the rows marked changed.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using System.Collections.Generic;

namespace LorreZo.Control
{
	[Window(View = "setting/smart_match_consign_rule.html", Title = "系统设置", Width = 900, Height = 650)]
	class SmartMatchConsignRuleWindow : SimpleConfigWindow
	{
		protected override void OnLoad()
		{
			base.OnLoad();

			// Only removes not_show; when the switch is off nothing is set, so the view's initial
			// state stands.
			if (this.Q("#more_goods_setting").BoolValue)
			{
				this.Q("#more_goods_shop_setting").RemoveAttr("not_show");
			}
        }

		[Click("#btn_save")]
		protected void OnMergeClickSave()
		{
			if (!SaveCheck())
			{
				return;
			}
			// SaveCheck returns true, so saving always proceeds to the base save.
			base.OnClickSave();
		}

        private bool SaveCheck()
		{
			return true;
		}


		/// <summary>
		/// 多商品合单设置显示隐藏
		/// </summary>
		/// <param name="e"></param>
		[Click("[key='smart_match_consign_allow_more_goods']")]
		private void OnSelectChangeMoreGoodsSetting(Element e)
		{
			//修改店铺设置的显示和隐藏
			if (e.BoolValue)
			{
				this.Q("#more_goods_shop_setting").RemoveAttr("not_show");
			}
			else
			{
				this.Q("#more_goods_shop_setting").SetAttr("not_show", "");
            }
		}


		/// <summary>
		/// 弹出多商品合单设置弹窗
		/// </summary>
		[Click("#smart_match_consign_allow_more_goods_shop_setting")]
		private void OnClickSmartMatchConsignShopSetting()
		{
			this.DoModal<SmartMatchConsignShopSettingWindow, object>(null, null);
			// After the modal closes, the save button is enabled by clearing its disabled state.
			this.Q("#btn_save").SetState(0, ElementState.STATE_DISABLED);
        }
	}


	[Window(View = "setting/shop/smart_match_consign_shop_setting.html", Title = "店铺合单设置", Width = 900, Height = 650)]
    class SmartMatchConsignShopSettingWindow : BaseWindow<object>
    {
        protected override void OnLoad()
		{
			this.Q("#shop_setting").DbBind("setting.Shop.getSmartMatchConsignSetting");
        }

		/// <summary>
		/// 增加一行空白行
		/// </summary>
		[Click("#btn_new")]
		private void OnClickNew()
		{
			Element shop_setting = this.Q("#shop_setting");
			Element the_new = this.Q("#shop_setting_temp_new > tr");
			Element NewMenu = the_new.Clone();
			shop_setting.Insert(NewMenu, 2);
		}

		/// <summary>
		/// 保存
		/// </summary>
		[Click("#btn_save")]
		private void OnSave()
		{
			List<Dictionary<string, object>> paramList = new List<Dictionary<string, object>>();
			List<int> shopIdList = new List<int>();
			List<Element> currentDisplayRows = A("#shop_setting>tr:not(.header):not(.lv_filter)");
			foreach (Element element in currentDisplayRows)
			{
				Dictionary<string, object> fields;
				int shopId = element.RecId();
				// A record id of 0 marks a new row, whose shop comes from its shop_id field;
				// existing rows use their record id as shop_id and read only max_goods_num.
				if (shopId == 0)
				{
					fields = element.Fields(false, "shop_id", "max_goods_num");
				}
				else
				{
					fields = element.Fields(false, "max_goods_num");
					fields["shop_id"] = shopId;
				}

				var currentShopId = fields["shop_id"].ToInteger();
				if (currentShopId <= 0)
				{
					this.Alert("请选择店铺");
					return;
				}

				// Duplicates are checked across all displayed rows, unchanged ones included.
				if (shopIdList.Contains(currentShopId))
				{
					string shopName;
					//解决清除的引用山不存在的问题
					if (element.Field("shop_name") != null)
					{
						shopName = element.Field("shop_name").GetText();
					}
					else
					{
						string eleText = element.Field("shop_id").GetText();
						int lineEnd = eleText.IndexOf("\r");
						shopName = lineEnd >= 0 ? eleText.Substring(0, lineEnd) : eleText;
						
					}
					this.Alert(shopName+"  店铺存在重复规则");
					return;
				}
				shopIdList.Add(currentShopId);
				//记录新修改的新增的项
				if (element.AttrExists("changed"))
				{
					paramList.Add(fields);
				}
			}

			// Nothing is sent and no message is shown when no row carries the changed attribute.
			if (paramList.Count <= 0)
			{
				return;
			}

			DB.Call("setting.Shop.insertOrUpdateSmartMatchConsignShopSetting", paramList);

			this.Q("#shop_setting").DbRefresh();

			this.Alert("保存成功");
		}

		/// <summary>
		/// 修改
		/// </summary>
		[Click("#btn_modify")]
		[DblClickTR("#shop_setting")]
		private void OnDbProviderGoods()
		{
			var shop_current = this.Q("#shop_setting > tr:checked");
			if (shop_current == null)
			{
				return;
			}
			shop_current.SetAttr("edit", "");
		}

		[Click("#btn_del")]
		private void OnDelete()
		{
			List<int> shopIds = this.Q("#shop_setting").SelectedRowsId();
			// The checked rows are captured before the call and destroyed locally afterwards
			// instead of reloading the list.
			List<Element> selectedRows = this.Q("#shop_setting").A(":root>tr:checked");
			if (shopIds.Count == 0)
			{
				this.Alert("请选择要删除的店铺配置");
				return;
			}

			if (!Confirm("确定删除所选店铺自动审核配置吗？"))
				return;

			DB.Call("setting.Shop.deleteSmartMatchConsignShopSetting", shopIds);

			selectedRows.ForEach(o => {
				o.Destroy();
			});

			this.Alert("删除成功");
		}
	}
}
