/*
 * Lists after-sale supplement records with their order details and starts manual creation of a
 * reissue order from a selected record. On load the two list elements are paired with their
 * queries and the list is filled from the filter bar. The list can also be searched by a set of
 * numbers imported from an Excel column. Clicking a row loads its orders, and the supplement
 * button checks the record's status and any earlier reissue before opening TradeManualWindow.
 */
using System;
using Htmlayout;
using LorreZo.Model;
using System.Collections.Generic;
using System.Data;
using CommonUtil;

namespace LorreZo.Control
{
    [WindowAttribute(
        View = "aftersales/refund/aftersale_supplement.html",
        Title = "补寄",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_DLGFRAME | Style.WS_POPUP,
        Width = 900,
        Height = 600
    )]
    class AftersalesSupplementWindow : BaseWindow<Object>
    {
        protected override void OnLoad()
        {
            // Pairs each list selector with the query name that the same list is later bound with
            // by DbPageBind or DbBind.
            this.BindAttach(new Dictionary<string, string>{
                {"#aftersale_supplement_list", "aftersales.refund.Refund.queryAftersaleSupplement"},
                {"#aftersale_supplement_order_list", "aftersales.refund.Refund.queryAftersaleSupplementOrder"},
            });
            // Runs the normal search once so the list is filled as soon as the window opens.
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var data = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#aftersale_supplement_list").DbPageBind("aftersales.refund.Refund.queryAftersaleSupplement", data, null);
        }

        [MouseClick("#btn_search_by_atfersale_no")]
        void OnClickSearchByAftersaleNo(Element e)
        {
            // The import dialog is limited to 3000 rows and 39 characters per value.
            int maxRowCount = 3000;
            var args = new ExcelColumnImportParams()
            {
                Title = "导入原始单号",
                ColumnName = "原始单号",
                MaxCharCount = 39,
                MaxRowCount = maxRowCount
            };
            // The filter bar is ignored here: an empty parameter set is passed, and the imported
            // column values go in as the third argument, where the normal search passes null.
            Dictionary<string, object> data = new Dictionary<string, object>();
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, args) == IDOK)
            {
                Q("#aftersale_supplement_list").DbPageBind("aftersales.refund.Refund.queryAftersaleSupplement", data, args.ColumnData);
            }
        }

        [ClickTR("#aftersale_supplement_list>tr:not(.header)")]
        void OnClickRefundList()
        {
            Element tr_current = Q("#aftersale_supplement_list").SelectedRow();
            // Order details are bound by the rec id of the selected record row.
            Q("#aftersale_supplement_order_list").DbBind("aftersales.refund.Refund.queryAftersaleSupplementOrder", tr_current.RecId());

        }

        [Click("#btn_aftersales_supplement")]
        void OnClickDySupplement()
        {
            Element tr_current = Q("#aftersale_supplement_list").SelectedRow();

            if (tr_current == null)
            {
                Alert("请选择订单");
                return;
            }

            // Missing fields fall back to an empty tid and platform id 0.
            string tid = tr_current.GetData("tid", string.Empty);
            int platformId = tr_current.GetData("platform_id", 0);
            string aftersaleNo = tr_current.Field("aftersale_no").StringValue;

            // The server decides whether the record may be used; a false result stops here with a
            // message.
            bool flag = (bool)DB.Call("aftersales.refund.Refund.checkAftersaleStatus", tr_current.RecId());
            if (!flag)
            {
                Alert("仅支持待商家发货的补寄单使用该功能");
                return;
            }
            TradeManualParams args = new TradeManualParams()
            {
                Tid = tid,
                Type = 6,
                PlatformId = platformId,
                AftersaleNo = aftersaleNo,
                supplement = true,
            };

            // The earlier-reissue check needs an after-sale number; without one the trade window
            // opens with no confirmation.
            if (aftersaleNo != null && aftersaleNo != string.Empty)
            {
                bool bHas = (bool)DB.Call("sales.TradeManual.hasReissue", aftersaleNo, tr_current.GetData("platform_id", 0));
                if (bHas)
                {
                    if (!Confirm("订单已经创建过补发订单了，确认继续创建？"))
                    {
                        return;
                    }
                }
            }
            DoModal<TradeManualWindow, TradeManualParams>(null, args);
        }
    }
}
