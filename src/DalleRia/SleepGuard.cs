/*
 * Wraps one Windows power request handle. The constructor creates it with a reason string,
 * SetActive sets or clears the system-required request on it, and Dispose clears the request and
 * closes the handle. The _active flag makes repeated calls with the same value do nothing, so
 * callers can call SetActive on every state change.
 */
using System;
using System.Runtime.InteropServices;

namespace DalleRia
{
    /// <summary>
    /// Keeps the PC awake while a recording is running, so the computer cannot sleep part way through
    /// a programme and leave it with a hole in it. Uses a Windows power request.
    /// </summary>
    public sealed class SleepGuard : IDisposable
    {
        /// <summary>
        /// Zero or -1 (INVALID_HANDLE_VALUE) means PowerCreateRequest failed, and every later call
        /// then does nothing.
        /// </summary>
        private readonly IntPtr _request;
        private bool _active;

        public SleepGuard()
        {
            ReasonContext context = new()
            {
                Version = PowerRequestContextVersion,
                Flags = PowerRequestContextSimpleString,
                SimpleReasonString = "VelneRia Recorder is recording a TV programme"
            };
            _request = PowerCreateRequest(ref context);
        }

        public void SetActive(bool active)
        {
            // Returning here leaves _active unchanged when the handle is unusable, so no native
            // call is ever made on a failed handle.
            if (active == _active || _request == IntPtr.Zero || _request == new IntPtr(-1)) return;
            _active = active;
            if (active) PowerSetRequest(_request, PowerRequestSystemRequired);
            else PowerClearRequest(_request, PowerRequestSystemRequired);
        }

        public void Dispose()
        {
            // The request is cleared before its handle is closed.
            SetActive(false);
            if (_request != IntPtr.Zero && _request != new IntPtr(-1))
                CloseHandle(_request);
        }

        private const int PowerRequestSystemRequired = 1;
        private const uint PowerRequestContextVersion = 0;
        private const uint PowerRequestContextSimpleString = 1;

        /// <summary>
        /// Matches the native REASON_CONTEXT layout for the simple-string form, with the reason
        /// marshalled as a UTF-16 string pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ReasonContext
        {
            public uint Version;
            public uint Flags;
            [MarshalAs(UnmanagedType.LPWStr)] public string SimpleReasonString;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr PowerCreateRequest(ref ReasonContext context);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool PowerSetRequest(IntPtr request, int requestType);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool PowerClearRequest(IntPtr request, int requestType);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
