/*
 * Scales one NDI video frame to a fixed output size on a Direct3D 11 device and leaves the result
 * in Current, a BGRX buffer that the sender reads. The constructor creates the device, the output
 * and staging textures, the constant buffer, the compiled compute shader and the black output
 * buffer. Render either copies a same-size frame directly, or uploads it, runs the shader, copies
 * the result to the staging texture and maps that texture to copy its rows into Current. The input
 * texture is kept between frames and recreated only when the input size changes, and Dispose can
 * release a partly created instance.
 */
using System;
using System.Runtime.InteropServices;

// Direct3D 11 compute-shader scaler, one device per instance. COM methods are called
// through their vtable slots; the result is read back into a BGRX buffer of our own.
sealed class GpuScaler : IFrameScaler
{
    [StructLayout(LayoutKind.Sequential)]
    struct TextureDesc { public int Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality, Usage, BindFlags, CpuAccess, MiscFlags; }
    [StructLayout(LayoutKind.Sequential)]
    struct BufferDesc { public int ByteWidth, Usage, BindFlags, CpuAccess, MiscFlags, StructureStride; }
    [StructLayout(LayoutKind.Sequential)]
    struct Mapped { public IntPtr Data; public int RowPitch, DepthPitch; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct AdapterDesc
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
        public int VendorId, DeviceId, SubSysId, Revision;
        public IntPtr DedicatedVideo, DedicatedSystem, SharedSystem;
        public long Luid;
    }

    /// <summary>
    /// Each delegate type matches one COM method signature. Slot fetches the method's function
    /// pointer from an object's vtable, and the object itself is passed as the first argument.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr BlobFn(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int BufferFn(IntPtr self, ref BufferDesc desc, IntPtr initial, out IntPtr buffer);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int TextureFn(IntPtr self, ref TextureDesc desc, IntPtr initial, out IntPtr texture);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int ViewFn(IntPtr self, IntPtr resource, IntPtr desc, out IntPtr view);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int ShaderFn(IntPtr self, IntPtr code, IntPtr length, IntPtr linkage, out IntPtr shader);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int MapFn(IntPtr self, IntPtr resource, int subresource, int type, int flags, out Mapped mapped);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void UnmapFn(IntPtr self, IntPtr resource, int subresource);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void DispatchFn(IntPtr self, int x, int y, int z);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void CopyFn(IntPtr self, IntPtr target, IntPtr source);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void UpdateFn(IntPtr self, IntPtr resource, int subresource, IntPtr box, IntPtr data, int rowPitch, int depthPitch);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void UpdateArrayFn(IntPtr self, IntPtr resource, int subresource, IntPtr box, int[] data, int rowPitch, int depthPitch);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void SetFn(IntPtr self, int start, int count, ref IntPtr items);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void SetUavFn(IntPtr self, int start, int count, ref IntPtr views, IntPtr initialCounts);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void SetShaderFn(IntPtr self, IntPtr shader, IntPtr instances, int count);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int AdapterFn(IntPtr self, out IntPtr adapter);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int DescFn(IntPtr self, out AdapterDesc desc);

    [DllImport("d3d11.dll", ExactSpelling = true)]
    static extern int D3D11CreateDevice(IntPtr adapter, int driverType, IntPtr software, int flags, int[] levels, int count, int sdkVersion, out IntPtr device, out int level, out IntPtr context);
    [DllImport("d3dcompiler_47.dll", ExactSpelling = true, CharSet = CharSet.Ansi)]
    static extern int D3DCompile(string source, IntPtr size, string name, IntPtr defines, IntPtr include, string entry, string target, int flags1, int flags2, out IntPtr code, out IntPtr errors);

    const int Level11 = 0xb000, Unsupported = unchecked((int)0x887A0004);
    const int Bgra8 = 87, Rgba8 = 28, Staging = 3, ConstantBind = 4, ShaderBind = 8, UavBind = 0x80, CpuRead = 0x20000, MapRead = 1;

    // Bilinear from the 4 neighbours (pixel centres as GDI+ HighQuality), clamped at the edges;
    // BGRA premultiplied over black. Written as (b, g, r, 1) so the R8G8B8A8 bytes are B, G, R, 255.
    const string Source = @"
Texture2D<float4> Input : register(t0);
RWTexture2D<float4> Output : register(u0);
cbuffer Parameters : register(b0) { int4 Target; int2 Size; int Alpha; };
float3 Pixel(int2 p) { float4 c = Input.Load(int3(clamp(p, 0, Size - 1), 0)); return Alpha ? c.rgb * c.a : c.rgb; }
[numthreads(8, 8, 1)]
void main(uint3 id : SV_DispatchThreadID)
{
    float3 c = 0;
    int2 q = int2(id.xy) - Target.xy;
    if (all(q >= 0) && all(q < Target.zw))
    {
        float2 u = (q + 0.5) * Size / (float2)Target.zw - 0.5, f = frac(u);
        int2 b = (int2)floor(u);
        c = lerp(lerp(Pixel(b), Pixel(b + int2(1, 0)), f.x), lerp(Pixel(b + int2(0, 1)), Pixel(b + 1), f.x), f.y);
    }
    Output[id.xy] = float4(c.b, c.g, c.r, 1);
}";

    private readonly int width, height;
    /// <summary>
    /// These COM pointers are owned by this instance. Release zeroes each one, so a zero value
    /// means the object was never created or is already released.
    /// </summary>
    private IntPtr device, context, output, outputView, staging, parameters, shader, input, inputView, buffer;
    /// <summary>
    /// The size of the current input texture, compared with each frame to decide whether the
    /// texture must be recreated.
    /// </summary>
    private int inputWidth, inputHeight;
    public FrameBuffer Current { get; private set; }
    public string Description { get; private set; }

    internal GpuScaler(int width, int height)
    {
        // Runs before any native call, so a wrong process bitness or struct layout fails early
        // with its own message.
        CheckLayout();
        this.width = width; this.height = height;
        try { Create(); }
        catch (Exception ex)
        {
            // Releases whatever Create had made before the failure. Missing Direct3D or compiler
            // DLLs are reported with the same message as missing compatible hardware.
            Dispose();
            if (ex is DllNotFoundException || ex is EntryPointNotFoundException) throw new Exception(L.T("Keine kompatible Direct3D-11-Hardware gefunden."), ex);
            throw;
        }
    }

    internal static void CheckLayout()
    {
        if (IntPtr.Size != 8 || Marshal.SizeOf(typeof(TextureDesc)) != 44 || Marshal.SizeOf(typeof(BufferDesc)) != 24 ||
            Marshal.SizeOf(typeof(Mapped)) != 16 || Marshal.SizeOf(typeof(AdapterDesc)) != 304)
            throw new Exception(L.T("Unerwartetes Direct3D-x64-Strukturlayout."));
    }

    /// <summary>
    /// Reads the vtable pointer at the start of the COM object, then the function pointer at the
    /// given slot index in that table.
    /// </summary>
    static T Slot<T>(IntPtr com, int index) { return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(com), index * IntPtr.Size)); }
    static void Check(int hr, string what) { if (hr < 0) throw new Exception(what + " (0x" + hr.ToString("X8") + ")"); }
    /// <summary>
    /// Because zero handles are skipped and each handle is zeroed after release, Dispose can run on
    /// any mix of created and missing objects.
    /// </summary>
    static void Release(ref IntPtr com) { if (com != IntPtr.Zero) Marshal.Release(com); com = IntPtr.Zero; }
    static TextureDesc Texture(int width, int height, int format, int usage, int bind, int cpu)
    {
        return new TextureDesc { Width = width, Height = height, MipLevels = 1, ArraySize = 1, Format = format, SampleCount = 1, Usage = usage, BindFlags = bind, CpuAccess = cpu };
    }

    private void Create()
    {
        // Only feature level 11 is requested, on the default adapter.
        int level, hr = D3D11CreateDevice(IntPtr.Zero, 1, IntPtr.Zero, 0, new[] { Level11 }, 1, 7, out device, out level, out context);
        // Both an Unsupported result and a device below level 11 give the hardware message before
        // the generic HRESULT check runs.
        if (hr == Unsupported || hr >= 0 && level < Level11) throw new Exception(L.T("Keine kompatible Direct3D-11-Hardware gefunden."));
        Check(hr, L.T("D3D11 Hardware-Geraet"));
        Description = "GPU (" + AdapterName() + ")";

        // The shader writes the output texture through an unordered-access view. A second texture
        // of the same format, with staging usage and CPU read access, is the one the CPU can map
        // afterwards.
        var desc = Texture(width, height, Rgba8, 0, UavBind, 0);
        Check(Slot<TextureFn>(device, 5)(device, ref desc, IntPtr.Zero, out output), L.T("GPU-Ausgabetextur"));
        Check(Slot<ViewFn>(device, 8)(device, output, IntPtr.Zero, out outputView), L.T("GPU-Ausgangsansicht"));
        desc = Texture(width, height, Rgba8, Staging, 0, CpuRead);
        Check(Slot<TextureFn>(device, 5)(device, ref desc, IntPtr.Zero, out staging), L.T("GPU-Lesepuffer"));
        // The 32 bytes hold the eight ints of Render's values array: Target, Size, Alpha and one
        // padding int.
        var constants = new BufferDesc { ByteWidth = 32, BindFlags = ConstantBind };
        Check(Slot<BufferFn>(device, 3)(device, ref constants, IntPtr.Zero, out parameters), L.T("GPU-Parameterpuffer"));

        IntPtr code = IntPtr.Zero, errors = IntPtr.Zero;
        try
        {
            hr = D3DCompile(Source, (IntPtr)Source.Length, "GpuScaler", IntPtr.Zero, IntPtr.Zero, "main", "cs_5_0", 1 << 15 /* optimisation level 3 */, 0, out code, out errors);
            // On a compile failure, the error blob's text, read through its pointer and size
            // methods, becomes part of the message. Without a blob, the HRESULT is shown instead.
            if (hr < 0) throw new Exception(L.T("GPU-Shader konnte nicht erstellt werden: ") + (errors == IntPtr.Zero ? "0x" + hr.ToString("X8") :
                Marshal.PtrToStringAnsi(Slot<BlobFn>(errors, 3)(errors), (int)Slot<BlobFn>(errors, 4)(errors)).TrimEnd('\0', '\r', '\n')));
            // The bytecode is passed by the code blob's pointer and size. Both blobs are released
            // in finally whether or not the shader was created.
            hr = Slot<ShaderFn>(device, 18)(device, Slot<BlobFn>(code, 3)(code), Slot<BlobFn>(code, 4)(code), IntPtr.Zero, out shader);
            if (hr < 0) throw new Exception(L.T("GPU-Shader konnte nicht erstellt werden: ") + "0x" + hr.ToString("X8"));
        }
        finally { Release(ref code); Release(ref errors); }

        // checked makes an overflowing width * height * 4 throw instead of allocating a buffer
        // that is too small.
        buffer = Marshal.AllocHGlobal(checked(width * height * 4));
        var black = new byte[width * 4];
        // Current starts out black, so anything sent before the first rendered frame is black.
        for (int row = 0; row < height; row++) Marshal.Copy(black, 0, buffer + row * black.Length, black.Length);
        Current = new FrameBuffer(buffer, width * 4);
    }

    // The adapter's name through IDXGIDevice::GetAdapter and IDXGIAdapter::GetDesc.
    private string AdapterName()
    {
        var id = new Guid("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
        IntPtr dxgi = IntPtr.Zero, adapter = IntPtr.Zero;
        try
        {
            AdapterDesc desc;
            // Each step runs only if the previous one succeeded. Any failure, or an empty
            // description, falls back to the generic name.
            if (Marshal.QueryInterface(device, ref id, out dxgi) >= 0 && Slot<AdapterFn>(dxgi, 7)(dxgi, out adapter) >= 0 &&
                Slot<DescFn>(adapter, 8)(adapter, out desc) >= 0 && !string.IsNullOrWhiteSpace(desc.Description)) return desc.Description.Trim();
        }
        finally { Release(ref adapter); Release(ref dxgi); }
        return "Direct3D 11";
    }

    public void Render(ref Ndi.Video frame)
    {
        // A frame that already matches the output goes straight into Current without using the
        // GPU.
        if (ExactFrameCopy.CanCopy(ref frame, width, height)) { ExactFrameCopy.Copy(ref frame, Current); return; }
        // The input texture is rebuilt only on the first frame or after a size change; switching
        // from 64x36 to 48x36, for example, releases and recreates it.
        if (inputView == IntPtr.Zero || frame.width != inputWidth || frame.height != inputHeight)
        {
            Release(ref inputView); Release(ref input);
            var desc = Texture(frame.width, frame.height, Bgra8, 0, ShaderBind, 0);
            Check(Slot<TextureFn>(device, 5)(device, ref desc, IntPtr.Zero, out input), L.T("GPU-Eingangstextur"));
            Check(Slot<ViewFn>(device, 7)(device, input, IntPtr.Zero, out inputView), L.T("GPU-Eingangsansicht"));
            inputWidth = frame.width; inputHeight = frame.height;
        }
        // Uploads the frame with its own stride as the row pitch, so the padding bytes behind each
        // row are skipped.
        Slot<UpdateFn>(context, 48)(context, input, 0, IntPtr.Zero, frame.data, frame.stride, 0);
        // A frame without a positive aspect is fitted by its pixel ratio. A 64x36 frame gives 16:9
        // and fills 1280x720 completely.
        var fit = Engine.Fit(width, height, frame.aspect > 0 ? frame.aspect : (float)frame.width / frame.height);
        // The order must match the shader's cbuffer: Target x, y, width and height, then Size,
        // then Alpha, then padding. Alpha is 1 only for BGRA, so the fourth byte of a BGRX frame
        // is ignored.
        int[] values = { fit.X, fit.Y, fit.Width, fit.Height, frame.width, frame.height, frame.fourCC == Ndi.FourCCBGRA ? 1 : 0, 0 };
        Slot<UpdateArrayFn>(context, 48)(context, parameters, 0, IntPtr.Zero, values, 0, 0);

        IntPtr none = IntPtr.Zero;
        Slot<SetShaderFn>(context, 69)(context, shader, IntPtr.Zero, 0);
        Slot<SetFn>(context, 67)(context, 0, 1, ref inputView);
        Slot<SetUavFn>(context, 68)(context, 0, 1, ref outputView, IntPtr.Zero);
        Slot<SetFn>(context, 71)(context, 0, 1, ref parameters);
        // Dispatches one 8x8 thread group per tile, rounded up. 1280x720 needs 160 by 90 groups.
        Slot<DispatchFn>(context, 41)(context, (width + 7) / 8, (height + 7) / 8, 1);
        // The input and output views are unbound again after the dispatch, so the compute slots
        // stay empty between frames.
        Slot<SetFn>(context, 67)(context, 0, 1, ref none);
        Slot<SetUavFn>(context, 68)(context, 0, 1, ref none, IntPtr.Zero);
        // Copies the result to the staging texture, the one the CPU may map.
        Slot<CopyFn>(context, 47)(context, staging, output);

        Mapped mapped;
        Check(Slot<MapFn>(context, 14)(context, staging, 0, MapRead, 0, out mapped), L.T("GPU-Bildtransfer"));
        try
        {
            // A null mapping or a row pitch shorter than one output row is refused before any rows
            // are copied.
            if (mapped.Data == IntPtr.Zero || mapped.RowPitch < width * 4) throw new Exception(L.T("Ungueltiger GPU-Bildpuffer."));
            // The mapped texture is wrapped as a video frame, so the same row copy as the direct
            // path handles the driver's row pitch.
            var rows = new Ndi.Video { width = width, height = height, data = mapped.Data, stride = mapped.RowPitch };
            ExactFrameCopy.Copy(ref rows, Current);
        }
        finally { Slot<UnmapFn>(context, 15)(context, staging, 0); }
    }

    public void Dispose()
    {
        Release(ref inputView); Release(ref input); Release(ref shader); Release(ref parameters);
        Release(ref staging); Release(ref outputView); Release(ref output); Release(ref context); Release(ref device);
        // Current is cleared before the buffer it points to is freed. Marshal.FreeHGlobal does
        // nothing with a zero pointer, so a second Dispose frees nothing twice.
        Current = null; Marshal.FreeHGlobal(buffer); buffer = IntPtr.Zero;
    }
}
