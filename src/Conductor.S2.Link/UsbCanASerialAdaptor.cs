/*
 * Drives a USB-CAN-A adaptor over a serial port or a supplied stream. Opening writes a settings
 * frame for 125 kbit/s and the requested mode, starts a stopwatch, and launches a background pump
 * that reads bytes, parses them into CAN frames, stamps each read with the stopwatch time and
 * delivers the frames. Writes encode one frame and flush. Disposal cancels the pump, closes the
 * port, waits for the pump to finish, then releases the token source and the port.
 */
using System.Diagnostics;
using System.IO.Ports;

namespace Conductor.S2.Link;

public sealed class UsbCanASerialAdaptor : AdaptorBase
{
    /// <summary>
    /// Waited once after a real port opens, before the settings frame; skipped when a stream was
    /// supplied directly.
    /// </summary>
    private static readonly TimeSpan SettingsSettle = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Sleep between BytesToRead checks while nothing is buffered, so a frame's stamp can lag its
    /// arrival by about this much.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(5);

    public const int BaudRate = 2_000_000;

    /// <summary>
    /// Null when built from a stream; Name then omits the port and OnOpenAsync creates no
    /// SerialPort.
    /// </summary>
    private readonly string? _portName;
    private readonly Stopwatch _clock = new();
    private readonly CancellationTokenSource _readerStop = new();

    private SerialPort? _port;
    private Stream? _stream;
    private Task? _reader;

    public UsbCanASerialAdaptor(string portName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(portName);
        _portName = portName;
    }

    /// <summary>
    /// With no SerialPort there is no settle delay, no BytesToRead polling and no driver error
    /// counting.
    /// </summary>
    internal UsbCanASerialAdaptor(Stream stream) => _stream = stream;

    public override string Name => _portName is null ? "USB-CAN-A" : $"USB-CAN-A on {_portName}";

    /// <summary>
    /// Zero until OnOpenAsync starts the clock; shares its time base with received frame stamps.
    /// </summary>
    public TimeSpan Now => _clock.Elapsed;

    protected override async ValueTask OnOpenAsync(CanBusMode mode, CancellationToken cancellationToken)
    {
        if (_stream is null)
        {
            // The 1 << 20 read buffer (1,048,576 bytes) leaves the driver room while the pump
            // sleeps between polls.
            var port = new SerialPort(_portName!, BaudRate, Parity.None, 8, StopBits.Two)
            {
                Handshake = Handshake.None,
                DtrEnable = true,
                RtsEnable = true,
                ReadBufferSize = 1 << 20
            };
            port.ErrorReceived += (_, e) =>
            {
                if (e.EventType is SerialError.Frame or SerialError.Overrun or SerialError.RXOver or SerialError.RXParity)
                {
                    CountDriverError();
                }
            };
            port.Open();
            _port = port;
            _stream = port.BaseStream;
        }

        if (_port is not null)
        {
            // macOS tears the port's DTR out from under a pending write. Hold the first command
            // until the adaptor has had time to see a real DTR edge of its own.
            await Task.Delay(SettingsSettle, cancellationToken).ConfigureAwait(false);
        }

        _clock.Start();

        byte[] settings = UsbCanAFraming.EncodeSettings(CanBitrate.Rate125K, mode);
        await _stream.WriteAsync(settings, cancellationToken).ConfigureAwait(false);
        await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);

        // CancellationToken.None means a later cancel of the open token cannot stop the pump; only
        // _readerStop does.
        _reader = Task.Run(() => PumpAsync(_stream, _readerStop.Token), CancellationToken.None);
    }

    protected override async ValueTask OnWriteAsync(CanFrame frame, CancellationToken cancellationToken)
    {
        // Null-forgiving; a write is only valid after OnOpenAsync has set the stream.
        var stream = _stream!;
        await stream.WriteAsync(UsbCanAFraming.Encode(frame), cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    protected override async ValueTask DisposeAsyncCore()
    {
        await _readerStop.CancelAsync().ConfigureAwait(false);

        try
        {
            _port?.Close();
        }
        catch (System.IO.IOException)
        {
            // Already gone.
        }

        if (_reader is not null)
        {
            // The pump catches cancellation and the listed I/O exceptions itself, so these do not
            // surface here.
            await _reader.ConfigureAwait(false);
        }

        // Disposed only after the pump has stopped using its token.
        _readerStop.Dispose();
        _port?.Dispose();
    }

    private async Task PumpAsync(Stream stream, CancellationToken stop)
    {
        var parser = new UsbCanAParser();
        long errorsSeen = 0;
        var buffer = new byte[4096];

        try
        {
            while (!stop.IsCancellationRequested)
            {
                // macOS IOKit only learns of arriving bytes when it polls, and it polls too slowly
                // for an asynchronous read to keep up with a powered bus. Ask before we block.
                if (_port is { BytesToRead: 0 })
                {
                    await Task.Delay(PollInterval, stop).ConfigureAwait(false);
                    continue;
                }

                int read = await stream.ReadAsync(buffer, stop).ConfigureAwait(false);
                // Zero bytes means end of stream; leaving the loop still completes receive in
                // finally.
                if (read == 0)
                {
                    break;
                }

                // One stamp per read, so every frame parsed from this chunk gets the same time.
                var stamp = _clock.Elapsed;
                foreach (CanFrame frame in parser.Push(buffer.AsSpan(0, read)))
                {
                    Deliver(new TimestampedFrame(frame, stamp));
                }

                // FramingErrors is a running total; a rise from 2 to 5 yields three
                // CountFramingError calls.
                while (errorsSeen < parser.FramingErrors)
                {
                    CountFramingError();
                    errorsSeen++;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Disposing.
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException or UnauthorizedAccessException)
        {
            // The adaptor went away under us. Close the channel so the consumer sees it.
        }
        finally
        {
            // Runs on every exit path, so the consumer always sees receive end.
            CompleteReceive();
        }
    }
}
