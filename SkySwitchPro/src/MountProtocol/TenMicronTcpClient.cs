using System.Net.Sockets;
using System.Text;

namespace SkySwitchPro.MountProtocol
{
    /// <summary>
    /// Classic persistent LX200/10Micron-style TCP client.
    /// The mount's command port is 3490 by default.
    /// </summary>
    public sealed class TenMicronTcpClient : ITenMicronTransport, IAsyncDisposable
    {
        /// <summary>
        /// One read of this size normally holds a whole reply; longer replies are joined across
        /// reads until the '#' arrives.
        /// </summary>
        private const int ResponseBufferSize = 4096;

        private readonly string _host;
        private readonly int _port;
        /// <summary>
        /// Each connect attempt and each command transaction gets its own deadline of this length,
        /// counted separately.
        /// </summary>
        private readonly TimeSpan _timeout;
        private TcpClient? _client;
        private NetworkStream? _stream;

        // This client supports only one outstanding command at a time.
        // This lock preserves strict command/response ordering on the single TCP stream.
        private readonly SemaphoreSlim _transactionLock = new(1, 1);

        public TenMicronTcpClient(string host, int port, TimeSpan? timeout = null)
        {
            if (string.IsNullOrWhiteSpace(host))
                throw new ArgumentException("Host must not be empty.", nameof(host));
            if (port <= 0 || port > 65535)
                throw new ArgumentOutOfRangeException(nameof(port));

            _host = host;
            _port = port;
            // With no timeout given, the deadline is two seconds for connecting and for each
            // command transaction.
            _timeout = timeout ?? TimeSpan.FromSeconds(2);
        }

        /// <summary>
        /// This reflects the socket state seen at the last operation, so a link the mount dropped
        /// quietly can still read as connected until a send or read fails.
        /// </summary>
        public bool IsConnected => _client?.Connected == true;

        public async Task ConnectAsync(CancellationToken ct = default)
        {
            // Calling again while connected does nothing, so the existing stream and any command
            // using it are left alone.
            if (IsConnected)
                return;

            // A fresh TcpClient is made for every attempt because a disposed one cannot be reused.
            _client = new TcpClient();
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            linked.CancelAfter(_timeout);

            try
            {
                await _client.ConnectAsync(_host, _port, linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Dispose the half-open socket so a later retry constructs a fresh TcpClient. A
                // cancel by the caller's token propagates as such; otherwise our outer deadline hit.
                _client.Dispose();
                _client = null;
                if (ct.IsCancellationRequested) throw;
                throw new TenMicronProtocolException($"Connection to {_host}:{_port} timed out.");
            }
            catch (SocketException ex)
            {
                // DNS failure, host unreachable, or connection actively refused.
                // Surface it as a protocol exception.
                _client.Dispose();
                _client = null;
                throw new TenMicronProtocolException($"Failed to connect to {_host}:{_port}: {ex.Message}", ex);
            }

            // The stream is taken only once connect has succeeded; a failed attempt leaves both
            // fields null.
            _stream = _client.GetStream();
        }

        /// <summary>
        /// Safe to call repeatedly; the null checks make a second call do nothing. The stream goes
        /// before the client that owns the socket.
        /// </summary>
        public void Disconnect()
        {
            _stream?.Dispose();
            _stream = null;
            _client?.Dispose();
            _client = null;
        }

        /// <summary>
        /// Sends a command and returns the mount's response with the trailing '#' removed.
        /// Concurrent callers are serialized, preserving strict command/response ordering.
        /// </summary>
        public async Task<string> SendCommandAsync(string command, CancellationToken ct = default)
        {
            // These checks run before the lock is taken, so bad input or a closed link fails
            // without waiting behind another caller.
            if (string.IsNullOrEmpty(command)) throw new ArgumentException("Command must not be empty.", nameof(command));
            if (!IsConnected) throw new TenMicronProtocolException("Not connected. Call ConnectAsync first.");

            // Waiting for the lock is bounded only by the caller's token and sits outside the
            // transaction timeout, so a caller timing out while waiting in line never tears down
            // a connection that another caller is using.
            await _transactionLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // A transaction that held the lock before this one may have dropped the connection.
                if (!IsConnected) throw new TenMicronProtocolException("Not connected. Call ConnectAsync first.");
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                linked.CancelAfter(_timeout);

                // Commands are sent as ASCII, so any non-ASCII character is replaced before it
                // reaches the mount.
                var bytes = Encoding.ASCII.GetBytes(command);

                try
                {
                    await _stream!.WriteAsync(bytes, linked.Token).ConfigureAwait(false);

                    // Read until the response ends with the '#' terminator.
                    var response = await ReadFramedResponseAsync(linked.Token).ConfigureAwait(false);

                    // Strip the trailing '#' so callers get plain payload.
                    return response[..^1];
                }
                catch (OperationCanceledException)
                {
                    // Our own per-transaction deadline and a caller-requested cancel both can leave
                    // a reply unread, so either drops the connection; the caller's cancel then
                    // propagates as a cancel.
                    Disconnect();
                    if (ct.IsCancellationRequested) throw;
                    throw new TenMicronProtocolException($"Timed out waiting for response to '{command}'.");
                }
                catch (IOException ex)
                {
                    // Any exception mid-transaction leaves this client unusable for the next command.
                    // Drop the connection so the next call fails fast with a clear "Not connected" error
                    // and a caller's own retry logic can reconnect cleanly.
                    Disconnect();
                    throw new TenMicronProtocolException($"I/O error communicating with mount: {ex.Message}", ex);
                }
                catch (SocketException ex)
                {
                    // A socket error leaves the stream in an unknown state just like an I/O error,
                    // so the connection is dropped as well.
                    Disconnect();
                    throw new TenMicronProtocolException($"Socket error communicating with mount: {ex.Message}", ex);
                }
            }
            finally
            {
                // Released in finally so that a thrown timeout or I/O error never leaves later
                // callers blocked on the lock.
                _transactionLock.Release();
            }
        }

        /// <summary>
        /// Set commands are acknowledged with a bare single character — '1' on success,
        /// '0' on failure — not a '#'-terminated response.
        /// </summary>
        private async Task<bool> SendSetCommandAsync(string command, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(command)) throw new ArgumentException("Command must not be empty.", nameof(command));
            if (!IsConnected) throw new TenMicronProtocolException("Not connected. Call ConnectAsync first.");

            await _transactionLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // A transaction that held the lock before this one may have dropped the connection.
                if (!IsConnected) throw new TenMicronProtocolException("Not connected. Call ConnectAsync first.");
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                linked.CancelAfter(_timeout);

                var bytes = Encoding.ASCII.GetBytes(command);

                try
                {
                    await _stream!.WriteAsync(bytes, linked.Token).ConfigureAwait(false);
                    var ack = await ReadSingleCharacterResponseAsync(linked.Token).ConfigureAwait(false);
                    // Any character other than '1', including '0', counts as a rejected setting
                    // rather than an error.
                    return ack == "1";
                }
                catch (OperationCanceledException)
                {
                    Disconnect();
                    if (ct.IsCancellationRequested) throw;
                    throw new TenMicronProtocolException($"Timed out waiting for response to '{command}'.");
                }
                catch (IOException ex)
                {
                    Disconnect();
                    throw new TenMicronProtocolException($"I/O error communicating with mount: {ex.Message}", ex);
                }
                catch (SocketException ex)
                {
                    Disconnect();
                    throw new TenMicronProtocolException($"Socket error communicating with mount: {ex.Message}", ex);
                }
            }
            finally
            {
                _transactionLock.Release();
            }
        }

        /// <summary>
        /// Command with a framed acknowledgment: '1#' on success, '0#' on failure.
        /// </summary>
        private async Task<bool> SendFramedAckCommandAsync(string command, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(command)) throw new ArgumentException("Command must not be empty.", nameof(command));
            if (!IsConnected) throw new TenMicronProtocolException("Not connected. Call ConnectAsync first.");

            await _transactionLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // A transaction that held the lock before this one may have dropped the connection.
                if (!IsConnected) throw new TenMicronProtocolException("Not connected. Call ConnectAsync first.");
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                linked.CancelAfter(_timeout);

                var bytes = Encoding.ASCII.GetBytes(command);

                try
                {
                    await _stream!.WriteAsync(bytes, linked.Token).ConfigureAwait(false);
                    var ack = await ReadFramedResponseAsync(linked.Token).ConfigureAwait(false);
                    // The whole frame is compared, so a reply such as "1" with extra payload
                    // before the '#' counts as failure.
                    return ack == "1#";
                }
                catch (OperationCanceledException)
                {
                    Disconnect();
                    if (ct.IsCancellationRequested) throw;
                    throw new TenMicronProtocolException($"Timed out waiting for response to '{command}'.");
                }
                catch (IOException ex)
                {
                    Disconnect();
                    throw new TenMicronProtocolException($"I/O error communicating with mount: {ex.Message}", ex);
                }
                catch (SocketException ex)
                {
                    Disconnect();
                    throw new TenMicronProtocolException($"Socket error communicating with mount: {ex.Message}", ex);
                }
            }
            finally
            {
                _transactionLock.Release();
            }
        }

        /// <summary>
        /// Reads chunks until the accumulated response ends with '#'; a response can span
        /// more than one read on a TCP stream.
        /// </summary>
        private async Task<string> ReadFramedResponseAsync(CancellationToken ct)
        {
            var sb = new StringBuilder();
            var buffer = new byte[ResponseBufferSize];
            while (true)
            {
                // A zero-byte read means the mount closed the socket; it is raised as an I/O error,
                // which drops the connection and is reported as a protocol error, rather than
                // looping forever.
                var n = await _stream!.ReadAsync(buffer, ct).ConfigureAwait(false);
                if (n == 0)
                    throw new IOException("Connection closed by mount before response was complete.");

                sb.Append(Encoding.ASCII.GetString(buffer, 0, n));

                // Only the last character is checked, so a read that ends partway through a reply
                // keeps waiting for more bytes.
                if (sb.Length > 0 && sb[^1] == '#')
                    break;
            }
            return sb.ToString();
        }

        private async Task<string> ReadSingleCharacterResponseAsync(CancellationToken ct)
        {
            // Reads exactly one byte, so nothing from a later reply is consumed by mistake.
            var buffer = new byte[1];
            var n = await _stream!.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (n == 0)
                throw new IOException("Connection closed by mount before response was complete.");
            // A single ASCII byte always decodes to a single character, so the comparison with "1"
            // is exact.
            return Encoding.ASCII.GetString(buffer, 0, 1);
        }

        public async Task<string> GetFirmwareVersionAsync(CancellationToken ct = default)
        {
            return await SendCommandAsync(":GVN#", ct).ConfigureAwait(false);
        }

        public async Task<double> GetJulianDateAsync(CancellationToken ct = default)
        {
            var response = await SendCommandAsync(":GJD1#", ct).ConfigureAwait(false);
            // Only a sign and a decimal point are accepted, so exponent or thousands-separator
            // forms count as malformed.
            if (!TryParseInvariant(response, out var jd))
                throw new TenMicronProtocolException($"Malformed Julian Date response: '{response}'");
            return jd;
        }

        public async Task<bool> SetJulianDateAsync(double julianDate, CancellationToken ct = default)
        {
            // :SJD2447892.713706#  (no leading sign). F6 = 6 decimal places,
            // ~0.09s of JD resolution.
            var command = ":SJD" + julianDate.ToString("F6", System.Globalization.CultureInfo.InvariantCulture) + "#";
            return await SendSetCommandAsync(command, ct).ConfigureAwait(false);
        }

        public async Task<DateTime> GetUtcAsync(CancellationToken ct = default)
        {
            // Parsed as "MM:dd:yy,HH:MM.D": a 2-digit-year date, then hours and minutes
            // with the digit after '.' counted in tenths of a minute (6 seconds each).
            var response = await SendCommandAsync(":GUDT#", ct).ConfigureAwait(false);

            var commaIndex = response.IndexOf(',');
            var dotIndex = response.IndexOf('.');
            // The '.' must come after the ',' or the slices below would split the wrong fields.
            if (commaIndex < 0 || dotIndex < 0 || dotIndex < commaIndex)
                throw new TenMicronProtocolException($"Malformed UTC response: '{response}'");

            var datePart = response[..commaIndex];
            var hoursMinutesPart = response[(commaIndex + 1)..dotIndex];
            var tenthsOfMinutePart = response[(dotIndex + 1)..];

            if (!DateTime.TryParseExact(datePart, "MM:dd:yy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date) ||
                !TimeSpan.TryParseExact(hoursMinutesPart, @"hh\:mm", System.Globalization.CultureInfo.InvariantCulture, out var hoursMinutes) ||
                !int.TryParse(tenthsOfMinutePart, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var tenthsOfMinute))
            {
                throw new TenMicronProtocolException($"Malformed UTC response: '{response}'");
            }

            // DateTimeKind.Unspecified is a real bug source — any downstream Julian
            // Date/sunrise/sunset conversion may silently treat it as local time.
            return DateTime.SpecifyKind(
                date.Add(hoursMinutes).AddSeconds(tenthsOfMinute * 6),
                DateTimeKind.Utc);
        }

        public async Task<bool> SetUtcAsync(DateTime utc, CancellationToken ct = default)
        {
            // :SUDT2025-12-28,13:05:47# sets UTC date and time.
            var command = ":SUDT" + utc.ToString("yyyy-MM-dd,HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "#";
            return await SendSetCommandAsync(command, ct).ConfigureAwait(false);
        }

        public async Task<bool> ApplyClockCorrectionAsync(int milliseconds, CancellationToken ct = default)
        {
            // The limit keeps the magnitude within the three digits that D3 writes.
            if (milliseconds is < -999 or > 999)
                throw new ArgumentOutOfRangeException(nameof(milliseconds), milliseconds,
                    "NUtim correction must be within -999..+999 milliseconds.");

            // Zero is sent as "+000"; the sign is always present.
            var sign = milliseconds < 0 ? "-" : "+";
            // For example -45 ms becomes ":NUtim-045#".
            var command = ":NUtim" + sign + Math.Abs(milliseconds).ToString("D3", System.Globalization.CultureInfo.InvariantCulture) + "#";
            return await SendFramedAckCommandAsync(command, ct).ConfigureAwait(false);
        }

        // ":Gt#" returns the site latitude in degrees/minutes form.
        public async Task<double> GetLatitudeAsync(CancellationToken ct = default)
        {
            var response = await SendCommandAsync(":Gt#", ct).ConfigureAwait(false);
            var parsed = TenMicronDmsFormat.ParseDm(response);
            if (parsed is null)
                throw new TenMicronProtocolException($"Malformed latitude response: '{response}'");
            return parsed.Value;
        }

        public async Task<bool> SetLatitudeAsync(double latitude, CancellationToken ct = default)
        {
            var command = ":St" + TenMicronDmsFormat.FormatLatitude(latitude) + "#";
            return await SendSetCommandAsync(command, ct).ConfigureAwait(false);
        }

        // The mount's longitude sign convention is the opposite of the GPS convention
        // used by the application, so values are negated at the boundary in both directions.
        public async Task<double> GetLongitudeAsync(CancellationToken ct = default)
        {
            var response = await SendCommandAsync(":Gg#", ct).ConfigureAwait(false);
            var parsed = TenMicronDmsFormat.ParseDm(response);
            if (parsed is null)
                throw new TenMicronProtocolException($"Malformed longitude response: '{response}'");
            // A mount value of 10.5 comes back to the caller as -10.5.
            return -parsed.Value;
        }

        public async Task<bool> SetLongitudeAsync(double longitudeGps, CancellationToken ct = default)
        {
            var command = ":Sg" + TenMicronDmsFormat.FormatLongitude(-longitudeGps) + "#";
            return await SendSetCommandAsync(command, ct).ConfigureAwait(false);
        }

        public async Task<double> GetElevationAsync(CancellationToken ct = default)
        {
            var response = await SendCommandAsync(":Gev#", ct).ConfigureAwait(false);
            if (!TryParseInvariant(response, out var elevation))
                throw new TenMicronProtocolException($"Malformed elevation response: '{response}'");
            return elevation;
        }

        public async Task<bool> SetElevationAsync(double elevation, CancellationToken ct = default)
        {
            var sign = elevation < 0 ? "-" : "+";
            // For example 352.4 m becomes ":Sev+0352.4#"; digits beyond one decimal place are
            // rounded away.
            var command = ":Sev" + sign + Math.Abs(elevation).ToString("0000.0", System.Globalization.CultureInfo.InvariantCulture) + "#";
            return await SendSetCommandAsync(command, ct).ConfigureAwait(false);
        }

        public async Task<double> GetTemperatureAsync(CancellationToken ct = default)
        {
            var response = await SendCommandAsync(":GRTMP#", ct).ConfigureAwait(false);
            if (!TryParseInvariant(response, out var temperature))
                throw new TenMicronProtocolException($"Malformed temperature response: '{response}'");
            return temperature;
        }

        public async Task<bool> SetTemperatureAsync(double temperature, CancellationToken ct = default)
        {
            // :SRTMP±TTT.T# — always signed.
            var sign = temperature < 0 ? "-" : "+";
            // For example -3.25 becomes ":SRTMP-003.3#" after rounding to one decimal place.
            var command = ":SRTMP" + sign + Math.Abs(temperature).ToString("000.0", System.Globalization.CultureInfo.InvariantCulture) + "#";
            return await SendSetCommandAsync(command, ct).ConfigureAwait(false);
        }

        public async Task<double> GetPressureAsync(CancellationToken ct = default)
        {
            var response = await SendCommandAsync(":GRPRS#", ct).ConfigureAwait(false);
            if (!TryParseInvariant(response, out var pressure))
                throw new TenMicronProtocolException($"Malformed pressure response: '{response}'");
            return pressure;
        }

        public async Task<bool> SetPressureAsync(double pressure, CancellationToken ct = default)
        {
            // :SRPRSPPPP.P# — unsigned.
            var command = ":SRPRS" + pressure.ToString("0000.0", System.Globalization.CultureInfo.InvariantCulture) + "#";
            return await SendSetCommandAsync(command, ct).ConfigureAwait(false);
        }

        private static bool TryParseInvariant(string value, out double result)
            => double.TryParse(value, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out result);


        public ValueTask DisposeAsync()
        {
            // The lock is disposed after disconnecting, so a caller still waiting on it may then
            // get ObjectDisposedException.
            Disconnect();
            _transactionLock.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
