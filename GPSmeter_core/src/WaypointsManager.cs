using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using GeoFramework;

namespace GPSmeter_core
{
	/// <summary>
	/// This class is used to manage waypoints using List&lt;&gt;
	/// </summary>
	public class WaypointsManager
	{
		private static List<Waypoint> myWaypoints;
		/// <summary>
		/// Guards myWaypoints, which loading, importing and saving threads share with the UI
		/// </summary>
		private static object myWaypointsLock=new object();
		/// <summary>
		/// Add waypoint from GPS fix
		/// </summary>
		public static void Add(){
			lock(myWaypointsLock){
				if(myWaypoints==null) myWaypoints=new List<Waypoint>();
				// New waypoints go to index 0, so every existing index shifts up by one, and so does
				// the current one.
				if(currentWypID>=0 && currentWypID<myWaypoints.Count) currentWypID++;
				myWaypoints.Insert(0,new Waypoint());
				// The first waypoint added becomes current.
				if(CurrentWaypointID==-1) CurrentWaypointID=0;
			}
		}
		/// <summary>
		/// Add waypoint from other source
		/// </summary>
		public static void Add(Waypoint wyp){
			lock(myWaypointsLock){
				if(myWaypoints==null) myWaypoints=new List<Waypoint>();
				if(currentWypID>=0 && currentWypID<myWaypoints.Count) currentWypID++;
				myWaypoints.Insert(0,wyp);
				if(CurrentWaypointID==-1) CurrentWaypointID=0;
			}
		}

		/// <summary>
		/// Count all waypoints
		/// </summary>
		public static int Count{
			get{
				lock(myWaypointsLock){
					if(myWaypoints==null) myWaypoints=new List<Waypoint>();
					return myWaypoints.Count;
				}
			}
		}

		/// <summary>
		/// Remove waypoint at specified index
		/// </summary>
		/// <param name="index">index</param>
		public static void RemoveAt(int index){
			lock(myWaypointsLock){
				if(IndexExists(index)) {
					try{
						// The file is deleted before the list entry; if the delete throws, the entry
						// stays in the list and the error is swallowed.
						if(File.Exists(myWaypoints[index].Filename)) File.Delete(myWaypoints[index].Filename);
						myWaypoints.RemoveAt(index);
						// Later indexes shift down by one, and so does the current one; removing the
						// current waypoint leaves none current.
						if(index<currentWypID) currentWypID--;
						else if(index==currentWypID) currentWypID=-1;
					} catch(Exception){}
				}
			}
		}
		/// <summary>
		/// Returns waypoint at specified index
		/// </summary>
		/// <param name="index">index</param>
		/// <returns>Waypoint</returns>
		public static Waypoint Get(int index){
			lock(myWaypointsLock){
				if(IndexExists(index)) return myWaypoints[index];
				else return null;
			}
		}
		/// <summary>
		/// Replace old waypoint with new one
		/// </summary>
		/// <param name="index"></param>
		/// <param name="newwyp"></param>
		public static void Replace(int index,Waypoint newwyp){
			lock(myWaypointsLock){
				if(IndexExists(index)){
					// RemoveAt also deletes the old waypoint's file, so the replacement has to be
					// saved again or it has no file on disk. The indexes, the current one too, stay.
					int current=currentWypID;
					RemoveAt(index);
					myWaypoints.Insert(index,newwyp);
					currentWypID=current;
				}
			}
		}
		/// <summary>
		/// Callers hold myWaypointsLock
		/// </summary>
		private static bool IndexExists(int index){
			if(myWaypoints==null) myWaypoints=new List<Waypoint>();
			if((myWaypoints.Count>0)&&(index>=0)&&(index<myWaypoints.Count)) return true;
			else return false;
		}
		private static int currentWypID=-1;
		/// <summary>
		/// Get current waypoint
		/// </summary>
		public static Waypoint CurrentWaypoint{
			get{
				lock(myWaypointsLock){
					if(currentWypID>=0 && currentWypID<Count) {
						return myWaypoints[currentWypID];
					} else {
						return null;
					}
				}
			}
		}
		/// <summary>
		/// Gets or sets current waypoint's index
		/// </summary>
		public static int CurrentWaypointID{
			get{
				return currentWypID;
			}
			set{
				// Any index outside the list, including on an empty list, resets the current
				// waypoint to none (-1).
				if(value>=0 && value<Count) currentWypID=value; 
				else currentWypID=-1;
			}
		}
		/// <summary>
		/// Export all waypoints to file
		/// </summary>
		/// <param name="filename">filename to export to</param>
		/// <param name="format">format to export</param>
		/// <returns>true if done OK</returns>
		public static bool ExportAllTo(string filename, Waypoint.Exporters format){
			StreamWriter writer=null;
			try{
				StringBuilder sb=new StringBuilder();
				switch(format){
					case Waypoint.Exporters.KML:
						// Every branch builds the whole document in memory before the file is
						// opened, so a failure while building leaves any existing file untouched.
						sb.Append(@"<?xml version=""1.0"" encoding=""UTF-8""?><kml xmlns=""http://earth.google.com/kml/2.1""><Document>");
						for(int i=0;i<Count;i++) {
							sb.Append(Get(i).ToKMLPlacemark());
						}
						sb.Append(@"</Document></kml>");
						break;
					case Waypoint.Exporters.GPX:
						sb.Append(@"<?xml version=""1.0""?><gpx version=""1.0"" creator=""DorsaVia GPSmeterPE"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns=""http://www.topografix.com/GPX/1/0"" xsi:schemaLocation=""http://www.topografix.com/GPX/1/0 http://www.topografix.com/GPX/1/0/gpx.xsd"">");
						for(int i=0;i<Count;i++) {
							sb.Append(Get(i).ToGPXWaypoint());
						}
						sb.Append(@"</gpx>");
						break;
					case Waypoint.Exporters.CSV:
						for(int i=0;i<Count;i++) {
							sb.Append(Get(i).ToCSVRaw());
							sb.Append("\r\n");
						}
						break;
				}
				// A failure while writing closes the file and returns false.
				writer=new StreamWriter(filename,false,Encoding.UTF8);
				writer.WriteLine(sb.ToString());
				writer.Close();
			} catch(Exception){
				try{ if(writer!=null) writer.Close(); } catch(Exception){}
				return false;
			}
			return true;
		}
		/// <summary>
		/// Check existence of waypoint
		/// </summary>
		/// <param name="wpt">waypoint</param>
		/// <returns>true if exists</returns>
		public static bool Exists(Waypoint wpt){
			bool exist=false;
			for(int i=0;i<Count;i++){
				if(Get(i).Equals(wpt)) {
					exist=true;
					break;
				}
			}
			return exist;
		}
		private static bool isImporting=false;

		/// <summary>
		/// Gets true if importing waypoints
		/// </summary>
		public static bool IsImporting{
			get{
				return isImporting;
			}
		}
		private static Thread myImportThread;
		private static string myImportFilename;
		/// <summary>
		/// Import waypoints from file
		/// </summary>
		/// <param name="filename">KML file</param>
		public static void ImportFromKML(string filename){
			myImportFilename=filename;
			// Import runs on a background thread, so callers should poll IsImporting instead of
			// reading the list straight away. The flag is raised before the thread starts.
			isImporting=true;
			myImportThread=new Thread(new ThreadStart(FromKML));
			myImportThread.IsBackground=true;
			myImportThread.Priority=ThreadPriority.BelowNormal;
			myImportThread.Start();
		}
		private static void FromKML(){
			XmlTextReader reader=null;
			try{
				reader=new XmlTextReader(myImportFilename);
				// Setting XmlResolver to null stops the reader from fetching external DTDs or
				// entities named in the imported file.
				reader.XmlResolver=null;
				Latitude lat=Latitude.Empty;
				Longitude lon=Longitude.Empty;
				Distance alt=Distance.Empty;
				string name="";
				string description="";

				bool isplacemark=false;
				string nodename="";

				while(reader.Read()){
					// Placemark end is handled before start, so the values collected for one
					// placemark are used before the next one resets them.
					if(reader.NodeType==XmlNodeType.EndElement && reader.Name.Equals("Placemark")) {
						Waypoint wpt=new Waypoint(new Position3D(lat,lon,alt),name,description);
						// Placemarks without a name, and those equal to a waypoint already in the
						// list, are skipped.
						if(name.Trim().Length>0 && !Exists(wpt)) {
							Add(wpt);
							Waypoint2File(wpt);
						}
						isplacemark=false;
					}
					if(reader.NodeType==XmlNodeType.Element && reader.Name.Equals("Placemark")) {
						lat=Latitude.Empty;
						lon=Longitude.Empty;
						alt=Distance.Empty;
						name="";
						description="";
						isplacemark=true;
					}
					if(reader.NodeType==XmlNodeType.Element) nodename=reader.Name;
					if(reader.NodeType==XmlNodeType.Text){
						switch (nodename){
							case "name":
								if(isplacemark) name=reader.Value;
								break;
							case "description":
								if(isplacemark) description=reader.Value.Trim();
								break;
							case "coordinates":
								// Coordinates found outside a Placemark are ignored so they cannot
								// overwrite the values of the next placemark.
								if(!isplacemark) continue;
								try{
									// KML lists coordinates as longitude,latitude,altitude.
									string[] value=reader.Value.Trim().Split(",".ToCharArray());
									lat=new Latitude(Core.PrepareDoubleFromLoad(value[1]));
									lon=new Longitude(Core.PrepareDoubleFromLoad(value[0]));
									// When altitude is missing, the exception leaves latitude and
									// longitude set and alt keeps its previous value.
									alt=new Distance(Core.PrepareDoubleFromLoad(value[2]),DistanceUnit.Meters);
								} catch(Exception){
								}
								break;
						}
					}
				}
				reader.Close();
			} catch(Exception){
				if(reader!=null) reader.Close();
			}
			isImporting=false;
		}
		private static bool isloading=false;
		/// <summary>
		/// Gets true if loading waypoints
		/// </summary>
		public static bool IsLoading{
			get{
				return isloading;
			}
		}
		/// <summary>
		/// Convert FSO to waypoint
		/// </summary>
		/// <param name="filename">waypoint filename</param>
		/// <returns>true if done ok</returns>
		public static bool File2Waypoint(string filename){
			XmlTextReader reader=null;
			try{
				// The waypoint keeps the path it was loaded from, so saving it later overwrites
				// the same file.
				Waypoint wpt=new Waypoint();
				wpt.Filename=filename;
				reader=new XmlTextReader(filename);
				reader.XmlResolver=null;
				reader.WhitespaceHandling=WhitespaceHandling.None;
				string nodename="";
				while(reader.Read()){
					if(reader.NodeType==XmlNodeType.Element) nodename=reader.Name;
					if(reader.NodeType==XmlNodeType.Text){
						switch(nodename){
							case "created":
								wpt.Created=Core.PrepareDateTimeFromLoad(reader.Value.Trim());
								break;
							case "name":
								wpt.Name=reader.Value.Trim();
								break;
							case "description":
								wpt.Description=reader.Value.Trim();
								break;
							case "latitude":
								wpt.Latitude=new Latitude(Core.PrepareDoubleFromLoad(reader.Value.Trim()));
								break;
							case "longitude":
								wpt.Longitude=new	Longitude(Core.PrepareDoubleFromLoad(reader.Value.Trim()));
								break;
							case "altitude":
								wpt.Altitude=new Distance(Core.PrepareDoubleFromLoad(reader.Value.Trim()),DistanceUnit.Meters);
								break;
						}
					}
					if(reader.NodeType==XmlNodeType.CDATA){
						switch(nodename){
							case "image":
								// The image is stored as Base64 in a CDATA section, the form
								// Waypoint2File writes it in.
								Base64Decoder imgDecoder=new Base64Decoder(reader.Value.Trim().ToCharArray());
								wpt.Image=new System.Drawing.Bitmap(new System.IO.MemoryStream(imgDecoder.GetDecoded()));
								break;	
						}
					}
				}
				reader.Close();
				// Add inserts at the front, so after a full load the list order is the reverse of
				// the order the files were enumerated in.
				Add(wpt);
				return true;
			} catch(Exception){
				if(reader!=null) reader.Close();
				return false;
			}
		}
		private static Thread myLoadingThread;
		/// <summary>
		/// Load all waypoints
		/// </summary>
		public static void LoadWaypoints(){
			isloading=true;
			myLoadingThread=new Thread(new ThreadStart(LoadingThread));
			myLoadingThread.Priority=ThreadPriority.BelowNormal;
			myLoadingThread.IsBackground=true;
			myLoadingThread.Start();
		}
		private static void LoadingThread(){
			lock(myWaypointsLock){
				if(Directory.Exists(Core.WaypointsPath)){
					// The list is replaced only when the folder exists; otherwise waypoints already in
					// memory are kept. The first waypoint loaded becomes current.
					myWaypoints=new List<Waypoint>();
					currentWypID=-1;
					string[] files=Directory.GetFiles(Core.WaypointsPath,"*.wyp");
					for(int i=0;i<files.Length;i++) File2Waypoint(files[i]);
				}
			}
			isloading=false;
		}
		private static bool issaving=false;
		/// <summary>
		/// Gets true if waypoints are saving
		/// </summary>
		public static bool IsSaving{
			get{
				return issaving;
			}
		}
		/// <summary>
		/// Converts waypoint to file in FSO
		/// </summary>
		/// <param name="waypoint">waypoint</param>
		/// <returns>true if done OK</returns>
		public static bool Waypoint2File(Waypoint waypoint){
			try{
				XmlDocument doc=new XmlDocument();
				XmlNode nWaypoint=doc.CreateElement("waypoint");
					doc.AppendChild(nWaypoint);
					XmlNode nCreated=doc.CreateElement("created");
					nCreated.InnerText=Core.PrepareForSave(waypoint.Created);
					nWaypoint.AppendChild(nCreated);
					XmlNode nName=doc.CreateElement("name");
					nName.InnerText=waypoint.Name;
					nWaypoint.AppendChild(nName);
					XmlNode nDescription=doc.CreateElement("description");
					nDescription.InnerText=waypoint.Description;
					nWaypoint.AppendChild(nDescription);
					XmlNode nLatitude=doc.CreateElement("latitude");
					nLatitude.InnerText=Core.PrepareForSave(waypoint.Latitude.DecimalDegrees);
					nWaypoint.AppendChild(nLatitude);
					XmlNode nLongitude=doc.CreateElement("longitude");
					nLongitude.InnerText=Core.PrepareForSave(waypoint.Longitude.DecimalDegrees);
					nWaypoint.AppendChild(nLongitude);
					XmlNode nAltitude=doc.CreateElement("altitude");
					nAltitude.InnerText=Core.PrepareForSave(waypoint.Altitude.ToMeters().Value);
					nWaypoint.AppendChild(nAltitude);
				// An image that fails to encode is dropped while the rest of the waypoint is still
				// saved.
				if(waypoint.Image!=null){
					try{
						XmlNode nImage=doc.CreateElement("image");
						System.IO.MemoryStream ms=new System.IO.MemoryStream();
						waypoint.Image.Save(ms,System.Drawing.Imaging.ImageFormat.Jpeg);
						Base64Encoder imgEncoder=new Base64Encoder(ms.ToArray());
						XmlCDataSection imgCDATA=doc.CreateCDataSection(new string(imgEncoder.GetEncoded()));
						nImage.AppendChild(imgCDATA);
						nWaypoint.AppendChild(nImage);
					} catch(Exception){}
				}
				doc.Save(waypoint.Filename);
			} catch(Exception){
				return false;
			}
			return true;
		}
		private static Thread mySavingThread;
		/// <summary>
		/// Save all waypoints
		/// </summary>
		public static void SaveWaypoints(){
			issaving=true;
			mySavingThread=new Thread(new ThreadStart(SavingThread));
			mySavingThread.Priority=ThreadPriority.BelowNormal;
			// A foreground thread keeps the process alive until every waypoint file has been
			// written.
			mySavingThread.IsBackground=false;
			mySavingThread.Start();
		}
		private static void SavingThread(){
			if(!Directory.Exists(Core.WaypointsPath)) Directory.CreateDirectory(Core.WaypointsPath);
			// Count and Get are re-evaluated on each pass, so waypoints added or removed during
			// the save change what is written.
			if(Directory.Exists(Core.WaypointsPath) && Count>0){
				for(int i=0;i<Count;i++) Waypoint2File(Get(i));
			}
			issaving=false;
		}
	}
}
