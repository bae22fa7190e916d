using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Conductor.S2.Flash;

/// <summary>
/// Espressif's ROM serial protocol: frames, command numbers and the
/// addresses the stub cares about.  Everything here is wire format from
/// esptool's command set.
/// </summary>
public sealed class RomProtocol
{
    // command numbers
    private const byte FlashBegin = 0x02;
    private const byte FlashData = 0x03;
    private const byte FlashEnd = 0x04;
    private const byte Sync = 0x08;
    private const byte ReadReg = 0x0A;
    private const byte SpiSetParams = 0x0B;
    private const byte SpiAttach = 0x0D;
    private const byte ReadFlashSlow = 0x0E;
    private const byte ChangeBaudRate = 0x0F;
    private const byte FlashDeflBegin = 0x10;
    private const byte FlashDeflData = 0x11;
    private const byte FlashDeflEnd = 0x12;
    private const byte SpiFlashMd5 = 0x13;

    /// <summary>ROM loader writes this many bytes per data block.</summary>
    public const int FlashWriteSize = 0x400;

    /// <summary>Register read to tell the chip family apart.</summary>
    public const uint ChipDetectMagicRegister = 0x40001000;

    public const uint Esp32MagicValue = 0x00F01D83;

    /// <summary>Base address of the eFuse registers; the MAC sits in the two words after it.</summary>
    public const uint EfuseBase = 0x3FF5A000;

    private readonly ISerialLink _link;
    private readonly Slip.Reader _reader = new();
    /// <summary>
    /// Decoded frames not yet matched to a command. All commands share this queue, so it is cleared
    /// wherever a leftover reply could be taken for the next one.
    /// </summary>
    private readonly Queue<byte[]> _frames = new();

    public RomProtocol(ISerialLink link) => _link = link;

    /// <summary>The checksum the loader expects on ordinary data blocks: XOR.</summary>
    public static byte Checksum(ReadOnlySpan<byte> data)
    {
        // The XOR starts from 0xEF, not zero, so an empty block checks as 0xEF.
        byte sum = 0xEF;
        foreach (var b in data) sum ^= b;
        return sum;
    }

    // -- handshake ---------------------------------------------------------

    /// <summary>
    /// Send sync requests until the loader answers or the overall time runs out.
    /// </summary>
    public async Task SyncAsync(TimeSpan overall, CancellationToken ct)
    {
        // 36-byte sync payload, de-facto standard:
        // 0x07 0x07 0x12 0x20, then 32 x 0x55 padding.
        byte[] payload = new byte[36];
        payload[0] = 0x07; payload[1] = 0x07; payload[2] = 0x12; payload[3] = 0x20;
        payload.AsSpan(4).Fill(0x55);

        // The deadline is checked only between attempts, so the last attempt can run up to its 500
        // ms read wait past it.
        var until = DateTime.UtcNow + overall;
        Exception? last = null;
        while (DateTime.UtcNow < until)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Each attempt starts with an empty input buffer and queue, so a late reply to an
                // earlier attempt is not taken for this one.
                _link.DiscardInput();
                _frames.Clear();
                await SendAsync(Sync, payload, 0x00, ct).ConfigureAwait(false);
                // This reads the reply directly rather than through RequestAsync, so the sync
                // reply's status byte is not inspected.
                await ReadResponseAsync(Sync, TimeSpan.FromMilliseconds(500), ct)
                    .ConfigureAwait(false);
                // The loader answers a sync with several frames; wait 50 ms
                // and drop the extras, or they arrive misaligned with the
                // first command after.
                await Task.Delay(50, ct).ConfigureAwait(false);
                Pump();
                _frames.Clear();
                return;
            }
            catch (TimeoutException ex)
            {
                // Only timeouts are retried; cancellation and any other exception end the loop at
                // once.
                last = ex;
            }
        }
        throw new TimeoutException(
            "The board did not answer. Hold the BOOT button, tap RESET, release BOOT, and try again.",
            last);
    }

    public async Task<uint> ReadRegisterAsync(uint address, CancellationToken ct)
    {
        Span<byte> arg = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(arg, address);
        // With no response data expected, the register value comes from the header's value word,
        // not the body.
        var (value, _) = await RequestAsync(ReadReg, arg.ToArray(), 0, responseDataLength: 0,
                                            TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
        return value;
    }

    /// <summary>The 48-bit MAC from eFuse, MSB first.</summary>
    public async Task<byte[]> ReadMacAsync(CancellationToken ct)
    {
        // For example, word2 = 0x0000AABB and word1 = 0xCCDDEEFF give AA BB CC DD EE FF; the top
        // half of word2 is dropped.
        uint word1 = await ReadRegisterAsync(EfuseBase + 0x04, ct).ConfigureAwait(false);
        uint word2 = await ReadRegisterAsync(EfuseBase + 0x08, ct).ConfigureAwait(false);
        return
        [
            (byte)(word2 >> 8), (byte)word2, (byte)(word1 >> 24),
            (byte)(word1 >> 16), (byte)(word1 >> 8), (byte)word1,
        ];
    }

    // -- speed -------------------------------------------------------------

    /// <summary>
    /// Ask the ROM to switch, then move our own link and drop whatever
    /// arrived in between.
    /// </summary>
    public async Task ChangeBaudAsync(int baud, CancellationToken ct)
    {
        // Only the first word carries the new rate; the second stays zero.
        byte[] arg = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(arg, (uint)baud);
        await RequestAsync(ChangeBaudRate, arg, 0, 0, TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
        // The reply arrives at the old rate, so the local link switches only after it. The pause
        // and discard then drop bytes garbled during the switch.
        _link.ChangeBaud(baud);
        await Task.Delay(60, ct).ConfigureAwait(false);
        _link.DiscardInput();
        _frames.Clear();
    }

    // -- flash access ------------------------------------------------------

    /// <summary>Attach the internal flash (required before any flash command).</summary>
    public Task AttachSpiAsync(CancellationToken ct) =>
        CheckAsync(SpiAttach, new byte[8], 0, TimeSpan.FromSeconds(5), ct);

    public Task SetFlashParametersAsync(uint totalSize, CancellationToken ct)
    {
        // Six little-endian 32-bit fields, 24 bytes in all; only the total size varies.
        byte[] data =
        [
            0, 0, 0, 0,              // id
            (byte)totalSize, (byte)(totalSize >> 8), (byte)(totalSize >> 16), (byte)(totalSize >> 24),
            0x00, 0x00, 0x01, 0x00,  // block size  (64 KiB)
            0x00, 0x10, 0x00, 0x00,  // sector size (4 KiB)
            0x00, 0x01, 0x00, 0x00,  // page size   (256 B)
            0xFF, 0xFF, 0x00, 0x00,  // status mask
        ];
        return CheckAsync(SpiSetParams, data, 0, TimeSpan.FromSeconds(5), ct);
    }

    /// <summary>
    /// Read flash in 64-byte chunks.
    /// </summary>
    public async Task<byte[]> ReadFlashAsync(uint offset, int length,
        IProgress<string> progress, CancellationToken ct)
    {
        // A zero length returns an empty array without sending any command.
        byte[] result = new byte[length];
        int got = 0;
        while (got < length)
        {
            int take = Math.Min(64, length - got);
            byte[] arg = new byte[8];
            BinaryPrimitives.WriteUInt32LittleEndian(arg.AsSpan(0), offset + (uint)got);
            BinaryPrimitives.WriteUInt32LittleEndian(arg.AsSpan(4), (uint)take);
            // The reply is always read as 64 data bytes, even for a shorter last chunk; only take
            // bytes are copied.
            var (_, reply) = await RequestAsync(ReadFlashSlow, arg, 0, 64,
                TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
            reply.AsSpan(0, take).CopyTo(result.AsSpan(got));
            got += take;
            // Progress is reported only when the running total lands on a multiple of 0x400, so a
            // final partial block is not reported.
            if (got % FlashWriteSize == 0)
                progress?.Report($"  read {got:N0} / {length:N0} bytes");
        }
        return result;
    }

    /// <summary>
    /// Write <paramref name="image"/> at <paramref name="offset"/>,
    /// compressed, then prove what the chip holds by MD5.
    /// </summary>
    public async Task WriteFlashAsync(uint offset, byte[] image,
        IProgress<string> progress, CancellationToken ct)
    {
        // Compress the whole image up front: far fewer wire bytes and far
        // fewer flash operations.
        byte[] packed;
        // leaveOpen keeps the buffer usable after the zlib stream is disposed. Disposing flushes
        // the last compressed bytes, so ToArray must come after it.
        using (var buffer = new MemoryStream())
        {
            await using (var zlib = new System.IO.Compression.ZLibStream(
                buffer, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            {
                await zlib.WriteAsync(image, ct).ConfigureAwait(false);
            }
            packed = buffer.ToArray();
        }

        // The announced size is the raw image rounded up to whole 0x400 blocks, so 1500 bytes
        // gives 2048. The block count comes from the compressed length instead, so 2500 packed
        // bytes give 3 blocks.
        uint uncompressedSize = (uint)(((image.Length + FlashWriteSize - 1) / FlashWriteSize) * FlashWriteSize);
        int blocks = (packed.Length + FlashWriteSize - 1) / FlashWriteSize;

        byte[] begin = new byte[16];
        BinaryPrimitives.WriteUInt32LittleEndian(begin.AsSpan(0), uncompressedSize);
        BinaryPrimitives.WriteUInt32LittleEndian(begin.AsSpan(4), (uint)blocks);
        BinaryPrimitives.WriteUInt32LittleEndian(begin.AsSpan(8), (uint)FlashWriteSize);
        BinaryPrimitives.WriteUInt32LittleEndian(begin.AsSpan(12), offset);
        // The erase allowance is 10 s plus 12 s per MiB of rounded size, so 2 MiB gives 34 s.
        var erase = TimeSpan.FromSeconds(10 + uncompressedSize / (1024.0 * 1024) * 12);
        await CheckAsync(FlashDeflBegin, begin, 0, erase, ct).ConfigureAwait(false);

        for (int i = 0; i < blocks; i++)
        {
            // The last block may be shorter than 0x400; its length field says so.
            var chunk = packed.AsSpan(i * FlashWriteSize,
                                      Math.Min(FlashWriteSize, packed.Length - i * FlashWriteSize)).ToArray();
            byte[] hdr = new byte[16];
            BinaryPrimitives.WriteUInt32LittleEndian(hdr.AsSpan(0), (uint)chunk.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(hdr.AsSpan(4), (uint)i);
            var block = new byte[16 + chunk.Length];
            hdr.CopyTo(block, 0); chunk.CopyTo(block, 16);
            // The checksum covers the compressed chunk only, not the 16-byte header.
            await CheckAsync(FlashDeflData, block, Checksum(chunk), TimeSpan.FromSeconds(20), ct)
                .ConfigureAwait(false);
            if (i % 8 == 0 || i == blocks - 1)
                progress?.Report($"  wrote block {i + 1}/{blocks} at 0x{offset:X}");
        }

        byte[] stay = new byte[4];
        // Keeping the loader running lets the MD5 command follow in the same session.
        BinaryPrimitives.WriteUInt32LittleEndian(stay.AsSpan(), 1);  // 1 = do not reboot
        await CheckAsync(FlashDeflEnd, stay, 0, TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);

        // The hash covers the exact image length, not the padded size, matching the range asked of
        // the chip.
        var expected = Convert.ToHexString(MD5.HashData(image)).ToLowerInvariant();
        string actual = await FlashMd5Async(offset, (uint)image.Length, ct).ConfigureAwait(false);
        if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                $"The chip's MD5 over 0x{offset:X}..+{image.Length} is {actual}, expected {expected}. Run the operation again.");
    }

    public async Task<string> FlashMd5Async(uint offset, uint length, CancellationToken ct)
    {
        byte[] arg = new byte[16];
        BinaryPrimitives.WriteUInt32LittleEndian(arg.AsSpan(0), offset);
        BinaryPrimitives.WriteUInt32LittleEndian(arg.AsSpan(4), length);
        // The allowance is 8 s plus 8 s per MiB, so 1 MiB gives 16 s.
        var timeout = TimeSpan.FromSeconds(8 + (length / (1024.0 * 1024)) * 8);
        var (_, data) = await RequestAsync(SpiFlashMd5, arg, 0, responseDataLength: 32, timeout, ct).ConfigureAwait(false);
        // The chip answers with 32 ASCII hex characters; lowercasing makes them match the local
        // hash string.
        return System.Text.Encoding.ASCII.GetString(data, 0, 32).ToLowerInvariant();
    }

    /// <summary>End the session and let the chip boot what is now in flash.</summary>
    public async Task RebootAsync(CancellationToken ct)
    {
        // An empty FLASH_BEGIN, then FLASH_END with reboot = 0.
        byte[] stay = new byte[16];
        await CheckAsync(FlashBegin, stay, 0, TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
        byte[] go = new byte[4];
        // FLASH_END goes out without RequestAsync, so its status is never checked.
        await SendAsync(FlashEnd, go, 0, ct).ConfigureAwait(false);
        // The chip reboots straight away and the link goes silent; a missing
        // reply is expected and simply ignored.
        try { await ReadResponseAsync(FlashEnd, TimeSpan.FromMilliseconds(600), ct).ConfigureAwait(false); }
        catch (TimeoutException) { }
    }

    // -- framing core ------------------------------------------------------

    private async Task CheckAsync(byte op, byte[] data, byte chk, TimeSpan timeout, CancellationToken ct)
        => await RequestAsync(op, data, chk, 0, timeout, ct).ConfigureAwait(false);

    private async Task<(uint value, byte[] data)> RequestAsync(
        byte op, byte[] data, byte chk, int responseDataLength, TimeSpan timeout, CancellationToken ct)
    {
        await SendAsync(op, data, chk, ct).ConfigureAwait(false);
        var (value, reply) = await ReadResponseAsync(op, timeout, ct).ConfigureAwait(false);

        // The reply body is the optional data, then a status byte and a
        // reason byte.  A nonzero status byte means the ROM refused the command.
        if (reply.Length < responseDataLength + 2)
            throw new InvalidDataException($"Command 0x{op:X2}: short response ({reply.Length} bytes).");
        // The status sits right after the expected data, so responseDataLength must match the
        // command or the wrong byte is read.
        byte error = reply[responseDataLength];
        if (error != 0)
        {
            byte reason = reply.Length > responseDataLength + 1 ? reply[responseDataLength + 1] : (byte)0;
            throw new InvalidOperationException(
                $"The loader refused command 0x{op:X2} (status {error}, reason 0x{reason:X2}).");
        }
        // The status and reason bytes are cut off, so callers see only the data.
        return (value, reply[..responseDataLength]);
    }

    private Task SendAsync(byte op, byte[] data, byte chk, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The 8-byte header holds direction, command, a 16-bit little-endian body length, and a
        // 32-bit checksum word whose low byte is chk.
        byte[] packet = new byte[8 + data.Length];
        packet[0] = 0x00;  // request direction
        packet[1] = op;
        // Bodies must stay under 65536 bytes to fit this field.
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(2), (ushort)data.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(4), chk);
        data.CopyTo(packet, 8);
        _link.Write(Slip.Encode(packet));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Wait for the response frame to <paramref name="op"/>, skipping any
    /// other frames that arrive.
    /// </summary>
    private async Task<(uint value, byte[] rest)> ReadResponseAsync(
        byte op, TimeSpan timeout, CancellationToken ct)
    {
        // A zero or negative timeout throws at once without looking at queued frames.
        var until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until)
        {
            ct.ThrowIfCancellationRequested();
            while (_frames.Count > 0)
            {
                var frame = _frames.Dequeue();
                // Responses carry direction 0x01 and at least the 8-byte header. The value is in
                // bytes 4..7 and the body starts at 8.
                if (frame.Length < 8 || frame[0] != 0x01) continue;   // requests are ours to ignore
                // Frames for other commands are dropped for good, not kept for a later reader.
                if (frame[1] != op) continue;                         // leftover from another op
                uint value = BinaryPrimitives.ReadUInt32LittleEndian(frame.AsSpan(4));
                return (value, frame[8..]);
            }
            Pump();
            // The loop sleeps only when nothing new came in, so a burst of frames is handled
            // without delay.
            if (_frames.Count == 0)
                await Task.Delay(5, ct).ConfigureAwait(false);
        }
        throw new TimeoutException($"No response to command 0x{op:X2}.");
    }

    private void Pump()
    {
        var chunk = _link.ReadAvailable();
        if (chunk.Length == 0) return;
        foreach (var frame in _reader.Feed(chunk))
            _frames.Enqueue(frame);
    }
}
