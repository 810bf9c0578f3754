/*
 * An Open dialog that, depending on the chosen Type, creates either a model renderer (Mesh) or an
 * image renderer (Texture, NormalMap). The renderer's graphics are started as the dialog opens and
 * stopped when it closes. Each selected path goes to the renderer property that fits the type:
 * texture file, normal map file or model file. Render draws a frame only when the renderer reports
 * itself available.
 */
using System;
using System.Drawing;
using IO;

namespace CustomControls {
  /// <summary>
  /// テクスチャ、法線マップ、メタセコイアモデルを 3D でプレビューする「開く」ダイアログ
  /// </summary>
  public class Open3DFileDialog : Controls.CustomCommonFileDialog {
    public enum Type {
      Texture,
      NormalMap,
      Mesh
    }

    private Type type;
    internal ImagePreviewRenderer imageRenderer;
    internal ModelPreviewRenderer modelRenderer;

    /// <summary>
    /// textureImageFile は法線マップのプレビューで貼るテクスチャ。
    /// </summary>
    public Open3DFileDialog( Type type, string textureImageFile ) {
      this.type = type;
      Size = new Size( 256, 256 );
      if( type == Type.Mesh ) {
        modelRenderer = new ModelPreviewRenderer();
      } else {
        imageRenderer = new ImagePreviewRenderer();
        // For Texture, textureImageFile is ignored and the texture stays unset until a file is
        // selected.
        if( type == Type.NormalMap ) {
          imageRenderer.TextureImageFile = textureImageFile;
        }
      }
    }

    protected override void OnDialogOpening() {
      // The constructor makes exactly one renderer non-null, so this null test picks the mesh or
      // the image path.
      if( modelRenderer != null ) {
        modelRenderer.InitializeGraphics( this );
      } else {
        imageRenderer.InitializeGraphics( this );
      }
    }

    protected override void OnDialogClosed() {
      if( modelRenderer != null ) {
        modelRenderer.TerminateGraphics();
      } else {
        imageRenderer.TerminateGraphics();
      }
    }

    protected internal override void OnFileSelected( string filePath ) {
      switch( type ) {
        case Type.Texture:
          imageRenderer.TextureImageFile = filePath;
          break;
        case Type.NormalMap:
          imageRenderer.NormalMapFile = filePath;
          break;
        case Type.Mesh:
          modelRenderer.ModelFile = filePath;
          break;
      }
    }

    /// <summary>
    /// 1 フレーム描画する。アイドル時に呼ばれる。
    /// </summary>
    public void Render( object sender, EventArgs e ) {
      if( modelRenderer != null ) {
        if( modelRenderer.isAvailable() ) {
          modelRenderer.Render( false );
        }
      } else if( imageRenderer.isAvailable() ) {
        // The flag passed is true only for NormalMap.
        imageRenderer.Render( type == Type.NormalMap );
      }
    }
  }
}
