/*
 * xUnit tests that drive the time panel and the map control through their public properties and
 * simulated mouse input, read private fields by reflection and render the controls to bitmaps. The
 * last test runs the whole program on a recorded track, closes its window from a timer and loads
 * the measurement it saved. MeasurementsManager, WaypointsManager and ConfigManager are static, so
 * each test removes or overwrites what it adds.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using GeoFramework;
using GPSmeter_core;
using GPSmeter_core.Controls;
using Xunit;

namespace Tests
{
	public class ControlTests
	{
		/// <summary>
		/// Subclassing is what gives the test access to the protected mouse handlers. A tap whose
		/// end equals its start sends no move, so it acts as a click; otherwise it is a drag. Each
		/// tap ends with a redraw, so drawing in the new mode runs as well.
		/// </summary>
		class TappedMap : TrackGraphic_CTRL
		{
			public void Tap(int x, int y, int toX, int toY)
			{
				OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
				if (toX != x || toY != y)
					OnMouseMove(new MouseEventArgs(MouseButtons.Left, 1, toX, toY, 0));
				OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, toX, toY, 0));
				Draw(this);
			}
		}

		/// <summary>
		/// GetField gives null for a field name that does not exist, so renaming a private field
		/// makes these tests fail with a NullReferenceException.
		/// </summary>
		static object Field(object o, Type type, string name)
		{
			return type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		static Bitmap Draw(Control c)
		{
			Bitmap b = new Bitmap(c.Width, c.Height);
			c.DrawToBitmap(b, new Rectangle(0, 0, c.Width, c.Height));
			return b;
		}

		/// <summary>
		/// Pumps the message loop for the given time in 20 ms steps, so the controls' timers can
		/// tick while the test waits.
		/// </summary>
		static void Run(int milliseconds)
		{
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			while (DateTime.Now < end)
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(20);
			}
		}

		[Fact]
		public void ALiveTimePanelShowsTheCurrentMeasurement()
		{
			MeasurementsManager.Start();
			MeasurementsManager.AddAndStart();
			MeasurementsManager.CurrentMeasurement.MeteringTime = new TimeSpan(0, 12, 34);
			Time_CTRL time = new Time_CTRL();
			time.Paused = false;
			Assert.StartsWith("00:12.3", (string)Field(time, typeof(Time_CTRL), "timeval"));
			Assert.Equal("Time", Field(time, typeof(Time_CTRL), "header"));
			Draw(time);
			time.Paused = true;
			MeasurementsManager.StopCurrent();
		}

		[Fact]
		public void TheMapDrawsTheTrackAndWorksInEveryMode()
		{
			Measurement m = new Measurement("map", "");
			DateTime t = DateTime.UtcNow;
			for (int i = 0; i < 10; i++)
				m.Add(Wait.Point(47.3769 + i * 0.0005, 8.5417 + i * 0.0003, 400 + i, 1.5, t.AddSeconds(i)));
			MeasurementsManager.Add(m);
			WaypointsManager.Add(new Waypoint(new Position3D(new Latitude(47.378), new Longitude(8.543), Distance.Empty), "hut", ""));

			Form form = new Form();
			form.ClientSize = new Size(240, 320);
			TappedMap map = new TappedMap();
			map.Dock = DockStyle.Fill;
			form.Controls.Add(map);
			form.Show();
			try
			{
				map.Mode = TrackGraphic_CTRL.Modes.custom;
				map.Paused = false;
				// Gives the unpaused map time to draw the track before the checks below.
				Run(2500);
				Assert.Equal(47.3769, map.Center.Latitude.DecimalDegrees, 6);
				Bitmap track = (Bitmap)Field(map, typeof(TrackGraphic_CTRL), "track");
				Assert.NotNull(track);
				Assert.True(HasPixel(track, Color.Black));
				Assert.True(HasPixel(Draw(map), Color.Black));

				map.CurrentMode = TrackGraphic_CTRL.WorkingModes.Info;
				map.Tap(120, 160, 120, 160);
				map.CurrentMode = TrackGraphic_CTRL.WorkingModes.Beeline;
				map.Tap(60, 60, 180, 200);

				double radius = map.Radius.ToMeters().Value;
				map.CurrentMode = TrackGraphic_CTRL.WorkingModes.ZoomIn;
				map.Tap(120, 160, 120, 160);
				// The precision of 0 compares whole metres. A click halves the radius. A 40 by 40
				// pixel drag zooms in further than that.
				Assert.Equal(radius / 2, map.Radius.ToMeters().Value, 0);
				map.Tap(100, 140, 140, 180);
				Assert.True(map.Radius.ToMeters().Value < radius / 2);

				radius = map.Radius.ToMeters().Value;
				map.CurrentMode = TrackGraphic_CTRL.WorkingModes.ZoomOut;
				map.Tap(120, 160, 120, 160);
				Assert.Equal(radius * 2, map.Radius.ToMeters().Value, 0);

				Position center = map.Center;
				map.CurrentMode = TrackGraphic_CTRL.WorkingModes.Move;
				// Dragging 50 pixels to the right moves the centre west.
				map.Tap(120, 160, 170, 160);
				Assert.True(map.Center.Longitude.DecimalDegrees < center.Longitude.DecimalDegrees);

				map.Unzoom();
				// Unzoom centres on the middle of the ten points, i = 4.5: latitude 47.3769 +
				// 0.00225 = 47.37915 and longitude 8.5417 + 0.00135 = 8.54305.
				Assert.Equal(47.3769 + 4.5 * 0.0005, map.Center.Latitude.DecimalDegrees, 6);
				Assert.Equal(8.5417 + 4.5 * 0.0003, map.Center.Longitude.DecimalDegrees, 6);
				Run(600);
			}
			finally
			{
				map.Paused = true;
				form.Close();
				// Cleanup runs even when an assert fails, so the shared managers do not carry this
				// track and waypoint into other tests.
				MeasurementsManager.RemoveAt(MeasurementsManager.CurrentMeasurementID);
				while (WaypointsManager.Count > 0)
					WaypointsManager.RemoveAt(0);
			}
		}

		static bool HasPixel(Bitmap b, Color c)
		{
			for (int x = 0; x < b.Width; x++)
				for (int y = 0; y < b.Height; y++)
					if (b.GetPixel(x, y).ToArgb() == c.ToArgb())
						return true;
			return false;
		}

		[Fact]
		public void TheStartMeasuresOnTheRecordedTrackAndSavesOnClose()
		{
			ConfigManager.GPS_COM = Wait.Track;
			// Main calls LoadConfigData, so the port has to be saved for Main to pick it up.
			ConfigManager.SaveConfigData();
			Wait.EmptyFolder(Core.MeasurementsPath);
			string shown = null;
			// A Windows Forms timer ticks on the UI thread inside Main's Application.Run. It stops
			// itself so it fires once, reads the time panel, and closes the window, which makes
			// Main return.
			Timer closer = new Timer();
			closer.Interval = 4000;
			closer.Tick += delegate
			{
				closer.Stop();
				Form main = Application.OpenForms[0];
				foreach (Control c in main.Controls)
					if (c is Time_CTRL)
						shown = (string)Field(c, typeof(Time_CTRL), "timeval");
				main.Close();
			};
			closer.Start();
			GPSmeter.Program.Main();

			// The time panel went on from 00:00.00s while the window was open.
			Assert.NotNull(shown);
			Assert.NotEqual("00:00.00s", shown);
			// The close handler stops the measurement and saves it as one .msr file. Loading it in
			// two steps must reach Unloaded and then Stopped, with at least two points from the
			// four seconds of replay.
			Assert.True(Wait.Until(() => Directory.GetFiles(Core.MeasurementsPath, "*.msr").Length == 1));
			Measurement saved = new Measurement("", "");
			saved.Load(Directory.GetFiles(Core.MeasurementsPath, "*.msr")[0]);
			Assert.True(Wait.Until(() => saved.Status == Measurement.MeasurementStatus.Unloaded));
			saved.LoadFull();
			Assert.True(Wait.Until(() => saved.Status == Measurement.MeasurementStatus.Stopped));
			Assert.True(saved.Count >= 2);
		}
	}
}
