// Stand-in for GeoFramework's Speed, which no registry serves: a speed in one of a few units,
// or Empty when there is no reading; written from the calls GPSmeter_core makes.
using System;
using System.Globalization;

namespace GeoFramework
{
	public enum SpeedUnit { MetersPerSecond, KilometersPerHour, KilometersPerSecond, Knots, StatuteMilesPerHour, FeetPerSecond }

	public struct Speed
	{
		/// <summary>No reading: IsEmpty is true and Value is 0.</summary>
		public static readonly Speed Empty = new Speed();
		/// <summary>A reading of 0 m/s.</summary>
		public static readonly Speed AtRest = new Speed(0, SpeedUnit.MetersPerSecond);

		private double value;
		private SpeedUnit units;
		private bool hasValue;

		public Speed(double value, SpeedUnit units)
		{
			this.value = value;
			this.units = units;
			hasValue = true;
		}

		public double Value { get { return value; } }
		public SpeedUnit Units { get { return units; } }
		public bool IsEmpty { get { return !hasValue; } }

		private static double MetersPerSecondPer(SpeedUnit unit)
		{
			switch (unit)
			{
				case SpeedUnit.KilometersPerHour: return 1000.0 / 3600.0;
				case SpeedUnit.KilometersPerSecond: return 1000.0;
				case SpeedUnit.Knots: return 1852.0 / 3600.0;
				case SpeedUnit.StatuteMilesPerHour: return 1609.344 / 3600.0;
				case SpeedUnit.FeetPerSecond: return 0.3048;
				default: return 1.0;
			}
		}

		public Speed ToUnitType(SpeedUnit unit)
		{
			Speed s = new Speed(value * MetersPerSecondPer(units) / MetersPerSecondPer(unit), unit);
			s.hasValue = hasValue;
			return s;
		}

		public Speed ToMetersPerSecond() { return ToUnitType(SpeedUnit.MetersPerSecond); }
		public Speed ToKilometersPerHour() { return ToUnitType(SpeedUnit.KilometersPerHour); }
		public Speed ToKilometersPerSecond() { return ToUnitType(SpeedUnit.KilometersPerSecond); }
		public Speed ToKnots() { return ToUnitType(SpeedUnit.Knots); }
		public Speed ToStatuteMilesPerHour() { return ToUnitType(SpeedUnit.StatuteMilesPerHour); }
		public Speed ToFeetPerSecond() { return ToUnitType(SpeedUnit.FeetPerSecond); }

		/// <summary>Metric units stay as they are; feet per second become metres per second, and
		/// miles or knots an hour become kilometres per hour.</summary>
		public Speed ToMetricUnitType()
		{
			switch (units)
			{
				case SpeedUnit.FeetPerSecond: return ToMetersPerSecond();
				case SpeedUnit.Knots:
				case SpeedUnit.StatuteMilesPerHour: return ToKilometersPerHour();
				default: return this;
			}
		}

		public override string ToString()
		{
			return value.ToString(CultureInfo.CurrentCulture) + " " + units;
		}
	}
}
