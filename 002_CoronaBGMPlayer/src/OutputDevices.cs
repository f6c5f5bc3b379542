/*
 * Describes how to open an audio output device, as immutable records. Each subclass holds the
 * settings for one NAudio backend (waveOut, DirectSound or WASAPI) and builds an IWavePlayer from
 * them in CreateOutputDevice. The caller then initializes and starts that player. Settings are
 * init-only, so changed settings come from with expressions rather than mutation. The WaveOut,
 * DirectSound and WASAPI records also expose static helpers for listing devices.
 */
using System;
using NAudio.Wave;

namespace CoronaBGMPlayer
{
    public abstract record OutputDeviceConfig
    {
        // 200 ms.
        private readonly int latency = 200;

        /// <summary>
        /// Gives the runtime name of the concrete record, such as WasapiConfig.
        /// </summary>
        public string Type => GetType().Name;

        /// <summary>
        /// Latency in milliseconds, passed to every device type as its desired latency.
        /// </summary>
        public int Latency
        {
            get => latency;
            init => latency = value;
        }

        public abstract IWavePlayer CreateOutputDevice();
    }

    public sealed record WaveOutConfig : OutputDeviceConfig
    {
        private readonly bool useWaveOutEvent = true;
        /// <summary>
        /// -1 selects the default waveOut device in WaveOutEvent.
        /// </summary>
        private readonly int deviceNumber = -1;

        public bool UseWaveOutEvent
        {
            get => useWaveOutEvent;
            init => useWaveOutEvent = value;
        }

        public int DeviceNumber
        {
            get => deviceNumber;
            init => deviceNumber = value;
        }

        public override IWavePlayer CreateOutputDevice()
        {
            if (UseWaveOutEvent)
            {
                return new WaveOutEvent()
                {
                    DesiredLatency = Latency,
                    DeviceNumber = DeviceNumber,
                };
            }
            // Only the event-driven WaveOutEvent is built, so setting UseWaveOutEvent to false
            // makes creation throw.
            throw new NotSupportedException("UseWaveOutEvent must be true becasue WinForm is not availaible");
        }

        public static int DeviceCount => WaveInterop.waveOutGetNumDevs();

        public static WaveOutCapabilities GetCapabilities(int devNumber)
        {
            var caps = default(WaveOutCapabilities);
            // waveOutGetDevCaps needs the native size of the capabilities structure, and
            // MmException.Try throws when the call returns an error code.
            var structSize = System.Runtime.InteropServices.Marshal.SizeOf(caps);
            NAudio.MmException.Try(WaveInterop.waveOutGetDevCaps((IntPtr)devNumber, out caps, structSize), "waveOutGetDevCaps");
            return caps;
        }
    }

    public sealed record DirectSoundConfig : OutputDeviceConfig
    {
        private readonly Guid? deviceId = null;

        public Guid? DeviceId
        {
            get => deviceId;
            init => deviceId = value;
        }

        /// <summary>
        /// A null DeviceId opens the default DirectSound device.
        /// </summary>
        public override IWavePlayer CreateOutputDevice() =>
            DeviceId is { } guid ?
                new DirectSoundOut(guid, Latency) :
                new DirectSoundOut(Latency);

        public static System.Collections.Generic.IEnumerable<DirectSoundDeviceInfo> DeviceInfo => DirectSoundOut.Devices;
    }

    public sealed record WasapiConfig : OutputDeviceConfig
    {
        private readonly NAudio.CoreAudioApi.AudioClientShareMode shareMode = NAudio.CoreAudioApi.AudioClientShareMode.Shared;
        private readonly NAudio.CoreAudioApi.Role role = NAudio.CoreAudioApi.Role.Multimedia;
        private readonly bool useEventSync = true;
        private readonly string? deviceId = null;

        public NAudio.CoreAudioApi.AudioClientShareMode ShareMode
        {
            get => shareMode;
            init => shareMode = value;
        }

        public NAudio.CoreAudioApi.Role Role
        {
            get => role;
            init => role = value;
        }

        public bool UseEventSync
        {
            get => useEventSync;
            init => useEventSync = value;
        }

        public string? DeviceId
        {
            get => deviceId;
            init => deviceId = value;
        }

        public override IWavePlayer CreateOutputDevice()
        {
            using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            // Without a DeviceId, the default render endpoint for Role is used; the enumerator and
            // the device wrapper are disposed when the method returns.
            using (var device = DeviceId is null ?
                enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, Role) :
                enumerator.GetDevice(DeviceId))
            {
                return new WasapiOut(device, ShareMode, UseEventSync, Latency);
            }
        }

        public static void VisitMMDevices(Action<NAudio.CoreAudioApi.MMDevice> visitor)
        {
            using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            // Only active render endpoints are visited, and each device is disposed after its
            // visitor call, so the visitor must not keep it.
            foreach (var d in enumerator.EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.DeviceState.Active))
            {
                using (d)
                {
                    visitor.Invoke(d);
                }
            }
        }
    }
}
