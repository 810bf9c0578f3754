/*
 * Sequentially laid out structs that mirror Win32 data, so they can be passed to native calls or
 * read from message parameters. RECT keeps only its four edges and derives location, width and
 * height from them. OFNOTIFY starts with an NMHDR, so a pointer to it can be read as either.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace CustomControls.OS
{
    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int x;
        public int y;
        public POINT(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public POINT(Point point)
        {
            this.x = point.X;
            this.y = point.Y;
        }
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public uint left;
        public uint top;
        public uint right;
        public uint bottom;

        public POINT Location
        {
            get
            {
                return new POINT((int)this.left, (int)this.top);
            }
            set
            {
                // Moving the rectangle shifts right and bottom by the same step as left and top,
                // so the size is kept: left 10, right 30 and a new x of 4 make right 30 - (10 - 4)
                // = 24, and the width stays 20. When the new x is larger, the unsigned difference
                // wraps and the second subtraction wraps back to the same result.
                this.right -= this.left - (uint)value.x;
                this.bottom -= this.top - (uint)value.y;

                this.left = (uint)value.x;
                this.top = (uint)value.y;
            }
        }

        public uint Width
        {
            get
            {
                return this.right - this.left;
            }
            set
            {
                // Resizing keeps left fixed and moves only right; Height does the same with
                // bottom.
                this.right = this.left + value;
            }
        }

        public uint Height
        {
            get
            {
                return this.bottom - this.top;
            }
            set
            {
                this.bottom = this.top + value;
            }
        }

        public override string ToString()
        {
            // Gives the edges joined by colons in left, top, right, bottom order, e.g.
            // "0:0:640:480".
            return this.left + ":" + this.top + ":" + this.right + ":" + this.bottom;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WINDOWPOS
    {
        public IntPtr hwnd;
        public IntPtr hwndAfter;
        public int x;
        public int y;
        public int cx;
        public int cy;
        public uint flags;

        public override string ToString()
        {
            // The raw flags value is shown through SWP_Flags rather than as a bare number.
            return this.x + ":" + this.y + ":" + this.cx + ":" + this.cy + ":" + ((SWP_Flags)this.flags).ToString();
        }
    }

    /// <summary>
    /// WM_NOTIFY の lParam が指す NMHDR。code は符号なしで読む (CDN_* と比べるため)。
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NMHDR
    {
        public IntPtr hwndFrom;
        public IntPtr idFrom;
        public uint code;
    }

    /// <summary>
    /// コモンダイアログの CDN_* 通知で WM_NOTIFY の lParam が指す構造体。
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct OFNOTIFY
    {
        public NMHDR hdr;
        public IntPtr lpOFN;
        public IntPtr pszFile;
    }
}
