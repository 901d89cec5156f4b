/*
 * Draws a heat map over a pick zone's storage positions, coloring each position by the order
 * counts fetched for a chosen date range. OnLoad restores saved choices and schedules the first
 * search. OnClickSearch refetches rows page by page into salesList only when the main filters
 * change, folds them per position into posNumMap by maximum or sum, then colors positions either
 * by percentage bands or by fourteen count steps. A single click draws one shelf row as a wall in
 * a side panel, a double click opens that row in a modal, and export hands the current filters to
 * ExportZoneMapThermogramWindow.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/zone_map_thermogram.html", Title = "拣货区热力图", Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN, Width = 1200, Height = 700)]
    public class PositionThermogramWindow : PickZoneMapWindow<object>
    {
        /// <summary>
        /// Rows from the last search that refetched; they are reused while only the slider,
        /// add-show or coloring options change, and the click handlers build wall views from them.
        /// </summary>
        private List<SalesInfo> salesList = new List<SalesInfo>();
        /// <summary>
        /// Parameters of the previous search, compared key by key to decide whether to refetch; it
        /// is empty before the first search, which forces a fetch.
        /// </summary>
        private Dictionary<string, object> oldQueryParams = new Dictionary<string, object>();

        //数量分区的颜色设置
        Dictionary<int, string> colorMap = new Dictionary<int, string> {
            { 0, "#FFEEEE" },
            { 1, "#FFDDDD" },
            { 2, "#FFCCCC" },
            { 3, "#FFBBBB" },
            { 4, "#FFAAAA" },
            { 5, "#FF9999" },
            { 6, "#FF8888" },
            { 7, "#FF7777" },
            { 8, "#FF6666" },
            { 9, "#FF5555" },
            { 10, "#FF4444" },
            { 11, "#FF3333" },
            { 12, "#FF2222" },
            { 13, "#FF1111" },
            { 14, "#FF0000" },
        };

        //比例分区的颜色设置
        Dictionary<int, string> colorLegendMap = new Dictionary<int, string> {
            { 0, "#F42823" },
            { 1, "#FAAD14" },
            { 2, "#3245D8" },
            { 3, "#394388" },
        };
        //货位编号 => 订单数量
        Dictionary<PosCord, int> posNumMap = new Dictionary<PosCord, int>();

        public PositionThermogramWindow()
        {
        }
        /// <summary>
        /// Defaults the range to today through tomorrow, then restores the saved show type and
        /// add-show choice: each selector takes the saved option's text and its select_type
        /// attribute, and that option is hidden so the dropdown lists only the alternatives.
        /// </summary>
        protected override void OnLoad()
        {
            DateTime now = Session.Now;
            string today = now.ToString("yyyy-MM-dd");
            Q("[qp=start_date]").SetValue(today, true).SetAttr("defval", today);
            string tomorrow = now.AddDays(1).ToString("yyyy-MM-dd");
            Q("[qp=end_date]").SetValue(tomorrow, true).SetAttr("defval", tomorrow);
            int showType = LDB.Cfg.Get("zone_thermogram_show_type", 0);
            Q("#show_type").SetText(Q($"option[btn_show_type={showType}]").GetText(), true).SetAttr("select_type", showType);
            Q($"option[btn_show_type={showType}]").SetStyleAttr("display", "none");
            int addShow = LDB.Cfg.Get("zone_thermogram_add_show", 0);
            Q("#add_show").SetText(Q($"option[btn_add_show={addShow}]").GetText(), true).SetAttr("select_type", addShow);
            Q($"option[btn_add_show={addShow}]").SetStyleAttr("display", "none");

            var warehouseE = Q("#warehouse_id");
            warehouseId = warehouseE.IntegerValue;
            var zoneE = Q("#zone_id");
            zoneE.DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId, 2);
            // A zone saved for this warehouse wins; 0 means none was saved, so the zone list's
            // current selection is kept.
            zoneId = LDB.Cfg.Get("zone_thermogram_" + warehouseId, 0);
            if (zoneId == 0)
            {
                zoneId = zoneE.IntegerValue;
            }
            zoneE.SetValue(zoneId);
            Window.SetTimeout(() => OnClickSearch(), 10, false);
        }

        [SelectChanged("#warehouse_id")]
        void OnWarehouseChange(Element e)
        {
            // Only rebinds the zone list and stores the warehouse; no search starts here, so the
            // map changes at the next search.
            warehouseId = e.IntegerValue;
            var zoneE = Q("#zone_id");
            zoneE.DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId, 2);
            int savedZoneId = LDB.Cfg.Get("zone_thermogram_" + warehouseId, 0);
            if (savedZoneId != 0) { zoneE.SetValue(savedZoneId); }
        }

        [SelectChanged("#zone_id")]
        void OnZoneChange(Element e)
        {
        }

        [Click("#shrink")]
        protected void shrink()
        {
            // Hiding the legend shows the unfold button and unfold reverses it, so through these
            // two handlers only one of them is visible at a time.
            Q("#legend_info").SetStyleAttr("display", "none");
            Q("#unfold").SetStyleAttr("display", "block");
        }

        [Click("#unfold")]
        protected void unfold()
        {
            Q("#unfold").SetStyleAttr("display", "none");
            Q("#legend_info").SetStyleAttr("display", "block");
        }

        [PopupDismissed("[qp=show_type],[qp=add_show]")]
        void OnShowPopupDis(Element e)
        {
            // When a show-type or add-show popup closes, the option matching the control's current
            // value is hidden and the others are shown, the same rule OnLoad applies.
            int value = e.IntegerValue;
            e.ForEach((Element element) => {
                int type = CommonUtil.ExtensionMethods.ToInteger(element.Attr("value"));
                if (type == value)
                {
                    element.SetStyleAttr("display", "none");
                }
                else
                {
                    element.SetStyleAttr("display", "block");
                }
            }, "option");
        }

        [MouseClick("[btn_show_type]")]
        void OnClickShowTypeBy(Element e)
        {
            // Saves the choice so OnLoad restores it, unhides every option, then hides the chosen
            // one; the value is read back from select_type at the next search.
            int showType = CommonUtil.ExtensionMethods.ToInteger(e.Attr("btn_show_type"));
            A("[btn_show_type]").ForEach((o) =>
            {
                o.SetStyleAttr("display", "block");
            });
            LDB.Cfg.Set("zone_thermogram_show_type", showType);
            Q("#show_type").SetText(Q($"[btn_show_type={showType}]").GetText(), true).SetAttr("select_type", showType);
            Q($"[btn_show_type={showType}]").SetStyleAttr("display", "none ");
        }


        [MouseClick("[btn_add_show]")]
        void OnClickAddShowBy(Element e)
        {
            // Add-show 0 keeps the largest count per position and 2 sums the counts, as
            // OnClickSearch and LoadWallData apply it.
            int addShow = CommonUtil.ExtensionMethods.ToInteger(e.Attr("btn_add_show"));
            A("[btn_add_show]").ForEach((o) =>
            {
                o.SetStyleAttr("display", "block");
            });
            LDB.Cfg.Set("zone_thermogram_add_show", addShow);
            Q("#add_show").SetText(Q($"[btn_add_show={addShow}]").GetText(), true).SetAttr("select_type", addShow);
            Q($"[btn_add_show={addShow}]").SetStyleAttr("display", "none ");
        }

        [EditValueChanged("#legend_num [qp]")]
        void OnChangeLegendValue()
        {
            decimal legend1 = Q("[qp=legend_1]").DecimalValue;
            decimal legend2 = Q("[qp=legend_2]").DecimalValue;
            decimal legend3 = Q("[qp=legend_3]").DecimalValue;
            // The fourth band gets what is left of 100 percent; e.g. 40, 30 and 20 leave 10. A
            // negative remainder turns red, and band coloring then alerts and stops.
            decimal legend4 = 100 - legend1 - legend2 - legend3;
            Q("[qp=legend_4]").SetValue(legend4, true);
            if (legend4 < 0)
            {
                Q("[qp=legend_4]").SetStyleAttr("color", "#FF0000");
            }
            else
            {
                Q("[qp=legend_4]").SetStyleAttr("color", "#989fb9");
            }
        }

        [MouseDown("#slider_add")]
        void OnClickSliderAdd()
        {
            // Keeps the slider between 1 and 9; each step redraws through OnClickSearch, which
            // passes the value to LoadDist.
            int sliderValue = Q("#slider").IntegerValue;
            if (sliderValue == 9)
            {
                return;
            }
            Q("#slider").SetValue(sliderValue + 1, true);
            OnClickSearch();
        }

        [MouseDown("#slider_sub")]
        void OnClickSliderSub()
        {
            int sliderValue = Q("#slider").IntegerValue;
            if (sliderValue == 1)
            {
                return;
            }
            Q("#slider").SetValue(sliderValue - 1, true);
            OnClickSearch();
        }


        [ButtonStateChanged("#slider")]
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Builds parameters from every [qp] element in the body and adds the two dropdown
            // choices, which are kept in select_type attributes rather than as values.
            var queryParams = this.ToQueryParam("body", "[qp]");
            queryParams.Add("show_type", Q("#show_type").Attr("select_type").ToInteger());
            queryParams.Add("add_show", Q("#add_show").Attr("select_type").ToInteger());
            int newZoneId = Q("#zone_id").IntegerValue;
            // Changing the zone resets the slider to 1 and drops the old counts. In the same zone,
            // every previously counted position goes back to the base color and loses its tooltip,
            // so recoloring starts clean.
            if (zoneId != newZoneId)
            {
                zoneId = newZoneId;
                Q("#slider").SetValue(1, true);
                posNumMap.Clear();
            }
            else
            {
                foreach (var item in posNumMap)
                {
                    posMap[item.Key].element.SetStyleAttr("background-color", "#6C76B8").RemoveAttr("title");
                }
            }
            int sliderValue = Q("#slider").IntegerValue;
            // posMap is looked up only after LoadDist runs for the current slider value, both to
            // filter fetched rows and to color them.
            LoadDist(sliderValue);
            bool searchChange = false;
            // Only warehouse, zone, show type and the two dates trigger a refetch; slider,
            // add-show, legend and color-type changes reuse salesList.
            if (oldQueryParams.Count == 0
                || oldQueryParams["warehouse_id"].ToInteger() != queryParams["warehouse_id"].ToInteger()
                || oldQueryParams["zone_id"].ToInteger() != queryParams["zone_id"].ToInteger()
                || oldQueryParams["show_type"].ToInteger() != queryParams["show_type"].ToInteger()
                || oldQueryParams["start_date"].ToString() != queryParams["start_date"].ToString()
                || oldQueryParams["end_date"].ToString() != queryParams["end_date"].ToString())
            {
                searchChange = true;
                int page = 0;
                salesList.Clear();
                // Pages are numbered from 0 and requested until one comes back empty, so every
                // page is loaded before coloring.
                while (true)
                {
                    queryParams["page_num"] = page++;
                    var rows = DB.Rows("statistic.AdvanceAnalysisStatistic.getThermogramData", queryParams);
                    if (rows.Count == 0) { break; }
                    foreach (Row row in rows)
                    {
                        // Rows without a position number are skipped, and so are rows whose
                        // sub-zone, row and column are not in posMap, so salesList holds only
                        // positions that can be drawn.
                        if (row["position_no"] == null) { continue; }
                        SalesInfo sales = new SalesInfo();
                        sales.positionId = row["position_id"].ToInteger();
                        sales.num = row["order_num"].ToInteger();
                        // message feeds the position tooltip. wallMessage, with spec and goods
                        // fields joined by commas and the count after '~', goes to the wall views.
                        sales.message = $"{row["position_no"]} {row["spec_no"]} {sales.num}";
                        sales.wallMessage = $"{row["position_no"]} {row["spec_name"]},{row["spec_code"]},{row["short_name"]},{row["goods_name"]},{row["spec_no"]}~{sales.num}";
                        sales.posCode = new PosCord
                        {
                            subZoneId = row["sub_zone_id"].ToInteger(),
                            row = row["row"].ToInteger(),
                            column = row["column"].ToInteger()
                        };
                        sales.layer = row["layer"].ToInteger();
                        if (!posMap.ContainsKey(sales.posCode)) { continue; }
                        salesList.Add(sales);
                    }
                }
            }
            oldQueryParams = queryParams;
            // With no rows nothing is colored, and positions reset above keep the base color.
            if (salesList.Count == 0)
            {
                return;
            }
            if (searchChange || oldQueryParams["add_show"].ToInteger() == queryParams["add_show"].ToInteger())
            {
                // Rebuilds the per-position counts. A repeated position keeps the larger count
                // when add_show is 0 or the sum when it is 2, e.g. 3 and 5 give 5 or 8. Any other
                // mode alerts and stops before coloring.
                posNumMap.Clear();
                int addShow = queryParams["add_show"].ToInteger();
                foreach (SalesInfo sales in salesList)
                {
                    int number = sales.num;
                    if (posNumMap.ContainsKey(sales.posCode))
                    {
                        switch (addShow)
                        {
                            case 0:
                                posNumMap[sales.posCode] = posNumMap[sales.posCode] > number ? posNumMap[sales.posCode] : number;
                                break;
                            case 2:
                                posNumMap[sales.posCode] += number;
                                break;
                            default:
                                Alert("类型不支持");
                                return;
                        }
                    }
                    else { posNumMap[sales.posCode] = number; }

                    //加上title
                    Element posElement = posMap[sales.posCode].element;
                    // Each row's message becomes a new tooltip line, with the header line added
                    // before the first one.
                    string title = posElement.Attr("title");
                    if (string.IsNullOrEmpty(title))
                    {
                        posElement.SetAttr("title", "货位信息:\r\n" + sales.message, false);
                    }
                    else
                    {
                        posElement.SetAttr("title", title + "\r\n" + sales.message, false);
                    }
                }
            }

            // color_type 0 colors by percentage bands of positions ranked by count; any other
            // value colors by count steps within the entered bounds.
            int colorType = Q("[name=color_type]:checked").Attr("value").ToInteger();
            if (colorType == 0)
            {
                decimal percentFirst = Q("[qp=legend_1]").DecimalValue;
                decimal percentSecond = Q("[qp=legend_2]").DecimalValue;
                decimal percentThird = Q("[qp=legend_3]").DecimalValue;
                decimal percentFour = 100 - percentFirst - percentSecond - percentThird;
                if (percentFour < 0)
                {
                    Alert("图例比例录入错误，请不要超过100%");
                    return;
                }
                // Sorts by count descending and breaks ties by sub-zone, row and column, all
                // descending, so equal counts always split between bands in the same way.
                List<KeyValuePair<PosCord, int>> numList = new List<KeyValuePair<PosCord, int>>(posNumMap);
                numList.Sort((KeyValuePair<PosCord, int> p1, KeyValuePair<PosCord, int> p2) =>
                {
                    if (p2.Value != p1.Value) { return p2.Value.CompareTo(p1.Value); }
                    if (p2.Key.subZoneId != p1.Key.subZoneId) { return p2.Key.subZoneId.CompareTo(p1.Key.subZoneId); }
                    if (p2.Key.row != p1.Key.row) { return p2.Key.row.CompareTo(p1.Key.row); }
                    return p2.Key.column.CompareTo(p1.Key.column);
                });
                int len = numList.Count;
                int point = 0;
                int[] bandCutoffs = new int[4];
                // Cutoffs are cumulative position counts; e.g. 50 positions with 10, 20 and 30
                // percent give 5, 15 and 30, and the last band takes positions 31 to 50.
                bandCutoffs[point++] = (len * percentFirst / 100).ToInteger();
                bandCutoffs[point++] = (len * (percentFirst + percentSecond) / 100).ToInteger();
                bandCutoffs[point++] = (len * (percentFirst + percentSecond + percentThird) / 100).ToInteger();
                bandCutoffs[point] = len;
                point = 0;
                for (int i = 0; i < len; i++)
                {
                    KeyValuePair<PosCord, int> posNum = numList[i];
                    // point moves on while the 1-based rank i + 1 is past the current cutoff, so
                    // ranks 1 to 5 get colorLegendMap[0] and ranks 6 to 15 get [1]. The cap at 3
                    // keeps the rest in the last band, and a 0 percent band is skipped because its
                    // cutoff equals the one before it.
                    while (point < 3 && i + 1 > bandCutoffs[point]) { point++; }
                    posMap[posNum.Key].element.SetStyleAttr("background-color", colorLegendMap[point], false);
                    // Positions drawn larger than 12 in both height and width at the current ratio
                    // get the larger negative padding; all others get the smaller one.
                    if (posMap[posNum.Key].height * ratio > 12)
                    {
                        if (posMap[posNum.Key].width * ratio > 12) //行列同时数值大于12 那么就将padding值设置大一点
                        {
                            posMap[posNum.Key].element.SetStyleAttr("padding", "-1px -1px -2px -2px", false);
                            continue;
                        }
                    }
                    posMap[posNum.Key].element.SetStyleAttr("padding", "-0px -0px -1px -1px", false);
                }
            }
            else
            {
                // The num_min input is read into legendMax and num_max into legendMin; the check
                // below keeps going only when the lower bound does not exceed a set upper one. An
                // upper bound of 0 means there is no upper limit.
                int legendMax = Q("[qp=num_min]").IntegerValue;
                int legendMin = Q("[qp=num_max]").IntegerValue;
                if (legendMin > 0 && legendMax > legendMin) { return; }
                // 0 marks a minimum or maximum that is not yet set; only counts inside the bounds
                // are considered.
                int numMax = 0;
                int numMin = 0;
                foreach (var posNum in posNumMap)
                {
                    int num = posNum.Value;
                    if (num < legendMax || legendMin > 0 && num > legendMin) { continue; }
                    if (numMax == 0 || numMax < num)
                    {
                        numMax = num;
                    }
                    if (numMin == 0 || numMin > num)
                    {
                        numMin = num;
                    }
                }
                int range = numMax - numMin;
                // Splits the span into 14 steps so colorMap keys run from 0 to 14; e.g. counts 2
                // to 30 give steps of 2, and a count of 16 maps to key 7. When every count in
                // range is equal the step is 0, and all take key 14.
                decimal intervals = new decimal(range) / 14;
                foreach (var posNum in posNumMap)
                {
                    int number = posNum.Value;
                    if (number < legendMax || legendMin > 0 && number > legendMin) { continue; }
                    decimal nowDValue = new decimal(number - numMin);
                    int key = (intervals == 0) ? 14 : (nowDValue / intervals).ToInteger();
                    posMap[posNum.Key].element.SetStyleAttr("background-color", colorMap[key], false);
                    if (posMap[posNum.Key].height * ratio > 12)
                    {
                        if (posMap[posNum.Key].width * ratio > 12) //行列同时数值大于12 那么就将padding值设置大一点
                        {
                            posMap[posNum.Key].element.SetStyleAttr("padding", "-1px -1px -2px -2px", false);
                            continue;
                        }
                    }
                    posMap[posNum.Key].element.SetStyleAttr("padding", "-0px -0px -1px -1px", false);
                }
            }
            Q("#pick_area").Update();
        }

        [MouseDblClick("#pick_area div[pos]")]
        void OnDblClickDiv(Element e)
        {
            // Gathers the clicked shelf row's entries, matched on sub-zone and row from the
            // element's data, and opens them in a modal wall view together with the last search
            // parameters.
            List<pickWallUnfoldDetail> dataList = new List<pickWallUnfoldDetail>();
            int subZoneId = e.GetData("sub_zone_id", 0);
            int row = e.GetData("row", 0);
            int width = e.GetData("columns", 0);
            // The layer count is raised by one to give the wall height; a layers value of 3 draws
            // four rows of cells.
            int height = e.GetData("layers", 0) + 1;
            int wallPos = e.GetData("wall_pos", 0);
            int nowShelfDir = e.GetData("now_shelf_dir", 0);
            foreach (SalesInfo sales in salesList)
            {
                int subZone = sales.posCode.subZoneId;
                if (subZone != subZoneId) { continue; }
                int rowTemp = sales.posCode.row;
                if (rowTemp != row) { continue; }
                dataList.Add(new pickWallUnfoldDetail
                {
                    positionId = sales.positionId,
                    column = sales.posCode.column,
                    layer = sales.layer,
                    message = sales.wallMessage,
                    num = sales.num
                });
            }
            int colorType = Q("[name=color_type]:checked").Attr("value").ToInteger();
            // Adds the current color type to the stored parameters so the modal colors the same
            // way; the next search compares only its fixed keys, so this entry does not force a
            // refetch.
            oldQueryParams["color_type"] = colorType;
            pickWallUnfoldParams param = new pickWallUnfoldParams
            {
                subZoneId = subZoneId,
                row = row,
                wallPos = wallPos,
                nowShelfDir = nowShelfDir,
                height = height,
                width = width,
                queryParams = oldQueryParams,
                dataList = dataList,
                zoneDist = this.zoneDist
            };
            if (DoModal<pickWallUnfoldWindow, pickWallUnfoldParams>(null, param, null) == IDOK) { return; }
        }

        [MouseClick("#pick_area div[pos]")]
        void OnClickDiv(Element e)
        {
            // Draws the same row in the side panel instead of a modal: the panel is shown,
            // matching salesList entries are gathered, then the grid is built and colored.
            Q("#wall_div").SetStyleAttr("display", "block");
            int subZoneId = e.GetData("sub_zone_id", 0);
            int row = e.GetData("row", 0);
            int width = e.GetData("columns", 0);
            int height = e.GetData("layers", 0) + 1;
            int nowShelfDir = e.GetData("now_shelf_dir", 0);
            List<pickWallUnfoldDetail> dataList = new List<pickWallUnfoldDetail>();
            foreach (SalesInfo sales in salesList)
            {
                int subZone = sales.posCode.subZoneId;
                if (subZone != subZoneId) { continue; }
                int rowTemp = sales.posCode.row;
                if (rowTemp != row) { continue; }
                dataList.Add(new pickWallUnfoldDetail
                {
                    positionId = sales.positionId,
                    column = sales.posCode.column,
                    layer = sales.layer,
                    message = sales.wallMessage,
                    num = sales.num
                });
            }
            LoadWall(height, width, nowShelfDir);
            LoadWallData(dataList, height, width, nowShelfDir);
        }
        /// <summary>
        /// Rebuilds the wall as width columns by height rows of cells spaced 11 apart from offsets
        /// 7 and 6, tagging each cell with x and y data that LoadWallData uses to find it; e.g.
        /// width 3 and height 4 give 12 cells in a 45 by 56 area.
        /// </summary>
        private void LoadWall(int height, int width, int nowShelfDir)
        {
            Element wallExample = Q($"#wall_area");
            wallExample.Clear();  //清空示例节点
            for (int j = 0; j < width; j++)
            {
                for (int i = 0; i < height; i++)
                {
                    Element posE = new Element("div");
                    wallExample.Append(posE);
                    int top = 6 + i * 11;
                    int left = 7 + j * 11;
                    posE.SetStyleAttr("left", left, false);
                    posE.SetStyleAttr("top", top, false);
                    posE.SetData("x", j, false);
                    posE.SetData("y", i, false);
                }
            }
            wallExample.SetStyleAttr("width", 12 + width * 11);
            wallExample.SetStyleAttr("height", 12 + height * 11);
            wallExample.Update();
        }

        /// <summary>
        /// Colors the wall grid by the same band and step rules as OnClickSearch, but counts are
        /// keyed by wall cell rather than by position.
        /// </summary>
        private void LoadWallData(List<pickWallUnfoldDetail> dataList, int height, int width, int nowShelfDir)
        {
            var wallExample = Q($"#wall_area");
            int addShow = Q("#add_show").Attr("select_type").ToInteger();
            Dictionary<WallPos, int> numMap = new Dictionary<WallPos, int>();
            foreach (pickWallUnfoldDetail detail in dataList)
            {
                int number = detail.num;
                int column = detail.column;
                // Columns are mirrored unless nowShelfDir is 1; with width 5, column 0 goes to
                // cell x 4.
                if (nowShelfDir != 1)
                {
                    column = width - 1 - column;
                }
                // Layer is used directly as y, so it must fall between 0 and height - 1 to match a
                // drawn cell.
                WallPos key = new WallPos { x = column, y = detail.layer };
                if (numMap.ContainsKey(key))
                {
                    switch (addShow)
                    {
                        case 0:
                            numMap[key] = numMap[key] > number ? numMap[key] : number;
                            break;
                        case 2:
                            numMap[key] = numMap[key] + number;
                            break;
                        default:
                            Alert("类型不支持");
                            return;
                    }
                }
                else { numMap[key] = number; }
            }
            List<KeyValuePair<WallPos, int>> numList = new List<KeyValuePair<WallPos, int>>(numMap);
            // Sorts by count only, descending; with no tie-break and an unstable List.Sort, equal
            // counts at a cutoff can land in either neighbouring band.
            numList.Sort((KeyValuePair<WallPos, int> p1, KeyValuePair<WallPos, int> p2) =>
            {
                return p2.Value.CompareTo(p1.Value);
            });
            int colorType = Q("[name=color_type]:checked").Attr("value").ToInteger();
            if (colorType == 0)
            {
                decimal percentFirst = Q("[qp=legend_1]").DecimalValue;
                decimal percentSecond = Q("[qp=legend_2]").DecimalValue;
                decimal percentThird = Q("[qp=legend_3]").DecimalValue;
                decimal percentFour = 100 - percentFirst - percentSecond - percentThird;
                if (percentFour < 0)
                {
                    Alert("图例比例录入错误，请不要超过100%");
                    return;
                }
                int len = numList.Count;
                int point = 0;
                int[] bandCutoffs = new int[4];
                bandCutoffs[point++] = (len * percentFirst / 100).ToInteger();
                bandCutoffs[point++] = (len * (percentFirst + percentSecond) / 100).ToInteger();
                bandCutoffs[point++] = (len * (percentFirst + percentSecond + percentThird) / 100).ToInteger();
                bandCutoffs[point] = len;
                point = 0;
                for (int i = 0, len2 = numList.Count; i < len2; i++)
                {
                    KeyValuePair<WallPos, int> posNum = numList[i];
                    while (point < 3 && i + 1 > bandCutoffs[point]) { point++; }
                    var wallPosE = wallExample.Q($"div[data-x={posNum.Key.x}][data-y={posNum.Key.y}]");
                    // Cells not found in the grid are skipped but still count toward the band
                    // ranks.
                    if (wallPosE == null || !wallPosE.IsValid())
                    {
                        continue;
                    }
                    wallPosE.SetStyleAttr("background-color", colorLegendMap[point], false);
                }
            }
            else
            {
                // Reads num_min and num_max into these variables the same way as the zone coloring
                // above, and uses the same bound check.
                int legendMax = Q("[qp=num_min]").IntegerValue;
                int legendMin = Q("[qp=num_max]").IntegerValue;
                if (legendMin > 0 && legendMax > legendMin) { return; }
                int numMax = 0;
                int numMin = 0;
                foreach (var posNum in numMap)
                {
                    int num = posNum.Value;
                    if (num < legendMax || legendMin > 0 && num > legendMin) { continue; }
                    if (numMax == 0 || numMax < num)
                    {
                        numMax = num;
                    }
                    if (numMin == 0 || numMin > num)
                    {
                        numMin = num;
                    }
                }
                int range = numMax - numMin;
                decimal intervals = new decimal(range) / 14;
                for (int i = 0, Len = numList.Count; i < Len; i++)
                {
                    KeyValuePair<WallPos, int> posNum = numList[i];
                    int number = posNum.Value;
                    if (number < legendMax || legendMin > 0 && number > legendMin) { continue; }
                    decimal nowDValue = new decimal(number - numMin);
                    int key = (intervals == 0) ? 14 : (nowDValue / intervals).ToInteger();
                    Element wallPosE = wallExample.Q($"div[data-x={posNum.Key.x}][data-y={posNum.Key.y}]");
                    wallPosE.SetStyleAttr("background-color", colorMap[key], false);
                }
            }
            wallExample.Update();
        }

        [Click("#btn_export")]
        void ExportData()
        {
            // Sends only the [qp] fields inside .cmdbar plus the show type. The export window
            // reads warehouse_id, zone_id, the dates and show_type from this dictionary and casts
            // show_type to int, so it must go in as an int.
            var data = new Dictionary<string, object>();
            data = this.ToQueryParam(".cmdbar", "[qp]");
            data.Add("show_type", Q("#show_type").Attr("select_type").ToInteger());
            if (DoModal<ExportZoneMapThermogramWindow, Dictionary<string, object>>(null, data, null) == IDOK)
            {
                return;
            }
        }

        /// <summary>
        /// One fetched row: posCode is the key into posMap and posNumMap, message and wallMessage
        /// are the tooltip and wall texts, and num is the order count that is folded and colored.
        /// </summary>
        private struct SalesInfo
        {
            public int positionId;
            public PosCord posCode;
            public string message;
            public string wallMessage;
            public int num;
            public int layer;
        }
    }
}
