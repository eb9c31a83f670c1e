/*
 * Defines the per-disk record that FirmwareUpdater fills from the native disk query, plus the two
 * enums it casts from raw native integers, so each numeric value here must match the integer the
 * native side reports.
 */
using System;

namespace fw_update_ui
{
    /// <summary>
    /// Underlying uint values are explicit because GetDisk casts native integers straight to this
    /// type; 0 through 3 are the only named states.
    /// </summary>
    public enum FirmwareUpdateStatus : uint
    {
        DiskNotSupported = 0,
        NoCompatibleImagesFound = 1,
        CompatibleImagesFound = 2,
        DiskInRomMode = 3
    }
    public enum FormFactor : uint
    {
        Unknown = 0,
        M2_2280 = 1,
        M2_22110 = 2,
        CFexpress = 3,
        CFexpressTypeA = 4,
        CFexpressTypeB = 5
    }
    /// <summary>
    /// A mutable value type, so a copy taken from a list is independent and changing its fields
    /// does not change the list entry.
    /// </summary>
    public struct CFX_Disk
    {
        public String serialNumber { get; set; }
        public String firmwareVersion { get; set; }
        public String firmwareVersionLatest { get; set; }
        public int updatePathLength { get; set; }
        public String modelName { get; set; }
        public UInt64 capacityBytes { get; set; }
        public FirmwareUpdateStatus imageAvailability { get; set; }
        public FormFactor formFactor { get; set; }
        public Boolean upgrades { get; set; }
        public Boolean downgrades { get; set; }
        public Boolean latest { get; set; }
        public Boolean incomplete { get; set; }
        public UInt32 index { get; set; }
        /// <summary>
        /// Capacity is printed as the raw byte count; Utils formats sizes for display.
        /// </summary>
        public override String ToString()
        {
            return "Serial number: " + serialNumber + "; Firmware version: " + firmwareVersion + "; " + String.Format("Model name: {0}; Capacity: {1}", modelName, capacityBytes);
        }
    }
}
