/*
 * Checks that OverlayImage maps linearly between pixels and coordinates from its calibration
 * points. One point gives no mapping, and two points on different rows and columns give both
 * scales. The mapping, name and points must survive SaveToFile followed by an asynchronous
 * LoadFromFile.
 */
using System.Drawing;
using System.IO;
using GeoFramework;
using GPSmeter_core;
using Xunit;

namespace Tests
{
	public class OverlayTests
	{
		static CalibrationPoint Calibration(int x, int y, double lat, double lon)
		{
			CalibrationPoint cp = new CalibrationPoint();
			cp.ImagePoint = new Point(x, y);
			cp.Latitude = lat;
			cp.Longitude = lon;
			return cp;
		}

		static void AssertCalibrated(OverlayImage ol)
		{
			// 0.01° of latitude and 0.005° of longitude a pixel: the picture spans 46.5..48.5 N and
			// 15.5..17.5 E.
			Position middle = ol.CalculatePosition(new Point(200, 100));
			// (200, 100) is 100 px right of and 50 px below the first point: 16 + 100 × 0.005 =
			// 16.5 and 48 − 50 × 0.01 = 47.5.
			Assert.Equal(47.5, middle.Latitude.DecimalDegrees, 6);
			Assert.Equal(16.5, middle.Longitude.DecimalDegrees, 6);
			Assert.Equal(new Point(300, 150), ol.CalculateImagePoint(new Position(new Latitude(47.0), new Longitude(17.0))));
			// Pixel (0, 0) lies 50 px above the first point, so 48 + 0.5 = 48.5.
			Assert.Equal(48.5, ol.PositionTopLeft.Latitude.DecimalDegrees, 6);
			Assert.Equal(17.5, ol.PositionBottomRight.Longitude.DecimalDegrees, 6);
		}

		[Fact]
		public void PositionsComeFromTheCalibrationAndSurviveASave()
		{
			OverlayImage ol = new OverlayImage();
			ol.Image = new Bitmap(400, 200);
			ol.CalibrationPoint_Add(Calibration(100, 50, 48.0, 16.0));
			// With one point there is no scale, so a position comes back as Position.Empty.
			Assert.False(ol.CanCalculateCoordinates);
			Assert.Equal(Position.Empty, ol.CalculatePosition(new Point(1, 1)));
			ol.CalibrationPoint_Add(Calibration(300, 150, 47.0, 17.0));
			ol.Name = "valley";
			AssertCalibrated(ol);
			Assert.True(ol.OnMap(new Position(new Latitude(47.5), new Longitude(16.5))));
			// 49° N is above the top edge at 48.5° N.
			Assert.False(ol.OnMap(new Position(new Latitude(49.0), new Longitude(16.5))));
			// The cut from the top-left to the middle is scaled to the requested 50 × 40 pixels.
			Image part = ol.GetSkaledSubimage(50, 40, ol.CalculatePosition(new Point(0, 0)), ol.CalculatePosition(new Point(200, 100)), Color.Blue);
			Assert.Equal(new Size(50, 40), part.Size);

			string file = Path.Combine(Core.Homepath, "valley.ovl");
			Assert.True(ol.SaveToFile(file));
			OverlayImage back = new OverlayImage();
			back.LoadFromFile(file);
			Assert.True(Wait.Until(() => !back.IsLoading));
			Assert.Equal("valley", back.Name);
			Assert.Equal(2, back.CalibrationPoint_Count);
			AssertCalibrated(back);

			// A pair on one row or column gives no scale on that axis; the other pairs still do.
			OverlayImage three = new OverlayImage();
			three.Image = new Bitmap(400, 200);
			three.CalibrationPoint_Add(Calibration(100, 50, 48.0, 16.0));
			three.CalibrationPoint_Add(Calibration(300, 150, 47.0, 17.0));
			// (300, 50) shares a row with the first point and a column with the second.
			three.CalibrationPoint_Add(Calibration(300, 50, 48.0, 17.0));
			AssertCalibrated(three);
		}
	}
}
