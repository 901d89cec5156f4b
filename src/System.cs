/*
 * Provides three windows over one database service: an editable tree of task groups and classes, a
 * paged list of notifications, and a dialog that creates or edits one notification. The tree
 * window edits nodes in place. A node carrying the edit attribute is committed by Enter or by
 * losing focus, and each commit inserts or updates one row. The shared editContent field remembers
 * the text a node had before editing, so it can be put back. The list window opens the edit dialog
 * modally and refreshes when the dialog returns IDOK. The dialog turns the checked nodes of two
 * recipient trees into comma-joined id lists, and later rebuilds the checked state from those
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using LorreZo.Service;
using LorreZo.Model;
using static LorreZo.Service.Session;

namespace LorreZo.Control
{
	[Window(View = "oa/task_class.html", Title = "事务类别", Width = 640, Height = 480,
			Style = (Style)0x50010000)]
	class TaskClassWindow : BaseWindow<Dictionary<string, object>>
	{
		/// <summary>
		/// Holds the trimmed text of an existing node when its editing starts. It is empty for new
		/// nodes, which is how Escape and failed saves tell a new node from one that should revert.
		/// </summary>
		string editContent = string.Empty;

		public TaskClassWindow() { }

		protected override void OnLoad()
		{
			Element _e = Q("#dummy");
			Element _chi = new Element("span", "dummy");
			_chi.AppendTo(_e);
		}

		[Click("#btn_new_group")]
		void OnNewGroup()
		{
			editContent = string.Empty;
			// The checked option becomes the parent. Leaves (non-zero is_leaf) cannot hold
			// children, and with nothing checked the new node goes under #class_root.
			Element el = Q("#task_class option:checked");
			if (el != null)
			{
				if (el.GetData("is_leaf", 0) != 0)
				{
					Alert("只能在分组节点下创建分组！");
					return;
				}
			}
			else
				el = Q("#class_root");
			// The empty edit attribute puts the option under the [edit] key and focus handlers. No
			// value attribute is set, and OnLostEditFocus uses that value to choose between insert
			// and update. Focus goes to Child(0), the option's text element.
			var op = new Element("option").SetAttr("edit", string.Empty).SetData("is_leaf", "0");
			op.AppendTo(el).SetState(STATE_CHECKED).SetState(STATE_EXPANDED).Child(0).SetState(STATE_FOCUS);
		}

		[Click("#btn_new_class")]
		void OnNewClass()
		{
			editContent = string.Empty;
			Element el = Q("#task_class option:checked");
			if (el != null)
			{
				if (el.GetData("is_leaf", 0) != 0)
				{
					Alert("只能在分组节点下创建分类！");
					return;
				}
			}
			else
				el = Q("#class_root");
			// Same steps as OnNewGroup, except is_leaf is 1, so the new node is a class that later
			// refuses children.
			var op = new Element("option").SetAttr("edit", string.Empty).SetData("is_leaf", "1");
			op.AppendTo(el).SetState(STATE_CHECKED).SetState(STATE_EXPANDED).Child(0).SetState(STATE_FOCUS);
			editContent = string.Empty;
		}

		/// <summary>
		/// Also reached by the declared event on any tree option.
		/// </summary>
		[Click("#btn_modify"), Event(Code = 1, Cmd = 0x10005, Target = "#task_class option")]
		void OnModify()
		{
			editContent = string.Empty;
			Element el = Q("#task_class option:checked");
			if (el == null)
			{
				Alert("请选择要编辑的分类！");
				return;
			}

			// The root is never editable.
			if (el.Test("#class_root"))
				return;
			var text = el.SetAttr("edit", string.Empty).SetState(STATE_CHECKED | STATE_EXPANDED).Child(0).SetState(STATE_FOCUS);
			text.Xcall("selectAll", true);
			// The trimmed text is remembered so Escape or a failed save can restore it.
			editContent = text.StringValue.Trim();
		}

		[KeyDown("#task_class option:not([edit])")]
		bool OnKeyDown2(Element e, KeyArguments evt)
		{
			// Ignores keys bubbling up from descendants. Returning false leaves the key unhandled,
			// even after F2 starts an edit.
			if (!e.Equals(evt.Target))
				return false;
			if (evt.KeyCode == (uint)KeyArguments.KEY.F2)
				OnModify();
			return false;
		}

		[KeyDown("#task_class option[edit]")]
		bool OnKeyDown(Element e, KeyArguments evt)
		{
			// Enter commits through the same path as losing focus. Escape reverts an existing node
			// and leaves edit mode, but destroys a new one.
			if (evt.KeyCode == (uint)KeyArguments.KEY.ENTER)
			{
				OnLostEditFocus(e);
				return true;
			}
			else if (evt.KeyCode == (uint)KeyArguments.KEY.ESCAPE)
			{
				if (editContent != string.Empty)
				{
					e.RemoveAttr("edit");
					e.Child(0).SetValue(editContent);
				}
				else
					e.Destroy();
				return true;
			}
			return false;
		}

		[LostFocus("#task_class option[edit]")]
		void OnLostEditFocus(Element el)
		{
			var text = el.Child(0).Text.Trim();
			// Text equal to this fixed label is refused as a duplicate, and the node returns to
			// edit mode.
			if (text == "全部")
			{
				Alert("存在同名节点！");
				el.SetAttr("edit", string.Empty).SetState(STATE_CHECKED).SetState(STATE_EXPANDED).Child(0).SetState(STATE_FOCUS);
				return;
			}

			int value = el.AttrInt("value");
			int parent_id = el.Parent.AttrInt("value");
			int is_leaf = el.GetData("is_leaf", 0);
			// An emptied new node is dropped silently. An emptied existing node gets an alert and
			// keeps editing, with its old text restored.
			if (text == string.Empty && value == 0)
			{
				el.Destroy();
				return;
			}

			if (text == string.Empty)
			{
				Alert("内容不能为空,请重新输入！");
				if (editContent != string.Empty)
					el.Child(0).SetValue(editContent);
				el.SetState(STATE_CHECKED).SetState(STATE_EXPANDED).Child(0).SetState(STATE_FOCUS);
				return;
			}

			// The edit attribute is removed before the database call and added back if the call
			// throws.
			el.RemoveAttr("edit");
			try
			{
				if (value != 0)
					DB.Call("oa.TaskClass.update", text, value);
				else
				{
					// The id returned by insert is stored in value, so the next commit of this
					// node takes the update branch.
					int _id = (int)DB.Call("oa.TaskClass.insert", text, is_leaf, parent_id);
					el.SetAttr("value", _id);
				}
			}
			catch (Exception ex)
			{
				// For a new node editContent is empty, so the typed text stays for another try.
				ShowException(ex);
				if (editContent != string.Empty)
					el.Child(0).SetValue(editContent);
				el.SetAttr("edit", string.Empty).SetState(STATE_CHECKED).SetState(STATE_EXPANDED).Child(0).SetState(STATE_FOCUS);
				return;
			}

			Q("#task_class").DbRefresh();
		}

		[Click("#btn_del"), Command("#mnu_delete")]
		void OnDel()
		{
			var el = Q("#task_class option:checked");
			if (el == null)
			{
				Alert("请选择要删除的分类！");
				return;
			}
			if (!Confirm("确定删除？"))
				return;
			// An option's first child is its own text element, so a count above one means
			// sub-nodes. For example, a group holding one class has two children and is refused.
			// The confirmation is asked before this check.
			int childCount = el.ChildrenCount;
			if (childCount > 1)
			{
				Alert("含有子节点，不能删除！");
				return;
			}
			int value = el.AttrInt("value");
			// The leaf flag is passed as a boolean taken from the data-is_leaf attribute.
			DB.Call("oa.TaskClass.delete", value, el.Attr("data-is_leaf").ToInteger() != 0);
			el.Destroy();
		}

	}

	[Window(View = "oa/notification_manage.html", Title = "消息管理", Width = 960, Height = 640,
			Style = (Style)0x52000000)]
	class NotificationManageWindow : BaseWindow<Dictionary<string, object>>
	{
		public NotificationManageWindow() { }

		protected override void OnLoad()
		{
			// Binds the paged list to the query, using this window's args as parameters.
			Q("#notification_list").DbPageBind("oa.Notification.queryAll", args);
		}

		[Click("#btn_new_message")]
		void OnNew()
		{
			// Type 0 tells the edit dialog to create. Type 1 below means modify and also carries
			// rec_id.
			var data = new Dictionary<string, object>() { ["type"] = 0 };
			if (DoModal<NotificationEditWindow, Dictionary<string, object>>(null, data) == IDOK)
				Q("#notification_list").DbRefresh();
		}

		[Click("#btn_modify"), DblClickTR("#notification_list"), Command("#mnu_note_modify")]
		void OnModify()
		{
			var data = new Dictionary<string, object>() { ["type"] = 1 };
			var row = Q("#notification_list >tr:checked");
			if (row == null)
			{
				Alert("请选择您要修改的消息");
				return;
			}
			int rec_id = row.RecId();
			data["rec_id"] = rec_id;
			if (DoModal<NotificationEditWindow, Dictionary<string, object>>(null, data) == IDOK)
			{
				// Rebinds the edited row from its record, then refreshes the whole list.
				row.Bind("oa.Notification.getByRecID", rec_id).SetAttr("rec_id", rec_id);
				Q("#notification_list").DbRefresh();
			}
		}

		[Click("#btn_delete"), Command("#mnu_note_delete")]
		void OnDelete()
		{
			// Deletes every selected row in a single call.
			var ids = Q("#notification_list").SelectedRowsId();
			if (ids.Count == 0)
			{
				Alert("请选择要删除的消息");
				return;
			}
			if (!Confirm("确定要删除所选择的消息吗？"))
				return;
			DB.Exec("oa.Notification.delete", ids);
			Q("#notification_list").DbRefresh();
		}
	}

	[Window(View = "oa/notification_edit.html", Title = "消息管理-消息编辑", Width = 480, Height = 400,
			Style = (Style)0x10010000)]
	class NotificationEditWindow : BaseWindow<Dictionary<string, object>>
	{
		public NotificationEditWindow() { }

		protected override void OnLoad()
		{
			// Expects args["type"] as a boxed int, so the cast throws if it is missing or of
			// another type.
			if ((int)args["type"] == 1)
			{
				SetTitle("修改消息");
				Q("#receive_new").SetStyleAttr("display", "none");
				var dict = DB.Row("oa.Notification.getByRecID", args["rec_id"]);
				Q("#content").Bind(dict);
				// An empty column splits into a list holding one empty string, which InitTree
				// treats as "nothing selected".
				List<string> chatids = new List<string>(dict["dd_chat_ids"].ToString().Split(','));
				List<string> memids = new List<string>(dict["dd_mem_ids"].ToString().Split(','));
				List<string> wchatids = new List<string>(dict["wx_chat_ids"].ToString().Split(','));
				List<string> wmemids = new List<string>(dict["wx_mem_ids"].ToString().Split(','));
				InitTree(Q("#dd_tree"), chatids, memids);
				InitTree(Q("#wx_tree"), wchatids, wmemids);
			}
			else
			{
				SetTitle("新建消息");
				Q("#receive_modify").SetStyleAttr("display", "none");
				Q("#receive_new").SetValue(0);
				Q("[field=sender]").SetValue(UID());
			}
		}

		[Click("#btn_save")]
		void OnSave()
		{
			try
			{
				if ((int)args["type"] == 1)
				{
					// The same selector is used in both branches. Modify adds rec_id, while insert
					// passes receiver ids separately.
					var dict = Q("#content").Inputs("[field]:not([not_update]):not([not_insert])");
					dict["rec_id"] = args["rec_id"];
					setAllTreeValue(dict);
					DB.Call("oa.Notification.update", dict);
				}
				else
				{
					var dict = Q("#content").Inputs("[field]:not([not_update]):not([not_insert])");
					int[] receiver_ids = (int[])Q("[qp='receiver_id']").Value;
					setAllTreeValue(dict);
					// Only an empty array is refused; a null value passes through to insert.
					if (receiver_ids != null && receiver_ids.Length == 0)
					{
						Alert("请选择接收者！");
						return;
					}
					DB.Call("oa.Notification.insert", dict, receiver_ids);
				}
			}
			catch (DbException ex)
			{
				ShowException(ex);
				return;
			}
			Alert("保存成功！", false);
			EndDialog(1);
		}

		void setAllTreeValue(Dictionary<string, object> content)
		{
			// Both tree results are added with Dictionary.Add, which throws if Inputs already
			// returned those keys.
			setTreeValue(content, "#dd_tree", "dd_chat_ids", "dd_mem_ids");
			setTreeValue(content, "#wx_tree", "wx_chat_ids", "wx_mem_ids");
		}

		void setTreeValue(Dictionary<string, object> data, string name, string field1, string field2)
		{
			List<int> chatIds = new List<int>();
			List<int> memIDs = new List<int>();
			// For each checked option, a group with a non-zero chat_id adds that id to the group
			// list. A checked leaf is added as a member only if its parent's id is not yet in the
			// group list. Example: group 5 checked with members 7 and 8 gives "5" and "" (assuming
			// the group is visited before its members).
			Q(name).Traverse(element =>
			 {
				 if (element.TagName != "option")
					 return;
				 int chatId = element.Attr("data-chat_id").ToInteger();
				 if (element.GetState(STATE_CHECKED))
				 {
					 if (element.Attr("data-is_leaf").ToInteger() == 0 && chatId != 0)
						 chatIds.Add(chatId);
					 int parent_id = element.Attr("data-parent_id").ToInteger();
					 if (element.Attr("data-is_leaf").ToInteger() == 1 && !chatIds.Contains(parent_id))
						 memIDs.Add(chatId);
				 }
			}
			);
			data.Add(field1, string.Join(",", chatIds.ToArray()));
			data.Add(field2, string.Join(",", memIDs.ToArray()));
		}

		void InitTree(Element e, List<string> chatIds, List<string> memIds)
		{
			// Only the first element of each list is tested; both being empty means there is
			// nothing to restore.
			if (chatIds[0].Equals(string.Empty) && memIds[0].Equals(string.Empty))
				return;

			// The root is fully checked only when the stored group count equals the number of
			// group options. For example, three groups and one stored id leave it expanded and
			// incomplete.
			if (e.A("option[data-is_leaf=0]").Count() == chatIds.Count)
				e.Q("#tree_root").SetState(STATE_CHECKED | STATE_EXPANDED);
			else
				e.Q("#tree_root").SetState(STATE_EXPANDED | STATE_INCOMPLETE);

			foreach (var item in chatIds)
			{
				if (item.Equals(string.Empty))
					continue;
				// Each stored group is checked and expanded, and all its direct children are
				// checked.
				Element ch = e.Q("option[value=" + item + "][data-is_leaf=0]");
				if (ch == null)
					continue;
				ch.SetState(STATE_CHECKED | STATE_EXPANDED);
				for (int i = 0; i < ch.ChildrenCount; i++)
				{
					ch.Child(i).SetState(STATE_CHECKED);
				}
			}

			foreach (var item in memIds)
			{
				if (item.Equals(string.Empty))
					continue;
				// Each stored member is checked, and its parent and grandparent are marked
				// expanded and incomplete.
				Element m = e.Q("option[value=" + item + "][data-is_leaf=1]");
				if (m == null)
					continue;
				m.SetState(STATE_CHECKED);
				m.Parent.SetState(STATE_EXPANDED | STATE_INCOMPLETE);
				m.Parent.Parent.SetState(STATE_EXPANDED | STATE_INCOMPLETE);
			}

		}
	}
}
