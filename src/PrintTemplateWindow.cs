/*
 * Implements a window for designing print templates: users drag field sprites from a toolbar
 * generated from database rows onto a page panel, style them, and save the layout as JSON.
 * Selecting a sprite (SetCurObject plus SyncStyle) rebuilds the property list, and each property
 * row stores a CSS name or a callback that OnPropChange applies to whichever sprite currently
 * holds the current state. SaveDoc walks the DOM into a dictionary tree via SaveSprite, and
 * LoadTemplate rebuilds the DOM from that tree via LoadSprite, so every attribute written on one
 * side must be read back on the other. The panel element, the loaded template id and the
 * last-selected ids are shared by nearly every handler.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// Designer window bound to an HTML view; args must carry "type" and "float", and may carry
    /// "mask" and "showdefault". The panel element, the template type and the id of the loaded
    /// template are kept as fields and used by nearly every handler.
    /// </summary>
    [Window(View = "setting/print/print_template_design.html", Title = "打印模板", Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_SYSMENU, Width = 800, Height = 600)]
    class PrintTemplateWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// The page element (#panel); it carries page, orient, single_page and clip attributes plus
        /// the page width and height styles, and holds #viewport, #content and the background
        /// picture.
        /// </summary>
        Element panel;

        /// <summary>
        /// UID of the last synced sprite and the cell index computed in OnClickSprite; -1 means no
        /// table cell. OnClickSprite compares both to skip rebuilding properties when the same
        /// target is clicked again.
        /// </summary>
        int lastSubElementID = -1, lastElementID = 0;
        /// <summary>
        /// Taken from args["float"]; when true, every dropped sprite is turned into an absolutely
        /// positioned element and the doc properties gain the clip option.
        /// </summary>
        bool isFloat;
        /// <summary>
        /// Template category passed to every toolbar, list and save query; only "sendbill" keeps
        /// the remark-strategy button and only "static" shows the print preview button.
        /// </summary>
        string templateType = "sendbill";
        /// <summary>
        /// Id of the template in the editor; 0 means unsaved, so OnClickSave inserts instead of
        /// updating and the offset and print commands refuse to run.
        /// </summary>
        int templateId;

        public PrintTemplateWindow() { }

        protected override void OnLoad()
        {
            // 必印配置
            if (args.ContainsKey("mask"))
            {
                // The mask is a bit set: bit 1 reveals the logistics selector, bit 2 the shop
                // selector, bit 4 the warehouse selector; for example a mask of 5 shows logistics
                // and warehouse and leaves shop hidden.
                int mask = (int)args["mask"];
                if ((mask & 1) != 0)
                {
                    this.Q("#logistics").SetStyleAttr("display", "block");
                }
                if ((mask & 2) != 0)
                {
                    this.Q("#shop").SetStyleAttr("display", "block");
                }
                if ((mask & 4) != 0)
                {
                    this.Q("#warehouse").SetStyleAttr("display", "block");
                }
            }

            // Both "type" and "float" are read unconditionally, so callers must always supply
            // them; only "mask" and "showdefault" are optional.
            templateType = (string)args["type"];
            isFloat = args["float"].ToBool();

            panel = this.Q("#panel");
            // A floating layout starts with clip set to 1; the same value is restored by OnNewTemp
            // and can be changed later through the doc property list.
            panel.SetAttr("clip", (isFloat ? 1 : 0));

            // 加载模板列表
            this.Q("#template_list").DbBind("setting.PrintTemplate.getByType", templateType);
            // Both lists use templateType as the query parameter, so only templates of the current
            // category appear.
            this.Q("#standard_template_list").DbBind("setting.PrintTemplate.getStandardTemplateList", templateType);

            // 生成工具区
            var toolbar = this.Q("#toolbar");
            {
                // First pass: one collapsible group div per group row, each with an empty .fl
                // container that the second pass fills with field sprites.
                RowSet groupList = DB.Rows("setting.PrintTemplate.getGroupList", templateType);
                foreach (var group in groupList)
                {
                    var fg = new Element("div", group["title"])
                        .SetAttr("group", group["group_no"])
                        .SetAttr("name", "fg")
                        .Append(new Element("div").SetAttr("class", "fl"));
                    toolbar.Append(fg);
                }
                // Second pass: each field row becomes a draggable toolbar sprite inside its
                // group's .fl container.
                RowSet fieldList = DB.Rows("setting.PrintTemplate.getFieldList", templateType);
                string prevGroup = string.Empty;
                Element fl = null;
                foreach (var field in fieldList)
                {
                    // The group container is looked up again only when group_no differs from the
                    // previous row, so consecutive fields of one group reuse the same lookup.
                    if (prevGroup != (string)field["group_no"])
                    {
                        prevGroup = (string)field["group_no"];
                        fl = toolbar.Q(string.Format(":root > [group={0}] > .fl", prevGroup));
                    }
                    // The toolbar sprite carries everything later drops need: the field key, its
                    // data type, the transform list in "t", and for tables the column definition
                    // JSON in "table".
                    var spirit = new Element("div", field["title"])
                        .SetAttr("field", field["field"])
                        .SetAttr("class", "sprite")
                        .SetAttr("dtype", field["dtype"])
                        .SetAttr("t", field["transform"]);
                    string desc = (string)field["desc"];
                    // Named-value fields get the "nv" marker and a default description of title
                    // plus colon; OnDropSprite later drops the last character of this description
                    // when it builds the dropped sprite.
                    if (field["is_nv"].ToBool())
                    {
                        spirit.SetAttr("nv", string.Empty);
                        if (string.IsNullOrEmpty(desc))
                        {
                            desc = field["title"] + ":";
                        }
                    }
                    else if (string.IsNullOrEmpty(desc))
                    {
                        desc = (string)field["title"];
                    }
                    spirit.SetAttr("desc", desc);
                    if (field["is_abs_only"].ToBool())
                    {
                        spirit.SetAttr("abs", string.Empty);
                    }
                    // A non-empty column definition marks the field as a table; OnDropSprite then
                    // builds the grid from this JSON through BuildTableSprite.
                    if (field["cols"].ToBool())
                    {
                        spirit.SetAttr("table", field["cols"]);
                    }
                    fl.Append(spirit);
                }
            }

            // 设置默认页面
            var openFoldEle = toolbar.Q(":root > div:nth-child(2)");
            // Opens the second group by default and falls back to the first one when only one
            // group exists.
            if (openFoldEle != null)
            {
                openFoldEle.SetState(ElementState.STATE_CHECKED);
            }
            else
            {
                toolbar.Q(":root > div").SetState(ElementState.STATE_CHECKED);
            }

            // 预览按钮
            if (templateType == "static")
            {
                this.Q("#btn_print").SetStyleAttr("display", "block");
            }

            // The set-default menu entry is shown only when the caller asks for it with a truthy
            // "showdefault".
            if (args.ContainsKey("showdefault") && args["showdefault"].ToBool())
            {
                this.Q("#mnu_setdefault").SetStyleAttr("display", "block");
            }

            // The remark strategy button is hidden for every template type except "sendbill".
            if (!templateType.Equals("sendbill"))
            {
                this.Q("#btn_print_remark_strategy").SetStyleAttr("display", "none");
            }
        }

        protected override void OnUnload()
        {
        }

        [Click("span")]
        void OnOpenDir()
        {
            // Any exception raised while opening the help page is swallowed, so a failed shell
            // launch leaves the designer unchanged.
            try
            {
                Utils.ShellExec("https://help.vendor.example/print-template");
            }
            catch (Exception)
            {

            }
        }

        // 菜单
        [ButtonStateChanged("#panel_ctx_menu > li[f]")]
        void OnTableFieldChange(Element e)
        {
            // The menu item's "f" attribute is the column key; the first cell with that col
            // attribute is the header cell, because BuildTableSprite appends the header row before
            // the body row.
            string f = e.Attr("f");
            Element sp = panel.Q(".sprite:current");
            Element td = sp.Q(string.Format("td[col={0}]", f));
            if (td != null)
            {
                // A checked item means visible, so the hide attribute is removed (null); an
                // unchecked item sets an empty hide attribute.
                string value = e.GetValue().ToBool() ? null : string.Empty;
                td.SetAttr("hide", value);
                // The body cell sits at the same index in the last row as the header cell in the
                // header row, so both are hidden or shown together.
                Element header = sp.Q("tr:last-child");
                header.Child(td.Index).SetAttr("hide", value);
                sp.Update();
            }
        }

        [Command("#mnu_reset")]
        void OnReset()
        {
            // Each item is checked and then run through the same handler, which makes every
            // column visible again.
            foreach (var li in this.A("#panel_ctx_menu li[f]"))
            {
                li.SetState(ElementState.STATE_CHECKED);
                OnTableFieldChange(li);
            }
        }

        [UpdatePopupUI("#panel_ctx_menu")]
        void OnInitPopupMenu(Element e, BehaviorArguments evt)
        {
            // The popup source is the sprite that was right-clicked; non-table sprites get no
            // column menu and no reset entry.
            var sprContainer = evt.Source;
            var table = sprContainer.AttrExists("table");

            // reset菜单显示设置
            if (!table)
            {
                this.Q("#mnu_reset").SetStyleAttr("display", "none");
                return;
            }
            this.Q("#mnu_reset").SetStyleAttr("display", "block");

            #region 同步当前元素
            var _cur = panel.Q(".sprite:current");
            // Right-clicking a sprite that isn't yet current makes it current first, so the column
            // toggles act on the sprite the menu was opened for.
            if (_cur == null || !_cur.Equals(sprContainer))
            {
                SetCurObject(sprContainer);
                SyncStyle(sprContainer);
            }
            #endregion

            string field = sprContainer.Attr("field");
            // The column list comes from the matching toolbar sprite, not from the dropped sprite;
            // a sprite whose field no longer has a toolbar entry can't offer column toggles.
            Element tool = this.Q(string.Format("#toolbar div.sprite[field={0}]", field));
            if (tool == null)
            {
                Alert("表格信息异常，请删除后重新添加选中元素");
                return;
            }
            // Each column entry is a list whose first item is the column key and second its title,
            // the same layout BuildTableSprite reads.
            var cols = (List<Object>)JSON.Decode(tool.Attr("table"));

            foreach (List<Object> col in cols)
            {
                // These items are temporary; OnDismissedPopupMenu removes everything after
                // #mnu_fields when the menu closes.
                Element li = new Element("li", col[1]).SetAttr("f", col[0]).SetAttr("type", "check");
                e.Append(li);
                Element td = sprContainer.Q(string.Format("[col={0}]", col[0]));
                if (td != null)
                {
                    // The check state mirrors the cell: checked when the cell has no hide
                    // attribute; columns without a matching cell stay at the default state.
                    li.SetValue(!td.AttrExists("hide"));
                }
                // With more than 20 columns the vertical padding of each item is removed to keep
                // the menu compact.
                if (cols.Count > 20)
                {
                    li.SetStyleAttr("padding-top", "0px").SetStyleAttr("padding-bottom", "0px");
                }
            }

            this.Q("#mnu_fields").SetStyleAttr("display", cols.Count > 0 ? "block" : "none");
        }

        [PopupDismissed("#panel_ctx_menu")]
        void OnDismissedPopupMenu(Element e, BehaviorArguments evt)
        {
            // 删除临时菜单元素
            int idx = this.Q("#mnu_fields").Index;
            // Children are destroyed from the last one backwards, so removing one doesn't shift
            // the indexes still to be visited; only the items after #mnu_fields are removed.
            int childCount = e.ChildrenCount;
            for (int i = childCount - 1; i > idx; i--)
            {
                e.Child(i).Destroy();
            }
            // 隐藏字段菜单项
            this.Q("#mnu_fields").SetStyleAttr("display", "none");
            // 恢复高度
            e.SetStyleAttr("height", null);
        }

        [DblClickTR("#template_list")]
        void OnChangeTemplate()
        {
            Element tr = this.Q("#template_list > tr:checked");
            if (tr == null)
            {
                return;
            }
            // Loads the full template row by record id; the second argument is passed through
            // unchanged to the query.
            Row row = DB.Row("setting.PrintTemplate.get", tr.RecId(), 0);
            if (row == null)
            {
                Alert("模板不存在");
                return;
            }
            // The id is set only after the layout has loaded, so a missing row leaves the previous
            // template id in place.
            LoadDoc(row);
            templateId = tr.RecId();
        }

        [DblClickTR("#standard_template_list")]
        void OnSelectStandardTemplate()
        {
            Element tr = this.Q("#standard_template_list > tr:checked");
            if (tr == null)
            {
                return;
            }

            // A standard template returns only its JSON, so the command bar is bound to a fresh
            // record: the standard title, enabled, and no logistics, shop or warehouse
            // restrictions.
            string json = (string)DB.Call("setting.PrintTemplate.getStandardTemplate", tr.RecId());
            if (json == null)
            {
                Alert("模板不存在");
                return;
            }

            var row = new Dictionary<string, object> {
                {"title", tr.Field("title").StringValue },
                {"is_disabled", false },
                {"logistics_ids", string.Empty  },
                {"shop_ids", string.Empty  },
                {"warehouse_ids", string.Empty },
            };
            this.Q("#middle .cmdbar").Bind(row);

            LoadTemplate(json);
            // Setting the id to 0 makes the next save insert a new template of this type instead
            // of overwriting one.
            templateId = 0;
        }


        // 按工具栏上的按钮
        [Click("#btn_print_remark_strategy")]
        void OnPrintRemarkStrategy()
        {
            DoModal<PrintRemarkStrategyWindow, int>(null, 1);
        }

        [Click("#btn_bg_img")]
        void OnSelectBgImage()
        {
            // Background images live in the images\express folder under the app directory; the
            // modal writes the chosen file name into val["name"].
            string dir = Session.GetAppDir() + "images\\express\\";
            var val = new Dictionary<string, string> { { "dir", dir } };
            if (DoModal<BgImageSelectWindow, Dictionary<string, string>>(null, val) == IDOK)
            {
                // The stored src is the full file URL; SaveDoc later strips the same folder prefix
                // so only the file name is persisted.
                panel.Q("picture.bg").SetAttr("src", "file://" + dir + val["name"]);
            }
        }

        [Click("#btn_offset")]
        void OnSetPrinterOffset()
        {
            // The printer offset is stored per template id, so an unsaved template (id 0) can't
            // have one.
            if (templateId == 0)
            {
                Alert("请先保存模板再设置偏移");
                return;
            }
            DoModal<PrinterOffsetWindow, int>(null, templateId);
        }

        void SetCurObject(Element e, Element td = null)
        {
            // Clears the current state of the previous sprite and any cell marked current inside
            // it before marking the new one, which keeps a single current sprite that
            // panel.Q(".sprite:current") can find.
            Element cur = panel.Q(".sprite:current");
            if (cur != null)
            {
                cur.SetState(0, ElementState.STATE_CURRENT);
                Element marked = cur.Q("[current]");
                if (marked != null)
                {
                    marked.RemoveAttr("current");
                }
                cur.Update();
            }
            e.SetState(ElementState.STATE_CURRENT);
            if (td != null)
            {
                // A table cell is selected with a "current" attribute rather than an element
                // state; the cell-level setters look for td[current].
                td.SetAttr("current", string.Empty);
            }
        }

        void DropTableCol(Element col)
        {
            // Called when a header cell of a table sprite is dropped at a new position; the body
            // cell with the same col key is moved to keep header and body columns aligned.
            Element table = col.P("table");
            Element body = table.Q("tr:last-child");
            string name = col.Attr("col");
            Element td = body.Q(string.Format("td[col={0}]", name));
            int target = col.Index;
            int current = td.Index;
            // The two branches pick the insert index by direction: a body cell to the right of the
            // target goes to the target index, one to the left goes to target + 1; equal indexes
            // leave the body untouched.
            if (target < current)
            {
                body.Insert(td, target);
            }
            else if (target > current)
            {
                body.Insert(td, target + 1);
            }
        }

        string DefaultTransform(Element e)
        {
            // "t" holds a list of (key,description) pairs; the first key becomes the sprite's
            // default transform. For "(upper,Upper)(,Raw)" this returns "upper"; for a list
            // starting with an empty key it returns null.
            string t = e.Attr("t");
            if (t == null)
            {
                return null;
            }
            var re = new Regex(@"^\(([a-z0-9\-]*)\,([^\(]+)\)");
            Match match = re.Match(t);
            if (match.Success)
            {
                string key = match.Groups[1].Value;
                return string.IsNullOrEmpty(key) ? null : key;
            }
            // A value that doesn't start with a pair is returned unchanged as the transform.
            return t;
        }

        // 布局菜单
        [Drop("#content")]
        void OnDropSprite(Element e, MouseArguments evt)
        {
            // A drop target that isn't a sprite is a table header cell being reordered, which
            // DropTableCol handles.
            Element sprite = evt.Target;
            if (!sprite.Test(".sprite"))
            {
                DropTableCol(sprite);
                return;
            };
            // Sprites already inside #content are being moved, not added, so no new element is
            // built for them.
            if (evt.Dragging.P("#content") != null)
            {
                return;
            }

            if (sprite.AttrExists("nv"))    // 命名值范式
            {
                string desc = sprite.Attr("desc");
                // The placeholder value is shown in the designer only; PrintTime gets the current
                // time instead so its format is visible.
                string val = "XXXXXX";
                if (sprite.Attr("field") == "PrintTime")
                {
                    val = Session.Now.ToString("yyyy-MM-dd HH:mm:ss");
                }
                // A named-value sprite is a label div and a value div; the description drops its
                // last character, which for the default description is the trailing colon.
                Element sp = new Element("div")
                    .Append(new Element("div", desc))
                    .Append(new Element("div", val))
                    .SetAttr("class", "sprite")
                    .SetAttr("field", sprite.Attr("field"))
                    .SetAttr("desc", desc.Remove(desc.Length - 1))
                    .SetAttr("nv", string.Empty)
                    .SetAttr("dtype", sprite.Attr("dtype"))
                    .SetAttr("t", DefaultTransform(sprite));
                if (sprite.AttrExists("cont"))
                {
                    sp.SetAttr("cont", string.Empty);
                }
                if (sprite.AttrExists("abs"))
                {
                    sp.SetAttr("abs", string.Empty);
                }
                // The new element takes the place of the dropped toolbar copy, so it lands where
                // the user released it.
                sp.Swap(sprite);
                SetCurObject(sp);
                // Floating layouts and absolute-only fields are converted at the drop coordinates;
                // convNv is true so the label is moved into old_text.
                if (isFloat || sp.AttrExists("abs"))
                {
                    ToFloat(sp, evt.X, evt.Y, true);
                }
                SyncStyle(sp);

                // The document size may have changed, so both scrollbars are refreshed after each
                // successful drop.
                UpdateScrollbar();
            }
            else if (sprite.AttrExists("table")) // 表格范式
            {
                // Table fields are rebuilt from the column JSON as a header row and a sample body
                // row.
                var sp = BuildTableSprite(sprite);
                sp.Swap(sprite);
                SetCurObject(sp);
                if (isFloat || sp.AttrExists("abs"))
                {
                    ToFloat(sp, evt.X, evt.Y, true);
                }
                SyncStyle(sp);

                UpdateScrollbar();
            }
            else
            {
                // Plain sprites keep their toolbar text as the description before any of it is
                // cleared below.
                sprite.SetAttr("desc", sprite.GetText());
                switch (sprite.Attr("field"))
                {
                    case "Image":
                        // Cancelling or failing the image choice removes the dropped sprite
                        // entirely and skips selection.
                        var img = GetImageData();
                        if (img == null)
                        {
                            sprite.Destroy();
                            return;
                        }
                        sprite.SetText(string.Empty);
                        var pic = new Element("picture");
                        sprite.Append(pic);
                        pic.SetAttr("src", img);
                        // The update runs after 10 ms, once the picture element has loaded its
                        // data URI.
                        Window.SetTimeout(() => { sprite.Update(); }, 10, false);
                        break;
                    // Line, row, block and rectangle sprites show no text; only their styling is
                    // visible.
                    case "Horizontal":
                    case "Vertical":
                    case "SingleRow":
                    case "MultipleRow":
                    case "PageBlock":
                    case "Rectangle":
                        sprite.SetText(string.Empty);
                        break;
                }
                SetCurObject(sprite);
                if (isFloat || sprite.AttrExists("abs"))
                {
                    ToFloat(sprite, evt.X, evt.Y, true);
                }
                SyncStyle(sprite);

                UpdateScrollbar();
            }
        }

        void ToFloat(Element e, int x, int y, bool convNv = false)
        {
            // The "float" attribute makes the call idempotent: a second call does nothing, so
            // markers are never added twice.
            if (e.AttrExists("float")) return;
            e.SetAttr("float", string.Empty);
            // A negative x keeps the left and top already on the element; LoadSprite and
            // ChangePosition pass -1 for this reason.
            if (x >= 0)
            {
                e.SetStyleAttr("left", x + "px");
                e.SetStyleAttr("top", y + "px");
            }
            // Floating sprites are always moved to the root of #content, even when they were
            // nested in a container sprite.
            panel.Q("#content").Append(e);

            if (convNv && e.AttrExists("nv"))
            {
                // 尝试去掉":"
                Element label = e.Q(":not([size_box])");
                string original = label.IsValid() ? label.GetHtml(false) : string.Empty;
                e.SetAttr("old_text", original);
                label.SetText(string.Empty);

                Element val = label.Next();
                val.SetText(e.Attr("desc"));
            }

            // 对齐线标记
            for (int i = 1; i < 9; i++)
            {
                e.Append(new Element("div").SetAttr("size_box", i));
            }
            // 内容锚点
            if (e.Attr("cont") == null)
            {
                e.Insert(new Element("div").SetAttr("size_box", 9), 0);
            }
        }

        void ToDock(Element e)
        {
            if (!e.AttrExists("float")) return;
            // Absolute-only sprites stay floating, so switching their position property off has no
            // effect.
            if (e.AttrExists("abs")) return;    // 绝对定位元素不允许变成流动元素
            e.RemoveAttr("float");

            string field = e.Attr("field");
            // Removes every marker div added by ToFloat, including the anchor; images keep their
            // height because it sizes the picture.
            e.FindAll("div[size_box]").ForEach(it => it.Destroy());
            if (field != "Image")
            {
                e.SetStyleAttr("height", null);
            }

            if (e.AttrExists("nv"))
            {
                // Restores the label saved by ToFloat, empty if none was saved, and refills the
                // value div with the placeholder or the current time.
                string ori_text = e.Attr("old_text");
                if (ori_text == null)
                {
                    ori_text = string.Empty;
                }
                Element label = e.Q("div").SetText(ori_text);
                string val = "XXXXXX";
                if (field == "PrintTime")
                {
                    val = Session.Now.ToString("yyyy-MM-dd HH:mm:ss");
                }
                Element valEle = label.Next().SetText(val);
            }
        }

        [Command("#mnu_chg_img")]
        void OnChangeImage(Element e)
        {
            Element sprite = panel.Q(".sprite:current");
            // Only an Image sprite has a picture child to update.
            if (sprite == null || sprite.Attr("field") != "Image")
            {
                Alert("请选择图片元素");
                return;
            }

            var img = GetImageData();
            if (img == null)
            {
                return;
            }
            sprite.Q("picture").SetAttr("src", img);
            Window.SetTimeout(() => { sprite.Update(); }, 10, false);
        }

        [Command("#mnu_copy")]
        void OnCopyElement()
        {
            var e = panel.Q(".sprite:current");
            // The content element can be current but isn't a sprite that can be cloned.
            if (e == null || e.Test("#content"))
            {
                Alert("请选择元素");
                return;
            }
            var copy = e.Clone();
            panel.Q("#content").Append(copy);
            
            // Flow sprites need no offset; their position follows document order.
            if(copy.StyleAttr("position") != "absolute")
            {
                return;
            }
            
            // absolute元素需要往右下偏移一点
            string pos = copy.StyleAttr("left");
            string unit;
            int v;
            if (pos == null)
            {
                unit = "px";
                v = 0;
            }
            else
            {
                unit = pos.Right(2);
                v = pos.Substring(0, pos.Length - 2).ToInteger();
            }
            copy.SetStyleAttr("left", (v + 4) + unit);

            pos = copy.StyleAttr("top");
            if (pos == null)
            {
                unit = "px";
                v = 0;
            }
            else
            {
                unit = pos.Right(2);
                v = pos.Substring(0, pos.Length - 2).ToInteger();
            }
            copy.SetStyleAttr("top", (v + 4) + unit);

            UpdateScrollbar();
        }


        [Command("#mnu_export")]
        void OnExportTemplate()
        {
            Element tr = this.Q("#template_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择模板");
                return;
            }

            // Exports the saved JSON of the selected template, not the unsaved layout in the
            // editor.
            Row row = DB.Row("setting.PrintTemplate.get", tr.RecId(), 0);
            if (row == null)
            {
                Alert("模板不存在");
                return;
            }

            string path = Utils.GetSaveFile(Hwnd(), "打印模板(*.ptl)|*.ptl;|");
            if (string.IsNullOrEmpty(path)) return;
            // The file holds the template JSON as Base64 text; OnImportTemplate reverses this.
            string base64 = Utils.Base64Encode((string)row["json"]);
            File.WriteAllText(path, base64);
            Alert("导出成功");
        }

        [Command("#mnu_import")]
        void OnImportTemplate()
        {
            // Import overwrites the template selected in the list; a row must be selected first.
            Element tr = this.Q("#template_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择模板");
                return;
            }

            var path = Utils.GetOpenFile(Hwnd(), "打印模板(*.ptl)|*.ptl;|");
            if (string.IsNullOrEmpty(path)) return;

            FileStream stream = new FileStream(path, FileMode.Open);
            // Files over 1048576 bytes (1 MiB) are rejected before reading.
            if (stream.Length > 1048576)
            {
                stream.Close();
                Alert("文件大小不能超过1M");
                return;
            }

            stream.Seek(0, SeekOrigin.Begin);
            var buf = new byte[stream.Length];
            // A short read is treated as failure, so only a full read is decoded.
            if (stream.Read(buf, 0, buf.Length) != buf.Length)
            {
                stream.Close();
                Alert("读文件失败");
                return;
            }
            stream.Close();

            // The file text is Base64, decoded to bytes and then read as UTF-8 JSON.
            string json = Encoding.UTF8.GetString(Convert.FromBase64String(Encoding.UTF8.GetString(buf)));
            // The parse only checks that the text is valid JSON; the original string is what gets
            // uploaded.
            var parsed = JSON.Parse(json);
            if (parsed == null)
            {
                Alert("文件格式不正确");
                return;
            }

            DB.Exec("setting.PrintTemplate.upload", tr.RecId(), json);
            Alert("导入成功");
        }

        [Command("#mnu_setdefault")]
        void OnSetDefault()
        {
            Element tr = this.Q("#template_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择模板");
                return;
            }

            DB.Exec("setting.PrintTemplate.setDefault", tr.RecId());
            // The list is refreshed so the new default shows without reopening the window.
            this.Q("#template_list").DbRefresh();

        }

        [Event(Code = 1u, Cmd = 12u, Target = "#content .sprite:not([float])")]
        bool OnDragRequest(Element e, MouseArguments evt)
        {
            // Returns true only when the pointer is within 20 px of the right edge of a flow
            // sprite.
            return e.GetLocation(ElementAreas.SELF_RELATIVE).Right - evt.X < 20;
        }

        [Event(Code = 1u, Cmd = 33027u, Target = "#content .sprite[table] tr.header")]
        bool OnDragTabHeaderCheck(Element e, MouseArguments evt)
        {
            // With nothing being dragged the header row accepts the event; otherwise it rejects
            // cells that already belong to that same row.
            if (evt.Dragging == null)
            {
                return true;
            }
            return !e.Equals(evt.Dragging.Parent);
        }

        // 是否允许拖动
        [Event(Code = 1u, Cmd = 12u, Target = "#content .sprite")]
        bool OnDragSpriteCheck(Element e, MouseArguments evt)
        {
            // A sprite accepts this event only when the pointer is on its icon area.
            return evt.IsOnIcon;
        }

        // 选中sprite
        [MouseDown("#panel .sprite,#content")]
        void OnClickSprite(Element e, MouseArguments evt)
        {
            // Only the main mouse button selects; other buttons leave the selection as it is.
            if (evt.ButtonState != (uint)MouseButtons.MAIN_MOUSE_BUTTON)
            {
                return;
            }

            var sp = evt.Target.SelectParent(".sprite");
           
            Element td = null;
            int newSubID = -1;
            if (sp.AttrExists("table"))
            {
                td = evt.Target.SelectParent("td");
                if (td != null)
                {
                    Element tr = td.Parent;
                    // A flat index of the clicked cell: with 5 cells per row, the third cell of
                    // the second row gives 5 * 1 + 2 = 7.
                    newSubID = tr.ChildrenCount * tr.Index + td.Index;
                }
            }

            // 防止重复点击导致pip_list叠加
            if (lastSubElementID == newSubID && lastElementID == sp.UID)
            {
                return;
            }

            SetCurObject(sp, td);
            SyncStyle(sp, newSubID);
        }

        string GetImageData()
        {
            // Returns a data URI for the chosen image or null after any failure or cancel, having
            // already shown an alert where needed.
            var file = Utils.GetOpenFile(Hwnd(), "PNG,JPG,GIF|PNG;*.png;JPG;*.jpg;GIF;*.gif;|");
            if (file == null)
            {
                return null;
            }
            // The last four characters must be the extension, so ".jpeg" files are rejected;
            // "Logo.PNG" is accepted because the extension is lower-cased.
            if (file.Length <= 4)
            {
                Alert("文件路径有误");
                return null;
            }
            var ext = file.Right(4).ToLower();
            if (ext != ".png" && ext != ".jpg" && ext != ".gif")
            {
                Alert("图片必须是png,jpg,gif");
                return null;
            }
            try
            {
                FileStream stream = new FileStream(file, FileMode.Open);
                // Images over 512000 bytes are rejected before reading.
                if (stream.Length > 512000)
                {
                    stream.Close();
                    Alert("文件大小不能超过500KB");
                    return null;
                }
                stream.Seek(0, SeekOrigin.Begin);
                var buf = new byte[stream.Length];
                if (stream.Read(buf, 0, buf.Length) < buf.Length)
                {
                    stream.Close();
                    Alert("文件读取错误");
                    return null;
                }
                stream.Close();
                // For a .png file this yields "data:image/png;base64," followed by the encoded
                // bytes.
                return "data:image/" + ext.Substring(1) + ";base64," + Convert.ToBase64String(buf);
            }
            catch (IOException)
            {
                Alert("文件读取错误");
                return null;
            }
        }

        [KeyDown("#content")]
        bool OnDocKeyDown(Element e, KeyArguments evt)
        {
            if (evt.KeyCode == (uint)KeyCode.VK_DELETE)
            {
                Element it = panel.Q(".sprite:current");
                // Editing sprites and the content element aren't deleted; false lets the key reach
                // other handlers.
                if (it == null || it.Test("[edit],#content"))
                {
                    return false;
                }
                it.Destroy();
                UpdateScrollbar();
                return true;
            }
            // The first bit of AltState with S saves; with C copies the current sprite; both
            // return false so the key keeps propagating.
            if ((evt.AltState & 1) != 0 && evt.KeyCode == (uint)KeyCode.VK_S)
            {
                OnClickSave();
            }else if ((evt.AltState & 1) != 0 && evt.KeyCode == (uint)KeyCode.VK_C)
            {
                OnCopyElement();
            }
            return false;
        }

        [KeyDown("#prop_list td")]
        bool OnPropKeyDown(Element e, KeyArguments evt)
        {
            if ((evt.AltState & 1) != 0 && evt.KeyCode == (uint)KeyCode.VK_K)
            {
                if (e.CtrlType() == CtlType.CTL_EDIT)
                {
                    // Inserts a full-width space into edit cells of the property list.
                    e.Xcall("insertText", "　");
                }
            }
            return false;
        }

        [SelectChanged("#font_name")]
        void OnChangeFontName(Element e)
        {
            object val = e.GetValue();
            // The family name is quoted so names with spaces stay one value.
            SetSpriteStyle("font-family", "\"" + val + "\"");
        }

        [SelectChanged("#font_size")]
        void OnChangeFontSize(Element e)
        {
            // Font size options carry a "pt" prefix (SyncStyle sets "pt" + value); the prefix is
            // stripped and a unit added, so "pt10.5" becomes "10.5pt".
            string val = ((string)e.GetValue()).Substring(2) + "pt";
            SetSpriteStyle("font-size", val);
        }

        [ButtonStateChanged("#font_color")]
        void OnChangeFontColor(Element e)
        {
            string val = (string)e.GetValue();
            SetSpriteStyle("color", val);
        }

        [SelectChanged("#border_style")]
        void OnChangeBorderStyle(Element e)
        {
            var sprite = panel.Q(".sprite:current");
            if (sprite == null) return;
            Object val = e.GetValue();
            // The border style is an attribute, not a CSS value; SaveBorder and LoadBorder persist
            // it as bstyle.
            sprite.SetAttr("bstyle", val);
        }

        [Click("#btn_bold")]
        void OnBoldChange(Element e)
        {
            // A null value removes the style, leaving the inherited weight.
            SetSpriteStyle("font-weight", e.GetValue().ToBool() ? "bold" : null);
        }

        [Click("#btn_italic")]
        void OnItalicChange(Element e)
        {
            SetSpriteStyle("font-style", e.GetValue().ToBool() ? "italic" : null);
        }

        [Click("#btn_underline")]
        void OnUnderlineChange(Element e)
        {
            SetSpriteStyle("text-decoration", e.GetValue().ToBool() ? "underline" : null);
        }

        [Click("[name=text_align]")]
        void OnTextAlignChange()
        {
            // The checked radio button's value attribute is the alignment stored in text_align.
            var e = this.Q("[name=text_align]:checked");
            string val = e.Attr("value");
            SetTextAlign(val);
        }

        [Click("#btn_margin_plus")]
        void OnMarginPlus(Element e)
        {
            var s = panel.Q(".sprite:current");
            if (s == null) return;
            // Only margin-top is read, but all four margins are written; an unset margin counts as
            // 2 mm, so the first click sets 3 mm.
            string val = s.StyleAttr("margin-top");
            decimal v = val == null ? 2M : CssToMM(val).ToDecimal(0);
            s.SetStyleAttr("margin", (v + 1).ToString() + "mm");
            SyncStyle(s);
        }

        [Click("#btn_margin_minus")]
        void OnMarginMinus(Element e)
        {
            var s = panel.Q(".sprite:current");
            if (s == null) return;
            string val = s.StyleAttr("margin-top");
            decimal v = val == null ? 2M : CssToMM(val).ToDecimal(0);
            // Decrements by 1 mm and floors at 0; a margin of 1 or less becomes 0.
            s.SetStyleAttr("margin", (v > 1 ? v - 1 : 0).ToString() + "mm");
            SyncStyle(s);
        }

        [Click("#btn_padding_plus")]
        void OnPaddingPlus(Element e)
        {
            var s = panel.Q(".sprite:current");
            if (s == null) return;
            // For tables the padding is read from the first cell and applied to every cell by
            // SetSpritePadding.
            string val = SpritePadding(s, "padding-top");
            decimal v = val.ToDecimal(0);
            SetSpritePadding("padding", (v + 1).ToString());
            SyncStyle(s);
        }

        [Click("#btn_padding_minus")]
        void OnPaddingMinus(Element e)
        {
            var s = panel.Q(".sprite:current");
            if (s == null) return;
            string val = SpritePadding(s, "padding-top");
            decimal v = val.ToDecimal(0);
            // Padding is decreased by 1 mm and floored at 0.
            SetSpritePadding("padding", (v > 1 ? v - 1 : 0).ToString());
            SyncStyle(s);
        }

        [Command("#mnu_sel_parent")]
        void OnSelectParent()
        {
            var sprite = panel.Q(".sprite:current");
            if (sprite == null) return;
            // With a table cell selected, the first step up clears the cell selection and selects
            // the table itself.
            if (sprite.AttrExists("table"))
            {
                Element td = sprite.Q("td[current]");
                if (td != null)
                {
                    td.RemoveAttr("current");
                    SetCurObject(sprite);
                    SyncStyle(sprite);
                    return;
                }
            }
            // Otherwise selection moves to the nearest enclosing sprite; a top-level sprite stays
            // selected.
            Element parent = sprite.P(".sprite");
            if (parent != null)
            {
                SetCurObject(parent);
                SyncStyle(parent);
            }
        }

        [Command("#mnu_del")]
        void OnDeleteSprite()
        {
            var e = panel.Q(".sprite:current");
            // The content element can't be deleted.
            if (e == null || e.Test("#content"))
            {
                return;
            }
            e.Destroy();
            UpdateScrollbar();
        }

        [Command("#mnu_copy_temp")]
        void OnCopyTemp()
        {
            Element tr = this.Q("#template_list > tr:checked");
            if (tr == null) {
                Alert("请选择模板");
                return;
            }

            var input = new TextInput { Title = "请输入新模板名称：" };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input }) == IDOK) {
                // The copy query is given the selected template id and the typed name; the list is
                // refreshed to show the new row.
                DB.Call("setting.PrintTemplate.copy", tr.RecId(), input.Value);
                this.Q("#template_list").DbRefresh();
            }

        }

        [Command("#mnu_del_temp")]
        void OnDelTemp()
        {
            Element tr = this.Q("#template_list > tr:checked");
            if (tr == null) {
                Alert("请选择模板");
                return;
            }

            if (!Confirm("确定删除此模板？"))
                return;

            int id = tr.RecId();
            DB.Call("setting.PrintTemplate.delete", id);
            // Deleting the template currently in the editor also clears the editor, so a later
            // save doesn't target the removed id.
            if (templateId == id) OnNewTemp();
            this.Q("#template_list").DbRefresh();
        }

        [Click("#btn_new")]
        void OnNewTemp()
        {
            templateId = 0;
            // Resetting the last element id makes the next click on a sprite rebuild the property
            // list.
            lastElementID = 0;
            panel.Q("#content").Clear();
            panel.SetAttr("clip", isFloat ? 1 : 0);
            this.Q("#middle .cmdbar [field=title]").SetValue(string.Empty);
        }

        [Command("#mnu_del_bg")]
        void OnDeleteBgImg()
        {
            panel.Q("picture.bg").SetAttr("src", string.Empty);
        }

        [EditValueChanged("#prop_list td")]
        [ButtonStateChanged("#prop_list td")]
        [SelectChanged("#prop_list td")]
        void OnPropChange(Element e)
        {
            // Cells flagged invalid are ignored, so an incomplete entry never reaches the sprite.
            if (e.AttrExists("invalid")) return;
            Element sp = panel.Q(".sprite:current");
            if (sp == null) return;
            Element tr = e.P("tr");
            // SyncProps stores a dictionary on each row, keyed by the text of the row's first
            // cell; the value is a CSS property name or a callback.
            var item = (IDictionary<string, object>)tr.Expando;
            if (item == null) return;
            var css = item[e.Parent.Child(0).GetText()];

            if (css is string)
            {
                object val = e.GetValue();
                var format = e.CtrlType();
                string name = (string)css;
                // The float toggle maps true to absolute and false to relative; an empty value
                // removes the style; numeric editors get an "mm" unit, so 5 becomes "5mm".
                if (name == "position")
                {
                    val = val.ToBool() ? "absolute" : "relative";
                }
                else if (val == null || string.Empty.Equals(val.ToString()))
                {
                    val = null;
                }
                else if (format == CtlType.CTL_NUMERIC || format == CtlType.CTL_DECIMAL)
                {
                    val = val + "mm";
                }

                sp.SetStyleAttr(name, val);
                sp.Update();
            }
            else if (css is Action<object, Element>)
            {
                // Callback rows handle everything that isn't one CSS property; they receive the
                // raw value and the editor cell.
                var cb = (Action<object, Element>)css;
                cb(e.GetValue(), e);
            }
        }

        #region utils
        /// <summary>
        /// Returns def when the style is unset, empty text for "100%%", and otherwise the value
        /// converted to millimetres by CssToMM.
        /// </summary>
        string StyleAttr(Element e, string name, string def = "")
        {
            string val = e.StyleAttr(name);
            if (val == null)
            {
                return def;
            }
            if (val == "100%%")
                return string.Empty;
            return CssToMM(val);
        }

        string BinarizeValue(Element e)
        {
            // The binarize style is read raw; unset returns empty text so the property editor
            // shows no value.
            string val = StyleAttrStr(e, "binarize", string.Empty);
            if (string.IsNullOrEmpty(val))
            {
                return string.Empty;
            }
            return val;
        }

        /// <summary>
        /// Returns the raw style text with no unit conversion; StyleAttrStr does the same.
        /// </summary>
        string StyleAttrPt(Element e, string name, string def = "")
        {
            string val = e.StyleAttr(name);
            if (val == null)
            {
                return def;
            }
            return val;
        }

        string StyleAttrStr(Element e, string name, string def = "")
        {
            string val = e.StyleAttr(name);
            if (val == null)
            {
                return def;
            }
            return val;
        }

        void SetCurAttr(string name, Object val)
        {
            Element sp = panel.Q(".sprite:current");
            if (sp == null) return;
            if (val is bool)
            {
                // Booleans toggle a marker attribute: true sets it empty, false removes it; other
                // values are stored as they are.
                sp.SetAttr(name, ((bool)val) ? String.Empty : null);
            }
            else
            {
                sp.SetAttr(name, val);
            }
        }

        string GetSpriteValue(string field)
        {
            // The sample value shown in the designer; PrintTime uses the current time.
            if (field == "PrintTime")
            {
                return Session.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            Element e = this.Q(string.Format("#toolbar div.sprite[field={0}]", field));
            if (e != null)
            {
                string t = e.Attr("t");
                if (!string.IsNullOrEmpty(t))
                {
                    var re = new Regex(@"^\(([a-z0-9\-]*)\,(.+)\)");
                    int pos = 0;
                    var match = re.Match(t, pos);
                    // When the field's transform list starts with a pair and mentions "toupper",
                    // the sample is "12.3" instead of the placeholder.
                    if (t.Contains("toupper") && match.Success)
                    {
                        return "12.3";
                    }
                }
            }

            return "XXXXXX";
        }

        void SetTransform(string val)
        {
            var sp = panel.Q(".sprite:current");
            if (sp == null)
            {
                return;
            }

            // The transform key is stored on the sprite; the preview text is the sample value run
            // through Session.Transform.
            sp.SetAttr("t", val);
            string field = sp.Attr("field");
            string oriVal = GetSpriteValue(field);
            if (!string.IsNullOrEmpty(oriVal) && !string.IsNullOrEmpty(val))
            {
                oriVal = Session.Transform(val, oriVal);
            }
            if (sp.AttrExists("nv"))
            {
                // A floating named value has the anchor div at index 0, so its value div moves
                // from index 1 to 2.
                sp.Child(sp.AttrExists("float") ? 2 : 1).SetText(oriVal);
            }
            else if (sp.AttrExists("table"))
            {
                // For tables only the current cell's preview changes; with no current cell nothing
                // is written.
                Element td = sp.Q("td[current]");
                if (td != null)
                {
                    td.SetText(oriVal);
                }
            }
            else
            {
                sp.SetText(oriVal);
            }
        }

        void SetStylePt(string name, object val)
        {
            var e = panel.Q(".sprite:current");
            if (e == null) return;
            // A null value removes the style; otherwise the number gets a "pt" unit, so 1 becomes
            // "1pt".
            e.SetStyleAttr(name, val == null ? null : val + "pt");
        }

        void ChangePosition(Boolean absolute)
        {
            var e = panel.Q(".sprite:current");
            if (e == null) return;
            if (absolute)
            {
                // Floating from the property list keeps the element's current coordinates (x =
                // -1).
                ToFloat(e, -1, -1, true);
            }
            else
            {
                ToDock(e);
            }
        }

        void ChangeCaption(string txt)
        {
            var e = panel.Q(".sprite:current");
            if (e == null) return;
            if (e.AttrExists("nv"))
            {
                // For named values the caption is the first non-marker div; for static text it's
                // the direct text child.
                e.Q("div:not([size_box])").SetText(txt);
            }
            else if (e.Attr("field") == "StaticText")
            {
                e.Q(":root > text").SetText(txt);
            }
        }

        void SetTabMode(int enc)
        {
            Element sprite = panel.Q(".sprite:current");
            if (sprite == null) return;
            Element container = sprite;
            if (sprite.AttrExists("table"))
            {
                // Table modes are set on the current cell if one is selected, otherwise on the
                // table; either way the sprite also gets the mode.
                container = sprite.Q("td[current]");
                if (container == null)
                {
                    container = sprite;
                }
            }

            if (enc > 0)
            {
                container.SetAttr("tabmode", enc);
            }
            else
            {
                // Zero and negative modes are stored as 0.
                enc = 0;
                container.SetAttr("tabmode", enc);
            }
            sprite.SetAttr("tabmode", enc);

            // The property list is rebuilt 10 ms later so it reflects the new mode.
            Window.SetTimeout(() => { SyncStyle(sprite); }, 10, true);
        }

        void SetShowMode(int enc)
        {
            Element sprite = panel.Q(".sprite:current");
            if (sprite == null) return;
            Element container = sprite;
            bool table = false;
            if (sprite.AttrExists("table"))
            {
                table = true;
                container = sprite.Q("td[current]");
                if (container == null)
                {
                    container = sprite;
                }
            }

            if (enc > 0)
            {
                // Cells switched to a barcode default to no text under the code.
                if (table) container.SetAttr("bc-notext", 1);
                container.SetAttr("barcode", enc);
                container.RemoveAttr("image");

                // A QR encoding gets the d2 marker; any other barcode drops it.
                if (enc == (int)Service.BarcodeType.CODE_QR)
                {
                    container.SetAttr("d2", string.Empty);
                }
                else
                {
                    container.RemoveAttr("d2");
                }
            }
            else
            {
                container.RemoveAttr("barcode");
                // A mode of -1 shows the cell as an image with a placeholder background; 0 returns
                // to text and clears the background.
                if (enc == -1)
                {
                    container.SetAttr("image", string.Empty);
                    SetSpriteBg(container, "url(../../theme/goods.png)");
                }
                else
                {
                    container.RemoveAttr("image");
                    SetSpriteBg(container, "none");
                }
            }

            // disable/enable barcode related props
            this.Q("#prop_list").ForEach(element =>
            {
                element.Parent.SetStyleAttr("display", enc > 0 ? "block" : "none");
            }, "td[bc]");

            if (enc > 0)
            {
                RefreshBarcode(container);
            }

            Window.SetTimeout(() => { SyncStyle(sprite); }, 10, true);
        }

        void SetBarcodeNotext(bool notext)
        {
            Element sprite = panel.Q(".sprite:current");
            if (sprite == null) return;
            if (sprite.AttrExists("table"))
            {
                Element container = sprite.Q("td[current]");
                if (container != null)
                {
                    sprite = container;
                }
            }

            // Stored as 1 or 0; RefreshBarcode rereads all barcode attributes to redraw the
            // preview.
            sprite.SetAttr("bc-notext", notext ? 1 : 0);
            RefreshBarcode(sprite);
        }

        void SetBarcodeHeight(int height)
        {
            Element sprite = panel.Q(".sprite:current");
            if (sprite == null) return;
            if (sprite.AttrExists("table"))
            {
                Element container = sprite.Q("td[current]");
                if (container != null)
                {
                    sprite = container;
                }
            }

            sprite.SetAttr("bc-height", height);
            RefreshBarcode(sprite);
        }

        void SetBarcodeScale(string scale)
        {
            Element sprite = panel.Q(".sprite:current");
            if (sprite == null) return;
            if (sprite.AttrExists("table"))
            {
                Element container = sprite.Q("td[current]");
                if (container != null)
                {
                    sprite = container;
                }
            }

            sprite.SetAttr("bc-scale", scale);
            RefreshBarcode(sprite);
        }

        void SetBarcodeSmall(bool small)
        {
            Element sprite = panel.Q(".sprite:current");
            if (sprite == null) return;
            if (sprite.AttrExists("table"))
            {
                Element container = sprite.Q("td[current]");
                if (container != null)
                {
                    sprite = container;
                }
            }

            sprite.SetAttr("bc-small", small ? 1 : 0);
            RefreshBarcode(sprite);
        }

        void SetBarcodeRotate(int rotate)
        {
            Element sprite = panel.Q(".sprite:current");
            if (sprite == null) return;
            if (sprite.AttrExists("table"))
            {
                Element container = sprite.Q("td[current]");
                if (container != null)
                {
                    sprite = container;
                }
            }

            sprite.SetAttr("bc-rotate", rotate);
            RefreshBarcode(sprite);
        }

        void SetBarcodePrefix(string prefix)
        {
            Element sprite = panel.Q(".sprite:current");
            if (sprite == null) return;
            if (sprite.AttrExists("table"))
            {
                Element container = sprite.Q("td[current]");
                if (container != null)
                {
                    sprite = container;
                }
            }

            // The prefix is stored without a redraw, because RefreshBarcode doesn't use it.
            sprite.SetAttr("bc-prefix", prefix);
        }

        void RefreshBarcode(Element e)
        {
            // Elements without a positive barcode type keep their background.
            int enc = e.AttrInt("barcode", 0);
            if (enc <= 0)
            {
                return;
            }
            int notext = e.AttrInt("bc-notext", 0);
            int height = e.AttrInt("bc-height", 0);
            string scale = e.Attr("bc-scale");
            int small = e.AttrInt("bc-small", 0);
            int rotate = e.AttrInt("bc-rotate", 0);
            // The preview is a background URL built from the barcode attributes; height is added
            // only when non-zero and scale only when positive.
            string url = "url(barcode:encoding=" + enc + ";notext=" + notext + ";smalltext=" + small + ";rotate=" + rotate;
            if (height != 0)
            {
                url += ";height=" + height;
            }
            if (!string.IsNullOrEmpty(scale))
            {
                var s = scale.ToDecimal(0);
                if (s > 0)
                {
                    url += ";scale=" + s.ToString(-1, true);
                }
            }

            // QR previews use a link-style sample value, all other encodings a digit string.
            if (enc == (int)Service.BarcodeType.CODE_QR)
                url += ";value=https://www.vendor.example/)";
            else
                url += ";value=0123456789)";
            SetSpriteBg(e, url);
        }

        void SetBinarize(string binarize)
        {
            Element sprite = panel.Q(".sprite:current");
            if (sprite == null) return;

            // Binarize values are clamped: 0.05 becomes "0.1", 0.5 stays "0.5", and 3 becomes
            // "1.0"; empty input is written as it is.
            if (!string.IsNullOrEmpty(binarize))
            {
                decimal v = binarize.ToDecimal(0);
                if (v <= 0.1M)
                {
                    binarize = "0.1";
                }
                else if (v < 1.0M)
                {
                    binarize = v.ToString();
                }
                else
                {
                    binarize = "1.0";
                }
            }
            sprite.SetStyleAttr("binarize", binarize);
        }

        void SetSpriteBg(Element s, string url)
        {
            if (s.AttrExists("nv"))
            {
                // For named values the background goes on the value div, next to the label.
                s.Q(":root > :not([size_box])").Next().SetStyleAttr("background-image", url);
            }
            else
            {
                s.SetStyleAttr("background-image", url);
            }
        }

        void SetDocWidth(string val)
        {
            // Page width and height are kept in millimetres on the panel.
            panel.SetStyleAttr("width", val + "mm");
        }

        void SetDocHeight(string val)
        {
            panel.SetStyleAttr("height", val + "mm");
        }

        string SpritePadding(Element s, string name)
        {
            bool table = s.AttrExists("table");
            // Tables keep padding on their cells, so the first cell is read; missing padding
            // returns "0".
            string val = table ? s.Q("td").StyleAttr(name) : s.StyleAttr(name);
            if (val == null) return "0";
            return CssToMM(val);
        }

        void SetSpritePadding(string name, string val)
        {
            var sprite = panel.Q(".sprite:current");
            if (sprite == null) return;
            if (sprite.AttrExists("table"))
            {
                // Table padding is written to every cell so all columns stay in step.
                sprite.ForEach(e =>
                {
                    e.SetStyleAttr(name, val + "mm");
                }, "td");
            }
            else
            {
                sprite.SetStyleAttr(name, val + "mm");
            }
        }

        void SetTabTdAttr(string name, string val)
        {
            Element sprite = panel.Q(".sprite:current");
            if (sprite == null) return;
            if (!sprite.AttrExists("table"))
            {
                return;
            }
            Element container = sprite.Q("td[current]");
            if (container != null)
            {
                // The value is tested with ToBool; a false value removes the attribute.
                container.SetAttr(name, val.ToBool() ? val : null);
            }
        }

        void SetTabTdStyle(string name, string val)
        {
            Element sprite = panel.Q(".sprite:current");
            if (sprite == null) return;
            if (!sprite.AttrExists("table"))
            {
                return;
            }

            // An empty editor value arrives as just the unit "mm", which is turned into null to
            // clear the style.
            if (val == "mm")
            {
                val = null;
            }
            Element container = sprite.Q("td[current]");
            if (container != null)
            {
                container.SetStyleAttr(name, val);
            }
            else
            {
                sprite.SetStyleAttr(name, val);
            }
        }

        void SetTabTrStyle(string name, string val)
        {
            Element sprite = panel.Q(".sprite:current");
            if (sprite == null) return;
            if (!sprite.AttrExists("table"))
            {
                return;
            }

            if (val == "mm")
            {
                val = null;
            }
            // Row styles such as height go on the row that holds the current cell.
            Element layer = sprite.Q("td[current]").P("tr");
            if (layer != null)
            {
                layer.SetStyleAttr(name, val);
            }
            else
            {
                sprite.SetStyleAttr(name, val);
            }
        }

        void SetSpriteStyle(string name, string val)
        {
            Element sprite = panel.Q(".sprite:current");
            if (sprite == null) return;
            Element container = sprite;

            if (sprite.AttrExists("table"))
            {
                // In list mode (tabmode 2) the style goes to every cell and also to the table;
                // otherwise to the current cell, or to the table when no cell is selected.
                if (container.AttrExists("tabmode") && container.AttrInt("tabmode", 0) == 2)
                {
                    container.A("td").ForEach(el => { el.SetStyleAttr(name, val); });
                }
                else
                {
                    container = sprite.Q("td[current]");
                }

                if (container == null)
                {
                    container = sprite;
                }
            }

            container.SetStyleAttr(name, val);
        }

        void SetTextAlign(string val)
        {
            Element sprite = panel.Q(".sprite:current");
            if (sprite == null) return;
            Element container = sprite;
            if (sprite.AttrExists("table"))
            {
                container = sprite.Q("td[current]");
                if (container == null)
                {
                    container = sprite;
                }
            }

            container.SetAttr("text_align", val);
        }

        void SetTabColText(string val)
        {
            Element sprite = panel.Q(".sprite:current");
            if (sprite == null) return;
            if (!sprite.AttrExists("table"))
            {
                return;
            }

            // Only header cells can be renamed; with a body cell selected nothing changes.
            Element container = sprite.Q("tr.header > td[current]");
            if (container != null)
            {
                container.SetText(val);
            }
        }

        void SelectPage(int val, Element e)
        {
            panel.SetAttr("page", val);

            // Sizes are portrait width and height in millimetres; orient swaps them, so A4 becomes
            // 297 by 210.
            bool isCustom = (val == (int)Finisher.Media.Custom);

            var lens = new Dictionary<int, Tuple<int, int>>()
            {
                { (int)Finisher.Media.A3, new Tuple<int, int>(297, 420) },
                { (int)Finisher.Media.A4, new Tuple<int, int>(210, 297) },
                { (int)Finisher.Media.A5, new Tuple<int, int>(148, 210) },
                { (int)Finisher.Media.B4, new Tuple<int, int>(250, 354) },
                { (int)Finisher.Media.B5, new Tuple<int, int>(182, 257) }
            };

            int w = 0;
            int h = 0;

            if (isCustom == false)
            {
                int orient = panel.AttrInt("orient", 0);
                w = lens[val].Item1;
                h = lens[val].Item2;
                
                if (orient != 0)
                {
                    var t = w;
                    w = h;
                    h = t;
                }
            }

            // e is the paper editor cell; its row is followed by the width row and then the height
            // row, each with its editor at index 1.
            var widthRow = e.Parent.Next();
            var sizeEditor = widthRow.Child(1);
            // Fixed paper sizes disable both size editors and write the size; Custom enables them
            // and keeps the current size.
            sizeEditor.ChangeState(!isCustom, ElementState.STATE_DISABLED);
            if (!isCustom)
            {
                sizeEditor.SetValue(w);
            }

            sizeEditor = widthRow.Next().Child(1);
            sizeEditor.ChangeState(!isCustom, ElementState.STATE_DISABLED);
            if (!isCustom)
            {
                sizeEditor.SetValue(h);

                SetDocWidth(w.ToString());
                SetDocHeight(h.ToString());
            }
        }

        void SetOrient(bool val)
        {
            panel.SetAttr("orient", val ? 1 : 0);
            // Swaps the panel's width and height in millimetres; a 210 by 297 page becomes 297 by
            // 210.
            string w = StyleAttr(panel, "width", string.Empty);
            string h = StyleAttr(panel, "height", string.Empty);
            string tmp = w;
            w = h;
            h = tmp;
            panel.SetStyleAttr("width", w + "mm");
            panel.SetStyleAttr("height", h + "mm");

            // The property list is rebuilt 10 ms later so the size editors show the swapped
            // values.
            Window.SetTimeout(() => { SyncStyle(panel.Q("#content")); }, 10, true);
        }

        static string ToStr(object val)
        {
            if (val == null)
            {
                return null;
            }
            return val.ToString();
        }

        // css布局的节点msgbox位置大小会经常变化，所以每次选中时都要同步最新状态
        void SyncStyle(Element e, int newSubID = -1)
        {
            // Recorded so OnClickSprite can skip a second sync of the same target.
            lastElementID = (int)e.UID;
            lastSubElementID = newSubID;

            // 样式盘点
            Element container = e;
            bool table = false;
            // For tables the toolbar reflects the current cell, or the table when no cell is
            // selected.
            if (e.AttrExists("table"))
            {
                table = true;
                container = e.Q("td[current]");
                if (container == null)
                {
                    container = e;
                }
            }

            string v = container.StyleAttr("font-family");
            Element sel = this.Q("#font_name");
            sel.SetValue(v);
            v = container.StyleAttr("font-size");
            // An unset size shows as 10.5; otherwise the last two characters, the unit, are
            // removed before formatting.
            v = v == null ? "10.5" : (v.Substring(0, v.Length - 2).ToDecimal(0).ToString(-1, true));
            sel = this.Q("#font_size");
            sel.SetValue("pt" + v);
            v = container.StyleAttr("color");
            v = v == null ? "#000000" : v;
            sel = this.Q("#font_color");
            sel.SetValue(v);
            v = container.StyleAttr("font-weight");
            sel = this.Q("#btn_bold");
            sel.SetValue(v == "bold" || v == "700");
            v = container.StyleAttr("text-decoration");
            sel = this.Q("#btn_underline");
            sel.SetValue(v == "underline");
            v = container.StyleAttr("font-style");
            sel = this.Q("#btn_italic");
            sel.SetValue(v == "italic");
            var alignVal = container.Attr("text_align");
            if (alignVal == null)
            {
                // Unaligned image sprites and cells show as centred; all others as left.
                alignVal = container.AttrExists("image") || container.Attr("field") == "Image" ? "center" : "left";
            }
            sel = this.Q(string.Format("[name=text_align][value={0}]", alignVal));
            sel.SetValue(true);
            string field = e.Attr("field");
            v = e.Attr("bstyle");
            if (v == null)
            {
                // Lines and rectangles default to a solid border; other sprites to none.
                if (field == "Horizontal" || field == "Vertical" || field == "Rectangle")
                    v = "solid";
                else
                    v = "none";
            }

            sel = this.Q("#border_style");
            sel.SetValue(v);

            // 刷新
            var inDoc = e.Test("#content");  // 根据元素位置填充对应菜单
            List<FieldAttr> props;
            if (inDoc)
            {
                int page = panel.AttrInt("page", (int)Finisher.Media.Custom);
                int orient = panel.AttrInt("orient", 0);
                int singlePage = panel.AttrInt("single_page", 0);
                string w = StyleAttr(panel, "width", string.Empty);
                string h = StyleAttr(panel, "height", string.Empty);
                var headerProps = new List<FieldAttr>
                {
                    new FieldAttr("横向打印", orient, (dval, de) =>
                    {
                        SetOrient(dval.ToBool());
                    }, "bool"),
                    new FieldAttr("单页模板" , singlePage, (dval, de) =>
                    {
                        panel.SetAttr("single_page", dval.ToBool() ? "1" : null);
                    }, "bool"),
                    new FieldAttr("纸张", page, (dval, de)=>{
                        SelectPage(dval.ToInteger(), de);
                    },
                    new List<KeyValuePair<Object, string>>(){
                        new KeyValuePair<object, string>((int)Finisher.Media.Custom, "自定义" ),
                        new KeyValuePair<object, string>((int)Finisher.Media.A3, "A3" ),
                        new KeyValuePair<object, string>((int)Finisher.Media.A4, "A4" ),
                        new KeyValuePair<object, string>((int)Finisher.Media.A5, "A5" ),
                        new KeyValuePair<object, string>((int)Finisher.Media.B4, "B4" ),
                        new KeyValuePair<object, string>((int)Finisher.Media.B5, "B5" ),
                    }),
                    new FieldAttr("宽度", w, (dval, de)=>{
                        // Width and height editors are disabled unless the paper is Custom.
                        SetDocWidth(dval + string.Empty);
                    }, "decimal", page != (int)Finisher.Media.Custom),
                    new FieldAttr("高度", h, (dval, de)=>{
                        SetDocHeight(dval + string.Empty);
                    }, "decimal", page != (int)Finisher.Media.Custom)
                };
                props = headerProps;

                // Only floating layouts expose the single-sheet clip option.
                if (isFloat)
                {

                    int clip = panel.AttrInt("clip", 0);
                    headerProps.Add(new FieldAttr("单页纸", clip, (dval, de) =>
                    {
                        panel.SetAttr("clip", dval.ToBool() ? 1 : 0);
                    }, "bool"));
                }


            }
            else
            {
                // Absolute-only sprites get no float toggle because they can't be docked.
                if (e.AttrExists("abs"))
                {
                    props = new List<FieldAttr>();
                }
                else
                {
                    props = new List<FieldAttr>() { new FieldAttr("浮动", e.StyleAttr("position") == "absolute", (dval, de) =>
                    {
                        ChangePosition(dval.ToBool());
                    }, "bool", e.Test("#content").ToBool())
                    };
                }

                // Named values and static text share the caption, size, alignment and display mode
                // rows.
                if (e.AttrExists("nv") || field == "StaticText")
                {
                    string caption;
                    if (e.AttrExists("nv"))
                    {
                        caption = e.Q("div:not([size_box])").GetText();
                    }
                    else
                    {
                        caption = e.Q(":root > text").GetText();
                    }
                    props.Insert(0, new FieldAttr("标题", caption, (dval, de) =>
                    {
                        ChangeCaption(dval.ToString());
                    }, "edit"));
                    props.AddRange(new[]{
                        new FieldAttr("宽度", StyleAttr(e, "width", string.Empty),"width","decimal"),
                        new FieldAttr("高度", StyleAttr(e, "height", string.Empty),"height","decimal"),
                        new FieldAttr("垂直定位", StyleAttrStr(e, "vertical-align","baseline"), "vertical-align", new List<KeyValuePair<Object, string>>(){
                            new KeyValuePair<Object, string>("baseline", "默认"),
                            new KeyValuePair<Object, string>("middle", "居中"),
                            new KeyValuePair<Object, string>("top", "顶部"),
                            new KeyValuePair<Object, string>("bottom", "底部"),
                        })
                    });
                    // Page number fields can't be shown as barcodes or images.
                    if (field != "PageIndex" && field  != "PageCount" && field != "PagePosition")
                    {
                        int barcode = e.AttrInt("barcode", 0);
                        // 兼容老版本
                        if (barcode == 0 && e.AttrExists("image"))
                        {
                            barcode = -1;
                        }
                        props.AddRange(new []{
                            new FieldAttr("显示方式", barcode, (dval, de)=>{
                                SetShowMode(dval.ToInteger());
                            }, 
                            new List<KeyValuePair<Object, string>>(){
                                new KeyValuePair<Object, string>(0, "文字"),
                                new KeyValuePair<Object, string>(-1, "图片"),
                                new KeyValuePair<Object, string>((int)BarcodeType.CODE_39, "Code 39"),
                                new KeyValuePair<Object, string>((int)BarcodeType.CODE_39E2, "Code 39+"),
                                new KeyValuePair<Object, string>((int)BarcodeType.CODE_EAN13, "EAN"),
                                new KeyValuePair<Object, string>((int)BarcodeType.CODE_128, "Code 128"),
                                new KeyValuePair<Object, string>((int)BarcodeType.CODE_128B, "Code 128B"),
                                new KeyValuePair<Object, string>((int)BarcodeType.CODE_93, "Code 93"),
                                new KeyValuePair<Object, string>((int)BarcodeType.CODE_QR, "QR Code"),
                                new KeyValuePair<Object, string>((int)BarcodeType.CODE_ISBN, "ISBN"),
                            }),
                            new FieldAttr("条码-无文字", e.AttrInt("bc-notext", 0), (dval, de) => {
                                SetBarcodeNotext(dval.ToBool());
                            }, "bool", false, "bc"),
                            new FieldAttr("条码-高度", e.AttrInt("bc-height", 0), (dval, de)=>{
                                SetBarcodeHeight(dval.ToInteger());
                            }, "number", false, "bc"),
                            new FieldAttr("条码-比例", e.Attr("bc-scale") ?? "1.00", (dval, de)=>{
                                SetBarcodeScale(dval + string.Empty);
                            }, "decimal", false, "bc"),
                            new FieldAttr("条码-小字", e.AttrInt("bc-small", 0), (dval, de) => {
                                SetBarcodeSmall(dval.ToBool());
                            }, "bool", false, "bc"),
                            new FieldAttr("条码-旋转", e.AttrInt("bc-rotate", 0), (dval, de)=>{
                                SetBarcodeRotate(dval.ToInteger());
                            }, 
                            new List<KeyValuePair<Object, string>>(){
                                new KeyValuePair<Object, string>(0, "无"),
                                new KeyValuePair<Object, string>(90, "90"),
                                new KeyValuePair<Object, string>(180, "180"),
                                new KeyValuePair<Object, string>(270, "270"),
                            }, false, "bc"),
                            new FieldAttr("前缀", e.Attr("bc-prefix") , (dval, de)=>{
                                SetBarcodePrefix(dval + string.Empty);
                            }, "edit", false, "bc"),
                        });
                    }
                    props.AddRange(new[] {
                        new FieldAttr("超长不显示", e.AttrExists("trim"), (dval, de) =>
                        {
                            SetCurAttr("trim", dval);
                        }, "bool"),
                        new FieldAttr("禁止文字自由折行", e.AttrExists("autobreak"), (dval, de) =>
                        {
                            SetCurAttr("autobreak", dval);
                        }, "bool"),
                    });
                }
                else if (table)
                {
                    int lineCount = e.AttrInt("page_line", 0);
                    // Single-page templates show at least 10 lines per table when no count is set.
                    if (panel.AttrInt("single_page", 0) != 0 && lineCount <= 0)
                    {
                        lineCount = 10;
                    }

                    int tabMode = 0;
                    // The mode is read from the tabMode attribute and defaults to 0.
                    if (e.AttrExists("tabMode"))
                    {
                        tabMode = e.AttrInt("tabMode", 0);
                    }
                    props.AddRange(new []{
                        new FieldAttr("宽度", StyleAttr(e, "width", string.Empty),"width","decimal"),
                        new FieldAttr("高度", StyleAttr(e, "height", string.Empty),"height","decimal"),
                        new FieldAttr("显示表头", e.AttrExists("header"), (dval, de)=>{
                            SetCurAttr("header", dval);
                        }, "bool"),
                        new FieldAttr("显示网格", e.AttrExists("grid"), (dval, de)=>{
                            SetCurAttr("grid", dval);
                        }, "bool"),
                        new FieldAttr("显示模式", tabMode, (dval, de)=>{
                            SetTabMode(dval.ToInteger());
                        }, 
                        new List<KeyValuePair<Object, string>>(){
                            new KeyValuePair<Object, string>(0, "表格模式"),
                            new KeyValuePair<Object, string>(1, "自由模式"),
                            new KeyValuePair<Object, string>(2, "列表模式"),
                        }),
                        new FieldAttr("表格模式合计行", e.AttrExists("table_sum_row"), (dval, de)=>{
                            SetCurAttr("table_sum_row", dval);
                        }, "bool"),
                        new FieldAttr("货品内接符", e.Attr("fieldcon"), (dval, de)=>{
                            SetCurAttr("fieldcon", dval);
                        }, "edit"),
                        new FieldAttr("货品间接符", e.Attr("itemcon"), (dval, de)=>{
                            SetCurAttr("itemcon", dval);
                        }, "edit"),
                        new FieldAttr("最大行数", lineCount, (dval, de)=>{
                            SetCurAttr("page_line", dval);
                        }, "number")
                    });
                    // td处于current状态，元素列表显示td属性
                    Element td = e.Q("td[current]");
                    // With a cell selected, header cells expose their title and body cells their
                    // display, size and wrapping options.
                    if (td != null)
                    {
                        Element tr = td.Parent;
                        if (tr.Test(".header"))
                        {
                            props.AddRange(new[]{
                                new FieldAttr("列名", td.Attr("desc"), string.Empty, string.Empty),
                                new FieldAttr("表头", td.GetText(), (dval, de)=>{
                                    SetTabColText(dval.ToString());
                                }, "edit")
                            });
                        }
                        else
                        {
                            int barcode = td.AttrInt("barcode", 0);
                            // 兼容老版本
                            if (barcode == 0 && td.AttrExists("image"))
                            {
                                barcode = -1;
                            }
                            props.AddRange(new []{
                                new FieldAttr("显示方式", barcode, (dval, de)=>{
                                    SetShowMode(dval.ToInteger());
                                }, 
                                new List<KeyValuePair<Object, string>>(){
                                    new KeyValuePair<Object, string>(0, "文字"),
                                    new KeyValuePair<Object, string>(-1, "图片"),
                                    new KeyValuePair<Object, string>((int)BarcodeType.CODE_39, "Code 39"),
                                    new KeyValuePair<Object, string>((int)BarcodeType.CODE_39E2, "Code 39+"),
                                    new KeyValuePair<Object, string>((int)BarcodeType.CODE_EAN13, "EAN 13"),
                                    new KeyValuePair<Object, string>((int)BarcodeType.CODE_128, "Code 128"),
                                    new KeyValuePair<Object, string>((int)BarcodeType.CODE_128B, "Code 128B"),
                                    new KeyValuePair<Object, string>((int)BarcodeType.CODE_93, "Code 93"),
                                    new KeyValuePair<Object, string>((int)BarcodeType.CODE_QR, "QR Code"),
                                    new KeyValuePair<Object, string>((int)BarcodeType.CODE_ISBN, "ISBN"),
                                }),
                                new FieldAttr("条码-无文字", td.AttrInt("bc-notext", 0), (dval, de) => {
                                    SetBarcodeNotext(dval.ToBool());
                                }, "bool", false, "bc"),
                                new FieldAttr("条码-高度", td.AttrInt("bc-height", 0), (dval, de)=>{
                                    SetBarcodeHeight(dval.ToInteger());
                                }, "number", false, "bc"),
                                new FieldAttr("条码-比例", td.Attr("bc-scale") ?? "1.00", (dval, de)=>{
                                    SetBarcodeScale(dval + string.Empty);
                                }, "decimal", false, "bc"),
                                new FieldAttr("条码-小字", td.AttrInt("bc-small", 0), (dval, de) => {
                                    SetBarcodeSmall(dval.ToBool());
                                }, "bool", false, "bc"),
                                new FieldAttr("条码-旋转", td.AttrInt("bc-rotate", 0), (dval, de)=>{
                                    SetBarcodeRotate(dval.ToInteger());
                                }, 
                                new List<KeyValuePair<Object, string>>(){
                                    new KeyValuePair<Object, string>(0, "无"),
                                    new KeyValuePair<Object, string>(90, "90"),
                                    new KeyValuePair<Object, string>(180, "180"),
                                    new KeyValuePair<Object, string>(270, "270"),
                                }, false, "bc"),
                                new FieldAttr("单元格宽度", StyleAttr(td, "width", string.Empty) , (dval, de)=>{
                                    SetTabTdStyle("width", dval + "mm");
                                }, "decimal"),
                                new FieldAttr("单元格高度",  StyleAttr(td.P("tr"), "height", string.Empty), (dval, de)=>{
                                    SetTabTrStyle("height", dval + "mm");
                                }, "decimal"),
                                new FieldAttr("禁止文字自由折行", td.AttrExists("autobreak"), (dval, de)=>{
                                    SetTabTdAttr("autobreak", dval.ToString());
                                }, "bool"),
                                new FieldAttr("单元格另起一行", td.AttrExists("newline"), (dval, de)=>{
                                    SetTabTdAttr("newline", dval.ToString());
                                }, "bool"),
                                new FieldAttr("前缀", td.Attr("prefix"), (dval, de)=>{
                                    SetTabTdAttr("prefix", dval + string.Empty);
                                }, "edit"),
                            });
                        }
                    }
                }
                else if (field == "Image")
                {
                    props.AddRange(new[]{
                        new FieldAttr("宽度", StyleAttr(e, "width", string.Empty),"width","decimal"),
                        new FieldAttr("高度", StyleAttr(e, "height", string.Empty),"height","decimal")
                    });
                }
                else if (field == "SingleRow" || field == "MultipleRow")
                {
                    // Rows have a width only when floating; flow rows span their container.
                    if (e.AttrExists("float"))
                    {
                        props.Add(new FieldAttr("宽度", StyleAttr(e, "width", string.Empty), "width","decimal"));
                    }
                    props.Add(new FieldAttr("高度", StyleAttr(e, "height", string.Empty), "height","decimal"));
                }
                if (!table)
                {
                    // 模板文件自带的格式，用户可以在工具条选择
                    Element tmpSprite = this.Q(string.Format("#toolbar div.sprite[field={0}]", field));
                    if (tmpSprite != null)
                    {
                        string t = tmpSprite.Attr("t");
                        if (t != null)
                        {
                            Regex re = new Regex(@"^\(([a-z0-9\-]*)\,([^\)]+)\)");
                            var list = new List<KeyValuePair<Object, string>>();
                            int pos = 0;
                            var match = re.Match(t, pos);
                            // Pairs are read one by one and cut from the front of the text;
                            // "(a,Alpha)(b,Beta)" gives two options, and the row is added only
                            // when more than one option exists.
                            while (match != null && match.Success)
                            {
                                string key = match.Groups[1].Value;
                                string desc = match.Groups[2].Value;
                                list.Add(new KeyValuePair<object, string>(key, desc));

                                t = t.Substring(match.Length);
                                match = re.Match(t);
                            }
                            if (list.Count > 1)
                            {
                                props.Add(new FieldAttr("格式", e.Attr("t"), (dval, de) =>
                                {
                                    // An empty choice is stored as null, removing the transform.
                                    SetTransform(string.IsNullOrEmpty(dval as string) ? null : dval.ToString());
                                }, list));
                            }
                        }
                    }
                }

                // Binarize appears for every non-document sprite.
                props.Add(new FieldAttr("二值灰度", BinarizeValue(e), (dval, de) =>
                {
                    SetBinarize(dval.ToString());
                }, "decimal"));
            }


            var stylePropertiesHeader = new List<FieldAttr>{
                new FieldAttr("边框宽度", StyleAttrPt(e, "border-top-width", string.Empty), (dval, de) =>
                {
                    SetStylePt("border-width", dval);
                },"number")
            };
            if (field == "Rectangle")
            {
                stylePropertiesHeader.Add(new FieldAttr("圆角大小", StyleAttrPt(e, "border-top-left-radius-x","0"), (dval, de) =>
                {
                    SetStylePt("border-radius", dval);
                }, "number"));
            }


            List<FieldAttr> styleProperties = stylePropertiesHeader;
            // For the document, inner margins go on the content element and outer margins on
            // #viewport.
            if (inDoc)
            {
                Element sprite = panel.Q(".sprite:current");
                styleProperties = stylePropertiesHeader;
                Element view = this.Q("#viewport");
                styleProperties.AddRange(new[]{
                    new FieldAttr("内上边距", StyleAttr(e, "margin-top", "0"), (dval, de)=>{
                        sprite.SetStyleAttr("margin-top", ToStr(dval) + "mm");
                    }, "number"),
                    new FieldAttr("内右边距", StyleAttr(e, "margin-right", "0"), (dval, de)=>{
                        sprite.SetStyleAttr("margin-right", ToStr(dval) + "mm");
                    }, "number"),
                    new FieldAttr("内下边距", StyleAttr(e, "margin-bottom", "0"), (dval, de)=>{
                        sprite.SetStyleAttr("margin-bottom", ToStr(dval) + "mm");
                    }, "number"),
                    new FieldAttr("内左边距", StyleAttr(e, "margin-left", "0"), (dval, de)=>{
                        sprite.SetStyleAttr("margin-left", ToStr(dval) + "mm");
                    }, "number"),

                    new FieldAttr("外上边距", StyleAttr(view, "margin-top", "0"), (dval, de) =>
                    {
                        view.SetStyleAttr("margin-top", dval + "mm");
                    }, "number"),

                    new FieldAttr("外右边距", StyleAttr(view, "margin-right", "0"), (dval, de) =>
                    {
                        view.SetStyleAttr("margin-right", dval + "mm");
                    }, "number"),

                    new FieldAttr("外下边距", StyleAttr(view, "margin-bottom", "0"), (dval, de) =>
                    {
                        view.SetStyleAttr("margin-bottom", dval + "mm");
                    }, "number"),

                    new FieldAttr("外左边距", StyleAttr(view, "margin-left", "0"), (dval, de) =>
                    {
                        view.SetStyleAttr("margin-left", dval + "mm");
                    }, "number")
                });
            }
            else if (!(field == "Rectangle" || field == "Vertical" || field == "Horizontal"))
            {
                styleProperties = stylePropertiesHeader;
                styleProperties.AddRange(new[]{
                    new FieldAttr("内上边距", SpritePadding(e, "padding-top"), (dval, de)=>{
                        SetSpritePadding("padding-top", ToStr(dval));
                    }, "number"),
                    new FieldAttr("内右边距", SpritePadding(e, "padding-right"), (dval, de)=>{
                        SetSpritePadding("padding-right", ToStr(dval));
                    }, "number"),
                    new FieldAttr("内下边距", SpritePadding(e, "padding-bottom"), (dval, de)=>{
                        SetSpritePadding("padding-bottom", ToStr(dval));
                    }, "number"),
                    new FieldAttr("内左边距", SpritePadding(e, "padding-left"), (dval, de)=>{
                        SetSpritePadding("padding-left", ToStr(dval));
                    }, "number"),
                });

                // Margins only apply to flow sprites; the default shown is 2 mm.
                if (e.StyleAttr("position") != "absolute")
                {
                    styleProperties.AddRange(new[]{
                        new FieldAttr("外上边距", StyleAttr(e, "margin-top", "2"), (dval, de)=>{
                        SetSpritePadding("margin-top", ToStr(dval));
                        }, "number"),
                        new FieldAttr("外右边距", StyleAttr(e, "margin-right", "2"), (dval, de)=>{
                        SetSpritePadding("margin-right", ToStr(dval));
                        }, "number"),
                        new FieldAttr("外下边距", StyleAttr(e, "margin-bottom", "2"), (dval, de)=>{
                        SetSpritePadding("margin-bottom", ToStr(dval));
                        }, "number"),
                        new FieldAttr("外左边距", StyleAttr(e, "margin-left", "2"), (dval, de)=>{
                        SetSpritePadding("margin-left", ToStr(dval));
                        }, "number"),
                    });
                }
            }

            // The element name row comes first and is read only (no setter).
            var synProp = new List<FieldAttr>{
                new FieldAttr("元素名", e.Attr("desc"), string.Empty, string.Empty)
            };
            synProp.AddRange(props);
            synProp.AddRange(styleProperties);
            SyncProps(e, synProp);
        }

        /*
         * val_name : string | Action<object,Element>
         */
        void SyncProps(Element e, List<FieldAttr> vals)
        {
            var lv = this.Q("#prop_list");
            // The list is cleared and rebuilt each time; setters are stored per row in Expando.
            lv.ListViewClear();
            foreach (var item in vals)
            {
                var tr = new Element("tr")
                    .Append(new Element("td", item.Name));
                var content = new Element("td")
                    .AppendTo(tr);

                if (item.FormatMap == null)
                {
                    content.SetAttr("type", item.Format);
                }
                else
                {
                    content.SetAttr("type","dropdown");
                }

                if (item.CssName != null || item.ValueChanged != null)
                {
                    Dictionary<string, object> setters = (Dictionary<string, object>)tr.Expando;
                    if (setters == null)
                    {
                        setters = new Dictionary<string, object>();
                        tr.Expando = setters;
                    }
                    // A callback wins over a CSS name when a property has both.
                    setters[item.Name] = (object)item.ValueChanged ?? item.CssName;
                }

                lv.Append(tr);
                if (item.Disabled)
                {
                    content.SetState(ElementState.STATE_DISABLED);
                }
                if (item.WithAttr != null)
                {
                    content.SetAttr(item.WithAttr, string.Empty);
                }
                switch (item.Format)
                {
                    case "":
                    case "text":
                    case "edit":
                    case "number":
                    case "decimal":
                    case "bool":
                        // Null or empty values leave the editor empty instead of showing text.
                        if (item.Value != null && item.Value + string.Empty != string.Empty)
                        {
                            content.SetValue(item.Value);
                        }
                        break;                
                    default:
                        // Dropdowns are filled from FormatMap before the value is set, so the
                        // matching option can be selected.
                        if (item.FormatMap != null)
                        {
                            Element popup = content.Q("popup");
                            foreach (var map in item.FormatMap)
                            {
                                popup.Append(new Element("option", map.Value).SetAttr("value", map.Key));
                            }
                            content.SetValue(item.Value);
                        }
                        break;
                }
            }
        }

        string CssToMM(string v)
        {
            // Converts a CSS length to millimetres: px uses the screen DPI (96px at 96 ppi gives
            // 25.4), pt uses 25.4/72 (72pt gives 25.4), intrinsic keywords pass through, and other
            // units just lose their last two characters.
            string unit = v.Right(2);
            if (unit == "px")
            {
                return PixelToMM(v.Substring(0, v.Length - 2).ToInteger());
            }
            if (unit == "pt")
            {
                return PtToMM(v.Substring(0, v.Length - 2));
            }
            if (v == "max-intrinsic" || v == "min-intrinsic")
            {
                return v;
            }
            return v.Substring(0, v.Length - 2).ToDecimal(0).ToString(1, true);
        }

        string PixelToMM(int n)
        {
            // Pixels to millimetres: n * 25.4 / pixels per inch.
            decimal val = n * 25.4M / Utils.PixelsPerInch(false);
            return val.ToString(1, true);
        }

        string PtToMM(string n)
        {
            // Points to millimetres: n * 254 / 720, the same as n * 25.4 / 72.
            decimal val = n.ToDecimal(0) * 254M / 720M;
            return val.ToString(1, true);
        }

        string MMToPt(string n)
        {
            // Millimetres to points: n * 72 / 25.4, so 25.4 becomes 72; used to restore rectangle
            // radii.
            decimal val = n.ToDecimal(0) * 72M / 25.4M;
            return val.ToString(1, true);
        }

        Element BuildTableSprite(Element e)
        {
            // New tables start with a dashed border, header and grid shown.
            Element div = new Element("div").SetAttr("table", string.Empty)
                .SetAttr("class", "sprite")
                .SetAttr("bstyle", "dashed")
                .SetAttr("header", string.Empty)
                .SetAttr("grid", string.Empty)
                .SetAttr("dtype", e.Attr("dtype"))
                .SetAttr("t", e.Attr("t"));

            div.SetAttr("field", e.Attr("field"));
            string desc = e.Attr("desc");
            if (desc == null)
            {
                desc = e.GetText();
            }
            div.SetAttr("desc", desc);

            Element header = new Element("tr").SetAttr("class", "header");
            Element body = new Element("tr");
            Element table = new Element("table").Append(header).Append(body);
            div.Append(table);

            // Each column entry is [key, title, mode, sample, data type, transform]; the last two
            // are optional, and a mode of -1 makes the body cell an image.
            List<Object> cols = (List<Object>)JSON.Decode(e.Attr("table"));

            foreach (List<Object> col in cols)
            {
                Element th = new Element("td", col[1]).SetAttr("col", col[0]).SetAttr("desc", col[1]);
                header.Append(th);
                Element td = new Element("td", col[3]).SetAttr("col", col[0]);
                if (col[2].ToInteger() == -1)
                {
                    td.SetAttr("image", string.Empty);
                }
                int len = col.Count;
                if (len > 4)
                {
                    td.SetAttr("dtype", col[4]);
                }
                if (len > 5)
                {
                    td.SetAttr("t", col[5]);
                }
                body.Append(td);
            }

            return div;
        }

        void SaveStyle(Element e, Dictionary<string, Object> o, string name, string def = "")
        {
            string val = e.StyleAttr(name);
            // Values that are unset or equal to the default aren't stored; hyphens in the key
            // become underscores.
            if (val == null || def == val)
            {
                return;
            }
            o[name.Replace("-", "_")] = val;
        }

        void SaveStyle(Element e, Dictionary<string, Object> o, string name, Func<string, bool> cb)
        {
            string val = e.StyleAttr(name);
            if (val == null)
            {
                return;
            }
            // Stores 1 or 0 from the predicate instead of the raw value.
            o[name.Replace("-", "_")] = cb(val) ? 1 : 0;
        }

        void SaveStyleEx(Element e, Dictionary<string, Object> o, string name, string name2, string def = "")
        {
            string val = e.StyleAttr(name);
            if (val == null || def == val)
            {
                return;
            }
            o[name2] = val;
        }

        void SaveStyleEx(Element e, Dictionary<string, Object> o, string name, string name2, Func<string, bool> cb)
        {
            string val = e.StyleAttr(name);
            if (val == null)
            {
                return;
            }
            o[name2] = cb(val) ? 1 : 0;
        }

        void SaveCommon(Element e, Dictionary<string, object> o)
        {
            o["t"] = e.Attr("t");
            o["dtype"] = e.Attr("dtype");
            o["field"] = e.Attr("field");
            o["desc"] = e.Attr("desc");
        }

        void SaveSize(Element e, Dictionary<string, Object> o)
        {
            string val = e.StyleAttr("width");
            if (val != null)
            {
                if (val == "max-intrinsic" || val == "min-intrinsic")
                {
                    o["width"] = val;
                }
                else if (val != "100%%")
                {
                    val = CssToMM(val);
                    if (!string.IsNullOrEmpty(val) && val.ToDecimal(0) > 0)
                    {
                        o["width"] = val;
                    }
                }
            }
            val = e.StyleAttr("height");
            if (val != null)
            {
                if (val == "max-intrinsic" || val == "min-intrinsic")
                {
                    o["height"] = val;
                }
                else if (val != "100%%")
                {
                    val = CssToMM(val);
                    if (!string.IsNullOrEmpty(val) && val.ToDecimal(0) > 0)
                    {
                        o["height"] = val;
                    }
                }
            }
        }

        void SaveFont(Element e, Dictionary<string, Object> o, string def = "left")
        {
            // Defaults aren't stored: the default font family, colour #000000 and weight 400 are
            // skipped, and alignment is stored only when it differs from def.
            SaveStyle(e, o, "font-family", "SimSun");
            string val = e.StyleAttr("font-size");
            if (!string.IsNullOrEmpty(val))
            {
                // The unit is removed and "pt" appended, so the stored size is always in points.
                val = val.Substring(0, val.Length - 2).ToDecimal(0).ToString(-1, true);
                o["font_size"] = val + "pt";
            }
            val = e.StyleAttr("color");
            if (!string.IsNullOrEmpty(val) && val != "#000000")
            {
                o["color"] = val;
            }
            SaveStyle(e, o, "font-weight", "400");
            SaveStyle(e, o, "text-decoration", (dval) =>
            {
                return dval == "underline";
            });
            SaveStyle(e, o, "font-style", (dval) =>
            {
                return dval == "italic";
            });
            val = e.Attr("text_align");
            if (!string.IsNullOrEmpty(val) && val != def)
            {
                o["text_align"] = val;
            }
            SaveStyle(e, o, "vertical-align", "baseline");
        }

        void SaveBorder(Element e, Dictionary<string, Object> o)
        {
            string val = e.Attr("bstyle");
            if (!string.IsNullOrEmpty(val) && val != "none")
            {
                o["bstyle"] = val;
            }
            // Border width is stored as border_width unless it is 0.
            SaveStyleEx(e, o, "border-top-width", "border_width", "0");
        }

        void SaveMargin(Element e, Dictionary<string, Object> o, string def = "2")
        {
            string mt = StyleAttr(e, "margin-top", def);
            string ml = StyleAttr(e, "margin-left", def);
            string mr = StyleAttr(e, "margin-right", def);
            string mb = StyleAttr(e, "margin-bottom", def);
            // Four equal margins collapse to one margin key, and are omitted when equal to the
            // default; with def "2", margins of 3, 2, 2, 2 store all four keys.
            if (mt == mr && mr == mb && mb == ml)
            {
                if (mt.ToString() == def.ToString())
                {
                    return;
                }
                o["margin"] = mt;
                return;
            }
            o["margin_top"] = mt;
            o["margin_left"] = ml;
            o["margin_bottom"] = mb;
            o["margin_right"] = mr;
        }

        void SavePadding(Element e, Dictionary<string, Object> o)
        {
            string pt = SpritePadding(e, "padding-top");
            string pr = SpritePadding(e, "padding-right");
            string pb = SpritePadding(e, "padding-bottom");
            string pl = SpritePadding(e, "padding-left");
            // Equal padding collapses to one key; SpritePadding never returns null, so equal
            // values are always stored.
            if (pt == pr && pr == pb && pb == pl)
            {
                if (pt == null)
                {
                    return;
                }
                o["padding"] = pt;
                return;
            }
            o["padding_top"] = pt;
            o["padding_left"] = pl;
            o["padding_bottom"] = pb;
            o["padding_right"] = pr;
        }

        void SaveDocPadding(Element e, Dictionary<string, Object> o)
        {
            // Document padding is the margin of the content element; it's stored under padding
            // keys, and LoadDocOnePadding renames them back.
            string pt = StyleAttr(e, "margin-top", "0");
            string pr = StyleAttr(e, "margin-right", "0");
            string pb = StyleAttr(e, "margin-bottom", "0");
            string pl = StyleAttr(e, "margin-left", "0");

            if (pt == pr && pr == pb && pb == pl)
            {
                if (pt == null)
                {
                    return;
                }
                o["padding"] = pt;
                return;
            }
            o["padding_top"] = pt;
            o["padding_left"] = pl;
            o["padding_bottom"] = pb;
            o["padding_right"] = pr;
        }

        void SaveBarcode(Element e, Dictionary<string, Object> o)
        {
            o["bc_notext"] = e.AttrInt("bc-notext", 0);
            o["bc_height"] = e.AttrInt("bc-height", 0);
            o["bc_scale"] = e.Attr("bc-scale");
            o["bc_small"] = e.AttrInt("bc-small", 0);
            o["bc_rotate"] = e.AttrInt("bc-rotate", 0);
            o["bc_prefix"] = e.Attr("bc-prefix");
        }

        void SaveSprite(Element e, Dictionary<string, object> o)
        {
            SaveCommon(e, o);
            SaveBorder(e, o);
            // Absolute-only sprites store both must_abs and abs; plain floating sprites store only
            // abs.
            if (e.AttrExists("abs"))
            {
                o["must_abs"] = 1;
                o["abs"] = 1;
            }
            else if (e.AttrExists("float"))
            {
                o["abs"] = 1;
            }
            // Floating sprites store their left and top in millimetres.
            if (o.ContainsKey("abs") && ((int)o["abs"]).ToBool())
            {
                o["left"] = StyleAttr(e, "left", "0");
                o["top"] = StyleAttr(e, "top", "0");
            }
            if (e.AttrExists("cont"))
            {
                o["cont"] = 1;
            }

            string field = e.Attr("field");
            if (e.AttrExists("nv") || (e.Attr("field") == "StaticText"))
            {
                if (e.AttrExists("nv"))
                {
                    // The label's text child is stored as HTML; the value div's text is stored as
                    // the sample value.
                    Element label = e.Q("div:not([size_box])");
                    Element text = label.Q("text");
                    o["text"] = text != null ? text.GetHtml(false) : string.Empty;
                    o["nv"] = 1;

                    o["value"] = label.Next().GetText();
                    o["trim"] = e.AttrExists("trim");
                }
                else
                {
                    o["value"] = e.Q("text").GetText();
                }
                if (e.AttrExists("autobreak"))
                {
                    o["autobreak"] = true;
                }
                int barcode = 0;
                if (field != "PageIndex" && field != "PageCount" && field != "PagePosition")
                {
                    barcode = e.AttrInt("barcode", 0);
                    // 兼容老版本
                    if (barcode == 0 && e.AttrExists("image"))
                    {
                        barcode = -1;
                    }
                    if (barcode != 0)
                    {
                        o["show_mode"] = barcode;
                    }
                    if (barcode > 0 && e.AttrExists("d2"))
                    {
                        o["d2"] = 1;
                    }
                }
                SaveSize(e, o);
                // Barcode or text sprites default to left alignment, image mode to centre.
                SaveFont(e, o, barcode >= 0 ? "left" : "center");
                if (barcode > 0)
                {
                    SaveBarcode(e, o);
                }
                // Floating sprites also store the anchor box size, non-zero only, as ind_x and
                // ind_y.
                if (o.ContainsKey("abs") && ((int)o["abs"]).ToBool())
                {
                    Element box = e.Q("div[size_box=9]");
                    if (box != null)
                    {
                        string val = StyleAttr(box, "width", "0");
                        if (val.ToBool())
                        {
                            o["ind_x"] = val;
                        }
                        val = StyleAttr(box, "height", "0");
                        if (val.ToBool())
                        {
                            o["ind_y"] = val;
                        }
                    }
                }
            }
            else if (e.AttrExists("table"))
            {
                o["tab"] = 1;
                o["header"] = e.AttrExists("header") ? 1 : 0;
                o["grid"] = e.AttrExists("grid") ? 1 : 0;
                o["table_sum_row"] = e.AttrExists("table_sum_row") ? 1 : 0;
                // Any non-zero mode is stored; otherwise 0.
                if (e.AttrExists("tabmode") && e.AttrInt("tabmode", 0) != 0)
                {
                    o["tabmode"] = e.AttrInt("tabmode", 0);
                }
                else
                {
                    o["tabmode"] = 0;
                }
                o["fieldcon"] = e.Attr("fieldcon");
                o["itemcon"] = e.Attr("itemcon");
                int lineCount = e.AttrInt("page_line", 0);
                if (panel.AttrInt("single_page", 0) != 0 && lineCount <= 0)
                {
                    lineCount = 10;
                }
                o["page_line"] = lineCount;
                string width = StyleAttr(e, "width", string.Empty);
                if (!string.IsNullOrEmpty(width))
                {
                    o["width"] = width;
                }
                SaveFont(e, o);
                // Table padding is read from the first visible cell.
                Element td = e.Q("td:not([hide])");
                if (td != null)
                {
                    string pt = SpritePadding(td, "padding-top");
                    if (!string.IsNullOrEmpty(pt))
                    {
                        o["padding"] = pt;
                    }
                }
                Element header = e.Q("tr.header");
                Element firstBody = header.Next();
                
                // The body row height becomes line_height unless the table width is intrinsic;
                // single-page tables default to 10 mm.
                string h = firstBody.StyleAttr("height");
                if (h != null)
                {
                    if (width == "max-intrinsic" || width == "min-intrinsic")
                        h = null;
                    else
                    {
                        h = CssToMM(h);
                        if (string.IsNullOrEmpty(h) || h.ToDecimal(0) <= 0)
                        {
                            h = null;
                        }
                    }
                }
                if (h == null && panel.AttrInt("single_page", 0) != 0)
                {
                    h = "10";
                }
                if (h != null)
                {
                    o["line_height"] = h;
                }
                List<Object> cols = new List<Object>();
                // Each column pairs the header cell and the body cell at the same index.
                for (int i = 0; i < header.ChildrenCount; i++)
                {
                    Element th = header.Child(i);
                    Dictionary<string, object> col = new Dictionary<string, object> {
                        { "field", th.Attr("col") },
                        { "desc", th.Attr("desc") }
                    };
                    col["title"] = th.GetText();
                    col["hide"] = th.AttrExists("hide") ? 1 : 0;
                    var hfont = new Dictionary<string, Object>();
                    SaveFont(th, hfont);
                    // Empty font dictionaries aren't stored, so columns with no custom font stay
                    // small.
                    if (hfont.Count > 0)
                    {
                        col["hfont"] = hfont;
                    }
                    Element td2 = firstBody.Child(i);
                    int barcode = td2.AttrInt("barcode", 0);
                    // 兼容老版本
                    if (barcode == 0 && td2.AttrExists("image"))
                    {
                        barcode = -1;
                    }
                    if (barcode != 0)
                    {
                        col["show_mode"] = barcode;
                        if (barcode > 0 && td2.AttrExists("d2"))
                        {
                            col["d2"] = 1;
                        }

                        if (barcode > 0)
                        {
                            SaveBarcode(td2, col);
                        }
                    }

                    if (td2.AttrExists("autobreak"))
                    {
                        col["autobreak"] = true;
                    }
                    if (td2.AttrExists("newline"))
                    {
                        col["newline"] = true;
                    }
                    if (td2.AttrExists("prefix"))
                    {
                        col["prefix"] = td2.Attr("prefix");
                    }

                    col["value"] = td2.GetText();
                    col["dtype"] = td2.Attr("dtype");
                    col["t"] = td2.Attr("t");
                    var vfont = new Dictionary<string, Object>();
                    SaveFont(td2, vfont, td2.AttrExists("image") ? "center" : "left");
                    if (vfont.Count > 0)
                    {
                        col["vfont"] = vfont;
                    }
                    SaveSize(td2, col);
                    // Column height isn't stored; row height is kept in line_height.
                    col.Remove("height");
                    cols.Add(col);
                }
                o["cols"] = cols;
            }
            else if (field == "Rectangle")
            {
                string rd = StyleAttr(e, "border-top-left-radius-x", "0");
                if (rd.ToBool())
                {
                    o["radius"] = rd;
                }
                SaveSize(e, o);
            }
            else if (field == "Horizontal")
            {
                string width = StyleAttr(e, "width", string.Empty);
                if (!string.IsNullOrEmpty(width))
                {
                    o["width"] = width;
                }
            }
            else if (field == "Vertical")
            {
                string height = StyleAttr(e, "height", string.Empty);
                if (!string.IsNullOrEmpty(height))
                {
                    o["height"] = height;
                }
            }
            else if (field == "SingleRow" || field == "MultipleRow")
            {
                if (!e.AttrExists("float"))
                {
                    string height = StyleAttr(e, "height", string.Empty);
                    if (!string.IsNullOrEmpty(height))
                    {
                        o["height"] = height;
                    }
                }
                else
                {
                    SaveSize(e, o);
                }
            }
            else
            {
                SaveSize(e, o);
            }

            // Binarize is stored only below 1 and raised to at least 0.1.
            decimal bri = StyleAttrStr(e, "binarize", "1.0").ToDecimal(0);
            if (bri < 1)
            {
                if (bri < 0.1M)
                {
                    bri = 0.1M;
                }
                o["binarize"] = bri;
            }

            if (field == "Image")
            {
                // Images store their data URI as image_url.
                o["image_url"] = e.Q("picture").Attr("src");
                SaveFont(e, o, "center");
            }
            if (!(field == "Rectangle" || field == "Vertical" || field == "Horizontal"))
            {
                if (!e.AttrExists("table"))
                {   // 表格元素不保存padding，因为它保存在每一个td元素上
                    SavePadding(e, o);
                }
                if (e.StyleAttr("position") != "absolute")
                {
                    SaveMargin(e, o);
                }
            }

            if (e.AttrExists("cont"))
            {
                // Container sprites store their direct child sprites as nodes, recursively.
                SaveFont(e, o, "left");
                List<Object> nodes = new List<Object>();
                e.ForEach(element =>
                {
                    Dictionary<string, object> item = new Dictionary<string, object>();
                    SaveSprite(element, item);
                    nodes.Add(item);
                }, ":root > .sprite");

                o["nodes"] = nodes;
            }
        }

        string SaveDoc()
        {
            Element content = this.Q("#content");
            // The doc title is fixed; clip, orient and single_page come from panel attributes.
            Dictionary<string, object> o = new Dictionary<string, object> {
                { "title", "文档" },
                { "clip", panel.AttrInt("clip", 0) },
                { "orient", panel.AttrInt("orient", 0) },
                { "single_page", panel.AttrInt("single_page", 0) }
            };
            string w = StyleAttr(panel, "width", string.Empty);
            if (w == null)
            {
                Alert("请输入页面" + (o["orient"].ToBool() ? "高度" : "宽度"));
                return null;
            }
            // Width and height are stored as portrait values: a landscape panel 297 wide and 210
            // high saves width 210 and height 297; LoadTemplate swaps them back.
            if (o["orient"].ToBool())
            {
                o["height"] = w;
            }
            else
            {
                o["width"] = w;
            }
            w = StyleAttr(panel, "height", string.Empty);
            if (w == null)
            {
                Alert("请输入页面" + (o["orient"].ToBool() ? "宽度" : "高度"));
                return null;
            }

            if (o["orient"].ToBool())
            {
                o["width"] = w;
            }
            else
            {
                o["height"] = w;
            }
            o["page"] = panel.AttrInt("page", (int)Finisher.Media.Custom);

            Element viewport = this.Q("#viewport");
            // The viewport margin is the outer page margin; the default is 0.
            SaveMargin(viewport, o, "0");

            SaveDocPadding(content, o);

            SaveFont(content, o);

            string img = this.Q("picture.bg").Attr("src");
            if (!string.IsNullOrEmpty(img))
            {
                // Only the file name is stored, by stripping the images\express URL prefix.
                string dir = "file://" + Session.GetAppDir() + "images\\express\\";
                img = img.Substring(dir.Length);
                o["image"] = img;
            }
            List<Object> nodes = new List<Object>();
            // Only direct child sprites of content are saved; nested sprites are saved through
            // their container.
            content.ForEach(element =>
            {
                Dictionary<string, object> item = new Dictionary<string, object>();
                SaveSprite(element, item);
                nodes.Add(item);
            }, ":root > .sprite");
            o["nodes"] = nodes;

            return JSON.Stringify(o);
        }

        bool LoadStyle(Element e, IDictionary<string, object> o, string name, Func<string, string> cb = null)
        {
            if (!o.ContainsKey(name))
            {
                return false;
            }
            // Without a callback the value gets an "mm" unit; underscores become hyphens for the
            // CSS name.
            string val = cb != null ? cb(ToStr(o[name])) : o[name] + "mm";
            if (val == null)
            {
                return false;
            }
            e.SetStyleAttr(name.Replace("_", "-"), val);
            return true;
        }

        bool LoadStyleRaw(Element e, IDictionary<string, object> o, string name, Func<string, string> cb = null)
        {
            if (!o.ContainsKey(name))
            {
                return false;
            }
            // The raw value is used without a unit.
            object val = cb != null ? cb(ToStr(o[name])) : o[name];
            if (val == null)
            {
                return false;
            }
            e.SetStyleAttr(name.Replace("_", "-"), val);
            return true;
        }

        void LoadFont(Element e, IDictionary<string, object> o)
        {
            LoadStyleRaw(e, o, "font_family", (val) =>
            {
                // Font family is quoted, matching OnChangeFontName.
                return "\"" + val + "\"";
            });
            LoadStyleRaw(e, o, "font_size");
            LoadStyleRaw(e, o, "font_weight");
            LoadStyleRaw(e, o, "color");
            LoadStyleRaw(e, o, "text_decoration", (val) =>
            {
                // Decoration and style are stored as 1 or 0 and mapped back to underline or
                // italic, or none.
                return val.ToBool() ? "underline" : "none";
            });
            LoadStyleRaw(e, o, "font_style", (val) =>
            {
                return val.ToBool() ? "italic" : "none";
            });
            if (o.ContainsKey("text_align"))
            {
                e.SetAttr("text_align", o["text_align"]);
            }
            LoadStyleRaw(e, o, "vertical_align");
        }

        void LoadBorder(Element e, IDictionary<string, object> o)
        {
            if (o.ContainsKey("bstyle") && ((string)o["bstyle"]) != "none")
            {
                e.SetAttr("bstyle", o["bstyle"]);
            }
            LoadStyleRaw(e, o, "border_width");
        }

        void LoadMargin(Element e, IDictionary<string, object> o)
        {
            // A single margin key takes precedence over the four separate ones.
            if (LoadStyle(e, o, "margin"))
            {
                return;
            }
            LoadStyle(e, o, "margin_top");
            LoadStyle(e, o, "margin_left");
            LoadStyle(e, o, "margin_right");
            LoadStyle(e, o, "margin_bottom");
        }

        bool LoadOnePadding(Element e, IDictionary<string, object> o, string name)
        {
            if (!o.ContainsKey(name))
            {
                return false;
            }
            string val = o[name] + "mm";
            // Table padding goes to every cell, as in SetSpritePadding.
            if (o.ContainsKey("tab") && o["tab"].ToBool())
            {
                e.ForEach(it =>
                {
                    it.SetStyleAttr(name.Replace("_", "-"), val);
                }, "td");
            }
            else
            {
                e.SetStyleAttr(name.Replace("_", "-"), val);
            }
            return true;
        }

        void LoadPadding(Element e, IDictionary<string, object> o)
        {

            if (LoadOnePadding(e, o, "padding"))
            {
                return;
            }
            LoadOnePadding(e, o, "padding_left");
            LoadOnePadding(e, o, "padding_top");
            LoadOnePadding(e, o, "padding_right");
            LoadOnePadding(e, o, "padding_bottom");
        }

        bool LoadDocOnePadding(Element e, IDictionary<string, object> o, string name)
        {
            if (!o.ContainsKey(name))
            {
                return false;
            }
            string val = o[name] + "mm";
            // Document padding keys are renamed to margins: padding_top becomes margin-top and
            // padding becomes margin.
            name = name.Replace("padding_", "margin-");
            name = name.Replace("padding", "margin");
            e.SetStyleAttr(name, val);
            return true;
        }

        void LoadDocPadding(Element e, IDictionary<string, object> o)
        {
            if (LoadDocOnePadding(e, o, "padding"))
            {
                return;
            }
            LoadDocOnePadding(e, o, "padding_left");
            LoadDocOnePadding(e, o, "padding_top");
            LoadDocOnePadding(e, o, "padding_right");
            LoadDocOnePadding(e, o, "padding_bottom");
        }

        void LoadShowMode(Element e, IDictionary<string, object> o)
        {
            if (!o.ContainsKey("show_mode"))
            {
                return;
            }
            // 0 means text; -1 only sets the image marker; positive types restore every stored
            // barcode attribute and redraw the preview.
            int enc = (int)o["show_mode"];
            if (enc == 0)
            {
                return;
            }
            if (enc == -1)
            {
                e.SetAttr("image", string.Empty);
                return;
            }
            e.SetAttr("barcode", enc);
            if (o.ContainsKey("bc_notext"))
            {
                e.SetAttr("bc-notext", o["bc_notext"]);
            }
            if (o.ContainsKey("bc_height"))
            {
                e.SetAttr("bc-height", o["bc_height"]);
            }
            if (o.ContainsKey("bc_scale"))
            {
                e.SetAttr("bc-scale", o["bc_scale"]);
            }
            if (o.ContainsKey("bc_small"))
            {
                e.SetAttr("bc-small", o["bc_small"]);
            }
            if (o.ContainsKey("bc_rotate"))
            {
                e.SetAttr("bc-rotate", o["bc_rotate"]);
            }
            // QR codes need the d2 marker again, since it isn't restored from the stored
            // attributes.
            if (enc == (int)BarcodeType.CODE_QR)
            {
                e.SetAttr("d2", string.Empty);
            }
            if (o.ContainsKey("bc_prefix"))
            {
                e.SetAttr("bc-prefix", o["bc_prefix"]);
            }
            //条码预览
            RefreshBarcode(e);
        }

        void LoadSize(Element e, IDictionary<string, object> o)
        {
            // Intrinsic keywords are kept as they are; other sizes get "mm".
            if (o.ContainsKey("width"))
            {
                string val = (string)o["width"];
                if (val == "max-intrinsic" || val == "min-intrinsic")
                {
                    e.SetStyleAttr("width", val);
                }
                else
                {
                    e.SetStyleAttr("width", val + "mm");
                }
            }
            if (o.ContainsKey("height"))
            {
                string val = (string)o["height"];
                if (val == "max-intrinsic" || val == "min-intrinsic")
                {
                    e.SetStyleAttr("height", val);
                }
                else
                {
                    e.SetStyleAttr("height", val + "mm");
                }
            }
        }

        void LoadSprite(Element e, IDictionary<string, object> o, bool displayable = false)
        {
            // Displayable elements are built through StyleDisplayableElement when requested; the
            // factories are passed down to nested sprites.
            Func<string, Element> newElement = ss => { return displayable ? new StyleDisplayableElement(ss) : new Element(ss); };
            Func<string, object, Element> newElementV = (ss, val) => { return displayable ? new StyleDisplayableElement(ss, val) : new Element(ss, val); };
            Element sprite = newElement("div").SetAttr("class", "sprite")
                .SetAttr("field", o["field"])
                .SetAttr("desc", o["desc"])
                .SetAttr("dtype", o["dtype"])
                .SetAttr("t", o["t"]);
            // The sprite is attached before styling, so later queries such as e.StyleAttr see it
            // in place.
            e.Append(sprite);

            LoadBorder(sprite, o);
            if (o.ContainsKey("nv") && o["nv"].ToBool())
            {
                sprite.Append(newElementV("div", o["text"]))
                    .Append(newElementV("div", o["value"]))
                    .SetAttr("nv", string.Empty);
                if (o.ContainsKey("trim") && o["trim"].ToBool())
                {
                    sprite.SetAttr("trim", string.Empty);
                }
                if (o.ContainsKey("autobreak") && o["autobreak"].ToBool())
                {
                    sprite.SetAttr("autobreak", string.Empty);
                }
                LoadFont(sprite, o);
                LoadShowMode(sprite, o);
            }
            else if (o.ContainsKey("tab") && o["tab"].ToBool())
            {
                sprite.SetAttr("table", string.Empty);
                LoadFont(sprite, o);
                if (o.ContainsKey("header") && o["header"].ToBool())
                {
                    sprite.SetAttr("header", string.Empty);
                }
                if (o.ContainsKey("grid") && o["grid"].ToBool())
                {
                    sprite.SetAttr("grid", string.Empty);
                }
                if (o.ContainsKey("table_sum_row") && o["table_sum_row"].ToBool())
                {
                    sprite.SetAttr("table_sum_row", string.Empty);
                }
                // A stored non-zero mode is restored; otherwise 0.
                if (o.ContainsKey("tabmode") && o["tabmode"].ToBool())
                {
                    sprite.SetAttr("tabmode", o["tabmode"]);
                }
                else
                {
                    sprite.SetAttr("tabmode", 0);
                }
                if (o.ContainsKey("fieldcon"))
                {
                    sprite.SetAttr("fieldcon", o["fieldcon"]);
                }
                if (o.ContainsKey("itemcon"))
                {
                    sprite.SetAttr("itemcon", o["itemcon"]);
                }

                int lineCount = 0;
                if (o.ContainsKey("page_line") && o["page_line"].ToBool())
                {
                    lineCount = (int)o["page_line"];
                }
                // Single-page templates show at least 10 lines.
                if (panel.AttrInt("single_page", 0) != 0 && lineCount <= 0)
                {
                    lineCount = 10;
                }
                sprite.SetAttr("page_line", lineCount);

                Element header = newElement("tr").SetAttr("class", "header");
                Element body = newElement("tr");
                sprite.Append(newElement("table").Append(header).Append(body));
                // Row height is restored only for positive stored values.
                if (o.ContainsKey("line_height") && o["line_height"].ToInteger() > 0)
                {
                    body.SetStyleAttr("height", o["line_height"] + "mm");
                }
                // Each column creates a header cell and a body cell; hidden columns hide both.
                foreach (IDictionary<string, object> col in (List<Object>)o["cols"])
                {
                    Element th = newElementV("td", (string)col["title"]);
                    th.SetAttr("col", (string)col["field"]).SetAttr("desc", (string)col["desc"]);
                    if (col["hide"].ToBool())
                    {
                        th.SetAttr("hide", string.Empty);
                    }
                    header.Append(th);
                    if (col.ContainsKey("hfont"))
                    {
                        LoadFont(th, (IDictionary<string, object>)col["hfont"]);
                    }
                    Element td = newElementV("td", col["value"]).SetAttr("col", col["field"]).SetAttr("dtype", col["dtype"]).SetAttr("t", col["t"]);
                    if (col["hide"].ToBool())
                    {
                        td.SetAttr("hide", string.Empty);
                    }
                    if (col.ContainsKey("autobreak") && col["autobreak"].ToBool())
                    {
                        td.SetAttr("autobreak", string.Empty);
                    }
                    if (col.ContainsKey("newline") && col["newline"].ToBool())
                    {
                        td.SetAttr("newline", string.Empty);
                    }
                    if (col.ContainsKey("prefix"))
                    {
                        td.SetAttr("prefix", col["prefix"]);
                    }
                    body.Append(td);
                    if (col.ContainsKey("vfont"))
                    {
                        LoadFont(td, (IDictionary<string, object>)col["vfont"]);
                    }
                    LoadSize(td, col);
                    LoadShowMode(td, col);
                }
            }

            string field = (string)o["field"];
            // Field-specific size handling mirrors SaveSprite: lines store one dimension, tables
            // store only width.
            if (field == "Rectangle")
            {
                if (o.ContainsKey("radius"))
                {
                    // Radius is stored in millimetres but applied in points.
                    sprite.SetStyleAttr("border-radius", (MMToPt(o["radius"] + string.Empty) + "pt"));
                }
                LoadSize(sprite, o);
            }
            else if (field == "StaticText")
            {
                // Static text with no stored value gets an empty text child, which ChangeCaption
                // and SaveSprite query.
                if (o.ContainsKey("value") && !string.IsNullOrEmpty(o["value"] + string.Empty))
                {
                    sprite.SetText(o["value"]);
                }
                else
                {
                    sprite.Append(newElement("text"));
                }

                LoadFont(sprite, o);
                LoadShowMode(sprite, o);
                LoadSize(sprite, o);
            }
            else if (field == "Horizontal")
            {
                if (o.ContainsKey("width"))
                {
                    sprite.SetStyleAttr("width", o["width"] + "mm");
                }
            }
            else if (field == "Vertical" || field == "SingleRow" || field == "MultipleRow")
            {
                if (o.ContainsKey("height"))
                {
                    sprite.SetStyleAttr("height", o["height"] + "mm");
                }
            }
            else if (o.ContainsKey("tab") && o["tab"].ToBool())
            {
                if (o.ContainsKey("width"))
                {
                    sprite.SetStyleAttr("width", o["width"] + "mm");
                }
            }
            else
            {
                LoadSize(sprite, o);
            }

            if (o.ContainsKey("binarize"))
            {
                decimal bri = o["binarize"].ToDecimal(0);
                // Binarize is restored only below 1, raised to at least 0.1.
                if (bri < 1.0M)
                {
                    if (bri < 0.1M)
                    {
                        bri = 0.1M;
                    }
                    sprite.SetStyleAttr("binarize", bri.ToString());
                }
            }

            if (field == "Image")
            {
                Element pic = newElement("picture").SetAttr("src", o["image_url"]);
                sprite.Append(pic);
                LoadFont(sprite, o);
            }

            // Lines and rectangles have no padding or margin.
            if (!(field == "Rectangle" || field == "Vertical" || field == "Horizontal"))
            {
                LoadPadding(sprite, o);
                if (e.StyleAttr("position") != "absolute")
                {
                    LoadMargin(sprite, o);
                }
            }
            // must_abs and cont are set before ToFloat, because ToFloat checks cont to decide
            // whether to add the anchor box.
            if (o.ContainsKey("must_abs") && o["must_abs"].ToBool())
            {
                sprite.SetAttr("abs", string.Empty);
            }
            if (o.ContainsKey("cont") && o["cont"].ToBool())
            {
                sprite.SetAttr("cont", string.Empty);
            }
            if (o.ContainsKey("abs") && o["abs"].ToBool())
            {
                // Stored left and top are in millimetres; ToFloat is passed -1 so it keeps them.
                sprite.SetStyleAttr("left", o["left"] + "mm");
                sprite.SetStyleAttr("top", o["top"] + "mm");
                ToFloat(sprite, -1, -1);
                Element box = sprite.Q("div[size_box=9]");
                // The anchor box is restored from ind_x and ind_y, with width 0 when none was
                // stored.
                if (o.ContainsKey("ind_x"))
                {
                    box.SetStyleAttr("width", o["ind_x"] + "mm");
                }
                else if (box != null)
                {
                    box.SetStyleAttr("width", "0mm");
                }
                if (o.ContainsKey("ind_y"))
                {
                    box.SetStyleAttr("height", o["ind_y"] + "mm");
                }
                // Floating rows restore their width after ToFloat.
                if (field == "SingleRow" || field == "MultipleRow")
                {
                    if (o.ContainsKey("width"))
                    {
                        sprite.SetStyleAttr("width", o["width"] + "mm");
                    }
                }
            }

            // Container children are loaded recursively into this sprite; ToFloat moves any
            // floating child to the content root.
            if (o.ContainsKey("cont") && o["cont"].ToBool())
            {
                foreach (IDictionary<string, object> item in (List<Object>)o["nodes"])
                {
                    LoadSprite(sprite, item, displayable);
                }
            }
        }

        static bool ToBool(object o)
        {
            return o.ToBool();
        }

        void LoadDoc(Row row)
        {
            // The command bar is bound to the template row before its JSON layout is loaded.
            this.Q("#middle .cmdbar").Bind(row);
            LoadTemplate((string)row["json"]);
        }

        void LoadTemplate(string json)
        {
            // The layout is rebuilt from scratch: content is cleared and its inline style reset.
            IDictionary<string, object> o = (IDictionary<string, object>)JSON.Decode(json);
            Element content = panel.Q("#content");
            content.Clear();

            content.SetStyleAttr(null, null);
            int page = (int)Finisher.Media.Custom;
            if (o.ContainsKey("page"))
            {
                page = (int)o["page"];
            }

            int orient = o.GetValue("orient", 0).ToInteger();
            int singlePage = o.GetValue("single_page", 0).ToInteger();
            int clip = o.GetValue("clip", 0).ToInteger();

            panel.SetAttr("page", page);
            // Stored portrait width and height are swapped back when orient is set.
            panel.SetStyleAttr("width", (orient != 0 ? o["height"] : o["width"]) + "mm");
            panel.SetStyleAttr("height", (orient != 0 ? o["width"] : o["height"]) + "mm");
            panel.SetAttr("orient", orient);
            panel.SetAttr("single_page", singlePage);
            panel.SetAttr("clip", clip);
            
            Element view = panel.Q("#viewport");
            // Margins are reset to 0 first, so values from a previously loaded template don't
            // remain.
            view.SetStyleAttr("margin", "0mm");
            LoadMargin(view, o);

            content.SetStyleAttr("margin", "0mm");
            LoadDocPadding(content, o);


            LoadFont(content, o);

            string img = string.Empty;
            // The background path is rebuilt from the app folder; no image clears the picture.
            if (o.ContainsKey("image") && !string.IsNullOrEmpty((string)o["image"]))
            {
                img = "file://" + Session.GetAppDir() + "images\\express\\" + o["image"];
            }
            panel.Q("picture.bg").SetAttr("src", img);

            foreach (IDictionary<string, object> item in (List<Object>)o["nodes"])
            {
                LoadSprite(content, item);
            }

            // Content becomes the selection, so the page properties are shown after loading.
            SetCurObject(content);
            SyncStyle(content);

            UpdateScrollbar();
        }

        void UpdateScrollbar()
        {
            // The scrollbars are refreshed after 10 and 20 ms so layout changes have been applied.
            Window.SetTimeout(() =>
            {
                Element s = this.Q("#vscrollbar");
                s.DbRefresh();
                s.Update();
            }, 10, false);

            Window.SetTimeout(() =>
            {
                Element s = this.Q("#hscrollbar");
                s.DbRefresh();
                s.Update();
            }, 20, false);
        }
        #endregion


        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!Validate("#middle .cmdbar"))
                return;
            // Collects command bar fields that aren't marked not_update or not_insert.
            var d = this.Q("#middle .cmdbar").Inputs("[field]:not([not_update]):not([not_insert])");
            var keys = new string[d.Count];
            d.Keys.CopyTo(keys, 0);
            foreach (string key in keys)
            {
                // Null values become empty strings; int arrays are joined, so [3, 7] becomes
                // "3,7".
                if (d[key] == null) d[key] = string.Empty;
                else
                {
                    if (d[key] is int[])
                    {
                        d[key] = string.Join(",", (int[])d[key]);
                    }
                }
            }

            // An empty result means SaveDoc stopped with an alert, so nothing is saved.
            string json = SaveDoc();
            if (string.IsNullOrEmpty(json))
            {
                return;
            }

            d["json"] = json;
            // Unsaved templates are inserted with their type; saved ones are updated by id.
            if (templateId == 0)
            {
                d["temp_type"] = templateType;
            }
            else
            {
                d["template_id"] = templateId;
            }

            // The returned id becomes the editor's template id, so later saves update this
            // template.
            templateId = (int)DB.Call("setting.PrintTemplate.insertOrUpdate", d);

            this.Q("#template_list").DbRefresh();

            Alert("保存成功");
        }

        [Click("#btn_print")]
        void OnPrint()
        {
            // Printing needs a saved template, because it loads the stored layout by id.
            if (templateId == 0)
            {
                Alert("请先保存模板");
                return;
            }

            string printer = SelectPrinterWindow.Get<Dictionary<string, object>>(this);
            if (printer == null) return;
            // The loaded template is disposed by the using block; a null result means loading
            // failed.
            using (PrintTemplate tmpl = PrintTemplate.Load(templateId, printer))
            {
                if (tmpl == null)
                {
                    Alert("加载模板失败");
                    return;
                }
                PrintTemplate.SimplePrint(tmpl, "测试模板", (IDictionary<string, object>)null);
            }
        }
    }
}
