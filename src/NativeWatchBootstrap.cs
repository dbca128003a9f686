/*
 * Runs a Python script as a child of this launcher after checking it against a JSON file stored
 * beside the executable, and relays standard input, output and error between the two. Main reads
 * the config and hash-checks three files through Pin. OwnProcessTree then places the launcher in a
 * job object before the interpreter starts, so the child runs under the same job. Three threads
 * copy the streams. The exit code is the child's, or 78 if anything throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal class NativeWatchBootstrap
{
    /// <summary>
    /// Job handle that is never closed explicitly, so it stays open until the launcher exits and
    /// closes it.
    /// </summary>
    static IntPtr ownedJob = IntPtr.Zero;
    [StructLayout(LayoutKind.Sequential)]
    struct BasicLimits { public long ProcessTime, JobTime; public uint Flags; public UIntPtr MinWorkingSet, MaxWorkingSet; public uint ActiveProcesses; public UIntPtr Affinity; public uint Priority, Scheduling; }
    [StructLayout(LayoutKind.Sequential)]
    struct IoCounters { public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes; }
    [StructLayout(LayoutKind.Sequential)]
    struct ExtendedLimits { public BasicLimits Basic; public IoCounters Io; public UIntPtr ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory; }
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern IntPtr CreateJobObject(IntPtr attributes, string name);
    [DllImport("kernel32.dll", SetLastError=true)]
    static extern bool SetInformationJobObject(IntPtr job, int kind, ref ExtendedLimits limits, uint size);
    [DllImport("kernel32.dll", SetLastError=true)]
    static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

    static void OwnProcessTree() {
        ownedJob = CreateJobObject(IntPtr.Zero, null);
        ExtendedLimits limits = new ExtendedLimits();
        limits.Basic.Flags = 0x2000; // KILL_ON_JOB_CLOSE
        // A zero handle, or either call failing, makes Main report a configuration failure; the
        // job exists only once all three succeed.
        if (ownedJob == IntPtr.Zero || !SetInformationJobObject(ownedJob, 9, ref limits, (uint)Marshal.SizeOf(typeof(ExtendedLimits))) || !AssignProcessToJobObject(ownedJob, Process.GetCurrentProcess().Handle)) {
            throw new Exception();
        }
    }

    /// <summary>
    /// Escapes backslashes the way argv parsing reads them: a run of backslashes is doubled only
    /// before a quote or the closing quote. For example, a\"b becomes "a\\\"b" and c:\d\ becomes
    /// "c:\d\\".
    /// </summary>
    static string Quote(string s) {
        StringBuilder b = new StringBuilder("\""); int slashes = 0;
        foreach (char ch in s) {
            if (ch == '\\') slashes++;
            else if (ch == '"') { b.Append('\\', slashes * 2 + 1).Append(ch); slashes = 0; }
            else { b.Append('\\', slashes).Append(ch); slashes = 0; }
        }
        b.Append('\\', slashes * 2).Append('"');
        return b.ToString();
    }

    /// <summary>
    /// A missing key, a missing or unreadable file, or a hash mismatch all throw, and Main turns
    /// each into exit code 78.
    /// </summary>
    static string Pin(Dictionary<string,object> c, string field) {
        string path = (string)c[field], expected = (string)c[field + "_sha256"];
        // Reject relative paths and paths that point back at this launcher.
        if (!Path.IsPathRooted(path) || string.Equals(Path.GetFullPath(path), Process.GetCurrentProcess().MainModule.FileName, StringComparison.OrdinalIgnoreCase)) throw new Exception();
        using (FileStream s = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create()) {
            // Lowercase hex with no separators, compared case-insensitively with the configured
            // value.
            string actual = BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
            if (actual != expected.ToLowerInvariant()) throw new Exception();
        }
        return path;
    }

    static void Pump(Stream source, Stream target) {
        byte[] b = new byte[8192]; int n;
        // Flushes after every read so the output stays interactive instead of being held in a
        // buffer.
        while ((n = source.Read(b,0,b.Length)) > 0) { target.Write(b,0,n); target.Flush(); }
    }

    static int Main(string[] args) {
        try {
            // The config shares the executable's path and base name but ends in .json, and its
            // path is also passed to the script.
            string cfg = Path.ChangeExtension(Process.GetCurrentProcess().MainModule.FileName, ".json");
            var items = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(cfg));
            // The "original" file is verified but its path is not used.
            Pin(items,"original"); string python = Pin(items,"python"), script = Pin(items,"script");
            // Runs after every hash check, so an invalid config never creates the job; runs before
            // Process.Start, so the child starts inside the job.
            OwnProcessTree();
            // -u keeps the interpreter's output unbuffered, matching the per-read flushing in
            // Pump.
            List<string> arguments = new List<string>(); arguments.Add("-u"); arguments.Add(script); arguments.Add(cfg); arguments.AddRange(args);
            List<string> quoted = new List<string>(); foreach (string a in arguments) quoted.Add(Quote(a));
            ProcessStartInfo info = new ProcessStartInfo(python, string.Join(" ", quoted.ToArray()));
            info.UseShellExecute = false; info.CreateNoWindow = true; info.RedirectStandardInput = true; info.RedirectStandardOutput = true; info.RedirectStandardError = true;
            Process p = Process.Start(info);
            // This thread is a background thread so a console that never closes cannot keep the
            // launcher alive. Closing the child's stdin afterwards signals end of input.
            Thread input = new Thread(() => { try { Pump(Console.OpenStandardInput(), p.StandardInput.BaseStream); p.StandardInput.Close(); } catch (IOException) { } });
            input.IsBackground = true; input.Start();
            // A consumer that closes its end passes the broken pipe on to the child.
            Thread output = new Thread(() => { try { Pump(p.StandardOutput.BaseStream, Console.OpenStandardOutput()); } catch (IOException) { p.StandardOutput.Close(); } });
            Thread error = new Thread(() => { try { Pump(p.StandardError.BaseStream, Console.OpenStandardError()); } catch (IOException) { p.StandardError.Close(); } });
            output.Start(); error.Start();
            // Joins the output threads after the child exits so its remaining output is fully
            // relayed before the exit code is returned.
            p.WaitForExit(); output.Join(); error.Join();
            return p.ExitCode;
        } catch { Console.Error.WriteLine("Owned native launcher integrity/configuration failure."); return 78; }
    }
}
