using System;
using System.Drawing;

namespace GPSmeter_core
{
	/// <summary>
	/// A pixel of an overlay image and the position it shows, in decimal degrees
	/// </summary>
	public class CalibrationPoint
	{
		public Point ImagePoint = Point.Empty;
		public double Latitude = 0;
		public double Longitude = 0;
	}
}
