using System;
using GeoFramework;
using GeoFramework.Gps;

namespace GPSmeter_core
{
	/// <summary>
	/// Connects the program to its GPS receiver on the port named by ConfigManager.GPS_COM and
	/// gives the values of the latest fix.
	/// </summary>
	public static class GPSinterface
	{
		/// <summary>
		/// Metres of horizontal error per unit of HDOP.
		/// </summary>
		private const double errorPerHdop = 5.0;

		public static NmeaInterpreter Interpreter = new NmeaInterpreter();

		public static void Start()
		{
			Interpreter.Start(ConfigManager.GPS_COM);
		}

		/// <summary>
		/// a fix of at least 2D whose HDOP is within the configured maximum
		/// </summary>
		public static bool GotFix2D
		{
			get
			{
				int mode = Interpreter.FixMode;
				bool fix = (mode == 0) ? Interpreter.FixQuality > 0 : mode >= 2;
				return fix && Interpreter.Position != null && Interpreter.Hdop <= ConfigManager.maxhdop;
			}
		}

		public static bool IsMoving
		{
			get
			{
				return GotFix2D && CurrentSpeed.Value > 0;
			}
		}

		public static Position CurrentPosition
		{
			get
			{
				return Interpreter.Position;
			}
		}

		public static Position3D CurrentPosition3D
		{
			get
			{
				return Interpreter.Position;
			}
		}

		public static Distance CurrentAltitude
		{
			get
			{
				Position3D p = Interpreter.Position;
				return (p == null) ? Distance.Empty : p.Altitude.ToMeters();
			}
		}

		/// <summary>
		/// in km/h; Speed.Empty without a fix
		/// </summary>
		public static Speed CurrentSpeed
		{
			get
			{
				return (Interpreter.Position == null) ? Speed.Empty : Interpreter.Speed.ToKilometersPerHour();
			}
		}

		public static double CurrentBearing
		{
			get
			{
				return Interpreter.Bearing;
			}
		}

		public static DateTime UtcDateTime
		{
			get
			{
				return Interpreter.UtcDateTime;
			}
		}

		public static Distance CurrentHorizontalPositionError
		{
			get
			{
				return (Interpreter.Position == null) ? Distance.Empty : new Distance(Interpreter.Hdop * errorPerHdop, DistanceUnit.Meters);
			}
		}
	}
}
