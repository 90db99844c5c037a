using System;
using System.IO;
using System.Threading;
using GeoFramework;
using GPSmeter_core;
using Xunit;

// The program's managers and settings are static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	static class Wait
	{
		/// <summary>Polls until the condition holds; false after the timeout.</summary>
		public static bool Until(Func<bool> condition, int milliseconds = 10000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			while (!condition())
			{
				if (DateTime.Now > end)
					return false;
				Thread.Sleep(50);
			}
			return true;
		}

		public static string Track
		{
			get { return Path.Combine(Core.Homepath, "track.nmea"); }
		}

		public static MeasurementPoint Point(double lat, double lon, double alt, double metersPerSecond, DateTime utc)
		{
			return new MeasurementPoint(new Position3D(new Latitude(lat), new Longitude(lon), new Distance(alt, DistanceUnit.Meters)),
				new Speed(metersPerSecond, SpeedUnit.MetersPerSecond), 90.0, utc);
		}

		/// <summary>An empty folder of the given name in the program's folder.</summary>
		public static string EmptyFolder(string path)
		{
			if (Directory.Exists(path))
				Directory.Delete(path, true);
			Directory.CreateDirectory(path);
			return path;
		}
	}
}
