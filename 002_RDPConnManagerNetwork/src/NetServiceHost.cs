/*
 * Runs as a Windows service that builds a NetService on start and serves it over a local named
 * pipe until stopped. OnStart launches ServeAsync on the thread pool. That loop creates pipe
 * instances with a freshly built ACL and waits for a client, then hands each connection to its own
 * task, which reads one JSON line, takes the caller's SID from the pipe, calls HandleAsync and
 * writes one reply. OnStop and OnShutdown cancel the shared token, wait briefly for the loop and
 * then dispose the service.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RDPConnManager.Network
{
    /// <summary>
    /// Punkt wejścia usługi systemowej ("RDPConnManagerNetwork").
    /// Słucha na potoku nazwanym; każde połączenie to jedno polecenie (JSON w
    /// linii) i jedna odpowiedź, a potem zamknięcie. Przy wyłączeniu zwalnia usługę.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public sealed class NetServiceHost : ServiceBase
    {
        public const string Name = "RDPConnManagerNetwork";

        private NetService? _service;
        private Task? _loop;
        private readonly CancellationTokenSource _stop = new();

        public NetServiceHost()
        {
            ServiceName = Name;
            CanStop = true;
            CanShutdown = true;
        }

        protected override void OnStart(string[] args)
        {
            // Environment.ProcessPath can be null, in which case the application base directory is
            // the one handed to the platform.
            var directory = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
            _service = new NetService(new WindowsNetPlatform(directory), NetLog.Write);
            NetLog.Write("Start usługi " + NetService.Version);
            // Task.Run lets OnStart return at once; the loop's task is kept so OnStop can wait for
            // it.
            _loop = Task.Run(() => ServeAsync(_service, _stop.Token));
        }

        protected override void OnStop()
        {
            _stop.Cancel();
            // The wait is capped at five seconds, and the service is disposed afterwards even if
            // the loop has not ended; per-connection tasks are not awaited here.
            _loop?.Wait(TimeSpan.FromSeconds(5));
            _service?.Dispose();
            NetLog.Write("Zatrzymano usługę");
        }

        protected override void OnShutdown() => OnStop();

        /// <summary>
        /// Zabezpieczenie potoku: SYSTEM, administratorzy i konta z konfiguracji;
        /// logowania sieciowe są jawnie odrzucane.
        /// </summary>
        private static PipeSecurity Security()
        {
            // The ACL is rebuilt for every pipe instance, so SIDs added to the configuration apply
            // to the next connection without a restart.
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(
                new System.Security.Principal.SecurityIdentifier("S-1-5-18"),
                PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            // Administrators get read/write and synchronize but not full control, so they can use
            // the pipe without changing its security; only LocalSystem holds FullControl.
            security.AddAccessRule(new PipeAccessRule(
                new System.Security.Principal.SecurityIdentifier("S-1-5-32-544"),
                PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, System.Security.AccessControl.AccessControlType.Allow));
            foreach (var user in NetConfig.Load().Users)
            {
                try
                {
                    security.AddAccessRule(new PipeAccessRule(new System.Security.Principal.SecurityIdentifier(user),
                        PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, System.Security.AccessControl.AccessControlType.Allow));
                }
                catch (ArgumentException)
                {
                    // Niepoprawny SID – pomijany.
                }
            }
            // Odmowa jawna dla logowań sieciowych: potokiem steruje się tylko lokalnie.
            security.AddAccessRule(new PipeAccessRule(
                new System.Security.Principal.SecurityIdentifier("S-1-5-2"),
                PipeAccessRights.FullControl,
                System.Security.AccessControl.AccessControlType.Deny));
            return security;
        }

        public static async Task ServeAsync(NetService service, CancellationToken stop,
            string name = "RDPConnManager.Network")
        {
            while (!stop.IsCancellationRequested)
            {
                NamedPipeServerStream pipe;
                try
                {
                    // Up to eight instances may exist at once. The 64 KiB input and 8 KiB output
                    // sizes are buffer hints. The asynchronous option lets waits, reads and writes
                    // observe cancellation.
                    pipe = NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 8,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 64 * 1024, 8 * 1024,
                        Security());
                }
                catch (IOException ex)
                {
                    // Wszystkie instancje zajęte – ponowna próba po chwili.
                    NetLog.Write("Potok: " + ex.Message);
                    // The delay watches the stop token, so a stop during the retry pause ends the
                    // loop instead of waiting out the second.
                    try { await Task.Delay(TimeSpan.FromSeconds(1), stop); }
                    catch (OperationCanceledException) { break; }
                    continue;
                }
                try
                {
                    await pipe.WaitForConnectionAsync(stop);
                }
                catch (OperationCanceledException)
                {
                    // The unconnected instance is disposed here because no handler task takes
                    // ownership of it.
                    await pipe.DisposeAsync();
                    break;
                }

                // Jedno połączenie = jedno polecenie, obsługiwane osobno od pętli.
                _ = Task.Run(async () =>
                {
                    await using (pipe)
                    {
                        try
                        {
                            // Wszystko ma swój limit czasu, żeby zawieszony klient nie wisiał bez końca.
                            using var limit = CancellationTokenSource.CreateLinkedTokenSource(stop);
                            // The 60-second limit covers reading the line and writing the reply.
                            // HandleAsync is not given the token, so it is not interrupted, but if
                            // it outlasts the limit the write is cancelled.
                            limit.CancelAfter(TimeSpan.FromSeconds(60));
                            var line = await NetPipe.ReadLineAsync(pipe, limit.Token);
                            // A null line ends the connection without any reply.
                            if (line is null) return;

                            // A JSON literal null deserializes to null and is replaced by a
                            // default request rather than failing.
                            var request = JsonSerializer.Deserialize<NetPipeRequest>(line, NetPipe.Json) ?? new();

                            // Tożsamości klienta nie odczytuje się z pola polecenia
                            // (klient mógłby ją podać fałszywie): SID bierze się z potoku.
                            string? requester;
                            try { requester = NetPipe.ClientSid(pipe)?.Value; }
                            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                            {
                                // The request still goes ahead with a null requester; what that
                                // allows is decided by HandleAsync.
                                requester = null;
                                NetLog.Write("Potok: nie ustalono konta klienta – " + ex.Message);
                            }

                            var response = await service.HandleAsync(request, requester);
                            await NetPipe.WriteLineAsync(pipe, response, limit.Token);
                        }
                        catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException
                            or OperationCanceledException or ObjectDisposedException)
                        {
                            // The error is logged and the pipe is still disposed by the enclosing
                            // await using, while the accept loop keeps running.
                            NetLog.Write("Potok: " + ex.Message);
                        }
                    }
                });
            }
        }
    }
}
