using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Text;

namespace RDPConnManager.Wpf.Views.Terminal;

/// <summary>
/// The Windows ConPTY ("pseudoconsole") host behind "Open in terminal".
///
/// A pseudoconsole is a console whose I/O is pipes this process owns, instead of a console window Windows spawns next
/// to the application. The child process is started attached to it, and its terminal output is read from one pipe
/// while keystrokes are written to the other.
///
/// Reading the pipe is blocking, so the reader lives on its own thread and reports through events.
/// </summary>
internal sealed class PseudoConsole : IDisposable
{
    /// <summary>
    /// Lets CreateProcessW read the STARTUPINFOEX attribute list, which is how the pseudoconsole
    /// handle reaches the child.
    /// </summary>
    private const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;

    private const uint CREATE_UNICODE_ENVIRONMENT = 0x0400;
    private const int STARTF_USESTDHANDLES = 0x00000100;
    private static readonly nint PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE = 0x00020016;

    private readonly nint _console;
    private readonly FileStream _input;
    private readonly FileStream _output;
    private readonly SafeProcessHandle _process;
    private readonly int _processId;

    /// <summary>The thread that reads the output pipe.</summary>
    private readonly Thread _reader;

    /// <summary>
    /// Set to 1 by the first Dispose only. The reader, the exit watcher and Write all read it with
    /// Volatile so they see it from their own threads.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Separate from _disposed because the exit watcher closes the console before Dispose runs.
    /// Resize must stop at that point too.
    /// </summary>
    private int _consoleClosed;

    /// <summary>Raised once per chunk decoded from the terminal output, on the reader thread.</summary>
    public event Action<string>? Output;

    /// <summary>Raised on the reader thread when the output ends, with the exit code, or -1 when it is not known.</summary>
    public event Action<int>? Exited;

    public int ProcessId => _processId;

    /// <summary>
    /// Runs <paramref name="start"/> -- an ssh command line -- in a pseudoconsole of the given character size, with a
    /// console it can draw and colour.
    /// </summary>
    public PseudoConsole(ProcessStartInfo start, short cols, short rows)
    {
        // Two anonymous pipes. The console reads keystrokes from pipeInRead and writes output to
        // pipeOutWrite; this process keeps the other two ends.
        if (!CreatePipe(out var pipeInRead, out var pipeInWrite, 0, 0) || !CreatePipe(out var pipeOutRead, out var pipeOutWrite, 0, 0))
        {
            throw new Win32Exception();
        }

        // The size is clamped to at least two cells in each direction.
        var size = new Coord(Math.Max((short)2, cols), Math.Max((short)2, rows));
        // Returns an HRESULT rather than setting the last error, so a nonzero value is passed to
        // Win32Exception directly.
        var error = CreatePseudoConsole(size, pipeInRead, pipeOutWrite, 0, out _console);

        // The console keeps its own copies of the pipe ends it reads and writes, so ours are closed.
        pipeInRead.Dispose();
        pipeOutWrite.Dispose();
        if (error != 0)
        {
            pipeInWrite.Dispose();
            pipeOutRead.Dispose();
            throw new Win32Exception(error, L.T("remote.terminal.noConPty"));
        }

        // A buffer size of 1 means every Write reaches the pipe at once, so a keystroke is not
        // held back in a managed buffer.
        _input = new FileStream(pipeInWrite, FileAccess.Write, 1);
        _output = new FileStream(pipeOutRead, FileAccess.Read, 1);

        // One attribute, so an attribute count of 1; the first call only reports the size the list needs.
        var listSize = nint.Zero;
        // This call is expected to fail and only fills listSize. Its return value is ignored on
        // purpose; the second call's result is the one that is checked.
        InitializeProcThreadAttributeList(nint.Zero, 1, 0, ref listSize);
        var list = Marshal.AllocHGlobal(listSize);
        var environment = nint.Zero;
        try
        {
            // Passes the console handle value itself, with nint.Size as its size, as the
            // attribute's value.
            if (!InitializeProcThreadAttributeList(list, 1, 0, ref listSize) || !UpdateProcThreadAttribute(list, 0, PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE, _console, nint.Size, nint.Zero, nint.Zero))
            {
                throw new Win32Exception();
            }

            var startup = new StartupInfoEx { AttributeList = list };
            // cb is the size of the extended struct, so CreateProcessW knows AttributeList follows
            // the plain STARTUPINFO.
            startup.StartupInfo.cb = Marshal.SizeOf<StartupInfoEx>();

            // The flag with all three standard handles left null keeps the child from inheriting this process's
            // standard handles, so it uses the pseudoconsole.
            startup.StartupInfo.dwFlags = STARTF_USESTDHANDLES;

            // A block of NUL-separated strings ending in an extra NUL, with CREATE_UNICODE_ENVIRONMENT so it is read as
            // UTF-16.
            environment = Marshal.StringToHGlobalUni(EnvironmentBlock(start));

            // lpApplicationName NULL and the command line mutable: CreateProcess may write into the command-line
            // buffer, so it needs a writable one.
            var command = new StringBuilder(CommandLine(start));
            // Handles are not inherited; the child gets its console through the attribute list
            // alone. A null directory makes it start in this process's current directory.
            if (!CreateProcessW(null, command, nint.Zero, nint.Zero, false, EXTENDED_STARTUPINFO_PRESENT | CREATE_UNICODE_ENVIRONMENT, environment, string.IsNullOrEmpty(start.WorkingDirectory) ? null : start.WorkingDirectory, ref startup, out var process))
            {
                throw new Win32Exception();
            }

            // The thread handle is not needed; the process handle is kept so it is released by a single Dispose.
            CloseHandle(process.Thread);
            _process = new SafeProcessHandle(process.Process, ownsHandle: true);
            _processId = process.ProcessId;
        }
        catch
        {
            // If process creation fails after the console exists, the console and both pipe
            // streams are released here, because Dispose is never reached for an object whose
            // constructor threw.
            ClosePseudoConsole(_console);
            _input.Dispose();
            _output.Dispose();
            throw;
        }
        finally
        {
            // Runs on both success and failure. The attribute list and environment block are only
            // needed during the CreateProcessW call.
            DeleteProcThreadAttributeList(list);
            Marshal.FreeHGlobal(list);

            if (environment != nint.Zero)
            {
                Marshal.FreeHGlobal(environment);
            }
        }

        // A background thread, so a blocked Read cannot keep the application alive at exit.
        _reader = new Thread(ReadLoop) { IsBackground = true, Name = $"ConPTY {_processId}" };
        _reader.Start();
    }

    /// <summary>Sends <paramref name="text"/> to the terminal input, encoded as UTF-8.</summary>
    public void Write(string text)
    {
        // Writing an empty array would still Flush for nothing. After Dispose, _input is closed.
        if (Volatile.Read(ref _disposed) != 0 || text.Length == 0)
        {
            return;
        }

        try
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            _input.Write(bytes, 0, bytes.Length);
            _input.Flush();
        }
        catch (IOException)
        {
            // A write after ssh closed the pipe end is the normal way a closing terminal loses a keystroke, and there is
            // nothing actionable to do with it.
        }
    }

    /// <summary>Tells ssh and the remote PTY the window changed size.</summary>
    public void Resize(int cols, int rows)
    {
        if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref _consoleClosed) != 0)
        {
            return;
        }

        // Clamped before the cast to short. For example, 5000 columns becomes 1000 and 0 rows
        // becomes 2, so the cast cannot wrap.
        ResizePseudoConsole(_console, new Coord((short)Math.Clamp(cols, 2, 1000), (short)Math.Clamp(rows, 2, 500)));
    }

    private void ReadLoop()
    {
        var decoder = Encoding.UTF8.GetDecoder();
        var bytes = new byte[16 * 1024];
        // The extra 4 chars give headroom. A UTF-8 byte decodes to at most one char, plus any char
        // held over from the previous read.
        var chars = new char[bytes.Length + 4];
        try
        {
            while (true)
            {
                // Blocks until ssh writes output or the pipe closes. A return of 0 is end of
                // output.
                var read = _output.Read(bytes, 0, bytes.Length);
                if (read <= 0)
                {
                    break;
                }

                // A multi-byte character can straddle a read, so the decoder is stateful across them.
                var count = decoder.GetChars(bytes, 0, read, chars, 0);
                if (count > 0)
                {
                    Output?.Invoke(new string(chars, 0, count));
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // The pipe closes when the pseudoconsole does, which is the normal end of the loop rather than a failure of it.
        }

        var code = -1;
        // After Dispose the process handle may already be closed, so the exit code is reported as
        // -1 instead of being queried.
        if (Volatile.Read(ref _disposed) == 0 && GetExitCodeProcess(_process, out var exitCode))
        {
            code = (int)exitCode;
        }

        // Raised exactly once per loop, whatever ended it.
        Exited?.Invoke(code);
    }

    /// <summary>
    /// Closes the pseudoconsole once the process exits, so the output pipe reaches its end and the reader reports the exit.
    /// </summary>
    public void WatchExit()
    {
        // The event borrows the process handle without owning it, so disposing the event leaves the handle open.
        new Thread(() =>
        {
            // A process handle is signalled when the process exits, so waiting on it waits for the
            // exit.
            using var signal = new ManualResetEvent(false) { SafeWaitHandle = new SafeWaitHandle(_process.DangerousGetHandle(), ownsHandle: false) };
            signal.WaitOne();
            // Dispose closes the console itself, so the watcher only closes it while the object is
            // still live.
            if (Volatile.Read(ref _disposed) == 0)
            {
                CloseConsole();
            }
        })
        {
            IsBackground = true,
            Name = $"ConPTY wait {_processId}"
        }.Start();
    }

    public void Dispose()
    {
        // Interlocked makes a second or concurrent Dispose return without closing handles twice.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            // 259 is STILL_ACTIVE: the process has not exited yet.
            if (GetExitCodeProcess(_process, out var code) && code == 259)
            {
                // Exit code 1 is what ssh's exit status reads as after a forced close.
                TerminateProcess(_process, 1);
            }
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // The process is already closed; nothing is left to terminate.
        }

        // Closing the console ends the output pipe, so ReadLoop leaves its Read before the streams
        // are disposed.
        CloseConsole();
        _input.Dispose();
        _output.Dispose();
        _process.Dispose();
    }

    private void CloseConsole()
    {
        // The exit is observed in more than one place and each can be followed by Dispose, so the console must be
        // closed exactly once.
        if (Interlocked.Exchange(ref _consoleClosed, 1) == 0)
        {
            ClosePseudoConsole(_console);
        }
    }

    /// <summary>The program and its arguments as one command-line string for CreateProcess, each part quoted with the
    /// rules the C runtime uses to parse it back.</summary>
    internal static string CommandLine(ProcessStartInfo start)
    {
        var parts = new List<string> { Quote(start.FileName) };
        parts.AddRange(start.ArgumentList.Select(Quote));
        return string.Join(' ', parts);
    }

    /// <summary>One argument, quoted and escaped the inverse way of how Microsoft's C runtime parses it: the rules are
    /// that 2n backslashes before a quote are read as n backslashes and the quote itself, and 2n+1 as the same with the
    /// quote kept literally.</summary>
    internal static string Quote(string argument)
    {
        // An empty argument must still be quoted, or it would vanish from the command line.
        if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '"']) < 0)
        {
            return argument;
        }

        var result = new StringBuilder("\"");
        var slashes = 0;
        foreach (var ch in argument)
        {
            if (ch == '\\')
            {
                slashes++;
                continue;
            }

            // Backslashes before a quote are doubled, plus one to escape the quote. Backslashes
            // elsewhere stay literal. For example, a\"b becomes a\\\"b inside the quotes.
            result.Append('\\', ch == '"' ? slashes * 2 + 1 : slashes);
            slashes = 0;
            result.Append(ch);
        }

        // Trailing backslashes are doubled so they do not escape the closing quote. For example,
        // C:\dir\ becomes "C:\dir\\".
        result.Append('\\', slashes * 2).Append('"');
        return result.ToString();
    }

    /// <summary>The start info's environment as the NUL-separated block CreateProcessW reads for Unicode, sorted by name
    /// and without variables that have no value.</summary>
    private static string EnvironmentBlock(ProcessStartInfo start)
    {
        var block = new StringBuilder();
        // The Unicode environment block is expected to be sorted by name, case-insensitively.
        foreach (var (name, value) in start.Environment.Where(e => e.Value is not null).OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase))
        {
            block.Append(name).Append('=').Append(value).Append('\0');
        }

        // The final extra NUL ends the block. With no variables, the block is a lone NUL.
        return block.Append('\0').ToString();
    }

    // --- ConPTY (kernel32, Windows 10 1809 / build 17763+) ---------------------------------------------------------

    private readonly struct Coord(short x, short y)
    {
        public readonly short X = x;
        public readonly short Y = y;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, nint attributes, int size);

    [DllImport("kernel32.dll")]
    private static extern int CreatePseudoConsole(Coord size, SafeFileHandle input, SafeFileHandle output, uint flags, out nint console);

    [DllImport("kernel32.dll")]
    private static extern int ResizePseudoConsole(nint console, Coord size);

    [DllImport("kernel32.dll")]
    private static extern void ClosePseudoConsole(nint console);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(nint list, int count, int flags, ref nint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(nint list, uint flags, nint attribute, nint value, nint size, nint previous, nint returnSize);

    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(nint list);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessW(string? application, StringBuilder commandLine, nint processAttributes, nint threadAttributes, bool inheritHandles, uint flags, nint environment, string? directory, ref StartupInfoEx startup, out ProcessInformation info);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(SafeProcessHandle process, out uint code);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(SafeProcessHandle process, uint code);

    /// <summary>
    /// Field order and widths follow the native STARTUPINFOW, which CreateProcessW reads by layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    private struct StartupInfoEx
    {
        public StartupInfo StartupInfo;
        public nint AttributeList;
    }

    private struct ProcessInformation
    {
        public nint Process, Thread;
        public int ProcessId, ThreadId;
    }
}
