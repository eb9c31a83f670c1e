/*
 * Wraps a native firmware-update library for disk drives behind one shared object: static extern
 * declarations bind its C-style entry points, and the public methods forward to them, adding only
 * buffer setup and field copying. GetDisks asks the library for a disk count, then calls GetDisk
 * for each index from zero upward. GetDisk sizes text buffers from the library's NVMe field-length
 * queries, fills them in one disk-info call and copies the results into a CFX_Disk. Callers reach
 * the object through Instance, can start the disk monitor, register delegates for disk-count,
 * status and finish events, and start an update for a disk by its index. IsInitialized is the only
 * state the object keeps, and only Init and Deinit change it after construction.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace fw_update_ui
{
    class FirmwareUpdater
    {
        /// <summary>
        /// Backing field for Instance; it stays null until the first read of that property creates
        /// the object.
        /// </summary>
        private static FirmwareUpdater instance;

        #region DLL_IMPORTS_AND_WRAPPERS

        /// <summary>
        /// Every library import uses the Cdecl convention, so the declared parameter types and
        /// their order must match the native exports, because a mismatch is not caught at compile
        /// time.
        /// </summary>
        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool fwu_start_disk_monitor();

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool fwu_stop_disk_monitor();

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool fwu_do_update(UInt32 index);

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UInt32 fwu_get_disk_count();

        /// <summary>
        /// The StringBuilder arguments are buffers the library writes text into, with capacities
        /// taken from the length queries below. The ref arguments receive the numbers and flags,
        /// which GetDisk later casts into enums.
        /// </summary>
        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool fwu_get_disk_info(UInt32 index, 
                                                     [Out, In] StringBuilder serialNumber, 
                                                     [Out, In] StringBuilder firmwareVersion,
                                                     [Out, In] StringBuilder firmwareVersionLatest,
                                                     ref int updatePathLength,
                                                     [Out, In] StringBuilder modelName,
                                                     ref int imageAvailability,
                                                     ref int formFactor,
                                                     ref bool upgrades,
                                                     ref bool downgrades,
                                                     ref bool latest,
                                                     ref bool incomplete,
                                                     ref UInt64 capacityBytes);

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool fwu_get_disk_is_readonly(UInt32 index, ref bool ro);

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool fwu_is_nvme_disk(UInt32 index);

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool fwu_firmware_update_path_contains_quirk_destructive(UInt32 index, ref bool destructive);

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int fwu_get_nvme_serialnumber_len();

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int fwu_get_nvme_modelname_len();

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int fwu_get_nvme_firmware_version_len();

        /// <summary>
        /// The delegate is marshaled as a native function pointer, so the library can call managed
        /// code with the signatures declared under DLL_CALLBACKS.
        /// </summary>
        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void fwu_subscribe_to_disk_count_changed_event([MarshalAs(UnmanagedType.FunctionPtr)] DiskCountChanged_T callback);

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void fwu_unsubscribe_from_disk_count_changed_event();

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void fwu_subscribe_to_update_started_event([MarshalAs(UnmanagedType.FunctionPtr)] UpdateStarted_T callback);

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void fwu_subscribe_to_update_finished_event([MarshalAs(UnmanagedType.FunctionPtr)] UpdateFinished_T callback);

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void fwu_subscribe_to_update_status_event([MarshalAs(UnmanagedType.FunctionPtr)] StatusChanged_T callback);

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool fwu_on_windows11();

        /// <summary>
        /// Windows loader functions from kernel32 for adding a DLL search directory, setting the
        /// default search order and looking up an already loaded module by name.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int AddDllDirectory(string NewDirectory);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool SetDefaultDllDirectories(uint DirectoryFlags);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandleW(string lpModuleName);

        #endregion

        #region DLL_CALLBACKS

        /// <summary>
        /// The disk count arrives as a pointer-sized unsigned integer, not as the UInt32 that
        /// fwu_get_disk_count returns.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void DiskCountChanged_T(UIntPtr count);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void UpdateStarted_T();

        /// <summary>
        /// success is marshaled as a one-byte bool rather than the default four-byte Win32 BOOL.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void UpdateFinished_T([MarshalAs(UnmanagedType.I1)] bool success);

        /// <summary>
        /// The message arrives as an ANSI C string and is converted to a managed string before the
        /// delegate runs.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void StatusChanged_T([MarshalAs(UnmanagedType.LPStr)] string message);

        #endregion

        /// <summary>
        /// Apart from Init and Deinit, nothing in this class reads it, so the native calls run
        /// whether or not Init was called.
        /// </summary>
        private bool IsInitialized { get; set; }

        /// <summary>
        /// Returns true in every case; a second call finds the flag already set and changes
        /// nothing.
        /// </summary>
        public bool Init()
        {
            // Already initialized -> Return
            if (IsInitialized)
            {
                return true;
            }

            IsInitialized = true;
            return true;
        }

        /// <summary>
        /// Returns true whether or not Init ran; it only clears the flag and makes no native call.
        /// </summary>
        public bool Deinit()
        {
            if (!IsInitialized)
            {
                return true;
            }

            // Free
            IsInitialized = false;

            return true;
        }

        /// <summary>
        /// Walks the indices from zero to count minus one. A disk whose info call fails is left out
        /// instead of ending the loop, so the list can be shorter than count, and each CFX_Disk
        /// keeps its own index for later calls. For example, with a count of 3 where index 1 fails,
        /// the result holds the disks with indices 0 and 2.
        /// </summary>
        public List<CFX_Disk> GetDisks()
        {
            // The count is read once, so a change in the number of disks while the loop runs does
            // not change how many indices it visits.
            UInt32 count = fwu_get_disk_count();
            List<CFX_Disk> disks = new List<CFX_Disk>();

            for (UInt32 index = 0; index < count; ++index)
            {
                CFX_Disk? diskContent = GetDisk(index);
                if (diskContent.HasValue)
                {
                    disks.Add((CFX_Disk)diskContent);
                }
            }

            return disks;
        }

        /// <summary>
        /// Returns null after logging to the console when the native info call reports failure.
        /// Otherwise it returns a filled CFX_Disk whose index is the argument.
        /// </summary>
        public CFX_Disk? GetDisk(UInt32 index)
        {
            CFX_Disk disk = new CFX_Disk();

            // Buffer capacities come from the library's NVMe field-length queries, which run again
            // on every call.
            int snLen = fwu_get_nvme_serialnumber_len();
            StringBuilder serialNumber = new StringBuilder(snLen);

            int fwvLen = fwu_get_nvme_firmware_version_len();
            StringBuilder firmwareVersion = new StringBuilder(fwvLen);

            // The latest-version buffer reuses the firmware-version length, since both hold
            // version strings.
            StringBuilder firmwareVersionLatest = new StringBuilder(fwvLen);
            // The numeric and flag outputs start at zero or false, so they keep those values if
            // the library does not write them.
            int updatePathLength = 0;

            int mnLen = fwu_get_nvme_modelname_len();
            StringBuilder modelName = new StringBuilder(mnLen);

            UInt64 capacityBytes = 0;
            int imageAvailability = 0;
            int formFactor = 0;

            bool upgrades = false;
            bool downgrades = false;
            bool latest = false;
            bool incomplete = false;

            if (!fwu_get_disk_info(index,
                                   serialNumber,
                                   firmwareVersion,
                                   firmwareVersionLatest,
                                   ref updatePathLength,
                                   modelName,
                                   ref imageAvailability,
                                   ref formFactor,
                                   ref upgrades,
                                   ref downgrades,
                                   ref latest,
                                   ref incomplete,
                                   ref capacityBytes))
            {
                System.Console.WriteLine($"Failed to get info for disk at index {index} - skipping for now!");
                return null;
            }

            // Return
            disk.serialNumber = serialNumber.ToString();
            disk.firmwareVersion = firmwareVersion.ToString();
            disk.firmwareVersionLatest = firmwareVersionLatest.ToString();
            disk.updatePathLength = updatePathLength;
            disk.modelName = modelName.ToString();
            disk.capacityBytes = capacityBytes;
            // The integer codes are cast without a range check, so a code with no matching member
            // still becomes an enum value; getUpdateStatusDescription throws on such a value.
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
        /// The bool result is the native call's own return value, and the read-only answer comes
        /// back through ro.
        /// </summary>
        public bool diskIsReadOnly(UInt32 index, ref bool ro)
        {
            return fwu_get_disk_is_readonly(index, ref ro);
        }

        public bool diskIsNVMeDisk(UInt32 index)
        {
            return fwu_is_nvme_disk(index);
        }

        /// <summary>
        /// The same pattern as diskIsReadOnly: the return value comes from the native call, and the
        /// answer is written into destructive.
        /// </summary>
        public bool updateChainIsDestructive(UInt32 index, ref bool destructive)
        {
            return fwu_firmware_update_path_contains_quirk_destructive(index, ref destructive);
        }

        /// <summary>
        /// Returns the member's name; for a value with no named member, Enum.GetName returns null.
        /// </summary>
        public static string getUpdateStatusString(FirmwareUpdateStatus status)
        {
            return Enum.GetName(typeof(FirmwareUpdateStatus), status);
        }

        /// <summary>
        /// Maps the four listed statuses to display text and throws for any other value, including
        /// a code cast from the library that matches no member.
        /// </summary>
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
                default:
                    throw new Exception("Invalid FirmwareUpdateStatus enum value");
            }
        }

        public bool StartDiskMonitor()
        {
            return fwu_start_disk_monitor();
        }

        public bool StopDiskMonitor()
        {
            return fwu_stop_disk_monitor();
        }

        /// <summary>
        /// Passes the delegate straight to the library as a function pointer.
        /// </summary>
        public void SubscribeToDiskCountChangedEvent(DiskCountChanged_T changed_F)
        {
            fwu_subscribe_to_disk_count_changed_event(changed_F);
        }

        public void UnsubscribeFromDiskCountChangedEvent()
        {
            fwu_unsubscribe_from_disk_count_changed_event();
        }

        public void SubscribeToUpdateFinishedEvent(UpdateFinished_T finished_F)
        {
            fwu_subscribe_to_update_finished_event(finished_F);
        }

        public void SubscribeToUpdateStatusEvent(StatusChanged_T status_F)
        {
            fwu_subscribe_to_update_status_event(status_F);
        }

        /// <summary>
        /// The index is the one GetDisk stored in CFX_Disk.index, so it must be a library disk
        /// index, not a position in the list that GetDisks returns.
        /// </summary>
        public bool DoUpdate(UInt32 index)
        {
            return fwu_do_update(index);
        }

        /// <summary>
        /// The operating-system check is answered by the native library, not by the .NET runtime.
        /// </summary>
        public bool OnWindows11()
        {
            return fwu_on_windows11();
        }

        /// <summary>
        /// Private constructor
        /// </summary>
        private FirmwareUpdater()
        {
            // Starts uninitialized; because the constructor is private, only Instance creates the
            // object.
            IsInitialized = false;
        }

        /// <summary>
        /// Access to singleton instance
        /// </summary>
        public static FirmwareUpdater Instance
        {
            get
            {
                // Creates the object on the first access and returns that same object on every
                // later one.
                if (instance == null)
                {
                    instance = new FirmwareUpdater();
                }
                return instance;
            }
        }
    }
}
