/*
 * Manages goods property groups and the values in each group through two windows. GoodsPropWindow
 * lists groups as options in #goods_prop and the values of the selected group in
 * #goods_value_list. Groups are renamed in place by setting an edit attribute, and the lost-focus
 * handler writes the new or changed name to the database. Moving a group swaps its priority with a
 * neighbour, marks both options as changed, and saves only the changed options. PropValueDelWindow
 * lists values with deleted = 1 so they can be restored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Htmlayout;
using LorreZo.Model;
using LorreZo.Control;


namespace LorreZo.Control
{
	/// <summary>
	/// 货品属性
	/// </summary>
	[Window(View = "goods/goods_prop/goods_prop.html"
		, Title = "货品属性", Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_TABSTOP, Width = 900, Height = 600)]
	class GoodsPropWindow : BaseWindow<object>
	{
		/// <summary>
		/// Group name captured when editing starts. The lost-focus handler writes it back if the
		/// new name is empty or the update fails, and it is empty for a new group, so nothing is
		/// restored then.
		/// </summary>
		string editContent = string.Empty;				//编辑前属性内容
		protected override void OnLoad()
		{
			// Binds the value list once at load with the same query that search and group
			// selection use.
			OnSearch();
		}

		/// <summary>
		/// 新建分组
		/// </summary>
		[Click("#btn_new_prop")]
		void OnNewGroup()
		{
			editContent = string.Empty;
			Element root = Q("#prop_root");
			// The option gets no value attribute, and OnLostEditFocus treats a value of 0 as a
			// group not yet stored and inserts it.
			new Element("option", null)
				.SetAttr("edit", string.Empty)
				.AppendTo(root, true)
				.Child(0).SetState(ElementState.STATE_FOCUS);
		}

	#region 修改分组
		//选择属性分组
		[Click("#btn_chg_prop")]
		[Event(Code = 1, Cmd = 0x10005, Target = "#goods_prop option")]
        void OnModify()
        {
            editContent = string.Empty;

            Element ele = Q("#goods_prop option:checked");
            if (ele == null)
            {
                Alert("请选择要编辑的属性组！");
                return;
            }

            // The root option is not an editable group, so it cannot be renamed.
            if (ele.Test("#prop_root"))
                return;

            Element edit = ele.SetAttr("edit", string.Empty).Child(0)
                .SetState(ElementState.STATE_FOCUS);
            // Selecting the whole text lets typing replace the name, and the trimmed old name is
            // kept in editContent.
            edit.Xcall("selectAll", true);
            editContent = edit.StringValue.Trim();
        }

		//退出分组编辑
		[LostFocus("#goods_prop option[edit]")]
		void OnLostEditFocus(Element el)
		{
			string gn = el.Child(0).Text.Trim();
			// The name 全部 is rejected, so the option goes back into edit mode and keeps focus.
			if (gn == "全部")
			{
				Alert("同名属性分组已经存在！");
				el.SetAttr("edit", string.Empty).Child(0)
					.SetState(ElementState.STATE_FOCUS);

				return;
			}

			int prop_id = el.AttrInt("value");
			// An empty name on an option with no stored id means the new group was abandoned, so
			// the option is removed and nothing is saved.
			if (gn == string.Empty && prop_id == 0)
			{
				el.Destroy(true);
				return;
			}

			// An existing group cannot be emptied. The previous name is restored when one was
			// captured, and focus stays in the editor.
			if (gn == string.Empty)
			{
				Alert("内容不能为空,请重新输入！");
				if (editContent != string.Empty)
				{
					el.Child(0).SetValue(editContent);
				}
				el.Child(0).SetState(ElementState.STATE_FOCUS);
				return;

			}

			// Edit mode ends before the save, and both catch blocks set it again so the name can
			// be corrected.
			el.RemoveAttr("edit");

			if (prop_id != 0)
			{
				try
				{
					DB.Exec("goods.GoodsProp.updatePropGroup", gn, prop_id);
				}
				catch (DbException ex)
				{
					ShowException(ex, "存在同名属性组！");
                    if(editContent!=string.Empty)
					    el.Child(0).SetValue(editContent);
					el.SetAttr("edit", string.Empty).Child(0)
						.SetState(ElementState.STATE_FOCUS);
				}
			}
			else//添加品牌分组
			{
				try
				{
					// The id returned by the insert becomes the option's value, so later edits of
					// this option take the update path.
					object id = DB.Call("goods.GoodsProp.insertPropGroup", new { name = gn });
					el.SetAttr("value", id);
				}
				catch (DbException ex)
				{
					ShowException(ex);
					el.SetAttr("edit", string.Empty).Child(0)
						.SetState(ElementState.STATE_FOCUS);
				}
			}

		}

	#endregion

		//删除分组
		[Click("#btn_del_prop")]
		void OnDel()
		{
			Element ele = Q("#goods_prop option:checked");
			if (ele == null)
			{
				Alert("请选择要删除的属性组！");
				return;
			}
			if (!Confirm("确定删除？")) return;
			int prop_id = ele.AttrInt("value");
			DB.Exec("goods.GoodsProp.deletePropGroup", prop_id);

			// Both lists are re-read after the delete because the value list shows values filtered
			// by group.
			Q("#goods_prop").DbRefresh();
			Q("#goods_value_list").DbRefresh();

		}


	#region 排序
		//分组向上移
		[Click("#btn_moveup")]
		void OnClickMoveUp()
		{
			Element curr = Q("#goods_prop option:checked");
			if (curr == null)
			{
				this.Alert("请选择要上移的属性组！");
				return;
			}


			Element up = curr.Prev();
			//如果是第一个属性分组，则不能移动
			if (up == null || up.Index < 1)
				return;


			// Priorities are exchanged, not renumbered. If curr has 5 and up has 4, curr gets 4
			// and up gets 5, and both are marked changed.
			int index = up.GetData<int>("priority");

			up.SetAttr("changed", true).SetData("priority"
					, curr.GetData<int>("priority"));

			curr.SetAttr("changed", true).SetData("priority"
					, index);


			// The elements swap after their data so the display order matches the new priorities,
			// and Update redraws the list before the save.
			curr.Swap(up);

			Q("#goods_prop").Update(true);

			OnClickPropSave();


		}

		//分组向下移
		[Click("#btn_movedown")]
		void OnClickMoveDown()
		{
			Element curr = Q("#goods_prop option:checked");
			if (curr == null)
			{
				this.Alert("请选择要下移的属性组！");
				return;
			}

			Element down = curr.Next();
			// The last option has no next sibling, so nothing moves.
			if (down == null)
				return;


			int index = down.GetData<int>("priority");

			down.SetAttr("changed", true).SetData("priority"
					, curr.GetData<int>("priority"));

			curr.SetAttr("changed", true).SetData("priority"
					, index);



			curr.Swap(down);

			Q("#goods_prop").Update(true);

			OnClickPropSave();

		}

		//保存分组
        void OnClickPropSave()
        {
            List<object> detailParams = new List<object>();
            Element op = Q("#goods_prop");
            // Only options marked changed are collected, each as a pair of priority and prop_id
            // read from the element's data.
            op.ForEach(element =>
            {
                Dictionary<string, int> param = new Dictionary<string, int>();
                param.Add("priority", element.GetData<int>("priority"));
                param.Add("prop_id", element.GetData<int>("prop_id"));
                detailParams.Add(param);
            }, "option[changed]");
            // With no changed options, no database call is made.
            if (detailParams.Count == 0)
            {
                return;
            }
            DB.Exec("goods.GoodsProp.changPriority", detailParams);


        }

	#endregion

		//新建属性
		[Click("#btn_new")]
		void OnClickAddPropValue()
		{
			// The new value goes into the selected group. prop_value_id is 0 here, while the edit
			// handler passes the checked row's id.
			int prop_id = Q("#goods_prop").IntegerValue;

			var args = new Dictionary<string, object> {
				{"prop_id", prop_id },
				{ "prop_value_id", 0 }
			};

			if (DoModal<PropValueEditWindow, Dictionary<string, object>>(null, args) == IDOK)
				Q("#goods_value_list").DbRefresh();
		}


		//修改属性
		[Click("#btn_chg")]
		[DblClickTR("#goods_value_list")]
		void OnClickEditPropValue()
		{
			Element ele = Q("#goods_value_list > tr:checked");
			if (ele == null)
			{
				Alert("请选择要修改的属性值!");
				return;
			}

			int prop_value_id = ele.RecId();

			int prop_id = Q("#goods_prop").IntegerValue;

			var args = new Dictionary<string, object> {
				{
					"prop_id", prop_id
				},
				{
					"prop_value_id", prop_value_id
				}
			};

			if (DoModal<PropValueEditWindow, Dictionary<string, object>>(null, args) == IDOK)
            {
                //刷新
                ele.Bind("goods.GoodsProp.propValuesGet", prop_value_id).SetAttr("rec_id", prop_value_id);
            }

		}

		//删除属性
		[Click("#btn_del")]
		void OnClickDelPropValue()
		{
			List<int> ids = Q("#goods_value_list")
				.SelectedRowsId();

			if (ids.Count == 0)
			{
				Alert("请选择要删除的属性值!");
				return;
			}

			if (!Confirm("确定要删除选定的属性值？"))
				return;

			try
			{
				// Rows leave the view only after the delete succeeds. A DbException leaves them in
				// place and reports that the values are in use.
				DB.Exec("goods.GoodsProp.deleteProp", ids);

				Q("#goods_value_list").A(":root > tr:checked")
					.ForEach((e) =>
					{
						e.Destroy(true);
					});
			}
			catch (DbException ex)
			{
				ShowException(ex, "使用中，不能直接删除！");
			}

		}

		//回收站
		[Click("#btn_deleted")]
		void OnClickDeleted()
		{
			if (DoModal<PropValueDelWindow, bool>(null, false) == IDOK)
				return;

			Q("#goods_prop").DbRefresh();
			Q("#goods_value_list").DbRefresh();

		}

		//查询属性
		//选择分组
		[Click("#btn_search")]
		[SelectChanged("#goods_prop")]
		void OnSearch()
		{
			// Filters come from the inputs in .flat_bar and #left. deleted = 0 limits the list to
			// values not in the recycle bin.
			var query = this.ToQueryParam(".flat_bar,#left");
			query["deleted"] = 0;
			Q("#goods_value_list").DbPageBind("goods.GoodsProp.query", query);
		}

	}



	/// <summary>
	/// 回收站
	/// </summary>
	[Window(View = "goods/goods_prop/goods_prop_deleted.html"
	 , Title = "货品属性管理--回收站", Style = Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_TABSTOP, Width = 960, Height = 640)]
	class PropValueDelWindow : BaseWindow<bool>
	{

		protected override void OnLoad()
		{
			OnSearch();
		}

		[Click("#btn_search")]
		void OnSearch()
		{
			var args = this.ToQueryParam(".flat_bar");
			// Uses the same kind of filter with deleted = 1, so only deleted values are listed.
			args["deleted"] = 1;
			Q("#prop_value_deleted").DbPageBind("goods.GoodsProp.deleteQuery", args);
		}

        [Click("#btn_restore")]
        void OnRestore()
		{
            List<int> ids = Q("#prop_value_deleted")
                .SelectedRowsId();

            if (ids.Count == 0)
            {
                Alert("请选择要恢复的属性！");
                return;
            }

            if (!Confirm("确定恢复选定的属性?"))
                return;

            DB.Exec("goods.GoodsProp.restore", ids);
            // Restored rows are removed from this list because they no longer match deleted = 1.
            Q("#prop_value_deleted").A(":root > tr:checked")
                .ForEach((e) =>
                {
                    e.Destroy(true);
                });
		}
	}


}
