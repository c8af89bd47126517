/*
 * Runs a query for every instance of a WMI class once, in the constructor, and caches the results.
 * The getters then read one property from each cached object as strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace ValleTo.helper
{
	public class WmiInfo
	{
		private IEnumerable<ManagementObject> _managementObject;

		public IEnumerable<string> GetWmiProperties(string wmiProperty)
		{
			// Returns null if the query failed; OfType drops null and non-string values.
			return _managementObject?.Select(x => x.GetPropertyValue(wmiProperty)).OfType<string>().ToList();
		}
		
		public IEnumerable<string> GetWmiProperties(string wmiProperty, Func<ManagementObject, bool> filter)
		{
			return _managementObject?.Where(filter).Select(x => x.GetPropertyValue(wmiProperty)).OfType<string>().ToList();
		}

		public WmiInfo(string wmiClass)
		{
			using (var searcher = new ManagementObjectSearcher($"SELECT * FROM {wmiClass}"))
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
	}
}
