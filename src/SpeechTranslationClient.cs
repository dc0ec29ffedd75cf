/*
 * Runs one speech-translation session over a WebSocket. It reads 16 kHz mono audio from a file (or
 * captures it live) and sends it as protobuf requests, then collects the source and target
 * subtitles and the synthesized speech that come back, and can play that speech through NAudio.
 * TranslateFileAsync signs in, connects and sends StartSession, then runs two loops at once.
 * ReceiveLoopAsync parses each binary message into responseQueue, and ProcessResponsesAsync drains
 * the queue and acts on each event type. The SessionStarted event starts the upload and
 * FinishSession, and the public SessionEnded flag stops every loop. Finished speech sentences pass
 * through audioQueue to PlaybackLoopAsync, which decodes them into the playback buffer the
 * constructor opened.
 */
using Concentus.Oggfile;
using Concentus.Structs;
using Data.Speech.Ast;
using Data.Speech.Common;
using Data.Speech.Event;
using Data.Speech.Understanding;
using Google.Protobuf;
using NAudio.Wave;
using Newtonsoft.Json.Linq;
using PortAudioSharp;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Timer = System.Timers.Timer;
using Type = Data.Speech.Event.Type;

public sealed partial class SpeechTranslationClient
{
    public delegate void ProgressHandler(object sender, ProgressEventArgs e);

    /// <summary>
    /// Receives the billing metadata, as text, of each UsageResponse.
    /// </summary>
    private readonly BlockingCollection<string> billingQueue = new BlockingCollection<string>();

    private readonly CancellationTokenSource cancellationSource = new CancellationTokenSource();

    public event ProgressHandler progressHandler;

    private string basePath = AppPaths.BaseDirectory;

    private ClientWebSocket socket = new ClientWebSocket();

    /// <summary>
    /// Filled by ReceiveLoopAsync through ParseResponse and drained by ProcessResponsesAsync. It is
    /// recreated for each session because CompleteAdding on a BlockingCollection cannot be undone.
    /// </summary>
    private BlockingCollection<TranslateResponse> responseQueue = new BlockingCollection<TranslateResponse>();

    /// <summary>
    /// Holds whole Ogg Opus sentence streams, each rewound to position 0, for PlaybackLoopAsync to
    /// decode. Unlike responseQueue, it is not recreated per session.
    /// </summary>
    private BlockingCollection<MemoryStream> audioQueue = new BlockingCollection<MemoryStream>();

    /// <summary>
    /// Gathers the speech bytes of the current sentence while playAudio is set, and is swapped for
    /// a new stream once the sentence is queued.
    /// </summary>
    private MemoryStream sentenceAudio = new MemoryStream();

    /// <summary>
    /// Stop flag shared by the upload, receive, processing and playback loops. It is set on session
    /// failure, cancel or finish, on an upload error, and when responseQueue can no longer be taken
    /// from.
    /// </summary>
    public bool SessionEnded;

    private bool playAudio;

    private bool secondaryOption = true;

    private bool liveMode;

    private StringBuilder sourceText = new StringBuilder();

    private StringBuilder targetText = new StringBuilder();

    /// <summary>
    /// Gathers all speech bytes of the session whether or not playAudio is set; SaveLogs writes it
    /// out whole.
    /// </summary>
    private MemoryStream ttsAudio = new MemoryStream();

    private Action<int, int, int, string, decimal, int> statusCallback;

    private int firstValue;

    private int secondValue;

    private OpusDecoder opusDecoder;

    private WaveOutEvent waveOut;

    private BufferedWaveProvider playbackBuffer;

    private StreamParameters inputParameters;

    private PortAudioSharp.Stream inputStream;

    private Stopwatch stopwatch;

    private Timer timer;

    /// <summary>
    /// Devices are matched by exact name: the input through PortAudio and the output through
    /// WaveOut. An unmatched output name leaves DeviceNumber at -1, which NAudio treats as the
    /// default output device.
    /// </summary>
    public SpeechTranslationClient(string inputDeviceName, string outputDeviceName, bool playAudio = false, bool secondaryOption = true, bool liveMode = false)
    {
        this.playAudio = playAudio;
        this.secondaryOption = secondaryOption;
        this.liveMode = liveMode;
        CreateLogFolder();
        StartPlayback();


        // PortAudio must be initialized before DeviceCount and GetDeviceInfo can be used.
        PortAudioSharp.PortAudio.Initialize();
        int deviceIndex;
        int inputDevice = -1;
        for (deviceIndex = 0; deviceIndex < PortAudioSharp.PortAudio.DeviceCount; deviceIndex++)
        {
            if (PortAudioSharp.PortAudio.GetDeviceInfo(deviceIndex).name == inputDeviceName)
            {
                inputDevice = deviceIndex;
                break;
            }
        }

        // If no input name matched, the default input device is used; with no input device at all
        // inputDevice stays -1 and no device info is looked up for it.
        if (inputDevice == -1)
        {
            inputDevice = PortAudioSharp.PortAudio.DefaultInputDevice;
        }

        int outputDevice;
        // With no input device, inputInfo stays default, so its name is null and the suggested
        // latency is 0.
        DeviceInfo inputInfo = inputDevice == -1 ? default : PortAudioSharp.PortAudio.GetDeviceInfo(inputDevice);
        WaveOutCapabilities capabilities, selectedCapabilities;
        Console.WriteLine(StringLookup.vy(-1346029536) + inputDevice + StringLookup.vy(-1346029558) + inputInfo.name + StringLookup.vy(-1346021472));
        inputParameters = default(StreamParameters);
        inputParameters.device = inputDevice;
        // Mono 32-bit float capture parameters are stored here for later use; no input stream is
        // opened in the constructor.
        inputParameters.channelCount = 1;
        inputParameters.sampleFormat = SampleFormat.Float32;
        inputParameters.suggestedLatency = inputInfo.defaultLowInputLatency;
        inputParameters.hostApiSpecificStreamInfo = nint.Zero;
        //Start Speaker
        outputDevice = -1;
        for (int index = 0; index < WaveOut.DeviceCount; index++)
        {
            capabilities = WaveOut.GetCapabilities(index);
            if (capabilities.ProductName == outputDeviceName)
            {
                outputDevice = index;
                selectedCapabilities = WaveOut.GetCapabilities(outputDevice);
                Console.WriteLine(selectedCapabilities.ProductName);
                break;
            }
        }

        waveOut = new WaveOutEvent
        {
            DeviceNumber = outputDevice
        };
        // 48 kHz 16-bit mono matches the 48000 target rate requested in StartSession and the
        // output of OpusDecoder(48000, 1). Ten seconds here is 48000 * 2 * 10 = 960000 bytes.
        playbackBuffer = new BufferedWaveProvider(new WaveFormat(48000, 16, 1))
        {
            BufferDuration = TimeSpan.FromSeconds(10.0)
        };
        waveOut.Init(playbackBuffer);
        waveOut.Play();
    }

    /// <summary>
    /// Sends the file in chunkSize pieces, one TaskRequest each. With the 3200 used by
    /// TranslateFileAsync, a chunk is 1600 samples of 16 kHz 16-bit mono, which is 100 ms; that
    /// matches the delay in SendAudioRequest, so the upload runs at about real time. An empty file
    /// sends nothing and reports no progress, so totalBytes is never 0 in the division.
    /// </summary>
    private async Task SendFile(string filePath, int chunkSize, WebSocket webSocket, string sessionId, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        FileInfo fileInfo = new FileInfo(filePath);
        long totalBytes = fileInfo.Length;
        long sentBytes = 0L;
        using FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
        byte[] buffer = new byte[chunkSize];
        int bytesRead;

        // The loop stops at end of file, as soon as SessionEnded is set or when the token is
        // cancelled, so a failed or cancelled session stops the upload partway.
        while ((bytesRead = await fileStream.ReadAsync(buffer, 0, buffer.Length)) > 0 && !SessionEnded)
        {
            await SendAudioRequest(webSocket, sessionId, buffer, bytesRead, token);
            token.ThrowIfCancellationRequested();
            sentBytes += bytesRead;
            // Percent is cumulative: a 6400-byte file reports 50 after the first chunk and 100
            // after the second.
            progressHandler?.Invoke(this, new ProgressEventArgs
            {
                Stage = ProgressStage.Upload,
                TotalBytes = totalBytes,
                Percent = (double)sentBytes * 100 / totalBytes
            });
        }
    }

    /// <summary>
    /// Checks Count before Take so it never blocks on an empty queue and can still see
    /// SessionEnded. Each sentence gets its own decoder because each one is a separate Ogg stream.
    /// </summary>
    private async Task PlaybackLoopAsync()
    {
        while (!SessionEnded)
        {
            try
            {
                if (audioQueue.Count > 0)
                {
                    MemoryStream sentence = audioQueue.Take();
                    OpusDecoder decoder = new OpusDecoder(48000, 1);

                    var oggStream = new OpusOggReadStream(decoder, sentence);
                    int packetCount = 0;
                    long totalBytes = 0L;
                    while (oggStream.HasNextPacket)
                    {
                        short[] samples = oggStream.DecodeNextPacket();

                        // A null sample array yields no audio, so the packet is skipped and not
                        // counted.
                        if (samples == null)
                        {
                            continue;
                        }

                        packetCount += 1;
                        // BlockCopy copies the sample memory as-is, giving 16-bit PCM in machine
                        // byte order; for example, 960 samples (20 ms at 48 kHz) become 1920
                        // bytes.
                        byte[] pcm = new byte[samples.Length * 2];
                        Buffer.BlockCopy(samples, 0, pcm, 0, pcm.Length);

                        // Waits in 50 ms steps until the packet fits, because a
                        // BufferedWaveProvider whose DiscardOnBufferOverflow is left false throws
                        // when it is full. The wait also stops when the session ends.
                        while (playbackBuffer.BufferedBytes >= playbackBuffer.BufferLength - pcm.Length)
                        {
                            await Task.Delay(50);
                            if (SessionEnded)
                            {
                                break;
                            }
                        }

                        playbackBuffer.AddSamples(pcm, 0, pcm.Length);
                        totalBytes += pcm.Length;
                    }
                }
            }
            catch (Exception)
            {
                // Any decode or buffer error ends the playback loop for good, not just the current
                // sentence.
                break;
            }
        }
    }

    /// <summary>
    /// Copies only the first chunkLength bytes, so a short final read does not send the stale tail
    /// of the reused buffer. Cancellation is swallowed here, and SendFile's own token check raises
    /// it afterwards; other errors reach FinishSessionAsync, which ends the session.
    /// </summary>
    private async Task SendAudioRequest(WebSocket webSocket, string sessionId, byte[] audioChunk, int chunkLength, CancellationToken token)
    {
        try
        {
            token.ThrowIfCancellationRequested();
            TranslateRequest request = new TranslateRequest
            {
                RequestMeta = new RequestMeta
                {
                    SessionID = sessionId
                },
                Event = Type.TaskRequest,
                SourceAudio = new Audio
                {
                    BinaryData = ByteString.CopyFrom(audioChunk, 0, chunkLength)
                }
            };
            await webSocket.SendAsync(new ArraySegment<byte>(request.ToByteArray()), WebSocketMessageType.Binary, endOfMessage: true, token);
            // This 100 ms pause paces the upload to the audio length of a 3200-byte chunk.
            await Task.Delay(100);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            throw;
        }
    }

    private async Task ParseResponse(byte[] responseBytes)
    {
        try
        {
            // Each complete WebSocket message is parsed as one TranslateResponse; a message that
            // fails to parse or to queue is dropped.
            TranslateResponse response = TranslateResponse.Parser.ParseFrom(responseBytes);
            responseQueue.Add(response);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns only after both loops have ended and the socket is closed if it is still open.
    /// Per-session results go to the log files rather than to the return value.
    /// </summary>
    public async Task TranslateFileAsync(string filePath, string logFileName, string sourceLanguage, string targetLanguage, CancellationToken token)
    {
        string context = ConfigStore.Get(StringLookup.vy(-1346020830));
        Corpus corpus = new Corpus();
        corpus.Context = string.Empty;
        // A non-empty configured context is sent as the corpus in the session's request
        // parameters.
        if (context != string.Empty)
        {
            corpus.Context = context;
        }

        token.ThrowIfCancellationRequested();
        SessionController session = new SessionController();
        AuthClient auth = new AuthClient(CredentialProvider.UserName(), CredentialProvider.Password());
        JObject connection = JObject.Parse(DeviceIdentity.Current().Conn);
        // Signs in with three values from the device's connection JSON. The returned settings give
        // the host, the path, the resource id and the app key, the last three as JSON string
        // arrays whose first element is used, plus a Base64 key.
        JObject settings = auth.SignIn(connection[StringLookup.vy(-1346028849)].ToString(), connection[StringLookup.vy(-1346028876)].ToString(), connection[StringLookup.vy(-1346028904)].ToString());
        session.mj();
        string host = settings[StringLookup.vy(-1346028911)].ToString();
        string path = JsonSerializer.Deserialize<string[]>(settings[StringLookup.vy(-1346028916)].ToString())[0];
        string resourceId = JsonSerializer.Deserialize<string[]>(settings[StringLookup.vy(-1346029189)].ToString())[0];
        string appKey = JsonSerializer.Deserialize<string[]>(settings[StringLookup.vy(-1346029204)].ToString())[0];
        byte[] encodedKey = Convert.FromBase64String(settings[StringLookup.vy(-1346029223)].ToString());
        string decodedKey = Encoding.UTF8.GetString(encodedKey);
        // The access key is the 32 characters at the middle of the decoded text: for 40 characters
        // the start is (40 - 32) / 2 = 4, covering characters 4 to 35. Text shorter than 32
        // characters makes Substring throw.
        int keyStart = (decodedKey.Length - 32) / 2;
        string accessKey = decodedKey.Substring(keyStart, 32);
        int chunkSize = 3200;
        string url = host + StringLookup.vy(-1346021464) + path;
        bool sessionStarted = false;
        // Per-session state is reset here, the socket, response queue and sentenceAudio included,
        // so the same client can translate again.
        SessionEnded = false;
        socket = new ClientWebSocket();
        responseQueue = new BlockingCollection<TranslateResponse>();
        sentenceAudio = new MemoryStream();
        sourceText = new StringBuilder();
        targetText = new StringBuilder();
        ttsAudio = new MemoryStream();
        string sessionId = Guid.NewGuid().ToString();
        socket.Options.SetRequestHeader(StringLookup.vy(-1346029239), appKey);
        socket.Options.SetRequestHeader(StringLookup.vy(-1346029251), accessKey);
        socket.Options.SetRequestHeader(StringLookup.vy(-1346029276), resourceId);
        socket.Options.SetRequestHeader(StringLookup.vy(-1346029300), Guid.NewGuid().ToString());
        // Connecting uses CancellationToken.None, so the caller's token cannot abort the connect
        // itself.
        await socket.ConnectAsync(new Uri(url), CancellationToken.None);

        // The source audio is declared as 16 kHz, 16-bit mono to match the uploaded chunks, and
        // the target rate as 48000 to match the playback buffer.
        TranslateRequest request = new TranslateRequest
        {
            RequestMeta = new RequestMeta
            {
                SessionID = sessionId
            },
            Event = Type.StartSession,
            User = new User
            {
                Uid = DeviceIdentity.Current().MacAddress,
                Did = StringLookup.vy(-1346029069)
            },
            SourceAudio = new Audio
            {
                Format = StringLookup.vy(-1346029075),
                Rate = 16000,
                Bits = 16,
                Channel = 1
            },
            TargetAudio = new Audio
            {
                Format = StringLookup.vy(-1346029081),
                Rate = 48000
            },
            Request = new ReqParams
            {
                Mode = StringLookup.vy(-1346029098),
                SourceLanguage = sourceLanguage,
                TargetLanguage = targetLanguage,
                Corpus = corpus
            }
        };
        await socket.SendAsync(new ArraySegment<byte>(request.ToByteArray()), WebSocketMessageType.Binary, endOfMessage: true, token);

        using CancellationTokenSource receiveCancel = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Both loops must end before the method goes on. Each one's finally unblocks the other:
        // ending the processing cancels the receive, and ending the receive completes the queue.
        Task processTask = Task.Run(ProcessResponsesAsync);
        Task receiveTask = Task.Run(ReceiveLoopAsync);
        await Task.WhenAll(processTask, receiveTask);

        // Closes only when still open, since the service may already have closed the socket.
        if (socket.State == WebSocketState.Open)
        {
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, StringLookup.vy(-1346029120), CancellationToken.None);
        }

        // SessionStarted is handled before the switch. The upload runs on a task that is not
        // awaited, so responses keep being processed while audio is still being sent.
        async Task ProcessResponsesAsync()
        {
            try
            {
                while (!SessionEnded)
                {
                    token.ThrowIfCancellationRequested();
                    TranslateResponse response;
                    try
                    {
                        // Take blocks until a response arrives. Once adding is complete and the
                        // queue is empty, it throws, and the catch below ends the session.
                        response = responseQueue.Take();
                    }
                    catch
                    {
                        SessionEnded = true;
                        break;
                    }

                    Type type = response.Event;
                    if (type == Type.SessionStarted)
                    {
                        sessionStarted = true;
                        _ = Task.Run(FinishSessionAsync);
                        continue;
                    }

                    switch (type)
                    {
                        case Type.SourceSubtitleEnd:
                            //Write Source Subtitle into the  text file
                            sourceText.Append(response.Text);
                            continue;
                        case Type.TranslationSubtitleEnd:
                            //Write Target Subtitle into the  text file
                            targetText.Append(response.Text);
                            continue;
                        // The speech bytes always go to ttsAudio, and also to the current sentence
                        // when playback is enabled.
                        case Type.Ttsresponse:

                            //Write Received Byes as Audio into File
                            ttsAudio.Write(response.Data.ToByteArray());

                            if (playAudio)
                            {
                                sentenceAudio.Write(response.Data.ToByteArray());
                            }

                            continue;
                        case Type.TtssentenceEnd:

                            if (playAudio)
                            {
                                // A sentence is queued only on an empty end marker with buffered
                                // audio, rewound so the player reads it from its start; after
                                // queuing, a new stream replaces the old one so the player owns the
                                // queued stream.
                                if (response.Data.Length == 0 && sentenceAudio.Length > 0)
                                {
                                    sentenceAudio.Position = 0;
                                    audioQueue.Add(sentenceAudio);
                                    sentenceAudio = new MemoryStream();
                                }
                            }

                            continue;
                        case Type.UsageResponse:
                            // The billing metadata is queued as text for each usage event.
                            billingQueue.Add(response.ResponseMeta.Billing.ToString());
                            continue;
                        case Type.SessionFailed:
                            SessionEnded = true;
                            continue;
                        case Type.SessionCanceled:
                            SessionEnded = true;
                            continue;
                        case Type.SessionFinished:

                            // Logs are saved only when some TTS audio arrived; a session with
                            // subtitles but no speech writes nothing. Saving is awaited, so its
                            // errors reach the caller.
                            if (ttsAudio.Length > 0)
                            {
                                await SaveLogs(logFileName);
                            }

                            SessionEnded = true;
                            continue;
                    }
                }
            }
            finally
            {
                // The receive stops too, even if the service keeps the socket open.
                receiveCancel.Cancel();
            }
        }

        // Messages larger than the 64 KiB buffer arrive in pieces that are joined in message until
        // EndOfMessage. For example, a 150000-byte message comes as 65536 + 65536 + 18928 bytes.
        async Task ReceiveLoopAsync()
        {
            try
            {
                token.ThrowIfCancellationRequested();
                byte[] buffer = new byte[65536];
                while (!SessionEnded && socket.State == WebSocketState.Open)
                {
                    using MemoryStream message = new MemoryStream();
                    int received = 0;
                    while (true)
                    {
                        // Receive stops when the token is cancelled or responses stop being
                        // processed.
                        WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, 0, buffer.Length), receiveCancel.Token);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // The service closes right after its last response: the responses still
                            // queued are processed first, and the session ends there.
                            responseQueue.CompleteAdding();
                            break;
                        }

                        message.Write(buffer, 0, result.Count);
                        received += result.Count;
                        if (result.EndOfMessage)
                        {
                            break;
                        }
                    }
                    // Checked after a whole message is read, so a message that completes after the
                    // session ended is not parsed.
                    if (SessionEnded)
                    {
                        break;
                    }

                    byte[] data = message.ToArray();
                    await ParseResponse(data);
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // The receive was stopped because responses are no longer processed.
            }
            finally
            {
                // However the receive ends, Take no longer waits for responses.
                responseQueue.CompleteAdding();
            }
        }

        // In live mode audio comes from StartLiveCapture instead of the file, and no FinishSession is
        // sent from here.
        async Task FinishSessionAsync()
        {
            // Uploads the file and then sends FinishSession, but only if the session is still
            // running, to mark the end of the audio.
            try
            {
                token.ThrowIfCancellationRequested();
                if (liveMode)
                {
                    StartLiveCapture(socket, sessionId, token);
                    return;
                }

                await SendFile(filePath, chunkSize, socket, sessionId, token);
                if (!SessionEnded)
                {
                    TranslateRequest finishRequest = new TranslateRequest
                    {
                        RequestMeta = new RequestMeta
                        {
                            SessionID = sessionId
                        },
                        Event = Type.FinishSession
                    };
                    await socket.SendAsync(new ArraySegment<byte>(finishRequest.ToByteArray()), WebSocketMessageType.Binary, endOfMessage: true, token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                // Any other upload or send failure ends the session, while cancellation is
                // swallowed.
                SessionEnded = true;
            }
        }
    }

    /// <summary>
    /// Writes all speech audio to outputPath, replacing any file already there. It then appends the
    /// source and target subtitles, each under a header and timestamp, to two files named from the
    /// current time in a subfolder of basePath. AppendAllText creates the file if needed, but not
    /// the folder.
    /// </summary>
    private async Task SaveLogs(string outputPath)
    {
        await File.WriteAllBytesAsync(outputPath, ttsAudio.ToArray());
        string fileName = string.Empty;
        string content = string.Empty;
        DateTime dateTime = DateTime.Now;
        fileName = dateTime.ToString(StringLookup.vy(-1346021546))
            + StringLookup.vy(-1346029144);
        string sourcePath = Path.Combine(basePath, StringLookup.vy(-1346021826), fileName);
        string sourceHeader = StringLookup.vy(-1346029158);
        content = sourceHeader
            + $"{StringLookup.vy(-1346029462)}{DateTime.Now.ToString(StringLookup.vy(-1346021249))}{StringLookup.vy(-1346029481)}"
            + $"{sourceText.ToString()}"
            + StringLookup.vy(-1346029504);
        File.AppendAllText(sourcePath, content, System.Text.Encoding.UTF8);
        // The time is read again, so the target file name comes from a second clock reading.
        dateTime = DateTime.Now;
        fileName = dateTime.ToString(StringLookup.vy(-1346021546))
            + StringLookup.vy(-1346029509);
        string targetPath = Path.Combine(basePath, StringLookup.vy(-1346021826), fileName);
        string targetHeader = StringLookup.vy(-1346029158);
        content = targetHeader
            + $"{StringLookup.vy(-1346029462)}{DateTime.Now.ToString(StringLookup.vy(-1346021249))}{StringLookup.vy(-1346029481)}"
            + $"{targetText.ToString()}"
            + StringLookup.vy(-1346029504);
        File.AppendAllText(targetPath, content, System.Text.Encoding.UTF8);
    }
}
