/*
 * Advertises this machine as a DNS-SD service through the Windows dnsapi registration calls. It
 * publishes a per-id instance name, a host name, a port and five key/value properties. The
 * constructor builds the native instance and pins this object with a GCHandle that serves as the
 * callback context. It also writes one unmanaged request block, which is reused for both
 * registration and deregistration. Dispose and the two completion callbacks coordinate through the
 * gate lock: the registered and disposed flags decide whether deregistration starts at once or
 * when registration completes, and Free releases the native state.
 */
using System;
using System.Runtime.InteropServices;
using Kept.Core;

namespace Kept.Windows.Devices;

// Registration itself is asynchronous: DnsServiceRegister returns Pending
// and the mDNS announcement follows later, so a synchronous P/Invoke return
// cannot represent the service becoming live.
internal sealed class DeviceAdvert : IDisposable
{
    /// <summary>
    /// The keys and values arrays are paired by index, and the properties argument gives how many
    /// pairs they hold.
    /// </summary>
    [DllImport("dnsapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr DnsServiceConstructInstance(
        string service,
        string host,
        IntPtr ipv4,
        IntPtr ipv6,
        ushort port,
        ushort priority,
        ushort weight,
        uint properties,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] keys,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] values);

    [DllImport("dnsapi.dll")] private static extern uint DnsServiceRegister(IntPtr request, IntPtr cancel);
    [DllImport("dnsapi.dll")] private static extern uint DnsServiceDeRegister(IntPtr request, IntPtr cancel);
    [DllImport("dnsapi.dll")] private static extern void DnsServiceFreeInstance(IntPtr instance);

    /// <summary>
    /// The static readonly fields below keep these delegates reachable, so the function pointers
    /// handed to dnsapi stay valid for the life of the process.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void Completion(uint status, IntPtr context, IntPtr instance);

    private const uint RequestPending = 9506;

    private struct Request
    {
        internal uint Version;
        internal uint InterfaceIndex;
        internal IntPtr Instance;
        internal IntPtr Callback;
        internal IntPtr Context;
        internal IntPtr Credentials;
        internal int Unicast;
    }

    private static readonly Completion OnRegister = CompleteRegistration;
    private static readonly Completion OnRemove = CompleteRemoval;
    /// <summary>
    /// Serializes Dispose against the completion callbacks, since all of them read and change
    /// registered, disposed and the native pointers.
    /// </summary>
    private readonly object gate = new();
    private IntPtr request;
    private IntPtr instance;
    private IntPtr context;
    private bool registered;
    private bool disposed;

    internal DeviceAdvert(Guid id, string name, int port)
    {
        // The N format gives the id as 32 hex digits without hyphens, so the name looks like
        // Kept-<32 hex digits>._kept._tcp.local.
        var service = $"Kept-{id:N}.{DeviceDiscovery.Service}";
        var host = $"{Environment.MachineName}.local";
        instance = DnsServiceConstructInstance(
            service,
            host,
            IntPtr.Zero,
            IntPtr.Zero,
            (ushort)port,
            0,
            0,
            5,
            ["id", "v", "max", "role", "name"],
            [LinkSession.Id(id), "2", "5", "mac", name]);
        // When construction fails nothing else is allocated; registered stays false, so Dispose
        // only sets disposed.
        if (instance == IntPtr.Zero) return;

        // The handle keeps this object reachable while native code holds the context and lets the
        // static callbacks find it again; Free releases it.
        context = GCHandle.ToIntPtr(GCHandle.Alloc(this));
        request = Marshal.AllocHGlobal(Marshal.SizeOf<Request>());
        WriteRequest(OnRegister);
        // Any status other than pending is treated as no registration in flight, so all native
        // state is released at once and the advert stays inert.
        if (DnsServiceRegister(request, IntPtr.Zero) != RequestPending)
        {
            Free();
        }
    }

    /// <summary>
    /// Overwrites the same unmanaged block in place; the register and deregister requests differ
    /// only in their callback, and all unset fields are zero.
    /// </summary>
    private void WriteRequest(Completion callback) =>
        Marshal.StructureToPtr(new Request
        {
            Version = 1,
            Instance = instance,
            Callback = Marshal.GetFunctionPointerForDelegate(callback),
            Context = context
        }, request, false);

    /// <summary>
    /// The copy passed in is separate from the object's own instance, so it is freed here while the
    /// instance lives until Free. On success, a Dispose that ran while registration was pending
    /// skipped Remove because registered was false, so deregistration starts here instead.
    /// </summary>
    private static void CompleteRegistration(uint status, IntPtr context, IntPtr copy)
    {
        var advert = (DeviceAdvert)GCHandle.FromIntPtr(context).Target!;
        if (copy != 0) DnsServiceFreeInstance(copy);
        lock (advert.gate)
        {
            if (status != 0)
            {
                advert.Free();
            }
            else
            {
                advert.registered = true;
                if (advert.disposed) advert.Remove();
            }
        }
    }

    /// <summary>
    /// Runs when deregistration finishes and releases every native allocation under the lock.
    /// </summary>
    private static void CompleteRemoval(uint status, IntPtr context, IntPtr copy)
    {
        var advert = (DeviceAdvert)GCHandle.FromIntPtr(context).Target!;
        if (copy != 0) DnsServiceFreeInstance(copy);
        lock (advert.gate) advert.Free();
    }

    /// <summary>
    /// Both callers hold gate; if deregistration does not report pending, the native state is freed
    /// immediately.
    /// </summary>
    private void Remove()
    {
        WriteRequest(OnRemove);
        if (DnsServiceDeRegister(request, 0) != RequestPending) Free();
    }

    /// <summary>
    /// Zeroing the pointers makes a later call skip them, and clearing registered stops Dispose
    /// from deregistering twice.
    /// </summary>
    private void Free()
    {
        if (instance != 0) DnsServiceFreeInstance(instance);
        if (request != 0) Marshal.FreeHGlobal(request);
        if (context != 0) GCHandle.FromIntPtr(context).Free();
        request = instance = context = 0;
        registered = false;
    }

    /// <summary>
    /// A second call returns early. If registration is still pending, this only marks disposed and
    /// CompleteRegistration finishes the work.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            if (registered) Remove();
        }
    }
}

/// <summary>
/// Host holds either an address in text form or the advertised host name.
/// </summary>
internal sealed record NearbyComputer(Guid Id, string Name, string Host, int Port);
