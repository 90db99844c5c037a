/*
 * Builds measurements from three fixed points and checks that totals, averages and beelines follow
 * from them, and that recalculating from scratch matches adding points one by one. It also checks
 * that a file saved and loaded under a decimal-comma culture gives back the same values, and that
 * KML, GPX and CSV exports hold every point. Loading, the manager's file scan and the exports
 * finish on their own, so the tests poll with Wait.Until instead of reading results at once.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;
using GeoFramework;
using GPSmeter_core;
using Xunit;

namespace Tests
{
	public class MeasurementTests
	{
		// 300 m along a meridian on the program's earth of radius 6 378 388 m.
		static readonly double d300 = 300.0 / (6378388 * Math.PI / 180);
		/// <summary>
		/// The 123 ms let the round trip show that timestamps keep their milliseconds and their UTC
		/// kind.
		/// </summary>
		static readonly DateTime t0 = new DateTime(2026, 6, 14, 9, 30, 0, 123, DateTimeKind.Utc);

		/// <summary>
		/// Three points going north 300 m per leg along longitude 0, climbing from 100 to 500 m and
		/// then dropping to 450 m, 150 s apart, with 300 s of metering time of which 60 s are
		/// still.
		/// </summary>
		static Measurement Walk(string name)
		{
			Measurement m = new Measurement(name, "up and down");
			m.Add(Wait.Point(0, 0, 100, 2, t0));
			m.Add(Wait.Point(d300, 0, 500, 4, t0.AddSeconds(150)));
			m.Add(Wait.Point(2 * d300, 0, 450, 3, t0.AddSeconds(300)));
			m.AddMeteringTime(TimeSpan.FromSeconds(300));
			m.AddNoMoveTime(TimeSpan.FromSeconds(60));
			return m;
		}

		[Fact]
		public void TotalsFollowFromThePoints()
		{
			Measurement m = Walk("stats");
			// The first leg rises 400 m over 300 m, so it is 500 m long. The second drops 50 m
			// over 300 m, giving √(90000 + 2500) ≈ 304.1 m, for 804.1 m in 3D.
			double climbLeg = Math.Sqrt(300 * 300 + 50 * 50);
			Assert.Equal(600, m.Distance2D.ToMeters().Value, 1);
			Assert.Equal(500 + climbLeg, m.Distance3D.ToMeters().Value, 1);
			// The net climb is 450 − 100 = 350, while the separate sums are +400 and −50.
			Assert.Equal(350, m.DistanceAltitude.Value, 6);
			Assert.Equal(400, m.DistanceAltitudePOS.Value, 6);
			Assert.Equal(-50, m.DistanceAltitudeNEG.Value, 6);
			Assert.Equal(500, m.MaximumAltitude.Value);
			Assert.Equal(100, m.MinimumAltitude.Value);
			Assert.Equal(4, m.MaximumSpeed.ToMetersPerSecond().Value, 6);
			// Both averages use the ground distance: 600 m in 300 s, 240 s of them moving.
			Assert.Equal(2.0, m.AverageSpeedOverall.ToMetersPerSecond().Value, 2);
			Assert.Equal(2.5, m.AverageSpeedMotion.ToMetersPerSecond().Value, 2);
			Assert.Equal(600, m.BeelineDistance2D.Value, 1);
			// The beeline joins the first and last points: 600 m across and 350 m up give about
			// 694.6 m.
			Assert.Equal(Math.Sqrt(600 * 600 + 350 * 350), m.BeelineDistance3D.Value, 1);
			// Each point carries the running ground distance up to it.
			Assert.Equal(600, m.Get(2).Distance2D.Value, 1);
			// 300 s of metering time prints as 00:05.00s.
			Assert.Equal("[New] stats 00:05.00s 600 m", m.ToString());

			// Fixes a centimetre apart add a few centimetres at most, not NaN.
			Measurement still = new Measurement("still", "");
			still.Add(Wait.Point(47.3823, 8.5417, 400, 0.1, t0));
			still.Add(Wait.Point(47.3823, 8.5417 + 0.00001 / 60, 400, 0.1, t0.AddSeconds(1)));
			Assert.InRange(still.Distance2D.Value, 0, 0.1);

			// With ground routes off, the generic distances must equal the 3D ones.
			ConfigManager.showgndroutes = false;
			try
			{
				Assert.Equal(m.Distance3D, m.Distance);
				Assert.Equal(m.BeelineDistance3D, m.BeelineDistance);
			}
			finally
			{
				ConfigManager.showgndroutes = true;
			}
		}

		[Fact]
		public void RecalculatingGivesTheTotalsOfAdding()
		{
			Measurement added = Walk("added");
			Measurement m = new Measurement("recalculated", "");
			for (int i = 0; i < added.Count; i++)
				m.AddNoRecalculate(added.Get(i));
			// Adding without recalculation leaves the totals to RecalculateValues. Calling it
			// twice must not double them, so each run starts from zero.
			m.RecalculateValues();
			m.RecalculateValues();
			Assert.Equal(added.Distance2D.Value, m.Distance2D.Value, 6);
			Assert.Equal(added.Distance3D.Value, m.Distance3D.Value, 6);
			Assert.Equal(added.DistanceAltitude.Value, m.DistanceAltitude.Value, 6);
			Assert.Equal(added.DistanceAltitudePOS.Value, m.DistanceAltitudePOS.Value, 6);
			Assert.Equal(added.DistanceAltitudeNEG.Value, m.DistanceAltitudeNEG.Value, 6);
			Assert.Equal(added.MaximumAltitude, m.MaximumAltitude);
			Assert.Equal(added.MinimumAltitude, m.MinimumAltitude);
		}

		[Fact]
		public void AMeasurementFileReadsBackTheSameUnderADecimalComma()
		{
			CultureInfo before = Thread.CurrentThread.CurrentCulture;
			CultureInfo german = new CultureInfo("de-DE");
			Thread.CurrentThread.CurrentCulture = german;
			// The default culture is set too, so threads started by loading and saving also read
			// and write with a decimal comma.
			CultureInfo.DefaultThreadCurrentCulture = german;
			try
			{
				string folder = Wait.EmptyFolder(Path.Combine(Core.Homepath, "filestest"));
				string file = Path.Combine(folder, "walk.msr");
				// A semicolon and quotes in the name check that such characters survive the round
				// trip.
				Measurement m = Walk("walk; with a 'semicolon'");
				m.Status = Measurement.MeasurementStatus.Paused;
				m.Save(file, true, false);

				Measurement back = new Measurement("", "");
				// Load reads only the header: the measurement stays Unloaded, with its name,
				// creation time and counter filled in.
				back.Load(file);
				Assert.True(Wait.Until(() => back.Status == Measurement.MeasurementStatus.Unloaded));
				Assert.Equal(m.Name, back.Name);
				Assert.Equal(m.Created, back.Created);
				Assert.Equal(m.Created.Kind, back.Created.Kind);
				Assert.Equal(3, back.MPStatusCounter);

				back.LoadFull();
				Assert.True(Wait.Until(() => back.Status == Measurement.MeasurementStatus.Paused));
				Assert.Equal(m.Count, back.Count);
				for (int i = 0; i < m.Count; i++)
				{
					Assert.Equal(m.Get(i).Latitude.DecimalDegrees, back.Get(i).Latitude.DecimalDegrees);
					Assert.Equal(m.Get(i).Altitude.Value, back.Get(i).Altitude.Value);
					Assert.Equal(m.Get(i).Speed.ToMetersPerSecond().Value, back.Get(i).Speed.ToMetersPerSecond().Value, 9);
					Assert.Equal(m.Get(i).Timestamp, back.Get(i).Timestamp);
					Assert.Equal(DateTimeKind.Utc, back.Get(i).Timestamp.Kind);
				}
				Assert.Equal(m.MeteringTime, back.MeteringTime);
				Assert.Equal(m.NoMoveTime, back.NoMoveTime);
				Assert.Equal(m.Distance2D.Value, back.Distance2D.Value, 6);
				Assert.Equal(m.Distance3D.Value, back.Distance3D.Value, 6);

				// After an unload the header loads again.
				m.Save(file, true, true);
				// The counter is reset so the wait below sees it reach 3 from this load, not from
				// the earlier one.
				m.MPStatusCounter = 0;
				m.Load(file);
				Assert.True(Wait.Until(() => m.MPStatusCounter == 3 && m.Status == Measurement.MeasurementStatus.Unloaded));

				// A save that cannot write keeps the measurement changed and its points in memory.
				Measurement unsaved = Walk("unsaved");
				// The missing folder makes the write fail.
				unsaved.Save(Path.Combine(folder, "missing", "walk.msr"), true, true);
				Assert.True(unsaved.Changed);
				Assert.Equal(3, unsaved.Count);

				// The manager finds the file, and removing the measurement deletes it.
				MeasurementsManager.LoadMeasurements(folder);
				Assert.True(Wait.Until(() => MeasurementsManager.Count == 1 && MeasurementsManager.Get(0).Status == Measurement.MeasurementStatus.Unloaded));
				Assert.Equal(m.Name, MeasurementsManager.Get(0).Name);
				MeasurementsManager.RemoveAt(0);
				Assert.False(File.Exists(file));
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = before;
				CultureInfo.DefaultThreadCurrentCulture = null;
			}
		}

		[Fact]
		public void ExportsAreWellFormedAndHoldEveryPoint()
		{
			Measurement m = Walk("export");
			string folder = Wait.EmptyFolder(Path.Combine(Core.Homepath, "exporttest"));
			string kml = Path.Combine(folder, "walk.kml"), gpx = Path.Combine(folder, "walk.gpx"), csv = Path.Combine(folder, "walk.csv");
			XmlDocument doc = new XmlDocument();

			m.ExportTo(kml, Measurement.Exporters.KML);
			Assert.True(Wait.Until(() => Loads(doc, kml)));
			string[] coordinates = doc.GetElementsByTagName("coordinates")[0].InnerText.Split(' ');
			Assert.Equal(3, coordinates.Length);
			// KML lists lon,lat,alt triples separated by spaces. The last point is at longitude 0,
			// latitude 2 × d300 in invariant format, and 450 m.
			Assert.Equal("0," + (2 * d300).ToString(CultureInfo.InvariantCulture) + ",450", coordinates[2]);

			m.ExportTo(gpx, Measurement.Exporters.GPX);
			Assert.True(Wait.Until(() => Loads(doc, gpx)));
			XmlNodeList points = doc.GetElementsByTagName("trkpt");
			Assert.Equal(3, points.Count);
			// The last point is 300 s after t0 and is written to whole seconds, without the 123
			// ms.
			Assert.Equal("2026-06-14T09:35:00", points[2]["time"].InnerText);

			m.ExportTo(csv, Measurement.Exporters.CSV);
			Assert.True(Wait.Until(() => File.Exists(csv) && new FileInfo(csv).Length > 0 && File.ReadAllLines(csv).Length == 6));
		}

		/// <summary>
		/// Returns false while the export is missing or not yet complete XML, so Wait.Until keeps
		/// polling.
		/// </summary>
		static bool Loads(XmlDocument doc, string file)
		{
			try
			{
				doc.Load(file);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
