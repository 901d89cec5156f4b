/*
 * Shows a warehouse zone scaled into the window, with sub-zone rectangles and their rows, and lets
 * the user place position numbers at (sub-zone, row, column, layer) slots in three views chosen by
 * the window's "show" attribute: zone, side (layers by rows of one sub-zone) and arow (layers by
 * columns of one row). LoadZone runs once, reads the layout from the database and fills two maps
 * that every edit keeps in step through SetPositionCord and ClearCordPositions: slot to set of
 * position ids, and position id to slot. Every id those two helpers touch is recorded in
 * changedPositionSet, which drives both the close prompt and the save call. Row and side handlers
 * read the slot back from the DOM, using the layer element's index as layer and the cell's index
 * as column or row, so the views must be built in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control {
    [Htmlayout.Window(View = "setting/cargo/position_layout.html", Title = "货位分布管理", Style = Htmlayout.Style.WS_CLIPCHILDREN | Htmlayout.Style.WS_MAXIMIZEBOX, Width = 1024, Height = 600)]
    public class PositionLayoutWindow : BaseWindow<int> {

        #region UI event handlers
        /// <summary>
        /// Guards LoadZone so it runs only on the first size change; a second run would append
        /// duplicate elements and throw in subZoneMap.Add on an existing id.
        /// </summary>
        private bool loaded = false;
        /// <summary>
        /// Zone size from the server, in the same units as sub-zone x, y and shelf sizes; width
        /// maps to screen width and length to screen height.
        /// </summary>
        protected int zoneWidth, zoneLength;
        /// <summary>
        /// Position number to id, built from the server's "positions" object. positionIdMap below
        /// is its inverse, so two numbers with the same id would make ToDictionary throw.
        /// </summary>
        protected IDictionary<String, int> positionNoMap;
        protected IDictionary<int, String> positionIdMap;
        /// <summary>
        /// Sub-zone and row shown in the side or row view; the slot handlers build their
        /// coordinates from these rather than from the clicked element.
        /// </summary>
        protected int currentSubZoneId;
        protected int currentRowId;
        /// <summary>
        /// Set when the row view was opened from the side view, so Back or Escape returns there
        /// instead of to the zone view; cleared when that return happens.
        /// </summary>
        protected bool backSubZone = false;

        /// <summary>
        /// Geometry and grid size of one sub-zone, kept for the side and row views and for
        /// RefreshZone's row scan.
        /// </summary>
        protected class SubZoneInfo {
            public string subZoneNo;
            public int direction;
            public int shelfDir;
            public int rows, columns, layers;
            public decimal rowSpace, shelfLength, shelfWidth;
        }
        protected Dictionary<int, SubZoneInfo> subZoneMap = new Dictionary<int, SubZoneInfo>();

        protected class CloseEntry {
            public bool horizontal;
            public decimal x, y, length;
            public Element element;
        }

        /// <summary>
        /// Used as a dictionary key; default struct equality compares all four fields, so a
        /// coordinate built in a handler finds the entry stored by SetPositionCord. Handlers reuse
        /// one local and change its fields; each dictionary insert stores a copy.
        /// </summary>
        protected struct PosCord {
            public int subZoneId;
            public int row, column, layer;
        };
        /// <summary>
        /// Invariant: a slot is a key only while its set is non-empty, because SetPositionCord
        /// drops emptied sets and ClearCordPositions removes the key. ContainsKey therefore means
        /// "filled" in every view.
        /// </summary>
        protected Dictionary<PosCord, ISet<int>> cordPosMap = new Dictionary<PosCord, ISet<int>>();
        /// <summary>
        /// Inverse of cordPosMap: each position id sits at no more than one slot. An id absent here
        /// is unplaced.
        /// </summary>
        protected Dictionary<int, PosCord> posCordMap = new Dictionary<int, PosCord>();
        /// <summary>
        /// Ids touched since load or the last save, including ids that were cleared and now have no
        /// slot; OnSave sends all of them.
        /// </summary>
        protected HashSet<int> changedPositionSet = new HashSet<int>();

        /// <summary>
        /// Only maximizes; the layout is built later in OnContainerSizeChanged.
        /// </summary>
        protected override void OnLoad() {
            this.Maximize();
        }

        protected override bool OnWindowClosing() {
            // Closing proceeds at once when nothing changed; otherwise the user must confirm
            // discarding the edits.
            return changedPositionSet.Count == 0 || Confirm("修改还没保存,确定放弃并退出吗?", "旺店通ERP旗舰版");
        }

        [Event("#container", EventAttribute.BEHAVIOR_EVENT, (uint)BehaviorEvents.SIZE_CHANGED)]
        private void OnContainerSizeChanged() {
            if (!loaded) {
                LoadZone();
                loaded = true;
            }
        }

        /// <summary>
        /// Fetches the zone layout, scales it to fit the container with its aspect ratio kept,
        /// draws one div per sub-zone and per row, then registers every position's slot. It must
        /// run once only, since it appends elements and calls subZoneMap.Add.
        /// </summary>
        protected void LoadZone() {
            var zoneEl = Q("#zone");
            var containerLocation = Q("#container").GetLocation(ElementAreas.SELF_RELATIVE);
            // Trims 4 px from each dimension so the scaled zone stays inside the container.
            containerLocation.Width -= 4;
            containerLocation.Height -= 4;

            var result = (IDictionary<String, object>)DB.Call("setting.WarehousePosition.getZoneDist", args, true);
            zoneWidth = (int)result["width"];
            zoneLength = (int)result["length"];
            positionNoMap = ((IDictionary<String, object>)result["positions"]).ToDictionary(it => it.Key, it => (int)it.Value);
            positionIdMap = positionNoMap.ToDictionary(it => it.Value, it => it.Key);

            // Aspect ratios compared to pick which side of the container limits the scale.
            decimal zoneDimRate = (decimal)zoneWidth / zoneLength;
            decimal containerDimRate = (decimal)containerLocation.Width / containerLocation.Height;

            decimal zoneRadio;
            // Example: zone 200 wide by 100 long gives 2; container 1000 by 600 gives about 1.67.
            // The zone is relatively wider, so width is fixed at 1000, height becomes 1000 / 2 =
            // 500 px and the scale is 1000 / 200 = 5 px per unit. Otherwise height is fixed and
            // zoneRadio = height / length.
            if (zoneDimRate > containerDimRate) {
                zoneEl.SetStyleAttr("width", containerLocation.Width + "px");
                int zoneHeight = (int)(containerLocation.Width / zoneDimRate);
                zoneEl.SetStyleAttr("height", zoneHeight + "px");
                zoneRadio = (decimal)containerLocation.Width / zoneWidth;
            } else {
                zoneEl.SetStyleAttr("height", containerLocation.Height + "px");
                int zoneHeight = (int)(containerLocation.Height * zoneDimRate);
                // zoneHeight here holds the computed width: container height times the
                // width/length ratio.
                zoneEl.SetStyleAttr("width", zoneHeight + "px");
                zoneRadio = (decimal)containerLocation.Height / zoneLength;
            }


            // Each entry is a dictionary; the direct casts throw if a field is missing or of
            // another type, while x and y fall back to 0 through ToDecimal.
            var sub_zones = (List<object>)result["sub_zones"];
            foreach (IDictionary<String, object> sub_zone in sub_zones) {
                int subZoneId = (int)sub_zone["id"];
                string subZoneNo = (string)sub_zone["no"];
                int direction = (int)sub_zone["direction"];
                int shelfDir = (int)sub_zone["shelf_dir"];
                int rows = (int)sub_zone["rows"];
                int columns = (int)sub_zone["columns"];
                int layers = (int)sub_zone["layers"];
                decimal rowSpace = (decimal)sub_zone["row_space"];
                decimal shelfLength = (decimal)sub_zone["shelf_length"];
                decimal shelfWidth = (decimal)sub_zone["shelf_width"];
                decimal x = sub_zone["x"].ToDecimal(0.0m);
                decimal y = sub_zone["y"].ToDecimal(0.0m);

                var subZoneInfo = new SubZoneInfo()
                {
                    subZoneNo = subZoneNo,
                    direction = direction,
                    shelfDir = shelfDir,
                    rows = rows,
                    columns = columns,
                    layers = layers,
                    rowSpace = rowSpace,
                    shelfLength = shelfLength,
                    shelfWidth = shelfWidth,
                };

                // Throws on a repeated sub-zone id.
                subZoneMap.Add(subZoneId, subZoneInfo);

                // 计算小区域尺寸
                int middleRow;
                // middleRow here is the number of aisles (rowSpace gaps) across the whole
                // sub-zone. With shelfDir 1, row 0 stands alone and later rows pair up (1-2, 3-4),
                // so 4 rows give 4 >> 1 = 2 gaps; otherwise rows pair from 0 (0-1, 2-3), so 4 rows
                // give (4 - 1) >> 1 = 1 gap.
                if (shelfDir == 1) {
                    middleRow = rows >> 1;
                } else {
                    middleRow = (rows - 1) >> 1;
                }
                decimal subZoneX, subZoneY, subZoneWidth, subZoneHeight;

                // Direction 1 stacks rows top to bottom with columns running along x. Any other
                // value turns the sub-zone sideways: rows run along x, and x is treated as the
                // right edge, so the left edge is x minus the width.
                if (direction == 1) {
                    subZoneX = x;
                    subZoneY = y;
                    subZoneWidth = columns * shelfLength;
                    subZoneHeight = rowSpace * middleRow + rows * shelfWidth;
                } else {
                    subZoneWidth = rowSpace * middleRow + rows * shelfWidth;
                    subZoneHeight = columns * shelfLength;
                    subZoneX = x - subZoneWidth;
                    subZoneY = y;
                }

                var subZoneEl = new Element("div").SetAttr("subzone", subZoneId);
                zoneEl.Append(subZoneEl);

                subZoneEl.Append(new Element("text", subZoneNo));
                // The +1 offset and -2 size leave a 1 px inset on every side. Example: x 10, width
                // 20 at scale 5 gives left 51 px and width 98 px.
                subZoneEl.SetStyleAttr("left", (int)(subZoneX * zoneRadio + 1) + "px");
                subZoneEl.SetStyleAttr("top", (int)(subZoneY * zoneRadio + 1) + "px");
                subZoneEl.SetStyleAttr("width", (int)(subZoneWidth * zoneRadio - 2) + "px");
                subZoneEl.SetStyleAttr("height", (int)(subZoneHeight * zoneRadio - 2) + "px");

                // 0 means no closed entry; 1 marks the left side (direction 1) or top, any other
                // value the right or bottom. Only the attribute's presence is set.
                var closeEntry = (int)sub_zone["close_entry"];
                if (closeEntry != 0) {
                    string closeEntryName;
                    if (direction == 1) {
                        if (closeEntry == 1) {
                            closeEntryName = "close_left";
                        } else {
                            closeEntryName = "close_right";
                        }
                    } else {
                        if (closeEntry == 1) {
                            closeEntryName = "close_top";
                        } else {
                            closeEntryName = "close_bottom";
                        }
                    }
                    subZoneEl.SetAttr(closeEntryName, String.Empty);
                }

                var rowEls = new List<Element>();
                for (int tr = 0; tr < rows; tr++) {
                    // Row index is stored 0-based for handlers and shown 1-based in the title and
                    // text; subzone_id lets a double-click find the sub-zone without walking up
                    // the tree.
                    var rowEl = new Element("div").SetAttr("row", tr).SetAttr("subzone_id", subZoneId).SetAttr("title", tr + 1);
                    subZoneEl.Append(rowEl);

                    rowEl.Append(new Element("text", tr + 1));

                    // Per-row aisle count before row tr, matching the pairing above. Example with
                    // shelfDir 1, rowSpace 2, shelfWidth 1, tr 2: middleRow = 3 >> 1 = 1, so top =
                    // 2*1 + 2*1 = 4 units from the sub-zone's top.
                    if (direction == 1) {
                        if (shelfDir == 1) {
                            middleRow = (tr + 1) >> 1;
                        } else {
                            middleRow = tr >> 1;
                        }
                        subZoneY = rowSpace * middleRow + tr * shelfWidth;
                        rowEl.SetStyleAttr("left", "0px");
                        rowEl.SetStyleAttr("top", (int)(subZoneY * zoneRadio) + "px");
                        rowEl.SetStyleAttr("width", (int)(subZoneWidth * zoneRadio) + "px");
                        // Height one pixel short of the shelf width leaves a visible line between
                        // adjacent rows.
                        rowEl.SetStyleAttr("height", (int)(shelfWidth * zoneRadio - 1) + "px");
                    } else {
                        if (shelfDir == 1) {
                            middleRow = (tr + 1) >> 1;
                        } else {
                            middleRow = tr >> 1;
                        }
                        // Sideways sub-zones count rows from the right edge: row 0 takes the
                        // rightmost strip, since its left = width - (0 aisles + 1 shelf width).
                        subZoneX = subZoneWidth - (rowSpace * middleRow + (tr + 1) * shelfWidth);
                        rowEl.SetStyleAttr("top", "0px");
                        rowEl.SetStyleAttr("left", (int)(subZoneX * zoneRadio) + "px");
                        rowEl.SetStyleAttr("width", (int)(shelfWidth * zoneRadio - 1) + "px");
                        rowEl.SetStyleAttr("height", (int)(subZoneHeight * zoneRadio) + "px");
                    }
                }

                // Each entry is a list [id, row, column, layer]; a missing list skips the
                // sub-zone's positions.
                var positions = (List<object>)sub_zone["positions"];
                if (positions == null) {
                    continue;
                }

                foreach (List<object> position in positions) {
                    int positionId = (int)position[0];
                    // Ids not listed in the zone's position map are skipped, so every placed id
                    // can be turned back into a number by positionIdMap.
                    if (!positionIdMap.ContainsKey(positionId)) {
                        continue;
                    }
                    int row = (int)position[1];
                    int column = (int)position[2];
                    int layer = (int)position[3];
                    var posCord = new PosCord() {
                        subZoneId = subZoneId,
                        row = row,
                        column = column,
                        layer = layer
                    };
                    // Also adds the id to changedPositionSet; that set is cleared after the loop
                    // so loading alone leaves nothing to save.
                    SetPositionCord(positionId, posCord);
                }
            }

            RefreshZone();
            changedPositionSet.Clear();
        }

        /// <summary>
        /// Colours each row in the zone view by scanning its column-by-layer slots: bit 1 is set on
        /// finding an empty slot and bit 2 on a filled one, and the scan stops once both are seen
        /// (3). Status 0 happens only when columns or layers is 0, giving "unknown".
        /// </summary>
        private void RefreshZone() {
            // One coordinate value is reused and its fields overwritten on each step of the scan.
            var cord = new PosCord();
            var zoneEl = Q("#zone");
            foreach (var subZone in subZoneMap) {
                int subZoneId = subZone.Key;
                var subZoneEl = zoneEl.Q($"[subzone={subZoneId}]");
                cord.subZoneId = subZoneId;
                var info = subZone.Value;
                for (int r = 0; r < info.rows; r++) {
                    cord.row = r;
                    int status = 0;
                    for (int c = 0; c < info.columns && status != 3; c++) {
                        cord.column = c;
                        for (int l = 0; l < info.layers && status != 3; l++) {
                            cord.layer = l;
                            if (cordPosMap.ContainsKey(cord)) {
                                status |= 2;
                            } else {
                                status |= 1;
                            }
                        }
                    }
                    string s;
                    switch (status) {
                        case 1:
                            s = "empty";
                            break;
                        case 2:
                            s = "complete";
                            break;
                        case 3:
                            s = "part";
                            break;
                        default:
                            s = "unknown";
                            break;
                    }
                    subZoneEl.Q($"[row={r}]").SetAttr("status", s);
                }
            }
            zoneEl.Update();
        }

        /// <summary>
        /// Moves a position to a slot: takes it out of its old slot's set, removes that set if it
        /// became empty to keep the "key means filled" rule, then adds it to the target set. Moving
        /// to the same slot removes and re-adds it with the same result.
        /// </summary>
        private void SetPositionCord(int positionId, PosCord cord) {
            changedPositionSet.Add(positionId);
            if (posCordMap.ContainsKey(positionId)) {
                var oriCord = posCordMap[positionId];
                var set = cordPosMap[oriCord];
                set.Remove(positionId);
                if (set.Count == 0) {
                    cordPosMap.Remove(oriCord);
                }
            }
            posCordMap[positionId] = cord;
            if (cordPosMap.ContainsKey(cord)) {
                cordPosMap[cord].Add(positionId);
            } else {
                var set = new HashSet<int>();
                set.Add(positionId);
                cordPosMap[cord] = set;
            }
        }

        /// <summary>
        /// Unplaces every position at the slot. The ids stay in changedPositionSet without a slot,
        /// so the next save sends them with zero coordinates.
        /// </summary>
        private void ClearCordPositions(PosCord cord) {
            if (!cordPosMap.ContainsKey(cord)) {
                return;
            }
            ISet<int> set = cordPosMap[cord];
            cordPosMap.Remove(cord);
            set.ForEach((id) => {
                posCordMap.Remove(id);
                changedPositionSet.Add(id);
            });
        }

        [Click("#btn_back")]
        private void OnClickBack() {
            // Clears the slot hover text and the view title before switching views.
            Q("#fix_status").SetText(String.Empty);
            Q("#status").SetText(String.Empty);
            if (backSubZone) {
                LoadSubZone(currentSubZoneId);
                backSubZone = false;
            } else {
                // The zone view is refreshed here because row and side edits only redraw their own
                // view.
                RefreshZone();
                SetAttr("show", "zone");
            }
        }

        [KeyDown("body")]
        private void OnKeyDown(Element el, KeyArguments evt) {
            // Escape acts as Back; Delete clears the selected slot, and only in the row view.
            switch (evt.KeyCode) {
                case (uint)KeyArguments.KEY.ESCAPE:
                    OnClickBack();
                    break;
                case (uint)KeyArguments.KEY.DELETE:
                    ClearRowField();
                    break;
            }
        }

        [MouseDblClick("div[row]")]
        private void OnDblClickRow(Element row) {
            int subZoneId = row.AttrInt("subzone_id");
            int rowId = row.AttrInt("row");
            LoadRow(subZoneId, rowId);
        }

        /// <summary>
        /// Rebuilds the row view: one div per layer, each holding one div per column, appended in
        /// index order so handlers can recover layer and column from element indexes. Slot size is
        /// the smaller of the cell width and height minus 4, capped at 50. Example: 800 by 400 px,
        /// 5 layers, 20 columns gives min(40, 80) - 4 = 36 px.
        /// </summary>
        private void LoadRow(int subZoneId, int rowId) {
            SetAttr("show", "arow");

            var container = Q("#container");
            var containerLocation = container.GetLocation(ElementAreas.SELF_RELATIVE);

            var subZoneInfo = subZoneMap[subZoneId];

            var arowEl = Q("#arow");
            arowEl.Clear();

            int layerHeight = containerLocation.Height / subZoneInfo.layers;
            int posWidth = containerLocation.Width / subZoneInfo.columns;
            string eachPosSize = Math.Min(Math.Min(posWidth, layerHeight) - 4, 50) + "px";

            var cord = new PosCord() { subZoneId = subZoneId, row = rowId };

            for (int l = 0; l < subZoneInfo.layers; l++) {
                var layerEl = new Element("div").SetAttr("layer", String.Empty);
                arowEl.Append(layerEl);

                cord.layer = l;
                for (int c = 0; c < subZoneInfo.columns; c++) {
                    var posEl = new Element("div").SetAttr("pos", String.Empty);
                    layerEl.Append(posEl);

                    posEl.Append(new Element("text", c + 1), true);

                    cord.column = c;
                    if (cordPosMap.ContainsKey(cord)) {
                        posEl.SetAttr("filled", String.Empty);

                        var set = cordPosMap[cord];
                        int size = set.Count;

                        // A count badge appears only when more than one position shares the slot.
                        if (size > 1) {
                            posEl.Append(new Element("div", size), true);
                        }
                    }

                    posEl.SetStyleAttr("width", eachPosSize);
                    posEl.SetStyleAttr("height", eachPosSize);
                }
            }
            container.Update();

            // Title shows the sub-zone number and 1-based row; the current ids are stored for the
            // slot handlers that follow.
            Q("#fix_status").SetText(subZoneInfo.subZoneNo + "-" + (rowId + 1) + ":");
            currentSubZoneId = subZoneId;
            currentRowId = rowId;
        }

        /// <summary>
        /// Column and layer of the slot where a drag started in the row view; the column is reset
        /// to -1 after every mouse-up.
        /// </summary>
        protected int mouseDownPositionColumn = -1;
        protected int mouseDownPositionLayer;

        /// <summary>
        /// Hover shows the comma-joined position numbers at the slot, or clears the text when it is
        /// empty.
        /// </summary>
        [MouseEvent("div[pos]", (uint)MouseEvents.ENTER)]
        private void OnMouseEnterPosition(Element pos) {
            var layerEl = pos.Parent;
            var layer = layerEl.Index;
            var column = pos.Index;

            var positionCord = new PosCord() { subZoneId = currentSubZoneId, row = currentRowId, column = column, layer = layer };

            var statusVal = Q("#status");
            if (!cordPosMap.ContainsKey(positionCord)) {
                statusVal.SetValue(String.Empty);
            } else {
                var positionSet = cordPosMap[positionCord];
                var positionNoString = string.Join(",", positionSet.Select(id => positionIdMap[id]));
                statusVal.SetValue(positionNoString);
            }
        }

        /// <summary>
        /// Opens the input dialog prefilled with one of the slot's position numbers, then on OK
        /// spreads the chosen positions across the whole layer via AvgFill, from column 0 to the
        /// last column.
        /// </summary>
        [MouseDblClick("div[pos]")]
        private void OnDblClickPosition(Element pos) {
            pos.RemoveAttr("selected");

            var layerEl = pos.Parent;
            var layer = layerEl.Index;
            var positionCord = new PosCord() { subZoneId = currentSubZoneId, row = currentRowId, layer = layer, column = pos.Index };

            var curPos = String.Empty;
            if (cordPosMap.ContainsKey(positionCord)) {
                var firstPositionId = cordPosMap[positionCord].First();
                curPos = positionIdMap[firstPositionId];
            }
            var param = new PositionSmartInputParams() {
                PositionExits = (no) => { return positionNoMap.ContainsKey(no); },
                DefaultFirstPosition = curPos
            };
            if (DoModal<PositionSmartInputWindow, PositionSmartInputParams>(null, param) != IDOK) {
                return;
            }

            var selectedPositions = param.SelectedPositions;

            // The layer element's child count equals the sub-zone's column count, since LoadRow
            // built one child per column.
            int positionCount = layerEl.ChildrenCount;
            bool isAppend = param.Append;
            int posCounter = 0;
            int lastClearedColumn = -1;
            // The whole layer is redistributed from column 0 to the end. Without append, each
            // visited slot is cleared once on its first call, so slots chosen more than once keep
            // every new position placed there.
            AvgFill(0, positionCount - 1, selectedPositions.Count, (column, selected) => {
                // The lambda captures positionCord itself, so setting column here updates the same
                // local each call; SetPositionCord receives a copy.
                positionCord.column = column;
                if (!isAppend && column != lastClearedColumn) {
                    ClearCordPositions(positionCord);
                    lastClearedColumn = column;
                }
                if (selected) {
                    SetPositionCord(positionNoMap[selectedPositions[posCounter++]], positionCord);
                }
            });
            // Only the row view is redrawn; zone row statuses update on Back.
            RefreshRow();
        }

        /// <summary>
        /// Records the pressed slot and captures the mouse so the release reaches #arow even when
        /// it happens over another element.
        /// </summary>
        [MouseDown("#arow")]
        private bool OnMouseDownRow(Element arow, MouseArguments evt) {
            if (!evt.Target.Test("div[pos]")) {
                return false;
            }

            mouseDownPositionColumn = evt.Target.Index;
            mouseDownPositionLayer = evt.Target.Parent.Index;

            arow.SetCapture();
            return false;
        }

        /// <summary>
        /// Dragging a slot to another column of the same layer re-spreads the layer: the non-empty
        /// column groups from 0 up to the start are spread over 0 to the drop column, and those
        /// from the start to the end over the drop column to the last. Each column's ids move as
        /// one group.
        /// </summary>
        [MouseUp("#arow")]
        private bool OnMouseUpRow(Element arow, MouseArguments evt) {
            try {
                Element.ReleaseCapture();
                if (evt.Target == null || !evt.Target.Test("div[pos]")) {
                    return false;
                }
                var column = evt.Target.Index;
                var layer = evt.Target.Parent.Index;
                // Releasing on the start column or on another layer does nothing.
                if (column == mouseDownPositionColumn || layer != mouseDownPositionLayer) {
                    return false;
                }

                int cutBegin = mouseDownPositionColumn;
                if (!Confirm("对该层时行移调整吗?", "旺店通ERP旗舰版")) {
                    return false;
                }

                var positionCord = new PosCord() { subZoneId = currentSubZoneId, row = currentRowId, layer = layer };

                // Each entry is one column's ids as an array; empty columns are skipped, so the
                // groups are repacked without gaps.
                var leftPosList = new List<int[]>();
                var rightPosList = new List<int[]>();

                var subZoneInfo = subZoneMap[currentSubZoneId];

                for (int c = 0; c <= cutBegin; c++) {
                    positionCord.column = c;
                    if (!cordPosMap.ContainsKey(positionCord)) {
                        continue;
                    }
                    leftPosList.Add(cordPosMap[positionCord].ToArray());
                }

                for (int c = cutBegin; c < subZoneInfo.columns; c++) {
                    positionCord.column = c;
                    if (!cordPosMap.ContainsKey(positionCord)) {
                        continue;
                    }
                    rightPosList.Add(cordPosMap[positionCord].ToArray());
                }

                for (int c = 0; c < subZoneInfo.columns - 1; c++) {
                    positionCord.column = c;
                    ClearCordPositions(positionCord);
                }

                int posCounter = 0;
                if (leftPosList.Count > 0) {
                    // AvgFill picks as many slots as there are groups in the target range; groups
                    // are taken in order, one per picked slot.
                    AvgFill(0, column, leftPosList.Count, (c, selected) => {
                        if (selected) {
                            positionCord.column = c;
                            var posIdArray = leftPosList[posCounter++];
                            foreach (var posId in posIdArray) {
                                SetPositionCord(posId, positionCord);
                            }
                        }
                    });
                }
                if (rightPosList.Count > 0) {
                    posCounter = 0;
                    AvgFill(column, subZoneInfo.columns - 1, rightPosList.Count, (c, selected) => {
                        if (selected) {
                            positionCord.column = c;
                            var posIdArray = rightPosList[posCounter++];
                            foreach (var posId in posIdArray) {
                                SetPositionCord(posId, positionCord);
                            }
                        }
                    });
                }

                RefreshRow();
                return false;
            } finally {
                mouseDownPositionColumn = -1;
            }
        }

        /// <summary>
        /// Two-click range edit within one layer: the first click selects a slot, clicking it again
        /// deselects, and clicking in another layer moves the selection. A second click in the same
        /// layer opens the dialog and fills the range between the two slots.
        /// </summary>
        [MouseClick("div[pos]")]
        private void OnClickPosition(Element pos) {
            var arowEl = Q("#arow");
            Element posEl1 = arowEl.Q("div[pos][selected]");

            if (posEl1 == null) {
                pos.SetAttr("selected", String.Empty);
                return;
            }
            if (pos == posEl1) {
                pos.RemoveAttr("selected");
                return;
            }

            var layerEl1 = posEl1.Parent;
            var layerEl2 = pos.Parent;

            int layer1 = layerEl1.Index, layer2 = layerEl2.Index;
            if (layer1 != layer2) {
                posEl1.RemoveAttr("selected");
                pos.SetAttr("selected", String.Empty);
                return;
            }

            int pos1 = posEl1.Index, pos2 = pos.Index;

            var positionCord = new PosCord() { subZoneId = currentSubZoneId, row = currentRowId, layer = layer1, column = pos1 };

            var curPos = String.Empty;
            if (cordPosMap.ContainsKey(positionCord)) {
                var firstPositionId = cordPosMap[positionCord].First();
                curPos = positionIdMap[firstPositionId];
            }
            var param = new PositionSmartInputParams() {
                PositionExits = (no) => { return positionNoMap.ContainsKey(no); },
                DefaultFirstPosition = curPos
            };

            pos.SetAttr("selected", String.Empty);
            // The second slot is marked while the dialog is open and unmarked again on cancel.
            if (DoModal<PositionSmartInputWindow, PositionSmartInputParams>(null, param) != IDOK) {
                pos.RemoveAttr("selected");
                return;
            }

            var selectedPositions = param.SelectedPositions;
            bool isAppend = param.Append;
            if (!isAppend) {
                // step lets the range run right to left; the loop clears both ends inclusive and
                // stops after pos2.
                int step1 = pos1 <= pos2 ? 1 : -1;
                for (int column = pos1; ; column += step1) {
                    positionCord.column = column;
                    ClearCordPositions(positionCord);
                    if (column == pos2) {
                        break;
                    }
                }
            }
            int posCounter = 0;
            // Positions are placed in order from the first clicked slot toward the second, so a
            // right-to-left range fills right to left.
            AvgFill(pos1, pos2, selectedPositions.Count, (column, selected) => {
                if (selected) {
                    positionCord.column = column;
                    SetPositionCord(positionNoMap[selectedPositions[posCounter++]], positionCord);
                }
            });
            posEl1.RemoveAttr("selected");
            pos.RemoveAttr("selected");
            RefreshRow();
        }

        /// <summary>
        /// Updates the existing row-view cells in place from cordPosMap instead of rebuilding them,
        /// adding or updating the count badge and blanking it when a slot becomes empty.
        /// </summary>
        private void RefreshRow() {
            var positionCord = new PosCord() { subZoneId = currentSubZoneId, row = currentRowId };
            var arowEl = Q("#arow");
            for (int l = 0; l < arowEl.ChildrenCount; l++) {
                var layerEl = arowEl.Child(l);
                positionCord.layer = l;

                for (int c = 0; c < layerEl.ChildrenCount; c++) {
                    positionCord.column = c;
                    var posEl = layerEl.Child(c);
                    var sizeEl = posEl.Q("div");
                    if (cordPosMap.ContainsKey(positionCord)) {
                        posEl.SetAttr("filled", false);

                        var set = cordPosMap[positionCord];
                        int size = set.Count;

                        if (size > 1) {
                            if (sizeEl == null) {
                                sizeEl = new Element("div", size);
                                posEl.Append(sizeEl, true);
                            } else {
                                sizeEl.SetText(size);
                            }
                        }
                    } else {
                        posEl.RemoveAttr("filled", false);
                        if (sizeEl != null) {
                            sizeEl.SetText(String.Empty);
                        }

                    }
                }
            }
            arowEl.Update();
        }

        /// <summary>
        /// Spreads selectPosCount items over the inclusive slot range fromIndex..toIndex, walking
        /// in either direction and calling choose(slot, true) once for each item placed. Slots get
        /// choose(slot, false) when skipped; in the spreading branches slots after the last item
        /// get no call at all.
        /// </summary>
        private void AvgFill(int fromIndex, int toIndex, int selectPosCount, Action<int, bool> choose) {
            int step = fromIndex <= toIndex ? 1 : -1;
            int slotCount = (toIndex - fromIndex) * step + 1;

            // No items: every slot is reported unselected.
            if (selectPosCount == 0) {
                Iterate(fromIndex, toIndex, step, i => {
                    choose(i, false);
                    return true;
                });
                return;
            }
            // A single item goes to the middle slot and every other slot gets false. The middle is
            // offset from fromIndex in the direction of step.
            if (selectPosCount == 1) {
                int middleIndex = fromIndex + step * (slotCount / 2);
                Iterate(fromIndex, middleIndex, step, i => {
                    if (i == middleIndex) {
                        return true;
                    } else {
                        choose(i, false);
                        return true;
                    }
                });
                choose(middleIndex, true);
                Iterate(middleIndex, toIndex, step, i => {
                    if (i == middleIndex) {
                        return true;
                    } else {
                        choose(i, false);
                        return true;
                    }
                });
                return;
            }

            // More slots than items, at least 2 items: rate = (items - 1) / (slots - 1) and an
            // error term picks evenly spaced slots, and the last slot is always taken. Example
            // with 5 slots and 3 items: rate 0.5, threshold 0.25; the term runs 0, 0.5, 0, 0.5, so
            // slots 0, 2 and 4 are chosen and 1 and 3 skipped.
            if (slotCount > selectPosCount) {
                // 需要删除一部分位置
                int c = selectPosCount;
                double rate = (double)(c - 1) / (slotCount - 1);
                double middleRate = rate / 2;
                double loopRate = 0.0;
                int idx = fromIndex;
                while (c > 0) {
                    if (loopRate < middleRate || idx == toIndex) {
                        choose(idx, true);
                        idx += step;
                        c--;
                        loopRate += (1 - rate);
                    } else {
                        choose(idx, false);
                        idx += step;
                        loopRate -= rate;
                    }
                }
            } else {
                // 需要添加一部分位置
                int c = selectPosCount;
                double rate = (double)c / slotCount;
                double middleRate = rate / 2;
                double loopRate = rate;
                int idx = fromIndex;
                while (c > 0) {
                    if (loopRate > middleRate || idx == toIndex) {
                        choose(idx, true);
                        c--;
                        loopRate--;
                    } else {
                        idx += step;
                        loopRate += rate;
                    }
                }
            }
        }

        /// <summary>
        /// Only in the row view and only with a selected slot: unplaces its positions and clears
        /// its filled and selected marks directly rather than through RefreshRow.
        /// </summary>
        private void ClearRowField() {
            if (Attr("show") != "arow") {
                return;
            }
            var arowEl = Q("#arow");
            var posEl1 = arowEl.Q("div[pos][selected]");
            if (posEl1 == null) {
                return;
            }
            var layerEl1 = posEl1.Parent;
            int layer1 = layerEl1.Index;
            int pos1 = posEl1.Index;

            var positionCord = new PosCord() { subZoneId = currentSubZoneId, row = currentRowId, layer = layer1, column = pos1 };
            ClearCordPositions(positionCord);

            posEl1.RemoveAttr("filled").RemoveAttr("selected");
        }

        [MouseDblClick("div[subzone]")]
        private void OnDblClickSubZone(Element el) {
            int subZoneId = el.AttrInt("subzone");
            LoadSubZone(subZoneId);
        }

        /// <summary>
        /// Rebuilds the side view: one div per layer, each with one cell per row, all at column 0.
        /// Width is shared by rows plus aisle gaps so the gaps fit. Example: 6 rows with shelfDir 1
        /// give 3 gaps, so the width is divided by 9.
        /// </summary>
        private void LoadSubZone(int subZoneId) {
            SetAttr("show", "side");

            var container = Q("#container");
            var containerLocation = container.GetLocation(ElementAreas.SELF_RELATIVE);

            var subZoneInfo = subZoneMap[subZoneId];

            var side = Q("#side");
            side.Clear();

            int dir = subZoneInfo.shelfDir;
            int middleRow;
            if (dir == 1) {
                middleRow = subZoneInfo.rows >> 1;
            } else {
                middleRow = (subZoneInfo.rows - 1) >> 1;
            }

            int rowWidth = containerLocation.Width / (subZoneInfo.rows + middleRow);
            int layerHeight = containerLocation.Height / subZoneInfo.layers;
            string eachPosSize = (Math.Min(Math.Min(rowWidth, layerHeight) - 4, 50)) + "px";

            // The side view reads and shows only column 0 of each row.
            var positionCord = new PosCord() { subZoneId = subZoneId, column = 0 };

            for (int l = 0; l < subZoneInfo.layers; l++) {
                var layerEl = new Element("div").SetAttr("slayer", String.Empty);
                side.Append(layerEl);

                positionCord.layer = l;
                for (int r = 0; r < subZoneInfo.rows; r++) {
                    var posEl = new Element("div").SetAttr("spos", String.Empty);
                    layerEl.Append(posEl);

                    posEl.Append(new Element("text", r + 1), true);

                    positionCord.row = r;
                    if (cordPosMap.ContainsKey(positionCord)) {
                        posEl.SetAttr("filled", String.Empty);

                        var set = cordPosMap[positionCord];
                        int size = set.Count;

                        if (size > 1) {
                            posEl.Append(new Element("div", size), true);
                        }
                    }
                    posEl.SetStyleAttr("width", eachPosSize);
                    posEl.SetStyleAttr("height", eachPosSize);

                    // A left margin one cell wide stands for an aisle, placed before the same rows
                    // as in the zone drawing: odd rows for shelfDir 1 (1, 3, 5), otherwise even
                    // rows from 2.
                    if (dir == 1) {
                        if ((r & 1) == 1) {
                            posEl.SetStyleAttr("margin-left", eachPosSize);
                        }
                    } else {
                        if ((r & 1) == 0 && r >= 2) {
                            posEl.SetStyleAttr("margin-left", eachPosSize);
                        }
                    }
                }
            }
            container.Update();

            Q("#fix_status").SetText(subZoneInfo.subZoneNo + ":");
            // currentRowId is left unchanged; side handlers take the row from the cell index.
            currentSubZoneId = subZoneId;
        }

        /// <summary>
        /// Hover shows the position numbers at column 0 of the hovered row and layer, like the row
        /// view's hover.
        /// </summary>
        [MouseEvent("div[spos]", (uint)MouseEvents.ENTER)]
        private void OnMouseEnterSubZoneSidePosition(Element pos) {
            var layerEl1 = pos.Parent;
            var layer1 = layerEl1.Index;
            var row = pos.Index;

            var positionCord = new PosCord() { subZoneId = currentSubZoneId, row = row, column = 0, layer = layer1 };

            var statusVal = Q("#status");
            if (!cordPosMap.ContainsKey(positionCord)) {
                statusVal.SetValue(String.Empty);
            } else {
                var positionSet = cordPosMap[positionCord];
                var positionNoString = string.Join(",", positionSet.Select(id => positionIdMap[id]));
                statusVal.SetValue(positionNoString);
            }
        }

        /// <summary>
        /// Visits start to end inclusive in the direction of step's sign, moving by step each time,
        /// and stops early when output returns false; a step of 0 visits nothing. Example: start 3,
        /// end 9, step 2 visits 3, 5, 7, 9.
        /// </summary>
        private void Iterate(int start, int end, int step, Func<int, bool> output) {
            if (step == 0) {
                return;
            }
            if (step < 0) {
                for (int i = start; i >= end; i += step) {
                    if (!output(i)) {
                        return;
                    }
                }
            } else {
                for (int i = start; i <= end; i += step) {
                    if (!output(i)) {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Same in-place redraw as RefreshRow, but for the side view, using each cell's index as
        /// the row and column 0.
        /// </summary>
        private void RefreshSubZoneSide() {
            var positionCord = new PosCord() { subZoneId = currentSubZoneId, row = currentRowId, column = 0 };
            var side = Q("#side");
            for (int l = 0; l < side.ChildrenCount; l++) {
                var layerEl = side.Child(l);
                positionCord.layer = l;

                for (int r = 0; r < layerEl.ChildrenCount; r++) {
                    positionCord.row = r;
                    var posEl = layerEl.Child(r);
                    var sizeEl = posEl.Q("div");
                    if (cordPosMap.ContainsKey(positionCord)) {
                        posEl.SetAttr("filled", false);

                        var set = cordPosMap[positionCord];
                        int size = set.Count;

                        if (size > 1) {
                            if (sizeEl == null) {
                                sizeEl = new Element("div", size);
                                posEl.Append(sizeEl, true);
                            } else {
                                sizeEl.SetText(size);
                            }
                        }
                    } else {
                        posEl.RemoveAttr("filled", false);
                        if (sizeEl != null) {
                            sizeEl.SetText(String.Empty);
                        }

                    }
                }
            }
            side.Update(true);
        }

        /// <summary>
        /// Pattern fill across rows: first click picks row1, a second click in the same layer picks
        /// row2, and row2 - row1 becomes the stride. Rows from row2 onward at that stride, up to
        /// the last row or down to row 0, are marked. On confirm, following position numbers are
        /// generated into the rows past row2.
        /// </summary>
        [MouseClick("div[spos]")]
        private void OnClickSubZoneSidePosition(Element pos) {
            var side = Q("#side");
            Element posEl1 = side.Q("div[spos][selected]");

            if (posEl1 == null) {
                pos.SetAttr("selected", String.Empty);
                return;
            }
            if (pos == posEl1) {
                pos.RemoveAttr("selected");
                return;
            }

            var layerEl1 = posEl1.Parent;
            var layerEl2 = pos.Parent;

            int layer1 = layerEl1.Index, layer2 = layerEl2.Index;
            if (layer1 != layer2) {
                posEl1.RemoveAttr("selected");
                pos.SetAttr("selected", String.Empty);
                return;
            }

            var subZoneInfo = subZoneMap[currentSubZoneId];

            int row1 = posEl1.Index, row2 = pos.Index;
            int step = row2 - row1;
            // Example: row1 1, row2 3 and 10 rows give step 2 and end 9, so rows 3, 5, 7, 9 are
            // marked and rows 5, 7, 9 are filled.
            int end = step > 0 ? subZoneInfo.rows - 1 : 0;
            Iterate(row2, end, step, (row) => {
                layerEl1.Child(row).SetAttr("selected", String.Empty);
                return true;
            });
            if (!Confirm("将自动填充所选行，请确认!", "旺店通ERP旗舰版")) {
                foreach (var el in layerEl1.A("[selected]")) {
                    el.RemoveAttr("selected");
                }
                return;
            }
            var positionCord = new PosCord() { subZoneId = currentSubZoneId, layer = layer1 };

            int totalFillCount = 0;

            // The fill runs for every column of the sub-zone, although the side view shows only
            // column 0.
            for (int c = 0; c < subZoneInfo.columns; c++) {
                positionCord.column = c;

                // Target rows past row2 are cleared first, even in columns where no pattern is
                // found below.
                Iterate(row2 + step, end, step, (row) => {
                    positionCord.row = row;
                    ClearCordPositions(positionCord);
                    return true;
                });

                positionCord.row = row1;
                if (!cordPosMap.ContainsKey(positionCord)) {
                    continue;
                }
                // 起始行数据
                var set1 = cordPosMap[positionCord];
                if (set1.Count == 0) {
                    continue;
                }

                positionCord.row = row2;
                if (!cordPosMap.ContainsKey(positionCord)) {
                    continue;
                }
                // 终止行数据
                var set2 = cordPosMap[positionCord];
                if (set2.Count == 0) {
                    continue;
                }

                // Numbers at row1 and row2 are sorted and paired by index; extra numbers in the
                // longer list have no partner and are ignored.
                var posNoList1 = set1.Select(id => positionIdMap[id]).ToList();
                var posNoList2 = set2.Select(id => positionIdMap[id]).ToList();

                posNoList1.Sort();
                posNoList2.Sort();

                for (int i = 0; i < posNoList1.Count; i++) {
                    if (i >= posNoList2.Count) {
                        continue;
                    }
                    var start = posNoList1[i];
                    var end2 = posNoList2[i];

                    // The pair defines a rule; each call to NextPosition gives the number placed
                    // in the next target row. The walk stops at the first result that is empty or
                    // is not a known position.
                    var rule = PositionSmartInputWindow.ParsePosition(start, end2);
                    if (rule == null) {
                        continue;
                    }
                    Iterate(row2 + step, end, step, (row) => {
                        var next = PositionSmartInputWindow.NextPosition(rule);
                        if (next == String.Empty || !positionNoMap.ContainsKey(next)) {
                            return false;
                        }
                        positionCord.row = row;
                        SetPositionCord(positionNoMap[next], positionCord);
                        ++totalFillCount;
                        return true;
                    });
                }
            }
            foreach (var el in layerEl1.A("[selected]")) {
                el.RemoveAttr("selected");
            }
            RefreshSubZoneSide();

            // Reports how many positions were placed by the fill.
            Alert($"完成{totalFillCount}个货位填充", false, "旺店通ERP旗舰版");
        }

        [MouseDblClick("div[spos]")]
        private void OnDblClickSubZoneSidePosition(Element pos) {
            // Opens the row view for the double-clicked row and sets the flag so Back returns to
            // this side view.
            int row = pos.Index;
            LoadRow(currentSubZoneId, row);
            backSubZone = true;
        }

        [Click("#btn_save")]
        private void OnSave() {
            if (changedPositionSet.Count == 0) {
                Alert("没有修改,无需保存", false, "旺店通ERP旗舰版");
                return;
            }

            // One [id, sub-zone, row, column, layer] array per changed id; ids with no slot keep
            // the default zeros after the id.
            var list = new List<int[]>();
            foreach (int positionId in changedPositionSet) {
                int[] args = new int[5];
                args[0] = positionId;
                if (posCordMap.ContainsKey(positionId)) {
                    var cord = posCordMap[positionId];
                    args[1] = cord.subZoneId;
                    args[2] = cord.row;
                    args[3] = cord.column;
                    args[4] = cord.layer;
                }
                list.Add(args);
            }

            DB.Call("setting.WarehousePosition.savePositionLayout", list);
            // Cleared only after the database call returns, so if it throws the changes stay
            // pending.
            changedPositionSet.Clear();

            Alert("保存成功", false, "旺店通ERP旗舰版");
        }

        #endregion
    }
}
