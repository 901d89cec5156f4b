/*
 * Runs an interactive diagram board inside an Htmlayout panel, where subclasses place box items
 * with connector handles and the user selects, drags, resizes, deletes and links them with
 * straight or orthogonal arrowed lines. Mouse handlers bound by CSS selectors form small state
 * machines driven by currentAction and currentSubAction: a press captures the mouse, moves update
 * elements, and mouse-up commits the result. Three dictionaries hold the shared model and must
 * change together: connectorDict maps a connector UID to its item and attached line ids, lineDict
 * maps a line id to its CONNECTION, and connectLineDict maps each drawn line element back to that
 * id. After items move or resize, BatchRefreshConnectors redraws their lines, and zigzag routes
 * are recomputed by CreateJaggedLines, which builds candidate polylines and filters them down to
 * one. OnLoad must run first, because it binds the panel and creates the selection rectangle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;

namespace LorreZo.Control
{
	/// <summary>
	/// Subclasses build content through NewItem, NewConnector and AddItem and react through the
	/// virtual On... hooks; T is passed straight through to BaseWindow.
	/// </summary>
	public class DrawBoardWindow<T> : BaseWindow<T>
	{
		// connector
		private class CONNECTOR
		{
			/// <summary>
			/// One entry per registered connector element, keyed by that element's UID in
			/// connectorDict; Item is the UID of the owning item element and is how DeleteItem,
			/// BatchRefreshConnectors and GetItemConnectors find an item's connectors.
			/// </summary>
			public Element   El;
			public uint      Item;
			/// <summary>
			/// Null when no line is attached: AddLine creates the list on first use and RemoveLine
			/// returns null once it empties, so readers test for null before Count. Entries are
			/// line ref ids, the keys of lineDict.
			/// </summary>
			public List<uint> Lines; // line id list
		}

		// connection
		private class CONNECTION
		{
			/// <summary>
			/// Stored in lineDict under the UID of FirstElement; FromConnector and ToConnector are
			/// connector UIDs. For zigzag routes FirstElement is ZigZagElements[0], and
			/// BuildJaggedLines only trims segments from the end of the list, so that first segment
			/// and the key survive every redraw.
			/// </summary>
			public bool        ZigZag;
			public uint        FromConnector;
			public uint        ToConnector;
			public Element     FirstElement; // line element, or first segment when zigzag=true
			public List<Element> ZigZagElements; // line element list when zigzag=true
		}

		// action
		private enum Action
		{
			/// <summary>
			/// SELECT waits for a panel press, SELECTING is a rubber-band drag in progress, CONNECT
			/// waits for a press on a connector, and CONNECTING is a connector drag in progress;
			/// each mouse handler returns false unless the state it expects is current.
			/// </summary>
			SELECT,
			SELECTING,
			CONNECT,
			CONNECTING,
		}

		/// <summary>
		/// Kept apart from Action because item and sizer presses check only isAdding; MOVING and
		/// RESIZING last from that press until the matching mouse-up.
		/// </summary>
		private enum SubAction
		{
			NONE,
			MOVING,
			RESIZING,
		}

		// sizer attached distance
		private const int SIZER_ATTACH_DISTANCE = 4;

		// jagged edge distance
		private const int JAGGED_EDGE_DIST = 30;

		/// <summary>
		/// The #panel element; items, lines and the selection rectangle are all its children, and
		/// every coordinate kept by this class is relative to its content.
		/// </summary>
		protected Element panelElement;
		/// <summary>
		/// Items registered through AddItem; selection, resizing, moving and deletion only consider
		/// elements in this set.
		/// </summary>
		protected HashSet<Element> itemSet = new HashSet<Element>();
		/// <summary>
		/// Holds two kinds of data: during a resize, each checked item's original panel rectangle;
		/// during a move, each item's grab offset stored in Left and Top, with Right and Bottom
		/// left at zero.
		/// </summary>
		private Dictionary<Element, RECT> selectedItemDict = new Dictionary<Element, RECT>();
		/// <summary>
		/// The rubber-band div with id sel_rect; ClearPanel recreates it because clearing the panel
		/// removes it.
		/// </summary>
		private Element selectRectElement;

		// mouse start position
		private POINT mouseStartPos;

		// zigzag
		private bool zigzag;
		/// <summary>
		/// The straight preview line that exists between a connector press and its release; it is
		/// null at all other times.
		/// </summary>
		private Element currentElement;
		/// <summary>
		/// The connector under the cursor that OnConnectTo accepted on the latest move during a
		/// connect drag, or null when no connector was accepted.
		/// </summary>
		private Element targetElement;
		/// <summary>
		/// Zigzag preview segments; the list is null until the first move of a drag, and ownership
		/// passes to the new CONNECTION when the connection is made.
		/// </summary>
		private List<Element> jaggedLines;

		// connect
		private Dictionary<uint, CONNECTOR>  connectorDict = new Dictionary<uint, CONNECTOR>();
		/// <summary>
		/// Maps a line ref id to its CONNECTION; the same ids appear in each endpoint connector's
		/// Lines list.
		/// </summary>
		private Dictionary<uint, CONNECTION> lineDict      = new Dictionary<uint, CONNECTION>();
		/// <summary>
		/// Maps the UID of every drawn line element, whether a straight line or one zigzag segment,
		/// to its line ref id, so a click on any segment finds its CONNECTION; a straight line maps
		/// to its own UID.
		/// </summary>
		private Dictionary<uint, uint>       connectLineDict = new Dictionary<uint, uint>();

		// dirty
		protected bool isDirty;
		/// <summary>
		/// The last right-clicked item; each right click unchecks the previous one before checking
		/// the new one.
		/// </summary>
		public Element itemChecked;

		// min item size
		private const int MIN_ITEM_WIDTH  = 100;
		/// <summary>
		/// Lower bounds applied both while resizing with a handle and when TryNewItem sizes a new
		/// item.
		/// </summary>
		private const int MIN_ITEM_HEIGHT = 30;

		// action
		private Action    currentAction = Action.SELECT;
		/// <summary>
		/// True between StartNewItem and the next StartSelect or StartConnect; while it is set,
		/// item, sizer and line presses return false, so a drag over them falls through to the
		/// panel and draws a new item instead.
		/// </summary>
		private bool      isAdding      = false;
		/// <summary>
		/// Shared by item moves and rubber-band drags; mouse-up uses it to tell a plain click from
		/// a drag.
		/// </summary>
		private bool      moved         = false;
		/// <summary>
		/// Id of the pending delayed connector refresh scheduled by item moves; it is zero until
		/// the first move schedules one.
		/// </summary>
		private int       itemMouseMoveTimer;
		private SubAction currentSubAction = SubAction.NONE;

		// arrow size
		private const int ARROW_MAX_SIZE = 10;

		public DrawBoardWindow()
		{
		}

		protected override void OnLoad()
		{
			// The document must contain #panel, and CreateSelRect appends to it, so OnLoad is the
			// earliest point where the board can be used.
			panelElement = Q("#panel");
			CreateSelRect();
		}

		private void CreateSelRect()
		{
			// Appended as the last child of the panel; the drag handlers only restyle it and never
			// create another.
			selectRectElement = new Element("div").SetAttr("id", "sel_rect", true);
			panelElement.Append(selectRectElement);
		}

		/* start new item */
		protected void StartNewItem()
		{
			// The panel's action attribute, not isAdding, is what OnSelectAreaEnd reads to decide
			// whether a finished rubber band creates an item.
			currentAction = Action.SELECT;
			isAdding = true;
			panelElement.SetAttr("action", "add", true);
		}

		/* start select */
		protected void StartSelect()
		{
			// Returns to rubber-band selection; the action attribute set to select means a
			// finished drag selects items rather than creating one.
			currentAction = Action.SELECT;
			isAdding = false;
			panelElement.SetAttr("action", "select", true);
		}

		/* start connect */
		protected void StartConnect(bool zigzag)
		{
			// The zigzag flag chosen here is read at press, move and release, so it applies to
			// every connection dragged until the next StartConnect call.
			currentAction = Action.CONNECT;
			isAdding = false;
			panelElement.SetAttr("action", "connect", true);
			this.zigzag = zigzag;
		}

		/* set dirty flag */
		protected void SetDirty(bool isDirty)
		{
			// Handlers set isDirty to true after edits; this method is the only place that can set
			// it back to false, and ClearPanel leaves it unchanged.
			this.isDirty = isDirty;
		}

		/* is dirty */
		protected bool IsDirty()
		{
			return isDirty;
		}

		/* exists connect */
		protected bool ExistsConnect(Element connector)
		{
			// The connector must be registered through AddItem, or the dictionary indexer throws;
			// a null or empty Lines list means no connection.
			List<uint> lines = connectorDict[connector.UID].Lines;
			return lines != null && lines.Count > 0;
		}

		/* connect from, return false to handle it by yourself */
		protected virtual bool OnConnectFrom(Element fromConnector)
		{
			// Returning false consumes the press without capturing the mouse or drawing a preview,
			// so Action stays CONNECT.
			return true;
		}

		/* connect to, return false to reject the connector */
		protected virtual bool OnConnectTo(Element toConnector)
		{
			// Called on every mouse move for each connector near the cursor; returning false skips
			// that connector and the search moves on to the next one.
			return true;
		}

		/* connect complete, return false to handle it by yourself */
		protected virtual bool OnConnectComplete(Element fromConnector, Element toConnector)
		{
			// Returning false makes the release handler destroy the previews and register nothing.
			return true;
		}

		/* on new an item, return the item's html element */
		protected virtual Element OnNewItem()
		{
			// The base version returns null, so TryNewItem creates nothing unless a subclass
			// overrides this hook.
			return null;
		}

		/* on check deletion of an item */
		protected virtual bool CanItemDeleted(Element item)
		{
			// Consulted for each checked item in DeleteSelected only; checked lines are deleted
			// without asking.
			return true;
		}

		/* on item selected */
		protected virtual void OnSelectItem(Element item)
		{
		}

		/* on click item icon */
		protected virtual void OnClickItemIcon(Element item)
		{
		}

		/// <summary>
		/// Key code 46 triggers DeleteSelected; returning false for other keys leaves them
		/// unhandled.
		/// </summary>
		[KeyDown("#panel")]
		private bool OnBodyKeyDown(Element el, KeyArguments evt)
		{
			if (evt.KeyCode == 46) // delete key
			{
				DeleteSelected();
				return true;
			}
			return false;
		}

		/* convert mouse position to panel client position */
		private POINT MousePtToPanel(int x, int y)
		{
			// Converts a root-relative mouse point into panel content coordinates by subtracting
			// the panel's origin and adding its scroll offset; for example, x=150 with the panel
			// at left 50 scrolled 20 to the right gives 120.
			POINT ptPanelScroll;
			RECT panelViewRect;
			SIZE panelContentSize;
			panelElement.GetScrollInfo(out ptPanelScroll, out panelViewRect, out panelContentSize);

			RECT panelClientRect = panelElement.GetLocation(ElementAreas.ROOT_RELATIVE);
			return new POINT { X = x - panelClientRect.Left + ptPanelScroll.X, Y = y - panelClientRect.Top + ptPanelScroll.Y };
		}

		private POINT MousePtToElement(int x, int y, Element el)
		{
			// Both rectangles are root-relative, so no scroll correction is needed; the result is
			// the point's offset from the element's top-left corner.
			RECT  curRect   = el.GetLocation(ElementAreas.ROOT_RELATIVE);
			return new POINT { X = x - curRect.Left, Y = y - curRect.Top };
		}

		/* get connector center position */
		private POINT GetConnectorCenter(uint connectorId)
		{
			// Throws if the id is not in connectorDict.
			Element connectorElement = connectorDict[connectorId].El;
			return GetConnectorCenter(connectorElement);
		}

		private POINT GetConnectorCenter(Element connectorElement)
		{
			// The connector's rectangle is taken relative to its item and the item's rectangle
			// relative to the panel, so their sum gives panel coordinates. For example, a
			// connector spanning 90..100 inside an item at left 200 has centre X 95+200=295. This
			// requires the connector to be a direct child of the item.
			RECT rcItem = connectorElement.Parent.GetLocation(ElementAreas.CONTAINER_RELATIVE);
			RECT rcCon = connectorElement.GetLocation(ElementAreas.CONTAINER_RELATIVE);
			return new POINT { X = ((rcCon.Left + rcCon.Right) >> 1) + rcItem.Left, Y = ((rcCon.Top + rcCon.Bottom) >> 1) + rcItem.Top };
		}

		private RECT GetConnectorRect(Element connectorElement)
		{
			// Uses the same translation as GetConnectorCenter but returns the whole connector
			// rectangle; the connect drag uses it for hit-testing.
			RECT rcItem = connectorElement.Parent.GetLocation(ElementAreas.CONTAINER_RELATIVE);
			RECT rcCon = connectorElement.GetLocation(ElementAreas.CONTAINER_RELATIVE);
			return new RECT { Left = rcItem.Left + rcCon.Left, Top = rcItem.Top + rcCon.Top, Right = rcItem.Left + rcCon.Right, Bottom = rcItem.Top + rcCon.Bottom };
		}
		
		/* zigzag line mouse down */
		[MouseDown("div[vline],div[hline]")]
		private bool OnZigZagLineMouseDown(Element curLine, MouseArguments evt)
		{
			// While an item is being added, line clicks are passed through.
			if (isAdding)
			{
				return false;
			}

			uint lineClickId = curLine.UID;
			// The clicked segment leads to the line ref id, and the id leads to the CONNECTION; an
			// unregistered segment would make the indexer throw.
			uint lineRefId   = connectLineDict[lineClickId];
			CONNECTION conn  = lineDict[lineRefId];
			// Only zigzag connections are selected here; straight lines are handled by
			// OnItemConnectLineMouseDown.
			if (!conn.ZigZag)
			{
				return false;
			}

			// select current zigzag line
			conn.ZigZagElements.ForEach(e => e.SetState(ElementState.STATE_CHECKED, 0)); // check
			UnselectItems(false);
			OnSelectItem(null);

			// unselect other lines
			foreach (var kv in connectLineDict)
			{
				uint lrd = kv.Value;
				if (lrd == lineRefId)
				{
					continue;
				}

				conn = lineDict[lrd];
				if (conn.ZigZag)
				{
					conn.ZigZagElements.ForEach(e => e.SetState(0, ElementState.STATE_CHECKED)); // uncheck
				}
				else
				{
					conn.FirstElement.SetState(0, ElementState.STATE_CHECKED);
				}
			}

			// redraw it
			panelElement.Update();
			return true;
		}

		/* check line mouse down */
		[MouseDown("div[line]")]
		private bool OnItemConnectLineMouseDown(Element curLine, MouseArguments evt)
		{
			// While an item is being added, line clicks are passed through.
			if (isAdding)
			{
				return false;
			}

			// A straight line's box covers the whole rectangle spanned by its two endpoints (see
			// MoveDirectLine), so boxes can overlap; each straight line therefore runs its own hit
			// test at the mouse point, and only lines that report a hit end up checked.
			foreach (var kv in connectLineDict)
			{
				var lrd  = kv.Value;
				var conn = lineDict[lrd];
				if (!conn.ZigZag)
				{
					var line = conn.FirstElement;

					// hit test for direct line
					POINT pt = MousePtToElement(evt.X, evt.Y, line);
					// Calls the element's hittest method with element-local coordinates and casts
					// the result to bool.
					if ((bool)line.Xcall("hittest", pt.X, pt.Y))
					{
						line.SetState(ElementState.STATE_CHECKED, 0); // check
					}
					else
					{
						line.SetState(0, ElementState.STATE_CHECKED); // uncheck
					}
				}
				else
				{
					// A click on a straight line always deselects every zigzag route.
					conn.ZigZagElements.ForEach(e => e.SetState(0, ElementState.STATE_CHECKED)); // uncheck
				}
			}

			UnselectItems(false);
			OnSelectItem(null);
			panelElement.Update();
			return true;
		}

		/* connecting mouse down */
		[MouseDown(".item > div[p]")]
		private bool OnItemConnectMouseDown(Element fromConnector, MouseArguments evt)
		{
			// Connector presses only start a connection in CONNECT mode; otherwise the event
			// continues to other handlers.
			if (currentAction != Action.CONNECT)
			{
				return false;
			}

			if (!OnConnectFrom(fromConnector)) // user defines the connection process if OnConnectFrom returns false
			{
				return true;
			}

			// Capture routes the following move and up events to this connector's handlers even
			// after the cursor leaves it.
			fromConnector.SetCapture();
			currentAction = Action.CONNECTING;

			// During a connect drag, mouseStartPos holds the source connector's centre in panel
			// coordinates.
			mouseStartPos = GetConnectorCenter(fromConnector);

			// In zigzag mode nothing is drawn on press; the first move builds the segments.
			if (!zigzag)
			{
				// draw line
				Element el = new Element("div");
				panelElement.Append(el);
				el.SetStyleAttr("left", (mouseStartPos.X - 10) + "px");
				el.SetStyleAttr("top", (mouseStartPos.Y - 10) + "px");
				el.SetStyleAttr("width", 20 + "px");
				el.SetStyleAttr("height", 20 + "px");
				el.SetAttr("line", string.Empty, false);
				el.Update();
				currentElement = el;
			}
			return true;
		}

		/* connecting mouse move */
		[MouseMove(".item > div[p]")]
		private bool OnItemConnectMouseMove(Element fromConnector, MouseArguments evt)
		{
			// Moves count only while a connect drag is active.
			if (currentAction != Action.CONNECTING)
			{
				return false;
			}

			// test rect has cursor
			targetElement = null;
			POINT ptPanel = MousePtToPanel(evt.X, evt.Y);
			foreach (var kv in connectorDict)
			{
				RECT rcConAsso = GetConnectorRect(kv.Value.El);
				// Widens each connector rectangle by 4 px on every side; for a connector spanning
				// x 100..110, a cursor at x=97 passes because 97+4 > 100.
				if (ptPanel.X + SIZER_ATTACH_DISTANCE > rcConAsso.Left && ptPanel.X - SIZER_ATTACH_DISTANCE < rcConAsso.Right
					&& ptPanel.Y + SIZER_ATTACH_DISTANCE > rcConAsso.Top && ptPanel.Y - SIZER_ATTACH_DISTANCE < rcConAsso.Bottom) // hit test
				{
					Element toConnector = kv.Value.El;
					// A connector cannot be the target of its own drag.
					if (toConnector == fromConnector)
					{
						continue;
					}

					if (!OnConnectTo(toConnector)) // user must check it
					{
						continue;
					}

					// Snaps the line end to the target's centre; the first accepted connector in
					// dictionary order wins.
					ptPanel.X = (rcConAsso.Left + rcConAsso.Right) / 2;
					ptPanel.Y = (rcConAsso.Top + rcConAsso.Bottom) / 2;
					targetElement = kv.Value.El;
					break;
				}
			}

			// move line
			if (zigzag)
			{
				// The route uses both item rectangles so it can steer around them; the t attribute
				// makes the route leave the connector upward instead of downward.
				Element fromItem   = fromConnector.Parent;
				RECT    fromBounds = fromItem.GetLocation(ElementAreas.CONTAINER_RELATIVE);
				bool    fromFlag   = fromConnector.AttrExists("t");
				RECT?   toBounds   = null;
				bool    toFlag     = false;
				if (targetElement != null)
				{
					Element toItem = targetElement.Parent;
					toBounds = toItem.GetLocation(ElementAreas.CONTAINER_RELATIVE);
					toFlag = targetElement.AttrExists("t");
				}

				// lineId 0 keeps preview segments out of connectLineDict; the existing list is
				// updated in place on each move.
				jaggedLines = BuildJaggedLines(jaggedLines, mouseStartPos, ptPanel,
					fromBounds, fromFlag, toBounds, toFlag, 0, true);
			}
			else
			{
				// A straight preview simply stretches its box from the start point to the cursor
				// or the snapped target.
				MoveDirectLine(currentElement, mouseStartPos, ptPanel, true);
			}
			return true;
		}

		/* connecting mouse up */
		[MouseUp(".item > div[p]")]
		private bool OnItemConnectMouseUp(Element fromConnector, MouseArguments evt)
		{
			if (currentAction != Action.CONNECTING)
			{
				return false;
			}

			//remove capture
			Element.ReleaseCapture();
			// Returning to CONNECT lets the next drag begin. The drag is discarded when no target
			// was accepted or no preview exists at all, which happens when a zigzag press is
			// released without any move.
			currentAction = Action.CONNECT;

			// check target element
			if (targetElement == null || (currentElement == null && jaggedLines == null))
			{
				// remove jagged lines
				if (jaggedLines != null)
				{
					// The list is emptied but kept, and the next zigzag drag reuses it.
					jaggedLines.ForEach(e => e.Destroy(true));
					jaggedLines.Clear();
				}

				if (currentElement != null)
				{
					currentElement.Destroy(false);
				}

				currentElement = null;
				targetElement = null;
				return true;
			}

			// real connect
			Element toConnector = targetElement;
			// Cleared before the hook runs, so the drag state is reset whatever the subclass
			// decides.
			targetElement = null;

			// If the subclass declines, the preview elements are removed, since the subclass
			// handles the connection itself.
			if (!OnConnectComplete(fromConnector, toConnector)) // connect completion, user must check it
			{
				if (jaggedLines != null)
				{
					jaggedLines.ForEach(e => e.Destroy(true));
					jaggedLines = null;
				}

				if (currentElement != null)
				{
					currentElement.Destroy(false);
					currentElement = null;
				}
				return true;
			}

			// Everything else is deselected so that only the new connection is left checked.
			UnselectAll(false);

			uint fromUID   = fromConnector.UID;
			uint toUID     = toConnector.UID;
			var  connect   = new CONNECTION { FromConnector = fromUID, ToConnector = toUID };
			uint lineRefId;
			if (zigzag)
			{
				// A zigzag connection's id is the UID of its first segment.
				connect.ZigZag = true;
				connect.ZigZagElements = jaggedLines;
				connect.FirstElement = jaggedLines[0];
				lineRefId = connect.FirstElement.UID;

				// append flag, check it
				jaggedLines.ForEach(e => connectLineDict[e.UID] = lineRefId);
				jaggedLines.ForEach(e => e.SetState(ElementState.STATE_CHECKED, 0));
				// The CONNECTION now owns the list; nulling the field makes the next drag start a
				// fresh one.
				jaggedLines = null;
			}
			else
			{
				// append line to panel
				lineRefId = currentElement.UID;
				// A straight line maps to itself in connectLineDict.
				connectLineDict[lineRefId] = lineRefId;
				// Moves the finished line to be the panel's first child, ahead of the items and
				// the selection rectangle.
				panelElement.Insert(currentElement, 0);
				connect.FirstElement = currentElement;

				// check it
				currentElement.SetState(ElementState.STATE_CHECKED, 0);
				currentElement = null;
			}
			// Both endpoints record the same id; AddLine ignores an id that is already present.
			connectorDict[fromUID].Lines  = AddLine(connectorDict[fromUID].Lines, lineRefId);
			connectorDict[toUID].Lines    = AddLine(connectorDict[toUID].Lines, lineRefId);
			lineDict[lineRefId]           = connect;

			isDirty = true;
			panelElement.Update();
			return true;
		}

		/* add line from connector */
		private List<uint> AddLine(List<uint> lines, uint line)
		{
			// Creates the list lazily and keeps entries unique, so repeating a call is harmless to
			// the list contents.
			if (lines == null)
			{
				return new List<uint> { line };
			}

			if (lines.Contains(line))
			{
				return lines;
			}

			lines.Add(line);
			return lines;
		}

		/* remove line from connector */
		private List<uint> RemoveLine(List<uint> lines, uint line)
		{
			// Returns null instead of an empty list, which keeps the rule that a connector with no
			// lines has Lines == null.
			if (lines == null)
			{
				return null;
			}

			lines.Remove(line);
			if (lines.Count == 0)
			{
				return null;
			}
			return lines;
		}

		/* direct connect 2 items */
		protected void DirectConnect(Element fromConnector, Element toConnector, bool update)
		{
			// Builds a straight connection without mouse input. Both connectors must already be
			// registered through AddItem and laid out, because their centres are read from their
			// current locations; update=false lets batch loading defer redraws.
			Element el = new Element("div").SetAttr("line", string.Empty, true);
			panelElement.Insert(el, 0, update);

			uint lineRefId = el.UID;
			uint fromUID = fromConnector.UID;
			uint toUID = toConnector.UID;
			var  connect = new CONNECTION { FromConnector = fromUID, ToConnector = toUID, FirstElement = el };
			connectorDict[fromUID].Lines = AddLine(connectorDict[fromUID].Lines, lineRefId);
			connectorDict[toUID].Lines = AddLine(connectorDict[toUID].Lines, lineRefId);
			connectLineDict[lineRefId] = lineRefId;
			lineDict[lineRefId] = connect;

			POINT startPoint = GetConnectorCenter(fromConnector);
			POINT endPoint   = GetConnectorCenter(toConnector);
			// Sizes the line box from the two connector centres, exactly as a finished interactive
			// drag would.
			MoveDirectLine(el, startPoint, endPoint, update);
		}

		/* zigzag connect 2 items */
		protected void ZigZagConnect(Element fromConnector, Element toConnector, bool update)
		{
			// get from parameters
			Element  fromItem   = fromConnector.Parent;
			// Builds a zigzag connection without mouse input, with the same preconditions as
			// DirectConnect. Unlike the interactive path, the segments are left unchecked.
			RECT     fromBounds = fromItem.GetLocation(ElementAreas.CONTAINER_RELATIVE);
			POINT    fromPt     = GetConnectorCenter(fromConnector);
			bool     fromFlag   = fromConnector.AttrExists("t");

			// get to parameters
			Element  toItem     = toConnector.Parent;
			RECT     toBounds   = toItem.GetLocation(ElementAreas.CONTAINER_RELATIVE);
			POINT    toPt       = GetConnectorCenter(toConnector);
			bool     toFlag     = toConnector.AttrExists("t");

			// create elements
			List<Element> jaggedLines = BuildJaggedLines(null, fromPt, toPt,
				fromBounds, fromFlag, toBounds, toFlag, 0, update);

			// create line construct
			Element first      = jaggedLines[0];
			uint    lineRefId  = first.UID;
			uint    fromUID    = fromConnector.UID;
			uint    toUID      = toConnector.UID;
			connectorDict[fromUID].Lines = AddLine(connectorDict[fromUID].Lines, lineRefId);
			connectorDict[toUID].Lines   = AddLine(connectorDict[toUID].Lines, lineRefId);
			var     connect    = new CONNECTION { ZigZag = true, FromConnector = fromUID, ToConnector = toUID, FirstElement = first, ZigZagElements = jaggedLines };
			lineDict[lineRefId]         = connect;
			// Segments are built with lineId 0 and only mapped here, after the ref id is known.
			jaggedLines.ForEach(e => connectLineDict[e.UID] = lineRefId);
		}

		/* move zigzag line */
		private void MoveZigZagLine(CONNECTION conn, POINT startPt, POINT endPt, uint lineId, bool update)
		{
			// get from parameters
			Element  fromElement = connectorDict[conn.FromConnector].El;
			// Both items' rectangles are read again on each call, so the route follows moves and
			// resizes; passing lineId keeps connectLineDict in step when the rebuild adds or drops
			// segments.
			Element  fromItem     = fromElement.Parent;
			RECT     fromBounds   = fromItem.GetLocation(ElementAreas.CONTAINER_RELATIVE);
			bool     fromFlag     = fromElement.AttrExists("t");

			// get to parameters
			Element  toElement = connectorDict[conn.ToConnector].El;
			Element  toItem     = toElement.Parent;
			RECT    toBounds   = toItem.GetLocation(ElementAreas.CONTAINER_RELATIVE);
			// The target is always known here, so it is wrapped as a non-null RECT?.
			RECT?    toBoundsEx = toBounds;
			bool     toFlag     = toElement.AttrExists("t");

			// move elements
			BuildJaggedLines(conn.ZigZagElements, startPt, endPt,
				fromBounds, fromFlag, toBoundsEx, toFlag, lineId, update);
		}

		/* move direct line */
		private void MoveDirectLine(Element lineElement, POINT startPoint, POINT endPoint, bool update)
		{
			// calculate mode
			if (endPoint.X >= startPoint.X && endPoint.Y >= startPoint.Y)
			{
				// The box spans both endpoints padded by 10 px, and the mode attribute records
				// which corner holds the end point: 0 lower-right, 1 upper-right, 2 lower-left, 3
				// upper-left. For example, start (100,100) and end (50,160) give mode 2, left 40,
				// width 70, top 90 and height 80.
				lineElement.SetAttr("mode", "0", false);
				lineElement.SetStyleAttr("left", (startPoint.X - 10) + "px");
				lineElement.SetStyleAttr("width", (endPoint.X - startPoint.X + 20) + "px");
				lineElement.SetStyleAttr("top", (startPoint.Y - 10) + "px");
				lineElement.SetStyleAttr("height", (endPoint.Y - startPoint.Y + 20) + "px");
			}
			else if (endPoint.X >= startPoint.X)
			{
				// Reached when the end point is to the right of the start but above it.
				lineElement.SetAttr("mode", "1", false);
				lineElement.SetStyleAttr("left", (startPoint.X - 10) + "px");
				lineElement.SetStyleAttr("width", (endPoint.X - startPoint.X + 20) + "px");
				lineElement.SetStyleAttr("top", (endPoint.Y - 10) + "px");
				lineElement.SetStyleAttr("height", (startPoint.Y - endPoint.Y + 20) + "px");
			}
			else if (endPoint.X < startPoint.X && endPoint.Y >= startPoint.Y)
			{
				// The end point is to the left of the start and below it.
				lineElement.SetAttr("mode", "2", false);
				lineElement.SetStyleAttr("left", (endPoint.X - 10) + "px");
				lineElement.SetStyleAttr("width", (startPoint.X - endPoint.X + 20) + "px");
				lineElement.SetStyleAttr("top", (startPoint.Y - 10) + "px");
				lineElement.SetStyleAttr("height", (endPoint.Y - startPoint.Y + 20) + "px");
			}
			else
			{
				// The end point is to the left of the start and above it.
				lineElement.SetAttr("mode", "3", false);
				lineElement.SetStyleAttr("left", (endPoint.X - 10) + "px");
				lineElement.SetStyleAttr("width", (startPoint.X - endPoint.X + 20) + "px");
				lineElement.SetStyleAttr("top", (endPoint.Y - 10) + "px");
				lineElement.SetStyleAttr("height", (startPoint.Y - endPoint.Y + 20) + "px");
			}

			if (update)
			{
				lineElement.Update();
			}
		}

		/* resizing mouse down */
		[MouseDown(".item > div[h]")]
		private bool OnItemHandleMouseDown(Element sizer, MouseArguments evt)
		{
			// While an item is being added, handle presses are passed through.
			if (isAdding)
			{
				return false;
			}

			sizer.SetCapture();
			currentSubAction = SubAction.RESIZING;

			// Raw mouse coordinates are stored here; only differences from them are used, so the
			// coordinate origin does not matter.
			mouseStartPos.X = evt.X;
			mouseStartPos.Y = evt.Y;

			// Snapshots the rectangle of every checked item; only items in this snapshot are
			// resized by the drag.
			selectedItemDict.Clear();
			foreach (var el in itemSet)
			{
				if (!el.GetState(ElementState.STATE_CHECKED))
				{
					continue;
				}

				var rc = el.GetLocation(ElementAreas.CONTAINER_RELATIVE);
				selectedItemDict[el] = rc;
			}
			return true;
		}

		/* resizing mouse move */
		[MouseMove(".item > div[h]")]
		private bool OnItemHandleMouseMove(Element sizer, MouseArguments evt)
		{
			if (currentSubAction != SubAction.RESIZING)
			{
				return false;
			}

			// The attribute pairs come from AddSizer, and the first matching branch wins; every
			// item in the snapshot is still updated and marked dirty.
			bool leftFlag  = sizer.AttrExists("l");
			bool rightFlag = sizer.AttrExists("r");
			bool topFlag   = sizer.AttrExists("t");
			bool bottomFlag = sizer.AttrExists("b");
			bool centerFlag = sizer.AttrExists("c");

			int nvalX, nvalY;
			// Deltas are taken from the press and applied to the snapshot, so each move recomputes
			// the size from the original rather than adding up steps.
			int relativeX = evt.X - mouseStartPos.X;
			int relativeY = evt.Y - mouseStartPos.Y;
			int width, height;
			int x, y;
			var itemIds = new HashSet<uint>();
			foreach (var kv in selectedItemDict)
			{
				Element item = kv.Key;
				RECT    rc     = kv.Value;
				if (leftFlag && topFlag)
				{
					// Dragging a left handle right shrinks the width; for example, a width of 200
					// moved 150 px gives 50, which is raised to 100, and left becomes Right - 100
					// - 1.
					width = rc.Width - relativeX;
					if (width < MIN_ITEM_WIDTH)
					{
						width = MIN_ITEM_WIDTH;
					}

					height = rc.Height - relativeY;
					if (height < MIN_ITEM_HEIGHT)
					{
						height = MIN_ITEM_HEIGHT;
					}

					// Left and top are clamped at 0 so a pinned item cannot leave the panel's
					// top-left edge.
					x = Math.Max(rc.Right - width - 1, 0);
					y = Math.Max(rc.Bottom - height - 1, 0);
					item.SetStyleAttr("left", x + "px");
					item.SetStyleAttr("top", y + "px");
					item.SetStyleAttr("width", width + "px");
					item.SetStyleAttr("height", height + "px");
				}
				else if (rightFlag && topFlag)
				{
					// The right-top handle keeps the left edge fixed, so only top, width and
					// height change.
					width = rc.Width + relativeX;
					if (width < MIN_ITEM_WIDTH)
					{
						width = MIN_ITEM_WIDTH;
					}

					height = rc.Height - relativeY;
					if (height < MIN_ITEM_HEIGHT)
					{
						height = MIN_ITEM_HEIGHT;
					}

					y = Math.Max(rc.Bottom - height - 1, 0);
					item.SetStyleAttr("top", y + "px");
					item.SetStyleAttr("width", width + "px");
					item.SetStyleAttr("height", height + "px");
				}
				else if (leftFlag && bottomFlag)
				{
					// The left-bottom handle keeps the top fixed, and left is recomputed from the
					// right edge.
					width = rc.Width - relativeX;
					if (width < MIN_ITEM_WIDTH)
					{
						width = MIN_ITEM_WIDTH;
					}

					height = rc.Height + relativeY;
					if (height < MIN_ITEM_HEIGHT)
					{
						height = MIN_ITEM_HEIGHT;
					}

					x = Math.Max(rc.Right - width, 0);
					item.SetStyleAttr("left", x + "px");
					item.SetStyleAttr("width", width + "px");
					item.SetStyleAttr("height", height + "px");
				}
				else if (rightFlag && bottomFlag)
				{
					// The right-bottom handle keeps the top-left corner fixed, so only the size
					// changes.
					width = rc.Width + relativeX;
					if (width < MIN_ITEM_WIDTH)
					{
						width = MIN_ITEM_WIDTH;
					}

					height = rc.Height + relativeY;
					if (height < MIN_ITEM_HEIGHT)
					{
						height = MIN_ITEM_HEIGHT;
					}

					item.SetStyleAttr("width", width + "px");
					item.SetStyleAttr("height", height + "px");
				}
				else if (centerFlag && topFlag)
				{
					// The centre-top handle changes height only, keeping the bottom edge in place.
					height = rc.Height - relativeY;
					if (height < MIN_ITEM_HEIGHT)
					{
						height = MIN_ITEM_HEIGHT;
					}

					nvalY = Math.Max(rc.Bottom - height - 1, 0);
					item.SetStyleAttr("top", nvalY + "px");
					item.SetStyleAttr("height", height + "px");
				}
				else if (centerFlag && bottomFlag)
				{
					height = rc.Height + relativeY;
					if (height < MIN_ITEM_HEIGHT)
					{
						height = MIN_ITEM_HEIGHT;
					}

					item.SetStyleAttr("height", height + "px");
				}
				else if (centerFlag && leftFlag)
				{
					// The centre-left handle changes width only, keeping the right edge in place.
					width = rc.Width - relativeX;
					if (width < MIN_ITEM_WIDTH)
					{
						width = MIN_ITEM_WIDTH;
					}

					nvalX = Math.Max(rc.Right - width - 1, 0);
					item.SetStyleAttr("left", nvalX + "px");
					item.SetStyleAttr("width", width + "px");
				}
				else if (centerFlag && rightFlag)
				{
					width = rc.Width + relativeX;
					if (width < MIN_ITEM_WIDTH)
					{
						width = MIN_ITEM_WIDTH;
					}

					item.SetStyleAttr("width", width + "px");
				}

				// Connector lines are refreshed once all items are updated, synchronously here,
				// unlike moves, which defer the refresh to a timer.
				itemIds.Add(item.UID);
				item.Update();
				isDirty = true;
			}

			BatchRefreshConnectors(itemIds, true);
			return true;
		}

		/* resizing mouse up */
		[MouseUp(".item > div[h]")]
		private bool OnItemHandleMouseUp(Element sizer, MouseArguments evt)
		{
			// A resize ends only on mouse-up over a sizer while RESIZING is set.
			if (currentSubAction != SubAction.RESIZING)
			{
				return false;
			}

			currentSubAction = SubAction.NONE;
			currentElement = null;

			// release capture
			Element.ReleaseCapture();
			return true;
		}

		/* move mouse down */
		[MouseDown(".item")]
		private bool OnItemMouseDown(Element curItem, MouseArguments evt)
		{
			// While an item is being added, item presses are passed through.
			if (isAdding)
			{
				return false;
			}

			// A right click only moves the single itemChecked marker; it starts no drag and leaves
			// other items' states alone.
			if (evt.ButtonState == 2) // right button
			{
				// selected state
				if (itemChecked != null)
				{
					itemChecked.SetState(0, ElementState.STATE_CHECKED);
				}
				itemChecked = curItem;
				curItem.SetState(ElementState.STATE_CHECKED, 0);
				return true;
			}

			// An icon click goes to the hook and starts no drag.
			if (evt.IsOnIcon)
			{
				OnClickItemIcon(curItem);
				return true;
			}

			curItem.SetCapture();
			currentSubAction = SubAction.MOVING;

			// select current element
			bool selected = curItem.GetState(ElementState.STATE_CHECKED);
			if (!selected)
			{
				curItem.SetState(ElementState.STATE_CHECKED, 0); // check it
			}

			// unselect all lines
			UnselectLines(false);
			// Refilled below with grab offsets for the items that will move.
			selectedItemDict.Clear();

			if (!selected && (evt.AltState & 3) == 0) // neither control nor shift pressed
			{
				// unselect non-current items
				foreach (var el in itemSet)
				{
					// A fresh click without modifiers makes this item the only selection and the
					// only item moved.
					if (el != curItem)
					{
						el.SetState(0, ElementState.STATE_CHECKED); // uncheck it
					}
				}

				// The grab offset goes in Left and Top so the move handler can keep the same point
				// under the cursor.
				POINT pt = MousePtToElement(evt.X, evt.Y, curItem);
				selectedItemDict[curItem] = new RECT { Left = pt.X, Top = pt.Y };
			}
			else
			{
				// add selected items
				foreach (var el in itemSet)
				{
					if (!el.GetState(ElementState.STATE_CHECKED))
					{
						continue;
					}

					// Each checked item gets its own offset, so the group keeps its layout while
					// dragged.
					POINT pt = MousePtToElement(evt.X, evt.Y, el);
					selectedItemDict[el] = new RECT { Left = pt.X, Top = pt.Y };
				}
			}

			// redraw elements
			moved = false;
			// A single panel update redraws all the state changes made above.
			panelElement.Update();
			return true;
		}

		/* move mouse move */
		[MouseMove(".item")]
		private bool OnItemMouseMove(Element curItem, MouseArguments evt)
		{
			// Moves count only while MOVING is set.
			if (currentSubAction != SubAction.MOVING)
			{
				return false;
			}

			moved = true;

			// move selected items
			POINT pt = MousePtToPanel(evt.X, evt.Y);
			var itemIds = new HashSet<uint>();
			foreach (var kv in selectedItemDict)
			{
				Element sel   = kv.Key;
				RECT    state = kv.Value;
				// The new position is the panel point minus the grab offset, clamped at 0; a grab
				// at (15,8) with the cursor at (300,200) puts the item at left 285, top 192.
				sel.SetStyleAttr("left", Math.Max(pt.X - state.Left, 0) + "px");
				sel.SetStyleAttr("top", Math.Max(pt.Y - state.Top, 0) + "px");
				itemIds.Add(sel.UID);
				sel.Update();
			}
			// refresh connectors asynchronously
			if (itemMouseMoveTimer != 0)
			{
				// Cancels the refresh still pending from the previous move.
				Window.ClearTimer(itemMouseMoveTimer);
			}
			// Only the refresh scheduled by the latest move runs, 5 ms after movement pauses,
			// using that move's item ids.
			itemMouseMoveTimer = Window.SetTimeout(() => BatchRefreshConnectors(itemIds, true), 5, false);
			return true;
		}

		/* move mouse up */
		[MouseUp(".item")]
		private bool OnItemMouseUp(Element curItem, MouseArguments evt)
		{
			if (currentSubAction != SubAction.MOVING)
			{
				return false;
			}

			// A press and release without movement does not mark the board dirty.
			if (moved)
			{
				moved = false;
				isDirty = true;
			}

			// clear sel state
			selectedItemDict.Clear();
			// Ends the drag state before capture is released.
			currentSubAction = SubAction.NONE;

			// release capture
			Element.ReleaseCapture();
			// The hook runs on every release, whether or not the item moved.
			OnSelectItem(curItem);
			return true;
		}

		/* delete item */
		private void DeleteItem(Element item)
		{
			// remove lines
			// find connectors
			uint itemId = item.UID;
			// ToList materialises the matches, because connectorDict is modified inside the loop.
			var cons = connectorDict.Where(c => c.Value.Item == itemId).ToList();
			foreach (var con in cons)
			{
				var conn = con.Value;
				if (conn.Lines != null)
				{
					// find lines
					var lrs = conn.Lines.ToList();
					// Copied because RemoveLine changes conn.Lines while it is being walked.
					foreach (var lineRefId in lrs)
					{
						// remove line from cons
						// remove line
						var l = lineDict[lineRefId];
						// Detaches the line from both ends, including the other item's connector,
						// so no surviving connector still refers to it.
						connectorDict[l.FromConnector].Lines = RemoveLine(connectorDict[l.FromConnector].Lines, lineRefId);
						connectorDict[l.ToConnector].Lines = RemoveLine(connectorDict[l.ToConnector].Lines, lineRefId);
						lineDict.Remove(lineRefId);

						// release lines from line dict
						if (l.ZigZag)
						{
							// remove all's zigzag lines
							l.ZigZagElements.ForEach(e => connectLineDict.Remove(e.UID));

							// release all's zigzag lines
							l.ZigZagElements.ForEach(e => e.Destroy(true));
						}
						else
						{
							// remove the line
							connectLineDict.Remove(lineRefId);

							// release the line
							l.FirstElement.Destroy(true);
						}
					}
				}

				// remove connectors
				connectorDict.Remove(con.Key);
			}

			// remove the element from panel
			itemSet.Remove(item);
			// The item is removed from itemSet before being destroyed, so selection code never
			// meets a destroyed element.
			item.Destroy(true);
			isDirty = true;
		}

		private void BatchRefreshConnectors(HashSet<uint> itemIds, bool update)
		{
			// A null or empty id set does nothing.
			if (itemIds == null || itemIds.Count == 0)
			{
				return;
			}

			// find all refresh lines
			var  refreshLines = new HashSet<uint>();
			// The HashSet ensures that a line joining two moved items is redrawn once.
			foreach (var kv in connectorDict)
			{
				var conn = kv.Value;
				if (conn.Lines == null || !itemIds.Contains(conn.Item))
				{
					continue;
				}

				// add top line
				foreach (var l in conn.Lines)
				{
					refreshLines.Add(l);
				}
			}

			// refresh all refresh lines
			POINT startPoint, endPoint;
			foreach (var lime in refreshLines)
			{
				var line = lineDict[lime];
				// Centres are re-read from the current layout, so the items must already be
				// updated.
				startPoint = GetConnectorCenter(line.FromConnector);
				endPoint = GetConnectorCenter(line.ToConnector);
				if (line.ZigZag)
				{
					MoveZigZagLine(line, startPoint, endPoint, lime, update);
				}
				else
				{
					MoveDirectLine(line.FirstElement, startPoint, endPoint, update);
				}
			}
		}

		/* mouse down in panel */
		[MouseDown("#panel")]
		private bool OnPanelMouseDown(Element panel, MouseArguments evt)
		{
			// A panel press outside SELECT mode only clears the selection; returning false leaves
			// the event unhandled.
			if (currentAction != Action.SELECT)
			{
				UnselectAll(false);
				OnSelectItem(null);
				panelElement.Update();
				return false;
			}

			// The start point is kept in panel coordinates, and mouseStartPos is reused for this
			// purpose.
			POINT pt = MousePtToPanel(evt.X, evt.Y);

			// record start point
			mouseStartPos.X = pt.X;
			mouseStartPos.Y = pt.Y;

			// prepare selecting
			panelElement.SetCapture();

			// initialize sel_rect
			selectRectElement.SetStyleAttr("left", pt.X + "px");
			selectRectElement.SetStyleAttr("top", pt.Y + "px");
			selectRectElement.SetStyleAttr("width", "1px");
			selectRectElement.SetStyleAttr("height", "1px");
			// The drag attribute is present only while the rubber band is live; mouse-up removes
			// it.
			selectRectElement.SetAttr("drag", string.Empty, false);
			selectRectElement.Update();

			currentAction = Action.SELECTING;
			moved = false;

			OnSelectItem(null);
			// A press on empty panel also reports that no item is selected.
			return false;
		}

		/* mouse move in panel */
		[MouseMove("#panel")]
		private bool OnPanelMouseMove(Element panel, MouseArguments evt)
		{
			// Moves count only while a rubber band is being drawn.
			if (currentAction != Action.SELECTING)
			{
				return false;
			}

			// Each quadrant sets only the edges that move; for example, start (100,100) and cursor
			// (60,140) give left 60, width 40 and height 40.
			POINT pt = MousePtToPanel(evt.X, evt.Y);
			int x = pt.X;
			int y = pt.Y;

			/* draw rectangle */
			if (x >= mouseStartPos.X && y >= mouseStartPos.Y)
			{
				//right-bottom
				selectRectElement.SetStyleAttr("width", (x - mouseStartPos.X) + "px");
				selectRectElement.SetStyleAttr("height", (y - mouseStartPos.Y) + "px", true);
			}
			else if (x >= mouseStartPos.X && y < mouseStartPos.Y)
			{
				// right-top
				selectRectElement.SetStyleAttr("top", y + "px");
				selectRectElement.SetStyleAttr("width", (x - mouseStartPos.X) + "px");
				selectRectElement.SetStyleAttr("height", (mouseStartPos.Y - y) + "px", true);
			}
			else if (x < mouseStartPos.X && y >= mouseStartPos.Y)
			{
				// left-bottom
				selectRectElement.SetStyleAttr("left", x + "px");
				selectRectElement.SetStyleAttr("width", (mouseStartPos.X - x) + "px");
				selectRectElement.SetStyleAttr("height", (y - mouseStartPos.Y) + "px", true);
			}
			else
			{
				// left-top
				selectRectElement.SetStyleAttr("left", x + "px");
				selectRectElement.SetStyleAttr("top", y + "px");
				selectRectElement.SetStyleAttr("width", (mouseStartPos.X - x) + "px");
				selectRectElement.SetStyleAttr("height", (mouseStartPos.Y - y) + "px", true);
			}

			// block the move action
			moved = true;

			return false;
		}

		/* mouse up in panel */
		[MouseUp("#panel")]
		private bool OnPanelMouseUp(Element panel, MouseArguments evt)
		{
			// A release counts only while a rubber band is being drawn.
			if (currentAction != Action.SELECTING)
			{
				return false;
			}

			currentAction = Action.SELECT;

			// release capture
			Element.ReleaseCapture();
			selectRectElement.RemoveAttr("drag", true);

			// no drawing rect, unselect all items
			if (!moved)
			{
				// A click with no drag clears every selection.
				UnselectAll(false);
				panelElement.Update();
				return false;
			}

			moved = false;

			// select items
			POINT pt = MousePtToPanel(evt.X, evt.Y);
			int x = pt.X;
			int y = pt.Y;
			// Builds a rectangle from the start and end points, ordered by quadrant; every branch
			// assigns all four fields.
			RECT rc;
			if (x >= mouseStartPos.X && y >= mouseStartPos.Y)
			{
				rc.Left   = mouseStartPos.X;
				rc.Top    = mouseStartPos.Y;
				rc.Right  = x;
				rc.Bottom = y;
			}
			else if (x >= mouseStartPos.X && y < mouseStartPos.Y)
			{
				rc.Left   = mouseStartPos.X;
				rc.Top    = y;
				rc.Right  = x;
				rc.Bottom = mouseStartPos.Y;
			}
			else if (x < mouseStartPos.X && y >= mouseStartPos.Y)
			{
				rc.Left   = x;
				rc.Top    = mouseStartPos.Y;
				rc.Right  = mouseStartPos.X;
				rc.Bottom = y;
			}
			else
			{
				rc.Left   = x;
				rc.Top    = y;
				rc.Right  = mouseStartPos.X;
				rc.Bottom = mouseStartPos.Y;
			}

			// What happens to the finished rectangle depends on the panel's current action
			// attribute.
			OnSelectAreaEnd(rc);
			return false;
		}

		/* unselect all elements */
		private void UnselectAll(bool isUpdate = true)
		{
			// Unchecks both items and lines, passing isUpdate on to each.
			UnselectItems(isUpdate);
			UnselectLines(isUpdate);
		}

		/* unselect all items */
		private void UnselectItems(bool isUpdate = true)
		{
			foreach (var item in itemSet)
			{
				// Every registered item is unchecked unconditionally.
				item.SetState(0, ElementState.STATE_CHECKED, isUpdate);
			}
		}

		/* unselect all lines */
		private void UnselectLines(bool isUpdate = true)
		{
			// Only lines that are currently checked are changed.
			foreach (var kv in lineDict)
			{
				var cc = kv.Value;
				if (cc.ZigZag)
				{
					cc.ZigZagElements.ForEach(
						line =>
						{
							if (line.GetState(ElementState.STATE_CHECKED))
							{
								line.SetState(0, ElementState.STATE_CHECKED, isUpdate);
							}
						});
				}
				else
				{
					Element line = cc.FirstElement;
					if (line.GetState(ElementState.STATE_CHECKED))
					{
						line.SetState(0, ElementState.STATE_CHECKED, isUpdate);
					}
				}
			}
		}

		/* on mouse select new item ended */
		private void OnSelectAreaEnd(RECT rc)
		{
			// In add mode the rectangle creates an item instead of selecting.
			if (panelElement.Attr("action") == "add")
			{
				// if new item is enabled, try add new item
				TryNewItem(rc);
				return;
			}

			// select all mathced items
			foreach (var el in itemSet)
			{
				// not in selected rect, skip it
				RECT c = el.GetLocation(ElementAreas.CONTAINER_RELATIVE);
				// Items must lie entirely inside the rectangle; partial overlap does not count,
				// and nothing already checked is unchecked, so a rubber band adds to the current
				// selection.
				if (c.Left >= rc.Left && c.Right <= rc.Right &&
					c.Top >= rc.Top && c.Bottom <= rc.Bottom)
				{
					if (!el.GetState(ElementState.STATE_CHECKED))
					{
						el.SetState(ElementState.STATE_CHECKED, 0, true);
					}
				}
			}
		}

		/* create new item by user, return the html element if new ok otherwise return null */
		private Element TryNewItem(RECT rc)
		{
			// Everything is deselected first so that only the new item ends up checked.
			UnselectAll(false);
			panelElement.Update();

			/* check size */
			int width = rc.Width;
			int height = rc.Height;
			// The drag is cancelled only when both sides are under 20 px; for example, 15x80
			// passes, and its width is then raised to 100.
			if (width < 20 && height < 20) // cancel action since too small
			{
				return null;
			}

			// normalize size
			if (width < MIN_ITEM_WIDTH)
			{
				width = MIN_ITEM_WIDTH;
			}
			if (height < MIN_ITEM_HEIGHT)
			{
				height = MIN_ITEM_HEIGHT;
			}

			// This method only positions, styles and checks the element returned by the hook; it
			// neither appends it nor adds it to itemSet.
			Element el = OnNewItem();
			if (el == null)
			{
				return null;
			}

			// Font size is 9 + (s+1)/2 and the minimums are 12*(s+3)/10, using integer division; a
			// slider value of 5 gives 12px and 9px.
			int fontScale = Q("#slider").IntegerValue;
			el.SetStyleAttr("left", rc.Left + "px");
			el.SetStyleAttr("top", rc.Top + "px");
			el.SetStyleAttr("width", width + "px");
			el.SetStyleAttr("height", height + "px");
			el.SetStyleAttr("font-size", 9 + (fontScale + 1) / 2 + "px");
			el.SetStyleAttr("min-width", 12 * (fontScale + 3) / 10 + "px");
			el.SetStyleAttr("min-height", 12 * (fontScale + 3) / 10 + "px");
			el.SetState(ElementState.STATE_CHECKED, 0, true);

			isDirty = true;
			return el;
		}

		/* new an item */
		protected Element NewItem(string text, bool update)
		{
			// The item is not yet on the panel or in itemSet; it must be passed to AddItem before
			// it takes part in selection.
			Element item = new Element("div", text)
				.SetAttr("class", "item", true);

			AddSizer(item, update);
			return item;
		}

		/* new a connector */
		protected Element NewConnector(string pos)
		{
			// The p attribute makes the element match the connector handlers; if pos is t, zigzag
			// routes leave the connector upward, and any other value sends them downward.
			Element connector = new Element("div")
				.SetAttr("p", string.Empty, true)
				.SetAttr(pos, string.Empty, true);
			return connector;
		}

		private void AddSizer(Element itemElement, bool update)
		{
			// add left-top sizer
			Element sz = new Element("div");
			// Eight div[h] handles whose attribute pairs match the branches of
			// OnItemHandleMouseMove.
			sz.SetAttr("h", string.Empty, true);
			sz.SetAttr("l", string.Empty, true);
			sz.SetAttr("t", string.Empty, true);
			itemElement.Append(sz, update);

			// add right-top sizer
			sz = new Element("div");
			sz.SetAttr("h", string.Empty, true);
			sz.SetAttr("r", string.Empty, true);
			sz.SetAttr("t", string.Empty, true);
			itemElement.Append(sz, update);

			// add left-bottom sizer
			sz = new Element("div");
			sz.SetAttr("h", string.Empty, true);
			sz.SetAttr("l", string.Empty, true);
			sz.SetAttr("b", string.Empty, true);
			itemElement.Append(sz, update);

			// add right-bottom sizer
			sz = new Element("div");
			sz.SetAttr("h", string.Empty, true);
			sz.SetAttr("r", string.Empty, true);
			sz.SetAttr("b", string.Empty, true);
			itemElement.Append(sz, update);

			// add center-top sizer
			sz = new Element("div");
			sz.SetAttr("h", string.Empty, true);
			sz.SetAttr("c", string.Empty, true);
			sz.SetAttr("t", string.Empty, true);
			itemElement.Append(sz, update);

			// add left-center sizer
			sz = new Element("div");
			sz.SetAttr("h", string.Empty, true);
			sz.SetAttr("c", string.Empty, true);
			sz.SetAttr("l", string.Empty, true);
			itemElement.Append(sz, update);

			// add rigth-center sizer
			sz = new Element("div");
			sz.SetAttr("h", string.Empty, true);
			sz.SetAttr("c", string.Empty, true);
			sz.SetAttr("r", string.Empty, true);
			itemElement.Append(sz, update);

			// add center-bottom sizer
			sz = new Element("div");
			sz.SetAttr("h", string.Empty, true);
			sz.SetAttr("c", string.Empty, true);
			sz.SetAttr("b", string.Empty, true);
			itemElement.Append(sz, update);
		}

		/* add item to panel */
		protected void AddItem(Element itemElement, bool update, params Element[] connectorList)
		{
			// Shorthand that appends the item to the panel.
			AddItem(itemElement, connectorList, true, update);
		}

		protected void AddItem(Element itemElement, Element[] connectorList, bool append, bool update)
		{
			// Connectors become direct children of the item, which the .item > div[p] selectors
			// and GetConnectorCenter's Parent lookup depend on. Registering a connector again
			// replaces its entry and resets Lines to null.
			uint itemId = itemElement.UID;
			connectorList.ForEach(connector =>
			{
				itemElement.Append(connector, false);
				connectorDict[connector.UID] = new CONNECTOR { Item = itemId, El = connector };
			});
			itemSet.Add(itemElement);
			// Pass append=false for an item that is already in the document.
			if (append)
			{
				panelElement.Append(itemElement, false);
			}
			if (update)
			{
				// The element is redrawn only when update is true.
				itemElement.Update(true);
			}
		}

		/* delete all selected elements */
		protected void DeleteSelected()
		{
			// release lines
			var lines = lineDict.Where(it => it.Value.FirstElement.GetState(ElementState.STATE_CHECKED)).ToList();
			// A line counts as selected when its first segment is checked, which holds for whole
			// routes because every selection path checks all segments together. The matches are
			// listed first because lineDict shrinks inside the loop.
			foreach (var kv in lines)
			{
				// release connectors from line list
				CONNECTION conn = kv.Value;
				Element    line = conn.FirstElement;
				// The first element's UID is the line ref id, the key under which the line was
				// stored.
				uint       lineRefId = line.UID;
				connectorDict[conn.FromConnector].Lines = RemoveLine(connectorDict[conn.FromConnector].Lines, lineRefId);
				connectorDict[conn.ToConnector].Lines = RemoveLine(connectorDict[conn.ToConnector].Lines, lineRefId);
				lineDict.Remove(lineRefId);

				if (conn.ZigZag)
				{
					// release lines from line dict
					conn.ZigZagElements.ForEach(e => connectLineDict.Remove(e.UID));

					// release all's zigzag lines
					conn.ZigZagElements.ForEach(e => e.Destroy(true));
				}
				else
				{
					// release the line
					connectLineDict.Remove(lineRefId);
					line.Destroy(true);
				}
				isDirty = true;
			}

			// release selected element
			var items = itemSet.Where(i => i.GetState(ElementState.STATE_CHECKED)).ToList();
			// Lines are removed before items, and DeleteItem also deletes any remaining lines on
			// the items that CanItemDeleted allows.
			foreach (var item in items)
			{
				if (CanItemDeleted(item))
				{
					DeleteItem(item);
				}
			}

			// clear property list
			Q("#prop_list").ListViewClear();
		}

		/* get child connectors of itemNode */
		protected Element[] GetItemConnectors(Element itemElement)
		{
			// Returns an empty array for an item with no registered connectors.
			uint itemId = itemElement.UID;
			return connectorDict.Where(c => c.Value.Item == itemId).Select(c => c.Value.El).ToArray();
		}

		/* get item which connected to fromConnector */
		/* if connected to a zigzag line, zigzag is true */
		protected Element GetConnectorToItem(Element fromConnector, out bool zigzag)
		{
			zigzag = false;

			// Throws for an unregistered connector.
			CONNECTOR con = connectorDict[fromConnector.UID];
			if (con.Lines == null || con.Lines.Count != 1)
			{
				return null;
			}

			// An answer is given only when exactly one line is attached; zero lines or several
			// return null with zigzag false.
			uint lineRefId = con.Lines[0];
			CONNECTION line = lineDict[lineRefId];
			zigzag = line.ZigZag;

			uint toUID = line.ToConnector;
			uint toItemId = connectorDict[toUID].Item;

			// The item UID is resolved to an element within this window's document.
			IntPtr curDoc = Hwnd(true);
			return Element.ElementByUID(curDoc, toItemId);
		}

		/* clear panel */
		protected void ClearPanel()
		{
			// clear items from panel
			// clear all lines UID
			itemSet.Clear();
			// All three dictionaries are emptied together so that no id refers to a removed
			// element.
			lineDict.Clear();
			connectLineDict.Clear();
			connectorDict.Clear();

			// Clearing the panel also removes sel_rect, so it is created again.
			panelElement.Clear();
			CreateSelRect();
		}

		/* jagged lines building */
		private List<Element> BuildJaggedLines(List<Element> jaggedLines, POINT startPt, POINT endPt,
			RECT? sBound, bool sMoveUp, RECT? eBound, bool eMoveUp, uint lineId, bool update)
		{
			// The route's points become points-1 axis-aligned segments, and the existing element
			// list is restyled in place where possible.
			List<POINT> solution = CreateJaggedLines(startPt, endPt, sBound, sMoveUp, eBound, eMoveUp);
			if (jaggedLines == null)
			{
				jaggedLines = new List<Element>();
			}

			// redraw
			int last = solution.Count - 2;
			// last is the index of the final segment, which carries the arrow.
			for (int i = 0; i <= last; i++)
			{
				POINT  curPt  = solution[i];
				POINT  nextPt = solution[i + 1];
				Element line;
				// An existing element is reused, adding an arrow child if this segment is now the
				// last one.
				if (i < jaggedLines.Count) // reused
				{
					line = jaggedLines[i];
					if (last == i) // check arrow
					{
						// check arrow exists
						Element arrow = line.Q("div[arrow]");
						if (arrow == null)
						{
							line.Append(new Element("div").SetAttr("arrow", string.Empty, true), true); // with arrow at end
						}
					}
				}
				else // add new
				{
					line = new Element("div");
					// New segments are appended to the end of the panel.
					panelElement.Append(line);
					jaggedLines.Add(line);

					if (i == last) // with arrow at end
					{
						line.Append(new Element("div").SetAttr("arrow", string.Empty, true));
					}
					// Segments added to a registered connection are mapped at once; previews pass
					// lineId 0.
					if (lineId != 0)
					{
						connectLineDict[line.UID] = lineId;
					}
				}

				// Equal X means a vertical segment; the unused width is cleared with null so an
				// earlier horizontal value does not persist.
				if (curPt.X == nextPt.X)
				{
					// remove h line flag
					line.RemoveAttr("hline", false);
					// set v line
					line.SetAttr("vline", string.Empty, false);
					line.SetStyleAttr("left", curPt.X + "px");
					line.SetStyleAttr("top", Math.Min(curPt.Y, nextPt.Y) + "px");
					line.SetStyleAttr("width", null);
					line.SetStyleAttr("height", Math.Abs(nextPt.Y - curPt.Y) + "px");
					if (last == i) // set arrow direction
					{
						// adir gives the arrow's direction on the final segment and is removed
						// from the others.
						line.SetAttr("adir", nextPt.Y > curPt.Y ? "down" : "up", false);
					}
					else
					{
						line.RemoveAttr("adir", false);
					}
				}
				else
				{
					// remove v line flag
					line.RemoveAttr("vline", false);
					// set h line
					line.SetAttr("hline", string.Empty, false);
					// A horizontal segment is placed at the smaller X, with a length equal to the
					// absolute difference.
					line.SetStyleAttr("left", Math.Min(curPt.X, nextPt.X) + "px");
					line.SetStyleAttr("top", curPt.Y + "px");
					line.SetStyleAttr("width", Math.Abs(nextPt.X - curPt.X) + "px");
					line.SetStyleAttr("height", null);
					if (last == i) // set arrow direction
					{
						line.SetAttr("adir", nextPt.X > curPt.X ? "right" : "left", false);
					}
					else
					{
						line.RemoveAttr("adir", false);
					}
				}

				// Each segment is redrawn separately only when update is true.
				if (update)
				{
					line.Update(true);
				}
			}

			// remove overflow lines
			for (int k = jaggedLines.Count - 1; k >= solution.Count - 1; k--)
			{
				// Extra trailing segments are removed; going from 5 segments to a 4-point route
				// destroys indices 4 and 3. Because every route has at least two points, index 0
				// is never removed.
				Element line = jaggedLines[k];
				if (lineId != 0)
				{
					connectLineDict.Remove(line.UID);
				}
				line.Destroy(true);
				jaggedLines.RemoveAt(k);
			}

			return jaggedLines;
		}

		/* create jagged lines */
		private List<POINT> CreateJaggedLines(POINT startPt, POINT endPt, RECT? sBound, bool sMoveUp, RECT? eBound, bool eMoveUp)
		{
			// When a rectangle is known, the route runs between stub points 30 px above or below
			// it rather than between the connector centres themselves.
			POINT fromPt = startPt;
			POINT toPt = endPt;
			if (sBound != null)
				fromPt = GetBoundExt(sBound, startPt, sMoveUp);
			if (eBound != null)
				toPt = GetBoundExt(eBound, endPt, eMoveUp);

			// Candidates are, in order: straight, two L shapes, two Z shapes through the
			// midpoints, then detours around the target (if known) and around both rectangles.
			List<List<POINT>> solutions = new List<List<POINT>>();
			List<POINT> solution;

			// create path NW
			solution = new List<POINT> { fromPt, toPt };
			// AddSEPt adds the real connector centre in front of the stub and the real end after
			// it.
			AddSEPt(solution, sBound, startPt, eBound, endPt);
			solutions.Add(solution);

			// create path NE
			solution = new List<POINT> { fromPt, new POINT { X = fromPt.X, Y = toPt.Y }, toPt };
			AddSEPt(solution, sBound, startPt, eBound, endPt);
			solutions.Add(solution);

			// create path SE
			solution = new List<POINT> { fromPt, new POINT { X = toPt.X, Y = fromPt.Y }, toPt };
			AddSEPt(solution, sBound, startPt, eBound, endPt);
			solutions.Add(solution);

			// create path SS
			solution = new List<POINT> { fromPt, new POINT { X = (fromPt.X + toPt.X) / 2, Y = fromPt.Y }, new POINT { X = (fromPt.X + toPt.X) / 2, Y = toPt.Y }, toPt };
			// The Z shapes turn at the horizontal or vertical midpoint, rounded down by integer
			// division.
			AddSEPt(solution, sBound, startPt, eBound, endPt);
			solutions.Add(solution);

			// create path SW
			solution = new List<POINT> { fromPt, new POINT { X = fromPt.X, Y = (fromPt.Y + toPt.Y) / 2 }, new POINT { X = toPt.X, Y = (fromPt.Y + toPt.Y) / 2 }, toPt };
			AddSEPt(solution, sBound, startPt, eBound, endPt);
			solutions.Add(solution);

			// TARGET

			if (eBound != null)
			{
				// create TARGET-W
				AddWestPath(solutions, startPt, endPt, fromPt, toPt, eBound, sBound, true);

				// create TARGET-E
				AddEastPath(solutions, startPt, endPt, fromPt, toPt, eBound, sBound, true);

				// create TARGET-N
				AddNorthPath(solutions, startPt, endPt, fromPt, toPt, eBound, sBound, true);

				// create TARGET-S
				AddSouthPath(solutions, startPt, endPt, fromPt, toPt, eBound, sBound, true);
			}

			// SOURCE

			// create SOURCE-E
			AddEastPath(solutions, startPt, endPt, fromPt, toPt, eBound, sBound, false);

			// create SOURCE-N
			AddNorthPath(solutions, startPt, endPt, fromPt, toPt, eBound, sBound, false);

			// create SOURCE-W
			AddWestPath(solutions, startPt, endPt, fromPt, toPt, eBound, sBound, false);

			// create SOURCE-S
			AddSouthPath(solutions, startPt, endPt, fromPt, toPt, eBound, sBound, false);

			// pick the optimal path

			// test fully orthogonal route
			solution = solutions[0];
			// Each filter first remembers the current first candidate and returns it if the filter
			// would leave nothing; the first fallback is the straight candidate.
			solutions.RemoveAll(s => !IsOrthogonalPath(s));
			if (solutions.Count == 0) // return simple route
			{
				return solution;
			}

			// prefer no backward route
			solution = solutions[0];
			// Rejects routes that double back along the same line.
			solutions.RemoveAll(s => !isForwardPath(s));
			if (solutions.Count == 0) // return simple route
			{
				return solution;
			}

			// prefer no intersection with start or end rect 
			int index = (sBound != null || eBound != null ? 1 : 0);
			// When either rectangle is known, the first segment starts on a connector at the edge
			// of its item, so the intersection test starts at segment 1.
			if (sBound != null)
			{
				solution = solutions[0];
				solutions.RemoveAll(s => IsPolylineIntersectsRectangle(s, index, sBound.Value));
				if (solutions.Count == 0) // return simple route
				{
					return solution;
				}
			}
			if (eBound != null)
			{
				solution = solutions[0];
				solutions.RemoveAll(s => IsPolylineIntersectsRectangle(s, index, eBound.Value));
				if (solutions.Count == 0) // return simple route
				{
					return solution;
				}
			}

			// prefer minimal points
			solution = solutions[0];
			int nrOfPoints = solution.Count;
			// Keeps only candidates with the same point count as the first survivor.
			solutions.RemoveAll(s => s.Count != nrOfPoints);
			if (solutions.Count == 0) // return simple route
			{
				return solution;
			}

			// pick the optimal route
			int posBest = 0;
			// The highest score wins, and ties keep the earlier candidate.
			int score = scorePath(solutions[0]);
			for (int j = 1; j < solutions.Count; j++)
			{
				int sc = scorePath(solutions[j]);
				if (sc > score)
				{
					posBest = j;
					score = sc;
				}
			}
			return solutions[posBest];
		}

		/* create east path */
		private void AddEastPath(List<List<POINT>> solutions,
			POINT startPt, POINT endPt,
			POINT fromPt, POINT toPt,
			RECT? eBound,
			RECT? sBound,
			bool ignoreStart)
		{
			// Places the detour 30 px beyond the rightmost relevant x; for example, from 200, to
			// 400, source right 260 and target right 450 give 480. With ignoreStart false, sBound
			// must be non-null.
			int x = Max(ignoreStart ? 0 : fromPt.X, toPt.X, ignoreStart ? 0 : sBound.Value.Right, eBound == null ? 0 : eBound.Value.Right) + JAGGED_EDGE_DIST;
			var  solution = new List<POINT> { fromPt, new POINT { X = x, Y = fromPt.Y }, new POINT { X = x, Y = toPt.Y }, toPt };
			AddSEPt(solution, sBound, startPt, eBound, endPt);
			solutions.Add(solution);
		}

		/* create north path */
		private void AddNorthPath(List<List<POINT>> solutions,
			POINT startPt, POINT endPt,
			POINT fromPt, POINT toPt,
			RECT? eBound,
			RECT? sBound,
			bool ignoreStart)
		{
			// Places the detour 30 px above the topmost relevant y, clamped at 0 so it stays on
			// the panel.
			int y = Math.Max(Min(ignoreStart ? int.MaxValue : fromPt.Y, toPt.Y, ignoreStart ? int.MaxValue : sBound.Value.Top, eBound == null ? int.MaxValue : eBound.Value.Top) - JAGGED_EDGE_DIST, 0);
			var  solution = new List<POINT> { fromPt, new POINT { X = fromPt.X, Y = y }, new POINT { X = toPt.X, Y = y }, toPt };
			AddSEPt(solution, sBound, startPt, eBound, endPt);
			solutions.Add(solution);
		}

		/* create west path */
		private void AddWestPath(List<List<POINT>> solutions,
			POINT startPt, POINT endPt,
			POINT fromPt, POINT toPt,
			RECT? eBound,
			RECT? sBound,
			bool ignoreStart)
		{
			// Places the detour 30 px left of the leftmost relevant x, clamped at 0.
			int x = Math.Max(Min(ignoreStart ? int.MaxValue : fromPt.X, toPt.X, ignoreStart ? int.MaxValue : sBound.Value.Left, eBound == null ? int.MaxValue : eBound.Value.Left) - JAGGED_EDGE_DIST, 0);
			var solution = new List<POINT> { fromPt, new POINT { X = x, Y = fromPt.Y }, new POINT { X = x, Y = toPt.Y }, toPt };
			AddSEPt(solution, sBound, startPt, eBound, endPt);
			solutions.Add(solution);
		}

		/* create south path */
		private void AddSouthPath(List<List<POINT>> solutions,
			POINT startPt, POINT endPt,
			POINT fromPt, POINT toPt,
			RECT? eBound,
			RECT? sBound,
			bool ignoreStart)
		{
			// Places the detour 30 px below the lowest relevant y; no upper clamp is applied.
			int y = Max(ignoreStart ? 0 : fromPt.Y, toPt.Y, ignoreStart ? 0 : sBound.Value.Bottom, eBound == null ? 0 : eBound.Value.Bottom) + JAGGED_EDGE_DIST;
			var solution = new List<POINT> { fromPt, new POINT { X = fromPt.X, Y = y }, new POINT { X = toPt.X, Y = y }, toPt };
			AddSEPt(solution, sBound, startPt, eBound, endPt);
			solutions.Add(solution);
		}

		private int scorePath(List<POINT> solution)
		{
			// Each interior point scores +1 when the path continues straight in the same direction
			// and -1 at a turn, and any reversal gives -1 at once. For example,
			// (0,0),(0,30),(0,60),(100,60) scores +1-1=0.
			if (solution.Count <= 2)
				return -1;
			int score = 0;
			for (int i = 1; i < solution.Count - 1; i++)
			{
				if (solution[i - 1].X == solution[i].X && solution[i].X == solution[i + 1].X)
				{
					if (SigNum(solution[i + 1].Y - solution[i].Y) == SigNum(solution[i].Y - solution[i - 1].Y))
						score += 1;
					else
						return -1;
				}
				else if (solution[i - 1].Y == solution[i].Y && solution[i].Y == solution[i + 1].Y)
				{
					if (SigNum(solution[i + 1].X - solution[i].X) == SigNum(solution[i].X - solution[i - 1].X))
						score += 1;
					else
						return -1;
				}
				else
					score -= 1;
			}
			return score;
		}

		private bool IsPolylineIntersectsRectangle(List<POINT> l, int idx, RECT bound)
		{
			// Segments before idx are not tested.
			for (int i = idx; i < l.Count - 1; i++)
			{
				if (LineIntersectsRect(l, i, bound))
				{
					return true;
				}
			}
			return false;
		}

		private bool LineIntersectsRect(List<POINT> l, int idx, RECT bound)
		{
			// Each rectangle edge is tested in turn as a two-point segment.
			POINT[] l2 = new POINT[2];
			l2[0].X = bound.Left;
			l2[0].Y = bound.Top;
			l2[1].X = bound.Right;
			l2[1].Y = bound.Top;
			if (IsSegmentIntersection(l, idx, l2))
			{
				return true;
			}
			else
			{
				l2[0].X = bound.Right;
				l2[0].Y = bound.Top;
				l2[1].X = bound.Right;
				l2[1].Y = bound.Bottom;
				if (IsSegmentIntersection(l, idx, l2))
				{
					return true;
				}
				else
				{
					l2[0].X = bound.Right;
					l2[0].Y = bound.Bottom;
					l2[1].X = bound.Left;
					l2[1].Y = bound.Bottom;
					if (IsSegmentIntersection(l, idx, l2))
					{
						return true;
					}
					else
					{
						l2[0].X = bound.Left;
						l2[0].Y = bound.Bottom;
						l2[1].X = bound.Left;
						l2[1].Y = bound.Top;
						if (IsSegmentIntersection(l, idx, l2))
						{
							return true;
						}
					}
				}
			}
			// A segment lying wholly inside the rectangle crosses no edge, so both endpoints are
			// checked for containment.
			return bound.Contains(l[idx]) && bound.Contains(l[idx + 1]);
		}

		private bool IsSegmentIntersection(List<POINT> l1, int idx1, POINT[] l2)
		{
			POINT p1 = l1[idx1];
			POINT p2 = l1[idx1 + 1];
			POINT p3 = l2[0];
			POINT p4 = l2[1];

			// Standard parametric test: ua is the position along the first segment and ub along
			// the second, and both must lie in [0,1], so touching at an endpoint counts.
			float p2xp1 = p2.X - p1.X;
			float p2yp1 = p2.Y - p1.Y;
			float p4xp3 = p4.X - p3.X;
			float p4yp3 = p4.Y - p3.Y;

			float denominator = p2yp1 * p4xp3 - p2xp1 * p4yp3;
			float numeratorA = (p1.X - p3.X) * p4yp3 + (p3.Y - p1.Y) * p4xp3;
			float ua = numeratorA / denominator;

			// Parallel segments make ua infinite and collinear ones make it NaN; both return
			// false, since NaN fails every comparison below.
			if (float.IsInfinity(ua))
				return false;

			float numeratorB = (p3.X - p1.X) * p2yp1 + (p1.Y - p3.Y) * p2xp1;
			float ub = numeratorB / -denominator;

			return ua >= 0.0f && ua <= 1.0f && ub >= 0.0f && ub <= 1.0f;
		}

		/* check if forward path */
		private bool isForwardPath(List<POINT> solution)
		{
			// Looks for three consecutive collinear points whose direction reverses; a zero-length
			// first step is not treated as a reversal.
			if (solution.Count <= 2)
				return true;
			for (int i = 0; i < solution.Count - 2; i++)
			{
				if (solution[i].X == solution[i + 1].X && solution[i + 1].X == solution[i + 2].X)
				{
					if (SigNum(solution[i + 1].Y - solution[i].Y) != 0)
					{
						if (SigNum(solution[i + 1].Y - solution[i].Y) == -1 * SigNum(solution[i + 2].Y - solution[i + 1].Y))
							return false;
					}
				}
				else if (solution[i].Y == solution[i + 1].Y && solution[i + 1].Y == solution[i + 2].Y)
				{
					if (SigNum(solution[i + 1].X - solution[i].X) != 0)
					{
						if (SigNum(solution[i + 1].X - solution[i].X) == -1 * SigNum(solution[i + 2].X - solution[i + 1].X))
							return false;
					}
				}
			}
			return true;
		}

		private int SigNum(int x)
		{
			if (x > 0)
				return 1;
			else if (x < 0)
				return -1;
			else
				return 0;
		}

		/* check if orthogonal path */
		private bool IsOrthogonalPath(List<POINT> solution)
		{
			// Every segment must be horizontal or vertical; a diagonal segment rejects the route.
			if (solution.Count <= 1)
				return true;
			for (int i = 0; i < solution.Count - 1; i++)
			{
				if (solution[i].X != solution[i + 1].X)
				{
					if (solution[i].Y != solution[i + 1].Y)
						return false;
				}
			}
			return true;
		}

		/* add original positions to path */
		private void AddSEPt(List<POINT> solution, RECT? sBound, POINT startPt, RECT? eBound, POINT endPt)
		{
			// The real centres are added only when a rectangle is known, since a stub exists only
			// then.
			if (sBound != null)
				solution.Insert(0, startPt);
			if (eBound != null)
				solution.Add(endPt);
		}

		/* find max value */
		private int Max(params int[] i)
		{
			// Callers always pass four values, so the array is never empty.
			return i.Max();
		}

		/* find min value */
		private int Min(params int[] i)
		{
			return i.Min();
		}

		/* extend bound point based on bound rectangle and point */
		private POINT GetBoundExt(RECT? bound, POINT pt, bool moveUp)
		{
			// A stub moving up is clamped at 0; a stub moving down is placed 30 px below the
			// rectangle with no clamp.
			if (moveUp)
				return new POINT
				{
					X = pt.X,
					Y = Math.Max(bound.Value.Top - JAGGED_EDGE_DIST, 0),
				};
			else
				return new POINT
				{
					X = pt.X,
					Y = bound.Value.Bottom + JAGGED_EDGE_DIST,
				};
		}
	}
}
