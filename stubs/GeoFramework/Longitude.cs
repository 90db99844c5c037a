// Stand-in for GeoFramework's Longitude, which no registry serves: an angle in decimal degrees,
// east positive; written from the calls GPSmeter_core makes.
using System;
using System.Globalization;

namespace GeoFramework
{
	public struct Longitude
	{
		public static readonly Longitude Empty = new Longitude(0);

		private double decimalDegrees;

		public Longitude(double decimalDegrees)
		{
			this.decimalDegrees = decimalDegrees;
		}

		public double DecimalDegrees { get { return decimalDegrees; } }

		public static bool operator <=(Longitude a, Longitude b) { return a.decimalDegrees <= b.decimalDegrees; }
		public static bool operator >=(Longitude a, Longitude b) { return a.decimalDegrees >= b.decimalDegrees; }

		public override string ToString()
		{
			return Math.Abs(decimalDegrees).ToString("0.000000", CultureInfo.InvariantCulture) + "°" + (decimalDegrees < 0 ? "W" : "E");
		}
	}
}
