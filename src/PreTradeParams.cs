/*
 * Carries a pre-trade's ids, names, status and type between the list windows and the edit and
 * selection dialogs.
 */
namespace LorreZo.Control
{
	class PreTradeParams
	{
        public int PreTradeId = 0;
		public string PreTradeNo = string.Empty;
		public string BuyerNick = string.Empty;
		public int CustomerId = 0;
		public int PreTradeStatus = 0;
		public int ShopId = 0;
		public string ShopName = string.Empty;
		public int WarehouseId = 0;
		public string WarehouseName = string.Empty;
		public int PreTradeType = 0;
	}
}
