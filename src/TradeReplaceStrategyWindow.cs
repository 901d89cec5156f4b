/*
 * Dialog for choosing a saved goods-exchange strategy and handing its goods back to the caller.
 * Selecting a strategy loads its original goods (type 1) and its replacement goods (type 2) into
 * two tables. The add button copies every data row of both tables, plus the checked option's
 * sub_type, into args and closes with result 1. Clicking the icon on an option deletes that
 * strategy on the server and clears both tables.
 */
using System.Collections.Generic;
using Htmlayout;
using System.Windows.Forms;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Htmlayout.Window(View = "sales/trade_check/trade_replace_strategy.html", Title = "引用订单换货策略", Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_MINIMIZEBOX, Width = 1024, Height = 600)]
    class TradeReplaceStrategyWindow : BaseWindow<TradeRepalceStrategyParams>
    {   

        [Htmlayout.SelectChanged("#sel_strategy")]
        void OnChangeStrategy(Element e)
        {
            // The same service serves both tables; the second argument selects the side, with 1
            // for original and 2 for replacement.
            Q("#old_goods_list").DbBind("sales.TradeEdit.getTradeReplaceStrategy", new object[] { e.IntegerValue, 1 }); // 原货品
            Q("#new_goods_list").DbBind("sales.TradeEdit.getTradeReplaceStrategy", new object[] { e.IntegerValue, 2 }); // 更换货品
        }

        [Htmlayout.Click("#btn_add_strategy")]
        void OnBtnAddStrategy( )
        {
            // The rule type is read from the selected option of the selector, 0 with none.
            Element selected = Q("#sel_strategy optgroup > option:checked");
            int strategyType = selected == null ? 0 : selected.GetData("sub_type", 0);


            List<GoodsBriefInfo> fromGoodsList = new List<GoodsBriefInfo>();
            // Each data row becomes a GoodsBriefInfo. spec_id becomes the target, a nonzero
            // is_suite marks a suite, and the num field is read as an integer.
            ForEach(delegate(Element e)
            {
                fromGoodsList.Add(new GoodsBriefInfo
                {
                    TargetId = e.GetData("spec_id", 0),
                    IsSuite = e.GetData("is_suite", 0).ToBool(),
                    TargetNum = e.Field("num").IntegerValue
                });

            }, "#old_goods_list>tr:not(.header)");

            List<GoodsBriefInfo> toGoodsList = new List<GoodsBriefInfo>();
            ForEach(delegate(Element e)
            {
                toGoodsList.Add(new GoodsBriefInfo
                {
                    TargetId = e.GetData("spec_id", 0),
                    IsSuite = e.GetData("is_suite", 0).ToBool(),
                    TargetNum = e.Field("num").IntegerValue
                });

            }, "#new_goods_list>tr:not(.header)");

            // Results are handed back through args; the caller reads them after the dialog returns
            // 1.
            args.strategyType = strategyType;
            args.fromGoodsList = fromGoodsList;
            args.toGoodsList = toGoodsList;

            EndDialog(1);
        }

        [Htmlayout.MouseEvent("#sel_strategy optgroup option", (uint)MouseEvents.CLICK)]
        void OnDelStrategy(Element e, MouseArguments evt)
        {
            // 只响应鼠标点在图标上的单击事件
            if ( !evt.IsOnIcon)
                return;
            
            Element item = Q("#sel_strategy optgroup > option:checked");
            // An option whose value is 0 or missing is treated as no strategy and is not deleted.
            int id = item.AttrInt("value", 0);
            object name = item.GetValue();
            if (id == 0) return;

            if (!Confirm("确认删除 " + name + " ?")) return;

            DB.Call("sales.TradeEdit.delSalesCustomStrategy", id);
            // The option is removed locally only after the server delete call returns. Both tables
            // are then emptied, since they showed the deleted strategy.
            item.Destroy();
            Q("#old_goods_list").ListViewClear();
            Q("#new_goods_list").ListViewClear();
            Alert("删除成功!");
        }

    }
}
