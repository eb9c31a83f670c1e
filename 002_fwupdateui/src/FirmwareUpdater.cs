/*
 * Wraps a native firmware-update library through P/Invoke behind a lazily created singleton.
 * GetDisks asks the native side for a disk count and reads each index through GetDisk, which sizes
 * string buffers from native length queries and copies the out-values into a CFX_Disk. Monitoring,
 * updating and event subscription are thin pass-throughs to the library. Notifications come back
 * as cdecl callbacks that native code invokes. Init and Deinit only toggle the IsInitialized flag,
 * which no other member reads.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace fw_update_ui
{
    class FirmwareUpdater
    {
        // Singleton instance
        static FirmwareUpdater instance;

        // These functions need to match up with the windows driver 
        // interface shown in the project WindowsDriverInterface/interface.h

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern bool fwu_start_disk_monitor();

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern bool fwu_stop_disk_monitor();

        /// <summary>
        /// The index is the native disk index, the same value GetDisk stores in CFX_Disk.index.
        /// </summary>
        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern bool fwu_do_update(UInt32 index);

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern UInt32 fwu_get_disk_count();

        /// <summary>
        /// Each StringBuilder is passed as a writable buffer limited by its capacity. Without
        /// MarshalAs, the Boolean return value and the ref Boolean parameters are marshalled as
        /// 4-byte Win32 BOOL values.
        /// </summary>
        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern Boolean fwu_get_disk_info(UInt32 index,
            [In, Out] StringBuilder serialNumber,
            [In, Out] StringBuilder firmwareVersion,
            [In, Out] StringBuilder firmwareVersionLatest,
            ref int updatePathLength,
            [In, Out] StringBuilder modelName,
            ref int imageAvailability,
            ref int formFactor,
            ref Boolean upgrades,
            ref Boolean downgrades,
            ref Boolean latest,
            ref Boolean incomplete,
            ref UInt64 capacityBytes
        );

        /// <summary>
        /// These length queries set the StringBuilder capacities in GetDisk, so the native side
        /// knows how many characters each buffer can hold.
        /// </summary>
        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int fwu_get_nvme_serialnumber_len();

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int fwu_get_nvme_modelname_len();

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int fwu_get_nvme_firmware_version_len();

        // Delegate:
        // typedef void(*FWU_DiskCountChanged_F)(size_t count);
        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void fwu_subscribe_to_disk_count_changed_event([MarshalAs(UnmanagedType.FunctionPtr)] DiskCountChanged_T callback);

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void fwu_unsubscribe_from_disk_count_changed_event();

        /// <summary>
        /// The count is a UIntPtr so its width follows the native size_t on both 32-bit and 64-bit
        /// processes.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void DiskCountChanged_T(UIntPtr count);

        // Delegate:
        // typedef void(*FWU_UpdateStartd_F)();
        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void fwu_subscribe_to_update_started_event([MarshalAs(UnmanagedType.FunctionPtr)] UpdateStarted_T callback);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void UpdateStarted_T();

        // Delegate:
        // typedef void(*FWU_UpdateFinished_F)(bool success);
        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void fwu_subscribe_to_update_finished_event([MarshalAs(UnmanagedType.FunctionPtr)] UpdateFinished_T callback);

        /// <summary>
        /// I1 marshals success as a single byte, matching a C++ bool rather than a 4-byte BOOL.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void UpdateFinished_T([MarshalAs(UnmanagedType.I1)] Boolean success);

        // Delegate:
        // typedef void(*FWU_StatusChanged_F)(const char* message);
        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void fwu_subscribe_to_update_status_event([MarshalAs(UnmanagedType.FunctionPtr)] StatusChanged_T callback);

        /// <summary>
        /// LPStr converts the native null-terminated char* into a managed string before the
        /// delegate runs.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void StatusChanged_T([MarshalAsAttribute(UnmanagedType.LPStr)] string message);

        [DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int AddDllDirectory(string NewDirectory);

        [DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Auto, SetLastError = true)]
        static extern Boolean SetDefaultDllDirectories(UInt32 DirectoryFlags);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr GetModuleHandleW(String lpModuleName);

        /// <summary>
        /// Kept only by Init and Deinit; the native calls in this class do not check it.
        /// </summary>
        private Boolean IsInitialized { get; set; }

        // Public interface methods
        public Boolean Init()
        {
            // A repeated Init is a no-op that still reports success.
            if (this.IsInitialized) return true;

            this.IsInitialized = true;

            return true;
        }
        public Boolean Deinit()
        {
            // Deinit on an uninitialised instance also returns true, so both calls are idempotent.
            if (!this.IsInitialized) return true;

            Boolean retVal = true;
            this.IsInitialized = false;
            return retVal;
        }

        /// <summary>
        /// Reads the count once and then queries each index. If the disk set changes between the
        /// two calls, a query may fail and that index is skipped.
        /// </summary>
        public List<CFX_Disk> GetDisks()
        {
            UInt32 count = fwu_get_disk_count();
            List<CFX_Disk> disks = new List<CFX_Disk>();
            for (UInt32 i = 0; i < count; i++)
            {
                CFX_Disk? disk = GetDisk(i);
                // Failed reads come back as null and are dropped, so list positions can differ
                // from native indices. For example, with a count of 3 and index 1 failing,
                // position 1 holds the disk at index 2.
                if (disk != null) disks.Add((CFX_Disk)disk);
            }
            return disks;
        }

        /// <summary>
        /// Returns null when the native query fails, and otherwise returns a fully populated disk
        /// tagged with its index.
        /// </summary>
        public CFX_Disk? GetDisk(UInt32 index)
        {
            CFX_Disk disk = new CFX_Disk();

            var serialNumber = new StringBuilder(fwu_get_nvme_serialnumber_len());
            var firmwareVersion = new StringBuilder(fwu_get_nvme_firmware_version_len());
            // The latest-version buffer uses the same length query as the current firmware
            // version.
            var firmwareVersionLatest = new StringBuilder(fwu_get_nvme_firmware_version_len());
            var updatePathLength = 0;
            var modelName = new StringBuilder(fwu_get_nvme_modelname_len());
            UInt64 capacityBytes = 0;
            Int32 imageAvailability = 0;
            Int32 formFactor = 0;
            Boolean upgrades = false;
            Boolean downgrades = false;
            Boolean latest = false;
            Boolean incomplete = false;

            // All output arguments are written by the native call; on failure their contents are
            // ignored.
            if (!fwu_get_disk_info(index, serialNumber, firmwareVersion, firmwareVersionLatest, ref updatePathLength, modelName, ref imageAvailability, ref formFactor, ref upgrades, ref downgrades, ref latest, ref incomplete, ref capacityBytes))
            {
                System.Console.WriteLine(String.Format("Failed to get info for disk at index {0} - skipping for now!", index));
                return null;
            }
            disk.serialNumber = serialNumber.ToString();
            disk.firmwareVersion = firmwareVersion.ToString();
            disk.firmwareVersionLatest = firmwareVersionLatest.ToString();
            disk.updatePathLength = updatePathLength;
            disk.modelName = modelName.ToString();
            disk.capacityBytes = capacityBytes;
            // These casts accept any integer, including values with no named member.
            // getUpdateStatusDescription throws for such a status.
            disk.imageAvailability = (FirmwareUpdateStatus)imageAvailability;
            disk.formFactor = (FormFactor)formFactor;
            disk.upgrades = upgrades;
            disk.downgrades = downgrades;
            disk.latest = latest;
            disk.incomplete = incomplete;
            disk.index = index;
            return disk;
        }

        /// <summary>
        /// Enum.GetName returns null for a value with no named member, so callers may receive null.
        /// </summary>
        public static string getUpdateStatusString(FirmwareUpdateStatus status)
        {
            return Enum.GetName(typeof(FirmwareUpdateStatus), status);
        }

        public static string getUpdateStatusDescription(FirmwareUpdateStatus status)
        {
            switch (status)
            {
                case FirmwareUpdateStatus.DiskNotSupported:
                    return "Disk not supported";
                case FirmwareUpdateStatus.NoCompatibleImagesFound:
                    return "No compatible firmware images found";
                case FirmwareUpdateStatus.CompatibleImagesFound:
                    return "Compatible firmware images found";
                case FirmwareUpdateStatus.DiskInRomMode:
                    return "Disk in ROM mode";
                // Any value outside 0 to 3 falls through to this exception rather than returning
                // text.
                default:
                    throw new Exception("Invalid FirmwareUpdateStatus enum value");
            }
        }

        /// <summary>
        /// Returns the native result directly; no managed state tracks whether the monitor is
        /// running.
        /// </summary>
        public Boolean StartDiskMonitor()
        {
            return fwu_start_disk_monitor();
        }
        public Boolean StopDiskMonitor()
        {
            return fwu_stop_disk_monitor();
        }

        /// <summary>
        /// Only a function pointer reaches native code and this wrapper stores no reference to the
        /// delegate, so the caller must keep the delegate alive for the whole subscription or it
        /// may be garbage-collected.
        /// </summary>
        public void SubscribeToDiskCountChangedEvent(DiskCountChanged_T changed_F)
        {
            fwu_subscribe_to_disk_count_changed_event(changed_F);
        }

        /// <summary>
        /// This clears only the disk-count subscription; the class has no unsubscribe calls for the
        /// update-finished or status events.
        /// </summary>
        public void UnsubscribeFromDiskCountChangedEvent()
        {
            fwu_unsubscribe_from_disk_count_changed_event();
        }

        /// <summary>
        /// The same lifetime rule applies: the caller must keep finished_F referenced while it is
        /// subscribed.
        /// </summary>
        public void SubscribeToUpdateFinishedEvent(UpdateFinished_T finished_F)
        {
            fwu_subscribe_to_update_finished_event(finished_F);
        }

        public void SubscribeToUpdateStatusEvent(StatusChanged_T status_F)
        {
            fwu_subscribe_to_update_status_event(status_F);
        }

        /// <summary>
        /// Pass CFX_Disk.index here, not a position in the GetDisks list, because skipped disks
        /// shift positions.
        /// </summary>
        public Boolean DoUpdate(UInt32 index)
        {
            return fwu_do_update(index);
        }

        // Private constructor for singleton
        private FirmwareUpdater()
        {
            this.IsInitialized = false;
        }

        // Singleton stuff
        public static FirmwareUpdater Instance
        {
            get
            {
                // Created on first access; nothing here locks, so the first access from two
                // threads at once could create two instances.
                if (instance == null)
                {
                    instance = new FirmwareUpdater();
                }
                return instance;
            }
        }
    }
}
