using System;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using System.Collections.Generic;

namespace LorreZo.Control
{
    class RefundParams
    {
        /// <summary>
        /// 是否是结算单
        /// </summary>
        public bool IsSettle;
        public int RefundId;
        public int TradeId;
        public int PlatformId;
        public String SrcOid;
        /// <summary>
        /// 预入库单
        /// </summary>
        public String PreStockinNo;
        /// <summary>
        /// 预入库单
        /// </summary>
        public int PreStockinID;
        /// <summary>
        /// 预入库仓库ID
        /// </summary>
        public int PreWarehouseID;

        /// <summary>
        /// 退款单类型 1换货 2退货
        /// </summary>
        public int Type;
        /// <summary>
        /// 退回物流单号
        /// </summary>
        public string ReturnLogisitcsNO;
        /// <summary>
        /// 退回物流公司
        /// </summary>
        public string ReturnLogisitcsName;
        /// <summary>
        /// 仅修改换货信息
        /// </summary>
        public bool OnlyChangeSwapInfo;
        /// <summary>
        /// 手工退款Tid列表
        /// </summary>
        public List<int> TradeIdList = new List<int>();

        /// <summary>
        /// 订单列表
        /// </summary>
        public List<int> TradeOrderIdList = new List<int>();
        /// <summary>
        /// 显示要货信息 1是要货信息显示 2是货品明细
        /// </summary>
        public int FromType = 1;
    }
}
