/*
 * Plain data holder with public fields and no logic. Only shopIds has an initializer, an empty
 * string, so it is not null unless assigned. The id lists, GoodsInfo, GoodsInfos and RecIds start
 * as null, and the bools and ApiGoodsId start at false or 0.
 */
using System.Collections.Generic;



using fastJSON;
using CommonUtil;
using LorreZo.Model;

using Htmlayout;

namespace LorreZo.Control
{
    // Goods.ApiGoodsSelect
    public class ApiGoodsSelectParams
    {
        public bool Multiple;                                                                 // 多选
        public bool AllowEmpty;                                                               // 是否允许选择0条
        public int ApiGoodsId;                                                                // 当前选中的淘宝商品Id,用于初始化
        public List<int> ApiGoodsIds;                                                         // 输出选择的淘宝商品
        public ApiGoodsBriefInfo GoodsInfo;                                                   // 输出选择的淘宝商品
        public List<Dictionary<string, object>> GoodsInfos;                                   // 输出选择的淘宝商品
        public List<int> RecIds;                                                              // 输出选择的淘宝列表中的RecId
        public bool IsFlowChart;                                                              // 是物流价，这个是否有用户使用超过100条规则的
        public string shopIds = string.Empty;//根据该值过滤出该店铺id的商品
    }
}
