// Stand-in for the PortAudioSharp2 library, which NuGet does not serve here, and for the sound
// card behind it. Its one microphone is the WAV file (16 kHz, 16-bit, mono) named by the
// environment variable STUB_MICROPHONE: that path is the device's name, and the file's sound is
// what it hears. With no STUB_MICROPHONE there is no device.
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace PortAudioSharp;

public static class PortAudio
{
    private static string Microphone => Environment.GetEnvironmentVariable("STUB_MICROPHONE");

    public static int DeviceCount => string.IsNullOrEmpty(Microphone) ? 0 : 1;

    public static void Initialize()
    {
    }

    /// <summary>The microphone, or -1 when there is none.</summary>
    public static int DefaultInputDevice => DeviceCount - 1;

    /// <summary>An index with no device fails, as PortAudio has no device info for it.</summary>
    public static DeviceInfo GetDeviceInfo(int device) =>
        device == 0 && DeviceCount == 1
            ? new DeviceInfo { name = Microphone, defaultLowInputLatency = 0.01 }
            : throw new ArgumentOutOfRangeException(nameof(device), device, "no such device");
}

public struct DeviceInfo
{
    public string name;
    public double defaultLowInputLatency;
}

public enum SampleFormat
{
    Float32 = 1
}

public struct StreamParameters
{
    public int device;
    public int channelCount;
    public SampleFormat sampleFormat;
    public double suggestedLatency;
    public nint hostApiSpecificStreamInfo;
}

public enum StreamFlags
{
    NoFlag = 0
}

public enum StreamCallbackFlags
{
}

public enum StreamCallbackResult
{
    Continue,
    Complete,
    Abort
}

public struct StreamCallbackTimeInfo
{
}

/// <summary>
/// Hands the microphone's samples as Float32 to the callback, one buffer at a time at real-time
/// pace, and ends when the file does.
/// </summary>
public sealed class Stream
{
    public delegate StreamCallbackResult Callback(nint input, nint output, uint frameCount, ref StreamCallbackTimeInfo timeInfo, StreamCallbackFlags statusFlags, nint userData);

    private readonly ISampleProvider microphone;
    private readonly double sampleRate;
    private readonly uint framesPerBuffer;
    private readonly Callback callback;
    private readonly nint userData;
    private volatile bool stopped;

    public Stream(StreamParameters? inParams, StreamParameters? outParams, double sampleRate, uint framesPerBuffer, StreamFlags streamFlags, Callback callback, nint userData)
    {
        microphone = new WaveFileReader(PortAudio.GetDeviceInfo(inParams.Value.device).name).ToSampleProvider();
        this.sampleRate = sampleRate;
        this.framesPerBuffer = framesPerBuffer;
        this.callback = callback;
        this.userData = userData;
    }

    public bool IsActive { get; private set; }

    public void Start()
    {
        IsActive = true;
        new Thread(() =>
        {
            float[] samples = new float[framesPerBuffer];
            nint buffer = Marshal.AllocHGlobal(samples.Length * sizeof(float));
            StreamCallbackTimeInfo timeInfo = default;
            int read;
            while (!stopped && (read = microphone.Read(samples, 0, samples.Length)) > 0)
            {
                Thread.Sleep(TimeSpan.FromSeconds(read / sampleRate));
                Marshal.Copy(samples, 0, buffer, read);
                if (callback(buffer, nint.Zero, (uint)read, ref timeInfo, default, userData) != StreamCallbackResult.Continue)
                {
                    break;
                }
            }
            Marshal.FreeHGlobal(buffer);
            IsActive = false;
        }) { IsBackground = true }.Start();
    }

    public void Stop() => stopped = true;
}
