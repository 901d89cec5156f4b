/*
 * Lets the user rename the custom attribute slots of one attribute type, chosen from the
 * `#prop_tree` select or fixed by a positive window argument. `OnSelectChange` keeps `args` equal
 * to the selected type, hides the previous input block and shows and fills the block for the new
 * type. Three types read their names through dedicated queries and are saved as fixed-size grids;
 * every other type goes through `ControlUtils.LoadCustomPropName`. `OnClassSave` writes every
 * block marked changed and clears its mark. `orgArgs` remembers the opening argument, so a window
 * opened for one type closes itself after a successful save.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using static LorreZo.Model.DB;

namespace LorreZo.Control
{
    /// <summary>
    /// 编辑自定义字段名称
    /// </summary>
	[Window(Title = "编辑自定义属性名称", View = "setting/prop/setting_prop.html", Width = 900, Height = 720,
		Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME)]
	class CustomPropNameWindow : BaseWindow<int>
	{
        /// <summary>
        /// The argument the window was opened with; `args` is overwritten on every selection, so
        /// this copy is what later tells `OnClassSave` whether to end the dialog.
        /// </summary>
        private int orgArgs;
		protected override void OnLoad()
		{
            orgArgs = this.args;
			// A positive argument preselects that type and disables the tree, so the user cannot
			// switch to another type. `OnSelectChange` is called directly so the preset type's
			// block is shown and filled as soon as the window opens.
			if (this.args > 0)
			{
				Element e = Q("#prop_tree");
                e.SetValue(this.args);
                e.SetState(ElementState.STATE_DISABLED, 0, true);
				OnSelectChange(e);
			}  

            // With the config flag off or absent, the tree option with value 22 is hidden.
            // `CustomPropValueWindow` hides the same option in the same way.
            if (!Cfg.Get("custom_attr_pre_stockin_open", false))
            {
                Q("#prop_tree option[value=22]").SetStyleAttr(Htmlayout.Attributes.Style.DISPLAY, "none");
            }
        }

		[SelectChanged("#prop_tree")]
		void OnSelectChange(Element e)
		{
			// 隐藏所有字段输入框
			if (this.args > 0)
			{
                // `args` still holds the previous type at this point, so only that type's block is
                // hidden. When no type has been selected yet, every block under `#div_prop` is
                // hidden instead.
                Q(string.Format("#div_prop >div[type={0}]", this.args)).SetStyleAttr(Htmlayout.Attributes.Style.DISPLAY, "none");
			}
			else
			{
                Q("#div_prop > div").SetStyleAttr(Htmlayout.Attributes.Style.DISPLAY, "none");
            }				

			// 切换属性类型
			this.args = e.IntegerValue;

            // The `#with_lable_font` block is shown only for types 9, 10, 12 and 15 and hidden for
            // every other type.
            List<int> intList = new List<int> { 9, 10, 12, 15 };
            if (intList.Contains(this.args))
            {
                Q("#with_lable_font").SetStyleAttr(Htmlayout.Attributes.Style.DISPLAY, "block");
            }
            else
            {
                Q("#with_lable_font").SetStyleAttr(Htmlayout.Attributes.Style.DISPLAY, "none");
            }

            // For this type, the fixed slot inputs listed below in the type=10 block are made
            // read-only each time it is selected.
            if (args == (int)CustomAttrType.GOODS_PROP)
            {
                //商品属性固定禁用部分属性位
                Q($"#div_prop >div[type=10] #prop1").SetState(Htmlayout.ElementState.STATE_READONLY);
                Q($"#div_prop >div[type=10] #prop2").SetState(Htmlayout.ElementState.STATE_READONLY);
                Q($"#div_prop >div[type=10] #prop32768").SetState(Htmlayout.ElementState.STATE_READONLY);
                Q($"#div_prop >div[type=10] #prop65536").SetState(Htmlayout.ElementState.STATE_READONLY);
                Q($"#div_prop >div[type=10] #prop131072").SetState(Htmlayout.ElementState.STATE_READONLY);
                Q($"#div_prop >div[type=10] #prop262144").SetState(Htmlayout.ElementState.STATE_READONLY);
                Q($"#div_prop >div[type=10] #prop524288").SetState(Htmlayout.ElementState.STATE_READONLY);
            }

            // 显示当前字段输入框
            if (this.args > 0)
			{
                Q($"#div_prop >div[type={args}]").SetStyleAttr(Htmlayout.Attributes.Style.DISPLAY, "block");

                // 设置的自定义项id前缀
                string strId = "#div_prop >div[type=" + args + "] #prop";

                if (this.args == (int)CustomAttrType.TRADE_LABEL)
                {
                    // 交易自定义前缀需特殊处理，不能简单加1
                    RowSet rowSet = DB.Rows("setting.CustomAttr.getTradeLabel", new object[] { 0 });
                    // Each returned row fills every element whose id is "prop" plus the row's
                    // `ATTR_KEY` inside the type=12 block. A key with no matching element changes
                    // nothing.
                    foreach (Row row in rowSet)
                    {
                        string propKey = row[Fields.ATTR_KEY].ToString();
                        A(string.Concat("#div_prop >div[type=12] #prop", propKey)).ForEach(s => s.SetText(row[Fields.ATTR_NAME]));
                    }
                }
                else if (this.args == (int)CustomAttrType.STOCKOUT_LABEL)
                {
                    // 出库标记前缀需特殊处理
                    RowSet rowSet = DB.Rows("setting.CustomAttr.getStockoutLabel", new object[] { false });
                    foreach (Row row in rowSet)
                    {
                        string propKey = row[Fields.ATTR_KEY].ToString();
                        A(string.Concat("#div_prop >div[type=15] #prop", propKey)).ForEach(s => s.SetText(row[Fields.ATTR_NAME]));
                    }
                }
                else if (this.args == (int)CustomAttrType.GOODS_PROP)
                {
                    // 商品自定义属性前缀需要特殊处理
                    RowSet rowSet = DB.Rows("setting.CustomAttr.getGoodsLabel");
                    // The same key-to-element fill as above, applied to the type=10 block with the
                    // goods label query, which takes no parameters.
                    foreach (Row row in rowSet)
                    {
                        string propKey = row[Fields.ATTR_KEY].ToString();
                        A(string.Concat("#div_prop >div[type=10] #prop", propKey)).ForEach(s => s.SetText(row[Fields.ATTR_NAME]));
                    }
                }
                else
                {
                    // 通用属性
                    ControlUtils.LoadCustomPropName(this, (CustomAttrType)this.args, string.Empty, strId, string.Empty, true);
                }
			}
		}

		[Click("#btn_del")]
		void OnClickDel(Element e)
		{
			// The user confirms first; only after that is a missing type checked, and then the
			// call returns without clearing anything.
			if (!Confirm("本操作将会清空所选自定义属性列的所有内容，且清空操作不可恢复，是否继续？"))
			{
                return;
			}

			if (this.args <= 0)
			{
				return;
			}

			// The slot key is read from the parent element of the clicked delete button, and the
			// data of that column is cleared for the current type.
			int propKey = e.Parent.AttrInt(Fields.ATTR_KEY);
			DB.Call("setting.CustomAttr.clearData", new object[] { args, propKey });
			Alert("操作成功！");
		}

		[Click("#btn_save")]
		void OnClassSave()
		{
            // `needToSave` turns false when any name contains "(". `saved` turns true once at
            // least one block has been written.
            bool needToSave = true;
			bool saved = false;
            // Only blocks carrying both a type and the changed attribute are visited. A `return`
            // inside this lambda ends the current block only, so other changed blocks are still
            // processed and saved.
            ForEach(element=> {
                Element e = null;
                int type = element.AttrInt("type");
                if (type == (int)CustomAttrType.TRADE_LABEL)
                {
                    // 交易自定义属性前缀需特殊处理
                    List<object> param = new List<object>();
                    for (int i = 0; i < 62; i++)
                    {
                        // 62 slots are laid out in rows of 21: i/21 picks the row and i%21 the
                        // cell. For example, i=45 maps to `Child(2).Child(3)`, and the last row
                        // holds 20 cells.
                        e = element.Child(i / 21).Child(i % 21);
                        string propName = e.Q(Elements.EDIT).StringValue.Trim();
                        if (propName.IndexOf("(") != -1)
                        {
                            needToSave = false;
                            return;
                        }

                        // Keys are sent as strings here, while the general branch sends them as
                        // longs.
                        param.Add(new KeyValueItem<string, string>(e.Attr(Fields.ATTR_KEY), propName));
                    }
                    DB.Call("setting.CustomAttr.updateTradeLabel", param);

                    // 修改保存以后，移除数据的修改状态
                    element.RemoveAttr(Fields.CHANGED);
                    saved = true;
                }
                else if (type == (int)CustomAttrType.STOCKOUT_LABEL)
                {
                    // 出库标记属性前缀需特殊处理
                    List<object> param = new List<object>();
                    for (int i = 0; i < 40; i++)
                    {
                        // 40 slots in rows of 21; for example, i=39 maps to `Child(1).Child(18)`.
                        e = element.Child(i / 21).Child(i % 21);
                        string propName = e.Q(Elements.EDIT).StringValue.Trim();
                        if (propName.IndexOf("(") != -1)
                        {
                            needToSave = false;
                            return;
                        }

                        param.Add(new KeyValueItem<string, string>(e.Attr(Fields.ATTR_KEY), propName));
                    }
                    DB.Call("setting.CustomAttr.updateStockoutLabel", param);

                    // 修改保存以后，移除数据的修改状态
                    element.RemoveAttr(Fields.CHANGED);
                    saved = true;
                }
                else if (type == (int)CustomAttrType.GOODS_PROP)
                {
                    // 商品属性前缀需特殊处理
                    List<object> param = new List<object>();
                    for (int i = 0; i < 60; i++)
                    {
                        // 60 slots in rows of 20; for example, i=59 maps to `Child(2).Child(19)`.
                        e = element.Child(i / 20).Child(i % 20);
                        string propName = e.Q(Elements.EDIT).StringValue.Trim();
                        if (propName.IndexOf("(") != -1)
                        {
                            needToSave = false;
                            return;
                        }

                        param.Add(new KeyValueItem<string, string>(e.Attr(Fields.ATTR_KEY), propName));
                    }
                    DB.Call("setting.CustomAttr.updateGoodsLabel", param);

                    // 修改保存以后，移除数据的修改状态
                    element.RemoveAttr(Fields.CHANGED);
                    saved = true;
                }
                else
                {
                    List<object> param = new List<object>();
                    // The general branch walks every child of the block, so the slot count follows
                    // the markup rather than a fixed number.
                    for (int i = 0, j = element.ChildrenCount; i < j; i++)
                    {
                        e = element.Child(i);
                        string propName = e.Q(Elements.EDIT).StringValue.Trim();
                        if (propName.IndexOf("(") != -1)
                        {
                            needToSave = false;
                            return;
                        }
                        // For the types matched by this range test, a blank name is replaced by a
                        // default numbered by position. For example, a blank third child (i=2) is
                        // saved as "自定义属性3".
                        if ((type < (int)CustomAttrType.GOODS_PROP && type != 9) ||
                            (type > (int)CustomAttrType.TRADE_LABEL && type != (int)CustomAttrType.STOCKOUT_LABEL))
                        {
                            // 名称为空时使用默认名称
                            if (string.IsNullOrEmpty(propName))
                            {
                                propName = "自定义属性" + (i + 1);
                            }
                        }

                        param.Add(new KeyValueItem<long, string>(e.AttrLong(Fields.ATTR_KEY), propName));
                    }

                    DB.Call("setting.CustomAttr.update", new object[] { type, param });

                    // 修改保存以后，移除数据的修改状态
                    element.RemoveAttr(Fields.CHANGED);

                    string propId = "#div_prop >div[type=" + type + "] #prop";
                    // After saving, the names are reloaded from the database so the inputs show
                    // what was stored, including any default names.
                    ControlUtils.LoadCustomPropName(this, (CustomAttrType)type, string.Empty, propId, string.Empty, false);
                    saved = true;
                }
            }, $"#div_prop >div[type][changed]");

            // Any name containing "(" stops the summary here, although blocks processed before it
            // have already been written.
            if (!needToSave)
            {
                Alert("自定义属性中不能有'(),'符号");
                return;
            }

			Alert(saved ? "保存成功" : "没有修改,无需保存");

            // Only a window opened with a preset type closes itself, and only when something was
            // written.
            if (orgArgs > 0 && saved)
            {
                this.EndDialog(1);
            }
		}
	}
}
