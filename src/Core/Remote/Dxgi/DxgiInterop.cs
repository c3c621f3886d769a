/*
 * Declares the native constants, entry points and structures that desktop-duplication capture code
 * passes to dxgi.dll and d3d11.dll. The HRESULT constants are compared against call results, and
 * the two exported functions create the factory and the device. Each struct mirrors its native
 * layout field for field so that it can be marshalled by value. The POINTER_SHAPE_* values are the
 * type codes that DxgiCursorShapeConverter.Convert dispatches on.
 */
using System;
using System.Runtime.InteropServices;

namespace Quarivio.Core.Remote.Dxgi
{
    /// <summary>
    /// DXGI Desktop Duplication + D3D11 用の薄い P/Invoke 宣言と構造体定義。
    /// </summary>
    internal static class DxgiInterop
    {
        // HRESULT
        public const int S_OK = 0;
        /// <summary>
        /// Failure HRESULTs have the high bit set, so each unsigned hex value is reinterpreted with
        /// an unchecked cast to fit int, the type the imported functions return.
        /// </summary>
        public const int DXGI_ERROR_WAIT_TIMEOUT            = unchecked((int)0x887A0027);
        public const int DXGI_ERROR_ACCESS_LOST             = unchecked((int)0x887A0026);
        public const int DXGI_ERROR_DEVICE_REMOVED          = unchecked((int)0x887A0005);
        public const int DXGI_ERROR_DEVICE_RESET            = unchecked((int)0x887A0007);
        public const int DXGI_ERROR_UNSUPPORTED             = unchecked((int)0x887A0004);
        public const int DXGI_ERROR_NOT_CURRENTLY_AVAILABLE = unchecked((int)0x887A0022);
        public const int DXGI_ERROR_SESSION_DISCONNECTED    = unchecked((int)0x887A0028);
        public const int DXGI_ERROR_NOT_FOUND               = unchecked((int)0x887A0002);
        public const int E_ACCESSDENIED                     = unchecked((int)0x80070005);

        /// <summary>
        /// Passed as the sdkVersion argument of D3D11CreateDevice.
        /// </summary>
        public const uint D3D11_SDK_VERSION = 7;
        /// <summary>
        /// D3D11CreateDevice requires this driver type when an explicit adapter object is passed as
        /// pAdapter.
        /// </summary>
        public const int  D3D_DRIVER_TYPE_UNKNOWN = 0;
        /// <summary>
        /// Together with D3D11_MAP_READ, staging usage plus CPU read access is the D3D11
        /// combination for a texture whose contents the CPU can map and read.
        /// </summary>
        public const uint D3D11_USAGE_STAGING = 3;
        public const uint D3D11_CPU_ACCESS_READ = 0x00020000;
        public const uint D3D11_MAP_READ = 1;
        public const uint DXGI_FORMAT_B8G8R8A8_UNORM = 87;
        /// <summary>
        /// These are compared against the Rotation fields of DXGI_OUTDUPL_DESC and
        /// DXGI_OUTPUT_DESC; IDENTITY means the output image is not rotated.
        /// </summary>
        public const uint DXGI_MODE_ROTATION_UNSPECIFIED = 0;
        public const uint DXGI_MODE_ROTATION_IDENTITY = 1;

        // DXGI_OUTDUPL_POINTER_SHAPE_TYPE
        public const uint POINTER_SHAPE_MONOCHROME  = 1;
        public const uint POINTER_SHAPE_COLOR       = 2;
        public const uint POINTER_SHAPE_MASKED_COLOR= 4;

        // CreateDXGIFactory1(riid, void** out): riid=IID_IDXGIFactory1
        [DllImport("dxgi.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int CreateDXGIFactory1(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object factory);
        /// <summary>
        /// Passed by ref as riid so that CreateDXGIFactory1 returns the factory as that interface;
        /// the out object is a runtime-callable wrapper around the COM pointer.
        /// </summary>
        public static readonly Guid IID_IDXGIFactory1 = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");

        // D3D11CreateDevice(pAdapter, DriverType, Software, Flags, pFeatureLevels, FeatureLevels, SDKVersion, ppDevice, pFeatureLevel, ppDeviceContext)
        [DllImport("d3d11.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int D3D11CreateDevice(
            [MarshalAs(UnmanagedType.IUnknown)] object pAdapter,
            int driverType,
            IntPtr software,
            uint flags,
            IntPtr pFeatureLevels,
            uint featureLevels,
            uint sdkVersion,
            out ID3D11Device device,
            out int featureLevel,
            out ID3D11DeviceContext context);


        // D3D11_MAPPED_SUBRESOURCE
        [StructLayout(LayoutKind.Sequential)]
        public struct D3D11_MAPPED_SUBRESOURCE { public IntPtr pData; public uint RowPitch; public uint DepthPitch; }

        // DXGI_MAPPED_RECT: デスクトップ直接アクセス (システムメモリBGRA8時のみ有効)
        [StructLayout(LayoutKind.Sequential)]
        public struct DXGI_MAPPED_RECT { public int Pitch; public IntPtr pBits; }
        /// <summary>
        /// One entry of the move-rectangle metadata: the desktop region at DestinationRect was
        /// copied from SourcePoint, so it is described by a move rather than by new pixels.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DXGI_OUTDUPL_MOVE_RECT { public POINT SourcePoint; public RECT DestinationRect; }

        // D3D11_TEXTURE2D_DESC
        [StructLayout(LayoutKind.Sequential)]
        public struct D3D11_TEXTURE2D_DESC
        {
            /// <summary>
            /// Field order and widths must match the native struct exactly, because sequential
            /// layout maps fields by position.
            /// </summary>
            public uint Width, Height, MipLevels, ArraySize, Format;
            public DXGI_SAMPLE_DESC SampleDesc;
            public uint Usage, BindFlags, CPUAccessFlags, MiscFlags;
        }

        [StructLayout(LayoutKind.Sequential)] public struct POINT { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)] public struct RECT { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)] public struct DXGI_RATIONAL { public uint Numerator, Denominator; }
        [StructLayout(LayoutKind.Sequential)] public struct DXGI_SAMPLE_DESC { public uint Count, Quality; }
        [StructLayout(LayoutKind.Sequential)] public struct DXGI_MODE_DESC
        {
            public uint Width, Height;
            public DXGI_RATIONAL RefreshRate;
            public uint Format;
            public uint ScanlineOrdering;
            public uint Scaling;
        }
        [StructLayout(LayoutKind.Sequential)] public struct DXGI_OUTDUPL_DESC
        {
            public DXGI_MODE_DESC ModeDesc;
            public uint Rotation;
            /// <summary>
            /// Win32 BOOL fields are declared as 4-byte int rather than bool, and any nonzero value
            /// means true.
            /// </summary>
            public int DesktopImageInSystemMemory;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] public unsafe struct DXGI_OUTPUT_DESC
        {
            /// <summary>
            /// An inline fixed buffer of 32 UTF-16 chars keeps the struct at its native size, which
            /// is why the struct is declared unsafe.
            /// </summary>
            public fixed char DeviceName[32];
            public RECT DesktopCoordinates;
            public int AttachedToDesktop;
            public uint Rotation;
            public IntPtr Monitor;

            public string DeviceNameString
            {
                get
                {
                    // The struct may live in movable memory, so the inline buffer is pinned before
                    // it is scanned through a pointer.
                    fixed (char* p = DeviceName)
                    {
                        // Stops at the first NUL or after all 32 chars, so a name that fills the
                        // buffer without a terminator is read without going past the buffer.
                        int len = 0;
                        while (len < 32 && p[len] != '\0') len++;
                        return new string(p, 0, len);
                    }
                }
            }
        }
        [StructLayout(LayoutKind.Sequential)] public struct DXGI_OUTDUPL_FRAME_INFO
        {
            /// <summary>
            /// Both timestamps are 64-bit LARGE_INTEGER values, hence long.
            /// </summary>
            public long LastPresentTime;
            public long LastMouseUpdateTime;
            public uint AccumulatedFrames;
            public int RectsCoalesced;
            public int ProtectedContentMaskedOut;
            public DXGI_OUTDUPL_POINTER_POSITION PointerPosition;
            public uint TotalMetadataBufferSize;
            /// <summary>
            /// The byte size of the pointer shape buffer that a caller must allocate to fetch the
            /// current shape.
            /// </summary>
            public uint PointerShapeBufferSize;
        }
        /// <summary>
        /// Visible is a Win32 BOOL held as int, like the other flag fields here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] public struct DXGI_OUTDUPL_POINTER_POSITION { public POINT Position; public int Visible; }
        [StructLayout(LayoutKind.Sequential)] public struct DXGI_OUTDUPL_POINTER_SHAPE_INFO
        {
            public uint Type;
            public uint Width;   // ビットマップ幅 (画素)
            public uint Height;  // モノクロ: AND+XOR で実画像の2倍 / カラー: 1倍
            /// <summary>
            /// Bytes per row of the shape buffer; Convert uses it to step between rows, and it may
            /// exceed Width times the bytes per pixel.
            /// </summary>
            public uint Pitch;
            public POINT HotSpot; // クリック位置 (0..Width-1 / 0..Height-1)
        }
    }
}
