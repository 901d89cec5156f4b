/*
 * Draws a pick-zone heat map for one shelf row as a grid of position cells, colours each cell from
 * per-position numbers, and draws a scaled warehouse layout with that row marked. OnLoad restores
 * the selector state from the query parameters, then calls LoadWall, LoadDist and LoadWallData in
 * that order. LoadWall builds the empty grid, and LoadWallData finds its cells through the
 * data-x/data-y attributes that LoadWall set, so it must run afterwards. A search runs the same
 * sequence again, first refetching paged data through LoadFindData only when the show type has
 * changed. posNumMap, findDataList, oldShowType and ratio are shared between these steps, and a
 * cell click parses the title_info text that LoadWallData builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control {
    /// <summary>
    /// 拣货区热力图-按墙展开
    /// </summary>
    [Window(View = "stock/stock_sales/zone_wall_unfold.html", Title = "拣货区热力图-按墙展开", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX, Width = 1200, Height = 700)]
    public class pickWallUnfoldWindow : BaseWindow<pickWallUnfoldParams> {
        /// <summary>
        /// 墙上的位置及数量信息
        /// </summary>
        private Dictionary<WallPos, int> posNumMap = new Dictionary<WallPos, int>();
        /// <summary>
        /// Fifteen shades from lightest to pure red, keyed 0 to 14, used by range colouring in
        /// LoadWallData. The index computed there always falls between 0 and 14, so the keys must
        /// stay contiguous over that span.
        /// </summary>
        private Dictionary<int, string> colorMap = new Dictionary<int, string> {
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
        /// <summary>
        /// 颜色图例数据
        /// </summary>
        private Dictionary<int, string> colorLegendMap = new Dictionary<int, string> {
            { 0, "#F42823" },
            { 1, "#FAAD14" },
            { 2, "#3245D8" },
            { 3, "#394388" },
        };
        /// <summary>
        /// 仓库分布图的缩放比例
        /// </summary>
        private decimal ratio;
        /// <summary>
        /// 上一次显示类型
        /// </summary>
        private int oldShowType;
        /// <summary>
        /// 查询得到的数据
        /// </summary>
        private List<pickWallUnfoldDetail> findDataList;

        /// <summary>
        /// Detail panel under the grid; OnClickDivPos fills it for the selected cell and hides it
        /// otherwise.
        /// </summary>
        [Bind("#detail_info")] Element detailInfoDiv;
        /// <summary>
        /// The show-type and add-show labels take the text of the option named in the query
        /// parameters, and that option is hidden so the dropdown offers only the other choices.
        /// Their select_type attribute is what LoadWallData and LoadFindData read back later.
        /// </summary>
        protected override void OnLoad() {
            this.Maximize();
            int warehouseId = args.queryParams["warehouse_id"].ToInteger();
            Element zoneEl = this.Field("zone_id");
            zoneEl.DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId, 2);
            // Records which show type the data passed in args.dataList was loaded with, so
            // LoadFindData skips refetching until the user picks a different one.
            oldShowType = args.queryParams["show_type"].ToInteger();
            Q("#show_type").SetText(Q($"option[btn_show_type={oldShowType}]").GetText()).SetAttr("select_type", oldShowType);
            Q($"option[btn_show_type={oldShowType}]").SetStyleAttr("display", "none");
            int addShow = args.queryParams["add_show"].ToInteger();
            Q("#add_show").SetText(Q($"option[btn_add_show={addShow}]").GetText()).SetAttr("select_type", addShow);
            Q($"option[btn_add_show={addShow}]").SetStyleAttr("display", "none");
            int colorType = args.queryParams["color_type"].ToInteger();
            Q($"[name=color_type][value={colorType}]").SetState(ElementState.STATE_CHECKED);
            Q("body").Bind(args.queryParams);
            // The list passed in is used as it is for the first render; it is replaced only when
            // LoadFindData fetches again.
            findDataList = args.dataList;
            // The grid must exist before LoadWallData runs, because LoadWallData finds cells by
            // data-x/data-y and reads the position numbers that LoadWall stored on them.
            LoadWall();
            LoadDist(1);
            LoadWallData(findDataList);
        }

        /// <summary>
        /// shrink and unfold toggle between the legend panel and its unfold button, so only one of
        /// the two is ever visible.
        /// </summary>
        [Click("#shrink")]
        protected void shrink() {
            Q("#legend_info").SetStyleAttr("display", "none");
            Q("#unfold").SetStyleAttr("display", "block");
        }
        [Click("#unfold")]
        protected void unfold() {
            Q("#unfold").SetStyleAttr("display", "none");
            Q("#legend_info").SetStyleAttr("display", "block");
        }

        /// <summary>
        /// When a show-type or add-show popup closes, the option equal to the current value is
        /// hidden and every other option is shown again, so the current choice never appears in its
        /// own list.
        /// </summary>
        [PopupDismissed("[qp=show_type],[qp=add_show]")]
        void OnShowPopupDis(Element e) {
            int selectValue = e.IntegerValue;
            e.ForEach(element => {
                int optionValue = element.Attr("value").ToInteger();
                if(optionValue == selectValue) {
                    element.SetStyleAttr("display","none");
                } else {
                    element.SetStyleAttr("display","block");
                }
            },"option");
        }
        /// <summary>
        /// Unhides all show-type options, saves the choice to local config, updates the label and
        /// select_type, and hides the chosen option. Nothing is reloaded here; new data is fetched
        /// at the next search, when LoadFindData finds that select_type differs from oldShowType.
        /// </summary>
        [MouseClick("[btn_show_type]")]
        void OnClickShowTypeBy(Element e) {
            int newType = e.Attr("btn_show_type").ToInteger();
            A("[btn_show_type]").ForEach(o => {
                o.SetStyleAttr("display","block");
            });
            Model.LDB.Cfg.Set("zone_thermogram_show_type",newType);
            Q("#show_type").SetText(Q($"[btn_show_type={newType}]").GetText()).SetAttr("select_type",newType);
            Q($"[btn_show_type={newType}]").SetStyleAttr("display","none");
        }
        /// <summary>
        /// Same flow for the add-show choice. LoadWallData reads this choice to decide how entries
        /// landing on one cell are merged.
        /// </summary>
        [MouseClick("[btn_add_show]")]
        void OnClickAddShowBy(Element e) {
            int newType = e.Attr("btn_add_show").ToInteger();
            A("[btn_add_show]").ForEach(o => {
                o.SetStyleAttr("display","block");
            });
            // The value is stored under its own config key, so the choice is kept separately from
            // the show type.
            Model.LDB.Cfg.Set("zone_thermogram_add_show",newType);
            Q("#add_show").SetText(Q($"[btn_add_show={newType}]").GetText()).SetAttr("select_type",newType);
            Q($"[btn_add_show={newType}]").SetStyleAttr("display","none ");
        }

        /// <summary>
        /// Keeps the four legend percentages summing to 100 by making the fourth the remainder. For
        /// example, 50, 30 and 15 leave 5; 60, 30 and 20 leave -10, which is shown in red, and
        /// LoadWallData then refuses to colour.
        /// </summary>
        [EditValueChanged("#legend_num [qp]")]
        void OnChangeLegendValue() {
            decimal value1 = Q("[qp=legend_1]").DecimalValue;
            decimal value2 = Q("[qp=legend_2]").DecimalValue;
            decimal value3 = Q("[qp=legend_3]").DecimalValue;
            decimal value4 = new decimal(100) - value1 - value2 - value3;
            Q("[qp=legend_4]").SetValue(value4);
            if(value4 < 0) {
                Q("[qp=legend_4]").SetStyleAttr("color", "#FF0000");
            } else {
                Q("[qp=legend_4]").SetStyleAttr("color", "#989fb9");
            }
        }

        /// <summary>
        /// 加载墙
        /// </summary>
        private void LoadWall() {
            int height = args.height;
            int width = args.width;
            int wallPos = args.wallPos;
            Element wallEl = Q("#wall_area");
            // Clearing first lets a search rebuild the grid from nothing, which also drops the
            // markers and colours that earlier calls to wallUpOrDown appended.
            wallEl.Clear();
            Element divTitleEl = new Element("div");
            wallEl.Append(divTitleEl);
            divTitleEl.SetStyleAttr("width", "100%").SetStyleAttr("height", "20px").SetStyleAttr("background-color", "#262A48");
            // Column headers are numbered from 1. Each slot is 101 px wide after a 70 px margin,
            // so i = 2 is placed at 70 + 2 * 101 = 272.
            for(int i = 0; i < width; i++) {
                Element divEl = new Element("div").SetAttr("wall_num", string.Empty, false).SetText(i + 1, false);
                divTitleEl.Append(divEl);
                int x = 70 + i * 101;
                divEl.SetStyleAttr("left", x, false);
            }
            Element leftDiv = new Element("div").SetAttr("wall_word", string.Empty, false).SetText("左", false);
            Element rightDiv = new Element("div").SetAttr("wall_word", string.Empty, false).SetText("右", false);
            divTitleEl.Append(leftDiv);
            divTitleEl.Append(rightDiv);
            leftDiv.SetStyleAttr("left", 0, false);
            // The right label sits just past the last column; with width 4 it lands at 70 + 404 =
            // 474.
            rightDiv.SetStyleAttr("left", 70 + width * 101, false);
            // One cell is created for each (column, layer) pair. Its data-x/data-y attributes are
            // the only way later code finds it, and layer y grows downward at 70 + y * 101. The
            // empty span receives the value text in wallUpOrDown.
            for(int x = 0; x < width; x++ ) {
                for(int y = 0;y < height; y++) {
                    Element divEl = new Element("div").SetAttr("pos", string.Empty, false);
                    wallEl.Append(divEl);
                    int yHeight = 70 + y * 101;
                    int xWidth = 70 + x * 101;
                    divEl.SetStyleAttr("left", xWidth, false);
                    divEl.SetStyleAttr("top", yHeight, false);
                    divEl.SetData("x", x);
                    divEl.SetData("y", y);
                    Element spanEl = new Element("span");
                    divEl.Append(spanEl);
                }
            }
            // The extra 140 is the 70 px margin on both sides.
            wallEl.SetStyleAttr("width", 140 + width * 101);
            wallEl.SetStyleAttr("height", 140 + height * 101);
            int nowShelfDir = args.nowShelfDir;
            RowSet posData = DB.Rows("setting.WarehousePosition.queryWallForPos", args.subZoneId, args.row);
            foreach(var item in posData) {
                int posId = (int)item["position_id"];
                string posNo = (string)item["position_no"];
                int column = (int)item["column"];
                int layer = (int)item["layer"];
                // When the shelf direction is not 1, columns are mirrored: with width 5, column 0
                // maps to 4 and column 4 maps to 0. LoadWallData applies the same mirroring so
                // that data lands on the same cells.
                if(nowShelfDir != 1) {
                    column = args.width - 1 - column;
                }
                var currentEl = Q($"div[pos][data-x={column}][data-y={layer}]");
                // Positions whose column or layer falls outside the grid have no cell and are
                // skipped.
                if(currentEl==null || !currentEl.IsValid()) {
                    continue;
                }
                string posIds = currentEl.GetData("position_ids", string.Empty);
                string posNos = currentEl.GetData("position_nos", string.Empty);
                // Several positions can share one cell. Their ids and numbers build up as
                // comma-separated lists such as "A1,A2", and wallUpOrDown later uses a comma to
                // decide whether to abbreviate.
                if(string.IsNullOrEmpty(posIds)) {
                    currentEl.SetData("position_ids", posId).SetData("position_nos", posNo);
                } else {
                    currentEl.SetData("position_ids", posIds + "," + posId).SetData("position_nos", posNos + "," + posNo);
                }
            }
            // A wallPos of 1 places the wall strip at 25 px, left of the first column. Any other
            // positive value places it right of the last column at 72 + width * 101. A value of 0
            // or less draws no wall.
            if(wallPos > 0) {
                int wallHeight = height * 101;
                int left = wallPos == 1 ? 25 : 72 + width * 101;
                Element wallDiv = new Element("div").SetAttr("is_wall", string.Empty, false).SetText("墙壁",false);
                wallEl.Append(wallDiv);
                wallDiv.SetStyleAttr("height", wallHeight, false).SetStyleAttr("left", left, false);
            }
            wallEl.Update();
        }
        /// <summary>
        /// 加载墙的数据
        /// </summary>
        /// <param name="dataList">需要呈现的数据</param>
        private void LoadWallData(List<pickWallUnfoldDetail> dataList) {
            // Makes all six ranking placeholders visible again; wallUpOrDown hides the ones it
            // fills, so placeholders left over from a previous render must be reset first.
            for(var i = 1; i <= 6; i++) {
                Q($"[div_not_type={i}]").SetStyleAttr("display", "block");
            }
            Element wallEl = Q("#wall_area");
            int addShow = Q("#add_show").Attr("select_type").ToInteger();
            posNumMap.Clear();
            int nowShelfDir = args.nowShelfDir;
            // Entries are merged per cell after the same column mirroring LoadWall uses. The first
            // entry is stored as it is. Later ones keep the larger value when add_show is 0 (3 and
            // 7 give 7) or are summed when it is 2 (3 and 7 give 10). Any other add_show value
            // alerts and stops the whole load as soon as a cell repeats.
            foreach(var entry in dataList) {
                int number = entry.num;
                int column = entry.column;
                if(nowShelfDir != 1) {
                    column = args.width - 1 - column;
                }
                var wallPos = new WallPos { x = column, y = entry.layer };
                if(posNumMap.ContainsKey(wallPos)) {
                    switch(addShow) {
                        case 0:
                            posNumMap[wallPos] = posNumMap[wallPos] > number ? posNumMap[wallPos] : number;
                            break;
                        case 2:
                            posNumMap[wallPos] += number;
                            break;
                        default:
                            Alert("类型不支持");
                            return;
                    }
                } else {
                    posNumMap[wallPos] = number;
                }
                var currentEl = Q($"div[pos][data-x={wallPos.x}][data-y={wallPos.y}]");
                if(currentEl==null || !currentEl.IsValid()) {
                    continue;
                }
                // The first entry for a cell writes its position numbers, a blank line, the marker
                // text and the message; later entries each add one more line. OnClickDivPos
                // depends on that marker and on this line layout.
                string oldTitle = currentEl.Attr("title_info");
                if(string.IsNullOrEmpty(oldTitle)) {
                    string selectPositionNos = currentEl.GetData("position_nos", string.Empty);
                    currentEl.SetAttr("title_info", selectPositionNos + "\r\n\r\n货位信息:\r\n" + entry.message, false);
                } else {
                    currentEl.SetAttr("title_info", oldTitle + "\r\n" + entry.message, false);
                }
            }
            // Cells that have positions but still lack a title get their position numbers as the
            // title.
            wallEl.ForEach(o => {
                o.SetAttr("title", o.GetData("position_nos", string.Empty), false);
            },"div[pos][data-position_nos]:not([title])");
            // Sorted by value, highest first, so index t is the rank that wallUpOrDown uses;
            // List.Sort is unstable, so cells with equal values have no guaranteed order.
            List<KeyValuePair<WallPos, int>> list = posNumMap.ToList();
            list.Sort((p1, p2) => p2.Value.CompareTo(p1.Value));
            // Colour type 0 colours by the percentage bands of the legend; any other value colours
            // by a value range.
            int colorType = Q("[name=color_type]:checked").Attr("value").ToInteger();
            if(colorType == 0) {
                decimal fromNum1 = Q("[qp=legend_1]").DecimalValue;
                decimal fromNum2 = Q("[qp=legend_2]").DecimalValue;
                decimal fromNum3 = Q("[qp=legend_3]").DecimalValue;
                decimal fromNum4 = new decimal(100) - fromNum1 - fromNum2 - fromNum3;
                if(fromNum4 < 0) {
                    Alert("图例比例录入错误，请不要超过100%");
                    return;
                }
                // Band boundaries are cumulative rank counts. For 20 cells and 50/30/15 percent,
                // colors becomes 10, 16, 19, 20: ranks 1 to 10 take legend colour 0, 11 to 16
                // colour 1, 17 to 19 colour 2, and the rest colour 3.
                int count = list.Count;
                int j = 0;
                int[] colors = new int[4];
                colors[j++] = (count * fromNum1 / 100).ToInteger();
                colors[j++] = (count * (fromNum1 + fromNum2) / 100).ToInteger();
                colors[j++] = (count * (fromNum1 + fromNum2 + fromNum3) / 100).ToInteger();
                colors[j] = count;
                j = 0;
                for(int i = list.Count, t = 0; t < i; t++) {
                    var sales = list[t];
                    // j only moves forward because the list is sorted by rank, and it stops at 3.
                    // For example, t = 10 gives rank 11, which is past 10 but within 16, so j
                    // becomes 1.
                    for(; j < 3; j++) {
                        if(t + 1 <= colors[j]) {
                            break;
                        }
                    }
                    Element useStyle = Q($"div[pos][data-x={sales.Key.x}][data-y={sales.Key.y}]");
                    if(useStyle==null || !useStyle.IsValid()) {
                        continue;
                    }
                    useStyle.SetStyleAttr("background-color", colorLegendMap[j], false);
                    wallUpOrDown(useStyle, sales, i, t);
                }
            } else {
                // A num_max of 0 means no upper bound. If both are set and min exceeds max,
                // nothing is coloured and the wall is not updated.
                int fromMin = Q("[qp=num_min]").IntegerValue;
                int fromMax = Q("[qp=num_max]").IntegerValue;
                if(fromMax > 0 && fromMin > fromMax) {
                    return;
                }
                int min = int.MaxValue;
                int max = int.MinValue;
                foreach(var entry in posNumMap) {
                    int value = entry.Value;
                    if(value < fromMin || (fromMax > 0 && value > fromMax)) {
                        continue;
                    }
                    // min and max start at the extreme int values until the first value in range.
                    if(max < value) {
                        max = value;
                    }
                    if(min > value) {
                        min = value;
                    }
                }
                // The range between the smallest and largest in-range values is split into 14
                // steps. With min 10 and max 80, perColor is 5, so a value of 45 gives 35 / 5 = 7
                // and uses colorMap[7]. When all in-range values are equal, perColor is 0 and
                // every cell gets the darkest shade, 14.
                int difference = max - min;
                decimal perColor = (decimal)difference / 14;
                // t is the rank within the whole sorted list, including values filtered out, and
                // that rank is what wallUpOrDown receives.
                for(int i = list.Count, t = 0; t < i; t++) {
                    var sales = list[t];
                    int value = sales.Value;
                    if(value < fromMin || (fromMax > 0 && value > fromMax)) {
                        continue;
                    }
                    decimal number = value - min;
                    int colorIndex = perColor == 0 ? 14 : (number / perColor).ToInteger();
                    Element useStyle = Q($"div[pos][data-x={sales.Key.x}][data-y={sales.Key.y}]");
                    if(useStyle==null || !useStyle.IsValid()) {
                        continue;
                    }
                    useStyle.SetStyleAttr("background-color", colorMap[colorIndex], false);
                    wallUpOrDown(useStyle, sales, i, t);
                }
            }
            wallEl.Update();
        }

        /// <summary>
        /// Writes the value and the position number into the cell span, showing an ellipsis instead
        /// when the cell holds several positions. count is the number of ranked cells and i is this
        /// cell's rank, counted from 0 at the highest value.
        /// </summary>
        private void wallUpOrDown(Element el, KeyValuePair<WallPos, int> sales, int count,int i) {
            string posNos = el.GetData("position_nos", string.Empty);
            if (posNos.IndexOf(",")>=0) {
                el.Child(0).SetText(sales.Value + "\r\n……", true);
            } else {
                el.Child(0).SetText(sales.Value + "\r\n" + posNos, true);
            }
            // The top five ranks (i < 5) get an up marker and the last five (count - i <= 5) get a
            // down marker. With six cells, rank 1 satisfies both tests and gets both markers side
            // by side.
            if (i < 5 && count-i <=5) {
                Element txDown = new Element("div").SetAttr("wall_down", string.Empty, false);
                Element txUp = new Element("div").SetAttr("wall_up", string.Empty, false);
                el.Append(txDown);
                el.Append(txUp);
                txDown.SetStyleAttr("right", "22px", false);
                txUp.SetStyleAttr("right", "4px", false);
            } else if (i < 5) {
                Element div = new Element("div").SetAttr("wall_up", string.Empty, false);
                el.Append(div);
                div.SetStyleAttr("right", "4px", false);
            } else if (count-i <=5) {
                Element div = new Element("div").SetAttr("wall_down", string.Empty, false);
                el.Append(div);
                div.SetStyleAttr("right", "4px", false);
            }
            // The top three ranks fill ranking slots 1 to 3 and hide their placeholders. The first
            // position number is shown with "...", and the full list goes in the title.
            if(i < 3) {
                string showPositionNos = posNos;
                if(posNos.IndexOf(",") >= 0) {
                    showPositionNos = posNos.Substring(0,posNos.IndexOf(",")) + "...";
                }
                Q($"[div_type={i + 1}]>[span_2]").SetText(showPositionNos).SetAttr("title",posNos);
                Q($"[div_type={i + 1}]>[span_3]").SetText(sales.Value).SetAttr("title", sales.Value);
                Q($"[div_not_type={i + 1}]").SetStyleAttr("display","none");
            }
            // The last three ranks fill slots 4 to 6 through 7 - count + i. With count 10, ranks
            // 7, 8 and 9 fill slots 4, 5 and 6, so slot 6 holds the lowest value. When there are
            // three cells or fewer, a cell can fill slots in both groups.
            if(count - i <= 3) {
                string showPositionNos = posNos;
                if(posNos.IndexOf(",") >= 0) {
                    showPositionNos = posNos.Substring(0,posNos.IndexOf(",")) + "...";
                }
                Q($"[div_type={7 - count + i}]>[span_2]").SetText(showPositionNos).SetAttr("title",posNos);
                Q($"[div_type={7 - count + i}]>[span_3]").SetText(sales.Value).SetAttr("title", sales.Value);
                Q($"[div_not_type={7 - count + i}]").SetStyleAttr("display","none");
            }
        }

        /// <summary>
        /// Both the search button and the slider trigger this method. The grid has to be rebuilt
        /// before recolouring, because wallUpOrDown appends markers that would otherwise pile up.
        /// </summary>
        [Click("#btn_search")]
        [ButtonStateChanged("#slider")]
        void OnClickSearch() {
            LoadFindData();
            LoadWall();
            LoadWallData(findDataList);
        }
        /// <summary>
        /// 加载查询到的数据
        /// </summary>
        private void LoadFindData() {
            // A refetch happens only when the show type differs from the one findDataList was
            // loaded with; every other filter reuses the list already held.
            int showType = Q("#show_type").Attr("select_type").ToInteger();
            if(showType == oldShowType) {
                return;
            }
            var param = args.queryParams;
            param["show_type"] = showType;
            int pageNum = 0;
            findDataList = new List<pickWallUnfoldDetail>();
            // Pages are requested from 0 upward until one comes back empty, and all pages are
            // collected into a new list.
            while(true) {
                param["page_num"] = pageNum++;
                RowSet pageRow = DB.Rows("statistic.AdvanceAnalysisStatistic.getThermogramData", param);
                if(pageRow.Count == 0) {
                    break;
                }
                foreach(var item in pageRow) {
                    int subZoneId = item["sub_zone_id"].ToInteger();
                    // Only rows belonging to this window's sub-zone and row are kept.
                    if(subZoneId != args.subZoneId) {
                        continue;
                    }
                    int row = item["row"].ToInteger();
                    if(row != args.row) {
                        continue;
                    }
                    int orderNum = item["order_num"].ToInteger();
                    // The message has the form "position_no
                    // spec_name,spec_code,short_name,goods_name,spec_no~order_num". OnClickDivPos
                    // splits it at the first space, at the commas and at "~", so none of those
                    // fields may contain these separators.
                    string message = item["position_no"] + " " +
                        item["spec_name"] + "," +
                        item["spec_code"] + "," +
                        item["short_name"] + "," +
                        item["goods_name"] + "," +
                        item["spec_no"] + "~" +
                        orderNum;
                    findDataList.Add(new pickWallUnfoldDetail {
                        positionId = item["position_id"].ToInteger(),
                        column = item["column"].ToInteger(),
                        layer = item["layer"].ToInteger(),
                        message = message,
                        num = orderNum,
                    });
                }
            }
            // Updated only after every page has been read, so the next search compares against the
            // show type actually loaded.
            oldShowType = showType;
        }

        /// <summary>
        /// Handles clicks on grid cells and on the container. A click on the wall area clears the
        /// selection, a click on the selected cell deselects it, and any other cell becomes the
        /// single selected cell with its details shown.
        /// </summary>
        [MouseClick("#wall_area div[pos],#container")]
        void OnClickDivPos(Element e) {
            if (e.Test("#wall_area")) {
                var checkEl = Q("[is_checked]");
                if(checkEl!=null && checkEl.IsValid()) {
                    checkEl.RemoveAttr("is_checked");
                }
                detailInfoDiv.SetStyleAttr("display", "none");
                return;
            }
            if (e.Test("[is_checked]")) {
                e.RemoveAttr("is_checked");
                detailInfoDiv.SetStyleAttr("display", "none");
                return;
            }
            var checkedEl = Q("[is_checked]");
            if (checkedEl!=null && checkedEl.IsValid()) {
                checkedEl.RemoveAttr("is_checked");
            }
            e.SetAttr("is_checked", string.Empty, true);
            // Cells that received no data have no marker in their title_info, so the panel stays
            // hidden for them.
            string info = e.Attr("title_info");
            if (info == null || info.IndexOf("货位信息:")<0) {
                detailInfoDiv.SetStyleAttr("display", "none");
                return;
            }
            // Adding 7 skips the 5-character marker and the line break after it, so info starts at
            // the first message.
            info = info.Substring(info.IndexOf("货位信息:") + 7);
            detailInfoDiv.Clear();
            // Line breaks are normalised to a single separator so that each element of the split
            // is exactly one message.
            info = info.Replace("\r\n", "\r");
            string[] messages = info.Split('\r');
            Dictionary<string, string> infos = new Dictionary<string, string>();
            foreach(var message in messages) {
                // For "A-01 red,R1,Tee,T-shirt,S01~12", posNo is "A-01", num is "12" and leftStr
                // is " red,R1,Tee,T-shirt,S01", keeping its leading space. The display type picks
                // one comma field by index and falls back to field 0 when that field is empty.
                string posNo = message.Substring(0, message.IndexOf(" "));
                string durstr = message.Substring(message.IndexOf(" "));
                string leftStr = durstr.Substring(0,durstr.IndexOf("~"));
                string num = durstr.Substring(durstr.IndexOf("~") + 1);
                string[] leftstrs = leftStr.Split(',');
                int selectTpye = Q("#goods_info_display_type").Value.ToInteger();
                string useMessage = leftstrs[selectTpye];
                if(string.IsNullOrEmpty(useMessage)) {
                    useMessage = leftstrs[0];
                }
                durstr = useMessage + " " + num;
                // Messages for the same position number are grouped, one per line, under a single
                // title.
                if(infos.ContainsKey(posNo)) {
                    infos[posNo] = infos[posNo] + "\r\n" + durstr;
                } else {
                    infos[posNo] = durstr;
                }
            }
            // Each position gets one block made of a title row (the position number) and a text
            // row (its goods lines).
            foreach(var item in infos) {
                Element divEl = new Element("div");
                detailInfoDiv.Append(divEl);
                Element detailTitle = new Element("div").SetAttr("detail_title", string.Empty, true);
                Element detailText = new Element("div").SetAttr("detail_text", string.Empty, true);
                divEl.Append(detailTitle).Append(detailText);
                detailTitle.SetText(item.Key);
                detailText.SetText(item.Value);
            }
            detailInfoDiv.SetStyleAttr("display", "block");
        }

        /// <summary>
        /// Removing is_checked before replaying the click keeps OnClickDivPos from treating it as a
        /// deselect, so the panel is rebuilt in the new display type.
        /// </summary>
        [SelectChanged("[key=goods_info_display_type]")]
        void OnGoodsInfoDisPlayType(Element e) {
            var selectedEl = Q("[is_checked]");
            if(selectedEl != null && selectedEl.IsValid()) {
                selectedEl.RemoveAttr("is_checked");
                OnClickDivPos(selectedEl);
            }
        }

        #region 仓库分布展示相关逻辑
        /// <summary>
        /// Fits the warehouse outline into the legend container while keeping its aspect ratio,
        /// multiplied by magnification, and uses rect.Bottom as the available height. It stores
        /// ratio, the pixels per warehouse unit that all the later drawing uses.
        /// </summary>
        private void LoadDist(int magnification = 1) {
            Element areaEl = Q("#legend_area");
            Element containerEl = Q("#legend_container");
            RECT rect = containerEl.GetLocation(ElementAreas.SELF_RELATIVE);
            rect.Width -= 1;
            rect.Height -= 1;
            rect.Width = rect.Width * magnification;
            rect.Height = rect.Height * magnification;
            int width = (int)args.zoneDist["width"];
            int length = (int)args.zoneDist["length"];
            decimal ratioS = (decimal)width / length;
            decimal ratioL = (decimal)rect.Width / rect.Bottom;
            // A warehouse that is relatively wider than the box fills the width and is centred
            // vertically; otherwise it fills the height and is centred horizontally. For a 400x200
            // box and a 100x20 warehouse, ratioS is 5 and ratioL is 2, giving a 400x80 area with
            // top 60 and a ratio of 4.
            if(ratioS > ratioL) {
                areaEl.SetStyleAttr("width", rect.Width + "px");
                int areaHeight = (int)(rect.Width / ratioS);
                areaEl.SetStyleAttr("height", areaHeight + "px");
                areaEl.SetStyleAttr("top", (rect.Bottom - areaHeight) / 2 + "px");
                ratio = (decimal)rect.Width / width;
            } else {
                areaEl.SetStyleAttr("height", rect.Bottom + "px");
                int areaWidth = (int)(rect.Bottom * ratioS);
                areaEl.SetStyleAttr("width", areaWidth + "px");
                areaEl.SetStyleAttr("left", (rect.Width - areaWidth) / 2 + "px");
                ratio = (decimal)rect.Bottom / length;
            }
            var subZones = (List<object>)args.zoneDist["sub_zones"];
            foreach(IDictionary<string, object> subZone in subZones) {
                int subZoneId = (int)subZone["id"];
                int direction = (int)subZone["direction"];
                int shelfDir = (int)subZone["shelf_dir"];
                int rows = (int)subZone["rows"];
                int columns = (int)subZone["columns"];
                decimal rowSpace = (decimal)subZone["row_space"];
                decimal shelfLength = (decimal)subZone["shelf_length"];
                decimal shelfWidth = (decimal)subZone["shelf_width"];
                decimal subZoneX = subZone["x"].ToDecimal(0);
                decimal subZoneY = subZone["y"].ToDecimal(0);
                // A non-zero close_entry draws a line across the rows and their aisles. For 5
                // rows, shelf width 2, aisle width 3 and shelf direction 1, there are 5 >> 1 = 2
                // aisles, so the length is 6 + 10 = 16.
                int closeEntry = (int)subZone["close_entry"];
                if(closeEntry != 0) {
                    var entry = new CloseEntry();
                    int rate;
                    if(shelfDir == 1) {
                        rate = rows >> 1;
                    } else {
                        rate = (rows - 1) >> 1;
                    }
                    entry.length = rowSpace * rate + rows * shelfWidth;
                    Element closeDiv = new Element("div");
                    areaEl.Append(closeDiv, false);
                    entry.element = closeDiv;
                    // For direction 1, close_entry 1 puts a vertical line at the left edge of the
                    // sub-zone, and any other value puts it past the last column. Otherwise the
                    // line is horizontal, ends at subZoneX, and sits at the top edge or past the
                    // last column.
                    if(direction == 1) {
                        entry.horizontal = false;
                        closeDiv.SetAttr("vline", string.Empty, false);
                        if(closeEntry == 1) {
                            entry.x = subZoneX;
                            entry.y = subZoneY;
                        } else {
                            entry.x = subZoneX + columns * shelfLength;
                            entry.y = subZoneY;
                        }
                        closeDiv.SetStyleAttr("height", (int)(entry.length * ratio) + "px", false);
                    } else {
                        entry.horizontal = true;
                        closeDiv.SetAttr("hline", string.Empty, false);
                        if(closeEntry == 1) {
                            entry.x = subZoneX - entry.length;
                            entry.y = subZoneY;
                        } else {
                            entry.x = subZoneX - entry.length;
                            entry.y = subZoneY + columns * shelfLength;
                        }
                        closeDiv.SetStyleAttr("width", (int)(entry.length * ratio) + "px", false);
                    }
                    closeDiv.SetStyleAttr("left", (int)(entry.x * ratio) + "px", false);
                    closeDiv.SetStyleAttr("top", (int)(entry.y * ratio) + "px", false);
                }
                createGoodsShelf(areaEl, subZoneId, direction, shelfDir, rows, columns, shelfWidth, shelfLength, rowSpace, subZoneX, subZoneY);
            }
            areaEl.Update();
        }

        /// <summary>
        /// Direction 1 lays rows out top to bottom; any other direction lays them right to left
        /// from subZoneX.
        /// </summary>
        private void createGoodsShelf(Element areaEl, int subZoneId, int direction, int shelfDir, int rows, int columns, decimal shelfWidth, decimal shelfLength, decimal rowSpace, decimal subZoneX, decimal subZoneY) {
            if(direction == 1) {
                lengthwaysGoodsShelf(areaEl, subZoneId, direction, shelfDir, rows, columns, shelfWidth, shelfLength, rowSpace, subZoneX, subZoneY);
            } else {
                crosswiseGoodsShelf(areaEl, subZoneId, direction, shelfDir, rows, columns, shelfWidth, shelfLength, rowSpace, subZoneX, subZoneY);
            }
        }

        /// <summary>
        /// 纵向货架
        /// </summary>
        private void lengthwaysGoodsShelf(Element areaEl, int subZoneId, int direction, int shelfDir, int rows, int columns, decimal shelfWidth, decimal shelfLength, decimal rowSpace, decimal subZoneX, decimal subZoneY) {
            // Draws one block for each pair of back-to-back rows, plus single-width blocks for
            // rows left without a partner. Rows merged into the block before them are skipped, and
            // top adds the aisles and shelf widths before the row to the sub-zone origin.
            Element checkDiv = null;
            Element divEl = null;
            for(int i = 0; i < rows; i++) {
                // If the target row is one that gets skipped, the previous block, which covers it,
                // is marked. If the row is drawn, its own block replaces that choice below.
                if(checkDiv == null && subZoneId == args.subZoneId && i == args.row) {
                    checkDiv = divEl;
                }
                if(ignoreLengthways(shelfDir, rows, i)) {
                    continue;
                }
                string width = (int)(shelfLength * ratio * columns) + "px";
                int rate;
                string height = string.Empty;
                // For shelf direction 1, row 0 stands alone and rows pair up as (1,2), (3,4) and
                // so on, with (i + 1) >> 1 aisles before row i. For 5 rows, blocks are drawn at
                // rows 0, 1 and 3. For any other direction, pairs start at row 0, with i >> 1
                // aisles before row i.
                if(shelfDir == 1) {
                    rate = (i + 1) >> 1;
                    if(i == 0) {
                        height = (int)(shelfWidth * ratio) + "px";
                    } else if(i == rows - 1) {
                        height = (int)(shelfWidth * ratio) + "px";
                    } else {
                        height = (int)(2 * shelfWidth * ratio) + "px";
                    }
                } else {
                    rate = i >> 1;
                    if(i == rows - 1) {
                        height = (int)(shelfWidth * ratio) + "px";
                    } else {
                        height = (int)(2 * shelfWidth * ratio) + "px";
                    }
                }
                decimal top = rowSpace * rate + i * shelfWidth + subZoneY;
                Element rowDiv = new Element("div").SetAttr("sub_area", string.Empty, false);
                areaEl.Append(rowDiv, false);
                rowDiv.SetStyleAttr("width", width, false);
                rowDiv.SetStyleAttr("height", height, false);
                rowDiv.SetStyleAttr("left", (int)(subZoneX * ratio - 4) + "px", false);
                rowDiv.SetStyleAttr("top", (int)(top * ratio - 4) + "px", false);
                divEl = rowDiv;
                if(subZoneId == args.subZoneId && i == args.row) {
                    checkDiv = divEl;
                }
            }
            if(checkDiv != null) {
                checkDiv.SetAttr("is_show_wall", string.Empty, false);
            }
        }
        /// <summary>
        /// 横向货架
        /// </summary>
        private void crosswiseGoodsShelf(Element areaEl, int subZoneId, int direction, int shelfDir, int rows, int columns, decimal shelfWidth, decimal shelfLength, decimal rowSpace, decimal subZoneX, decimal subZoneY) {
            Element checkDiv = null;
            bool targetRowReached = false;
            // Rows go right to left: left subtracts the aisles and (j + 1) shelf widths from
            // subZoneX. Here a pair is drawn at its higher index, so a skipped row belongs to the
            // next block that is drawn.
            for(int j = 0; j < rows; j++) {
                // targetRowReached marks the next block drawn after the target row is reached, since that
                // block stands for this row.
                if(checkDiv == null && subZoneId == args.subZoneId && j == args.row) {
                    targetRowReached = true;
                }
                if(ignoreCrosswise(shelfDir, rows, j)) {
                    continue;
                }
                string height = (int)(shelfLength * ratio * columns) + "px";
                int rate;
                string width = string.Empty;
                // For shelf direction 1, row 0 stands alone and pairs (1,2), (3,4) are drawn at
                // their even index. For any other direction, pairs (0,1), (2,3) are drawn at their
                // odd index, and a final even row is drawn alone.
                if(shelfDir == 1) {
                    if(j != 0 && j != rows - 1) {
                        if(j % 2 == 1) {
                            continue;
                        }
                    }
                    rate = (j + 1) >> 1;
                    if(j == 0) {
                        width = (int)(shelfWidth * ratio) + "px";
                    } else if(j % 2 == 0) {
                        width = (int)(2 * shelfWidth * ratio) + "px";
                    } else if(j == rows - 1) {
                        width = (int)(shelfWidth * ratio) + "px";
                    }
                } else {
                    if(j != rows - 1) {
                        if(j % 2 == 0) {
                            continue;
                        }
                    }
                    rate = j >> 1;
                    if(j % 2 == 1) {
                        width = (int)(2 * shelfWidth * ratio) + "px";
                    } else {
                        width = (int)(shelfWidth * ratio) + "px";
                    }
                }
                decimal left = subZoneX - (rowSpace * rate + (j + 1) * shelfWidth);
                Element rowDiv = new Element("div").SetAttr("sub_area", string.Empty, false);
                areaEl.Append(rowDiv, false);
                rowDiv.SetStyleAttr("width", width, false);
                rowDiv.SetStyleAttr("height", height, false);
                rowDiv.SetStyleAttr("left", (int)(left * ratio - 4) + "px", false);
                rowDiv.SetStyleAttr("top", (int)(subZoneY * ratio - 4) + "px", false);
                if(targetRowReached && checkDiv == null) {
                    checkDiv = rowDiv;
                }
            }
            if(checkDiv != null) {
                checkDiv.SetAttr("is_show_wall", string.Empty, false);
            }
        }

        /// <summary>
        /// Reports the rows that the crosswise layout folds into the block drawn at the following
        /// index: middle odd rows for shelf direction 1, and every even row except the last for
        /// other directions.
        /// </summary>
        private bool ignoreCrosswise(int shelfDir, int rows, int row) {
            if(shelfDir == 1) {
                if(row != 0 && row != rows - 1) {
                    if(row % 2 == 1) {
                        return true;
                    }
                }
            } else {
                if(row != rows - 1) {
                    if(row % 2 == 0) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reports the rows that the lengthways layout folds into the previous block: even rows
        /// after the first for shelf direction 1, and odd rows after the first for other
        /// directions, including a last row of that parity.
        /// </summary>
        private bool ignoreLengthways(int shelfDir, int rows, int row) {
            if(shelfDir == 1) {
                if(row != 0 && row != rows - 1) {
                    if(row % 2 == 0) {
                        return true;
                    }
                }
                if(row == rows - 1) {
                    if(row % 2 == 0) {
                        return true;
                    }
                }
            } else {
                if(row != 0 && row != rows - 1) {
                    if(row % 2 == 1) {
                        return true;
                    }
                }
                if(row == rows - 1) {
                    if(row % 2 == 1) {
                        return true;
                    }
                }
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Geometry of a closed-end line in warehouse units: x and y give its start, length its
        /// span along the rows, horizontal its orientation, and element the div drawn for it.
        /// </summary>
        private class CloseEntry {
            public bool horizontal;
            public decimal x;
            public decimal y;
            public decimal length;
            public Element element;
        }
    }
}
