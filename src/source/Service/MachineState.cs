/*
 * Keeps the background service's shared files under the machine-wide application data folder. Load
 * decrypts a Windows DPAPI blob into MachineServiceState, and WriteStatus publishes
 * BackgroundServiceStatus as JSON. A flag file records a manual disconnect, a command file works
 * as a one-shot inbox, and Log appends text lines. The static constructor creates the folders
 * before any member runs. Each public method catches its own exceptions, so I/O errors reach
 * callers only as null, false or nothing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace LormeVia
{
    /// <summary>
    /// Shape of the decrypted JSON in StateFile. Load matches its keys case-insensitively.
    /// </summary>
    internal sealed class MachineServiceState
    {
        public string SubscriptionKey { get; set; } = "";
        public string AccessToken { get; set; } = "";
        public string InstallationId { get; set; } = "";
        public string DeviceKey { get; set; } = "";
        public bool AutoConnect { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }

    /// <summary>
    /// Serialized by WriteStatus with default options, so the file's keys are the PascalCase
    /// property names.
    /// </summary>
    internal sealed class BackgroundServiceStatus
    {
        public bool Connected { get; set; }
        public long ConnectedSeconds { get; set; }
        public string State { get; set; } = "stopped";
        public string Message { get; set; } = "";
        public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    }

    internal static class MachineStateStore
    {
        private const int CryptProtectLocalMachine = 0x4;

        /// <summary>
        /// CommonApplicationData is shared by all users of the machine, so the service and other
        /// processes see the same files.
        /// </summary>
        public static readonly string DirectoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SyvoTia");
        public static readonly string StateFile = Path.Combine(DirectoryPath, "service-state.dat");
        public static readonly string StatusFile = Path.Combine(DirectoryPath, "service-status.json");
        public static readonly string CommandFile = Path.Combine(DirectoryPath, "service-command.txt");
        public static readonly string LogFile = Path.Combine(DirectoryPath, "service.log");
        public static readonly string RuntimeDirectory = Path.Combine(DirectoryPath, "runtime");
        public static readonly string ManualHoldFile = Path.Combine(DirectoryPath, "manual-disconnect.flag");
        public static readonly string NetworkSetupStatusFile = Path.Combine(DirectoryPath, "network-setup.status");

        /// <summary>
        /// Runs before the first use of any member. It makes every file write below target an
        /// existing folder, and CreateDirectory does nothing if the folder is already there.
        /// </summary>
        static MachineStateStore()
        {
            Directory.CreateDirectory(DirectoryPath);
            Directory.CreateDirectory(RuntimeDirectory);
        }

        /// <summary>
        /// Returns null in every unusable case: no file, a decrypt failure, bad JSON, or JSON that
        /// is literally null. Only the exception cases are logged, and callers cannot tell the
        /// cases apart.
        /// </summary>
        public static MachineServiceState? Load()
        {
            try
            {
                if (!File.Exists(StateFile)) return null;
                var protectedBytes = File.ReadAllBytes(StateFile);
                var json = Encoding.UTF8.GetString(Unprotect(protectedBytes));
                return JsonSerializer.Deserialize<MachineServiceState>(json, new JsonSerializerOptions()
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            catch (Exception ex)
            {
                Log("State load error: " + ex.Message);
                return null;
            }
        }

        public static void WriteStatus(BackgroundServiceStatus status)
        {
            // The time is stamped just before serializing, so the file shows when it was written.
            // The whole file is replaced, and a failed write is silently dropped.
            status.UpdatedAtUtc = DateTime.UtcNow;
            try { File.WriteAllText(StatusFile, JsonSerializer.Serialize(status)); } catch { }
        }

        public static bool LoadManualHold()
        {
            // The hold counts only when the trimmed content is exactly "1". A missing or
            // unreadable file reads as no hold.
            try { return File.Exists(ManualHoldFile) && File.ReadAllText(ManualHoldFile).Trim() == "1"; }
            catch { return false; }
        }

        public static void SaveManualHold(bool hold)
        {
            try
            {
                // true writes "1" and false deletes the file, so a missing file always means no
                // hold.
                if (hold) File.WriteAllText(ManualHoldFile, "1");
                else if (File.Exists(ManualHoldFile)) File.Delete(ManualHoldFile);
            }
            catch (Exception ex) { Log("Manual disconnect state error: " + ex.Message); }
        }

        /// <summary>
        /// Reads the command and then deletes the file, so each command is returned once. It is
        /// normalized, so " Stop\r\n" becomes "stop". If the delete throws, null is returned and
        /// the file stays for the next call.
        /// </summary>
        public static string? ConsumeCommand()
        {
            try
            {
                if (!File.Exists(CommandFile)) return null;
                var command = File.ReadAllText(CommandFile).Trim().ToLowerInvariant();
                File.Delete(CommandFile);
                return command;
            }
            catch { return null; }
        }

        public static void Log(string message)
        {
            try
            {
                // Local time and CRLF line endings. Logging failures are ignored so they never
                // break the caller.
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + "\r\n");
            }
            catch { }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DATA_BLOB { public int cbData; public IntPtr pbData; }

        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, IntPtr ppszDataDescr,
            IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// Copies the blob into unmanaged memory and calls CryptUnprotectData with no description,
        /// entropy or prompt. The output buffer is allocated by the API and freed with LocalFree.
        /// The finally block releases both buffers even when decryption fails. The thrown exception
        /// is what Load catches and logs.
        /// </summary>
        private static byte[] Unprotect(byte[] input)
        {
            var inPtr = Marshal.AllocHGlobal(input.Length);
            Marshal.Copy(input, 0, inPtr, input.Length);
            var inBlob = new DATA_BLOB { cbData = input.Length, pbData = inPtr };
            var outBlob = new DATA_BLOB();
            try
            {
                if (!CryptUnprotectData(ref inBlob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    0, ref outBlob))
                    throw new InvalidOperationException("DPAPI LocalMachine decrypt failed.");
                var output = new byte[outBlob.cbData];
                // The plaintext is copied into managed memory before the finally block frees the
                // native buffer.
                Marshal.Copy(outBlob.pbData, output, 0, output.Length);
                return output;
            }
            finally
            {
                Marshal.FreeHGlobal(inPtr);
                if (outBlob.pbData != IntPtr.Zero) LocalFree(outBlob.pbData);
            }
        }
    }
}
