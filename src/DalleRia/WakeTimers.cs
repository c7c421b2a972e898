using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace DalleRia
{
    /// <summary>
    /// Wakes the PC a minute before the next scheduled recording, through a Windows waitable timer
    /// that may resume the system. Failures leave things as they are rather than throw.
    /// </summary>
    public sealed class WakeTimers : IDisposable
    {
        public enum WakeTimerSetting
        {
            Allowed,
            OnlyOnPower,
            Blocked,
            Unknown
        }

        private static readonly TimeSpan Lead = TimeSpan.FromMinutes(1);
        private IntPtr _timer;

        /// <summary>
        /// Arms the timer for a minute before the earliest start still ahead, or cancels it when
        /// disabled or when no start is ahead.
        /// </summary>
        public void Sync(List<DateTimeOffset> starts, bool enabled)
        {
            var now = DateTimeOffset.Now;
            var next = starts.Where(s => s > now).DefaultIfEmpty(DateTimeOffset.MaxValue).Min();
            try
            {
                if (!enabled || next == DateTimeOffset.MaxValue)
                {
                    if (_timer != IntPtr.Zero) CancelWaitableTimer(_timer);
                    return;
                }
                if (_timer == IntPtr.Zero) _timer = CreateWaitableTimer(IntPtr.Zero, true, null);
                if (_timer == IntPtr.Zero) return;
                // A positive due time is an absolute UTC file time; one already past fires at once.
                long due = (next - Lead).ToFileTime();
                SetWaitableTimer(_timer, ref due, 0, IntPtr.Zero, IntPtr.Zero, true);
            }
            catch (Exception) { /* no wake timer: the sleep guard still covers what it can */ }
        }

        public void Dispose()
        {
            if (_timer == IntPtr.Zero) return;
            try
            {
                CancelWaitableTimer(_timer);
                CloseHandle(_timer);
            }
            catch (Exception) { }
            _timer = IntPtr.Zero;
        }

        /// <summary>Reads "Allow wake timers" of the active power scheme on AC and on DC.</summary>
        public static WakeTimerSetting WakeTimersAllowed()
        {
            var sleepGroup = new Guid("238C9FA8-0AAD-41ED-83F4-97BE242C8F20");
            var allowWake = new Guid("BD3B718A-0680-4D9D-8AB2-E1D2B4AC806D");
            try
            {
                if (PowerGetActiveScheme(IntPtr.Zero, out var scheme) != 0) return WakeTimerSetting.Unknown;
                try
                {
                    if (PowerReadACValueIndex(IntPtr.Zero, scheme, ref sleepGroup, ref allowWake, out var ac) != 0
                        || PowerReadDCValueIndex(IntPtr.Zero, scheme, ref sleepGroup, ref allowWake, out var dc) != 0)
                        return WakeTimerSetting.Unknown;
                    // 1 enables wake timers, 2 enables important ones only; 0 disables them.
                    if (ac == 0) return WakeTimerSetting.Blocked;
                    return dc == 0 ? WakeTimerSetting.OnlyOnPower : WakeTimerSetting.Allowed;
                }
                finally
                {
                    LocalFree(scheme);
                }
            }
            catch (Exception)
            {
                return WakeTimerSetting.Unknown;
            }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateWaitableTimerW")]
        private static extern IntPtr CreateWaitableTimer(IntPtr attributes, bool manualReset, string? name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetWaitableTimer(IntPtr timer, ref long dueTime, int period,
            IntPtr completionRoutine, IntPtr argument, bool resume);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CancelWaitableTimer(IntPtr timer);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr memory);

        [DllImport("powrprof.dll")]
        private static extern uint PowerGetActiveScheme(IntPtr rootPowerKey, out IntPtr activePolicyGuid);

        [DllImport("powrprof.dll")]
        private static extern uint PowerReadACValueIndex(IntPtr rootPowerKey, IntPtr schemeGuid,
            ref Guid subGroupOfPowerSettingsGuid, ref Guid powerSettingGuid, out uint acValueIndex);

        [DllImport("powrprof.dll")]
        private static extern uint PowerReadDCValueIndex(IntPtr rootPowerKey, IntPtr schemeGuid,
            ref Guid subGroupOfPowerSettingsGuid, ref Guid powerSettingGuid, out uint dcValueIndex);
    }
}
