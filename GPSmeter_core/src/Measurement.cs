/*
 * Holds a recorded track of points with running statistics, and moves it to and from a text file
 * of single-quoted, semicolon-separated lines and out to CSV, GPX and KML. Add updates the
 * extremes, the 2D and 3D totals and the climb and descent sums one point at a time, and stamps
 * each point with the totals so far; RecalculateValues rebuilds the same values from the whole
 * list. Loading, saving and exporting each run on their own thread. They report progress through
 * Status, the read-once StatusChanged flag and MPStatusCounter, which the threads share without
 * any locking. A header-only Load reads the statistics and stops at the count line, and LoadFull
 * later reads the points; Unload saves the file and then drops the list. The Changed flag, which
 * almost every mutator raises, decides whether SaveRunner writes anything.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GeoFramework;
using System.IO;
using System.Threading;
using System.Xml;

namespace GPSmeter_core
{
    public class Measurement
    {
        /// <summary>
        /// Lifecycle states of a measurement. Loading, Saving and Exporting are temporary states,
        /// and the worker threads restore the previous state when they finish; Unloaded means the
        /// statistics are known but the point list has been dropped.
        /// </summary>
        public enum MeasurementStatus
        {
            New,
            Running,
            Paused,
            Stopped,
            Loading,
            Saving,
            Unloaded,
            Exporting,
            Importing
        }

        private string myName = "";
        /// <summary>
        /// Setting the name raises Changed, so the next save writes the file again.
        /// </summary>
        public string Name
        {
            get
            {
                return myName;
            }
            set
            {
                myName = value;
                Changed = true;
            }
        }

        private string myDescription = "";
        public string Description
        {
            get
            {
                return myDescription;
            }
            set
            {
                myDescription = value;
                Changed = true;
            }
        }

        /// <summary>
        /// Creation time. It also feeds the generated file name in DBFilename.
        /// </summary>
        private DateTime myCreatingTime;

        /// <summary>
        /// Total recorded time, built up by AddMeteringTime and read from the file; the points
        /// never change it.
        /// </summary>
        public System.TimeSpan MeteringTime = TimeSpan.Zero;
        /// <summary>
        /// Part of MeteringTime that AverageSpeedMotion leaves out of its duration.
        /// </summary>
        public System.TimeSpan NoMoveTime = TimeSpan.Zero;
        public GeoFramework.Distance DistanceAltitude = GeoFramework.Distance.Empty;
        /// <summary>
        /// Sum of all upward altitude steps. DistanceAltitudeNEG sums the downward steps, so it
        /// holds a value of zero or below, and DistanceAltitude is the net change.
        /// </summary>
        public GeoFramework.Distance DistanceAltitudePOS = GeoFramework.Distance.Empty;
        public GeoFramework.Distance DistanceAltitudeNEG = GeoFramework.Distance.Empty;
        public GeoFramework.Distance Distance3D = GeoFramework.Distance.Empty;
        public GeoFramework.Distance Distance2D = GeoFramework.Distance.Empty;
        public GeoFramework.Speed MaximumSpeed = GeoFramework.Speed.Empty;
        public GeoFramework.Speed MinimumSpeed = GeoFramework.Speed.Empty;
        public GeoFramework.Distance MaximumAltitude = GeoFramework.Distance.Empty;
        public GeoFramework.Distance MinimumAltitude = GeoFramework.Distance.Empty;

        /// <summary>
        /// Picks the ground distance when ConfigManager.showgndroutes is set and the 3D path length
        /// otherwise. ToString and the list display go through this property.
        /// </summary>
        public GeoFramework.Distance Distance
        {
            get
            {
                if (ConfigManager.showgndroutes)
                    return Distance2D;
                else
                    return Distance3D;
            }
        }

        /// <summary>
        /// Raised by the setters, Add, Clear and the time adders. SaveRunner clears it after a
        /// successful write and LoadRunner clears it at the end of a load, because loading goes
        /// through the same setters.
        /// </summary>
        public bool Changed = false;
        private string dbFilename = "";
        private MeasurementStatus myStatus = MeasurementStatus.New;
        private bool statusChanged = false;

        private List<MeasurementPoint> myPoints = new List<MeasurementPoint>();

        /// <summary>
        /// Names the measurement after its creation time and describes it with the current GPS
        /// position when one is available. Clear at the end raises Changed, so a new measurement is
        /// always written on its first save.
        /// </summary>
        public Measurement()
        {
            myCreatingTime = DateTime.Now;
            Name = myCreatingTime.ToString();
            GeoFramework.Position3D p = GPSinterface.CurrentPosition3D;
            if (p != null)
                Description = p.ToString();
            Clear();
        }

        /// <summary>
        /// Unlike the default constructor, this one sets the name before the creation time. Clear
        /// also raises Changed here.
        /// </summary>
        public Measurement(string name, string description)
        {
            Name = name;
            Description = description;
            myCreatingTime = DateTime.Now;
            Clear();
        }

        /// <summary>
        /// Built lazily from the measurements folder and the creation time, then kept. Changing
        /// Created after the first read does not rename the file, and Load(string) or Save(string,
        /// ...) replace the cached path.
        /// </summary>
        public string DBFilename
        {
            get
            {
                if (dbFilename.Trim().Length == 0)
                    dbFilename = Core.MeasurementsPath + "\\" + Core.PrepareForSave(Created) + ".msr";
                return dbFilename;
            }
        }

        public MeasurementStatus Status
        {
            get
            {
                return myStatus;
            }
            // Setting the status through the property raises both Changed and the status flag.
            // Setting it to Stopped starts a non-blocking save right away. The worker threads
            // assign myStatus directly when they must avoid these side effects.
            set
            {
                myStatus = value;
                Changed = true;
                statusChanged = true;
                if (value == MeasurementStatus.Stopped)
                    Save(false, false);
            }
        }

        public string StatusString
        {
            get
            {
                switch (Status)
                {
                    case MeasurementStatus.New:
                        return LanguageManager.GetText("New");
                    case MeasurementStatus.Paused:
                        return LanguageManager.GetText("Paused");
                    case MeasurementStatus.Running:
                        return LanguageManager.GetText("Running");
                    case MeasurementStatus.Stopped:
                        return LanguageManager.GetText("Stopped");
                    case MeasurementStatus.Loading:
                        // While loading, Count is the number of points read so far and
                        // MPStatusCounter is the total taken from the file's count line, for
                        // example "Loading 120/500". Saving and exporting show the two values in
                        // the opposite order.
                        return LanguageManager.GetText("Loading") + " " + Count + "/" + MPStatusCounter;
                    case MeasurementStatus.Unloaded:
                        return LanguageManager.GetText("Unloaded");
                    case MeasurementStatus.Saving:
                        return LanguageManager.GetText("Saving") + " " + MPStatusCounter + "/" + Count;
                    case MeasurementStatus.Exporting:
                        return LanguageManager.GetText("Exporting") + " " + MPStatusCounter + "/" + Count;
                    case MeasurementStatus.Importing:
                        return LanguageManager.GetText("Importing");
                    default:
                        return LanguageManager.GetText("Status unknown!");
                }
            }
        }

        /// <summary>
        /// A read-once notification: the first read after a change returns true and resets the
        /// flag. A second caller polling the same measurement therefore misses that change.
        /// </summary>
        public bool StatusChanged
        {
            get
            {
                if (statusChanged)
                {
                    statusChanged = false;
                    return true;
                }
                else
                    return false;
            }
        }

        public DateTime Created
        {
            get
            {
                return myCreatingTime;
            }
            set
            {
                myCreatingTime = value;
                Changed = true;
            }
        }

        /// <summary>
        /// Produces the list text, for example "[Paused] Morning walk 00:42:10 3.2 km", using the
        /// distance chosen by the Distance property.
        /// </summary>
        public override string ToString()
        {
            return "[" + StatusString + "] " + Name + " " + MeasurementsManager.FormatTimespan(this.MeteringTime) + " " + MeasurementsManager.FormatLength(this.Distance, true, false);
        }

        /// <summary>
        /// Appends one point and updates every statistic incrementally. For the first point, mpLast
        /// is the point itself, so both segment lengths are measured from the point to itself and
        /// the altitude step is zero.
        /// </summary>
        public void Add(MeasurementPoint mp)
        {
            MeasurementPoint mpLast = mp;
            if (myPoints.Count > 0)
                mpLast = myPoints[myPoints.Count - 1];

            // The Empty check lets the first point set the altitude extremes no matter what value
            // Empty converts to. The speed checks below have no such check.
            if (mp.Altitude.ToMeters().Value > MaximumAltitude.ToMeters().Value || MaximumAltitude == GeoFramework.Distance.Empty)
                MaximumAltitude = mp.Altitude;
            if (mp.Altitude.ToMeters().Value < MinimumAltitude.ToMeters().Value || MinimumAltitude == GeoFramework.Distance.Empty)
                MinimumAltitude = mp.Altitude;
            if (mp.Speed.ToMetersPerSecond().Value > MaximumSpeed.ToMetersPerSecond().Value)
                MaximumSpeed = mp.Speed;
            if (mp.Speed.ToMetersPerSecond().Value < MinimumSpeed.ToMetersPerSecond().Value)
                MinimumSpeed = mp.Speed;

            double dist2DNew = MeasurementsManager.CalculateDistance2D(mp.Latitude.DecimalDegrees, mp.Longitude.DecimalDegrees, mpLast.Latitude.DecimalDegrees, mpLast.Longitude.DecimalDegrees);
            double dist3DNew = MeasurementsManager.CalculateDistance3D(mp.Latitude.DecimalDegrees, mp.Longitude.DecimalDegrees, mp.Altitude.ToMeters().Value, mpLast.Latitude.DecimalDegrees, mpLast.Longitude.DecimalDegrees, mpLast.Altitude.ToMeters().Value);

            // Each point gets a new Distance holding the running totals rather than a shared one.
            // For segments of 100 m and then 50 m, the second point holds 100 m and the third
            // holds 150 m.
            Distance2D += new GeoFramework.Distance(dist2DNew, GeoFramework.DistanceUnit.Meters);
            Distance3D += new GeoFramework.Distance(dist3DNew, GeoFramework.DistanceUnit.Meters);
            mp.Distance2D = new GeoFramework.Distance(Distance2D.Value, Distance2D.Units);
            mp.Distance3D = new GeoFramework.Distance(Distance3D.Value, Distance3D.Units);

            // Splits the altitude step into climb and descent. For altitudes 100, 120 and 110 m,
            // the net change is +10 m, the climb is 20 m and the descent is -10 m.
            GeoFramework.Distance newHeigthDistance = mp.Altitude - mpLast.Altitude;
            DistanceAltitude += newHeigthDistance;
            if (newHeigthDistance.Value > 0)
                DistanceAltitudePOS += newHeigthDistance;
            if (newHeigthDistance.Value < 0)
                DistanceAltitudeNEG += newHeigthDistance;

            myPoints.Add(mp);
            Changed = true;
        }

        /// <summary>
        /// Appends a point without touching any statistic or the point's own distance values.
        /// RecalculateValues must run afterwards before those values are read.
        /// </summary>
        public void AddNoRecalculate(MeasurementPoint mp)
        {
            myPoints.Add(mp);
            Changed = true;
        }

        /// <summary>
        /// Rebuilds all statistics and every point's cumulative distances from the list, using the
        /// same steps as Add. With an empty list the loop never runs, so the old values stay as
        /// they are.
        /// </summary>
        public void RecalculateValues()
        {
            MeasurementPoint mpLast, mpCurrent;

            for (int i = 0; i < myPoints.Count; i++)
            {
                // The reset happens inside the loop at index 0, where the first point serves as
                // its own predecessor, just as Add treats the first point.
                if (i == 0)
                {
                    mpLast = myPoints[i];
                    MinimumAltitude = MaximumAltitude = mpLast.Altitude;
                    MinimumSpeed = MaximumSpeed = GeoFramework.Speed.AtRest;
                    DistanceAltitude = DistanceAltitudePOS = DistanceAltitudeNEG = Distance3D = Distance2D = GeoFramework.Distance.Empty;
                }
                else
                    mpLast = myPoints[i - 1];
                mpCurrent = myPoints[i];

                if (mpCurrent.Altitude.ToMeters().Value > MaximumAltitude.ToMeters().Value || MaximumAltitude == GeoFramework.Distance.Empty)
                    MaximumAltitude = mpCurrent.Altitude;
                if (mpCurrent.Altitude.ToMeters().Value < MinimumAltitude.ToMeters().Value || MinimumAltitude == GeoFramework.Distance.Empty)
                    MinimumAltitude = mpCurrent.Altitude;
                if (mpCurrent.Speed.ToMetersPerSecond().Value > MaximumSpeed.ToMetersPerSecond().Value)
                    MaximumSpeed = mpCurrent.Speed;
                if (mpCurrent.Speed.ToMetersPerSecond().Value < MinimumSpeed.ToMetersPerSecond().Value)
                    MinimumSpeed = mpCurrent.Speed;

                double dist2DNew = MeasurementsManager.CalculateDistance2D(mpCurrent.Latitude.DecimalDegrees, mpCurrent.Longitude.DecimalDegrees, mpLast.Latitude.DecimalDegrees, mpLast.Longitude.DecimalDegrees);
                double dist3DNew = MeasurementsManager.CalculateDistance3D(mpCurrent.Latitude.DecimalDegrees, mpCurrent.Longitude.DecimalDegrees, mpCurrent.Altitude.ToMeters().Value, mpLast.Latitude.DecimalDegrees, mpLast.Longitude.DecimalDegrees, mpLast.Altitude.ToMeters().Value);

                Distance2D += new GeoFramework.Distance(dist2DNew, GeoFramework.DistanceUnit.Meters);
                Distance3D += new GeoFramework.Distance(dist3DNew, GeoFramework.DistanceUnit.Meters);
                mpCurrent.Distance2D = new GeoFramework.Distance(Distance2D.Value, Distance2D.Units);
                mpCurrent.Distance3D = new GeoFramework.Distance(Distance3D.Value, Distance3D.Units);

                GeoFramework.Distance newHeigthDistance = mpCurrent.Altitude - mpLast.Altitude;
                DistanceAltitude += newHeigthDistance;
                if (newHeigthDistance.Value > 0)
                    DistanceAltitudePOS += newHeigthDistance;
                if (newHeigthDistance.Value < 0)
                    DistanceAltitudeNEG += newHeigthDistance;
            }
        }

        public int Count
        {
            get
            {
                return myPoints.Count;
            }
        }

        /// <summary>
        /// The list can be null after an unload, so it is created again here before it is cleared.
        /// Name, description and creation time are kept; all statistics and both timers return to
        /// empty or zero.
        /// </summary>
        public void Clear()
        {
            if (myPoints == null)
                myPoints = new List<MeasurementPoint>();
            myPoints.Clear();

            DistanceAltitude = GeoFramework.Distance.Empty;
            DistanceAltitudeNEG = GeoFramework.Distance.Empty;
            DistanceAltitudePOS = GeoFramework.Distance.Empty;
            Distance3D = GeoFramework.Distance.Empty;
            Distance2D = GeoFramework.Distance.Empty;
            MeteringTime = TimeSpan.Zero;
            NoMoveTime = TimeSpan.Zero;
            MaximumSpeed = GeoFramework.Speed.Empty;
            MinimumSpeed = GeoFramework.Speed.Empty;
            MaximumAltitude = GeoFramework.Distance.Empty;
            MinimumAltitude = GeoFramework.Distance.Empty;

            Changed = true;
        }

        /// <summary>
        /// Returns null instead of throwing when the index is out of range or the list is empty;
        /// callers such as First and Last rely on this.
        /// </summary>
        public MeasurementPoint Get(int index)
        {
            if (Count > 0 && index >= 0 && index < Count)
                return myPoints[index];
            else
                return null;
        }

        public MeasurementPoint First
        {
            get
            {
                if (Count > 0)
                {
                    return Get(0);
                }
                else
                    return null;
            }
        }

        public MeasurementPoint Last
        {
            get
            {
                if (Count > 0)
                {
                    return Get(Count - 1);
                }
                else
                    return null;
            }
        }

        public enum Exporters
        {
            KML, CSV, GPX
        }

        /// <summary>
        /// The export thread reads the target path from this field when it starts, so the path is
        /// set before the thread is created.
        /// </summary>
        private Thread myExportThread;
        private string exportFilename;
        /// <summary>
        /// Starts the chosen exporter on a foreground thread at below-normal priority and returns
        /// at once; progress shows through Status. Because the thread is not a background thread, a
        /// running export keeps the process alive until the file is written.
        /// </summary>
        public void ExportTo(string filename, Exporters exporter)
        {
            exportFilename = filename;
            switch (exporter)
            {
                case Exporters.KML:
                    myExportThread = new Thread(new ThreadStart(ToKML));
                    myExportThread.IsBackground = false;
                    myExportThread.Priority = ThreadPriority.BelowNormal;
                    myExportThread.Start();
                    break;
                case Exporters.GPX:
                    myExportThread = new Thread(new ThreadStart(ToGPX));
                    myExportThread.IsBackground = false;
                    myExportThread.Priority = ThreadPriority.BelowNormal;
                    myExportThread.Start();
                    break;
                case Exporters.CSV:
                    myExportThread = new Thread(new ThreadStart(ToCSV));
                    myExportThread.IsBackground = false;
                    myExportThread.Priority = ThreadPriority.BelowNormal;
                    myExportThread.Start();
                    break;
            }
        }

        private void ToCSV()
        {
            // The status is read before it is overwritten, so it can be restored at the end
            // whether or not the export succeeded.
            MeasurementStatus oldStatus = this.Status;
            StreamWriter sw = null;
            try
            {
                // myStatus is set directly instead of through Status, so the export neither raises
                // Changed nor triggers the save that Stopped would start.
                this.myStatus = MeasurementStatus.Exporting;
                statusChanged = true;
                MPStatusCounter = 0;
                sw = new StreamWriter(exportFilename, false, Encoding.Default);
                // Double quotes in the name and description become apostrophes, so the quoted CSV
                // fields stay well formed.
                sw.WriteLine("\"" + Name.Replace("\"", "'") + "\"");
                sw.WriteLine("\"" + Description.Replace("\"", "'") + "\"");
                sw.WriteLine("\"" + LanguageManager.GetText("Latitude") + "\";\"" + LanguageManager.GetText("Longitude") + "\";\"" + LanguageManager.GetText("Altitude") + " [m]\";\"" + LanguageManager.GetText("Speed") + " [m/s]\";\"" + LanguageManager.GetText("Bearing") + "\";\"" + LanguageManager.GetText("Timestamp") + "\"");
                for (int i = 0; i < Count; i++)
                {
                    this.MPStatusCounter = i;
                    sw.WriteLine(this.Get(i).ToStringCSV());
                }
                sw.Close();
            }
            catch (Exception)
            {
                try { if (sw != null) sw.Close(); }
                catch (Exception) { }
            }
            // Runs after the try block, so the status returns even when the writer throws. Any
            // such error is swallowed, and the caller learns of it only from a missing or partial
            // file.
            this.myStatus = oldStatus;
            this.statusChanged = true;
        }

        private void ToGPX()
        {
            MeasurementStatus oldStatus = this.Status;
            XmlTextWriter xtw = null;
            try
            {
                this.myStatus = MeasurementStatus.Exporting;
                statusChanged = true;
                MPStatusCounter = 0;
                xtw = new XmlTextWriter(exportFilename, System.Text.Encoding.UTF8);
                // Nesting is gpx > trk > trkseg > trkpt. The three end calls after the loop close
                // trkseg, trk and gpx in that order.
                xtw.WriteStartElement("gpx");
                xtw.WriteAttributeString("version", "1.1");
                xtw.WriteAttributeString("creator", "Fabrikam GPSmeter Professional Edition");
                xtw.WriteElementString("metadata", "Fabrikam GPSmeter Professional Edition " + ConfigManager.LongVersionString + " - " + LanguageManager.GetWebsite());
                xtw.WriteStartElement("trk");
                xtw.WriteElementString("name", Name);
                xtw.WriteStartElement("desc");
                xtw.WriteCData(Description);
                xtw.WriteEndElement();
                xtw.WriteElementString("number", "0");
                xtw.WriteStartElement("trkseg");
                for (int i = 0; i < Count; i++)
                {
                    MPStatusCounter = i;
                    xtw.WriteStartElement("trkpt");
                    // Numbers are formatted with the current culture, so a decimal comma is
                    // swapped for a point. For example, 8,5421 becomes 8.5421.
                    xtw.WriteAttributeString("lon", Get(i).Longitude.DecimalDegrees.ToString().Replace(",", "."));
                    xtw.WriteAttributeString("lat", Get(i).Latitude.DecimalDegrees.ToString().Replace(",", "."));
                    // The timestamp is converted to UTC and written in the sortable "s" format,
                    // such as 2010-01-01T12:00:00.
                    xtw.WriteElementString("time", Get(i).Timestamp.ToUniversalTime().ToString("s"));
                    xtw.WriteElementString("ele", Get(i).Altitude.ToMeters().Value.ToString().Replace(",", "."));
                    xtw.WriteEndElement();
                }
                xtw.WriteEndElement();
                xtw.WriteEndElement();
                xtw.WriteEndElement();
                xtw.Close();
            }
            catch (Exception)
            {
                try { if (xtw != null) xtw.Close(); }
                catch (Exception) { }
            }
            this.myStatus = oldStatus;
            this.statusChanged = true;
        }

        private void ToKML()
        {
            MeasurementStatus oldStatus = this.Status;
            XmlTextWriter xtw = null;
            try
            {
                this.myStatus = MeasurementStatus.Exporting;
                statusChanged = true;
                MPStatusCounter = 0;
                xtw = new XmlTextWriter(exportFilename, System.Text.Encoding.UTF8);
                // Nesting is kml > Folder > Placemark, and the Placemark holds LookAt, Style and
                // one LineString for the whole route.
                xtw.WriteStartElement("kml");
                xtw.WriteAttributeString("xmlns", "http://earth.google.com/kml/2.1");
                xtw.WriteStartElement("Folder");
                xtw.WriteElementString("name", Name);
                xtw.WriteStartElement("description");
                xtw.WriteCData(Description);
                xtw.WriteEndElement();
                xtw.WriteStartElement("Placemark");
                xtw.WriteElementString("name", LanguageManager.GetText("Route"));
                xtw.WriteStartElement("LookAt");
                // The camera is placed above the first point. The range is that point's altitude
                // plus 300 m, so 450 m for a start at 150 m. Without points it stays empty.
                if (Count > 0)
                {
                    xtw.WriteElementString("longitude", Get(0).Longitude.DecimalDegrees + "");
                    xtw.WriteElementString("latitude", Get(0).Latitude.DecimalDegrees + "");
                    xtw.WriteElementString("altitude", Get(0).Altitude.ToMeters().Value + "");
                    xtw.WriteElementString("range", (Get(0).Altitude.ToMeters().Value + 300) + "");
                }
                xtw.WriteEndElement();

                xtw.WriteStartElement("Style");
                xtw.WriteStartElement("IconStyle");
                xtw.WriteStartElement("Icon");
                xtw.WriteElementString("href", "root://icons/palette-4.png");
                xtw.WriteElementString("x", "32");
                xtw.WriteElementString("y", "160");
                xtw.WriteElementString("w", "32");
                xtw.WriteElementString("h", "32");
                xtw.WriteEndElement();
                xtw.WriteEndElement();
                xtw.WriteStartElement("LineStyle");
                xtw.WriteElementString("color", "ffe1e1c8");
                xtw.WriteElementString("width", "2");
                xtw.WriteEndElement();
                xtw.WriteEndElement();

                xtw.WriteStartElement("LineString");
                // Coordinates are built as "longitude,latitude,altitude" triples separated by
                // spaces, with decimal commas changed to points. The trailing space is trimmed
                // before writing.
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < Count; i++)
                {
                    MPStatusCounter = i;
                    sb.Append(Get(i).Longitude.DecimalDegrees.ToString().Replace(',', '.') + "," + Get(i).Latitude.DecimalDegrees.ToString().Replace(',', '.') + "," + Get(i).Altitude.ToMeters().Value.ToString().Replace(',', '.') + " ");
                }
                xtw.WriteElementString("coordinates", sb.ToString().Trim());
                // These end calls close LineString, Placemark and Folder; the one after the blank
                // line closes kml.
                xtw.WriteEndElement();
                xtw.WriteEndElement();
                xtw.WriteEndElement();

                xtw.WriteEndElement();
                xtw.Close();
            }
            catch (Exception)
            {
                try { if (xtw != null) xtw.Close(); }
                catch (Exception) { }
            }
            // The status is restored even after a failed export, as in the other exporters.
            this.myStatus = oldStatus;
            this.statusChanged = true;
        }

        private Thread myLoadThread;
        private Thread mySaveThread;

        /// <summary>
        /// Loads from the generated or cached file name.
        /// </summary>
        public void Load()
        {
            Load(DBFilename);
        }

        /// <summary>
        /// Starts a header-only load on a background thread. Calls made while a load or save is
        /// running are ignored. The file name is cached, so a later LoadFull or Save uses the same
        /// file.
        /// </summary>
        public void Load(string filename)
        {
                if (Status != MeasurementStatus.Loading && Status != MeasurementStatus.Saving)
                {
                    loadFull = false;
                    dbFilename = filename;
                    myLoadThread = new Thread(new ThreadStart(LoadRunner));
                    myLoadThread.Priority = ThreadPriority.BelowNormal;
                    myLoadThread.IsBackground = true;
                    myLoadThread.Start();
                }
        }

        /// <summary>
        /// Saves without blocking, and SaveRunner drops the points once the write succeeds. The
        /// call does nothing while the status is Loading or Unloaded.
        /// </summary>
        public void Unload()
        {
            Save(false, true);
        }

        /// <summary>
        /// Reads the points of a measurement that a header-only load or an unload left Unloaded; in
        /// any other state the call is ignored. It uses the file name cached by the earlier load or
        /// save.
        /// </summary>
        public void LoadFull()
        {
            if (Status == MeasurementStatus.Unloaded)
            {
                loadFull = true;
                myLoadThread = new Thread(new ThreadStart(LoadRunner));
                myLoadThread.Priority = ThreadPriority.BelowNormal;
                myLoadThread.IsBackground = true;
                myLoadThread.Start();
            }
        }

        private bool loadFull = false;
        /// <summary>
        /// Progress counter shared with the worker threads: it is the current index during export
        /// and save, and the expected total during load.
        /// </summary>
        public int MPStatusCounter = 0;

        private void LoadRunner()
        {
            // Setting the status through the property marks the measurement as Changed. The end of
            // this method clears that flag again once loading has finished.
            Status = MeasurementStatus.Loading;
            MeasurementStatus measoldStatus = MeasurementStatus.New;
            try
            {
                // When the file is missing, nothing is read and the status is left as Loading.
                if (File.Exists(DBFilename))
                {
                    string fieldSplitString = ";";
                    string[] splitBuf = null;
                    StreamReader sr = new StreamReader(DBFilename, Encoding.Unicode);
                    String line = sr.ReadLine();
                    if (line != null)
                    {
                        splitBuf = line.Split(fieldSplitString.ToCharArray());
                        // The first field, with its quotes removed, must read MEASUREMENT.
                        // Otherwise, or when the file is empty, the file is renamed with an
                        // .INVALID suffix and the load ends.
                        if (splitBuf[0].Trim('\'').CompareTo("MEASUREMENT") != 0)
                        {
                            sr.Close();
                            File.Move(DBFilename, DBFilename + ".INVALID");
                            return;
                        }
                    }
                    else
                    {
                        sr.Close();
                        File.Move(DBFilename, DBFilename + ".INVALID");
                        return;
                    }
                    // A full load resets every statistic because Add accumulates them again from
                    // the points. A header-only load drops only the points and keeps the values
                    // read from the header; after an unload the list is null, so a new one is made.
                    if (loadFull)
                        Clear();
                    else
                        myPoints = new List<MeasurementPoint>();

                    bool breakWhile = false;
                    while (!breakWhile && (line = sr.ReadLine()) != null)
                    {
                        // Raises the thread to normal priority while this measurement is the
                        // current one, and lowers it again when another one becomes current.
                        if (MeasurementsManager.CurrentMeasurement == this && myLoadThread.Priority != ThreadPriority.Normal)
                            myLoadThread.Priority = ThreadPriority.Normal;
                        if (MeasurementsManager.CurrentMeasurement != this && myLoadThread.Priority != ThreadPriority.BelowNormal)
                            myLoadThread.Priority = ThreadPriority.BelowNormal;

                        try
                        {
                            // Each line is a key and a value, both single-quoted and separated by
                            // a semicolon. Unknown keys are ignored, and a line that fails to
                            // parse is skipped by the empty catch, so one bad line does not end
                            // the load.
                            splitBuf = line.Split(fieldSplitString.ToCharArray());
                            switch (splitBuf[0].Trim('\''))
                            {
                                case "name":
                                    Name = Core.PrepareStringFromLoad(splitBuf[1].Trim('\''));
                                    break;
                                case "description":
                                    Description = Core.PrepareStringFromLoad(splitBuf[1].Trim('\''));
                                    break;
                                case "created":
                                    Created = Core.PrepareDateTimeFromLoad(splitBuf[1].Trim('\''));
                                    break;
                                case "status":
                                    // The status is only remembered here; it is applied after the
                                    // whole file has been read.
                                    measoldStatus = (MeasurementStatus)Int32.Parse(splitBuf[1].Trim('\''));
                                    break;
                                case "nomoveduration":
                                    NoMoveTime = Core.PrepareTimeSpanFromLoad(splitBuf[1].Trim('\''));
                                    break;
                                case "duration":
                                    MeteringTime = Core.PrepareTimeSpanFromLoad(splitBuf[1].Trim('\''));
                                    break;
                                case "distance3D":
                                    Distance3D = new GeoFramework.Distance(Core.PrepareDoubleFromLoad(splitBuf[1].Trim('\'')), GeoFramework.DistanceUnit.Meters);
                                    break;
                                case "distance2D":
                                    Distance2D = new GeoFramework.Distance(Core.PrepareDoubleFromLoad(splitBuf[1].Trim('\'')), GeoFramework.DistanceUnit.Meters);
                                    break;
                                // The count is the last header line. A header-only load stops
                                // here, so the long points line is never parsed. A full load
                                // zeroes the distance totals just read, because Add rebuilds them
                                // from the points.
                                case "count":
                                    MPStatusCounter = Core.PrepareIntegerFromLoad(splitBuf[1].Trim('\''));
                                    if (!loadFull)
                                    {
                                        breakWhile = true;
                                        break;
                                    }
                                    Distance2D = GeoFramework.Distance.Empty;
                                    Distance3D = GeoFramework.Distance.Empty;
                                    break;
                                // All points sit on one line as space-separated tokens. A token
                                // that ParseDBString cannot read comes back as null and is
                                // skipped.
                                case "points":
                                    string splitStringP = " ";
                                    string[] pS = splitBuf[1].Trim('\'').Trim().Split(splitStringP.ToCharArray());
                                    for (int i = 0; i < pS.Length; i++)
                                    {
                                        MeasurementPoint mp = MeasurementPoint.ParseDBString(pS[i].Trim());
                                        if (mp != null)
                                            Add(mp);
                                    }
                                    break;
                            }
                        }
                        catch (Exception) { }
                    }
                    sr.Close();

                    // Recording does not resume after a load, so a saved Running becomes Paused,
                    // and an interrupted Saving becomes Stopped. The value goes straight into
                    // myStatus so that Stopped does not start another save.
                    if (loadFull)
                    {
                        if (measoldStatus == MeasurementStatus.Running)
                            measoldStatus = MeasurementStatus.Paused;
                        if (measoldStatus == MeasurementStatus.Saving)
                            measoldStatus = MeasurementStatus.Stopped;
                        myStatus = measoldStatus;
                        statusChanged = true;
                    }
                    else
                    {
                        // After a header-only load, a measurement that was never started stays
                        // New; any other becomes Unloaded until LoadFull runs.
                        if (measoldStatus == MeasurementStatus.New)
                            Status = MeasurementStatus.New;
                        else
                            Status = MeasurementStatus.Unloaded;
                    }
                }
            }
            catch (Exception)
            {
                // Any error outside the per-line parsing leaves an empty list and the Unloaded
                // status.
                myPoints = new List<MeasurementPoint>();
                Status = MeasurementStatus.Unloaded;
            }
            Changed = false;
        }

        /// <summary>
        /// Makes sure the measurements folder exists before writing to the generated or cached file
        /// name.
        /// </summary>
        public void Save(bool block, bool unload)
        {
            if (!Directory.Exists(Core.MeasurementsPath))
                Directory.CreateDirectory(Core.MeasurementsPath);
            Save(DBFilename, block, unload);
        }

        /// <summary>
        /// Does nothing while Loading or Unloaded. The save runs on a foreground thread so that it
        /// finishes even if the application closes, and block waits for it. The file name and the
        /// unload request are stored in fields for the thread to read.
        /// </summary>
        public void Save(string filename, bool block, bool unload)
        {
            if (Status != MeasurementStatus.Loading && Status != MeasurementStatus.Unloaded)
            {
                dbFilename = filename;
                unloadAfterSave = unload;
                mySaveThread = new Thread(new ThreadStart(SaveRunner));
                mySaveThread.Priority = ThreadPriority.Normal;
                mySaveThread.IsBackground = false;
                mySaveThread.Start();
                if (block)
                    mySaveThread.Join();
            }
        }

        /// <summary>
        /// Passed from Save to SaveRunner. It is a field, so a second Save started before the
        /// thread reads it replaces the value.
        /// </summary>
        private bool unloadAfterSave = false;

        /// <summary>
        /// Writes the measurement file on the calling thread of Save and sets the status back when
        /// done. The status current before saving is stored in the file, not Saving. When nothing
        /// has Changed, no file is written, but the status is still restored and the flag is still
        /// raised. When writing fails, the measurement stays Changed and is not unloaded.
        /// </summary>
        private void SaveRunner()
        {
            MeasurementStatus measoldStatus = Status;
            bool failed = false;
            StreamWriter sw = null;
            if (Changed)
            {
                try
                {
                    // Setting Saving through the property cannot start another save, because only
                    // Stopped does that.
                    Status = MeasurementStatus.Saving;
                    MPStatusCounter = 0;
                    sw = new StreamWriter(DBFilename, false, Encoding.Unicode);
                    sw.WriteLine("'MEASUREMENT'");
                    sw.WriteLine("'name';'" + Core.PrepareForSave(Name) + "'");
                    sw.WriteLine("'description';'" + Core.PrepareForSave(Description) + "'");
                    sw.WriteLine("'created';'" + Core.PrepareForSave(Created) + "'");
                    // The status taken before Saving is written, so a stopped measurement reloads
                    // as Stopped and a running one reloads as Paused.
                    sw.WriteLine("'status';'" + ((int)measoldStatus) + "'");
                    sw.WriteLine("'nomoveduration';'" + Core.PrepareForSave(NoMoveTime) + "'");
                    sw.WriteLine("'duration';'" + Core.PrepareForSave(MeteringTime) + "'");
                    sw.WriteLine("'distance3D';'" + Core.PrepareForSave(Distance3D.ToMeters().Value) + "'");
                    sw.WriteLine("'distance2D';'" + Core.PrepareForSave(Distance2D.ToMeters().Value) + "'");
                    // The count line is written before the points so that a header-only load can
                    // stop right here.
                    sw.WriteLine("'count';'" + Core.PrepareForSave(Count) + "'");
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < Count; i++)
                    {
                        // Progress counts from 1, so the display reaches Count/Count when the last
                        // point is written.
                        MPStatusCounter = i + 1;
                        sb.Append(Get(i).ToStringDB() + " ");
                    }
                    sw.WriteLine("'points';'" + sb.ToString().Trim() + "'");
                    sw.Close();
                }
                catch (Exception)
                {
                    failed = true;
                    try { if (sw != null) sw.Close(); }
                    catch (Exception) { }
                }
            }
            // The points are dropped only after a successful write. A failed unload keeps the data
            // in memory and restores the earlier status.
            if (unloadAfterSave && !failed)
            {
                myPoints.Clear();
                myPoints = null;
                myStatus = MeasurementStatus.Unloaded;
            }
            else
                myStatus = measoldStatus;
            statusChanged = true;
            // A failed write leaves Changed set, so the next save tries again.
            Changed = failed;
        }

        public GeoFramework.Speed AverageSpeedOverall
        {
            get
            {
                if (Count > 1)
                {
                    // For example, 1500 m in 600 s gives 2.5 m/s. Both averages use the ground
                    // distance, whatever showgndroutes is set to.
                    double duration = MeteringTime.Ticks / (double)TimeSpan.TicksPerSecond;
                    if (duration == 0)
                        return GeoFramework.Speed.AtRest;
                    else
                    {
                        double dist = Distance2D.ToMeters().Value;
                        return new GeoFramework.Speed(dist / duration, GeoFramework.SpeedUnit.MetersPerSecond);
                    }
                }
                else
                    return GeoFramework.Speed.AtRest;
            }
        }

        /// <summary>
        /// Leaves out the standing time. For example, 1500 m over 600 s with 120 s standing gives
        /// 1500 / 480 = 3.125 m/s. When the standing time equals the whole time, the duration is
        /// zero and the result is AtRest.
        /// </summary>
        public GeoFramework.Speed AverageSpeedMotion
        {
            get
            {
                if (Count > 1)
                {
                    double duration = MeteringTime.Subtract(NoMoveTime).Ticks / (double)TimeSpan.TicksPerSecond;
                    if (duration == 0)
                        return GeoFramework.Speed.AtRest;
                    else
                    {
                        double dist = Distance2D.ToMeters().Value;
                        return new GeoFramework.Speed(dist / duration, GeoFramework.SpeedUnit.MetersPerSecond);
                    }
                }
                else
                    return GeoFramework.Speed.AtRest;
            }
        }

        /// <summary>
        /// Straight-line distance from the first point to the last, chosen by the same setting as
        /// Distance.
        /// </summary>
        public GeoFramework.Distance BeelineDistance
        {
            get
            {
                if (ConfigManager.showgndroutes)
                    return BeelineDistance2D;
                else
                    return BeelineDistance3D;
            }
        }

        /// <summary>
        /// With fewer than two points, the result is 0 m rather than Empty.
        /// </summary>
        public GeoFramework.Distance BeelineDistance2D
        {
            get
            {
                if (myPoints.Count > 1)
                {
                    MeasurementPoint mp1 = Get(0);
                    MeasurementPoint mp2 = Get(Count - 1);
                    double dist = MeasurementsManager.CalculateDistance2D(mp1.Latitude.DecimalDegrees, mp1.Longitude.DecimalDegrees, mp2.Latitude.DecimalDegrees, mp2.Longitude.DecimalDegrees);
                    return new GeoFramework.Distance(dist, GeoFramework.DistanceUnit.Meters);
                }
                else
                    return new GeoFramework.Distance(0, GeoFramework.DistanceUnit.Meters);
            }
        }

        public GeoFramework.Distance BeelineDistance3D
        {
            get
            {
                if (myPoints.Count > 1)
                {
                    MeasurementPoint mp1 = Get(0);
                    MeasurementPoint mp2 = Get(Count - 1);
                    double dist = MeasurementsManager.CalculateDistance3D(mp1.Latitude.DecimalDegrees, mp1.Longitude.DecimalDegrees, mp1.Altitude.ToMeters().Value, mp2.Latitude.DecimalDegrees, mp2.Longitude.DecimalDegrees, mp2.Altitude.ToMeters().Value);
                    return new GeoFramework.Distance(dist, GeoFramework.DistanceUnit.Meters);
                }
                else
                    return new GeoFramework.Distance(0, GeoFramework.DistanceUnit.Meters);
            }
        }

        /// <summary>
        /// Adds elapsed time to the total, which feeds both averages, and raises Changed.
        /// </summary>
        public void AddMeteringTime(System.TimeSpan ts)
        {
            MeteringTime = MeteringTime.Add(ts);
            Changed = true;
        }

        /// <summary>
        /// Adds time to the standing total that AverageSpeedMotion leaves out, and raises Changed.
        /// </summary>
        public void AddNoMoveTime(System.TimeSpan ts)
        {
            NoMoveTime = NoMoveTime.Add(ts);
            Changed = true;
        }
    }
}
