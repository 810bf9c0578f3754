using System.Windows.Forms;

namespace CustomControls.Controls {
  #region  プレビュー位置

  /// <summary>
  /// プレビュー位置
  /// </summary>
  public enum AddonWindowLocation {
    /// <summary>
    /// None is the zero default and means no preview window.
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
    /// <summary>
    /// 1 and 2 are the standard OK and Cancel command ids.
    /// </summary>
    ButtonOpen = 0x1,
    ButtonCancel = 0x2,
    ButtonHelp = 0x40E, // 1038,

    GroupFolder = 0x440, // 1088,
    LabelFileType = 0x441, // 1089,
    LabelFileName = 0x442, // 1090,
    LabelLookIn = 0x443, // 1091,

    DefaultView = 0x461, //1121,
    LeftToolBar = 0x4A0, // 1184,
    ComboFileName = 0x47c, // 1148,
    ComboFileType = 0x470, // 1136,
    ComboFolder = 0x471, // 1137,

    CheckBoxReadOnly = 0x410, // 1040
  };
  #endregion
}
