/*
 * Accepts TCP connections on a loopback port, learns each caller's address from an optional binary
 * header, decides whether that address may pass, and then relays bytes both ways to a local
 * responder port. Start binds the port and runs the accept loop. Each connection goes through
 * HandleClient, which calls ReadProxyHeader, then RequestAccess, then dials the responder and runs
 * two Relay tasks. Access combines the guard mode, the allow-list callback, a cached verdict per
 * address, one shared askTech prompt per address and a failure counter that can auto-block an
 * address. Live connections are counted per address so the connect and disconnect events fire once
 * per address.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Soltadex.UsbShare;

namespace App.Tunnel
{
    internal sealed class UsbTunnelGate : IDisposable
    {
        /// <summary>
        /// The first 12 bytes of a connection must equal this sequence before the rest of the
        /// 16-byte header is parsed; otherwise the bytes read are treated as payload.
        /// </summary>
        private static readonly byte[] ProxyV2Sig = {
            0x0D, 0x0A, 0x0D, 0x0A, 0x00, 0x0D, 0x0A, 0x51, 0x55, 0x49, 0x54, 0x0A
        };
        /// <summary>
        /// Failure-count window measured from the first failure of a run; a failure later than this
        /// starts a new run at 1.
        /// </summary>
        private static readonly TimeSpan UnblockRetry = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan AutoBlockFor = TimeSpan.FromMinutes(15);

        private readonly int responderPort;
        private readonly Func<GuardMode> getGuardMode;
        private readonly Func<string, bool> isAllowedIp;
        private readonly Func<string, Task<bool>> askTech;
        /// <summary>
        /// Cached verdict per address, true for allowed and false for denied. In AllowedOnly mode
        /// only false is stored, so that each block is announced once.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> ipVerdict = new();
        /// <summary>
        /// Prompts still awaiting askTech, keyed by address, so that concurrent connections join
        /// the same prompt.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task<bool>> ipAsking = new();
        private readonly ConcurrentDictionary<string, ConnectionInfo> clientCount = new();
        private readonly ConcurrentDictionary<string, DateTime> autoBlockedUntil = new();
        /// <summary>
        /// Failure count per address and when the current run began.
        /// </summary>
        private readonly ConcurrentDictionary<string, (int count, DateTime since)> failCounts = new();
        private long bytesFromTech;
        private long bytesToTech;
        /// <summary>
        /// Prompts awaiting askTech right now; RequestAccess compares this with PendingConnCap.
        /// </summary>
        private int pendingAsks;

        private TcpListener? listener;
        private CancellationTokenSource? cts;

        private const int AutoBlockAfterFails = 6;
        private const int AutoBlockMinutes = 15;
        private const int PendingConnCap = 3;

        public int Port { get; private set; }
        public long BytesFromTech => Interlocked.Read(ref bytesFromTech);
        public long BytesToTech => Interlocked.Read(ref bytesToTech);
        public event Action<string>? ClientConnected;
        public event Action<string>? ClientDisconnected;
        public event Action<string, string>? AccessDecision;
        public ConnectionInfo[] Clients => clientCount.Values.ToArray();

        public UsbTunnelGate(int responderPort, Func<GuardMode> getGuardMode,
            Func<string, bool> isAllowedIp, Func<string, Task<bool>> askTech)
        {
            this.responderPort = responderPort;
            this.getGuardMode = getGuardMode;
            this.isAllowedIp = isAllowedIp;
            this.askTech = askTech;
        }

        public void Start()
        {
            cts = new CancellationTokenSource();
            // Port 0 lets the operating system pick a free loopback port, which is read back into
            // Port.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start(64);
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Runs in the background and is not awaited; it ends when cts is cancelled.
            _ = AcceptLoop(cts.Token);
        }

        /// <summary>
        /// Makes the next connection from each address prompt again; auto-blocks and failure counts
        /// are kept.
        /// </summary>
        public void ClearDecisions() => ipVerdict.Clear();

        private async Task AcceptLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                TcpClient? incoming;
                // The accept call takes no token, so Stop2 ends it by stopping the listener; the
                // call then throws, the cancellation check exits the loop, and other accept errors
                // are retried after 200 ms.
                try { incoming = await listener!.AcceptTcpClientAsync(); }
                catch
                {
                    if (token.IsCancellationRequested) break;
                    try { await Task.Delay(200, token); } catch { break; }
                    continue;
                }
                // Each client is handled concurrently and not awaited.
                _ = HandleClient(incoming!, token);
            }
        }

        private async Task HandleClient(TcpClient incoming, CancellationToken token)
        {
            string remoteIp = "unknown";
            bool counted = false;

            try
            {
                incoming.NoDelay = true;
                var stream = incoming.GetStream();
                using var hsCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                // The header must arrive within 5 seconds; a timeout throws and the outer catch
                // drops the connection.
                hsCts.CancelAfter(5000);
                (remoteIp, byte[]? leftover) = await ReadProxyHeader(stream, hsCts.Token);

                // A denied connection never reaches the responder; counted stays false, so the
                // finally block leaves the counts alone.
                if (!await RequestAccess(remoteIp))
                    return;

                var main = new TcpClient { NoDelay = true };

                try
                {
                    using var dialCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                    dialCts.CancelAfter(4000);
                    await main.ConnectAsync(IPAddress.Loopback, responderPort, dialCts.Token);
                    NetworkStream mainStream = main.GetStream();

                    // Without a header, the bytes already read are real payload and must reach the
                    // responder first, or its stream would lack its start.
                    if (leftover is { Length: > 0 })
                    {
                        await mainStream.WriteAsync(leftover, token);
                        Interlocked.Add(ref bytesFromTech, leftover.Length);
                    }

                    // Several connections from one address share one entry; scanCount counts them
                    // so Connected fires on the first and Disconnected on the last. The lock keeps
                    // a last connection's removal from racing a new one taking the same entry.
                    lock (clientCount)
                    {
                        var info = clientCount.GetOrAdd(remoteIp, _ => new ConnectionInfo { IpAddress = remoteIp, Since = DateTime.Now });
                        counted = true;
                        if (Interlocked.Increment(ref info.scanCount) == 1)
                            ClientConnected?.Invoke(remoteIp);
                    }

                    using var relayCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                    // When either direction ends by end of stream or error, relayCts stops the
                    // other, and the finally blocks close both sockets.
                    await Task.WhenAny(
                        Relay(stream, mainStream, true, relayCts.Token),
                        Relay(mainStream, stream, false, relayCts.Token));
                    relayCts.Cancel();
                }
                finally { main.Dispose(); }
            }
            catch { }
            finally
            {
                try { incoming.Dispose(); } catch { }
                lock (clientCount)
                {
                    // The counted flag keeps a connection that failed before registering from
                    // decrementing another's count. Two connections give scanCount 2; the first to
                    // end leaves 1 with no event, and the second reaches 0, which removes the
                    // entry and raises Disconnected.
                    if (counted && clientCount.TryGetValue(remoteIp, out var ci) && Interlocked.Decrement(ref ci.scanCount) <= 0)
                    {
                        clientCount.TryRemove(remoteIp, out _);
                        ClientDisconnected?.Invoke(remoteIp);
                    }
                }
            }
        }

        /// <summary>
        /// Order matters: Open passes everyone, and allow-listed addresses pass before the
        /// auto-block check. Auto-blocked addresses are then denied without a prompt.
        /// </summary>
        private async Task<bool> RequestAccess(string ip)
        {
            var mode = getGuardMode();
            if (mode == GuardMode.Open) return true;
            if (isAllowedIp(ip)) return true;
            if (IsAutoBlocked(ip)) return false;
            if (mode == GuardMode.AllowedOnly)
            {
                if (ipVerdict.TryAdd(ip, false))
                    AccessDecision?.Invoke(ip, "Blocked (not in allowed list)");
                RegisterFailure(ip);
                return false;
            }
            // A cached verdict is reused without prompting, whether it allows or denies.
            if (ipVerdict.TryGetValue(ip, out bool known)) return known;

            // This check comes before joining an existing prompt, so at the cap even an address
            // already being asked about is denied and charged a failure.
            if (Volatile.Read(ref pendingAsks) >= PendingConnCap)
            {
                RegisterFailure(ip);
                AccessDecision?.Invoke(ip, "Auto-denied (too many requests at once)");
                return false;
            }

            // GetOrAdd makes simultaneous connections from one address share a single prompt
            // instead of asking once per connection. A prompt that answers at once finishes before
            // GetOrAdd stores its task, so that task (and never a newer one) is removed here too.
            Task<bool> asking = ipAsking.GetOrAdd(ip, _ => Ask(ip));
            bool verdict = await asking;
            ((ICollection<KeyValuePair<string, Task<bool>>>)ipAsking).Remove(new(ip, asking));
            return verdict;
        }

        private async Task<bool> Ask(string ip)
        {
            Interlocked.Increment(ref pendingAsks);
            bool allow;
            try
            {
                // An exception from askTech counts as a denial.
                allow = await askTech(ip);
            }
            catch { allow = false; }
            finally { Interlocked.Decrement(ref pendingAsks); }
            // The verdict is stored before the in-flight entry is removed, so a connection
            // arriving between the two finds a verdict rather than starting a second prompt.
            ipVerdict[ip] = allow;
            ipAsking.TryRemove(ip, out _);
            if (!allow) RegisterFailure(ip);
            AccessDecision?.Invoke(ip, allow ? "Allowed" : "Blocked");
            return allow;
        }

        private bool IsAutoBlocked(string ip)
        {
            // Every connection without a usable header shares "unknown", so it is never blocked or
            // counted; otherwise one sender could block all of them.
            if (ip == "unknown") return false;
            if (autoBlockedUntil.TryGetValue(ip, out DateTime until))
            {
                // Expired blocks are removed lazily when checked.
                if (DateTime.UtcNow < until) return true;
                autoBlockedUntil.TryRemove(ip, out _);
            }
            return false;
        }

        private void RegisterFailure(string ip)
        {
            if (ip == "unknown") return;
            var now = DateTime.UtcNow;
            // The start time stays fixed within a run. Failures at 0:00, 0:20, 0:40, 1:00, 1:20
            // and 1:40 reach 6 and block the address, while a failure at 2:01 after a run begun at
            // 0:00 restarts the count at 1.
            var hits = failCounts.AddOrUpdate(
                ip,
                _ => (1, now),
                (_, cur) => (now - cur.since > UnblockRetry) ? (1, now) : (cur.count + 1, cur.since));
            if (hits.count >= AutoBlockAfterFails)
            {
                // The block runs from the sixth failure, and the counter is dropped so a fresh run
                // starts once the block expires.
                autoBlockedUntil[ip] = now + AutoBlockFor;
                failCounts.TryRemove(ip, out _);
                AccessDecision?.Invoke(ip, $"Auto-blocked {AutoBlockMinutes} min (too many attempts)");
            }
        }

        private async Task Relay(NetworkStream src, NetworkStream dst, bool fromTech, CancellationToken token)
        {
            var buf = new byte[64 * 1024];
            try
            {
                int n;
                // The loop ends on a zero-byte read (peer closed) or on any exception, including
                // cancellation; bytes are counted only after each write succeeds.
                while ((n = await src.ReadAsync(buf, token).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), token).ConfigureAwait(false);
                    if (fromTech) Interlocked.Add(ref bytesFromTech, n);
                    else Interlocked.Add(ref bytesToTech, n);
                }
            }
            catch { }
        }

        private static async Task<(string ip, byte[]? leftover)> ReadProxyHeader(NetworkStream s, CancellationToken t)
        {
            var buf = new byte[16];
            int got = await ReadFully(s, buf, 16, t).ConfigureAwait(false);
            // Fewer than 16 bytes or a mismatched signature gives "unknown", with whatever was
            // read returned as leftover; a client that sends 5 bytes and closes yields 5 leftover
            // bytes.
            if (got < 16 || !buf.AsSpan(0, 12).SequenceEqual(ProxyV2Sig))
                return ("unknown", buf.AsSpan(0, got).ToArray());

            // Bytes 14 and 15 hold the big-endian length of the address block; 0x00 then 0x0C
            // gives 12.
            int addrLen = (buf[14] << 8) | buf[15];
            var rest = new byte[addrLen];
            // The whole address block is consumed even when it goes unused, so the payload starts
            // right after it; a short block throws.
            if (addrLen > 0 && await ReadFully(s, rest, addrLen, t) < addrLen)
                throw new IOException("Short PROXY header.");

            // The low nibble of byte 12 is the command, and only 1 yields an address. The high
            // nibble of byte 13 is the family: 1 reads a 4-byte source from a block of at least 12
            // bytes, and 2 reads a 16-byte source from a block of at least 36.
            byte cmd = (byte)(buf[12] & 0x0F);
            byte fam = (byte)(buf[13] >> 4);
            if (cmd != 0x1) return ("unknown", null);
            if (fam == 0x1 && addrLen >= 12)
                return (new IPAddress(rest.AsSpan(0, 4).ToArray()).ToString(), null);
            if (fam == 0x2 && addrLen >= 36)
            {
                var ip = new IPAddress(rest.AsSpan(0, 16).ToArray());
                // IPv4-mapped IPv6 addresses are reduced to dotted IPv4 form, so the allow-list
                // and the counters see one form per address.
                return ((ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString(), null);
            }
            return ("unknown", null);
        }

        /// <summary>
        /// Returns less than count only when the stream ends first.
        /// </summary>
        private static async Task<int> ReadFully(NetworkStream s, byte[] buf, int count, CancellationToken t)
        {
            int total = 0;
            while (total < count)
            {
                int n = await s.ReadAsync(buf.AsMemory(total, count - total), t).ConfigureAwait(false);
                if (n <= 0) break;
                total += n;
            }
            return total;
        }

        /// <summary>
        /// Cancelling cts also cancels every handler through its linked tokens. clientCount is
        /// emptied here without raising ClientDisconnected.
        /// </summary>
        public void Stop2()
        {
            try { cts?.Cancel(); } catch { }
            try { listener?.Stop(); } catch { }
            listener = null;
            clientCount.Clear();
        }

        public void Dispose()
        {
            Stop2();
            cts?.Dispose();
        }

        public static string FormatBytes(long b)
        {
            // Binary steps of 1024; 1536 gives "1 KB" by integer division, and 1572864 gives "1.5
            // MB".
            if (b >= 1024L * 1024 * 1024) return (b / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB";
            if (b >= 1024 * 1024) return (b / (1024.0 * 1024)).ToString("0.0") + " MB";
            if (b >= 1024) return (b / 1024) + " KB";
            return b + " B";
        }
    }
}
