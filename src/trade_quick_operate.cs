/*
 * Lets the user pick a rule kind, build an ordered list of that kind's rules and queue them as a
 * task for the trades passed in. OnChangeRule stores the kind in type and clears the chosen list,
 * and the add, edit and execute handlers then use that kind. rule_seq numbers the chosen rows from
 * 1 and is renumbered after a delete or exchanged when rows move.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{

	/// <summary>
	/// Passed into the window and, with ruleId set to the clicked row, on to the rule editors.
	/// </summary>
	class TradeQuickOpearteParams
	{
		public List<int> tradeIdList;
		public Dictionary<string, object> queryParams;
		public int ruleId;
	}

	[Window(View = "sales/trade_check/trade_quick_operate.html",
		    Title = "审单助手处理结果", Style = Style.WS_POPUP, Width = 1060, Height = 640)]
    class TradeQuickOperateWindow : BaseWindow<TradeQuickOpearteParams>
    {
		
		/// <summary>
		/// Kind picked from #operate, 0 until one is clicked; it picks the editor and is sent with
		/// the task.
		/// </summary>
		int type = 0;

		
		[Click("#operate > li")]
		void OnChangeRule(Element e)
		{
			// Switching kind reloads the rule dropdown for that kind and empties the chosen list,
			// so the list only holds rules picked under the current kind.
			type = e.AttrInt("operate_type", 0);
			Q("#rule_list").DbBindSelect("sales.TradeQuickOperate.queryRuleList", type);
			Q("#rule_choosed_list").ListViewClear();
			Q("#rule_list").SetValue(string.Empty, true);
			A("#operate > li").ForEach((o) => 
			{
				o.RemoveAttr("cur", true);
			} );
			e.SetAttr("cur", string.Empty, true);
			
		}
		
		[Click("#btn_add_rule")]
		void OnAddRule()
		{
			// The selection arrives as comma-separated ids, e.g. "3,7" becomes [3, 7]; ids already
			// in the table are dropped, and count ends as the number of existing rows so new rows
			// continue the sequence, e.g. with two rows present the next gets rule_seq 3.
			string ruleIdsStr = Q("#rule_list").StringValue;
			if(string.IsNullOrEmpty(ruleIdsStr))
			{
				return;
			}
			List<int> ruleList = new List<int>();
			string[] ruleIds = ruleIdsStr.Split(',');
			foreach(string ruleId in ruleIds)
			{
				ruleList.Add(int.Parse(ruleId));
			}
			int count = 0;
			Q("#rule_choosed_list").ForEach((element)=>
			                                {
			                                	int recId = element.RecId();
			                                	if(ruleList.Contains(recId))
			                                	{
			                                		ruleList.Remove(recId);
			                                	}
			                                	count ++;
			                                }, "tr:not(.header)");
			if(ruleList.Count == 0)
			{
				return;
			}
			RowSet rows = DB.Rows("sales.TradeQuickOperate.batchQueryRuleList", ruleList);
			foreach(var r in rows)
			{
				count ++;
				r["rule_seq"] = count;
				var tr = Q("#rule_choosed_list_temp > tr").
					Clone().AppendTo(Q("#rule_choosed_list"), true);
				tr.Bind(r, "rule_id");
			}
			return;
		}
		
		[MouseClick("#rule_choosed_list > tr > td[field=operate]")]
		void OnClickOperate(Element e, MouseArguments evt)
		{
			RECT rect = e.GetLocation(ElementAreas.VIEW_RELATIVE);
			if(!evt.IsOnIcon)
			{
				return;
			}
			var tr = e.SelectParent("tr");
			// The cell holds two icons: a click whose x plus half the cell width stays left of the
			// cell's right edge opens the editor, and any other icon click deletes the row.
			int iconSize = rect.Right - rect.Left;
			int iconAreaLeft = evt.X + iconSize/2;
			if(iconAreaLeft < rect.Right)
			{
				//编辑
				args.ruleId = tr.RecId();
				// Any kind other than 1, 2 or 3 opens the replace-rule editor.
				if(type == 1)
				{
					this.DoModal<TradeCheckQuickRuleWindow,TradeQuickOpearteParams>(null, args);
				}
				else if(type == 2)
				{
					this.DoModal<TradeQuickMergeRuleWindow,TradeQuickOpearteParams>(null, args);
				}
				else if(type == 3)
				{
					this.DoModal<TradeSplitQuickRuleWindow,TradeQuickOpearteParams>(null, args);
				}
				else
				{
					this.DoModal<TradeQuickReplaceRuleWindow,TradeQuickOpearteParams>(null, args);
				}
				
			}
			else
			{
				//删除
				tr.Destroy(true, true);
				// The remaining rows are renumbered 1, 2, 3 in table order.
				int count = 0;
				Q("#rule_choosed_list").ForEach((element)=>
			                                {
			                                	count ++;
			                                	element.Field("rule_seq").SetValue(count, true);
			                                }, "tr:not(.header)");
			}
		}
		
		[Click("#btn_exe")]
		void OnBtnExe()
		{
			// Queues the task with the current kind, the chosen rule ids in table order, and the
			// query parameters and trade ids passed in.
			List<int> ruleIds = Q("#rule_choosed_list").AllRowsId();
			if(ruleIds.Count == 0)
			{
				Alert("请先选择要执行的策略");
				return;
			}
			DB.Call("sales.TradeQuickOperate.batchInsertTask", 
			        type, ruleIds, args.queryParams, args.tradeIdList);
			Alert("执行成功,请稍后在执行结果界面查看");
		}
		
		
		#region 上下移动
		[Click("#btn_moveup")]
		void OnClickMoveUp()
		{
			Element selected = Q("#rule_choosed_list> tr:checked");
			if(selected == null)
			{
				Alert("请选择行！");
				return;
			}

			Element prev = selected.Prev();
			// An Index below 1 means the previous element is the header row, so the top data row
			// stays where it is.
			if(prev == null || prev.Index < 1)
			{
				return;
			}
			// The two rows exchange rule_seq values before swapping so the numbers stay in table
			// order.
			int ruleSeq = prev.Field("rule_seq").IntegerValue;
			int ruleSeq1 = selected.Field("rule_seq").IntegerValue;
			selected.Field("rule_seq").SetValue(ruleSeq, true);
			prev.Field("rule_seq").SetValue(ruleSeq1, true);
			selected.Swap(prev);
			Q("#rule_choosed_list").Update(true);
		}
		
		[Click("#btn_movedown")]
		void OnClickMoveDown()
		{
			Element selected = Q("#rule_choosed_list> tr:checked");
			if(selected == null)
			{
				Alert("请选择行！");
				return;
			}
			Element next = selected.Next();
			if(next == null)
			{
				return;
			}
			int ruleSeq = next.Field("rule_seq").IntegerValue;
			int ruleSeq1 = selected.Field("rule_seq").IntegerValue;
			selected.Field("rule_seq").SetValue(ruleSeq, true);
			next.Field("rule_seq").SetValue(ruleSeq1, true);
			selected.Swap(next);
			Q("#rule_choosed_list").Update(true);
		}
		#endregion
	}
}
