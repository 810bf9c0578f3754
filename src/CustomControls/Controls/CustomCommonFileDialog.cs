/*
 * Adds a fixed-size panel to the Explorer-style Open dialog and lets subclasses react to the
 * dialog's lifetime and to selection changes. ShowDialog calls OnDialogOpening, shows the wrapped
 * OpenFileDialog while a DialogWindow built on this control exists, and calls OnDialogClosed in a
 * finally block even when showing throws. Attach takes the live dialog's handle and may switch its
 * file view. It then enlarges the dialog on the StartLocation side and reparents this control into
 * the added strip.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CustomControls.OS;

namespace CustomControls.Controls {
  #region  プレビュー位置

  /// <summary>
  /// プレビュー位置
  /// </summary>
  public enum AddonWindowLocation {
    /// <summary>
    /// None makes Attach stop after the view change, so the dialog keeps its size and this control
    /// is never reparented.
    /// </summary>
    None = 0,
    Right,
    Bottom,
  }

  #endregion

  #region コントロールID定数

  /// <summary>
  /// コントロールID定数
  /// </summary>
  public enum ControlsID {
    ButtonOpen = 0x1,
    ButtonCancel = 0x2,
    ButtonHelp = 0x40E, // 1038,

    GroupFolder = 0x440, // 1088,
    LabelFileType = 0x441, // 1089,
    LabelFileName = 0x442, // 1090,
    LabelLookIn = 0x443, // 1091,

    /// <summary>
    /// Attach looks this child up with GetDlgItem and sends it the view-mode command.
    /// </summary>
    DefaultView = 0x461, //1121,
    LeftToolBar = 0x4A0, // 1184,
    ComboFileName = 0x47c, // 1148,
    ComboFileType = 0x470, // 1136,
    ComboFolder = 0x471, // 1137,

    CheckBoxReadOnly = 0x410, // 1040
  };
  #endregion

  #region ファイルダイアログ拡張

  /// <summary>
  /// コモンダイアログ (開く) にはめ込む固定サイズのコントロール。
  /// 表示形式の切り替え、選択変更の通知、ダイアログの寿命を扱う。
  /// </summary>
  public class CustomCommonFileDialog : UserControl {
    private OpenFileDialog openDialog = new OpenFileDialog();
    private AddonWindowLocation startLocation = AddonWindowLocation.Right;
    private FolderViewMode defaultViewMode = FolderViewMode.Default;

    public OpenFileDialog OpenDialog {
      get { return openDialog; }
    }

    public AddonWindowLocation StartLocation {
      get { return startLocation; }
      set { startLocation = value; }
    }

    public FolderViewMode DefaultViewMode {
      get { return defaultViewMode; }
      set { defaultViewMode = value; }
    }

    /// <summary>
    /// ダイアログの表示中だけ OnDialogOpening から OnDialogClosed までが有効になる。
    /// </summary>
    public DialogResult ShowDialog( IWin32Window owner ) {
      OnDialogOpening();
      try {
        // The using block disposes the watcher before the finally block runs OnDialogClosed.
        using( DialogWindow watcher = new DialogWindow( this ) ) {
          // Vista 形式のダイアログにはフックの子ダイアログも CDN_* 通知もないので、Explorer 形式で開く。
          openDialog.AutoUpgradeEnabled = false;
          return openDialog.ShowDialog( owner );
        }
      } finally {
        OnDialogClosed();
      }
    }

    protected virtual void OnDialogOpening() {
    }

    protected virtual void OnDialogClosed() {
    }

    /// <summary>
    /// CDN_SELCHANGE のたびに、選ばれたファイルのパスで呼ばれる。
    /// </summary>
    protected internal virtual void OnFileSelected( string filePath ) {
    }

    /// <summary>
    /// 開いたダイアログの表示形式を切り替え、StartLocation の側へダイアログを広げてこのコントロールを置く。
    /// </summary>
    internal void Attach( IntPtr hDialog ) {
      if( defaultViewMode != FolderViewMode.Default ) {
        IntPtr hView = NativeMethods.GetDlgItem( hDialog, (int)ControlsID.DefaultView );
        // The mode value itself is the command ID passed in wParam, e.g. Details sends 0x7028 + 4
        // = 0x702C.
        NativeMethods.SendMessage( hView, NativeMethods.WM_COMMAND, (IntPtr)(int)defaultViewMode, IntPtr.Zero );
      }
      if( startLocation == AddonWindowLocation.None ) {
        return;
      }
      // The window rectangle gives the outer size to grow, and the client rectangle gives the old
      // inner edge where this control is placed. E.g. a 600-pixel-wide window with a 580-pixel
      // client area and a 200-pixel control becomes 800 wide, with the control at x = 580.
      RECT window = new RECT();
      RECT client = new RECT();
      NativeMethods.GetWindowRect( hDialog, ref window );
      NativeMethods.GetClientRect( hDialog, ref client );
      // Reparenting first makes the Location set below relative to the dialog's client area.
      NativeMethods.SetParent( Handle, hDialog );
      if( startLocation == AddonWindowLocation.Right ) {
        NativeMethods.SetWindowPos( hDialog, IntPtr.Zero, 0, 0, (int)window.Width + Width, (int)window.Height, SWP_Flags.SWP_NOMOVE | SWP_Flags.SWP_NOZORDER );
        Location = new Point( (int)client.Width, 0 );
      } else {
        NativeMethods.SetWindowPos( hDialog, IntPtr.Zero, 0, 0, (int)window.Width, (int)window.Height + Height, SWP_Flags.SWP_NOMOVE | SWP_Flags.SWP_NOZORDER );
        Location = new Point( 0, (int)client.Height );
      }
    }

    protected override void Dispose( bool disposing ) {
      if( disposing ) {
        openDialog.Dispose();
      }
      base.Dispose( disposing );
    }
  }

  #endregion
}
