/*
 * Draws a picking zone's floor plan as positioned div elements and is meant to be subclassed.
 * OnLoad fills the zone list with the warehouse's zones of types 2, 3 and 6. It restores the last
 * zone per warehouse from Cfg key "pick_zone_activity_" plus the warehouse id, then maximizes the
 * window. A warehouse or zone change goes through OnZoneChange, which calls OnZoneChanging,
 * LoadDist, OnZoneChanged and statisticSalesPack in that order. LoadDist fetches the zone layout,
 * scales it to the container and rebuilds shelves, cells and close entries. It also refills posMap
 * (grid cell to geometry) and positionMap (position id to cell) for subclasses. The first draw
 * waits for a container size change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
	public class PickZoneMapWindow<T> : BaseWindow<T> {
		protected int warehouseId;
		protected int zoneId;
		protected int zoneWidth;
		protected int zoneHeight;
		/// <summary>
		/// Pixels per zone unit, set by LoadDist and used for every drawn coordinate.
		/// </summary>
		protected decimal ratio;
		protected IDictionary<string, object> zoneDist;
		/// <summary>
		/// Set after the first size-triggered draw so that later resizes do not redraw.
		/// </summary>
		protected bool loaded;

		/// <summary>
		/// One entry per sub-zone cell; each value owns a div that the next LoadDist disposes.
		/// </summary>
		protected Dictionary<PosCord, PosInfo> posMap = new Dictionary<PosCord, PosInfo>();
		/// <summary>
		/// Holds only positions whose cell exists in posMap.
		/// </summary>
		protected Dictionary<int, PosCord> positionMap = new Dictionary<int, PosCord>();
		protected List<CloseEntry> closeEntrys = new List<CloseEntry>();

		protected override void OnLoad() {
			var warehouseIdEl = this.Field("warehouse_id");
			warehouseId = warehouseIdEl.IntegerValue;
			var zoneIdEl = this.Field("zone_id");
			var zoneTypeList = new List<int> { 2, 3, 6 };
			zoneIdEl.DbBindSelect("setting.WarehousePosition.getZoneListByTypes", warehouseId, zoneTypeList);
			zoneId = Model.LDB.Cfg.Get("pick_zone_activity_" + warehouseId, 0);
			// A stored 0 means no zone was saved for this warehouse, so the zone select's current
			// value is used.
			if (zoneId == 0) {
				zoneId = zoneIdEl.IntegerValue;
			}
			zoneIdEl.SetValue(zoneId);
			this.Maximize();
		}

		[SelectChanged("[field=warehouse_id]")]
		void OnWarehouseChange(Htmlayout.Element e) {
			warehouseId = e.IntegerValue;
			var zoneIdEl = this.Field("zone_id");
			var zoneTypeList = new List<int> { 2, 3, 6 };
			zoneIdEl.DbBindSelect("setting.WarehousePosition.getZoneListByTypes", warehouseId, zoneTypeList);
			int storedZoneId = Model.LDB.Cfg.Get("pick_zone_activity_" + warehouseId, 0);
			if (storedZoneId == 0) {
				storedZoneId = zoneIdEl.IntegerValue;
			}
			zoneIdEl.SetValue(storedZoneId);
			// Calling OnZoneChange directly makes the map, the saved choice and the subclass hooks
			// follow the new warehouse.
			OnZoneChange(zoneIdEl);
		}

		[SelectChanged("[field=zone_id]")]
		void OnZoneChange(Htmlayout.Element e)
		{
			int newZoneId = e.IntegerValue;
			// OnZoneChanging gets the new id while zoneId still holds the old one.
			OnZoneChanging(newZoneId);
			zoneId = newZoneId;
			Model.LDB.Cfg.Set("pick_zone_activity_" + warehouseId, zoneId);
			LoadDist();

			OnZoneChanged();
			statisticSalesPack();
		}
		protected virtual void OnZoneChanging(int newZoneId)
		{
		}
		protected virtual void OnZoneChanged()
		{
		}
		protected virtual void statisticSalesPack()
		{
		}
		[Event("#container", EventAttribute.BEHAVIOR_EVENT, (uint)BehaviorEvents.SIZE_CHANGED)]
		void OnContainerSizeChanged()
		{
			// Draws only once, after the container first reports a size, and only when a zone is
			// known.
			if (loaded || zoneId == 0)
				return;

			LoadDist();
			loaded = true;
		}

		/// <summary>
		/// magnification multiplies the available width and height before the zone is fitted. Old
		/// elements are disposed before the maps are cleared, and OnClearMap lets subclasses drop
		/// their own.
		/// </summary>
		protected void LoadDist(int magnification = 1)
		{
			posMap.ForEach(it => {
				it.Value.element.Dispose();
			});
			posMap.Clear();
			positionMap.Clear();
			closeEntrys.ForEach(it => { it.element.Dispose(); });
			closeEntrys.Clear();
			OnClearMap();

			var areaEl = Q("#pick_area");
			areaEl.Clear();
			var divEl = Q("#container_div");
			if (divEl == null) {
				divEl = Q("#container");
			}
			var rc = divEl.GetLocation(Htmlayout.ElementAreas.SELF_RELATIVE);
			// The container rectangle is shrunk by one pixel in each dimension.
			--rc.Width;
			--rc.Height;

			rc.Width = rc.Width * magnification;
			rc.Height = rc.Height * magnification;
			try {
				zoneDist = (IDictionary<string, object>)DB.Call("setting.WarehousePosition.getZoneDist", zoneId);
			}
			catch (Exception e) {
				// These known zone messages are shown and nothing is drawn. Any other exception
				// clears zoneDist, so the previous zone is not drawn again, and a server error is
				// shown as well.
				if (e.Message == "货区不存在,请切换仓库后重选货区" || e.Message == "货区不是拣货区" || e.Message == "货区不是拣货区") {
					Alert(e.Message);
					return;
				}
				zoneDist = null;
				if (e is DbException) {
					Alert(e.Message);
				}
			}
			if (zoneDist == null)
				return;

			// Fits the zone into the container keeping its aspect ratio. The rectangle's Bottom
			// serves as the height. Example: zone 200x100 (ratio 2) in 800x600 (1.33) is wider, so
			// the area is 800px by 400px and ratio = 800/200 = 4.
			zoneWidth = (int)zoneDist["width"];
			zoneHeight = (int)zoneDist["length"];
			var ratioW = (decimal)zoneWidth / zoneHeight;
			var ratioW1 = (decimal)rc.Width / rc.Bottom;
			if (ratioW > ratioW1)
			{
				areaEl.SetStyleAttr("width", rc.Width + "px");
				var decHeight = (int)(rc.Width / ratioW);
				areaEl.SetStyleAttr("height", decHeight + "px");
				ratio = (decimal)rc.Width / zoneWidth;
			}
			else
			{
				areaEl.SetStyleAttr("height", rc.Bottom + "px");
				var decWidth = (int)(rc.Bottom * ratioW);
				areaEl.SetStyleAttr("width", decWidth + "px");
				ratio = (decimal)rc.Bottom / zoneHeight;
			}

			var actPosition = new Dictionary<PosCord, bool>();

			var subZones = (List<object>)zoneDist["sub_zones"];
			foreach (IDictionary<string, object> zone in subZones) {
				var subZoneId = (int)zone["id"];
				var direction = (int)zone["direction"];
				var shelfDir = (int)zone["shelf_dir"];
				var rows = (int)zone["rows"];
				var columns = (int)zone["columns"];
				var layers = (int)zone["layers"];
				decimal rowSpace = (decimal)zone["row_space"];
				var shelfLength = (decimal)zone["shelf_length"];
				var shelfWidth = (decimal)zone["shelf_width"];

				var subZoneX = zone["x"].ToDecimal(0);
				var subZoneY = zone["y"].ToDecimal(0);

				// wallStyle is one shelf's depth in pixels and wallLength one column's length.
				var wallStyle = (int)(shelfWidth * ratio) + "px";
				var wallLength = (int)(shelfLength * ratio) + "px";

				// A nonzero close_entry draws a line across one end of the sub-zone that spans all
				// rows and the aisles between them. Example: rows 5, shelfDir 1, rowSpace 2,
				// shelfWidth 1 give more = 2 and length 2*2 + 5*1 = 9.
				var closeEntry = (int)zone["close_entry"];
				if (closeEntry != 0) {
					var ce = new CloseEntry();
					int more;
					if (shelfDir == 1) {
						more = rows >> 1;
					}
					else {
						more = (rows - 1) >> 1;
					}
					ce.length = rowSpace * more + rows * shelfWidth;
					var ceEl = new Htmlayout.Element("div");
					areaEl.Append(ceEl, false);
					ce.element = ceEl;

					// Direction 1 stacks rows downward from subZoneY, so a vertical line sits at
					// the start or end of the columns. Otherwise rows extend left of subZoneX, so
					// a horizontal line starts at subZoneX - length, at the top or after all
					// columns.
					if (direction == 1) {
						ce.horizontal = false;
						ceEl.SetAttr("vline", string.Empty, false);
						if (closeEntry == 1) {
							ce.x = subZoneX;
							ce.y = subZoneY;
						}
						else {
							ce.x = subZoneX + columns * shelfLength;
							ce.y = subZoneY;
						}
						ceEl.SetStyleAttr("height", (int)(ce.length * ratio) + "px", false);
					}
					else {
						ce.horizontal = true;
						ceEl.SetAttr("hline", string.Empty, false);
						if (closeEntry == 1) {
							ce.x = subZoneX - ce.length;
							ce.y = subZoneY;
						}
						else {
							ce.x = subZoneX - ce.length;
							ce.y = subZoneY + columns * shelfLength;
						}
						ceEl.SetStyleAttr("width", (int)(ce.length * ratio) + "px", false);
					}
					ceEl.SetStyleAttr("left", (int)(ce.x * ratio) + "px", false);
					ceEl.SetStyleAttr("top", (int)(ce.y * ratio) + "px", false);

					closeEntrys.Add(ce);
				}

				createGoodsShelf(areaEl, direction, shelfDir, rows, columns, shelfWidth, shelfLength, rowSpace, subZoneX, subZoneY);

				// wallPos stays 0 without a close entry, otherwise 1 or 2, chosen by whether
				// shelfDir matches the entry's side. The expression 3 - x at the end of each row
				// swaps 1 and 2 for both wallPos and dir.
				var wallPos = 0;
				if (closeEntry > 0) {
					wallPos = (shelfDir == (closeEntry == 1 ? 1 : 0)) ? 1 : 2;
				}
				var dir = shelfDir;
				for (int rowIndex = 0; rowIndex < rows; ++rowIndex) {
					for (int columnIndex = 0; columnIndex < columns; ++columnIndex) {
						var cord = new PosCord{
							subZoneId = subZoneId,
							row = rowIndex,
							column = columnIndex
						};
						var info = new PosInfo();
						info.length = shelfWidth;
						var posEl =  new Htmlayout.Element("div").SetAttr("pos", string.Empty, false);
						info.element = posEl;
						areaEl.Append(posEl, false);
						posEl.SetData("sub_zone_id", subZoneId, false);
						posEl.SetData("row", rowIndex, false);
						posEl.SetData("columns", columns, false);
						posEl.SetData("layers", layers, false);
						posEl.SetData("wall_pos", wallPos, false);
						posEl.SetData("now_shelf_dir", dir, false);

						if (direction == 1) {
							info.width = shelfLength;
							info.height = shelfWidth;
							posEl.SetStyleAttr("width", wallLength, false);
							posEl.SetStyleAttr("height", wallStyle, false);

							// more counts the aisles above this row. For shelfDir 1 an aisle
							// follows row 0 and rows pair as 1-2, 3-4; otherwise rows pair as 0-1,
							// 2-3. Example: shelfDir 1, row 3, rowSpace 2, shelfWidth 1 gives more
							// 2, y = 4 + 3 + subZoneY.
							int more;
							if (shelfDir == 1) {
								more = (rowIndex + 1) >> 1;
							}
							else {
								more = rowIndex >> 1;
							}

							var y = (rowSpace * more + rowIndex * shelfWidth) + subZoneY;
							info.y = y;
							posEl.SetStyleAttr("top", (int)(y * ratio) + "px", false);

							var x = shelfLength * columnIndex + subZoneX;
							info.x = x;
							posEl.SetStyleAttr("left", (int)(x * ratio) + "px", false);

							// The person point moves from the cell's corner to the aisle side of
							// the row, which alternates with row parity and depends on shelfDir.
							info.personX = info.x;
							info.personY = info.y;
							if (shelfDir == 1)
							{
								if ((rowIndex & 1) == 0)
								{
									info.personY += shelfWidth;
								}
								else
								{
									info.personY -= 1;
								}
							}
							else
							{
								if ((rowIndex & 1) == 0)
								{
									info.personY -= 0.5m;
								}
								else
								{
									info.personY += shelfWidth;
								}
							}
						}
						else {
							info.width = shelfWidth;
							info.height = shelfLength;
							posEl.SetStyleAttr("width", wallStyle, false);
							posEl.SetStyleAttr("height", wallLength, false);

							int more;
							if (shelfDir == 1) {
								more = (rowIndex + 1) >> 1;
							}
							else {
								more = rowIndex >> 1;
							}
							// Rows grow leftward, so x is the left edge of row rowIndex, (rowIndex
							// + 1) shelf widths plus the aisles left of subZoneX.
							var x = subZoneX - (rowSpace * more + (rowIndex + 1) * shelfWidth);
							info.x = x;
							posEl.SetStyleAttr("left", (int)(x * ratio) + "px", false);

							var y = shelfLength * columnIndex + subZoneY;
							info.y = y;
							posEl.SetStyleAttr("top", (int)(y * ratio) + "px", false);

							info.personX = info.x;
							info.personY = info.y;
							if (shelfDir == 1)
							{
								if ((rowIndex & 1) == 0)
								{
									info.personX -= shelfWidth;
								}
								else
								{
									info.personX += shelfWidth;
								}
							}
							else
							{
								if ((rowIndex & 1) == 0)
								{
									info.personX += shelfWidth;
								}
								else
								{
									info.personX -= shelfWidth;
								}
							}
						}

						posMap.Add(cord, info);
					}
					if (closeEntry > 0) {
						wallPos = 3 - wallPos;
					}
					dir = 3 - dir;
				}

				// Each position is [id, row, column]; entries outside the drawn grid are skipped.
				var positions = (List<object>)zone["positions"];
				if (positions != null) {
					foreach (List<object> position in positions) {
						var positionId = (int)position[0];
						var positionRow = (int)position[1];
						var positionColumn = (int)position[2];
						var cord = new PosCord {
							subZoneId = subZoneId,
							row = positionRow,
							column = positionColumn
						};
						if (!posMap.ContainsKey(cord)) {
							continue;
						}
						positionMap.Add(positionId, cord);
						actPosition[cord] = true;
					}
				}
			}
			// Cells with a position are marked "use" and the rest "idle", so they can be styled
			// apart.
			foreach (var posItem in posMap) {
				if (actPosition.ContainsKey(posItem.Key)) {
					posItem.Value.element.SetAttr("use", string.Empty, true);
				}
				else
					posItem.Value.element.SetAttr("idle", string.Empty, true);
			}

			// The area is updated once after all elements have been appended.
			areaEl.Update();
		}
		protected virtual void OnClearMap()
		{
		}

		protected void createGoodsShelf(Htmlayout.Element areaEl, int direction, int shelfDir, int rows, int columns, decimal shelfWidth, decimal shelfLength, decimal rowSpace, decimal subZoneX, decimal subZoneY) {
			if (direction == 1) {
				lengthwaysGoodsShelf(areaEl, direction, shelfDir, rows, columns, shelfWidth, shelfLength, rowSpace, subZoneX, subZoneY);
			}
			else {
				crosswiseGoodsShelf(areaEl, direction, shelfDir, rows, columns, shelfWidth, shelfLength, rowSpace, subZoneX, subZoneY);
			}
		}
		/// <summary>
		/// Skips rows already covered by the previous row's double-width block. Example: shelfDir 1
		/// with 5 rows draws blocks at rows 0, 1 and 3, skipping 2 and the even last row 4. With 4
		/// rows and the other shelfDir, rows 0 and 2 are drawn.
		/// </summary>
		bool ignoreLengthways(int shelfDir, int rows, int row) {
			if (shelfDir == 1) {
				if ((row != 0 && row != rows - 1 && row % 2 == 0)) {
					return true;
				}
				if (row == rows - 1 && row % 2 == 0) {
					return true;
				}
			}
			else {
				if (row != 0 && row != rows - 1 && row % 2 == 1) {
					return true;
				}
				if (row == rows - 1 && row % 2 == 1) {
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// For each unskipped row, draws a shadow and an area div spanning all columns. Their
		/// height is one shelf width at a single edge row, otherwise two shelf widths for a
		/// back-to-back pair. The shadow is offset 2px and the area 4px up and left.
		/// </summary>
		void lengthwaysGoodsShelf(Htmlayout.Element areaEl, int direction, int shelfDir, int rows, int columns, decimal shelfWidth, decimal shelfLength, decimal rowSpace, decimal subZoneX, decimal subZoneY) {
			for (int i = 0; i < rows; i++) {
				if (ignoreLengthways(shelfDir, rows, i)) {
					continue;
				}
				var wall = new Htmlayout.Element("div").SetAttr("sub_area_shadow", string.Empty, false);
				areaEl.Append(wall, false);
				string wallLength = (int)(shelfLength * ratio * columns) + "px";
				wall.SetStyleAttr("width", wallLength, false);
				wall.SetStyleAttr("left", (int)(subZoneX * ratio - 4/2) + "px", false);
				int more;
				string wallStyle = string.Empty;
				if (shelfDir == 1) {
					more = (i + 1) >> 1;
					if (i == 0) {
						wallStyle = (int)(shelfWidth * ratio) + "px";
					}
					else if (i == rows - 1) {
						wallStyle = (int)(shelfWidth * ratio) + "px";
					}
					else {
						wallStyle = (int)(2 * shelfWidth * ratio) + "px";
					}
				}
				else {
					more = i >> 1;
					if (i == rows - 1) {
						wallStyle = (int)(shelfWidth * ratio) + "px";
					}
					else {
						wallStyle = (int)(2 * shelfWidth * ratio) + "px";
					}
				}

				decimal wallY = rowSpace * more + i * shelfWidth + subZoneY;
				wall.SetStyleAttr("top", (int)(wallY * ratio - 4/2) + "px", false);
				
				wall.SetStyleAttr("height", wallStyle, false);

				var area = new Htmlayout.Element("div").SetAttr("sub_area", string.Empty, false);
				areaEl.Append(area, false);
				area.SetStyleAttr("width", wallLength, false);
				area.SetStyleAttr("height", wallStyle, false);
				area.SetStyleAttr("left", (int)(subZoneX * ratio - 8/2) + "px", false);
				area.SetStyleAttr("top", (int)(wallY * ratio - 8/2) + "px", false);
			}
		}
		/// <summary>
		/// Because rows grow leftward, a pair is drawn from its leftmost, higher-index row. For
		/// shelfDir 1 these are row 0 and even rows plus an odd last row. Otherwise they are odd
		/// rows plus the last row.
		/// </summary>
		bool ignoreCrosswise(int shelfDir, int rows, int row) {
			if (shelfDir == 1) {
				if (row != 0 && row != rows - 1 && row % 2 == 1) {
					return true;
				}
			}
			else {
				if (row != rows - 1 && row % 2 == 0) {
					return true;
				}
			}
			return false;
		}
		void crosswiseGoodsShelf(Htmlayout.Element areaEl, int direction, int shelfDir, int rows, int columns, decimal shelfWidth, decimal shelfLength, decimal rowSpace, decimal subZoneX, decimal subZoneY) {
			for (var rowIndex = 0; rowIndex < rows; rowIndex++) {
				if (ignoreCrosswise(shelfDir, rows, rowIndex)) {
					continue;
				}
				var wall = new Htmlayout.Element("div").SetAttr("sub_area_shadow", string.Empty, false);
				areaEl.Append(wall, false);
				wall.SetStyleAttr("top", (int)(subZoneY * ratio - 4/2) + "px", false);
				string wallLength = (int)(shelfLength * ratio * columns) + "px";
				wall.SetStyleAttr("height", wallLength, false);
				int more;
				string wallStyle = string.Empty;
				if (shelfDir == 1) {
					if (rowIndex != 0 && rowIndex != rows - 1 && rowIndex % 2 == 1) {
						continue;
					}
					else {
						more = (rowIndex + 1) >> 1;
					}
					if (rowIndex == 0) {
						wallStyle = (int)(shelfWidth * ratio) + "px";
					}
					else if (rowIndex % 2 == 0) {
						wallStyle = (int)(2 * shelfWidth * ratio) + "px";
					}
					else if (rowIndex == rows - 1) {
						wallStyle = (int)(shelfWidth * ratio) + "px";
					}
				}
				else {
					if (rowIndex != rows - 1 && rowIndex % 2 == 0) {
						continue;
					}
					more = rowIndex >> 1;
					if (rowIndex % 2 == 1) {
						wallStyle = (int)(2 * shelfWidth * ratio) + "px";
					}
					else {
						wallStyle = (int)(shelfWidth * ratio) + "px";
					}
				}
				// wallX is the left edge of this row, and a two-width block extends right over the
				// previous row.
				decimal wallX = subZoneX - (rowSpace * more + (rowIndex + 1) * shelfWidth);
				wall.SetStyleAttr("left", (int)(wallX * ratio - 4/2) + "px", false);
				wall.SetStyleAttr("width", wallStyle, false);

				var area = new Htmlayout.Element("div").SetAttr("sub_area", string.Empty, false);
				areaEl.Append(area, false);
				area.SetStyleAttr("width", wallStyle, false);
				area.SetStyleAttr("height", wallLength, false);
				area.SetStyleAttr("left", (int)(wallX * ratio - 8/2) + "px", false);
				area.SetStyleAttr("top", (int)(subZoneY * ratio - 8/2) + "px", false);
			}
		}
		/// <summary>
		/// Zone-unit geometry of a close-entry line; horizontal tells whether length runs along x
		/// or y.
		/// </summary>
		protected class CloseEntry{
			public bool horizontal;
			public decimal x; // left
			public decimal y; // top
			public decimal length;
			public Htmlayout.Element element;
		}

		/// <summary>
		/// Key of posMap and positionMap; struct equality compares all three fields.
		/// </summary>
		protected struct PosCord
		{
			public int subZoneId;
			public int row;
			public int column;
		}

		/// <summary>
		/// Zone-unit geometry of one cell. length is the shelf depth, and personX/personY is the
		/// aisle-side point set in LoadDist.
		/// </summary>
		protected struct PosInfo
		{
			public decimal x;
			public decimal y;
			public decimal width;
			public decimal height;
			public decimal length;
			public decimal personX;
			public decimal personY;
			public Htmlayout.Element element;
		}
	}
}
