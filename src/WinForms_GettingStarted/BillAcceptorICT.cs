/*
 * Drives a serial bill acceptor. It scans the COM ports and probes each with a poll byte until one
 * answers with a recognized status byte, keeps that port, and then sends ACK and enable. A
 * background task and a timer poll every PollIntervalMs and rebuild the connection whenever a
 * read, a write or a severe status sets _needReconnect. Received bytes go from Serial_DataReceived
 * to HandleByte, which answers power-up codes, re-enables after inhibit and reports status text
 * through OnState. A denomination byte becomes one pending escrow entry and triggers a hold
 * command. The caller then settles that entry by its local transaction id through TryAcceptBill or
 * TryRejectBill, and every write on the kept port takes _sendLock and then _ioLock.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WinForms_GettingStarted
{
    /// <summary>
    /// BillAcceptorICT：
    /// 1. 先偵測可用 COM Port
    /// 2. 收到上電碼後，正確應答 ACK (0x02)
    /// 3. ACK 後訂閱投鈔 / acknowledge
    /// 4. 收到投鈔面額後，保留現有 API 流程，並 return(0x18) 讓紙張進入 Escrow
    /// 5. API 回 200 -> ACK(0x02)
    /// 6. API 回非 200 -> Reject(0x0F)
    /// 7. 非同步，不阻塞前端
    ///
    /// 依 BillGate ICT 的 v1.1 操作需求，POWER UP 收到後必須馬上回應 ACK = 02h，
    /// 同時送出 ENABLE = 3Eh。
    /// 投鈔資訊回覆採用 v1.0：BA 會先回 00h，return 後再回覆面額碼，例如 100 元 = 0x40。
    /// ACK / REJECT / RETURN 指令格式也以目前既有實作為準。
    /// </summary>
    public sealed class BillAcceptorICT : IDisposable
    {
        // -------------------------
        // 指令
        // -------------------------
        private const byte CMD_POLL = 0x0C;
        /// <summary>
        /// Sent in two roles: as the acknowledgement after power-up or activation, and as the
        /// accept command for a bill held in escrow. HandleByte drops this byte when it is
        /// received.
        /// </summary>
        private const byte CMD_ACCEPT = 0x02;
        private const byte CMD_REJECT = 0x0F;
        /// <summary>
        /// Sent by ProcessBillValue right after a denomination byte, so the bill waits in escrow
        /// until TryAcceptBill or TryRejectBill writes its decision.
        /// </summary>
        private const byte CMD_HOLD = 0x18;
        /// <summary>
        /// Written only by Reset.
        /// </summary>
        private const byte CMD_RESET = 0x30;

        // v1.1 應用指南：ACK 後送出 Enable = 3Eh。
        private const byte CMD_ENABLE = 0x3E;
        private const byte CMD_DISABLE = 0x5E;

        // -------------------------
        // 狀態碼
        // -------------------------
        private const byte ST_POWER_UP_80 = 0x80;
        /// <summary>
        /// Both power-up codes get the same handling: the flag is set, a state message is raised
        /// and ACK plus enable are sent.
        /// </summary>
        private const byte ST_POWER_UP_8F = 0x8F;
        /// <summary>
        /// Counts as a recognized byte while probing, but HandleByte ignores it. The denomination
        /// byte that follows is what opens an escrow entry.
        /// </summary>
        private const byte ST_VALIDATED = 0x81;
        private const byte ST_STACKING = 0x10;
        private const byte ST_REJECTING = 0x11;

        // 常見面額碼
        private const byte BILL_TYPE_1 = 0x40; // 100
        private const byte BILL_TYPE_2 = 0x41; // 200
        private const byte BILL_TYPE_3 = 0x42; // 500
        private const byte BILL_TYPE_4 = 0x43; // 1000
        private const byte BILL_TYPE_5 = 0x44; // 2000

        /// <summary>
        /// The 0x20–0x2F codes below are turned into messages by TryMapProtocolStatus. Codes in
        /// that range without a constant, such as 0x26 or 0x2B, match nothing and are dropped.
        /// </summary>
        private const byte ST_RESTART_BA = 0x20;
        private const byte ST_MOTOR_FAILURE = 0x21;
        private const byte ST_CHECKSUM_ERROR = 0x22;
        private const byte ST_BILL_JAM = 0x23;
        private const byte ST_BILL_REMOVE = 0x24;
        private const byte ST_STACKER_OPEN = 0x25;
        private const byte ST_SENSOR_PROBLEM = 0x27;
        private const byte ST_BILL_FISH = 0x28;
        private const byte ST_STACKER_PROBLEM = 0x29;
        private const byte ST_BILL_REJECT = 0x2A;
        private const byte ST_RESPONSE_WHEN_ERROR_STATUS_IS_EXCLUSION = 0x2E;
        private const byte ST_INVALID_COMMAND = 0x2F;

        /// <summary>
        /// These status bytes have the same values as CMD_ENABLE and CMD_DISABLE, so an enable byte
        /// coming back from the port is read as enable status.
        /// </summary>
        private const byte ST_ENABLE_STATUS = 0x3E;
        private const byte ST_INHIBIT_STATUS = 0x5E;

        // v1.0 投鈔流程：EXCEPT=00h，再回覆面額碼。
        private readonly System.Collections.Generic.Dictionary<byte, int> _billMap =
            new System.Collections.Generic.Dictionary<byte, int>
            {
                { BILL_TYPE_1, 100 },
                { BILL_TYPE_2, 200 },
                { BILL_TYPE_3, 500 },
                { BILL_TYPE_4, 1000 },
                { BILL_TYPE_5, 2000 }
            };

        /// <summary>
        /// The one bill held in escrow between the hold command and the caller's accept or reject.
        /// LocalTxId is the key callers must pass back to settle it.
        /// </summary>
        private sealed class PendingBillContext
        {
            public string LocalTxId;
            public int Amount;
            public byte RawBillCode;
            public DateTime CreatedAt;
        }

        // -------------------------
        // 連線 / 執行緒控制
        // -------------------------
        private SerialPort _serial;
        /// <summary>
        /// Guards the _serial reference and every read, write, swap and close on it.
        /// SafeCloseSerial_NoLock relies on the caller already holding it.
        /// </summary>
        private readonly object _ioLock = new object();
        /// <summary>
        /// Guards only _pendingBill. Accept and reject take a snapshot, release this lock, write to
        /// the port, and then lock again to clear the entry.
        /// </summary>
        private readonly object _billLock = new object();

        /// <summary>
        /// A non-null _bgCts marks listening as started. StopBackgroundListening nulls it again,
        /// which lets StartBackgroundListening run a second time.
        /// </summary>
        private CancellationTokenSource _bgCts;
        private Task _bgTask;
        private Timer _pollTimer;

        /// <summary>
        /// These flags are volatile because the timer thread, the serial event thread and the
        /// background task all read and write them.
        /// </summary>
        private volatile RunState _state = RunState.Disconnected;
        /// <summary>
        /// Set by any failed send, a read exception, a failed activation or status 0x2E. The
        /// background loop checks it every 200 ms and TryReconnectAsync clears it.
        /// </summary>
        private volatile bool _needReconnect = false;
        /// <summary>
        /// Skips a timer tick while the previous poll is still waiting for the send locks or
        /// writing.
        /// </summary>
        private volatile bool _isPolling = false;

        /// <summary>
        /// Milliseconds since the Unix epoch of the last denomination byte that passed the
        /// debounce. It starts at 0, so the first bill always passes.
        /// </summary>
        private long _lastBillEventUtcMs = 0;
        private bool _hasSeenPowerUp = false;
        private bool _hasActivated = false;
        private bool _loggedEnableStatus = false;

        // 目前送出 escrow 後，等待 API 判斷的暫存交易
        private PendingBillContext _pendingBill;

        // 防同時送 async 指令
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        // -------------------------
        // 對外事件
        // -------------------------
        public event Action<string> OnState;
        /// <summary>
        /// Raised only after the hold command was written, just before OnBillEscrowed.
        /// </summary>
        public event Action<int> OnBillDetected;

        /// <summary>
        /// Raised only by TryAcceptBill after ACCEPT was written. A rejection raises no bill event
        /// and is reported only through OnState.
        /// </summary>
        public event Action<string, int> OnBillAccepted;
        public event Action<string, int> OnBillEscrowed;

        // 最近一次 escrow 使用的本地交易編號
        public string LastLocalTxId { get; private set; }

        // -------------------------
        // 可調整參數
        // -------------------------
        public int PollIntervalMs { get; set; } = 1000;
        /// <summary>
        /// Wait between closing the old port and rescanning.
        /// </summary>
        public int ReconnectDelayMs { get; set; } = 1500;
        /// <summary>
        /// When false, _needReconnect may stay set, but the background loop never acts on it.
        /// </summary>
        public bool AutoReconnect { get; set; } = true;
        /// <summary>
        /// Example with 500: a second denomination byte 300 ms after the first is dropped, while
        /// one 600 ms after it is processed.
        /// </summary>
        public int BillDebounceMs { get; set; } = 500;

        public bool IsConnected
        {
            get
            {
                // Connected is set only by InitializeAsync after a successful probe, so an open
                // port alone does not count as connected.
                lock (_ioLock)
                {
                    return _serial != null && _serial.IsOpen && _state == RunState.Connected;
                }
            }
        }

        // ============================================================
        // 對外方法
        // ============================================================

        public void StartBackgroundListening()
        {
            // A second call while listening is running does nothing.
            if (_bgCts != null) return;

            _bgCts = new CancellationTokenSource();
            var ct = _bgCts.Token;

            Console.WriteLine("[BA] StartBackgroundListening 被呼叫，開始背景監聽");

            // Created disarmed and armed only after the first connect attempt ends, whatever its
            // result. PollTick returns at once while not connected.
            _pollTimer = new Timer(PollTick, null, Timeout.Infinite, Timeout.Infinite);

            _bgTask = Task.Run(async () =>
            {
                // The returned flag is discarded, so polling starts either way.
                await EnsureConnectedAndActivatedAsync(ct).ConfigureAwait(false);

                if (_pollTimer != null)
                    _pollTimer.Change(0, PollIntervalMs);

                // Reconnects run on this one task, so only one runs at a time. On stop, Task.Delay
                // throws a cancellation exception that ends the task.
                while (!ct.IsCancellationRequested)
                {
                    if (_needReconnect && AutoReconnect)
                    {
                        await TryReconnectAsync(ct).ConfigureAwait(false);
                    }

                    await Task.Delay(200, ct).ConfigureAwait(false);
                }
            }, ct);
        }

        public void StopBackgroundListening()
        {
            try
            {
                // The timer is disposed first, so no new PollTick starts once teardown begins.
                if (_pollTimer != null)
                {
                    _pollTimer.Dispose();
                    _pollTimer = null;
                }

                if (_bgCts != null)
                {
                    _bgCts.Cancel();

                    try
                    {
                        // Waits at most 1 s. The cancellation or fault that Wait rethrows is
                        // swallowed, and a task still running after that is no longer tracked.
                        if (_bgTask != null)
                            _bgTask.Wait(1000);
                    }
                    catch { }

                    _bgTask = null;
                    _bgCts.Dispose();
                    _bgCts = null;
                }
            }
            finally
            {
                // Runs even if cancellation or the wait throws. The pending bill is dropped
                // without any accept or reject being written for it.
                SafeCloseSerial();
                _state = RunState.Disconnected;
                _needReconnect = false;
                _hasSeenPowerUp = false;
                _hasActivated = false;
                _loggedEnableStatus = false;

                lock (_billLock)
                {
                    _pendingBill = null;
                }

                Console.WriteLine("[BA] StopBackgroundListening 被呼叫，背景監聽停止");
            }
        }

        public void Reset()
        {
            try
            {
                // Any error, including an unopened port, is swallowed, so the caller gets no
                // signal that the reset was not sent.
                SendSync(new byte[] { CMD_RESET });
            }
            catch
            {
            }
        }

        // 由 API 主流程決策後呼叫
        // API 成功後才呼叫這個，讓 BillGate 真正 stack 入帳
        public bool TryAcceptBill(string localTxId, string reason)
        {
            // Returns false without writing when no bill is pending or the id differs by ordinal,
            // case-sensitive comparison. The snapshot keeps the amount readable after the lock is
            // released.
            PendingBillContext snapshot = null;

            lock (_billLock)
            {
                if (_pendingBill == null)
                    return false;

                if (!string.Equals(_pendingBill.LocalTxId, localTxId, StringComparison.Ordinal))
                    return false;

                snapshot = _pendingBill;
            }

            try
            {
                // If this write throws, the pending entry stays, so the caller can retry or reject
                // with the same id.
                SendSync(new byte[] { CMD_ACCEPT });

                lock (_billLock)
                {
                    // The id is checked again because a reconnect or a stop may have cleared or
                    // replaced the entry while the write ran outside the lock.
                    if (_pendingBill != null && _pendingBill.LocalTxId == localTxId)
                        _pendingBill = null;
                }

                FireState("API 成功，已接受紙張，金額=" + snapshot.Amount + "，Tx=" + localTxId);

                // A handler exception is caught below and makes the method return false, even
                // though ACCEPT was already written and the entry cleared.
                if (OnBillAccepted != null)
                    OnBillAccepted(localTxId, snapshot.Amount);

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        // 由 API 主流程決策後呼叫
        // API 明確業務失敗時才呼叫這個，讓 BillGate 退分
        public bool TryRejectBill(string localTxId, string reason)
        {
            // Follows the same flow as TryAcceptBill but writes REJECT and raises no bill event.
            PendingBillContext snapshot = null;

            lock (_billLock)
            {
                if (_pendingBill == null)
                    return false;

                if (!string.Equals(_pendingBill.LocalTxId, localTxId, StringComparison.Ordinal))
                    return false;

                snapshot = _pendingBill;
            }

            try
            {
                SendSync(new byte[] { CMD_REJECT });

                lock (_billLock)
                {
                    if (_pendingBill != null && _pendingBill.LocalTxId == localTxId)
                        _pendingBill = null;
                }

                FireState("API 明確失敗，已退分，金額=" + snapshot.Amount + "，Tx=" + localTxId);

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public void Dispose()
        {
            // Listening stops first because the timer and background task use _sendLock, which is
            // disposed afterward.
            StopBackgroundListening();
            _sendLock.Dispose();
        }

        // ============================================================
        // 初始化 / 連線 / 激活
        // ============================================================

        private async Task<bool> EnsureConnectedAndActivatedAsync(CancellationToken ct)
        {
            if (ct.IsCancellationRequested) return false;

            // Activation runs only when a port was found and kept.
            bool ok = await InitializeAsync(ct).ConfigureAwait(false);
            if (!ok) return false;

            // 依 BillGate v1.1：POWER UP 後要先回 ACK，再送 ENABLE。
            await ActivateBillAcceptorAsync(ct).ConfigureAwait(false);

            return true;
        }

        private async Task<bool> InitializeAsync(CancellationToken ct)
        {
            // Ports are sorted as plain strings, ignoring case, so the probe order is stable but
            // not numeric: COM1, COM10, COM3.
            _state = RunState.Connecting;

            string[] portNames = SerialPort.GetPortNames();
            Array.Sort(portNames, StringComparer.OrdinalIgnoreCase);

            if (portNames.Length == 0)
            {
                _state = RunState.Disconnected;
                Console.WriteLine("[BA] 找不到任何 COM Port");
                FireState("找不到任何 COM Port");
                return false;
            }

            Console.WriteLine("[BA] 掃描到 COM Port: " + string.Join(",", portNames));

            foreach (string portName in portNames)
            {
                // The first port that answers wins, and the rest are not opened.
                if (ct.IsCancellationRequested) return false;

                bool ok = await TryOpenAndProbeAsync(portName, ct).ConfigureAwait(false);
                if (ok)
                {
                    _state = RunState.Connected;
                    _needReconnect = false;
                    Console.WriteLine("[BA] BillGate 已連線：" + portName);
                    FireState("BillGate已連線：" + portName);
                    return true;
                }
            }

            _state = RunState.Disconnected;
            Console.WriteLine("[BA] 無法找到可用的 BillGate（所有 COM 探測失敗）");
            FireState("無法找到可用的BillGate");
            return false;
        }

        private async Task<bool> TryOpenAndProbeAsync(string portName, CancellationToken ct)
        {
            // Each candidate is opened at 9600 baud, even parity, 8 data bits and one stop bit,
            // with 500 ms read and write timeouts.
            SerialPort sp = new SerialPort(
                portName,
                9600,
                Parity.Even,
                8,
                StopBits.One
            );
            sp.ReadTimeout = 500;
            sp.WriteTimeout = 500;
            sp.Encoding = Encoding.ASCII;

            // Continuations run asynchronously, so the awaiting code below never runs inline on
            // the serial event thread that sets the result.
            var found = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously
            );

            SerialDataReceivedEventHandler probeHandler = (sender, e) =>
            {
                try
                {
                    // Reads until the first recognized byte. Unrecognized bytes before it are
                    // consumed and discarded.
                    while (sp.BytesToRead > 0)
                    {
                        int raw = sp.ReadByte();
                        if (raw < 0) break;

                        byte b = (byte)raw;

                        // 在探測階段，只要看到任何一個 BillGate 已知合法協定碼，就視為命中
                        if (IsKnownProtocolByte(b))
                        {
                            // 文件：80H 為上電指示，8FH 為上電開機完成指示。
                            if (b == ST_POWER_UP_80 || b == ST_POWER_UP_8F)
                            {
                                _hasSeenPowerUp = true;
                            }

                            found.TrySetResult(true);
                            break;
                        }
                    }
                }
                catch
                {
                }
            };

            try
            {
                sp.Open();
            }
            catch (Exception ex)
            {
                try { sp.Dispose(); } catch { }
                return false;
            }

            // The probe handler is attached only after Open succeeds, and each failure path below
            // detaches it and closes the port.
            sp.DataReceived += probeHandler;

            try
            {
                // 主動送一個 POLL 測試
                sp.Write(new byte[] { CMD_POLL }, 0, 1);
            }
            catch (Exception ex)
            {
                try { sp.DataReceived -= probeHandler; sp.Close(); sp.Dispose(); } catch { }
                return false;
            }

            // A 2 s window. If ct is cancelled, the delay task finishes first, so the port is
            // closed and false is returned.
            Task timeoutTask = Task.Delay(2000, ct);
            Task completed = await Task.WhenAny(found.Task, timeoutTask).ConfigureAwait(false);

            sp.DataReceived -= probeHandler;

            // The result is only ever set to true, so the deciding check is which task finished
            // first.
            if (completed != found.Task || !found.Task.Result)
            {
                try { sp.Close(); sp.Dispose(); } catch { }
                return false;
            }

            // Under _ioLock, any previously kept port is closed and the main handler is attached.
            // Because the probe handler was already removed, the two never read the same port at
            // once.
            lock (_ioLock)
            {
                SafeCloseSerial_NoLock();
                _serial = sp;
                _serial.DataReceived += Serial_DataReceived;
            }

            return true;
        }

        /// <summary>
        /// 依 v1.1 應用指南：
        /// 收到 POWER UP(80H / 8FH) 後，要馬上回 ACK(02H)，同時送 ENABLE(3EH)。
        /// </summary>
        private async Task ActivateBillAcceptorAsync(CancellationToken ct)
        {
            // ACK and enable are sent whether or not a power-up code was seen during the probe,
            // with a 100 ms gap between them.
            if (!IsConnected) return;

            try
            {
                await SendAsync(new byte[] { CMD_ACCEPT }, ct).ConfigureAwait(false); // ACK
                await Task.Delay(100, ct).ConfigureAwait(false);
                await SendAsync(new byte[] { CMD_ENABLE }, ct).ConfigureAwait(false); // ENABLE
                _hasActivated = true;
                Console.WriteLine("[BA] 已送出 Enable(0x3E)，BillGate 應準備開始運作");
                FireState("BillGate已激活，進入準備開始運作狀態");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[BA] 激活失敗(送 ACK/Enable 例外)：" + ex.Message);
                // A failed activation leaves the state Connected and hands recovery to the
                // background loop.
                _needReconnect = true;
            }
        }

        private async Task TryReconnectAsync(CancellationToken ct)
        {
            // The flag is cleared first, so a failure during this attempt can set it again and
            // trigger another round on a later loop pass. The pending bill is dropped without a
            // decision being written.
            _needReconnect = false;

            try
            {
                SafeCloseSerial();
                _state = RunState.Disconnected;
                _hasSeenPowerUp = false;
                _hasActivated = false;
                _loggedEnableStatus = false;

                lock (_billLock)
                {
                    _pendingBill = null;
                }

                // On cancellation this throws, and the catch below sets _needReconnect, which the
                // exiting loop then ignores.
                await Task.Delay(ReconnectDelayMs, ct).ConfigureAwait(false);

                bool ok = await EnsureConnectedAndActivatedAsync(ct).ConfigureAwait(false);
                if (!ok)
                {
                    _needReconnect = true;
                }
            }
            catch (Exception ex)
            {
                _needReconnect = true;
            }
        }

        // ============================================================
        // 輪詢 / 發送
        // ============================================================

        private async void PollTick(object state)
        {
            // Async void. Every exception from the send is caught here, so nothing escapes to the
            // timer thread.
            if (!IsConnected) return;
            if (_isPolling) return;

            _isPolling = true;

            try
            {
                await SendAsync(new byte[] { CMD_POLL }, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _needReconnect = true;
            }
            finally
            {
                _isPolling = false;
            }
        }

        // 非 API 決策類、可接受非同步節流的命令（ACK / POLL / ENABLE 等走這裡）
        private async Task SendAsync(byte[] data, CancellationToken ct)
        {
            // _sendLock orders this write against SendSync, and _ioLock keeps the port from being
            // swapped or closed mid-write. When no port is open it throws, and callers turn that
            // into a reconnect request.
            await _sendLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // 這裡不用 Task.Run，直接最小化鎖範圍即可
                lock (_ioLock)
                {
                    if (_serial == null || !_serial.IsOpen)
                        throw new InvalidOperationException("Serial not connected");

                    _serial.Write(data, 0, data.Length);
                }
            }
            finally
            {
                _sendLock.Release();
            }
        }

        // API 決策類命令同步送，避免回應太慢
        private void SendSync(byte[] data)
        {
            // Blocks the calling thread. When called from Serial_DataReceived, the receive thread
            // waits here for any poll that is in progress.
            _sendLock.Wait();
            try
            {
                lock (_ioLock)
                {
                    if (_serial == null || !_serial.IsOpen)
                        throw new InvalidOperationException("Serial not connected");

                    _serial.Write(data, 0, data.Length);
                }
            }
            finally
            {
                _sendLock.Release();
            }
        }

        // ============================================================
        // 接收 / 解析
        // ============================================================

        private void Serial_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                while (true)
                {
                    int raw;

                    // One byte is read under _ioLock, and the lock is released before HandleByte
                    // runs. HandleByte may call SendSync, which takes _sendLock and then _ioLock,
                    // so holding _ioLock here would reverse the order every other writer uses.
                    lock (_ioLock)
                    {
                        if (_serial == null || !_serial.IsOpen)
                            break;

                        if (_serial.BytesToRead <= 0)
                            break;

                        raw = _serial.ReadByte();
                    }

                    if (raw < 0) break;

                    HandleByte((byte)raw);
                }
            }
            catch (Exception ex)
            {
                // An exception from reading or from handling a byte flags a reconnect. Bytes still
                // buffered are left unread.
                _needReconnect = true;
            }
        }

        private void HandleByte(byte b)
        {
            // 0x00 comes before the denomination byte in the insert flow and carries no action of
            // its own.
            if (b == 0x00) return;

            // host 端 ACK/Reject/Hold 可能會被 BillGate 或裝置回顯，直接忽略
            // 這不是 API 事件，所以不要誤判成業務狀態。
            if (b == CMD_ACCEPT) return; // 0x02
            if (b == CMD_REJECT) return; // 0x0F
            if (b == CMD_HOLD) return;   // 0x18

            // ---------------- 上電 ----------------
            // 文件：80H = 上電指示；8FH = 上電開機完成指示。
            if (b == ST_POWER_UP_80)
            {
                _hasSeenPowerUp = true;
                Console.WriteLine("[BA] 收到上電碼 0x80");
                FireState("BillGate上電");
                TrySendPowerUpAck();
                return;
            }

            if (b == ST_POWER_UP_8F)
            {
                _hasSeenPowerUp = true;
                Console.WriteLine("[BA] 收到上電碼 0x8F(開機完成)");
                FireState("BillGate開機完成");
                TrySendPowerUpAck();
                return;
            }

            // ---------------- 驗鈔交易 ----------------
            // 這個回覆只是「驗鈔交易確定」，不是「入帳成功」
            if (b == ST_VALIDATED)
            {
                return;
            }

            // v1.0：收到 00h 後，再回覆面額碼，例如 100 元 = 0x40。
            int amount;
            // The map lookup turns the code into an amount; for example, 0x42 becomes 500.
            if (_billMap.TryGetValue(b, out amount))
            {
                ProcessBillValue(b, amount);
                return;
            }

            // ---------------- Escrow / Stack / Reject 狀態 ----------------
            // 文件：10H = Bill Stacking、11H = Bill Returning，罕用。
            if (b == ST_STACKING)
            {
                // 這是 BillGate 正在收分中的狀態，不應再送 POLL。
                // 若 API 流程是 escrow 後等待判斷，就讓它停在 held 狀態，直到 API 回來。
                FireState("BillGate正在收分");
                return;
            }

            if (b == ST_REJECTING)
            {
                FireState("BillGate正在退分");
                return;
            }

            // ---------------- 裝置啟用 / Inhibit ----------------
            // v1.1：Enable = 3Eh，Inhibit = 5Eh。
            if (b == ST_ENABLE_STATUS)
            {
                // 某些裝置會在上電或狀態更新時回 0x3E，不代表每次 poll 都要 log
                if (!_loggedEnableStatus)
                {
                    // Logged once, until an inhibit byte or a reconnect clears the flag.
                    _loggedEnableStatus = true;
                    Console.WriteLine("[BA] 裝置回報：準備開始運作 (0x3E)");
                    FireState("BillGate準備開始運作");
                }
                return;
            }

            if (b == ST_INHIBIT_STATUS)
            {
                // Inhibit 不是 API 狀態，保留原始邏輯，不動商業流程
                _loggedEnableStatus = false;
                Console.WriteLine("[BA] 裝置回報：禁止收分/Inhibit (0x5E)，重送 Enable");
                FireState("BillGate目前禁止收分");
                // Enable is written again at once on every inhibit byte.
                TryEnableAfterInhibit();
                return;
            }

            // ---------------- KnownProblem ----------------
            // 0x01 = KnownProblem，這是裝置一般沒問題狀態，不該 reconnect。
            if (b == 0x01)
            {
                return;
            }

            // ---------------- 警報 / 錯誤碼 ----------------
            // 文件：20h~2Fh，其中 ST_RESPONSE_WHEN_ERROR_STATUS_IS_EXCLUSION = 2EH。
            string message;
            // Error and alarm codes are only reported. Of these, only 0x2E requests a reconnect.
            if (TryMapProtocolStatus(b, out message))
            {
                FireState(message);

                // 只有需要降級/丟棄交易的狀態才 reconnect；一般故障直接報狀態即可
                if (b == ST_RESPONSE_WHEN_ERROR_STATUS_IS_EXCLUSION)
                {
                    _needReconnect = true;
                }
                return;
            }

            // 其餘狀態直接丟掉
        }

        private void ProcessBillValue(byte rawCode, int amount)
        {
            // The debounce timestamp is updated before the pending check. A bill that is refused
            // because another one is pending still restarts the window.
            long now = GetUtcNowMs();
            if (now - _lastBillEventUtcMs < BillDebounceMs)
                return;

            _lastBillEventUtcMs = now;

            string localTxId = GenerateLocalTxId();
            // Updated even when this bill is then refused because another one is pending.
            LastLocalTxId = localTxId;

            lock (_billLock)
            {
                // 單筆 escrow 管理：
                // 若前一筆還沒被 API 決策完成，就不再開新的 escrow。
                if (_pendingBill != null)
                {
                    // Nothing is written for the refused bill: it gets no hold, accept or reject
                    // from this method.
                    FireState("已有待決策紙張，請先完成前一筆交易");
                    return;
                }

                _pendingBill = new PendingBillContext
                {
                    LocalTxId = localTxId,
                    Amount = amount,
                    RawBillCode = rawCode,
                    CreatedAt = DateTime.Now
                };
            }

            // If hold succeeds but an event handler throws, the catch below still clears the
            // pending entry and reports an escrow failure.
            try
            {
                // 依 v1.0：return 會在驗鈔交易結束後 BA 回 00h、再回覆面額碼。
                // 這裡在「收到面額碼」後，馬上送 hold(0x18)，把紙張停在 escrow。
                SendSync(new byte[] { CMD_HOLD });

                FireState("紙張已進入 Escrow，等待 API 決策，金額=" + amount + "，Tx=" + localTxId);

                if (OnBillDetected != null)
                    OnBillDetected(amount);

                if (OnBillEscrowed != null)
                    OnBillEscrowed(localTxId, amount);
            }
            catch (Exception ex)
            {
                lock (_billLock)
                {
                    if (_pendingBill != null && _pendingBill.LocalTxId == localTxId)
                        _pendingBill = null;
                }

                FireState("無法將紙鈔切入 Escrow，請人工檢查，Tx=" + localTxId);
            }
        }

        private void TrySendPowerUpAck()
        {
            try
            {
                // Runs synchronously on the receive thread: ACK first, then enable.
                SendSync(new byte[] { CMD_ACCEPT }); // 0x02 ACK
                SendSync(new byte[] { CMD_ENABLE }); // 0x3E Enable
                _hasActivated = true;
            }
            catch (Exception ex)
            {
                _needReconnect = true;
            }
        }

        private void TryEnableAfterInhibit()
        {
            try
            {
                SendSync(new byte[] { CMD_ENABLE });
                Console.WriteLine("[BA] Inhibit 後已重送 Enable(0x3E)");
            }
            catch (Exception ex)
            {
                _needReconnect = true;
            }
        }

        /// <summary>
        /// Decides what counts as a probe hit: power-up, validation, stacking, returning, enable
        /// and inhibit codes, denominations, the three host decision bytes and the mapped error
        /// codes. 0x00, 0x01 and the poll byte are not hits.
        /// </summary>
        private bool IsKnownProtocolByte(byte b)
        {
            if (b == ST_POWER_UP_80) return true;
            if (b == ST_POWER_UP_8F) return true;
            if (b == ST_VALIDATED) return true;
            if (b == ST_STACKING) return true;
            if (b == ST_REJECTING) return true;
            if (b == ST_ENABLE_STATUS) return true;
            if (b == ST_INHIBIT_STATUS) return true;
            if (_billMap.ContainsKey(b)) return true;
            if (b == CMD_ACCEPT) return true;
            if (b == CMD_REJECT) return true;
            if (b == CMD_HOLD) return true;

            string message;
            return TryMapProtocolStatus(b, out message);
        }

        private bool TryMapProtocolStatus(byte b, out string message)
        {
            // Returns false with a null message for any byte that has no case.
            switch (b)
            {
                case ST_RESTART_BA:
                    message = "BillGate狀態：Restart BA (0x20)";
                    return true;
                case ST_MOTOR_FAILURE:
                    message = "BillGate錯誤：Motor Failure / 馬達故障 (0x21)";
                    return true;
                case ST_CHECKSUM_ERROR:
                    message = "BillGate錯誤：Checksum Error / 校驗錯誤 (0x22)";
                    return true;
                case ST_BILL_JAM:
                    message = "BillGate錯誤：Bill Jam / 卡鈔 (0x23)";
                    return true;
                case ST_BILL_REMOVE:
                    message = "BillGate狀態：Bill Remove / 紙鈔被取走或移除 (0x24)";
                    return true;
                case ST_STACKER_OPEN:
                    message = "BillGate錯誤：Stacker Open / 錢箱開啟 (0x25)";
                    return true;
                case ST_SENSOR_PROBLEM:
                    message = "BillGate錯誤：Sensor Problem / 感測器異常 (0x27)";
                    return true;
                case ST_BILL_FISH:
                    message = "BillGate錯誤：Bill Fish / 抽鈔異常或疑似釣鈔 (0x28)";
                    return true;
                case ST_STACKER_PROBLEM:
                    message = "BillGate錯誤：Stacker Problem / 錢箱異常 (0x29)";
                    return true;
                case ST_BILL_REJECT:
                    message = "BillGate狀態：Bill Reject / BillGate拒收紙鈔 (0x2A)";
                    return true;
                case ST_RESPONSE_WHEN_ERROR_STATUS_IS_EXCLUSION:
                    message = "BillGate錯誤：Response when Error Status is Exclusion (0x2E)";
                    return true;
                case ST_INVALID_COMMAND:
                    message = "BillGate錯誤：Invalid Command / 無效指令 (0x2F)";
                    return true;
                default:
                    message = null;
                    return false;
            }
        }

        // ============================================================
        // 杂项
        // ============================================================

        private void FireState(string stateMessage)
        {
            // Handler exceptions are swallowed, so a failing subscriber cannot break receiving or
            // polling. Handlers run on whatever serial, timer or background thread raised the
            // event.
            if (OnState != null)
            {
                try
                {
                    OnState(stateMessage);
                }
                catch
                {
                }
            }
        }

        private void SafeCloseSerial()
        {
            lock (_ioLock)
            {
                SafeCloseSerial_NoLock();
            }
        }

        /// <summary>
        /// The caller must hold _ioLock. The handler is detached before closing, and _serial is set
        /// to null in finally even if Close or Dispose throws.
        /// </summary>
        private void SafeCloseSerial_NoLock()
        {
            if (_serial == null) return;

            try
            {
                try
                {
                    _serial.DataReceived -= Serial_DataReceived;
                }
                catch
                {
                }

                if (_serial.IsOpen)
                    _serial.Close();

                _serial.Dispose();
            }
            catch
            {
            }
            finally
            {
                _serial = null;
            }
        }

        private static long GetUtcNowMs()
        {
            // Whole milliseconds since the Unix epoch. It is used only for differences, so only
            // the elapsed time between calls matters.
            return (long)((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds);
        }

        private static string GenerateLocalTxId()
        {
            // Twelve UTC digits, yyMMddHHmmss, then "-" and the first six hex characters of a new
            // GUID: 19 characters in total.
            string dt = DateTime.UtcNow.ToString("yyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            string guid = Guid.NewGuid().ToString("N").Substring(0, 6);
            return dt + "-" + guid;
        }

        /// <summary>
        /// Connected also requires an open port before IsConnected reports true.
        /// </summary>
        private enum RunState
        {
            Disconnected = 0,
            Connecting = 1,
            Connected = 2
        }
    }
}
