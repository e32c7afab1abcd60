using StreamMixDisplay.Interfaces;
using StreamMixDisplay.Utilities;

namespace StreamMixDisplay.Spout;

/// <summary>
/// Spout video output via StreamMixSpoutBridge.dll.
/// </summary>
public class SpoutSender : ISpoutSender, IDisposable
{
    public const string DefaultSenderName = "StreamMix Display";

    private nint _spoutHandle = nint.Zero;
    private string _senderName = DefaultSenderName;
    private bool _initialized;
    private bool _disposed;
    private long _deviceGeneration;
    // Number of Spout handles left open because Dispose could not take the gate in time.
    private static int _leakedHandleCount;
    public static int LeakedHandleCount => Volatile.Read(ref _leakedHandleCount);
    private readonly object _gate = new();

    public bool IsAvailable { get; private set; }

    public event Action<string>? ErrorOccurred;

    public void Initialize(nint d3d11Device, string senderName, long deviceGeneration)
    {
        // All native calls go through _gate, so Initialize, rename, send and cleanup never overlap
        // on one handle.
        lock (_gate)
        {
            // A second call is a no-op even with a new device; a later device needs a new sender
            // instance.
            if (_initialized) return;
            _senderName = string.IsNullOrEmpty(senderName) ? DefaultSenderName : senderName;
            // Stored before the DLL check so SendFrame can reject frames from other device
            // generations.
            _deviceGeneration = deviceGeneration;

            if (!CheckDllAvailability())
            {
                return;
            }

            try
            {
                // Refuse to run against a stale StreamMixSpoutBridge.dll whose ABI revision differs.
                int abiVersion = SpoutDxInterop.GetBridgeAbiVersion();
                if (abiVersion != SpoutDxInterop.ExpectedAbiVersion)
                {
                    ReportError(
                        $"StreamMixSpoutBridge.dll ABI version {abiVersion} does not match the expected "
                        + $"{SpoutDxInterop.ExpectedAbiVersion}. Rebuild the bridge with "
                        + "SpoutDxWrapper/build.bat from this source tree.");
                    // Nothing native beyond the version query is called, so no handle needs
                    // cleanup here.
                    return;
                }

                _spoutHandle = SpoutDxInterop.GetSpoutDX();
                if (_spoutHandle == nint.Zero)
                {
                    ReportError("SpoutBridge: GetSpoutDX() returned null handle");
                    return;
                }

                int ok = SpoutDxInterop.OpenDirectX11(_spoutHandle, d3d11Device);
                if (ok == 0)
                {
                    ReportError("SpoutBridge: OpenDirectX11() failed. Ensure D3D11 device is valid.");
                    // The handle exists but DirectX is not open; cleanup still releases and closes
                    // it and clears _spoutHandle.
                    CleanupLocked();
                    return;
                }

                ok = SpoutDxInterop.SetSenderName(_spoutHandle, _senderName);
                if (ok == 0)
                {
                    ReportError($"SpoutBridge: SetSenderName('{_senderName}') failed");
                    CleanupLocked();
                    return;
                }

                _initialized = true;
                IsAvailable  = true;
            }
            catch (EntryPointNotFoundException ex)
            {
                ReportError($"StreamMixSpoutBridge.dll is outdated or not this project's bridge: {ex.Message}. "
                    + "Rebuild it with SpoutDxWrapper/build.bat (the official Spout2 SpoutDX.dll is a C++ class "
                    + "DLL and cannot be used).");
                CleanupLocked();
            }
            catch (Exception ex)
            {
                ReportError($"SpoutBridge: Initialization failed: {ex.Message}");
                CleanupLocked();
            }
        }
    }

    public void UpdateSenderName(string senderName)
    {
        lock (_gate)
        {
            var newName = string.IsNullOrEmpty(senderName) ? DefaultSenderName : senderName;
            // Same name means no release and recreate, avoiding a visible drop of the sender in
            // receivers.
            if (newName == _senderName) return;
            _senderName = newName;

            // Before initialization only the stored name changes; Initialize will use it later.
            if (!_initialized || _spoutHandle == nint.Zero) return;

            // Spout SDK does not support renaming an open sender — must release and recreate
            try
            {
                SpoutDxInterop.ReleaseSender(_spoutHandle);
                int ok = SpoutDxInterop.SetSenderName(_spoutHandle, _senderName);
                // On failure the sender stays released, so later sends may fail until a successful
                // rename or reinit.
                if (ok == 0)
                    Log.Spout.Error($"syphon_rename result=fail name={Log.Hash(_senderName)}");
                else
                    Log.Spout.Notice($"syphon_rename name={Log.Hash(_senderName)}");
            }
            catch (Exception ex) { Log.Spout.Error($"syphon_rename result=fail {LogErrorFields.Fields(ex)}"); }
        }
    }

    public SpoutSendResult SendFrame(DecodedFrame frame, Func<ulong, bool>? epochLive)
    {
        nint ptr = frame.BgraTexturePointer;

        // Checked outside the lock because it needs no shared state and skips locking for empty
        // frames.
        if (ptr == nint.Zero)
            return SpoutSendResult.Skipped;

        // The gate is taken BEFORE the epoch is judged: the frame's epoch can be retired
        // between any caller-side precheck and this publish. The live test therefore runs
        // here, inside the lock, before the texture pointer is used, so a retired epoch
        // never reaches the native handle.
        lock (_gate)
        {
            if (!_initialized || _spoutHandle == nint.Zero) return SpoutSendResult.Skipped;
            // A texture from another D3D11 device generation must not be handed to a handle opened
            // on a different device.
            if (frame.DeviceGeneration != _deviceGeneration) return SpoutSendResult.Skipped;
            if (epochLive is not null && !epochLive(frame.Epoch)) return SpoutSendResult.StaleEpoch;
            try
            {
                int sent = SpoutDxInterop.SendTexture(_spoutHandle, ptr);
                // The log key "syphon_*" is deliberately unchanged — log lines are a
                // stability surface (session export, bug reports); the output's
                // user-visible "Spout" naming lives in the UI layer.
                if (sent == 0)
                {
                    // Throttled under a shared key with the exception path, so a persistent
                    // failure logs a count and does not flood.
                    var occurrences = LogThrottle.Gate("syphon_publish_fail", 120);
                    if (occurrences is { } o)
                        Log.Spout.Error($"syphon_publish_fail reason=send_texture occurrences={o}");
                    return SpoutSendResult.Failed;
                }
                // Reset returns a value only after a failure run, so the recovery line appears
                // once per outage.
                if (LogThrottle.Reset("syphon_publish_fail") is { } after)
                    Log.Spout.Notice($"syphon_publish_recovered after={after}");
                return SpoutSendResult.Sent;
            }
            catch (Exception ex)
            {
                var occurrences = LogThrottle.Gate("syphon_publish_fail", 120);
                if (occurrences is { } o)
                    Log.Spout.Error($"syphon_publish_fail reason=exception {LogErrorFields.Fields(ex)} occurrences={o}");
                return SpoutSendResult.Failed;
            }
        }
    }

    private bool CheckDllAvailability()
    {
        if (SpoutDxInterop.IsDllAvailable()) return true;

        ReportError(
            "StreamMixSpoutBridge.dll not found. "
            + "Build it with SpoutDxWrapper/build.bat (requires the Spout 2.007 SDK — see README) "
            + "and place it next to StreamMixDisplay.exe. "
            + "Video output to VJ software (Resolume, MadMapper, etc.) will be unavailable until then.");
        // Set here because Initialize returns early without touching IsAvailable.
        IsAvailable = false;
        return false;
    }

    private void ReportError(string message)
    {
        ErrorOccurred?.Invoke(message);
    }

    private void CleanupLocked()
    {
        if (_spoutHandle != nint.Zero)
        {
            try
            {
                // Release precedes Close so the sender is removed while the DirectX context it
                // depends on is still open.
                SpoutDxInterop.ReleaseSender(_spoutHandle);
                SpoutDxInterop.CloseDirectX11(_spoutHandle);
            }
            catch (Exception ex) { Log.Spout.Error($"syphon_stop result=fail reason=cleanup {LogErrorFields.Fields(ex)}"); } // Best-effort cleanup during device loss/shutdown.
            // Cleared even if the native calls threw, so the handle is never released twice.
            _spoutHandle = nint.Zero;
        }
        _initialized = false;
        IsAvailable  = false;
    }

    public void Dispose()
    {
        // Bounded wait: a stuck SendTexture (driver stall) holds _gate for the whole call. If the
        // gate is unavailable within 2s we still mark the sender disposed and LEAK the Spout handle
        // rather than closing it while the stuck call still uses it. The OS reclaims at process exit.
        if (!Monitor.TryEnter(_gate, TimeSpan.FromSeconds(2)))
        {
            // Written without the lock; the handle stays open and _initialized is unchanged, so a
            // send already waiting on the gate may still run.
            _disposed = true;
            Interlocked.Increment(ref _leakedHandleCount);
            Log.Spout.Error("syphon_stop result=fail reason=gate_timeout");
            return;
        }
        try
        {
            // Makes Dispose idempotent once the gate is held.
            if (_disposed) return;
            _disposed = true;
            Log.Spout.Notice("syphon_stop");
            CleanupLocked();
        }
        finally
        {
            Monitor.Exit(_gate);
        }
    }
}
