using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;


namespace LorreZo.Control {
	/// <summary>
	/// 采购申请单单品选择窗口参数
	/// </summary>
	class PurchaseApplyDetailSelectParam {
		/// <summary>
		/// 目标仓库
		/// </summary>
		public int warehouseID;

		/// <summary>
		/// 供应商ID
		/// </summary>
		public int provider_id;

		/// <summary>
		/// 采购申请单ID与被选择的子项之间的映射
		/// </summary>
		public Dictionary<int, int> purchaseApplyIDMapDetailNum;

		/// <summary>
		/// 被选择的子项列表
		/// </summary>
		public List<int> purchaseApplyDetailIDs;
        /// <summary>
        /// 单品ID列表
        /// </summary>
        public List<int> specIDs;
        /// <summary>
        /// 备注列表
        /// </summary>
        public List<string> remarkArr;
        /// <summary>
        /// 数量列表
        /// </summary>
        public List<decimal> numArr;

		/// <summary>
		/// 期望到货日期
		/// </summary>
		public string expectedTime;
	}
}
