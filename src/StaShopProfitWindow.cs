/*
 * Defines the parameters and window for a shop profit report whose columns come from the server
 * rather than the page. OnLoad either fills and locks the filters from args (the detail mode used
 * by the link profit report) or sets a seven-day date range. It then shows the last statistics
 * refresh time and runs the search. OnClickSearch clears the table and calls queryInfo. It builds
 * a header cell and an empty template cell for each name in "head", then appends one row for each
 * list in "datas", styled by markers in that list's first value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    public class StaShopProfitParams
    {
        public bool IsInfo;         //是否显示详情

        public int ShopId;          //链接ID

        public string GoodsId;      //平台建立商品编号

        public string FromDate;     //链接版本开始时间

        public string EndDate;      //链接版本结束时间

        public bool ShowModel;      //是否按模块展示

        public int Type = 1;        //利润统计类型：默认按订单时间统计

        public int TableType = 1;   //查询报表类型：默认按店铺数据表查询
    }

    [Window(Title = "店铺利润报表",
        View = "statistic/sta_operator/stat_shop_profit.html",
        Style = Style.WS_CAPTION | Style.WS_THICKFRAME,
        Width = 900, Height = 700)]
    public class StaShopProfitWindow : BaseWindow<StaShopProfitParams>
    {
        public StaShopProfitWindow()
        {

        }

        protected override void OnLoad()
        {
            // Null args are treated like a normal open.
            if (args != null && args.IsInfo)
            {
                this.SetTitle("链接报表详情");
                Q("#shop_list").SetValue(args.ShopId);
                Q("#shop_list").SetAttr("disabled", string.Empty);

                Q("#profit_type").SetValue(args.Type);
                Q("#profit_type").SetAttr("disabled", string.Empty);

                // The table type is preset but not locked, unlike the shop, profit type and goods
                // id controls.
                Q("[qp=table_type]").SetValue(args.TableType);

                Q("#goods_id").SetValue(args.GoodsId);
                Q("#goods_id").SetAttr("disabled", string.Empty);

                Q("#static_statistics").SetStyleAttr("display", "none");

                Q("#start_date").SetValue(args.FromDate).SetAttr("defval", args.FromDate);
                Q("#end_date").SetValue(args.EndDate).SetAttr("defval", args.EndDate);

                if (args.ShowModel)
                {
                    // Model display locks the whole search bar.
                    Q(".flat_bar").SetAttr("disabled", string.Empty);
                }
            }
            else
            {
                DateTime nowTime = Session.Now;
                // Covers seven days before the session's current time through today, both as
                // yyyy-MM-dd.
                string beginTime = nowTime.AddDays(-7).ToString("yyyy-MM-dd");
                string endTime = nowTime.ToString("yyyy-MM-dd");

                Q("#start_date").SetValue(beginTime).SetAttr("defval", beginTime);
                Q("#end_date").SetValue(endTime).SetAttr("defval", endTime);
            }

            // A missing setting reads as 0 before it is converted to a timestamp.
            DateTime updatetimest = LorreZo.Model.ModelUtils.FromZalnozaTimestamp(DB.Cfg.Get("refresh_stat_operator_analyze_time", 0));
            Q("#span_time").SetValue(updatetimest.ToString("yyyy-MM-dd HH:mm:ss"));
            OnClickSearch();
        }

        /// <summary>
        /// 导出
        /// </summary>
        [Click("#btn_export")]
        void OnExport()
        {
            this.ExportListView("#profit_list", true);
        }

        /// <summary>
        /// 返回应用setting ，onsort等设置
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, object> GetLayoutData()
        {
            Dictionary<string, object> customData = new Dictionary<string, object>();

            ForEach((Element e) =>
            {
                string field = e.Attr("field");
                string sqlId = e.Attr("sqlid");
                customData.Add(field, sqlId);
            }, "#sel_fields div[field]");

            return customData;
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Element tr_data = Q("#tr_data");
            if (tr_data != null)
                tr_data.Clear();
            Element header = Q("#profit_list >tr[class='header']");
            if (header != null) header.Clear();

            Element profit_list = Q("#profit_list");
            // The existing header row and the #tr_data template are emptied and reused, so
            // repeated searches do not stack columns.
            profit_list.ListViewClear();

            //得到页面查询条件
            Dictionary<string, object> qp = this.ToQueryParam(".flat_bar", "[qp]");
            //取得列表存储过程                     
            IDictionary<string, object> dict = DB.Call("statistic.OperatorAnalyze.queryInfo", qp) as IDictionary<string, object>;
            // A null result leaves the table empty.
            if (dict == null) return;
            IList<object> head = (IList<object>)dict["head"];
            if (header == null)
                header = new Element("tr");

            Element data = Q("#data_temp");
            if (data != null)
                data.Clear();

            tr_data.SetAttr("bgcolor", string.Empty);
            header.SetAttr("class", "header");
            // Each head entry adds a header cell, with "0.0000" shown for a null name, and a
            // matching empty field cell to #data_temp.
            foreach (object o in head)
            {
                Element tele;
                if (o == null)
                    tele = new Element("td", "0.0000");
                else
                    tele = new Element("td", o);

                tele.SetAttr("hf", o).SetAttr("data_type", "string");
                header.Append(tele);
                tele = new Element("td", string.Empty);
                tele.SetAttr("field", o).SetAttr("data_type", "string");
                data.Append(tele);
            }
            profit_list.Append(header);

            //取得报表数据
            IList<object> datas = (IList<object>)dict["datas"];
            if (datas == null) return;
            foreach (IList<object> list in datas)
            {
                // The template is emptied before each clone, so every new row starts with no
                // cells.
                tr_data.Clear();
                Element newtr = tr_data.Clone();
                var currentVal = (string)list[0];
                // A full-width colon in the first value shades the row grey.
                if (currentVal.Contains("："))
                {
                    newtr.SetAttr("bgcolor", "#CBCBCB");
                }
                if (currentVal.Contains("-"))
                {
                    newtr.SetAttr("class", "dll");
                    // Example: "a-b-c" gives the row class dll, process attribute "b.exe" and the
                    // displayed value "c".
                    var words = System.Text.RegularExpressions.Regex.Split(currentVal, "-", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    newtr.SetAttr("process", words[1] + ".exe");
                    currentVal = words[2];
                }
                if (currentVal.Contains("#"))
                {
                    newtr.SetAttr("class", "exe");
                    currentVal = currentVal.Replace("#", string.Empty);
                    newtr.SetAttr("process", currentVal + ".exe");
                }

                for (int i = 0; i < list.Count; i++)
                {
                    object node = list[i];
                    if (i == 0)
                        node = currentVal;
                    Element td;
                    // Null and integer 0 both display as "0.0000". Each cell's field comes from
                    // head at the same index, so a data row cannot be longer than the header.
                    if (node == null || node.Equals(0))
                        td = new Element("td", "0.0000");
                    else
                        td = new Element("td", node);
                    td.SetAttr(
                        "field", head[i].ToString()).SetAttr("data_type", "string");
                    newtr.Append(td);
                }
                profit_list.Append(newtr);
            }
        }
    }
}
