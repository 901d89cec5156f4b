/*
 * Defines desktop windows for finance, customer and warehouse screens, each tying an HTML view to
 * named database calls. In the two list windows, a row click or tab expansion calls BindTab, which
 * calls back an OnBindTab with the tab name, so only the open tab queries its details. The
 * fee-type and customer-address windows also act as pickers: they write the chosen row into their
 * args object and close with 1, and the caller then reads that object. The order-check window is a
 * two-scan state machine: the first scan loads an outbound order, the second must be that order's
 * other number, and a reset clears the state. The live report reloads on a five-minute timer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
	[WindowAttribute(View="finance/payment/trade_post_fee_mgr.html", Title="邮费收入分摊", Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Width=1024, Height=768)]
	internal class TradePostFeeMgrWindow : BaseWindow<object>
	{
		private ErrorListWindow errorWin = null;

		public TradePostFeeMgrWindow()
		{
		}

		protected override void OnLoad()
		{
			// Associates each bottom-tab list with its query name, so that paging on those lists
			// knows which call to repeat.
			this.BindAttach(new Dictionary<string, string>()
			{
				{ "#trade_post_fee_details", "finance.TradePostFee.postFeeDetails"},
				{ "#trade_post_fee_details_bad", "sales.RawTrade.discountAdapter"}
			});
			DateTime now = DateTime.Now;
			// The default range is 45 whole days: from midnight 44 days before today up to
			// midnight tomorrow, so today is fully included.
			string createdFrom = string.Concat(now.Date.AddDays(-44).ToString("yyyy-MM-dd"), " 00:00:00");
			string createdTo = string.Concat(now.Date.AddDays(1).ToString("yyyy-MM-dd"), " 00:00:00");
			this.Q("[qp=created_from]").SetValue(createdFrom, true);
			this.Q("[qp=created_to]").SetValue(createdTo, true);
			// The config flag decides whether to run the search at load time. When the flag is
			// set, the list is only attached to its query and stays empty until the user presses
			// search.
			if (!DB.Cfg.Get("sys_not_show_bigdata_onload", false))
			{
				this.OnClickSearch();
				return;
			}
			this.Q("#trade_post_fee_list").Xcall("attach", new object[] { "finance.TradePostFee.query" });
		}

		protected override void OnUnload()
		{
			if (this.errorWin != null)
			{
				this.errorWin.EndDialog(1);
			}
		}

		[ClickTR("#trade_post_fee_list>tr:not(.header)")]
		private void OnClickTradeList(Element tr)
		{
			// A null row means the call came from a tab expansion, so the checked row is used
			// instead. With no checked row, nothing is loaded.
			if (tr == null)
			{
				tr = this.Q("#trade_post_fee_list > tr:checked");
			}
			if (tr == null)
			{
				return;
			}
			long recId = tr.LongRecId();
			int intData = tr.GetData("platform_id", 0);
			string stringData = tr.GetData("tid", string.Empty);
			// platform_id and tid come from the row's data attributes, with 0 and an empty string
			// when they are missing. BindTab passes them to OnBindTab after recId.
			this.BindTab("#bottom_tabs", new Action<string, Element, long, int, string>(this.OnBindTab), recId, new object[] { intData, stringData });
		}

		[ExpandedAttribute("#bottom_tabs")]
		private void OnSwitchBottomTabs()
		{
			this.OnClickTradeList(null);
		}

		/// <summary>
		/// Only the two named tabs load data, and any other tab name is ignored. Both tabs use the
		/// same query, and the second adds a true flag as a third argument.
		/// </summary>
		private void OnBindTab(string name, Element el, long recId, int platformId, string tid)
		{
			if (name != null)
			{
				if (name == "trade_post_fee_details")
				{
					el.Q("#trade_post_fee_details").DbPageBind("finance.TradePostFee.postFeeDetails", new object[] { platformId, tid});
					return;
				}
				if (name == "trade_post_fee_details_bad")
				{
					this.Q("#trade_post_fee_details_bad").DbPageBind("finance.TradePostFee.postFeeDetails", new object[] { platformId, tid, true});
				}
			}
		}

		[ClickAttribute("#btn_search")]
		private void OnClickSearch()
		{
			// Every element under .flat_bar that has a qp attribute becomes a query parameter,
			// including the two dates set in OnLoad.
			Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
			this.Q("#trade_post_fee_list").DbPageBind("finance.TradePostFee.query", new object[] { queryParam});
		}
	}

	[WindowAttribute(View="finance/settle/sales_trade_mgr.html", Title="订单结算", Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Width=540, Height=320)]
	internal class SalesTradeSettleMgrWindow : BaseWindow<object>
	{
		private ErrorListWindow errorWin = null;

		public SalesTradeSettleMgrWindow()
		{
		}

		protected override void OnLoad()
		{
			this.BindAttach(new Dictionary<string, string>()
			{
				{ "#settle_order_detail_list", "finance.settle.Trade.getDetail"}
			});
			// Unlike the fee window, this window always runs the search on load, with no config
			// check.
			this.OnSearch();
		}

		protected override void OnUnload()
		{
			if (this.errorWin != null)
			{
				this.errorWin.EndDialog(1);
			}
		}

		[ClickAttribute("#btn_search")]
		private void OnSearch()
		{
			Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
			this.Q("#settle_order_list").DbPageBind("finance.settle.Trade.query", new object[] { queryParam});
		}

		[ClickAttribute("#btn_auto_settle")]
		private void OnAutoSettle()
		{
			if (!this.Confirm("确定结算当前待结算订单吗?", "Contoso Suite"))
			{
				return;
			}
			// Runs with no arguments over the orders waiting to be settled. The alert only
			// confirms that the task was submitted, not that settlement finished.
			DB.Call("finance.settle.Trade.autoSettle", new object[0]);
			this.Alert("结算任务已提交,请稍后", false, "Contoso Suite");
		}

		/// <summary>
		/// Runs both on a row click and when the bottom tabs expand, so it rereads the checked row
		/// instead of taking an element argument.
		/// </summary>
		[ClickTR("#settle_order_list")]
		[ExpandedAttribute("#bottom_tabs")]
		private void OnSelectOrder()
		{
			Element element = this.Q("#settle_order_list > tr:checked");
			if (element == null)
			{
				return;
			}
			this.BindTab("#bottom_tabs", new Action<string, Element, int>(this.OnBindTab), element.RecId(), new object[0]);
		}

		/// <summary>
		/// settleOrderId is the row's RecId, forwarded by BindTab. Only the settle_order_detail tab
		/// binds data.
		/// </summary>
		private void OnBindTab(string name, Element el, int settleOrderId)
		{
			if (name != null)
			{
				if (name == "settle_order_detail")
				{
					el.Q("#settle_order_detail_list").DbBind("finance.settle.Trade.getDetail", new object[] { settleOrderId});
				}
			}
		}
	}
	/// <summary>
	/// Passes data both ways to the fee-type window: IsCost selects the list and the title going
	/// in, and TypeId carries the picked row back out.
	/// </summary>
	internal class FaIncomingCostTypeParams
	{
		public int TypeId;

		/// <summary>
		/// Sent to the type query unchanged. Only 1 and 0 change the window title, so -1 and any
		/// other value keep the declared title.
		/// </summary>
		public int IsCost = -1;

		public FaIncomingCostTypeParams()
		{
		}
	}

	[WindowAttribute(View="setting/finance/incomingcost_type.html", Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Title="收入费用类型", Width=800, Height=500)]
	internal class FaIncomingCostTypeWindow : BaseWindow<FaIncomingCostTypeParams>
	{
		public FaIncomingCostTypeWindow()
		{
		}

		/// <summary>
		/// With no args, isCost stays -1 and the window works as a manager; with args, it works as
		/// a picker, as OnClickChg shows.
		/// </summary>
		protected override void OnLoad()
		{
			int isCost = -1;
			if (this.args != null)
			{
				isCost = this.args.IsCost;
				if (isCost == 1)
				{
					this.SetTitle("费用类型");
				}
				else if (isCost == 0)
				{
					this.SetTitle("收入类型");
				}
			}
			this.Q("#fa_incomingcost_list").DbBind("finance.Payment.allIncomingCostType", new object[] { isCost});
		}

		[ClickAttribute("#btn_new")]
		private void OnClickNew()
		{
			// Id 0 opens the edit window in new mode. The list refreshes only when that window
			// returns IDOK, which is 1 in Win32, the value EndDialog(1) returns.
			if (this.DoModal<FaIncomingCostTypeEditWindow, int>(null, 0, null) == IDOK)
			{
				this.Q("#fa_incomingcost_list").DbRefresh();
			}
		}

		[ClickAttribute("#btn_chg")]
		[DblClickTR("#fa_incomingcost_list")]
		private void OnClickChg()
		{
			Element element = this.Q("#fa_incomingcost_list > tr:checked");
			if (element == null)
			{
				this.Alert("请选择要修改的类型", false, "Contoso Suite");
				return;
			}
			// In picker mode, a double-click or the change button returns the row's id through
			// args and closes the window, instead of opening the editor.
			if (this.args != null)
			{
				this.args.TypeId = element.RecId();
				base.EndDialog(1);
				return;
			}
			if (this.DoModal<FaIncomingCostTypeEditWindow, int>(null, element.RecId(), null) == IDOK)
			{
				this.Q("#fa_incomingcost_list").DbRefresh();
			}
		}
	}

	[WindowAttribute(View="setting/finance/incomingcost_type_edit.html", Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Title="类型编辑", Width=340, Height=270)]
	internal class FaIncomingCostTypeEditWindow : BaseWindow<int>
	{
		public FaIncomingCostTypeEditWindow()
		{
		}

		protected override void OnLoad()
		{
			// A positive id loads the existing type and locks is_cost, so an edit cannot turn an
			// income type into a cost type or back. With 0, the form stays empty for a new entry.
			if (this.args > 0)
			{
				Element element = this.Q("#incomingcost_type_info");
				element.DbBind("finance.Payment.getIncomingCostType", new object[] { this.args});
				element.Field("is_cost").SetState(ElementState.STATE_DISABLED, 0, true);
			}
		}

		[ClickAttribute("#btn_save")]
		private void OnClickSave()
		{
			if (!this.Validate("#incomingcost_type_info", true))
			{
				return;
			}
			// Collects only the fields that carry neither a not_update nor a not_insert attribute.
			// The same update call is made with args, whether that is 0 or an existing id.
			Dictionary<string, object> typeInfo = this.Q("#incomingcost_type_info").Inputs("[field]:not([not_update]):not([not_insert])");
			DB.Call("finance.Payment.updateIncomingCostType", new object[] { this.args, typeInfo});
			base.EndDialog(1);
		}
	}
	/// <summary>
	/// CustomerId is the input. The select window fills the other members from the chosen row,
	/// except Area, which it never writes, so Area keeps the value the caller put in.
	/// </summary>
	internal class CustomerAddressParams
	{
		public int RecId;

		public int CustomerId;

		public string Name;

		public string Area = string.Empty;

		public int Province;

		public int City;

		public int District;

		public string Address = string.Empty;

		public string Telno = string.Empty;

		public string Mobile = string.Empty;

		public CustomerAddressParams()
		{
		}
	}

	[WindowAttribute(Title="客户地址选择", View="crm/customer/customer_address.html", Width=600, Height=400, Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_SYSMENU | Style.WS_THICKFRAME)]
	internal class CustomerAddressSelectWindow : BaseWindow<CustomerAddressParams>
	{
		public CustomerAddressSelectWindow()
		{
		}

		protected override void OnLoad()
		{
			// Reads CustomerId from args, so this window needs a non-null args object. The empty
			// string is passed as the call's second argument.
			this.Q("#customer_address_list").DbBind("crm.Customer.getAddress", new object[] { this.args.CustomerId, string.Empty});
		}

		protected override void OnUnload()
		{
		}

		[ClickAttribute("#btn_select")]
		[DblClickTR("#customer_address_list")]
		private void OnClickSelect()
		{
			// Header rows are excluded, so a checked header still leads to the selection prompt.
			Element element = this.Q("#customer_address_list>tr:checked:not(.header)");
			if (element == null)
			{
				this.Alert("请选择地址", false, "Contoso Suite");
				return;
			}
			this.args.RecId = element.RecId();
			this.args.Name = element.Field("name").StringValue;
			// Province, city and district come from the row's data attributes, with 0 when
			// missing. The name and contact fields come from the text of their cells.
			this.args.Province = element.GetData("province", 0);
			this.args.City = element.GetData("city", 0);
			this.args.District = element.GetData("district", 0);
			this.args.Mobile = element.Field("mobile").StringValue;
			this.args.Telno = element.Field("telno").StringValue;
			this.args.Address = element.Field("address").StringValue;
			base.EndDialog(1);
		}
	}

	[WindowAttribute(View="stock/stock_sales/stock_sales_order_consistency_check.html", Title="订单核查", Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Width=700, Height=350)]
	internal class StockSalesOrderConsistencyCheckWindow : BaseWindow<object>
	{
		/// <summary>
		/// Plays the "s" and "f" sounds in ShowErrorMsg. It may be null, and every use checks for
		/// that.
		/// </summary>
		private WaveOut audio;

		/// <summary>
		/// 0 before the first scan of a pair and 1 after it. The first scan sets it, and
		/// OnClickReset clears it.
		/// </summary>
		private int searchTime;

		/// <summary>
		/// 1 when the first scan matched the trade number, 2 when it matched anything else (taken
		/// as the logistics number), and 0 after a reset.
		/// </summary>
		private int orderType;

		/// <summary>
		/// This field and the next hold the trade and logistics numbers returned by the first scan,
		/// so the second scan can be compared with them. A reset sets both back to boxed 0.
		/// </summary>
		private object tradeNoget = 0;

		private object LogisticsNoget = 0;

		private int stockoutId;

		private bool reuseLogisticsNo;

		protected ErrorListWindow errorWin = null;

		/// <summary>
		/// Chooses which of the two element sets in the view is live: plain fields or fields with
		/// goods tiles.
		/// </summary>
		private bool openPicCheck;

		private Element edtTradeNo;

		private Element tradeNOEdt;

		private Element edtLogisticsNo;

		private Element edtLogisticsName;

		private Element edtSendTo;

		private Element edtArea;

		private Element edtAddr;

		private Element txtError;

		/// <summary>
		/// Scale factor for the goods tiles, from 1.0 to 3.0 in steps of 0.1. A decimal is used so
		/// that twenty steps land exactly on 3.0.
		/// </summary>
		private decimal picSize = 1.0m;

		public StockSalesOrderConsistencyCheckWindow()
		{
		}

		protected override void OnLoad()
		{
			this.audio = ControlUtils.LoadStdWave(this, "sfn", false);
			this.openPicCheck = LDB.Cfg.Get("stockout_open_pic_check", false);
			// initPanel must run before any scan or reset, because it assigns every edt* and
			// txtError field that those methods use.
			this.initPanel(this.openPicCheck);
			this.changePicSize();
			this.reuseLogisticsNo = DB.Cfg.Get("stockout_reuse_logistics_no", false);
		}

		protected override void OnUnload()
		{
			if (this.audio != null)
			{
				this.audio.Close();
			}
		}

		private void initPanel(bool isOpenPic)
		{
			// Points every edt* field at either the plain ids or the _pic ids, so the scan logic
			// works the same on both layouts. It ends with a reset, so switching layouts drops any
			// half-finished scan pair.
			this.openPicCheck = isOpenPic;
			if (!isOpenPic)
			{
				this.Q("#pic_close").SetStyleAttr("display", "block", true);
				this.Q("#pic_open").SetStyleAttr("display", "none", true);
				this.Q("#change_pic_size").SetState(ElementState.STATE_DISABLED, 0, true);
				this.edtTradeNo = this.Q("#edt_trade_no");
				this.tradeNOEdt = this.Q("#trade_no");
				this.edtLogisticsNo = this.Q("#logistics_no");
				this.edtLogisticsName = this.Q("#logistics_name");
				this.edtSendTo = this.Q("#edt_sendto");
				this.edtArea = this.Q("#edt_area");
				this.edtAddr = this.Q("#edt_adrr");
				this.txtError = this.Q("#txt_error");
			}
			else
			{
				this.Q("#pic_close").SetStyleAttr("display", "none", true);
				this.Q("#pic_open").SetStyleAttr("display", "block", true);
				// The size button is enabled only in picture mode, and the goods list is cleared
				// so that no tiles from earlier remain.
				this.Q("#change_pic_size").SetState(0, ElementState.STATE_DISABLED, true);
				this.edtTradeNo = this.Q("#edt_trade_no_pic");
				this.tradeNOEdt = this.Q("#trade_no_pic");
				this.edtLogisticsNo = this.Q("#logistics_no_pic");
				this.edtLogisticsName = this.Q("#logistics_name_pic");
				this.edtSendTo = this.Q("#edt_sendto_pic");
				this.edtArea = this.Q("#edt_area_pic");
				this.edtAddr = this.Q("#edt_adrr_pic");
				this.txtError = this.Q("#txt_error_pic");
				this.Q("ul").Clear(true);
			}
			this.OnClickReset();
		}

		[ClickAttribute("[lp_key]")]
		private void OnClickTarget(Element e)
		{
			string lpKey = e.Attr("lp_key");
			// Only the picture-check toggle is handled here, and it switches layouts using the
			// element's boolean value. Other lp_key elements are ignored.
			if (lpKey == "stockout_open_pic_check")
			{
				this.initPanel(e.BoolValue);
			}
		}

		[EventAttribute(Code = 1, Target="#edt_sendto,#edt_adrr,#edt_sendto_pic,#edt_adrr_pic", Cmd=32771)]
		private void OnShowPhone(Element e, MouseArguments evt)
		{
			// Uses the stockout id of the current scan, which is 0 before any scan or after a
			// reset. A report type above 0 first asks for decrypt settings, and cancelling that
			// dialog shows nothing.
			int reportType = (int)DB.Call("sales.Decrypt.getDecryptReportInfo", new object[] { "stockout", this.stockoutId});
			int decryptType = 0;
			int expireDate = 0;
			if (reportType > 0)
			{
				DecryptSettingParam decryptSettingParam = new DecryptSettingParam()
				{
					ReportType = reportType
				};
				if (this.DoModal<DecryptSettingWindow, DecryptSettingParam>(null, decryptSettingParam, null) != IDOK)
				{
					return;
				}
				decryptType = decryptSettingParam.DecryptType;
				expireDate = decryptSettingParam.ExpireDate;
			}
			PddVirtualUtil.OnShowStockoutPlain(e, evt, this.stockoutId, 1, decryptType, expireDate);
		}

		/// <summary>
		/// Returns true and shows the list window when the call returned rows, and the caller then
		/// stops the scan. With an empty list it hides any earlier list window and returns false,
		/// so the scan continues.
		/// </summary>
		private bool ShowErrorList(Window owner, IList errorList)
		{
			CommonUtil.TupleList tupleLists = new CommonUtil.TupleList()
			{
				{ string.Empty, "选择出库单" }
			};
			if (errorList.Count != 0)
			{
				this.errorWin = ErrorListWindow.Show(owner, new ErrorListParams()
				{
					Title = "出库单信息列表",
					Head = new CommonUtil.TupleList()
					{
						{ "order_no", "出库单单号" },
						{ "error", "备注信息" },
						{ "name", "状态" }
					},
					Rows = errorList,
					Key = "order_no",
					Buttons = tupleLists,
					Click = new Action<Window, string>((_, btn) => ErrorListHandle(_ , btn)),
					DblClick = OnDblClickErrorList
				});
				return true;
			}
			this.HideErrorList();
			return false;
		}

		private void OnDblClickErrorList(Window self, Element tr)
		{
			string orderNo = tr.Field("order_no").Text;
			if (string.IsNullOrEmpty(orderNo))
			{
				return;
			}
			this.edtTradeNo.SetValue(orderNo, true);
			this.OnClickInputTradeNO();
		}

		private void ErrorListHandle(Window self, string btnId)
		{
			// Only one button is set up, the one with an empty id, so btnId is not examined; only
			// the selected row matters.
			Element element = self.Q("#error_list").SelectedRow();
			if (element == null)
			{
				return;
			}
			string orderNo = element.Field("order_no").Text;
			this.edtTradeNo.SetValue(orderNo, true);
			this.OnClickInputTradeNO();
		}

		private void HideErrorList()
		{
			if (this.errorWin != null)
			{
				this.errorWin.Hide();
			}
		}

		private string JointName(string oldName, int line)
		{
			if (oldName.Length <= 5)
			{
				return oldName;
			}
			char[] charArray = oldName.ToCharArray();
			string result = string.Empty;
			int length = oldName.Length;
			int lineWidth = 0;
			int lineCount = 1;
			int charIndex = 0;
			while (charIndex < length)
			{
				result = string.Concat(result, charArray[charIndex]);
				if (charArray[charIndex] <= 127)
				{
					lineWidth = lineWidth + 1;
				}
				else
				{
					lineWidth = lineWidth + 2;
				}
				if (lineWidth == 10 || lineWidth == 9)
				{
					result = string.Concat(result, "\r");
					lineWidth = 0;
					lineCount++;
					if (lineCount > line - 1)
					{
						break;
					}
				}
				charIndex++;
			}
			// After a break, charIndex still points at the character already appended, so it is moved
			// past it. At a natural end charIndex becomes length+1, and nothing is appended.
			charIndex++;
			if (length > charIndex)
			{
				return string.Concat(result, oldName.Substring(charIndex, length - charIndex));
			}
			return result;
		}

		[ClickAttribute("#btn_pic_plus")]
		private void OnBtnPicPlus()
		{
			// Starting at 1.0, twenty presses reach exactly 3.0, where the plus button is
			// disabled. Any change re-enables the minus button.
			this.picSize = this.picSize + 0.1m;
			if (this.picSize >= 3m)
			{
				this.Q("#btn_pic_plus").SetState(ElementState.STATE_DISABLED, 0, true);
			}
			this.Q("#btn_pic_minus").SetState(0, ElementState.STATE_DISABLED, true);
			this.changePicSize();
			if (this.picSize >= 3m)
			{
				this.Q("#btn_pic_plus").SetState(ElementState.STATE_DISABLED, 0, true);
			}
		}

		[ClickAttribute("#btn_pic_minus")]
		private void OnBtnPicMinus()
		{
			// The reverse of plus: at 1.0 the minus button is disabled, and each press re-enables
			// plus.
			this.picSize = this.picSize - 0.1m;
			if (this.picSize <= 1m)
			{
				this.Q("#btn_pic_minus").SetState(ElementState.STATE_DISABLED, 0, true);
			}
			this.Q("#btn_pic_plus").SetState(0, ElementState.STATE_DISABLED, true);
			this.changePicSize();
			if (this.picSize <= 1m)
			{
				this.Q("#btn_pic_minus").SetState(ElementState.STATE_DISABLED, 0, true);
			}
		}

		/// <summary>
		/// Stores the size in local config, then scales every tile from a 20px font, 100px width
		/// and 200px height. For example, 1.5 gives 30.0px, 150.0px and 300.0px. It must run again
		/// after tiles are rebuilt, as the scan does.
		/// </summary>
		private void changePicSize()
		{
			this.Q("#pic_size").SetValue(this.picSize.ToString(), true);
			LDB.Cfg.Set("stockout_picsize", this.picSize);
			this.ForEach((Element e) => e.SetStyleAttr("font-size", 20m * this.picSize + "px", true), "ul>li");
			this.ForEach((Element e) => e.SetStyleAttr("width", 100m * this.picSize + "px", true), "ul>li");
			this.ForEach((Element e) => e.SetStyleAttr("height", 200m * this.picSize + "px", true), "ul>li");
		}

		[ClickAttribute("#btn_confirm,#btn_confirm_pic")]
		private void OnClickInputTradeNO()
		{
			string stringValue = this.edtTradeNo.StringValue;
			// An empty scan drops any half-finished pair and asks for a new scan.
			if (string.IsNullOrEmpty(stringValue))
			{
				this.OnClickReset();
				this.ShowErrorMsg("请扫描订单/物流单(出库单)", false);
				return;
			}
			try
			{
				if (this.reuseLogisticsNo && this.ShowErrorList(this, (IList)DB.Call("wms.stockout.Sales.checkPrintStockoutList", new object[] { stringValue})))
				{
					return;
				}
				// The second scan of a pair must be the number that the first scan did not give. A
				// repeat of the first number is reported separately from a mismatch. Either way,
				// the pair resets afterwards, and the result message stays because the reset
				// leaves txtError untouched.
				if (this.searchTime != 0)
				{
					if (this.orderType == 2)
					{
						if (stringValue.Equals(this.tradeNoget))
						{
							this.ShowErrorMsg(string.Concat("订单", this.tradeNoget, " 和 物流单", this.LogisticsNoget, "匹配成功"), true);
						}
						else if (stringValue.Equals(this.LogisticsNoget))
						{
							this.ShowErrorMsg("两次扫描均为物流单号！", false);
						}
						else
						{
							this.ShowErrorMsg(string.Concat("订单", stringValue, " 和 物流单", this.LogisticsNoget, "匹配失败"), false);
						}
					}
					else if (this.orderType == 1)
					{
						if (stringValue.Equals(this.LogisticsNoget))
						{
							this.ShowErrorMsg(string.Concat("订单", this.tradeNoget, " 和 物流单", this.LogisticsNoget, "匹配成功"), true);
						}
						else if (stringValue.Equals(this.tradeNoget))
						{
							this.ShowErrorMsg("两次扫描均为订单号！", false);
						}
						else
						{
							this.ShowErrorMsg(string.Concat("订单", this.tradeNoget, " 和 物流单", stringValue, "匹配失败"), false);
						}
					}
					this.OnClickReset();
				}
				else
				{
					// First scan: looks up the outbound order by either number and fills the
					// header fields. The scan box is then cleared, ready for the second scan.
					IDictionary<string, object> item = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.getTrade", new object[] { stringValue, ScanOperation.NONE});
					CommonUtil.Utils.Fuzzy(item);
					this.edtAddr.SetAttr("fuzzy", string.Empty, true);
					this.edtSendTo.SetAttr("fuzzy", string.Empty, true);
					object tradeNo = item["trade_no"];
					object logisticsNo = item["logistics_no"];
					this.edtTradeNo.SetValue(string.Empty, true);
					this.tradeNOEdt.SetValue(item["trade_no"], true);
					this.edtLogisticsNo.SetValue(item["logistics_no"], true);
					this.edtLogisticsName.SetValue(item["logistics_name"], true);
					this.edtSendTo.SetValue(item["receiver_name"], true);
					this.edtArea.SetValue(item["receiver_area"], true);
					this.edtAddr.SetValue(item["receiver_address"], true);
					this.txtError.SetValue(string.Empty, true);
					this.stockoutId = item["stockout_id"].ToInteger();
					this.searchTime = 1;
					// If the scanned value equals trade_no, the first scan counts as a trade
					// number. Any other match counts as a logistics number, so the second scan
					// must then be the trade number.
					if (tradeNo.Equals(stringValue))
					{
						this.LogisticsNoget = logisticsNo;
						this.tradeNoget = tradeNo;
						this.orderType = 1;
					}
					else
					{
						this.LogisticsNoget = logisticsNo;
						this.tradeNoget = tradeNo;
						this.orderType = 2;
					}
					if (this.openPicCheck)
					{
						IList objs;
						try
						{
							// A failure here returns after the header and first-scan state are
							// already set, so the next scan is treated as the second of the pair.
							objs = (IList)DB.Call("wms.stockout.Sales.getStockoutDetail", new object[] { this.stockoutId});
						}
						catch (Exception exception)
						{
							this.ShowErrorMsg(exception.Message, false);
							this.edtTradeNo.SetState(ElementState.STATE_FOCUS, 0, true);
							return;
						}
						// Each detail row clones the template tile. Its image, spec, goods name,
						// id and quantity are filled in, with the quantity truncated to an int, so
						// 2.0 shows as 2.
						Element element = this.Q("#select_goods_list_template >ul>li");
						Element goodsUl = this.Q("ul");
						goodsUl.Clear(true);
						foreach (IDictionary<string, object> detail in objs)
						{
							decimal qty = (decimal)detail["num"];
							string specNo = (string)detail["spec_no"];
							string imgUrl = (string)detail["img_url"];
							string specName = (string)detail["spec_name"];
							string goodsName = (string)detail["goods_name"];
							int specId = (int)detail["spec_id"];
							Element tile = element.Clone();
							ImageService.SetElement(tile.Field("img_url"), imgUrl, false);
							tile.Field("spec_no").SetText(specNo, true);
							tile.Field("spec_name").SetText(specName, true);
							tile.Field("goods_name").SetText(goodsName, true);
							tile.Field("num").SetText((int)qty, true);
							tile.Field("spec_id").SetText(specId, true);
							goodsUl.Append(tile, true);
						}
						this.changePicSize();
					}
				}
			}
			catch (DbException dbException)
			{
				this.ShowErrorMsg(dbException.Message, false);
				this.edtTradeNo.SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0, true);
			}
		}

		/// <summary>
		/// Success plays "s" and shows blue text, and failure plays "f" and shows red text. Sound
		/// is skipped when audio is null.
		/// </summary>
		private void ShowErrorMsg(string showMsg, bool issucceed)
		{
			if (issucceed)
			{
				if (this.audio != null)
				{
					this.audio.Play("s");
				}
				this.txtError.SetValue(showMsg, true);
				this.txtError.SetStyleAttr("color", "blue", true);
				return;
			}
			if (this.audio != null)
			{
				this.audio.Play("f");
			}
			this.txtError.SetValue(showMsg, true);
			this.txtError.SetStyleAttr("color", "red", true);
		}

		/// <summary>
		/// Clears the fields and the scan-pair state, and clears the tiles in picture mode, but
		/// leaves txtError so the last result remains visible.
		/// </summary>
		[ClickAttribute("#btn_revert,#btn_revert_pic")]
		private void OnClickReset()
		{
			this.edtTradeNo.SetValue(string.Empty, true);
			this.tradeNOEdt.SetValue(string.Empty, true);
			this.edtLogisticsNo.SetValue(string.Empty, true);
			this.edtLogisticsName.SetValue(string.Empty, true);
			this.edtSendTo.SetValue(string.Empty, true);
			this.edtArea.SetValue(string.Empty, true);
			this.edtAddr.SetValue(string.Empty, true);
			this.tradeNoget = 0;
			this.LogisticsNoget = 0;
			this.searchTime = 0;
			this.orderType = 0;
			this.stockoutId = 0;
			if (this.openPicCheck)
			{
				this.Q("ul").Clear(true);
			}
		}
	}

	[WindowAttribute(View="stock/stock_sales/stock_sales_live_report.html", Title="发货监控", Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Width=1024, Height=768)]
	internal class StockSalesLiveReportWindow : BaseWindow<object>
	{
		private int timeId;

		public StockSalesLiveReportWindow()
		{
		}

		protected override void OnLoad()
		{
			this.LoadUnconsignCount();
			// Reloads every 300000 ms, which is five minutes. OnUnload clears the timer id stored
			// here.
			this.timeId = Window.SetInterval(() => this.LoadUnconsignCount(), 300000);
		}

		protected override void OnUnload()
		{
			Window.ClearTimer(this.timeId);
		}

		[SelectChangedAttribute("#sel_warehouse")]
		private void OnWarehouseChange()
		{
			this.LoadUnconsignCount();
		}

		private void LoadUnconsignCount()
		{
			Element element = this.Q("#panel");
			int warehouseId = this.Q("#sel_warehouse").IntegerValue;
			// With no warehouse selected, or on any failed call, every [field] in the panel is
			// blanked instead of keeping stale counts.
			if (warehouseId == 0)
			{
				element.ForEach((Element el) => el.SetValue(string.Empty, true), "[field]");
				return;
			}
			try
			{
				IDictionary<string, object> unconsignInfo = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.getUnconsignOrders", new object[] { warehouseId});
				// Fills the panel's fields from the dictionary that the call returns for the
				// chosen warehouse.
				element.Bind(unconsignInfo, null, null, (string[])null);
			}
			catch (Exception)
			{
				element.ForEach((Element el) => el.SetValue(string.Empty, true), "[field]");
			}
		}
	}
}
