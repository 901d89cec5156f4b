/*
 * Paged list of records where a merchant code could not be parsed during import; it is filtered by
 * the .flat_bar inputs and first filled when the window opens.
 */
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
	/// <summary>
	/// 导入解析商家编码失败记录
	/// </summary>
	[Window(View = "goods/goods_stock/fail_parse_spec_no.html", Title = "导入解析商家编码失败记录", Width = 1024, Height = 600)]
	class failParseSpecNoWindow : BaseWindow<object>
	{
		/// <summary>
		/// Filled from #fail_list through the Bind attribute and used as the target of every
		/// search.
		/// </summary>
		[Bind("#fail_list")]
		private Element failList;
		
		protected override void OnLoad()
		{
			OnClickSearch();
		}

		[Click("#btn_search")]
		private void OnClickSearch()
		{
			var param = Q(".flat_bar").ToQueryParam();
			
			failList.DbPageBind("goods.Goods.queryFailParseSpecNoLog", param);
		}
	}
}
