/*
 * Dialog that sets the goods label on a set of specs or suites. matchType picks the target: 2
 * sends the ids to the suite update, and any other value sends them to the goods update, with 1
 * marking them as spec ids. The current label is preloaded only when exactly one id is given and
 * matchType is 1 or 2.
 */
using Htmlayout;
using CommonUtil;
using LorreZo.Control;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
	/// <summary>
	/// Input for GoodsLabelSelectWindow: matchType chooses spec, suite or goods handling, and ids
	/// are the records to update.
	/// </summary>
	class GoodsLabelSelectParams
	{
		public int matchType;
		public List<int> ids;
	}
	[Window(View = "goods/goods_detail/select_goods_label.html", Title = "货品标签选择", Width = 360, Height = 200)]
	class GoodsLabelSelectWindow : BaseWindow<GoodsLabelSelectParams>
	{
		protected override void OnLoad()
		{
			if (args.matchType > 0)
			{
				if (args.matchType == 1 && args.ids.Count == 1)
				{
					var spec = DB.Call("goods.GoodsSpec.get", args.ids[0]) as IDictionary<string, object>;
					var goodsLabel = spec["goods_label"].ToLong();

					Q("#goods_label").SetValue(goodsLabel, true);
				}
				else if (args.matchType == 2 && args.ids.Count == 1)
				{
					// The title notes that suite detail rows are not covered.
					SetTitle("货品标签选择(组合装明细不支持)");

					var suite = DB.Row("goods.Suite.get", args.ids[0]);
					var goodsLabel = suite["goods_label"].ToLong();

					Q("#goods_label").SetValue(goodsLabel, true);
				}
			}
		}

		[Click("#btn_save")]
		private void OnClickSave()
		{
			var goodsLabel = Q("#goods_label").Value;
		    // update_mode is sent as a number with the label to both update calls.
		    var updateMode = Q("#update_mode").Value.ToLong();
		    
			if (args.matchType == 2)
			{
                DB.Call("goods.Suite.updateGoodsLabel", args.ids, goodsLabel, updateMode);
			}
			else
			{
				// The bool tells the goods update whether ids are spec ids, which is true only for
				// matchType 1.
				DB.Call("goods.Goods.updateGoodsLabel", args.ids, args.matchType == 1, goodsLabel, updateMode);
			}

			Alert("保存成功");
			EndDialog();
		}
	}
}
