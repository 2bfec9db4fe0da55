/*
 * Wraps the Windows Filtering Platform user-mode API so that callers can add and remove permit and
 * block filters in a private sublayer, keyed by stable GUIDs. Engine opens a session and can group
 * changes in a transaction that Dispose aborts unless it was committed. Filter conditions point
 * into unmanaged memory owned by Arena, which holds byte buffers and WFP-allocated app ids and
 * must stay alive until every Add that uses its conditions has returned. Struct layouts are
 * checked against fixed 64-bit sizes before any engine opens.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Dalveto.Desktop.Core;

namespace Dalveto.TunnelHost;

internal static class WfpNative
{
    internal const uint NotFound = 0x80320003;
    internal const uint AlreadyExists = 0x80320009;

    [DllImport("fwpuclnt.dll", ExactSpelling = true, CharSet = CharSet.Unicode)] private static extern uint FwpmEngineOpen0(string? server, uint authentication, nint identity, nint session, out nint handle);
    [DllImport("fwpuclnt.dll", ExactSpelling = true)] private static extern uint FwpmEngineClose0(nint handle);
    [DllImport("fwpuclnt.dll", ExactSpelling = true)] private static extern uint FwpmTransactionBegin0(nint handle, uint flags);
    [DllImport("fwpuclnt.dll", ExactSpelling = true)] private static extern uint FwpmTransactionCommit0(nint handle);
    [DllImport("fwpuclnt.dll", ExactSpelling = true)] private static extern uint FwpmTransactionAbort0(nint handle);
    [DllImport("fwpuclnt.dll", ExactSpelling = true, CharSet = CharSet.Unicode)] private static extern uint FwpmSubLayerAdd0(nint handle, ref SubLayer layer, nint security);
    [DllImport("fwpuclnt.dll", ExactSpelling = true)] private static extern uint FwpmSubLayerDeleteByKey0(nint handle, ref Guid key);
    [DllImport("fwpuclnt.dll", ExactSpelling = true, CharSet = CharSet.Unicode)] private static extern uint FwpmFilterAdd0(nint handle, ref Filter filter, nint security, out ulong id);
    [DllImport("fwpuclnt.dll", ExactSpelling = true)] private static extern uint FwpmFilterDeleteByKey0(nint handle, ref Guid key);
    [DllImport("fwpuclnt.dll", ExactSpelling = true)] private static extern uint FwpmFilterGetByKey0(nint handle, ref Guid key, out nint filter);
    [DllImport("fwpuclnt.dll", ExactSpelling = true, CharSet = CharSet.Unicode)] private static extern uint FwpmGetAppIdFromFileName0(string file, out nint blob);
    [DllImport("fwpuclnt.dll", ExactSpelling = true)] private static extern void FwpmFreeMemory0(ref nint memory);

    internal static void Check(uint result)
    {
        // Any nonzero result becomes an ApiException that shows the code as eight hex digits.
        if (result != 0) throw new ApiException($"Windows не применила защиту сети (WFP 0x{result:X8})");
    }

    /// <summary>
    /// Builds a deterministic GUID from the first 16 bytes of a SHA-256 over a fixed prefix plus
    /// the label. The same label gives the same filter key in every process, so a later run can
    /// find and delete what an earlier run added.
    /// </summary>
    internal static Guid Key(string label) => new(SHA256.HashData(Encoding.UTF8.GetBytes("MivaVan.DALVETO.Guard.v1:" + label))[..16]);

    internal static void VerifyLayout()
    {
        // Guards the hand-written layouts. On 64-bit, Condition is 16 (Guid) + 4 (Match) + 4
        // padding + 16 (Value) = 40. Filter reaches Conditions at 120, and the explicit Padding
        // after the 20-byte Action puts Context at 152, for 200 in total. SubLayer's ushort Weight
        // ends at 66 and pads to 72.
        if (IntPtr.Size != 8 || Marshal.SizeOf<Filter>() != 200 || Marshal.SizeOf<Condition>() != 40 || Marshal.SizeOf<SubLayer>() != 72 ||
            Marshal.OffsetOf<Filter>("Conditions").ToInt32() != 120 || Marshal.OffsetOf<Filter>("Context").ToInt32() != 152)
            throw new ApiException("Несовместимая структура WFP Windows");
    }

    /// <summary>
    /// Scalar stores the number directly in the 8-byte data slot, with a match type of 0 by
    /// default. Pointer stores the address bits there instead, so the memory it points to must
    /// outlive the filter add.
    /// </summary>
    internal static Condition Scalar(Guid key, uint type, ulong value, uint match = 0) => new() { Key = key, Match = match, Value = new() { Type = type, Data = value } };
    internal static Condition Pointer(Guid key, uint type, nint value) => Scalar(key, type, unchecked((ulong)value.ToInt64()), 0);

    internal static readonly Guid Sublayer = new("ea147a4d-f881-4944-9d67-44f8e38dc514");
    internal static readonly Guid[] Layers =
    [
        new("c38d57d1-05a7-4c33-904f-7fbceee60e82"), // IPv4 connect
        new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4"), // IPv6 connect
        new("e1cd9fe7-f4b5-4273-96c0-592e487b8650"), // IPv4 accept
        new("a3b42c97-9f04-4672-b87e-cee9c483257f")  // IPv6 accept
    ];
    internal static readonly Guid AppId = new("d78e1e87-8644-4ea5-9437-d809ecefc971");
    internal static readonly Guid Flags = new("632ce23b-5167-435c-86d7-e903684aa80c");
    internal static readonly Guid LocalInterface = new("4cd62a49-59c3-4969-b7f3-bda5d32890a4");
    internal static readonly Guid RemoteAddress = new("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
    internal static readonly Guid LocalPort = new("0c1ba1af-5765-453f-af22-a8f791ac775b");
    internal static readonly Guid RemotePort = new("c35a604d-d22b-4e1a-91b4-68f674ee674b");
    internal static readonly Guid Protocol = new("3971ef2b-623e-4f9a-8cb1-6e79b806b9a7");

    [StructLayout(LayoutKind.Explicit, Size = 16)]
    internal struct Value { [FieldOffset(0)] public uint Type; [FieldOffset(8)] public ulong Data; }
    internal struct Blob { public uint Size; public nint Data; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct Display { [MarshalAs(UnmanagedType.LPWStr)] public string Name; [MarshalAs(UnmanagedType.LPWStr)] public string? Description; }
    internal struct Condition { public Guid Key; public uint Match; public Value Value; }
    internal struct Action { public uint Type; public Guid Context; }
    /// <summary>
    /// VerifyLayout checks this field order and the Padding member, so adding or reordering fields
    /// shifts offsets it rejects.
    /// </summary>
    internal struct Filter { public Guid Key; public Display Display; public uint Flags; public nint Provider; public Blob ProviderData; public Guid Layer; public Guid Sublayer; public Value Weight; public uint Count; public nint Conditions; public Action Action; public uint Padding; public Guid Context; public nint Reserved; public ulong Id; public Value EffectiveWeight; }
    internal struct SubLayer { public Guid Key; public Display Display; public uint Flags; public nint Provider; public Blob ProviderData; public ushort Weight; }

    internal sealed class Engine : IDisposable
    {
        /// <summary>
        /// Stays true between Begin and Commit so that Dispose can abort an unfinished transaction
        /// and roll back partial filter changes.
        /// </summary>
        private bool transaction;
        public nint Handle { get; }
        public Engine()
        {
            VerifyLayout();
            // Opens a local session (null server) with authentication service 10; the handle stays
            // open until Dispose closes it.
            Check(FwpmEngineOpen0(null, 10, 0, 0, out var handle));
            Handle = handle;
        }
        public void Begin() { Check(FwpmTransactionBegin0(Handle, 0)); transaction = true; }
        public void Commit() { Check(FwpmTransactionCommit0(Handle)); transaction = false; }
        public void Dispose() { if (transaction) FwpmTransactionAbort0(Handle); FwpmEngineClose0(Handle); }
        public void EnsureLayer(Guid key)
        {
            var layer = new SubLayer { Key = key, Display = new Display { Name = "DALVETO — защита соединения" }, Weight = 60000 };
            // Adding a sublayer that already exists is tolerated, so the call can be repeated.
            var result = FwpmSubLayerAdd0(Handle, ref layer, 0);
            if (result != AlreadyExists) Check(result);
        }
        public bool Exists(Guid key, Guid layer)
        {
            // A filter found under the key counts only if it sits in the expected sublayer, so
            // Delete leaves alone a filter that shares the key but lives elsewhere. The returned
            // copy is WFP memory and is freed after it is read.
            var result = FwpmFilterGetByKey0(Handle, ref key, out var pointer);
            if (result == NotFound) return false;
            Check(result);
            try { return Marshal.PtrToStructure<Filter>(pointer).Sublayer == layer; }
            finally { FwpmFreeMemory0(ref pointer); }
        }
        public void Delete(Guid key, Guid layer) { if (Exists(key, layer)) Check(FwpmFilterDeleteByKey0(Handle, ref key)); }
        /// <summary>
        /// Both success and the 0x80320007 result are accepted; any other code throws.
        /// </summary>
        public void DeleteLayer(Guid key) { var result = FwpmSubLayerDeleteByKey0(Handle, ref key); if (result != 0 && result != 0x80320007) Check(result); }
        public void Add(Guid key, Guid layer, Guid sublayer, bool permit, byte priority, params Condition[] conditions)
        {
            var arena = nint.Zero;
            try
            {
                if (conditions.Length > 0)
                {
                    // Conditions are copied into one unmanaged block at 40 bytes each; for
                    // example, three conditions take 120 bytes at offsets 0, 40 and 80. The block
                    // is freed once FwpmFilterAdd0 returns.
                    arena = Marshal.AllocHGlobal(conditions.Length * 40);
                    for (var i = 0; i < conditions.Length; i++) Marshal.StructureToPtr(conditions[i], arena + i * 40, false);
                }
                // Weight is a type-1 (UINT8) value that carries priority, which orders filters
                // within the sublayer. Action 0x1002 permits and 0x1001 blocks, matching the
                // display name.
                var filter = new Filter { Key = key, Display = new Display { Name = "DALVETO — " + (permit ? "разрешённый маршрут" : "блокировка вне туннеля") }, Layer = layer, Sublayer = sublayer, Weight = new Value { Type = 1, Data = priority }, Count = (uint)conditions.Length, Conditions = arena, Action = new Action { Type = permit ? 0x1002u : 0x1001u } };
                Check(FwpmFilterAdd0(Handle, ref filter, 0, out _));
            }
            finally { if (arena != 0) Marshal.FreeHGlobal(arena); }
        }
    }

    internal sealed class Arena : IDisposable
    {
        /// <summary>
        /// memory holds AllocHGlobal buffers and wfp holds blobs returned by WFP; Dispose releases
        /// each list with its own free function.
        /// </summary>
        private readonly List<nint> memory = [], wfp = [];
        public nint Allocate(byte[] bytes) { var p = Marshal.AllocHGlobal(bytes.Length); Marshal.Copy(bytes, 0, p, bytes.Length); memory.Add(p); return p; }
        /// <summary>
        /// The app id blob is allocated by WFP and referenced by pointer with data type 12.
        /// </summary>
        public Condition App(string path) { Check(FwpmGetAppIdFromFileName0(path, out var p)); wfp.Add(p); return Pointer(AppId, 12, p); }
        /// <summary>
        /// The 8-byte LUID is copied in host byte order and passed by pointer with data type 4.
        /// </summary>
        public Condition Luid(ulong luid) => Pointer(LocalInterface, 4, Allocate(BitConverter.GetBytes(luid)));
        public Condition Address(IPAddress ip) => ip.AddressFamily != AddressFamily.InterNetwork ? Pointer(RemoteAddress, 11, Allocate(ip.GetAddressBytes())) : Scalar(RemoteAddress, 3, BinaryPrimitives.ReadUInt32BigEndian(ip.GetAddressBytes()));
        /// <summary>
        /// Each WFP pointer is copied to a local because FwpmFreeMemory0 takes it by ref.
        /// </summary>
        public void Dispose() { foreach (var p in memory) Marshal.FreeHGlobal(p); foreach (var p in wfp) { var copy = p; FwpmFreeMemory0(ref copy); } }
    }
}
