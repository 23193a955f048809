using System;

namespace MHLab.Patch.Core.Client.IO
{
    /// <summary>
    /// Default worker count derived from logical CPU count, clamped to a minimum and maximum.
    /// </summary>
    public static class DownloadWorkerCount
    {
        private const int DefaultMin = 4;
        private const int DefaultMax = 48;
        private const int DefaultPerCpu = 2;

        /// <summary>
        /// Logical CPUs times the multiplier, clamped. 8 CPUs gives 16, 1 CPU gives 2 raised to 4,
        /// and 32 CPUs gives 64 capped to 48. If min exceeds max, max wins.
        /// </summary>
        public static int Recommended(int minWorkers = DefaultMin, int maxWorkers = DefaultMax, int multiplierPerLogicalCpu = DefaultPerCpu) {
            var n = Environment.ProcessorCount;
            if (n < 1) {
                n = 1;
            }

            var r = n * multiplierPerLogicalCpu;
            if (r < minWorkers) {
                r = minWorkers;
            }

            if (r > maxWorkers) {
                r = maxWorkers;
            }

            return r;
        }
    }
}
