/*
 * Shows a read-only error table built from a GoodsErrorListParam. OnLoad passes the window's args
 * to Load. Load empties the command bar and the table, then writes one header row from Head and
 * one row per entry in Rows. Head is an ordered list of pairs: Item1 is a row key and Item2 is the
 * column caption. The header and every data row walk Head in the same order, so each cell lines up
 * under its caption.
 */
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    ///  货品编辑时错误列表
    /// </summary>
    public class GoodsEditParams
    {
        /// <summary>
        ///  货品编号
        /// </summary>
        public int goodsId;
        /// <summary>
        ///  编辑是否点击的查看
        /// </summary>
        public bool view;
        /// <summary>
        ///  是否为新增
        /// </summary>
        public bool isNew;
    }

    /// <summary>
    /// Rows is dynamic but is enumerated as IDictionary&lt;string, object&gt; entries, so each row
    /// must hold every Head Item1 key, and also the Key column when Key is set, since all are read
    /// with the indexer.
    /// </summary>
    class GoodsErrorListParam
    {
        /// <summary>
        ///  窗口标题
        /// </summary>
        public string Title;
        /// <summary>
        ///  表头信息: Item1 db中的名字, Item2 表格中的名字
        /// </summary>
        public TupleList Head = new TupleList();
        /// <summary>
        ///  row唯一列
        /// </summary>
        public string Key;
        /// <summary>
        ///  错误信息
        /// </summary>
        public dynamic Rows;
    }

    [Window(View = "goods/goods_detail/goods_error_list.html", Title = "错误列表", Width = 500, Height = 400)]
    class GoodsErrorListWindow : BaseWindow<GoodsErrorListParam>
    {
        protected override void OnLoad()
        {
            Load(args);
        }

        /// <summary>
        ///  加载
        /// </summary>
        /// <param name="arg"></param>
        void Load(GoodsErrorListParam arg)
        {
            // A null or empty title keeps the window's default caption.
            if (!string.IsNullOrEmpty(arg.Title))
            {
                SetTitle(arg.Title);
            }
            Q("#span_msg").SetStyleAttr("display", "none");
            Element cmdBar = Q(".cmdbar");
            // Clearing first means a second Load replaces the table instead of appending to it.
            cmdBar.Clear();
            Element errTable = Q("#error_list");
            errTable.Clear();

            {
                // 绘制表头
                Element header = new Element("tr").SetAttr("class", "header");
                foreach (var head in arg.Head)
                {
                    header.Append(new Element("td", head.Item2).SetAttr("hf", head.Item1));
                }
                errTable.Append(header);
            }

            // 展示错误信息
            string keyCol = arg.Key;
            foreach (IDictionary<string, object> row in arg.Rows)
            {
                var tr = new Element("tr");
                // With no Key, rows carry no rec_id attribute.
                if (keyCol != null)
                {
                    tr.SetAttr("rec_id", row[keyCol]);
                }
                var firstCol = true;
                foreach (var head in arg.Head)
                {
                    var key = head.Item1;
                    // A null cell value is shown as an empty string.
                    var td = new Element("td", row[key] == null ? string.Empty : row[key])
                        .SetAttr("field", key);
                    // Only the leftmost cell of each row gets the first attribute.
                    if (firstCol)
                    {
                        td.SetAttr("first", string.Empty);
                        firstCol = false;
                    }
                    tr.Append(td);
                }
                errTable.Append(tr);
            }
        }
    }
}
