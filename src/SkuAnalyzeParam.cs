using System;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// Opening parameters for the SKU analysis; the same fields as StaShopProfitParams, without
    /// ShowModel or TableType.
    /// </summary>
    public class SkuAnalyzeParam
    {
        /// <summary>
        /// 是否隐藏按钮
        /// </summary>
        public bool IsInfo;

        /// <summary>
        /// 链接ID
        /// </summary>
        public int ShopId;

        /// <summary>
        /// 平台建立商品编号
        /// </summary>
        public string GoodsId;

        /// <summary>
        /// 链接版本开始时间
        /// </summary>
        public string FromDate;

        /// <summary>
        /// 链接版本结束时间
        /// </summary>
        public string EndDate;

        /// <summary>
        /// 利润统计类型（默认：按订单时间统计）
        /// </summary>
        public int Type = 1;
    }
}
