/*
 * Tests the UI helper classes on their own, without forms: the row wrappers built by
 * UIConfigurationInfo, their change tracking and their display texts, and the validation messages
 * of the wizard info classes. Display texts are compared as literal strings, and one test pins the
 * culture so that time formatting does not vary. Wizard rules are read through the indexer, which
 * returns one field's message, and through Error, which gathers all messages.
 */
using Calnenia.Updater.Libs.Applications;
using Calnenia.Updater.Libs.Configuration;
using Calnenia.Updater.Libs.Server;
using Calnenia.Updater.UI.HelperClasses;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Xunit;
using static Calnenia.Updater.Libs.Configuration.UpdaterSettings;

namespace Calnenia.Updater.UI.Tests
{
    public class HelperClassTests
    {
        /// <summary>
        /// The message the wizard info classes return for an empty required field.
        /// </summary>
        private const string REQUIRED = "Field required";

        [Fact]
        public void ServerMode_WorkAreaAndBindingTexts()
        {
            var previousCulture = CultureInfo.CurrentCulture;
            // The invariant culture formats short times with a 12-hour clock, so 14:05 appears as
            // "02:05 PM".
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                var config = new UpdaterConfiguration();
                config.Settings.Mode = UpdaterModeEnum.Server;
                var plain = new WorkArea { Alias = "plain", Origin = WorkArea.OriginEnum.User };
                // Only this work area is bound to the repository, through a Default binding. The
                // other gets an Unknown binding.
                var bound = new WorkArea { Alias = "bound", Origin = WorkArea.OriginEnum.Setup, OverrideSrvTimeSettings = true };
                config.WorkAreas.AddRange(new[] { plain, bound });
                config.Repositories.Add(new SetupRepository
                {
                    Alias = "rep",
                    TimeSettings = new TimeSettings { ImmediateUpdate = false, StartTime = new DateTime(2024, 1, 1, 14, 5, 0), EndTime = new DateTime(2024, 1, 1, 16, 30, 0) }
                });
                // Bindings keep the order they were added in, which is the order Bindings[0] and
                // Bindings[1] check.
                config.WorkAreaBindings.AddDefaultBinding("rep", bound, "srv", true, "1.0.0.0");
                config.WorkAreaBindings.AddUnknownBinding(plain, "cli", false, "1.0.0.0");

                var info = new UIConfigurationInfo(config);

                Assert.False(info.WorkAreas[0].AttachedToServerRep);
                Assert.Equal("", info.WorkAreas[0].TimeSetDescr);
                Assert.Equal("User", info.WorkAreas[0].OriginDescr);
                Assert.True(info.WorkAreas[1].AttachedToServerRep);
                Assert.Equal("rep", info.WorkAreas[1].AttachedRep);
                // The description comes from the repository's time settings, 14:05 to 16:30,
                // because ImmediateUpdate is false.
                Assert.Equal("From 02:05 PM To 04:30 PM", info.WorkAreas[1].TimeSetDescr);
                Assert.Equal("Setup", info.WorkAreas[1].OriginDescr);
                Assert.Equal("Assigned to a repository", info.Bindings[0].KindDescr);
                Assert.Equal("Unknown", info.Bindings[1].KindDescr);
                info.Bindings[1].ClientOnline = true;
                Assert.Equal("Online", info.Bindings[1].ClientOnlineStr);
            }
            finally
            {
                // The culture is restored even if an assertion fails, so later tests see the
                // original culture.
                CultureInfo.CurrentCulture = previousCulture;
            }
        }

        [Fact]
        public void ClientMode_WorkAreaFollowsTheServerRepository()
        {
            var config = new UpdaterConfiguration();
            config.Settings.Mode = UpdaterModeEnum.Client;
            config.WorkAreas.Add(new WorkArea
            {
                Alias = "shop",
                ServerConfigInfo = new ConfigurationInfo { ServerRepositoryAlias = "srvrep", RepTimeSettings = new TimeSettings { ImmediateUpdate = true } }
            });
            // A local repository with the same alias as the work area supplies LastDownloaded.
            config.Repositories.Add(new SetupRepository { Alias = "shop", LastVersion = "2.0.0.0" });

            var workArea = new UIConfigurationInfo(config).WorkAreas[0];

            Assert.True(workArea.AttachedToServerRep);
            Assert.Equal("srvrep", workArea.AttachedRep);
            Assert.Equal("2.0.0.0", workArea.LastDownloaded);
            // ImmediateUpdate is true, so no time window is described.
            Assert.Equal("", workArea.TimeSetDescr);
        }

        [Fact]
        public void Collection_TracksNewModifiedAndRemovedRows()
        {
            var rows = new WorkAreaInfoCollection();
            var first = new WorkAreaInfo(new WorkArea { URI = "a" });
            var second = new WorkAreaInfo(new WorkArea { URI = "b" });
            rows.AddRange(new[] { first, second });
            // Rows added after construction count as new until AcceptChanges.
            Assert.True(rows.HasNewRecords());
            rows.AcceptChanges();
            Assert.False(rows.IsDirty);

            heCustomObjPropChangedEventArgs change = null;
            rows.PropertyChanged += (s, e) => change = e;
            first.URI = "c";
            Assert.True(rows.HasModifiedRecords());
            Assert.True(first.FieldIsModified(nameof(WorkAreaInfo.URI)));
            Assert.Equal("c", first.GetWorkArea().URI);
            // The event arguments carry the value before the edit, "a", while the edit itself has
            // already reached the wrapped WorkArea.
            Assert.Equal("a", change.OldValue);

            // Removed rows leave the list; they are kept, marked Deleted, among the removed items.
            rows.Remove(second);
            Assert.Equal(heCustomBaseObject.ObjectStateEnum.Deleted, second.ObjectState);
            Assert.Same(second, rows.GetRemovedItems().Single());
        }

        [Fact]
        public void Collection_ItemAddedCarriesTheNewIndex()
        {
            var rows = new WorkAreaInfoCollection();
            rows.Add(new WorkAreaInfo(new WorkArea { URI = "a" }));
            ListChangedEventArgs added = null;
            rows.ListChanged += (s, e) => added = e;

            rows.Add(new WorkAreaInfo(new WorkArea { URI = "b" }));

            Assert.Equal(ListChangedType.ItemAdded, added.ListChangedType);
            // The new row is the second one, so NewIndex is 1. OldIndex is -1 because an added
            // item had no earlier position.
            Assert.Equal(1, added.NewIndex);
            Assert.Equal(-1, added.OldIndex);
        }

        [Fact]
        public void DetailRowChange_MarksTheConfiguration()
        {
            var config = new UpdaterConfiguration();
            config.WorkAreas.Add(new WorkArea { URI = "a" });
            var info = new UIConfigurationInfo(config);
            Assert.False(info.HasAnyChangesInDetails());

            // Editing a single row is enough to mark the configuration as changed in its details.
            info.WorkAreas[0].Public = false;

            Assert.True(info.HasModifiedRecordsInDetails());
        }

        [Fact]
        public void WizConfigurationInfo_ServerPortRules()
        {
            var info = new WizConfigurationInfo { Mode = UpdaterModeEnum.Server, HubServerPort = 9100, FileServerPort = 9100 };
            // With hub and file port both set to 9100, the indexer returns the same message for
            // each field.
            Assert.Equal("Version file for {0} and version {1} file doesn't match hub!", info[nameof(info.HubServerPort)]);
            Assert.Equal(info[nameof(info.HubServerPort)], info[nameof(info.FileServerPort)]);

            info.FileServerPort = 9101;
            // 9101 is hub port + 1, the port the service itself uses, so it is reported as
            // reserved.
            Assert.Equal("Port is reserved by the application", info[nameof(info.FileServerPort)]);

            info.FileServerPort = 9102;
            // 9102 clashes with neither port, so Error, which gathers every field's message, is
            // empty.
            Assert.Equal("", info.Error);

            info.HubServerPort = null;
            Assert.Equal(REQUIRED, info[nameof(info.HubServerPort)]);
        }

        [Fact]
        public void WizConfigurationInfo_ClientNeedsServerAddressAndPort()
        {
            var info = new WizConfigurationInfo { Mode = UpdaterModeEnum.Client };
            Assert.Equal(REQUIRED, info[nameof(info.ServerAddress)]);
            Assert.Equal(REQUIRED, info[nameof(info.ServerPort)]);

            info.ServerAddress = "srv";
            // 0 counts as present; only a missing address or port is flagged.
            info.ServerPort = 0;
            Assert.Equal("", info.Error);
        }

        [Fact]
        public void WizWorkAreaAndRepositoryInfo_FlagEmptyRequiredFields()
        {
            var workArea = new WizWorkAreaInfo { Alias = "a", ProductName = "p" };
            Assert.Equal(REQUIRED, workArea[nameof(workArea.Version)]);
            Assert.Equal(REQUIRED, workArea[nameof(workArea.URI)]);
            // Error joins the per-field messages with newlines, here one each for Version and URI.
            Assert.Equal(2, workArea.Error.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Length);

            var repository = new WizRepositoryInfo { ProductName = "p" };
            Assert.Equal(REQUIRED, repository[nameof(repository.Alias)]);
            // Unlike the required fields, SourcePath yields null rather than an empty string.
            Assert.Null(repository[nameof(repository.SourcePath)]);
        }
    }
}
