/*
 * Takes back part of a split. #goods_list is bound with the int argument. On save, every
 * non-header row with a positive split_num contributes its rec_id and split quantity to
 * splitRevertPart, and the dialog then closes with result 1.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

using static LorreZo.Control.ControlUtils;

namespace LorreZo.Control
{
    [Window(View = "sales/trade_query/trade_split_revert.html",
    Style = Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU,
    Width = 800, Height = 500, Title = "拆分撤回")]
    class TradeSplitRevertWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            Q("#goods_list").DbBind("sales.TradeQuery.queryOrdersSplitAdapter", args);
        }

        [Click("#btn_save")]
        void OnSave() {
            var splitGoods = new List<Dictionary<String, Object>>();
            bool isOver = false;
            Q("#goods_list").ForEach(
                (Element element) =>
                {
                    var recId = element.RecId();
                    var num = element.Field("num").IntegerValue;
                    var splitNum = element.Field("split_num").IntegerValue;
                    // Any row whose split_num exceeds num sets isOver, which blocks the whole save
                    // even when the other rows are valid. For example, num 5 with split_num 6
                    // stops the save.
                    if (num < splitNum)
                    {
                        isOver = true;
                    }
                    // Rows with split_num 0 or less are left out, so a form with all zeros stops
                    // at the empty check.
                    if (splitNum > 0)
                    {
                        splitGoods.Add(new Dictionary<string, Object> {
                                               { "rec_id",  recId },
                                               { "num",  splitNum }
                                       });
                    }
                },
                "tr:not(.header)");

            // The over-quantity check runs before the empty check, so an oversized row is reported
            // even if no other row has a quantity.
            if (isOver) {
                Alert("拆分超量");
                return;
            }

            if (splitGoods.Count == 0)
            {
                Alert("请填写拆分数量");
                return;
            }

            DB.Call("sales.TradeEdit.splitRevertPart",args, splitGoods);
            EndDialog(1);
        }
    }
}
