/*
 * Shows one stock-out order: the header is bound from a single row, the goods list comes from one
 * of two detail queries, and the serial-number list follows the checked goods row. The serial list
 * is filtered by trimmed search text when queried from the button. A stockoutId of 0 closes the
 * window at load.
 */
using System;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
	[Htmlayout.WindowAttribute(View="stock/stock_out/stock_out.html", Title="出库单", Style=(Htmlayout.Style)1073807360u, Width=1024, Height=768)]
	internal class StockOutWindow : BaseWindow<StockOutWindowParam>
	{
		public StockOutWindow()
		{
		}

		protected override void OnLoad()
		{
			ControlUtils.LoadCustomPropName(this, CustomAttrType.PURCHASE_RETURN_GOODS_PROP, string.Empty, "#prop", string.Empty, true);
			this.Q("#stockout_sn_list").Xcall("attach", new object[]
			{
				"wms.stockout.Base.getSnDetail"
			});
			// 0 means no order was given; the dialog closes with 1 before anything is queried.
			if (this.args.stockoutId == 0)
			{
				this.Alert("找不到出库单", false, "示例管理系统");
				this.EndDialog(1);
				return;
			}
			// The two prop columns are hidden for every order type except 14.
			if (this.args.orderType != 14)
			{
				this.Q("#goods_list > tr[class='header'] >td[hf='prop1']").SetStyleAttr("display", "none", true);
				this.Q("#goods_list > tr[class='header'] >td[hf='prop2']").SetStyleAttr("display", "none", true);
			}
			this.LoadStockoutOrder(this.args.stockoutId, this.args.stockoutType);
			WindowExtension.Maximize(this);
		}

		protected void LoadStockoutOrder(int stockoutId, int stockoutType)
		{
			Element element = this.Q("#stockout_order_info");
			Row row = DB.Row("wms.stockout.Base.get", new object[]
			{
				stockoutId
			});
			// A null row closes the window with an alert instead of binding empty data.
			if (row == null)
			{
				this.Alert("出库单已归档", false, "示例管理系统");
				this.EndDialog(1);
				return;
			}
			element.Bind(row, null, null, (string[])null);
			object value = row["goods_count"];
			this.Q("#goods_count").SetValue(value, true);
			// stockoutType 0 uses getDetail; any other value uses getExecuteDetail.
			if (stockoutType == 0)
			{
				this.Q("#goods_list").DbBind("wms.stockout.Base.getDetail", new object[]
				{
					stockoutId
				});
				return;
			}
			this.Q("#goods_list").DbBind("wms.stockout.Base.getExecuteDetail", new object[]
			{
				stockoutId
			});
		}

		[Htmlayout.ButtonStateChanged("#chk_show_sn")]
		private void OnShowSnListChange(Element e)
		{
			// Stores the checkbox's BoolValue.
			LDB.Cfg["stockout_show_sn"] = e.BoolValue;
		}

		[Htmlayout.ClickTR("#goods_list")]
		protected void selectGoodsListChange()
		{
			Element element = this.Q("#goods_list > tr:checked");
			if ((object)element == null || !element.IsValid())
			{
				return;
			}
			int value = element.RecId();
			this.Q("#stockout_sn_list").DbPageBind("wms.stockout.Base.getSnDetail", new object[]
			{
				value,
				string.Empty
			});
		}

		[Htmlayout.Click("#btn_serial_query")]
		protected void OnSerialQuery()
		{
			Element element = this.Q("#goods_list>tr:checked");
			if ((object)element == null)
			{
				this.Alert("请选择要查询的货品", false, "示例管理系统");
				return;
			}
			int value = element.RecId();
			string text = this.Q("#edt_serial_number").StringValue;
			// Trimmed before the query, so "  ABC " searches for "ABC".
			text = text.Trim();
			this.Q("#stockout_sn_list").DbPageBind("wms.stockout.Base.getSnDetail", new object[]
			{
				value,
				text
			});
		}
	}
}
