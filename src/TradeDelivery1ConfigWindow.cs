/*
 * Edits per-shop delay settings: a delayed-check time and a wait-for-unpaid time. It uses the same
 * table pattern as the shop auto-check window: a bound query, template-cloned new rows, and delete
 * by selected ids. Save validates every row, requiring a shop, one row per shop, at least one time
 * above 0, and both times at most 4320. Each changed row becomes two typed records sent in one
 * batch.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo;
using LorreZo.Model;
namespace LorreZo.Control
{
	[Window(View = "setting/simple/shop_delay_setting.html", Title = "店铺延时时间设置", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 800, Height = 560)]
	class TradeDelivery1ConfigWindow : BaseWindow<Object> {

		protected override void OnLoad() {
			Q("#shop_delay_setting").DbBind("setting.Shop.getShopDelaySetting");
		}

		/// <summary>
		/// 新建
		/// </summary>
		[Click("#btn_new")]
		private void OnClickNew() {
			Element tableTradeAutoCheck = Q("#shop_delay_setting");
			Element newTr = Q("#shop_delay_setting_temp_new > tr");
			Element clonedTr = newTr.Clone();
			// Child index 2 places the clone after the first two children; the save selector skips
			// the header and filter rows.
			tableTradeAutoCheck.Insert(clonedTr, 2);
		}
		/// <summary>
		/// 保存按钮点击事件
		/// </summary>
		[Click("#btn_save")]
		private void OnSave() {
			List<Dictionary<string, Object>> changelist = new List<Dictionary<string, Object>>();
			List<int> shopIdFlag = new List<int>();
			List<Element> trList = A("#shop_delay_setting>tr:not(.header):not(.lv_filter)");
			foreach (Element tr in trList) {
				//获取行记录`rec_id`，如果是未保存的新记录`rec_id=0`
				Dictionary<string, Object> one;
				int recId = tr.RecId();
				if (0 == recId) {
					//一行新增记录
					one = tr.Fields(false, "shop_id", "delay_check_time", "wait_unpay_time");
				} else {
					//可能是本地新增或新增状态被保存过又修改记录
					one = tr.Fields(false, "delay_check_time", "wait_unpay_time");
					// For saved rows the record id is used directly as the shop id.
					one["shop_id"] = recId;
				}
				int dataGird_shop_id = one["shop_id"].ToInteger();
				//shop_id 不能为空
				if (dataGird_shop_id <= 0) {
					Alert("请选择店铺");
					return;
				}
				//判断是否有重复规则
				if (shopIdFlag.Contains(dataGird_shop_id)) {
					Alert("每个店铺只能维护一条延时审核、等未付时间配置");
					return;
				}

				int delay_check_time = one["delay_check_time"].ToInteger();
				int wait_unpay_time = one["wait_unpay_time"].ToInteger();
				// At least one of the two times must be nonzero, and each must be at most 4320;
				// e.g. 0 and 0 is rejected, and 30 and 0 passes.
				if (delay_check_time == 0 && wait_unpay_time == 0) {
					Alert("延时审核时间与等未付时间至少维护一个大于0的");
					return;
				} else if(delay_check_time > 4320 || wait_unpay_time > 4320)
				{
					Alert("延时审核时间、等未付时最多4320分钟(3天)");
					return;
				}

				shopIdFlag.Add(dataGird_shop_id);
				//保存更新过的行记录
				if (tr.AttrExists("changed")) {
					// Shop 12 with times 30 and 0 yields two records: {shop_id 12, delay_time 30,
					// type 2} and {shop_id 12, delay_time 0, type 3}.
					buildUpdateList(changelist, dataGird_shop_id, 2, delay_check_time);
					buildUpdateList(changelist, dataGird_shop_id, 3, wait_unpay_time);
				}
			}
			if (0 >= changelist.Count) {
				return;
			}
			DB.Call("setting.Shop.updateShopDelaySetting", changelist);
			ForEach(element => {
				element.RemoveAttr("changed", true)
					.RemoveAttr("edit", true)
					.ForEach(o => {
						//保存后下拉框禁用
						o.SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
					}, "td > widget");
			}, "#shop_delay_setting > tr[changed]");
			Q("#shop_delay_setting").DbRefresh();
			Alert("保存成功");
		}

		/// <summary>
		/// 编辑店铺延时时间配置
		/// </summary>
		[Click("#btn_modify")]
		[DblClickTR("#shop_delay_setting")]
		private void OnDbProviderGoods() {
			Element tr = Q("#shop_delay_setting > tr:checked");
			if (null == tr) {
				return;
			}
			// Only the `edit` attribute is set; no widgets are re-enabled here.
			tr.SetAttr("edit", String.Empty);
		}

		/// <summary>
		/// 删除店铺延时时间配置
		/// </summary>
		[Click("#btn_del")]
		private void OnDelete() {
			List<Int32> selected_record_ids = Q("#shop_delay_setting").SelectedRowsId();
			List<Element> selected_record = Q("#shop_delay_setting").A(":root>tr:checked");
			if (0 == selected_record_ids.Count) {
				Alert("请选择要删除的店铺的配置");
				return;
			}
			if (!Confirm("确定删除所选店铺的配置吗？")) {
				return;
			}
			DB.Call("setting.Shop.deleteShopDelaySetting", selected_record_ids);
			selected_record.ForEach(o => {
				o.Destroy();
			});
			Alert("删除成功");
		}

		/// <summary>
		/// Appends one record to the caller's list; the type code tells which of the two times
		/// delay_time holds.
		/// </summary>
		private void buildUpdateList(List<Dictionary<string, Object>> list, int shopId, int type, int time) {
			Dictionary<string, Object> one = new Dictionary<string, Object>();
			one["shop_id"] = shopId;
			one["delay_time"] = time;
			one["type"] = type;
			list.Add(one);
		}
	}
}
