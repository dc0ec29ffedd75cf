// Stand-in for the cloud speech translation service and its sign-in, which can't be had here.
// Sign-in answers any POST with the settings the client reads and a fresh access key. The
// translation WebSocket takes 16 kHz 16-bit mono PCM and makes each full second a sentence: two
// subtitles computed from that audio (language, time span, loudness) and, as the translated
// speech, that same second encoded as its own Ogg Opus stream.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Concentus;
using Concentus.Enums;
using Data.Speech.Ast;
using Data.Speech.Common;
using Google.Protobuf;
using Type = Data.Speech.Event.Type;

public static class TranslationService
{
    private const int Rate = 16000;
    private const int BytesPerSecond = Rate * 2;
    // 20 ms frames.
    private const int FrameSize = Rate / 50;

    private static readonly ConcurrentDictionary<string, bool> issuedKeys = new ConcurrentDictionary<string, bool>();

    public static Task Main(string[] args) => Start(args[0]);

    /// <summary>Listens on <paramref name="prefix"/> at once and serves it until the process ends.</summary>
    public static Task Start(string prefix)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Console.WriteLine("translation stand-in listening on " + prefix);
        return Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                _ = Task.Run(() => Serve(context));
            }
        });
    }

    private static async Task Serve(HttpListenerContext context)
    {
        if (context.Request.HttpMethod == "POST")
        {
            string key = RandomText();
            issuedKeys[key] = true;
            JsonObject settings = new JsonObject
            {
                ["-1346028911"] = $"ws://{context.Request.Url.Authority}/",
                ["-1346028916"] = new JsonArray("translate"),
                ["-1346029189"] = new JsonArray("stand-in-resource"),
                ["-1346029204"] = new JsonArray("stand-in-app"),
                ["-1346029223"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(RandomText() + key + RandomText()))
            };
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(settings.ToJsonString()));
            context.Response.Close();
        }
        else if (context.Request.IsWebSocketRequest && issuedKeys.ContainsKey(context.Request.Headers["-1346029251"] ?? string.Empty))
        {
            await Translate((await context.AcceptWebSocketAsync(null)).WebSocket);
        }
        else
        {
            context.Response.StatusCode = 401;
            context.Response.Close();
        }
    }

    private static string RandomText() => RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 32);

    private static async Task Translate(WebSocket socket)
    {
        ReqParams languages = null;
        MemoryStream pending = new MemoryStream();
        long received = 0;
        long position = 0;
        byte[] buffer = new byte[65536];
        while (socket.State == WebSocketState.Open)
        {
            MemoryStream message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return;
            }

            TranslateRequest request = TranslateRequest.Parser.ParseFrom(message.ToArray());
            switch (request.Event)
            {
                case Type.StartSession:
                    Console.WriteLine(request);
                    languages = request.Request;
                    if (string.IsNullOrEmpty(languages?.SourceLanguage) || string.IsNullOrEmpty(languages.TargetLanguage))
                    {
                        await Send(socket, new TranslateResponse { Event = Type.SessionFailed });
                        await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "language missing", CancellationToken.None);
                        return;
                    }
                    await Send(socket, new TranslateResponse { Event = Type.SessionStarted });
                    break;
                case Type.TaskRequest:
                    received += request.SourceAudio.BinaryData.Length;
                    pending.Write(request.SourceAudio.BinaryData.Span);
                    while (pending.Length >= BytesPerSecond)
                    {
                        byte[] audio = pending.ToArray();
                        pending = new MemoryStream();
                        pending.Write(audio, BytesPerSecond, audio.Length - BytesPerSecond);
                        position = await SendSentence(socket, languages, audio[..BytesPerSecond], position);
                    }
                    break;
                case Type.FinishSession:
                    if (pending.Length > 0)
                    {
                        await SendSentence(socket, languages, pending.ToArray(), position);
                    }
                    await Send(socket, new TranslateResponse
                    {
                        Event = Type.UsageResponse,
                        ResponseMeta = new ResponseMeta { Billing = new Billing { DurationMsec = received * 1000 / BytesPerSecond } }
                    });
                    await Send(socket, new TranslateResponse { Event = Type.SessionFinished });
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "finished", CancellationToken.None);
                    return;
            }
        }
    }

    /// <summary>Sends one sentence made of <paramref name="audio"/>, which starts at sample <paramref name="position"/>, and returns where it ends.</summary>
    private static async Task<long> SendSentence(WebSocket socket, ReqParams languages, byte[] audio, long position)
    {
        short[] samples = MemoryMarshal.Cast<byte, short>(audio).ToArray();
        double loudness = Math.Sqrt(samples.Select(s => (double)s * s).DefaultIfEmpty().Average());
        string span = FormattableString.Invariant($"{position / (double)Rate:0.0}-{(position + samples.Length) / (double)Rate:0.0}s, loudness {loudness:0}]\n");
        await Send(socket, new TranslateResponse { Event = Type.SourceSubtitleEnd, Text = $"[{languages.SourceLanguage} {span}" });
        await Send(socket, new TranslateResponse { Event = Type.TranslationSubtitleEnd, Text = $"[{languages.TargetLanguage} {span}" });
        await Send(socket, new TranslateResponse { Event = Type.Ttsresponse, Data = ByteString.CopyFrom(OggOpus(samples)) });
        await Send(socket, new TranslateResponse { Event = Type.TtssentenceEnd });
        return position + samples.Length;
    }

    private static Task Send(WebSocket socket, TranslateResponse response) =>
        socket.SendAsync(response.ToByteArray(), WebSocketMessageType.Binary, endOfMessage: true, CancellationToken.None);

    /// <summary>
    /// Encodes the samples as one Ogg Opus stream: OpusHead and OpusTags first, then one 20 ms
    /// packet a page, the last page marked end of stream.
    /// </summary>
    private static byte[] OggOpus(short[] samples)
    {
        IOpusEncoder encoder = OpusCodecFactory.CreateEncoder(Rate, 1, OpusApplication.OPUS_APPLICATION_AUDIO);
        int serial = RandomNumberGenerator.GetInt32(int.MaxValue);
        int sequence = 0;
        MemoryStream ogg = new MemoryStream();
        void Page(byte[] packet, byte flags, long granule)
        {
            byte[] lacing = new byte[packet.Length / 255 + 1];
            Array.Fill(lacing, (byte)255);
            lacing[^1] = (byte)(packet.Length % 255);
            byte[] page = new byte[27 + lacing.Length + packet.Length];
            "OggS"u8.CopyTo(page);
            page[5] = flags;
            BinaryPrimitives.WriteInt64LittleEndian(page.AsSpan(6), granule);
            BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(14), serial);
            BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(18), sequence++);
            page[26] = (byte)lacing.Length;
            lacing.CopyTo(page, 27);
            packet.CopyTo(page, 27 + lacing.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(22), Crc(page));
            ogg.Write(page);
        }

        // Version 1, one channel, the encoder's lookahead as pre-skip (in 48 kHz samples), 16000 Hz
        // input, no gain, mapping family 0.
        byte[] head = [.. "OpusHead"u8, 1, 1, 0, 0, 0x80, 0x3E, 0, 0, 0, 0, 0];
        BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(10), (ushort)(encoder.Lookahead * 48000 / Rate));
        Page(head, 2, 0);
        Page([.. "OpusTags"u8, 8, 0, 0, 0, .. "stand-in"u8, 0, 0, 0, 0], 0, 0);
        int frames = (samples.Length + FrameSize - 1) / FrameSize;
        for (int frame = 0; frame < frames; frame++)
        {
            short[] pcm = new short[FrameSize];
            samples.AsSpan(frame * FrameSize, Math.Min(FrameSize, samples.Length - frame * FrameSize)).CopyTo(pcm);
            byte[] packet = new byte[1275];
            int length = encoder.Encode(pcm, FrameSize, packet, packet.Length);
            // Granule positions count 48 kHz samples, 960 a frame.
            Page(packet[..length], (byte)(frame == frames - 1 ? 4 : 0), (frame + 1) * 960L);
        }
        return ogg.ToArray();
    }

    /// <summary>Ogg's CRC-32: polynomial 0x04C11DB7, no reflection, starting at 0.</summary>
    private static uint Crc(byte[] page)
    {
        uint crc = 0;
        foreach (byte value in page)
        {
            crc ^= (uint)value << 24;
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
            }
        }
        return crc;
    }
}
