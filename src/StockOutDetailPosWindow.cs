/*
 * Lists actual stock-out details. OnLoad presets a consign range from seven days back to today,
 * loads spec custom headers and runs the first search, and each search binds
 * #stock_out_collect_list with the .flat_bar filters. Two select handlers keep the order type and
 * the other-reason select consistent around order type 21 and the -100 sentinel.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using LorreZo.Service;

namespace LorreZo.Control {
    /// <summary>
    /// 实际出库明细
    /// </summary>
    [Window(Title = "实际出库明细", View = "stock/stock_out/stock_out_detail_pos.html", Style = Style.WS_OVERLAPPED, Width = 960, Height = 640)]
    public class StockOutDetailPosWindow : BaseWindow<Object> {
        /// <summary>规格自定义属性</summary>
        private Dictionary<string, string> specCustHeaders;
        /// <summary>
        /// Sentinel written to #reason_id when order type 21 is not selected; the reason handler
        /// does not react to it.
        /// </summary>
        private int OPEN_REASON_TYPE_NONE = -100;

        protected override void OnLoad() {
            DateTime datetime = Session.Now;
            // Begin is midnight seven days before Session.Now and end is 23:59:59 today; both are
            // also stored as defval.
            String begin = datetime.AddDays(-7).ToString("yyyy-MM-dd") + " 00:00:00";
            Q("#consign_from").SetValue(begin, true).SetAttr("defval", begin, true);
            String end = datetime.ToString("yyyy-MM-dd") + " 23:59:59";
            Q("#consign_end").SetValue(end, true).SetAttr("defval", end, true);
            // Loaded before the first search, which passes these headers.
            specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "prop", "#prop", string.Empty, true);
            OnClickSearch();
        }

        protected override void OnUnload() {
        }

        #region 按业务类型：请勿修改 兼容POS已取得的Code码
        [SelectChanged("#src_order_type")]
        private void OnSelectChangedOrderType() {
            Element ele = Q("#src_order_type");
            if (ele != null && ele.GetValue() != null) {
                // Commas on both sides match 21 only as a whole item: 3,21 becomes ,3,21, and
                // matches, while 121 does not. Without 21, the reason is reset to the sentinel.
                String selVal = "," + ele.StringValue + ",";
                if (!selVal.Contains("," + 21 + ",")) {
                    Q("#reason_id").SetValue(OPEN_REASON_TYPE_NONE, true);
                }
            }
        }
        #endregion

        #region 按其他出库原因
        [SelectChanged("#reason_id")]
        private void OnSelectChangedOtherStockReason() {
            Element ele = Q("#reason_id");
            // Choosing any reason other than the sentinel selects order type 21.
            if (ele != null && ele.GetValue() != null && !(ele.GetValue().Equals(OPEN_REASON_TYPE_NONE))) {
                Q("#src_order_type").SetValue(21, true);
            }
        }
        #endregion

        #region 查询
        [Click("#btn_search")]
        private void OnClickSearch() {
            Dictionary<String, Object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stock_out_collect_list").DbPageBind2("wms.stockout.Base.getStockoutDetailPos", specCustHeaders, queryParam);
        }
        #endregion
    }
}
