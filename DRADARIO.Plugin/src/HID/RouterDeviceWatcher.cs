using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

using HidSharp;

using DRADARIO.Plugin.ViewModels;

namespace DRADARIO.Plugin.HID
{
    /// <summary>
    /// Polls HidSharp for currently-plugged-in versions of every device in the
    /// router's merged compatibility list, and updates each row's
    /// <see cref="DeviceListItemViewModel.IsConnected"/> + <c>SerialNumber</c> on a
    /// dispatcher-marshalled hop back to the UI thread.
    ///
    /// Polling cadence is 5 seconds.
    /// </summary>
    internal class RouterDeviceWatcher : IDisposable
    {
        // Cadence for the best-effort persist hook. The router snapshot is
        // also written on Dispose, so this is just a safety net.
        private static readonly TimeSpan _persistEvery = TimeSpan.FromMinutes(1);

        /// <summary>
        /// System.Timers.Timer raises Elapsed on thread-pool threads, so ScanOnce runs off the UI
        /// thread except for the first call in Start.
        /// </summary>
        private readonly System.Timers.Timer _timer;
        private readonly List<DeviceListItemViewModel> _rows;
        private readonly Dispatcher _uiDispatcher;
        private bool _disposed;

        // State for last-seen tracking. Optional — call sites that don't pass
        // these still work, they just don't get persisted recency updates.
        private readonly RouterCatalogState _catalogState;
        private readonly Action _persistCallback;
        private bool _dirty;
        private DateTime _lastPersistUtc = DateTime.MinValue;

        public Action<string> Log { get; set; } = _ => { };

        /// <summary>
        /// Rows added to the source after construction are not watched.
        /// </summary>
        public RouterDeviceWatcher(IEnumerable<DeviceListItemViewModel> rows, Dispatcher uiDispatcher,
            RouterCatalogState catalogState = null, Action persistCallback = null)
        {
            // Snapshot the row collection so later changes to the source can't
            // invalidate our iteration.
            _rows = rows.ToList();
            _uiDispatcher = uiDispatcher ?? throw new ArgumentNullException(nameof(uiDispatcher));
            // Without a caller-supplied state, last-seen times go into a private instance that
            // only this watcher holds.
            _catalogState = catalogState ?? new RouterCatalogState();
            _persistCallback = persistCallback;

            _timer = new System.Timers.Timer(5000) { AutoReset = true };
            _timer.Elapsed += OnTick;
        }

        public void Start()
        {
            // The first scan runs synchronously on the caller's thread, so rows get a state before
            // the first 5 s tick.
            ScanOnce();
            _timer.Start();
        }

        public void Stop() => _timer.Stop();

        private void OnTick(object sender, System.Timers.ElapsedEventArgs e)
        {
            try { ScanOnce(); }
            catch (Exception ex) { Log($"[RouterDeviceWatcher] tick error: {ex.Message}"); }
        }

        private void ScanOnce()
        {
            HidDevice[] devices;
            try { devices = DeviceList.Local.GetHidDevices().ToArray(); }
            catch (Exception ex)
            {
                Log($"[RouterDeviceWatcher] DeviceList.GetHidDevices() failed: {ex.Message}");
                return;
            }

            // Build a (VID<<16 | PID) -> HidDevice map once per tick so the per-row
            // lookup is O(1) instead of O(rows × devices). The pid fits in 16 bits by
            // spec, so this packing is loss-free.
            var byVidPid = new Dictionary<int, HidDevice>();
            foreach (var d in devices)
            {
                int key;
                // Devices whose IDs throw on access are left out of the map, so their rows read as
                // not connected.
                try { key = (d.VendorID << 16) | (d.ProductID & 0xFFFF); }
                catch { continue; }
                // When several HID interfaces share a VID/PID, the first one enumerated wins and
                // its serial is shown. Example: vendor 0x1234, product 0x5678 packs to key
                // 0x12345678.
                if (!byVidPid.ContainsKey(key)) byVidPid[key] = d;
            }

            foreach (var row in _rows)
            {
                int key = (row.VendorId << 16) | (row.ProductId & 0xFFFF);
                bool connected = byVidPid.TryGetValue(key, out HidDevice hid);

                // "—" is the placeholder shown when a device is disconnected, its serial read
                // fails, or the serial is null or blank.
                string sn = "—";
                if (connected)
                {
                    try { sn = hid.GetSerialNumber() ?? "—"; }
                    catch { sn = "—"; }
                    if (string.IsNullOrWhiteSpace(sn)) sn = "—";
                }

                // Capture locals so the lambda below sees the matched row + state, not
                // the loop's reassigned iteration variables.
                DeviceListItemViewModel thisRow = row;
                bool thisConnected = connected;
                string thisSerial = sn;

                // Track last-seen before the UI marshal so the catalog state is
                // already coherent when subscribers fire.
                if (thisConnected)
                {
                    string catalogKey = RouterCatalogState.MakeKey(row.VendorId, row.ProductId);
                    _catalogState.LastSeenUtcByDevice[catalogKey] = DateTime.UtcNow;
                    _dirty = true;
                }

                // ViewModels are bound to the UI; PropertyChanged needs to fire on the
                // dispatcher thread or WPF throws "must be accessed from the same thread".
                _uiDispatcher.BeginInvoke((Action)(() =>
                {
                    thisRow.IsConnected = thisConnected;
                    thisRow.SerialNumber = thisSerial;
                    if (thisConnected)
                    {
                        // Stamped when the UI action runs, so this can trail the catalog timestamp
                        // set above by the queue delay.
                        thisRow.LastSeenUtc = DateTime.UtcNow;
                    }
                }));
            }

            // Persist at most once per _persistEvery while there are unsaved
            // last-seen updates.
            if (_dirty && _persistCallback != null &&
                (DateTime.UtcNow - _lastPersistUtc) >= _persistEvery)
            {
                _lastPersistUtc = DateTime.UtcNow;
                _dirty = false;
                try { _persistCallback(); }
                catch (Exception ex) { Log($"[RouterDeviceWatcher] persist callback failed: {ex.Message}"); }
            }
        }

        public void Dispose()
        {
            // Repeated calls are no-ops.
            if (_disposed) return;
            _disposed = true;
            _timer.Stop();
            _timer.Elapsed -= OnTick;
            _timer.Dispose();

            // Force a final flush on shutdown so the last batch of LastSeen
            // timestamps doesn't get lost when SimHub tears down the router.
            if (_dirty && _persistCallback != null)
            {
                try { _persistCallback(); }
                catch (Exception ex) { Log($"[RouterDeviceWatcher] final persist on Dispose failed: {ex.Message}"); }
            }
        }
    }
}
