using System.IO;

namespace DalleRia;

// The codec a Keyframe is encoded with; decides both its NAL-unit syntax and its content type.
public enum KeyframeCodec
{
    H264,
    Hevc,
}

// One independently decodable access unit — parameter sets plus an intra picture — and the codec it is encoded with.
public sealed record Keyframe(KeyframeCodec Codec, byte[] Data)
{
    public string ContentType => Codec == KeyframeCodec.Hevc ? "video/hevc" : "video/h264";
    public string FileExtension => Codec == KeyframeCodec.Hevc ? "hevc" : "h264";
}

/// <summary>
/// Finds the first completed intra picture at or after a position in an MPEG-TS recording.
/// </summary>
public static class KeyframeExtractor
{
    private const int PacketSize = 188;
    private const int HeadSize = 4 * 1024 * 1024;
    private const int WindowSize = 32 * 1024 * 1024;
    private const int MaxPesSize = 8 * 1024 * 1024;

    /// <summary>fraction is the position in the file as 0-1; null when no keyframe is found.</summary>
    public static Keyframe? Extract(string path, double fraction)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            long length = stream.Length;
            if (length <= 10 * PacketSize) return null;

            var demuxer = new Demuxer();
            // The head pass only learns the PAT, the PMT and the newest parameter sets, and never
            // produces a result.
            demuxer.Feed(Read(stream, 0, (int)Math.Min(HeadSize, length)), findKeyframe: false);
            demuxer.ResetPes(); // the head window only teaches the demuxer the PID layout and parameter sets

            long offset = (long)(length * Math.Clamp(fraction, 0, 1));
            // Keeps at least MaxPesSize bytes after the offset, so a picture starting there can
            // complete; files shorter than that start at 0.
            offset = Math.Max(0, Math.Min(offset, length - MaxPesSize));
            demuxer.Feed(Read(stream, offset, (int)Math.Min(WindowSize, length - offset)), findKeyframe: true);
            if (demuxer.Result is not null) return demuxer.Result;

            // A mid-file window may contain no completed intra picture; fall back to the start of the file.
            if (offset == 0) return null;

            // Parameter sets learned in the mid-file window stay; only the partial PES is dropped
            // so it is not joined to bytes from the file start.
            demuxer.ResetPes();
            demuxer.Feed(Read(stream, 0, (int)Math.Min(WindowSize, length)), findKeyframe: true);
            return demuxer.Result;
        }
        catch (Exception e)
        {
            Log($"no keyframe in {Path.GetFileName(path)}: {e.Message}");
            return null;
        }
    }

    private static void Log(string message)
    {
        System.Diagnostics.Trace.WriteLine("KeyframeExtractor: " + message);
    }

    private static byte[] Read(FileStream stream, long offset, int count)
    {
        if (count <= 0) return [];
        var buffer = new byte[count];
        stream.Seek(offset, SeekOrigin.Begin);
        int total = 0;
        while (total < count)
        {
            int read = stream.Read(buffer, total, count - total);
            if (read <= 0) break;
            total += read;
        }
        // A file that shrinks or is still being written can yield fewer bytes than asked.
        return total == count ? buffer : buffer[..total];
    }

    // ---- Annex-B NALU splitting -----------------------------------------

    // Splits an Annex-B byte stream (00 00 01 start codes) into raw NAL units, trimming the
    // extra zero-byte prefix some muxers put in front of a 3-byte start code.
    private static List<byte[]> SplitAnnexB(ReadOnlySpan<byte> bytes)
    {
        var starts = new List<(int prefix, int payload)>();
        int i = 0;
        while (i + 3 <= bytes.Length)
            if (bytes[i] == 0 && bytes[i + 1] == 0 && bytes[i + 2] == 1)
            {
                // A zero byte before 00 00 01 belongs to a 4-byte start code, so the previous NAL
                // unit ends before it.
                starts.Add((i > 0 && bytes[i - 1] == 0 ? i - 1 : i, i + 3));
                i += 3;
            }
            else i++;

        var nalUnits = new List<byte[]>();
        for (int n = 0; n < starts.Count; n++)
        {
            var (prefix, payload) = starts[n];
            int end = n + 1 < starts.Count ? starts[n + 1].prefix : bytes.Length;
            while (end > payload && bytes[end - 1] == 0) end--; // trailing zero fill before the next start code
            // Start codes with nothing between them yield no NAL unit.
            if (end > payload) nalUnits.Add(bytes.Slice(payload, end - payload).ToArray());
        }
        return nalUnits;
    }

    /// <summary>
    /// H.264 keeps the type in the low 5 bits of the header byte, HEVC in bits 1 to 6; -1 marks an
    /// empty unit.
    /// </summary>
    private static int NalType(byte[] nal, KeyframeCodec codec)
        => nal.Length == 0 ? -1 : codec == KeyframeCodec.Hevc ? (nal[0] >> 1) & 0x3F : nal[0] & 0x1F;

    private static bool IsParameterSet(int type, KeyframeCodec codec)
        => codec == KeyframeCodec.H264 ? type is 7 or 8 : type is >= 32 and <= 34;

    private static bool IsSlice(int type, KeyframeCodec codec)
        => codec == KeyframeCodec.H264 ? type is >= 1 and <= 5 : type is >= 0 and <= 31;

    // An H.264 access unit may carry SEI first and several slices in the same
    // picture, so only the first VCL slice of that picture decides whether it is intra.
    private static bool IsIntraPicture(byte[] nal, int type, KeyframeCodec codec)
    {
        // HEVC types 16 to 21 are the IRAP pictures (BLA, IDR, CRA).
        if (codec == KeyframeCodec.Hevc) return type is >= 16 and <= 21;
        if (type == 5) return true;
        if (type != 1) return false;
        // Skips the one-byte NAL header; first_mb_in_slice comes first, then slice_type.
        var reader = new BitReader(nal.AsSpan(1));
        return reader.ReadUe() is not null && reader.ReadUe() is int sliceType && sliceType % 5 == 2;
    }

    // ---- MPEG-TS demux --------------------------------------------------

    private sealed class Demuxer
    {
        private readonly MemoryStream _pes = new();
        private readonly Dictionary<int, byte[]> _parameterSets = new();
        private int? _pmtPid, _videoPid;
        private KeyframeCodec? _codec;
        private bool _collecting;

        public Keyframe? Result { get; private set; }

        // PES assembly does not survive a window boundary neatly.
        public void ResetPes() { _pes.SetLength(0); _collecting = false; }

        public void Feed(byte[] data, bool findKeyframe)
        {
            // Sync needs three 0x47 bytes one packet apart, so a stray 0x47 in payload is not
            // taken as a packet start.
            int offset = SyncOffset(data, 0);
            if (offset < 0) return;
            // Stops at the first result, leaving the rest of the window unread.
            while (offset + PacketSize <= data.Length && Result is null)
            {
                if (data[offset] != 0x47)
                {
                    offset = SyncOffset(data, offset + 1);
                    if (offset < 0) return;
                    ResetPes(); // PES lost across the skipped bytes
                    continue;
                }
                HandlePacket(data.AsSpan(offset, PacketSize), findKeyframe);
                offset += PacketSize;
            }
        }

        private static int SyncOffset(byte[] data, int from)
        {
            for (int i = from; i + 2 * PacketSize < data.Length; i++)
                if (data[i] == 0x47 && data[i + PacketSize] == 0x47 && data[i + 2 * PacketSize] == 0x47) return i;
            return -1;
        }

        private void HandlePacket(ReadOnlySpan<byte> packet, bool findKeyframe)
        {
            bool payloadStart = (packet[1] & 0x40) != 0;
            int pid = ((packet[1] & 0x1F) << 8) | packet[2];
            int adaptation = (packet[3] >> 4) & 0x03;
            if (adaptation == 2) return; // adaptation only — no payload
            int start = 4;
            // A bad length byte can push start past the packet, which the next check catches.
            if (adaptation == 3) start += 1 + packet[4];     // adaptation field length byte
            if (start >= packet.Length) return;
            var payload = packet[start..];

            // A section split across packets is not reassembled; only a section that begins in
            // this packet is read.
            if (pid == 0 && payloadStart) { ParsePat(payload); return; }
            if (pid == _pmtPid && payloadStart) { ParsePmt(payload); return; }

            if (pid != _videoPid) return;
            if (payloadStart) // a new PES packet: examine the one that just completed
            {
                // A PES is only known to be complete when the next one starts, so the last PES of
                // a window is never examined.
                if (_collecting && findKeyframe) ExaminePes();
                else if (_collecting) RememberParameterSets();
                _pes.SetLength(0);
                _collecting = true;
            }
            if (!_collecting) return;
            // An oversized PES is dropped whole, and nothing is collected until the next payload
            // start.
            if (_pes.Length + payload.Length > MaxPesSize) { ResetPes(); return; }
            _pes.Write(payload);
        }

        // PSI section inside a pointer-delimited payload.
        private static ReadOnlySpan<byte> Section(ReadOnlySpan<byte> payload)
        {
            if (payload.Length == 0) return [];
            // The first byte is the pointer field: the count of bytes before the section begins.
            int begin = 1 + payload[0];
            return begin < payload.Length ? payload[begin..] : [];
        }

        private void ParsePat(ReadOnlySpan<byte> payload)
        {
            var section = Section(payload);
            if (section.Length < 12) return;
            int sectionLength = ((section[1] & 0x0F) << 8) | section[2];
            // The length counts bytes after its own field, CRC included; e.g. 13 gives end 12, one
            // entry at 8 to 11.
            int end = Math.Min(3 + sectionLength - 4, section.Length); // CRC last
            for (int i = 8; i + 4 <= end; i += 4)
            {
                int program = (section[i] << 8) | section[i + 1];
                int pmt = ((section[i + 2] & 0x1F) << 8) | section[i + 3];
                // Program 0 maps the network PID; the first real program wins and any others are
                // ignored.
                if (program != 0) { _pmtPid = pmt; return; } // the real PAT may list a network-information program first
            }
        }

        private void ParsePmt(ReadOnlySpan<byte> payload)
        {
            var section = Section(payload);
            if (section.Length < 16) return;
            int sectionLength = ((section[1] & 0x0F) << 8) | section[2];
            int end = Math.Min(3 + sectionLength - 4, section.Length);
            int programInfoLength = ((section[10] & 0x0F) << 8) | section[11];
            int i = 12 + programInfoLength;
            while (i + 5 <= end)
            {
                byte streamType = section[i];
                int pid = ((section[i + 1] & 0x1F) << 8) | section[i + 2];
                int infoLength = ((section[i + 3] & 0x0F) << 8) | section[i + 4];
                KeyframeCodec? codec = streamType switch
                {
                    0x1B => KeyframeCodec.H264,       // AVC video
                    0x24 => KeyframeCodec.Hevc,       // HEVC video
                    _ => null,
                };
                if (codec is not null)
                {
                    // Only the first AVC or HEVC stream is used; switching stream or codec
                    // invalidates stored parameter sets and any partial PES.
                    if (_videoPid != pid || _codec != codec)
                    {
                        _videoPid = pid;
                        _codec = codec;
                        _parameterSets.Clear();
                        ResetPes();
                    }
                    return;
                }
                i += 5 + infoLength;
            }
        }

        /// <summary>
        /// Splits the accumulated PES payload into NAL units. The PES header gives the payload
        /// offset, skipping the PTS/DTS fields between the fixed 9 bytes and the payload.
        /// </summary>
        private List<byte[]> NalUnits()
        {
            // GetBuffer may be longer than the data, so the span is cut to Length.
            var span = _pes.GetBuffer().AsSpan(0, (int)_pes.Length);
            if (span.Length <= 9 || span[0] != 0 || span[1] != 0 || span[2] != 1) return [];
            // Byte 8 is the PES header data length, which covers the PTS/DTS fields.
            int payloadStart = 9 + span[8];
            if (payloadStart >= span.Length) return [];
            return SplitAnnexB(span[payloadStart..]);
        }

        // Keep the newest SPS/PPS/VPS so an intra picture that does not repeat them still decodes.
        private void RememberParameterSets()
        {
            if (_codec is not { } codec) return;
            foreach (var nal in NalUnits())
            {
                int type = NalType(nal, codec);
                // Keyed by NAL type, so each newer set of a type replaces the older one.
                if (IsParameterSet(type, codec)) _parameterSets[type] = nal;
            }
        }

        private void ExaminePes()
        {
            if (_codec is not { } codec) return;
            var slices = new List<byte[]>();
            bool intra = false;
            foreach (var nal in NalUnits())
            {
                int type = NalType(nal, codec);
                if (IsParameterSet(type, codec)) _parameterSets[type] = nal;
                else if (IsSlice(type, codec))
                {
                    // Only the first slice decides; later slices of the same picture are copied
                    // without checks.
                    if (slices.Count == 0) intra = IsIntraPicture(nal, type, codec);
                    slices.Add(nal);
                }
            }
            int[] requiredSets = codec == KeyframeCodec.H264 ? [7, 8] : [32, 33, 34];
            if (!intra || requiredSets.Any(type => !_parameterSets.ContainsKey(type))) return; // not decodable on its own yet
            var output = new MemoryStream();
            byte[] startCode = [0, 0, 0, 1];
            // Output order is parameter sets by type (VPS, SPS, PPS for HEVC), then slices, each
            // behind a 4-byte start code.
            foreach (int type in requiredSets) { output.Write(startCode); output.Write(_parameterSets[type]); }
            foreach (var slice in slices) { output.Write(startCode); output.Write(slice); }
            Result = new Keyframe(codec, output.ToArray());
        }
    }

    // Exp-Golomb bits from an RBSP, unescaping emulation-prevention bytes inline.
    private sealed class BitReader
    {
        private readonly List<byte> _bytes = new();
        private int _bit;

        public BitReader(ReadOnlySpan<byte> data)
        {
            int zeros = 0;
            // Only the first 32 bytes are unescaped, enough for the two fields read at the start
            // of a slice header.
            foreach (byte b in data[..Math.Min(32, data.Length)])
            {
                if (zeros >= 2 && b == 3) { zeros = 0; continue; } // emulation prevention
                zeros = b == 0 ? zeros + 1 : 0;
                _bytes.Add(b);
            }
        }

        private int? ReadBit()
        {
            if (_bit / 8 >= _bytes.Count) return null;
            int bit = (_bytes[_bit / 8] >> (7 - _bit % 8)) & 1;
            _bit++;
            return bit;
        }

        public int? ReadUe()
        {
            int zeros = 0;
            while (true)
            {
                if (ReadBit() is not { } b) return null;
                if (b == 1) break;
                // More than 31 leading zeros would overflow 1 << zeros, so such input counts as
                // unreadable.
                if (++zeros > 31) return null;
            }
            int value = 0;
            for (int i = 0; i < zeros; i++) { if (ReadBit() is not { } b) return null; value = (value << 1) | b; }
            // For example, bits 00111 give zeros 2 and value 3, so (1 << 2) - 1 + 3 = 6.
            return (1 << zeros) - 1 + value;
        }
    }
}
