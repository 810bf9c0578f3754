/*
 * Win32 constants for the common file dialog and window handling, declared as enums so callers
 * cast them to the integer or pointer a native call takes. The dialog control uses FolderViewMode
 * as a WM_COMMAND parameter and combines SWP_Flags for SetWindowPos, and none of these types hold
 * state.
 */
using System.Collections.Generic;

#region WindowsAPI定数パラメタ （アンマネージ環境）

namespace CustomControls.OS {
  #region OS定数 - Open/Save
  /// <summary>
  /// コモンダイアログへ送るメッセージ (CDM_*)
  /// </summary>
  public enum DialogChangeProperties : int {
    /// <summary>
    /// WM_USER (0x0400) plus 100 gives 0x464; each later message adds one, so CDM_SETDEFEXT is
    /// 0x46A.
    /// </summary>
    CDM_FIRST = 0x0400 + 100,
    CDM_GETSPEC = CDM_FIRST + 0,
    CDM_GETFILEPATH = CDM_FIRST + 1,
    CDM_GETFOLDERPATH = CDM_FIRST + 2,
    CDM_GETFOLDERIDLIST = CDM_FIRST + 3,
    CDM_SETCONTROLTEXT = CDM_FIRST + 4,
    CDM_HIDECONTROL = CDM_FIRST + 5,
    CDM_SETDEFEXT = CDM_FIRST + 6
  };

  /// <summary>
  /// WM_NOTIFY（0x4E）の情報
  /// </summary>
  public enum DialogChangeStatus : long {
      /// <summary>
      /// The subtraction wraps as a 32-bit unsigned value before widening, 0U - 601U = 4294966695,
      /// so each member is a positive long holding the 32-bit pattern; CDN_FIRST and CDN_INITDONE
      /// share one value.
      /// </summary>
      CDN_FIRST = (long)unchecked( 0U -  601U ),
      CDN_INITDONE = (long)unchecked( 0U -  601U ),
      CDN_SELCHANGE = (long)unchecked( 0U -  602U ),
      CDN_FOLDERCHANGE = (long)unchecked( 0U -  603U ),
      CDN_SHAREVIOLATION = (long)unchecked( 0U -  604U ),
      CDN_HELP = (long)unchecked( 0U -  605U ),
      CDN_FILEOK = (long)unchecked( 0U -  606U ),
      CDN_TYPECHANGE = (long)unchecked( 0U -  607U ),
  };

  /// <summary>
  /// 既定の表示形式
  /// </summary>
  public enum DefaultViewType : int {
    Icons = 0x7029,
    List = 0x702B,
    Details = 0x702C,
    Thumbnails = 0x702D,
    Tiles = 0x702E
  };

  public enum FolderViewMode : int {
    /// <summary>
    /// Each mode is Default plus its offset, from Icon at 0x7029 to Thumbstrip at 0x702F.
    /// </summary>
    Default = 0x7028,
    Icon = Default + 1,  // Large Icons view
    SmallIcon = Default + 2,   // small icons view
    List = Default + 3,  // List view
    Details = Default + 4,  // Detail view
    Thumbnails = Default + 5,  // Thumbnails view
    Title = Default + 6,  // Title view
    Thumbstrip = Default + 7  // Thumbstrip row view
  }; 
  #endregion OS定数 - Open/Save
  
  #region OS定数 - STYLE

  /// <summary> コンボボックスのスタイル </summary>
  public enum ComboBoxStyles : long {
    CBS_SIMPLE = 0x00000001L,
    CBS_DROPDOWN = 0x00000002L,
    /// <summary>
    /// CBS_DROPDOWNLIST is 3, the same bits as CBS_SIMPLE | CBS_DROPDOWN, so these three form a
    /// two-bit field to compare after masking, not single flags.
    /// </summary>
    CBS_DROPDOWNLIST = 0x00000003L,
    CBS_OWNERDRAWFIXED = 0x00000010L,
    CBS_OWNERDRAWVARIABLE = 0x00000020L,
    CBS_AUTOHSCROLL = 0x00000040L,
    CBS_OEMCONVERT = 0x00000080L,
    CBS_SORT = 0x00000100L,
    CBS_HASSTRINGS = 0x00000200L,
    CBS_NOINTEGRALHEIGHT = 0x00000400L,
    CBS_DISABLENOSCROLL = 0x00000800L,
    CBS_UPPERCASE = 0x00002000L,
    CBS_LOWERCASE = 0x00004000L,
  }

  /// <summary>
  /// ChildWindowFromPointEx のフラグ
  /// </summary>
  public enum ChildFromPointFlags : int {
    /// <summary> すべての子ウィンドウを対象とする </summary>
    CWP_ALL = 0x0000,
    /// <summary>
    /// Values can be OR-ed together; CWP_ALL, being zero, skips nothing.
    /// </summary>
    CWP_SKIPINVISIBLE = 0x0001,
    CWP_SKIPDISABLED = 0x0002,
    CWP_SKIPTRANSPARENT = 0x0004
  };

  /// <summary>
  /// SetWindowPos のフラグ
  /// </summary>
  [System.Flags]
  public enum SWP_Flags : uint {
    /// <summary>
    /// The Flags attribute lets members combine; Attach passes SWP_NOMOVE | SWP_NOZORDER so
    /// SetWindowPos changes only the size.
    /// </summary>
    SWP_NOSIZE = 0x0001,
    SWP_NOMOVE = 0x0002,
    SWP_NOZORDER = 0x0004,
    SWP_NOREDRAW = 0x0008,
    SWP_NOACTIVATE = 0x0010,
    SWP_FRAMECHANGED = 0x0020,
    SWP_SHOWWINDOW = 0x0040,
    SWP_HIDEWINDOW = 0x0080,
    SWP_NOCOPYBITS = 0x0100,
    SWP_NOOWNERZORDER = 0x0200,
    SWP_NOSENDCHANGING = 0x0400,
    SWP_DEFERERASE = 0x2000,
    SWP_ASYNCWINDOWPOS = 0x4000
  };

  #endregion OS定数 - STYLE

}

#endregion
