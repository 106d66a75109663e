/*
 * Carries the server stream, its read buffer and the cancellation token from Start through
 * BeginWaitForConnection and BeginRead to their callbacks. A new one is made on every Start, so
 * each restarted pipe gets a fresh buffer.
 */
namespace Calnenia.Updater.Libs.InterprocessComm {
    using System;
    using System.IO.Pipes;
    using System.Threading;
    internal class PipeServerState {
        private const int BufferSize = 8125;
        public PipeServerState(NamedPipeServerStream pipeServer, CancellationToken token) : this(pipeServer, new byte[BufferSize], token) {
        }

        public PipeServerState(NamedPipeServerStream pipeServer, byte[] buffer, CancellationToken token) {
            this.PipeServer = pipeServer;
            this.Buffer = buffer;
            this.ExternalCancellationToken = token;
        }

        public byte[] Buffer { get; private set; }
        public NamedPipeServerStream PipeServer { get; private set; }
        public CancellationToken ExternalCancellationToken { get; private set; }
    }
}
