/*
 * Runs one WMI query for every instance of the given class when constructed and keeps the results
 * in memory, so callers can read a single property across all instances as strings, optionally
 * filtered.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace ValleTo
{
    public class HardInfo
    {
        /// <summary>
        /// Null when the query threw, in which case both getters return null rather than an empty
        /// sequence.
        /// </summary>
        private readonly IEnumerable<ManagementObject> _managementObject;

        /// <summary>
        /// Example: HardInfo hardInfo = new HardInfo("WIN32_SystemEnclosure");
        /// </summary>
        public HardInfo(string wmiClass)
        {
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM " + wmiClass))
            {
                try
                {
                    // Read at once, so a failed query lands in the catch and not in a getter.
                    using (ManagementObjectCollection collection = searcher.Get())
                    {
                        _managementObject = collection.Cast<ManagementObject>().ToList();
                    }
                }
                catch
                {
                    _managementObject = null;
                }
            }
        }

        public IEnumerable<string> GetWmiProperties(string wmiProperty)
        {
            // OfType drops instances whose value is null or not a string, so numeric properties
            // yield nothing.
            return _managementObject?.Select(x => x.GetPropertyValue(wmiProperty)).OfType<string>();
        }
        public IEnumerable<string> GetWmiProperties(string wmiProperty, System.Func<ManagementObject, bool> filter)
        {
            // The filter picks instances before the property is read.
            return _managementObject?.Where(filter).Select(x => x.GetPropertyValue(wmiProperty)).OfType<string>();
        }
    }
}
