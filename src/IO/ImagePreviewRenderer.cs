/*
 * Draws a live 3D preview of loaded image files into a WinForms control with Managed DirectX: a
 * shaded background quad and a box mesh, drawn twice through an effect file, tilted and spinning
 * over time. InitializeGraphics creates the device and effect, then calls OnResetDevice to build
 * the font, box mesh, textures and background quad. OnLostDevice releases them, and the device's
 * lost and reset events rerun both handlers around every reset. Once a device exists, setting
 * TextureImageFile or NormalMapFile reloads the matching texture at once, and the image setter
 * also records the image's size and a size/format caption. Render draws one frame per call, and
 * TerminateGraphics tears everything down.
 */
using System;
using System.IO;
using System.Drawing;
using System.Security;
using System.Windows.Forms;
using System.Threading;
using System.Text;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace IO
{
    public class ImagePreviewRenderer
    {
        /// <summary>
        /// Render uses this and QueryPerformanceCounter to turn the high-resolution counter into
        /// seconds for the spin angle; SuppressUnmanagedCodeSecurity skips the per-call security
        /// stack walk.
        /// </summary>
        [DllImport("kernel32")]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool QueryPerformanceFrequency(out long PerformanceFrequency);

        [DllImport("kernel32")]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool QueryPerformanceCounter(out long PerformanceCount);

        /// <summary>
        /// Stays null until InitializeGraphics and again after TerminateGraphics; the file-name
        /// setters and Render do nothing while it is null.
        /// </summary>
        Device device = null;
        PresentParameters presentParameters;
        Microsoft.DirectX.Direct3D.Font font;
        /// <summary>
        /// Each texture is null when its file name is empty, when loading failed, or after
        /// OnLostDevice; Render tells the effect which ones are present through pMapping.
        /// </summary>
        Texture g_baseTexture;
        Texture g_nmhTexture;
        private string textureImageFile;
        public string TextureImageFile
        {
            get
            {
                return textureImageFile;
            }
            set
            {
                // The name is stored before the device check, so OnResetDevice, which reloads from
                // the stored names, picks it up once a device is created.
                textureImageFile = value;
                if (device == null)
                {
                    return;
                }
                // Any exception from reading or loading is dropped; the old texture is already
                // released by then, so the preview draws without one, and Usage and aspect change
                // only if the header read succeeded.
                try
                {
                    // Releasing first means a null or empty name just clears the texture and
                    // leaves Usage and aspect as they were.
                    if (g_baseTexture != null)
                    {
                        g_baseTexture.Dispose();
                        g_baseTexture = null;
                    }
                    if (!String.IsNullOrEmpty(textureImageFile))
                    {
                        // Only the header is read here, to build a caption such as "512 x 256 , "
                        // followed by the format name.
                        ImageInformation info = TextureLoader.ImageInformationFromFile(textureImageFile);
                        StringBuilder sb = new StringBuilder();
                        sb.Append(info.Width);
                        sb.Append(" x ");
                        sb.Append(info.Height);
                        sb.Append(" , ");
                        sb.Append(info.Format);
                        Usage = sb.ToString();
                        g_baseTexture = TextureLoader.FromFile(device, textureImageFile);
                        // Render turns this pixel size into a width/height ratio that shapes the
                        // box.
                        aspect = new System.Drawing.Size(info.Width, info.Height);
                    }
                }
                catch
                {
                    ;
                }
            }
        }

        private string normalMapFile;
        public string NormalMapFile
        {
            get
            {
                return normalMapFile;
            }
            set
            {
                // Follows the same pattern as TextureImageFile, but changes neither Usage nor
                // aspect.
                normalMapFile = value;
                if (device == null)
                {
                    return;
                }
                try
                {
                    if (g_nmhTexture != null)
                    {
                        g_nmhTexture.Dispose();
                        g_nmhTexture = null;
                    }
                    if (!String.IsNullOrEmpty(normalMapFile))
                    {
                        g_nmhTexture = TextureLoader.FromFile(device, normalMapFile);
                    }
                }
                catch
                {
                    ;
                }
            }
        }

        private string usage;
        /// <summary>
        /// Render draws this caption near the bottom-left corner, and only when it is non-empty.
        /// </summary>
        public string Usage
        {
            get
            {
                return usage;
            }
            set
            {
                usage = value;
            }
        }

        /// <summary>
        /// A screen-space quad that covers the back buffer; OnResetDevice fills it because its
        /// corners depend on the back-buffer size.
        /// </summary>
        short[] backgroundIndices;
        CustomVertex.TransformedColored[] backgroundVertices = new CustomVertex.TransformedColored[4];
        Mesh boxMesh;
        private Microsoft.DirectX.Direct3D.Effect effect;
        /// <summary>
        /// Starts at 1 x 1, so before any image is loaded the ratio is 1 and the box is scaled by 2
        /// on every axis.
        /// </summary>
        private Size aspect = new Size(1, 1);

        /// <summary>
        /// Four float3 fields, 48 bytes, whose order must match the offsets 0, 12, 24 and 36 in the
        /// vertex declaration built in createTransformableBoxMesh.
        /// </summary>
        private struct VertexTNB
        {
            public Vector3 Position;
            public Vector3 Tangent;
            public Vector3 Normal;
            public Vector3 Binormal;
        }

        public bool isAvailable()
        {
            // True only after InitializeGraphics has created a device that has not since been
            // disposed or released by TerminateGraphics.
            return device != null && !device.Disposed;
        }

        public void InitializeGraphics(Control control)
        {
            presentParameters = new Microsoft.DirectX.Direct3D.PresentParameters();
            presentParameters.Windowed = true;
            // The back buffer takes the control's client size at creation; OnDeviceResizing
            // cancels automatic resizing, so it keeps this size afterwards.
            presentParameters.BackBufferWidth = control.ClientSize.Width;
            presentParameters.BackBufferHeight = control.ClientSize.Height;
            presentParameters.BackBufferFormat = Manager.Adapters.Default.CurrentDisplayMode.Format;
            presentParameters.BackBufferCount = 1;
            presentParameters.DeviceWindowHandle = control.Handle;
            presentParameters.SwapEffect = Microsoft.DirectX.Direct3D.SwapEffect.Discard;
            presentParameters.EnableAutoDepthStencil = true;
            presentParameters.AutoDepthStencilFormat = DepthFormat.D16;
            // Steps down through the enum values from 8 samples (NonMaskable, value 1, comes just
            // before None) and keeps the first type the default adapter supports windowed in its
            // current format; quality 0 is the lowest level, valid for any supported type.
            for (MultiSampleType msaa = MultiSampleType.EightSamples; msaa >= MultiSampleType.None; --msaa)
            {
                int levels;
                int quality;
                if (Manager.CheckDeviceMultiSampleType(
                    Manager.Adapters.Default.Adapter,
                    DeviceType.Hardware,
                    Manager.Adapters[Manager.Adapters.Default.Adapter].CurrentDisplayMode.Format,
                    true,
                    msaa,
                    out levels,
                    out quality))
                {
                    presentParameters.MultiSample = msaa;
                    presentParameters.MultiSampleQuality = 0;
                    break;
                }
            }
            presentParameters.FullScreenRefreshRateInHz = 0;
            presentParameters.PresentationInterval = PresentInterval.Default;

            device = new Device(
                Manager.Adapters.Default.Adapter,
                DeviceType.Hardware,
                control.Handle,
                CreateFlags.HardwareVertexProcessing,
                presentParameters);


            // These handlers free and rebuild the device-dependent resources whenever the device
            // is lost or reset.
            device.DeviceReset += new EventHandler(this.OnResetDevice);
            device.DeviceLost += new EventHandler(this.OnLostDevice);
            device.DeviceResizing += new CancelEventHandler(this.OnDeviceResizing);

            ShaderFlags flags = ShaderFlags.None;
            string outErr;
            // The compiled effect is loaded from the executable's folder; if it fails, its error
            // text is shown and OnResetDevice is skipped, so Render later clears the screen and
            // returns before BeginScene.
            effect = Microsoft.DirectX.Direct3D.Effect.FromFile(device, Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "3DDialog.fxo"), (Include)null, (string)null, flags, (EffectPool)null, out outErr);
            if (effect == null)
            {
                MessageBox.Show(outErr);
                return;
            }
            
            // Called directly because DeviceReset fires only on later resets, and the font, mesh,
            // textures and background must exist for the first frame.
            this.OnResetDevice(this, null);
        }

        public void TerminateGraphics()
        {
            if (device != null)
            {
                // Releases textures, mesh and font before the device goes; removing new delegates
                // works because delegates compare equal by target and method.
                this.OnLostDevice(this, null);
                device.DeviceReset -= new EventHandler(this.OnResetDevice);
                device.DeviceLost -= new EventHandler(this.OnLostDevice);
                device.DeviceResizing -= new CancelEventHandler(this.OnDeviceResizing);
                device.Dispose();
                device = null;
                if (effect != null)
                {
                    effect.Dispose();
                    effect = null;
                }
            }
        }

        private void OnDeviceResizing(object sender, CancelEventArgs e)
        {
            // Cancelling stops Managed DirectX from resetting the device on window resize, so the
            // back buffer and the background quad keep their original size.
            e.Cancel = true;
        }

        /// <summary>
        /// Undoes everything OnResetDevice creates; the effect is kept and only told to drop its
        /// device state, and the file names are kept so textures can be reloaded.
        /// </summary>
        private void OnLostDevice(object sender, EventArgs e)
        {
            if (device != null && effect != null)
            {
                effect.OnLostDevice();
            }

            if (g_baseTexture != null)
            {
                g_baseTexture.Dispose();
                g_baseTexture = null;
            }

            if (g_nmhTexture != null)
            {
                g_nmhTexture.Dispose();
                g_nmhTexture = null;
            }
            if (boxMesh != null)
            {
                boxMesh.Dispose();
                boxMesh = null;
            }

            if (font != null)
            {
                font.Dispose();
                font = null;
            }
        }

        /// <summary>
        /// Rebuilds the font, box mesh, both textures and the background quad, then restores the
        /// effect's device state.
        /// </summary>
        private void OnResetDevice(object sender, EventArgs e)
        {
            Microsoft.DirectX.Direct3D.FontDescription fontDesc = new Microsoft.DirectX.Direct3D.FontDescription();
            fontDesc.Height = 12;
            fontDesc.FaceName = "Arial";
            fontDesc.Quality = Microsoft.DirectX.Direct3D.FontQuality.ClearType;

            font = new Microsoft.DirectX.Direct3D.Font(device, fontDesc);

            boxMesh = createTransformableBoxMesh();

            if (!String.IsNullOrEmpty(textureImageFile))
            {
                g_baseTexture = TextureLoader.FromFile(device, textureImageFile);
            }
            if (!String.IsNullOrEmpty(normalMapFile))
            {
                g_nmhTexture = TextureLoader.FromFile(device, normalMapFile);
            }
            float w = device.PresentationParameters.BackBufferWidth;
            float h = device.PresentationParameters.BackBufferHeight;
            // Corners in pixels, in the order top-left, top-right, bottom-left, bottom-right; the
            // top pair is dark gray (64, 64, 64) and the bottom pair black, so Gouraud shading
            // fades the quad downward.
            backgroundVertices[0].Position = new Vector4(0, 0, 1, 1);
            backgroundVertices[0].Color = System.Drawing.Color.FromArgb(0xFF, 64, 64, 64).ToArgb();
            backgroundVertices[1].Position = new Vector4(w, 0, 1, 1);
            backgroundVertices[1].Color = System.Drawing.Color.FromArgb(0xFF, 64, 64, 64).ToArgb();
            backgroundVertices[2].Position = new Vector4(0, h, 1, 1);
            backgroundVertices[2].Color = System.Drawing.Color.FromArgb(0xFF, 0, 0, 0).ToArgb();
            backgroundVertices[3].Position = new Vector4(w, h, 1, 1);
            backgroundVertices[3].Color = System.Drawing.Color.FromArgb(0xFF, 0, 0, 0).ToArgb();
            // Triangles (0,1,2) and (1,3,2) cover the quad; culling is off when it is drawn, so
            // their winding does not matter.
            backgroundIndices = new short[] { 0, 1, 2, 1, 3, 2 };
            if (effect != null)
            {
                effect.OnResetDevice();
            }
        }

        /// <summary>
        /// Builds a cube from -1 to 1 on each axis as 12 triangles with 36 separate vertices, so
        /// each triangle carries its own flat normal and tangent frame.
        /// </summary>
        private Mesh createTransformableBoxMesh()
        {
            short[] boxIndices = {
                2, 1, 0, 1, 2, 3,
                5, 6, 4, 6, 5, 7,
                0, 1, 4, 5, 4, 1,
                6, 3, 2, 7, 3, 6,
                4, 2, 0, 2, 4, 6,
                1, 3, 5, 7, 5, 3
                    };

            Vector3[] v = new Vector3[] {
                new Vector3(1,1,1),
                new Vector3(1,1,-1),
                new Vector3(1,-1,1),
                new Vector3(1,-1,-1),
                new Vector3(-1,1,1),
                new Vector3(-1,1,-1),
                new Vector3(-1,-1,1),
                new Vector3(-1,-1,-1)
            };

            Vector3[] n = new Vector3[]{
                new Vector3(0, 0, -1),
                new Vector3(-1, 0, 0),
                new Vector3(1, 0, 0),
                new Vector3(0, 1, 0),
                new Vector3(0 ,-1, 0),
                new Vector3(0, 0, 1)
            };

            Vector3[] t = new Vector3[]{
                new Vector3(1, 0, 0),
                new Vector3(0, 0, -1),
                new Vector3(0, 0, 1),
                new Vector3(1, 0, 0),
                new Vector3(1, 0, 0),
                new Vector3(-1, 0, 0)
            };

            Vector3[] b = new Vector3[]{
                new Vector3(0, 1, 0),
                new Vector3(0, 1, 0),
                new Vector3(0, 1, 0),
                new Vector3(0, 0, -1),
                new Vector3(0, 0, 1),
                new Vector3(0, 1, 0)
            };

            VertexTNB[] vertices = new VertexTNB[36];
            // Walks the 12 triangles; each takes its three corners from v through boxIndices.
            for (int face = 0; face < vertices.Length / 3; face++)
            {
                Vector3[] position = new Vector3[3];
                for (int vnum = 0; vnum < 3; vnum++)
                {
                    int vertexIndex = face * 3 + vnum;
                    position[vnum] = v[boxIndices[vertexIndex]];
                    vertices[vertexIndex].Position = position[vnum];
                }
                // Normal from the edge cross product. For the first triangle, corners (1,-1,1),
                // (1,1,-1), (1,1,1) give edges (0,2,-2) and (0,2,0), cross (4,0,0), so the normal
                // is (1,0,0).
                Vector3 normal = Vector3.Normalize(Vector3.Cross(Vector3.Normalize(position[1] - position[0]), Vector3.Normalize(position[2] - position[0])));

                // Picks the axis in n closest to the normal (strict comparison, so ties keep the
                // lower index); for (1,0,0) that is n[2], which gives tangent (0,0,1) and binormal
                // (0,1,0).
                int normalIndex = 0;
                float maxCos = -1;
                for (int i = 0; i < 6; i++)
                {
                    float cos = Vector3.Dot(normal, n[i]);
                    if (maxCos < cos)
                    {
                        maxCos = cos;
                        normalIndex = i;
                    }
                }
                for (int vnum = 0; vnum < 3; vnum++)
                {
                    int vertexIndex = face * 3 + vnum;
                    // The computed normal is stored as is; only tangent and binormal come from the
                    // tables.
                    vertices[vertexIndex].Normal = normal;
                    vertices[vertexIndex].Tangent = t[normalIndex];
                    vertices[vertexIndex].Binormal = b[normalIndex];
                }
            }

            DeclarationType declType = Microsoft.DirectX.Direct3D.DeclarationType.Float3;
            DeclarationMethod declMethod = Microsoft.DirectX.Direct3D.DeclarationMethod.Default;
            // Offsets 0, 12, 24 and 36 step by one float3 each, matching the VertexTNB field order
            // Position, Tangent, Normal, Binormal.
            VertexElement[] elements = new VertexElement[] {
                new VertexElement(
                   0,0, 
                   declType, declMethod,
                   Microsoft.DirectX.Direct3D.DeclarationUsage.Position, 
                   0),
                new VertexElement(
                   0,12, 
                   declType, declMethod,
                   Microsoft.DirectX.Direct3D.DeclarationUsage.Tangent,
                   0),
                new VertexElement(
                   0,24, 
                   declType, declMethod,
                   Microsoft.DirectX.Direct3D.DeclarationUsage.Normal, 
                   0),
                new VertexElement(
                   0,36, 
                   declType, declMethod,
                   Microsoft.DirectX.Direct3D.DeclarationUsage.BiNormal,
                   0),
                VertexElement.VertexDeclarationEnd
            };

            Mesh mesh = new Mesh(
                vertices.Length / 3, vertices.Length, MeshFlags.Managed,
                elements,
                device);

            VertexBuffer vb = mesh.VertexBuffer;
            // Locking with offset and size 0 covers the whole buffer, and the structs are written
            // in declaration order.
            GraphicsStream vbData = vb.Lock(0, 0, LockFlags.None);
            vbData.Write(vertices);
            vb.Unlock();

            IndexBuffer ib = mesh.IndexBuffer;
            GraphicsStream ibData = ib.Lock(0, 0, LockFlags.None);
            // Sequential 16-bit indices 0 to 35, so each vertex is used exactly once.
            for (int i = 0; i < vertices.Length; i++)
            {
                ibData.Write((short)i);
            }
            ib.Unlock();
            return mesh;
        }

        /// <summary>
        /// bUseNormalMap changes only the third component of pReflect (0.5 or 0).
        /// </summary>
        public void Render(bool bUseNormalMap)
        {
            if (device == null)
            {
                return;
            }

            device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, Color.Black, 1.0f, 0);

            device.RenderState.AlphaBlendEnable = true;
            device.RenderState.SourceBlend = Blend.SourceAlpha;
            device.RenderState.DestinationBlend = Blend.InvSourceAlpha;

            if (effect == null)
            {
                return;
            }

            device.BeginScene();

            effect.Technique = effect.GetTechnique("FixedColor");
            device.RenderState.ShadeMode = ShadeMode.Gouraud;
            device.RenderState.CullMode = Cull.None;
            device.VertexFormat = CustomVertex.TransformedColored.Format;
            // Four vertices, two triangles, with 16-bit indices taken straight from the arrays.
            device.DrawIndexedUserPrimitives(PrimitiveType.TriangleList, 0, 4, 2, backgroundIndices, true, backgroundVertices);

            long frequency;
            QueryPerformanceFrequency(out frequency);
            long counter;
            QueryPerformanceCounter(out counter);
            double sec = (double)counter / frequency;
            // Spin angle is seconds times 0.2 rad, so one full turn takes about 31 s; the counter
            // is time since boot, so the starting angle is arbitrary. The fixed tilt of -0.15π is
            // -27°.
            Matrix wM = Matrix.RotationY((float)sec * 0.2f) * Matrix.RotationX(-(float)Math.PI * 0.15f);
            // Moves the scene 1 unit down and 20 units away from the camera.
            Matrix vM = Matrix.Translation(0f, -1.0f, 20.0f);
            // 30-degree vertical field of view, aspect taken from the back buffer, near plane 0.01
            // and far plane 50.
            Matrix pM = Matrix.PerspectiveFovLH(Geometry.DegreeToRadian(30f),
                (float)presentParameters.BackBufferWidth / presentParameters.BackBufferHeight, 0.01f, 50f);

            effect.Technique = effect.GetTechnique("GradientNormalMapping");
            effect.SetValue("pMapping", new Vector4((g_baseTexture != null) ? 1 : 0, (g_nmhTexture != null) ? 1 : 0, 0.0f, 0.0f));

            effect.SetValue("g_baseTexture", g_baseTexture);
            effect.SetValue("g_nmhTexture", g_nmhTexture);

            effect.SetValue("vLightWS", new Vector4(0.0f, 0.0f, -1024.0f, 0.0f));
            effect.SetValue("vGradient", new Vector4(0.0f, 1.0f, 0.0f, 0.0f));

            // The longer image side maps to 2 and the shorter one shrinks: 512 x 256 gives a ratio
            // of 2 and scale (2, 1, 2, 1), and 256 x 512 gives a ratio of 0.5 and scale (1, 2, 2,
            // 1).
            float imageHRatio = (float)aspect.Width / aspect.Height;
            Vector4 vScale = new Vector4((imageHRatio >= 1) ? 2f : (2f * imageHRatio), (imageHRatio >= 1) ? (2f / imageHRatio) : 2f, 2f, 1);
            effect.SetValue("cBase", new Vector4(1, 1, 1, 1));
            // The first pass gets a negated Y scale and is moved down by vScale.Y, the second gets
            // the plain scale and is moved up by the same amount; a mirrored scale reverses
            // triangle winding, which is why the cull mode flips between the passes.
            effect.SetValue("vScale", new Vector4(vScale.X, -vScale.Y, vScale.Z, vScale.W));
            effect.SetValue("pGradient", new Vector4(-0.5f * vScale.Y, 1.0f * vScale.Y, 0f, 0.5f));
            float reflection = (bUseNormalMap) ? 0.5f : 0.0f;
            effect.SetValue("pReflect", new Vector4(0.2f, 0.8f, reflection, 5.0f));

            device.RenderState.CullMode = Cull.Clockwise;
            // The translation comes before wM, so each box's offset is rotated along with the spin
            // and tilt.
            drawMesh(boxMesh, Matrix.Translation(0f, -vScale.Y, 0f) * wM, vM, pM);

            effect.SetValue("vScale", vScale);
            effect.SetValue("pGradient", new Vector4(-1, 1, 1, 1));
            device.RenderState.CullMode = Cull.CounterClockwise;
            drawMesh(boxMesh, Matrix.Translation(0f, vScale.Y, 0f) * wM, vM, pM);

            if (!String.IsNullOrEmpty(usage))
            {
                // Drawn 8 pixels from the left and 20 above the bottom of the back buffer.
                font.DrawText(null, usage, 8, presentParameters.BackBufferHeight - 20, Color.White);
            }
           
            device.EndScene();
            try
            {
                // When Present throws, the cooperative level decides what to do: a device that can
                // be reset is reset with the stored parameters, which raises the lost and reset
                // events so resources are rebuilt; a device that is still lost skips the frame
                // with a 20 ms sleep and is tried again on the next call.
                device.Present();
            }
            catch (DeviceLostException)
            {
                int error;
                if (!device.CheckCooperativeLevel(out error))
                {
                    if (error == unchecked((int)0x88760869)) //D3DERR_DEVICENOTRESET
                    {
                        device.Reset(new PresentParameters[] { presentParameters });
                    }
                    else if (error == unchecked((int)0x88760868)) //D3DERR_DEVICELOST
                    {
                        Thread.Sleep(20);
                    }
                }
            }
        }

        /// <summary>
        /// Sets world, world*view and world*view*projection (row-vector order, so world applies
        /// first) and runs every pass of whatever technique the caller selected; CommitChanges
        /// sends the values to the device inside each pass.
        /// </summary>
        protected void drawMesh(Mesh mesh, Matrix wM, Matrix vM, Matrix pM)
        {
            effect.SetValue("mW", wM);
            effect.SetValue("mWV", wM * vM);
            effect.SetValue("mWVP", wM * vM * pM);
            int numPasses = effect.Begin(FX.None);
            for (int i = 0; i < numPasses; ++i)
            {
                effect.BeginPass(i);
                effect.CommitChanges();
                mesh.DrawSubset(0);
                effect.EndPass();
            }
            effect.End();
        }
    }
}
