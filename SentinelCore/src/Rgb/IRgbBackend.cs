/*
 * Abstracts a lighting backend: connect, read devices, then drive each device by index through
 * per-LED colours, firmware modes or zone resizing.
 */
using System.Collections.Generic;

namespace Sentinel.Core.Rgb;

public interface IRgbBackend : System.IDisposable
{
    event System.EventHandler? DevicesChanged;

    bool IsConnected { get; }

    void Connect();

    void Disconnect();

    IReadOnlyList<RgbDeviceInfo> ReadDevices();

    void EnterDirectMode(int deviceIndex);

    /// <summary>
    /// Takes a ReadOnlySpan, so callers can pass stack or pooled colour buffers without allocating
    /// an array.
    /// </summary>
    void SetLeds(int deviceIndex, System.ReadOnlySpan<RgbColor> colors);

    void SetHardwareMode(int deviceIndex, int modeIndex, RgbHardwareModeRequest request);

    void ResizeZone(int deviceIndex, int zoneIndex, int ledCount);
}
