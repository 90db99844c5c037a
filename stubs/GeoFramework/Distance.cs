// Stand-in for GeoFramework's Distance, which no registry serves: a length in one of a few
// units, written from the calls GPSmeter_core makes.
using System;
using System.Globalization;

namespace GeoFramework
{
	public enum DistanceUnit { Meters, Kilometers, Feet, StatuteMiles, NauticalMiles }

	public struct Distance
	{
		public static readonly Distance Empty = new Distance(0, DistanceUnit.Meters);

		private double value;
		private DistanceUnit units;

		public Distance(double value, DistanceUnit units)
		{
			this.value = value;
			this.units = units;
		}

		public static Distance FromMeters(double meters)
		{
			return new Distance(meters, DistanceUnit.Meters);
		}

		public double Value { get { return value; } }
		public DistanceUnit Units { get { return units; } }

		private static double MetersPer(DistanceUnit unit)
		{
			switch (unit)
			{
				case DistanceUnit.Kilometers: return 1000.0;
				case DistanceUnit.Feet: return 0.3048;
				case DistanceUnit.StatuteMiles: return 1609.344;
				case DistanceUnit.NauticalMiles: return 1852.0;
				default: return 1.0;
			}
		}

		public Distance ToUnitType(DistanceUnit unit)
		{
			return new Distance(value * MetersPer(units) / MetersPer(unit), unit);
		}

		public Distance ToMeters() { return ToUnitType(DistanceUnit.Meters); }
		public Distance ToFeet() { return ToUnitType(DistanceUnit.Feet); }
		public Distance ToKilometers() { return ToUnitType(DistanceUnit.Kilometers); }
		public Distance ToNauticalMiles() { return ToUnitType(DistanceUnit.NauticalMiles); }
		public Distance ToStatuteMiles() { return ToUnitType(DistanceUnit.StatuteMiles); }

		public Distance Divide(double divisor) { return new Distance(value / divisor, units); }
		public Distance Multiply(double factor) { return new Distance(value * factor, units); }
		public Distance Subtract(Distance other) { return new Distance(value - other.ToUnitType(units).value, units); }

		public static Distance operator +(Distance a, Distance b) { return new Distance(a.value + b.ToUnitType(a.units).value, a.units); }
		public static Distance operator -(Distance a, Distance b) { return a.Subtract(b); }
		public static bool operator ==(Distance a, Distance b) { return a.ToMeters().value == b.ToMeters().value; }
		public static bool operator !=(Distance a, Distance b) { return !(a == b); }
		public static bool operator >=(Distance a, Distance b) { return a.ToMeters().value >= b.ToMeters().value; }
		public static bool operator <=(Distance a, Distance b) { return a.ToMeters().value <= b.ToMeters().value; }

		public override bool Equals(object obj) { return obj is Distance && this == (Distance)obj; }
		public override int GetHashCode() { return ToMeters().value.GetHashCode(); }

		public override string ToString()
		{
			return value.ToString(CultureInfo.CurrentCulture) + " " + units;
		}
	}
}
