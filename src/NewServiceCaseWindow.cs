/*
 * Drives one window for entering, editing or viewing an oa task (service case) record, built on an
 * HTML view that the handlers read and fill through CSS-style selectors. OnLoad picks a mode from
 * the TaskParams args: blank/new with optional prefills, modify, or read-only view, each loading a
 * stored row. Linked-document pickers, template models, responsible-person selection, images and
 * two chat trees (dd and wx) all write into form elements. OnSave then gathers those elements into
 * one dictionary for oa.Task.create or oa.Task.modify. Much state lives in element attributes, not
 * fields: responsible_ids, order_id and shop_id ride on their edits beside the displayed text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
	[Window(View = "oa/servicecase_new.html", Title = "新建事务",
		Style = Style.WS_VISIBLE | Style.WS_CAPTION,Width = 960, Height = 640, ExStyle = ExStyle.WS_EX_ACCEPTFILES)]
	class NewServiceCaseWindow : BaseWindow<TaskParams>
	{
		public NewServiceCaseWindow() { }

		/// <summary>
		/// Branches on args: non-null and not new means an existing task loaded by rec id (modify)
		/// or by order id plus order type (view). Null args or a new case gets a default deadline
		/// and, when args exist, prefilled order and object fields. Order-type-driven button
		/// visibility and custom properties are then applied to every mode.
		/// </summary>
		protected override void OnLoad()
		{
			if (args != null && !args.isNewServiceCase)
			{
				Row rowMain;
				if (args.isModifiedServiceCase)
				{
					rowMain = DB.Row("oa.Task.queryByRecId", args.recId);
				}
				else
				{
					rowMain = DB.Row("oa.Task.queryByTradeId", args.orderID, args.orderType);
				}
				Q("#servicecase_info").Bind(rowMain);
				
				// The displayed value is the names list while the ids list rides on the attribute;
				// OnChoseResponsible, RefreshTaskInfoByModel and OnSave all read the ids from this
				// attribute.
				Q("[field='responsible_id']")
					.SetAttr("responsible_ids", rowMain["responsible_ids"])
					.SetValue(rowMain["responsible_names"]);
				// Split on an empty column yields a one-element list holding "", which InitTree
				// tests at index 0 to skip an unused tree.
				var chatIdList = new List<string>(rowMain["dd_chat_ids"].ToString().Split(','));
				var memIdList = new List<string>(rowMain["dd_mem_ids"].ToString().Split(','));
				var wx_chat_ids = new List<string>(rowMain["wx_chat_ids"].ToString().Split(','));
				var wx_mem_ids = new List<string>(rowMain["wx_mem_ids"].ToString().Split(','));
				InitTree(Q("#dd_tree"), chatIdList, memIdList);
				InitTree(Q("#wx_tree"), wx_chat_ids, wx_mem_ids);
				// Only the id attribute is set here; OnSave reads shop_id from this attribute, so
				// a missing one is sent as 0.
				if (rowMain["shop_id"].ToInteger() > 0)
				{
					Q("edit[field='shop_name']")
						.SetAttr("shop_id", rowMain["shop_id"].ToInteger());
				}
				//清空上下文菜单中的图片菜单
				Q("#image_area").A("div").ForEach(element => element.Destroy());
				//图片
				if (!string.IsNullOrEmpty(args.imageUrls))
				{
					var imageArea = Q("#image_area");
					// OnSave stores urls joined by single spaces with a trailing space, e.g. "u1
					// u2 " splits to u1, u2 and "", and the empty entry is skipped below.
					var images = args.imageUrls.Split(' ');
					foreach (var i in images)
					{
						// Each image is a picture inside its own div, the shape that clickDelIcon
						// and OnSave's "#image_area > div > picture" selector expect.
						Element picture = new Element("picture");
						Element div = new Element("div");
						if (!string.IsNullOrEmpty(i))
						{
							div.Append(picture);
							imageArea.Append(div);
							ImageService.SetElement(picture, i);
						}
					}
				}
				if (args.isModifiedServiceCase)
				{
					//修改事务
					SetTitle("修改事务");

					Q("edit[field='order_no']")
						.SetAttr("order_id", args.orderID);
					Q("[field='order_type']")
						.SetState(ElementState.STATE_DISABLED);
				}
				else
				{
					//查看事务
					SetTitle("查看事务");
					// View mode disables every direct div under .form plus the title and body
					// fields, so only the loaded values are shown.
					ForEach(e => e.SetState(ElementState.STATE_DISABLED), ".form > div");
					Q("[field=title]").SetState(ElementState.STATE_DISABLED);
					Q("[field=body]").SetState(ElementState.STATE_DISABLED);
					Q("body").SetAttr("hidden_icon", string.Empty);
				}
			}
			else
			{
				// Deadline defaults to the end of the current session day, e.g. "yyyy-MM-dd
				// 23:59:59"; defval holds the same text as the element's default.
				string date = Session.Now.ToString("yyyy-MM-dd");
				string dt = date + " 23:59:59";
				Q("widget[field='deadline']")
					.SetValue(dt)
					.SetAttr("defval", dt);
				if (args != null)
				{
					if (args.orderType > 0)
					{
						// Warns when tasks already exist for this order, using the same count
						// query as the order pickers.
						if (args.orderID > 0)
						{
							//检查订单的事务数量
							int orderExistsCount = (int)DB.Call("oa.Task.exsitsCount", args.orderID, args.orderType);
							CountOrder(orderExistsCount);
						}
						if (!string.IsNullOrEmpty(args.orderNO))
						{
							Q("edit[field='order_no']")
								.SetAttr("order_id", args.orderID)
								.SetValue(args.orderNO);

							// With an order number passed in, the picker button is disabled so the
							// linked order can't be swapped.
							Q("#btn_order_no").SetState(ElementState.STATE_DISABLED);
						}
						if (args.shopID > 0)
						{
							Q("edit[field='shop_name']")
								.SetAttr("shop_id", args.shopID)
								.SetValue(args.shopName);
						}
						if (args.goodsAmount > 0)
							Q("edit[field='order_amount']")
								.SetValue(args.goodsAmount);
						if (args.warehouseID > 0)
							Q("#warehouse").SetValue(args.warehouseID);
						// object_type first follows orderType, then the objectType check below
						// overrides it when positive, so this order of steps sets precedence.
						Q("[field='object_type']").SetValue(args.orderType); // 跨联类型

						Q("[field='order_type']").SetState(ElementState.STATE_DISABLED)
							.SetValue(args.orderType);
					}
					if (args.objectType > 0)
					{
						Q("[field='object_type']")
							.SetValue(args.objectType);
					}
					if (!string.IsNullOrEmpty(args.objectName))
					{
						Q("edit[field='object_name']")
							.SetValue(args.objectName);
					}
					if (args.objectId > 0)
					{
						Q("#object_id")
							.SetValue(args.objectId);
					}
					if (!string.IsNullOrEmpty(args.textarea))
					{
						Q("textarea").SetValue(args.textarea);
					}
				}
			}
			// Read back from the widget so both the bound row and a prefilled order type are seen;
			// this value drives both toggles below.
			int order_type = Q("widget[field='order_type']").IntegerValue;
			//信息获取
			if (order_type == 1)
			{
				Q("#btn_info").SetAttr("style", "display:block");
			}
			else
			{
				Q("#btn_info").SetAttr("style", "display:none");
			}

			//判断是否初始是否加载模型
			bool is_load_model = true;
			if (args != null)
			{
				if (!args.isNewServiceCase)
					is_load_model = false;
			}
			if (is_load_model && (order_type == 1 || order_type == 12 || order_type == 10))
			{
				//显示模板页面
				Q("#btn_use_model").SetAttr("style", "display:block");
				// Maps order type to template category: 1 gives 1, 12 gives 2, and 10 (the only
				// other value reaching here) gives 3.
				Q("#model_list").DbBindSelect("oa.TaskModel.getModelByType", order_type == 1 ? 1 : (order_type == 12 ? 2 : 3));
			}
			else
			{
				//隐藏
				Q("#btn_use_model").SetAttr("style", "display:none");
			}

			// 加载自定义属性
			ControlUtils.LoadCustomPropName(this, CustomAttrType.TASK_LABEL, string.Empty, "#prop");
		}

		protected override void OnUnload()
		{
		}

		[Click("#btn_responsible_id")]
		void OnChoseResponsible(Element e)
		{
			// Preselects the current picks in the picker; the attribute is a comma list like
			// "3,7", parsed to ints.
			string responsible_ids = Q("[field='responsible_id']").Attr("responsible_ids");
			var tp = new EmployeeMultiSelectParams();
			tp.Multiple = true;
			if (!string.IsNullOrEmpty(responsible_ids))
			{
				tp.initEmployeeIds = new HashSet<int>(
					Array.ConvertAll(responsible_ids.Split(',')
					, int.Parse));
			}
			// Leaving the picker without IDOK keeps the current selection unchanged.
			if (DoModal<EmployeeMultiSelectWindow, EmployeeMultiSelectParams>(null, tp) != IDOK)
				return;
			// The ids go to the attribute and the short names to the visible value, keeping the
			// two lists in the same order as the picker returns them.
			string responsible_id = string.Join(",",
				tp.EmployeeIds.ConvertAll(x => x.ToString()).ToArray());
			Q("[field='responsible_id']").SetValue(string.Join(",",
				tp.EmployeeShortNameList.ToArray())).SetAttr("responsible_ids", responsible_id);
		}

		[KeyDown("#image_area")]
		void MonitorImageCopy(Element e, KeyArguments evt)
		{

			// Only the V key is handled; other keys in the image area do nothing.
			if (evt.KeyCode != (uint)KeyCode.VK_V) return;


			// Reads a pasted image into a file; an empty name means nothing usable was pasted, and
			// a null url means the upload produced no address.
			string fn = ImageService.ImagePaste(Hwnd());
			if (string.IsNullOrEmpty(fn)) return;

			string url = ImageService.UploadToCOS(Hwnd(), fn);
			if (url == null) return;

			var picture = new Element("picture");
			Element div = new Element("div");

			div.Append(picture);
			Q("#image_area").Append(div);

			ImageService.SetElement(picture, url);

			Alert("图片上传成功");
		}

		/// <summary>
		/// The SINKING phase lets the div see the mouse-up on its way down to the inner picture, so
		/// the click is caught wherever it lands in the div.
		/// </summary>
		[MouseEvent("#image_area > div", (uint)MouseEvents.UP | (uint)PHASE_MASK.SINKING)]
		void clickDelIcon(Element e, MouseArguments evt)
		{
			// The delete icon is drawn as the div's foreground image; a release outside that box
			// returns, so only a hit on the icon, then a confirmation, removes the div.
			var delIcon = e.GetLocation(ElementAreas.FORE_IMAGE_AREA);
			if (evt.X > delIcon.Right || evt.X < delIcon.Left || evt.Y < delIcon.Top || evt.Y > delIcon.Bottom)
				return;
			if (!Confirm("确定要删除此图片？"))
				return;
			e.Destroy(true);
		}

		/// <summary>
		/// A positive count shows the warning with the count; zero, the default, hides it, which is
		/// how OnReset clears it.
		/// </summary>
		void CountOrder(int orderExistsCount = 0)
		{
			if (orderExistsCount > 0)
			{
				Q("#sp_warning").SetAttr("style", "display:block");
				Q("#order_count").SetValue(orderExistsCount);
			}
			else
			{
				Q("#sp_warning").SetAttr("style", "display:none");
			}
		}

		[GotFocus("#servicecase_info [delay_fill]")]
		private void OnClickGetTaskProp(Element e)
		{

			// Property options are filled when the field first gets focus, using its src attribute
			// as the property index.
			e.FillDelay(CustomAttrType.TASK_LABEL, e.AttrInt("src"));
		}

		[Click("#btn_order_no")]
		void OnChoseOrderNo(Element e)
		{
			// Each supported order type opens its own picker, re-checks how many tasks exist for
			// the chosen document, and copies number, id and related fields into the form; any
			// other type falls through and leaves the form unchanged.
			int current_order_type = Q("widget[field='order_type']").IntegerValue;
			var order_no = Q("edit[field='order_no']");
			if (current_order_type == 1)
			{
				// The trade picker opens on the last three days of the local clock, e.g. now minus
				// 3 days up to now, with fuzzy search on.
				string endTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
				string beginTime = DateTime.Now.AddDays(-3).ToString("yyyy-MM-dd HH:mm:ss");
				var tp = new TradeSelectParams { ttFrom = beginTime, ttTo = endTime, fuzzy = true };
				if (DoModal<TradeSelectWindow, TradeSelectParams>(null, tp) != IDOK)
					return;
				//检查订单的事务数量
				int orderExistsCount = (int)DB.Call("oa.Task.exsitsCount", tp.TradeId, current_order_type);
				CountOrder(orderExistsCount);

				order_no.SetValue(tp.TradeNo)
					.SetAttr("order_id", tp.TradeId);
				Q("edit[field='shop_name']")
					.SetValue(tp.ShopName)
					.SetAttr("shop_id", tp.ShopId);
				Q("edit[field='order_amount']")
					.SetValue(tp.GoodsAmount);
				Q("#warehouse")
					.SetValue(tp.WarehouseId);
				Q("#object_id")
					.SetValue(tp.CustomerId);
				Q("edit[field='object_name']")
					.SetValue(tp.Nickname);
				// Setting object_type here fills the related party directly; OnChoseObjectName
				// uses the same type to pick a selector later.
				Q("[field='object_type']")
					.SetValue(ObjectTypeConst.CUSTOMER);
			}
			else if (current_order_type == 2)
			{
				var tp = new StockTransferSelectParams();
				if (DoModal<StockTransferSelectWindow, StockTransferSelectParams>(null, tp) != IDOK)
					return;
				//检查订单的事务数量
				int orderExistsCount = (int)DB.Call("oa.Task.exsitsCount", tp.TransferId, current_order_type);
				CountOrder(orderExistsCount);

				order_no.SetValue(tp.TransferNo)
					.SetAttr("order_id", tp.TransferId);
				Q("#object_id")
					.SetValue(tp.LogisticsId);
				Q("edit[field='object_name']")
					.SetValue(tp.LogisticsName);
				Q("[field='object_type']")
					.SetValue(ObjectTypeConst.LOGISTICS);
			}
			else if (current_order_type == 4)
			{
				var tp = new StockPdSelectParams();
				if (DoModal<StockPdSelectWindow, StockPdSelectParams>(null, tp) != IDOK)
					return;
				//检查订单的事务数量
				int orderExistsCount = (int)DB.Call("oa.Task.exsitsCount", tp.PdID, current_order_type);
				CountOrder(orderExistsCount);

				order_no.SetValue(tp.PdNO)
					.SetAttr("order_id", tp.PdID);
				Q("#warehouse")
					.SetValue(tp.WarehouseId);
				Q("#object_id")
					.SetValue(tp.creatorId);
				Q("edit[field='object_name']")
					.SetValue(tp.creatorName);
				Q("[field='object_type']")
					.SetValue(ObjectTypeConst.EMPLOYEE);
			}
			else if (current_order_type == 10)
			{
				var tp = new PurchaseOrderSelectParams();
				if (DoModal<PurchaseOrderSelectWindow, PurchaseOrderSelectParams>(null, tp) != IDOK)
					return;
				//检查订单的事务数量
				int orderExistsCount = (int)DB.Call("oa.Task.exsitsCount", tp.SinglePurchaseOrder.PurchaseId, current_order_type);
				CountOrder(orderExistsCount);

				order_no.SetValue(tp.SinglePurchaseOrder.PurchaseNo)
					.SetAttr("order_id", tp.SinglePurchaseOrder.PurchaseId);
				Q("#warehouse")
					.SetValue(tp.SinglePurchaseOrder.WarehouseId);
				Q("#object_id")
					.SetValue(tp.SinglePurchaseOrder.ProviderId);
				Q("edit[field='object_name']")
					.SetValue(tp.SinglePurchaseOrder.ProviderName);
				Q("[field='object_type']")
					.SetValue(ObjectTypeConst.PROVIDER);
			}
			else if (current_order_type == 14)
			{
				var tp = new PurchaseReturnSelectParams();
				if (DoModal<PurchaseReturnSelectWindow, PurchaseReturnSelectParams>(null, tp) != IDOK)
					return;
				// The return id is kept in a local and passed to the count query.
				var returnId = tp.SinglePurchaseReturn.ReturnId;
				//检查订单的事务数量
				int orderExistsCount = (int)DB.Call("oa.Task.exsitsCount", returnId, current_order_type);
				CountOrder(orderExistsCount);

				order_no.SetValue(tp.SinglePurchaseReturn.ReturnNo)
					.SetAttr("order_id", tp.SinglePurchaseReturn.ReturnId);
				Q("#warehouse")
					.SetValue(tp.SinglePurchaseReturn.WarehouseId);
				Q("edit[field='order_amount']")
					.SetValue(tp.SinglePurchaseReturn.TotalFee);
				Q("#object_id")
					.SetValue(tp.SinglePurchaseReturn.ProviderId);
				Q("edit[field='object_name']")
					.SetValue(tp.SinglePurchaseReturn.ProviderName);
				Q("[field='object_type']")
					.SetValue(ObjectTypeConst.PROVIDER);
			}
			else if (current_order_type == 16)
			{
				// Opens the purchase-apply picker with isService set; this branch fills no object
				// id or name, only the object type.
				var tp = new PurchaseApplyParam() { isService = true };
				if (DoModal<PurchaseApplySelectWindow, PurchaseApplyParam>(null, tp) != IDOK)
					return;
				//检查订单的事务数量
				int orderExistsCount = (int)DB.Call("oa.Task.exsitsCount", tp.purchaseApplyID, current_order_type);
				CountOrder(orderExistsCount);

				order_no.SetValue(tp.purchaseApplyNo).SetAttr("order_id", tp.purchaseApplyID);
				Q("#warehouse").SetValue(tp.warehouseID);
				Q("[field='object_type']").SetValue(ObjectTypeConst.EMPLOYEE);
			}
			else if (current_order_type == 30)
			{
				var tp = new StockInOrderSelectParams();
				if (DoModal<StockInOrderSelectWindow, StockInOrderSelectParams>(null, tp) != IDOK)
					return;

				int orderExistsCount = (int)DB.Call("oa.Task.exsitsCount", tp.stockInId, current_order_type);
				CountOrder(orderExistsCount);

				order_no.SetValue(tp.stockInNo).SetAttr("order_id", tp.stockInId);
				Q("#warehouse").SetValue(tp.WarehouseId);
				Q("#object_id").SetValue(tp.logisticsId);
				Q("edit[field='object_name']").SetValue(tp.logisticsName);
				Q("[field='object_type']").SetValue(ObjectTypeConst.LOGISTICS);
			}
			else if (current_order_type == 31)
			{
				var tp = new StockOutOrderSelectParams();
				if (DoModal<StockOutOrderSelectWindow, StockOutOrderSelectParams>(null, tp) != IDOK)
					return;

				int orderExistsCount = (int)DB.Call("oa.Task.exsitsCount", tp.stockOutId, current_order_type);
				CountOrder(orderExistsCount);

				order_no.SetValue(tp.stockOutNo).SetAttr("order_id", tp.stockOutId);
				Q("#warehouse").SetValue(tp.WarehouseId);
				Q("#object_id").SetValue(tp.logisticsId);
				Q("edit[field='object_name']").SetValue(tp.logisticsName);
				Q("[field='object_type']").SetValue(ObjectTypeConst.LOGISTICS);
			}
			else if (current_order_type == 12)//退款单
			{
				var tp = new TradeRefundSelectParams { fuzzy = false };
				if (DoModal<TradeRefundSelectWindow, TradeRefundSelectParams>(null, tp) != IDOK)
					return;
				//检查订单的事务数量
				int orderExistsCount = (int)DB.Call("oa.Task.exsitsCount", tp.RefundId, current_order_type);
				CountOrder(orderExistsCount);

				order_no.SetValue(tp.RefundNo).SetAttr("order_id", tp.RefundId);
				Q("#warehouse").SetValue(tp.WarehouseId);
				Q("edit[field='shop_name']").SetValue(tp.ShopName).SetAttr("shop_id", tp.ShopId);
				Q("edit[field='order_amount']").SetValue(tp.ActualRefundAmount);
				Q("#object_id").SetValue(tp.CustomerId);
				Q("#object_no").SetValue(tp.CustomerNo);
				Q("edit[field='object_name']").SetValue(tp.CustomerName);
				Q("[field='object_type']").SetValue(ObjectTypeConst.CUSTOMER);
			}


			//订单类型为订单、退款单、采购订单时，加载模型及自定义属性
			if (current_order_type == 1 || current_order_type == 12 || current_order_type == 10)
			{
				RefreshTaskInfoByModel();
			}

		}

		[SelectChanged("#model_list")]
		void OnModelListChange()
		{
			RefreshTaskInfoByModel();
		}

		/// <summary>
		/// Fills title, body, mail copy list, responsible people and, when configured, the eight
		/// custom properties from the chosen model and linked order. A model id of -1 (the empty
		/// choice) shows all eight property rows and clears their values, and with no linked order
		/// (order_id 0) nothing changes.
		/// </summary>
		void RefreshTaskInfoByModel()
		{
			int current_order_type = Q("widget[field='order_type']").IntegerValue;
			Int32 orderID = Q("edit[field='order_no']").Attr("order_id").ToInteger();
			int model_id = Q("#model_list").IntegerValue;
			if (model_id == -1)//如果选择的是<空>
			{
				//全部显示
				for (int i = 1; i <= 8; i++)
				{
					Q("#is_display" + i).SetStyleAttr("display", "block");
					Q("#sel_prop" + i).SetValue(string.Empty);
				}
				return;
			}
			if (orderID == 0)
				return;
			// The result is cast to a dictionary whose keys are read below; the order id and type
			// let the query fill order-specific text.
			var result = (IDictionary<string, object>)DB.Call("oa.TaskModel.getInfoByModel", model_id, orderID, current_order_type);
			//标题描述
			Q("[field='body']").SetValue(result["task_info"]);
			//邮箱抄送
			Q("#mail_list").SetValue(result["copy_list"]);
			//责任人
			if (result["responsible_ids"].ToString().Length != 0)
			{
				Q("[field='responsible_id']").SetValue(result["responsible_names"]).SetAttr("responsible_ids", result["responsible_ids"]);
			}
			//标题
			Q("[field='title']").SetValue(result["title"]);
			// Property visibility is applied only when oa_task_model_with_user_prop is on (default
			// false).
			if (DB.Cfg.Get("oa_task_model_with_user_prop", false))
			{
				//自定义属性
				string[] ShowProList = result["data"].ToString().Split(',');
				for (int i = 1; i <= 8; i++)
				{
					if (!ShowProList.Contains(i.ToString()))//包含属性就不隐藏
					{
						Q("#is_display" + i).SetStyleAttr("display", "none");
					}
					else
					{
						Q("#is_display" + i).SetStyleAttr("display", "block");
					}
					Q("#sel_prop" + i).SetValue(result["prop" + i]);
				}
			}
		}

		/// <summary>
		/// Opens the selector matching the current object type and copies name, id and number into
		/// the form; any other type clears those three fields.
		/// </summary>
		[Click("#btn_object_name")]
		void OnChoseObjectName(Element e)
		{
			//根据类型判断弹窗种类
			int object_type = Q("widget[field='object_type']").IntegerValue;
			if (object_type == ObjectTypeConst.PROVIDER)
			{
				var tp = new ProviderSelectParams { AllowSelectAll = false };
				if (DoModal<ProviderSelectWindow, ProviderSelectParams>(null, tp) != IDOK)
					return;
				//设置名称
				Q("edit[field='object_name']").SetValue(tp.ProviderName);
				Q("#object_id").SetValue(tp.ProviderId);
				Q("#object_no").SetValue(tp.ProviderNO);

			}
			else if (object_type == ObjectTypeConst.CUSTOMER)
			{
				var tp = new CustomerSelectParams { fuzzy = false };
				if (DoModal<CustomerSelectWindow, CustomerSelectParams>(null, tp) != IDOK)
					return;
				//设置名称
				Q("edit[field='object_name']").SetValue(tp.CustomerNick);
				Q("#object_id").SetValue(tp.CustomerId);
				Q("#object_no").SetValue(tp.CustomerNo);

			}
			else if (object_type == ObjectTypeConst.LOGISTICS)
			{
				var tp = new LogisticsSelectParams();
				if (DoModal<LogisticsSelectWindow, LogisticsSelectParams>(null, tp) != IDOK)
					return;
				//设置名称
				Q("edit[field='object_name']").SetValue(tp.LogisticsName);
				Q("#object_id").SetValue(tp.LogisticsId);
				Q("#object_no").SetValue(tp.LogisticsNo);
			}
			else if (object_type == ObjectTypeConst.EMPLOYEE)
			{
				var tp = new EmployeeSelectParams();
				if (DoModal<EmployeeSelectWindow, EmployeeSelectParams>(null, tp) != IDOK)
					return;
				//设置名称
				Q("edit[field='object_name']").SetValue(tp.FullName);
				Q("#object_id").SetValue(tp.EmployeeId);
				Q("#object_no").SetValue(tp.EmployeeNo);
			}
			else
			{
				Q("edit[field='object_name']").SetValue(string.Empty);
				Q("#object_id").SetValue(0);
				Q("#object_no").SetValue(string.Empty);
			}
		}

		[SelectChanged("widget[field='object_type']")]
		void OnObjectTypeChange()
		{
			// Clears the related party on type change so an id from another type's table is not
			// saved with the new type.
			Q("edit[field='object_name']").SetValue(string.Empty);
			Q("#object_no").SetValue(string.Empty);
			Q("#object_id").SetValue(0);
		}

		[SelectChanged("widget[field='order_type']")]
		void OnOrderTypeChange()
		{
			//清空
			Q("[field='shop_name']").SetValue("无").SetAttr("shop_id", 0);
			Q("edit[field='order_no']").SetValue(string.Empty).SetAttr("order_id", 0);
			Q("#sp_warning").SetAttr("style", "display:none");

			//订单类型选择订单时，展示信息获取按钮；选择其他内容时，隐藏
			int order_type = Q("widget[field='order_type']").IntegerValue;
			if (order_type == 1)
			{
				Q("#btn_info").SetAttr("style", "display:block");
			}
			else
			{
				Q("#btn_info").SetAttr("style", "display:none");
			}
			//订单备注
			if (order_type == 1 || order_type == 12)
			{
				Q("#ref_remark").SetAttr("style", "display:block");
			}
			else
			{
				Q("#ref_remark").SetAttr("style", "display:none");
			}

			// Unlike OnLoad, this does not check the new-case mode, so changing the type on a
			// loaded task also shows the template list.
			if (order_type == 10 || order_type == 1 || order_type == 12)
			{
				//显示模板页面
				Q("#btn_use_model").SetAttr("style", "display:block");
				Q("#model_list").DbBindSelect("oa.TaskModel.getModelByType", order_type == 1 ? 1 : (order_type == 12 ? 2 : 3));
			}
			else
			{
				Q("#btn_use_model").SetAttr("style", "display:none");
			}
		}

		[Click("#btn_info")]
		void OnClickInfoBygoods()
		{
			// Appends the linked order's detail text below the current body on a new line; without
			// a linked order it alerts and stops.
			Int32 orderID = Q("edit[field='order_no']").Attr("order_id").ToInteger();
			if (orderID > 0)
			{
				var var_list = DB.Call("oa.Task.getInfoByTradeDetail", orderID);
				var old_str = Q("[field='body']").GetValue();
				if (old_str == null)
				{
					old_str = string.Empty;
				}
				// A null result leaves the body untouched.
				if (var_list != null)
				{
					Q("[field='body']").SetValue(old_str + "\r\n" + var_list);
				}
			}
			else
			{
				Alert("请先选择关联订单");
				return;
			}
		}

		[Click("#ref_remark")]
		void OnClickRefRemark()
		{
			Int32 orderID = Q("edit[field='order_no']").Attr("order_id").ToInteger();
			if (orderID > 0)
			{
				int order_type = Q("widget[field='order_type']").IntegerValue;
				// Type 1 reads the trade remark; any other type reaches the refund remark query,
				// and the button is only shown for 1 and 12.
				var var_list = order_type == 1 ? DB.Call("oa.Task.getRemarkByTradeId", orderID) : DB.Call("oa.Task.getRemarkByRefundId", orderID);
				var old_str = Q("[field='body']").GetValue();
				if (old_str == null)
				{
					old_str = string.Empty;
				}
				if (var_list != null)
				{
					Q("[field='body']").SetValue(old_str + "\r\n" + var_list);
				}
			}
			else
			{
				Alert("请先选择关联订单");
				return;
			}
		}

		[Click("#btn_flag")]
		void OnClickFlag()
		{
			// The flag list is refreshed after the dialog whatever its result, so flags edited
			// there show up.
			DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.SERVICE);
			Q("#task_flag").DbRefresh();
		}

		[Click("#btn_save")]
		void OnSave()
		{
			// Checks run in order and any failure stops before saving: form validation, then an
			// invalid order amount reset to zero, an empty title needing confirmation, a required
			// responsible person, then title and body length limits.
			if (!Validate())
				return;
			if (!OnCheckDecimal())
			{
				decimal i = 0;
				this.Field("order_amount").SetValue(i.ToString(4, false), true);
			}
			var task_title = Q("#edt_title").StringValue;
			if (task_title.Equals(string.Empty))
			{
				if (!Confirm("事务标题为空,是否继续新建"))
					return;
			}
			string responsible_ids = Q("[field='responsible_id']").Attr("responsible_ids");
			if (responsible_ids == string.Empty)
			{
				Alert("请选择责任人！");
				return;
			}
			// Collects every field element except those marked not_update or not_insert; the
			// values set below override or add keys the form can't supply directly.
			var content = Q("body").Inputs("[field]:not([not_update]):not([not_insert])");
			if (((string)content["title"]).Length > 50)
			{
				Alert("事务标题不能超过50个字！");
				return;
			}
			// Limits are counted in characters of the string: more than 50 for the title, more
			// than 1024 for the body.
			if (((string)content["body"]).Length > 1024)
			{
				Alert("事务正文不能超过1024个字！");
				return;
			}
			if (string.IsNullOrEmpty((string)content["order_amount"]))
			{
				content["order_amount"] = 0;
			}
			//收集图片
			string imageUrl = string.Empty;
			// Joins the original urls with a space after each, e.g. "u1 u2 ", the format OnLoad
			// splits back apart.
			ForEach(element =>
			{
				var url = element.Attr("original_url");
				imageUrl += (url + " ");
			}, "#image_area > div > picture");
			content["image_urls"] = imageUrl;

			content["shop_id"] = Q("edit[field='shop_name']").AttrInt("shop_id", 0);
			content["object_id"] = Q("#object_id").Value;
			content["order_id"] = Q("edit[field='order_no']").Attr("order_id");
			content["mail_send_list"] = Q("[qp='mail_send_list']").Value;
			//责任人
			string[] resIdArray = Q("[field='responsible_id']").Attr("responsible_ids").Split(',');
			// Several responsible people are stored as -1 with the full id array passed on; one id
			// is stored as itself, e.g. "3,7" gives -1 and "5" gives 5.
			if (resIdArray.Length > 1)
			{
				content["responsible_id"] = -1;
			}
			else
			{
				content["responsible_id"] = resIdArray[0].ToInteger();
			}
			//往来单位编号
			content["object_no"] = Q("#object_no").StringValue;
			// When a related party is chosen but has no number on the form, the number is looked
			// up by type and id.
			if (Q("#object_no").StringValue == String.Empty && Q("#object_id").IntegerValue > 0)
			{
				content["object_no"] = GetObjectNo();
			}
			int[] files = (int[])Q("[qp='mail_send_list']").Value;
			//微信、钉钉
			Dictionary<string, object> cfgDetail = new Dictionary<string, object>();
			// Adds the checked dd and wx chat and member ids as four comma strings.
			putAllDetail(cfgDetail);
			if (args != null && args.isModifiedServiceCase)
			{
				content["rec_id"] = args.recId;
				DB.Call("oa.Task.modify", content, resIdArray, files, cfgDetail);
				Alert("修改成功！");
			}
			else
			{
				//新建事务
				try
				{
					DB.Call("oa.Task.create", content, resIdArray, files, cfgDetail);
				}
				catch (Exception err)
				{
					// The full exception text is shown; only when it contains the marker text
					// checked below does saving go on to the success alert and reset, otherwise it
					// returns with the form unchanged.
					string msg = err.ToString();
					Alert(msg);
					if (!msg.Contains("短信发送："))
					{
						return;
					}
				}
				Alert("保存成功！");

			}
			// The form is cleared after a save; when opened with args the dialog then closes with
			// 1, and without args it stays open for the next entry.
			OnReset();
			if (args != null)
			{
				EndDialog(1);
			}
		}

		/// <summary>
		/// Puts the form back to defaults: edits and dropdowns not marked no_reset, the textarea,
		/// images, deadline, flag, order id and all eight property rows. It then re-runs
		/// OnOrderTypeChange to match button visibility to the reset order type and hides the
		/// existing-task warning.
		/// </summary>
		[Click("#btn_reset")]
		void OnReset()
		{
			//清空输入框
			ForEach(e => e.SetValue(string.Empty), "edit:not(.no_reset)");
			//清空下拉选择框
			ForEach(element =>
			{
				// A dropdown with no options is set to empty; otherwise it takes the first
				// option's value, or 0 if that has none.
				if (element.Q("option") == null)
				{
					//如果下拉框中没有内容，就设置成空
					element.SetValue(string.Empty);
				}
				else
				{
					element.SetValue(element.Q("option").GetData("value", 0));
				}
			}, "widget[type='select-dropdown']:not(.no_reset)");
			//清空邮件内容
			Q("textarea").SetValue(string.Empty);
			//清空上下文菜单中的图片菜单
			Q("#image_area").A("div").ForEach(element => element.Destroy());

			//恢复默认日期
			string date = Session.Now.ToString("yyyy-MM-dd");
			string dtTime = date + " 23:59:59";
			Q("widget[field='deadline']").SetValue(dtTime);
			//恢复无标记状态
			Q("widget[field='flag_id']").SetValue("0");
			Q("edit[field='order_no']").SetAttr("order_id", 0);
			//全部显示，隐藏等标题内容有值重置显示
			for (int i = 1; i <= 8; i++)
			{
				Q("#is_display" + i).SetStyleAttr("display", "block");
				Q("#sel_prop" + i).SetValue(string.Empty);
			}
			OnOrderTypeChange();
			CountOrder();
		}

		[Click("#btn_add_image")]
		void OnAddImage()
		{
			// Takes a url typed by the user; the check below compares only its first seven
			// characters.
			var tp = new TextInput { Title = "请输入图片URL：" };
			if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { tp }) != IDOK)
				return;
			var url = tp.Value;
			var compareToContent = url.Substring(0, (url.Length >= 7 ? 7 : url.Length));
			if (!(compareToContent == "http://" || compareToContent == "https:/"))
			{
				Alert("URL只支持HTTP或HTTPS");
				return;
			}
			Element picture = new Element("picture");
			Element div = new Element("div");

			div.Append(picture);
			Q("#image_area").Append(div);
			ImageService.SetElement(picture, url);
		}

		[Click("#btn_upload_image")]
		void OnUploadImage()
		{
			// The filter offers png, jpg and gif files; a cancelled dialog gives an empty name and
			// a null url means the upload produced no address.
			string fn = CommonUtil.Utils.GetOpenFile(Hwnd(), "PNG,JPG,GIF|PNG;*.png;JPG;*.jpg;GIF;*.gif;|");
			if (string.IsNullOrEmpty(fn))
				return;

			string url = ImageService.UploadToCOS(Hwnd(), fn);
			if (url == null) return;

			var picture = new Element("picture");
			Element div = new Element("div");

			div.Append(picture);
			Q("#image_area").Append(div);

			ImageService.SetElement(picture, url);
		}

		[Click("#btn_add_class")]
		void OnAddClass(Element e)
		{
			Dictionary<string, object> content = new Dictionary<string, object>();
			// After the class dialog the class options are re-read from the database and the
			// choice set to 0.
			DoModal<TaskClassWindow, Dictionary<string, object>>(null, content);
			Q("widget[field='class_id'] > popup > optgroup").DbRefresh();
			Q("widget[field='class_id']").SetValue(0);
		}

		/// <summary>
		/// Returns false when the order amount field carries an invalid attribute, which OnSave
		/// answers by writing zero into it.
		/// </summary>
		private bool OnCheckDecimal()
		{
			if (this.Field("order_amount").AttrExists("invalid"))
				return false;
			return true;
		}

		/// <summary>
		/// Looks up a related party's number by object type and id; a type with no branch here
		/// returns an empty string.
		/// </summary>
		private string GetObjectNo()
		{
			int object_type = Q("widget[field='object_type']").IntegerValue;
			int object_id = Q("#object_id").IntegerValue;
			string object_no = string.Empty;
			if (object_type == ObjectTypeConst.PROVIDER)
			{
				Row row = DB.Row("setting.PurchaseProvider.get", object_id);
				object_no = row["provider_no"].ToString();
			}
			else if (object_type == ObjectTypeConst.CUSTOMER)
			{
				Row row = DB.Row("crm.Customer.get", object_id);
				object_no = row["customer_no"].ToString();
			}
			else if (object_type == ObjectTypeConst.LOGISTICS)
			{
				Row row = DB.Row("setting.Logistics.get", object_id);
				object_no = row["logistics_no"].ToString();
			}
			else if (object_type == ObjectTypeConst.EMPLOYEE)
			{
				Row row = DB.Row("setting.Employee.getDetail", object_id);
				object_no = row["employee_no"].ToString();
			}
			return object_no;
		}

		void putAllDetail(Dictionary<string, object> content)
		{
			putDetail(content, "#dd_tree", "dd_chat_ids", "dd_mem_ids");
			putDetail(content, "#wx_tree", "wx_chat_ids", "wx_mem_ids");

		}
		/// <summary>
		/// Walks the tree's option elements and sorts checked ones by data-is_leaf: non-leaf
		/// options with a non-zero chat id are groups, leaf options are members. A member is
		/// skipped when its parent's chat id was already added as a group earlier in the walk, so a
		/// fully checked group is stored once. E.g. group 4 checked with members 11 and 12, plus
		/// member 20 of unchecked group 5, gives "4" and "20".
		/// </summary>
		void putDetail(Dictionary<string, object> data, string name, string field1, string field2)
		{
			var chatIds = new List<Int32>();
			var memIDs = new List<Int32>();
			Q(name).Traverse(element =>
			{
				if (element.TagName != "option") return;
				int chat_id = element.Attr("data-chat_id").ToInteger();
				if (element.GetState(ElementState.STATE_CHECKED))
				{
					if (element.Attr("data-is_leaf").ToInteger() == 0 && chat_id != 0)
					{
						chatIds.Add(chat_id);
					}
					int parent_id = element.Attr("data-parent_id").ToInteger();
					if (element.Attr("data-is_leaf").ToInteger() == 1 && !chatIds.Contains(parent_id))
					{
						memIDs.Add(chat_id);
					}
				}
			});
			// Results go in as comma strings under the given keys; Add would throw if a key were
			// already in the dictionary.
			data.Add(field1, String.Join(",", chatIds.ToArray()));
			data.Add(field2, String.Join(",", memIDs.ToArray()));
		}

		/// <summary>
		/// Restores checks from saved comma lists. If both lists are a lone empty string nothing
		/// changes. The root is fully checked when the number of saved groups equals the number of
		/// group options, e.g. 3 of 3, and otherwise marked partial. Each saved group is checked
		/// with all its children, and each saved member is checked with its parent and grandparent
		/// marked partial and expanded; ids with no matching option are skipped.
		/// </summary>
		void InitTree(Element e, List<string> chatIds, List<string> memIds)
		{
			if (chatIds[0].Equals(string.Empty) && memIds[0].Equals(string.Empty))
			{
				return;
			}
			if (e.A("option[data-is_leaf=0]").Count() == chatIds.Count)
			{
				e.Q("#tree_root").SetState(ElementState.STATE_EXPANDED | ElementState.STATE_CHECKED);
			}
			else
			{
				e.Q("#tree_root").SetState(ElementState.STATE_EXPANDED | ElementState.STATE_INCOMPLETE);
			}
			foreach (var id in chatIds)
			{
				if (id.Equals(string.Empty))
				{
					continue;
				}
				var chat_element = e.Q(string.Format("option[value={0}][data-is_leaf=0]", id));
				if (chat_element == null)
				{
					continue;
				}
				chat_element.SetState(ElementState.STATE_CHECKED | ElementState.STATE_EXPANDED);
				for (int i = 0; i < chat_element.ChildrenCount; i++)
				{
					chat_element.Child(i).SetState(ElementState.STATE_CHECKED);
				}
			}
			foreach (var id in memIds)
			{
				if (id.Equals(string.Empty))
				{
					continue;
				}
				var mem_element = e.Q(string.Format("option[value={0}][data-is_leaf=1]", id));
				if (mem_element == null)
				{
					continue;
				}
				mem_element.SetState(ElementState.STATE_CHECKED);
				mem_element.Parent.SetState(ElementState.STATE_EXPANDED | ElementState.STATE_INCOMPLETE);
				mem_element.Parent.Parent.SetState(ElementState.STATE_EXPANDED | ElementState.STATE_INCOMPLETE);
			}
		}
	}
}
