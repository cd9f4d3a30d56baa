/*
 * Reads system-wide GPU engine utilisation through the Windows Performance Data Helper (PDH) API
 * and reduces it to one load figure. EnsureOpen builds the query once, swapping the English
 * wildcard counter for its full path, and primes it with a first collection. Sample then collects
 * again, reads every instance as a double and hands name/value pairs to Aggregate. The query and
 * counter handles are the shared state: every failure in EnsureOpen ends in Dispose, which zeroes
 * both, so Sample returns null until a later EnsureOpen succeeds from scratch.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NdiStabilizer
{
    // Persistent PDH query for aggregate GPU-engine utilisation.
    // This is a passive system performance counter: it does not create a graphics device.
    internal sealed class GpuMeter : IDisposable
    {
        /// <summary>
        /// Status each size-probing call must return before the code allocates the size it reports;
        /// any other result on a probe is treated as failure.
        /// </summary>
        private const uint MoreData = 0x800007EA;
        /// <summary>
        /// Format flag for PdhGetFormattedCounterArrayW; each result is read back through
        /// Value.Number as a double.
        /// </summary>
        private const uint DoubleFormat = 0x00000200;
        private IntPtr query;
        private IntPtr counter;

        /// <summary>
        /// Returns at once while a query is open, so callers can invoke it before every sample.
        /// Exceptions also end in Dispose, leaving both handles zero for a retry.
        /// </summary>
        internal void EnsureOpen()
        {
            if (query != IntPtr.Zero) return;
            try
            {
                // Resolve the full path of the English wildcard counter once and query it under that path.
                uint status = PdhOpenQueryW(null, UIntPtr.Zero, out query);
                if (status != 0)
                {
                    Dispose();
                    return;
                }
                status = PdhAddEnglishCounterW(query, @"\GPU Engine(*)\Utilization Percentage", UIntPtr.Zero, out counter);
                if (status != 0)
                {
                    Dispose();
                    return;
                }
                uint size = 0;
                // Probe with a null buffer to learn the size of the counter info block. The size
                // must reach 48 bytes because an 8-byte x64 pointer is read at offset 40 (40 + 8 =
                // 48). Sizes above 1 MiB are refused, which also keeps the int cast below in
                // range.
                uint infoStatus = PdhGetCounterInfoW(counter, false, ref size, IntPtr.Zero);
                if (infoStatus != MoreData || size < 48u ||
                    size > (1u << 20))
                {
                    Dispose();
                    return;
                }
                IntPtr buffer = Marshal.AllocHGlobal((int)size);
                string path;
                try
                {
                    if (PdhGetCounterInfoW(counter, false, ref size, buffer) != 0)
                    {
                        Dispose();
                        return;
                    }
                    // The pointer at byte offset 40 is taken as the counter's full path, and the
                    // string is copied into managed memory before the buffer is freed.
                    IntPtr namePtr = Marshal.ReadIntPtr(buffer, 40);
                    path = Marshal.PtrToStringUni(namePtr);
                }
                finally { Marshal.FreeHGlobal(buffer); }
                // The handle is zeroed before re-adding, so a failed re-add leaves no stale
                // counter behind.
                PdhRemoveCounter(counter);
                counter = IntPtr.Zero;
                if (string.IsNullOrEmpty(path) || PdhAddCounterW(query, path, UIntPtr.Zero, out counter) != 0)
                {
                    Dispose();
                    return;
                }
                // First collection on the new query, so the collection in Sample is never the
                // query's first.
                PdhCollectQueryData(query);
            }
            catch (Exception) { Dispose(); }
        }

        // Pure aggregation helper: instances are summed per engine across all processes.
        // The result is the busiest engine, clamped.
        internal static double? Aggregate(IEnumerable<KeyValuePair<string, double>> values)
        {
            Dictionary<string, double> devices = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, double> item in values)
            {
                int start = item.Key.IndexOf("_luid_", StringComparison.OrdinalIgnoreCase);
                if (start < 0 || double.IsNaN(item.Value) || double.IsInfinity(item.Value) || item.Value < 0) continue;
                // The key starts at "luid_" (start + 1 skips the underscore), so any prefix such
                // as a process part drops out and such instances are summed. Example:
                // "pid_10_luid_0x1_eng_0" = 30 and "pid_20_luid_0x1_eng_0" = 25 both become
                // "luid_0x1_eng_0" = 55; with "pid_10_luid_0x1_eng_1" = 70 present, the maximum is
                // 70.
                string device = item.Key.Substring(start + 1);
                int suffix = device.IndexOf('#');
                // Cutting a "#n" suffix merges numbered duplicate instance names.
                if (suffix >= 0) device = device.Substring(0, suffix);
                double d;
                devices.TryGetValue(device, out d);
                devices[device] = d + item.Value;
            }
            // With no usable instance the result is null rather than 0, so "no data" stays
            // distinct from an idle GPU.
            if (devices.Count == 0) return null;
            double max = 0;
            foreach (double v in devices.Values) max = Math.Max(max, v);
            return LoadMonitor.Clamp(max);
        }

        internal double? Sample()
        {
            if (query == IntPtr.Zero || PdhCollectQueryData(query) != 0) return null;
            // If the instance set grows between the size probe and the read, the read reports
            // MoreData and the loop probes again; a second such miss ends in null.
            for (int attempt = 0; attempt < 2; ++attempt)
            {
                uint bytes = 0, instances = 0;
                uint status = PdhGetFormattedCounterArrayW(counter, DoubleFormat, ref bytes,
                    out instances, IntPtr.Zero);
                // A reported size of zero or above 16 MiB is refused; the cap also keeps the int
                // cast for AllocHGlobal in range.
                if (status != MoreData || bytes == 0 || bytes > (16u << 20)) return null;
                IntPtr buffer = Marshal.AllocHGlobal((int)bytes);
                try
                {
                    status = PdhGetFormattedCounterArrayW(counter, DoubleFormat, ref bytes,
                        out instances, buffer);
                    if (status == MoreData) continue;
                    // On x64 each element is 24 bytes: an 8-byte name pointer plus the 16-byte
                    // Value. The bound check below multiplies in ulong so that a large instance
                    // count cannot overflow it.
                    int itemSize = Marshal.SizeOf(typeof(Item));
                    // A partially-written PDH response must not be interpreted as an empty/low-load measurement.
                    if (status != 0 || (ulong)instances * (ulong)itemSize > bytes) return null;
                    List<KeyValuePair<string, double>> samples = new List<KeyValuePair<string, double>>();
                    for (long i = 0; i < instances; ++i)
                    {
                        Item item = (Item)Marshal.PtrToStructure(IntPtr.Add(buffer, (int)(i * itemSize)), typeof(Item));
                        // Accept only valid or new data with a name.
                        if (item.Data.Status > 1 || item.Name == IntPtr.Zero) continue;
                        string name = Marshal.PtrToStringUni(item.Name);
                        samples.Add(new KeyValuePair<string, double>(name, item.Data.Number));
                    }
                    return Aggregate(samples);
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            return null;
        }

        /// <summary>
        /// Closing the query also releases the counter added to it; zeroing both fields makes
        /// repeated calls harmless.
        /// </summary>
        public void Dispose()
        {
            if (query != IntPtr.Zero) PdhCloseQuery(query);
            query = counter = IntPtr.Zero;
        }

        [DllImport("pdh.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint PdhOpenQueryW(string source, UIntPtr user, out IntPtr query);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint PdhAddEnglishCounterW(IntPtr query, string path, UIntPtr user, out IntPtr counter);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint PdhAddCounterW(IntPtr query, string path, UIntPtr user, out IntPtr counter);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint PdhGetCounterInfoW(IntPtr counter,
            [MarshalAs(UnmanagedType.Bool)] bool explain, ref uint bytes, IntPtr info);
        [DllImport("pdh.dll", ExactSpelling = true)]
        private static extern uint PdhRemoveCounter(IntPtr counter);
        [DllImport("pdh.dll", ExactSpelling = true)]
        private static extern uint PdhCollectQueryData(IntPtr query);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint PdhGetFormattedCounterArrayW(IntPtr counter, uint format,
            ref uint bytes, out uint count, IntPtr buffer);
        [DllImport("pdh.dll", ExactSpelling = true)]
        private static extern uint PdhCloseQuery(IntPtr query);

        internal struct Item
        {
            public IntPtr Name;
            public Value Data;
        }

        /// <summary>
        /// Status at offset 0 and the double at offset 8, the layout Sample reads from each
        /// element.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        internal struct Value
        {
            [FieldOffset(0)] public uint Status;
            [FieldOffset(8)] public double Number;
        }
    }
}
