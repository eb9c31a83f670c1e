/*
 * Formats a byte count as an integer with a unit suffix, choosing the suffix table and the divisor
 * (1000 or 1024) independently; two wrappers fix both choices together.
 */
using System;

namespace fw_update_ui
{
    static class Utils
    {
        public static String HumanReadableSize(UInt64 size, Boolean si_suffixes, Boolean si_multiplier)
        {
            String[] suffixes = null;

            // http://www.physics.nist.gov/cuu/Units/binary.html
            String[] binaryPrefixes = { "bytes", "kB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };
            String[] IECPrefixes = { "bytes", "kiB", "MiB", "GiB", "TiB", "PiB", "EiB", "ZiB", "YiB" };

            // Select SI or IEC prefixes
            if (si_suffixes) suffixes = binaryPrefixes;
            else suffixes = IECPrefixes;

            // select 1000 or 1024 multiplier
            UInt64 div = (UInt64)(si_multiplier ? 1000 : 1024);

            UInt64 counter = 0;
            // Integer division truncates at each step. For example, 1536 with divisor 1024 gives
            // "1 kiB", and 1999 with divisor 1000 gives "1 kB". UInt64 allows at most six
            // divisions by 1000, so the index stays within the nine suffixes.
            while (size >= div && counter < (UInt64)suffixes.Length)
            {
                size /= div;
                counter += 1;
            }
            return String.Format("{0} {1}", size, suffixes[counter]);
        }

        /// <summary>
        /// Divides by 1024 and uses the kiB-style suffixes.
        /// </summary>
        public static String IECFormattedSize(UInt64 bytes)
        {
            return Utils.HumanReadableSize(bytes, false, false);
        }

        /// <summary>
        /// Divides by 1000 and uses the kB-style suffixes.
        /// </summary>
        public static String SIFormattedSize(UInt64 bytes)
        {
            return Utils.HumanReadableSize(bytes, true, true);
        }
    }
}
