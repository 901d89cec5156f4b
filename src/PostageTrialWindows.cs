/*
 * A dialog for a trial postage calculation. OnLoad shows or hides the shop and warehouse selectors
 * according to the caller's strategy match mode, and presets the one left visible. The compute
 * handler reads the form, requires the full receiver region and a logistics company, and packs the
 * values into a Trade. It passes that Trade to one database call and shows the returned value
 * unchanged in #total_coust.
 */
using Htmlayout;
using System.Dynamic;
using LorreZo.Model;

namespace LorreZo.Control
{
    class PostageTrialParams
    {
        /// <summary>
        /// Read only in OnLoad. Mode 1 presets warehouseId, mode 2 presets shopId, and any other
        /// value hides both selectors.
        /// </summary>
        public int curMatchMode = 0;//策略匹配模式
        public int shopId = 0;
        public int warehouseId = 0;
    }
    /// <summary>
    /// One object carrying every input of a trial calculation, sent as the single argument of the
    /// database call.
    /// </summary>
    class Trade
    {
        public int logisticsId;
        public int shopId;
        public int warehouseId;
        public int receiverProvince;
        public int receiverCity;
        public int receiverDistrict;
        public decimal weight;
    }


    [Window(View = "setting/logistics/postage_trial.html", Title = "试算邮资", Style = Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_SYSMENU, Width = 800, Height = 600)]
    class PostageTrialWindows : BaseWindow<PostageTrialParams>
    {
        public PostageTrialWindows()
        {
        }

        protected override void OnLoad()
        {
            switch (args.curMatchMode)
            {
                case 1://按照店铺
                    Q("#shop").SetStyleAttr("display", "none");//取消对店铺的选择   初衷是按照匹配模式默认将已经选择过的信息进行赋值。
                    Q("#warehouse_list").SetValue(args.warehouseId);//预设仓库
                    break;
                case 2://按照仓库
                    Q("#warehouse").SetStyleAttr("display", "none");//取消对仓库的选择
                    Q("#shop_list").SetValue(args.shopId);//预设店铺
                    break;
                default:
                    Q("#warehouse").SetStyleAttr("display", "none");//仓库不选择
                    Q("#shop").SetStyleAttr("display", "none");//店铺不选择
                    break;
            }
        }

        protected override void OnUnload()
        {
        }

        //点击物流试算按钮的时候
        [Click("#compute")]
        private void OnClickCompute()
        {
            // Shop and warehouse are read even when their selectors are hidden, so whatever value
            // those fields hold still goes into the Trade.
            int shopId = Q("[field='shop_id']").IntegerValue;
            int warehouseId = Q("[field='warehouse_id']").IntegerValue;
            int provinceId = Q("[field='province']").IntegerValue;
            int cityId = Q("[field='city']").IntegerValue;
            int districtId = Q("[field='district']").IntegerValue;
            decimal weight = Q("[field='weight']").DecimalValue;
            int logisticsId = Q("[field='logistics_id']").IntegerValue;
            // All three region levels must be chosen. Weight is not checked, so a zero weight is
            // still sent.
            if (provinceId == 0 || cityId == 0 || districtId == 0)
            {
                Alert("省市区信息选择有误，请检查后重新试算", false, "示例管理系统");
                return;
            }
            if (logisticsId == 0)
            {
                Alert("请选择物流", false, "示例管理系统");
                return;
            }
            Trade trade = new Trade()
            {
                shopId = shopId,
                warehouseId = warehouseId,
                receiverProvince = provinceId,
                receiverCity = cityId,
                receiverDistrict = districtId,
                weight = weight,
                logisticsId = logisticsId
            };
            // The returned value is written into the page as-is, with no parsing.
            var json = DB.Call("sales.TradeCheck.postageTrialFee", trade);
            Q("#total_coust").SetValue(json);
        }
    }
}
