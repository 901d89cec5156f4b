using System;
using System.Runtime.InteropServices;

namespace Htmlayout
{
    //**************************************************************************************************************
    // Types:

    /// <summary>
    /// Unit parameters
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SIZE
    {
        /// <summary>
        /// Sequential layout, two 32-bit ints, so it can be marshalled as a native size pair.
        /// </summary>
        public int Cx, Cy;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X, Y;
        public POINT(int x, int y) { X = x; Y = y; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
        public int Width { get { return Right - Left; } set { Right = Left + value; } }
        public int Height { get { return Bottom - Top; } set { Bottom = Top + value; } }
        // As PtInRect: the right and bottom edges are outside.
        public bool Contains(POINT p) { return p.X >= Left && p.X < Right && p.Y >= Top && p.Y < Bottom; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct METHOD_ID
    {
        /// <summary>
        /// Wrapper so the id is marshalled as the first field of a larger parameter struct, as in
        /// SELECTION_PARAMS.
        /// </summary>
        public uint MethodID;
    }

    /// <summary>
    /// XCALL request for HTMLayoutCallBehaviorMethod, led by its METHOD_ID as SELECTION_PARAMS is.
    /// The SDK passes json::value arguments and result; here both travel as UTF-16 JSON text.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct XCALL_PARAMS
    {
        public METHOD_ID MethodID;
        public IntPtr MethodName; // ANSI name of the behavior's script method
        public uint Argc;
        public IntPtr Argv;       // JSON array of the Argc arguments
        public IntPtr Retval;     // set by the engine: JSON of the result, or zero for none
    }

    /*Cursor Type*/
    public enum CursorType
    {
        ARROW = 0,
        IBEAM = 1,
        WAIT = 2,
        CROSS = 3,
        UPARROW = 4,
        SIZENWSE = 5,
        SIZENESW = 6,
        SIZEWE = 7,
        SIZENS = 8,
        SIZEALL = 9,
        NO_CURSOR = 10,
        APPSTARTING = 11,
        HELP = 12,
        HAND = 13,
        DRAG_MOVE = 14,
        DRAG_COPY = 15,
    }

    /// <summary>
    /// The document setting structure
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode, Size = 32)]
    public struct DocumentSetting
    {
        /// <summary>
        /// Size is fixed at 32 bytes with 4-byte packing; six ints take 24 bytes and bool marshals
        /// as a 4-byte value by default, leaving padding. Adding fields beyond 32 bytes would be
        /// cut off.
        /// </summary>
        public int marginLeft;  //< document margin
        public int marginTop;  //< 
        public int marginRight;  //< 
        public int marginBottom;  //< 
        public int offsetLeft;  //< added to document at rendering
        public int offsetTop;  //< 
        public bool clip;  //< clip document
    }
}
