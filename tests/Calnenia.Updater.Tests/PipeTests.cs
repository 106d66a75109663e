/*
 * Runs both ends of the named pipe in this process: a client that lost its server must fail with
 * the sServiceNotRunning text, then be answered again by a new server under the same name without
 * connecting anew.
 */
using System;
using System.IO.Pipes;
using Calnenia.Updater.Libs.InterprocessComm;
using Xunit;

namespace Calnenia.Updater.Tests
{
    /// <summary>
    /// The pipe between UI and service, as both ends run it.
    /// </summary>
    public class PipeTests
    {
        public class Answering
        {
            /// <summary>
            /// The server calls this by name when the client invokes Echo.
            /// </summary>
            public string Echo(string text) => "echo " + text;
        }

        [Fact]
        public void ClientIsAnsweredAgainAfterTheServerRestarts()
        {
            var name = "test-" + Guid.NewGuid().ToString("N");
            var server = new PipeServer(name, PipeDirection.InOut, new Answering());
            server.Start();
            using (var client = new PipeClient(name, PipeDirection.InOut, null))
            {
                client.Connect(PipeClient.CONNECT_TIMEOUT);
                Assert.Equal("echo a", client.InvokeServerMethod<string>("Echo", "a"));

                server.Stop();
                Assert.True(ServiceHost.WaitFor(() => !client.Connected, 5));
                Assert.Equal(StandaloneEngineTests.Resource("sServiceNotRunning"), Assert.ThrowsAny<Exception>(() => client.InvokeServerMethod("Echo", "b")).Message);

                server = new PipeServer(name, PipeDirection.InOut, new Answering());
                server.Start();
                // No Connect precedes this call, so the client has to reconnect by itself.
                Assert.Equal("echo c", client.InvokeServerMethod<string>("Echo", "c"));
            }
            server.Stop();
        }
    }
}
