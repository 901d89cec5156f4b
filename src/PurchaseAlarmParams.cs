/*
 * Plain data carrier for purchase alarm windows: one warehouse and provider, a type, a
 * comma-joined warehouse ID list, condition values and quantities per spec.
 */
using System.Collections.Generic;
using LorreZo.Model;
using Htmlayout;
using CommonUtil;

namespace LorreZo.Control {
	public class PurchaseAlarmParams {
		public int warehouseID;
		public int providerID;
		public string type = string.Empty;
		public string warehouseIDs = string.Empty;
		public Dictionary<string, object> autoInfo;
		public Dictionary<int, decimal> specInfo;
		public bool isSelected;
		public int status;
	}
}
