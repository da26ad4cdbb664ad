/*
 * Converts a value between two units of the same family, using factor tables with seconds as the
 * base for time and bytes as the base for memory.
 */
using System.Collections.Generic;
using System;

namespace PerfMonitor.Units
{

	public class Memory : IUnit
	{
		public const string BYTE = "BYTE";
		public const string KILOBYTE = "KB";
		public const string MEGABYTE = "MB";
		public const string GIGABYTE = "GB";

		/// <summary>
		/// Factors are expressed in bytes; 1 &lt;&lt; 30 equals 1073741824, which still fits in an
		/// int.
		/// </summary>
		private static readonly Dictionary<string, double> unitsDictionary = new Dictionary<string, double>()
		{
			{BYTE, 1},
			{KILOBYTE, 1 << 10},
			{MEGABYTE, 1 << 20},
			{GIGABYTE, 1 << 30}
		};

		#region IUnit implementation
		IDictionary<string, double> IUnit.Values
		{
			get { return unitsDictionary; }
		}
		#endregion
	}

	public class Time : IUnit
	{
		public const string HOUR = "hr";
		public const string MINUTE = "min";
		public const string SECOND = "s";
		public const string MILLISECOND = "ms";

		/// <summary>
		/// Factors are expressed in seconds.
		/// </summary>
		private static readonly Dictionary<string, double> unitsDictionary = new Dictionary<string, double>()
		{
			{HOUR, 3600},
			{MINUTE, 60},
			{SECOND, 1},
			{MILLISECOND, 1E-3}
		};

		#region IUnit implementation
		IDictionary<string, double> IUnit.Values
		{
			get { return unitsDictionary; }
		}
		#endregion
	}


	public class UnitsConverter
	{
		public const string TIME = "Time";
		public const string MEMORY = "Memory";

		/// <summary>
		/// The first family whose table holds both units is used; no unit name appears in more than
		/// one table.
		/// </summary>
		private static IDictionary<string, IUnit> converters = new Dictionary<string, IUnit>()
		{
			{ TIME, new Time() },
			{ MEMORY, new Memory() }
		};

		/// <summary>
		/// Example: 3 "GB" to "MB" gives 3 * 1073741824 / 1048576 = 3072. Identical strings return
		/// the value unchanged even if the unit is unknown; unknown units or a mix of families
		/// return false with 0; names are case-sensitive, so "kb" does not match "KB".
		/// </summary>
		public static bool TryConvert(double value, string fromUnit, string toUnit, out double convertedValue)
		{
			bool bConverted = false;
			convertedValue = 0;

			if (fromUnit == toUnit)
			{
				convertedValue = value;
				bConverted = true;
			}
			else
			{
				try
				{
					foreach (KeyValuePair<string, IUnit> pair in converters)
					{
						IDictionary<string, double> unitsDict = pair.Value.Values;
						if (unitsDict.ContainsKey(fromUnit) && unitsDict.ContainsKey(toUnit))
						{
							convertedValue = value * unitsDict[fromUnit] / unitsDict[toUnit];
							bConverted = true;
							break;
						}
					}
				}
				catch (Exception)
				{
					convertedValue = 0;
					bConverted = false;
				}
			}

			return bConverted;
		}
	}
}
