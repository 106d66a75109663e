/*
 * Opens the real WinForms dialogs without showing them to a user, fills their controls by name and
 * presses their buttons through PerformClick. Modal message boxes raised by a click are closed by
 * a timer that sets their DialogResult. AddServerConnectionF is paired with an in-process
 * PipeServer whose handler returns a string built from the address and port it was given. The
 * assertions check validation results, the ports the dialogs compute and the values they hand
 * back.
 */
using Calnenia.Updater.Libs.Classes;
using Calnenia.Updater.Libs.Configuration;
using Calnenia.Updater.Libs.InterprocessComm;
using Calnenia.Updater.UI.Forms;
using Calnenia.Updater.UI.HelperClasses;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

// WinForms keeps one message queue per thread, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calnenia.Updater.UI.Tests
{
    /// <summary>
    /// Drives the real dialogs; they need an X display (DISPLAY set by the caller, e.g. Xvfb).
    /// </summary>
    public class DialogTests
    {
        /// <summary>
        /// Searches nested containers too. Single throws unless exactly one control has the name.
        /// </summary>
        private static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// Runs the action while a timer answers every form that opens meanwhile (the modal
        /// message boxes) with the given result. Returns how many it answered.
        /// </summary>
        private static int AnsweringMessageBoxes(DialogResult answer, Action action)
        {
            // Forms already open before the action are never answered, so only boxes raised by the
            // action are counted.
            var known = Application.OpenForms.Cast<Form>().ToList();
            var answered = 0;
            // A WinForms timer ticks through the UI thread's message loop. While the action is
            // blocked in a modal box, that box's own loop still delivers the ticks. Disposing the
            // timer stops it once the action returns.
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (var box in Application.OpenForms.Cast<Form>().Except(known).ToList())
                    {
                        // Adding each box to known before answering it ensures a box that takes
                        // time to close is counted only once.
                        known.Add(box);
                        answered++;
                        // Setting DialogResult on a modal form closes it and ends its ShowDialog
                        // call.
                        box.DialogResult = answer;
                    }
                };
                timer.Start();
                action();
            }
            return answered;
        }

        [Fact]
        public void AddWorkAreaF_RefusesMissingFolder_AcceptsExistingOne_AndAppliesValues()
        {
            var workArea = new WorkArea { Origin = WorkArea.OriginEnum.User };
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            using (var form = new AddWorkAreaF(workArea))
            {
                form.Show();
                Find<TextBox>(form, "ctrlAlias").Text = "Shop";
                Find<ComboBox>(form, "ctrlProductName").SelectedItem = "ShopGuard";
                Find<TextBox>(form, "ctrlVersion").Text = "1.2.3.4";
                // The folder itself exists but this child does not, so saving must be refused.
                Find<TextBox>(form, "ctrlURI").Text = Path.Combine(folder, "missing");
                var save = Find<Button>(form, "btnSave");

                Assert.Equal(1, AnsweringMessageBoxes(DialogResult.OK, save.PerformClick));
                // After the refusal the form stays open with no result.
                Assert.Equal(DialogResult.None, form.DialogResult);

                Find<TextBox>(form, "ctrlURI").Text = folder;
                Assert.Equal(0, AnsweringMessageBoxes(DialogResult.OK, save.PerformClick));
                Assert.Equal(DialogResult.OK, form.DialogResult);

                // The values reach workArea only through this call; the form works on its own copy
                // until then.
                form.ApplyWorkAreaValues();
            }
            // The folder is removed only after the form is disposed, and the assertions on
            // workArea come after that.
            Directory.Delete(folder);

            Assert.Equal("Shop", workArea.Alias);
            Assert.Equal("ShopGuard", workArea.ProductName);
            Assert.Equal("1.2.3.4", workArea.Version);
            Assert.Equal(folder, workArea.URI);
        }

        /// <summary>
        /// Stands in for the service at the other end of the pipe.
        /// </summary>
        public class MachineNameService
        {
            /// <summary>
            /// The reply contains both arguments, so the test can see which address and port the
            /// form sent.
            /// </summary>
            public string GetServerMachineName(string serverAddr, int? port)
            {
                return $"srv-{serverAddr}-{port}";
            }
        }

        [Fact]
        public void AddServerConnectionF_Retrieve_ShowsTheMachineNameTheServiceReturns()
        {
            // A unique pipe name keeps this server apart from any running updater service.
            var pipeName = "UITest" + Guid.NewGuid().ToString("N");
            var server = new PipeServer(pipeName, PipeDirection.InOut, new MachineNameService());
            server.Start();
            var connectedStream = server.ServerStream;
            using (var client = new PipeClient(pipeName, PipeDirection.InOut, null))
            using (var form = new AddServerConnectionF(client, new UIConfigurationInfo(new UpdaterConfiguration())))
            {
                form.Show();
                Find<TextBox>(form, "ctrlServerAddr").Text = "127.0.0.1";
                Find<NumericUpDown>(form, "ctrlPort").Value = 9100;
                Find<Button>(form, "btnRetrieve").PerformClick();

                // The lookup goes to the service port, the hub port + 1.
                Assert.Equal("srv-127.0.0.1-9101", Find<TextBox>(form, "ctrlSrvMachName").Text);
                // GetResult reports the same derived port: 9100 entered becomes 9101.
                Assert.Equal(9101, form.GetResult().Port);
            }
            // Stopped only once the server, left by its client, listens on a new stream.
            System.Threading.SpinWait.SpinUntil(() => server.ServerStream != connectedStream, 5000);
            server.Stop();
        }

        [Fact]
        public void AddServerConnectionF_GetResult_GivesTheServicePortOnEachRead()
        {
            // No pipe client is needed here, because GetResult only reads the form's controls.
            using (var form = new AddServerConnectionF(null, new UIConfigurationInfo(new UpdaterConfiguration())))
            {
                form.Show();
                Find<NumericUpDown>(form, "ctrlPort").Value = 9100;

                Assert.Equal(9101, form.GetResult().Port);
                // A second read still gives 9101, so the +1 is derived from the control each time
                // and is not applied twice.
                Assert.Equal(9101, form.GetResult().Port);
            }
        }

        [Fact]
        public void AvailableServersF_Connect_ReturnsTheChosenServerOnlyAfterYes()
        {
            var servers = new List<UpdaterServerAckResponse>
            {
                new UpdaterServerAckResponse(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 11000)) { MachineName = "one" },
                new UpdaterServerAckResponse(new IPEndPoint(IPAddress.Parse("127.0.0.3"), 11000)) { MachineName = "two" }
            };
            using (var form = new AvailableServersF(servers, UpdaterSettings.UpdaterModeEnum.Client))
            {
                form.Show();
                var grid = Find<DataGridView>(form, "dataGridView1");
                Assert.Equal("two", grid.Rows[1].Cells["colMachineName"].Value);
                // Selecting the second row makes Connect act on the server with machine name
                // "two".
                grid.CurrentCell = grid.Rows[1].Cells[0];
                var connect = Find<Button>(form, "btnConnect");

                // Answering No to the confirmation leaves no server selected.
                Assert.Equal(1, AnsweringMessageBoxes(DialogResult.No, connect.PerformClick));
                Assert.Null(form.SelectedServer);

                Assert.Equal(1, AnsweringMessageBoxes(DialogResult.Yes, connect.PerformClick));
                Assert.Equal(DialogResult.OK, form.DialogResult);
                // The form returns the very instance it was given, not a copy.
                Assert.Same(servers[1], form.SelectedServer);
            }
        }
    }
}
