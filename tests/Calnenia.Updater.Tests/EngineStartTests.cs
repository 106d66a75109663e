/*
 * Runs engine start and the file server inside the test process: an unreadable configuration must
 * make UpdaterEngine.Create fail and leave the file as written, and a file server without an IP
 * address must start and stop without throwing.
 */
using System;
using System.IO;
using Calnenia.Updater.Libs.Configuration;
using Calnenia.Updater.Libs.Server;
using Calnenia.Updater.Libs.Updater;
using Xunit;

namespace Calnenia.Updater.Tests
{
    /// <summary>
    /// What the service's start and stop rest on, run in this test process.
    /// </summary>
    public class EngineStartTests
    {
        [Fact]
        public void AnUnreadableConfigurationStopsTheStartAndIsKept()
        {
            var factory = UpdaterConfigFactory.Instance;
            var file = Path.Combine(factory.Root, "eb9eb5a1-33a8-4cc3-bd71-da4de845510e.xml");
            // Truncated XML, written where the factory looks for its configuration.
            File.WriteAllText(file, "<UpdaterConfiguration><Settings>");
            try
            {
                Assert.Throws<InvalidDataException>(() => UpdaterEngine.Create());
                Assert.Equal("<UpdaterConfiguration><Settings>", File.ReadAllText(file));
            }
            finally
            {
                // Deleting the file keeps the broken configuration away from later tests that use
                // the same root.
                File.Delete(file);
            }
        }

        [Fact]
        public void FileServerWithoutAddressStartsNothingAndStops()
        {
            var fileServer = new UpdaterFileServer(new UpdaterSettings { IPAddress = "" });
            fileServer.Start();
            fileServer.Stop();
        }
    }
}
