// Stand-in for GeoFramework's GPS support, which no registry serves: an NMEA-0183 interpreter
// written from what GPSmeter_core needs. It reads $GPRMC, $GPGGA and $GPGSA sentences with valid
// checksums from a port opened as a file, on a background thread, and keeps the latest fix. A port
// that is a plain file (a recorded track) is replayed at a receiver's pace of one fix a second.
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace GeoFramework.Gps
{
	public class NmeaInterpreter
	{
		private readonly object sync = new object();
		/// <summary>The reading thread; a thread that is no longer this one stops.</summary>
		private volatile Thread thread;

		private Position3D position = null;
		private Speed speed = Speed.Empty;
		private Distance altitude = Distance.Empty;
		private double bearing = 0, hdop = 0;
		private DateTime utcDateTime = DateTime.MinValue;
		private int fixQuality = 0, fixMode = 0;

		public bool IsRunning { get { return thread != null; } }
		/// <summary>The latest position, or null without a fix.</summary>
		public Position3D Position { get { lock (sync) return position; } }
		public Speed Speed { get { lock (sync) return speed; } }
		/// <summary>Course over ground in degrees.</summary>
		public double Bearing { get { lock (sync) return bearing; } }
		public DateTime UtcDateTime { get { lock (sync) return utcDateTime; } }
		/// <summary>Quality of $GPGGA: 0 no fix, 1 GPS fix, 2 differential fix.</summary>
		public int FixQuality { get { lock (sync) return fixQuality; } }
		/// <summary>Mode of $GPGSA: 1 no fix, 2 a 2D fix, 3 a 3D fix; 0 until one is read.</summary>
		public int FixMode { get { lock (sync) return fixMode; } }
		public double Hdop { get { lock (sync) return hdop; } }

		/// <summary>Opens the port (a file name) and starts reading it.</summary>
		public void Start(string port)
		{
			Stop();
			StreamReader reader = new StreamReader(new FileStream(port, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
			bool replay = File.Exists(port);
			Thread t = new Thread(delegate() { Read(reader, replay); });
			t.IsBackground = true;
			t.Name = "NMEA interpreter";
			thread = t;
			t.Start();
		}

		/// <summary>Ends the reading; without a connection there is no fix.</summary>
		public void Stop()
		{
			thread = null;
			lock (sync)
			{
				position = null;
				speed = Speed.Empty;
				fixQuality = fixMode = 0;
			}
		}

		private void Read(StreamReader reader, bool replay)
		{
			bool first = true;
			string line;
			try
			{
				while (thread == Thread.CurrentThread && (line = reader.ReadLine()) != null)
				{
					string[] f = Fields(line);
					if (f == null)
						continue;
					// Each second of a recording starts with its $GPRMC sentence.
					if (replay && f[0] == "GPRMC" && !first)
						Thread.Sleep(1000);
					if (f[0] == "GPRMC")
						first = false;
					lock (sync)
					{
						if (thread != Thread.CurrentThread)
							break;
						switch (f[0])
						{
							case "GPRMC": Rmc(f); break;
							case "GPGGA": Gga(f); break;
							case "GPGSA": Gsa(f); break;
						}
					}
				}
			}
			catch (Exception) { }
			reader.Close();
		}

		/// <summary>The fields of a sentence without its '$', or null when the checksum is wrong.</summary>
		private static string[] Fields(string line)
		{
			line = line.Trim();
			int star = line.LastIndexOf('*');
			if (!line.StartsWith("$") || star < 1 || star + 3 != line.Length)
				return null;
			int sum = 0;
			for (int i = 1; i < star; i++)
				sum ^= line[i];
			int given;
			if (!Int32.TryParse(line.Substring(star + 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out given) || given != sum)
				return null;
			return line.Substring(1, star - 1).Split(',');
		}

		private static double Number(string s)
		{
			return s.Length == 0 ? 0 : Double.Parse(s, CultureInfo.InvariantCulture);
		}

		/// <summary>ddmm.mmmm with its hemisphere letter, in decimal degrees.</summary>
		private static double Angle(string value, string hemisphere)
		{
			double v = Number(value);
			double degrees = Math.Floor(v / 100) + (v % 100) / 60.0;
			return (hemisphere == "S" || hemisphere == "W") ? -degrees : degrees;
		}

		private Position3D At(string[] f, int index)
		{
			return new Position3D(new Latitude(Angle(f[index], f[index + 1])), new Longitude(Angle(f[index + 2], f[index + 3])), altitude);
		}

		// $GPRMC,hhmmss.ss,A,llll.ll,a,yyyyy.yy,a,knots,course,ddmmyy,...
		private void Rmc(string[] f)
		{
			if (f[2] != "A")
			{
				position = null;
				speed = Speed.Empty;
				return;
			}
			position = At(f, 3);
			speed = new Speed(Number(f[7]), SpeedUnit.Knots);
			bearing = Number(f[8]);
			string d = f[9], t = f[1];
			utcDateTime = new DateTime(2000 + Int32.Parse(d.Substring(4, 2)), Int32.Parse(d.Substring(2, 2)), Int32.Parse(d.Substring(0, 2)), 0, 0, 0, DateTimeKind.Utc)
				.AddHours(Int32.Parse(t.Substring(0, 2))).AddMinutes(Int32.Parse(t.Substring(2, 2))).AddSeconds(Number(t.Substring(4)));
		}

		// $GPGGA,hhmmss.ss,llll.ll,a,yyyyy.yy,a,quality,satellites,hdop,altitude,M,...
		private void Gga(string[] f)
		{
			fixQuality = (int)Number(f[6]);
			if (fixQuality == 0)
			{
				position = null;
				return;
			}
			hdop = Number(f[8]);
			altitude = new Distance(Number(f[9]), DistanceUnit.Meters);
			position = At(f, 2);
		}

		// $GPGSA,A,mode,12 satellites,pdop,hdop,vdop
		private void Gsa(string[] f)
		{
			fixMode = (int)Number(f[2]);
			hdop = Number(f[16]);
		}
	}
}
