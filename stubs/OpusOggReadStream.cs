// Small working replacement for the Concentus.OggFile package, which NuGet does not serve here:
// it reads the Ogg pages of an Ogg Opus stream and decodes its audio packets with the real
// Concentus decoder.
using System.Text;
using Concentus.Structs;

namespace Concentus.Oggfile;

public sealed class OpusOggReadStream
{
    // 120 ms at 48 kHz, the longest an Opus packet lasts.
    private const int MaxFrameSize = 5760;

    private readonly OpusDecoder decoder;
    private readonly Stream stream;
    private readonly Queue<byte[]> packets = new Queue<byte[]>();
    private MemoryStream packet = new MemoryStream();

    /// <summary>The stream is read from where it stands.</summary>
    public OpusOggReadStream(OpusDecoder decoder, Stream stream)
    {
        this.decoder = decoder;
        this.stream = stream;
    }

    public bool HasNextPacket
    {
        get
        {
            while (packets.Count == 0 && ReadPage())
            {
            }
            return packets.Count > 0;
        }
    }

    /// <summary>
    /// The next packet's 16-bit samples; null for the OpusHead and OpusTags headers and past the
    /// end.
    /// </summary>
    public short[] DecodeNextPacket()
    {
        if (!HasNextPacket)
        {
            return null;
        }
        byte[] data = packets.Dequeue();
        string magic = data.Length >= 8 ? Encoding.ASCII.GetString(data, 0, 8) : string.Empty;
        if (magic == "OpusHead" || magic == "OpusTags")
        {
            return null;
        }
        short[] samples = new short[MaxFrameSize * decoder.NumChannels];
        int frames = decoder.Decode(data, samples, MaxFrameSize);
        return samples[..(frames * decoder.NumChannels)];
    }

    /// <summary>
    /// Reads one page: its 27-byte header, its segment table, then its segments. A lacing value
    /// under 255 ends a packet; a packet may go on across lacing values of 255 and across pages.
    /// </summary>
    private bool ReadPage()
    {
        byte[] header = new byte[27];
        if (stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length
            || Encoding.ASCII.GetString(header, 0, 4) != "OggS")
        {
            return false;
        }
        byte[] lacing = new byte[header[26]];
        stream.ReadExactly(lacing);
        foreach (byte size in lacing)
        {
            byte[] segment = new byte[size];
            stream.ReadExactly(segment);
            packet.Write(segment);
            if (size < 255)
            {
                packets.Enqueue(packet.ToArray());
                packet = new MemoryStream();
            }
        }
        return true;
    }
}
