using System;
using GeoFramework;
using GeoFramework.Gps;

namespace GPSmeter_core
{
	/// <summary>
	/// GPS measurement point
	/// </summary>
	public class MeasurementPoint
	{
		DateTime myTimestamp;
		Speed mySpeed;
		Latitude myLatitude;
		Longitude myLongitude;
		Distance myAltitude;
		double myHeading;

		Distance distance2D=Distance.Empty;
		Distance distance3D=Distance.Empty;
		public Distance Distance2D{ 
			get{ 
				return distance2D; 
			}
			set{
				distance2D=value;
			}
		}
		public Distance Distance3D{ 
			get{ 
				return distance3D; 
			}
			set{
				distance3D=value;
			}
		}
		public Distance Distance{ 
			get{ 
				// Distance2D and Distance3D are both stored so that switching the ground-route
				// setting changes which one is reported without recalculating it.
				return (ConfigManager.showgndroutes) ? Distance2D : Distance3D; 
			}
		}
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="position">GPS position</param>
		/// <param name="spd">GPS speed</param>
		/// <param name="bearing">GPS bearing</param>
		/// <param name="timestamp">GPS timestamp</param>
		public MeasurementPoint(Position3D position,Speed spd,double bearing,DateTime timestamp) {
			myTimestamp=timestamp;
			mySpeed=spd;
			myLatitude=position.Latitude;
			myLongitude=position.Longitude;
			myAltitude=position.Altitude;
			myHeading=bearing;
		}

		public static MeasurementPoint Create(){
			Speed s=GPSinterface.CurrentSpeed;
			Position3D p=GPSinterface.CurrentPosition3D;
			// A reading needs both a position and a non-empty speed; when either is missing no
			// point is recorded and callers get null.
			if((p!=null)&&(!s.IsEmpty)) {
				return new MeasurementPoint(p,s,GPSinterface.CurrentBearing,GPSinterface.UtcDateTime.ToUniversalTime());
			} else return null;
		}
		/// <summary>
		/// Calculate distance between points
		/// </summary>
		/// <param name="point">point to calculate distance to</param>
		/// <returns>Distance in meters</returns>
		public Distance DistanceTo(MeasurementPoint point){
			double dist=0;
			// The mode is read on every call, so distances computed before and after the
			// ground-route setting changes are not comparable.
			if(ConfigManager.showgndroutes) dist=MeasurementsManager.CalculateDistance2D(myLatitude.DecimalDegrees,myLongitude.DecimalDegrees,point.Latitude.DecimalDegrees,point.Longitude.DecimalDegrees);
			else dist=MeasurementsManager.CalculateDistance3D(myLatitude.DecimalDegrees,myLongitude.DecimalDegrees,myAltitude.ToMeters().Value,point.Latitude.DecimalDegrees,point.Longitude.DecimalDegrees,point.Altitude.ToMeters().Value);
			return new Distance(dist,DistanceUnit.Meters);
		}
		/// <summary>
		/// Latitude
		/// </summary>
		public Latitude Latitude{
			get{
				return myLatitude;
			}
			set{
				myLatitude=value;
			}
		}
		/// <summary>
		/// Longitude
		/// </summary>
		public Longitude Longitude{
			get{
				return myLongitude;
			}
			set{
				myLongitude=value;
			}
		}
		/// <summary>
		/// Speed
		/// </summary>
		public Speed Speed{
			get{
				return mySpeed;
			}
			set{
				mySpeed=value;
			}
		}
		/// <summary>
		/// Altitude
		/// </summary>
		public Distance Altitude{
			get{
				return myAltitude;
			}
			set{
				myAltitude=value;
			}
		}
		/// <summary>
		/// Timestamp
		/// </summary>
		public DateTime Timestamp{
			get{
				return myTimestamp;
			}
		}
		/// <summary>
		/// Heading
		/// </summary>
		public double Heading{
			get{
				return myHeading;
			}
			set{
				myHeading=value;
			}
		}

		/// <summary>
		/// Converts a string in DB format to MeasurementPoint
		/// </summary>
		/// <param name="s">string in DB format</param>
		/// <returns>MeasurementPoint</returns>
		public static MeasurementPoint ParseDBString(string s) {
			try{
				string[] values=s.Trim().Split(",".ToCharArray());
				Latitude l0=new Latitude(Core.PrepareDoubleFromLoad(values[0]));
				Longitude lon0=new Longitude(Core.PrepareDoubleFromLoad(values[1]));
				Distance alt=new Distance(Core.PrepareDoubleFromLoad(values[2]),DistanceUnit.Meters);
				Speed spd=new Speed(Core.PrepareDoubleFromLoad(values[3]),SpeedUnit.MetersPerSecond);
				DateTime ts;
				// Older DB lines have five fields and no heading; those points load with a heading
				// of -1.
				double heading=-1;
				// Six or more fields means heading is at index 4 and the timestamp at index 5,
				// matching the order written by ToStringDB.
				if(values.Length>=6){
					heading=Core.PrepareDoubleFromLoad(values[4]);
					ts=Core.PrepareDateTimeFromLoad(values[5]);
				} else {
					ts=Core.PrepareDateTimeFromLoad(values[4]);
				}
				return new MeasurementPoint(new Position3D(l0,lon0,alt),spd,heading,ts);

			} catch(Exception){
				return null;
			}	
		}
		/// <summary>
		/// Return string representation in DB format
		/// </summary>
		/// <returns>string in DB format</returns>
		public string ToStringDB(){
			// Field order here (lat, lon, alt m, speed m/s, heading, time) must stay in step with
			// ParseDBString.
			return Core.PrepareForSave(Latitude.DecimalDegrees)+","+Core.PrepareForSave(Longitude.DecimalDegrees)+","+Core.PrepareForSave(Altitude.ToMeters().Value)+","+Core.PrepareForSave(Speed.ToMetersPerSecond().Value)+","+Core.PrepareForSave(myHeading)+","+Core.PrepareForSave(Timestamp);
			
		}
		/// <summary>
		/// Return string representation in CSV format
		/// </summary>
		/// <returns>string in CSV format</returns>
		public string ToStringCSV(){
			// Semicolons separate fields and the date is quoted because the long date and time
			// strings can contain commas and spaces.
			return Latitude.DecimalDegrees+";"+Longitude.DecimalDegrees+";"+Altitude.ToMeters().Value+";"+Speed.ToMetersPerSecond().Value+";"+myHeading+";\""+Timestamp.ToLongDateString()+" "+Timestamp.ToLongTimeString()+"\"";
		}
		public Position Position {
			get{
				return new Position(Latitude,Longitude);
			}
		}
	}
}
