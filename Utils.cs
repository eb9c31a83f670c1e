/*
 * Formats a byte count as a whole number with a unit suffix, dividing by 1000 or 1024 until the
 * value falls below that base; the two wrappers fix the SI and IEC choices.
 */
using System;

namespace fw_update_ui {
    static class Utils {
        public static string HumanReadableSize(UInt64 size, bool si_suffixes, bool si_multiplier)
        {
            string[] size_suffixes = null;

            string[] si_suffixes_ss = { "bytes", "kB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };
            string[] iec_suffixes_ss = { "bytes", "kiB", "MiB", "GiB", "TiB", "PiB", "EiB", "ZiB", "YiB" };

            // Suffix set and multiplier are chosen independently, so callers may mix them.
            if (si_suffixes)
            {
                size_suffixes = si_suffixes_ss;
            }
            else
            {
                size_suffixes = iec_suffixes_ss;
            }

            UInt64 multiplier = si_multiplier ? (UInt64)1000 : (UInt64)1024;
            UInt64 i = 0;

            // Each step truncates, e.g. 1536 with base 1024 gives 1 and i = 1, so "1 kiB".
            while (size >= multiplier && i < (UInt64)size_suffixes.Length) {
                size /= multiplier;
                i++;
            }

            return string.Format("{0} {1}", size, size_suffixes[i]);
        }

        public static string IECFormattedSize(UInt64 bytes)
        {
            return Utils.HumanReadableSize(bytes, false, false);
        }

        public static string SIFormattedSize(UInt64 bytes)
        {
            return Utils.HumanReadableSize(bytes, true, true);
        }
    }
}
