using System;

namespace LorreZo.Model
{
    public static class PurchaseOrderType
    {
        /// <summary>
        /// 常规采购
        /// </summary>
        public const int TYPE_NORMAL = 0;
        /// <summary>
        /// 首单直寄采购
        /// </summary>
        public const int TYPE_SC = 1;
        /// <summary>
        /// 分销订单采购（总单）
        /// </summary>
        public const int TYPE_MASTER = 2;
        /// <summary>
        /// 分销订单采购（子单）
        /// </summary>
        public const int TYPE_SUB = 3;

        /// <summary>
        /// 可用于选择处理的类型
        /// </summary>
        public static Int32[] SELECTED_ORDER_TYPE = new int[3] {
            TYPE_NORMAL, TYPE_SC, TYPE_SUB
        };
    }
}
