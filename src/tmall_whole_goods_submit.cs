/*
 * Form for submitting one goods item to the Tmall whole-channel new goods report. The shop and
 * item fields are filled through TmallApiGoodsSelectWindow, which also yields a platform spec id
 * that is kept in a field until submit. The channel and area checkboxes show or hide the block
 * named by each option's value. Submit checks the brand, item and shop, then sends the form
 * together with the goods id and that spec id.
 */
using System;
using Htmlayout;
using CommonUtil;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
	/// <summary>
	/// goodsId drives both the platform goods lookup and the submit.
	/// </summary>
	class TmallWholeSubmitParams
	{
		public int goodsId;
		public string goodsNo = string.Empty;
		public string goodsName = string.Empty;
		public string shortName = string.Empty;
	}
	
	/// <summary>
	/// 天猫全域新品提报
	/// </summary>
	[Window(View = "goods/goods_stock/tmall_whole_goods_submit.html", Title = "天猫全域新品提报", Width = 800,
	        Height = 650)]
	class TmallWholeSubmitWindow : BaseWindow<TmallWholeSubmitParams>
	{
	    /// <summary>
	    /// Set only by a completed goods selection; it stays 0 if the item fields are typed by
	    /// hand, and reset does not clear it.
	    /// </summary>
	    private long apiGoodsspecId;
		protected override void OnLoad()
		{
			// DISABLED is passed as the state to clear here, the reverse of the call that disables
			// options in the channel handler.
			Q("#channel").A("button").ForEach(e => { e.SetState(0, ElementState.STATE_DISABLED, true); });
			Q("#channel_publish_area").A("button").ForEach(e => { e.SetState(0, ElementState.STATE_DISABLED, true); });
		}
		
		[Click("#btn_submit")]
		private void OnClickSubmit()
		{
			var param = Q("#goods_info").Inputs("[field]:not([not_update]):not([not_insert])");
			// Brand and item checks treat a missing field the same as an empty one.
			if (param.GetValue("brand_id", string.Empty).Equals(string.Empty) || param.GetValue("brand_name", string.Empty).Equals(string.Empty)){
				Alert("天猫品牌id和天猫品牌名称不能为空");
				return;
			}
			if (param.GetValue("item_id", string.Empty).Equals(string.Empty) || param.GetValue("item_name", string.Empty).Equals(string.Empty)) {
				Alert("天猫货品id和天猫货品名称不能为空");
				return;
			}
			// A shop_id of 0, as left by reset, is rejected.
			if (param.GetValue("shop_id", 0).ToInteger() == 0) {
				Alert("天猫店铺不能为无");
				return;
			}

			param["api_goodsspec_id"] = apiGoodsspecId;
			param["goods_id"] = args.goodsId;
			DB.Call("goods.Goods.uploadTmallGoods", param);
			EndDialog();
		}
		
		[Click("#btn_reset")]
		private void OnClickReset()
		{
			Q("[field=brand_id]").SetValue(string.Empty, true);
			Q("[field=brand_name]").SetValue(string.Empty, true);
			Q("[field=item_id]").SetValue(string.Empty, true);
			Q("[field=item_name]").SetValue(string.Empty, true);
			Q("[field=shop_id]").SetValue(0, true);
			Q("[field=channel]").SetValue(string.Empty, true);
			Q("[field=channel_publish_area]").SetValue(string.Empty, true);
			// Hides the blocks named 1 to 11 and 101 to 107, which are the names the channel and
			// area handlers show and hide by option value.
			for (int i = 1; i <= 11; i++) {
				Q($"[name={i}]").SetStyleAttr("display","none",true);
			}
			for (int i = 101; i <= 107; i++) {
				Q($"[name={i}]").SetStyleAttr("display","none",true);
			}
			Q("#channel_publish_area").SetStyleAttr("display","none",true);

		}
		
		[Click("#btn_select_tmall_goods")]
		private void OnClickSelectGoods()
		{
			// A count of 0 or less stops before the picker opens.
			var tmallApiGoodsCount = DB.Call("goods.Goods.queryTmallGoodsCount", args.goodsId).ToInteger();
			if(tmallApiGoodsCount <= 0){
				Alert("未检索到匹配的天猫平台货品！\n该商品可能未在天猫发布或未与天猫平台货品进行匹配");
				return;
			}
			var apiGoodsSelect = new TmallApiGoodsSelectParams{goodsId = args.goodsId};
			// Fields are copied back only when the picker returns IDOK, from the apiGoodsSelect
			// object that the picker filled.
			if (this.DoModal<TmallApiGoodsSelectWindow, TmallApiGoodsSelectParams>(null, apiGoodsSelect) == IDOK) {
				Q("[field='shop_id']").SetValue(apiGoodsSelect.shopId,true);
				Q("[field='item_name']").SetValue(apiGoodsSelect.itemName,true);
				Q("[field='item_id']").SetValue(apiGoodsSelect.itemId,true);
				apiGoodsspecId = apiGoodsSelect.apiGoodsspecId;
			}
		}

		[SelectChanged("[field='channel']")]
		private void OnChangedPublishWay(Element e, BehaviorArguments evt)
		{
			// The option's value names the block to toggle; for example, checking value 3 shows
			// [name=3] and unchecking hides it.
			var val = evt.Source.Attr("value");
			Console.WriteLine(e.GetHtml(true));
			var check = evt.Source.GetState(ElementState.STATE_CHECKED);
			Q($"[name={val}]").SetStyleAttr("display",check?"block":"none",true);
			// Value 11 also toggles the publish area and the under-shop text.
			if (val.Equals("11")) {
				Q("#channel_publish_area").SetStyleAttr("display",check?"block":"none",true);
				Q("#under_shop_text").SetStyleAttr("display",check?"block":"none",true);
			}
			else if (val.Equals("9")) { // 天猫独家，不可多选
				// While value 9 is checked, every option whose value is neither "天猫独家" nor "线下店铺"
				// is unchecked, disabled and has its block hidden; unchecking re-enables those
				// options but does not recheck them.
				Q("#channel").A("option").ForEach(element => {
			      if (!element.GetValue().Equals("天猫独家") && !element.GetValue().Equals("线下店铺"))
			      {
					if (check) {
						element.SetState(0, ElementState.STATE_CHECKED, true);
						element.SetState(ElementState.STATE_DISABLED, 0,true);
						var value = element.Attr("value");
						Q($"[name={value}]").SetStyleAttr("display","none",true);
					}
					else {
						element.SetState(0 , ElementState.STATE_DISABLED, true);
					}
			      }
		   		});
			}
		}
		
		[SelectChanged("[field='channel_publish_area']")]
		private void OnChangedShopSalesArea(Element e, BehaviorArguments evt)
        {
			// Area checkboxes work the same way: the value names the [name=...] block shown while
			// the box is checked.
			var val = evt.Source.Attr("value");
			var check = evt.Source.GetState(ElementState.STATE_CHECKED);
			Q($"[name={val}]").SetStyleAttr("display",check?"block":"none",true);
		}	
	}
}
