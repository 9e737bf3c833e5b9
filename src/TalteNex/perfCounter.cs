namespace TalteNex
{
    /// <summary>
    /// Reads the memory that is still free, for the low-memory stop of SegmentStartBytes.
    /// </summary>
    public class perfCounter
    {
        /// <summary>
        /// Returns the available physical memory in MB.
        /// </summary>
        public int Ram()
        {
            return (int)(new Microsoft.VisualBasic.Devices.ComputerInfo().AvailablePhysicalMemory / (1024 * 1024));
        }
    }
}
