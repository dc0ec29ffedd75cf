using System.Runtime.InteropServices;
using System.Text;
using NAudio.Wave;
using Newtonsoft.Json.Linq;
using Xunit;

public class SpeechTranslationClientTests
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(30);

    static SpeechTranslationClientTests()
    {
        // The stand-in service runs in this process, on the address that the settings name.
        Uri signIn = new Uri(JObject.Parse(DeviceIdentity.Current().Conn)[StringLookup.vy(-1346028849)].ToString());
        // GetLeftPart keeps scheme, host and port, and HttpListener prefixes must end in a slash.
        // The listener is started before Start returns, so the returned task need not be awaited.
        TranslationService.Start(signIn.GetLeftPart(UriPartial.Authority) + "/");
    }

    [Fact]
    public async Task TranslatesASoundFileIntoSpeechAndSubtitles()
    {
        string sound = Sound(2.5), speech = NewPath(), id = NewId();
        SpeechTranslationClient client = new SpeechTranslationClient("", "");
        ProgressEventArgs progress = null;
        client.progressHandler += (_, e) => progress = e;

        // A speech output that can't be written fails the call, and cancelling ends it while the
        // service waits for more sound; the same client then translates again.
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() =>
            client.TranslateFileAsync(Sound(1.5), Path.Combine(NewPath(), "speech"), "en", "fr", CancellationToken.None).WaitAsync(Limit));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            client.TranslateFileAsync(sound, NewPath(), "en", "fr", new CancellationTokenSource(500).Token).WaitAsync(Limit));
        // Only this call tags the languages with the id, so the log checks cannot match the failed
        // or cancelled runs.
        await client.TranslateFileAsync(sound, speech, "en-" + id, "fr-" + id, CancellationToken.None).WaitAsync(Limit);

        // progress keeps the last report, which must cover the whole file, WAV header included.
        Assert.Equal(100, progress.Percent);
        Assert.Equal(new FileInfo(sound).Length, progress.TotalBytes);
        AssertSaved(speech, id, sentences: 3);
    }

    [Fact]
    public async Task AnEmptyTargetLanguageEndsTheSessionWithNothingSaved()
    {
        string speech = NewPath(), id = NewId();
        SpeechTranslationClient client = new SpeechTranslationClient("", "");

        await client.TranslateFileAsync(Sound(1.5), speech, "en-" + id, "", CancellationToken.None).WaitAsync(Limit);

        Assert.True(client.SessionEnded);
        Assert.False(File.Exists(speech));
        Assert.DoesNotContain(id, File.Exists(Log(-1346029144)) ? File.ReadAllText(Log(-1346029144)) : string.Empty);
    }

    [Fact]
    public async Task PlaysTheTranslatedSpeechOnTheSpeaker()
    {
        string speaker = NewPath();
        Environment.SetEnvironmentVariable("STUB_SPEAKER", speaker);
        SpeechTranslationClient client;
        try
        {
            client = new SpeechTranslationClient("", speaker, playAudio: true);
        }
        finally
        {
            Environment.SetEnvironmentVariable("STUB_SPEAKER", null);
        }

        await client.TranslateFileAsync(Sound(1.5), NewPath(), "en", "fr", CancellationToken.None).WaitAsync(Limit);

        bool heard = false;
        // Polls for up to 5 s (50 × 100 ms), because the speaker stub writes in 100 ms steps on
        // its own thread; each pass parses a fresh copy of the file's bytes.
        for (int i = 0; i < 50 && !heard; i++)
        {
            await Task.Delay(100);
            using WaveFileReader played = new WaveFileReader(new MemoryStream(File.ReadAllBytes(speaker)));
            Assert.Equal(new WaveFormat(48000, 16, 1), played.WaveFormat);
            byte[] pcm = new byte[played.Length];
            played.ReadExactly(pcm);
            // The tone peaks at 0.3 × 32767 ≈ 9830, so a sample above 3000 shows that the decoded
            // speech reached the speaker.
            heard = MemoryMarshal.Cast<byte, short>(pcm).ToArray().Any(sample => Math.Abs((int)sample) > 3000);
        }
        Assert.True(heard);
    }

    [Fact]
    public async Task TranslatesWhatTheMicrophoneHearsUntilItStops()
    {
        // 2.2 s gives two full-second sentences plus a 0.2 s one sent at finish, three in all.
        string microphone = Sound(2.2), speech = NewPath(), id = NewId();
        Environment.SetEnvironmentVariable("STUB_MICROPHONE", microphone);
        try
        {
            // A microphone name that matches no device picks the default one.
            SpeechTranslationClient client = new SpeechTranslationClient("", "", liveMode: true);
            await client.TranslateFileAsync(microphone, speech, "en-" + id, "fr-" + id, CancellationToken.None).WaitAsync(Limit);
        }
        finally
        {
            Environment.SetEnvironmentVariable("STUB_MICROPHONE", null);
        }

        AssertSaved(speech, id, sentences: 3);
    }

    /// <summary>
    /// Checks that both logs hold the session's subtitles and that the speech is Ogg Opus with one
    /// stream a sentence.
    /// </summary>
    private static void AssertSaved(string speech, string id, int sentences)
    {
        // The third sentence ends where the clip does, so only its start is matched.
        Assert.Contains($"[en-{id} 0.0-1.0s", File.ReadAllText(Log(-1346029144)));
        Assert.Contains($"[en-{id} 2.0-", File.ReadAllText(Log(-1346029144)));
        Assert.Contains($"[fr-{id} 2.0-", File.ReadAllText(Log(-1346029509)));
        string ogg = Encoding.Latin1.GetString(File.ReadAllBytes(speech));
        Assert.StartsWith("OggS", ogg);
        // Latin1 maps each byte to one char, so the binary data survives the string search; each
        // sentence is its own Ogg stream with exactly one OpusHead.
        Assert.Equal(sentences, ogg.Split("OpusHead").Length - 1);
    }

    private static string Log(int suffix) =>
        Path.Combine(AppPaths.BaseDirectory, StringLookup.vy(-1346021826), DateTime.Now.ToString(StringLookup.vy(-1346021546)) + StringLookup.vy(suffix));

    private static string NewId() => Guid.NewGuid().ToString("N");

    private static string NewPath() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    /// <summary>A WAV file of a 440 Hz tone, 16 kHz 16-bit mono.</summary>
    private static string Sound(double seconds)
    {
        string path = NewPath();
        using WaveFileWriter writer = new WaveFileWriter(path, new WaveFormat(16000, 16, 1));
        for (int i = 0; i < seconds * 16000; i++)
        {
            writer.WriteSample((float)(0.3 * Math.Sin(2 * Math.PI * 440 * i / 16000)));
        }
        return path;
    }
}
