/*
 * Discovers serial ports and tells a subscriber when the set of ports or their USB metadata
 * changes. A one-shot 500 ms timer drives ScanTimerOnElapsed. That handler sorts the current port
 * names and runs the heavier discovery only if a scan was forced, the names differ from the last
 * pass, or more than five seconds have passed since the last metadata scan. Flags shared between
 * callers and the timer thread are guarded by scanLock. The scanning flag keeps passes from
 * overlapping. Static helpers query the FTDI driver directly to map devices to COM port names.
 */
using FTD2XX_NET;
using NORNEZO.Interface;
using System.Collections.Generic;
using System;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Timers;
using System.Linq;

namespace NORNEZO.Class;

public class COMPortScanner : IDisposable
{
    /// <summary>
    /// Runs a fresh discovery on the calling thread, bypassing the timer and all cached state. It
    /// asks the selection policy for an automatic choice with no current or manual selection, and
    /// returns null when the policy picks no port.
    /// </summary>
    public string GetPreferedPort()
    {
        return SerialPortSelectionPolicy.Decide(
            UsbPortDiscovery.Scan(), selectedPort: null, selectedManually: false,
            automaticSelection: true, isCurrentDiscoveryRequest: false).Port?.PortName;
    }

    /// <summary>
    /// Invoked on the timer thread, not the UI thread, for each pass whose scan was forced or whose
    /// fingerprint differs from the previous one; Dispose sets it to null.
    /// </summary>
    internal System.Action<PortDiscoverySnapshot>? SnapshotReceived { get; set; }

    /// <summary>
    /// Wires the real port enumeration and USB discovery into the internal constructor, which takes
    /// both as delegates.
    /// </summary>
    public COMPortScanner() : this(SerialPortInterface.GetPortsAvailable, UsbPortDiscovery.Scan)
    {
    }

    private readonly object scanLock = new();
    /// <summary>
    /// AutoReset is false, so each Elapsed fires once and the handler itself decides whether to
    /// start the timer again.
    /// </summary>
    private readonly System.Timers.Timer scanTimer;
    private readonly Func<string[]> getPortNames;
    private readonly Func<PortDiscoverySnapshot> discover;
    /// <summary>
    /// Sorted names from the last pass that ran discovery, compared case-insensitively with the
    /// next enumeration.
    /// </summary>
    private string[] ports = Array.Empty<string>();
    /// <summary>
    /// Metadata string of the last delivered snapshot; an equal fingerprint suppresses delivery
    /// unless the pass was forced.
    /// </summary>
    private string lastFingerprint = string.Empty;
    private DateTime lastMetadataScan = DateTime.MinValue;
    /// <summary>
    /// Pending request id attached to the next snapshot; a pass consumes it and puts it back if
    /// that pass throws.
    /// </summary>
    private long? suggestedSelectionRequest;
    private bool enabled;
    /// <summary>
    /// Starts true so the first pass always runs discovery and delivers its snapshot.
    /// </summary>
    private bool forceScan = true;
    private bool disposed;
    private bool scanning;

    internal COMPortScanner(Func<string[]> portNames, Func<PortDiscoverySnapshot> discovery)
    {
        getPortNames = portNames;
        discover = discovery;
        scanTimer = new System.Timers.Timer { Interval = 500, AutoReset = false };
        scanTimer.Elapsed += ScanTimerOnElapsed;
    }

    /// <summary>
    /// Wraps the parameterless callback so the snapshot is discarded, applies the stored auto-scan
    /// setting, then forces one pass even when auto-scan is off.
    /// </summary>
    public void StartScanning(Action onDeviceFound)
    {
        SnapshotReceived = _ => onDeviceFound();
        SetAutomaticScanning(NORNEZO.Interface.PropertiesInterface.GetShouldAutoScanCOM());
        RequestScan();
    }

    internal void SetAutomaticScanning(bool value)
    {
        lock (scanLock)
        {
            if (disposed) return;
            enabled = value;
            // Stopping does not cancel a pass already running; that pass restarts the timer only
            // if a forced scan is still pending.
            if (enabled) scanTimer.Start();
            else scanTimer.Stop();
        }
    }

    /// <summary>
    /// Forces a pass within about 500 ms even when automatic scanning is off. A null argument keeps
    /// any earlier pending request, and a non-null one replaces it.
    /// </summary>
    internal void RequestScan(long? selectSuggestedPortRequest = null)
    {
        lock (scanLock)
        {
            if (disposed) return;
            forceScan = true;
            if (selectSuggestedPortRequest is not null)
                suggestedSelectionRequest = selectSuggestedPortRequest.Value;
            scanTimer.Start();
        }
    }

    public Action? onCyritoScanningStarted { get; set; }

    public Action? onCyritoScanningFinished { get; set; }

    private void ScanTimerOnElapsed(object sender, ElapsedEventArgs e)
    {
        bool scan; long? selectionRequest;
        lock (scanLock)
        {
            // A second Elapsed during a running pass returns at once; forceScan and the pending
            // request stay set, and the running pass's finally restarts the timer so they are
            // picked up.
            if (disposed || scanning) return;
            scanning = true;
            // Consuming both values under the lock means a concurrent RequestScan either lands
            // before this pass or is kept for the next one.
            scan = forceScan; forceScan = false;
            selectionRequest = suggestedSelectionRequest; suggestedSelectionRequest = null;
        }
        try
        {
            var names = getPortNames().OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
            // Example: names unchanged, not forced, and the last metadata scan was 3 s ago, so the
            // pass returns here; at 6 s ago, discovery runs even though the names match.
            if (!scan && names.SequenceEqual(ports, StringComparer.OrdinalIgnoreCase) &&
                DateTime.UtcNow - lastMetadataScan <= TimeSpan.FromSeconds(5)) return;
            onCyritoScanningStarted?.Invoke();
            // The with expression attaches the consumed selection request to the discovered
            // snapshot.
            var snapshot = discover() with { SuggestedSelectionRequest = selectionRequest };
            // Joins MetadataAvailable with each port's name, device id, vendor, product and
            // description, so a change in any of these fields changes the string.
            var fingerprint = snapshot.MetadataAvailable + "|" + string.Join("|", snapshot.Ports.Select(p =>
                p.PortName + ":" + p.DeviceID + ":" + p.VendorId + ":" + p.ProductId + ":" + p.Description));
            // These are written outside the lock; only the timer handler touches them, and the
            // scanning flag keeps passes from overlapping.
            ports = names; lastMetadataScan = DateTime.UtcNow;
            // Re-checks disposal after the unlocked discovery and drops the result if Dispose ran
            // in the meantime.
            lock (scanLock) { if (disposed) return; }
            // A forced pass always delivers, even when the fingerprint is unchanged.
            if (scan || fingerprint != lastFingerprint) { lastFingerprint = fingerprint; SnapshotReceived?.Invoke(snapshot); }
        }
        catch (Exception)
        {
            // On any failure, re-arms the force flag and restores the consumed request unless a
            // newer one has arrived, so the next pass retries.
            lock (scanLock)
            {
                forceScan = true;
                suggestedSelectionRequest ??= selectionRequest;
            }
        }
        finally
        {
            onCyritoScanningFinished?.Invoke();
            // The timer restarts only while automatic scanning is enabled or a forced scan is
            // pending; with auto-scan off, RequestScan yields one pass and then stops.
            lock (scanLock) { scanning = false; if (!disposed && (enabled || forceScan)) scanTimer.Start(); }
        }
    }
     
    /// <summary>
    /// Runs a full FTDI enumeration and takes the entry whose name matches portName. An unmatched
    /// port gets an empty description, which fails the text check.
    /// </summary>
    public static bool IsCyritoDevice(string portName)
    {
        var description = GetFtdiPortDescription(portName);

        if (description == null)
        {
            return false;
        }

        // Check if portDescription = CYRITO FTDI and the port exists
        return description.Description.Contains("CYRITO FTDI") && SerialPortInterface.PortExists(portName);
    }

    public class PortDescription : INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Copies every field except PortName and DetectedPortType, then raises PropertyChanged
        /// with an empty name, which WPF bindings treat as all properties changed.
        /// </summary>
        internal void UpdateMetadata(PortDescription description)
        {
            Description = description.Description;
            DeviceID = description.DeviceID;
            IsCYRITO = description.IsCYRITO;
            VendorId = description.VendorId;
            ProductId = description.ProductId;
            PropertyChanged?.Invoke(this, new(string.Empty));
        }

        public string PortName { get; set; }
        public string Description { get; set; }
        public string DeviceID { get; set; }
        public bool IsCYRITO { get; set; }
        public ushort? VendorId { get; set; }
        public ushort? ProductId { get; set; }
        /// <summary>
        /// The constructor does not set VendorId or ProductId, so both stay null until
        /// UpdateMetadata or a setter assigns them.
        /// </summary>
        public bool IsKnownUsbAdapter => KnownUsbAdapters.Matches(VendorId, ProductId);
        public enum PortType
        {
            TYPE_UNRECOGNIZED,
            TYPE_UNKNOWN,
            TYPE_MRT_PROTOCOL_1,
            TYPE_MRT_PROTOCOL_2,
        }
        public PortType DetectedPortType { get; set; }

        public PortDescription(string portName, string description, string deviceID, bool isCyrito, PortType portType = PortType.TYPE_UNRECOGNIZED)
        {
            PortName = portName;
            Description = description;
            DeviceID = deviceID;
            IsCYRITO = isCyrito;
            DetectedPortType = portType;
        }

        /// <summary>
        /// Depends only on DetectedPortType being TYPE_MRT_PROTOCOL_1 and does not read the
        /// IsCYRITO property.
        /// </summary>
        public bool IsCyrito()
        {
            return DetectedPortType == PortType.TYPE_MRT_PROTOCOL_1;
        }
    }


    /// <summary>
    /// Returns a description with empty text and the Cyrito flag false, matching the fallback in
    /// GetFtdiPortDescription.
    /// </summary>
    public static PortDescription GeneratePortDescription(string portName)
    {
        return new PortDescription( portName,"", "", false );
    }

    /// <summary>
    /// Enumerates the driver again on every call and matches names exactly and case-sensitively.
    /// </summary>
    public static PortDescription GetFtdiPortDescription(string portName)
    {
        foreach ( var portDescription in GetFTDIPorts() )
        {
            if ( portDescription.PortName.Equals( portName ) )
            {
                return portDescription;
            }
        }
        return new PortDescription( portName, "", "", false );
    }

    /// <summary>
    /// Gets the device count, then the device list, and opens each device by location to read its
    /// COM port, closing it in finally. A failed count or list returns an empty list, and devices
    /// that fail to open are skipped.
    /// </summary>
    public static List<PortDescription> GetFTDIPorts()
    {
        List<PortDescription> ftdiPorts = new List<PortDescription>();
        uint devCount = 0;

        FTDI ftdiDriver = new FTDI();
        FTDI.FT_STATUS status = ftdiDriver.GetNumberOfDevices(ref devCount);
        if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
        {
            return ftdiPorts;
        }

        FTDI.FT_DEVICE_INFO_NODE[] ftdiDevices = new FTDI.FT_DEVICE_INFO_NODE[devCount];

        status = ftdiDriver.GetDeviceList(ftdiDevices);
        if (status == FTDI.FT_STATUS.FT_OK)
        {
            foreach (FTDI.FT_DEVICE_INFO_NODE deviceInfo in ftdiDevices)
            {
                status = ftdiDriver.OpenByLocation(deviceInfo.LocId);
                if (status == FTDI.FT_STATUS.FT_OK)
                {
                    try
                    {
                        string COMPort;

                        ftdiDriver.GetCOMPort(out COMPort);
                        var isCyrito = deviceInfo.Description.Contains("CYRITO FTDI");
                        ftdiPorts.Add(new PortDescription(COMPort, deviceInfo.Description, deviceInfo.ID.ToString(), isCyrito));
                    }
                    finally
                    {
                        ftdiDriver.Close();
                    }
                }
            }
        }

        return ftdiPorts;
    }

    /// <summary>
    /// Idempotent. Under the lock it marks the object disposed, stops and disposes the timer, and
    /// clears every callback, so a running pass sees disposed and does not restart the timer.
    /// </summary>
    public void Dispose() { lock (scanLock) { if (disposed) return; disposed = true; enabled = false; scanTimer.Stop(); scanTimer.Dispose(); SnapshotReceived = null; onCyritoScanningStarted = null; onCyritoScanningFinished = null; } }
}
