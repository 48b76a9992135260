/*
 * Runs one command line on a remote host through the native WinRM API in WsmSvc.dll and returns
 * decoded stdout, stderr and the exit code. RunAsync moves the blocking Run onto a pool thread.
 * Run uses one process-wide API handle, opens a Negotiate session, creates a cmd shell, starts the
 * command and receives output until the command reports Done. Each native asynchronous call is
 * paired with an Operation that the shared static callback completes, and every Wait in a run uses
 * the same deadline. Native errors become a WinRmException categorised by Classify.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace RDPConnManager.Wpf.Services.RemoteTools;

/// <summary>
/// Cel zdalnego WinRM: adres, poswiadczenia i opcjonalne pominiecie sprawdzania certyfikatu.
/// </summary>
public sealed record WinRmEndpoint(
    string Uri,
    string User,
    string Password,
    bool SkipCertificateChecks = false);

/// <summary>
/// Zdalne uruchamianie polecen przez WinRM bezposrednio przez Windows Remote Management API (WsmSvc.dll).
/// Brak klienta WinRM zglaszany jest jako blad. Wywolania asynchroniczne API czekaja na zakonczenie
/// z limitem czasu i mozliwoscia anulowania.
/// </summary>
public static class WinRmClient
{
    /// <summary>
    /// This is the resource URI passed to WSManCreateShell, so the command runs inside a cmd shell.
    /// </summary>
    private const string ShellUri = "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/cmd";
    /// <summary>
    /// Complete compares the command state of each received chunk against this URI to detect that
    /// the command has finished.
    /// </summary>
    private const string CommandDone =
        "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/CommandState/Done";

    // Flagi interfejsu programisty.
    private const int FlagApiVersion11 = 0x00000001;

    /// <summary>
    /// This value is written at offset 0 of the credentials block built in Run.
    /// </summary>
    private const int AuthNegotiate = 4;

    // Flaga wywolania zwrotnego: operacja zakonczona.
    private const int CallbackEndOfOperation = 0x00000001;

    // Typy danych.
    private const int DataTypeText = 1;
    /// <summary>
    /// Complete handles text and binary chunks only; chunks of any other data type add nothing to
    /// the output streams.
    /// </summary>
    private const int DataTypeBinary = 2;
    /// <summary>
    /// SetDword marks every session option value with this type.
    /// </summary>
    private const int DataTypeDword = 4;

    // Opcje sesji.
    private const int OptionDefaultOperationTimeoutMs = 1;
    /// <summary>
    /// This option and the next two are set only when the endpoint asks to skip certificate checks.
    /// </summary>
    private const int OptionSkipCaCheck = 18;
    private const int OptionSkipCnCheck = 19;
    private const int OptionSkipRevocationCheck = 31;

    /// <summary>
    /// The lock serialises the first initialisation, so concurrent runs share a single API handle.
    /// </summary>
    private static readonly object Sync = new();
    private static nint _api;

    // Funkcja interfejsu zatrzymywana w pamieci: odwolywana przez system z dowolnego
    // watku i musi zostac przy zyciu po powrocie metody.
    private static readonly CompletionCallback Callback = OnCompletion;
    /// <summary>
    /// The pointer is computed once and written into the async block of every Operation, so all
    /// completions enter OnCompletion.
    /// </summary>
    private static readonly nint CallbackPointer = Marshal.GetFunctionPointerForDelegate(Callback);

    /// <summary>
    /// Initialises the API lazily and caches the handle for later calls. A missing DLL surfaces as
    /// DllNotFoundException and is reported as a localised "no client" WinRmException. A nonzero
    /// return code is reported with that code.
    /// </summary>
    private static nint Api()
    {
        lock (Sync)
        {
            if (_api != 0) return _api;
            uint result;
            try
            {
                result = WSManInitialize(FlagApiVersion11, out _api);
            }
            catch (DllNotFoundException)
            {
                throw new WinRmException(WinRmProblem.Unknown, 0,
                    L.T("remote.winrm.noClient"));
            }

            if (result != 0)
                throw new WinRmException(WinRmProblem.Unknown, result,
                    L.F("remote.winrm.initFailed", ("code", result)));
            return _api;
        }
    }

    /// <summary>
    /// Any nonzero result from a synchronous API call is turned into a categorised exception that
    /// carries the API's own message text.
    /// </summary>
    private static void Check(uint result, nint api)
    {
        if (result != 0) throw Classify(result, ErrorMessage(api, result));
    }

    /// <summary>
    /// Asks the API for a readable text for the code in a 2048-character buffer. If that call
    /// fails, or the entry point is absent, it falls back to a localised message showing the
    /// numeric code.
    /// </summary>
    private static string ErrorMessage(nint api, uint code)
    {
        try
        {
            var buffer = new StringBuilder(2048);
            return WSManGetErrorMessage(api, 0, null, code, buffer.Capacity, buffer, out _) == 0
                ? buffer.ToString()
                : L.F("remote.winrm.code", ("code", code));
        }
        catch (EntryPointNotFoundException)
        {
            return L.F("remote.winrm.code", ("code", code));
        }
    }

    /// <summary>Z komunikatu bledu WinRM (XML) wyciaga tekst elementu Message i zwraca czysty tekst.</summary>
    public static string CleanMessage(string? detail)
    {
        // Null, empty or whitespace input gives "", which makes Classify substitute a code-based
        // message.
        if (string.IsNullOrWhiteSpace(detail)) return "";
        // The regex accepts an optional namespace prefix and matches lazily across lines. For
        // example, "<f:Message>Access is <b>denied</b></f:Message>" captures "Access is
        // <b>denied</b>". Tag stripping then yields "Access is  denied ", and whitespace
        // collapsing yields "Access is denied".
        var message = System.Text.RegularExpressions.Regex.Match(detail,
            "<(?:\\w+:)?Message[^>]*>(?<m>.*?)</(?:\\w+:)?Message>",
            System.Text.RegularExpressions.RegexOptions.Singleline);
        // When no Message element exists, the whole detail is cleaned instead.
        var text = message.Success ? message.Groups["m"].Value : detail;
        text = System.Text.RegularExpressions.Regex.Replace(text, "<[^>]+>", " ");
        text = System.Net.WebUtility.HtmlDecode(text);
        return System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim();
    }

    /// <summary>Przypisuje blad do czytelnego problemu: najpierw po kodzie, a gdy to nie wystarcza
    /// - po tekscie komunikatu.</summary>
    public static WinRmException Classify(uint code, string? detail)
    {
        // An empty cleaned message is replaced by a localised text with the code in decimal and as
        // eight hex digits. For example, code 5 gives hex "00000005".
        var message = CleanMessage(detail);
        if (message.Length == 0)
            message = L.F("remote.winrm.errorCode", ("code", code),
                ("hex", code.ToString("X8", CultureInfo.InvariantCulture)));
        // Known codes decide the category first. Message text is consulted only when the code maps
        // to Unknown.
        var problem = code switch
        {
            5 or 0x052E or 0x8009030C or 0x80090311 => WinRmProblem.AccessDenied,
            12007 or 12029 or 12030 or 12152 or 0x80072EFD or 0x80072EFE or 0x80072F78
                or 0x80338012 or 0x80338126 => WinRmProblem.NotReachable,
            12038 or 12045 or 12057 or 12175 or 0x80072F06 or 0x80072F0D or 0x80072F8F => WinRmProblem.Certificate,
            12002 or 0x80072EE2 or 0x80338029 => WinRmProblem.Timeout,
            0x803380E4 => WinRmProblem.TrustedHosts,
            _ => WinRmProblem.Unknown
        };
        // Text matching is a fallback only. It checks TrustedHosts, then access-denied phrases in
        // several languages, then certificate wording, and the first match wins.
        if (problem == WinRmProblem.Unknown)
        {
            if (message.Contains("TrustedHosts", StringComparison.OrdinalIgnoreCase))
                problem = WinRmProblem.TrustedHosts;
            else if (message.Contains("Access is denied", StringComparison.OrdinalIgnoreCase)
                 || message.Contains("Odmowa dostępu", StringComparison.OrdinalIgnoreCase)
                 || message.Contains("Відмовлено в доступі", StringComparison.OrdinalIgnoreCase)
                 || message.Contains("Отказано в доступе", StringComparison.OrdinalIgnoreCase))
                problem = WinRmProblem.AccessDenied;
            else if (message.Contains("certificate", StringComparison.OrdinalIgnoreCase)
                 || message.Contains("certyfikat", StringComparison.OrdinalIgnoreCase))
                problem = WinRmProblem.Certificate;
        }
        return new WinRmException(problem, code, message);
    }

    /// <summary>Uruchamia wiersz polecen przez WinRM na watku puli i zbiera wynik;
    /// limit czasu wynosi <paramref name="timeout"/>.</summary>
    public static Task<WinRmResult> RunAsync(WinRmEndpoint endpoint, string commandLine,
        TimeSpan timeout, CancellationToken cancel)
        => Task.Run(() => Run(endpoint, commandLine, timeout, cancel), cancel);

    /// <summary>
    /// Runs on the calling thread and blocks until the command finishes, the deadline passes or the
    /// token is cancelled. The deadline is fixed here, so shell creation, command start and every
    /// receive round share one time budget.
    /// </summary>
    private static WinRmResult Run(WinRmEndpoint endpoint, string commandLine,
        TimeSpan timeout, CancellationToken cancel)
    {
        var api = Api();
        nint session = 0;
        nint shell = 0;
        nint command = 0;
        // Every buffer allocated through Alloc or Str is recorded here and freed in the finally
        // block.
        var unmanaged = new List<nint>();
        var deadline = DateTime.UtcNow + timeout;

        // The buffer is zeroed byte by byte, so any field left unwritten reads as 0 or a null
        // pointer to the native side.
        nint Alloc(int size)
        {
            var buffer = Marshal.AllocHGlobal(size);
            unmanaged.Add(buffer);
            for (var i = 0; i < size; i++) Marshal.WriteByte(buffer, i, 0);
            return buffer;
        }

        // A null string becomes a null pointer rather than an allocation.
        nint Str(string? s)
        {
            if (s == null) return 0;
            var p = Marshal.StringToHGlobalUni(s);
            if (p != 0) unmanaged.Add(p);
            return p;
        }

        try
        {
            // Credentials block: the authentication mechanism at offset 0, the user pointer at 8
            // and the password pointer at 16. A null password is sent as an empty string.
            var identity = Alloc(24);
            Marshal.WriteInt32(identity, 0, AuthNegotiate);
            Marshal.WriteIntPtr(identity, 8, Str(endpoint.User));
            Marshal.WriteIntPtr(identity, 16, Str(endpoint.Password ?? ""));

            Check(WSManCreateSession(api, endpoint.Uri, 0, identity, 0, out session), api);
            // Sets a session default operation timeout of 60,000 ms, separate from the caller's
            // deadline.
            SetDword(session, OptionDefaultOperationTimeoutMs, 60_000, Alloc);
            if (endpoint.SkipCertificateChecks)
            {
                SetDword(session, OptionSkipCaCheck, 1, Alloc);
                SetDword(session, OptionSkipCnCheck, 1, Alloc);
                SetDword(session, OptionSkipRevocationCheck, 1, Alloc);
            }

            // Holds two name/value entries of 24 bytes each: a name at 0 and a value at 8, with
            // the third field left zero. The entries request code page 65001, which is UTF-8, and
            // no user profile.
            var options = Alloc(48);
            Marshal.WriteIntPtr(options, 0, Str("WINRS_CODEPAGE"));
            Marshal.WriteIntPtr(options, 8, Str("65001"));
            Marshal.WriteIntPtr(options, 24, Str("WINRS_NOPROFILE"));
            Marshal.WriteIntPtr(options, 32, Str("TRUE"));

            // The option set holds the entry count 2 at offset 0 and the pointer to the entries at
            // 8.
            var optionSet = Alloc(24);
            Marshal.WriteInt32(optionSet, 0, 2);
            Marshal.WriteIntPtr(optionSet, 8, options);

            // The shell handle comes back through the out parameter, and any failure is reported
            // through the callback and rethrown by Wait.
            using (var operation = new Operation())
            {
                WSManCreateShell(session, 0, ShellUri, 0, optionSet, 0, operation.Async, out shell);
                operation.Wait(deadline, cancel);
            }

            using (var operation = new Operation())
            {
                WSManRunShellCommand(shell, 0, commandLine, 0, 0, operation.Async, out command);
                operation.Wait(deadline, cancel);
            }

            var outBytes = new MemoryStream();
            var errBytes = new MemoryStream();

            var exitCode = 0;
            // Each round receives one batch of output into the same two streams. The loop stops
            // when a chunk reports Done and is capped at 10,000 rounds.
            for (var round = 0; round < 10_000; round++)
            {
                using var operation = new Operation
                {
                    Receive = true,
                    StdOut = outBytes,
                    StdErr = errBytes
                };
                IntPtr receive;
                WSManReceiveShellOutput(shell, command, 0, 0, operation.Async, out receive);
                try
                {
                    operation.Wait(deadline, cancel);
                }
                finally
                {
                    // The receive operation handle is closed after each round, even when Wait
                    // throws.
                    if (receive != 0) WSManCloseOperation(receive, 0);
                }

                if (operation.Done)
                {
                    exitCode = operation.ExitCode;
                    break;
                }
            }

            // Both streams are decoded only after all output has been collected, so the encoding
            // is judged on the whole byte sequence.
            return new WinRmResult(Decode(outBytes.ToArray()), Decode(errBytes.ToArray()), exitCode);
        }
        finally
        {
            // Zamykane sa polecenie, powloka i sesja, a pamiec niezarzadzana jest zwalniana.
            if (command != 0) CloseQuietly(op => WSManCloseCommand(command, 0, op.Async));
            // The shell is closed only after the command, and the session only after the shell.
            if (shell != 0) CloseQuietly(op => WSManCloseShell(shell, 0, op.Async));
            if (session != 0) WSManCloseSession(session, 0);
            // Buffers are freed after the handles created from them are closed.
            foreach (var p in unmanaged) Marshal.FreeHGlobal(p);
        }
    }

    /// <summary>
    /// Closing gets its own 15-second deadline and ignores the caller's token, so cleanup still
    /// runs after cancellation. A timeout during closing is also a WinRmException and is therefore
    /// swallowed.
    /// </summary>
    private static void CloseQuietly(Action<Operation> close)
    {
        try
        {
            using var op = new Operation();
            close(op);
            op.Wait(DateTime.UtcNow.AddSeconds(15), CancellationToken.None);
        }
        catch (WinRmException)
        {
            // Blad zamykania po wykonanym poleceniu jest pomijany.
        }
    }

    /// <summary>
    /// Value block: the data type at offset 0 and the DWORD at offset 8. It is allocated through
    /// the caller's Alloc, so it stays alive until Run frees it.
    /// </summary>
    private static void SetDword(nint session, int option, int value, Func<int, nint> alloc)
    {
        var data = alloc(24);
        Marshal.WriteInt32(data, 0, DataTypeDword);
        Marshal.WriteInt32(data, 8, value);
        WSManSetSessionOption(session, option, data);
    }

    /// <summary>Dekoduje wyjscie zdalnej powloki: UTF-16, gdy co drugi bajt (sposrod pierwszych 64)
    /// jest zerem, w przeciwnym razie UTF-8.</summary>
    private static string Decode(byte[] bytes)
    {
        // Checks the first 64 odd-index bytes, which covers up to 128 bytes. For example, 41 00 42
        // 00 has zeros at indexes 1 and 3 and decodes as UTF-16 "AB". By contrast, 41 42 has 0x42
        // at index 1 and decodes as UTF-8 "AB".
        if (bytes.Length >= 2 && bytes.Length % 2 == 0
            && bytes.Where((_, i) => i % 2 == 1).Take(64).All(b => b == 0))
            return Encoding.Unicode.GetString(bytes);
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// The operation context holds a GCHandle written by the Operation constructor; a zero context
    /// is ignored.
    /// </summary>
    private static void OnCompletion(nint operationContext, int flags, nint error, nint shell,
        nint command, nint operationHandle, nint data)
    {
        try
        {
            if (operationContext == 0) return;
            if (GCHandle.FromIntPtr(operationContext).Target is Operation operation)
                operation.Complete(flags, error, data);
        }
        catch (Exception)
        {
            // Wyjatek nie moze przejsc przez wywolanie zwrotne do kodu natywnego.
        }
    }

    /// <summary>
    /// Ties one native asynchronous call to managed state. The async block holds a GCHandle to this
    /// object at offset 0 and the shared callback pointer at offset 8, so OnCompletion can find the
    /// object again.
    /// </summary>
    private sealed class Operation : IDisposable
    {
        // Complete jest wywolywane z watkow systemu; Wait czeka na zakonczenie operacji.
        private readonly ManualResetEventSlim _finished = new();
        private GCHandle _handle;
        private WinRmException? _error;

        public nint Async { get; }
        public bool Receive { get; init; }
        public MemoryStream? StdOut { get; init; }
        public MemoryStream? StdErr { get; init; }

        public bool Done { get; private set; }
        public int ExitCode { get; private set; }

        public Operation()
        {
            _handle = GCHandle.Alloc(this);
            Async = Marshal.AllocHGlobal(16);
            Marshal.WriteIntPtr(Async, 0, GCHandle.ToIntPtr(_handle));
            Marshal.WriteIntPtr(Async, 8, CallbackPointer);
        }

        /// <summary>
        /// The first nonzero error code wins, completes the wait and skips all data handling for
        /// that callback.
        /// </summary>
        public void Complete(int flags, nint error, nint data)
        {
            if (error != 0)
            {
                // Struktura bledu: kod i szczegoly.
                var code = (uint)Marshal.ReadInt32(error, 0);
                if (code != 0)
                {
                    _error = Classify(code, Marshal.PtrToStringUni(Marshal.ReadIntPtr(error, 8)));
                    _finished.Set();
                    return;
                }
            }

            // Receive callbacks may arrive several times per operation, each carrying one chunk.
            if (Receive && data != 0)
            {
                // Dane odbioru: strumien, typ, dlugosc, bufor, stan polecenia, kod wyjscia.
                var stream = Marshal.PtrToStringUni(Marshal.ReadIntPtr(data, 0));
                var type = Marshal.ReadInt32(data, 8);

                // Tekst i dane binarne sa dopisywane do wlasciwego strumienia.
                if (type is DataTypeText or DataTypeBinary)
                {
                    // Text chunks are re-encoded from UTF-16 to UTF-8 bytes, so text and binary
                    // data share byte streams that Decode later interprets.
                    var length = Marshal.ReadInt32(data, 16);
                    var pointer = Marshal.ReadIntPtr(data, 24);
                    if (length > 0 && pointer != 0)
                    {
                        var bytes = type == DataTypeText
                            ? Encoding.UTF8.GetBytes(Marshal.PtrToStringUni(pointer, length) ?? "")
                            : CopyBytes(pointer, length);
                        // Any stream name other than "stderr", compared case-insensitively, goes
                        // to stdout.
                        var target = string.Equals(stream, "stderr", StringComparison.OrdinalIgnoreCase) ? StdErr : StdOut;
                        target?.Write(bytes);
                    }
                }

                // On the Done state, the exit code is read from offset 40 of the same data block.
                if (string.Equals(Marshal.PtrToStringUni(Marshal.ReadIntPtr(data, 32)), CommandDone,
                    StringComparison.OrdinalIgnoreCase))
                {
                    Done = true;
                    ExitCode = Marshal.ReadInt32(data, 40);
                }
            }

            // Non-receive operations finish on their first callback. Receive operations finish
            // only on the end-of-operation flag or on Done, so partial chunks keep the wait open.
            if (!Receive || (flags & CallbackEndOfOperation) != 0 || Done)
                _finished.Set();
        }

        private static byte[] CopyBytes(nint pointer, int length)
        {
            var buffer = new byte[length];
            Marshal.Copy(pointer, buffer, 0, length);
            return buffer;
        }

        /// <summary>
        /// A deadline that has already passed throws Timeout at once. Cancellation makes
        /// ManualResetEventSlim.Wait throw OperationCanceledException. An error captured by
        /// Complete is rethrown only after the event is set.
        /// </summary>
        public void Wait(DateTime deadline, CancellationToken cancel)
        {
            var left = deadline - DateTime.UtcNow;
            if (left < TimeSpan.Zero || !_finished.Wait(left, cancel))
                throw new WinRmException(WinRmProblem.Timeout, 0,
                    L.T("remote.winrm.timeout"));
            if (_error != null) throw _error;
        }

        /// <summary>
        /// The async block and the handle are freed only once the operation has signalled.
        /// Otherwise both stay allocated.
        /// </summary>
        public void Dispose()
        {
            if (!_finished.IsSet) return;
            Marshal.FreeHGlobal(Async);
            if (_handle.IsAllocated) _handle.Free();
            _finished.Dispose();
        }
    }

    [DllImport("WsmSvc.dll", ExactSpelling = true)]
    private static extern uint WSManInitialize(int flags, out nint apiHandle);

    [DllImport("WsmSvc.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint WSManGetErrorMessage(nint apiHandle, int flags, string? languageCode,
        uint errorCode, int messageLength, StringBuilder message, out int messageLengthUsed);

    [DllImport("WsmSvc.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint WSManCreateSession(nint apiHandle, string connection, int flags,
        nint serverAuthenticationCredentials, nint proxyInfo, out nint session);

    [DllImport("WsmSvc.dll", ExactSpelling = true)]
    private static extern uint WSManSetSessionOption(nint session, int option, nint data);

    [DllImport("WsmSvc.dll", ExactSpelling = true)]
    private static extern uint WSManCloseSession(nint session, int flags);

    /// <summary>
    /// This call and the other void entry points below report success or failure only through the
    /// callback in the async block, so their errors reach managed code through Operation.Wait.
    /// </summary>
    [DllImport("WsmSvc.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern void WSManCreateShell(nint session, int flags, string resourceUri,
        nint startupInfo, nint options, nint createXml, nint async, out nint shell);

    [DllImport("WsmSvc.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern void WSManRunShellCommand(nint shell, int flags, string commandLine,
        nint args, nint options, nint async, out nint command);

    [DllImport("WsmSvc.dll", ExactSpelling = true)]
    private static extern void WSManReceiveShellOutput(nint shell, nint command, int flags,
        nint desiredStreamSet, nint async, out nint receiveOperation);

    [DllImport("WsmSvc.dll", ExactSpelling = true)]
    private static extern uint WSManCloseOperation(nint operationHandle, int flags);

    [DllImport("WsmSvc.dll", ExactSpelling = true)]
    private static extern void WSManCloseCommand(nint commandHandle, int flags, nint async);

    [DllImport("WsmSvc.dll", ExactSpelling = true)]
    private static extern void WSManCloseShell(nint shellHandle, int flags, nint async);

    /// <summary>
    /// The signature mirrors the native completion callback parameters received by OnCompletion,
    /// using the Winapi calling convention.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void CompletionCallback(nint operationContext, int flags, nint error,
        nint shell, nint command, nint operationHandle, nint data);
}
