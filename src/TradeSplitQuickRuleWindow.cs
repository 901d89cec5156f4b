/*
 * Edits a quick split rule (type 3) in a dialog built on an HTML view. OnLoad sets the type and
 * loads shared settings before the base load runs. LoadRuleInfo fills the form from a database
 * row, then calls the change handlers so panels and disabled options match the loaded values.
 * OnSplitTypeChange shows the panel tied to the checked split type, OnOrderRangeChange enables or
 * disables some split types, and OnSpecOrSuiteSelectChanged toggles the per-row count cells.
 * FillExtraRuleInfo reads the form back into a dictionary and validates the goods, suite or
 * stock-ratio panel for the chosen split type.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using fastJSON;

namespace LorreZo.Control
{
	[Window(View = "sales/trade_check/trade_split_rule.html", Title = "快速拆分规则",
		    Style = Style.WS_POPUP | Style.WS_THICKFRAME,
		    Width = 1024, Height = 768)]
	class TradeSplitQuickRuleWindow : TradeQuickRuleBaseWindow
	{

		/// <summary>
		/// Sets the rule type and loads the shared trade_check settings before the base load runs,
		/// so both are in place by the time it does.
		/// </summary>
		protected override void OnLoad()
        {
		    type = 3;
            LoadCommonByKey("trade_check");
            base.OnLoad();
		}
		
		/// <summary>
		/// Clears the form through OnResetRuleInfo first so values from a previously shown rule
		/// don't linger, then binds the rule row to #base_info and checks the radio widget whose
		/// value matches each stored choice.
		/// </summary>
		protected override void LoadRuleInfo()
		{
			OnResetRuleInfo();
			Row info = DB.Row("sales.TradeQuickOperate.getRuleInfo", ruleId);
			Q("#base_info").Bind(info);
			int split_type = info["split_type"].ToInteger();
			object order_range = info["order_range"];
			object sign_type = info["sign_type"];
			// The selector is built from the stored value, e.g. split_type 10 gives
			// widget[name=split_type][value=10], and SetValue(true, true) checks that widget.
			Q(string.Format("widget[name=split_type][value={0}]", split_type)).SetValue(true, true);
			Q(string.Format("widget[name=order_range][value={0}]", order_range)).SetValue(true, true);
			Q(string.Format("widget[name=sign_type][value={0}]", sign_type)).SetValue(true, true);
			// user_data_id may be absent from the row, and in that case the query type selector
			// keeps its reset value.
			if(info.ContainsKey("user_data_id"))
			{
				Q("#query_type").SetValue(info["user_data_id"],true);
			}
			// Split type 10 restores the goods spec table from a JSON array stored in
			// split_by_spec_spec_list, and each entry is read by its spec_id and num keys.
			if(split_type == 10)
			{
				object spec_split_type = info["split_by_spec_type"];
				Q(string.Format("widget[name=split_by_spec_type][value={0}]", spec_split_type)).SetValue(true, true);
				IList<object>specInfo = (IList<object>)fastJSON.JSON.Parse(info["split_by_spec_spec_list"].ToString());
				foreach(IDictionary<string, object> spec in specInfo)
				{
					int specId = spec["spec_id"].ToInteger();
					// A row already holding this spec gets the entry's num added to its count and
					// is marked checked instead of gaining a duplicate row.
					Element tr = Q(string.Format("#spec_list > tr[rec_id={0}]", specId));
					if(tr != null)
					{
						decimal prevNum = tr.Field("num").DecimalValue;
						tr.Field("num").SetValue(ModelUtils.ToGoodsNum(prevNum + spec["num"].ToInteger()), true);
						tr.SetState(ElementState.STATE_CHECKED, 0);
						return;
					}
					// New rows are cloned from the hidden template row and bound with spec_id as
					// the record id, which the rec_id lookups rely on; operate holds the delete
					// cell's text.
					tr = Q("#goods_list_temp > tr").Clone().AppendTo(Q("#spec_list"), true); // 添加货品或套件
					spec["operate"] = "删除";
					tr.Bind(spec, "spec_id");
				}
				// Applied after the rows exist so their count cells follow the loaded spec split
				// mode.
				OnSpecOrSuiteSelectChanged(Q("widget[name=split_by_spec_type]:checked"));
			}
			else if(split_type == 14)
			{
				// Split type 14 mirrors the spec branch for suites, keyed by suite_id and using
				// the suite template and table.
				object suite_split_type = info["split_by_suite_type"];
				Q(string.Format("widget[name=split_by_suite_type][value={0}]", suite_split_type)).SetValue(true, true);
				IList<object>suiteInfo = (IList<object>)fastJSON.JSON.Parse(info["split_by_suite_suite_list"].ToString());
				foreach(IDictionary<string, object> suite in suiteInfo)
				{
					int suiteId = suite["suite_id"].ToInteger();
					Element tr = Q(string.Format("#suite_list > tr[rec_id={0}]", suiteId));
					if(tr != null)
					{
						decimal prevNum = tr.Field("num").DecimalValue;
						tr.Field("num").SetValue(ModelUtils.ToGoodsNum(prevNum + suite["num"].ToInteger()), true);
						tr.SetState(ElementState.STATE_CHECKED, 0);
						return;
					}
					tr = Q("#goods_suite_list_temp > tr").Clone().AppendTo(Q("#suite_list"), true); // 添加货品或套件
					suite["operate"] = "删除";
					tr.Bind(suite, "suite_id");
				}
				OnSpecOrSuiteSelectChanged(Q("widget[name=split_by_suite_type]:checked"));
			}
			// The handlers run after every value is set so panel visibility and disabled split
			// types reflect the loaded rule rather than the reset defaults.
			OnAfterOperateTypeChange();
			OnSplitTypeChange();
			OnOrderRangeChange();
		}
		
		
		/// <summary>
		/// Returns the form to split type 1 with empty logistics, reason 1 and empty spec and suite
		/// tables, then re-runs the two handlers so panels and disabled options match these
		/// defaults.
		/// </summary>
		protected override void OnResetRuleInfo()
		{
			Q("widget[name=split_type][value=1]").SetValue(true, true);
			Q("#logistics").SetValue(string.Empty, true);
			Q("#split_by_goods_label_reason").SetValue(1, true);
			Q("#spec_list").ListViewClear();
			Q("#suite_list").ListViewClear();
			OnSplitTypeChange();
			OnOrderRangeChange();
		}
		
		/// <summary>
		/// Adds order_range and split_type to ruleInfo, plus the target list for types 10 and 14,
		/// while type 15 is only validated here. An AlertException stops the save with a message,
		/// and order_range is already in ruleInfo when a check fails.
		/// </summary>
		protected override void FillExtraRuleInfo(Dictionary<string, object> ruleInfo)
		{
			ruleInfo.Add("order_range", Q("widget[name=order_range]:checked").AttrInt("value"));
			int splitType = Q("widget[name=split_type]:checked").AttrInt("value");
			switch(splitType)
			{
				case 10://按货品规格拆分
					List<object> specList = new List<object>();
					int specSplitType = Q("widget[name=split_by_spec_type]:checked").AttrInt("value");
					
					// Each non-header row becomes a target entry with target_type 1; a positive
					// count is required only in split mode 2, e.g. a row with num 0 passes in mode
					// 1 but throws in mode 2.
					Q("#spec_list").ForEach((element)=>
					                        {
					                        	Dictionary<string, object> spec = new Dictionary<string, object>();
					                        	spec["target_id"] = element.RecId();
					                        	spec["target_type"] = 1;
					                        	int num = element.Field("num").IntegerValue;
					                        	if(specSplitType == 2 && num <= 0)
					                        	{
					                        		throw new AlertException("拆分数量必须大于0");
					                        	}
					                        	spec["num"] = num;
					                        	spec["remark"] = string.Empty;
					                        	specList.Add(spec);
					                        }, "tr:not(.header)");
					// An empty table is rejected whichever split mode is checked.
					if(specList.Count == 0)
					{
						throw new AlertException("请选择要自定义拆分的货品");
					}
					ruleInfo.Add("split_by_spec_type", specSplitType);
					ruleInfo.Add("split_by_spec_spec_list", specList);
					break;
				case 14://按套件拆分
					List<object> suiteList = new List<object>();
					int suiteSplitType = Q("widget[name=split_by_suite_type]:checked").AttrInt("value");
					
					// Same collection as the spec branch, with target_type 2 marking suite
					// targets.
					Q("#suite_list").ForEach((element)=>
					                        {
					                        	Dictionary<string, object> suite = new Dictionary<string, object>();
					                        	suite["target_id"] = element.RecId();
					                        	suite["target_type"] = 2;
					                        	int num = element.Field("num").IntegerValue;
					                        	if(suiteSplitType == 2 && num <= 0)
					                        	{
					                        		throw new AlertException("拆分数量必须大于0");
					                        	}
					                        	suite["num"] = num;
					                        	suite["remark"] = string.Empty;
					                        	suiteList.Add(suite);
					                        }, "tr:not(.header)");
					if(suiteList.Count == 0)
					{
						throw new AlertException("请选择要自定义拆分的货品");
					}
					ruleInfo.Add("split_by_suite_type", suiteSplitType);
					ruleInfo.Add("split_by_suite_suite_list", suiteList);
					break;
				// Both ratios must lie strictly between 0 and 1: 0.3 passes, while 0 or 1 throws.
				case 15:// 按库存调整拆分
					decimal upperRatio = Q("edit[field=split_by_stock_custom_up_ratio]").DecimalValue;
					decimal downRatio = Q("edit[field=split_by_stock_custom_down_ratio]").DecimalValue;
					if(upperRatio >= 1 || upperRatio <= 0)
					{
						throw new AlertException("拆分比例上限范围是0至1");
					}
					if(downRatio >= 1 || downRatio <= 0)
					{
						throw new AlertException("拆分比例下限范围是0至1");
					}
					if(upperRatio > downRatio)
					{
						throw new AlertException("拆分比例上限不能高于下限");
					}
					break;
			}
			ruleInfo.Add("split_type", splitType);
		}
		
		/// <summary>
		/// Hides every split-type panel, then shows the one matching the checked value; a type with
		/// no panel, such as 1, falls to the default case and leaves all of them hidden.
		/// </summary>
		[ButtonStateChanged("widget[name='split_type']")]
		void OnSplitTypeChange()
		{
			int splitValue = Q("widget[name=split_type]:checked").AttrInt("value");
			ForEach((el)=>{el.SetStyleAttr("display", "none");},"#split_by_package_capacity,#split_by_spec,#split_by_deep,#split_by_weight,#split_by_suite,#split_by_stock_custom,#split_by_goods_label,#split_by_volume");
			switch(splitValue)
			{
				case 8:
					Q("#split_by_package_capacity").SetStyleAttr("display", "block");
					break;
				case 10:
					Q("#split_by_spec").SetStyleAttr("display", "block");
					break;
				case 11:
					Q("#split_by_deep").SetStyleAttr("display", "block");
					break;
				case 12:
					Q("#split_by_weight").SetStyleAttr("display", "block");
					break;
				case 14:
					Q("#split_by_suite").SetStyleAttr("display", "block");
					break;
				case 15:
					Q("#split_by_stock_custom").SetStyleAttr("display", "block");
					break;
				case 16:
					Q("#split_by_goods_label").SetStyleAttr("display", "block");
					break;
				case 17:
					Q("#split_by_volume").SetStyleAttr("display", "block");
					break;
				default:
					break;
			}
		}
		
		#region 添加货品和套件
		/// <summary>
		/// Opens the multi-select spec picker with quantities; SpecIds and Numbers are parallel
		/// lists read at the same index.
		/// </summary>
		[Click("#btn_add_spec")]
		void OnAddSpec()
		{
			GoodsSpecSelectParams specParams = new GoodsSpecSelectParams
			{
				Multiple = true, WithNumber = true
			};
			if(this.DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, specParams) == IDOK)
			{
				for(int i = 0; i < specParams.SpecIds.Count; ++i)
				{
					int specId = specParams.SpecIds[i];
					Element specTr = Q(string.Format("#spec_list > tr[rec_id={0}]", specId));
					// A spec already in the table gets the picked number added to its count, e.g.
					// 2 present plus 3 picked gives 5, keeping one row per rec_id.
					if(specTr != null)
					{
						decimal prevNum = specTr.Field("num").DecimalValue;
						specTr.Field("num").SetValue(ModelUtils.ToGoodsNum(prevNum + specParams.Numbers[i]), true);
						specTr.SetState(ElementState.STATE_CHECKED, 0);
						continue;
					}
					Element tr = Q("#goods_list_temp > tr").Clone().AppendTo(Q("#spec_list"), true); // 添加货品或套件
					// New rows take their display fields from the spec record fetched by id, with
					// the picked number as the count.
					Row rowSpec = DB.Row("goods.GoodsSpec.get", specId);
					rowSpec["num"] = ModelUtils.ToGoodsNum(specParams.Numbers[i]);
					rowSpec["operate"] = "删除";
					tr.Bind(rowSpec, "spec_id");
				}
			}
		}
		
		/// <summary>
		/// The suite picker is single-select and each pick counts one: picking a suite already in
		/// the table raises its count by 1, otherwise a new row starts at 1.
		/// </summary>
		[Click("#btn_add_suite")]
		void OnAddSuite()
		{
			GoodsSuiteSelectParams specParams = new GoodsSuiteSelectParams
			{
				Multiple = false
			};
			if(this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, specParams) == IDOK)
			{
				int suiteId = specParams.SuiteInfo.SuiteId;
				Element specTr = Q(string.Format("#suite_list > tr[rec_id={0}]", suiteId));
				if(specTr != null)
				{
					decimal prevNum = specTr.Field("num").DecimalValue;
					specTr.Field("num").SetValue(ModelUtils.ToGoodsNum(prevNum + 1), true);
					specTr.SetState(ElementState.STATE_CHECKED, 0);
					return;
				}
				Element tr = Q("#goods_suite_list_temp > tr").Clone().AppendTo(Q("#suite_list"), true); // 添加货品或套件
				Row rowSuite = DB.Row("goods.Suite.get", suiteId);
				rowSuite["num"] = 1;
				rowSuite["operate"] = "删除";
				tr.Bind(rowSuite, "suite_id");
				return;
			}
		}
		#endregion
		
		#region 对货品&套件操作
		/// <summary>
		/// Removes the row containing the clicked operate cell; a click with no enclosing row does
		/// nothing.
		/// </summary>
		[Click("td[field=operate]")]
		void OnClickDeleteGoods(Element e)
		{
			Element tr = e.SelectParent("tr");
			if(tr == null)
			{
				return;
			}
			tr.Destroy(true, true);
		}
		
		
		/// <summary>
		/// Shared by the spec and suite radio groups: stripping _type from the name gives the
		/// element prefix, e.g. split_by_spec_type yields split_by_spec, so mode 1 shows
		/// #split_by_spec_condition and hides the count cells, and mode 2 does the reverse.
		/// </summary>
		[ButtonStateChanged("widget[name='split_by_spec_type'],widget[name='split_by_suite_type']")]
		void OnSpecOrSuiteSelectChanged(Element e)
		{
			string typeName = e.Attr("name");
			int typeValue = e.AttrInt("value");
			string prefix = typeName.Replace("_type", string.Empty);
			if(typeValue == 1)
			{
				Q("."+prefix+"_temp_tr").SetStyleAttr("display", "none");
				Q("#"+prefix+"_condition").SetStyleAttr("display", "block");
				Q("#"+prefix+"_count").SetStyleAttr("display", "none");
			}
			else if(typeValue == 2)
			{
				Q("."+prefix+"_temp_tr").SetStyleAttr("display", "block");
				Q("#"+prefix+"_condition").SetStyleAttr("display", "none");
				Q("#"+prefix+"_count").SetStyleAttr("display", "block");
			}
		}
		#endregion
		
		#region 范围一致性检查
		/// <summary>
		/// Order range 2 disables split types 4, 5 and 11, and any other range re-enables them;
		/// every range except 3 also resets the query type selector to -1.
		/// </summary>
		[ButtonStateChanged("widget[name='order_range']")]
		void OnOrderRangeChange()
		{
			int orderRange = Q("widget[name=order_range]:checked").AttrInt("value");
			if(orderRange == 2)
			{
				Q("widget[name=split_type][value=4]").SetState(ElementState.STATE_DISABLED, 0, true);
				Q("widget[name=split_type][value=5]").SetState(ElementState.STATE_DISABLED, 0, true);
				Q("widget[name=split_type][value=11]").SetState(ElementState.STATE_DISABLED, 0, true);
			}
			else
			{
				Q("widget[name=split_type][value=4]").SetState(0, ElementState.STATE_DISABLED, true);
				Q("widget[name=split_type][value=5]").SetState(0, ElementState.STATE_DISABLED, true);
				Q("widget[name=split_type][value=11]").SetState(0, ElementState.STATE_DISABLED, true);
			}
			if(orderRange != 3)
			{
				Q("#query_type").SetValue(-1, true);
			}
		}
		#endregion
	}
}
