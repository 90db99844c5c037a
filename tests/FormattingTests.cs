/*
 * Checks the text MeasurementsManager makes of coordinates, speeds, lengths and time spans against
 * fixed strings, switching the static ConfigManager settings that choose the unit or coordinate
 * system before each group of assertions. Those settings are shared by the whole program, so each
 * test puts them back in a finally block. The speed and length tests also pin the thread culture
 * to the invariant one so decimal points are predictable.
 */
using System;
using System.Globalization;
using System.Threading;
using GeoFramework;
using GPSmeter_core;
using Xunit;

namespace Tests
{
	public class FormattingTests
	{
		static readonly Position sydney = new Position(new Latitude(-33.75), new Longitude(151.25));
		static readonly Position rio = new Position(new Latitude(-22.9), new Longitude(-43.2));

		[Fact]
		public void PositionsInEveryCoordinateSystem()
		{
			ConfigManager.CoordinateSystems before = ConfigManager.CoordinateSystem;
			try
			{
				ConfigManager.CoordinateSystem = ConfigManager.CoordinateSystems.DecimalDegree;
				Assert.Equal("-33.750000°", MeasurementsManager.FormatLatitude(-33.75));
				Assert.Equal("-122.400000°", MeasurementsManager.FormatLongitude(-122.4));
				// 7.5 shows as 07.500000°, so latitudes are padded to two integer digits.
				Assert.Equal("07.500000°", MeasurementsManager.FormatLatitude(7.5));
				// A position prints longitude first, then latitude, with a space between when no
				// separator is passed.
				Assert.Equal("151.250000° -33.750000°", MeasurementsManager.FormatPosition(sydney));

				ConfigManager.CoordinateSystem = ConfigManager.CoordinateSystems.DegreeMinute;
				// 0.75° is 45 minutes, and the sign becomes the hemisphere letter: S here, and W
				// for the negative longitude below, where 0.5° gives 30'.
				Assert.Equal("33°45.000000'S", MeasurementsManager.FormatLatitude(-33.75));
				Assert.Equal("122°30.000000'W", MeasurementsManager.FormatLongitude(-122.5));

				ConfigManager.CoordinateSystem = ConfigManager.CoordinateSystems.DegreeMinuteSecond;
				// 151.25° gives 151°15'00.00''E and -33.75° gives 33°45'00.00''S, joined by the
				// separator passed in.
				Assert.Equal("151°15'00.00''E|33°45'00.00''S", MeasurementsManager.FormatPosition(sydney, "|"));
				Assert.Equal("43°12'00.00''W", MeasurementsManager.FormatLongitude(-43.2));

				ConfigManager.CoordinateSystem = ConfigManager.CoordinateSystems.UTM;
				string utm = MeasurementsManager.FormatPosition(sydney, "|");
				Assert.EndsWith("[56H]", utm);
				// Southern latitudes get the false northing of 10 000 km.
				Assert.InRange(Double.Parse(utm.Split(' ')[0], CultureInfo.CurrentCulture), 6200000, 6300000);

				ConfigManager.CoordinateSystem = ConfigManager.CoordinateSystems.Maidenhead;
				Assert.StartsWith("GG87", MeasurementsManager.FormatPosition(rio));
				Assert.Equal("", MeasurementsManager.FormatPosition(null));
			}
			finally
			{
				ConfigManager.CoordinateSystem = before;
			}
		}

		[Fact]
		public void SpeedsInEveryUnit()
		{
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
			Speed ten = new Speed(10, SpeedUnit.MetersPerSecond);
			// Each row holds the enum name, the expected text for 10 m/s and the short unit. For
			// example, 10 × 3.6 = 36.0 km/h, and 10 / 0.514 ≈ 19.4 is shown without decimals as 19
			// kts. A pace of 1000 m / 10 m/s = 100 s gives 01m40s per km, while 1609.3 m / 10 m/s
			// ≈ 160.9 s is shown as 02m40s, so the fraction of a second is dropped.
			string[,] expected = {
				{ "KilometersPerHour", "36.0 km/h", "km/h" }, { "KilometersPerSecond", "0.0 km/s", "km/s" },
				{ "Knots", "19 kts", "kts" }, { "StatuteMilesPerHour", "22.4 mph", "mph" },
				{ "FeetPerSecond", "32.8 ft/s", "ft/s" }, { "MetersPerSecond", "10.0 m/s", "m/s" },
				{ "MinutesPerKilometer", "01m40s/km", "min/km" }, { "MinutesPerMile", "02m40s/mi", "min/mi" },
				{ "NMPerHour", "22.4 mph", "mph" } };
			try
			{
				for (int i = 0; i < expected.GetLength(0); i++)
				{
					ConfigManager.SpeedUnit = (ConfigManager.SpeedUnits)Enum.Parse(typeof(ConfigManager.SpeedUnits), expected[i, 0]);
					Assert.Equal(expected[i, 1], MeasurementsManager.FormatSpeed(ten));
					Assert.StartsWith(MeasurementsManager.FormatSpeed_nounit(ten), expected[i, 1]);
					Assert.Equal(expected[i, 2], MeasurementsManager.GetSpeedUnit(false));
				}
				ConfigManager.SpeedUnit = ConfigManager.SpeedUnits.MinutesPerKilometer;
				// At rest a pace would be infinite; the formatter prints 0 instead.
				Assert.Equal("0 min/km", MeasurementsManager.FormatSpeed(Speed.AtRest));
				// Stored speed units keep their integers.
				Assert.Equal(7, (int)ConfigManager.SpeedUnits.MinutesPerMile);
			}
			finally
			{
				ConfigManager.SpeedUnit = ConfigManager.SpeedUnits.KilometersPerHour;
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		[Fact]
		public void LengthsInEverySystemAndTimespans()
		{
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
			try
			{
				// Lengths up to 9876 m stay in whole metres, while 12345 m switches to kilometres
				// with one decimal; the second argument of FormatLength toggles the unit text.
				ConfigManager.LenghtUnit = ConfigManager.LenghtUnits.metric;
				Assert.Equal("9876 m", MeasurementsManager.FormatLength(Distance.FromMeters(9876), true, false));
				Assert.Equal("12.3 km", MeasurementsManager.FormatLength(Distance.FromMeters(12345), true, false));
				Assert.Equal("km", MeasurementsManager.FormatLength_unitonly(Distance.FromMeters(12345), false));
				Assert.Equal("9876", MeasurementsManager.FormatLength(Distance.FromMeters(9876), false, false));

				ConfigManager.LenghtUnit = ConfigManager.LenghtUnits.statute;
				// 1000 m = 3280.8 ft rounds to 3281 ft, and 20000 m / 1609.344 ≈ 12.43 mi. The
				// boolean of FormatLength_unitonly picks the long name Miles.
				Assert.Equal("3281 ft", MeasurementsManager.FormatLength(Distance.FromMeters(1000), true, false));
				Assert.Equal("12.4 mi", MeasurementsManager.FormatLength(Distance.FromMeters(20000), true, false));
				Assert.Equal("Miles", MeasurementsManager.FormatLength_unitonly(Distance.FromMeters(20000), true));

				ConfigManager.LenghtUnit = ConfigManager.LenghtUnits.nautical;
				// 20 km / 1852 m ≈ 10.80 NM, while a short distance in nautical mode still reports
				// feet.
				Assert.Equal("10.8 NM", MeasurementsManager.FormatLength(new Distance(20, DistanceUnit.Kilometers), true, false));
				Assert.Equal("ft", MeasurementsManager.FormatLength_unitonly(Distance.FromMeters(1000), false));
			}
			finally
			{
				ConfigManager.LenghtUnit = ConfigManager.LenghtUnits.metric;
				Thread.CurrentThread.CurrentCulture = culture;
			}
			// One day, 2 h, 3 min and 4 s prints as 02:03.04s: hours, minutes and seconds, with
			// the day dropped. These checks run after the culture has been restored.
			Assert.Equal("02:03.04s", MeasurementsManager.FormatTimespan(new TimeSpan(1, 2, 3, 4)));
			Assert.Equal("12:00.59s", MeasurementsManager.FormatTimespan(new TimeSpan(12, 0, 59)));
		}
	}
}
