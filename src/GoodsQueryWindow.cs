/*
 * Shows one goods spec's details and picture, found either by a typed merchant code or by a
 * scanned barcode. Both paths bind the found row to #goods_info and then fill #pic in the same
 * way.
 */
namespace LorreZo.Control
{
	using Htmlayout;
	using System.Collections.Generic;
	using LorreZo.Model;
	using LorreZo.Service;

	[Window(View = "goods/goods_query/goods_query.html", Title = "商品查询", Width = 930, Height = 700)]
	class GoodsQueryWindow : BaseWindow<object>
	{
		protected override void OnLoad()
		{

		}

		[Click("#btn_search")]
		void OnClickSearch()
		{
			string specNo = Q("[qp=spec_no]").StringValue;

			Element goodsInfo = Q("#goods_info");
			var row = DB.Call("goods.GoodsSpec.queryBySpecNo", specNo) as IDictionary<string, object>;
			// A null or non-dictionary result means no spec matched. After the alert the code box
			// is refocused so the user can type again.
			if (row == null)
			{
				Alert("没找到商家编码对应的货品", false, "星云ERP旗舰版");
				Q("[qp=spec_no]").SetState(ElementState.STATE_FOCUS, 0, true);
				return;
			}
			goodsInfo.Bind(row);
			var imgelement = Q("#pic");
			var url = row["img_url"].ToString();
			// An empty img_url is written straight into src; any other value is handed to
			// ImageService.
			if(string.IsNullOrEmpty(url))
			    imgelement.SetAttr("src", url, true);
			else
                ImageService.SetElement(imgelement, url);
		}

		[Click("#btn_barcode")]
		private void OnClickBarcode()
		{
			var barcode = Q("#edt_barcode").StringValue.Trim();
			if (barcode == string.Empty)
				return;

			var gbi = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode);

			if (gbi == null)
			{
				Alert("没找到该条码对应的货品", false, "星云ERP旗舰版");
				Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
				return;
			}

			// Suites are rejected here, so only single specs reach the queryBySpecId lookup that
			// follows.
			if (gbi.IsSuite)
			{
				Alert("暂不支持组合装", false, "星云ERP旗舰版");
				Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
				return;
			}

			var spec = DB.Call("goods.GoodsSpec.queryBySpecId", gbi.TargetId) as IDictionary<string, object>;

            Q("#goods_info").Bind(spec);
            var imgelement = Q("#pic");
            var url = spec["img_url"].ToString(); 
            if(string.IsNullOrEmpty(url))
			    imgelement.SetAttr("src", url, true);
            else
               ImageService.SetElement(imgelement, url);
            // Both inputs are emptied after a barcode hit, ready for the next scan.
            Q("#edt_barcode").SetValue(string.Empty);
			Q("[qp=spec_no]").SetValue(string.Empty);
		}
	}
}
