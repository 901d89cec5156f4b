/*
 * Lets the user pick a blind-box goods spec, loads the shops and platform goods matched to it from
 * the server, and lets the user edit that platform goods list before recomputing the blind-box
 * goods of the trades passed in args. The chosen spec id and shop id list are kept in hidden page
 * fields (#blind_spec_id, #blind_shop_id_list). The save, re-match and platform-goods picker
 * handlers read those fields back, so a spec must be picked first. Saving sends the trade ids, the
 * spec id and the rec_id of each listed platform goods row to a batch server call, and hands any
 * returned errors back through args.
 */
namespace LorreZo.Control
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using CommonUtil;
	using Htmlayout;
	using LorreZo.Model;

	/// <summary>
	/// 替换盲盒货品、平台货品 窗口
	/// </summary>
	[Window(View = "sales/trade_check/trade_recompute_blind_box_goods.html",
		Title = "重算盲盒货品", Style = Style.WS_POPUP, Width = 950, Height = 548)]
	class TradeReplaceBlindBoxGoodsWindow : BaseWindow<TradeReplacBlindBoxGoodsParams>
	{
		/// <summary>
		/// Nothing is set up on load, so every field is filled only by the handlers below.
		/// </summary>
		protected override void OnLoad()
		{
		}

		#region 盲盒货品部分

		[Click("#add_blind_box_goods")]
		void OnClickAddBlindBoxGoods()
		{
			GoodsSpecSelectParams selParam = new GoodsSpecSelectParams();
			if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, selParam) == IDOK)
			{
				int specId = selParam.SpecInfo.SpecId;
				string strBlindBox = "【货品名称：" + selParam.SpecInfo.GoodsName + "】" +
								"【规格名称：" + selParam.SpecInfo.SpecName + "】" +
								"【商家编码：" + selParam.SpecInfo.SpecNO + "】";
				var blindBoxObj = (IDictionary<string, object>)LorreZo.Model.DB.Call("sales.TradeEdit.getBlindBoxInfo", specId);//查询选中的盲盒货品店铺 和匹配的平台货品 
				var shopIds = blindBoxObj["shop_list"];
				var shopNames = blindBoxObj["shop_name"];
				var apiGoodsList = (IList<object>)blindBoxObj["api_goods_info"];
				Q("#blind_spec_id").SetValue(specId);
				Q("#blind_spec_no").SetValue(strBlindBox);
				Q("#blind_shop_id_list").SetValue(shopIds);
				Q("#blind_shop_name").SetValue(shopNames);
				// The list is cleared before rebinding, so picking another spec replaces the
				// platform goods rows rather than adding to them.
				Q("#api_goods_list").ListViewClear();
				foreach (var api_goods in apiGoodsList)
				{
					var apiBean = (OrderedDictionary<string, object>)api_goods;
					Q("#api_goods_template > tr").Clone().AppendTo(Q("#api_goods_list")).Bind(apiBean, "rec_id", "goods.ApiGoods.getAdapter");
				}
			}
		}

		[Click("#btn_save")]//点击保存匹配按钮
		void OnClickBtnSave()
		{
			List<int> tradeIds = args.TradeIds;
			if (tradeIds == null || tradeIds.Count == 0)
			{
				Alert("未选择重算盲盒策略的订单");
				return;
			}
			string blind_spec_id = Q("#blind_spec_id").GetValue().ToString();
			// An empty hidden spec id means no spec has been picked yet in this dialog.
			if (blind_spec_id.Equals(string.Empty))
			{
				Alert("请先选择盲盒货品");
				return;
			}
			List<int> recIds = new List<int>();
			// Each non-header row's rec_id is collected; these ids are the platform goods sent to
			// the batch recompute.
			ForEach((Element element) => { recIds.Add(element.RecId()); }, "#api_goods_list>tr:not(.header)");
			if (recIds.Count == 0)
			{
				Alert("请先选择盲盒货品匹配的平台货品");
				return;
			}
			if (!Confirm("使用【重算盲盒货品】操作后，将会删除包含此盲盒货品匹配平台货品对应原始子单的货品和订单中的赠品，并重新计算盲盒策略，确定操作吗?"))
				return;//是否进行重算
			IList errorList = null;
			using (DB.Protect(true, 3 * Model.Constants.MILLIS_PER_MINUTE))
			{
				errorList = (IList)DB.Call("sales.TradeEdit.batchBlindBoxReplaceGoods",//批量重算盲盒货品
						args.TradeIds, blind_spec_id.ToInteger(), recIds);
			}
			// The error list returned by the batch call is handed back to the caller through args
			// before the dialog closes with OK.
			args.Errorlist = errorList;
			EndDialog(IDOK);
		}

		#endregion


		#region 平台货品部分

		[Click("#btn_choice_api_goods")]
		void OnClickBtnChoiceApiGoods()
		{
			// The picker gets the shop id list that was stored as a string when the spec was
			// chosen; the rows it returns are appended to the existing list.
			ApiGoodsSelectParams apiGoodsParam = new ApiGoodsSelectParams { Multiple = true, shopIds = Q("#blind_shop_id_list").GetValue().ToString() };
			if (this.DoModal<ApiGoodsSelectWindow, ApiGoodsSelectParams>(null, apiGoodsParam) == IDOK)
			{
				var goodsInfos = apiGoodsParam.GoodsInfos;
				foreach (var item in goodsInfos)
				{
					var api_goods = item;
					var recid = api_goods["rec_id"];
					Q("#api_goods_template > tr").Clone().AppendTo(Q("#api_goods_list")).Bind(api_goods, "rec_id", "goods.ApiGoods.getAdapter");
				}
			}
		}

		[Click("#btn_auto_relation_api_goods")]//根据规则匹配平台货品
		void OnClickBtnRelationApiGoods()
		{
			// The list is cleared before the spec check, so clicking without a spec still empties
			// it.
			Q("#api_goods_list").ListViewClear();
			string blind_spec_id = Q("#blind_spec_id").GetValue().ToString();
			if (blind_spec_id.Equals(string.Empty))
			{
				Alert("请先选择盲盒货品");
				return;
			}
			var blindBoxObj = (IDictionary<string, object>)LorreZo.Model.DB.Call("sales.TradeEdit.getBlindBoxInfo", blind_spec_id);//查询选中的盲盒货品匹配的平台货码
			var apiGoodsList = (IList<object>)blindBoxObj["api_goods_info"];
			foreach (var api_goods in apiGoodsList)
			{
				Q("#api_goods_template > tr").Clone().AppendTo(Q("#api_goods_list")).Bind((OrderedDictionary<string, object>)api_goods, "rec_id", "goods.ApiGoods.getAdapter");
			}
		}

		[Click("#btn_delete")]//删除平台货品单行
		[DblClickTR("#api_goods_list")]//双击删除单行
		void OnClickDelete()
		{
			Element element = Q("#api_goods_list > tr:checked");
			if (element == null)
			{
				Alert("请选择要删除的记录");
				return;
			}
			// The null check only proves that at least one row is checked; every checked row is
			// then destroyed.
			Q("#api_goods_list").A(":root > tr:checked").ForEach(e => { e.Destroy(); });
		}

		#endregion
	}
}
