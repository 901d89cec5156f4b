/*
 * Splits one trade into several new trades by goods quantity. The user enters split_num on each
 * line of the main list, and OnClickGenerateNewTrade builds a preview of one new trade. ExecSplit
 * commits that preview into tradeMap under an increasing index, then reloadOldInfo shrinks each
 * main line to its left_num. OnClickSave commits any pending preview and sends the whole map to
 * the server, either by the offline path or as a normal split. Closing with committed but unsaved
 * splits asks for confirmation.
 */
namespace LorreZo.Control
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Numerics;
	using System.Runtime.CompilerServices;
	using CommonUtil;
	using Htmlayout;
	using LorreZo.Model;
	using LorreZo.Service;

	[Window(Title="供销端订单拆分", View="sales/trade_check/trade_gx_split.html", Width=1024, Height=768, Style=Style.WS_CAPTION | Style.WS_THICKFRAME)]
	internal class TradeGxSplitWindow : BaseWindow<TradeGxSplitParams>
	{
		/// <summary>
		/// Sum of unit weight times remaining quantity over the lines kept by the last
		/// reloadOldInfo.
		/// </summary>
		private decimal totalWeight;

		/// <summary>
		/// Upper limit on the number of tradeMap entries, read from configuration, 20 by default.
		/// </summary>
		private int maxSplitCount;

		private bool isOfflineFx;

		/// <summary>
		/// Maps each split index to the goods lines (raw_order_no, sales_order_id, num) of one
		/// committed new trade.
		/// </summary>
		private Dictionary<int, List<Dictionary<string, object>>> tradeMap;

		private int splitTradeIndex;

		public TradeGxSplitWindow()
		{
		}

		protected override void OnLoad()
		{
			this.maxSplitCount = DB.Cfg.Get("sales_gx_split_goods_max_num", 20);
			this.isOfflineFx = base.args.isOfflineFx;
			Row row = DB.Row("sales.RawTrade.getByTradeId", new object[] { base.args.TradeId });
			base.Q("#edt_oritradeno_main").SetValue(row["tid"].ToString(), true);
			base.Q("#main_goods_list").DbBind("fenxiao.sales.RawTrade.queryRawOrdersSplitAdapter", new object[] { base.args.TradeId });
			this.tradeMap = new Dictionary<int, List<Dictionary<string, object>>>();
			this.Maximize();
			this.reloadOldInfo();
		}

		/// <summary>
		/// Rebases every main line on its remaining quantity: discounts are scaled by left_num /
		/// num, and num becomes left_num. For num 4, left_num 3, price 10, discount 2 and
		/// share_discount 1, the ratio is 0.75. That gives discount 1.5, share_discount 0.75 and
		/// share_amount 30 - 1.5 - 0.75 = 27.75.
		/// </summary>
		private void reloadOldInfo()
		{
			decimal goodsAmount = new decimal(0);
			decimal discount = new decimal(0);
			this.totalWeight = new decimal(0);
			this.ForEach((Element element) => {
				decimal leftNum = element.Field("left_num").DecimalValue;
				if (leftNum != new decimal(0))
				{
					decimal goodsNum = element.Field("num").DecimalValue;
					decimal ratio = leftNum / goodsNum;
					decimal amount = element.Field("price").DecimalValue * leftNum;
					decimal rowDiscount = element.Field("discount").DecimalValue * ratio;
					decimal shareDiscount = element.Field("share_discount").DecimalValue * ratio;
					element.Field("discount").SetValue(rowDiscount.ToAmount(), true);
					element.Field("share_discount").SetValue(shareDiscount.ToAmount(), true);
					element.Field("share_amount").SetValue((amount - rowDiscount - shareDiscount).ToAmount(), true);
					element.Field("num").SetValue(leftNum.ToGoodsNum(), true);
					decimal rowWeight = element.Field("weight").DecimalValue * leftNum;
					element.Field("total_weight").SetValue(rowWeight.ToAmount(), true);
					// split_num and oldval are reset to 0, so OnEditCheckNumChange compares the
					// next entry against 0.
					element.Field("split_num").SetValue(0, true);
					element.Field("split_num").SetAttr("oldval", 0, true);
					goodsAmount = goodsAmount + amount;
					discount = (discount + rowDiscount) + shareDiscount;
					this.totalWeight = this.totalWeight + rowWeight;
				}
				else
				{
					// Lines with nothing left are marked deleted, and every selector with
					// :not([deleted]) skips them from then on.
					element.SetAttr("deleted", string.Empty, true);
				}
			}, "#main_goods_list>tr:not(.header)");
			base.Q("#old_info [field='goods_amount']").SetValue(goodsAmount.ToAmount(), true);
			base.Q("#old_info [field='discount']").SetValue(discount.ToAmount(), true);
			base.Q("#old_info [field='share_amount']").SetValue((goodsAmount - discount).ToAmount(), true);
			base.Q("#old_info [field='weight']").SetValue(this.totalWeight.ToAmount(), true);
			// Before any new split, the remaining weight equals the full weight.
			base.Q("#old_info [field='left_weight']").SetValue(this.totalWeight.ToAmount(), true);
		}

		[Click("#btn_generate_new_trade")]
		private void OnClickGenerateNewTrade()
		{
			// This counts committed new trades; once the limit is reached, no further preview is
			// built.
			if (this.tradeMap.Count >= this.maxSplitCount)
			{
				base.Alert(string.Concat("最多只能拆分:", this.maxSplitCount, "单"), false, "旺店通ERP旗舰版");
				return;
			}
			// The preview is rebuilt from scratch on each click, using the current split_num
			// values.
			base.Q("#new_goods_list").ListViewClear();
			if (!base.Validate(null, true))
			{
				return;
			}
			decimal leftNum = new decimal(0);
			decimal totalSplitNum = new decimal(0);
			decimal splitWeight = new decimal(0);
			this.ForEach((Element element) => {
				decimal goodsNum = element.Field("num").DecimalValue;
				decimal splitNum = element.Field("split_num").DecimalValue;
				if (goodsNum < splitNum)
				{
					// A split larger than its line's quantity stops the whole generation.
					throw new AlertException("拆分数量不能大于货品数量");
				}
				leftNum = leftNum + (goodsNum - splitNum);
				totalSplitNum = totalSplitNum + splitNum;
			}, "#main_goods_list > tr:not(.header):not([deleted])");
			// Example: lines of 3 and 2 with splits of 3 and 2 leave 0 and are refused; splits of
			// 0 on both give a total of 0 and are also refused.
			if (leftNum == new decimal(0))
			{
				base.Alert("原订单至少要保留一件货品", false, "旺店通ERP旗舰版");
				return;
			}
			if (totalSplitNum == new decimal(0))
			{
				base.Alert("至少要拆出一件货品", false, "旺店通ERP旗舰版");
				return;
			}
			foreach (Element row in base.Q("#main_goods_list").Rows())
			{
				if (row.Attr("deleted") != null)
				{
					continue;
				}
				decimal splitNum = row.Field("split_num").DecimalValue;
				decimal goodsNum = row.Field("num").DecimalValue;
				// Lines with no split, or a split larger than the line, get no preview row.
				if (splitNum <= new decimal(0) || splitNum > goodsNum)
				{
					continue;
				}
				string splitNumText = splitNum.ToGoodsNum();
				// Skips a quantity whose formatted goods-number text parses to zero.
				if (splitNumText.ToDecimal(new decimal(0)) == new decimal(0))
				{
					continue;
				}
				Dictionary<string, object> values = row.Inputs("[field]:not([not_update]):not([not_insert])");
				values["rec_id"] = row.RecId();
				values["num"] = splitNumText;
				// Uses the same proportional scaling as reloadOldInfo, but with split_num: for num
				// 4 and split 1, a discount of 2 becomes 0.5.
				decimal ratio = splitNum / goodsNum;
				decimal rowDiscount = row.Field("discount").DecimalValue * ratio;
				decimal shareDiscount = row.Field("share_discount").DecimalValue * ratio;
				decimal rowWeight = row.Field("weight").DecimalValue * splitNum;
				splitWeight = splitWeight + rowWeight;
				values["discount"] = rowDiscount.ToAmount();
				values["share_discount"] = shareDiscount.ToAmount();
				values["weight"] = rowWeight.ToAmount();
				// Here share_amount is share_price times the split quantity, not the price less
				// discounts.
				values["share_amount"] = (values["share_price"].ToDecimal(new decimal(0)) * splitNum).ToAmount();
				// Clones the template row from the .new_goods_list table into the preview list.
				Element newRow = base.Q(".new_goods_list > tr").Clone().AppendTo(base.Q("#new_goods_list"), true);
				newRow.Bind(values, "rec_id", null, (string[])null);
				// ExecSplit later reads these two data values back from each preview row.
				newRow.SetData("raw_order_no", row.GetData("raw_order_no", string.Empty), true);
				newRow.SetData("sales_order_id", row.GetData("sales_order_id", 0), true);
			}
			base.Q("#new_info [field='goods_num']").SetValue(totalSplitNum.ToAmount(), true);
			base.Q("#new_info [field='weight']").SetValue(splitWeight.ToAmount(), true);
			// Example: a total weight of 10 with 4 split off leaves 6.
			decimal leftWeight = this.totalWeight - splitWeight;
			base.Q("#old_info [field='left_weight']").SetValue(leftWeight.ToAmount(), true);
		}

		[Click("#add_flag")]
		private void OnClickAddflag()
		{
			base.DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.SALES_TRADE, null);
			base.Q("#trade_flag").DbRefresh();
		}

		[EditValueChanged("[field='split_num']")]
		private void OnEditCheckNumChange(Element e)
		{
			// Skips change events whose value equals the last one handled.
			string oldValue = e.Attr("oldval");
			decimal newSplitNum = e.DecimalValue;
			if (oldValue != null && oldValue.ToDecimal(new decimal(0)) == newSplitNum)
			{
				return;
			}
			e.SetAttr("oldval", newSplitNum, true);
			this.RefreshRowColor(e.SelectParent("tr", 0));
			e.SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
		}

		private void RefreshRowColor(Element tr)
		{
			decimal goodsNum = tr.Field("num").DecimalValue;
			decimal splitNum = tr.Field("split_num").DecimalValue;
			// On this error left_num is not updated, so the totals keep their last valid values
			// until the entry is corrected.
			if (goodsNum < splitNum)
			{
				base.Q("#error_tip").SetValue("拆分数量不能大于货品数量", true);
				tr.SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
				tr.SetStyleAttr("color", "red", true);
				return;
			}
			tr.Field("left_num").SetValue((goodsNum - splitNum).ToGoodsNum(), true);
			decimal totalSplitNum = new decimal(0);
			decimal leftTotalWeight = new decimal(0);
			decimal totalSplitWeight = new decimal(0);
			// Totals are recomputed over all lines rather than adjusted, so every earlier edit is
			// included.
			this.ForEach((Element element) => {
				decimal leftNum = element.Field("left_num").DecimalValue;
				decimal rowSplitNum = element.Field("split_num").DecimalValue;
				decimal weight = element.Field("weight").DecimalValue;
				leftTotalWeight = leftTotalWeight + leftNum * weight;
				totalSplitWeight = totalSplitWeight + rowSplitNum * weight;
				totalSplitNum = totalSplitNum + rowSplitNum;
			}, "#main_goods_list > tr:not(.header)");
			base.Q("#old_info [field='left_weight']").SetValue(leftTotalWeight.ToAmount(), true);
			base.Q("#new_info [field='goods_num']").SetValue(totalSplitNum.ToAmount(), true);
			base.Q("#new_info [field='weight']").SetValue(totalSplitWeight.ToAmount(), true);
			base.Q("#error_tip").SetValue(string.Empty, true);
			tr.SetStyleAttr("color", "black", true);
		}

		/// <summary>
		/// Checks that the preview still matches the main list. The quantity taken from each kept
		/// line (num - left_num) must add up to the preview's total. For lines with num 5, left 3
		/// and num 2, left 2, the preview must hold 2 in all. Editing split_num after a preview is
		/// built, without rebuilding it, breaks this.
		/// </summary>
		private bool GoodsNumCheck()
		{
			decimal diffNum = new decimal(0);
			base.Q("#main_goods_list").ForEach((Element el) => diffNum = diffNum + (el.Field("num").DecimalValue - el.Field("left_num").DecimalValue), "tr:not(.header):not([deleted])");
			decimal outNum = new decimal(0);
			base.Q("#new_goods_list").ForEach((Element el) => outNum = outNum + el.Field("num").DecimalValue, "tr:not(.header)");
			if (diffNum != outNum)
			{
				return false;
			}
			return true;
		}

		private bool ExecSplit(int type)
		{
			Element newGoodsList = base.Q("#new_goods_list");
			// A child count of 1 or less is treated as a preview with no goods rows.
			if (newGoodsList.ChildrenCount <= 1)
			{
				base.Alert("请拆分订单", false, "旺店通ERP旗舰版");
				return false;
			}
			if (!this.GoodsNumCheck())
			{
				base.Alert("拆分单据货品数量异常,请检查", false, "旺店通ERP旗舰版");
				return false;
			}
			List<Dictionary<string, object>> splitGoods = new List<Dictionary<string, object>>();
			newGoodsList.ForEach((Element el) => {
				string rawOrderNo = el.GetData("raw_order_no", string.Empty).ToString();
				int salesOrderId = el.GetData("sales_order_id", 0).ToInteger();
				decimal num = el.Field("num").DecimalValue;
				splitGoods.Add(new Dictionary<string, object>()
				{
					{ "raw_order_no", rawOrderNo },
					{ "sales_order_id", salesOrderId },
					{ "num", num }
				});
			}, "tr:not(.header)");
			// Indices start at 0 and only grow, so each commit gets a fresh key.
			this.tradeMap.Add(this.splitTradeIndex, splitGoods);
			this.splitTradeIndex++;
			// Only type 1 (continue splitting) reports success; OnClickSave passes 0 and goes
			// straight on.
			if (type == 1)
			{
				base.Alert("拆分成功", false, "旺店通ERP旗舰版");
			}
			return true;
		}

		[Click("#btn_save")]
		private void OnClickSave()
		{
			// A preview still on screen is committed first, so Save includes it with the earlier
			// splits.
			if (base.Q("#new_goods_list").ChildrenCount > 1)
			{
				if (!this.ExecSplit(0))
				{
					return;
				}
				this.reloadOldInfo();
				base.Q("#new_info [field='goods_num']").SetValue("0.0", true);
				base.Q("#new_info [field='weight']").SetValue("0.0", true);
			}
			string splitReason = base.Q("#split_reason").GetValue().ToString();
			base.Q("#new_goods_list").ListViewClear();
			// Committed entries stay in tradeMap even if a later step below returns early.
			if (this.tradeMap.Count <= 0)
			{
				base.Alert("没有拆分货品", false, "旺店通ERP旗舰版");
				return;
			}
			List<int> tradeIds = new List<int>();
			tradeIds.Add(base.args.TradeId);
			bool hasGift = (bool)DB.Call("fenxiao.sales.TradeGxEdit.gxTradeExitGift", new object[] { tradeIds });
			if (hasGift && !base.Confirm("请注意：供销订单拆分时会删除原有赠品，拆分完成后如果设置了赠品策略会重算赠品策略，否则，需要手动重新添加赠品", "旺店通ERP旗舰版"))
			{
				return;
			}
			// Offline trades use offlineSplit. If the local "don't alert again" flag is not set,
			// TradeGxConFirmWindow makes that call, and only an IDOK result counts as done.
			if (this.isOfflineFx)
			{
				if (!LDB.Cfg.Get("is_alert_offline_fx_trade_split", false))
				{
					OfflineTradeGxSplitParams offlineTradeGxSplitParam = new OfflineTradeGxSplitParams()
					{
						TradeId = base.args.TradeId,
						TradeMap = this.tradeMap
					};
					if (base.DoModal<TradeGxConFirmWindow, OfflineTradeGxSplitParams>(null, offlineTradeGxSplitParam, null) != IDOK)
					{
						base.Alert("没有拆分货品", false, "旺店通ERP旗舰版");
						return;
					}
					// splitOk tells OnWindowClosing and the caller that the split was sent.
					base.args.splitOk = true;
					base.EndDialog(1);
					return;
				}
				DB.Call("fenxiao.sales.TradeGxEdit.offlineSplit", new object[] { base.args.TradeId, this.tradeMap });
				base.Alert("已经取消订单，并生成新的拆分导入任务", false, "旺店通ERP旗舰版");
				base.args.splitOk = true;
				base.EndDialog(1);
				return;
			}
			// The normal path also sends the caller's version id and trade status, plus the reason
			// text.
			DB.Call("fenxiao.sales.TradeGxEdit.split", new object[] { base.args.TradeId, base.args.VersionId, base.args.tradeStatus, this.tradeMap, splitReason });
			base.args.splitOk = true;
			base.EndDialog(1);
		}

		[Click("#btn_continue_split")]
		private void OnClickContinueSplit()
		{
			if (!this.ExecSplit(1))
			{
				return;
			}
			this.reloadOldInfo();
			base.Q("#new_info [field='goods_num']").SetValue("0.0", true);
			base.Q("#new_info [field='weight']").SetValue("0.0", true);
			base.Q("#new_goods_list").ListViewClear();
		}

		protected override bool OnWindowClosing()
		{
			// Returning false keeps the window open. The question is asked only when splits were
			// committed and nothing was saved.
			if (this.tradeMap.Count > 0 && !base.args.splitOk && !base.Confirm("选择是，则不保存前面的拆分内容\n\n选择否，则继续停留在当前页面", "旺店通ERP旗舰版"))
			{
				return false;
			}
			return true;
		}
	}
}
