/*
 * Runs the server end of a single-instance, byte-mode named pipe and lets each side call methods
 * on the other. Start waits asynchronously for a client; reads of up to 255 bytes collect in
 * _ReadStream, and PipesCommon splits that stream into whole messages. Each message is handled on
 * a pool task: requests are run by reflection on the owner object and answered through Send, while
 * responses are stored by CallID for InvokeClientMethod to pick up. When the client disconnects,
 * the stream is closed and a fresh pipe is started for the next client.
 */
namespace Calnenia.Updater.Libs.InterprocessComm {
    using Calnenia.Updater.Libs.Classes;
    using Calnenia.Updater.Libs.Configuration;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Pipes;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;

    public sealed class PipeServer : IDisposable {
        private static Object _Lock = new object();

        private Boolean _Disposed;
        private CancellationTokenSource _CancellationTokenSource;
        private CancellationToken _CancellationToken;
        private static PipeServer _PipeServer;
        private MemoryStream _ReadStream;
        private Object _Owner;
        private String _PipeName;
        private PipeDirection _PipeDirection;
        /// <summary>
        /// Filled by OnMessageReceived and emptied by WaitForResponse.
        /// </summary>
        private ConcurrentDictionary<String, IPCInvokeResponse> _PendingResponses = new ConcurrentDictionary<string, IPCInvokeResponse>(); //Key is CallID
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;
        public NamedPipeServerStream ServerStream { get; private set; }

        public PipeServer(String pipeName, PipeDirection pipeDirection, Object owner) {
            this._ReadStream = new MemoryStream();
            this._Owner = owner;
            this._PipeName = pipeName;
            this._PipeDirection = pipeDirection;
        }

        /// <summary>
        /// Each call builds a new pipe stream and a new token source, which is how the server
        /// restarts after a client leaves. Errors are logged and then rethrown.
        /// </summary>
        public void Start() {
            try {
                this.InitPipe();
                this.Start(this._CancellationTokenSource.Token);
            } catch (Exception ex) {
                Logger.Error(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Only the given token goes into the state; ReadCallback also checks the server's own
        /// token.
        /// </summary>
        public void Start(CancellationToken token) {
            if (this._Disposed) {
                throw new ObjectDisposedException(typeof(PipeServer).Name);
            }
            PipeServerState state = new PipeServerState(this.ServerStream, token);
            this.ServerStream.BeginWaitForConnection(this.ConnectionCallback, state);
        }
        private void InitPipe() {
            // With a maximum of one instance, a second server under the same pipe name cannot be
            // opened while this one is open.
            this.ServerStream = new NamedPipeServerStream(this._PipeName, this._PipeDirection, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            this._CancellationTokenSource?.Dispose();
            this._CancellationTokenSource = new CancellationTokenSource();
            this._CancellationToken = this._CancellationTokenSource.Token;
        }

        private void ConnectionCallback(IAsyncResult ares) {
            PipeServerState state = (PipeServerState)ares.AsyncState;

            try {
                state.PipeServer.EndWaitForConnection(ares);
            } catch (Exception) when (state.ExternalCancellationToken.IsCancellationRequested) {
                return; // stopped while waiting
            }

            // At most 255 bytes are read each time; longer messages arrive over several reads and
            // are joined in _ReadStream.
            state.PipeServer.BeginRead(state.Buffer, 0, 255, this.ReadCallback, state);
        }

        /// <summary>
        /// Stop ends with Dispose, so the object can't be started again afterwards.
        /// </summary>
        public void Stop() {
            if (this._Disposed) {
                throw new ObjectDisposedException(typeof(PipeServer).Name);
            }
            lock (_Lock) {
                this._CancellationTokenSource.Cancel(); // a read callback that restarts the pipe finishes first
            }
            try {
                if (this.ServerStream.IsConnected) {
                    this.ServerStream.Disconnect();
                }
            } catch (Exception ex) {
                throw;
            } finally {
                this.ServerStream.Close();
                this.Dispose();
            }
        }

        /// <summary>
        /// Returns as soon as the write has begun; EndWrite runs later in the callback.
        /// </summary>
        public void Send(IPCObj message) {
            if (this._Disposed) {
                throw new ObjectDisposedException(typeof(PipeServer).Name);
            }
            Byte[] buffer = PipesCommon.Frame(Helper.Serialize(message));
            this.ServerStream.BeginWrite(buffer, 0, buffer.Length, (IAsyncResult ares) => {
                ServerStream.EndWrite(ares);
            }, this.ServerStream);
        }

        /// <summary>
        /// Returns null if the pipe isn't connected, if any step throws (the error is logged), or
        /// if no answer comes within TOTAL_PROCESS_WAIT. It throws only when the peer sends back an
        /// ErrorMessage, using that text.
        /// </summary>
        public object InvokeClientMethod(String methodName, params Object[] args) {
            IPCInvokeResponse response = null;
            try {
                if (this._Disposed) {
                    throw new ObjectDisposedException(typeof(PipeServer).Name);
                }
                IPCInvokeParams request = new IPCInvokeParams(methodName, args);
                Byte[] message = PipesCommon.Frame(Helper.Serialize(request));
                if (!this.ServerStream.IsConnected) {
                    return null;
                }
                this.ServerStream.BeginWrite(message, 0, message.Length, (IAsyncResult ares) => {
                    ServerStream.EndWrite(ares);
                }, request.CallID);
                response = this.WaitForResponse(request.CallID);
            } catch (Exception ex) {
                Logger.Error(ex);
            }
            if (response != null && !String.IsNullOrEmpty(response.ErrorMessage)) {
                throw new Exception(response.ErrorMessage);
            }
            return response?.Result;
        }

        /// <summary>
        /// Polls every 200 ms, so with TOTAL_PROCESS_WAIT at 10000 there are about 50 checks. On
        /// timeout it returns an empty response whose Result is null and whose ErrorMessage is
        /// empty, which the caller turns into a null result.
        /// </summary>
        private IPCInvokeResponse WaitForResponse(String id) {
            DateTime start = DateTime.Now;
            while (!this._PendingResponses.ContainsKey(id)) {
                if ((DateTime.Now - start).TotalMilliseconds > PipesCommon.TOTAL_PROCESS_WAIT) {
                    break; //After TOTAL_PROCESS_WAIT milliseconds, abort expectation...
                }
                Thread.Sleep(200);
            }
            IPCInvokeResponse response = new IPCInvokeResponse();
            if (this._PendingResponses.ContainsKey(id)) {
                this._PendingResponses.TryRemove(id, out response);
            }
            return response;
        }

        /// <summary>
        /// Runs for each completed read; an EndRead of 0 bytes means the client closed its end. All
        /// whole messages are taken out before the next step, and any partial tail stays for the
        /// next read.
        /// </summary>
        private void ReadCallback(IAsyncResult ares) {
            PipeServerState state = (PipeServerState)ares.AsyncState;
            int readBytes;
            try {
                readBytes = state.PipeServer.EndRead(ares);
            } catch (Exception) when (state.ExternalCancellationToken.IsCancellationRequested) {
                return; // stopped while reading
            }
            this._ReadStream.Write(state.Buffer, 0, readBytes);
            // Example: a 300-byte message is framed to 304 bytes and arrives as reads of 255 and
            // 49; TakeMessage gives null after the first read and the message after the second.
            for (Byte[] message = PipesCommon.TakeMessage(this._ReadStream); message != null; message = PipesCommon.TakeMessage(this._ReadStream)) {
                IPCObj received = (IPCObj)Helper.Deserialize(message);
                // Each message gets its own task so a slow request does not hold up reading,
                // including reading the response that a waiting InvokeClientMethod needs. Handling
                // order across messages is not kept.
                Task.Run(() => {
                    this.OnMessageReceived(new MessageReceivedEventArgs(received.CallID) { Result = received });
                });
            }
            // Holding _Lock here means Stop can't cancel between this check and the restart below.
            lock (_Lock) {
                if (!this._CancellationToken.IsCancellationRequested && !state.ExternalCancellationToken.IsCancellationRequested) {
                    if (readBytes > 0 && state.PipeServer.IsConnected) {
                        state.PipeServer.BeginRead(state.Buffer, 0, 255, this.ReadCallback, state);
                        return;
                    }
                    // The client is gone, so this stream is disposed and Start opens a new one to
                    // accept the next client.
                    state.PipeServer.Close();
                    state.PipeServer.Dispose();
                    this.Start();
                }
            }
        }

        /// <summary>
        /// Requests are run against the owner and always answered with the same CallID, either with
        /// the return value or with the error text. Responses are stored for WaitForResponse. Every
        /// message is then raised on MessageReceived.
        /// </summary>
        private async void OnMessageReceived(MessageReceivedEventArgs e) {
            if (!String.IsNullOrEmpty(e.CallID) && e.Result is IPCInvokeParams) {
                try {
                    var invokeRequest = e.Result as IPCInvokeParams;
                    // GetMethod by name finds only public methods and throws
                    // AmbiguousMatchException for overloaded names; either failure is sent back as
                    // an ErrorMessage.
                    MethodInfo method = this._Owner.GetType().GetMethod(invokeRequest.MethodName);
                    if (method == null) {
                        throw new MissingMemberException();
                    }
                    var returnValue = method.Invoke(this._Owner, invokeRequest.Args);
                    this.Send(new IPCInvokeResponse() { CallID = invokeRequest.CallID, Result = returnValue });
                } catch (Exception ex) {
                    Logger.Error(ex);
                    this.Send(new IPCInvokeResponse() { CallID = e.CallID, ErrorMessage = ex.Message });
                }
            }
            if (e.Result is IPCInvokeResponse) {
                try {
                    this._PendingResponses[e.CallID] = (IPCInvokeResponse)e.Result;
                } catch (Exception ex) {
                    Logger.Error(ex);
                    this._PendingResponses[e.CallID] = new IPCInvokeResponse() {
                        CallID = e.CallID,
                        ErrorMessage = ex.Message
                    };
                }
            }
            this.MessageReceived?.Invoke(this, e);
        }
        /// <summary>
        /// Runs only once because of _Disposed; after it, the public methods throw
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose() {
            if (!this._Disposed) {
                this._CancellationTokenSource?.Dispose();
                this.ServerStream?.Dispose();
                this._ReadStream.Dispose();
                this._Disposed = true;
            }
        }
    }

}
