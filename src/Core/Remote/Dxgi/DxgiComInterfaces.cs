/*
 * Declares managed views of the Direct3D 11 and DXGI COM interfaces used to duplicate a monitor's
 * image. Control runs down a chain: the factory enumerates adapters, each adapter enumerates
 * outputs, and an output's IDXGIOutput1 view starts duplication against a D3D11 device. Each
 * acquired frame then arrives as a resource that the device context copies or maps. Methods
 * declared as int hand back the raw HRESULT because of PreserveSig, so callers must check codes
 * themselves. The interfaces share no state; they only fix where each native method sits.
 */
using System;
using System.Runtime.InteropServices;

namespace Quarivio.Core.Remote.Dxgi
{
    // COM interfaces declared in vtable order after IUnknown; Slot_ members only
    // reserve their slot so the methods in use land at the right position.

    [ComImport]
    [Guid("db6f6ddb-ac77-4e88-8253-819df9bbf140")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ID3D11Device
    {
        /// <summary>
        /// With InterfaceIsIUnknown the runtime supplies QueryInterface, AddRef and Release as the
        /// first three vtable slots, so this first declared member maps to slot 3 and
        /// CreateTexture2D maps to slot 5.
        /// </summary>
        [PreserveSig] void Slot_CreateBuffer();
        [PreserveSig] void Slot_CreateTexture1D();
        /// <summary>
        /// On success texture holds the new texture described by desc; pInitialData may be
        /// IntPtr.Zero to leave its contents uninitialized.
        /// </summary>
        [PreserveSig] int CreateTexture2D(ref DxgiInterop.D3D11_TEXTURE2D_DESC desc, IntPtr pInitialData, out ID3D11Texture2D texture);
        [PreserveSig] void Slot_CreateTexture3D();
        [PreserveSig] void Slot_CreateShaderResourceView();
        [PreserveSig] void Slot_CreateUnorderedAccessView();
        [PreserveSig] void Slot_CreateRenderTargetView();
        [PreserveSig] void Slot_CreateDepthStencilView();
        [PreserveSig] void Slot_CreateInputLayout();
        [PreserveSig] void Slot_CreateVertexShader();
        [PreserveSig] void Slot_CreateGeometryShader();
        [PreserveSig] void Slot_CreateGeometryShaderWithStreamOutput();
        [PreserveSig] void Slot_CreatePixelShader();
        [PreserveSig] void Slot_CreateHullShader();
        [PreserveSig] void Slot_CreateDomainShader();
        [PreserveSig] void Slot_CreateComputeShader();
        [PreserveSig] void Slot_CreateClassLinkage();
        [PreserveSig] void Slot_CreateBlendState();
        [PreserveSig] void Slot_CreateDepthStencilState();
        [PreserveSig] void Slot_CreateRasterizerState();
        [PreserveSig] void Slot_CreateSamplerState();
        [PreserveSig] void Slot_CreateQuery();
        [PreserveSig] void Slot_CreatePredicate();
        [PreserveSig] void Slot_CreateCounter();
        [PreserveSig] void Slot_CreateDeferredContext();
        [PreserveSig] void Slot_OpenSharedResource();
        [PreserveSig] void Slot_CheckFormatSupport();
        [PreserveSig] void Slot_CheckMultisampleQualityLevels();
        [PreserveSig] void Slot_CheckCounterInfo();
        [PreserveSig] void Slot_CheckCounter();
        [PreserveSig] void Slot_CheckFeatureSupport();
        [PreserveSig] void Slot_GetPrivateData();
        [PreserveSig] void Slot_SetPrivateData();
        [PreserveSig] void Slot_SetPrivateDataInterface();
        [PreserveSig] void Slot_GetFeatureLevel();
        [PreserveSig] void Slot_GetCreationFlags();
        /// <summary>
        /// Takes no arguments and returns S_OK while the device is usable, otherwise the HRESULT
        /// explaining its loss, so it can be polled after another call fails.
        /// </summary>
        [PreserveSig] int GetDeviceRemovedReason();
        [PreserveSig] void Slot_GetImmediateContext();
        [PreserveSig] void Slot_SetExceptionMode();
        [PreserveSig] void Slot_GetExceptionMode();
    }

    [ComImport]
    [Guid("c0bfa96c-e089-44fb-8eaf-26f8796190da")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ID3D11DeviceContext
    {
        /// <summary>
        /// The context's slots open with the four device-child methods; Map and Unmap then sit at
        /// the 12th and 13th declared positions, and CopyResource at the 45th.
        /// </summary>
        [PreserveSig] void Slot_GetDevice();
        [PreserveSig] void Slot_GetPrivateData();
        [PreserveSig] void Slot_SetPrivateData();
        [PreserveSig] void Slot_SetPrivateDataInterface();
        [PreserveSig] void Slot_VSSetConstantBuffers();
        [PreserveSig] void Slot_PSSetShaderResources();
        [PreserveSig] void Slot_PSSetShader();
        [PreserveSig] void Slot_PSSetSamplers();
        [PreserveSig] void Slot_VSSetShader();
        [PreserveSig] void Slot_DrawIndexed();
        [PreserveSig] void Slot_Draw();
        /// <summary>
        /// mapType is a D3D11_MAP value; the out struct carries the data pointer and row pitch, and
        /// each successful Map needs an Unmap of the same subresource before the GPU uses the
        /// texture again.
        /// </summary>
        [PreserveSig] int Map(ID3D11Texture2D resource, uint subresource, uint mapType, uint mapFlags, out DxgiInterop.D3D11_MAPPED_SUBRESOURCE mapped);
        /// <summary>
        /// The native method returns nothing, so it is declared void and cannot report failure.
        /// </summary>
        [PreserveSig] void Unmap(ID3D11Texture2D resource, uint subresource);
        [PreserveSig] void Slot_PSSetConstantBuffers();
        [PreserveSig] void Slot_IASetInputLayout();
        [PreserveSig] void Slot_IASetVertexBuffers();
        [PreserveSig] void Slot_IASetIndexBuffer();
        [PreserveSig] void Slot_DrawIndexedInstanced();
        [PreserveSig] void Slot_DrawInstanced();
        [PreserveSig] void Slot_GSSetConstantBuffers();
        [PreserveSig] void Slot_GSSetShader();
        [PreserveSig] void Slot_IASetPrimitiveTopology();
        [PreserveSig] void Slot_VSSetShaderResources();
        [PreserveSig] void Slot_VSSetSamplers();
        [PreserveSig] void Slot_Begin();
        [PreserveSig] void Slot_End();
        [PreserveSig] void Slot_GetData();
        [PreserveSig] void Slot_SetPredication();
        [PreserveSig] void Slot_GSSetShaderResources();
        [PreserveSig] void Slot_GSSetSamplers();
        [PreserveSig] void Slot_OMSetRenderTargets();
        [PreserveSig] void Slot_OMSetRenderTargetsAndUnorderedAccessViews();
        [PreserveSig] void Slot_OMSetBlendState();
        [PreserveSig] void Slot_OMSetDepthStencilState();
        [PreserveSig] void Slot_SOSetTargets();
        [PreserveSig] void Slot_DrawAuto();
        [PreserveSig] void Slot_DrawIndexedInstancedIndirect();
        [PreserveSig] void Slot_DrawInstancedIndirect();
        [PreserveSig] void Slot_Dispatch();
        [PreserveSig] void Slot_DispatchIndirect();
        [PreserveSig] void Slot_RSSetState();
        [PreserveSig] void Slot_RSSetViewports();
        [PreserveSig] void Slot_RSSetScissorRects();
        [PreserveSig] void Slot_CopySubresourceRegion();
        /// <summary>
        /// Source and destination must match in size and format; no slots follow because only
        /// positions up to the last used method must be reserved.
        /// </summary>
        [PreserveSig] void CopyResource(ID3D11Texture2D dst, ID3D11Texture2D src);
    }

    [ComImport]
    [Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ID3D11Texture2D
    {
        /// <summary>
        /// Declares nothing callable and serves as a typed handle for CreateTexture2D, Map, Unmap
        /// and CopyResource; casting another COM object to it performs a QueryInterface for this
        /// GUID.
        /// </summary>
        [PreserveSig] void Slot_GetDevice();
        [PreserveSig] void Slot_GetPrivateData();
        [PreserveSig] void Slot_SetPrivateData();
        [PreserveSig] void Slot_SetPrivateDataInterface();
        [PreserveSig] void Slot_GetType();
        [PreserveSig] void Slot_SetEvictionPriority();
        [PreserveSig] void Slot_GetEvictionPriority();
        [PreserveSig] void Slot_GetDesc();
    }

    [ComImport]
    [Guid("2411e7e1-12ac-4ccf-bd14-9798e8534dc0")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDXGIAdapter
    {
        /// <summary>
        /// Every DXGI object starts with these four IDXGIObject slots, which is why each DXGI
        /// interface here repeats them before its own methods.
        /// </summary>
        [PreserveSig] void Slot_SetPrivateData();
        [PreserveSig] void Slot_SetPrivateDataInterface();
        [PreserveSig] void Slot_GetPrivateData();
        [PreserveSig] void Slot_GetParent();
        /// <summary>
        /// Returns DXGI_ERROR_NOT_FOUND once index passes the last output, so callers count up from
        /// 0 until the result stops being 0.
        /// </summary>
        [PreserveSig] int EnumOutputs(uint index, out IDXGIOutput output);
        [PreserveSig] void Slot_GetDesc();
        [PreserveSig] void Slot_CheckInterfaceSupport();
    }

    [ComImport]
    [Guid("770aae78-f26f-4dba-a829-253c83d1b387")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDXGIFactory1
    {
        /// <summary>
        /// Only the base factory's EnumAdapters is callable; EnumAdapters1 stays a reserved slot
        /// even though the GUID requests IDXGIFactory1.
        /// </summary>
        [PreserveSig] void Slot_SetPrivateData();
        [PreserveSig] void Slot_SetPrivateDataInterface();
        [PreserveSig] void Slot_GetPrivateData();
        [PreserveSig] void Slot_GetParent();
        /// <summary>
        /// Enumerates in the same way as EnumOutputs, with index rising from 0 until a non-zero
        /// HRESULT ends the list.
        /// </summary>
        [PreserveSig] int EnumAdapters(uint index, out IDXGIAdapter adapter);
        [PreserveSig] void Slot_MakeWindowAssociation();
        [PreserveSig] void Slot_GetWindowAssociation();
        [PreserveSig] void Slot_CreateSwapChain();
        [PreserveSig] void Slot_CreateSoftwareAdapter();
        [PreserveSig] void Slot_EnumAdapters1();
        [PreserveSig] void Slot_IsCurrent();
    }

    [ComImport]
    [Guid("ae02eedb-c735-4690-8d52-5a8dc20213aa")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDXGIOutput
    {
        [PreserveSig] void Slot_SetPrivateData();
        [PreserveSig] void Slot_SetPrivateDataInterface();
        [PreserveSig] void Slot_GetPrivateData();
        [PreserveSig] void Slot_GetParent();
        /// <summary>
        /// Sits at the fifth declared slot, right after the object slots, and fills the description
        /// through the out parameter.
        /// </summary>
        [PreserveSig] int GetDesc(out DxgiInterop.DXGI_OUTPUT_DESC desc);
        [PreserveSig] void Slot_GetDisplayModeList();
        [PreserveSig] void Slot_FindClosestMatchingMode();
        [PreserveSig] void Slot_WaitForVBlank();
        [PreserveSig] void Slot_TakeOwnership();
        [PreserveSig] void Slot_ReleaseOwnership();
        [PreserveSig] void Slot_GetGammaControlCapabilities();
        [PreserveSig] void Slot_SetGammaControl();
        [PreserveSig] void Slot_GetGammaControl();
        [PreserveSig] void Slot_SetDisplaySurface();
        [PreserveSig] void Slot_GetDisplaySurfaceData();
        [PreserveSig] void Slot_GetFrameStatistics();
    }

    [ComImport]
    [Guid("00cddea8-939b-4b83-a340-a685226666cc")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDXGIOutput1
    {
        /// <summary>
        /// A ComImport interface does not inherit its base's vtable entries, so all sixteen
        /// IDXGIOutput slots are repeated here before the IDXGIOutput1 additions.
        /// </summary>
        [PreserveSig] void Slot_SetPrivateData();
        [PreserveSig] void Slot_SetPrivateDataInterface();
        [PreserveSig] void Slot_GetPrivateData();
        [PreserveSig] void Slot_GetParent();
        [PreserveSig] void Slot_GetDesc();
        [PreserveSig] void Slot_GetDisplayModeList();
        [PreserveSig] void Slot_FindClosestMatchingMode();
        [PreserveSig] void Slot_WaitForVBlank();
        [PreserveSig] void Slot_TakeOwnership();
        [PreserveSig] void Slot_ReleaseOwnership();
        [PreserveSig] void Slot_GetGammaControlCapabilities();
        [PreserveSig] void Slot_SetGammaControl();
        [PreserveSig] void Slot_GetGammaControl();
        [PreserveSig] void Slot_SetDisplaySurface();
        [PreserveSig] void Slot_GetDisplaySurfaceData();
        [PreserveSig] void Slot_GetFrameStatistics();
        [PreserveSig] void Slot_GetDisplayModeList1();
        [PreserveSig] void Slot_FindClosestMatchingMode1();
        [PreserveSig] void Slot_GetDisplaySurfaceData1();
        /// <summary>
        /// device is marshaled as a bare IUnknown, so any wrapper for the Direct3D device can be
        /// passed; the duplication returned is bound to that device and this output.
        /// </summary>
        [PreserveSig] int DuplicateOutput([MarshalAs(UnmanagedType.IUnknown)] object device, out IDXGIOutputDuplication duplication);
    }

    [ComImport]
    [Guid("191cfac3-a341-470d-b26e-a864f428319c")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDXGIOutputDuplication
    {
        [PreserveSig] void Slot_SetPrivateData();
        [PreserveSig] void Slot_SetPrivateDataInterface();
        [PreserveSig] void Slot_GetPrivateData();
        [PreserveSig] void Slot_GetParent();
        /// <summary>
        /// The native method returns nothing, so this is void and gives no failure code.
        /// </summary>
        [PreserveSig] void GetDesc(out DxgiInterop.DXGI_OUTDUPL_DESC desc);
        /// <summary>
        /// Waits up to timeoutMs and returns DXGI_ERROR_WAIT_TIMEOUT if no frame arrives. On
        /// success desktopResource is the frame surface as a bare IUnknown, which is cast to
        /// ID3D11Texture2D. ReleaseFrame must be called before the next acquire.
        /// </summary>
        [PreserveSig] int AcquireNextFrame(uint timeoutMs, out DxgiInterop.DXGI_OUTDUPL_FRAME_INFO frameInfo,
            [MarshalAs(UnmanagedType.IUnknown)] out object desktopResource);
        /// <summary>
        /// bufSize counts bytes and pRects is caller-allocated unmanaged memory; a too-small buffer
        /// yields DXGI_ERROR_MORE_DATA with required set to the byte size for a second call.
        /// </summary>
        [PreserveSig] int GetFrameDirtyRects(uint bufSize, IntPtr pRects, out uint required);
        /// <summary>
        /// Follows the same byte-size query and retry pattern as GetFrameDirtyRects.
        /// </summary>
        [PreserveSig] int GetFrameMoveRects(uint bufSize, IntPtr pMoveRects, out uint required);
        /// <summary>
        /// Uses the same pattern for the cursor image: required reports the needed buffer size, and
        /// info gives the shape's type, size, pitch and hot spot.
        /// </summary>
        [PreserveSig] int GetFramePointerShape(uint bufSize, IntPtr pBuffer, out uint required,
            out DxgiInterop.DXGI_OUTDUPL_POINTER_SHAPE_INFO info);
        /// <summary>
        /// Succeeds only when the duplicated image is already in system memory; otherwise the frame
        /// must be copied into a CPU-readable texture and mapped through the device context.
        /// </summary>
        [PreserveSig] int MapDesktopSurface(out DxgiInterop.DXGI_MAPPED_RECT rect);
        [PreserveSig] int UnMapDesktopSurface();
        /// <summary>
        /// Hands the acquired frame back to DXGI, and a mapped surface is unmapped before this
        /// call; holding a frame keeps new ones from being delivered.
        /// </summary>
        [PreserveSig] int ReleaseFrame();
    }
}
