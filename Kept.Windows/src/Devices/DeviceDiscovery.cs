/*
 * Browses the local network for the service type that DeviceAdvert publishes, resolves each
 * instance found, and keeps a list of peers whose role property is mac, leaving out this device's
 * own id. Native callbacks never touch the main dictionaries. They only push into two concurrent
 * queues, and Refresh drains those queues on the DispatcherTimer every two seconds and once from
 * the constructor. Each native query is tied to its managed callback through an integer context
 * key in a static dictionary. A per-resolve generation number discards results that no longer
 * belong to the current query for a service.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;
using Kept.Core;

namespace Kept.Windows.Devices;

internal sealed class DeviceDiscovery : IDisposable
{
    /// <summary>
    /// DeviceAdvert appends this suffix to its instance name, which is what the browse filter below
    /// matches against.
    /// </summary>
    internal const string Service = "_kept._tcp.local";

    [DllImport("dnsapi.dll")] private static extern uint DnsServiceBrowse(ref Request request, IntPtr cancellation);
    [DllImport("dnsapi.dll")] private static extern uint DnsServiceBrowseCancel(IntPtr cancellation);
    [DllImport("dnsapi.dll")] private static extern uint DnsServiceResolve(ref Request request, IntPtr cancellation);
    [DllImport("dnsapi.dll")] private static extern uint DnsServiceResolveCancel(IntPtr cancellation);
    [DllImport("dnsapi.dll")] private static extern void DnsServiceFreeInstance(IntPtr instance);
    [DllImport("dnsapi.dll")] private static extern void DnsFree(IntPtr records, int freeType);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void Completion(uint status, IntPtr context, IntPtr result);

    /// <summary>
    /// Removing a query's entry marks it finished or cancelled; a native callback whose context is
    /// missing does nothing.
    /// </summary>
    private static readonly ConcurrentDictionary<IntPtr, Action<uint, IntPtr>> Callbacks = new();
    private static readonly Completion OnBrowse = BrowseCallback;
    private static readonly Completion OnResolve = ResolveCallback;
    /// <summary>
    /// Incremented before use, so context values start at 1 and are never zero.
    /// </summary>
    private static long nextContext;
    private const uint RequestPending = 9506;

    /// <summary>
    /// Mirrors the native record list layout; only Next, Type, Ttl and Target are read.
    /// </summary>
    private struct PointerRecord
    {
        internal IntPtr Next, Name;
        internal ushort Type, Length;
        internal uint Flags, Ttl, Reserved;
        internal IntPtr Target;
    }

    private struct Request
    {
        internal uint Version, InterfaceIndex;
        internal IntPtr Name, Callback, Context;
    }

    private struct ServiceInstance
    {
        internal IntPtr Name, Host, IPv4, IPv6;
        internal ushort Port, Priority, Weight;
        internal uint PropertyCount;
        internal IntPtr Keys, Values;
        internal uint InterfaceIndex;
    }

    /// <summary>
    /// Owns the unmanaged name string and cancellation block for one browse or resolve. Complete
    /// frees them, and Dispose also cancels the native operation when it is still outstanding.
    /// </summary>
    private sealed class Query : IDisposable
    {
        private Query(bool browse) => this.browse = browse;
        private readonly bool browse;
        private readonly IntPtr context = (IntPtr)Interlocked.Increment(ref nextContext);
        internal DateTimeOffset Started { get; } = DateTimeOffset.UtcNow;
        internal long Generation { get; private init; }
        private IntPtr name, cancellation;

        /// <summary>
        /// Returns null when the native call does not report pending; in that case its callback
        /// entry and memory are released at once.
        /// </summary>
        internal static Query? Start(string queryName, bool browse, Action<uint, IntPtr> callback, long generation = 0)
        {
            var query = new Query(browse) { Generation = generation };
            query.name = Marshal.StringToHGlobalUni(queryName);
            query.cancellation = Marshal.AllocHGlobal(IntPtr.Size);
            // The block starts zeroed and the native call fills it with the handle that the cancel
            // functions need.
            Marshal.WriteIntPtr(query.cancellation, 0);
            Callbacks[query.context] = callback;
            var request = new Request
            {
                Version = 1,
                Name = query.name,
                Context = query.context,
                Callback = Marshal.GetFunctionPointerForDelegate(browse ? OnBrowse : OnResolve)
            };
            var status = browse ? DnsServiceBrowse(ref request, query.cancellation) : DnsServiceResolve(ref request, query.cancellation);
            if (status == RequestPending) return query;

            query.Complete();
            return null;
        }

        internal void Complete()
        {
            Callbacks.TryRemove(context, out _);
            Marshal.FreeHGlobal(name);
            Marshal.FreeHGlobal(cancellation);
            name = cancellation = 0;
        }

        /// <summary>
        /// If the callback entry is still present the operation has not completed, so it is
        /// cancelled; otherwise only the memory is freed.
        /// </summary>
        public void Dispose()
        {
            if (cancellation == 0) return;

            if (Callbacks.TryRemove(context, out _))
            {
                if (browse) DnsServiceBrowseCancel(cancellation);
                else DnsServiceResolveCancel(cancellation);
            }
            Complete();
        }
    }

    private readonly Guid ownId;
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// The browse callback fills pointers and resolve callbacks fill resolved; both are drained
    /// only by Refresh.
    /// </summary>
    private readonly ConcurrentQueue<(string Service, uint Ttl)> pointers = [];
    private readonly ConcurrentQueue<(string Service, long Generation, NearbyComputer? Computer)> resolved = [];
    /// <summary>
    /// Both dictionaries are keyed case-insensitively by instance name and are used only from
    /// Refresh and Dispose.
    /// </summary>
    private readonly Dictionary<string, Query> resolving = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (NearbyComputer Computer, DateTimeOffset Until)> computers =
        new(StringComparer.OrdinalIgnoreCase);
    private Query? browse;
    private long generation;
    private bool disposed;
    internal event Action? Changed;

    internal DeviceDiscovery(Guid ownId)
    {
        this.ownId = ownId;
        timer.Tick += (_, _) => Refresh();
        timer.Start();
        Refresh();
    }

    /// <summary>
    /// Several instance names can carry the same id, so DistinctBy keeps the first entry for each
    /// id. The result is a fresh sorted array, which Refresh compares before and after its work.
    /// </summary>
    internal IReadOnlyList<NearbyComputer> Computers =>
        computers.Values
            .Select(entry => entry.Computer)
            .DistinctBy(computer => computer.Id)
            .OrderBy(computer => computer.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

    private void Refresh()
    {
        if (disposed) return;

        var now = DateTimeOffset.UtcNow;
        var before = Computers;

        // Records disappear without a goodbye packet, so the browse is restarted periodically.
        if (browse is null || now - browse.Started > TimeSpan.FromSeconds(20))
        {
            // Disposing cancels the old browse. If Start returns null, browse stays null and the
            // next tick tries again.
            browse?.Dispose();
            browse = Query.Start(Service, true, (status, list) =>
            {
                if (status != 0) return;

                const int MaximumRecords = 256;
                // Follows the Next links but stops after 256 records even if the list is longer.
                for (var count = 0; count < MaximumRecords && list != 0; count++)
                {
                    var record = Marshal.PtrToStructure<PointerRecord>(list);
                    list = record.Next;
                    // Type 12 is the DNS PTR type, whose Target holds the instance name.
                    if (record.Type != 12 || record.Target == 0) continue;

                    // A name such as Kept-x._kept._tcp.local. loses its trailing dot and must then
                    // end in ._kept._tcp.local. The 255-character and 256-entry limits bound the
                    // work queued between ticks.
                    var service = Marshal.PtrToStringUni(record.Target)?.TrimEnd('.');
                    if (service?.EndsWith("." + Service, StringComparison.OrdinalIgnoreCase) == true &&
                        service.Length <= 255 && pointers.Count < 256)
                    {
                        pointers.Enqueue((service, record.Ttl));
                    }
                }
            });
        }

        // A result applies only while its query is still the current entry for that service;
        // results for dropped or timed-out queries are ignored.
        while (resolved.TryDequeue(out var finished))
        {
            if (!resolving.TryGetValue(finished.Service, out var query) ||
                query.Generation != finished.Generation) continue;

            // Complete rather than Dispose, because ResolveCallback already removed the context
            // entry and nothing is left to cancel.
            resolving.Remove(finished.Service);
            query.Complete();
            if (finished.Computer is { } computer && computer.Id != ownId)
                computers[finished.Service] = (computer, now.AddSeconds(60));
        }

        // Resolves running longer than 8 seconds are cancelled, which lets the next pointer for
        // that service start a fresh attempt.
        foreach (var service in resolving
            .Where(pair => now - pair.Value.Started > TimeSpan.FromSeconds(8))
            .Select(pair => pair.Key).ToArray())
        {
            resolving[service].Dispose();
            resolving.Remove(service);
        }

        while (pointers.TryDequeue(out var pointer))
        {
            // A TTL of zero is treated as the service going away.
            if (pointer.Ttl == 0)
            {
                computers.Remove(pointer.Service);
                if (resolving.Remove(pointer.Service, out var removed)) removed.Dispose();
                continue;
            }

            // At most 32 resolves run at once. Once 64 computers are known, only those already
            // known are re-resolved.
            if (resolving.ContainsKey(pointer.Service) || resolving.Count >= 32) continue;
            if (computers.Count >= 64 && !computers.ContainsKey(pointer.Service)) continue;
            var service = pointer.Service;
            // If generation was 7, this attempt is 8. If attempt 8's result is queued just as its
            // query times out and attempt 9 later takes the service, the late result fails the
            // generation check and is dropped.
            var attempt = ++generation;
            // ParseInstance runs on the callback thread, before ResolveCallback frees the native
            // instance.
            var query = Query.Start(service, false, (status, instance) => resolved.Enqueue((service,
                attempt,
                status == 0 && instance != 0 ? ParseInstance(instance) : null)), attempt);
            if (query is not null) resolving[service] = query;
        }

        foreach (var stale in computers.Where(entry => entry.Value.Until <= now).Select(entry => entry.Key).ToArray())
            computers.Remove(stale);

        // Records compare by value, so a change of name, host or port also raises Changed.
        if (!before.SequenceEqual(Computers)) Changed?.Invoke();
    }

    /// <summary>
    /// Rejects instances with port 0, with no properties or more than 64, or with missing arrays.
    /// It also requires role mac, a non-empty GUID id and max of at least 5. DeviceAdvert publishes
    /// mac and 5, so its adverts pass.
    /// </summary>
    private static NearbyComputer? ParseInstance(IntPtr instance)
    {
        var value = Marshal.PtrToStructure<ServiceInstance>(instance);
        if (value.Port == 0 || value.PropertyCount is > 64 or 0 || value.Keys == 0 || value.Values == 0) return null;

        var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < value.PropertyCount; index++)
        {
            var key = Marshal.PtrToStringUni(Marshal.ReadIntPtr(value.Keys, index * IntPtr.Size));
            var text = Marshal.PtrToStringUni(Marshal.ReadIntPtr(value.Values, index * IntPtr.Size));
            if (key is not null && text is not null) properties[key] = text;
        }

        if (properties.GetValueOrDefault("role") != "mac" ||
            !Guid.TryParse(properties.GetValueOrDefault("id"), out var id) ||
            id == Guid.Empty ||
            !int.TryParse(properties.GetValueOrDefault("max"), out var maximum) ||
            maximum < 5) return null;

        var host = Marshal.PtrToStringUni(value.Host)?.TrimEnd('.');
        // IPv4 is preferred over IPv6. A loopback or unspecified address keeps the advertised host
        // name instead.
        if (value.IPv4 != 0)
        {
            var address = new IPAddress((uint)Marshal.ReadInt32(value.IPv4));
            if (!IPAddress.IsLoopback(address) && !address.Equals(IPAddress.Any)) host = address.ToString();
        }
        else if (value.IPv6 != 0)
        {
            var bytes = new byte[16];
            Marshal.Copy(value.IPv6, bytes, 0, bytes.Length);
            var address = new IPAddress(bytes);
            // A link-local address gets the interface index as its scope id, so the address text
            // carries the interface.
            if (address.IsIPv6LinkLocal && value.InterfaceIndex != 0) address.ScopeId = value.InterfaceIndex;
            if (!IPAddress.IsLoopback(address) && !address.Equals(IPAddress.IPv6Any)) host = address.ToString();
        }
        if (string.IsNullOrWhiteSpace(host)) return null;

        // Uses the name property first, then the first label of the instance name, and falls back
        // to a fixed text when LinkSession.Name returns null for both.
        var name = LinkSession.Name(properties.GetValueOrDefault("name")) ??
            LinkSession.Name(Marshal.PtrToStringUni(value.Name)?.Split('.')[0]) ?? "Nearby computer";
        return new NearbyComputer(id, name, host, value.Port);
    }

    /// <summary>
    /// Items still queued are left alone, because Refresh returns early once disposed is set.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        timer.Stop();
        browse?.Dispose();
        foreach (var query in resolving.Values) query.Dispose();
        resolving.Clear();
        computers.Clear();
    }

    /// <summary>
    /// TryGetValue leaves the entry in place, so later browse results reach the same callback. The
    /// record list is freed in finally even if the callback throws.
    /// </summary>
    private static void BrowseCallback(uint status, IntPtr context, IntPtr records)
    {
        try
        {
            if (Callbacks.TryGetValue(context, out var callback)) callback(status, records);
        }
        finally
        {
            if (records != 0) DnsFree(records, 1);
        }
    }

    /// <summary>
    /// TryRemove makes the callback run at most once per query. After that, Dispose sees no
    /// outstanding operation and skips the cancel call.
    /// </summary>
    private static void ResolveCallback(uint status, IntPtr context, IntPtr instance)
    {
        try
        {
            if (Callbacks.TryRemove(context, out var callback)) callback(status, instance);
        }
        finally
        {
            if (instance != 0) DnsServiceFreeInstance(instance);
        }
    }
}
