using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GUI
{
    /// <summary>
    /// Runs a long task in the background and shows its progress. What the run writes to the
    /// console is relayed under the dialog's title once the run has lasted the delay (lines
    /// "{%} N" set the progress percent, all others are log lines); a quicker run shows nothing.
    /// When the task ends, the completion callback runs exactly once with (canceled, error).
    /// </summary>
    public sealed class ProgressDialog
    {
        private const string ProgressKey = "{%} ";
        private static readonly AsyncLocal<ProgressDialog> Current = new();
        private static readonly object InstallGate = new();
        private static TextWriter _hostOut;

        private readonly Func<CancellationTokenSource, Task> _work;
        private readonly Action<bool, Exception> _onCompleted;
        private readonly double _delayMs;
        private readonly List<string> _pending = new();
        private readonly Stopwatch _clock = new();
        private CancellationTokenSource _cts;
        private bool _visible;

        public ProgressDialog(Func<CancellationTokenSource, Task> work, string title, Action<bool, Exception> onCompleted, double delayMs)
        {
            _work = work;
            Title = title;
            _onCompleted = onCompleted;
            _delayMs = delayMs;
        }

        public string Title { get; }

        /// <summary>Last progress percent the run reported.</summary>
        public int Percent { get; private set; }

        /// <summary>Starts the work on a background task and returns at once.</summary>
        public void Show()
        {
            InstallRelay();
            _cts = new CancellationTokenSource();
            _clock.Start();
            Task run = Task.Run(() =>
            {
                Current.Value = this;
                return _work(_cts);
            });
            run.ContinueWith(Finish, TaskScheduler.Default);
        }

        /// <summary>The dialog's Cancel button.</summary>
        public void Cancel() => _cts?.Cancel();

        private void Finish(Task t)
        {
            Exception error = t.Exception?.InnerException;
            while (error is AggregateException agg && agg.InnerException != null) error = agg.InnerException;
            bool canceled = t.IsCanceled || error is OperationCanceledException || (_cts.IsCancellationRequested && error == null);
            lock (_pending)
            {
                // The dialog had opened at the delay even if nothing was written after it.
                if (!_visible && _clock.Elapsed.TotalMilliseconds >= _delayMs)
                {
                    _visible = true;
                    foreach (string earlier in _pending) Host($"[{Title}] {earlier}");
                }
                _pending.Clear();
            }
            if (_visible) Host($"[{Title}] {(canceled ? "canceled" : error != null ? "failed: " + error.Message : "done")}");
            _onCompleted(canceled, canceled ? null : error);
        }

        private void Receive(string line)
        {
            if (line.StartsWith(ProgressKey, StringComparison.Ordinal) && int.TryParse(line.AsSpan(ProgressKey.Length), out int pct))
            {
                Percent = pct;
                line = $"{pct}%";
            }
            lock (_pending)
            {
                if (!_visible && _clock.Elapsed.TotalMilliseconds < _delayMs)
                {
                    _pending.Add(line);
                    return;
                }
                if (!_visible)
                {
                    _visible = true;
                    foreach (string earlier in _pending) Host($"[{Title}] {earlier}");
                    _pending.Clear();
                }
            }
            Host($"[{Title}] {line}");
        }

        private static void Host(string line)
        {
            lock (InstallGate) _hostOut.WriteLine(line);
        }

        /// <summary>Routes console lines written inside a dialog's run to that dialog; others pass through.</summary>
        private static void InstallRelay()
        {
            lock (InstallGate)
            {
                if (_hostOut != null) return;
                _hostOut = Console.Out;
                Console.SetOut(new Relay(_hostOut));
            }
        }

        private sealed class Relay : TextWriter
        {
            private readonly TextWriter _fallback;
            private readonly ThreadLocal<StringBuilder> _line = new(() => new StringBuilder());

            public Relay(TextWriter fallback) => _fallback = fallback;

            public override Encoding Encoding => _fallback.Encoding;

            public override void Write(char value)
            {
                var dialog = Current.Value;
                if (dialog == null)
                {
                    lock (InstallGate) _fallback.Write(value);
                    return;
                }
                if (value == '\r') return;
                var sb = _line.Value;
                if (value != '\n') { sb.Append(value); return; }
                string line = sb.ToString();
                sb.Clear();
                dialog.Receive(line);
            }

            public override void Write(string value)
            {
                if (value == null) return;
                if (Current.Value == null) { lock (InstallGate) _fallback.Write(value); return; }
                foreach (char c in value) Write(c);
            }

            public override void WriteLine(string value)
            {
                Write(value);
                Write('\n');
            }
        }
    }
}
