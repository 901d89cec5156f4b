/*
 * Carries the inputs for a purchase order window: order, provider and warehouse IDs, chosen specs
 * with quantities, and flags for copy, edit, return adjustment and permission switches.
 */
using CommonUtil;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// 采购单参数
    /// </summary>
    public class PurchaseOrderParam
    {
        public int purchaseID = 0;//采购单ID
        public int providerID = 0;//供应商ID
        public int warehouseID = 0;//仓库ID
        public Dictionary<int, decimal> specInfo = null; //选中的商品 key：规格Id，value:数量
        public bool isCopy = false;//是否复制进货，在供应商采购界面会用到
        public bool isEdit = false;//是否点击了修改按钮
        public bool isFromReturn = false;//是否是从进货退货单里做红单调整
        /// <summary>
        /// Left at 0 unless set, which is neither of the two listed types.
        /// </summary>
        public int OrderType;//1表示正常进货单，2表示预订单

        public bool modifyCheckedOrder = false;// 允许用户反审修改成品进货单.
        public bool modifyUnsettledOrder = false; // 允许用户修改已入库的未结算单据.
        public bool checkedOrderNotRefApplyOrder = false;//开启【进货单引用采购单后禁止再次引入】开关时，控制“引用采购单按钮”是否可点击
    }
}
