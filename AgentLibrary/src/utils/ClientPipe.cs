/*
 * Sends JSON requests to a local named pipe server and awaits the matching replies over one shared
 * connection. RequestAsync connects on first use, starts a single background ReadLoopAsync, writes
 * the request as one JSON line under a write lock, and then waits on a TaskCompletionSource stored
 * under the request Id. ReadLoopAsync reads reply lines and completes the source whose Id matches.
 * This lets several requests be in flight at once, with replies arriving in any order.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Collections.Concurrent;

namespace AgentLibrary.utils
{
    public class ClientPipe
    {
        private NamedPipeClientStream _pipeStream;
        private StreamReader _reader;
        private StreamWriter _writer;


        /// <summary>
        /// Static, so every ClientPipe instance shares these entries; an entry lives only from
        /// registration until RequestAsync's finally removes it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TaskCompletionSource<PipeDTO>> _pendingRequests = new ConcurrentDictionary<string, TaskCompletionSource<PipeDTO>>();
        /// <summary>
        /// Lets only one writer at a time use the stream, so concurrent requests never interleave
        /// their JSON lines.
        /// </summary>
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public ClientPipe()
        {
            _pipeStream = new NamedPipeClientStream(".", "PAM360AgentEveryonePipe", PipeDirection.InOut, PipeOptions.Asynchronous);
        }

        ~ClientPipe()
        {
            _cts.Cancel();
            _reader?.Dispose();
            _writer?.Dispose();
            _pipeStream?.Dispose();
        }

        /// <summary>
        /// Both wrappers use leaveOpen, so disposing them never closes the pipe; the writer emits
        /// UTF-8 without a byte order mark and flushes every line.
        /// </summary>
        private void EnsureStreams()
        {
            if (_reader == null) _reader = new StreamReader(_pipeStream, Encoding.UTF8, false, 4096, leaveOpen: true);
            if (_writer == null) _writer = new StreamWriter(_pipeStream, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
        }

        public bool IsConnected() => _pipeStream != null && _pipeStream.IsConnected;

        public async Task<string> RequestAsync(string path, string body, int timeoutMilliseconds = 110000)
        {
            // The lock keeps two callers from both calling Connect and starting two read loops;
            // only the call that connects starts the loop.
            lock (_pipeStream)
            {
                if (!IsConnected())
                {
                    _pipeStream.Connect(timeoutMilliseconds);
                    EnsureStreams();
                    _ = Task.Run(() => ReadLoopAsync(_cts.Token));
                }
            }
            if (!IsConnected())
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "[ClientPipe] Not connected to server.");
                throw new TimeoutException("Failed to connect to the pipe server.");
            }

            var request = new PipeDTO
            {
                Id = Guid.NewGuid().ToString(),
                IsRequest = true,
                Path = path,
                Body = body
            };

            var tcs = new TaskCompletionSource<PipeDTO>();
            if (!_pendingRequests.TryAdd(request.Id, tcs))
                throw new InvalidOperationException("Failed to register a pending request.");

            try
            {
                string json = JsonConvert.SerializeObject(request);
                await _writeLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    await _writer.WriteLineAsync(json).ConfigureAwait(false);
                    await _writer.FlushAsync().ConfigureAwait(false);
                }
                finally { _writeLock.Release(); }

                // Connect above uses the same timeout, but this delay covers only the wait for the
                // reply; with the default, a silent server surfaces after 110 seconds.
                var timeoutTask = Task.Delay(timeoutMilliseconds);
                if (await Task.WhenAny(tcs.Task, timeoutTask).ConfigureAwait(false) == timeoutTask)
                    throw new TimeoutException("The request timed out.");

                // Result does not block here, because WhenAny returned only after tcs.Task
                // completed.
                return tcs.Task.Result.Body;
            }
            finally
            {
                // Once the entry is removed, a late reply no longer finds a pending source and is
                // dropped.
                _pendingRequests.TryRemove(request.Id, out _);
            }
        }

        private async Task ReadLoopAsync(CancellationToken token)
        {
            try
            {
                while (_pipeStream.IsConnected && !token.IsCancellationRequested)
                {
                    string line = await _reader.ReadLineAsync().ConfigureAwait(false);
                    if (line == null) break;
                    PipeDTO dto;
                    try { dto = JsonConvert.DeserializeObject<PipeDTO>(line); }
                    catch { continue; }

                    // A reply is delivered only if its Id is still pending; requests and unknown
                    // Ids are ignored, and TrySetResult ignores a second reply.
                    if (dto != null && !dto.IsRequest && _pendingRequests.TryGetValue(dto.Id, out var tcs))
                        tcs.TrySetResult(dto);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "[ClientPipe] Read loop error: " + ex.Message);
            }
        }
    }
}
