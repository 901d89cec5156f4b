/*
 * Picker for the Tmall platform goods matched to one goods id. The choice is written back into the
 * args object, and the caller reads those fields once the dialog returns.
 */
using Htmlayout;
using LorreZo.Control;

namespace LorreZo.Control
{
	/// <summary>
	/// goodsId is the input; the other four fields are filled in when a row is saved.
	/// </summary>
	class TmallApiGoodsSelectParams
	{
		public int goodsId;
		public int shopId;
		public string itemName;
		public string itemId;
		public long apiGoodsspecId;
	}
	/// <summary>
	/// 天猫平台货品选择
	/// </summary>
	[Window(View = "goods/goods_select/tmall_api_goods_select.html", Title = "天猫平台货品选择", Width = 800, Height = 500)]
	class TmallApiGoodsSelectWindow : BaseWindow<TmallApiGoodsSelectParams>
	{
		protected override void OnLoad()
		{
			OnClickSearch();
		}	

		[Click("#btn_save")]
		[DblClickTR("#goods_list")]
		private void OnClickSave()
		{
			// Save and double-click both end here; when no row is checked, the dialog stays open.
			var selected = Q("#goods_list >tr:checked");
			if (selected == null) {
				Alert("没有已选中的平台货品");
				return;
			}
			
			// shop_id comes from the row's data and is 0 when absent; the row's rec_id becomes
			// apiGoodsspecId.
			args.shopId = selected.GetData("shop_id", 0);
			args.itemName = selected.Field("goods_name").StringValue;
			args.itemId = selected.Field("goods_id").StringValue;
			args.apiGoodsspecId = selected.RecId();
			
			EndDialog();
		}
		
		[Click("#btn_search")]
		private void OnClickSearch()
		{
			var param = WindowExtension.ToQueryParam(this, ".flat_bar", "[qp]");
			// Results are always limited to args.goodsId, whatever the filters hold.
			param["goods_id"] = args.goodsId;
			this.Q("#goods_list").DbPageBind("goods.ApiGoods.queryTmaillApiGoods", param);
		}
	}
}
