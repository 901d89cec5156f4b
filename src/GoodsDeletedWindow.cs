/*
 * Lists goods that are marked deleted and lets the user restore them or clear their class and
 * brand. It also shows spec and log details for the chosen row in the bottom tabs. OnLoad builds
 * the custom column headers once and keeps them in fields, so the search and the spec tab bind
 * with the same headers. Every action that changes data works on the checked rows of #goods_list
 * and ends by refreshing that list.
 */
using Htmlayout;
using CommonUtil;
using LorreZo.Control;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
	/// <summary>
	/// 货品回收站
	/// </summary>
	[Window(View = "goods/goods_stock/goods_deleted.html", Title = "货品回收站", Style = Style.WS_TABSTOP, Width = 1000, Height = 600)]
	class GoodsDeletedWindow : BaseWindow<bool>
	{
		/// <summary>
		/// Error list from the last restore that left specs unrestored; OnUnload closes it and
		/// drops the reference.
		/// </summary>
		private ErrorListWindow errorWin;
		
		/// <summary>
		/// Spec custom property labels, plus the two custom price keys added in OnLoad; every spec
		/// list bind in this window is given this dictionary.
		/// </summary>
		private Dictionary<string, string> specCustHeaders;
		private Dictionary<string, string> goodsCustHeaders; 

		protected override void OnLoad()
		{
			goodsCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.GOODS_PROP, "prop", string.Empty, string.Empty, true);
			specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "prop", string.Empty, string.Empty, true);
			// The two custom price columns reuse the labels of prop7 and prop8, or get an empty
			// label when those are not defined.
			specCustHeaders.Add("custom_price1", specCustHeaders.GetValue("prop7", string.Empty));
			specCustHeaders.Add("custom_price2", specCustHeaders.GetValue("prop8", string.Empty));

			Q("#goods_spec_list").Xcall("attach2", "goods.Goods.getDeletedSpecList", specCustHeaders);
			
			OnClickSearch();
			this.Maximize();
		}

		protected override void OnUnload()
		{
			if (errorWin != null)
			{
				errorWin.EndDialog();
				errorWin = null;
			}
		}
		
		[ClickTR("#goods_list")]
		private void OnClickSpecView()
		{
			// Row clicks and tab switches both land here, so nothing is bound until a row is
			// checked.
			var current = Q("#goods_list > tr:checked");
			if (current == null) return;

			var goodsID = current.RecId();
			// BindTab calls OnBindTab with the tab's name and element, passing this goodsID
			// through.
			this.BindTab("#bottom_tabs", OnBindTab, goodsID);
		}
		
		[Expanded("#bottom_tabs")]
		private void OnBottomTabsSwitch()
		{
			OnClickSpecView();
		}

		private void OnBindTab(string name, Element el, int goodsID)
		{
			switch (name)
			{
				case "goods_spec":
					// The spec tab binds inside the tab element, with the same headers that were
					// attached to the list in OnLoad.
					el.Q("#goods_spec_list").DbBind2("goods.Goods.getDeletedSpecList", specCustHeaders, goodsID);
					break;
				case "goods_log":
					Q("#goods_log_list").DbBind("goods.GoodsLog.getByGoodsId", goodsID);
					break;
			}
		}
		
		[Click("#btn_search")]
		private void OnClickSearch()
		{
			var param = WindowExtension.ToQueryParam(this, ".flat_bar", "[qp]");
			// Set after the filter bar is read, so the list shows only deleted goods whatever the
			// filters hold.
			param["deleted"] = true;
			this.Q("#goods_list").DbPageBind2("goods.Goods.query", this.goodsCustHeaders, param);
		}

		[Click("#btn_restore")]
		[Command("#mnu_restore")]
		private void OnRestoreGoods()
		{
			List<int> ids = Q("#goods_list").SelectedRowsId();
			// The caller is only stopped when nothing is selected.
			if (ids.Count == 0) {
				Alert("请选择货品");
				return;
			}
			
			// The call returns one entry per spec that could not be restored, keyed by spec_id; an
			// empty list means every selected goods item was restored.
			var errors = DB.Call("goods.Goods.restore", ids) as System.Collections.IList;
			if (errors.Count > 0) {
				this.errorWin = ErrorListWindow.Show(this, new ErrorListParams {
				                                     	Title = "恢复失败原因",
				                                     	Key = "spec_id",
				                                     	Head = new CommonUtil.TupleList { { "spec_no", "商家编码" }, { "error", "错误原因" } },
				                                     	RowTemplate = "#spec_error_temp",
				                                     	Rows = errors
				                                     });
			}
			
			// Refreshes even when some specs failed, so the goods that were restored leave the
			// list.
			Q("#goods_list").DbRefresh();
		}
		
		[UpdatePopupUI("#goods_ctx_menu")]
		private void OnMenuPopup(Element e)
		{
			// The refresh menu item is disabled each time the context menu opens.
			Q("#mnu_refresh").SetState(ElementState.STATE_DISABLED, 0, true);

		}
		
		/// <summary>
		/// 清除分类
		/// </summary>
		[Click("#btn_reset")]
		void OnClearGoodsClass()
		{
			OnClearGoodsInfo(0);
		}
		
		/// <summary>
		/// 清除 品牌
		/// </summary>
		[Click("#btn_movedown")]
		void OnClearGoodsBrand()
		{
			OnClearGoodsInfo(1);
		}
		
		/// <summary>
		/// 清除 分类 和 品牌
		/// </summary>
		[Click("#btn_revoke")]
		void OnClearGoodsClassAndBrand()
		{
			OnClearGoodsInfo(2);
		}
		
		
		/// <summary>
		/// type 0 clears the class, 1 the brand and 2 both, as the three buttons above pass it.
		/// </summary>
		private void OnClearGoodsInfo(int type)
		{
			List<int> ids = Q("#goods_list").SelectedRowsId();
			if (ids.Count == 0) {
				Alert("请选择货品");
				return;
			}

			DB.Call("goods.Goods.clearGoodsClassAndBrand", ids, type);
			Alert("清除完毕");
			Q("#goods_list").DbRefresh();
		}
	}
}
