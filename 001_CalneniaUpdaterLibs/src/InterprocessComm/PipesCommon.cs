namespace Calnenia.Updater.Libs.InterprocessComm {
    using System;

    public class PipesCommon {
        public const String PIPE_NAME = @"UpdaterPipe";
        public const Int32 TOTAL_PROCESS_WAIT = 10000; //Millisseconds to wait before abort.
    }
    public class MessageReceivedEventArgs : EventArgs {

        public MessageReceivedEventArgs(String callID) {
            this.CallID = callID;
        }
        public IPCObj Result { get; set; }
        public String Message { get; private set; }
        public String CallID { get; set; }
    }
}
