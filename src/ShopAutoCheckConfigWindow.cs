/*
 * Edits a per-shop auto-check rule table that is bound to a database query. New rows are cloned
 * from a hidden template row, and edit puts a row into edit mode. Save walks every data row and
 * checks that a shop is chosen, that no shop appears twice, and that the delay is an integer of at
 * most 4320. It then sends only rows carrying the `changed` attribute in one batch call, locks
 * those rows again and rebinds the table. Delete sends the selected record ids and destroys those
 * rows locally.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo;
using LorreZo.Model;
namespace LorreZo.Control
{
	[Window(View = "setting/simple/shop_check_setting.html", Title = "店铺自动审核", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 800, Height = 560)]
	class ShopAutoCheckConfigWindow : BaseWindow<Object> {

		protected override void OnLoad() {
			Q("#shop_auto_check").DbBind("setting.Shop.getShopAutoCheckSetting");
		}

		/// <summary>
		/// 新建
		/// </summary>
		[Click("#btn_new")]
		private void OnClickNew() {
			Element tableTradeAutoCheck = Q("#shop_auto_check");
			Element newTr = Q("#shop_auto_check_temp_new > tr");
			Element clonedTr = newTr.Clone();
			// Child index 2 places the clone after the first two children; the save selector skips
			// `.header` and `.lv_filter` rows.
			tableTradeAutoCheck.Insert(clonedTr, 2);
		}
		/// <summary>
		/// 保存按钮点击事件
		/// </summary>
		[Click("#btn_save")]
		private void OnSave() {
			List<Dictionary<string, Object>> changelist = new List<Dictionary<string, Object>>();
			List<int> shopIdFlag = new List<int>();
			List<Element> trList = A("#shop_auto_check>tr:not(.header):not(.lv_filter)");
			foreach (Element tr in trList) {
				//获取行记录`rec_id`，如果是未保存的新记录`rec_id=0`
				Dictionary<string, Object> one;
				int recId = tr.RecId();
				if (0 == recId) {
					//一行新增记录
					one = tr.Fields(false, "shop_id", "sub_type", "delay_time");
				} else {
					//可能是本地新增或新增状态被保存过又修改记录
					one = tr.Fields(false, "sub_type", "delay_time");
					// A saved row's shop comes from its bound data, not from an editable field. A
					// missing value defaults to 0 and then fails the shop check below.
					one["shop_id"] = tr.GetData("shop_id", 0);
				}
				int dataGird_shop_id = one["shop_id"].ToInteger();
				//shop_id 不能为空
				if (dataGird_shop_id <= 0) {
					Alert("请选择店铺");
					return;
				}
				//判断是否有重复规则
				if (shopIdFlag.Contains(dataGird_shop_id)) {
					string shopName;
					if (tr.Field("shop_name") != null) {
						shopName = tr.Field("shop_name").GetText();
					} else {
						string shop_id = tr.Field("shop_id").GetText();
						// Uses the shop_id field's text up to the first carriage return as the
						// displayed shop name.
						shopName = shop_id.Substring(0, shop_id.IndexOf("\r"));
					}
					Alert(shopName + "  店铺存在重复规则");
					return;
				}

				//判断延时时间输入是否有效
				int DelayTimeNum;
				// Empty or non-integer text is rejected first, so "abc" never reaches the
				// 4320-minute limit check; "4321" passes parsing but fails the limit.
				if (one["delay_time"].ToString().Equals(string.Empty) || !int.TryParse(one["delay_time"].ToString(), out DelayTimeNum)) {
					Alert("请输入有效延迟时间");
					return;
				} else if (one["delay_time"].ToInteger() > 4320)
				{
					Alert("延迟时间最多4320分钟(3天)");
					return;
				}

				one["rec_id"] = recId;
				// Every validated row joins the duplicate check, changed or not, so a new rule
				// that repeats an unchanged row's shop is still caught.
				shopIdFlag.Add(dataGird_shop_id);
				//保存更新过的行记录
				if (tr.AttrExists("changed")) {
					changelist.Add(one);
				}
			}
			// With no changed rows the method returns silently, without a database call or any
			// alert.
			if (0 >= changelist.Count) {
				return;
			}
			DB.Call("setting.Shop.insertOrUpdateShopAutoCheckSetting", changelist);
			// Only after the batch call are rows unmarked and their widgets disabled, so a
			// rejected save leaves the edit state untouched.
			ForEach(element => {
				element.RemoveAttr("changed", true)
					.RemoveAttr("edit", true)
					.ForEach(o => {
						//保存后下拉框禁用
						o.SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
					}, "td > widget");
			}, "#shop_auto_check > tr[changed]");
			Q("#shop_auto_check").DbRefresh();
			Alert("保存成功");
		}

		/// <summary>
		/// 编辑店铺自动审核单配置
		/// </summary>
		[Click("#btn_modify")]
		[DblClickTR("#shop_auto_check")]
		private void OnDbProviderGoods() {
			Element tr = Q("#shop_auto_check > tr:checked");
			if (null == tr) {
				return;
			}
			// Editing re-enables only the sub_type widget; the shop selection of an existing row
			// stays disabled.
			tr.SetAttr("edit", String.Empty)
				.ForEach(o => {
					o.SetState(0, Htmlayout.ElementState.STATE_DISABLED);
				}, "td > widget[field=sub_type]");
		}

		/// <summary>
		/// 删除店铺自动审核单配置
		/// </summary>
		[Click("#btn_del")]
		private void OnDelete() {
			// Ids and row elements are collected before confirmation, so the same selection is
			// deleted in the database and then removed from the table.
			List<Int32> selected_record_ids = Q("#shop_auto_check").SelectedRowsId();
			List<Element> selected_record = Q("#shop_auto_check").A(":root>tr:checked");
			if (0 == selected_record_ids.Count) {
				Alert("请选择要删除的店铺自动审核配置");
				return;
			}
			if (!Confirm("确定删除所选店铺自动审核配置吗？")) {
				return;
			}
			DB.Call("setting.Shop.deleteShopAutoCheckSetting", selected_record_ids);
			selected_record.ForEach(o => {
				o.Destroy();
			});
			Alert("删除成功");
		}
	}
}
