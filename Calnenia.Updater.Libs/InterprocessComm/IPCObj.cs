/*
 * Message types sent over the updater pipe: a request naming a method with its arguments, and a
 * response carrying a result or an error message. Both are matched by CallID and are marked
 * serializable so they can be turned into bytes.
 */
namespace Calnenia.Updater.Libs.InterprocessComm {
    using System;

    [Serializable]
    public class IPCObj {

        public IPCObj() { }
        public String CallID { get; set; }
    }

    [Serializable]
    public class IPCInvokeParams : IPCObj {

        public String MethodName { get; set; }
        public Object[] Args { get; set; }
        public IPCInvokeParams(String methodName, Object[] args) {
            this.MethodName = methodName;
            this.Args = args;
            // Each request gets a fresh GUID string; the reply copies it back so the waiting
            // caller can pick out its answer.
            this.CallID = Guid.NewGuid().ToString();
        }
    }

    [Serializable]
    public class IPCInvokeResponse : IPCObj {
        public IPCInvokeResponse() { }
        public Object Result { get; set; }
        public String ErrorMessage { get; set; }
    }
}
