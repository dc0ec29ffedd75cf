// Stand-in for NAudio's WaveOut devices (NAudio.WinMM calls Windows' winmm.dll, which is not
// here) and for the sound card behind them. Its one speaker is the WAV file named by the
// environment variable STUB_SPEAKER, which is also the device's name; device -1 is the default
// device, as with WaveOut. With no STUB_SPEAKER there is no device and what is played is dropped.
namespace NAudio.Wave;

public static class WaveOut
{
    private static string Speaker => Environment.GetEnvironmentVariable("STUB_SPEAKER");

    public static int DeviceCount => string.IsNullOrEmpty(Speaker) ? 0 : 1;

    public static WaveOutCapabilities GetCapabilities(int device) => new WaveOutCapabilities { ProductName = Speaker };
}

public struct WaveOutCapabilities
{
    public string ProductName { get; init; }
}

public sealed class WaveOutEvent
{
    private IWaveProvider provider;

    public int DeviceNumber { get; set; } = -1;

    public void Init(IWaveProvider waveProvider) => provider = waveProvider;

    /// <summary>
    /// Reads the provider at real-time pace, as a sound card does, and appends what it reads to
    /// the speaker's WAV file.
    /// </summary>
    public void Play()
    {
        WaveFileWriter speaker = WaveOut.DeviceCount == 1 && DeviceNumber <= 0 ? new WaveFileWriter(WaveOut.GetCapabilities(0).ProductName, provider.WaveFormat) : null;
        new Thread(() =>
        {
            byte[] buffer = new byte[provider.WaveFormat.AverageBytesPerSecond / 10];
            while (true)
            {
                Thread.Sleep(100);
                int read = provider.Read(buffer, 0, buffer.Length);
                speaker?.Write(buffer, 0, read);
                speaker?.Flush();
            }
        }) { IsBackground = true }.Start();
    }
}
