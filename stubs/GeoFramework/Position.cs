// Stand-in for GeoFramework's Position, which no registry serves: a point on a spherical earth,
// with great-circle distances and destinations; written from the calls GPSmeter_core makes.
using System;

namespace GeoFramework
{
	public class Position
	{
		/// <summary>Mean earth radius in metres.</summary>
		private const double EarthRadius = 6371008.8;
		private const double Rad = Math.PI / 180.0;

		public static readonly Position Empty = new Position(Latitude.Empty, Longitude.Empty);

		private Latitude latitude;
		private Longitude longitude;

		public Position(Latitude latitude, Longitude longitude)
		{
			this.latitude = latitude;
			this.longitude = longitude;
		}

		public Position(Longitude longitude, Latitude latitude) : this(latitude, longitude)
		{
		}

		public Latitude Latitude { get { return latitude; } }
		public Longitude Longitude { get { return longitude; } }

		/// <summary>The point reached by going the given distance from here along the given
		/// bearing (degrees clockwise from north).</summary>
		public Position TranslateTo(double bearing, Distance distance)
		{
			double d = distance.ToMeters().Value / EarthRadius, b = bearing * Rad;
			double lat1 = latitude.DecimalDegrees * Rad, lon1 = longitude.DecimalDegrees * Rad;
			double lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(d) + Math.Cos(lat1) * Math.Sin(d) * Math.Cos(b));
			double lon2 = lon1 + Math.Atan2(Math.Sin(b) * Math.Sin(d) * Math.Cos(lat1), Math.Cos(d) - Math.Sin(lat1) * Math.Sin(lat2));
			return new Position(new Latitude(lat2 / Rad), new Longitude(lon2 / Rad));
		}

		/// <summary>Great-circle distance (haversine), in metres.</summary>
		public Distance DistanceTo(Position other)
		{
			double lat1 = latitude.DecimalDegrees * Rad, lat2 = other.latitude.DecimalDegrees * Rad;
			double dLat = lat2 - lat1, dLon = (other.longitude.DecimalDegrees - longitude.DecimalDegrees) * Rad;
			double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
			return Distance.FromMeters(2 * EarthRadius * Math.Asin(Math.Min(1.0, Math.Sqrt(h))));
		}

		public override string ToString()
		{
			return latitude + " " + longitude;
		}
	}

	public class Position3D : Position
	{
		private Distance altitude;

		public Position3D(Latitude latitude, Longitude longitude, Distance altitude) : base(latitude, longitude)
		{
			this.altitude = altitude;
		}

		public Distance Altitude { get { return altitude; } }

		public override string ToString()
		{
			return base.ToString() + " " + Math.Round(altitude.ToMeters().Value, 1) + " m";
		}
	}
}
