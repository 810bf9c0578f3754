// Stand-in for Managed DirectX's Direct3D device (Microsoft.DirectX.Direct3D), which needs Windows
// and a graphics card. It draws nothing; only the members that the project calls are here.
// TextureLoader is real: it reads the image's size and format with System.Drawing, and those of
// TGA, DDS and Radiance HDR files, which System.Drawing can't read, from their headers.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace Microsoft.DirectX.Direct3D
{
    public enum DeviceType { Hardware = 1 }
    [Flags]
    public enum CreateFlags { HardwareVertexProcessing = 0x40 }
    public enum SwapEffect { Discard = 1 }
    public enum DepthFormat { D16 = 80, D24X8 = 77 }
    public enum PresentInterval { Default = 0 }
    public enum MultiSampleType { None = 0, EightSamples = 8 }
    public enum Format
    {
        Unknown = 0, R8G8B8 = 20, A8R8G8B8 = 21, X8R8G8B8 = 22, R5G6B5 = 23, X1R5G5B5 = 24,
        A1R5G5B5 = 25, A16B16G16R16 = 36, P8 = 41, L8 = 50, L16 = 81, A32B32G32R32F = 116,
        Dxt1 = 0x31545844, Dxt2 = 0x32545844, Dxt3 = 0x33545844, Dxt4 = 0x34545844, Dxt5 = 0x35545844
    }
    [Flags]
    public enum ClearFlags { Target = 1, ZBuffer = 2 }
    public enum Blend { SourceAlpha = 5, InvSourceAlpha = 6 }
    public enum ShadeMode { Gouraud = 2 }
    public enum Cull { None = 1, Clockwise = 2, CounterClockwise = 3 }
    public enum Compare { LessEqual = 4 }
    public enum PrimitiveType { TriangleList = 4 }
    [Flags]
    public enum VertexFormats { Transformed = 0x4, Diffuse = 0x40 }
    public enum FontQuality { ClearType = 5 }

    public class PresentParameters
    {
        public bool Windowed;
        public int BackBufferWidth;
        public int BackBufferHeight;
        public Format BackBufferFormat;
        public int BackBufferCount;
        public IntPtr DeviceWindowHandle;
        public SwapEffect SwapEffect;
        public bool EnableAutoDepthStencil;
        public DepthFormat AutoDepthStencilFormat;
        public MultiSampleType MultiSample;
        public int MultiSampleQuality;
        public int FullScreenRefreshRateInHz;
        public PresentInterval PresentationInterval;
    }

    public class DisplayMode
    {
        /// <summary>
        /// Fixed at X8R8G8B8 here; Managed DirectX reports the display's current format.
        /// </summary>
        public Format Format = Format.X8R8G8B8;
    }

    public class AdapterInformation
    {
        public int Adapter;
        public DisplayMode CurrentDisplayMode = new DisplayMode();
    }

    public class AdapterListCollection
    {
        private AdapterInformation adapter = new AdapterInformation();

        public AdapterInformation Default
        {
            get { return adapter; }
        }

        /// <summary>
        /// The index is ignored and the single adapter, whose Adapter is 0, is returned; Managed
        /// DirectX gives the adapter with that ordinal.
        /// </summary>
        public AdapterInformation this[int index]
        {
            get { return adapter; }
        }
    }

    public static class Manager
    {
        public static readonly AdapterListCollection Adapters = new AdapterListCollection();

        /// <summary>No multisampling here: only None is supported.</summary>
        public static bool CheckDeviceMultiSampleType(int adapter, DeviceType deviceType, Format surfaceFormat, bool windowed, MultiSampleType multiSampleType, out int result, out int qualityLevels)
        {
            result = 0;
            qualityLevels = 1;
            return multiSampleType == MultiSampleType.None;
        }
    }

    public class RenderStates
    {
        public bool AlphaBlendEnable;
        public Blend SourceBlend;
        public Blend DestinationBlend;
        public ShadeMode ShadeMode;
        public Cull CullMode;
        public bool ZBufferWriteEnable;
        public bool ZBufferEnable;
        public Compare ZBufferFunction;
    }

    public class DeviceLostException : Exception
    {
    }

    /// <summary>A device that draws nothing and raises no event by itself.</summary>
    public class Device : IDisposable
    {
        private PresentParameters presentParameters;
        private RenderStates renderState = new RenderStates();
        private bool disposed;

        public event EventHandler DeviceReset;
        public event EventHandler DeviceLost;
        public event CancelEventHandler DeviceResizing;

        /// <summary>
        /// Only the first PresentParameters is kept, and nothing is created or checked; Managed
        /// DirectX creates a device for the window and throws when it can't.
        /// </summary>
        public Device(int adapter, DeviceType deviceType, IntPtr renderWindowHandle, CreateFlags behaviorFlags, params PresentParameters[] presentationParameters)
        {
            presentParameters = presentationParameters[0];
        }

        public PresentParameters PresentationParameters
        {
            get { return presentParameters; }
        }

        public RenderStates RenderState
        {
            get { return renderState; }
        }

        public VertexFormats VertexFormat { get; set; }

        public bool Disposed
        {
            get { return disposed; }
        }

        public void Clear(ClearFlags flags, Color color, float zdepth, int stencil)
        {
        }

        public void BeginScene()
        {
        }

        public void EndScene()
        {
        }

        public void Present()
        {
        }

        public void DrawIndexedUserPrimitives(PrimitiveType primitiveType, int minVertexIndex, int numVertexIndices, int primitiveCount, object indexData, bool sixteenBitIndices, object vertexStreamZeroData)
        {
        }

        /// <summary>
        /// Always true with result 0 here, so no lost-device path is ever taken; Managed DirectX
        /// returns false with a lost or not-reset code when the device is lost.
        /// </summary>
        public bool CheckCooperativeLevel(out int result)
        {
            result = 0;
            return true;
        }

        public void Reset(params PresentParameters[] presentationParameters)
        {
            presentParameters = presentationParameters[0];
        }

        public void Dispose()
        {
            disposed = true;
        }
    }

    public struct CustomVertex
    {
        public struct TransformedColored
        {
            public const VertexFormats Format = VertexFormats.Transformed | VertexFormats.Diffuse;
            public Vector4 Position;
            public int Color;
        }
    }

    public struct FontDescription
    {
        public int Height;
        public string FaceName;
        public FontQuality Quality;
    }

    public class Sprite
    {
    }

    public class Font : IDisposable
    {
        public Font(Device device, FontDescription description)
        {
        }

        /// <summary>
        /// Returns 0 and draws nothing; Managed DirectX returns the height of the drawn text.
        /// </summary>
        public int DrawText(Sprite sprite, string text, int x, int y, Color color)
        {
            return 0;
        }

        public void Dispose()
        {
        }
    }

    public class Texture : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public struct ImageInformation
    {
        public int Width;
        public int Height;
        public Format Format;
    }

    public static class TextureLoader
    {
        /// <summary>Throws for a file that neither System.Drawing nor the TGA, DDS and HDR headers can read.</summary>
        public static ImageInformation ImageInformationFromFile(string srcFile)
        {
            Image image;
            try
            {
                image = Image.FromFile(srcFile);
            }
            catch (OutOfMemoryException)
            {
                ImageInformation header;
                if (ReadHeader(File.ReadAllBytes(srcFile), out header))
                {
                    return header;
                }
                throw;
            }
            using (image)
            {
                ImageInformation info = new ImageInformation();
                info.Width = image.Width;
                info.Height = image.Height;
                info.Format = ToFormat(image.PixelFormat);
                return info;
            }
        }

        /// <summary>
        /// Only checks that the file's information can be read, then returns a Texture with no
        /// pixels; Managed DirectX loads the image into a device texture.
        /// </summary>
        public static Texture FromFile(Device device, string srcFile)
        {
            ImageInformationFromFile(srcFile);
            return new Texture();
        }

        private static bool ReadHeader(byte[] data, out ImageInformation info)
        {
            info = new ImageInformation();
            string text = Encoding.ASCII.GetString(data);
            if (text.StartsWith("DDS "))
            {
                if (data.Length < 128)
                {
                    return false;
                }
                info.Height = BitConverter.ToInt32(data, 12);
                info.Width = BitConverter.ToInt32(data, 16);
                switch (text.Substring(84, 4))
                {
                    case "DXT1": case "DXT2": case "DXT3": case "DXT4": case "DXT5":
                        info.Format = (Format)BitConverter.ToInt32(data, 84);
                        return true;
                }
                switch (BitConverter.ToInt32(data, 88))
                {
                    case 32:
                        info.Format = (data[80] & 0x1) != 0 ? Format.A8R8G8B8 : Format.X8R8G8B8;
                        return true;
                    case 24:
                        info.Format = Format.R8G8B8;
                        return true;
                }
                // Any other DDS pixel format ends here and the load throws, whereas D3DX reads
                // such files.
                return false;
            }
            if (text.StartsWith("#?"))
            {
                // header lines up to the empty line, then "-Y height +X width"
                int end = text.IndexOf("\n\n");
                string[] size = end < 0 ? new string[0] : text.Substring(end + 2).Split('\n')[0].Split(' ');
                info.Format = Format.A32B32G32R32F;
                return size.Length == 4 && size[0] == "-Y" && size[2] == "+X"
                    && int.TryParse(size[1], out info.Height) && int.TryParse(size[3], out info.Width);
            }
            // TGA has no signature: the 18-byte header must hold an uncompressed image that the file holds
            if (data.Length < 18)
            {
                return false;
            }
            info.Width = BitConverter.ToUInt16(data, 12);
            info.Height = BitConverter.ToUInt16(data, 14);
            int bits = data[16];
            int colorMap = data[1] == 1 ? BitConverter.ToUInt16(data, 5) * ((data[7] + 7) / 8) : 0;
            if (data[2] == 1 && bits == 8)
            {
                info.Format = Format.P8;
            }
            else if (data[2] == 3 && bits == 8)
            {
                info.Format = Format.L8;
            }
            else if (data[2] == 2 && bits == 16)
            {
                info.Format = Format.A1R5G5B5;
            }
            else if (data[2] == 2 && bits == 24)
            {
                info.Format = Format.R8G8B8;
            }
            else if (data[2] == 2 && bits == 32)
            {
                info.Format = Format.A8R8G8B8;
            }
            else
            {
                return false;
            }
            return info.Width > 0 && info.Height > 0
                && data.Length >= 18 + data[0] + colorMap + info.Width * info.Height * bits / 8;
        }

        private static Format ToFormat(PixelFormat pixelFormat)
        {
            switch (pixelFormat)
            {
                case PixelFormat.Format24bppRgb: return Format.R8G8B8;
                case PixelFormat.Format32bppArgb: return Format.A8R8G8B8;
                case PixelFormat.Format32bppRgb: return Format.X8R8G8B8;
                case PixelFormat.Format16bppRgb565: return Format.R5G6B5;
                case PixelFormat.Format16bppRgb555: return Format.X1R5G5B5;
                case PixelFormat.Format16bppArgb1555: return Format.A1R5G5B5;
                case PixelFormat.Format16bppGrayScale: return Format.L16;
                case PixelFormat.Format64bppArgb: return Format.A16B16G16R16;
                case PixelFormat.Format1bppIndexed:
                case PixelFormat.Format4bppIndexed:
                case PixelFormat.Format8bppIndexed: return Format.P8;
                default: return Format.Unknown;
            }
        }
    }

    public static class Geometry
    {
        public static float DegreeToRadian(float degree)
        {
            return degree * (float)Math.PI / 180f;
        }
    }
}
