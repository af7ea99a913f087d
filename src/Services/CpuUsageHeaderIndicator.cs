/*
 * Shows whole-system CPU load in a header panel, refreshed once per second by a UI dispatcher
 * timer. Each tick reads cumulative idle, kernel and user times from the Windows GetSystemTimes
 * API, compares them with the previous sample, and colours the percentage green, amber or red.
 * SetEnabled shows or hides the panel and seeds the first sample. Update stops the timer itself
 * once the panel is hidden or the indicator is disposed. On other operating systems every reading
 * is null, so the text stays "--%".
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Melvalin.Avalonia.Services
{
    internal sealed class CpuUsageHeaderIndicator : IDisposable
    {
        private static readonly IBrush LowBrush = new SolidColorBrush(Color.Parse("#22C55E"));
        private static readonly IBrush MediumBrush = new SolidColorBrush(Color.Parse("#F59E0B"));
        private static readonly IBrush HighBrush = new SolidColorBrush(Color.Parse("#EF4444"));
        private static readonly IBrush UnknownBrush = new SolidColorBrush(Color.Parse("#94A3B8"));

        private readonly Border _panel;
        private readonly TextBlock _valueText;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Last sample taken. Usage is a difference between two samples, so a null here means the
        /// next tick can only store a baseline.
        /// </summary>
        private CpuTimes? _previousTimes;
        private bool _enabled;
        private bool _disposed;

        public CpuUsageHeaderIndicator(Border panel, TextBlock valueText)
        {
            _panel = panel;
            _valueText = valueText;
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _timer.Tick += (_, _) => Update();
        }

        public void SetEnabled(bool enabled)
        {
            UiSafe.Do(_panel, () =>
            {
                if (_disposed) return;
                // Asking for the current state again still re-applies visibility and restarts the
                // timer, because Update stops the timer whenever it finds the panel hidden.
                if (_enabled == enabled)
                {
                    _panel.IsVisible = enabled;
                    if (enabled && !_timer.IsEnabled)
                    {
                        _timer.Start();
                    }
                    return;
                }

                _enabled = enabled;
                _panel.IsVisible = enabled;

                if (enabled)
                {
                    // Seeding the baseline here lets the first tick, one second later, already
                    // show a real percentage.
                    _previousTimes = TryReadCpuTimes();
                    SetText("--%", UnknownBrush);
                    if (!_timer.IsEnabled)
                    {
                        _timer.Start();
                    }
                }
                else
                {
                    _timer.Stop();
                    _previousTimes = null;
                }
            });
        }

        public void Dispose()
        {
            // Set before the UI callback, so ticks and SetEnabled calls made after this point
            // return early.
            _disposed = true;
            UiSafe.Do(_panel, () =>
            {
                _timer.Stop();
                _enabled = false;
                _panel.IsVisible = false;
            });
        }

        private void Update()
        {
            if (_disposed || !_panel.IsVisible)
            {
                _timer.Stop();
                return;
            }

            var currentTimes = TryReadCpuTimes();
            // A failed read or a missing baseline shows "--%" and stores the current reading,
            // possibly null, as the new baseline.
            if (currentTimes == null || _previousTimes == null)
            {
                _previousTimes = currentTimes;
                SetText("--%", UnknownBrush);
                return;
            }

            var usage = CalculateUsage(_previousTimes.Value, currentTimes.Value);
            _previousTimes = currentTimes;
            if (usage == null)
            {
                SetText("--%", UnknownBrush);
                return;
            }

            var usageRounded = (int)Math.Round(usage.Value);
            // The "00" format pads single digits: 7.4 rounds to 7 and shows "07%", while 100 shows
            // "100%".
            SetText($"{usageRounded:00}%", GetBrush(usageRounded));
        }

        private void SetText(string text, IBrush brush)
        {
            UiSafe.Do(_valueText, () =>
            {
                _valueText.Text = text;
                _valueText.Foreground = brush;
            });
        }

        private static IBrush GetBrush(int cpuUsage)
        {
            // 80 and above is red, 55 to 79 is amber, and below 55 is green.
            if (cpuUsage >= 80)
                return HighBrush;

            return cpuUsage >= 55
                ? MediumBrush
                : LowBrush;
        }

        private static double? CalculateUsage(CpuTimes previous, CpuTimes current)
        {
            // Kernel time from GetSystemTimes already includes idle time, so kernel plus user is
            // the total. Example: if idle grew by 600 and total by 1000, usage is (1 − 0.6) × 100
            // = 40%.
            var idleDiff = current.Idle - previous.Idle;
            var totalDiff = current.Total - previous.Total;
            // Equal totals mean no time passed between the two samples; returning null avoids
            // dividing by zero.
            if (totalDiff == 0)
                return null;

            var usage = (1.0 - (double)idleDiff / totalDiff) * 100.0;
            return Math.Clamp(usage, 0, 100);
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetSystemTimes(
            out FileTime idleTime,
            out FileTime kernelTime,
            out FileTime userTime);

        private static CpuTimes? TryReadCpuTimes()
        {
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }

            try
            {
                if (!GetSystemTimes(out var idle, out var kernel, out var user))
                {
                    return null;
                }

                var idleTime = ToUInt64(idle);
                var kernelTime = ToUInt64(kernel);
                var userTime = ToUInt64(user);

                return new CpuTimes(
                    Idle: idleTime,
                    Total: kernelTime + userTime);
            }
            catch (Exception ex)
            {
                LogHelper.Log("CPU usage read failed: " + ex.Message, ex);
                return null;
            }
        }

        private static ulong ToUInt64(FileTime fileTime)
        {
            // Joins the two 32-bit halves of a FILETIME (a count of 100-nanosecond intervals) into
            // one 64-bit value.
            return ((ulong)fileTime.HighDateTime << 32) + fileTime.LowDateTime;
        }

        private readonly record struct CpuTimes(ulong Idle, ulong Total);

        /// <summary>
        /// Field order must match the native FILETIME layout: the low part first, then the high
        /// part.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FileTime
        {
            public uint LowDateTime;
            public uint HighDateTime;
        }
    }
}
