// Stand-in for GeoFramework's Latitude, which no registry serves: an angle in decimal degrees,
// north positive; written from the calls GPSmeter_core makes.
using System;
using System.Globalization;

namespace GeoFramework
{
	public struct Latitude
	{
		public static readonly Latitude Empty = new Latitude(0);

		private double decimalDegrees;

		public Latitude(double decimalDegrees)
		{
			this.decimalDegrees = decimalDegrees;
		}

		public double DecimalDegrees { get { return decimalDegrees; } }

		public static bool operator <=(Latitude a, Latitude b) { return a.decimalDegrees <= b.decimalDegrees; }
		public static bool operator >=(Latitude a, Latitude b) { return a.decimalDegrees >= b.decimalDegrees; }

		public override string ToString()
		{
			return Math.Abs(decimalDegrees).ToString("0.000000", CultureInfo.InvariantCulture) + "°" + (decimalDegrees < 0 ? "S" : "N");
		}
	}
}
