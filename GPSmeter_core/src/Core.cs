using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace GPSmeter_core
{
	/// <summary>
	/// The program's folders and the text forms in which numbers, dates, time spans and strings
	/// are saved. The forms round-trip exactly under any culture: numbers and dates hold no comma,
	/// space, colon or slash, and strings keep no ';', quote or line break as themselves.
	/// </summary>
	public static class Core
	{
		/// <summary>
		/// the program's own folder, where the settings file lives
		/// </summary>
		public static string Homepath
		{
			get
			{
				return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			}
		}

		public static string MeasurementsPath
		{
			get
			{
				return Homepath + "\\Measurements";
			}
		}

		public static string WaypointsPath
		{
			get
			{
				return Homepath + "\\Waypoints";
			}
		}

		/// <summary>
		/// the owner's name, which the registration code is checked against
		/// </summary>
		public static string ReadOwnerinformation()
		{
			return Environment.UserName;
		}

		private const string dateFormat = "yyyy-MM-dd_HH-mm-ss-fffffff";
		private static readonly string[] escapes = { ";", "%3B", "'", "%27", "\"", "%22", "\r", "%0D", "\n", "%0A" };

		public static string PrepareForSave(double value)
		{
			return value.ToString("R", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The Kind follows as one letter: N (unspecified), U (UTC) or L (local).
		/// </summary>
		public static string PrepareForSave(DateTime value)
		{
			return value.ToString(dateFormat, CultureInfo.InvariantCulture) + "NUL"[(int)value.Kind];
		}

		public static string PrepareForSave(TimeSpan value)
		{
			return value.Ticks.ToString(CultureInfo.InvariantCulture);
		}

		public static string PrepareForSave(string value)
		{
			string s = value.Replace("%", "%25");
			for (int i = 0; i < escapes.Length; i += 2)
				s = s.Replace(escapes[i], escapes[i + 1]);
			return s;
		}

		public static double PrepareDoubleFromLoad(string value)
		{
			return Double.Parse(value.Trim(), CultureInfo.InvariantCulture);
		}

		public static int PrepareIntegerFromLoad(string value)
		{
			return (int)PrepareDoubleFromLoad(value);
		}

		public static DateTime PrepareDateTimeFromLoad(string value)
		{
			value = value.Trim();
			DateTime dt = DateTime.ParseExact(value.Substring(0, dateFormat.Length), dateFormat, CultureInfo.InvariantCulture);
			switch (value.Substring(dateFormat.Length))
			{
				case "U": return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
				case "L": return DateTime.SpecifyKind(dt, DateTimeKind.Local);
				default: return dt;
			}
		}

		public static TimeSpan PrepareTimeSpanFromLoad(string value)
		{
			return new TimeSpan(Int64.Parse(value.Trim(), CultureInfo.InvariantCulture));
		}

		public static string PrepareStringFromLoad(string value)
		{
			for (int i = escapes.Length - 2; i >= 0; i -= 2)
				value = value.Replace(escapes[i + 1], escapes[i]);
			return value.Replace("%25", "%");
		}
	}
}
