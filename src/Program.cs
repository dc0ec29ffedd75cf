if (args.Length < 6)
{
    Console.WriteLine("usage: dotnet run --project src -- <microphone> <speaker> <sound file> <speech output> <source language> <target language> [--play] [--live]");
    return 1;
}

bool play = args.Contains("--play");
SpeechTranslationClient client = new SpeechTranslationClient(args[0], args[1], play, liveMode: args.Contains("--live"));
client.progressHandler += (_, e) => Console.WriteLine($"sent {e.Percent:0.0}% of {e.TotalBytes} bytes");
using CancellationTokenSource cancellation = new CancellationTokenSource();
// The first Ctrl+C cancels the translation; a second one ends the program.
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = !cancellation.IsCancellationRequested;
    cancellation.Cancel();
};
try
{
    await client.TranslateFileAsync(args[2], args[3], args[4], args[5], cancellation.Token);
}
catch (OperationCanceledException)
{
    Console.WriteLine("cancelled");
    return 1;
}
// The speaker plays out up to ten seconds of buffered speech: wait for it before leaving.
if (play)
{
    await Task.Delay(TimeSpan.FromSeconds(10));
}
return 0;
