/*
 * Tests run the FirmwareUpdater singleton against card lines written to a per-process temp file,
 * whose path goes into the native environment before any test runs. Each test first writes its
 * cards with PlugCards, then calls the updater and checks the parsed fields, update results,
 * monitor callbacks or per-card flags. Delegates handed to the updater are held in locals and kept
 * reachable with GC.KeepAlive until the calls that use them are over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace fw_update_ui.Tests
{
    // One class, so that xunit runs these one at a time: they share the singleton, the cards
    // file and the stand-in's callbacks.
    public class FirmwareUpdaterCardTests
    {
        // serial;firmware;latest;path length;model;image availability;form factor;upgrades;
        // downgrades;latest;incomplete;capacity;read-only;NVMe;destructive
        const string Updatable = "SN0001;1.0;2.0;2;Test Card Type B;2;5;1;0;0;0;1000204886016;0;1;0";
        /// <summary>
        /// Empty latest version and path length 0, with the read-only and destructive fields set
        /// and NVMe cleared, so every flag differs from Updatable.
        /// </summary>
        const string NoImage = "SN0002;3.1;;0;Test Card Type A;1;4;0;0;0;0;320000000000;1;0;1";

        /// <summary>
        /// The process id in the name keeps test processes running at the same time from sharing
        /// one cards file.
        /// </summary>
        static readonly string CardsFile = Path.Combine(Path.GetTempPath(), $"fwu-stub-disks-{Environment.ProcessId}.txt");

        [DllImport("libc", EntryPoint = "setenv")]
        static extern int setenv(string name, string value, int overwrite);

        /// <summary>
        /// A static constructor runs before the class is first used, so the variable is set before
        /// any test reaches the updater.
        /// </summary>
        static FirmwareUpdaterCardTests()
        {
            // .NET's Environment.SetEnvironmentVariable does not reach the native getenv on Linux.
            setenv("FWU_STUB_DISKS", CardsFile, 1);
        }

        static void PlugCards(params string[] lines)
        {
            // Written whole and then moved, so the monitor never reads half a file.
            File.WriteAllLines(CardsFile + ".new", lines);
            // Overwrite is true because the file from the previous test is still in place.
            File.Move(CardsFile + ".new", CardsFile, true);
        }

        FirmwareUpdater Updater => FirmwareUpdater.Instance;

        [Fact]
        public void GetDisks_returns_each_card_with_its_native_index_and_skips_a_bad_line()
        {
            // The bad line sits between the two cards, so the expected indexes show that the bad
            // line still takes index 1.
            PlugCards(Updatable, "not a card", NoImage);

            List<CFX_Disk> disks = Updater.GetDisks();

            Assert.Equal(2, disks.Count);
            CFX_Disk first = disks[0];
            Assert.Equal("SN0001", first.serialNumber);
            Assert.Equal("1.0", first.firmwareVersion);
            Assert.Equal("2.0", first.firmwareVersionLatest);
            Assert.Equal(2, first.updatePathLength);
            Assert.Equal("Test Card Type B", first.modelName);
            // Field 2 is expected as CompatibleImagesFound and form factor 5 as CFexpressTypeB;
            // below, NoImage's 4 is expected as CFexpressTypeA.
            Assert.Equal(FirmwareUpdateStatus.CompatibleImagesFound, first.imageAvailability);
            Assert.Equal(FormFactor.CFexpressTypeB, first.formFactor);
            Assert.True(first.upgrades);
            Assert.False(first.downgrades || first.latest || first.incomplete);
            Assert.Equal(1000204886016UL, first.capacityBytes);
            Assert.Equal(0U, first.index);
            Assert.Equal("SN0002", disks[1].serialNumber);
            Assert.Equal(FormFactor.CFexpressTypeA, disks[1].formFactor);
            Assert.Equal(2U, disks[1].index);
            // Index 1 is the unparsable line, so no card is returned for it.
            Assert.Null(Updater.GetDisk(1));
        }

        [Fact]
        public void DoUpdate_reports_success_only_for_a_card_with_an_update()
        {
            PlugCards(Updatable, NoImage);
            var results = new List<bool>();
            var messages = new List<string>();
            FirmwareUpdater.UpdateFinished_T finished = success => results.Add(success);
            FirmwareUpdater.StatusChanged_T status = message => messages.Add(message);
            Updater.SubscribeToUpdateFinishedEvent(finished);
            Updater.SubscribeToUpdateStatusEvent(status);

            // Card 0 has an update path, while card 1 has none, so only the first call succeeds.
            Assert.True(Updater.DoUpdate(0));
            Assert.False(Updater.DoUpdate(1));

            Assert.Equal(new[] { true, false }, results);
            // Each DoUpdate call is expected to raise one status message and one finished result,
            // in call order.
            Assert.Equal(2, messages.Count);
            // After a successful update, the card still reports its version from the file, 1.0.
            Assert.Equal("1.0", Updater.GetDisk(0).Value.firmwareVersion);
            GC.KeepAlive(finished);
            GC.KeepAlive(status);
        }

        [Fact]
        public void Disk_monitor_reports_a_plugged_card()
        {
            // The monitor starts against one card, so it has a count to compare against when the
            // second card appears.
            PlugCards(Updatable);
            var counted = new ManualResetEventSlim();
            ulong count = 0;
            FirmwareUpdater.DiskCountChanged_T changed = c => { count = (ulong)c; counted.Set(); };
            Updater.SubscribeToDiskCountChangedEvent(changed);
            Assert.True(Updater.StartDiskMonitor());
            try
            {
                PlugCards(Updatable, NoImage);

                // The timeout keeps a missed callback from hanging the test run.
                Assert.True(counted.Wait(TimeSpan.FromSeconds(5)));
                Assert.Equal(2UL, count);
            }
            finally
            {
                // Stopping and unsubscribing in finally keeps later tests from getting callbacks
                // into this finished test.
                Assert.True(Updater.StopDiskMonitor());
                Updater.UnsubscribeFromDiskCountChangedEvent();
                GC.KeepAlive(changed);
            }
        }

        [Fact]
        public void Card_flags_are_answered_per_card_and_refused_for_a_missing_card()
        {
            PlugCards(Updatable, NoImage);
            // Both start true, so a false result proves the call wrote through the ref.
            bool readOnly = true, destructive = true;

            Assert.True(Updater.diskIsReadOnly(0, ref readOnly));
            Assert.False(readOnly);
            Assert.True(Updater.updateChainIsDestructive(0, ref destructive));
            Assert.False(destructive);
            Assert.True(Updater.diskIsNVMeDisk(0));

            Assert.True(Updater.diskIsReadOnly(1, ref readOnly));
            Assert.True(readOnly);
            Assert.True(Updater.updateChainIsDestructive(1, ref destructive));
            Assert.True(destructive);
            Assert.False(Updater.diskIsNVMeDisk(1));

            // Index 2 has no card: each call returns false.
            Assert.False(Updater.diskIsReadOnly(2, ref readOnly));
            Assert.False(Updater.updateChainIsDestructive(2, ref destructive));
            Assert.False(Updater.diskIsNVMeDisk(2));
        }
    }
}
