/*
 * A read-only dialog for one shared logistics record. OnLoad copies the passed shop, waybill
 * source, logistics and branch names into fields. It then joins the four address parts into one
 * line. GxmdUserLogisticsWindow.BtnShowDetail builds AddrMap with exactly the keys read here.
 */
using CommonUtil;
using LorreZo.Model;
using System.Collections.Generic;
using Htmlayout;

namespace LorreZo.Control
{

    /// <summary>
    /// 共享面单物流查看传递的参数
    /// </summary>
    class GxmdLogisticsShowParams
    {
        //云物流id
        public int Id;
        //商家名称
        public string ShopName;
        //物流商名称 网点名称
        public string BranchName;
        //物流名称
        public string LogisticsName;
        //物流源
        public string WaybillSource;
        //商家传递的地址信息
        public Dictionary<string, object> AddrMap;
    }
    /// <summary>
    /// 用户查看物流详情
    /// </summary>
    [Window(View = "setting/gxmd/users/gxmd_logistics_detail_show.html", Title = "查看共享物流", Style = Style.WS_CAPTION | Style.WS_SYSMENU, Width = 450, Height = 330)]
    class GxmdLogisticsUserShowWindow : BaseWindow<GxmdLogisticsShowParams>
    {
        protected override void OnLoad()
        {
            Q("#shop_name").SetValue(args.ShopName);
            // WaybillSource is a display string here, unlike the integer in the create dialog's
            // params.
            Q("#waybill_source").SetValue(args.WaybillSource);
            Q("#logistics_name").SetValue(args.LogisticsName);
            Q("#branch_name").SetValue(args.BranchName);

            //地址
            var addrMap = args.AddrMap;
            // Each part falls back to an empty string, and the parts are joined with single
            // spaces. For example, "A", "B", "" and "D" give "A B  D".
            var province = addrMap.GetValue("province", string.Empty).ToString();
            var city = addrMap.GetValue("city", string.Empty).ToString();
            var district = addrMap.GetValue("district", string.Empty).ToString();
            var detail = addrMap.GetValue("detail", string.Empty).ToString();
            Q("#branch_address").SetValue(province + " " + city + " " + district + " " + detail);
        }
    }
}
