/*
 * Dialog that sets which logistics companies handle stockout, and in what priority, for the goods
 * in args per shop and warehouse. Load binds the logistics already assigned, then appends every
 * other sales logistics entry unchecked. Rows can be checked and moved, and save turns the order
 * of the checked rows into priorities. After a save with no immediate errors, the window
 * subscribes to push message 35 and reloads each time it arrives until it unloads.
 */
using System;
using Htmlayout;
using LorreZo.Control;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
	/// <summary>
	/// type and ids are passed through to the assign calls; Load reads only ids[0] when it fetches
	/// the current assignment.
	/// </summary>
	class GoodsStockoutLogisticsParams
	{
		public int type;
		public List<int> ids;
	}
	/// <summary>
	/// 出库物流设置
	/// </summary>
	[Window(View = "goods/goods_stock/stockout_logistics.html", Title = "出库物流设置",
	        Style = Style.WS_THICKFRAME | Style.WS_POPUP | Style.WS_SYSMENU, Width = 600, Height = 400)]
	class GoodsStockoutLogisticsWindow : BaseWindow<GoodsStockoutLogisticsParams>
	{
		/// <summary>
		/// Push subscription handle; 0 means not yet subscribed, so a save subscribes only once.
		/// </summary>
		private int messageCookie;
		private ErrorListWindow errorWin;

		protected override void OnLoad()
		{
			Load();
		}
		protected override void OnUnload()
		{
			PushMessage.Unadvise(messageCookie);
			if (errorWin != null)
			{
				errorWin.EndDialog(1);
			}
		}
		
		private void Load()
		{
			var shopId = Q("[qp=shop_id]").GetValue();
			var warehouseId = Q("[qp=warehouse_id]").GetValue();
			var logisticsList = Q("#logistics_list");
			var templateLog = Q("#logistics_temp > tr");
			// The template widget carries checked only during the bind, and the attribute is
			// removed before the other entries are cloned from it, so appended entries start
			// unchecked.
			templateLog.Q("widget").SetAttr("checked", string.Empty);
			logisticsList.DbBind("goods.GoodsAssign.getLogisticsByWarehouseId", args.type, args.ids[0], shopId, warehouseId);
			
			var usedLogisticsIds = new List<int>();
			// The first two children are skipped here, in the move handlers and in save; from
			// index 2 on, each child is a logistics row with its id in rec_id.
			for(int i = logisticsList.ChildrenCount, j = 2; j < i; ++j)
			{
				usedLogisticsIds.Add(logisticsList.Child(j).RecId());
			}
			templateLog.Q("widget").RemoveAttr("checked");
			
			var unusedLogistics = DB.Rows("setting.Logistics.salesList");
			foreach(var logistics in unusedLogistics)
			{
				// Entries that are already assigned are not appended a second time.
				if(usedLogisticsIds.Contains((int)logistics["logistics_id"]))
					continue;
				var logisticsWare = templateLog.Clone();
				logisticsWare.SetAttr("rec_id", logistics["logistics_id"].ToInteger(), true).Q("[field=logistics_name]").SetText(logistics["logistics_name"], true);
				logisticsList.Append(logisticsWare);
			}
		}
		
		[SelectChanged("[qp=shop_id],[qp=warehouse_id]")]
		private void OnSelectShopChanged(Element e)
		{
			Load();
		}
		
		[Click("#btn_moveup")]
		private void OnMoveUpLogistics()
		{
			var current = Q("#logistics_list > tr:checked");
			if(current == null)
				return;
			
			var prev = current.Prev();
			if(prev == null)
				return;
			// Keeps a row from moving above index 2, into the first two children.
			if(prev.Index < 2)
				return;
			
			current.Swap(prev);
			Q("#logistics_list").Update(true);
		}
		
		[Click("#btn_movedown")]
		private void OnMoveDownWarehouse()
		{
			var current = Q("#logistics_list > tr:checked");
			if(current == null)
				return;
			
			var next = current.Next();
			if(next == null)
				return;
			
			current.Swap(next);
			Q("#logistics_list").Update(true);
		}
		
		[Click("#btn_save")]
		private void OnSaveLogistics()
		{
			var logisticsList = Q("#logistics_list");
			var count = logisticsList.ChildrenCount;
			var shopId = Q("[qp=shop_id]").GetValue();
			var warehouseId = Q("[qp=warehouse_id]").GetValue();
			var assigns = new List<object>();
			
			int iFakeIndex = 2;
			// Priority falls by one for each checked row in list order, starting at count minus 2;
			// with 5 children and rows 2 and 4 checked, row 2 gets 3 and row 4 gets 2. Unchecked
			// rows are not sent.
			for(int i = 2; i < count; ++i)
			{
				if(!logisticsList.Child(i).Q("widget").BoolValue)
					continue;
				assigns.Add(new {
				            	logisticsId = logisticsList.Child(i).RecId(),
				            	priority = count - iFakeIndex
				            });
				iFakeIndex++;
			}
			
			if(assigns.Count == 0 && !Confirm("未选中任何出库物流，可能会清空原有指定物流，确认保存？"))
				return;
			
			// Returns the goods that could not be set, each with a code and an error; these are
			// listed in an error window and the form reloads.
			var goodsList = DB.Call("goods.GoodsAssign.setLogistics", args.type, assigns, args.ids, shopId, warehouseId) as System.Collections.IList;
			if (goodsList != null && goodsList.Count > 0) {
				errorWin = ErrorListWindow.Show(this, new ErrorListParams {
				                                Title = "组合装设置物流",
				                                Key = "id",
				                                Head = new CommonUtil.TupleList { { "no", "商家编码" }, { "error", "错误原因" } },
				                                RowTemplate = "#no_temp",
				                                Rows = goodsList
				                                });
				Load();
			}
			else if (this.messageCookie == 0) {
				this.messageCookie = PushMessage.Advise(35, AsyncTaskHandle);
			}
		}
		
		private void AsyncTaskHandle(Dictionary<string, object> message)
		{
			var txt = (string)message["msg"];
			var status = (int)message["status"];
			// Only statuses -2 and 2 show the message text, but every message reloads the list.
			if (status == -2 || status == 2) {
				Alert(txt);
			}

			Load();
		}
	}
}
