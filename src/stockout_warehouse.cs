/*
 * Dialog that sets which warehouses handle stockout, and their priority, for the goods in args and
 * the chosen shop. Load binds the warehouses already assigned, then appends the rest of the
 * warehouse list unchecked. Checked rows can be reordered, and save sends their order as
 * priorities. A save with no immediate errors subscribes once to push message 35, and its messages
 * reload the list until the window unloads.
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
	/// Load uses only ids[0] to read the current assignment, while save sends every id with type.
	/// </summary>
	class GoodsStockoutWarehouseParams
	{
		public int type;
		public List<int> ids;
	}
	/// <summary>
	/// 出库仓库设置
	/// </summary>
	[Window(View = "goods/goods_stock/stockout_warehouse.html", Title = "出库仓库设置",
	        Style = Style.WS_THICKFRAME | Style.WS_POPUP | Style.WS_SYSMENU, Width = 600, Height = 400)]
	class GoodsStockoutWarehouseWindow : BaseWindow<GoodsStockoutWarehouseParams>
	{
		/// <summary>
		/// Stays 0 until a save subscribes; OnUnload releases it.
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
			var warehouseList = Q("#warehouse_list");
			var templateWare = Q("#warehouse_temp > tr");
			// The checked attribute is on the template only during the bind, so clones appended
			// afterwards start unchecked.
			templateWare.Q("widget").SetAttr("checked", string.Empty);
			warehouseList.DbBind("goods.GoodsAssign.getWarehosueByShopId", args.type, args.ids[0], shopId);
			
			var usedWarehouseIds = new List<int>();
			// Children before index 2 are skipped, matching the move and save handlers.
			for(int i = warehouseList.ChildrenCount, j = 2; j < i; ++j)
			{
				
				usedWarehouseIds.Add(warehouseList.Child(j).RecId());
			}
			templateWare.Q("widget").RemoveAttr("checked");
			
			// Candidates come from listExclude with argument 3, and any warehouse already assigned
			// is skipped below.
			var unusedWarehouses = DB.Rows("setting.Warehouse.listExclude", 3);
			foreach(var warehouse in unusedWarehouses)
			{
				if(usedWarehouseIds.Contains((int)warehouse["warehouse_id"]))
					continue;
				var warehouseWare = templateWare.Clone();
				warehouseWare.SetAttr("rec_id", warehouse["warehouse_id"].ToInteger(), true).Q("[field=warehouse_name]").SetText(warehouse["name"], true);
				warehouseList.Append(warehouseWare);
			}
		}
		
		[SelectChanged("[qp=shop_id]")]
		private void OnSelectShopChanged(Element e)
		{
			Load();
		}
		
		[Click("#btn_moveup")]
		private void OnMoveUpWarehouse()
		{
			var current = Q("#warehouse_list > tr:checked");
			if(current == null)
				return;
			
			var prev = current.Prev();
			if(prev == null)
				return;
			// Stops a row from moving into the first two children.
			if(prev.Index < 2)
				return;
			
			current.Swap(prev);
			Q("#warehouse_list").Update(true);
		}
		
		[Click("#btn_movedown")]
		private void OnMoveDownWarehouse()
		{
			var current = Q("#warehouse_list > tr:checked");
			if(current == null)
				return;
			
			var next = current.Next();
			if(next == null)
				return;
			
			current.Swap(next);
			Q("#warehouse_list").Update(true);
		}
		
		[Click("#btn_save")]
		private void OnSaveWarehouse()
		{
			var warehouseList = Q("#warehouse_list");
			int count = warehouseList.ChildrenCount;
			object shopId = Q("[qp=shop_id]").GetValue();
			// When no shop is selected, the shop falls back to the control's defval, sent as a
			// one-item list; when there is no defval either, AlertException stops the save with a
			// message.
			if (shopId == null)
			{
				var shopIdText = Q("[qp=shop_id]").Attr("defval");
				if (string.IsNullOrEmpty(shopIdText))
				{
					throw new AlertException("请选择店铺");
				}
				
				shopId = new List<int>{shopIdText.ToInteger()};
			}
			var assigns = new List<object>();
			
			int iFakeIndex = 2;
			// Checked rows get priorities counting down from count minus 2 in list order; for
			// example, 6 children with rows 3 and 5 checked gives 4 and 3.
			for(int i = 2; i < count; ++i)
			{
				if(!warehouseList.Child(i).Q("widget").BoolValue)
					continue;
				assigns.Add(new {
				            	warehouseId = warehouseList.Child(i).RecId(),
				            	priority = count - iFakeIndex
				            });
				iFakeIndex++;
			}
			
			if(assigns.Count == 0 && !Confirm("未选中任何出库仓库，可能会清空原有指定仓库，确认保存？"))
				return;
			
			// Returns the goods that failed, each with a code and an error, which are shown in the
			// error window before the form reloads.
			var goodsList = DB.Call("goods.GoodsAssign.setWarehouse", args.type, assigns, args.ids, shopId) as System.Collections.IList;
			if (goodsList != null && goodsList.Count > 0) {
				errorWin = ErrorListWindow.Show(this, new ErrorListParams {
				                                Title = "组合装设置仓库",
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
			// Here statuses -1 and 1 show the text, and the list reloads on every message.
			if (status == -1  || status == 1) {
				Alert(txt);
			}

			Load();
		}
	}
}
