using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using Data.Speech.Ast;
using Data.Speech.Common;
using Google.Protobuf;
using PortAudioSharp;
using Type = Data.Speech.Event.Type;

public sealed partial class SpeechTranslationClient
{
    /// <summary>Creates the folder that SaveLogs writes the subtitle logs into.</summary>
    private void CreateLogFolder()
    {
        Directory.CreateDirectory(Path.Combine(basePath, StringLookup.vy(-1346021826)));
    }

    /// <summary>Starts the player that feeds the speaker from audioQueue.</summary>
    private void StartPlayback()
    {
        _ = Task.Run(PlaybackLoopAsync);
    }

    /// <summary>
    /// Live mode: captures the microphone in 100 ms buffers and sends each as 16-bit little-endian
    /// PCM, while responses go on being processed. Capture stops when the token is cancelled, the
    /// session ends or the input stream ends; then, unless the token is cancelled or the session has
    /// ended, FinishSession is sent so the service finishes the session.
    /// </summary>
    private void StartLiveCapture(WebSocket webSocket, string sessionId, CancellationToken token)
    {
        BlockingCollection<byte[]> captured = new BlockingCollection<byte[]>();
        // 16000 Hz, as the session start declares, in buffers of 1600 frames (100 ms).
        inputStream = new PortAudioSharp.Stream(inputParameters, null, 16000, 1600, StreamFlags.NoFlag,
            (input, output, frameCount, ref timeInfo, statusFlags, userData) =>
            {
                float[] samples = new float[frameCount];
                Marshal.Copy(input, samples, 0, samples.Length);
                byte[] pcm = new byte[samples.Length * 2];
                for (int i = 0; i < samples.Length; i++)
                {
                    BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), (short)(Math.Clamp(samples[i], -1f, 1f) * short.MaxValue));
                }
                captured.Add(pcm);
                return StreamCallbackResult.Continue;
            }, nint.Zero);
        inputStream.Start();
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested && !SessionEnded && (inputStream.IsActive || captured.Count > 0))
            {
                if (captured.TryTake(out byte[] pcm, 100))
                {
                    await SendAudioRequest(webSocket, sessionId, pcm, pcm.Length, token);
                }
            }
            inputStream.Stop();
            if (!token.IsCancellationRequested && !SessionEnded)
            {
                TranslateRequest finishRequest = new TranslateRequest
                {
                    RequestMeta = new RequestMeta { SessionID = sessionId },
                    Event = Type.FinishSession
                };
                await webSocket.SendAsync(finishRequest.ToByteArray(), WebSocketMessageType.Binary, endOfMessage: true, CancellationToken.None);
            }
        });
    }
}
