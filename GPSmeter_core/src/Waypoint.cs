using System;
using System.Drawing;
using System.Security;
using GeoFramework;

namespace GPSmeter_core
{
	/// <summary>
	/// A named position with an optional image, saved as a .wyp file in the waypoints folder
	/// </summary>
	public class Waypoint
	{
		public enum Exporters { KML, CSV, GPX }

		private string filename = "";
		public DateTime Created;
		public string Name = "";
		public string Description = "";
		public Latitude Latitude = Latitude.Empty;
		public Longitude Longitude = Longitude.Empty;
		public Distance Altitude = Distance.Empty;
		public Image Image = null;

		/// <summary>
		/// Waypoint from GPS fix: named by its creation time, described by the position when one
		/// is known.
		/// </summary>
		public Waypoint() : this(GPSinterface.CurrentPosition3D)
		{
		}

		private Waypoint(Position3D fix) : this(fix, "", (fix == null) ? "" : fix.ToString())
		{
			Name = Created.ToString();
		}

		public Waypoint(Position3D position, string name, string description)
		{
			Created = DateTime.Now;
			Name = name;
			Description = description;
			if (position != null)
			{
				Latitude = position.Latitude;
				Longitude = position.Longitude;
				Altitude = position.Altitude;
			}
		}

		/// <summary>
		/// By default a file named by the creation time in the waypoints folder
		/// </summary>
		public string Filename
		{
			get
			{
				if (filename.Trim().Length == 0)
					filename = Core.WaypointsPath + "\\" + Core.PrepareForSave(Created) + ".wyp";
				return filename;
			}
			set
			{
				filename = value;
			}
		}

		public Position Position
		{
			get
			{
				return new Position(Latitude, Longitude);
			}
		}

		/// <summary>
		/// Coordinates are written as longitude,latitude,altitude with dots, as in Measurement's
		/// KML export.
		/// </summary>
		public string ToKMLPlacemark()
		{
			return "<Placemark><name>" + SecurityElement.Escape(Name) + "</name><description>" + SecurityElement.Escape(Description)
				+ "</description><Point><coordinates>" + Longitude.DecimalDegrees.ToString().Replace(',', '.') + "," + Latitude.DecimalDegrees.ToString().Replace(',', '.')
				+ "," + Altitude.ToMeters().Value.ToString().Replace(',', '.') + "</coordinates></Point></Placemark>";
		}

		public string ToGPXWaypoint()
		{
			return "<wpt lat=\"" + Latitude.DecimalDegrees.ToString().Replace(',', '.') + "\" lon=\"" + Longitude.DecimalDegrees.ToString().Replace(',', '.')
				+ "\"><ele>" + Altitude.ToMeters().Value.ToString().Replace(',', '.') + "</ele><time>" + Created.ToUniversalTime().ToString("s") + "Z</time><name>"
				+ SecurityElement.Escape(Name) + "</name><desc>" + SecurityElement.Escape(Description) + "</desc></wpt>";
		}

		/// <summary>
		/// One line in the form of MeasurementPoint.ToStringCSV
		/// </summary>
		public string ToCSVRaw()
		{
			return Latitude.DecimalDegrees + ";" + Longitude.DecimalDegrees + ";" + Altitude.ToMeters().Value + ";\"" + Name.Replace("\"", "'") + "\";\""
				+ Description.Replace("\"", "'") + "\";\"" + Created.ToLongDateString() + " " + Created.ToLongTimeString() + "\"";
		}

		/// <summary>
		/// The same name at the same position (within a centimetre, what a text export keeps)
		/// </summary>
		public override bool Equals(object obj)
		{
			Waypoint other = obj as Waypoint;
			return other != null && other.Name == Name && Position.DistanceTo(other.Position).ToMeters().Value < 0.01;
		}

		public override int GetHashCode()
		{
			return Name.GetHashCode();
		}
	}
}
