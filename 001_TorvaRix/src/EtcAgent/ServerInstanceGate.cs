/*
 * Runs a worker only while this process owns a named mutex, so a second copy of the server logs a
 * blocked duplicate and exits without running it. Run can first refuse accounts that are neither
 * SYSTEM nor elevated Administrators. It then asks Acquire for a Lease: Acquire creates or opens
 * the mutex under a restricted security descriptor and tries to take it without waiting. Run logs
 * each outcome with process, session, SID, version and executable context. The Lease releases the
 * mutex when Run's scope ends, and off Windows HostNamedMutex holds the name instead.
 */
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace TorvaRix.EtcAgent;

internal static class ServerInstanceGate
{
    private const uint SddlRevision1 = 1;
    internal const uint RequiredAccess = 0x0010_0001;
    /// <summary>
    /// A protected DACL that grants generic-all only to LocalSystem and built-in Administrators, so
    /// other accounts cannot open the mutex to take or release it.
    /// </summary>
    internal const string SecurityDescriptor = "D:P(A;;GA;;;SY)(A;;GA;;;BA)";
    /// <summary>
    /// Mirrors the Win32 SECURITY_ATTRIBUTES layout; Length must hold the struct's own size for the
    /// call to accept it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct SecurityAttributes
    {
        internal int Length;
        internal nint Descriptor;
        internal int InheritHandle;
    }
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(
        string value,
        uint revision,
        out nint descriptor,
        out uint size);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeWaitHandle CreateMutexExW(
        ref SecurityAttributes attributes,
        string name,
        uint flags,
        uint access);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(SafeWaitHandle handle, uint milliseconds);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReleaseMutex(SafeWaitHandle handle);
    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    /// <summary>
    /// Returns 0 both when the worker finishes and when another holder owns the mutex, and 1 on any
    /// exception from the account check, acquisition, the worker or the lease release. stage tells
    /// the log and the failed callback whether the failure came before or after ownership.
    /// </summary>
    internal static int Run(
        string name,
        Action worker,
        Action<string> log,
        Action<string, Exception>? failed = null,
        bool requirePrivilegedAccount = true)
    {
        var stage = "mutex";
        try
        {
            if (requirePrivilegedAccount)
            {
                // The account is checked before Acquire, so a refused process never creates or
                // opens the mutex.
                using var identity = WindowsIdentity.GetCurrent();
                if (!identity.IsSystem && !new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                    throw new Win32Exception(5, "Server worker requires SYSTEM or an elevated Administrator account");
            }
            // The lease is disposed after the worker returns, so a release failure is thrown
            // inside the try and reported with stage=worker and exit code 1.
            using var gate = Acquire(name);
            if (!gate.Owned)
            {
                log($"SERVER_MUTEX_DUPLICATE_BLOCKED name={name} {Context()}");
                return 0;
            }
            log($"SERVER_MUTEX_ACQUIRED name={name} existing={!gate.Created} abandoned={gate.Abandoned} {Context()}");
            stage = "worker";
            worker();
            return 0;
        }
        catch (Exception error)
        {
            var win32 = error is Win32Exception native ? native.NativeErrorCode : 0;
            // Logging and the callback are guarded separately, so a throwing logger still lets the
            // callback run and neither exception escapes Run.
            try
            {
                log($"{(stage == "mutex" ? "SERVER_MUTEX_FAILED" : "ERROR")} stage={stage} name={name} win32={win32} hresult=0x{error.HResult:X8} type={error.GetType().Name} {Context()} detail={error}");
            }
            catch
            {
            }
            try
            {
                failed?.Invoke(stage, error);
            }
            catch
            {
            }
            return 1;
        }
    }

    /// <summary>
    /// The SID falls back to "unknown" when the identity lookup throws or has no user.
    /// </summary>
    private static string Context()
    {
        string sid;
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            sid = identity.User?.Value ?? "unknown";
        }
        catch
        {
            sid = "unknown";
        }
        using var process = Process.GetCurrentProcess();
        return $"pid={Environment.ProcessId} session={process.SessionId} sid={sid} " +
               $"version={typeof(ServerInstanceGate).Assembly.GetName().Version} exe={Environment.ProcessPath}";
    }

    internal static Lease Acquire(string name)
    {
        // Mono has no kernel32: HostNamedMutex (stubs/Host) holds the name, and a bound name counts as created.
        if (!OperatingSystem.IsWindows()) return HostNamedMutex.Bind(name) is { } held
            ? new(new(nint.Zero, false), true, true, false, held) : new(new(nint.Zero, false), false, false, false);
        // Windows allocates the descriptor in local memory; the finally below frees it whether or
        // not the mutex call succeeds.
        if (!ConvertStringSecurityDescriptorToSecurityDescriptorW(
                SecurityDescriptor, SddlRevision1, out var descriptor, out _))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Server mutex security descriptor creation failed");
        try
        {
            var attributes = new SecurityAttributes
            {
                Length = Marshal.SizeOf<SecurityAttributes>(),
                Descriptor = descriptor
            };
            var handle = CreateMutexExW(ref attributes, name, 0, RequiredAccess);
            // Read straight after the call so no later call overwrites it; opening an existing
            // mutex still returns a valid handle but sets error 183.
            var error = Marshal.GetLastWin32Error();
            if (handle.IsInvalid)
            {
                handle.Dispose();
                throw new Win32Exception(error, "Server mutex create/open failed");
            }
            var created = error != 183; // ERROR_ALREADY_EXISTS
            try
            {
                // A zero timeout returns at once: 0 and 0x80 both mean this process now owns the
                // mutex (0x80 flagged as abandoned), while 258 means another holder has it, giving
                // a lease that is not owned but still closes the handle.
                var wait = WaitForSingleObject(handle, 0);
                if (wait is not 0U and not 0x80U && wait != 258U /* WAIT_TIMEOUT */)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Server mutex ownership check failed");
                return new Lease(handle, wait is 0U or 0x80U, created, wait == 0x80U);
            }
            catch
            {
                // No Lease owns the handle yet, so it is closed here before the error propagates.
                handle.Dispose();
                throw;
            }
        }
        finally
        {
            LocalFree(descriptor);
        }
    }

    internal sealed class Lease(
        SafeWaitHandle handle,
        bool owned,
        bool created,
        bool abandoned,
        IDisposable? hostMutex = null) : IDisposable
    {
        internal bool Owned { get; } = owned;
        internal bool Created { get; } = created;
        internal bool Abandoned { get; } = abandoned;
        private SafeWaitHandle mutex = handle;

        public void Dispose()
        {
            // Makes a second Dispose a no-op once the handle is closed.
            if (mutex.IsClosed) return;
            try
            {
                // ReleaseMutex is called only for an owned kernel mutex; the finally still closes
                // the handle and any host lock when the release throws.
                if (Owned && hostMutex is null && !ReleaseMutex(mutex))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Server mutex release failed");
            }
            finally
            {
                mutex.Dispose();
                hostMutex?.Dispose();
            }
        }
    }
}
