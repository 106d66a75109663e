/*
 * Exchanges framed, serialized IPC objects with a named-pipe server on the local machine and
 * supports request/response calls in both directions. Connect opens the stream and starts an
 * asynchronous read loop: ReadCallback appends incoming bytes to a shared buffer, takes out each
 * complete message and hands it to OnMessageReceived on a thread-pool task. InvokeServerMethod
 * writes a request tagged with a call ID, then polls a concurrent dictionary until
 * OnMessageReceived stores the response with that ID. Requests from the server are dispatched by
 * reflection to the owner object's public methods, and the return value or error goes back under
 * the same call ID.
 */
using Calnenia.Updater.Libs.Classes;
using Calnenia.Updater.Libs.Configuration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Calnenia.Updater.Libs.InterprocessComm
{
    public sealed class PipeClient : IDisposable
    {
        #region Fields

        /// <summary>
        /// Milliseconds InvokeServerMethod allows for reconnecting when the pipe is down; a
        /// TimeoutException from that attempt becomes the service-not-running message.
        /// </summary>
        public const int CONNECT_TIMEOUT = 3000;
        private bool _Disposed;
        private static PipeClient _PipeClient;
        /// <summary>
        /// Bytes from successive reads gather here, so a message split across several reads is only
        /// taken once all of it has arrived.
        /// </summary>
        private MemoryStream _ReadStream;
        /// <summary>
        /// Responses keyed by call ID; OnMessageReceived adds them and WaitForResponse removes
        /// them.
        /// </summary>
        private ConcurrentDictionary<string, IPCInvokeResponse> _PendingResponses = new ConcurrentDictionary<string, IPCInvokeResponse>();
        /// <summary>
        /// Object whose methods the server may call by name.
        /// </summary>
        private object _Owner;
        /// <summary>
        /// Kept with the direction so ReadCallback can build a fresh stream after the server closes
        /// its end.
        /// </summary>
        private string _PipeName;
        private PipeDirection _PipeDirection;

        #endregion

        #region Constructor

        public PipeClient(string pipeName, PipeDirection pipeDirection, object owner)
        {
            // "." means the local machine; the Asynchronous option lets BeginRead and BeginWrite
            // run overlapped.
            _ClientStream = new NamedPipeClientStream(".", pipeName, pipeDirection, PipeOptions.Asynchronous);
            _ReadStream = new MemoryStream();
            _Owner = owner;
            _PipeName = pipeName;
            _PipeDirection = pipeDirection;
        }

        #endregion

        #region Events

        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        #endregion
        #region Properties

        /// <summary>
        /// When the stream is null, the null bool? converts to false.
        /// </summary>
        public bool Connected => Convert.ToBoolean(_ClientStream?.IsConnected);

        #endregion

        #region Private Properties

        private NamedPipeClientStream _ClientStream { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// A timeout of -1 waits indefinitely; the read loop is only started here, so nothing is
        /// received before Connect succeeds.
        /// </summary>
        public void Connect(int timeout = -1)
        {
            if (_Disposed)
                throw new ObjectDisposedException(nameof(PipeClient));

            _ClientStream.Connect(timeout);

            var state = new PipeClientState(_ClientStream);

            _ClientStream.BeginRead(state.Buffer, 0, state.Buffer.Length, ReadCallback, state);
        }

        public void Disconnect()
        {
            if (_Disposed)
                throw new ObjectDisposedException(nameof(PipeClient));

            if (_ClientStream.IsConnected)
            {
                // A stream that never connected is left open, so a later Connect can still use it.
                _ClientStream.Close();
            }
        }

        public void Send(IPCObj message)
        {
            if (_Disposed)
                throw new ObjectDisposedException(nameof(PipeClient));

            // Framing lets the receiver split the continuous byte stream back into whole messages.
            var buffer = PipesCommon.Frame(Helper.Serialize(message));
            // The write is fire-and-forget and, unlike InvokeServerMethod, never reconnects, so
            // the pipe must already be connected.
            _ClientStream.BeginWrite(buffer, 0, buffer.Length,
                (ares) =>
                {
                    _ClientStream.EndWrite(ares);
                }, _ClientStream);
        }

        /// <summary>
        /// Any failure (disposed, connect error, server-side error) is logged and surfaces as a
        /// plain Exception carrying only the message; if no response arrives in time, the result is
        /// whatever a new IPCInvokeResponse holds.
        /// </summary>
        public object InvokeServerMethod(string methodName, params object[] args)
        {
            IPCInvokeResponse invokeResponse = null;
            
            try
            {
                if (_Disposed)
                    throw new ObjectDisposedException(nameof(PipeClient));

                // Send the MethodInfo to the server
                var invokeRequest = new IPCInvokeParams(methodName, args);
                var buffer = PipesCommon.Frame(Helper.Serialize(invokeRequest));
                // Connect also restarts the read loop, which the response wait depends on.
                if (!_ClientStream.IsConnected)
                {
                    try
                    {
                        Connect(CONNECT_TIMEOUT);
                    }
                    catch (Exception ex)
                    {
                        if (ex is TimeoutException)
                        {
                            throw new Exception(Resources.sServiceNotRunning);
                        }
                        throw;
                    }
                }

                _ClientStream.BeginWrite(buffer, 0, buffer.Length,
                    (ares) =>
                    {
                        _ClientStream.EndWrite(ares);
                    }, invokeRequest.CallID);

                // Wait for the response
                invokeResponse = WaitForResponse(invokeRequest.CallID);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // Turning the exception into a response routes every failure through the single
                // error check below.
                invokeResponse = new IPCInvokeResponse { ErrorMessage = ex.Message };
            }

            // Pass the return value to the caller
            if (!string.IsNullOrEmpty(invokeResponse.ErrorMessage))
            {
                throw new Exception(invokeResponse.ErrorMessage);
            }
            return invokeResponse.Result;
        }

        /// <summary>
        /// If the result is null and T is a value type, the unboxing cast throws.
        /// </summary>
        public T InvokeServerMethod<T>(string methodName, params object[] args)
        {
            return (T)InvokeServerMethod(methodName, args);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Blocks the calling thread, checking every 200 ms; for example, a reply arriving 450 ms
        /// after sending is found on the check at about 600 ms, unless TOTAL_PROCESS_WAIT has
        /// already passed.
        /// </summary>
        private IPCInvokeResponse WaitForResponse(string id)
        {
            // Wait for up to 10 seconds for a response message to
            // arrive from the server
            var sendTime = DateTime.Now;
            while (!_PendingResponses.ContainsKey(id))
            {
                if ((DateTime.Now - sendTime).TotalMilliseconds > PipesCommon.TOTAL_PROCESS_WAIT)
                    break;

                Thread.Sleep(200);
            }

            // If we got a response, return the value to  the caller
            // Otherwise return an empty response to the caller
            var response = new IPCInvokeResponse();
            if (_PendingResponses.ContainsKey(id))
            {
                _PendingResponses.TryRemove(id, out response);
            }
            return response;
        }

        private void SendCallback(IAsyncResult ares)
        {
            var client = (NamedPipeClientStream)ares.AsyncState;
            client.EndWrite(ares);
        }

        private void ReadCallback(IAsyncResult ares)
        {
            var clientState = (PipeClientState)ares.AsyncState;
            // Returning without EndRead or BeginRead ends the read loop once the pipe is down.
            if (!clientState.PipeClient.IsConnected)
                return;

            var readBytes = clientState.PipeClient.EndRead(ares);
            _ReadStream.Write(clientState.Buffer, 0, readBytes);
            // TakeMessage returns null when no complete message remains, so this drains every
            // finished message in the buffer.
            for (var message = PipesCommon.TakeMessage(_ReadStream); message != null; message = PipesCommon.TakeMessage(_ReadStream))
            {
                var received = (IPCObj)Helper.Deserialize(message);
                // Handling runs off the read thread so reflection calls don't stall reading;
                // separate tasks also mean messages may be handled out of order.
                Task.Run(() =>
                {
                    OnMessageReceived(new MessageReceivedEventArgs(received.CallID) { Result = received });
                });
            }
            if (readBytes > 0 && clientState.PipeClient.IsConnected)
            {
                // Reads after the first request at most 255 bytes.
                clientState.PipeClient.BeginRead(clientState.Buffer, 0, 255, ReadCallback, clientState);
            }
            else if (readBytes == 0)
            {
                // The server closed its end; a fresh stream counts as not connected, so the next call reconnects
                _ClientStream = new NamedPipeClientStream(".", _PipeName, _PipeDirection, PipeOptions.Asynchronous);
                // The old stream is disposed only after the field points to its replacement.
                clientState.PipeClient.Dispose();
            }
        }

        
        #endregion

        #region Event Handlers

        /// <summary>
        /// Handles server-initiated calls and replies to this client's own calls, then raises
        /// MessageReceived for every message.
        /// </summary>
        private async void OnMessageReceived(MessageReceivedEventArgs e)
        {
            #region Reflection

            // The server send this client a method invocation request so look up
            // the method, invoke it, and send back the return value
            if (!string.IsNullOrEmpty(e.CallID) && e.Result is IPCInvokeParams)
            {
                try
                {
                    var invokeRequest = e.Result as IPCInvokeParams;
                    // Find the method that the server is calling
                    var method = _Owner.GetType().GetMethod(invokeRequest.MethodName);
                    // GetMethod returns null when no public method has this name.
                    if (method == null)
                    {
                        throw new MissingMemberException();
                    }
                    // Call the method
                    var returnValue = method.Invoke(_Owner, invokeRequest.Args);
                    // Reusing the request's CallID lets the server match this reply to its call.
                    Send(new IPCInvokeResponse { CallID = invokeRequest.CallID, Result = returnValue });
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    Send(new IPCInvokeResponse { CallID = e.CallID, ErrorMessage = ex.Message });
                }
            }
            #endregion

            if (e.Result is IPCInvokeResponse)
            {
                try
                {
                    // The indexer overwrites an earlier entry with the same call ID instead of
                    // throwing.
                    _PendingResponses[e.CallID] = (IPCInvokeResponse)e.Result;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    _PendingResponses[e.CallID] = new IPCInvokeResponse { CallID = e.CallID, ErrorMessage = ex.Message };
                }
            }

            MessageReceived?.Invoke(this, e);
        }

        #endregion

        #region Dispose

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only managed resources are released; the flag makes repeated calls do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_Disposed)
            {
                if (disposing)
                {
                    _ClientStream.Dispose();
                    _ReadStream.Dispose();
                }
                _Disposed = true;
            }
        }
        private static object _Lock = new object();
        #endregion
    }
}
