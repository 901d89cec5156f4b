namespace Htmlayout
{
    /// <summary>
    /// Bit flags; test with a mask, since several keys can be held at once.
    /// </summary>
    public enum KeyboardStates : uint      // keyboard states
    {
        CONTROL_KEY_PRESSED = 0x01,
        SHIFT_KEY_PRESSED = 0x02,
        ALT_KEY_PRESSED = 0x04,
    }

    public enum KeyEvents : uint { DOWN = 0, UP = 1, CHAR = 2, }

    public enum MouseButtons : uint {     // mouse button flags 
        MAIN_MOUSE_BUTTON = 1, PROP_MOUSE_BUTTON = 2, MIDDLE_MOUSE_BUTTON = 4,     X1_MOUSE_BUTTON = 8,  // typically BACK button on mouse
        X2_MOUSE_BUTTON = 0x10, // typically FORWARD button on mouse
	};

    /// <summary>
    /// Plain values are compared by equality, except DRAGGING, which is a flag ORed onto another
    /// value, e.g. DRAGGING | MOVE = 0x102; mask it off before switching.
    /// </summary>
    public enum MouseEvents : uint		// flags may be combined - DOWN|UP; UP|DCLICK; DRAGGING | DRAGGING_MOVE. Also used in WHEEL
    {
        ENTER = 0, LEAVE = 1, MOVE = 2, UP = 3, DOWN = 4, DCLICK = 5, WHEEL = 6, TICK = 7, IDLE = 8,
        DROP = 9,     // source node of drag-n-drop, no coordinates/targetElement in event parameters
        DRAG_ENTER = 0xA,   // node that is target of drag-n-drop operation, draggingNode parameter in event parameters isset 
        DRAG_LEAVE = 0xB,   // node that is target of drag-n-drop operation, draggingNode parameter in event parameters isset 
        DRAG_REQUEST = 0xC, // node that is target of drag-n-drop operation (checkbox, select, etc.), draggingNode parameter in event parameters isset 

        /// <summary>
        /// 0xFF sits far above the ordinal range so it never clashes with a combined value below
        /// DRAGGING.
        /// </summary>
        CLICK = 0xFF, // emitted by elements with behaviors BUTTON, HYPERLINK, etc.

        DRAGGING = 0x100,    // flag, in this case target is the dragged element.
    };

    /// <summary>
    /// Subscription mask passed when attaching a handler; values are bits and may be ORed, so
    /// HANDLE_ALL = 0xFFFF covers every group listed here.
    /// </summary>
    internal enum EventGroups : uint
    {
        HANDLE_INITIALIZATION = 0x0000, // attached/detached
        HANDLE_MOUSE = 0x0001, // mouse events 
        HANDLE_KEY = 0x0002, // key events
        HANDLE_FOCUS = 0x0004, // focus events, if this flag is set it also allows GOT_FOCUS and LOST_FOCUS events handling 
        HANDLE_SCROLL = 0x0008, // scroll events
        HANDLE_TIMER = 0x0010, // timer event
        HANDLE_SIZE = 0x0020, // size changed event
        HANDLE_DRAW = 0x0040, // drawing request (event).
        /// <summary>
        /// Written as 0x080 but equal to 0x0080, the next bit after HANDLE_DRAW.
        /// </summary>
        HANDLE_DATA_ARRIVED = 0x080, // requested data () has been delivered 
        HANDLE_BEHAVIOR_EVENT = 0x0100, // secondary, synthetic events: BUTTON_CLICK, HYPERLINK_CLICK, etc. 
        HANDLE_METHOD_CALL = 0x0200, // requests, calls from script
        HANDLE_EXCHANGE = 0x1000, // system drag-n-drop 
        HANDLE_GESTURE = 0x2000, // touch input events
        HANDLE_ALL = 0xFFFF, // all of them

        /// <summary>
        /// High bit lies outside HANDLE_ALL, so it must be ORed in explicitly.
        /// </summary>
        DISABLE_INITIALIZATION = 0x80000000, // special flag, it tells the system that element does not require BEHAVIOR_DETACH call anymore.
    };

    /// <summary>
    /// ORed onto the event code: BUBBLING is zero, so an event without SINKING is bubbling, e.g.
    /// MOUSE DOWN while sinking is 4 | 0x8000 = 0x8004. Mask these bits off before comparing codes.
    /// </summary>
    internal enum PHASE_MASK : uint
    {
        BUBBLING = 0x0000,
        SINKING = 0x8000,
        HANDLED = 0x10000,
    }

    public enum EventReason : uint
    {
        BY_MOUSE_CLICK = 0,
        BY_KEY_CLICK = 1,
        SYNTHESIZED = 2,
    }

    /// <summary>
    /// Values continue after EventReason (0 to 2), so both can share one reason field without
    /// overlap.
    /// </summary>
    public enum EditChangedReason : uint
    {
        BY_INS_CHAR = 3,
        BY_INS_CHARS = 4,
        BY_DEL_CHAR = 5,
        BY_DEL_CHARS = 6,
    }

    /// <summary>
    /// Codes below FIRST_APPLICATION_METHOD_ID belong to the engine; custom methods must use 0x100
    /// or higher.
    /// </summary>
    public enum BehaviorMethodIdentifiers : uint
    {
        DO_CLICK = 0,
        GET_TEXT_VALUE = 1,
        SET_TEXT_VALUE = 2,
        TEXT_EDIT_GET_SELECTION = 3,
        TEXT_EDIT_SET_SELECTION = 4,
        TEXT_EDIT_REPLACE_SELECTION = 5,
        SCROLL_BAR_GET_VALUE = 6,
        SCROLL_BAR_SET_VALUE = 7,
        TEXT_EDIT_GET_CARET_POSITION = 8,
        TEXT_EDIT_GET_SELECTION_TEXT = 9,
        TEXT_EDIT_GET_SELECTION_HTML = 0xA,
        TEXT_EDIT_CHAR_POS_AT_XY = 0xB,
        IS_EMPTY = 0xFC,
        GET_VALUE = 0xFD,
        SET_VALUE = 0xFE,
        XCALL = 0xFF,
        FIRST_APPLICATION_METHOD_ID = 0x100,
    }

    /// <summary>
    /// Two fields packed in one value: the low nibble picks the coordinate origin, the next nibble
    /// the box, e.g. VIEW_RELATIVE | BORDER_BOX = 0x24. CONTENT_BOX is zero, so it is the default
    /// when no box is ORed in.
    /// </summary>
    public enum ElementAreas : uint
    {
        ROOT_RELATIVE = 0x01,
        SELF_RELATIVE = 0x02,
        CONTAINER_RELATIVE = 0x03,
        VIEW_RELATIVE = 0x04,

        CONTENT_BOX = 0x00,
        PADDING_BOX = 0x10,
        BORDER_BOX = 0x20,
        MARGIN_BOX = 0x30,

        BACK_IMAGE_AREA = 0x40,
        FORE_IMAGE_AREA = 0x50,

        SCROLLABLE_AREA = 0x60,
    }

    public enum HtmlayoutScrollFlags : uint
    {
        SCROLL_TO_TOP = 0x0001,     // SCROLLI_POS = top, SCROLL_POS = left.
        SCROLL_SMOOTH = 0x0010,     // smooth scrolling while incrementing 
    }

    /// <summary>
    /// Bit flags, one bit per state; an element can carry many at once, so test with a mask.
    /// </summary>
    public enum ElementState : uint
    {
        STATE_NONE = 0,             // no state bits, for the unused side of SetState
        STATE_LINK = 0x00000001,    // :link state of A element
        STATE_HOVER = 0x00000002,   // mouse over element
        STATE_ACTIVE = 0x00000004,   // element activation - mouse click on element or it is an anchor and has focus.
        STATE_FOCUS = 0x00000008,   // element has input focus - all text input controls have it.
        STATE_VISITED = 0x00000010,   // :visited state of A element ("completed link")
        STATE_CURRENT = 0x00000020,   // "current" - semi-focused state - some of element of composite widget has focus, e.g. input element of an editbox. STATE_CURRENT = STATE_HAS_FOCUS - STATE_FOCUS
        STATE_CHECKED = 0x00000040,   // element is "checked", for example state of check box or radio button.
        STATE_DISABLED = 0x00000080,   // element is "disabled"
        STATE_READONLY = 0x00000100,   // readonly input element. Runtime execution of "element.readonly = true" will also set/reset this state.

        STATE_EXPANDED = 0x00000200,   //                            ?????????? - not used 
        STATE_COLLAPSED = 0x00000400,   // special states for nodes in tree: expanded and collapsed. :expanded matches if there are nested elements and tree node is expanded, :collapsed - if it is collapsed, rotated arrow for example.
        STATE_INCOMPLETE = 0x00000800,   //                            ?????????? - not used     
        STATE_ANIMATING = 0x00001000,   // element is animating (some animation is executing) - CSS transition or requestAnimation loop              
        STATE_FOCUSABLE = 0x00002000,   // element is focusable and hence can be styled with :focus-visible pseudo-class

        STATE_ANCHOR = 0x00004000,   //                            ?????????? element is anchor of selection 
        STATE_SYNTHETIC = 0x00008000,   // element is a synthetic one - intrinsic widget Note that synthetic elements cant be referenced from script or CSS.
        STATE_OWNS_POPUP = 0x00010000,   //                            ?????????? element is owner of popup element (popup is in :popup-showing state)  
        STATE_TABFOCUS = 0x00020000,   //                            ?????????? element got focus for being navigated via TAB.

        STATE_EMPTY = 0x00040000,   //                            ?????????? - only for internal use
        STATE_BUSY = 0x00080000,   //                            ?????????? element is busy - loading data, for example image or iframe content

        STATE_DRAG_OVER = 0x00100000,    // drag-over event has arrived to the element, it is drop target now
        STATE_DROP_TARGET = 0x00200000,    // element is current drop target, workaround to support CSS :drop(move), :drop(copy), :drop(accept) pseudo classes.

        STATE_MOVING = 0x00400000,   // element is moving over drop target
        STATE_COPYING = 0x00800000,   // element is being copied over drop target

        STATE_DRAG_SOURCE = 0x01000000,    // dragged element - the one that was used in BEHAVIOR_DRAG_INITIALIZE or DRAG_REQUEST
        STATE_DROP_MARKER = 0x02000000,    // drop marker, the element that shows where the drop will be performed if mouse will be released.

        STATE_PRESSED = 0x04000000,  // button pressed state: mouse Ldown over element
        STATE_POPUP = 0x08000000,  // element is successfully popped up
        STATE_IS_LTR = 0x10000000,  // this element or its ancestor has dir=ltr set - direction from left to right
        STATE_IS_RTL = 0x20000000,  // this element or its ancestor has dir=rtl set - direction from right to left

    }; //enum ElementState

    /// <summary>
    /// Codes 0xC to 0xE are skipped here; do not reuse them for custom events.
    /// </summary>
    public enum BehaviorEvents : uint
    {
        BUTTON_CLICK = 0,  //click on button
        BUTTON_PRESS = 1,  // mouse down or key down in button
        BUTTON_STATE_CHANGED = 2,  // checkbox/radio/slider changed its state
        EDIT_VALUE_CHANGING = 3,  // before text change
        EDIT_VALUE_CHANGED = 4,  // after text change
        SELECT_SELECTION_CHANGED = 5,  // selection in <select> changed
        SELECT_STATE_CHANGED = 6,  // node in select expanded/collapsed, heTarget is the node
        POPUP_REQUEST = 7,  // request to show popup just received, 	here DOM of popup element can be modifed.
        POPUP_READY = 8,  // popup element has been measured and ready to be shown on screen, here position of popup element can be adjusted
        POPUP_DISMISSED = 9,  // popup element is closed, here DOM of popup element can be modifed again - e.g. some items can be removed to free memory.
        MENU_ITEM_ACTIVE = 0xA,   // menu item 
        MENU_ITEM_CLICK = 0xB,   // menu item activated by mouse click,
        ///  0xC, 0xD, 0xE see comments for CONTEXT_MENU_SETUP and CONTEXT_MENU_REQUEST

        CONTEXT_MENU_SETUP = 0xF, // "right-click", about to show context menu, event.he is current popup menu HELEMENT  
        CONTEXT_MENU_REQUEST = 0x10,// "right-click", about to show context menu, event.he is current popup menu HELEMENT, event.cmd - here goes BEHAVIOR_EVENTS::CONTEXT_MENU_REQUEST and event.cmd.reason | CONTEXT_MENU_REASON::IS_TEXT_SELECTION_CONTEXT if context menu was requested over selected text in an edit control

        VISUAL_STATUS_CHANGED = 0x11,// broadcast notification, sent to all elements of some container being shown or hidden
        DISABLED_STATUS_CHANGED = 0x12,// broadcast notification, sent to all elements of some container that got new value of :disabled state        

        POPUP_DISMISSING = 0x13,// popup is about to be closed

        HYPERLINK_CLICK = 0x80, // hyperlink click
        TABLE_HEADER_CLICK = 0x81, // click on some cell in table header, 
        TABLE_ROW_CLICK = 0x82, // click on data row in table, target is the row
        TABLE_ROW_DBL_CLICK = 0x83, // mouse dbl click on data row in table, target is the row
                                    //---------------------------------------------------------------------------//
        ELEMENT_COLLAPSED = 0x90, // element was collapsed, so far only TABLE behavior is sending these two notfications.
        ELEMENT_EXPANDED = 0x91, // element was expanded,
        ACTIVATE_CHILD = 0x92, // activate (select) child, notification from child to parenr.
        /// <summary>
        /// Alias with the same value 0x92, so a switch cannot have cases for both names.
        /// </summary>
        DO_SWITCH_TAB = ACTIVATE_CHILD, // command to switch tab programmatically, handled by tabs container.
                                         //---------------------------------------------------------------------------//
                                         // UI control events:

        INIT_DATA_VIEW = 0x93, // request to virtual grid to initialize its view
        ROWS_DATA_REQUEST = 0x94, // request from virtual grid to data source to fill data grid
        UI_STATE_CHANGED = 0x95, // ui state changed, observers shall update their visual states.

        FORM_SUBMIT = 0x96, // behavior:form detected submission event. evt.data here is FORM_SUBMIT_TYPE, is a FORM element or other behavior:form element. BEHAVIOR_EVENT_PARAMS structure layout:
        FORM_RESET = 0x97, // behavior:form detected reset event  evt.data here is FORM_RESET_TYPE

        DOCUMENT_COMPLETE = 0x98, // document in complete state (all resources are loaded, rendering finished)

        HISTORY_PUSH = 0x99, // requests to htmlayout:history
        HISTORY_DROP = 0x9A, // requests to htmlayout:history
        HISTORY_PRIOR = 0x9B, // requests to htmlayout:history
        HISTORY_NEXT = 0x9C, // requests to htmlayout:history
        HISTORY_STATE_CHANGED = 0x9D, // htmlayout.history object notification

        CLOSE_POPUP = 0x9E, // close popup request,

        REQUEST_TOOLTIP = 0x9F, // request tooltip in script { HELEMENTS target, POINT pos, ... }

        ANIMATION = 0xA0, // animation started or ended { HELEMENTS target, BOOL started }

        /// <summary>
        /// Custom event codes must be above 0x100; the codes from 0x10A up are still system-sent
        /// and must not be raised by behaviors.
        /// </summary>
        FIRST_APPLICATION_EVENT_CODE = 0x100,// all custom event codes shall be greater than this number. All codes below this will be used solely by htmlayout.dll

        /// Behavior elements must not send these events.
        /// The events are sent by the system and are to be handled by the elements.

        WINDOW_LOADED = 0x10A,// just after attaching to the window       
        CLEAR_VIEW = 0x10B,// clear view

        RELOAD_VIEW = 0x10C,// about to clean up internal state,
        SIZE_CHANGED = 0x10D,// size has been changed,

        /// see HTMLayoutInit and HTMLayoutDetach
        CONTROL_READY = 0x10E, // Attaching of child control is complete - all child controls created by markup are attached now.

    };  //enum  BEHAVIOR_EVENTS 

    //**************************************************************************************************************
    // ERRORS:

    /// <summary>
    /// see HTMLayoutUpdateElement
    /// </summary>
    public enum UpdateElementFlags : uint
    {
        /// <summary>
        /// Bit flags that may be combined, e.g. RESET_STYLE_DEEP | MEASURE_DEEP = 0x12.
        /// </summary>
        RESET_STYLE_THIS = 0x20,    // target element and all its children, no re-measure/peer update
        RESET_STYLE_DEEP = 0x10,    // affects target element and all its children recursively, no re-measure/peer update
        MEASURE_INPLACE = 1,       // typical case, re-measure and invalidate, no peer notifications
        MEASURE_DEEP = 2,       // re-measure element and all its children recursively, no siblings propagation, no peer notifications

        REDRAW_NOW = 0x8000,    // forces view update while element content functions are active, triggering notification while elements content subscription in a the group subscribed for SELECTION CHANGED/RESIZE
    }

    //**************************************************************************************************************
    // Types:

    public enum DraggingType
    {
        NO_DRAGGING = 0,    //< no drag and drop operation in the document
        MOVE = 1, //< element is being moved inside the same container
        COPY = 2, //< element is being copied onto target - ctrl key pressed while dragging
    }

    /// <summary> Predefined CSS Types */
    /// </summary>
    public enum CtlType : uint
    {
        // controls - displayed as special kind of elements in browser or sciter.

        CTL_NO = 0,
        CTL_UNKNOWN = 1,

        CTL_EDIT = 2,
        CTL_NUMERIC = 3,
        CTL_BUTTON = 4,
        CTL_CHECKBOX = 5,
        CTL_RADIO = 6,
        CTL_SELECT_SINGLE = 7,
        CTL_SELECT_MULTIPLE = 8,
        CTL_DD_SELECT = 9,
        CTL_TEXTAREA = 10,
        CTL_HTMLAREA = 11,
        CTL_PASSWORD = 12,
        CTL_PROGRESS = 13,
        CTL_SLIDER = 14,
        CTL_DECIMAL = 15,
        CTL_CURRENCY = 16,
        CTL_SCROLLBAR = 17,
        CTL_HYPERLINK = 18,
        CTL_MENUBAR = 19,
        CTL_MENU = 20,
        CTL_MENUBUTTON = 21,
        CTL_CALENDAR = 22,  // compound control, equal to CSS "Calendar"
        CTL_DATE = 23,
        CTL_TIME = 24,

        CTL_FRAME = 25,  // compound control, equal to CSS "Frame"
        CTL_FRAMESET = 26,

        CTL_GRAPHICS = 27,  // Sciter's builtin graphics control

        CTL_SPRITE = 28,    // equal to CSS "sprite"

        CTL_LIST = 29,    // <select type="listbox">
        CTL_RICHTEXT = 30, // textarea with rich text support, text + styles + images, something like <textarea type="htmlarea">
        CTL_TOOLTIP = 31, // under development
        CTL_HIDDEN = 32, // under development
        CTL_URL = 33,    // under development

        CTL_TOOLBAR = 34,
        CTL_FORM = 35,
    }
}
