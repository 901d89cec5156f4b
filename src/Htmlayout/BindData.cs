/*
 * Declares the attributes and argument classes through which a window class describes itself and
 * its handlers. WindowAttribute on a class holds view, title, styles and size. EventAttribute on a
 * method pairs a target selector with an event group in Code and a command number in Cmd, and
 * BindAttribute on a field pairs it with a selector. Every EventAttribute subclass only presets
 * Code and Cmd in its constructor, so the base class holds all the state. The argument classes are
 * plain field bags, one per event group, and two internal exceptions carry a message or nothing.
 */
using System;
using System.Reflection.Emit;

namespace Htmlayout
{
    /// <summary>
    /// An exception whose text form is only its message, since ToString returns Message with no
    /// type name or stack trace.
    /// </summary>
    internal class AlertException : Exception
    {
        public AlertException(string msg) : base(msg) { }
        public override string ToString()
        {
            return Message;
        }
    }

    /// <summary>
    /// Carries no message or data; only its type tells a catcher what it is.
    /// </summary>
    internal class IgnoreException : Exception
    {
        public IgnoreException() { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class WindowAttribute : Attribute
    {
        /// <summary>
        /// All fields start at their type defaults (null, zero, false) except NoBorder.
        /// </summary>
        public string View;
        public string Title;
        public Style Style;
        public ExStyle ExStyle;
        public int Width;
        public int Height;
        public bool LowMessage;
        /// <summary>
        /// Unlike every other field this one starts true, so a window must set NoBorder = false
        /// explicitly to turn it off.
        /// </summary>
        public bool NoBorder = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class EventAttribute : Attribute
    {
        public uint Cmd;
        public string Target;
        /// <summary>
        /// Starts at 256 and keeps it for every subclass that sets only Cmd (Click, Press, Command,
        /// ClickTR and the rest). The focus, mouse and key subclasses overwrite it with their own
        /// group.
        /// </summary>
        public uint Code = 256;

        /// <summary>
        /// The event groups that Code can name; Window picks the handler's callback shape by them.
        /// </summary>
        public const uint MOUSE_DOWN_EVENT = (uint)EventGroups.HANDLE_MOUSE, KEY_DOWN_EVENT = (uint)EventGroups.HANDLE_KEY,
            FOCUS_COMING_EVENT = (uint)EventGroups.HANDLE_FOCUS, BEHAVIOR_EVENT = (uint)EventGroups.HANDLE_BEHAVIOR_EVENT;

        /// <summary>
        /// Other names some screens give the target selector.
        /// </summary>
        public string Selector { get { return Target; } set { Target = value; } }
        /// <summary>
        /// Selector, Key and Target share one field, so setting any of the three changes all of
        /// them, and a later assignment wins.
        /// </summary>
        public string Key { get { return Target; } set { Target = value; } }

        /// <summary>
        /// Leaves Target null, Cmd zero and Code at its default of 256.
        /// </summary>
        public EventAttribute() { }

        public EventAttribute(string target)
            : this()
        {
            Target = target;
        }

        /// <summary>
        /// The chained constructor sets Target first, then code and cmd replace the defaults, so
        /// both Code and Cmd are fully caller-chosen here.
        /// </summary>
        public EventAttribute(string target, uint code, uint cmd)
            : this(target)
        {
            this.Code = code;
            this.Cmd = cmd;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClickAttribute : EventAttribute
    {
        /// <summary>
        /// Each subclass from here on differs only in the Cmd, and sometimes the Code, it presets.
        /// This one and most others allow a null target, while Press, ButtonStateChanged,
        /// SelectStateChanged, PopupDismissed and several mouse and key attributes require one.
        /// </summary>
        public ClickAttribute(string target = null) : base(target) { Cmd = (uint)BehaviorEvents.BUTTON_CLICK; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PressAttribute : EventAttribute
    {
        public PressAttribute(string target) : base(target) { Cmd = (uint)BehaviorEvents.BUTTON_PRESS; }
    }

	[AttributeUsage(AttributeTargets.Method)]
	public class CommandAttribute : EventAttribute
	{
		/// <summary>
		/// Cmd is set from a raw literal rather than a BehaviorEvents member. The same holds for
		/// ClickTR, DblClickTR, Expanded, SelectStateChanged and UpdatePopupUI.
		/// </summary>
		public CommandAttribute(string target = null) : base(target) { Cmd = 11; }
	}

    [AttributeUsage(AttributeTargets.Method)]
    public class ClickTRAttribute : EventAttribute
    {
        public ClickTRAttribute(string target = null) : base(target) { Cmd = 130; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class DblClickTRAttribute : EventAttribute
    {
        public DblClickTRAttribute(string target = null) : base(target) { Cmd = 131; }
    }    

    [AttributeUsage(AttributeTargets.Method)]
    public class ExpandedAttribute : EventAttribute
    {
        public ExpandedAttribute(string target = null) : base(target) { Cmd = 145; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class SelectChangedAttribute : EventAttribute
    {
        public SelectChangedAttribute(string target = null) : base(target) { Cmd = (uint)BehaviorEvents.SELECT_SELECTION_CHANGED; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ButtonStateChangedAttribute : EventAttribute
    {
        public ButtonStateChangedAttribute(string target) : base(target) { Cmd = (uint)BehaviorEvents.BUTTON_STATE_CHANGED; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class SelectStateChangedAttribute : EventAttribute
    {
        public SelectStateChangedAttribute(string target) : base(target) { Cmd = 6; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class EditValueChangedAttribute : EventAttribute
    {
        public EditValueChangedAttribute(string target = null) : base(target) { Cmd = (uint)BehaviorEvents.EDIT_VALUE_CHANGED; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class UpdatePopupUIAttribute : EventAttribute
    {
        public UpdatePopupUIAttribute(string target = null) : base(target) { Cmd = 7; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PopupDismissedAttribute : EventAttribute
    {
        public PopupDismissedAttribute(string target) : base(target) { Cmd = (uint)BehaviorEvents.POPUP_DISMISSED; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class GotFocusAttribute : EventAttribute
    {
        public GotFocusAttribute(string target = null)
            : base(target)
        {
            Code = (uint)EventGroups.HANDLE_FOCUS;
            // GotFocus and LostFocus use 32768 and 32769, the same Cmd numbers as KeyDown and
            // KeyUp. Only Code tells these pairs apart, so Code must not be changed without Cmd.
            Cmd = 32768;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class LostFocusAttribute : EventAttribute
    {
        public LostFocusAttribute(string target = null)
            : base(target)
        {
            Code = (uint)EventGroups.HANDLE_FOCUS;
            Cmd = 32769;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class MouseDownAttribute : EventAttribute
    {
        public MouseDownAttribute(string target)
            : base(target)
        {
            Code = (uint)EventGroups.HANDLE_MOUSE;
            Cmd = (uint)MouseEvents.DOWN;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class MouseUpAttribute : EventAttribute
    {
        public MouseUpAttribute(string target)
            : base(target)
        {
            Code = (uint)EventGroups.HANDLE_MOUSE;
            Cmd = (uint)MouseEvents.UP;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class MouseWheelAttribute : EventAttribute
    {
        public MouseWheelAttribute(string target)
            : base(target)
        {
            Code = (uint)EventGroups.HANDLE_MOUSE;
            Cmd = (uint)MouseEvents.WHEEL;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class MouseClickAttribute : EventAttribute
    {
        public MouseClickAttribute(string target = null)
            : base(target)
        {
            Code = (uint)EventGroups.HANDLE_MOUSE;
            Cmd = (uint)MouseEvents.CLICK;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class MouseDblClickAttribute : EventAttribute
    {
        public MouseDblClickAttribute(string target)
            : base(target)
        {
            Code = (uint)EventGroups.HANDLE_MOUSE;
            Cmd = (uint)MouseEvents.DCLICK;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class MouseMoveAttribute : EventAttribute
    {
        public MouseMoveAttribute(string target)
            : base(target)
        {
            Code = (uint)EventGroups.HANDLE_MOUSE;
            Cmd = (uint)MouseEvents.MOVE;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class DropAttribute : EventAttribute
    {
        public DropAttribute(string target)
            : base(target)
        {
            Code = (uint)EventGroups.HANDLE_MOUSE;
            Cmd = (uint)MouseEvents.DROP;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class MouseEventAttribute : EventAttribute
    {
        /// <summary>
        /// The general mouse form: Code is fixed to the mouse group and the caller supplies any
        /// Cmd. For example, MouseEventAttribute("x", (uint)MouseEvents.UP) carries the same values
        /// as MouseUpAttribute("x").
        /// </summary>
        public MouseEventAttribute(string target, uint cmd)
            : base(target)
        {
            Code = (uint)EventGroups.HANDLE_MOUSE;
            Cmd = cmd;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class KeyDownAttribute : EventAttribute
    {
        public KeyDownAttribute(string target = null)
            : base(target)
        {
            Code = (uint)EventGroups.HANDLE_KEY;
            Cmd = 32768;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class KeyUpAttribute : EventAttribute
    {
        public KeyUpAttribute(string target = null)
            : base(target)
        {
            Code = (uint)EventGroups.HANDLE_KEY;
            Cmd = 32769;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class KeyCharAttribute : EventAttribute
    {
        public KeyCharAttribute(string target)
            : base(target)
        {
            Code = (uint)EventGroups.HANDLE_KEY;
            Cmd = (uint)KeyEvents.CHAR;
        }
    }

    /// <summary>
    /// Has no AttributeUsage of its own, so the framework defaults apply: any target, one per
    /// member, inherited. The derived BindAttribute narrows this to fields.
    /// </summary>
    public class BaseBindAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class BindAttribute : BaseBindAttribute
    {
        public string Selector;
        public string Key { get { return Selector; } set { Selector = value; } }
        /// <summary>
        /// The selector is optional, so [Bind] alone leaves Selector and Key null.
        /// </summary>
        public BindAttribute(string selector = null)
        {
            this.Selector = selector;
        }
    }

    /// <summary>
    /// Target and Source are separate Element fields, and Data is an untyped object that a handler
    /// must cast to whatever it expects.
    /// </summary>
    public class BehaviorArguments
    {
        public Element Target;
        public Element Source;
        public uint Reason;
        public object Data;
    }

    public class KeyArguments
    {
        /// <summary>
        /// Virtual-key codes that KeyCode carries.
        /// </summary>
        public enum KEY : uint { ENTER = 0x0D, ESCAPE = 0x1B, DELETE = 0x2E, F2 = 0x71 }
        public Element Target;
        public uint KeyCode;
        public uint AltState;
    }

    public class FocusArguments
    {
        /// <summary>
        /// ByMouseClick and Cancel both start false.
        /// </summary>
        public Element Target;
        public bool ByMouseClick;
        public bool Cancel;
    }

    public class MouseArguments
    {
        public Element Target;
        public uint ButtonState;
        public uint AltState;
        public bool IsOnIcon;
        public int X;
        public int Y;
        /// <summary>
        /// Dragging holds the dragged element, if any, and DraggingMode and CursorType are plain
        /// ints with no enum attached here.
        /// </summary>
        public Element Dragging;
        public int DraggingMode;
        public int CursorType;
    }
}
