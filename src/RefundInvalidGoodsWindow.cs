/*
 * Shows goods flagged as invalid and, for the clicked goods row, the raw exchange records that
 * reference them. The list is searched from the filter bar, and selected rows can be passed to a
 * spec matching dialog. A separate button starts a server-side deliver task.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using System.Collections.Generic;
using System.Collections;

namespace LorreZo.Control
{

    /// <summary>
    /// 退换单订单列表
    /// </summary>
    [WindowAttribute(
        View = "aftersales/refund/refund_invalidgoods.html",
        Title = "无效货品",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_DLGFRAME | Style.WS_POPUP,
        Width = 900,
        Height = 600
    )]
    class RefundInvalidGoodsWindow : BaseWindow<object>
    {

        private ErrorListWindow errorWin;
        private bool isFirstHover = true;

        protected override void OnLoad()
        {
            OnClickSearch();


            // Attaches the exchange list to the same query that row clicks later page-bind it
            // with.
            Q("#exchange_list").Xcall("attach", new object[]{
                     "aftersales.refund.Refund.getRawExchangeByInvalidGoods"
            });

        }


        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> data = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#invalidgoods_list").DbPageBind("aftersales.refund.Refund.queryInvalidGoods", data);
        }

        [Click("#btn_match_spec")]
        [MouseClick("#btn_match_spec")]
        void OnMatchSpec()
        {
            List<string> goodsIdList = new List<string>();
            // i ends equal to the number of selected rows, which is also goodsIdList.Count.
            int i = 0;
            Q("#invalidgoods_list").SelectedRows().ForEach((Element o) =>
            {
                i++;
                // A row without goods_id still adds an empty string, keeping the count and the
                // list in step.
                goodsIdList.Add(o.GetData("goods_id", string.Empty));
            });

            ApiGoodsspecParams param = new ApiGoodsspecParams();
            param.goodsIdList = goodsIdList;
            param.num = i;
            if (DoModal<ApiGoodsWindow, ApiGoodsspecParams>(null, param) == IDOK)
            {

            }
        }

        [Click("#btn_submit")]
        void OnSumbit()
        {
            // No selection or filter is passed; the alert only reports that the task was
            // submitted, not that it finished.
            DB.Call("aftersales.refund.Refund.deliverAll");
            Alert("递交任务已提交,请稍后查看");
        }


        [ClickTR("#invalidgoods_list>tr:not(.header)")]
        void OnClickTadeList(Element tr)
        {
            string spec_id = tr.GetData("spec_id", string.Empty);
            string goods_id = tr.GetData("goods_id", string.Empty);
            IDictionary<string, object> data = new Dictionary<string, object>();
            data.Add("spec_id", spec_id);
            data.Add("goods_id", goods_id);
            // Rows are matched by both spec_id and goods_id of the clicked row, either of which
            // may be empty.
            Q("#exchange_list").DbPageBind("aftersales.refund.Refund.getRawExchangeByInvalidGoods", data);
        }


        protected override void OnUnload()
        {
            // Closes the error list window if one is held when this window unloads.
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }
    }
}
