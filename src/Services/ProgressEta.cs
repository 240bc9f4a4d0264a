using System;

namespace PelnoTro.Desktop.Services
{
    /// <summary>
    /// Converts observed transfer throughput into a human-readable estimate.
    /// One instance owns its own moving baseline, so an extraction and an
    /// installation can run at the same time without interfering.
    /// </summary>
    public sealed class ProgressEta
    {
        /// <summary>
        /// Name of the operation the baseline belongs to; a different name restarts the baseline.
        /// </summary>
        string _op = "";
        DateTime _startedUtc;
        long _startedBytes;

        /// <summary>Clears the baseline so the next operation starts cleanly.</summary>
        public void Reset()
        {
            _op = "";
            _startedUtc = default;
            _startedBytes = 0;
        }

        public string? Remaining(string operation, long bytesDone, long bytesTotal)
        {
            // A completed, empty, or unknown-size operation has no estimate.
            if (bytesTotal <= 0 || bytesDone >= bytesTotal)
            {
                // An unknown total with progress already made keeps the baseline; a finished or
                // not-yet-started one clears it.
                if (bytesDone <= 0 || bytesDone >= bytesTotal) Reset();
                return null;
            }

            // No bytes yet: anchor the baseline at zero now, so later calls measure from this
            // moment.
            if (bytesDone <= 0) { Begin(operation, 0); return null; }

            // Starting from the current byte count makes the rate count only bytes seen since this
            // instance began watching.
            if (!string.Equals(_op, operation, StringComparison.Ordinal))
                Begin(operation, bytesDone);

            var elapsed = DateTime.UtcNow - _startedUtc;
            var bytes   = bytesDone - _startedBytes;

            // Startup work is noisy. At least 1.25 s and at least one observed
            // byte must exist before deriving the current rate.
            if (elapsed.TotalSeconds < 1.25 || bytes <= 0) return "calculating time remaining";

            // For example, 100 MB total, 40 MB done, 40 MB moved in 20 s: 2 MB/s, so 60 MB / 2 =
            // 30 s.
            var remainingSeconds = (bytesTotal - bytesDone) / (bytes / elapsed.TotalSeconds);

            if (double.IsNaN(remainingSeconds) || double.IsInfinity(remainingSeconds) || remainingSeconds < 0)
                return "calculating time remaining";

            // A single pathological sample must not display a useless multi-day value.
            remainingSeconds = Math.Min(remainingSeconds, TimeSpan.FromDays(7).TotalSeconds);

            return Format(TimeSpan.FromSeconds(remainingSeconds));
        }

        void Begin(string operation, long bytesDone)
        {
            _op            = operation;
            _startedUtc    = DateTime.UtcNow;
            _startedBytes  = bytesDone;
        }

        public static string Format(TimeSpan remaining)
        {
            // Negative input is treated as zero, which still shows as 1 sec below.
            if (remaining < TimeSpan.Zero)
                remaining = TimeSpan.Zero;

            // Never round a real positive estimate to zero seconds.
            var seconds = Math.Max(1, (int)Math.Ceiling(remaining.TotalSeconds));

            if (seconds < 60)
                return seconds == 1 ? "1 sec remaining" : $"{seconds} sec remaining";

            // Suppress empty parts as the magnitude changes.
            var hours   = seconds / 3600;
            var minutes = (seconds % 3600) / 60;
            var rest    = seconds % 60;

            // At an hour or more, seconds are dropped: 3725 s gives "1 hr 2 min", and 3600 s gives
            // "1 hr".
            if (hours >= 1)
                return minutes <= 0
                    ? (hours == 1 ? "1 hr remaining" : $"{hours} hr remaining")
                    : $"{hours} hr {minutes} min remaining";

            // Under an hour, seconds show unless zero: 125 s gives "2 min 5 sec", and 120 s gives
            // "2 min".
            return rest <= 0
                ? (minutes == 1 ? "1 min remaining" : $"{minutes} min remaining")
                : $"{minutes} min {rest} sec remaining";
        }
    }
}
