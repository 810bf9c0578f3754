/*
 * Finds the dialog's #32770 child window and passes its file selection changes on to a
 * CustomCommonFileDialog. A 10 ms WinForms timer checks the active window on each tick. Once that
 * window has a #32770 child, the child is subclassed with AssignHandle and the active window's
 * handle goes to owner.Attach. From then on, WndProc reads each WM_NOTIFY, and on CDN_SELCHANGE it
 * hands the selected path to owner.OnFileSelected. Dispose stops the timer and releases any
 * subclassed handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using CustomControls.Controls;

namespace CustomControls.OS {
  /// <summary>
  /// 開いたコモンダイアログを見つけて、その通知を受け取るネイティブウィンドウ
  /// </summary>
  internal class DialogWindow : NativeWindow, IDisposable {
    private CustomCommonFileDialog owner;
    private Timer timer = new Timer();

    /// <summary>
    /// ダイアログの表示中はモーダルループがタイマーを回すので、その間にダイアログを探し、
    /// 見つけた後は Application.Idle を起こし続ける。
    /// </summary>
    public DialogWindow( CustomCommonFileDialog owner ) {
      this.owner = owner;
      timer.Interval = 10;
      timer.Tick += new EventHandler( this.timer_Tick );
      timer.Start();
    }

    /// <summary>
    /// Explorer 形式のダイアログは、フックのための子ダイアログ (#32770) を持ち、CDN_* 通知はそこへ届く。
    /// GetOpenFileName のモーダルループは Application.Idle を起こさないので、プレビューの描画のために代わりに起こす。
    /// </summary>
    private void timer_Tick( object sender, EventArgs e ) {
      if( Handle != IntPtr.Zero ) {
        Application.RaiseIdle( EventArgs.Empty );
        return;
      }
      // If the active window is not the dialog yet, or has no #32770 child, the tick returns and
      // the search runs again on the next tick.
      IntPtr hDialog = NativeMethods.GetActiveWindow();
      if( hDialog == IntPtr.Zero ) {
        return;
      }
      IntPtr hHook = NativeMethods.FindWindowEx( hDialog, IntPtr.Zero, "#32770", null );
      if( hHook == IntPtr.Zero ) {
        return;
      }
      AssignHandle( hHook );
      owner.Attach( hDialog );
    }

    protected override void WndProc( ref Message m ) {
      if( m.Msg == NativeMethods.WM_NOTIFY ) {
        OFNOTIFY ofn = (OFNOTIFY)Marshal.PtrToStructure( m.LParam, typeof( OFNOTIFY ) );
        if( ofn.hdr.code == (uint)DialogChangeStatus.CDN_SELCHANGE ) {
          StringBuilder path = new StringBuilder( NativeMethods.MAX_PATH );
          // The path is asked of the parent, which is the dialog itself, because this handle is
          // only the child; the buffer takes at most MAX_PATH characters.
          NativeMethods.SendMessage( NativeMethods.GetParent( Handle ), (int)DialogChangeProperties.CDM_GETFILEPATH, path.Capacity, path );
          owner.OnFileSelected( path.ToString() );
        }
      }
      base.WndProc( ref m );
    }

    public void Dispose() {
      timer.Dispose();
      if( Handle != IntPtr.Zero ) {
        ReleaseHandle();
      }
    }
  }
}
