/*
 * Second step of the tuning-settings wizard. It shows how many goods and how many positions fall
 * into heat classes a, b and c for the warehouse, and it can compute a goods-to-positions layout
 * for the warehouse and zone. The position counts are display-only and are re-queried after the
 * hot-position editor closes. Back and Next store 2 or 1 in args.buttonType and close; OnUnload
 * reads that value to open the goods step or the swap step, and any other value opens nothing.
 */
using Htmlayout;
using System.Collections.Generic;
using System;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    ///     调优设置窗口
    /// </summary>
    [Window(Title = "调优设置", View = "stock/position_optimize/position_optimize_setting_layout.html", Width = 750, Height = 680, Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_DLGFRAME | Style.WS_SYSMENU)]
    class PositionOptimizeSettingLayoutWindow : BaseWindow<PositionOptimizeSettingParams>
    {
        /// <summary>
        /// Keys of the three position-count inputs, which OnLoad disables and shades grey so they
        /// can only be filled by countHotPositionsABCNum.
        /// </summary>
        private string[] keys = { "a_hot_positions_num", "b_hot_positions_num", "c_hot_positions_num" };

        protected override void OnLoad()
        {
            foreach (var key in keys)
            {
                var input = Q($"[key={key}]");
                input.SetState(ElementState.STATE_DISABLED).SetStyleAttr("background", "#EEEEEE");
            }

            // Both counts are loaded on a 2 ms timer, so they run after OnLoad has returned.
            Window.SetTimeout(new Action(() => {
                countABCNum();
            }), 2, false);
        }

        private void countABCNum() {
            countGoodsABCNum();
            countHotPositionsABCNum();
        }

        /// <summary>
        ///   货品热度ABC计算
        /// </summary>
        private void countGoodsABCNum() {
            // The result is cast to a dictionary, and a missing count shows as 0. A null result
            // leaves the three fields unchanged.
            Object data = DB.Call("wms.PositionOptimize.goodsABCNumQuery", new object[] { args.warehouseId });
            if (data != null) {
                var dckvp = (IDictionary<string, object>)data;
                Q("#a_hot_goods_num").SetValue(dckvp.GetValue("a_hot_goods_num", 0), true);
                Q("#b_hot_goods_num").SetValue(dckvp.GetValue("b_hot_goods_num", 0), true);
                Q("#c_hot_goods_num").SetValue(dckvp.GetValue("c_hot_goods_num", 0), true);
            }
        }

        protected override void OnUnload() {
            // The forwarded parameters reset buttonType to 100, so the next window chains onward
            // only when one of its own buttons sets a step value.
            PositionOptimizeSettingParams enterParams = new PositionOptimizeSettingParams();
            enterParams.buttonType = 100;
            enterParams.parent = args.parent;
            enterParams.warehouseId = args.warehouseId;
            enterParams.zoneId = args.zoneId;
            switch (args.buttonType)
            {
                //下一步
                case 1:
                    {
                        DoModal<PositionOptimizeSettingSwapWindow, PositionOptimizeSettingParams>(args.parent, null, enterParams);
                        break;
                    }
                //上一步
                case 2:
                    {
                        DoModal<PositionOptimizeSettingGoodsWindow, PositionOptimizeSettingParams>(args.parent, null, enterParams);
                        break;
                    }
            }
        }

        /// <summary>
        /// 设置ABC货位熟强
        /// </summary>
        [Click("#set_position_hot")]
        private void OnClickSetPositionHot() {
            // The editor is opened with empty parameters. Once DoModal returns after the editor
            // closes, the position counts are re-queried so they reflect what it saved.
            DoModal<PositionsHotSettingWindow, PositionOptimizeSettingParams>(null, new PositionOptimizeSettingParams());
            countHotPositionsABCNum();
        }

        private void countHotPositionsABCNum() {
            Object data = DB.Call("setting.WarehousePosition.positionHotNumQuery", new object[] { args.warehouseId});
            if (data != null) {
                var dckvp = (IDictionary<string, object>)data;
                Q("[key='a_hot_positions_num']").SetValue(dckvp.GetValue("a_hot_positions_num", 0), true);
                Q("[key='b_hot_positions_num']").SetValue(dckvp.GetValue("b_hot_positions_num", 0), true);
                Q("[key='c_hot_positions_num']").SetValue(dckvp.GetValue("c_hot_positions_num", 0), true);
            }

        }
        
        /// <summary>
        /// 点击计算布局
        /// </summary>
        [Click("#calculate_layout")]
        private void OnClickCalculateLayout()
        {
            Element calculateLayoutList = Q("#goods_positions_layout_list");
            // Rows are bound from calculateLayout using the warehouse and zone; in every data row
            // the position_nos cell is made bold, centred and shaded.
            calculateLayoutList.DbBind("wms.PositionOptimize.calculateLayout", new object[] { args.warehouseId, args.zoneId });

            //给表格增加样式
            calculateLayoutList.ForEach(tr =>
            {
                tr.ForEach(td =>
                {
                    td.SetStyleAttr("font-weight", "bold").SetStyleAttr("background", "#E1F0FE").SetStyleAttr("text-align", "center");
                }, "[field='position_nos']");
                // Each row's rec_id attribute holds its position class label. Rows labelled "热销位"
                // get their b_num and c_num cells shaded blue; rows labelled "平销位" or "滞销位" get
                // their a_num cell shaded yellow.
                string hot = tr.Attr("rec_id");
                if ("热销位".Equals(hot))
                {
                    tr.ForEach(td =>
                    {
                        td.SetStyleAttr("background", "#caedfc");
                    }, "[field='b_num'],[field='c_num']");
                }
                else if ("平销位".Equals(hot) || "滞销位".Equals(hot))
                {
                    tr.ForEach(td =>
                    {
                        td.SetStyleAttr("background", "#ffffc9");
                    }, "[field='a_num']");
                }

            }, "tr:not([deleted]):not(.header)");
        }

        /// <summary>
        /// 点击上一步
        /// </summary>
        [Click("#positions_setting_back")]
        private void OnClickPositionsSettingBack()
        {
            // 2 makes OnUnload reopen the goods step.
            args.buttonType = 2;
            EndDialog(1);
        }

        /// <summary>
        /// 点击下一步
        /// </summary>
        [Click("#positions_setting_next")]
        private void OnClickpPsitionsSettingNext()
        {
            // 1 makes OnUnload open the swap step.
            args.buttonType = 1;
            EndDialog(1);
        }

    }
}
