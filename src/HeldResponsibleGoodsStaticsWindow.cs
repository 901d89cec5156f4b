/*
 * Shows held-responsibility goods statistics filtered by the search bar. On load, both dates of
 * the creation range are set to today, and a search runs at once.
 */
using Htmlayout;
using LorreZo.Service;
using System.Collections.Generic;

namespace LorreZo.Control
{
    /// <summary>
    /// 追责货品统计
    /// </summary>
    [Window(View = "oa/held_responsible/held_responsible_goods_statics.html",
        Title = "追责货品统计", Style = Style.WS_POPUP,
        Width = 1060, Height = 670)]
    class HeldResponsibleGoodsStaticsWindow : BaseWindow<object>
    {
        /// <summary>
        /// 加载窗口
        /// </summary>
        protected override void OnLoad()
        {
            // Today is taken from Session.Now as yyyy-MM-dd and set as both the shown value and
            // the defval of each end of the range.
            string nowStr = Session.Now.ToString("yyyy-MM-dd");
            Q("#create_from").SetValue(nowStr, true)
                .SetAttr("defval", nowStr, true)
                .SetAttr("defval", nowStr, true);
            Q("#create_to").SetValue(nowStr, true)
                .SetAttr("defval", nowStr, true)
                .SetAttr("defval", nowStr, true);
            OnClickSearch();
        }

        /// <summary>
        /// 点击搜索按钮
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar", qpselector: "[qp]");
            // Unlike the amount statistics window, results here are bound with paging through
            // DbPageBind.
            Q("#goods_list").DbPageBind("oa.HeldResponsible.goodsStatics", queryParams);
        }
    }
}
