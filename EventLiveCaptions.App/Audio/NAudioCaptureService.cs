/*
 * Opens one or two WASAPI captures, buffers each, averages it to mono and resamples it to 16 kHz
 * float. On every buffer from the "clock" capture, it pulls the matching number of samples from
 * all sources, sums them, and raises level and 16-bit PCM events. Device ids carry the choice: a
 * plain id is a microphone, "loopback:" plus an output id is system audio, and "mix:" plus a
 * microphone id, "|" and an output id is both. StartAsync stops any earlier capture first.
 * _syncRoot guards the capture and source lists, which StopAsync clears while capture threads may
 * still be delivering data.
 */
using EventLiveCaptions.Core.Interfaces;
using EventLiveCaptions.Core.Models;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace EventLiveCaptions.Audio.Capture;

/// <summary>
/// Captures a microphone, the system audio (WASAPI loopback) or both mixed, and hands on 16 kHz
/// 16-bit mono buffers, the format Local Whisper takes.
/// </summary>
public sealed class NAudioCaptureService : IAudioCaptureService, IDisposable
{
    private const int OutputSampleRate = 16000;
    private const string LoopbackPrefix = "loopback:";
    private const string MixPrefix = "mix:";
    private static readonly AudioFormatInfo OutputFormat = new(OutputSampleRate, 16, 1);

    private readonly object _syncRoot = new();
    private readonly List<IWaveIn> _captures = [];
    private readonly List<ISampleProvider> _sources = [];
    /// <summary>
    /// Sample rate and frame size of the clock capture's own format, used to turn its byte counts
    /// into 16 kHz sample counts.
    /// </summary>
    private int _clockSampleRate;
    private int _clockBlockAlign;

    public event EventHandler<AudioBufferAvailableEventArgs>? AudioBufferAvailable;
    public event EventHandler<AudioLevelChangedEventArgs>? AudioLevelChanged;
    public event EventHandler<ProviderStatusChangedEventArgs>? StatusChanged;
    public event EventHandler? DeviceDisconnected;

    public bool IsCapturing { get; private set; }

    /// <summary>
    /// Lists every active microphone, then every active output as loopback, then, when a default
    /// output exists, each microphone again paired with that output. Index is the position within
    /// its own list, so a microphone and its mixed entry share one. All the work is synchronous and
    /// the returned task is already complete.
    /// </summary>
    public Task<IReadOnlyList<AudioInputDevice>> GetInputDevicesAsync(CancellationToken cancellationToken = default)
    {
        using var enumerator = new MMDeviceEnumerator();
        var microphones = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).ToArray();
        var outputs = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToArray();
        var devices = new List<AudioInputDevice>();
        devices.AddRange(microphones.Select((device, index) => CreateDevice(device.ID, device.FriendlyName, index, device, AudioInputKind.Microphone)));
        devices.AddRange(outputs.Select((device, index) => CreateDevice(LoopbackPrefix + device.ID, "System audio - " + device.FriendlyName, index, device, AudioInputKind.SystemAudio)));

        // Each microphone is offered mixed with the default output, the one the audience hears.
        if (enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
        {
            var defaultOutput = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            devices.AddRange(microphones.Select((device, index) => CreateDevice(
                MixPrefix + device.ID + "|" + defaultOutput.ID,
                device.FriendlyName + " + system audio",
                index,
                device,
                AudioInputKind.MicrophoneAndSystemAudio)));
        }

        return Task.FromResult<IReadOnlyList<AudioInputDevice>>(devices);
    }

    public async Task StartAsync(AudioInputDevice device, CancellationToken cancellationToken = default)
    {
        await StopAsync();
        using var enumerator = new MMDeviceEnumerator();
        // Splits the id back into its parts, e.g. "mix:A|B" gives microphone A and output B. A
        // system-audio entry has no microphone, and any other kind has no output.
        var (microphoneId, outputId) = device.Kind switch
        {
            AudioInputKind.SystemAudio => (null, device.Id[LoopbackPrefix.Length..]),
            AudioInputKind.MicrophoneAndSystemAudio => (device.Id[MixPrefix.Length..].Split('|')[0], device.Id[MixPrefix.Length..].Split('|')[1]),
            _ => (device.Id, (string?)null)
        };

        lock (_syncRoot)
        {
            // The first capture's buffers drive the output; a second source is padded with
            // silence, because loopback delivers nothing while nothing plays.
            if (microphoneId is not null)
            {
                AddCapture(new WasapiCapture(enumerator.GetDevice(microphoneId)), isClock: true);
            }

            if (outputId is not null)
            {
                // Loopback becomes the clock only when no microphone was added, that is, for
                // system audio alone.
                AddCapture(new WasapiLoopbackCapture(enumerator.GetDevice(outputId)), isClock: _sources.Count == 0);
            }

            foreach (var capture in _captures)
            {
                // Recording starts only after every capture and source has been added, so the
                // first clock buffer finds all sources in place.
                capture.StartRecording();
            }

            IsCapturing = true;
        }

        StatusChanged?.Invoke(this, new ProviderStatusChangedEventArgs($"Capturing {device.Name}."));
    }

    public Task StopAsync()
    {
        IWaveIn[] captures;
        lock (_syncRoot)
        {
            // Copied and cleared under the lock, so from here on OnClockDataAvailable finds no
            // sources and returns early.
            captures = [.. _captures];
            _captures.Clear();
            _sources.Clear();
            IsCapturing = false;
        }

        // Outside the lock: Dispose joins the capture thread, whose data handler takes the lock.
        foreach (var capture in captures)
        {
            // Unhooked before stopping, so a requested stop does not raise the error and
            // disconnect events in OnRecordingStopped.
            capture.RecordingStopped -= OnRecordingStopped;
            capture.StopRecording();
            capture.Dispose();
        }

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // StopAsync does all its work synchronously and returns a completed task, so waiting on it
        // here only waits for that work.
        StopAsync().GetAwaiter().GetResult();
    }

    private static AudioInputDevice CreateDevice(string id, string name, int index, MMDevice device, AudioInputKind kind)
    {
        // Channels and sample rate reported for the entry come from the device's shared-mode mix
        // format.
        var format = device.AudioClient.MixFormat;
        return new AudioInputDevice(id, name, index, format.Channels, format.SampleRate, kind);
    }

    private void AddCapture(IWaveIn capture, bool isClock)
    {
        // Each capture gets its own 2-second buffer, and new data is dropped once it is full. The
        // clock buffer returns only what it holds, while any other buffer pads with zeros, so a
        // silent loopback still yields a full block to add.
        var buffer = new BufferedWaveProvider(capture.WaveFormat)
        {
            DiscardOnBufferOverflow = true,
            ReadFully = !isClock,
            BufferDuration = TimeSpan.FromSeconds(2)
        };
        capture.DataAvailable += (_, args) =>
        {
            buffer.AddSamples(args.Buffer, 0, args.BytesRecorded);
            if (isClock)
            {
                // Only the clock capture triggers output, and only after its data is buffered, so
                // the read that follows includes it.
                OnClockDataAvailable(args.BytesRecorded);
            }
        };
        capture.RecordingStopped += OnRecordingStopped;
        if (isClock)
        {
            _clockSampleRate = capture.WaveFormat.SampleRate;
            _clockBlockAlign = capture.WaveFormat.BlockAlign;
        }

        _captures.Add(capture);
        // Chain per source: buffered bytes, read as float samples, averaged to mono, then
        // resampled to 16 kHz.
        _sources.Add(new WdlResamplingSampleProvider(new DownmixSampleProvider(buffer.ToSampleProvider()), OutputSampleRate));
    }

    private void OnClockDataAvailable(int bytesRecorded)
    {
        float[] samples;
        int read;
        lock (_syncRoot)
        {
            // Returns when a stop has cleared the sources or no clock format was recorded.
            if (_sources.Count == 0 || _clockBlockAlign == 0)
            {
                return;
            }

            // As many output samples as the clock capture just recorded, at 16 kHz; the other
            // source, if any, is mixed in by adding.
            var wanted = (int)((long)bytesRecorded / _clockBlockAlign * OutputSampleRate / _clockSampleRate);
            // Example: 3840 bytes from a 48 kHz stereo float capture (block align 8) is 480
            // frames, giving 480 × 16000 / 48000 = 160 samples; at least one sample is always
            // requested.
            samples = new float[Math.Max(wanted, 1)];
            read = _sources[0].Read(samples, 0, samples.Length);
            // Other sources are read for exactly as many samples as the clock source gave, so the
            // sum stays within what was read.
            var mixed = new float[Math.Max(read, 0)];
            foreach (var source in _sources.Skip(1))
            {
                source.Read(mixed, 0, mixed.Length);
                for (var i = 0; i < mixed.Length; i++)
                {
                    samples[i] += mixed[i];
                }
            }
        }

        // A read of zero raises no events.
        if (read <= 0)
        {
            return;
        }

        var pcm = new byte[read * 2];
        double peak = 0;
        double sumOfSquares = 0;
        for (var i = 0; i < read; i++)
        {
            // Summed sources can go past ±1, so samples are clamped before scaling; e.g. 0.5
            // becomes 16383.
            var sample = Math.Clamp(samples[i], -1f, 1f);
            peak = Math.Max(peak, Math.Abs(sample));
            sumOfSquares += sample * sample;
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(sample * short.MaxValue));
        }

        // Peak and RMS are measured on the clamped float samples, each between 0 and 1.
        AudioLevelChanged?.Invoke(this, new AudioLevelChangedEventArgs(peak, Math.Sqrt(sumOfSquares / read)));
        AudioBufferAvailable?.Invoke(this, new AudioBufferAvailableEventArgs(pcm, pcm.Length, OutputFormat));
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs args)
    {
        // A stop that was not asked for means the device went away or failed.
        IsCapturing = false;
        // A stop without an exception is still reported as an error, with a generic reason.
        StatusChanged?.Invoke(this, new ProviderStatusChangedEventArgs("Audio capture stopped: " + (args.Exception?.Message ?? "device unavailable."), isError: true));
        DeviceDisconnected?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Averages every channel into one, whatever the device's channel count.
    /// </summary>
    private sealed class DownmixSampleProvider(ISampleProvider source) : ISampleProvider
    {
        /// <summary>
        /// Grows to hold count frames of every channel and is never shrunk.
        /// </summary>
        private float[] _sourceBuffer = [];

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);

        public int Read(float[] buffer, int offset, int count)
        {
            var channels = source.WaveFormat.Channels;
            if (_sourceBuffer.Length < count * channels)
            {
                _sourceBuffer = new float[count * channels];
            }

            // Reads count frames' worth of interleaved samples, and the integer division drops any
            // partial trailing frame. For example, with stereo and count 160, up to 320 samples
            // are read and 160 frames come out.
            var frames = source.Read(_sourceBuffer, 0, count * channels) / channels;
            for (var frame = 0; frame < frames; frame++)
            {
                float sum = 0;
                for (var channel = 0; channel < channels; channel++)
                {
                    sum += _sourceBuffer[frame * channels + channel];
                }

                buffer[offset + frame] = sum / channels;
            }

            return frames;
        }
    }
}
