/*
 * Paged list of Tmall whole-channel new goods submission records, filtered by the [qp] inputs in
 * .flat_bar; the first search runs when the window loads.
 */
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
	/// <summary>
	/// 天猫全域新品提报记录
	/// </summary>
	[Window(View = "goods/goods_stock/tmall_whole_goods_query.html", Title = "天猫全域新品提报记录",
	        Width = 1200, Height = 800)]
	class TmallApiGoodsRecordQueryWindow : BaseWindow<object>
	{
		protected override void OnLoad()
		{
			OnClickSearch();
		}	
		
		[Click("#btn_search")]
		private void OnClickSearch()
		{
			var param = WindowExtension.ToQueryParam(this, ".flat_bar", "[qp]");
			this.Q("#record_list").DbPageBind("goods.Goods.queryTmaillGoodsRecord", param);
		}
	}
}
