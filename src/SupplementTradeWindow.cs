/*
 * Manages supplement orders in a searchable paged list. Bottom tabs show goods, matched rules,
 * match records and the log, and row clicks and tab expansion both pass trade_id through BindTab
 * to OnBindTab. The actions are Wangwang contact, batch remark and flag upload, transfer out, and
 * splitting a whole order or chosen goods, and each refreshes the list after it changes data.
 * errorWin holds an error list opened by the remark upload so that OnUnload can close it.
 */
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
using Htmlayout;
using CommonUtil;

namespace LorreZo.Control
{
	[Window(View = "sales/supplement_trade_mgr.html", Title = "补款订单", Width = 1024, Height = 768, Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX)]
	class SupplementTradeWindow : BaseWindow<Object>
	{
		/// <summary>
		/// Holds the error list from the last remark upload that had failures; it is null until
		/// then.
		/// </summary>
		ErrorListWindow errorWin;

		public SupplementTradeWindow()
		{
		}

		protected override void OnLoad()
		{
			ControlUtils.LoadCustomPropName(this, CustomAttrType.SALES_TRADE_TYPE_PROP, string.Empty, "#trade_type_prop", string.Empty, true);

			this.BindAttach(new Dictionary<String, String> {
				{ "#goods_list", "sales.TradeQuery.queryOrdersAdapter" },
				{ "#rule_list", "sales.DepositSupplement.queryTradeRule" },
				{ "#match_list", "sales.DepositSupplement.queryTradeRecord" },
				{ "#log_list", "sales.TradeQuery.getLog" },
			});

			OnClickSearch();
		}

		protected override void OnUnload()
		{
			if (errorWin != null)
				errorWin.EndDialog(1);
		}

		[Click("#btn_search")]
		void OnClickSearch()
		{
			var args = this.ToQueryParam(".flat_bar", "[qp]");
			Q("#supplement_list").DbPageBind("sales.DepositSupplement.query", args);
		}

		[MouseClick("#wang")]
		void OnCommandWangWang(Element e, MouseArguments evt)
		{
			// Only clicks on the icon of the #wang cell act; other clicks on it are ignored.
			if (!evt.IsOnIcon) return;
			OnCommandWangWang();
		}

		[Command("#mnu_relate_wangwang")]
		void OnCommandWangWang()
		{
			var tr = Q("#supplement_list > tr:checked:not([hidden])");
			if (tr == null)
			{
				Alert("请选择订单", titleCaption);
				return;
			}

			// Orders whose platform_id FxUtils.isFx accepts are refused before any lookup.
			if (FxUtils.isFx(tr.GetData("platform_id", 0)))
			{
				Alert("系统供销单不能联系", titleCaption);
				return;
			}

			var custId = tr.GetData("customer_id", 0);
			if (custId == 0)
			{
				Alert("系统中不存在该用户", titleCaption);
				return;
			}

			var platformWw = DB.Row("sales.TradeEdit.getWangWang", tr.GetData("trade_id", 0));
			if (platformWw == null)
			{
				Alert("系统中不存在该用户", titleCaption);
				return;
			}

			var buyerNick = platformWw["wangwang"].ToString();
			var platformId = platformWw["platform_id"].ToInteger();
			// Platform 9 uses LaunchAliBaBaWangWang; every other platform uses
			// LaunchTaoBaoWangWang, passing the record's encrypt flag.
			if (platformId == 9)
			{
				CommonUtil.Utils.LaunchAliBaBaWangWang(buyerNick);
				return;
			}
			CommonUtil.Utils.LaunchTaoBaoWangWang(buyerNick, platformWw["encrypt"].ToBool());
		}

		//批量标记属性
		[Command("#mnu_upload_remark")]
		void OnCommandUpLoadRemark()
		{
			var selected = Q("#supplement_list > tr:checked");
			if (selected == null)
				return;

			// Header and filter rows are excluded; a checked order without trade_id adds 0.
			var ids = new List<int>();
			ForEach(element =>
			{
				ids.Add(element.GetData("trade_id", 0));
			}, "#supplement_list>tr:not(.header):not(.lv_filter):checked");

			if (ids.Count == 0)
				return;

			var text = new TextInput()
			{
				Title = "追加备注",
				Trim = true,
				AllowEmpty = true,
			};
			// -1 is the default and means no flag is written back; 0 to 5 are the flag colours.
			var flags = new SelectInput()
			{
				Title = "选择标旗",
				Options = new List<KeyValuePair<int, string>> 
					{new KeyValuePair<int, string>(-1, "不回写"),
					new KeyValuePair<int, string>(0, "灰色旗子"), 
					new KeyValuePair<int, string>(1, "红色旗子"), 
					new KeyValuePair<int, string>(2, "黄色旗子"), 
					new KeyValuePair<int, string>(3, "绿色旗子"), 
					new KeyValuePair<int, string>(4, "蓝色旗子"), 
					new KeyValuePair<int, string>(5, "紫色旗子")},
				Value = -1,
			};

			if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { text, flags }, null) != IDOK)
				return;

			var remark = text.Value;
			var flag = flags.Value;

			// The call returns the orders that failed, keyed by order_id. A non-empty result opens
			// the error list, and the list is refreshed either way.
			var errors = (System.Collections.IList)DB.Call("sales.TradeQuery.uploadRemark", ids, flag, remark);
			if (errors != null && errors.Count > 0)
			{
				errorWin = ErrorListWindow.Show(this, new ErrorListParams
				{
					Title = "回传备注和标旗失败原因",
					Key = "order_id",
					Head = new TupleList { { "order_no", "订单编号" }, { "error", "错误原因" } },
					Rows = errors,
				});
			}
			Q("#supplement_list").DbRefresh();
		}

		[ClickTR("#supplement_list>tr:not(.header)")]
		void OnClickTradeList(Element tr)
		{
			if (tr == null)
				tr = Q("#supplement_list > tr:checked");

			if (tr == null)
				return;

			var tradeId = tr.GetData("trade_id", 0);
			this.BindTab("#bottom_tabs", new Action<String, Element, Int32>(OnBindTab), tradeId);
		}

		[Expanded("#bottom_tabs")]
		void OnSwitchBottomTabs()
		{
			this.OnClickTradeList(null);
		}

		void OnBindTab(String name, Element el, Int32 tradeId)
		{
			switch (name)
			{
				case "goods_list":
					el.Q("#goods_list").DbBind("sales.TradeQuery.queryOrdersAdapter", tradeId);
					break;
				case "rule_list":
					el.Q("#rule_list").DbBind("sales.DepositSupplement.queryTradeRule", tradeId);
					break;
				case "match_list":
					el.Q("#match_list").DbBind("sales.DepositSupplement.queryTradeRecord", tradeId);
					break;
				// The tab named trade_log binds the element #log_list.
				case "trade_log":
					el.Q("#log_list").DbBind("sales.TradeQuery.getLog", tradeId);
					break;
			}
		}

		// 转出订单
		[Click("#btn_transform"), Command("#mnu_transform")]
		void OnTransForm()
		{
			// Takes every selected row's id, so several orders can be transferred out in one call.
			var ids = Q("#supplement_list").SelectedLongRowsId();
			if (ids.Count == 0)
			{
				Alert("请选择要转出的订单", titleCaption);
				return;
			}

			DB.Call("sales.DepositSupplement.batchTransform", ids);
			Alert("转出成功", titleCaption);

			Q("#supplement_list").DbRefresh();
		}

		// 打开拆分窗口拆分订单
		[Click("#btn_split"), Command("#mnu_split")]
		void OnSplitTrade()
		{
			var tr = Q("#supplement_list > tr:checked:not([hidden])");
			if (tr == null)
			{
				Alert("请选择要拆分的订单", titleCaption);
				return;
			}

			var isSealed = tr.GetData("is_sealed", 0);
			if (isSealed != 0)
			{
				Alert("订单已标记为不可拆分订单", titleCaption);
				return;
			}

			// goods_count is a decimal total quantity; an order with a total of 1 or less is
			// rejected.
			var goodsCount = tr.GetData("goods_count", 0.0M);
			if (goodsCount <= 1)
			{
				Alert("订单中的货品数量小于2,不可拆分", titleCaption);
				return;
			}

			var tradeId = tr.GetData("trade_id", 0);
			TradeSplitParams args = new TradeSplitParams
			{
				TradeId = tradeId
			};
			// The list is refreshed only when the dialog returns IDOK and also sets splitOk.
			if (DoModal<TradeSplitWindow, TradeSplitParams>(null, args, null) == IDOK && args.splitOk)
				Q("#supplement_list").DbRefresh();
		}

		/// <summary>
		/// 订单右键 "拆分" 菜单, 打开拆分窗口拆分订单货品
		/// </summary>
		[Command("#goods_mnu_split")]
		void OnCommandGoodsSplit()
		{
			var tr = Q("#supplement_list > tr:checked:not([hidden])");
			if (tr == null)
			{
				Alert("请选择订单", titleCaption);
				return;
			}

			var tradeId = tr.GetData("trade_id", 0);
			var ordersIds = Q("#goods_list").SelectedRowsId();
			if (ordersIds.Count == 0)
			{
				Alert("请选择要拆分的货品", titleCaption);
				return;
			}

			var goodsCount = tr.GetData("goods_count", 0.0M);
			if (goodsCount == 0)
			{
				Alert("订单货品总量为0,不可拆分", titleCaption);
				return;
			}

			var checkGoodsCount = 0.0M;
			ForEach(element =>
			{
				// Goods with refund_status above 1 are skipped, so only quantities that are not
				// refunded are summed.
				if (element.GetData("refund_status", 0) > 1)
					return;

				checkGoodsCount += element.Field("num").Value.ToDecimal();
			}, "#goods_list > tr:checked");

			if (checkGoodsCount == 0)
			{
				Alert("请选择有效货品(未退款)", titleCaption);
				return;
			}

			// isAllGoods is true when the valid checked quantity equals the order total, for
			// example 3 units checked in a 3-unit order.
			TradeQuickSplitParams args = new TradeQuickSplitParams
			{
				tradeId = tradeId,
				warehouseId = tr.GetData("warehouse_id", 0),
				versionId = tr.GetData("version_id", 0),
				ordersIds = ordersIds,
				tradeStatus = tr.GetData("trade_status", 0),
				isAllGoods = (checkGoodsCount == goodsCount)
			};

			if (DoModal<TradeQuickSplitWindow, TradeQuickSplitParams>(null, args, null) == IDOK)
			{
				Q("#supplement_list").DbRefresh();
			}
		}
	}
}
