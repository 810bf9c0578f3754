/*
 * Declares the User32 functions and message constants that the dialog code uses to find windows,
 * send them messages and read or set their size and position.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CustomControls.OS {
  /// <summary>
  /// コモンダイアログの拡張に使う Win32 API
  /// </summary>
  internal static class NativeMethods {
    /// <summary>
    /// Win32 message numbers: a control's notification, and a command from a menu or control.
    /// </summary>
    public const int WM_NOTIFY = 0x004E;
    public const int WM_COMMAND = 0x0111;
    /// <summary>
    /// The Windows path length limit in characters; it sets the buffer size for CDM_GETFILEPATH.
    /// </summary>
    public const int MAX_PATH = 260;

    [DllImport( "User32.dll" )]
    public static extern IntPtr GetActiveWindow();

    /// <summary>
    /// CharSet.Auto marshals the class and window name strings as Unicode on NT-based Windows.
    /// </summary>
    [DllImport( "User32.dll", CharSet = CharSet.Auto )]
    public static extern IntPtr FindWindowEx( IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow );

    [DllImport( "User32.dll" )]
    public static extern IntPtr GetParent( IntPtr hWnd );

    [DllImport( "User32.dll" )]
    public static extern IntPtr GetDlgItem( IntPtr hDlg, int nIDDlgItem );

    [DllImport( "User32.dll" )]
    public static extern IntPtr SetParent( IntPtr hWndChild, IntPtr hWndNewParent );

    [DllImport( "User32.dll" )]
    public static extern bool GetWindowRect( IntPtr hWnd, ref RECT rect );

    [DllImport( "User32.dll" )]
    public static extern bool GetClientRect( IntPtr hWnd, ref RECT rect );

    [DllImport( "User32.dll" )]
    public static extern bool SetWindowPos( IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, SWP_Flags uFlags );

    [DllImport( "User32.dll", CharSet = CharSet.Auto )]
    public static extern IntPtr SendMessage( IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam );

    /// <summary>
    /// The StringBuilder is marshaled as a writable text buffer, so the receiving window can copy
    /// text into it; wParam gives the buffer size in characters.
    /// </summary>
    [DllImport( "User32.dll", CharSet = CharSet.Auto )]
    public static extern IntPtr SendMessage( IntPtr hWnd, int msg, int wParam, StringBuilder lParam );
  }
}
