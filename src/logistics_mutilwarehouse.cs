/*
 * Lets the user choose a warehouse address for a shop from a paged list and returns its address_id
 * through the dialog parameters. OnLoad and the next-page button both go through setAddress.
 * setAddress fetches one page for args.ShopId, rebuilds the list from a template row, highlights
 * the row matching args.AddressId, and updates the page number and the next-page visibility.
 * Double-clicking a row and confirming stores that row's address_id and closes with result 1.
 */
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
    class MutilWarehouseParams
    {
        public int ShopId;
        public string AddressId;
    }

    [WindowAttribute(View = "setting/logistics/logistics_mutilwarehouse.html",
                     Title = "选择地址",
                     Style = Style.WS_POPUP | Style.WS_SYSMENU,
                     Width = 1000,
                     Height = 500)]
    class DWMutilWarehouseWindow : BaseWindow<MutilWarehouseParams>
    {
        protected override void OnLoad()
        {
            // Without a shop id nothing is queried, so the list stays empty after the alert.
            if (args.ShopId != 0)
            {

                this.setAddress(args.ShopId, 1);
            }
            else
            {
                Alert("请设置授权店铺", false, "旺店通ERP旗舰版");
                return;
            }
        }

        [DblClickTR("#muilt_list")]
        private void DClickLogisticList()
        {
            Element tr = Q("#muilt_list >tr:checked");
            if (tr == null)
            {
                return;
            }
            if (!Confirm("确定应用该地址吗?", "旺店通ERP旗舰版"))
            {
                return;
            }
            args.AddressId = tr.Field("address_id").StringValue;
            EndDialog(1);
        }

        [Click("#btn_next_page")]
        private void btnNextPage()
        {
            // #page_no holds the page that setAddress last loaded; while it is 0 or below, the
            // button does nothing.
            int pageNo = Q("#page_no").IntegerValue;
            if (pageNo > 0)
            {
                this.setAddress(args.ShopId, pageNo + 1);
            }
        }

        private void setAddress(int shopId, int pageNo)
        {
            if (args.ShopId != 0)
            {
                IList ormultis = (IList)DB.Call("setting.Logistics.multiWarehouse", shopId, pageNo);
                // The list is cleared before the null check, so a null result leaves it empty.
                Q("#muilt_list").ListViewClear();
                if (ormultis != null)
                {
                    foreach (IDictionary<string, object> row in ormultis)
                    {
                        Q("#muilt_list_temp > tr").Clone().AppendTo(Q("#muilt_list")).Bind(row, "page_no", "total_results", "address_id", "warehouse_name", "province", "city", "district", "detail_address");
                    }


                    int page = 0;
                    int total = 0;

                    // Each bound row has page_no and total_results fields, and the loop leaves
                    // page and total at the last row's values.
                    ForEach((element) =>
                    {
                        page = element.Field("page_no").IntegerValue;
                        total = element.Field("total_results").IntegerValue;
                        string addrId = element.Field("address_id").StringValue;
                        // Empty and "0" ids never match, so an unset address id highlights
                        // nothing.
                        if (addrId != string.Empty && addrId != "0" && addrId == args.AddressId)
                        {
                            element.SetStyleAttr("background", "#86D1FC");
                        }
                    }, "#muilt_list > tr:not(.header)");


                    // With total 75 and page 2, 75 - 2*30 = 15 is positive, so the next-page
                    // control is shown; at page 3 the result is -15 and the control is hidden.
                    if (total - page * 30 > 0)
                    {
                        Q("#show_next").SetStyleAttr("display", "block");
                    }
                    else
                    {
                        Q("#show_next").SetStyleAttr("display", "none");
                    }
                    if (page > 0)
                    {
                        Q("#page_no").SetValue(page);
                    }
                }
            }
        }
    }
}
