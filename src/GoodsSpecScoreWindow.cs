/*
 * Edits score values for one or more goods specs given by the int list in args. The form is
 * pre-filled only when exactly one spec is given, and on save the same scores go to every spec in
 * one database call.
 */
using Htmlayout;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using static CommonUtil.ExtensionMethods;

namespace LorreZo.Control
{
    [Window(View = @"goods/goods_detail/goods_spec_score.html", Style = Style.WS_POPUP, Title = "积分设置", Width = 640, Height = 300)]
    class GoodsSpecScoreWindow : BaseWindow<List<int>>
    {

        protected override void OnLoad()
        {
            if (args.Count == 1)
            {
                Q("#score_info").DbBind("goods.Goods.getSpecScore", args[0]);
            }
        }

        [Click("#btn_save")]
        void OnSave()
        {
            Dictionary<string, decimal> scores = new Dictionary<string, decimal>();
            //table: field->value
            this.ForEach((field) => { string s = field.StringValue; if (s == string.Empty) return; string k = field.Attr("field");scores[k] = s.ToDecimal();  }, "[field]");
            //生成列表hash
            List<Dictionary<string, decimal>> param = args.Select(specId => new Dictionary<string, decimal>(scores) { ["spec_id"] = specId }).ToList();
            // Each spec id gets its own copy of the scores with spec_id added. Blank fields are
            // absent from it rather than sent as zero.
            DB.Call("goods.Goods.setScore",param);
            EndDialog(1);
        }
    }
}
