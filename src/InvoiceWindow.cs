/*
 * Edits one invoice order in an HTML-based window. It loads a stored invoice, a server-built
 * preview for a chosen trade, or an empty form, and lets the user edit detail rows whose amounts
 * are recalculated on lost focus. It saves through create or update database calls. Detail rows
 * live under #invoice_detail, and row attributes carry state between handlers: "changed" marks
 * rows to send and "deleted" marks stored rows to remove, while RefreshAmount rebuilds the header
 * totals from the rows after each edit. Provider, invoice kind and invoice type handlers cascade,
 * showing or hiding options from the provider's platform type, and a whole-order discount can be
 * shared across rows by amount or by quantity, with the rounding remainder put on one row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control {
	/// <summary>
	/// InvoiceParams arrive as args, and OnLoad uses them to choose between edit, from-trade and
	/// blank modes.
	/// </summary>
	[Window(View = "finance/invoice/invoice_edit.html", Title = "新建发票", Style = Style.WS_THICKFRAME, Width = 1024, Height = 768)]
	class InvoiceWindow : BaseWindow<InvoiceParams> {
		/// <summary>
		/// Id of the stored invoice being edited. 0 means a new invoice: SaveOrder then calls
		/// create, checks available quantities, and LoadDetails fills the available_num column.
		/// </summary>
		private int invoiceOrderId;
		/// <summary>
		/// Trade the invoice is for; it is sent as trade_id on save, and OnAddAllGoods refuses to
		/// run while it is 0.
		/// </summary>
		private int tradeId;
		private int shopId;
		/// <summary>
		/// Passed to the create call; when above 0 the dialog ends with 1 after a successful save
		/// instead of showing the success alert.
		/// </summary>
		private int autoId;
		/// <summary>
		/// invoice_mask of a stored invoice, set only by LoadInvoiceOrder; OnAddAllGoods asks for
		/// an extra confirmation when its 2 bit is set.
		/// </summary>
		private int mask;
		/// <summary>
		/// Taken from the loaded invoice or trade model and sent with the header; when it is 1,
		/// LoadDetails records each row's tid, which OnAddAllGoods then requires.
		/// </summary>
		private int dimension;
		/// <summary>
		/// tid of the last loaded detail row when dimension is 1, otherwise left empty;
		/// OnClickReset empties it again.
		/// </summary>
		private string tid = string.Empty;
		/// <summary>
		/// platform_id of the last row LoadDetails handled; OnAddAllGoods passes it to
		/// getInvoiceDetailInfo.
		/// </summary>
		private int platformId;
		/// <summary>
		/// Provider platform type, first from args and later from OnProviderChanged; the kind and
		/// type handlers compare it with 401 and 402 to decide which options to show.
		/// </summary>
		private int platformType;

		/// <summary>
		/// The detail table; its first child is the header row, which is why CheckInvoiceValid
		/// needs more than one child.
		/// </summary>
		[Bind("#invoice_detail")]
		private Element elInvoiceDetail;

		/// <summary>
		/// Header area that server models are bound into; its fields form the head dictionary on
		/// save.
		/// </summary>
		[Bind("#invoice_info")]
		private Element invoiceInfo;

		private const int BUSINESS_TYPE_PERSONAL = 1;
		/// <summary>
		/// CheckInvoiceValid requires a payer register number when business_type equals this value.
		/// </summary>
		internal const int BUSINESS_TYPE_COMPANY = 2;




		/// <summary>
		/// Cached from configuration in OnLoad, default false; while false, provider type 401 hides
		/// the #digital_e_inovice option both beside the kind choice and in the type popup.
		/// </summary>
		private bool showBaiwangDigitEInvoice;

		/// <summary>
		/// Picks one of three modes from args: editing a stored invoice when InvoiceId is positive,
		/// building from a trade when TradeId is positive, otherwise a blank form that only fills
		/// payee and provider defaults.
		/// </summary>
		protected override void OnLoad() {
			showBaiwangDigitEInvoice = DB.Cfg.Get("show_baiwang_digit_e_invoice", false);
			if (Q("#trade_ext_switch").BoolValue) {
				Q("#trade_ext_more").SetStyleAttr("display", "none");
			}

			// The share-type choice is kept in local config; the share button shows the chosen
			// option's text and stores its value in select_type, and that option is hidden so the
			// menu lists only the others.
			int shareType = LDB.Cfg.Get("invoice_order_share_type", 0);
			Q("#btn_share").SetText(Q(string.Format("option[btn_share_type={0}]", shareType)).GetText()).SetAttr("select_type", shareType);
			Q(string.Format("option[btn_share_type={0}]", shareType)).SetStyleAttr("display", "none");

			// Edit mode locks the trade button and removes the available-quantity columns, since
			// SaveOrder only checks that limit for new invoices.
			if (args != null && args.InvoiceId > 0) {
				this.platformType = args.platformType;
				this.invoiceOrderId = args.InvoiceId;
				Q("#btn_reset").SetStyleAttr("display", "none");
				ForEach(e => {
					e.SetState(ElementState.STATE_DISABLED, 0);
				}, "#btn_trade");
				ForEach(e => {
					e.Destroy();
				}, "td[hf=available_num], td[field=available_num]");
				LoadInvoiceOrder(invoiceOrderId);
				// The kind and type handlers run after binding so the shown options match the
				// stored invoice; payee and provider handlers are not run here, so the bound
				// operator names stay as loaded.
				OnInvoiceKindChanged(Q("[field=invoice_kind]"));
				OnInvoiceTypeChanged(Q("[field=invoice_type]"));
				SetTitle("修改发票");
				this.Maximize();
			} else if (args != null && args.TradeId > 0) {
				this.platformType = args.platformType;
				this.tradeId = args.TradeId;
				this.autoId = args.AutoId;
				Q("#btn_reset").SetStyleAttr("display", "none");
				Q("#btn_trade").SetState(ElementState.STATE_DISABLED, 0);
				bool isClose = false;
				// A failed trade load shows the error and closes the dialog with 7 rather than
				// leaving a half-filled form.
				try {
					LoadTrade(false);
				}catch(Exception ex) {
					isClose = true;
					ShowException(ex);
				}
				if (isClose) {
					this.EndDialog(7);
					return;
				} else {
					// LoadTrade(false) passed provider 0 to the server, so these handlers now fill
					// payee names and apply provider kind rules from the values just bound.
					this.OnPayeeChanged(this.Field("payee_id"));
					this.OnProviderChanged(this.Field("provider_id"));
					this.Maximize();
				}				
			} else {
				this.OnPayeeChanged(this.Field("payee_id"));
				this.OnProviderChanged(this.Field("provider_id"));
			}
		}

		protected override void OnUnload() {
		}

		/// <summary>
		/// Binds the stored invoice into the header and trade panel and keeps its trade, shop, mask
		/// and dimension in fields. It then loads its stored rows as a RowSet, which keeps their
		/// rec_id and leaves them without the changed mark.
		/// </summary>
		private void LoadInvoiceOrder(int orderId) {
			//加载订单信息
			var invoice = (IDictionary<string, object>)DB.Call("finance.invoice.InvoiceOrder.getInvoiceForAdapter", orderId);
			invoiceInfo.Bind(invoice);
			tradeId = invoice["trade_id"].ToInteger();
			shopId = invoice["shop_id"].ToInteger();
			mask = invoice["invoice_mask"].ToInteger();
			dimension = invoice["dimension"].ToInteger();

			Q("#trade_ext").SetValue(invoice);

			//加载订单明细
			RowSet detailList = DB.Rows("finance.invoice.InvoiceOrder.getInvoiceOrderDetail", orderId);
			LoadDetails(detailList);

			int status = invoice["status"].ToInteger();
			// Any status other than 10 puts the body into checked mode, disables the header blocks
			// and makes every detail cell read-only.
			if (status != 10) {//未提交
				Q("body").SetAttr("show_mode", "checked");
				ForEach(e => {
					e.SetState(ElementState.STATE_DISABLED, 0);
				}, "#invoice_info > div");

				ForEach(e => {
					e.SetAttr("class", "readonly");
				}, "#invoice_detail td[field]");
			}
		}

		/// <summary>
		/// 检查输入有效性
		/// </summary>
		private bool CheckInvoiceValid() {
			// Header checks run in fixed order: provider, invoice type, register number for
			// companies, then a nonzero invoice amount. Each failure alerts and returns false at
			// once.
			object provider = Q("[field='provider_id']").GetValue();
			if (provider == null || provider.ToInteger() == 0) {
				base.Alert("请选择服务商!");
				return false;
			}

			object invoiceType = Q("[field='invoice_type']").GetValue();
			if (invoiceType == null || invoiceType.ToInteger() == 0) {
				base.Alert("请选择发票类型");
				return false;
			}

			int businessType = Q("[field='business_type']").IntegerValue;
			if (businessType == BUSINESS_TYPE_COMPANY) { //公司必须填纳税人识别码
				string payerRegisterNo = Q("[field='payer_register_no']").StringValue;
				if (payerRegisterNo.Trim() == string.Empty) {
					base.Alert("付款方纳税人识别编号不能为空");
					return false;
				}
			}

			Element invoiceAmount = Q("[field='invoice_amount']");
			if (invoiceAmount.StringValue == string.Empty || invoiceAmount.DecimalValue == 0) {
				base.Alert("实际开票金额不能为空");
				return false;
			}

			// ChildrenCount includes the header row, so at least one more row is required; rows
			// only marked deleted still count here.
			if (elInvoiceDetail.ChildrenCount <= 1) {
				base.Alert("发票明细不能为空");
				return false;
			}

			bool hasError = false;
			string errMsg = string.Empty;
			decimal detailDiscount = 0;
			// Walks rows that are not header, filter or deleted. Each failing check stores its
			// message in errMsg and returns true, while a passing row adds its discount_amount to
			// detailDiscount and returns false.
			elInvoiceDetail.ForEach(element => {
				if (element.Exists("td[field=tax_rate][invalid],td[field=sum_amount][invalid],td[field=discount_amount][invalid]")) {
					hasError = true;
					errMsg = "金额字段录入数据无效";
					return true;
				}

				if (element.Field("item_name").StringValue.Trim() == string.Empty) {
					hasError = true;
					errMsg = "货品名称不能为空";
					return true;
				}

				if (element.Field("unit_name").StringValue.Trim() == string.Empty) {
					hasError = true;
					errMsg = "单位不能为空";
					return true;
				}

				Element num = element.Field("num");
				// The quantity is read as an integer, and a value of 0 is rejected.
				if (num.IntegerValue == 0) {
					hasError = true;
					errMsg = "数量不能为空或者零";
					return true;
				}

				if (element.Field("tax_rate").StringValue.Trim() == string.Empty) {
					hasError = true;
					errMsg = "税率不能为空";
					return true;
				}

				// Only a sum_amount of exactly 0 fails here; negative values pass this check.
				if (element.Field("sum_amount").DecimalValue == 0) {
					hasError = true;
					errMsg = "总价不能为低于0";
					return true;
				}

				if (element.Field("discount_amount").StringValue == string.Empty) {
					hasError = true;
					errMsg = "总折扣不能为空";
					return true;
				}
				detailDiscount += element.Field("discount_amount").DecimalValue;
				return false;
			}, "tr:not(.header):not(.lv_filter):not([deleted])");

			if (hasError) {
				base.Alert(errMsg);
				return false;
			}

			// The header total_discount must equal the rows' discount sum exactly. RefreshAmount
			// writes that sum, so rows with 1.50 and 2.00 need a total of 3.50.
			decimal totalDiscount = Q("[field='total_discount']").DecimalValue;
			if (totalDiscount != detailDiscount) {
				base.Alert("明细折扣与总折扣不匹配");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Validates, checks rights for the chosen type and kind, and gathers the header and the
		/// changed rows. It then calls create for a new invoice or update for a stored one, passing
		/// bSubmit through. Returns false whenever the user stops or an error occurs.
		/// </summary>
		protected bool SaveOrder(bool bSubmit) {
			if (!CheckInvoiceValid())
				return false;

			Dictionary<string, object> head = Q("#invoice_info").Fields(true, "business_type", "payer_name", "payer_register_no",
				"payer_bank", "payer_account", "payer_phone", "payer_email", "payer_address", "invoice_type", "invoice_kind", "payee_id",
				"provider_id", "payee_operator", "payee_receiver", "payee_checker", "remark", "invoice_amount", "goods_amount", "goods_tax", "discount", "discount_tax", "sum_price", "sum_tax", "invoice_remark");
			// checkInvoiceRight returns an empty string when the user holds the needed right.
			string rightMsg = checkInvoiceRight(head["invoice_type"].ToInteger(), head["invoice_kind"].ToInteger());
			if (rightMsg.Length != 0) {
				base.Alert(rightMsg);
				return false;
			}

			// trade_id and dimension come from fields, not the form, so they reflect whatever
			// LoadTrade or LoadInvoiceOrder last set.
			head.Add("trade_id", tradeId);
			head.Add("dimension", dimension);
			List<Dictionary<string, object>> goodsList = new List<Dictionary<string, object>>();
			string[] detailFields = new string[] { "rec_id", "trade_id", "tid", "oid", "platform_id", "item_name", "item_no", "unit_name", "num",
				"tax_code", "spec_id", "price", "sum_price", "tax_rate", "tax", "sum_amount", "discount", "discount_tax", "discount_amount", "platform_discount", "remark", "share_amount", "invoice_mask", "post_amount"};
			bool confirmQuit = false;
			// Only changed, non-deleted rows are sent. For a new invoice each row's num is
			// compared with its available_num: with this config flag on, an excess aborts the
			// save; otherwise the user must confirm, and a refusal sets confirmQuit so the
			// remaining rows are skipped.
			bool disalbeOverinvoicing = DB.Cfg.Get("invoice_num_le_available_num", false);
			ForEach(element => {
				if (confirmQuit) {
					return;
				}
				Dictionary<string, object> detail = element.Fields(true, detailFields);
				if (invoiceOrderId == 0) {
					if (element.Q("[field=available_num]").DecimalValue < detail["num"].ToDecimal(0)) {
						if (disalbeOverinvoicing) {
							base.Alert("[" + detail["item_name"] + "] 的开票数量已超过当前可开票数量，不允许保存，请修改后重试。");
							confirmQuit = true;
							return;
						}
						if (!Confirm("[" + detail["item_name"] + "]的开票数量超出了可开票数量，是否确认保存？")) {
							confirmQuit = true;
							return;
						}
					}
				}
				goodsList.Add(detail);
			}, "#invoice_detail > tr[changed]:not([deleted]):not(.header)");
			if (confirmQuit) {
				return false;
			}
			// Deleted rows that have a rec_id are collected; rows never stored have rec_id 0 and
			// are skipped. Only the update call uses this list.
			List<int> deleteGoodsList = new List<int>();
			ForEach(element => {
				int rec_id = element.RecId();
				if (rec_id == 0) { //新增的，删除时不传
					return;
				}
				deleteGoodsList.Add(rec_id);
			}, "#invoice_detail > tr[deleted]");

			bool showResult = true;
			// For a new invoice each ignore option adds a confirmation: one for reinvoicing when
			// the trade panel carries a positive invoice_id, one for an order that may be
			// refunded.
			if (invoiceOrderId == 0) {
				bool ignoreInvoiceTradeOnly = Q("#ignore_invoice_trade_only").BoolValue;
				if (ignoreInvoiceTradeOnly && Q("#trade_ext").GetData("invoice_id", 0) > 0 && !Confirm("订单已经开过发票，是否继续开票？")) {
					return false;
				}
				head["ignore_invoice_trade_only"] = ignoreInvoiceTradeOnly;
				bool ignoreRefund = Q("#ignore_refund").BoolValue;
				if (ignoreRefund && !Confirm("订单可能已退款无需开票，是否确认开票？")) {
					return false;
				}
				try {
					DB.Call("finance.invoice.InvoiceOrder.create", head, goodsList, bSubmit, autoId);
				} catch (DbException dbEx) {
					// A DbException whose SubCode is invoice.success is shown but treated as
					// success, and showResult suppresses the later success alert; any other sub
					// code aborts the save.
					if (dbEx.SubCode == "invoice.success") {
						showResult = false;
						ShowException(dbEx);
					}else {
						ShowException(dbEx);
						return false;
					}
				}
			} else {
				head.Add("invoice_order_id", invoiceOrderId);
				DB.Call("finance.invoice.InvoiceOrder.update", head, goodsList, deleteGoodsList, bSubmit);
			}

			// Editing, or a window opened with an autoId, closes with 1; otherwise the window
			// stays open and shows the result.
			if (invoiceOrderId > 0 || autoId > 0) {
				this.EndDialog(1);
			}else if(showResult){
				base.Alert(bSubmit ? "保存并提交成功" : "保存成功");
			}
			return true;
		}

		/// <summary>
		/// After a successful save the form is cleared for the next invoice, even when SaveOrder
		/// has already ended the dialog.
		/// </summary>
		[Click("#btn_save")]
		protected void OnClickSave() {
			if (SaveOrder(false))
				OnClickReset();
		}

		[Click("#btn_submit")]
		protected void OnClickSubmit() {
			if (SaveOrder(true))
				OnClickReset();
		}

		/// <summary>
		/// Clears the rows, the ids that tie the form to an invoice or trade, and the header
		/// inputs; mask, autoId and platformType keep their values.
		/// </summary>
		[Click("#btn_reset")]
		protected void OnClickReset() {
			elInvoiceDetail.ListViewClear();
			invoiceOrderId = 0;
			tradeId = 0;
			shopId = 0;
			tid = string.Empty;
			platformId = 0;
			dimension = 0;

			this.ForEach(e => {
				e.SetValue(string.Empty);
			}, "#invoice_info edit, [field='invoice_remark'], #trade_ext plaintext");

			this.ForEach(e => {
				e.SetValue(0);
			}, "[field='provider_id'],[field='payee_id'],[field='invoice_kind']");
		}

		/// <summary>
		/// Opens trade selection with windowType 1. On OK the rows are cleared before
		/// LoadTrade(true) builds a preview using the currently chosen provider.
		/// </summary>
		[Click("#btn_trade")]
		protected void OnSelectTrade() {
			TradeSelectParams param = new TradeSelectParams();
			param.windowType = 1;

			if (this.DoModal<TradeSelectWindow, TradeSelectParams>(null, param) != Window.IDOK)
				return;
			elInvoiceDetail.ListViewClear();
			tradeId = param.TradeId;

			LoadTrade(true);
		}

		/// <summary>
		/// Both paths bind the model into the header and trade panel and store its invoice_id on
		/// the panel for SaveOrder's reinvoice check. Each then loads the model's detail_list as
		/// preview rows and refreshes the totals.
		/// </summary>
		private void LoadTrade(bool hasProvider) {
			int payeeId = this.Field("payee_id").IntegerValue;
			int providerId = 0;
			if (hasProvider) {
				providerId = this.Field("provider_id").IntegerValue;
			}

			bool ignoreCreateType = Q("#ignore_create_type").BoolValue;
			// This local dimension shadows the field. A value of 0 builds the preview from the
			// whole trade, and any other value builds it from one source tid; the field is set
			// from the returned model instead.
			int dimension = (int)DB.Call("finance.invoice.InvoiceOrder.getTradeDimension", tradeId);
			bool ignoreRefund = Q("#ignore_refund").BoolValue;
			if (dimension == 0) { //拆分发票
				var model = (IDictionary<string, object>)DB.Call("finance.invoice.InvoiceOrder.makeInvoiceByTradeAdapter", tradeId, payeeId, providerId, ignoreCreateType, ignoreRefund);
				invoiceInfo.Bind(model);
				shopId = model["shop_id"].ToInteger();
				this.dimension = model["dimension"].ToInteger();
				Q("#trade_ext").Bind(model);
				Q("#trade_ext").SetData("invoice_id", model["invoice_id"]);

				List<object> goods = (List<object>)model["detail_list"];
				LoadDetails(goods);
				RefreshAmount();
			}else {
				string mergeInvoiceTid = string.Empty;
				int tidPlatformId = 0;
				RowSet tidRows = DB.Rows("finance.invoice.InvoiceOrder.getTradeTidList", tradeId);
				// With exactly one source tid it is used directly. With none or several the user
				// picks one, and cancelling leaves mergeInvoiceTid empty, so nothing is loaded.
				if (tidRows.Count == 1) { // 可能为空、为1不处理
					RowSet rows = tidRows;
					IDictionary<string, object> tmpRow = rows[0];
					mergeInvoiceTid = tmpRow["src_tid"].ToString();
					tidPlatformId = tmpRow["platform_id"].ToInteger();
				}else {
					var param = new InvoiceSelectTidParams();
					param.tradeId = tradeId;
					if (this.DoModal<InvoiceSelectTidWindow, InvoiceSelectTidParams>(null, param) == Window.IDOK) {
						mergeInvoiceTid = param.tid;
						tidPlatformId = param.platformId;
					}
				}

				if (!string.Empty.Equals(mergeInvoiceTid)) {
					var model = (IDictionary<string, object>)DB.Call("finance.invoice.InvoiceOrder.makeInvoiceByTid", mergeInvoiceTid,tidPlatformId, tradeId, payeeId, providerId, ignoreCreateType, ignoreRefund);
					invoiceInfo.Bind(model);
					shopId = model["shop_id"].ToInteger();
					this.dimension = model["dimension"].ToInteger();
					Q("#trade_ext").Bind(model);
					Q("#trade_ext").SetData("invoice_id", model["invoice_id"]);
					
					List<object> goods = (List<object>)model["detail_list"];
					LoadDetails(goods);
					RefreshAmount();
				}
			}
		}


		/// <summary>
		/// Accepts two shapes: a RowSet of stored rows, which keep their rec_id, or a
		/// List&lt;object&gt; preview, whose rows get rec_id 0 and the changed mark so SaveOrder
		/// sends them. Any other type adds nothing. Each row is bound into the #invoice_detail_temp
		/// template and cloned, so one template serves every row.
		/// </summary>
		private void LoadDetails(object detailList) {
			if (detailList is RowSet) { //货品明细表
				foreach (IDictionary<string, object> detail in detailList as RowSet) {
					Element model = Q("#invoice_detail_temp > tr");
					model.Bind(detail, "rec_id");
					// available_num starts as the row's own num for new invoices; in edit mode
					// that column has been destroyed.
					if (invoiceOrderId == 0)
						model.Q("[field=available_num]").SetValue(detail["num"]);

					Element row = model.Clone();
					row.AppendTo(elInvoiceDetail).SetData("rec_id", detail["rec_id"].ToInteger())
						.SetData("trade_id", detail["trade_id"].ToInteger())
						.SetData("platform_id", detail["platform_id"].ToInteger())
						.SetData("platform_discount", detail["platform_discount"])
						.SetData("share_amount", detail["share_amount"])
						.SetData("invoice_mask", detail["invoice_mask"])
						.SetData("spec_id", detail["spec_id"])
						.SetData("post_amount", detail["post_amount"]);
						
					// Rows with no platform_id and no share_amount lose the edit attribute and
					// have num, tax_rate and discount_amount disabled.
					if (row.GetData("platform_id", 0) == 0 && row.GetData("share_amount", (decimal)0) == 0) {
						row.RemoveAttr("edit");
						row.Field("num").SetState(ElementState.STATE_DISABLED, 0);
						row.Field("tax_rate").SetState(ElementState.STATE_DISABLED, 0);
						row.Field("discount_amount").SetState(ElementState.STATE_DISABLED, 0);
					}
					// Overwritten on every row, so platformId and tid end up holding the last
					// row's values.
					this.platformId = detail["platform_id"].ToInteger();

					if (this.dimension == 1) {
						this.tid = detail["tid"].ToString();
					}						
				}
			}else if(detailList is List<object>){ //预览
				foreach(IDictionary<string, object> detail in detailList as List<object>) {
					Element model = Q("#invoice_detail_temp > tr");
					model.Bind(detail);
					// Marked changed on the template before cloning so the clone carries the mark.
					model.SetAttr("changed", string.Empty);
					if (invoiceOrderId == 0)
						model.Q("[field=available_num]").SetValue(detail["num"]);

					Element row = model.Clone();
					row.AppendTo(elInvoiceDetail).SetData("rec_id", 0)
						.SetData("trade_id", detail["trade_id"].ToInteger())
						.SetData("platform_id", detail["platform_id"].ToInteger())
						.SetData("platform_discount", detail["platform_discount"])
						.SetData("share_amount", detail["share_amount"])
						.SetData("invoice_mask", detail["invoice_mask"])
						.SetData("spec_id", detail["spec_id"])
						.SetData("post_amount", detail["post_amount"]);
					if (row.GetData("platform_id", 0) == 0 && row.GetData("share_amount", (decimal)0) == 0) {
						row.RemoveAttr("edit");
						row.Field("num").SetState(ElementState.STATE_DISABLED, 0);
						row.Field("tax_rate").SetState(ElementState.STATE_DISABLED, 0);
						row.Field("discount_amount").SetState(ElementState.STATE_DISABLED, 0);
					}
					this.platformId = detail["platform_id"].ToInteger();
					if (this.dimension == 1) {
						this.tid = detail["tid"].ToString();
					}
				}
			}
		}

		/// <summary>
		/// Replaces all rows with the items the server returns for the trade. It needs a trade and,
		/// when dimension is 1, a tid from loaded rows, and a set 2 bit in mask triggers a second
		/// confirmation.
		/// </summary>
		[Click("#btn_add_all")]
		protected void OnAddAllGoods() {
			if (tradeId == 0) {
				base.Alert("请选择订单");
				return;
			}
			if (this.dimension == 1 && tid == string.Empty) {
				base.Alert("原始单没有需要开票的明细");
				return;
			}
			if (!Confirm("确定将订单对应原始单下所有未退款货品都添加进来吗？"))
				return;
			if ((mask & 2) != 0 && !Confirm("该发票已经进行过整合开票，再次引入全部未退款货品可能会导致单张订单开票金额增多，确认要引入吗？"))
				return;

			int payeeId = this.Field("payee_id").IntegerValue;
			bool ignoreCreateType = Q("#ignore_create_type").BoolValue;
			IList details = (IList)DB.Call("finance.invoice.InvoiceOrder.getInvoiceDetailInfo", tradeId, tid, platformId, shopId, payeeId, ignoreCreateType, this.platformType);

			// In edit mode stored rows are marked deleted instead of removed so update can delete
			// them; a new invoice just clears the table.
			if (invoiceOrderId > 0)
				DeleteGoods("tr:not(.header)");
			else
				elInvoiceDetail.ListViewClear();

			LoadDetails(details);
			RefreshAmount();
		}

		[Click("#btn_ref")]
		protected void OnClickSelectPayer() {
			PayerParams param = new PayerParams();
			param.payerId = 0;
			if (this.DoModal<InvoicePayerMgrWindow, PayerParams>(null, param) == Window.IDOK) {
				LoadPareeInfo(param.payerId);
			}
		}

		/// <summary>
		/// Payer ids of 0 or below load nothing.
		/// </summary>
		private void LoadPareeInfo(int payerId) {
			if (payerId <= 0) {
				return;
			}
			var payer = (IDictionary<string, object>)DB.Call("finance.invoice.Payer.get", payerId);
			Q("#payer_info").Bind(payer);
		}

		[Click("#btn_delete")]
		protected void OnDeleteGoods() {
			// Only checked rows are passed on, and the user must confirm first.
			if (elInvoiceDetail.NoneSelectedRow()) {
				base.Alert("请选择需要删除的货品");
				return;
			}
			if (!Confirm("确定删除选中货品吗？"))
				return;
			DeleteGoods("tr:not(.header):checked");
			RefreshAmount();
		}

		/// <summary>
		/// Stored rows (rec_id not 0) get the deleted attribute and are unchecked, so totals,
		/// validation and save skip them while SaveOrder still lists them for deletion. Unsaved
		/// rows are destroyed only after the walk ends, so rows are not removed while ForEach is
		/// visiting them.
		/// </summary>
		private void DeleteGoods(string selector) {
			List<Element> deletingList = new List<Element>();
			elInvoiceDetail.ForEach(element => {
				if (element.RecId() != 0) {
					element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED);
				}else {
					deletingList.Add(element);
				}
			}, selector);

			deletingList.ForEach(e => {
				e.Destroy();
			});
		}

		/// <summary>
		/// Recomputes unit price as sum_price divided by num, passed through ToString(6, false) and
		/// back; sum_price 100 with num 4 gives 25. Totals are not refreshed and the row is not
		/// marked changed.
		/// </summary>
		[LostFocus("#invoice_detail [field='num']")]
		protected void OnModifyNum(Element e) {
			Element row = e.SelectParent("tr");
			Element num = row.Field("num");
			if (num.StringValue == string.Empty || num.IntegerValue == 0) {
				base.Alert("数量不能为空或者0");
				return;
			}
			Element sumPrice = row.Field("sum_price");
			if (sumPrice.StringValue.Trim() == string.Empty) {
				base.Alert("总价不能为空");
				return;
			}
			decimal sumPriceValue = sumPrice.DecimalValue;
			decimal price = sumPriceValue / num.IntegerValue;
			row.Field("price").SetValue(price.ToString(6, false).ToDecimal(0));
		}

		[LostFocus("#invoice_detail [field='tax_rate']")]
		protected void OnLostFocusTaxRate(Element e) {
			Element row = e.SelectParent("tr");
			Element taxRate = e.Field("tax_rate");
			if (taxRate.StringValue == string.Empty) {
				base.Alert("税率不能为空");
				return;
			}
			decimal taxRateValue = taxRate.DecimalValue;

			Element sumAmount = row.Field("sum_amount");
			if (sumAmount.StringValue.Trim() == string.Empty) {
				base.Alert("总价不能为空");
				return;
			}
			decimal sumAmountValue = sumAmount.DecimalValue;
			decimal sumPrice = setScale(sumAmountValue / (1 + taxRateValue));
			decimal tax = setScale(sumAmountValue - sumPrice);

			decimal num = row.Field("num").DecimalValue;
			if (num != 0) {
				decimal price = sumPrice / num;
				row.Field("price").SetValue(price.ToString(6, false).ToDecimal(0));
			}
			row.Field("tax").SetValue(tax);
			// The comparison runs before sum_price is overwritten, so the row is marked changed
			// only when the net amount really moves.
			if (sumPrice != row.Field("sum_price").DecimalValue) {
				row.SetAttr("changed", string.Empty);
			}
			row.Field("sum_price").SetValue(sumPrice);

			Element discountAmount = row.Field("discount_amount");
			// An empty discount_amount stops here, after price, tax and sum_price are written but
			// before the totals are refreshed.
			if (discountAmount.StringValue.Trim() == string.Empty) {
				base.Alert("折扣总额不能为空");
				return;
			}
			decimal discountAmountValue = discountAmount.DecimalValue;
			decimal discount = setScale(discountAmountValue / (1 + taxRateValue));
			decimal tempDiscountTax = setScale(discountAmountValue - discount);

			row.Field("discount_tax").SetValue(tempDiscountTax);
			row.Field("discount").SetValue(discount);
			RefreshAmount();
		}

		/// <summary>
		/// Amounts go through ToString(2, false) and back to decimal; unit prices use the same
		/// pattern with 6.
		/// </summary>
		private decimal setScale(decimal amount) {
			return amount.ToString(2, false).ToDecimal(0);
		}

		[LostFocus("#invoice_detail [field='sum_amount']")]
		protected void OnModifySumAmount(Element e) {
			Element row = e.SelectParent("tr");
			Element sumAmount = row.Field("sum_amount");
			if (sumAmount.StringValue.Trim() == string.Empty) {
				base.Alert("总价不能为空");
				return;
			}
			Element taxRate = row.Field("tax_rate");
			if (taxRate.StringValue.Trim() == string.Empty) {
				base.Alert("税率不能为空");
				return;
			}
			decimal sumAmountValue = sumAmount.DecimalValue;
			decimal taxRateValue = taxRate.DecimalValue;

			decimal sumPriceValue = setScale(sumAmountValue / (1 + taxRateValue));
			decimal tempTax = setScale(sumAmountValue - sumPriceValue);

			decimal num = row.Field("num").DecimalValue;
			if (num != 0) {
				decimal price = sumPriceValue / num;
				row.Field("price").SetValue(price.ToString(6, false).ToDecimal(0));
			}
			row.Field("tax").SetValue(tempTax);
			if (sumPriceValue != row.Field("sum_price").DecimalValue) {
				row.SetAttr("changed", string.Empty);
			}
			row.Field("sum_price").SetValue(sumPriceValue);
			RefreshAmount();
		}

		[LostFocus("#invoice_detail [field='discount_amount']")]
		protected void OnModifyDiscount(Element e) {
			Element row = e.SelectParent("tr");
			Element discountAmount = row.Field("discount_amount");
			if (discountAmount.StringValue.Trim() == string.Empty) {
				base.Alert("折扣总价不能为空");
				return;
			}
			Element taxRate = row.Field("tax_rate");
			if (taxRate.StringValue.Trim() == string.Empty) {
				base.Alert("税率不能为空");
				return;
			}
			decimal discountAmountValue = discountAmount.DecimalValue;
			decimal taxRateValue = taxRate.DecimalValue;

			decimal discount = setScale(discountAmountValue / (1 + taxRateValue));
			decimal tempDiscountTax = setScale(discountAmountValue - discount);

			row.Field("discount").SetValue(discount);
			row.Field("discount_tax").SetValue(tempDiscountTax);
			RefreshAmount();
		}

		/// <summary>
		/// Sums the six amount fields over rows that are not header, filter or deleted, then writes
		/// the header totals. invoice_amount is gross amounts minus gross discounts, while
		/// sum_price and sum_tax are net and tax after discount. Rows of 113 and 56.50 with
		/// discounts 11.30 and 0 give invoice_amount 158.20 and total_discount 11.30.
		/// </summary>
		private void RefreshAmount() {
			decimal totalSumAmount = 0;
			decimal totalSumPrice = 0;
			decimal totalSumTax = 0;

			decimal totalDiscount = 0;
			decimal totalDiscountTax = 0;
			decimal totalDiscountAmount = 0;

			ForEach(element => {
				totalSumAmount += element.Field("sum_amount").DecimalValue;
				totalSumPrice += element.Field("sum_price").DecimalValue;
				totalSumTax += element.Field("tax").DecimalValue;

				totalDiscount += element.Field("discount").DecimalValue;
				totalDiscountTax += element.Field("discount_tax").DecimalValue;
				totalDiscountAmount += element.Field("discount_amount").DecimalValue;
			}, "#invoice_detail > tr:not(.header):not(.lv_filter):not([deleted])");

			    

			Q("[field='invoice_amount']").SetValue(totalSumAmount - totalDiscountAmount);

			Q("[field='goods_amount']").SetValue(totalSumPrice);
			Q("[field='goods_tax']").SetValue(totalSumTax);
			Q("[field='discount']").SetValue(totalDiscount);
			Q("[field='discount_tax']").SetValue(totalDiscountTax);

			Q("[field='sum_price']").SetValue(totalSumPrice - totalDiscount);
			Q("[field='sum_tax']").SetValue(totalSumTax - totalDiscountTax);
			Q("[field='total_discount']").SetValue(totalDiscountAmount);
		}

		/// <summary>
		/// Fills operator, receiver and checker from the payee record; an id of 0 or below leaves
		/// the current names.
		/// </summary>
		[SelectChanged("[field=payee_id]")]
		protected void OnPayeeChanged(Element el) {
			int payeeId = el.IntegerValue;
			if (payeeId > 0) {
				var payee = (IDictionary<string, object>)DB.Call("finance.invoice.Payee.get", payeeId);
				Q("[field='payee_operator']").SetValue(payee["operator_name"]);
				Q("[field='payee_receiver']").SetValue(payee["receiver_name"]);
				Q("[field='payee_checker']").SetValue(payee["checker_name"]);
			}
		}

		[SelectChanged("[field=provider_id]")]
		protected void OnProviderChanged(Element el) {
			int providerId = el.IntegerValue;
			if (providerId > 0) {
				var provider = (IDictionary<string, object>)DB.Call("finance.invoice.InvoiceProvider.get", providerId);
				int platformType = provider["platform_type"].ToInteger();
				Q("[field='invoice_kind']").SetState(0, ElementState.STATE_DISABLED);
				Q("#digital_e_inovice").SetStyleAttr("display", "block");
				if (platformType == 1) { //暖哇
					Q("[field='invoice_kind']").SetValue(1).SetState(ElementState.STATE_DISABLED, 0);
					Q("[field='invoice_type']").SetValue(2);
				}else if(platformType == 403 || platformType == 404 || platformType == 405){  //国际电子发票，国际电子发票，小易乐开，五福云通:  默认开电子发票
					Q("[field='invoice_kind']").SetValue(2).SetState(ElementState.STATE_DISABLED, 0);
				}else {
					Q("[field='invoice_kind']").SetValue(provider["invoice_kind"].ToInteger());
				}

				if (platformType == 401) { //百望
					if (!showBaiwangDigitEInvoice) {
						Q("#digital_e_inovice").SetStyleAttr("display", "none");
					}
				}

				this.platformType = platformType;
				this.OnInvoiceKindChanged(Q("[field='invoice_kind']"));
			}
		}

		[SelectChanged("[field=invoice_kind]")]
		protected void OnInvoiceKindChanged(Element e) {
			// Per the inline note, kinds are 0 paper, 1 electronic and 2 digital. Paper forces
			// type 2 and hides the special option only under platform 402; electronic always
			// forces type 2 and hides the option except under 402; digital always shows it.
			int invoiceKind = e.IntegerValue;
			Q("#special_type").SetStyleAttr("display", "block", false);
			//0:纸质；1：电子；2:电子(数电票 )
			if (invoiceKind == 0) { //纸质，获取不显示专票选项
				if (this.platformType == 402) {
					Q("[field='invoice_type']").SetValue(2);
					Q("#special_type").SetStyleAttr("display", "none");
				}
			}else if (invoiceKind == 1) { //电子,不显示专票选项
				Q("[field='invoice_type']").SetValue(2);
				if (this.platformType != 402) {
					Q("#special_type").SetStyleAttr("display", "none");
				}
			} else {//数电票
				Q("#special_type").SetStyleAttr("display", "block");
			}			
		}

		[SelectChanged("[field=invoice_type]")]
		protected void OnInvoiceTypeChanged(Element e) {
			//全数 2.普票 3.增票  type=3时，国际电子发票、小易乐开、五福云通不能选择增值税专用发票
			Q("popup > #paper_invoice").SetStyleAttr("display", "block");
			Q("popup > #e_invoice").SetStyleAttr("display", "block");
			if (e.IntegerValue == 3) {
				if (this.platformType ==  402) { //国际电子发票		 
					Q("popup > #paper_invoice").SetStyleAttr("display", "none");
				}else if (this.platformType == 401)	{ //百望
					Q("popup > #e_invoice").SetStyleAttr("display", "none");
					if (!showBaiwangDigitEInvoice) {
						Q("popup > #digital_e_inovice").SetStyleAttr("display", "none");
					}
				}
			}			
		}

		[MouseClick("[btn_share_type]")]
		protected void OnClickShareBy(Element e) {
			// Saves the chosen share type to local config and makes the button show it. It then
			// swaps which menu option is hidden and applies the share at once.
			int shareType = e.Attr("btn_share_type").ToInteger();
			LDB.Cfg.Set("invoice_order_share_type", shareType);
			int prvShareType = Q("#btn_share").Attr("select_type").ToInteger();
			Q("#btn_share").SetText(Q(string.Format("[btn_share_type={0}]", shareType)).GetText()).SetAttr("select_type", shareType);
			Q(string.Format("option[btn_share_type={0}]", shareType)).SetStyleAttr("display", "none");
			Q(string.Format("option[btn_share_type={0}]", prvShareType)).SetStyleAttr("display", "block");
			OnClickShare();
		}

		[Click("#btn_share")]
		protected void OnClickShare() {
			//share按钮，不进入菜单设置
			int shareType = Q("#btn_share").Attr("select_type").ToInteger();
			// A plain button click reuses the stored select_type without going through the menu.
			shareAmount(shareType);
		}

		/// <summary>
		/// Spreads the header total_discount over live rows. Type 0 weights each row by its
		/// sum_amount against goods_amount plus goods_tax; any other type weights by quantity. Each
		/// share is setScale(weight / total × discount), split into net and tax with the row's
		/// rate. The discount must be below invoice_amount, and a zero total stops with an alert.
		/// </summary>
		private void shareAmount(int type) {
			decimal totalDiscount = invoiceInfo.Field("total_discount").DecimalValue;
			decimal orderInvoiceAmount = invoiceInfo.Field("invoice_amount").DecimalValue;
			if (orderInvoiceAmount <= totalDiscount) {
				base.Alert("折扣总额必须小于开票金额");
				return;
			}
			decimal leftDiscount = totalDiscount;
			Element last = null;
			bool error = false;
			// last becomes the row with the largest sum_amount, and on ties the first such row
			// stays. Rows of 150 and 50 against a total of 200 with discount 10 get 7.50 and 2.50,
			// leaving nothing over.
			if (type == 0) { //按货品总价
				decimal goodsAmount = invoiceInfo.Field("goods_amount").DecimalValue;
				decimal goodsTax = invoiceInfo.Field("goods_tax").DecimalValue;
				decimal total = goodsAmount + goodsTax;
				if (total == 0) {
					base.Alert("货品总价为0，无法进行金额分摊");
					return;
				}

				ForEach(element => {
					if (error) {
						return;
					}
					Element sumAmount = element.Field("sum_amount");
					if (sumAmount.StringValue.Trim() == string.Empty) {
						base.Alert("总价不能为空");
						error = true;
						return;
					}
					Element taxRate = element.Field("tax_rate");
					if (taxRate.StringValue.Trim() == string.Empty) {
						base.Alert("税率不能为空");
						error = true;
						return;
					}
					decimal sumAmountvalue = sumAmount.DecimalValue;
					decimal taxRateValue = taxRate.DecimalValue;

					decimal discountAmountV = setScale(sumAmountvalue / total * totalDiscount);
					decimal discountSumPrice = setScale(discountAmountV / (1 + taxRateValue));
					decimal tempDiscountTax = setScale(discountAmountV - discountSumPrice);

					element.Field("discount").SetValue(discountSumPrice);
					element.Field("discount_tax").SetValue(tempDiscountTax);
					element.Field("discount_amount").SetValue(discountAmountV);

					leftDiscount -= discountAmountV;			
					element.SetAttr("changed", string.Empty);
					if (last == null || last.Field("sum_amount").DecimalValue < sumAmountvalue) {
						last = element;
					}
				}, "#invoice_detail > tr:not(.header):not(.lv_filter):not([deleted])");
			}else { //按货品数量
				// A first pass checks each row's num and tax_rate and sums the quantities; shares
				// are written only if that pass found no error. In this mode last is simply the
				// final row.
				decimal total = 0;
				ForEach(element => {
					if (error) {
						return;
					}
					Element num = element.Field("num");
					if (num.IntegerValue == 0) {
						base.Alert("数量不能为空或0");
						error = true;
						return;
					}
					Element taxRate = element.Field("tax_rate");
					if (taxRate.StringValue.Trim() == string.Empty) {
						base.Alert("税率不能为空");
						error = true;
						return;
					}
					total += num.DecimalValue;
				}, "#invoice_detail > tr:not(.header):not(.lv_filter):not([deleted])");

				if (total == 0) {
					base.Alert("货品总数量为0，无法进行数量分摊");
					return;
				}
				if (error) {
					return;
				}
				
				ForEach(element => {
					decimal numV = element.Field("num").DecimalValue;
					decimal taxRateValue = element.Field("tax_rate").DecimalValue;

					decimal discountAmountV = setScale(numV / total * totalDiscount);
					decimal discountSumPrice = setScale(discountAmountV / (1 + taxRateValue));
					decimal tempDiscountTax = setScale(discountAmountV - discountSumPrice);

					element.Field("discount").SetValue(discountSumPrice);
					element.Field("discount_tax").SetValue(tempDiscountTax);
					element.Field("discount_amount").SetValue(discountAmountV);
					leftDiscount -= discountAmountV;
					last = element;
					element.SetAttr("changed", string.Empty);
				}, "#invoice_detail > tr:not(.header):not(.lv_filter):not([deleted])");
			}
			if (error) {
				return;
			}

			// Rounding can leave the shares short of or over the discount, and the difference goes
			// onto last, whose gross discount is adjusted and split again into net and tax. For
			// example, three equal rows sharing 10 get two-place shares whose sum cannot be
			// exactly 10, and the last row absorbs the gap.
			if (last != null && leftDiscount != 0) {
				decimal discountAmount = last.Field("discount_amount").DecimalValue;
				decimal taxRate = last.Field("tax_rate").DecimalValue;
				decimal left = setScale(discountAmount + leftDiscount);
				decimal discountTotal = setScale(left / (1 + taxRate));
				decimal discountTax = setScale(left - discountTotal);
				last.Field("discount").SetValue(discountTotal);
				last.Field("discount_tax").SetValue(discountTax);
				last.Field("discount_amount").SetValue(left);
			}

			RefreshAmount();
		}

		/// <summary>
		/// Maps invoice type 2 or 3 and kind 0, 1 or 2 to a right key, returning the matching
		/// message when ModelUtils.HasRight reports that right missing. Any other type or kind, or
		/// a right the user holds, gives an empty string.
		/// </summary>
		public static string checkInvoiceRight(int invoiceType, int invoiceKind) {
			// 受到开票引擎支持属性的限制，当支持的开票类型或开票种类变多时，需要修改本函数
			if (invoiceType == 2) { //普票
				if (invoiceKind == 0 && !ModelUtils.HasRight("account_invoice_vat_normal_paper")) { //纸质
					return "没有增值税普票纸票权限";
				}else if (invoiceKind == 1 && !ModelUtils.HasRight("account_invoice_vat_normal_electronic")) { //电子
					return "没有增值税普票电子发票权限";
				}else if (invoiceKind == 2 && !ModelUtils.HasRight("account_invoice_vat_normal_digital_electronic")) { //数电票（全电票）
					return "没有增值税普票数电票(全电票)权限";
				}
			}else if(invoiceType == 3) {
				if (invoiceKind == 0 && !ModelUtils.HasRight("account_invoice_vat_special_paper")) { //纸质
					return "没有增值税专票纸票权限";
				}else if (invoiceKind == 1 && !ModelUtils.HasRight("account_invoice_vat_special_electronic")) { //电子
					return "没有增值税专票电子发票权限";
				}else if (invoiceKind == 2 && !ModelUtils.HasRight("account_invoice_vat_special_digital_electronic")) {
					return "没有增值税专票数电票(全电票)权限";
				}
			}
			return string.Empty;
		}
	}
}
