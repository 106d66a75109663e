namespace Calnenia.Updater.Libs.InterprocessComm {
    using System;
    using System.IO.Pipes;
    class PipeClientState {
        private const int BufferSize = 8125;
        public PipeClientState(NamedPipeClientStream pipeServer) : this(pipeServer, new byte[BufferSize]) {
        }

        public PipeClientState(NamedPipeClientStream pipeServer, byte[] buffer) {
            this.PipeClient = pipeServer;
            this.Buffer = buffer;
        }

        public byte[] Buffer { get; private set; }
        public NamedPipeClientStream PipeClient { get; private set; }
        public String CallerID { get; set; }
    }
}
