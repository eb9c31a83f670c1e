using System;

namespace fw_update_ui
{
    public enum FormFactor : UInt32
    {
        Unknown = 0x00,
        M2_2280 = 0x01,
        M2_22110 = 0x02,
        CFexpress = 0x03,
        CFexpressTypeA = 0x04,
        CFexpressTypeB = 0x05,
        CFexpressTypeC = 0x06,
    };

    /// <summary>
    /// Explicit values fix the number each status casts to and from, so renumbering members changes
    /// which name an integer maps to.
    /// </summary>
    public enum FirmwareUpdateStatus : UInt32
    {
        DiskNotSupported = 0x00, // the connected storage device may not be officially supported by the application
        NoCompatibleImagesFound = 0x01, // the connected storage device has detected that no new firmware update image is available
        CompatibleImagesFound = 0x02, // the connected storage device has detected a new firmware update image is available
        DiskInRomMode = 0x03, // the connected storage device is in ROM mode
    };

    // CFexpress Disk Encapsulation Structure
    public struct CFX_Disk
    {
        /// <summary>
        /// CFX_Disk is a struct, so assigning or passing it copies every property, and changing a
        /// copy leaves the original unchanged.
        /// </summary>
        public string serialNumber { get; set; }
        public string firmwareVersion { get; set; }
        public string firmwareVersionLatest { get; set; }
        public Int32 updatePathLength { get; set; }
        public string modelName { get; set; }
        public UInt64 capacityBytes { get; set; }
        public FirmwareUpdateStatus imageAvailability { get; set; }

        // attributes
        public FormFactor formFactor { get; set; }
        public bool upgrades { get; set; }
        public bool downgrades { get; set; }
        public bool latest { get; set; }
        public bool incomplete { get; set; }

        public UInt32 index { get; set; }

        public override string ToString()
        {
            // Capacity appears here as a raw byte count, not through the Utils size formatting.
            return "Serial number: " + this.serialNumber + "; Firmware version: " + this.firmwareVersion + "; " 
                + string.Format("Model name: {0}; Capacity: {1}", modelName, capacityBytes);
        }
    }
}
