/*
 * Shows held-responsibility amount statistics filtered by the search bar. On load, both dates of
 * the creation range are set to today, and a search runs at once.
 */
using Htmlayout;
using LorreZo.Service;
using System.Collections.Generic;

namespace LorreZo.Control
{
    /// <summary>
    /// 追责金额统计
    /// </summary>
    [Window(View = "oa/held_responsible/held_responsible_amount_statics.html",
        Title = "追责金额统计", Style = Style.WS_POPUP,
        Width = 1060, Height = 670)]
    class HeldResponsibleAmountStaticsWindow : BaseWindow<object>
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
            // Parameters are gathered from the [qp] elements inside .flat_bar and bound to the
            // list in a single call.
            Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar", qpselector: "[qp]");
            Q("#responsible_list").DbBind("oa.HeldResponsible.amountStatics", queryParams);
        }
    }
}
