/*
 * Manages commission strategies in two dialogs: a list window that queries, adds, edits and
 * enables or disables strategies, and an edit dialog that loads one strategy, shows or hides
 * sections by strategy type and split rule, and saves it. The list opens the edit dialog through
 * DoModal, passing 0 for a new strategy or the selected row's record id. It refreshes only when
 * the dialog returns IDOK. Inside the edit dialog, point and goodscfgMap carry state between
 * loading, the ladder tier add/delete buttons and product selection. Saving reads only fields
 * whose parent div is not hidden, so the show/hide handlers decide what gets sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control {

	/// <summary>
	/// Strategy list window: loading binds the paged list once through the search handler, and the
	/// buttons below act on rows checked in #commission_strategy_list.
	/// </summary>
	[Window(View = "setting/strategy/anchor_performance/commission_strategy_mgr.html",
			Style = Style.WS_OVERLAPPED, Title = "佣金策略管理", Width = 900, Height = 600, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
	internal class CommissionStrategyWindow : BaseWindow<object> {
		/// <summary>
		/// The strategy list table, looked up once in OnLoad; the search, add and change handlers
		/// use it, so they depend on OnLoad having run first.
		/// </summary>
		Element selector;

		protected override void OnLoad() {
			selector = Q("#commission_strategy_list");
			OnClickSearch();
		}
		protected override void OnUnload() {
			this.EndDialog(IDOK);
		}

		[Click("#btn_search")]
		private void OnClickSearch() {
			// Every [qp] field under .flat_bar becomes a query parameter, so the filter bar's
			// current values drive the paged query.
			Dictionary<String, Object> queryParams = this.ToQueryParam(".flat_bar", "[qp]");
			selector.DbPageBind("setting.strategy.CommissionStrategy.query", queryParams);
		}
		/// <summary>
		// 新增
		/// </summary>
		[Click("#btn_add")]
		private void OnClickAdd() {
			// Argument 0 tells the edit dialog to start empty; the list reloads only when the
			// dialog ends with IDOK.
			if (this.DoModal<StrategyEditWindow, int>(null, 0) == IDOK) {
				selector.DbRefresh();
			}
		}
		/// <summary>
		/// 修改
		/// </summary>
		[Click("#btn_chg")]
		private void OnClickChg() {
			var selectedRow = Q("#commission_strategy_list > tr:checked");
			if (selectedRow == null) {
				Alert("选择的佣金策略无效,请重新选择!");
				return;
			}
			// Only strategies with status 2 can be edited; a row without status data reads as 0
			// and is rejected.
			if(selectedRow.GetData("status",0)!=2) {
				Alert("佣金策略不是待启用状态");
				return;
			}
			if (this.DoModal<StrategyEditWindow, int>(null, selectedRow.RecId()) == IDOK) {
				selector.DbRefresh();
			}
		}
		/// <summary>
		/// 启用/停用
		/// </summary>
		[Click("#btn_enable,#btn_disable")]
		private void OnClickAble(Element e) {
			if (null == e)return;
			// Both buttons share this handler: the clicked element's id chooses the operation, and
			// all selected row ids go to the database in one call.
			List<int> recIdList = Q("#commission_strategy_list").SelectedRowsId();//选择行
			if (recIdList.Count == 0) {
				Alert("未选择佣金策略");
				return;
			}
			bool opened = "btn_enable".Equals(e.Attr("id"));
			string opName = opened ? "启用" : "停用";
			DB.Call("setting.strategy.CommissionStrategy.enableOrDisable", recIdList, opened);
			Q("#commission_strategy_list").DbRefresh();
			// If DB.Call throws, both the refresh and this alert are skipped.
			Alert(opName+"成功");
		}
	}

	/// <summary>
	/// Edit dialog for one strategy; args is the record id to edit, or 0 for a new one.
	/// </summary>
	[Window(View = "setting/strategy/anchor_performance/strategy_detail.html",
			Title = "佣金策略设置", Width = 950, Height = 700)]
	internal class StrategyEditWindow : BaseWindow<int> {
		/// <summary>
		/// Number of ladder tiers; the tier arithmetic uses k % LADDER_UP, so tier 5 maps to 0,
		/// e.g. btn_add5 gives add 1 and reveals tier 1.
		/// </summary>
		const int LADDER_UP = 5;

		/// <summary>
		/// Tier whose add/delete buttons are currently shown while loading; stays 0 for a new
		/// strategy.
		/// </summary>
		public int point;

		/// <summary>
		/// Maps a tier number to the product text set on that tier, used by OnSelectGoods to keep
		/// one product out of two tiers.
		/// </summary>
		public Dictionary<int, String> goodscfgMap = new Dictionary<int, String>();

		protected override void OnLoad() {
			// Only returned keys that have a matching [key] field in #strategy_info are applied;
			// any other key is ignored.
			if (args > 0) { //不为0则为编辑
				IDictionary<string, object> map = (IDictionary<string, object>)DB.Call("setting.strategy.CommissionStrategy.getDetail", args);
				map.Keys.ForEach((o) =>{
					if (Q("#strategy_info").Exists("[key=" + o + "]")) {//指定页面不可编辑(被引用)修改数据报错
						if (o.StartsWith("ladder_start")) {
							// The tier number is the key's last character, e.g. ladder_start3
							// gives 3, so tier numbers are single digits.
							int k = o.Substring(o.Length - 1, 1).ToInteger();//阶级k
							Q("#ladder" + k).RemoveAttr("hidden");//显示阶级k
							// Since 5 % 5 is 0, loading ladder_start5 always hides tier 5's
							// buttons; for tiers 1 to 4 the buttons move to tier k only when k is
							// above point, so after tiers 1 and 2 load in either order, only tier
							// 2's buttons show and point is 2.
							if (point >= k % LADDER_UP) {
								Q("#btn_label" + k).SetAttr("hidden", "");//隐藏阶级k上的加减按钮
							} else {
								Q("#btn_label" + k).RemoveAttr("hidden");//显示阶级k上的加减按钮
								if (Q("#strategy_info").Exists("#btn_label" + point)) {
									Q("#btn_label" + point).SetAttr("hidden", "");
								}
								point = k;
							}
						}
						if (o.StartsWith("goodscfg_spec")) {//适用指定商品
							int k = o.Substring(o.Length - 1, 1).ToInteger();//阶级k
							// The stored value is text/ids: the part before '/' is shown in the
							// field, and the part after it, if present, goes into the ids
							// attribute that saving reads back.
							string[] idsString = map[o.ToString()].ToString().Split('/');
							String names = String.Empty;
							if (idsString[0] != null) {
								names = idsString[0].ToString();
								Q("#strategy_info").Q("[key=" + o + "]").SetValue(names);
							}
							if (idsString.Length >= 2 && idsString[1] != null) {
								Q("#strategy_info").Q("[key=" + o + "]").SetAttr("ids", idsString[1].ToString());
							}
							// Records the shown text for this tier so product selection can check
							// the other tiers against it.
							goodscfgMap.Add(k, names);
						} else { //其他
							// Reached for every key other than goodscfg_spec, including
							// ladder_start keys, so their values are written into the fields too.
							Q("#strategy_info").Q("[key=" + o + "]").SetValue(map[o.ToString()].ToString());
						}
					}
				});
				// After loading, tier 5's buttons are hidden when a tier from 1 to 4 took them,
				// and shown when none did (point 0).
				if (point > 0 && point != LADDER_UP) {
					Q("#btn_label" + LADDER_UP).SetAttr("hidden", "");//隐藏阶级5
				} else {
					Q("#btn_label" + LADDER_UP).RemoveAttr("hidden");//显示阶级5
				}
			}
			// Runs for new and edited strategies alike so section visibility matches the loaded or
			// default type; it also runs the rule handler.
			OnTypeSelectChanged(Q("[key=type]"));//修改还有新增时识别类型初始显示页面
		}

		protected override void OnUnload() {
			this.EndDialog(IDOK);
		}

		[Click("#btn_save")]
		private void OnClickSave() {
			var param = new Dictionary<string, object>();
			// rec_id 0 marks a new strategy for insertOrUpdate.
			param["rec_id"] = args > 0 ? args : 0;
			// Visits only [key] fields whose parent div is not hidden; the first field with a
			// given key wins, and any AlertException thrown here stops the save before the
			// database call.
			ForEach((e) => {
				string k = e.Attr("key");
				if (param.ContainsKey(k)) return;
				string value = e.StringValue;
				param[k] = value;
				switch (k) {
					case "strategy_name":
						if (value.Length > 40) throw new AlertException("策略名称过长");
						break;
					case "remark":
						if (!string.IsNullOrEmpty(value) && value.Length > 512) throw new AlertException("备注过长，不可超过512字符");
						break;
					case "sales_liability_days":
						if(!string.IsNullOrEmpty(value)) {
							if (value.ToInteger()<0||value.ToInteger()>60) throw new AlertException("售后责任天数应在 0 到 60 天之间");
						}
						break;
					case "type":
						if (string.IsNullOrEmpty(value) || value.ToInteger() < 1 || value.ToInteger() > 5) throw new AlertException("策略分类选择错误");
						break;
					case "pit_fee":
						// An empty fee is saved as 0; other values are converted to decimal.
						param[k] = string.IsNullOrEmpty(value) ? 0 : value.ToDecimal();
						break;
					case "rule":
						if (string.IsNullOrEmpty(value) || value.ToInteger() < 0 || value.ToInteger() > 3) throw new AlertException("分佣规则选择错误");
						break;
					case "rule_ratio":
						decimal ruleRatio = string.IsNullOrEmpty(value) ? 0 : value.ToDecimal();
						param[k] = ruleRatio;
						if (ruleRatio < 0 || ruleRatio > 100) throw new AlertException("分佣提成百分比应在 0 到 100 之间");
						break;
					case "ladder_ratio1":
					case "ladder_ratio2":
					case "ladder_ratio3":
					case "ladder_ratio4":
					case "ladder_ratio5":
					case "goodscfg_ratio1":
					case "goodscfg_ratio2":
					case "goodscfg_ratio3":
					case "goodscfg_ratio4":
					case "goodscfg_ratio5":
						// Empty ratios count as 0, so a cleared tier passes the 0 to 100 check.
						decimal ratio = string.IsNullOrEmpty(value) ? 0 : value.ToDecimal();
						param[k] = ratio;
						if (ratio < 0 || ratio > 100) {
							string msg = k.StartsWith("ladder_") ? "阶梯提成" : "适用商品提成";
							throw new AlertException(msg + "百分比应在 0 到 100 之间");
						}
						break;
					case "goodscfg_spec1":
					case "goodscfg_spec2":
					case "goodscfg_spec3":
					case "goodscfg_spec4":
					case "goodscfg_spec5":
						string ids = e.Attr("ids");
						// The ids attribute set on load or by product selection is saved; a field
						// without it sends "0".
						param[k] = ids==null? "0":ids;
						break;
					default: break;
				}
			}, "div:not([hidden]) > [key]");

			// The ladder check runs only when is_open_ladder was collected and reads as true.
			if (param.GetValue("is_open_ladder",0).ToBool()) {
				#region 阶梯佣金金额起止校验
				// Starting from tier 5, preU is the nearest visible tier before it and pre is the
				// visible tier before preU. preU's start must be at least pre's end, or 0 when
				// there is no pre. Its end must be above its start and no greater than tier 5's
				// start, and its ratio must be within 0 to 100. Only preU is compared here.
				Element curr = Q("#ladder" + LADDER_UP);//当前dom对象
				decimal end = curr.Q("[qp=ladder_start]").DecimalValue;//起始
				Element preU = FindPreUnhidden(curr, curr.Attr("id"));//前一个未隐藏的dom
				if (preU != null) {
					Element pre = FindPreUnhidden(preU, preU.Attr("id"));//前一个未隐藏的dom
					decimal start = 0;//前一个未隐藏的dom的起始
					if (pre != null) {
						start = pre.Q("[qp=ladder_end]").DecimalValue;//前一个未隐藏的dom的结束
					}
					decimal s = preU.Q("[qp=ladder_start]").DecimalValue;
					decimal e = preU.Q("[qp=ladder_end]").DecimalValue;
					decimal r = preU.Q("[qp=ladder_ratio]").DecimalValue;
					if (s < start || e <= s || end < e || r < 0 || r > 100) {
						throw new AlertException("请输入正确的起止金额范围（结束金额需大于起始金额并且阶级起始金额需大于等于上一阶级结束金额），且提成比例在 0 到 100 之间");
					}
				} else {//暂时要求显示用户输入数据
					// With no visible tier before tier 5, tier 5's collected start and ratio are
					// written back into their fields as decimals.
					Q("[key=ladder_start5]").SetValue(param.GetValue("ladder_start5", 0).ToDecimal());
					Q("[key=ladder_ratio5]").SetValue(param.GetValue("ladder_ratio5", 0).ToDecimal());
				}
				#endregion
			}

			// A DbException is shown with the duplicate-name message, and the dialog stays open.
			try {
				DB.Call("setting.strategy.CommissionStrategy.insertOrUpdate", param);
				Alert("保存成功");
				EndDialog(IDOK);
			} catch (DbException e) {
				ShowException(e,"策略名称已经存在！");
			}
		}

		/// <summary>
		/// Walks backwards through siblings, starting with e itself, and returns the first element
		/// whose id starts with ladder, that is not hidden and whose id is not str. It returns null
		/// on reaching no sibling or one whose id does not start with ladder. Passing e's own id as
		/// str skips e.
		/// </summary>
		private Element FindPreUnhidden(Element e, String str) {
			if (null == e || !e.Attr("id").StartsWith("ladder")) return null;
			if (!e.AttrExists("hidden") && e.Attr("id").StartsWith("ladder") && !e.Attr("id").Equals(str)) {
				return e;
			}
			return FindPreUnhidden(e.Prev(), str);
		}

		/// <summary>
		/// 策略分类下拉框选择类型
		/// </summary>
		[SelectChanged("[key=type]")]
		private void OnTypeSelectChanged(Element e) {
			if (null == e) return;
			//Htmlayout部分属性设置不起作用，将部分显示隐藏根据C#后台设置
			Element piteTr = Q("#pit_fee");//含手续费
			Element rule = Q("#rule");//分佣规则
			Element ladder = Q("#ladder_bill");//阶梯佣金
			Element goodscfg = Q("#goodscfg");//适用指定商品
			Element rule_ratio = Q("#rule_ratio");//分佣比例
			// Each type shows a fixed set of sections; hidden2 on the split ratio is set only for
			// types 3 and 5 and removed for the others, and any unknown value gets type 1's
			// layout.
			switch (e.IntegerValue) {
				case 1:
				default:  //含税价
					HiddenOrUnhidden(piteTr, false);
					rule_ratio.RemoveAttr("hidden2");//此为防止按照具体金额模式时（但再选择其他类型使得此元素隐藏） 再本次点击类型下拉框时不能显示
					HiddenOrUnhidden(rule, true);
					HiddenOrUnhidden(ladder, true);
					HiddenOrUnhidden(goodscfg, true);
					break;
				case 2: //含手续费
					HiddenOrUnhidden(rule, false);
					HiddenOrUnhidden(goodscfg, false);
					rule_ratio.RemoveAttr("hidden2");//此为防止在具体金额模式时（但再选择其他类型使得此元素隐藏） 再本次点击类型下拉框时不能显示
					HiddenOrUnhidden(piteTr, true);
					HiddenOrUnhidden(ladder, true);
					break;
				case 3: //固定金额
					HiddenOrUnhidden(rule, false);
					HiddenOrUnhidden(goodscfg, false);
					HiddenOrUnhidden(ladder, false);
					HiddenOrUnhidden(piteTr, true);
					rule_ratio.SetAttr("hidden2", "");
					break;
				case 4: //结算价/成本价
					HiddenOrUnhidden(piteTr, false);
					HiddenOrUnhidden(rule, false);
					HiddenOrUnhidden(goodscfg, false);
					rule_ratio.RemoveAttr("hidden2");//此为防止按照具体金额模式时（但再选择其他类型使得此元素隐藏） 再本次点击类型下拉框时不能显示
					HiddenOrUnhidden(ladder, true);
					break;
				case 5: //固定金额
					HiddenOrUnhidden(piteTr, false);
					HiddenOrUnhidden(rule, false);
					HiddenOrUnhidden(goodscfg, false);
					HiddenOrUnhidden(ladder, false);
					rule_ratio.SetAttr("hidden2", "");
					break;
			}
			// The rule handler then applies its own visibility to the split ratio and sets the
			// ladder checkbox, so it must run after the type's layout.
			OnRuleSelectChanged(Q("[key=rule]"));
		}
		/// <summary>
		/// hidden gets an empty value to hide and null to show. rule also carries #rule2 and
		/// ladder_bill carries #ladder5, while goodscfg applies the same value to every descendant
		/// whose id starts with goodscfg.
		/// </summary>
		private void HiddenOrUnhidden(Element e, bool hidden) {
			if (null == e) return;
			e.SetAttr("hidden", hidden ? "" : null);
			switch (e.Attr("id")) {
				case "rule":
					Q("#rule2").SetAttr("hidden", hidden ? "" : null);
					break;
				case "ladder_bill":
					Q("#ladder5").SetAttr("hidden", hidden ? "" : null);
					break;
				case "goodscfg":
					e.ForEach((element) => {
						if (null == element) return;
						if (element.Attr("id").StartsWith("goodscfg")) {
							element.SetAttr("hidden", hidden ? "" : null);
						}
					}, "[id]");
					break;
				default: break;
			}
		}

		/// <summary>
		/// 分佣规则下拉框选择类型，
		/// （分佣比例显示与否，数据发生变化需要重新计算阶梯金额显示值）
		/// </summary>
		[SelectChanged("[key=rule]")]
		private void OnRuleSelectChanged(Element e) {
			if (null == e) return;
			Element rule_ratio= Q("#rule_ratio");//分佣比例
			int type = Q("[qp=type]").IntegerValue;
			// Types 3 and 5 are the fixed-amount types, which never show the split ratio.
			bool s = (type == 3) || (type == 5);//以固定金额为策略分类
			// Rule 0 and any unknown rule hide the ratio; rules 1 and 2 show it, except under
			// fixed-amount types, where its value is also cleared.
			switch (e.IntegerValue) {
				case 0://无分佣
				default:
					rule_ratio.SetAttr("hidden2","");
					break;
				case 1://90%法则
					if (s) {//以固定金额为策略分类
						rule_ratio.SetAttr("hidden2", "");//不显示
						Q("#rule_ratio_edit").SetValue("");//清除分佣比例数据
					} else {
						rule_ratio.RemoveAttr("hidden2");//显示
					}
					break;
				case 2://95%法则
					if (s) {
						rule_ratio.SetAttr("hidden2", "");//不显示
						Q("#rule_ratio_edit").SetValue("");//清除分佣比例数据
					} else {
						rule_ratio.RemoveAttr("hidden2");//显示
					}
					break;
			}
			// On every call the ladder checkbox ends checked exactly when the type is 3 or 5, so
			// changing the type or rule overwrites a manual choice.
			Q("#is_open_ladder").ChangeState(s, ElementState.STATE_CHECKED);//阶梯佣金默认关闭
		}

		[Click("#btn_add1,#btn_add2,#btn_add3,#btn_add5,#btn_delete4,#btn_delete3,#btn_delete2,#btn_delete1")]
		private void OnBtnAddOrDelete(Element e) {
			string s = e.Attr("id");
			// The id's last digit is tier k; e.g. btn_add2 gives del 1 and add 3, while btn_add5
			// gives del -1 and add 1.
			int k = Convert.ToInt32(s.Substring(s.Length - 1, 1));//当前阶级数k(1,2,3,5)
			int del = k % LADDER_UP - 1;//前一个要显示的阶级数k(0,1,2,-1)
			int add = k % LADDER_UP + 1;//下一个要显示的阶级数k(2,3,4,1)
			Element start = Q("[key=ladder_start" + k + "]");//当前dom起
			Element end = Q("[key=ladder_end" + k + "]");//当前dom止
			Element ratio = Q("[key=ladder_ratio" + k + "]");//当前dom比例
			if (s.StartsWith("btn_add")) {
				// Adding from tiers 1 to 3 validates the current tier and copies its end into the
				// next tier's start; adding from tier 5 (add 1) only reveals tier 1.
				if (add >= 2) {
					// For tier 1 this looks up ladder_end0, which the check below allows to be
					// null.
					Element e_pre = Q("[key=ladder_end" + del + "]");//当前dom前一个dom的结束值,可能为null
					if (start.DecimalValue < 0 || end.DecimalValue <= start.DecimalValue || ratio.IntegerValue < 0 || ratio.IntegerValue > 100) {
						throw new AlertException("请输入正确的起止金额范围，且提成比例在 0 到 100 之间");
					} else if(e_pre!=null && start.DecimalValue < e_pre.DecimalValue){
						throw new AlertException("该阶级起始金额需大于等于上一阶级结束金额");
					}
					//加慢跳一格数据填充
					ratio.SetValue(ratio.IntegerValue);//结束时将比例数据进位转换
					Q("[key=ladder_start" + add + "]").SetValue(end.DecimalValue);//下一果要显示阶级金额起始值转换
				}
				Q("#ladder" + add).RemoveAttr("hidden");//显示当前阶级
				Q("#btn_label" + k).SetAttr("hidden", "");//隐藏当前阶级加减按钮								
			} else {
				// Deleting clears the tier's fields, except tier 1's start, hides the tier and
				// gives the buttons to the previous tier; deleting tier 1 (del 0) gives them back
				// to tier 5.
				if (k >= 2) {
					start.SetValue("");//清除当前阶级的起始值数据
				}
				end.SetValue("");//清除当前阶级的结束值数据
				ratio.SetValue("");//清除当前阶级的比例值数据
				Q("#ladder" + k).SetAttr("hidden", "");//隐藏当前阶级
				Q("#btn_label" + (del==0 ? LADDER_UP : del)).RemoveAttr("hidden");//显示前一个阶级加减按钮
			}
		}
		
		[Click("#btn_select_goods1,#btn_select_goods2,#btn_select_goods3,#btn_select_goods4,#btn_select_goods5")]
		private void OnSelectGoods(Element e) {
			string s = e.Attr("id");
			var k = Convert.ToInt32(s.Substring(s.Length - 1, 1));//当前阶级数k
			List<String> param = new List<string>();
			// ids is the comma-separated selection stored on the field; with none stored, "0" is
			// passed.
			String ids = Q("[key=goodscfg_spec"+k+"]").Attr("ids");
			if(ids == null) {
				param.Add("0");//所有商品;
			} else {
				List<String> id = ids.Split(',').ToList();
				param.AddRange(id);
			}
			StudioGoodsSpecSelectParam specParam = new StudioGoodsSpecSelectParam {
				SpecIds = param,
				display = true,
			};
			if (this.DoModal<StudioGoodsSpecSelectWindow, StudioGoodsSpecSelectParam>(null, specParam) == IDOK) {
				specParam.SpecNos.ForEach((o) =>{
					// Every chosen spec number is checked against the other tiers' lists; a match
					// throws before goodscfgMap or the fields change.
					if (goodscfgMap.Any(p => p.Key != k && p.Value.Split(',').Contains(o))) {
						throw new AlertException("存在已经设置过提成比例的商品: " + o);
					}
				});
				goodscfgMap[k] = String.Join(",", specParam.SpecNos);
				
				Q("[key=goodscfg_spec"+k+"]").SetValue(string.Join(",", specParam.SpecNos));//显示
				// The field shows the spec numbers, and the ids attribute holds the spec ids that
				// saving and the next selection read.
				Q("[key=goodscfg_spec"+k+"]").SetAttr("ids", string.Join(",", specParam.SpecIds));//保存，更编辑时，请求规格明细根据这个请求
				// The tier's ratio resets to 0 after each new selection.
				Q("[key=goodscfg_ratio"+k+"]").SetValue("0");//分佣比例初始设置0
			}
		}
	}
}
