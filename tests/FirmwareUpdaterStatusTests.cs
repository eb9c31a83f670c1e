/*
 * Checks the name and description lookups for update statuses. Defined values map to their enum
 * name and a readable description; a value the test treats as undefined gets no name and an
 * exception instead.
 */
using System;
using Xunit;

namespace fw_update_ui.Tests
{
    public class FirmwareUpdaterStatusTests
    {
        [Fact]
        public void Defined_statuses_have_a_name_and_a_description()
        {
            Assert.Equal("DiskNotSupported", FirmwareUpdater.getUpdateStatusString(FirmwareUpdateStatus.DiskNotSupported));
            Assert.Equal("DiskInRomMode", FirmwareUpdater.getUpdateStatusString(FirmwareUpdateStatus.DiskInRomMode));
            Assert.Equal("Disk not supported", FirmwareUpdater.getUpdateStatusDescription(FirmwareUpdateStatus.DiskNotSupported));
            Assert.Equal("No compatible firmware images found", FirmwareUpdater.getUpdateStatusDescription(FirmwareUpdateStatus.NoCompatibleImagesFound));
            Assert.Equal("Compatible firmware images found", FirmwareUpdater.getUpdateStatusDescription(FirmwareUpdateStatus.CompatibleImagesFound));
            Assert.Equal("Disk in ROM mode", FirmwareUpdater.getUpdateStatusDescription(FirmwareUpdateStatus.DiskInRomMode));
        }

        [Fact]
        public void Undefined_status_has_no_name_and_no_description()
        {
            var undefined = (FirmwareUpdateStatus)7;

            Assert.Null(FirmwareUpdater.getUpdateStatusString(undefined));
            // Assert.Throws matches the exact type, so the description lookup must throw a plain
            // Exception and not a subclass.
            Assert.Throws<Exception>(() => FirmwareUpdater.getUpdateStatusDescription(undefined));
        }
    }
}
