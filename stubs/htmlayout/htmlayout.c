/* Stand-in for the HTMLayout engine library (and the few user32 and wininet functions the program calls).
 * It draws nothing: every exported function hands its name and raw arguments to the one
 * dispatcher that the stand-in host (stubs/host) registers, so the DOM itself lives in C#.
 * All arguments of these functions are pointers or integers, so six pointer-sized slots carry
 * any of them. */
#include <stdint.h>
#include <stddef.h>

typedef intptr_t A;
typedef A (*Dispatcher)(const char *name, A a0, A a1, A a2, A a3, A a4, A a5);
static Dispatcher dispatcher;

void HostSetDispatcher(Dispatcher d) { dispatcher = d; }

#define F(name) A name(A a0, A a1, A a2, A a3, A a4, A a5) \
	{ return dispatcher ? dispatcher(#name, a0, a1, a2, a3, a4, a5) : 5; }

F(HTMLayoutCreateElement) F(HTMLayout_UseElement) F(HTMLayout_UnuseElement)
F(HTMLayoutGetChildrenCount) F(HTMLayoutGetNthChild) F(HTMLayoutGetParentElement)
F(HTMLayoutGetElementIndex) F(HTMLayoutGetAttributeCount) F(HTMLayoutGetAttributeByName)
F(HTMLayoutGetNthAttribute) F(HTMLayoutSetAttributeByName) F(HTMLayoutGetStyleAttribute)
F(HTMLayoutSetStyleAttribute) F(HTMLayoutSelectParentW) F(HTMLayoutGetElementLocation)
F(HTMLayoutGetScrollInfo) F(HTMLayoutGetElementHwnd) F(HTMLayoutUpdateElement)
F(HTMLayoutUpdateElementEx) F(HTMLayoutGetElementIntrinsicWidths) F(HTMLayoutGetElementIntrinsicHeight)
F(HTMLayoutScrollToView) F(HTMLayoutGetElementUID) F(HTMLayoutGetElementType)
F(HTMLayoutSetElementHtml) F(HTMLayoutSetElementInnerText16) F(HTMLayoutGetElementState)
F(HTMLayoutSetElementState) F(HTMLayoutIsElementEnabled) F(HTMLayoutIsElementVisible)
F(HTMLayoutCloneElement) F(HTMLayoutSendEvent) F(HTMLayoutPostEvent)
F(HTMLayoutMoveElement) F(HTMLayoutMoveElementEx) F(HTMLayoutTrackPopupAt)
F(HTMLayoutShowPopupAt) F(HTMLayoutHidePopup) F(HTMLayoutSortElements)
F(HTMLayoutControlGetType) F(HTMLayoutEnqueueMeasure) F(HTMLayoutSetCapture)
F(HTMLayoutGetRootElement) F(HTMLayoutGetFocusElement) F(HTMLayoutGetElementByUID)
F(HTMLayoutCallBehaviorMethod) F(HTMLayoutControlGetValue) F(HTMLayoutControlSetValue)
F(HTMLayoutSelectElementsW) F(HTMLayoutGetElementInnerText16) F(HTMLayoutGetElementHtml)
F(HTMLayoutInsertElement) F(HTMLayoutDetachElement) F(HTMLayoutDeleteElement) F(HTMLayoutSwapElements)
F(ReleaseCapture) F(InvalidateRect) F(PtInRect) F(GetKeyState) F(InternetSetOption)
F(OpenClipboard) F(CloseClipboard) F(EmptyClipboard) F(SetClipboardData) F(IsClipboardFormatAvailable) F(GetClipboardData)
F(SetForegroundWindow) F(BringWindowToTop) F(GetForegroundWindow) F(GetWindowThreadProcessId) F(AttachThreadInput) F(MonitorFromWindow) F(GetMonitorInfo) F(GetWindowRect) F(MoveWindow)

/* SetWindowPos has seven arguments: the z-order one (hWndInsertAfter) is left out. */
A SetWindowPos(A hwnd, A after, A x, A y, A cx, A cy, A flags)
	{ return dispatcher ? dispatcher("SetWindowPos", hwnd, x, y, cx, cy, flags) : 0; }
