/*
 * The merchant's list of shared couriers. A paged table is loaded on open when sys_gxmd_auth is
 * set, and again on search or provider change. Clicking a row fills the bottom tab with that
 * record's bound system logistics. The create and detail buttons copy the checked row's data and
 * address into param objects. They then open GxmdLogisticsCreateWindow or
 * GxmdLogisticsUserShowWindow as modals, and an IDOK from create refreshes the bottom list.
 */
using System.Collections.Generic;
using CommonUtil;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    /// <summary>
    /// 共享面单客户绑定物流窗口
    /// </summary>
    [Window(View="setting/gxmd/users/gxmd_user_logistics_mgr.html",Title="面单共享快递公司列表",Style=Style.WS_CAPTION | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,Width=1024,Height=768)]
    class GxmdUserLogisticsWindow:BaseWindow<object>
    {

        protected override void OnLoad()
        {
            if (DB.Cfg.Get("sys_gxmd_auth", "").Equals(""))
            {
                return;
            }
            OnClickSearch();
        }

        [SelectChanged("#provider_list")]
        void OnChangeStrategy(Element e) {
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var qp = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#gxmd_list").DbPageBind("setting.gxmd.GxmdRelation.getMerchantLogisticsQuery", qp);
        }

        /// <summary>
        /// Also runs when the bottom tabs expand, so the tab loads for the row already checked.
        /// </summary>
        [ClickTR("#gxmd_list")]
        [Expanded("#bottom_tabs")]
        void OnSelectOrder()
        {
            var el = Q("#gxmd_list > tr:checked");
            if (el == null)
            {
                return;
            }

            // The row's rec id is handed to OnBindTab for whichever tab is bound.
            this.BindTab("#bottom_tabs", OnBindTab, el.RecId());
        }

        private void OnBindTab(string name, Element el, int recId)
        {
            switch (name)
            {
                // Only this tab name loads data; other names do nothing.
                case "gxmd_list_system_logsitics":
                    var bodySelsdector = "#gxmd_logistics_system_list";
                    el.Q(bodySelsdector).DbBind("setting.gxmd.GxmdRelation.getSharedSystemLogistics", recId);
                    break;
            }
        }

        [Click("#btn_create")]
        void OnClickBtnCreate()
        {
            var tr = Q("#gxmd_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择数据!");
                return;
            }
            // These data attributes default to 0 or empty when missing, so a row without rec_id
            // passes Id 0.
            var recId = tr.GetData("rec_id", 0);
            var waybillSource = tr.GetData("waybill_source", 0);
            var logisticsCode = tr.GetData("logistics_code", string.Empty);

            //商家传递的地址信息
            var addrMap = new Dictionary<string, object>();
            // The address keys must match the ones the opened dialog reads.
            addrMap.Add("province", tr.Field("province").StringValue);
            addrMap.Add("city", tr.Field("city").StringValue);
            addrMap.Add("district", tr.Field("district").StringValue);
            addrMap.Add("detail", tr.Field("detail").StringValue);
            var _params = new GxmdLogisticsCreateParams
            {
                WaybillSource = waybillSource,
                LogisticsCode = logisticsCode,
                Id = recId,
                AddrMap = addrMap
            };
            // Only IDOK, returned after a successful save, refreshes the bound-logistics list;
            // cancelling leaves it as is.
            if (DoModal<GxmdLogisticsCreateWindow, GxmdLogisticsCreateParams>(null, _params) == IDOK)
            {
                Q("#gxmd_logistics_system_list").DbRefresh();
            }
        }

        [Click("#btn_detail")]
        void BtnShowDetail()
        {
            var tr = Q("#gxmd_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择数据!");
                return;
            }
            // rec_id comes from row data, while the display fields are read from the row's cells.
            var recId = tr.GetData("rec_id", 0);
            var shopName = tr.Field("shop_name").StringValue;
            var waybillSource = tr.Field("waybill_source").StringValue;
            var logisticsName = tr.Field("logistics_name").StringValue;
            var branchName = tr.Field("branch_name").StringValue;

            //商家传递的地址信息
            var addrMap = new Dictionary<string, object>();
            addrMap.Add("province", tr.Field("province").StringValue);
            addrMap.Add("city", tr.Field("city").StringValue);
            addrMap.Add("district", tr.Field("district").StringValue);
            addrMap.Add("detail", tr.Field("detail").StringValue);
            var _params = new GxmdLogisticsShowParams
            {
                Id = recId,
                WaybillSource = waybillSource,
                ShopName = shopName,
                LogisticsName = logisticsName,
                BranchName = branchName,
                AddrMap = addrMap
            };
            // The result is not used; the detail dialog only displays data.
            if (DoModal<GxmdLogisticsUserShowWindow, GxmdLogisticsShowParams>(null, _params) == IDOK)
            {
            }
        }
    }
}
