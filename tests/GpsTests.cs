/*
 * Replays the track.nmea file in the program folder through GPSinterface by naming it as the GPS
 * port. The tests then check the first fix, the one-a-second pace of later fixes, and a short
 * recording that MeasurementsManager builds from them.
 */
using System;
using System.Threading;
using GPSmeter_core;
using Xunit;

namespace Tests
{
	public class GpsTests
	{
		[Fact]
		public void TheFixesOfTheRecordedFileReachTheProgramOneASecond()
		{
			ConfigManager.GPS_COM = Wait.Track;
			GPSinterface.Start();
			Assert.True(Wait.Until(() => GPSinterface.GotFix2D, 5000));

			// The file starts at 47°22.6140'N 8°32.5020'E, 250 m, walking east at 2.92 kn.
			Assert.Equal(47.37690, GPSinterface.CurrentPosition.Latitude.DecimalDegrees, 4);
			Assert.Equal(8.54170, GPSinterface.CurrentPosition.Longitude.DecimalDegrees, 4);
			Assert.Equal(250.0, GPSinterface.CurrentAltitude.Value, 0);
			// 2.92 kn × 1.852 ≈ 5.41 km/h, so the speed value is in km/h.
			Assert.Equal(5.4, GPSinterface.CurrentSpeed.Value, 1);
			Assert.True(GPSinterface.IsMoving);
			DateTime first = GPSinterface.UtcDateTime;
			Assert.Equal(DateTimeKind.Utc, first.Kind);
			Assert.InRange(first, new DateTime(2026, 6, 14, 9, 30, 0, DateTimeKind.Utc), new DateTime(2026, 6, 14, 9, 30, 1, DateTimeKind.Utc));

			// After 2.5 s only 2 to 3 s of fix time may pass, so the file is replayed at its own
			// pace, not read all at once.
			Thread.Sleep(2500);
			double seconds = (GPSinterface.UtcDateTime - first).TotalSeconds;
			Assert.InRange(seconds, 2, 3);
			Assert.True(GPSinterface.CurrentPosition.Longitude.DecimalDegrees > 8.54170);
		}

		[Fact]
		public void TheLoopRecordsPointsAndTimeFromTheReceiver()
		{
			ConfigManager.GPS_COM = Wait.Track;
			GPSinterface.Start();
			Assert.True(Wait.Until(() => GPSinterface.GotFix2D, 5000));
			MeasurementsManager.Start();
			MeasurementsManager.AddAndStart();
			Measurement m = MeasurementsManager.CurrentMeasurement;
			// 3.5 s at one fix a second leaves at least two points and three seconds of metering
			// time.
			Thread.Sleep(3500);
			MeasurementsManager.StopCurrent();

			// Stopping starts a save, which shows Saving until it is done.
			Assert.True(Wait.Until(() => m.Status == Measurement.MeasurementStatus.Stopped));
			Assert.True(m.Count >= 2);
			Assert.True(m.MeteringTime >= TimeSpan.FromSeconds(3));
			Assert.Equal(47.3769, m.First.Latitude.DecimalDegrees, 3);
			Assert.True(m.Distance2D.Value > 0);
		}
	}
}
