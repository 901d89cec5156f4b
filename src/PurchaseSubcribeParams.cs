namespace LorreZo.Control {
	/// <summary>
	/// 采购预约参数
	/// </summary>
	class PurchaseSubcribeParams {
		/// <summary>
		/// 采购单ID
		/// </summary>
		public int purchaseID;

		/// <summary>
		/// 到货时间
		/// </summary>
		public string arriveTime = string.Empty;

		/// <summary>
		/// 京东供应商编号
		/// </summary>
		public string jdProviderNo = string.Empty;

		/// <summary>
		/// 京东商城账号
		/// </summary>
		public string jdMallAccount = string.Empty;

		/// <summary>
		/// WMS编码
		/// </summary>
		public string wmsCode = string.Empty;
	}
}
