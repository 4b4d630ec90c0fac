/*
 * Starts the worker either as a foreground console process or as a Windows service. With
 * --console, Ctrl+C cancels the token the worker runs on. Otherwise NativeServiceHost connects to
 * the service control manager through P/Invoke, reports the start and stop states, and turns stop
 * or shutdown controls into cancellation of the same kind of token. The callback delegates sit in
 * static fields, so the garbage collector keeps them alive while native code holds their function
 * pointers.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace LormeVia
{
    internal static class Program
    {
        public static void Main(string[] args)
        {
            // The flag may appear anywhere among the arguments, in any letter case.
            if (args.Any(a => a.Equals("--console", StringComparison.OrdinalIgnoreCase)))
            {
                using (var cts = new CancellationTokenSource())
                {
                    // Setting e.Cancel stops Ctrl+C from killing the process at once. The worker
                    // then sees the cancellation and returns, and the blocking wait below
                    // finishes.
                    Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
                    new ServiceWorker().RunAsync(cts.Token).GetAwaiter().GetResult();
                }
                return;
            }

            NativeServiceHost.Run("LormeVia", token => new ServiceWorker().RunAsync(token));
        }
    }

    internal static class NativeServiceHost
    {
        private delegate int HandlerExDelegate(int control, int eventType, IntPtr eventData, IntPtr context);

        private const int ServiceWin32OwnProcess = 0x00000010;
        private const int ServiceStartPending = 0x00000002;
        private const int ServiceStopPending = 0x00000003;
        private const int ServiceRunning = 0x00000004;
        private const int ServiceStopped = 0x00000001;
        private const int ServiceAcceptStop = 0x00000001;
        private const int ServiceControlStop = 0x00000001;
        private const int ServiceControlShutdown = 0x00000005;

        /// <summary>
        /// Shared between the ServiceMain thread and the control handler, which the manager calls
        /// on another thread.
        /// </summary>
        private static CancellationTokenSource? _cts;
        private static IntPtr _statusHandle = IntPtr.Zero;
        private static ServiceMainDelegate? _serviceMain;
        private static HandlerExDelegate? _handler;

        public static void Run(string serviceName, Func<CancellationToken, Task> worker)
        {
            // The argc and argv the manager passes to ServiceMain are ignored.
            _serviceMain = (_, __) => ServiceMain(serviceName, worker);

            // StartServiceCtrlDispatcher requires the table to end with an entry whose name and
            // procedure are both null.
            var table = new[]
            {
                new SERVICE_TABLE_ENTRY { lpServiceName = serviceName, lpServiceProc = _serviceMain },
                new SERVICE_TABLE_ENTRY { lpServiceName = null, lpServiceProc = null }
            };

            // Blocks until the service stops. It fails when the process was not launched by the
            // service control manager, and the Win32 error then becomes the exit code.
            if (!StartServiceCtrlDispatcher(table))
            {
                Environment.ExitCode = Marshal.GetLastWin32Error();
            }
        }

        private static void ServiceMain(string serviceName, Func<CancellationToken, Task> worker)
        {
            // Stop and shutdown report StopPending with a 15-second wait hint, then cancel the
            // worker's token. Every other control is ignored, and returning 0 reports no error.
            _handler = (control, _, __, ___) =>
            {
                if (control == ServiceControlStop || control == ServiceControlShutdown)
                {
                    SetStatus(ServiceStopPending, 0, 15000);
                    _cts?.Cancel();
                }
                return 0;
            };
            _statusHandle = RegisterServiceCtrlHandlerEx(serviceName, _handler, IntPtr.Zero);
            // Without a status handle the service cannot report state, so the worker is never
            // started.
            if (_statusHandle == IntPtr.Zero) return;

            _cts = new CancellationTokenSource();
            // Reports StartPending and then Running right away, advertising only stop as an
            // accepted control.
            SetStatus(ServiceStartPending, 0, 15000);
            SetStatus(ServiceRunning, ServiceAcceptStop, 0);
            try
            {
                // Blocks this thread until the worker finishes. Its exceptions are swallowed, so
                // Stopped is reported in every case.
                worker(_cts.Token).GetAwaiter().GetResult();
            }
            catch
            {
            }
            finally
            {
                SetStatus(ServiceStopped, 0, 0);
            }
        }

        /// <summary>
        /// Does nothing until the handler is registered. Checkpoint and exit codes are always sent
        /// as zero.
        /// </summary>
        private static void SetStatus(int state, int accepted, int waitHint)
        {
            if (_statusHandle == IntPtr.Zero) return;
            var status = new SERVICE_STATUS
            {
                dwServiceType = ServiceWin32OwnProcess,
                dwCurrentState = state,
                dwControlsAccepted = accepted,
                dwWaitHint = waitHint
            };
            SetServiceStatus(_statusHandle, ref status);
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SERVICE_TABLE_ENTRY
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string? lpServiceName;
            public ServiceMainDelegate? lpServiceProc;
        }

        private delegate void ServiceMainDelegate(int argc, IntPtr argv);

        /// <summary>
        /// Field order must match the native SERVICE_STATUS. C# structs use sequential layout by
        /// default, so no attribute is needed.
        /// </summary>
        private struct SERVICE_STATUS
        {
            public int dwServiceType;
            public int dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool StartServiceCtrlDispatcher([In] SERVICE_TABLE_ENTRY[] serviceTable);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr RegisterServiceCtrlHandlerEx(
            string serviceName,
            HandlerExDelegate handlerProc,
            IntPtr context);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr serviceStatusHandle, ref SERVICE_STATUS serviceStatus);
    }
}
