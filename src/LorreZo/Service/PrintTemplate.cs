/*
 * Builds a printable document from a print template stored as JSON, fills it with order data and
 * drives printing. LoadSettings reads the template row and its page geometry, Open creates a
 * PrintDocument or adopts an existing element, and LoadDoc or LoadTemplate turns each template
 * node into sprite elements through LoadSprite, recording every table's row template as a
 * TableInfo. Fill, FillSinglePage, makePages and PrintPages then bind order fields and table rows
 * into those elements, using curPage and totalPage for page-number fields, while PageBlock nodes
 * go to a second document whose page fields are rebound per page. Static helpers unpack compressed
 * print data into PrintData objects, number orders per logistics id, and send a job either to an
 * external print service or through StartJob.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Service
{
    /// <summary>
    /// Holds one loaded template: the documents it owns and releases in Dispose, plus fill state
    /// kept in fields (curPage, totalPage and each TableInfo.curLine), so every fill depends on the
    /// calls made before it on the same instance.
    /// </summary>
    public class PrintTemplate : IDisposable
    {
        /// <summary>
        /// Id of the loaded template row, set by LoadSettings; GetDocSetting puts it into the key
        /// for per-printer offsets.
        /// </summary>
        public int templateId;
        /// <summary>
        /// Main document; it stays null when the template was opened on an existing element, and
        /// then Measure returns 1 and GetFgDoc returns null.
        /// </summary>
        public PrintDocument doc;
        public Element dom;
        /// <summary>
        /// Element that sprites and fills target; LoadDoc can point it at a nested div1 instead of
        /// the real body.
        /// </summary>
        public Element body;
        /// <summary>
        /// Page margin in tenths of a millimetre, from the template's margin keys.
        /// </summary>
        private RECT docMargin;
        /// <summary>
        /// Page padding in tenths of a millimetre; it is added to the margin for the main document
        /// and becomes body CSS margins in the PageBlock document.
        /// </summary>
        private RECT docPadding;
        /// <summary>
        /// Page width in tenths of a millimetre, passed to the Printer in Open and returned by
        /// PrinterSetting.
        /// </summary>
        public short docWidth;
        public short docHeight;
        public bool landscape;
        public bool clip;
        /// <summary>
        /// Tables of the main body, in load order; BindField reads tables[0] for the
        /// subtotal_amount field.
        /// </summary>
        private List<TableInfo> tables;
        /// <summary>
        /// CSS url() value for the background image, or null when the template names none.
        /// </summary>
        private string bgImg;
        /// <summary>
        /// When set, every table gets a fixed number of pre-built rows and data pages are filled
        /// and measured one at a time.
        /// </summary>
        public bool isSinglePage;
        private int curPage = 0;    // 从1开始算
        private int totalPage = 0;  // 从1开始算
        /// <summary>
        /// Second document for PageBlock nodes, created lazily by GetFgDoc and printed over each
        /// main page.
        /// </summary>
        private PrintDocument fgDoc;
        /// <summary>
        /// Tables found inside PageBlock nodes that went to fgDoc.
        /// </summary>
        private List<TableInfo> fgTables;

        // seg 资源管理

        public PrintTemplate()
        {
        }

        /// <summary>
        /// Calls Dispose(true) and then skips finalization for this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes body, dom, fgDoc and doc in that order and nulls each one, so a second call
        /// finds nothing left to release.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (body != null)
            {
                body.Dispose();
                body = null;
            }

            if (dom != null)
            {
                dom.Dispose();
                dom = null;
            }

            if (fgDoc != null)
            {
                fgDoc.Dispose();
                fgDoc = null;
            }

            if (doc != null)
            {
                doc.Dispose();
                doc = null;
            }

            // A full garbage collection runs on every Dispose.
            GC.Collect(); // 强制回收资源
        }

        // 切割子div到mainArea顶级body里面
        private void ToFloat(Element e, Element xbody, bool displayable = false)
        {
            // The element is tagged float and appended to xbody, which moves it out of its sprite
            // parent into the top-level body.
            e.SetAttr("float", string.Empty);

            // 先添加到body（必须保证元素处于文档树形结构中）
            xbody.Append(e);

            // 图片特殊处理，不用包裹层
            if (e.Attr("field") == "Image")
                return;

            // 表格特殊处理, 不用包裹层
            if (e.AttrExists("table"))
                return;

            //修改方法，添加一个襄裹层，以免修改会导致错位
            e.Insert(new Element("div").SetAttr("size_box", string.Empty), 0);
        }

        // 辅助： 加载属性
        private bool LoadStyle(Element e, IDictionary<string, object> o, string name, Func<object, string> cb = null)
        {
            // The value gets "mm" appended unless a callback is given, and a callback returning
            // null skips the style. Underscores become hyphens, so margin_top becomes margin-top.
            // Returning false lets LoadMargin fall back to the per-side keys.
            if (!o.ContainsKey(name))
                return false;

            string val = cb != null ? cb(o[name]) : o[name] + "mm";
            if (val == null)
                return false;

            e.SetStyleAttr(name.Replace("_", "-"), val);
            return true;
        }

        /// <summary>
        /// Like LoadStyle, but it passes the value on without adding a unit, so callers supply
        /// values that already carry one or need none.
        /// </summary>
        private bool LoadStyleRaw(Element e, IDictionary<string, object> o, string name, Func<object, string> cb = null)
        {
            if (!o.ContainsKey(name))
                return false;

            object val = cb != null ? cb(o[name]) : o[name];
            if (val == null)
                return false;

            e.SetStyleAttr(name.Replace("_", "-"), val);
            return true;
        }

        /// <summary>
        /// font_family is wrapped in quotes, and the text_decoration and font_style flags become
        /// underline or italic, else none; text_align is always set, as an element attribute rather
        /// than a style, and defaults to left.
        /// </summary>
        private void LoadFont(Element e, IDictionary<string, object> o)
        {
            LoadStyleRaw(e, o, "font_family", (object val) => { return "\"" + val + "\""; });
            LoadStyleRaw(e, o, "font_size");
            LoadStyleRaw(e, o, "font_weight");
            LoadStyleRaw(e, o, "color");
            LoadStyleRaw(e, o, "text_decoration", (object val) => { return val.ToBool() ? "underline" : "none"; });
            LoadStyleRaw(e, o, "font_style", (object val) => { return val.ToBool() ? "italic" : "none"; });
            e.SetAttr("text_align", o.GetValue("text_align", "left"));
            LoadStyleRaw(e, o, "vertical_align");
        }

        /// <summary>
        /// A bstyle of none is not copied, so the element keeps no bstyle attribute in that case.
        /// </summary>
        private void LoadBorder(Element e, IDictionary<string, object> o)
        {
            if (o.ContainsKey("bstyle") && (string)o["bstyle"] != "none")
                e.SetAttr("bstyle", o["bstyle"]);
            LoadStyleRaw(e, o, "border_width");
        }

        /// <summary>
        /// The margin shorthand wins: when it is present, the four per-side keys are ignored.
        /// </summary>
        private void LoadMargin(Element e, IDictionary<string, object> o)
        {
            if (LoadStyle(e, o, "margin"))
                return;
            LoadStyle(e, o, "margin_top");
            LoadStyle(e, o, "margin_left");
            LoadStyle(e, o, "margin_right");
            LoadStyle(e, o, "margin_bottom");
        }

        /// <summary>
        /// For a table sprite (tab set), the padding goes onto every td under the element instead
        /// of onto the element itself; the value is always taken in millimetres.
        /// </summary>
        private bool LoadOnePadding(Element e, IDictionary<string, object> o, string name)
        {
            if (!o.ContainsKey(name))
                return false;

            if (o.GetValue("tab", false).ToBool())
            {
                string val = o[name] + "mm";
                name = name.Replace("_", "-");
                e.ForEach((Element el) =>
                    {
                        el.SetStyleAttr(name, val);
                    }, "td");
            }
            else
            {
                e.SetStyleAttr(name.Replace("_", "-"), o[name] + "mm");
            }

            return true;
        }

        /// <summary>
        /// As with margins, the padding shorthand suppresses the per-side keys.
        /// </summary>
        private void LoadPadding(Element e, IDictionary<string, object> o)
        {
            if (LoadOnePadding(e, o, "padding"))
                return;
            LoadOnePadding(e, o, "padding_left");
            LoadOnePadding(e, o, "padding_top");
            LoadOnePadding(e, o, "padding_right");
            LoadOnePadding(e, o, "padding_bottom");
        }

        // 二维码、条码特殊设置：
        private void LoadShowMode(Element e, IDictionary<string, object> o)
        {
            // show_mode must hold a boxed int here because of the direct cast; 0 or a missing key
            // leaves the element as plain text.
            if (!o.ContainsKey("show_mode"))
                return;

            int mode = (int)o["show_mode"];
            if (mode == 0)
                return;

            // The picture element is what BindField and BarcodeUrl later fill; for an nv sprite it
            // goes into the last child, the same child BindField writes the value into.
            Element picture = new Element("picture");

            if (e.AttrExists("nv"))
            {
                int count = e.ChildrenCount;
                e.Child(count - 1).Append(picture);
            }
            else
                e.Append(picture);

            // Mode -1 marks the element as an image; any other non-zero mode is stored as the
            // barcode encoding, which BarcodeUrl reads back through AttrInt.
            if (mode == -1)
            {
                e.SetAttr("image", string.Empty);
                return;
            }

            // Each bc_ key is copied to a hyphenated attribute of the same name so that BarcodeUrl
            // can read it back when the value is bound.
            e.SetAttr("barcode", mode);

            if (o.ContainsKey("bc_notext"))
                e.SetAttr("bc-notext", o["bc_notext"]);

            if (o.ContainsKey("bc_height"))
                e.SetAttr("bc-height", o["bc_height"]);

            if (o.ContainsKey("bc_scale"))
                e.SetAttr("bc-scale", o["bc_scale"]);

            if (o.ContainsKey("bc_small"))
                e.SetAttr("bc-small", o["bc_small"]);

            if (o.ContainsKey("bc_rotate"))
                e.SetAttr("bc-rotate", o["bc_rotate"]);

            if (o.ContainsKey("d2"))
                e.SetAttr("d2", string.Empty);

            if (o.ContainsKey("bc_prefix"))
                e.SetAttr("bc-prefix", o["bc_prefix"]);
        }

        /// <summary>
        /// The keywords max-intrinsic and min-intrinsic pass through unchanged; anything else is
        /// taken as millimetres, so a width of 30 becomes 30mm.
        /// </summary>
        private void LoadSize(Element e, IDictionary<string, object> o)
        {
            if (o.ContainsKey("width"))
            {
                var val = o["width"].ToString();
                if (val == "max-intrinsic" || val == "min-intrinsic")
                    e.SetStyleAttr("width", o["width"]);
                else
                    e.SetStyleAttr("width", val + "mm");
            }

            if (o.ContainsKey("height"))
            {
                var val = o["height"].ToString();
                if (val == "max-intrinsic" || val == "min-intrinsic")
                    e.SetStyleAttr("height", val);
                else
                    e.SetStyleAttr("height", val + "mm");
            }
        }

        /// <summary>
        /// Builds one template node into a sprite div under e and returns it. Tables register a
        /// TableInfo in tabs, floating nodes move into xbody, and container nodes recurse; with
        /// displayable set, every element is created as a StyleDisplayableElement.
        /// </summary>
        private Element LoadSprite(Element e, IDictionary<string, object> o, Element xbody, List<TableInfo> tabs, string tempname = null, bool displayable = false)
        {
            Func<string, Element> GetElement = (ss) => { return displayable ? new StyleDisplayableElement(ss) : new Element(ss); };
            Func<string, object, Element> GetElement2 = (ss, val) => { return displayable ? new StyleDisplayableElement(ss, val) : new Element(ss, val); };

            string field = (string)o["field"];

            // 添加一个element： 这个element为： <div class='sprite'></div>
            Element sp = GetElement("div").SetAttr("class", "sprite")
                .SetAttr("field", field)
                .SetAttr("desc", o["desc"])
                .SetAttr("dtype", o["dtype"])
                .SetAttr("t", o["t"]);
            e.Append(sp);

            // 边框
            LoadBorder(sp, o);

            // Text sprites with nv set come in two shapes: with static text, a text div followed
            // by a value child and the nv attribute; without it, a single text child and the mb
            // attribute. BindField writes into the last child in both cases.
            if (o.GetValue("nv", false).ToBool())   // 富文本， 富文本有好几个子元素
            {
                bool bcFlag = o.GetValue("show_mode", 0).ToBool();  // 是否为二维码，条码
                Element ebc = null;

                string txt = (string)o["text"];
                if (!string.IsNullOrEmpty(txt))
                {
                    if (bcFlag)
                    {
                        // 静态的  
                        sp.Append(GetElement2("div", txt))
                            .Append(GetElement("div"))// 留给二维码、条码用
                            .SetAttr("nv", string.Empty);
                    }
                    else
                    {
                        // 静态的  
                        ebc = new Element("text");
                        sp.Append(GetElement2("div", txt))
                            .Append(ebc)
                            .SetAttr("nv", string.Empty);
                    }
                }
                else
                {
                    ebc = GetElement("text");
                    sp.Append(ebc)
                        .SetAttr("mb", string.Empty);
                }

                if (o.GetValue("trim", false).ToBool()) sp.SetAttr("trim", string.Empty);

                if (o.GetValue("autobreak", false).ToBool()) sp.SetAttr("autobreak", string.Empty);

                LoadFont(sp, o);
                LoadShowMode(sp, o);
            }
            else if (o.GetValue("tab", false).ToBool())    // 表格
            {
                // tabmode 0 builds an HTML table, 1 and 2 build div and p rows; a falsy tabmode
                // key keeps 0.
                int tabmode = 0;
                if (o.ContainsKey("tabmode") && o["tabmode"].ToBool())
                {
                    tabmode = o["tabmode"].ToInteger();
                }

                sp.SetAttr("tabmode", tabmode);

                // The data key moves from field to table or freetable, so the sprite's own field
                // binding no longer applies and AddOrder can find the table by that attribute.
                sp.RemoveAttr("field")
                    .SetAttr(tabmode.ToBool() ? "freetable" : "table", o["field"]);

                LoadFont(sp, o);

                // 表头
                bool header = o.GetValue("header", false).ToBool();
                if (header)
                {
                    sp.SetAttr("header", string.Empty);
                }

                // 网格线
                if (o.GetValue("grid", false).ToBool())
                    sp.SetAttr("grid", string.Empty);

                bool tableSumRow = o.GetValue("table_sum_row", false).ToBool();
                if (o.GetValue("table_sum_row", false).ToBool())
                {
                    sp.SetAttr("table_sum_row", string.Empty);
                }

                // page_line is the number of rows per page. Single-page templates need a positive
                // count, so 0 or below becomes 10; multi-page templates map 0 to -1, which Fill
                // never reaches, so every row is printed.
                int page_line = o.GetValue("page_line", 0).ToInteger();
                if (isSinglePage)
                {
                    if (page_line <= 0)
                        page_line = 10;
                }
                else
                {
                    if (page_line == 0)
                        page_line = -1;
                }

                // table_stub is the container that Fill clears and refills with copies of table_tr
                // on each fill.
                Element table_stub = GetElement(tabmode.ToBool() ? "div" : "table");  // 一段样式，用于流动时复制模板

                Element table_header = null;
                if (header && tabmode != 2)   // 列表模式不需要表头
                {
                    table_header = GetElement(tabmode.ToBool() ? "p" : "tr").SetAttr("class", "header");
                    table_stub.Append(table_header);
                    // fixedrows=1 tells FillSinglePage to leave the header as child 0 and bind
                    // data from child 1.
                    table_stub.SetAttr("fixedrows", 1);
                }

                sp.Append(table_stub);

                // table_tr is the row template; it is parked under #template, or under the root
                // when that node is missing, so it stays inside the document tree while it is only
                // cloned and never printed itself.
                Element table_tr = GetElement(tabmode.ToBool() ? "p" : "tr");
                if (dom.Q("#template") != null)
                {
                    dom.Q("#template").Append(table_tr);
                }
                else
                {
                    dom.Append(table_tr);
                }

                string line_height = null;
                if (o.ContainsKey("line_height"))
                    line_height = o["line_height"] + "mm";

                // Free and list modes also record the field and item separators, defaulting to /
                // between fields and a newline between rows, plus a trp paragraph holding a
                // context span that PrintTableInlist clones.
                if (tabmode > 0)
                {
                    string fieldcon = "/";
                    string itemcon = "\n";
                    Element trp = GetElement("div");
                    if (o.ContainsKey("fieldcon") && o["fieldcon"] != null && !string.IsNullOrEmpty(o["fieldcon"].ToString()))
                    {
                        fieldcon = o["fieldcon"].ToString();
                    }

                    if (o.ContainsKey("itemcon") && o["itemcon"] != null && !string.IsNullOrEmpty(o["itemcon"].ToString()))
                    {
                        itemcon = o["itemcon"].ToString();
                    }

                    tabs.Add(new TableInfo()
                    {
                        field = (string)o["field"],
                        table = table_stub,
                        tr = table_tr,
                        trp = trp,
                        line = page_line,
                        curLine = 0,
                        template = tempname,
                        tabMode = tabmode,
                        fieldcon = fieldcon,
                        itemcon = itemcon
                    });
                    var iSp = GetElement("span").SetAttr("field", "context");
                    trp.Append(iSp);
                }
                else
                {
                    tabs.Add(new TableInfo()
                    {
                        field = (string)o["field"],
                        table = table_stub,
                        tr = table_tr,
                        line = page_line,
                        curLine = 0,
                        template = tempname,
                        tableSumRow = tableSumRow
                    });
                }

                bool firstCell = true;
                // Each visible column adds a header cell, when there is a header, and a bound cell
                // to the row template; hidden columns are left out of both.
                foreach (IDictionary<string, object> col in (List<object>)o["cols"])
                {
                    if (col.GetValue("hide", false).ToBool())
                        continue;

                    if (table_header != null)
                    {
                        // The header cell carries col and desc so that later code can find a
                        // column by its data field, as SkuTabConvertToSpuGroupSkuColumnsTab does
                        // with col=spec_name.
                        var ehdr = GetElement2(tabmode.ToBool() ? "span" : "td", col["title"]).SetAttr("col", col["field"])
                                    .SetAttr("desc", col["desc"]) //设置字段备注，用来给流动打印的合并单元格符合并去除对应的备注字段的对应值 
                                    ;

                        table_header.Append(ehdr);
                        if (col.ContainsKey("hfont"))
                            LoadFont(ehdr, (IDictionary<string, object>)col["hfont"]);
                        if (tabmode.ToBool())
                            LoadSize(ehdr, col);
                    }

                    var ecel = GetElement(tabmode.ToBool() ? "span" : "td").SetAttr("field", col["field"])
                                .SetAttr("dtype", col["dtype"])
                                .SetAttr("t", col["t"])
                                .SetAttr("cell", string.Empty);
                    if(col.GetValue("autobreak", false).ToBool()){
                        ecel.SetAttr("autobreak", string.Empty);
                    }

                    // In free modes a column marked newline starts a new line with a br, and the
                    // cell after it is marked first again.
                    if (tabmode.ToBool() && col.GetValue("newline", false).ToBool())  //只有属性栏设置换行符才换行
                    {
                        table_tr.Append(GetElement2("br", "\r"));
                        firstCell = true;
                    }
                    var prefix = (string)col.GetValue("prefix", string.Empty);
                    if (!string.IsNullOrEmpty(prefix))
                    {
                        ecel.SetAttr("prefix", prefix);
                    }

                    // Only the first cell of each line carries the first attribute; firstCell is
                    // reset after a newline.
                    if (firstCell)
                    {
                        ecel.SetAttr("first", string.Empty);
                        firstCell = false;
                    }

                    table_tr.Append(ecel);

                    if (col.ContainsKey("vfont"))
                        LoadFont(ecel, (IDictionary<string, object>)col["vfont"]);

                    LoadSize(ecel, col);

                    // A table-wide line_height replaces any height the column set through
                    // LoadSize.
                    if (!string.IsNullOrEmpty(line_height))
                        ecel.SetStyleAttr("height", line_height);

                    LoadShowMode(ecel, col);
                }

                // single_page
                if (isSinglePage)
                {
                    // Single-page mode builds all page_line rows up front, so FillSinglePage binds
                    // into existing slots and blank rows keep their space; for example, page_line
                    // 10 gives the stub 10 data rows after its header.
                    for (int i = 0; i < page_line; i++)
                    {
                        table_stub.Append(table_tr.Clone());
                    }
                }
            }

            // 特殊处理下其他元素
            if (field == "Rectangle")
            {
                // Rectangles take radius as a raw CSS border-radius value plus their size, and
                // skip font and padding.
                if (o.ContainsKey("radius"))
                {
                    sp.SetStyleAttr("border-radius", o["radius"]);
                }
                LoadSize(sp, o);
            }
            else if (field == "StaticText")
            {
                LoadFont(sp, o);
                LoadShowMode(sp, o);
                LoadSize(sp, o);

                // A static value is rendered at load time: as an image through ImageService, as a
                // barcode URL, or as text; without one, an empty text child is added.
                string val = (string)o["value"];
                if (!string.IsNullOrEmpty(val))
                {
                    if (sp.AttrExists("image"))
                    {
                        ImageService.SetElement(sp.Q("picture"), val, false);
                    }
                    else if (sp.AttrExists("barcode"))
                    {
                        string bcImageUrl = BarcodeUrl(sp, val);
                        sp.Q("picture").SetAttr("src", bcImageUrl);
                    }else if (!WebSocketSharp.Ext.IsNullOrEmpty(val)) {
                        sp.SetText(val);
                    }
                }
                else
                {
                    sp.Append(GetElement("text"));
                }
            }
            else if (field == "Horizontal")
            {
                // Lines take only their length: width for Horizontal, height for Vertical.
                if (o.ContainsKey("width"))
                {
                    sp.SetStyleAttr("width", o["width"] + "mm");
                }
            }
            else if (field == "Vertical")
            {
                if (o.ContainsKey("height"))
                {
                    sp.SetStyleAttr("height", o["height"] + "mm");
                }
            }
            else if (o.GetValue("tab", false).ToBool())
            {
                // Tables take only the width; their height comes from their rows.
                if (o.ContainsKey("width"))
                {
                    sp.SetStyleAttr("width", o["width"] + "mm");
                }
            }
            else
            {
                LoadSize(sp, o);
            }

            //亮度值
            if (o.ContainsKey("binarize"))
            {
                decimal binarize = o["binarize"].ToDecimal();
                if (binarize < 1M)
                {
                    if (binarize < 0.1M)
                        binarize = 0.1M;
                    sp.SetStyleAttr("binarize", "0.5");
                }
            }

            // Images load image_url straight into a picture child when the template is loaded, not
            // when data is bound.
            if (field == "Image")
            {
                Element img = GetElement("picture").SetAttr("src", o["image_url"]);
                sp.Append(img);
                LoadFont(sp, o);
            }

            // Rectangles and lines get neither padding nor margin, and margins are skipped when
            // the parent is absolutely positioned.
            if (field != "Rectangle" && field != "Vertical" && field != "Horizontal")
            {
                LoadPadding(sp, o);
                if (e.StyleAttr("position") != "absolute")
                {   //订单商品信息属于绝对定位，如果设置边距，那么单据编辑器里界面显示会错乱，因此对绝对定位的元素，忽略为边距设置
                    LoadMargin(sp, o);
                }
            }

            if (o.GetValue("must_abs", false).ToBool())
            {
                sp.SetAttr("abs", string.Empty);
            }

            // abs nodes are placed at left and top in millimetres and then moved into xbody by
            // ToFloat, so they are positioned against the page body instead of their container.
            if (o.GetValue("abs", false).ToBool())  // 绝对定位, 流动的
            {
                sp.SetStyleAttr("left", o["left"] + "mm");
                sp.SetStyleAttr("top", o["top"] + "mm");
                ToFloat(sp, xbody, displayable);    // 切割出去

                // 子元素修改其宽度:
                var child = sp.Q("div[size_box]");
                // The size_box child exists only for floated nodes that are neither Image nor
                // table; its width is ind_x, or 0mm when no ind_x is given, and its height is
                // ind_y when present.
                if (child != null)
                {
                    if (displayable)
                        child.SetAttr("show_style", 1);

                    if (o.ContainsKey("ind_x"))
                        child.SetStyleAttr("width", o["ind_x"] + "mm");
                    else if (child != null)
                    {
                        // 这里还是先设置下为0， 因为初始化时，如果宽度和高度会导致div无限撑开的问题: 
                        child.SetStyleAttr("width", "0mm");
                    }

                    if (o.ContainsKey("ind_y"))
                        child.SetStyleAttr("height", o["ind_y"] + "mm");
                }

                // Single-row and multi-row fields also keep their width on the sprite after being
                // floated.
                if (field == "SingleRow" || field == "MultipleRow")
                {
                    if (o.ContainsKey("width"))
                    {
                        sp.SetStyleAttr("width", o["width"] + "mm");
                    }
                }
            }

            // A container loads its nodes as child sprites of itself, but floats them into body
            // and records their tables in this.tables, not in the xbody and tabs passed to this
            // call.
            if (o.GetValue("cont", false).ToBool()) // 容器
            {
                sp.SetAttr("cont", string.Empty);
                foreach (var math in (List<object>)o["nodes"])
                {
                    LoadSprite(sp, (IDictionary<string, object>)math, body, this.tables, tempname, displayable);
                }
            }

            return sp;
        }

        /// <summary>
        /// Converts millimetres to tenths of a millimetre, rounding midpoints to even: 2.25 gives
        /// 22 and 2.35 gives 24.
        /// </summary>
        private int himetric(decimal val)
        {
            return (int)Math.Round(val * 10);
        }

        /// <summary>
        /// Builds the barcode: pseudo-URL from the attributes that LoadShowMode stored. For
        /// example, encoding 20 with notext 0, smalltext 0, rotate 0, height 15 and prefix P gives
        /// barcode:encoding=20;notext=0;smalltext=0;rotate=0;height=15;value=P123 for the value
        /// 123.
        /// </summary>
        private string BarcodeUrl(Element e, object val)
        {
            string value = val.ToString();

            int bc_encoding = e.AttrInt("barcode");//条码类型,编号
            // For encodings 20 and 60, a value that Utils.IsChinese flags is replaced with an
            // empty string before encoding.
            if (bc_encoding == 20
                || bc_encoding == 60)
            {
                if (Utils.IsChinese(value))
                {
                    value = string.Empty;
                }
            }

            int bc_notext = e.AttrInt("bc-notext");//是否隐藏原始字符串
            int bc_height = e.AttrInt("bc-height");//条码码值高度
            var bc_scale = e.Attr("bc-scale");//缩放比例
            int bc_small = e.AttrInt("bc-small");//是否展示小字体
            int bc_rotate = e.AttrInt("bc-rotate");//旋转角度
            var bc_prefix = e.Attr("bc-prefix");//前缀

            var prefix = "barcode:encoding=" + bc_encoding
                + ";notext=" + bc_notext
                + ";smalltext=" + bc_small
                + ";rotate=" + bc_rotate;

            // height is added only when non-zero, and scale only when it parses above 0.
            if (bc_height != 0)
            {
                prefix = prefix + ";height=" + bc_height;
            }
            if (!string.IsNullOrEmpty(bc_scale))
            {
                decimal scale = bc_scale.ToDecimal();
                if (scale > 0)
                {
                    prefix = prefix + ";scale=" + scale.ToString(-1, true);
                }
            }
            return prefix + ";value=" + bc_prefix + value;
        }

        /// <summary>
        /// Joins the values of every [field] element under e with connector and leaves out empty
        /// values, so fields holding empty, X and Y joined with / give X/Y.
        /// </summary>
        public string GetBindVal(Element e, IDictionary<string, object> o, string connector)
        {
            string val = string.Empty;
            e.ForEach((Element el) =>
            {
                if (string.IsNullOrEmpty(val))
                {
                    val = GetBindFieldVal(el, o);
                }
                else
                {
                    string fieldVal = GetBindFieldVal(el, o);
                    if (!string.IsNullOrEmpty(fieldVal))
                    {
                        val = val + connector + fieldVal;
                    }
                }

            }, "[field]");
            return val;
        }

        // 绑定 xobj数据对象到元素e元素上
        private void Bind(Element e, dynamic o, IDictionary<string, IList<IDictionary<string, object>>> rows = null)
        {
            // Every descendant carrying a field attribute is bound on its own; rows is passed on
            // only for subtotal_amount.
            e.ForEach((Element element) =>
            {
                BindField(element, o, rows);
            }, "[field]");
        }

        /// <summary>
        /// Text-only counterpart of BindField: image and barcode cells yield an empty string, and
        /// the special print and page fields are not resolved.
        /// </summary>
        public string GetBindFieldVal(Element e, IDictionary<string, object> o)
        {
            if (e.AttrExists("image") || e.AttrExists("barcode"))
            {
                return string.Empty;
            }

            string name = e.Attr("field");
            string val = string.Empty;
            if (o.ContainsKey(name))
            {
                object orgVal = o[name];
                if (orgVal != null)
                {
                    val = orgVal.ToString();
                }
            }

            val = TryTransformField(e, val);
            if (e.AttrExists("prefix"))
            {
                val = e.Attr("prefix") + val;
            }
            return val;
        }

        /// <summary>
        /// Resolves the field's value from o first, then from the built-in names (print time,
        /// operator, page numbers, subtotal), then applies the t transform and the prefix, and
        /// writes the result into the element according to its nv, cell or mb shape.
        /// </summary>
        private void BindField(Element e, IDictionary<string, object> o, IDictionary<string, IList<IDictionary<string, object>>> rows = null)
        {
            string name = e.Attr("field");
            string val = string.Empty;
            if (o.ContainsKey(name))
            {
                object orgVal = o[name];
                if (orgVal != null)
                {
                    val = orgVal.ToString();
                }
            }
            else if (name == "PrintTime")
            {
                // Session.Now is used for the time, formatted with a 24-hour clock.
                val = Session.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            else if (name == "PrintOperator")
            {
                val = Session.Username();
            }
            else if (name == "PrintOperatorNo")
            {
                val = Session.GetEmployeeNo();
            }
            else if (name == "PrintOperatorFullname")
            {
                val = Session.GetEmployeeName();
            }
            else if (name == "PageIndex")
            {
                // PageIndex, PageCount and PagePosition read curPage and totalPage as they stand
                // at bind time, so callers set those fields before binding; PagePosition gives,
                // for example, 2/5.
                val = curPage.ToString();
            }
            else if (name == "PageCount")
            {
                val = totalPage.ToString();
            }
            else if (name == "PagePosition")
            {
                val = curPage + "/" + totalPage;
            }
            else if (name == "subtotal_amount")
            {
                if (rows == null || !rows.ContainsKey("details") || rows["details"].Count == 0)
                {
                    // With no details rows the subtotal is 0.
                    val = val + 0.ToString();
                }
                else
                {
                    int line = tables[0].line;
                    if (line <= 0)
                    {
                        line = rows["details"].Count;
                    }
                    int minLine = tables[0].curLine;
                    int maxLine = minLine + line < rows["details"].Count ? minLine + line : rows["details"].Count;
                    decimal subtotal_amount = 0;
                    for (int i = minLine; i < maxLine; i++)
                    {
                        // Orders with src_order_type 10 sum amount; every other type sums
                        // share_amount.
                        int src_order_type = o.GetValue("src_order_type", 0).ToInteger();
                        if (src_order_type.ToInteger() == 10)
                        {
                            //换货商品的金额按数量正负计算
                            subtotal_amount = subtotal_amount + rows["details"][i].GetValue("amount", 0M).ToDecimal(0);
                        }
                        else
                        {
                            subtotal_amount = subtotal_amount + rows["details"][i].GetValue("share_amount", 0M).ToDecimal(0);
                        }
                    }

                    val = val + subtotal_amount;
                }
            }

            val = TryTransformField(e, val);
            if (e.AttrExists("prefix"))
            {
                val = e.Attr("prefix") + val;
            }

            // nv sprites put the value into their last child, either its picture or its text; the
            // image source is cleared first so that an unchanged path is still reloaded.
            if (e.AttrExists("nv"))
            {
                int count = e.ChildrenCount;
                Element child = e.Child(count - 1);
                if (e.AttrExists("image"))
                {
                    child.Q("picture").SetAttr("src", string.Empty);
                    ImageService.SetElement(child.Q("picture"), val, false);
                }
                else if (e.AttrExists("barcode"))
                {
                    string bcImageUrl = BarcodeUrl(e, val);
                    child.Q("picture").SetAttr("src", bcImageUrl);
                }
                else
                {
                    child.SetText(val);
                }
            }
            else if (e.AttrExists("cell"))
            {
                if (e.AttrExists("image"))
                {
                    e.Q("picture").SetAttr("src", string.Empty);
                    ImageService.SetElement(e.Q("picture"), val, false);
                }
                else if (e.AttrExists("barcode"))
                {
                    string bcImageUrl = BarcodeUrl(e, val);
                    e.Q("picture").SetAttr("src", bcImageUrl);
                }
                else
                {
                    e.SetText(val);
                }
            }
            else if (e.AttrExists("mb"))
            {
                if (e.AttrExists("image"))
                {
                    e.Q("picture").SetAttr("src", string.Empty);
                    ImageService.SetElement(e.Q("picture"), val, false);
                }
                else if (e.AttrExists("barcode"))
                {
                    string bcImageUrl = BarcodeUrl(e, val);
                    e.Q("picture").SetAttr("src", bcImageUrl);
                }
                else
                {
                    int count = e.ChildrenCount;
                    Element child = e.Child(count - 1);
                    child.SetText(val);
                }
            }
        }

        /// <summary>
        /// Applies the value transform named by the t attribute through Session.Transform;
        /// goods_count values also have trailing zeros trimmed.
        /// </summary>
        private string TryTransformField(Element e, string val)
        {
            string type = e.Attr("t");
            if (string.IsNullOrEmpty(type))
            {
                return val;
            }

            val = Session.Transform(type, val);
            if ("goods_count".Equals(type))
            {
                val = Utils.TrimZero(val);
            }
            return val;
        }

        // 清除绑定
        private void ClearBind(Element e)
        {
            e.ForEach((Element element) =>
            {
                if (element.AttrExists("nv"))
                {
                    int count = element.ChildrenCount;
                    Element child = element.Child(count - 1);
                    if (element.AttrExists("image") || element.AttrExists("barcode"))
                    {
                        child.Q("picture").SetAttr("src", string.Empty);
                    }
                    else
                        child.SetText(string.Empty);
                }
                else if (element.AttrExists("cell"))
                {
                    if (element.AttrExists("image") || element.AttrExists("barcode"))
                    {
                        element.Q("picture").SetAttr("src", string.Empty);
                    }
                    else
                        element.SetText(string.Empty);
                }
                else if (element.AttrExists("mb"))
                {
                    if (element.AttrExists("image") || element.AttrExists("barcode"))
                    {
                        element.Q("picture").SetAttr("src", string.Empty);
                    }
                    else
                    {
                        int count = element.ChildrenCount;
                        Element child = element.Child(count - 1);
                        child.SetText(string.Empty);
                    }
                }
            }, "[field]");
        }

        // 加载模板
        public static PrintTemplate Load(int id, string dev, bool showBgImg = false, bool showStyle = false)
        {
            var pt = new PrintTemplate();
            var o = pt.LoadSettings(id);
            pt.Open(dev, showStyle);
            pt.LoadDoc(o, showBgImg, showStyle: showStyle);
            return pt;
        }

        /// <summary>
        /// Loads the template into an existing element instead of a new PrintDocument, so doc stays
        /// null and PageBlock nodes load into the body.
        /// </summary>
        public static PrintTemplate Load(int id, Element el, bool showBgImg = false)
        {
            var pt = new PrintTemplate();
            var o = pt.LoadSettings(id);

            pt.Open(el);
            pt.LoadDoc(o, showBgImg);
            return pt;
        }

        /// <summary>
        /// Same as the element overload, but LoadDoc gets addDivIndex 1, which nests the content
        /// inside mainArea and div1.
        /// </summary>
        public static PrintTemplate LoadPurchase(int id, Element el)
        {
            var pt = new PrintTemplate();
            var o = pt.LoadSettings(id);

            pt.Open(el);
            pt.LoadDoc(o, false, 1);
            return pt;
        }

        public static PrintTemplate LoadPurchaseMulti(int id, Element el, int addDivIndex)
        {
            var pt = new PrintTemplate();
            var o = pt.LoadSettings(id);

            pt.Open(el);
            pt.LoadDoc(o, false, addDivIndex);
            return pt;
        }

        // 用于立即创建一个模板（批量打印列子）
        public static PrintTemplate NewDoc(string name, int id, string dev)
        {
            var pt = new PrintTemplate();
            var o = pt.LoadSettings(id);

            pt.Open(dev);
            pt.LoadTemplate(name, o);
            return pt;
        }

        // 打开模板
        private void Open(string dev, bool showStyle = false)
        {

            // docWidth, docHeight and landscape must already be set by LoadSettings.
            Printer printer = new Printer(dev, docWidth, docHeight, landscape);

            DocumentSetting docSetting = this.GetDocSetting(dev, true);

            doc = new PrintDocument(printer, docSetting);
            // The page skeleton comes from /common/print.html; the code later relies on its body
            // and, when present, its #template and #cache elements.
            doc.Load("/common/print.html");

            dom = doc.DOM();
            body = dom.Q("body");

            if (showStyle)
            {
                dom.SetAttr("show_style", "1");
                body.SetAttr("show_style", "1");
            }
        }

        /// <summary>
        /// Adopts an element as the document; when it has no body descendant, the element itself
        /// serves as body.
        /// </summary>
        private void Open(Element el)
        {
            doc = null;
            dom = el;
            body = dom.Q("body");

            if (body == null) body = el;
        }

        // 加载设置， 返回对象
        private IDictionary<string, object> LoadSettings(int id)
        {
            // Throws an AlertException when the template row is missing or disabled, before any
            // state is changed.
            var row = DB.Row("setting.PrintTemplate.get", id);
            if (row == null)
                throw new AlertException("模板不存在");

            if (row["is_disabled"].ToBool())
                throw new AlertException("原打印模板已停用，请重新设置打印模板");

            // Table lists are reset here, so every load starts with empty main and PageBlock table
            // lists.
            this.tables = new List<TableInfo>();
            fgTables = new List<TableInfo>();

            var o = (IDictionary<string, object>)JSON.Decode((string)row["json"]);

            // Page width and height are stored in tenths of a millimetre, so 210 becomes 2100.
            this.docWidth = (short)this.himetric(o.GetValue("width", 0M).ToDecimal());
            this.docHeight = (short)this.himetric(o.GetValue("height", 0M).ToDecimal());
            this.landscape = o.GetValue("orient", false).ToBool();
            this.isSinglePage = o.GetValue("single_page", false).ToBool();

            // 有整体的：
            if (o.ContainsKey("margin"))
            {
                // A margin shorthand sets all four sides; otherwise each side is set only when its
                // key is present.
                var m = himetric(o["margin"].ToDecimal());
                this.docMargin.Left = this.docMargin.Top = this.docMargin.Right = this.docMargin.Bottom = m;
            }
            else
            {
                if (o.ContainsKey("margin_left"))
                    this.docMargin.Left = himetric(o["margin_left"].ToDecimal());

                if (o.ContainsKey("margin_top"))
                    this.docMargin.Top = himetric(o["margin_top"].ToDecimal());

                if (o.ContainsKey("margin_right"))
                    this.docMargin.Right = himetric(o["margin_right"].ToDecimal());

                if (o.ContainsKey("margin_bottom"))
                    this.docMargin.Bottom = himetric(o["margin_bottom"].ToDecimal());
            }

            // 有整体的：
            if (o.ContainsKey("padding"))
            {
                var m = himetric(o["padding"].ToDecimal());
                this.docPadding.Left = this.docPadding.Top = this.docPadding.Right = this.docPadding.Bottom = m;
            }
            else
            {
                if (o.ContainsKey("padding_left"))
                    this.docPadding.Left = himetric(o["padding_left"].ToDecimal());

                if (o.ContainsKey("padding_top"))
                    this.docPadding.Top = himetric(o["padding_top"].ToDecimal());

                if (o.ContainsKey("padding_right"))
                    this.docPadding.Right = himetric(o["padding_right"].ToDecimal());

                if (o.ContainsKey("padding_bottom"))
                    this.docPadding.Bottom = himetric(o["padding_bottom"].ToDecimal());
            }

            this.clip = o.GetValue("clip", false).ToBool();
            this.templateId = id;
            return o;
        }

        // 加载文档内容
        private void LoadDoc(IDictionary<string, object> templateDoc, bool showBgImg, int addDivIndex = 0, bool showStyle = false)
        {
            // The body is cleared first, so loading into an element that already has content
            // replaces it.
            body.Clear();

            // 采购入库单打印使用
            if (addDivIndex == 1) {  // 1 表示添加table中div标签 ，2铺货单中table下嵌套Div标签 ,3 采购退货单和销售发货单打印 
                // For addDivIndex 1 the body field itself is moved down to a new div1 inside
                // mainArea, so every later sprite and fill targets div1.
                body.Insert(new Element("div").SetAttr("id", "mainArea"), 0);
                body = body.Q("[id=mainArea]");
                body.Insert(new Element("div").SetAttr("id", "div1"), 0);
                body = body.Q("[id=div1]");         // 为了解决单行的多个table中查询注本区域中的数据
            }

            if (dom.Q("#template") != null)
                dom.Q("#template").Clear();

            // The single attribute is empty for single-page templates and null otherwise.
            body.SetAttr("single", this.isSinglePage ? string.Empty : null);

            LoadFont(body, templateDoc);

            // The background path is built under the application's images\express folder; it is
            // stored even when showBgImg is off, so BackgroundImage can still return it.
            if (templateDoc.ContainsKey("image") && !string.IsNullOrEmpty((string)templateDoc["image"]))
            {
                this.bgImg = "url(file://" + Session.GetAppDir() + "images\\express\\" + templateDoc["image"] + ")";
            }
            else
            {
                this.bgImg = null;
            }

            if (showBgImg && this.bgImg != null)
            {
                body.SetStyleAttr("background-image", bgImg);
            }

            foreach (var e in (List<object>)templateDoc["nodes"])
            {
                // PageBlock nodes go to the separate PageBlock document and its table list when a
                // main document exists; otherwise they load into the body like any other node.
                if ((string)((IDictionary<string, object>)e)["field"] == "PageBlock")
                {
                    Element _bodyfg = GetFgDoc();
                    if (_bodyfg != null)
                        LoadSprite(_bodyfg, (IDictionary<string, object>)e, _bodyfg, this.fgTables, displayable: showStyle);
                    else
                        LoadSprite(body, (IDictionary<string, object>)e, body, this.tables, displayable: showStyle);
                }
                else
                {
                    // When any other node fails to load, the exception is swallowed and loading
                    // stops there, so the nodes after it are not added.
                    try
                    {
                        LoadSprite(body, (IDictionary<string, object>)e, body, this.tables, displayable: showStyle);
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }
            }
        }

        // 加载模板到.sprite#template中
        private void LoadTemplate(string name, int templateId)
        {
            // Reads the template row by id and parses its JSON dynamically before passing it to
            // the dynamic overload.
            var row = DB.Row("setting.PrintTemplate.get", templateId);
            if (row == null)
                throw new AlertException("模板不存在");

            dynamic o = JSON.Parse((string)row["json"]);
            LoadTemplate(name, o);
        }

        /// <summary>
        /// Builds the named template as a sprite div under #cache and tags its tables with the
        /// name, so AddOrder can tell tables of different cached templates apart; PageBlock nodes
        /// are skipped.
        /// </summary>
        private void LoadTemplate(string name, dynamic templateDoc)
        {
            Element c = dom.Q("#cache"); // 缓存区

            Element e = new Element("div").SetAttr("class", "sprite").SetAttr("id", name);
            c.Append(e);

            LoadPadding(e, templateDoc);
            LoadFont(e, templateDoc);

            foreach (dynamic math in templateDoc["nodes"])
            {
                if (math["field"] != "PageBlock")
                {
                    LoadSprite(e, math, body, tables, name);
                }
            }
        }

        // 获取css为none的body
        private Element GetFgDoc()
        {
            if (fgDoc != null)
                return fgDoc.DOM().Q("body");

            if (this.doc == null)
                return null;

            var p = this.doc.Printer;
            DocumentSetting docSetting = this.GetDocSetting(p.Name(), false);
            fgDoc = new PrintDocument(p, docSetting);
            fgDoc.Load("/common/print.html");
            var fbody = fgDoc.DOM().Q("body");

            fbody.SetStyleAttr("margin-left", ((decimal)this.docPadding.Left / 10).ToString() + "mm"); // 非流动在 上右下左 的margin采取设置
            fbody.SetStyleAttr("margin-top", ((decimal)this.docPadding.Top / 10).ToString() + "mm");
            fbody.SetStyleAttr("margin-right", ((decimal)this.docPadding.Right / 10).ToString() + "mm");
            fbody.SetStyleAttr("margin-bottom", ((decimal)this.docPadding.Bottom / 10).ToString() + "mm");

            return fbody;
        }

        // 外部需要的东西
        public Printer Printer
        {
            get { return this.doc.Printer; }
        }

        /// <summary>
        /// True when a table named name in either list has a row template containing an element
        /// that matches selector.
        /// </summary>
        public bool TableRowTest(string name, string selector)
        {
            foreach (var tab in this.tables)
            {
                if (tab.field == name && tab.tr.Q(selector) != null)
                    return true;
            }

            foreach (var tab in this.fgTables)
            {
                if (tab.field == name && tab.tr.Q(selector) != null)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True when either the main or the PageBlock table list contains a table named name.
        /// </summary>
        public bool ContainTable(string name)
        {
            foreach (var tab in this.tables)
            {
                if (tab.field == name)
                    return true;
            }

            foreach (var tab in this.fgTables)
            {
                if (tab.field == name)
                    return true;
            }

            return false;
        }

        public object Tag { get; set; }

        /// <summary>
        /// Width and height are in tenths of a millimetre, as stored by LoadSettings.
        /// </summary>
        public TemplatePrinterSetting PrinterSetting()
        {
            return new TemplatePrinterSetting
            {
                Width = docWidth,
                Height = docHeight,
                Landscape = landscape,
            };
        }

        public string BackgroundImage
        {
            get { return this.bgImg; }
        }

        /// <summary>
        /// Per-printer offsets are read from local config under a key built from the template id
        /// and printer name; their left and top values are in millimetres, and an empty string
        /// counts as 0. With withPadding, margin and padding are summed, so a margin of 50 and a
        /// padding of 20 give 70.
        /// </summary>
        private DocumentSetting GetDocSetting(string printerName, bool withPadding)
        {
            int offsetLeft = 0;
            int offsetTop = 0;
            if (!string.IsNullOrEmpty(printerName))
            {
                string offsetJsonKey = "print_temp_offset_" + this.templateId + "_" + printerName;
                string offsetJson = LDB.Cfg.Get(offsetJsonKey, string.Empty);
                if (!string.IsNullOrEmpty(offsetJson))
                {
                    dynamic offset = JSON.Parse(offsetJson);
                    offsetLeft = (int)himetric(decimal.Parse(offset["left"] == string.Empty ? "0.00" : offset["left"]));
                    offsetTop = (int)himetric(decimal.Parse(offset["top"] == string.Empty ? "0.00" : offset["top"]));
                }
            }
            if (withPadding)
            {
                return new DocumentSetting
                {
                    marginLeft = this.docMargin.Left + this.docPadding.Left,
                    marginRight = this.docMargin.Right + this.docPadding.Right,
                    marginTop = this.docMargin.Top + this.docPadding.Top,
                    marginBottom = this.docMargin.Bottom + this.docPadding.Bottom,
                    offsetLeft = offsetLeft,
                    offsetTop = offsetTop,
                    clip = this.clip
                };
            }
            else
            {
                return new DocumentSetting
                {
                    marginLeft = this.docMargin.Left,
                    marginRight = this.docMargin.Right,
                    marginTop = this.docMargin.Top,
                    marginBottom = this.docMargin.Bottom,
                    offsetLeft = offsetLeft,
                    offsetTop = offsetTop,
                    clip = this.clip
                };
            }
        }

        // 必须先执行 Measure()， 在执行PageCount()才有用
        public int Measure()
        {
            if (this.doc != null)
            {
                this.doc.Measure();
                return this.doc.PageCount();
            }
            return 1;
        }

        public static List<string> EMPTY_STRING_LIST = new List<string>();

        /// <summary>
        /// The spec-column table is rebuilt without single-page rows before the ordinary fill.
        /// </summary>
        public void FillMainDoc(IDictionary<string, object> info, IDictionary<string, IList<IDictionary<string, object>>> rows)
        {
            FillGoodsTableSpuGroupSkuColumns(rows, false);
            Fill(body, tables, info, rows);
        }


        /// <summary>
        /// Per-table fill state: field is the data key in rows, table the container that is
        /// refilled, tr the row template, trp the list-mode paragraph template, line the rows per
        /// page (-1 for unlimited) and curLine the next row index for single-page fills.
        /// </summary>
        private class TableInfo
        {
            public string field;
            public Element table;
            public Element tr;
            public Element trp;
            public int line;
            public int curLine;
            public string template;
            public int tabMode = 0;
            public string fieldcon;
            public string itemcon;
            public bool tableSumRow = false;
        }

        /// <summary>
        /// List mode renders the whole table as one paragraph: each row's field values joined with
        /// fieldcon, and rows joined with itemcon. Rows A/1 and B/2 with the defaults give A/1, a
        /// newline, then B/2.
        /// </summary>
        private void PrintTableInlist(Element e, TableInfo tab, IDictionary<string, IList<IDictionary<string, object>>> rows)
        {
            Element tr = tab.tr;
            Element trp = tab.trp;
            Element pEm = trp.Clone();
            Element trPara = tr.Clone();
            string val = string.Empty;
            string fieldcon = tab.fieldcon;
            string itemcon = tab.itemcon;
            bool isFirst = true;
            e.Append(pEm);
            foreach (IDictionary<string, object> item in rows[tab.field])
            {
                if (isFirst)
                {
                    val = GetBindVal(trPara, item, fieldcon);
                    isFirst = false;
                }
                else
                {
                    val = val + itemcon + GetBindVal(trPara, item, fieldcon);
                }

            }
            pEm.SetText(val);
        }

        //规格合并打印时 转换goods/spu维度为goods-spu-sku_rows列模式
        private void FillGoodsTableSpuGroupSkuColumns(IDictionary<string, IList<IDictionary<string, object>>> rows, bool isSingle)
        {
            foreach (TableInfo tab in this.tables)
            {

                if (!tab.field.Equals("detail_goods_spu_sku_columns")) continue;

                //从details中构造detail_goods_spu_sku_columns
                IList<IDictionary<string, object>> spuRowsSkuColumns = new List<IDictionary<string, object>>();
                HashSet<string> specNameSet = new HashSet<string>();
                SkuRowsConvertToSpuGroupSkuColumnsRows(rows, spuRowsSkuColumns, specNameSet);
                SkuTabConvertToSpuGroupSkuColumnsTab(tab, spuRowsSkuColumns, specNameSet, isSingle);

            }
        }

        //从details中构造detail_goods_spu_sku_columns
        private void SkuRowsConvertToSpuGroupSkuColumnsRows(IDictionary<string, IList<IDictionary<string, object>>> rows, IList<IDictionary<string, object>> spuRowsSkuColumns, HashSet<string> specNameSet)
        {
            // Without details nothing is written, so no detail_goods_spu_sku_columns rows exist
            // for the fill.
            if (rows == null || !rows.ContainsKey("details"))
            {
                return;
            }
            IList<IDictionary<string, object>> skuRows = rows["details"];
            //当前是sku层次，分组打SPU标记，然后写入balances中objs列表
            var skuGoodsNoGroups = skuRows.GroupBy(row => row["goods_no"]).OrderBy(group => group.Key);
            int seq = 0;
            foreach (var skuGoodsNoGroup in skuGoodsNoGroups)
            {
                Dictionary<string, object> spuRowSkuColumns = new Dictionary<string, object>();
                spuRowSkuColumns["seq"] = ++seq;
                spuRowSkuColumns["goods_no"] = skuGoodsNoGroup.Key;
                spuRowSkuColumns["goods_name"] = skuGoodsNoGroup.First()["goods_name"];
                spuRowSkuColumns["short_name"] = skuGoodsNoGroup.First()["short_name"];
                int total_num = 0;
                decimal total_price = 0;
                foreach (var skuRow in skuGoodsNoGroup.OrderBy(row => row["spec_name"]))
                {
                    string specName = skuRow["spec_name"].ToString();
                    // Rows with an empty spec_name are skipped entirely, so they add to neither a
                    // column nor the totals.
                    if (WebSocketSharp.Ext.IsNullOrEmpty(specName)) continue;
                    int num = skuRow["num"].ToInteger();
                    // A repeated spec_name in one group adds its count to that column, as to the
                    // totals.
                    spuRowSkuColumns[specName] = spuRowSkuColumns.GetValue(specName, 0).ToInteger() + num;
                    total_num += num;
                    decimal detailsPrice = skuRow["price"].ToDecimal();
                    decimal detailsAmount = num * detailsPrice;
                    total_price += detailsAmount;
                    specNameSet.Add(specName);
                }
                spuRowSkuColumns["total_num"] = total_num;
                spuRowSkuColumns["total_price"] = total_price;
                // A group with no counted rows gets an average of 0 instead of dividing by zero.
                spuRowSkuColumns["average_price"] = total_num == 0 ? 0 : total_price / total_num;
                spuRowsSkuColumns.Add(spuRowSkuColumns);
               
            }
            rows["detail_goods_spu_sku_columns"] = spuRowsSkuColumns;
        }

        //修改模板table，具体是修改明细表中的第一个表
        private void SkuTabConvertToSpuGroupSkuColumnsTab(TableInfo tab, IList<IDictionary<string, object>> spuRowsSkuColumns, HashSet<string> specNameSet, bool isSingle)
        {
            // Replaces the single spec_name column with one column per spec name, in the same
            // position. The order follows HashSet enumeration, which is not sorted. The original
            // cells are hidden, not destroyed, and the columns of the previous order are dropped
            // first, so a template printing several orders gets each order's own spec columns.
            Element tableElm = tab.table;//整表
            Element spuTr = tab.tr;
            //处理表头tr,spec_name列变换到对应的规格
            Element specNameTdCol = tableElm.FindFirst("[col=spec_name]");
            // A table without a spec_name header column is left unchanged.
            if (specNameTdCol == null)
            {
                return;
            }
            tableElm.A("[spec_col]").ForEach(td => td.Destroy());
            // The clones are inserted at spec_name's position and push the hidden original to
            // their right.
            int insertIndexCol = specNameTdCol.Index;
            Element par = specNameTdCol.Parent;
            specNameSet.ForEach(specName=> {
                Element tdCol = specNameTdCol.Clone();
                tdCol.SetAttr("col", specName);
                tdCol.SetAttr("desc", specName);
                tdCol.SetAttr("spec_col", string.Empty).SetStyleAttr("display", null);
                tdCol.SetText(specName);
                par.Insert(tdCol, insertIndexCol++);
            });
            specNameTdCol.SetStyleAttr("display", "none");

            //处理表体tr中field
            Element specNameTd = spuTr.FindFirst("[field=spec_name]");
            spuTr.A("[spec_col]").ForEach(td => td.Destroy());
            int insertIndex = specNameTd.Index;
            specNameSet.ForEach(specName => {
                spuTr.Insert(new Element("td").SetAttr("field", specName).SetAttr("cell", string.Empty).SetAttr("spec_col", string.Empty), insertIndex++);
            });
            specNameTd.SetStyleAttr("display", "none");

            // In single-page mode the rows built in advance also need the new cells; the loop
            // takes child 0 to be the header and treats children 1 to line as data rows.
            if (!isSingle) return;
            int j = 1;
            for (int i = 0; i < tab.line; i++)
            {
                Element tr = tableElm.Child(j);
                Element specNameTdChange = tr.FindFirst("[field=spec_name]");
                int index = specNameTdChange.Index;
                specNameSet.ForEach(specName => {
                    tr.Insert(new Element("td").SetAttr("field", specName).SetAttr("cell", string.Empty).SetAttr("spec_col", string.Empty), index++);
                });
                specNameTdChange.SetStyleAttr("display", "none");
                j++;
            }
        }
       
        //自动计算表格合计行
        private void CalculateTableSumRow(Element e, TableInfo tab, IDictionary<string, IList<IDictionary<string, object>>> rows) {
            try
            {
                if (tab.tabMode != 0)
                    return;

                if (!tab.tableSumRow)
                    return;
                Element sumTr = tab.tr.Clone();
                e.Append(sumTr);
                Dictionary<string, object> sumValues = new Dictionary<string, object>();
                foreach (IDictionary<string, object> row in rows[tab.field])
                {
                    foreach (KeyValuePair<string, object> item in row)
                    {
                        // Only boxed numeric types count, all converted to decimal; two rows with
                        // num 2 and 3 give num 5.
                        if (item.Value is decimal || item.Value is int || item.Value is double || item.Value is float || item.Value is long || item.Value is short || item.Value is byte)
                        {
                            var curValue = 0M;
                            if (item.Value is decimal)
                                curValue = (decimal)item.Value;
                            else if (item.Value is int)
                                curValue = (int)item.Value;
                            else if (item.Value is double)
                                curValue = (decimal)(double)item.Value;
                            else if (item.Value is float)
                                curValue = (decimal)(float)item.Value;
                            else if (item.Value is long)
                                curValue = (long)item.Value;
                            else if (item.Value is short)
                                curValue = (short)item.Value;
                            else if (item.Value is byte)
                                curValue = (byte)item.Value;

                            if (!sumValues.ContainsKey(item.Key))
                                sumValues[item.Key] = curValue;
                            else
                                sumValues[item.Key] = (decimal)sumValues[item.Key] + curValue;
                        }
                    }
                }
                sumValues["seq"] = "合计";
                Bind(sumTr, sumValues);
            }
            catch (Exception ex){
                DB.Call("system.ErrorLogUtils.errorLogFromClient", "CalculateTableSumRow Error:" + ex.Message);
            }
        }

        // 为了解决底部区域数据显示加参数 item
        private void Fill(Element item, IList<TableInfo> tabs, IDictionary<string, object> info, IDictionary<string, IList<IDictionary<string, object>>> rows)
        {
            Bind(item, info, rows);

            // 表格
            int tabMin = 0;//每页明细行数
            int counter = 0;//当前打印行数
            Element more = null;//下一行
            foreach (var tab in tabs)
            {
                var e = tab.table;
                var tr = tab.tr;
                int tabmode = 0;  // "vertical" => 0, "horz" => 1, "list" => 2
                if (tab.tabMode > 0)
                {
                    tabmode = tab.tabMode;
                }

                // Existing rows are removed first, so a repeated fill does not add rows twice.
                e.ListViewClear();

                tabMin = tab.line;
                counter = 0;
                if (rows == null || !rows.ContainsKey(tab.field))
                    continue;

                // 列表模式
                if (tabmode == 2)
                {
                    PrintTableInlist(e, tab, rows);
                }
                else
                {
                    foreach (IDictionary<string, object> row in rows[tab.field])
                    {
                        if (tabMin == counter && more != null)  // 完成了一页数据（非刷新模式）
                        {
                            // 还有多余数据未打印，则增加更多标识：
                            more.SetAttr("more", string.Empty);
                            break;
                        }

                        more = tr.Clone();
                        e.Append(more);
                        Bind(more, row);
                        counter++;
                    }
                    // The total row sums every row of the table, not only those shown.
                    CalculateTableSumRow(e, tab, rows);
                }
            }

        }

        private void FillSinglePage(IDictionary<string, object> info, IDictionary<string, IList<IDictionary<string, object>>> rows, int totalPage, int curPage)
        {
            Bind(body, info, rows);

            // 表格
            foreach (var tab in tables)
            {
                var e = tab.table;

                int tabmode = 0;  // "vertical" => 0, "horz" => 1, "list" => 2
                if (tab.tabMode > 0)
                {
                    tabmode = tab.tabMode;
                }

                // 列表模式
                if (tabmode == 2)
                {
                    e.ListViewClear();
                    PrintTableInlist(e, tab, rows);
                    continue;
                }

                // Every table's field must be a key in rows here, unlike Fill, which skips missing
                // tables.
                var rowDatas = rows[tab.field];
                var lineMax = tab.curLine + tab.line;
                if (lineMax > rowDatas.Count)
                    lineMax = rowDatas.Count;

                int fixedRows = e.AttrInt("fixedrows");// 前N行固定不动
                int startIndex = fixedRows;  // 默认从N开始。  
                // Children beyond the header and the line slots are removed, including a total row
                // left by an earlier fill.
                while (e.ChildrenCount > tab.line + fixedRows)
                {
                    e.Child(e.ChildrenCount - 1).Destroy();
                }
                for (int i = tab.curLine; i < lineMax; i++)
                {
                    Bind(e.Child(startIndex), rowDatas[i]);
                    startIndex++;
                }

                for (; startIndex < tab.line + fixedRows; startIndex++)
                {
                    ClearBind(e.Child(startIndex));
                }
                tab.curLine = lineMax;
                // The total row is added only on the last page.
                if (curPage == totalPage) {
                    CalculateTableSumRow(e, tab, rows);
                }
            }
        }

        private int CalcPages(IDictionary<string, IList<IDictionary<string, object>>> rows)
        {
            int maxPage = 0;
            foreach (var tab in tables)
            {
                tab.curLine = 0;
                int rowsCount = rows[tab.field].Count;
                int page = rowsCount / tab.line;
                if (rowsCount % tab.line != 0) page++;
                if (page > maxPage) maxPage = page;
            }
            return maxPage;
        }

        /// <summary>
        /// Performs the same steps as PrintPages without printing, leaving the document laid out
        /// with the last page's numbers in the PageBlock document.
        /// </summary>
        public void makePages(IDictionary<string, object> info, IDictionary<string, IList<IDictionary<string, object>>> rows)
        {
            CheckOrDownloadImage(rows);

            FillGoodsTableSpuGroupSkuColumns(rows, isSinglePage);
            // 单页
            if (isSinglePage)
            {
                int maxPage = CalcPages(rows);
                this.totalPage = maxPage;
                for (int i = 0; i < maxPage; i++)
                {
                    this.curPage = i + 1;
                    FillSinglePage(info, rows, this.totalPage, this.curPage);
                    Measure();
                }
                return;
            }

            // 多页
            curPage = 1;
            totalPage = 1;//初值防止PageIndex/PageCount/PagePosition不被填充

            // The main body is filled once with page 1 of 1; the real page count is known only
            // after Measure.
            Fill(body, tables, info, rows);

            int pageCount = Measure();
            totalPage = pageCount;

            Element bodyfg = null;
            //main块打印完之后，从第一页开始打印footgound(fg)部分
            if (fgDoc != null)
            {
                bodyfg = fgDoc.DOM().Q("body");
                // The PageBlock document is filled after the main count is known, so its page
                // fields start from that total.
                Fill(bodyfg, fgTables, info, rows);

                fgDoc.Measure();
            }

            for (int i = 0; i < pageCount; i++)
            {
                if (bodyfg != null)
                {
                    curPage = i + 1;
                    Dictionary<string, object> dummy = new Dictionary<string, object>();
                    // Only the page-number fields are rebound for each page, with an empty
                    // dictionary, so BindField falls through to its curPage and totalPage
                    // branches.
                    bodyfg.ForEach((Element element) =>
                        {
                            this.BindField(element, dummy);
                        }, "[field=PageIndex],[field=PageCount],[field=PagePosition]");
                }
            }
        }

        public void PrintPages(IDictionary<string, object> info, IDictionary<string, IList<IDictionary<string, object>>> rows)
        {
            // 图片预先下载
            CheckOrDownloadImage(rows);

            FillGoodsTableSpuGroupSkuColumns(rows, isSinglePage);
            // 单页
            if (isSinglePage)
            {
                int maxPage = CalcPages(rows);
                this.totalPage = maxPage;
                for (int i = 0; i < maxPage; i++)
                {
                    this.curPage = i + 1;
                    FillSinglePage(info, rows, this.totalPage, this.curPage);
                    Measure();
                    // Each data page prints as page 0 of the refilled document, so overflow beyond
                    // one physical page is not printed.
                    doc.PrintPage(0);
                }
                return;
            }

            // 多页
            curPage = 1;
            totalPage = 1;//初值防止PageIndex/PageCount/PagePosition不被填充

            Fill(body, tables, info, rows);

            int pageCount = Measure();
            totalPage = pageCount;

            Element bodyfg = null;

            //main块打印完之后，从第一页开始打印footgound(fg)部分
            if (fgDoc != null)
            {
                bodyfg = fgDoc.DOM().Q("body");
                Fill(bodyfg, fgTables, info, rows);

                fgDoc.Measure();
            }

            for (int i = 0; i < pageCount; i++)
            {
                if (bodyfg != null)
                {
                    curPage = i + 1;
                    Dictionary<string, object> dummy = new Dictionary<string, object>();
                    bodyfg.ForEach((Element element) =>
                        {
                            this.BindField(element, dummy);
                        }, "[field=PageIndex],[field=PageCount],[field=PagePosition]");
                }

                // Page i of the main document is printed together with the PageBlock document,
                // after that document's page fields were set to page i+1.
                doc.PrintPage(i, fgDoc);
            }
        }

        // 下载图片,如果有失败,则一致重试20次
        public void CheckOrDownloadImage(IDictionary<string, IList<IDictionary<string, object>>> rows)
        {
            if (!PrintSetting.PreDownloadPrintPicture.GetValue(false))
            {
                return;
            }
            HashSet<string> imgUrls = getGoodsImgUrls(rows);
            int configRetryCount = PrintSetting.PreDownloadPrintPictureRetryCount.GetValue(20);
            CheckOrDownloadImage(imgUrls, 200, configRetryCount);
        }

        /// <summary>
        /// Collects distinct non-empty image URLs: goods_img_url from details_goods and img_url
        /// from details. Returns null when rows is null or empty.
        /// </summary>
        public HashSet<string> getGoodsImgUrls(IDictionary<string, IList<IDictionary<string, object>>> rows)
        {

            if (rows == null || rows.Count <= 0)
            {
                return null;
            }

            HashSet<string> imgUrls = new HashSet<string>();
            rows.ForEach(row =>
            {
                if (row.Key != null && row.Value != null && row.Value.Count > 0)
                {
                    if (row.Key.Equals("details_goods"))
                    {
                        row.Value.ForEach(detailGoods =>
                            {
                                if (detailGoods.ContainsKey("goods_img_url"))
                                {
                                    string url = detailGoods.GetValue("goods_img_url", string.Empty).ToString();
                                    if (!url.Equals(""))
                                    {
                                        imgUrls.Add(url);
                                    }
                                }
                            });
                    }
                    else if (row.Key.Equals("details"))
                    {
                        row.Value.ForEach(detailGoods =>
                        {
                            if (detailGoods.ContainsKey("img_url"))
                            {
                                string url = detailGoods.GetValue("img_url", string.Empty).ToString();
                                if (!url.Equals(""))
                                {
                                    imgUrls.Add(url);
                                }
                            }
                        });
                    }
                }
            });
            return imgUrls;

        }

        /// <summary>
        /// Drops URLs that are not http, https or cos: from the caller's set, then tries the rest
        /// in rounds, skipping URLs already fetched. It stops when one round succeeds for all of
        /// them or after retryCount rounds, sleeping intervalMills after each failed round, so 20
        /// rounds at 200 ms sleep up to 4 seconds.
        /// </summary>
        public void CheckOrDownloadImage(HashSet<string> imgUrls, int intervalMills, int retryCount)
        {
            if (imgUrls == null)
            {
                return;
            }

            //remove无效url
            HashSet<string> invalidImgUrls = new HashSet<string>();
            foreach (var url in imgUrls)
            {
                if (!url.StartsWith("http://") && !url.StartsWith("https://") && !url.StartsWith("cos:"))
                {
                    invalidImgUrls.Add(url);
                }
            }
            imgUrls.RemoveWhere(o => invalidImgUrls.Contains(o));

            //全部无效,直接返回
            if (imgUrls.Count == 0)
            {
                return;
            }


            //重试直到全部成功或重试达到指定次数
            int count = 0;
            Dictionary<string, bool> fetchResult = new Dictionary<string, bool>();
            while (count < retryCount)
            {
                count++;
                bool allOk = true;
                foreach (var url in imgUrls)
                {
                    if (fetchResult.GetValue(url, false))
                    {
                        continue;
                    }

                    // A URL that succeeded in one round is never fetched again; a failed one is
                    // tried again in every later round.
                    bool status = ImageService.CheckOrDownloadImage(url);

                    //update status
                    if (fetchResult.ContainsKey(url))
                    {
                        fetchResult.Remove(url);
                    }
                    fetchResult.Add(url, status);

                    //check
                    if (!fetchResult.GetValue(url, false))
                    {
                        allOk = false; 
                    } 
                }

                //下载成功,结束
                if (allOk)
                {
                    break;
                }
                System.Threading.Thread.Sleep(intervalMills);
            }
        }
        #region BatchPrint

        // 清除之前生成订单数据
        private void ClearData()
        {
            body.Clear();
        }

        /// <summary>
        /// Appends a copy of the cached template name to body and binds the order into it, then
        /// fills each table element in the copy. Each element is matched to a TableInfo with the
        /// same field and template name, counted against a running tableIndex shared by all tables
        /// of the copy, and filled like Fill with the line limit and the more mark.
        /// </summary>
        private void AddOrder(string name, IDictionary<string, object> info, IDictionary<string, IList<IDictionary<string, object>>> rows)
        {
            Element orderCopy = dom.Q(string.Format("#cache > div[id={0}]", name)).Clone();
            body.Append(orderCopy);
            Bind(orderCopy, info);

            int tabMin = 0;
            int i = 0;
            int tableIndex = 1;
            Element ntr = null;

            orderCopy.ForEach((Element element) =>
            {
                // The data key comes from the parent sprite's table attribute, or from freetable
                // for free-mode tables; tables without matching rows are left untouched.
                Element el = element.Parent;
                string tableField = el.Attr("table");
                if (string.IsNullOrEmpty(tableField))
                {
                    tableField = el.Attr("freetable");
                }
                if (!rows.ContainsKey(tableField))
                    return false;

                TableInfo tab = null;
                int j = 0;
                for (int k = 0; k < tables.Count; k++)
                {
                    tab = tables[k];
                    if (tab.field == tableField && tab.template == name)
                    {
                        ++j;
                        if (j == tableIndex)
                        {
                            ++tableIndex;
                            break;
                        }
                    }
                }

                if (tab == null || tab.field != tableField)
                    return false;

                Element e = element;
                Element tr = tab.tr;
                int tabmode = 0;  // "vertical" => 0, "horz" => 1, "list" => 2
                if (tab.tabMode > 0)
                {
                    tabmode = tab.tabMode;
                }

                e.ListViewClear();

                tabMin = tab.line;

                // 列表模式
                if (tabmode == 2)
                {
                    PrintTableInlist(e, tab, rows);
                    return false;
                }

                i = 0;
                foreach (IDictionary<string, object> row in rows[tableField])
                {
                    if (tabMin == i && ntr != null)  // 完成了一页数据（非刷新模式）
                    {
                        // 还有多余数据未打印，则增加更多标识：
                        ntr.SetAttr("more", string.Empty);
                        break;
                    }

                    ntr = tr.Clone();
                    e.Append(ntr);

                    Bind(ntr, row);
                    i++;
                }


                return false;
            }, ".sprite[table] > table,.sprite[freetable] > div");
        }

        #endregion

        /// <summary>
        /// Measures the main document and prints every page, without the PageBlock document.
        /// </summary>
        public void PrintAll()
        {
            var pageCount = Measure();

            for (int i = 0; i < pageCount; i++)
            {
                doc.PrintPage(i);
            }
        }


        #region Print

        /// <summary>
        /// 执行打印任务
        /// </summary>
        /// <param name="taskName">打印任务名称</param>
        /// <param name="action">打印任务包含的动作，例如doc.PrintPage(i)</param>
        public void StartJob(string taskName, Action action)
        {
            var ptr = this.Printer;
            ptr.StartJob(taskName);

            try
            {
                action();
            }
            catch (Exception e)
            {
                try
                {
                    ptr.EndJob();
                }
                catch { }

                throw e;
            }

            ptr.EndJob();
        }


        /// <summary>
        /// Moves the detail list out of order, removing the key from the caller's dictionary, and
        /// into Tables under detailPrintName; a list that is not typed as dictionaries is copied
        /// item by item. Without the key the table entry is null.
        /// </summary>
        public static PrintData DictionaryToPrintData(IDictionary<string, object> order, string detailField = "details", string detailPrintName = "details")
        {
            if (order.ContainsKey(detailField))
            {
                var details = (System.Collections.IList)order[detailField];
                IList<IDictionary<string, object>> rows = null;
                if (details is IList<IDictionary<string, object>>)
                {
                    rows = (IList<IDictionary<string, object>>)details;
                }
                else
                {
                    rows = new List<IDictionary<string, object>>();
                    foreach (IDictionary<string, object> item in details)
                    {
                        rows.Add(item);
                    }
                }
                order.Remove(detailField);
                return new PrintData()
                {
                    Order = order,
                    Tables = new Dictionary<string, IList<IDictionary<string, object>>>() { { detailPrintName, rows } }
                };
            }
            else
            {
                return new PrintData()
                {
                    Order = order,
                    Tables = new Dictionary<string, IList<IDictionary<string, object>>>() { { detailPrintName, null } }
                };
            }
        }

        //精简协议，解析printData转换为PrintData
        public static List<PrintData> UnCompressPrintDataMini(IDictionary<string, object> printData, List<PrintData> printDataList = null, int orderSeqAdd = 0)
        {
            List<object> fieldList = (List<object>)printData["fields"];
            List<object> tableFieldList = (List<object>)printData["table_fields"];
            List<object> dataList = (List<object>)printData["data"];

            Dictionary<string, int> fieldIndexMap= new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> tableFieldIndexMap= new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            int i = 0;
            foreach (object tbFld in tableFieldList)
            {
                tableFieldIndexMap.Add(tbFld.ToString(), i++);
            }
            // When table fields exist, fields[0] names the details slot, so order field i maps to
            // index i-1. Fields details, a, b give a→0 and b→1, matching the values left after
            // Skip(1).
            int fieldStartInt = tableFieldIndexMap.Count==0?0:1;

            i = fieldStartInt;
            for (; i < fieldList.Count; i++)
            {
                fieldIndexMap.Add(fieldList[i].ToString(), i-fieldStartInt);
            }
            int fieldListLen = fieldList.Count;

            if (printDataList == null) printDataList = new List<PrintData>();
            foreach (List<object> row in dataList)
            {
                Dictionary<string, IList<IDictionary<string, object>>> tableMap = new Dictionary<string, IList<IDictionary<string, object>>>();
                List<IDictionary<string, object>> detailsRows = new List<IDictionary<string, object>>();
                if (tableFieldList.Count > 0)
                {
                    List<object> detailsData = (List<object>)row[0];
                    foreach (List<object> detailsRow in detailsData)
                    {
                        //id,rec_id,trade_no,number,goods_id,spec_id,goods_name, spec_no
                        detailsRows.Add(new PrintOrderDict(tableFieldIndexMap, detailsRow));
                    }
                    tableMap["details"] = detailsRows;
                }
                //构造sku规格单
                int fieldStart = 0;
                if(tableMap.ContainsKey("details"))
                {
                    fieldStart = tableMap.Count;
                }
                var orderDict = new PrintOrderDict(fieldIndexMap, row.Skip(fieldStart).ToList());

                // order_seq is shifted by orderSeqAdd so that several unpacked batches keep
                // running numbers.
                orderDict["order_seq"] = ((int)orderDict.GetValue("order_seq", 0)) + orderSeqAdd;
                PrintData p = new PrintData()
                {
                    Order = orderDict,
                    Tables = tableMap
                };
                printDataList.Add(p);
            }
            CalLogisticsSeq(printDataList);
            return printDataList;
        }
        //解析printData转换为PrintData
        public static List<PrintData> UnCompressPrintData(IDictionary<string, object> printData, List<PrintData> printDataList = null, int orderSeqAdd = 0)
        {
            List<object> fieldList = (List<object>)printData["fields"];
            List<object> tableFieldList = (List<object>)printData["table_fields"];
            List<object> dataList = (List<object>)printData["data"];

            int fieldListLen = fieldList.Count;

            if (printDataList == null) printDataList = new List<PrintData>();
            foreach (List<object> row in dataList)
            {
                Dictionary<string, IList<IDictionary<string, object>>> tableMap = new Dictionary<string, IList<IDictionary<string, object>>>();
                List<IDictionary<string, object>> detailsRows = new List<IDictionary<string, object>>();
                if (tableFieldList.Count > 0)
                {
                    List<object> detailsData = (List<object>)row[0];
                    foreach (List<object> detailsRow in detailsData)
                    {
                        //id,rec_id,trade_no,number,goods_id,spec_id,goods_name, spec_no
                        detailsRows.Add(RowToDictionary(detailsRow, tableFieldList));
                    }
                    tableMap["details"] = detailsRows;
                }
                //为打印sku商品列表设置
                IList<IDictionary<string, object>> detailsGoodsRows = null;
                detailsGoodsRows = new List<IDictionary<string, object>>();
                IDictionary<string, object> detailsGoodsRow = null;
                // details_goods groups consecutive rows with the same goods_name, so equal names
                // separated by another name start new groups. A row whose spec_no equals the
                // group's accumulated spec_no text adds its num to the count; otherwise its spec
                // name, number, code, count and remark are appended on new lines.
                foreach (var item in detailsRows)
                {
                    if (detailsGoodsRow != null && item["goods_name"].Equals(detailsGoodsRow["goods_spec_goods_name"]))
                    {
                        if (item["spec_no"].Equals(detailsGoodsRow["goods_spec_no_num"]))
                        {
                            if (detailsGoodsRow.GetValue("goods_img_url", string.Empty).Equals(string.Empty) && !item.GetValue("img_url", string.Empty).Equals(string.Empty))
                            {
                                detailsGoodsRow.Add("goods_img_url", item.GetValue("img_url", string.Empty));
                            }
                            detailsGoodsRow["goods_spec_name_num"] = detailsGoodsRow["goods_spec_name_num"];
                            detailsGoodsRow["goods_spec_no_num"] = detailsGoodsRow["goods_spec_no_num"];
                            detailsGoodsRow["goods_spec_code_num"] = detailsGoodsRow["goods_spec_code_num"];
                            detailsGoodsRow["goods_spec_column_num"] = detailsGoodsRow["goods_spec_column_num"].ToInteger() + item.GetValue("num", 0).ToInteger();
                            detailsGoodsRow["goods_spec_remark"] = detailsGoodsRow["goods_spec_remark"];
                        }
                        else
                        {
                            if (detailsGoodsRow.GetValue("goods_img_url", string.Empty).Equals(string.Empty) && !item.GetValue("img_url", string.Empty).Equals(string.Empty))
                            {
                                detailsGoodsRow.Add("goods_img_url", item.GetValue("img_url", string.Empty));
                            }
                            detailsGoodsRow["goods_spec_name_num"] = detailsGoodsRow["goods_spec_name_num"] + "\n" + item.GetValue("spec_name", string.Empty);
                            detailsGoodsRow["goods_spec_no_num"] = detailsGoodsRow["goods_spec_no_num"] + "\n" + item.GetValue("spec_no", string.Empty);
                            detailsGoodsRow["goods_spec_code_num"] = detailsGoodsRow["goods_spec_code_num"] + "\n" + item.GetValue("spec_code", string.Empty);
                            detailsGoodsRow["goods_spec_column_num"] = detailsGoodsRow["goods_spec_column_num"] + "\n" + ModelUtils.ToGoodsNum(item.GetValue("num", 0));
                            detailsGoodsRow["goods_spec_remark"] = detailsGoodsRow["goods_spec_remark"] + "\n" + item.GetValue("remark", string.Empty);
                        }
                    }
                    else if (detailsGoodsRow == null || !item["goods_name"].Equals(detailsGoodsRow["goods_spec_goods_name"]))
                    {
                        detailsGoodsRow = new OrderedDictionary<string, object>();
                        detailsGoodsRow["goods_spec_goods_name"] = item["goods_name"];
                        if (detailsGoodsRow.GetValue("goods_img_url", string.Empty).Equals(string.Empty) && !item.GetValue("img_url", string.Empty).Equals(string.Empty))
                        {
                            detailsGoodsRow.Add("goods_img_url", item.GetValue("img_url", string.Empty));
                        }
                        detailsGoodsRow["goods_spec_name_num"] = item.GetValue("spec_name", string.Empty);
                        detailsGoodsRow["goods_spec_no_num"] = item.GetValue("spec_no", string.Empty);
                        detailsGoodsRow["goods_spec_code_num"] = item.GetValue("spec_code", string.Empty);
                        detailsGoodsRow["goods_spec_column_num"] = ModelUtils.ToGoodsNum(item.GetValue("num", 0));
                        detailsGoodsRow["goods_spec_remark"] = item.GetValue("remark", string.Empty);
                        detailsGoodsRows.Add(detailsGoodsRow);
                    }
                }
                if (detailsGoodsRows != null && detailsGoodsRows.Count > 0)
                {
                    tableMap["details_goods"] = detailsGoodsRows;
                }
                //构造sku规格单
                Dictionary<string, object> orderDict = new Dictionary<string, object>();
                // details_goods is excluded from the count because it is not a slot in the row, so
                // order fields start at 1 when details exist and at 0 otherwise.
                int orderFieldStart = 0;//不能严格按照fieldList遍历，tableMap可能增加了某个值，如details_goods
                if (tableMap.ContainsKey("details_goods"))
                {
                    orderFieldStart = tableMap.Count-1;
                }
                else
                {
                    orderFieldStart = tableMap.Count;
                }
                for (int orderField = orderFieldStart; orderField < fieldListLen; orderField++)
                {
                    string field = (string)fieldList[orderField];
                    orderDict[field] = row[orderField];

                }

                orderDict["order_seq"] = ((int)orderDict.GetValue("order_seq", 0)) + orderSeqAdd;
                PrintData p = new PrintData()
                {
                    Order = orderDict,
                    Tables = tableMap
                };
                printDataList.Add(p);
            }
            CalLogisticsSeq(printDataList);
            return printDataList;
        }

        /// <summary>
        /// Writes logistics_seq as position/total. By default it counts within each logistics_id:
        /// ids 5, 5, 7 give 1/2, 2/2 and 1/1, and logistics_id must be a boxed int. With allCount
        /// above 0 and addCount 0 or more, orders are numbered consecutively from addCount+1 over
        /// allCount, so addCount 10 and allCount 30 give 11/30, 12/30, and order_seq is overwritten
        /// too.
        /// </summary>
        public static void CalLogisticsSeq(List<PrintData> printDataList, int addCount=-1, int allCount=0)
        {

            //计算物流单号信息
            Dictionary<int, List<int>> logisticsMap = new Dictionary<int, List<int>>();
            
            if (allCount > 0 && addCount >= 0)//将当前订单index基础的偏移addCount，在加上表格的allCount
            {
                int i = 0;
                foreach (var p in printDataList)
                {
                    int tIndex=++i+addCount;
                    IDictionary<string, object> order = p.Order;
                    order["logistics_seq"] = tIndex + "/" + allCount;
                    order["order_seq"] = tIndex;
                }
            }
            else 
            {
                //统计合计
                foreach (var p in printDataList)
                {
                    IDictionary<string, object> order = p.Order;
                    int logisticsId = (int)order["logistics_id"];
                    if (logisticsMap.ContainsKey(logisticsId))
                    {
                        List<int> seqSumAndIndexFrom1 = logisticsMap[logisticsId];
                        // Slot 0 of each list holds the total for that id and slot 1 the next
                        // position to hand out.
                        logisticsMap[logisticsId][0] = seqSumAndIndexFrom1[0] + 1;//合计
                    }
                    else
                    {   //合计/当前
                        List<int> seqSumAndIndexFrom1 = new List<int>(2) { 1, 1 };
                        logisticsMap[logisticsId] = seqSumAndIndexFrom1;
                    }
                }

                foreach (var p in printDataList)
                {
                    IDictionary<string, object> order = p.Order;
                    int logisticsId = (int)order["logistics_id"];
                    order["logistics_seq"] = logisticsMap[logisticsId][1] + "/" + logisticsMap[logisticsId][0];
                    logisticsMap[logisticsId][1] = logisticsMap[logisticsId][1] + 1;//当前
                }
            }
        }

        //将行数据rows通过字段名列表转为map
        private static IDictionary<string, object> RowToDictionary(List<object> row, List<object> names)
        {
            Dictionary<string, object> res = new Dictionary<string, object>();
            for (int i = 0; i < names.Count; i++)
            {
                string name = (string)names[i];
                res[name] = row[i];
            }
            return res;
        }

        /// <summary>
        /// Uses the external print-helper service only when both helper settings are on and a
        /// printer name is given. Otherwise it opens one printer job and prints the data copies
        /// times through PrintPages.
        /// </summary>
        public static void SimplePrint(PrintTemplate template, string jobName, PrintData printData, int copies = 1, string printerName = "")
        {
            bool usePrintHelpSvr = PrintSetting.UseNorvitoPrintHelpPrint.GetValue(false);
            bool useLocPrinter = PrintSetting.LocalNorvitoPrintHelpPrint.GetValue(true);
            if (usePrintHelpSvr && useLocPrinter && !string.IsNullOrEmpty(printerName))
            {
                //采用单位打印助手
                PrintTemplateType printTemplateType = PrintTemplateType.NORVITO;
                PrintTemplate printTemplate = template;
                string externalTaskId = BatchPrintUtils.BuildExternalTaskId(printData);
                ExternalTemplate extTemplate = new ExternalTemplate();
                extTemplate.TemplateType = PrintTemplateType.LOCAL;
                ExternalPrintInfo extPrintInfo = new ExternalPrintInfo.Builder(externalTaskId, printerName
                    , new List<PrintData>() { printData }, extTemplate, printTemplate
                ).Build();
                var builder = ExternalRequestBuilderFactory.MakeExternalRequestBuilder(printTemplateType, extPrintInfo);
                var externalPrintServ = ExternalPrintServiceFactory.GetPrintService(printTemplateType);
                externalPrintServ.ExecutePrint(builder, false);
            }
            else //采用遗留打印
            {
                template.StartJob(jobName, () =>
                {
                    for (var i = 0; i < copies; i++)
                    {
                        template.PrintPages(printData.Order, printData.Tables);
                    }
                });
            }
        }

        //支持多模板
        public static void SimplePrintPDF(PrintTemplate template, string jobName, Dictionary<PrintData, int> printDataMap)
        {
            //采用遗留PDF打印
            template.StartJob(jobName, () =>
                {
                    foreach (var item in printDataMap)
                    {
                        for (var i = 0; i < item.Value; i++)
                        {
                            template.PrintPages(item.Key.Order, item.Key.Tables);
                        }
                    }
                });

        }

        /// <summary>
        /// Wraps a bare order, or an empty one when null, into PrintData and passes no printer
        /// name, so the external helper branch of the other overload is never taken from here.
        /// </summary>
        public static void SimplePrint(PrintTemplate template, string jobName, IDictionary<string, object> order, int copies=1, string detailField = "details", string detailPrintName = "details")
        {

            if (order == null)
                order = new Dictionary<string, object>();
            PrintData printData = DictionaryToPrintData(order, detailField, detailPrintName);
            SimplePrint(template, jobName, printData, copies);

        }
        #endregion
    }
}
