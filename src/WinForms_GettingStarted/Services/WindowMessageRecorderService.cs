/*
 * Installs per-thread Windows message hooks on the UI threads that own tracked windows and keeps
 * the latest 512 entries in a ring buffer. TrackWindow creates one ThreadHooks per owning thread.
 * Its two hook callbacks filter messages through MessageName, gather window, focus and pointer
 * state, and append the result with Add. Add, CopyEntries and the per-thread class caches are used
 * only while Gate is held. _stopped is set once, inside Gate, during flushing, and from then on
 * every capture path returns early. FlushToFile copies the buffer, unhooks every thread and passes
 * a header line plus one line per entry to LoggerService.WriteBatch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace WinForms_GettingStarted.Services
{
    /// <summary>
    /// Records window messages of tracked windows on their owner UI threads. GetMessage hooks
    /// see dequeued messages; WndProc hooks see sent messages. The fixed array is flushed once
    /// on exit and serves as a record of a crash that leaves no managed exception behind.
    /// </summary>
    internal static class WindowMessageRecorderService
    {
        /// <summary>
        /// Mirrors the Win32 POINT layout of two 32-bit ints, so it can be filled by GetPointerInfo
        /// and passed by ref to ScreenToClient and ClientToScreen.
        /// </summary>
        private struct Point
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Matches the leading fields of the Win32 MSG structure that a WH_GETMESSAGE hook receives
        /// through lParam. Only these four fields are read, so the rest of MSG is not declared.
        /// </summary>
        private struct MessagePrefix
        {
            public IntPtr Hwnd;
            public uint Message;
            public IntPtr WParam;
            public IntPtr LParam;
        }

        /// <summary>
        /// Field order follows the Win32 CWPSTRUCT passed to a WH_CALLWNDPROC hook, which puts
        /// lParam first and hwnd last. Reordering these fields would read the wrong values and
        /// shift the offsets computed below.
        /// </summary>
        private struct CallMessage
        {
            public IntPtr LParam;
            public IntPtr WParam;
            public uint Message;
            public IntPtr Hwnd;
        }

        /// <summary>
        /// Declared in the order of Win32 POINTER_INFO so GetPointerInfo can fill it directly.
        /// Record copies only the type, flags, frame, target, source device and raw pixel location.
        /// </summary>
        private struct PointerInfo
        {
            public uint PointerType;
            public uint PointerId;
            public uint FrameId;
            public uint PointerFlags;
            public IntPtr SourceDevice;
            public IntPtr HwndTarget;
            public Point PixelLocation;
            public Point HimetricLocation;
            public Point PixelLocationRaw;
            public Point HimetricLocationRaw;
            public uint Time;
            public uint HistoryCount;
            public int InputData;
            public uint KeyStates;
            public ulong PerformanceCount;
            public uint ButtonChangeType;
        }

        /// <summary>
        /// One ring-buffer slot, serialized as one JSON line. Raw handles and the wall-clock ticks
        /// are ignored by JSON and emitted instead through the string properties below, so handles
        /// appear as hex text and time as an ISO 8601 string. MonotonicTicks stays a raw Stopwatch
        /// count that can be converted with the snapshot's QpcFrequency.
        /// </summary>
        private struct Entry
        {
            public long Sequence;
            [JsonIgnore]
            public long UtcTicks;
            public long MonotonicTicks;
            public string Kind;
            public string Stage;
            public uint ThreadId;
            public int? BrowserId;
            public string WindowClass;
            public uint Message;
            [JsonIgnore]
            public IntPtr Window;
            [JsonIgnore]
            public IntPtr Parent;
            [JsonIgnore]
            public IntPtr Foreground;
            [JsonIgnore]
            public IntPtr Focus;
            [JsonIgnore]
            public IntPtr MouseCapture;
            [JsonIgnore]
            public IntPtr WParamValue;
            [JsonIgnore]
            public IntPtr LParamValue;
            [JsonIgnore]
            public IntPtr PointerTarget;
            [JsonIgnore]
            public IntPtr SourceDevice;
            [JsonIgnore]
            public IntPtr ExtraInfo;
            public bool Visible;
            public bool Enabled;
            public uint? PointerId;
            public uint? PointerType;
            public uint? PointerFlags;
            public uint? FrameId;
            public bool HasPointerInfo;
            public int PointerInfoError;
            public int? ClientX;
            public int? ClientY;
            public int? ScreenX;
            public int? ScreenY;
            public string Detail;

            public string Timestamp { get { return new DateTime(UtcTicks, DateTimeKind.Utc).ToString("O"); } }
            public string Wm { get { return MessageName(Message); } }
            public string Hwnd { get { return Hex(Window); } }
            public string ParentHwnd { get { return Hex(Parent); } }
            public string ForegroundHwnd { get { return Hex(Foreground); } }
            public string FocusHwnd { get { return Hex(Focus); } }
            public string MouseCaptureHwnd { get { return Hex(MouseCapture); } }
            public string WParam { get { return Hex(WParamValue); } }
            public string LParam { get { return Hex(LParamValue); } }
            public string PointerTargetHwnd { get { return Hex(PointerTarget); } }
            public string PointerSourceDevice { get { return Hex(SourceDevice); } }
            public string MessageExtraInfo { get { return Hex(ExtraInfo); } }
            public string NewCaptureHwnd
            {
                get
                {
                    // Only for WM_CAPTURECHANGED (0x0215) and WM_POINTERCAPTURECHANGED (0x024C) is
                    // lParam exposed here as the window gaining capture; for every other message
                    // the value is null.
                    return Message == 0x0215U || Message == 0x024CU ? Hex(LParamValue) : null;
                }
            }
        }

        private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int id, HookProc callback, IntPtr module, uint threadId);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hwnd, StringBuilder name, int maxCount);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetPointerInfo(uint pointerId, out PointerInfo info);
        [DllImport("user32.dll")]
        private static extern IntPtr GetParent(IntPtr hwnd);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern IntPtr GetFocus();
        [DllImport("user32.dll")]
        private static extern IntPtr GetCapture();
        [DllImport("user32.dll")]
        private static extern IntPtr GetMessageExtraInfo();
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr hwnd);
        [DllImport("user32.dll")]
        private static extern bool ScreenToClient(IntPtr hwnd, ref Point point);
        [DllImport("user32.dll")]
        private static extern bool ClientToScreen(IntPtr hwnd, ref Point point);

        /// <summary>
        /// Size of the ring buffer. Once 512 entries are stored, each new one replaces the oldest
        /// and increments _overwritten.
        /// </summary>
        private const int Capacity = 512;
        /// <summary>
        /// Tested against the high word of a pointer message's wParam, where the pointer flags are
        /// carried; see ShouldRecordMessage.
        /// </summary>
        private const uint PointerMessageFlagCanceled = 0x00008000U;
        /// <summary>
        /// Byte offsets of the message and wParam fields inside each hook's lParam structure. They
        /// are computed once so ShouldRecordMessage can read those two fields before paying for a
        /// full PtrToStructure copy.
        /// </summary>
        private static readonly int QueuedMessageOffset = Marshal.OffsetOf<MessagePrefix>("Message").ToInt32();
        private static readonly int QueuedWParamOffset = Marshal.OffsetOf<MessagePrefix>("WParam").ToInt32();
        private static readonly int SentMessageOffset = Marshal.OffsetOf<CallMessage>("Message").ToInt32();
        private static readonly int SentWParamOffset = Marshal.OffsetOf<CallMessage>("WParam").ToInt32();
        /// <summary>
        /// Gate guards the buffer, the counters, Hooks and each ThreadHooks class cache. FlushGate
        /// is taken only by FlushToFile, which acquires Gate inside it, so the lock order is always
        /// FlushGate, then Gate.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly object FlushGate = new object();
        private static readonly Entry[] Buffer = new Entry[Capacity];
        /// <summary>
        /// Keyed by the owning UI thread's id, so every tracked window on one thread shares a
        /// single pair of hooks.
        /// </summary>
        private static readonly Dictionary<uint, ThreadHooks> Hooks = new Dictionary<uint, ThreadHooks>();
        private static readonly string SessionId = Guid.NewGuid().ToString("N");
        private static readonly int ProcessId = Process.GetCurrentProcess().Id;
        /// <summary>
        /// _next is the slot the next Add writes to; _count is how many slots hold data, never more
        /// than Capacity.
        /// </summary>
        private static int _next;
        private static int _count;
        private static long _sequence;
        private static long _overwritten;
        /// <summary>
        /// Incremented with Interlocked because the catch blocks in the hook callbacks and in
        /// TrackWindow run outside Gate.
        /// </summary>
        private static long _captureErrors;
        /// <summary>
        /// Read without the lock by the hook callbacks as a cheap early exit; the check that counts
        /// is repeated inside Gate.
        /// </summary>
        private static volatile bool _stopped;
        /// <summary>
        /// Read and written only under FlushGate.
        /// </summary>
        private static bool _flushed;
        private static string _appVersion;

        /// <summary>
        /// Sits under CommonApplicationData, so the path is the same for every user account on the
        /// machine.
        /// </summary>
        internal static string LogPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "WinForms_GettingStarted",
                    "InputLogs",
                    "window-input.jsonl");
            }
        }

        /// <summary>
        /// Holds the exception message of the last failed flush and is cleared when a flush
        /// succeeds.
        /// </summary>
        internal static string LastWriteError { get; private set; }

        /// <summary>
        /// Only stores the version written in the snapshot header and installs nothing; if this is
        /// never called, AppVersion is written as null.
        /// </summary>
        internal static void Initialize(string appVersion)
        {
            _appVersion = appVersion;
        }

        /// <summary>
        /// Never throws. A window whose thread is unknown or belongs to another process gets only a
        /// TrackFailed entry, because SetWindowsHookEx with a null module handle can only hook
        /// threads of the calling process. Any exception is counted in _captureErrors. browserId
        /// defaults to -1, which is stored as a value, not as null.
        /// </summary>
        internal static void TrackWindow(IntPtr hwnd, string role, int browserId = -1)
        {
            if (_stopped)
            {
                return;
            }

            try
            {
                uint processId;
                uint threadId = GetWindowThreadProcessId(hwnd, out processId);
                if (threadId == 0 || processId != ProcessId)
                {
                    lock (Gate)
                    {
                        Add(new Entry { Kind = "TrackFailed", Window = hwnd, Detail = role });
                    }
                    return;
                }

                lock (Gate)
                {
                    // Rechecked under Gate because FlushToFile may have set _stopped after the
                    // first check. Without this, hooks could be installed after every other thread
                    // was unhooked, and they would never be removed.
                    if (_stopped)
                    {
                        return;
                    }

                    ThreadHooks hooks;
                    if (!Hooks.TryGetValue(threadId, out hooks))
                    {
                        // The hooks are added to Hooks before Install, so a later call for the
                        // same thread reuses them even if both hooks failed to install. Install's
                        // own Add runs under the Gate held here.
                        hooks = new ThreadHooks(threadId);
                        Hooks.Add(threadId, hooks);
                        hooks.Install();
                    }

                    Add(new Entry
                    {
                        Kind = "WindowTracked",
                        ThreadId = threadId,
                        Window = hwnd,
                        Parent = GetParent(hwnd),
                        WindowClass = ReadClassName(hwnd),
                        BrowserId = browserId,
                        Detail = role
                    });
                }
            }
            catch (Exception)
            {
                Interlocked.Increment(ref _captureErrors);
            }
        }

        /// <summary>
        /// Must be called with Gate held, and every caller here does so. Stamps the next sequence
        /// number and both clocks, then writes into the ring. Example: after 600 adds, _next is 600
        /// % 512 = 88, _count is 512 and _overwritten is 88.
        /// </summary>
        private static void Add(Entry entry)
        {
            if (_stopped)
            {
                return;
            }

            entry.Sequence = ++_sequence;
            entry.UtcTicks = DateTime.UtcNow.Ticks;
            entry.MonotonicTicks = Stopwatch.GetTimestamp();
            Buffer[_next] = entry;
            _next = (_next + 1) % Capacity;
            if (_count < Capacity)
            {
                _count++;
            }
            else
            {
                _overwritten++;
            }
        }

        /// <summary>
        /// Returns entries oldest first. start steps back _count slots from _next, and adding
        /// Capacity keeps the operand non-negative before the %. With _next 88 and _count 512,
        /// start is (88 - 512 + 512) % 512 = 88; with _next 10 and _count 10, it is 0.
        /// </summary>
        private static Entry[] CopyEntries()
        {
            Entry[] entries = new Entry[_count];
            int start = (_next - _count + Capacity) % Capacity;
            for (int index = 0; index < _count; index++)
            {
                entries[index] = Buffer[(start + index) % Capacity];
            }
            return entries;
        }

        /// <summary>
        /// Stops capture, unhooks every tracked thread and writes one bounded snapshot.
        /// The call is single-shot; later calls return true without writing again.
        /// </summary>
        internal static bool FlushBeforeExit(string reason)
        {
            return FlushToFile(reason, LogPath);
        }

        /// <summary>
        /// Concurrent callers wait on FlushGate, and _flushed, set only after a successful write,
        /// makes later calls return true at once. A failed write returns false, sets LastWriteError
        /// and leaves _flushed false, so another call retries. By then _stopped is true, so Add
        /// ignores a second ExitRequested entry and the same buffer is written.
        /// </summary>
        private static bool FlushToFile(string reason, string path)
        {
            lock (FlushGate)
            {
                if (_flushed)
                {
                    return true;
                }

                try
                {
                    Entry[] entries;
                    List<ThreadHooks> hooks;
                    List<object> hookStatus = new List<object>();
                    lock (Gate)
                    {
                        // The ExitRequested entry is added before _stopped is set, because Add
                        // discards entries once capture has stopped. Copying the entries and hook
                        // status in the same lock keeps the snapshot consistent with the moment
                        // capture stopped.
                        Add(new Entry { Kind = "ExitRequested", Detail = reason });
                        _stopped = true;
                        entries = CopyEntries();
                        hooks = new List<ThreadHooks>(Hooks.Values);
                        foreach (ThreadHooks hook in hooks)
                        {
                            hookStatus.Add(hook.Status());
                        }
                    }

                    // Unhooking happens after Gate is released, using the list copied inside it.
                    // Stop leaves a handle set when UnhookWindowsHookEx fails, so a retry tries
                    // that hook again.
                    foreach (ThreadHooks hook in hooks)
                    {
                        hook.Stop();
                    }

                    var builder = new StringBuilder();
                    // Kind is the anonymous type's first property, so the header line begins with
                    // {"Kind":"Snapshot", which is exactly the prefix passed to WriteBatch. If
                    // that property's name or position changed, WriteBatch would find no matching
                    // line and drop all older snapshots when trimming.
                    builder.AppendLine(JsonConvert.SerializeObject(new
                    {
                        Kind = "Snapshot",
                        SessionId,
                        ProcessId,
                        AppVersion = _appVersion,
                        Timestamp = DateTimeOffset.UtcNow,
                        Reason = reason,
                        Capacity,
                        Captured = entries.Length,
                        Overwritten = _overwritten,
                        CaptureErrors = Interlocked.Read(ref _captureErrors),
                        HookStatus = hookStatus,
                        QpcFrequency = Stopwatch.Frequency
                    }));
                    foreach (Entry entry in entries)
                    {
                        builder.AppendLine(JsonConvert.SerializeObject(entry));
                    }
                    LoggerService.WriteBatch(path, builder.ToString(), "{\"Kind\":\"Snapshot\",");
                    LastWriteError = null;
                    _flushed = true;
                    return true;
                }
                catch (Exception exception)
                {
                    LastWriteError = exception.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Owns the WH_GETMESSAGE and WH_CALLWNDPROC hooks of one UI thread, plus a per-thread
        /// cache from window handle to class name that is read and written only under Gate.
        /// </summary>
        private sealed class ThreadHooks
        {
            private readonly uint _threadId;
            private readonly Dictionary<IntPtr, string> _classes = new Dictionary<IntPtr, string>();
            private readonly HookProc _getMessageProc;
            private readonly HookProc _callWndProc;
            private IntPtr _getMessageHook;
            private IntPtr _callWndHook;
            private int _getMessageError;
            private int _callWndError;

            internal ThreadHooks(uint threadId)
            {
                _threadId = threadId;
                // The delegates are kept in fields so the garbage collector cannot collect them
                // while native code still holds the hook pointers. Passing a method group straight
                // to SetWindowsHookEx would create a delegate that nothing keeps alive.
                _getMessageProc = OnGetMessage;
                _callWndProc = OnCallWndProc;
            }

            internal void Install()
            {
                // Hook ids 3 and 4 are the WH_GETMESSAGE and WH_CALLWNDPROC hooks that the status
                // text below labels. Each failure's Win32 error is read right after its own call,
                // before the next call can overwrite it; an error of 0 means the hook is
                // installed.
                _getMessageHook = SetWindowsHookEx(3, _getMessageProc, IntPtr.Zero, _threadId);
                _getMessageError = _getMessageHook == IntPtr.Zero ? Marshal.GetLastWin32Error() : 0;
                _callWndHook = SetWindowsHookEx(4, _callWndProc, IntPtr.Zero, _threadId);
                _callWndError = _callWndHook == IntPtr.Zero ? Marshal.GetLastWin32Error() : 0;
                Add(new Entry
                {
                    Kind = "HookStatus",
                    ThreadId = _threadId,
                    Detail = "WH_GETMESSAGE=" + _getMessageError + "; WH_CALLWNDPROC=" + _callWndError
                });
            }

            internal object Status()
            {
                return new
                {
                    ThreadId = _threadId,
                    GetMessageInstalled = _getMessageHook != IntPtr.Zero,
                    GetMessageError = _getMessageError,
                    CallWndInstalled = _callWndHook != IntPtr.Zero,
                    CallWndError = _callWndError
                };
            }

            /// <summary>
            /// Clears a handle only when unhooking succeeds, so calling Stop again does no harm and
            /// retries any hook that failed to unhook.
            /// </summary>
            internal void Stop()
            {
                if (_getMessageHook != IntPtr.Zero && UnhookWindowsHookEx(_getMessageHook))
                {
                    _getMessageHook = IntPtr.Zero;
                }
                if (_callWndHook != IntPtr.Zero && UnhookWindowsHookEx(_callWndHook))
                {
                    _callWndHook = IntPtr.Zero;
                }
            }

            private IntPtr OnGetMessage(int code, IntPtr wParam, IntPtr lParam)
            {
                // wParam 1 (PM_REMOVE) limits recording to messages being removed from the queue.
                // A message that is only peeked is therefore not logged in addition to the later
                // removal.
                if (code >= 0 && wParam == new IntPtr(1) && !_stopped)
                {
                    try
                    {
                        if (ShouldRecordMessage(lParam, QueuedMessageOffset, QueuedWParamOffset))
                        {
                            MessagePrefix msg = Marshal.PtrToStructure<MessagePrefix>(lParam);
                            Record(msg.Hwnd, msg.Message, msg.WParam, msg.LParam, "Dequeued");
                        }
                    }
                    catch (Exception)
                    {
                        Interlocked.Increment(ref _captureErrors);
                    }
                }
                // CallNextHookEx runs on every path, including negative codes and capture errors,
                // so other hooks in the chain still see the message.
                return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
            }

            private IntPtr OnCallWndProc(int code, IntPtr wParam, IntPtr lParam)
            {
                if (code >= 0 && !_stopped)
                {
                    try
                    {
                        if (ShouldRecordMessage(lParam, SentMessageOffset, SentWParamOffset))
                        {
                            CallMessage msg = Marshal.PtrToStructure<CallMessage>(lParam);
                            Record(msg.Hwnd, msg.Message, msg.WParam, msg.LParam, "WndProc");
                        }
                    }
                    catch (Exception)
                    {
                        Interlocked.Increment(ref _captureErrors);
                    }
                }
                return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
            }

            /// <summary>
            /// Reads only the message id, and for WM_POINTERUPDATE (0x0245) the wParam, at the
            /// given offsets. Messages without a name in MessageName are dropped. Pointer updates
            /// are kept only when the canceled bit is set in wParam's high word, so ordinary
            /// updates do not crowd other entries out of the 512-slot ring. Example: wParam
            /// 0x80000005 shifts to 0x8000, which has the bit set, so it is recorded.
            /// </summary>
            private static bool ShouldRecordMessage(IntPtr data, int messageOffset, int wParamOffset)
            {
                uint message = unchecked((uint)Marshal.ReadInt32(data, messageOffset));
                if (MessageName(message) == null)
                {
                    return false;
                }
                if (message != 0x0245U)
                {
                    return true;
                }
                long wParam = Marshal.ReadIntPtr(data, wParamOffset).ToInt64();
                return ((wParam >> 16) & PointerMessageFlagCanceled) != 0;
            }

            /// <summary>
            /// Gathers the Win32 state outside Gate, on the hooked thread, and takes the lock only
            /// to resolve the class name and append the entry. Messages with a zero hwnd are
            /// ignored.
            /// </summary>
            private void Record(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam, string stage)
            {
                if (hwnd == IntPtr.Zero)
                {
                    return;
                }

                Entry entry = new Entry
                {
                    Kind = "WM",
                    Stage = stage,
                    ThreadId = _threadId,
                    Window = hwnd,
                    Message = message,
                    WParamValue = wParam,
                    LParamValue = lParam
                };
                // Pointer messages carry the pointer id in wParam's low word. GetPointerInfo uses
                // it to fill the type, flags, frame, target, device and raw screen pixels. On
                // failure, the Win32 error is kept in PointerInfoError and HasPointerInfo stays
                // false.
                if (message >= 0x0245U && message <= 0x024CU)
                {
                    entry.PointerId = unchecked((uint)wParam.ToInt64() & 0xFFFFU);
                    PointerInfo info;
                    entry.HasPointerInfo = GetPointerInfo(entry.PointerId.Value, out info);
                    if (entry.HasPointerInfo)
                    {
                        entry.PointerType = info.PointerType;
                        entry.PointerFlags = info.PointerFlags;
                        entry.FrameId = info.FrameId;
                        entry.PointerTarget = info.HwndTarget;
                        entry.SourceDevice = info.SourceDevice;
                        entry.ScreenX = info.PixelLocationRaw.X;
                        entry.ScreenY = info.PixelLocationRaw.Y;
                    }
                    else
                    {
                        entry.PointerInfoError = Marshal.GetLastWin32Error();
                    }
                }
                entry.Parent = GetParent(hwnd);
                entry.Foreground = GetForegroundWindow();
                entry.Focus = GetFocus();
                entry.MouseCapture = GetCapture();
                entry.Visible = IsWindowVisible(hwnd);
                entry.Enabled = IsWindowEnabled(hwnd);
                entry.ExtraInfo = GetMessageExtraInfo();
                // Raw screen pixels are converted to client coordinates of the window that
                // received the message; ClientX and ClientY stay null if the conversion fails.
                if (entry.HasPointerInfo)
                {
                    Point screen = new Point { X = entry.ScreenX.Value, Y = entry.ScreenY.Value };
                    if (ScreenToClient(hwnd, ref screen))
                    {
                        entry.ClientX = screen.X;
                        entry.ClientY = screen.Y;
                    }
                }
                // For the mouse button messages 0x0201–0x0209, lParam holds client x in the low
                // word and y in the high word as signed 16-bit values, so positions left of or
                // above the client area come out negative. Example: lParam 0xFFF60014 gives
                // ClientX 20 and ClientY -10, and ClientToScreen then fills in the screen pair.
                if (message >= 0x0201U && message <= 0x0209U)
                {
                    entry.ClientX = unchecked((short)(lParam.ToInt64() & 0xFFFF));
                    entry.ClientY = unchecked((short)((lParam.ToInt64() >> 16) & 0xFFFF));
                    Point screen = new Point { X = entry.ClientX.Value, Y = entry.ClientY.Value };
                    if (ClientToScreen(hwnd, ref screen))
                    {
                        entry.ScreenX = screen.X;
                        entry.ScreenY = screen.Y;
                    }
                }

                lock (Gate)
                {
                    // Rechecked here so that no entry or cache change happens after FlushToFile
                    // has copied the buffer.
                    if (_stopped)
                    {
                        return;
                    }

                    string cachedClass;
                    if (!_classes.TryGetValue(hwnd, out cachedClass))
                    {
                        cachedClass = ReadClassName(hwnd);
                        _classes.Add(hwnd, cachedClass);
                    }
                    entry.WindowClass = cachedClass;
                    Add(entry);
                    // On WM_NCDESTROY (0x0082), the handle is dropped from the cache after this
                    // last entry, so a later window that reuses the same handle value has its own
                    // class name read.
                    if (message == 0x0082U)
                    {
                        _classes.Remove(hwnd);
                    }
                }
            }
        }

        /// <summary>
        /// Reads at most 255 characters into a 256-slot buffer. If GetClassName fails, the builder
        /// stays empty and an empty string is returned.
        /// </summary>
        private static string ReadClassName(IntPtr hwnd)
        {
            StringBuilder builder = new StringBuilder(256);
            GetClassName(hwnd, builder, builder.Capacity);
            return builder.ToString();
        }

        /// <summary>
        /// Also acts as the recording filter: ShouldRecordMessage drops any message id that returns
        /// null here, so adding a case both names a message and starts recording it.
        /// </summary>
        private static string MessageName(uint message)
        {
            switch (message)
            {
                case 0x00000002: return "WM_DESTROY";
                case 0x00000006: return "WM_ACTIVATE";
                case 0x00000007: return "WM_SETFOCUS";
                case 0x00000008: return "WM_KILLFOCUS";
                case 0x0000000A: return "WM_ENABLE";
                case 0x00000018: return "WM_SHOWWINDOW";
                case 0x0000001C: return "WM_ACTIVATEAPP";
                case 0x0000001F: return "WM_CANCELMODE";
                case 0x00000021: return "WM_MOUSEACTIVATE";
                case 0x0000007E: return "WM_DISPLAYCHANGE";
                case 0x00000082: return "WM_NCDESTROY";
                case 0x00000201: return "WM_LBUTTONDOWN";
                case 0x00000202: return "WM_LBUTTONUP";
                case 0x00000203: return "WM_LBUTTONDBLCLK";
                case 0x00000204: return "WM_RBUTTONDOWN";
                case 0x00000205: return "WM_RBUTTONUP";
                case 0x00000206: return "WM_RBUTTONDBLCLK";
                case 0x00000207: return "WM_MBUTTONDOWN";
                case 0x00000208: return "WM_MBUTTONUP";
                case 0x00000209: return "WM_MBUTTONDBLCLK";
                case 0x00000215: return "WM_CAPTURECHANGED";
                case 0x00000219: return "WM_DEVICECHANGE";
                case 0x00000240: return "WM_TOUCH";
                case 0x00000245: return "WM_POINTERUPDATE";
                case 0x00000246: return "WM_POINTERDOWN";
                case 0x00000247: return "WM_POINTERUP";
                case 0x00000249: return "WM_POINTERENTER";
                case 0x0000024A: return "WM_POINTERLEAVE";
                case 0x0000024B: return "WM_POINTERACTIVATE";
                case 0x0000024C: return "WM_POINTERCAPTURECHANGED";
                case 0x000002E0: return "WM_DPICHANGED";
                default: return null;
            }
        }

        /// <summary>
        /// Casts through ulong so negative handle values print in two's complement rather than with
        /// a minus sign: new IntPtr(-1) gives 0xFFFFFFFFFFFFFFFF, and zero gives 0x0.
        /// </summary>
        private static string Hex(IntPtr value)
        {
            return "0x" + unchecked((ulong)value.ToInt64()).ToString("X");
        }
    }
}
