/*
 * Lets the user look up logistics outlet sites for one electronic waybill type and pass one of
 * them back. Loading fills the logistics selector for args.EbillApi, preselects a saved choice for
 * that type, and reveals extra columns for some types. Searching lists the chosen logistics'
 * waybill addresses and binds the column set that matches the same type checks. Double-clicking a
 * row copies its address, site and extra fields into args, while the clear button blanks most of
 * them; both close with result 1.
 */
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
    class LogisticsOutletAddressParams
    {
        public int LogisticsId;
        public int EbillApi;

        public string Province;
        public string City;
        public string District;
        public string Town;
        public string Address;
        public string siteCode;
        public string siteName;
        public string account;
        public string shop;
    }

    [WindowAttribute(View = "setting/logistics/logistics_outlet_address.html",
                     Title = "网点查询",
                     Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_SYSMENU,
                     Width = 800,
                     Height = 400)]
    class LogisticsOutletAddressQueryWindow : BaseWindow<LogisticsOutletAddressParams>
    {
        protected override void OnLoad()
        {
            Q("#logistics_id").DbBindSelect("setting.Logistics.getLogisticsId", args.EbillApi);
            // The config key joins a fixed prefix with EbillApi, so EbillApi 21 reads
            // logistics_manual_platform__21, and args.LogisticsId is passed as the fallback.
            Q("#logistics_id").SetValue(LDB.Cfg.Get("logistics_manual_platform__" + args.EbillApi, args.LogisticsId));

            // These checks mirror the ones in the search: the hf-marked columns whose style is
            // removed here are the extra fields (account, town, shop) that the search binds for
            // the same type.
            if (args.EbillApi == 21)
            {
                Q("[hf='account']").RemoveAttr("style");
            }
            if (args.EbillApi == 27 || args.EbillApi == 18 || args.EbillApi == 26)
            {
                Q("[hf='town']").RemoveAttr("style");
            }
            if (args.EbillApi == 28)
            {
                Q("[hf='town']").RemoveAttr("style");
                Q("[hf='account']").RemoveAttr("style");
                Q("[hf='shop']").RemoveAttr("style");
            }
        }

        [Click("#btn_search_logistics_address")]
        private void ClickBtnSearchLogisticsAddress()
        {
            // A value of 0 means no logistics is chosen in the selector, so no query is made.
            int logisticsId = Q("[field='logistics_id']").IntegerValue;
            if (logisticsId == 0)
            {
                Alert("请先选择物流", false, "旺店通ERP旗舰版");
                return;
            }

            // The list is cleared only after the query returns, and each row is appended from the
            // template with the field set for args.EbillApi; type 28 binds the most fields, adding
            // town, account and shop.
            IList ladic = (IList)DB.Call("setting.Logistics.queryWaybillAddress", logisticsId);
            Q("#logistics_address_list").ListViewClear();
            foreach (IDictionary<string, object> row in ladic)
            {
                if (args.EbillApi == 21)
                {
                    Q("#logistics_address_list_temp > tr").Clone().AppendTo(Q("#logistics_address_list")).Bind(row, "province", "city", "district", "address", "site_name", "site_code", "remark", "account");
                    continue;
                }
                else if (args.EbillApi == 27 || args.EbillApi == 18 || args.EbillApi == 26)
                {
                    Q("#logistics_address_list_temp > tr").Clone().AppendTo(Q("#logistics_address_list")).Bind(row, "province", "city", "district", "town", "address", "site_name", "site_code", "remark");
                    continue;
                }
                else if (args.EbillApi == 28)
                {
                    Q("#logistics_address_list_temp > tr").Clone().AppendTo(Q("#logistics_address_list")).Bind(row, "province", "city", "district", "town", "address", "site_name", "site_code", "remark", "account", "shop");
                    continue;
                }
                else
                {
                    Q("#logistics_address_list_temp > tr").Clone().AppendTo(Q("#logistics_address_list")).Bind(row, "province", "city", "district", "address", "site_name", "site_code", "remark");
                }
            }

            Alert("查询成功", false, "旺店通ERP旗舰版");
        }

        [DblClickTR("#logistics_address_list")]
        private void DClickLogisticList()
        {
            Element tr = Q("#logistics_address_list >tr:checked");
            if (tr == null)
            {
                return;
            }

            // Only type 28 gets an extra warning appended to the confirmation, and every other
            // type looks up an empty string.
            Dictionary<int, string> apiDic = new Dictionary<int, string>
            {
                {28, "（应用地址会覆盖物流授权中的平台店铺id以及电子面单账号id字段）"}
            };
            string str = apiDic.GetValue(args.EbillApi, string.Empty);

            if (!Confirm("确定应用该地址吗?" + str, "旺店通ERP旗舰版"))
            {
                return;
            }
            // All nine fields are copied whatever the type, including town, account and shop,
            // which were bound only for some types.
            args.Province = tr.Field("province").StringValue;
            args.City = tr.Field("city").StringValue;
            args.District = tr.Field("district").StringValue;
            args.Town = tr.Field("town").StringValue;
            args.Address = tr.Field("address").StringValue;
            args.siteCode = tr.Field("site_code").StringValue;
            args.siteName = tr.Field("site_name").StringValue;
            args.account = tr.Field("account").StringValue;
            args.shop = tr.Field("shop").StringValue;
            EndDialog(1);
        }

        [Click("#btn_clear_address")]
        private void OnClickClearAddress()
        {
            if (!Confirm("确定清空地址吗?", "旺店通ERP旗舰版"))
            {
                return;
            }
            // Town, account and shop keep their values, and only the six address and site fields
            // are blanked.
            args.Province = string.Empty;
            args.City = string.Empty;
            args.District = string.Empty;
            args.Address = string.Empty;
            args.siteCode = string.Empty;
            args.siteName = string.Empty;
            EndDialog(1);
        }
    }
}
