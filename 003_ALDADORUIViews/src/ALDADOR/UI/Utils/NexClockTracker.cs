/*
 * The live NexClock time tracker. Initialize starts (once) a one-second timer on the UI thread.
 * While NexClockService's config is enabled and not paused, each tick asks the Revit bridge for
 * the active document, counts the elapsed seconds as active (input within IdleThresholdSeconds
 * while Revit is the foreground application) or idle, and adds them to the running work session
 * (Revit open to Revit closed) and to the record of the current file. The service totals get them
 * through AccumulateLiveTime every 10 s, since each call makes an open NexClock panel redraw. Each
 * file period also goes into the flat session history: RecordSession stores it with zero seconds
 * when the file becomes active, and the tracker then keeps that same object up to date, so no
 * second is counted twice. The work session is saved through SaveOrUpdateWorkSession every 30 s,
 * on file change and when the process exits; after its day is cleared a new one starts.
 * StatusTicked is raised after every tick.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using ALDADOR.Core.Models;
using ALDADOR.Core.Services;

namespace ALDADOR.UI.Utils
{
    public class NexClockTracker
    {
        private static readonly Lazy<NexClockTracker> _instance = new Lazy<NexClockTracker>(() => new NexClockTracker());
        public static NexClockTracker Instance => _instance.Value;

        public event EventHandler? StatusTicked;

        public NexClockWorkSession? CurrentWorkSession => _workSession;
        public NexClockFileRecord? CurrentFileRecord => _fileRecord;
        public bool IsCurrentSessionActive => _isActive;

        private DispatcherTimer? _timer;
        private NexClockWorkSession? _workSession;
        private NexClockFileRecord? _fileRecord;
        private NexClockSession? _fileSession;
        private string? _fileKey;
        private bool _isActive;
        private DateTime _lastTickUtc;
        private DateTime _lastSaveUtc;
        private double _pendingSeconds;
        private string _version = "Revit";
        private long _unflushedActive;
        private long _unflushedIdle;
        private DateTime _lastFlushUtc;

        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        /// <summary>
        /// Every new page calls this; only the first call starts the timer.
        /// </summary>
        public void Initialize()
        {
            if (_timer != null) return;

            _lastTickUtc = DateTime.UtcNow;
            _lastSaveUtc = _lastTickUtc;
            _lastFlushUtc = _lastTickUtc;
            _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += OnTick;
            _timer.Start();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => EndWorkSession();
        }

        private void OnTick(object? sender, EventArgs e)
        {
            var now = DateTime.UtcNow;
            // A gap longer than a few seconds (sleep, a blocked UI thread) is not counted.
            double delta = (now - _lastTickUtc).TotalSeconds;
            _lastTickUtc = now;
            if (delta > 0 && delta <= 5) _pendingSeconds += delta;
            long seconds = (long)_pendingSeconds;
            _pendingSeconds -= seconds;

            try
            {
                Track(now, seconds);
            }
            catch
            {
                _isActive = false;
            }
            StatusTicked?.Invoke(this, EventArgs.Empty);
        }

        private void Track(DateTime now, long seconds)
        {
            var config = NexClockService.Instance.CurrentConfig;
            var bridge = RevitBridge.Current;
            ActiveDocumentInfo? doc = null;
            if (config.IsEnabled && !config.IsPaused && bridge != null)
            {
                doc = bridge.GetActiveDocumentInfo();
            }
            if (doc == null || (string.IsNullOrEmpty(doc.PathName) && string.IsNullOrEmpty(doc.Title)))
            {
                // Disabled, paused, outside Revit or no document open: nothing is counted.
                _isActive = false;
                return;
            }

            string version = _version = $"Revit {bridge!.RevitVersion}";
            string user = string.IsNullOrEmpty(doc.AutodeskUsername) ? bridge.AutodeskUsername ?? string.Empty : doc.AutodeskUsername;
            if (_workSession == null)
            {
                _workSession = new NexClockWorkSession
                {
                    RevitVersion = version,
                    AutodeskUser = user,
                    StartTime = now,
                    EndTime = now,
                    IsActiveSession = true
                };
            }

            string key = string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName;
            if (_fileRecord == null || !string.Equals(_fileKey, key, StringComparison.OrdinalIgnoreCase))
            {
                StartFileRecord(doc, key, version, user, now);
            }

            var record = _fileRecord!;
            record.ViewName = doc.ActiveViewName;
            record.ActivityGroup = doc.ActivityGroup;
            record.ActivityDetail = doc.ActivityDetail;

            bool active = GetIdleSeconds() < config.IdleThresholdSeconds && IsRevitInForeground();
            _isActive = active;

            if (seconds > 0)
            {
                if (active)
                {
                    record.ActiveSeconds += seconds;
                    _workSession.ActiveSeconds += seconds;
                    _fileSession!.ActiveSeconds += seconds;
                }
                else
                {
                    record.IdleSeconds += seconds;
                    _workSession.IdleSeconds += seconds;
                    _fileSession!.IdleSeconds += seconds;
                }
                record.CloseTime = now;
                _workSession.EndTime = now;
                _fileSession.EndTime = now;
                if (active) _unflushedActive += seconds;
                else _unflushedIdle += seconds;
            }

            if ((now - _lastFlushUtc).TotalSeconds >= 10)
            {
                FlushLiveTime();
            }
            if ((now - _lastSaveUtc).TotalSeconds >= 30)
            {
                _lastSaveUtc = now;
                FlushLiveTime();
                NexClockService.Instance.SaveOrUpdateWorkSession(_workSession);
            }
        }

        private void StartFileRecord(ActiveDocumentInfo doc, string key, string version, string user, DateTime now)
        {
            string fileName = string.IsNullOrEmpty(doc.PathName) ? doc.Title : System.IO.Path.GetFileName(doc.PathName);
            string docType = doc.IsFamily ? "Família (.rfa)" : doc.IsTemplate ? "Template (.rte)" : "Projeto BIM (.rvt)";

            _fileKey = key;
            _fileRecord = new NexClockFileRecord
            {
                FileName = fileName,
                FilePath = doc.PathName,
                DocType = docType,
                OpenTime = now,
                CloseTime = now,
                ActivityGroup = doc.ActivityGroup,
                ActivityDetail = doc.ActivityDetail,
                ViewName = doc.ActiveViewName,
                RevitVersion = version
            };
            _workSession!.FileRecords.Add(_fileRecord);

            // Recorded with zero seconds; the ticks then raise its counters alongside the totals.
            _fileSession = new NexClockSession
            {
                RevitVersion = version,
                FileName = fileName,
                FilePath = doc.PathName,
                DocType = docType,
                AutodeskUser = user,
                StartTime = now,
                EndTime = now
            };
            FlushLiveTime();
            NexClockService.Instance.RecordSession(_fileSession);
            _lastSaveUtc = now;
            NexClockService.Instance.SaveOrUpdateWorkSession(_workSession);
        }

        /// <summary>
        /// Called after a day's history was cleared: a running work session of that day is
        /// dropped, so its next save does not write the day back and only time tracked from now
        /// on is saved. Its unflushed seconds still go to the totals, which a clear keeps.
        /// </summary>
        public void OnDayCleared(DateTime date)
        {
            if (_workSession == null || _workSession.StartTime.ToLocalTime().Date != date.Date) return;
            FlushLiveTime();
            _workSession = null;
            _fileRecord = null;
        }

        private void EndWorkSession()
        {
            try
            {
                if (_workSession == null) return;
                FlushLiveTime();
                _workSession.IsActiveSession = false;
                _workSession.EndTime = DateTime.UtcNow;
                NexClockService.Instance.SaveOrUpdateWorkSession(_workSession);
            }
            catch
            {
            }
        }

        private void FlushLiveTime()
        {
            _lastFlushUtc = DateTime.UtcNow;
            if (_unflushedActive > 0) NexClockService.Instance.AccumulateLiveTime(_version, true, _unflushedActive);
            if (_unflushedIdle > 0) NexClockService.Instance.AccumulateLiveTime(_version, false, _unflushedIdle);
            _unflushedActive = 0;
            _unflushedIdle = 0;
        }

        private static double GetIdleSeconds()
        {
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            if (!GetLastInputInfo(ref info)) return 0;
            // Both values are milliseconds since boot; the unsigned difference survives wrap-around.
            uint idleMs = unchecked((uint)Environment.TickCount - info.dwTime);
            return idleMs / 1000.0;
        }

        private static bool IsRevitInForeground()
        {
            var hwnd = GetForegroundWindow();
            if (hwnd == IntPtr.Zero) return false;
            GetWindowThreadProcessId(hwnd, out uint pid);
            return pid == (uint)Environment.ProcessId;
        }
    }
}
