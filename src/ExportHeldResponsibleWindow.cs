/*
 * Shows a paged detail list for an integer order type passed in as args, loading it on open and
 * again on each search click. An args of 0 uses the plain detail query and hides the logistics
 * number field, while any other value, such as 1 from the management window, uses the sales detail
 * query.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Control;
namespace LorreZo.Control
{
    /// <summary>
    /// 追责管理明细界面
    /// </summary>
    [WindowAttribute(
        View = "oa/held_responsible/held_responsible_detail.html",
        Title = "追责管理明细",
        Width = 1124,
        Height = 600,
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME
    )]

    class ExportHeldResponsibleWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            if (args == 0)
            {
                Q("#logistics_no").SetStyleAttr("display", "none");
                this.Q("#held_responsible_detail_list").DbPageBind("oa.HeldResponsible.detailQuery", queryParam);
            } else {
                this.Q("#held_responsible_detail_list").DbPageBind("oa.HeldResponsible.detailQuerySales", queryParam);
            }
        }
    }
}
