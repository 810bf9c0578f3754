/*
 * Draws a slowly spinning preview of a model file into a WinForms control with Managed DirectX 9.
 * InitializeGraphics creates the device on the control, loads a compiled effect and then calls
 * OnResetDevice, which builds the font, mesh, textures and background quad. OnLostDevice frees
 * those again, and TerminateGraphics releases the device and effect. Setting ModelFile reloads the
 * mesh at once when a device exists. Each Render call draws a gradient background, a mirrored copy
 * of the model below and the upright model above, then presents and recovers from a lost device.
 */
using System;
using System.Collections.Generic;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Drawing;
using System.IO;
using Font = Microsoft.DirectX.Direct3D.Font;

namespace IO {
  public class ModelPreviewRenderer {
    [DllImport( "kernel32" )]
    [SuppressUnmanagedCodeSecurity]
    public static extern bool QueryPerformanceFrequency( out long PerformanceFrequency );
    [DllImport( "kernel32" )]
    [SuppressUnmanagedCodeSecurity]
    public static extern bool QueryPerformanceCounter( out long PerformanceCount );

    private Device device = null;
    private PresentParameters presentParameters;
    private Font font = null;
    /// <summary>
    /// Textures are keyed by file path, so materials sharing a file load it once; generateMesh
    /// fills both maps and OnLostDevice empties them, disposing each texture.
    /// </summary>
    private Dictionary<string, Texture> g_baseTextures = new Dictionary<string, Texture>();
    private Dictionary<string, Texture> g_nmhTextures = new Dictionary<string, Texture>();
    private short[] backgroundIndices = null;
    private CustomVertex.TransformedColored[] backgroundVertices = new CustomVertex.TransformedColored[4];
    private Mesh mesh = null;
    private MQOMeshLoader loader = null;  // 描画時にマテリアル情報を参照するために必要になる
    private Effect effect;
    /// <summary>
    /// Set by generateMesh from normalizeScale; Render offsets the upright and mirrored copies by
    /// its Y times the draw scale.
    /// </summary>
    private Vector3 mScale;  // 正規化後の寸法情報を記録しておく
    private string modelFile;  // 前回に load した3Dモデルファイルパス
    private string usage;

    public string ModelFile {
      set {
        modelFile = value;
        if( device == null ) {
          return;
        }
        // A failed load returns before anything is released, so the previous mesh, textures and
        // loader stay in use while modelFile already names the new file.
        generateMesh();
      }
      get {
        return modelFile;
      }
    }
    public string Usage {
      set {
        usage = value;
      }
      get {
        return usage;
      }
    }
    public bool isAvailable() {
      return ( device != null ) && !device.Disposed;
    }
    /// <summary>
    /// Sizes the back buffer to the control's client area once; resizing is cancelled later, so the
    /// buffer keeps this size.
    /// </summary>
    public void InitializeGraphics( Control control ) {
      int result;
      int quality;
      MultiSampleType mst;
      presentParameters = new PresentParameters();
      presentParameters.Windowed = true;
      presentParameters.BackBufferWidth = control.ClientSize.Width;
      presentParameters.BackBufferHeight = control.ClientSize.Height;
      presentParameters.BackBufferFormat = Manager.Adapters.Default.CurrentDisplayMode.Format;
      presentParameters.BackBufferCount = 1;
      presentParameters.DeviceWindowHandle = control.Handle;
      presentParameters.SwapEffect = SwapEffect.Discard;
      presentParameters.EnableAutoDepthStencil = true;
      presentParameters.AutoDepthStencilFormat = DepthFormat.D24X8;
      // Tries multisample types from EightSamples down to None and keeps the first that the
      // default adapter supports for a windowed buffer in the current display format; e.g. support
      // for four but not five to eight samples stops at FourSamples.
      for( mst = MultiSampleType.EightSamples; mst >= MultiSampleType.None; mst-- ) {
        if( Manager.CheckDeviceMultiSampleType( Manager.Adapters.Default.Adapter, DeviceType.Hardware, Manager.Adapters[Manager.Adapters.Default.Adapter].CurrentDisplayMode.Format, true, mst, out result, out quality ) ) {
          presentParameters.MultiSample = mst;
          presentParameters.MultiSampleQuality = 0;
          break;
        }
      }
      presentParameters.FullScreenRefreshRateInHz = 0;
      presentParameters.PresentationInterval = PresentInterval.Default;
      device = new Device( Manager.Adapters.Default.Adapter,
                           DeviceType.Hardware,
                           control.Handle,
                           CreateFlags.HardwareVertexProcessing,
                           presentParameters );
      device.DeviceReset += new System.EventHandler( this.OnResetDevice );
      device.DeviceLost += new System.EventHandler( this.OnLostDevice );
      device.DeviceResizing += new System.ComponentModel.CancelEventHandler( this.OnDeviceResizing );

      string errMsg;
      ShaderFlags shaderFlags = ShaderFlags.None;
      String folder = Path.GetDirectoryName( Application.ExecutablePath );
      // The compiled effect must sit beside the executable; when FromFile returns null the error
      // text is shown and OnResetDevice never runs, so no font, mesh or background exist and
      // Render returns before drawing.
      effect = Effect.FromFile( device, Path.Combine( folder, "3DDialog.fxo" ), null, null, shaderFlags, null, out errMsg );
      if( effect == null ) {
        MessageBox.Show( errMsg );
        return;
      }

      // Called directly to build the font, mesh and background for the fresh device.
      OnResetDevice( this, null );
    }
    public void TerminateGraphics() {
      if( device != null ) {
        // Resources are freed through OnLostDevice before the device is disposed; removing
        // handlers with new delegates works because delegates compare equal by target and method.
        OnLostDevice( this, null );
        device.DeviceReset -= new System.EventHandler( this.OnResetDevice );
        device.DeviceLost -= new System.EventHandler( this.OnLostDevice );
        device.DeviceResizing -= new System.ComponentModel.CancelEventHandler( this.OnDeviceResizing );
        device.Dispose();
        device = null;
        if( effect != null ) {
          effect.Dispose();
          effect = null;
        }
      }
    }
    private void OnDeviceResizing( object sender, System.ComponentModel.CancelEventArgs e ) {
      // 機能不要、コントロールがサイズ変化しないため
      e.Cancel = true;
    }
    private void OnLostDevice( object sender, System.EventArgs e ) {
      // 再初期化可能なリソースをここで解放する
      if( ( device != null ) && ( effect != null ) ) {
        effect.OnLostDevice();
      }
      foreach( KeyValuePair<string, Texture> el in g_baseTextures ) {
        el.Value.Dispose();
      }
      g_baseTextures.Clear();
      foreach( KeyValuePair<string, Texture> el in g_nmhTextures ) {
        el.Value.Dispose();
      }
      g_nmhTextures.Clear();
      if( mesh != null ) {
        mesh.Dispose();
        mesh = null;
      }
      if( font != null ) {
        font.Dispose();
        font = null;
      }
    }
    private void OnResetDevice( object sender, System.EventArgs e ) {
      FontDescription fd = new FontDescription();
      fd.Height = 12;
      fd.FaceName = "Arial";
      fd.Quality = FontQuality.ClearType;
      font = new Font( device, fd );

      generateMesh();

      // 背景の頂点情報
      float w = device.PresentationParameters.BackBufferWidth;
      float h = device.PresentationParameters.BackBufferHeight;
      backgroundVertices[0].Position = new Vector4( 0, 0, 1.0f, 1.0f );
      backgroundVertices[0].Color = Color.FromArgb( 255, 64, 64, 64 ).ToArgb();
      backgroundVertices[1].Position = new Vector4( w, 0, 1.0f, 1.0f );
      backgroundVertices[1].Color = Color.FromArgb( 255, 64, 64, 64 ).ToArgb();
      backgroundVertices[2].Position = new Vector4( 0, h, 1.0f, 1.0f );
      backgroundVertices[2].Color = Color.FromArgb( 255, 0, 0, 0 ).ToArgb();
      backgroundVertices[3].Position = new Vector4( w, h, 1.0f, 1.0f );
      backgroundVertices[3].Color = Color.FromArgb( 255, 0, 0, 0 ).ToArgb();
      backgroundIndices = new Int16[]{ 0, 1, 2, 1, 3, 2 };

      if( effect != null ) {
        effect.OnResetDevice();
      }
    }
    private bool generateMesh() {

      // Step: load
      MQOMeshLoader loader = new MQOMeshLoader();
      if( !loader.load( modelFile ) ) {
        return false;
      }
      mScale = loader.normalizeScale();
      // Relative texture names from the materials are resolved against the current directory by
      // File.Exists and TextureLoader, so the directory is moved to the model's folder first.
      Directory.SetCurrentDirectory( Path.GetDirectoryName( modelFile ) );

      // Step: conversion
      DX9MeshGenerator MG = new DX9MeshGenerator();

      // Step: create mesh object
      if( mesh != null ) {
        mesh.Dispose();
      }
      foreach( KeyValuePair<string, Texture> el in g_baseTextures ) {
        el.Value.Dispose();
      }
      g_baseTextures.Clear();
      foreach( KeyValuePair<string, Texture> el in g_nmhTextures ) {
        el.Value.Dispose();
      }
      g_nmhTextures.Clear();

      mesh = MG.generateMesh( device, loader, true, true );

      // マテリアルのテクスチャを読み込む
      for( int i = 0; i < loader.getMaterialCount(); i++ ) {
        Metasequoia.MQMaterial m = loader.getMaterial( i );
        // Empty names and missing files are skipped, and a path already in the map is loaded once;
        // drawMesh then finds no texture for a skipped material.
        if( ( !string.IsNullOrEmpty( m.TextureName ) ) && File.Exists( m.TextureName ) ) {
          if( !g_baseTextures.ContainsKey( m.TextureName ) ) {
            g_baseTextures.Add( m.TextureName, TextureLoader.FromFile( device, m.TextureName ) );
          }
        }
        if( ( !string.IsNullOrEmpty( m.BumpName ) ) && File.Exists( m.BumpName ) ) {
          if( !g_nmhTextures.ContainsKey( m.BumpName ) ) {
            g_nmhTextures.Add( m.BumpName, TextureLoader.FromFile( device, m.BumpName ) );
          }
        }
      }

      // The field is replaced only after the mesh is built, so drawMesh reads materials that
      // belong to the current mesh.
      this.loader = loader;

      return true;
    }
    public void Render( bool bUseNormalMap ) {
      if( device == null ) {
        return;
      }
      // Clearing happens before the effect check, but without an effect the method returns before
      // BeginScene and nothing is presented.
      device.Clear( ClearFlags.Target | ClearFlags.ZBuffer, Color.Black, 1.0f, 0 );
      device.RenderState.AlphaBlendEnable = true;
      device.RenderState.SourceBlend = Blend.SourceAlpha;
      device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
      device.RenderState.ZBufferWriteEnable = true;
      device.RenderState.ZBufferEnable = true;
      device.RenderState.ZBufferFunction = Compare.LessEqual;

      device.RenderState.CullMode = Cull.CounterClockwise;
      device.RenderState.ShadeMode = ShadeMode.Gouraud;

      if( effect == null ) {
        return;
      }

      device.BeginScene();

      effect.Technique = effect.GetTechnique( "FixedColor" );
      device.RenderState.ShadeMode = ShadeMode.Gouraud;
      device.RenderState.CullMode = Cull.None;
      // Pre-transformed vertices skip the matrices; at depth 1 the quad passes LessEqual against
      // the cleared depth of 1.0, so every nearer mesh pixel still draws over it.
      device.VertexFormat = CustomVertex.TransformedColored.Format;
      device.DrawIndexedUserPrimitives( PrimitiveType.TriangleList,
                                        0, 4, 2,
                                        backgroundIndices,
                                        true,
                                        backgroundVertices );

      /* 経過時間に応じて回転させる */
      long fr, pc;
      QueryPerformanceFrequency( out fr );
      QueryPerformanceCounter( out pc );
      // Seconds since the counter's origin; at 0.20 radians per second one full turn takes about
      // 31.4 seconds.
      double t = (double)pc / fr;
      // Spins about Y, then tilts the model by -27 degrees about X.
      Matrix wM = Matrix.RotationY( (float)t * 0.20f ) * Matrix.RotationX( Geometry.DegreeToRadian( -27.0f ) );
      // Shifts the scene 32 units forward and 1 down, inside the 0.01 to 50 depth range of the
      // projection.
      Matrix vM = Matrix.Translation( 0, -1.0f, 32 );
      Matrix pM = Matrix.PerspectiveFovLH( Geometry.DegreeToRadian( 20.0f ), (float)presentParameters.BackBufferWidth / presentParameters.BackBufferHeight, 0.01f, 50 );  // FOV, アスペクト比, Near, Far

      effect.SetValue( "vLightWS", new Vector4( 0, 0, -1024, 0 ) );
      effect.SetValue( "vGradient", new Vector4( 0, 1, 0, 0 ) );
      // The first draw is the mirrored copy: vScale has a negative Y, the mesh moves down by
      // mScale.Y * s before rotation, and the flipped winding needs clockwise culling. E.g.
      // mScale.Y = 1 puts it 3 units down and the upright copy 3 units up.
      float s = 3.00f;
      effect.SetValue( "vScale", new Vector4( s, -s, s, 1 ) );
      effect.SetValue( "pGradient", new Vector4( -0.5f * mScale.Y, mScale.Y, 0, 0.5f ) );
      float v = bUseNormalMap ? 0.50f : 0;
      effect.SetValue( "pReflect", new Vector4( 0.20f, 0.80f, v, 5.0f ) );  // ambient, diffuse, specular, power

      device.RenderState.CullMode = Cull.Clockwise;
      if( mesh != null ) {
        drawMesh( mesh, Matrix.Translation( 0, -mScale.Y * s, 0 ) * wM, vM, pM );
      }
      device.RenderState.CullMode = Cull.CounterClockwise;
      effect.SetValue( "pGradient", new Vector4( 1, 1, 1, 1 ) );
      effect.SetValue( "vScale", new Vector4( s, s, s, 1 ) );
      if( mesh != null ) {
        drawMesh( mesh, Matrix.Translation( 0, mScale.Y * s, 0 ) * wM, vM, pM );
      }

      if( !string.IsNullOrEmpty( usage ) ) {
        // The usage text sits 8 pixels from the left and 20 above the bottom of the back buffer.
        font.DrawText( null, usage, 8, presentParameters.BackBufferHeight - 20, Color.White );
      }

      device.EndScene();

      // Present throws when the device is lost; a device that can be reset is reset with the
      // stored parameters, and one still lost sleeps 20 ms so the next Render retries.
      try {
        device.Present();
      } catch( DeviceLostException ) {
        int error;
        if( !device.CheckCooperativeLevel( out error ) ) {
          if( error == unchecked( (int)0x88760869 ) ) {  // D3DERR_DEVICENOTRESET
            device.Reset( new PresentParameters[]{ presentParameters } );
          } else if( error == unchecked( (int)0x88760868 ) ) {  // D3DERR_DEVICELOST
            Thread.Sleep( 20 );
          }
        }
      }
    }
    /// <summary>
    /// Sets the world, world-view and world-view-projection matrices once, then draws the subset
    /// for each material, using attribute ID i for material i, so the loader's material order must
    /// match the mesh's subsets.
    /// </summary>
    protected void drawMesh( Mesh mesh, Matrix wM, Matrix vM, Matrix pM ) {
      effect.SetValue( "mW", wM );
      effect.SetValue( "mWV", wM * vM );
      effect.SetValue( "mWVP", wM * vM * pM );

      for( int attrId = 0; attrId < loader.getMaterialCount(); attrId++ ) {
        Metasequoia.MQMaterial m = loader.getMaterial( attrId );
        Texture bt, bb;

        // テクスチャ存在チェック
        bool btUse = g_baseTextures.TryGetValue( m.TextureName, out bt );

        bool bbUse = g_nmhTextures.TryGetValue( m.BumpName, out bb );

        // A bump texture selects the normal-mapping technique, otherwise the plain texture
        // technique runs, with pMapping flagging which textures are present.
        if( bbUse ) {
          effect.Technique = effect.GetTechnique( "GradientNormalMapping" );
        } else {
          effect.Technique = effect.GetTechnique( "GeneralTextureMapping" );
        }

        effect.SetValue( "pMapping", new Vector4( btUse ? 1 : 0, bbUse ? 1 : 0, 1, 0 ) );
        effect.SetValue( "g_baseTexture", btUse ? bt : null );
        effect.SetValue( "g_nmhTexture", bbUse ? bb : null );
        effect.SetValue( "cBase", new Vector4( m.Color.red, m.Color.green, m.Color.blue, m.Alpha ) );
        // Ambient is a quarter of the material's ambient plus its emission, e.g. 0.6 and 0.1 give
        // 0.25.
        effect.SetValue( "pReflect", new Vector4( m.Ambient * 0.25f + m.Emission, m.Diffuse, m.Specular, m.Power ) );  // ambient, diffuse, specular, power

        int numPasses = effect.Begin( FX.None );
        for( int i = 0; i < numPasses; i++ ) {
          effect.BeginPass( i );
          effect.CommitChanges();
          mesh.DrawSubset( attrId );
          effect.EndPass();
        }
        effect.End();
      }
    }
  }
}
