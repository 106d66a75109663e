/*
 * Bundles a client pipe stream with a read buffer (8125 bytes unless one is given) and a caller
 * id, so one object can be handed through asynchronous pipe calls as their state.
 */
namespace Calnenia.Updater.Libs.InterprocessComm {
    using System;
    using System.IO.Pipes;
    class PipeClientState {
        private const int BufferSize = 8125;
        public PipeClientState(NamedPipeClientStream pipeClient) : this(pipeClient, new byte[BufferSize]) {
        }

        public PipeClientState(NamedPipeClientStream pipeClient, byte[] buffer) {
            this.PipeClient = pipeClient;
            this.Buffer = buffer;
        }

        public byte[] Buffer { get; private set; }
        public NamedPipeClientStream PipeClient { get; private set; }
        public String CallerID { get; set; }
    }
}
