/*
 * Ties a child process's lifetime to an anonymous Win32 job object. Own returns the job handle,
 * which the caller must keep alive; if any step fails, the handle is disposed and the Win32 error
 * is thrown.
 */
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GarvoVan.Windows;

internal static class ProcessJob
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateJobObjectW(nint attributes, nint name);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetInformationJobObject(SafeFileHandle job, int infoClass, ref Limits info, uint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(SafeFileHandle job, nint process);
    internal static SafeFileHandle Own(Process child)
    {
        var job = CreateJobObjectW(0, 0);
        // 0x2000 sets kill-on-job-close: when the returned handle closes, Windows ends the child.
        var limits = new Limits { Flags = 0x2000 };
        if (job.IsInvalid || !SetInformationJobObject(job, 9, ref limits, (uint)Marshal.SizeOf<Limits>()) || !AssignProcessToJobObject(job, child.Handle))
        {
            // Built before Dispose so the captured last error is not overwritten.
            var error = new Win32Exception();
            job.Dispose();
            throw error;
        }
        return job;
    }
    /// <summary>
    /// Matches the extended limit layout sent with info class 9, so field order and sizes must not
    /// change.
    /// </summary>
    private struct Limits
    {
        public long ProcessTime, JobTime;
        public uint Flags;
        public nuint MinWorkingSet, MaxWorkingSet;
        public uint ActiveProcesses;
        public nuint Affinity;
        public uint Priority, Scheduling;
        public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes;
        public nuint ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory;
    }
}
