/*
 * Builds a list of suites in #goods_list and splits the selected trades by them. Rows come from
 * picking one suite, adding the suites the server returns as common to the trades, or loading a
 * saved strategy. All three routes go through AddTradeGoods, which raises the quantity of a suite
 * already listed instead of adding a second row. OnSave sends the rows and the split options to
 * autoSuiteSplit and puts errors on args. The strategy handlers save, load or delete named option
 * sets together with their rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;

using LorreZo.Model;

/* ResX Name: TradeSuitSplitWin */
namespace LorreZo.Control
{
    [Window(View = "sales/trade_check/trade_suite_split.html",
		Title = "组合装自定义拆分", Style = Style.WS_OVERLAPPED, Width = 1100, Height = 500)]
    class TradeSuitSplitWindow : BaseWindow<TradeAutoSplitParams>
    {
        /// <summary>
        /// Starts true; OnLoad replaces it with the global gbl_goods_int_count setting, and OnSave
        /// passes it to TradeUtils.checkGoodsNum.
        /// </summary>
        bool goodsIntCheck = true;

        protected override void OnLoad()
        {
            if (args.TradeIds == null || args.TradeIds.Count == 0)
            {
                Alert("未选择要自定义拆分的订单");
                return;
			}
            goodsIntCheck = DB.Cfg.Get("gbl_goods_int_count", true);
		}

        [SelectChanged("#split_type")]
        void OnSelectChanged(Element e)
        {
			// Type 1 shows the relation selector and hides the mode selector, template rows and
			// every quantity field; type 2 reverses this. Other values leave the layout unchanged.
			// Strategy loading calls this directly after setting the type.
			switch((int)Q("#split_type").GetValue())
			{
                case 1:
                    Q("#split_mode").SetStyleAttr("display", "none");
                    Q("#split_relation").SetStyleAttr("display", "block");
                    Q(".temp_tr").SetStyleAttr("display", "none");
                    ForEach(delegate (Element f)
                    {
                        f.SetStyleAttr("display", "none");
                    }, "[field=num]");

				break;
				case 2:
					Q("#split_mode").SetStyleAttr("display", "block");
					Q("#split_relation").SetStyleAttr("display", "none");
					ForEach(delegate(Element f)
					{
						f.SetStyleAttr("display", "block");
					}, "[field=num]");
					Q(".temp_tr").SetStyleAttr("display", "block");
				break;
			}
        }

		// 添加组合装
		[Click("#btn_add_suite")]
        void OnClickAddSuite()
        {
			
			GoodsSuiteSelectParams param = new GoodsSuiteSelectParams { Multiple = false };
            // Only a confirmed single selection is added, with quantity 1.
            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param) == IDOK)
            {
                // 选择货品成功
                AddTradeGoods(param.SuiteInfo.SuiteId, 1);
            }
        }

		
		// 添加公共组合装
		[Click("#btn_add_common_suite")]
        void OnClickAddCommonSuite()
        {
			if (args.TradeIds.Count < 1)
            {
                Alert("请选择订单");
                return;
            }
			IList allList = (IList)DB.Call("sales.TradeEdit.getTradeCommonSuite", args.TradeIds);
			if (allList.Count == 0)
			{
				Alert("没有公共组合装");
				return;
			}
			// Each returned id is cast to int and added with quantity 1; an id already in the list
			// gets its quantity raised by 1.
			for (int i = 0; i < allList.Count; i++)
			{
				this.AddTradeGoods((int)allList[i], 1);
			}
        }

		// 删除组合装
		[Click("#btn_del")]
        [DblClickTR("#goods_list")]
        void OnDelSpec(Element e)
        {
            if (!Confirm("删除所选货品?"))
                return;

            // Both the delete button and a row double-click remove every checked row, after a
            // single confirmation.
            Q("#goods_list").A(":root>tr:checked").ForEach(delegate(Element o)
            {
                o.Destroy();
            });
		}

		/// <summary>
		/// Looks up an existing row by rec_id. For example, suite 12 already at 2 with selNum 1
		/// becomes 3 through ToGoodsNum, and the row is checked. Otherwise the template row is
		/// cloned into the list, the suite record is loaded, and the row is bound with the given
		/// quantity and an empty remark.
		/// </summary>
		void AddTradeGoods(int suiteId, decimal selNum)
        {
            Element el = Q(String.Format("#goods_list > tr[rec_id={0}]", suiteId));
            if (el != null)
            {
                decimal num = el.Field("num").DecimalValue;
                el.Field("num").SetValue(ModelUtils.ToGoodsNum(num + selNum), true);
                el.SetState(ElementState.STATE_CHECKED, updateView: true);
                return;
            }
            Element tplRow = Q("table.temp > tr").Clone().AppendTo(Q("#goods_list"));
            Row info = DB.Row("goods.Suite.get", suiteId);
			info["num"] = ModelUtils.ToGoodsNum(selNum);
            info["remark"] = String.Empty;
            tplRow.Bind(info, "suite_id");
        }

        #region 保存
        [Click("#btn_ok")]
        void OnSave()
        {
            List<object> goodsList = new List<object>();
            string checkMsg = String.Empty;
			// ForEach cannot stop early, so once checkMsg is set every later row returns at once
			// and only the first bad quantity is reported.
			Q("#goods_list").ForEach(delegate (Element element)
			{
				if (!String.IsNullOrEmpty(checkMsg))
					return;

				var spec = new Dictionary<string, object>();
				spec["target_id"] = element.RecId();
				spec["target_type"] = 2;
				decimal num = element.Field("num").DecimalValue;
				string msg = TradeUtils.checkGoodsNum(goodsIntCheck, num, "拆分数量");
				if (!String.IsNullOrEmpty(msg))
				{
					checkMsg = msg;
					return;
				}
				spec["num"] = num;
				spec["remark"] = element.Field("remark").Value;
				goodsList.Add(spec);
			}, "tr:not(.header):not(.lv_filter)");
			if (!String.IsNullOrEmpty(checkMsg))
			{
				Alert(checkMsg);
				return;
			}
			if (goodsList.Count == 0)
			{
				Alert("请选择要拆分的组合装");
				return;
			}
			// 拆分类型
			int splitType = Q("#split_type").IntegerValue;
			// 组合装规格拆分关系
			int splitRelation = Q("#split_relation").IntegerValue;
			// 自定义拆分方式
			int splitMode = Q("#split_mode").IntegerValue;
			// 拆出后的订单是否标旗
			int splitFlag = Q("#trade_flag").IntegerValue;
			// 拆分原因
			string splitReason = Q("#split_reason").GetValue().ToString();
			IList errorList = (IList)DB.Call("sales.TradeEdit.autoSuiteSplit", args.TradeIds, goodsList, splitType, splitRelation, splitMode, splitFlag, splitReason);
			// 返回错误列表
			if (errorList != null && errorList.Count > 0)
			{
				args.ErrorList = errorList;
			}
			EndDialog(1);
		}
		#endregion
		
		#region 保存策略
		/// <summary>
		/// Rows are stored under spec_id without the quantity check used by OnSave. The strategy
		/// needs a name of 1 to 40 characters; the five split options are stored as one JSON
		/// string. The strategy list is refreshed so the new entry appears.
		/// </summary>
		[Click("#btn_save_strategy")]
        void OnBtnSaveStrategy()
        {
			List<object> goodsList = new List<object>();
			Q("#goods_list").ForEach(delegate (Element element)
			{
				var spec = new Dictionary<string, object>();
				spec["spec_id"] = element.RecId();
				spec["num"] = element.Field("num").DecimalValue;
				spec["remark"] = element.Field("remark").Value;
				goodsList.Add(spec);
			}, "tr:not(.header):not(.lv_filter)");
			int count = goodsList.Count;
			if (count == 0)
			{
				Alert("请选择货品");
				return;
			}
            TextInput strategyNames = new TextInput()
            {
                Title = "拆分策略名称",
                AllowEmpty = false,
                MaxLength = 40,
            };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { strategyNames }) != IDOK)
                return;

            Dictionary<string, object> strategyInfo = new Dictionary<string, object>();
            strategyInfo.Add("strategy_name", strategyNames.Value);
			string json = CommonUtil.JSON.Stringify(new Dictionary<string, object>()
			{
				{ "split_type", Q("#split_type").GetValue() },
				{ "split_relation", Q("#split_relation").GetValue() },
				{ "split_mode", Q("#split_mode").GetValue() },
				{ "split_reason", Q("#split_reason").GetValue() },
				{ "split_flag", Q("#trade_flag").GetValue() }
			});
			
			strategyInfo.Add("json", json);
			strategyInfo.Add("sub_type", 2);
            strategyInfo.Add("priority", 0);
			DB.Call("sales.TradeEdit.insertCustomSplitSTrategy", goodsList, strategyInfo);
			
			Alert("保存成功");
			Q("#strategy_list").DbRefresh();
		}
        #endregion
		
        #region 选择策略
        [SelectChanged("#strategy_list")]
		void OnSelectChangeStrategy(Element e)
        {
			// The list is cleared first, so choosing 0 or a strategy with empty JSON leaves it
			// empty, with the current options kept.
			Q("#goods_list").ListViewClear();
			int selectId = e.IntegerValue;
			if (selectId == 0)
				return;
			
			Row row = DB.Row("sales.TradeEdit.getCustomStrategy", selectId);
			
			string oneJson = (string)row["json"];
			if (oneJson == string.Empty)
				return;
			
			IDictionary<string, object> json = (IDictionary<string, object>)CommonUtil.JSON.Decode(oneJson);
			
			//赋值
			object v = json.GetValue("split_type", 1);
			Q("#split_type").SetValue(v, true);
			// Called after setting the type so the layout matches it before the remaining fields
			// are filled; missing keys fall back to 1, or to 0 for the flag.
			OnSelectChanged(e);
			Q("#split_relation").SetValue(json.GetValue("split_relation", 1), true);
			Q("#split_mode").SetValue(json.GetValue("split_mode", 1), true);
			Q("#split_reason").SetValue(json.GetValue("split_reason", 1), true);
			Q("#trade_flag").SetValue(json.GetValue("split_flag", 0), true);
			
			string goods = (string)row.GetValue("goods_list", string.Empty);
			List<object> infoList = (List<object>)CommonUtil.JSON.Decode(goods);
			foreach (object o in infoList)
			{
				OrderedDictionary<string, object> info = (OrderedDictionary<string, object>)o;
				// Rows are rebuilt through AddTradeGoods, so a spec_id that appears twice has its
				// quantities summed into one row.
				AddTradeGoods(info["spec_id"].ToInteger(), info["num"].ToDecimal(0));
			}
        }
		#endregion
		
		#region 删除策略
        [MouseEvent("#strategy_list popup option", 65540u)]
        void OnDelStrategy(Element e, MouseArguments evt)
        {
			// Only a press on the option's icon deletes; a click elsewhere on the option is
			// ignored.
			if(!evt.IsOnIcon)
				return;
			Element selectOpt = Q("#strategy_list popup > option:checked");
			int selectId = selectOpt.AttrInt("value", 0);
			object name = selectOpt.GetValue();
			if (selectId == 0)
				return;
			if (!Confirm("确认删除 " + name + " ?"))
				return;
			
			// After the server delete, the option is removed, the list is cleared and the selector
			// is reset to 0.
			DB.Call("sales.TradeEdit.delSalesCustomStrategy", selectId);
			selectOpt.Destroy();
			Q("#goods_list").ListViewClear();
			Alert("删除成功!");
			Q("#strategy_list").SetValue(0, true);
		}
		#endregion
	}
}
