/*
 * Keeps the in-memory list of measurements, runs recording from a once-per-second background loop,
 * and turns positions, speeds, lengths and durations into display strings according to
 * ConfigManager settings. Start or Reset creates an empty list and launches the loop. Each second
 * the loop adds time to every running measurement, appends points from MeasurementPoint.Create
 * depending on whether GPSinterface reports movement, and plays a warning sound while configured
 * altitude or speed limits are exceeded. Measurements are inserted at index 0, so the newest comes
 * first, and the selection is set to 0 after every insert and to -1 after a removal. Loading and
 * saving run on their own threads and report progress only through the IsLoading and IsSaving
 * flags, which callers poll.
 */
using System;
using System.Threading;
using GeoFramework;
using GeoFramework.Gps;
using System.Collections.Generic;
using OpenNETCF.WindowsCE;
using System.IO;
using System.Windows.Forms;

namespace GPSmeter_core
{
    /// <summary>
    /// Every member is static, so all callers and threads work on the same list, selection and
    /// flags.
    /// </summary>
    public class MeasurementsManager
    {
        /// <summary>
        /// Selected index into myMeasurements, or -1 for none; it is read and written through
        /// CurrentMeasurementID, which range-checks it.
        /// </summary>
        static int currentmeasurementid = -1;
        /// <summary>
        /// The recording loop thread. Reset creates it only while this is null, so later Reset
        /// calls reuse the stored thread object instead of starting another.
        /// </summary>
        static Thread myThread;
        /// <summary>
        /// Loop condition for Runner: Reset sets it true and Stop sets it false, and the loop
        /// leaves at its next check, at most about one tick later.
        /// </summary>
        static bool isMeasuring = false;

        /// <summary>
        /// The measurements, newest at index 0 because every Add inserts at the front. Many members
        /// create it lazily when null, so a read before Reset or a load sees an empty list rather
        /// than an exception.
        /// </summary>
        static List<Measurement> myMeasurements;

        /// <summary>
        /// Checks the stored index against Count on every read as well as every write, because
        /// RemoveAt, Reset and loading can shrink or replace the list after the index was set.
        /// Example: with 3 measurements, setting 5 stores -1 and setting 2 stores 2; if the list
        /// later drops to 2 entries, the getter returns -1 while the field still holds 2.
        /// </summary>
        public static int CurrentMeasurementID
        {
            get
            {
                if (Count > 0 && currentmeasurementid >= 0 && currentmeasurementid < Count)
                    return currentmeasurementid;
                else
                    return -1;
            }
            set
            {
                if (Count > 0 && value >= 0 && value < Count)
                {
                    currentmeasurementid = value;
                }
                else
                    currentmeasurementid = -1;
            }
        }
        /// <summary>
        /// Null when nothing is selected, which is why PauseCurrent and the other Current methods
        /// test it before use.
        /// </summary>
        public static Measurement CurrentMeasurement
        {
            get
            {
                if (CurrentMeasurementID >= 0)
                    return Get(CurrentMeasurementID);
                else
                    return null;
            }
        }

        /// <summary>
        /// Reading it creates the list if needed, which lets CurrentMeasurementID and RemoveAt
        /// compare against it without their own null checks.
        /// </summary>
        public static int Count
        {
            get
            {
                if (myMeasurements == null)
                    myMeasurements = new List<Measurement>();

                return myMeasurements.Count;
            }
        }

        /// <summary>
        /// Out-of-range indexes, including the -1 that CurrentMeasurementID returns for no
        /// selection, give null instead of throwing.
        /// </summary>
        public static Measurement Get(int index)
        {
            if (myMeasurements == null)
                myMeasurements = new List<Measurement>();

            if (index >= 0 && index < myMeasurements.Count)
                return myMeasurements[index];
            else
                return null;
        }
        /// <summary>
        /// Inserts a new, unstarted measurement at the front and selects it. Earlier entries shift
        /// up by one, so an index a caller kept now points one item later.
        /// </summary>
        public static void Add()
        {
            if (myMeasurements == null)
                myMeasurements = new List<Measurement>();

            myMeasurements.Insert(0, new Measurement());

            CurrentMeasurementID = 0;
        }
        /// <summary>
        /// Same front insertion and selection as Add(), for a measurement built elsewhere, such as
        /// one filled by LoadingThread; a null argument is inserted as is.
        /// </summary>
        public static void Add(Measurement measurement)
        {
            if (myMeasurements == null)
                myMeasurements = new List<Measurement>();

            myMeasurements.Insert(0, measurement);

            CurrentMeasurementID = 0;
        }
        public static void AddAndStart()
        {
            if (myMeasurements == null)
                myMeasurements = new List<Measurement>();

            Measurement mes = new Measurement();
            // Status is set before insertion, so Runner's next tick already gives the new
            // measurement its time and any point.
            mes.Status = Measurement.MeasurementStatus.Running;
            myMeasurements.Insert(0, mes);

            CurrentMeasurementID = 0;
        }
        /// <summary>
        /// Deletes the measurement's DBFilename file first, then drops the entry. If the file check
        /// or delete throws, the exception is swallowed and the entry stays in the list;
        /// out-of-range indexes do nothing at all.
        /// </summary>
        public static void RemoveAt(int index)
        {
            if (Count > 0 && index >= 0 && index < Count)
            {
                try
                {
                    if (File.Exists(Get(index).DBFilename))
                        File.Delete(Get(index).DBFilename);

                    myMeasurements.RemoveAt(index);

                    // The selection is cleared rather than adjusted, since every entry after the
                    // removed one has moved down by one.
                    CurrentMeasurementID = -1;
                }
                catch (Exception) { }
            }
        }
        /// <summary>
        /// Paused keeps the collected data; AddMeasurementPoint and the time counters skip it until
        /// ResumeCurrent sets Running again.
        /// </summary>
        public static void PauseCurrent()
        {
            if (CurrentMeasurement != null)
                CurrentMeasurement.Status = Measurement.MeasurementStatus.Paused;
        }
        public static void ResumeCurrent()
        {
            if (CurrentMeasurement != null)
                CurrentMeasurement.Status = Measurement.MeasurementStatus.Running;
        }
        /// <summary>
        /// Unlike ResumeCurrent, this clears the selected measurement's collected data before
        /// setting Running, so it begins afresh.
        /// </summary>
        public static void StartCurrent()
        {
            if (CurrentMeasurement != null)
            {
                CurrentMeasurement.Clear();
                CurrentMeasurement.Status = Measurement.MeasurementStatus.Running;
            }
        }
        /// <summary>
        /// Stopped measurements, like paused ones, get no more points or time; nothing here deletes
        /// or saves them.
        /// </summary>
        public static void StopCurrent()
        {
            if (CurrentMeasurement != null)
                CurrentMeasurement.Status = Measurement.MeasurementStatus.Stopped;
        }

        /// <summary>
        /// Appends the same point object to every Running measurement, so several recordings
        /// running in parallel all get it, while paused and stopped ones are skipped.
        /// </summary>
        public static void AddMeasurementPoint(MeasurementPoint mp)
        {
            if (myMeasurements == null)
                myMeasurements = new List<Measurement>();

            for (int i = 0; i < myMeasurements.Count; i++)
            {
                if (myMeasurements[i].Status == Measurement.MeasurementStatus.Running)
                    myMeasurements[i].Add(mp);
            }
        }
        /// <summary>
        /// Runner passes one second per tick; only Running measurements accumulate it.
        /// </summary>
        static void AddMeteringTime(TimeSpan ts)
        {
            if (myMeasurements == null)
                myMeasurements = new List<Measurement>();

            for (int i = 0; i < myMeasurements.Count; i++)
            {
                if (myMeasurements[i].Status == Measurement.MeasurementStatus.Running)
                    myMeasurements[i].AddMeteringTime(ts);
            }
        }
        /// <summary>
        /// Runner calls this on each tick where GPSinterface does not report movement, with or
        /// without a fix.
        /// </summary>
        static void AddNoMoveTime(TimeSpan ts)
        {
            if (myMeasurements == null)
                myMeasurements = new List<Measurement>();

            for (int i = 0; i < myMeasurements.Count; i++)
            {
                if (myMeasurements[i].Status == Measurement.MeasurementStatus.Running)
                    myMeasurements[i].AddNoMoveTime(ts);
            }
        }

        /// <summary>
        /// Discards every measurement in memory, without touching files, and makes sure a loop
        /// thread exists. isMeasuring is set before the thread starts so Runner's first loop check
        /// passes.
        /// </summary>
        public static void Reset()
        {
            isMeasuring = true;
            myMeasurements = new List<Measurement>();

            if (myThread == null)
            {
                // Background thread, so the loop alone does not keep the process alive once the
                // rest of the program ends.
                myThread = new Thread(new ThreadStart(Runner));
                myThread.IsBackground = true;
                myThread.Name = "GPSmeter measuring thread";

                myThread.Start();
            }
        }

        /// <summary>
        /// Same as Reset, so starting also empties the list.
        /// </summary>
        public static void Start()
        {
            Reset();
        }
        /// <summary>
        /// Only lowers the flag; the thread object stays in myThread.
        /// </summary>
        public static void Stop()
        {
            isMeasuring = false;
        }
        static void Runner()
        {
            // Seconds counted while ConfigManager.IsRegistered is false, compared against
            // ConfigManager.seccounter.
            int seccounter = 0;
            // Warning sound timer: 0 means idle; otherwise it counts up once per tick until 10 and
            // is then reset, which re-arms the sound.
            int warningcounter = 0;
            bool wassomethingwrong = false;
            // The previous point made here, used to detect the change between moving and resting.
            MeasurementPoint lastmp = null;

            // Runs until Stop lowers isMeasuring or ConfigManager.schon_gemessen is set, for
            // example by the unregistered limit below.
            while(!ConfigManager.schon_gemessen && isMeasuring)
            {
                // The sleep sets the tick; the loop's own work adds to it, so a real tick is
                // slightly over a second while each one still counts as exactly one second of
                // metering time.
                Thread.Sleep(1000);
                AddMeteringTime(new TimeSpan(0, 0, 1));
                // Keeps the device from going idle while the loop runs.
                PowerManagement.ResetSystemIdleTimer();

                if (!ConfigManager.IsRegistered)
                {
                    seccounter++;

                    // Equality, not >=, so the restriction fires once when the counts meet;
                    // setting schon_gemessen then ends the loop at its next check.
                    if (ConfigManager.seccounter == seccounter)
                    {
                        GPSinterface.Interpreter.Stop();
                        ConfigManager.ShowUnregRestrictionMessageBox();
                        ConfigManager.schon_gemessen = true;
                    }
                }

                if (GPSinterface.IsMoving)
                {
                    // When movement starts again, the last resting point made is added before the
                    // new one, so the track records where it stood just before moving off as well
                    // as where it stopped.
                    if (lastmp != null && lastmp.Speed.Value == 0)
                    {
                        AddMeasurementPoint(lastmp);
                    }

                    // MeasurementPoint.Create can return null; then nothing is added and lastmp
                    // keeps the earlier point.
                    MeasurementPoint mp = MeasurementPoint.Create();
                    if (mp != null)
                    {
                        AddMeasurementPoint(mp);
                        lastmp = mp;
                    }
                }
                else
                {
                    // Without a 2D fix no point is made while still; only the no-move time below
                    // is counted.
                    if (GPSinterface.GotFix2D)
                    {
                        MeasurementPoint mp = MeasurementPoint.Create();
                        if (mp != null)
                        {
                            // Speed is forced to rest even if the receiver reports a small value,
                            // which the zero-speed tests on lastmp rely on.
                            mp.Speed = Speed.AtRest;

                            // Only the first resting point after movement is recorded; later
                            // resting ticks update lastmp without adding, so a long stop leaves
                            // one point, not one per second. With no earlier point, nothing is
                            // added.
                            if (lastmp != null && lastmp.Speed.Value != 0)
                            {
                                AddMeasurementPoint(mp);
                            }

                            lastmp = mp;
                        }
                    }
                    AddNoMoveTime(new TimeSpan(0, 0, 1));

                }

                //send warnings

                if (GPSinterface.GotFix2D)
                {
                    // Altitude is tested first and speed only when altitude is within its limit,
                    // since either one alone is enough to warn.
                    bool somethingiswrong = false;

                    if (ConfigManager.limits_topaltitude_activated == true && GPSinterface.CurrentAltitude.Value > ConfigManager.limits_topaltitude)
                        somethingiswrong = true;
                    else if (ConfigManager.limits_topspeed_activated == true && GPSinterface.CurrentSpeed.Value > ConfigManager.limits_topspeed)
                        somethingiswrong = true;

                    if (somethingiswrong == true)
                        wassomethingwrong = true;
                    else
                    {
                        wassomethingwrong = false;
                        warningcounter = 0;
                    }

                    // Trace while a limit stays exceeded: tick 1 plays the sound and the counter
                    // goes from 0 to 1 and at once to 2; ticks 2 to 8 raise it to 9; tick 9
                    // reaches 10 and resets it to 0; tick 10 plays again. So the sound repeats
                    // every 9 seconds, and a return within limits resets the counter so the next
                    // excess sounds at once. Without a 2D fix this block is skipped and the
                    // counter holds its value.
                    if (wassomethingwrong == true && warningcounter == 0)
                    {
                        // The counter advances even when warningsounds is off, so enabling sounds
                        // during an excess takes effect at the next re-arm.
                        if (ConfigManager.warningsounds)
                            ConfigManager.PlaySound("Warning");
                        warningcounter = 1;
                    }

                    if (warningcounter > 0)
                        warningcounter++;

                    if (warningcounter >= 10)
                    {
                        warningcounter = 0;
                    }

                }
            }
        }

        /// <summary>
        /// Raised by LoadMeasurements and cleared by LoadingThread when its pass ends; callers read
        /// it through IsLoading.
        /// </summary>
        static bool isloading = false;
        public static bool IsLoading { get { return isloading; } }

        /// <summary>
        /// Replaces the list with a fresh one, then loads each .msr file in pathToLoad into a new
        /// Measurement and adds it. Because Add inserts at the front, the last file returned by
        /// Directory.GetFiles ends up at index 0 and selected. If the folder does not exist, the
        /// current list is left as it was and isloading is still cleared.
        /// </summary>
        static void LoadingThread()
        {
            if (Directory.Exists(pathToLoad))
            {
                myMeasurements = new List<Measurement>();
                // Directory.GetFiles with a pattern searches only the folder itself, not
                // subfolders.
                string[] filenames = Directory.GetFiles(pathToLoad, "*.msr");

                for (int i = 0; i < filenames.Length; i++)
                {
                    Measurement mes = new Measurement();
                    mes.Load(filenames[i]);
                    Add(mes);
                }
            }
            isloading = false;
        }

        static Thread myLoadingThread;
        /// <summary>
        /// Hands the folder to LoadingThread, whose ThreadStart delegate takes no parameters.
        /// </summary>
        static string pathToLoad = "";
        /// <summary>
        /// Loads from Core.MeasurementsPath.
        /// </summary>
        public static void LoadMeasurements()
        {
            LoadMeasurements(Core.MeasurementsPath);
        }
        /// <summary>
        /// Starts loading from the given folder and returns at once. A second call while loading
        /// starts another thread, and each pass begins by replacing the list.
        /// </summary>
        public static void LoadMeasurements(string PathToFolder)
        {
            pathToLoad = PathToFolder;
            // The flag is raised before the thread starts, so a caller polling it at once waits.
            isloading = true;

            myLoadingThread = new Thread(new ThreadStart(LoadingThread));
            // Lower than normal priority and background, so the load runs behind the measuring
            // loop and the interface and does not keep the process alive at exit.
            myLoadingThread.Priority = ThreadPriority.BelowNormal;
            myLoadingThread.IsBackground = true;
            myLoadingThread.Start();
        }

        /// <summary>
        /// True from SaveMeasurements until SavingThread has called Save on every entry.
        /// </summary>
        static bool issaving = false;
        public static bool IsSaving { get { return issaving; } }

        /// <summary>
        /// Saves each measurement in list order. Count is read again on every pass, so entries
        /// added or removed meanwhile change how far the loop goes.
        /// </summary>
        static void SavingThread()
        {
            for (int i = 0; i < Count; i++)
                Get(i).Save(true,true);

            issaving = false;
        }

        static Thread mySavingThread;
        public static void SaveMeasurements()
        {
            issaving = true;
            mySavingThread = new Thread(new ThreadStart(SavingThread));
            mySavingThread.Priority = ThreadPriority.BelowNormal;
            // A foreground thread, unlike the loading thread, so the process does not end before
            // the saving loop has finished.
            mySavingThread.IsBackground = false;
            mySavingThread.Start();
        }

        /// <summary>
        /// Formats one latitude by ConfigManager.CoordinateSystem: decimal degrees, degrees with
        /// decimal minutes, or, for any other setting, degrees, minutes and seconds. UTM and
        /// Maidenhead are handled in FormatPosition, so here they fall through to the seconds form.
        /// </summary>
        public static string FormatLatitude(double coord)
        {
            string returnstring = "";

            switch (ConfigManager.CoordinateSystem)
            {
                case ConfigManager.CoordinateSystems.DecimalDegree:
                    returnstring = ConvertToEightLength(coord) + "°";
                    break;
                case ConfigManager.CoordinateSystems.DegreeMinute:
                    returnstring = Latitude2DM(coord);
                    break;
                default:
                    returnstring = Latitude2DMS(coord);
                    break;
            }

            return returnstring;
        }
        /// <summary>
        /// Longitude counterpart of FormatLatitude, with E or W in place of N or S in the minute
        /// forms.
        /// </summary>
        public static string FormatLongitude(double coord)
        {
            string returnstring = "";

            switch (ConfigManager.CoordinateSystem)
            {
                case ConfigManager.CoordinateSystems.DecimalDegree:
                    returnstring = ConvertToEightLength(coord) + "°";
                    break;
                case ConfigManager.CoordinateSystems.DegreeMinute:
                    returnstring = Longitude2DM(coord);
                    break;
                default:
                    returnstring = Longitude2DMS(coord);
                    break;
            }
            return returnstring;
        }
        /// <summary>
        /// Longitude comes first, then the separator, then latitude. UTM and Maidenhead produce one
        /// combined string that ignores the separator, and a null position gives an empty string.
        /// </summary>
        public static string FormatPosition(Position pos, string separator)
        {
            string returnstring = "";
            if (pos != null)
            {
                switch (ConfigManager.CoordinateSystem)
                {
                    case ConfigManager.CoordinateSystems.UTM:
                        returnstring = LL2UTM(pos.Longitude.DecimalDegrees, pos.Latitude.DecimalDegrees);
                        break;
                    case ConfigManager.CoordinateSystems.Maidenhead:
                        returnstring = LL2MH(pos.Longitude.DecimalDegrees, pos.Latitude.DecimalDegrees);
                        break;
                    default:
                        returnstring = MeasurementsManager.FormatLongitude(pos.Longitude.DecimalDegrees)
                            + separator + MeasurementsManager.FormatLatitude(pos.Latitude.DecimalDegrees);
                        break;
                }
            }

            return returnstring;
        }
        /// <summary>
        /// Same as the overload with a separator, using a single space.
        /// </summary>
        public static string FormatPosition(Position pos)
        {
            string returnstring = "";
            if (pos != null)
            {
                switch (ConfigManager.CoordinateSystem)
                {
                    case ConfigManager.CoordinateSystems.UTM:
                        returnstring = LL2UTM(pos.Longitude.DecimalDegrees, pos.Latitude.DecimalDegrees);
                        break;
                    case ConfigManager.CoordinateSystems.Maidenhead:
                        returnstring = LL2MH(pos.Longitude.DecimalDegrees, pos.Latitude.DecimalDegrees);
                        break;
                    default:
                        returnstring = MeasurementsManager.FormatLongitude(pos.Longitude.DecimalDegrees)
                            + " " + MeasurementsManager.FormatLatitude(pos.Latitude.DecimalDegrees);
                        break;
                }
            }
            return returnstring;
        }

        /// <summary>
        /// Converts to metric form first when lengths are metric, then formats by
        /// ConfigManager.SpeedUnit. Decimal units get one decimal place in the current culture's
        /// number format, knots are rounded to whole numbers, and the pace units turn speed into
        /// time per distance.
        /// </summary>
        public static string FormatSpeed(Speed spd)
        {
            if (ConfigManager.LenghtUnit == ConfigManager.LenghtUnits.metric)
                spd = spd.ToMetricUnitType();

            double mySpeed; string minuteString; double secondsInMinute; string secondString;

            switch (ConfigManager.SpeedUnit)
            {
                case ConfigManager.SpeedUnits.FeetPerSecond:
                    return String.Format("{0:F1}", spd.ToFeetPerSecond().Value) + " ft/s";

                case ConfigManager.SpeedUnits.KilometersPerHour:
                    return String.Format("{0:F1}", spd.ToKilometersPerHour().Value) + " km/h";

                case ConfigManager.SpeedUnits.KilometersPerSecond:
                    return String.Format("{0:F1}", spd.ToKilometersPerSecond().Value) + " km/s";

                case ConfigManager.SpeedUnits.Knots:
                    return Math.Round(spd.ToKnots().Value, 0) + " kts";

                case ConfigManager.SpeedUnits.MetersPerSecond:
                    return String.Format("{0:F1}", spd.ToMetersPerSecond().Value) + " m/s";

                case ConfigManager.SpeedUnits.StatuteMilesPerHour:
                    return String.Format("{0:F1}", spd.ToStatuteMilesPerHour().Value) + " mph";

                case ConfigManager.SpeedUnits.MinutesPerKilometer:
                    // A speed of zero or below has no finite pace, so a fixed text is returned
                    // instead of dividing.
                    if (spd.Value > 0)
                    {
                        // Minutes per kilometre is 1 / (km per second × 60). At 11 km/h: 11/3600
                        // km/s × 60 = 0.1833, whose inverse is 5.4545 minutes, written as
                        // 05m27s/km.
                        mySpeed = 1 / (spd.ToKilometersPerSecond().Value * 60);
                        minuteString = (int)mySpeed + "";
                        if (mySpeed < 10) minuteString = "0" + minuteString;

                        // Seconds come from the fractional minute and are truncated, not rounded:
                        // 0.4545 × 60 = 27.27 gives 27.
                        secondsInMinute = (mySpeed - Math.Floor(mySpeed)) * 60;
                        secondString = (int)secondsInMinute + "";
                        if (secondsInMinute < 10) secondString = "0" + secondString;

                        return minuteString + "m" + secondString + "s/km";
                    }
                    else
                        return "0 min/km";

                case ConfigManager.SpeedUnits.MinutesPerMile:
                    if (spd.Value > 0)
                    {
                        // Sixty divided by miles per hour gives minutes per mile: 8 mph gives 7.5,
                        // written as 07m30s/mi.
                        mySpeed = 60 / spd.ToStatuteMilesPerHour().Value;
                        minuteString = (int)mySpeed + "";
                        if (mySpeed < 10) minuteString = "0" + minuteString;

                        secondsInMinute = (mySpeed - Math.Floor(mySpeed)) * 60;
                        secondString = (int)secondsInMinute + "";
                        if (secondsInMinute < 10) secondString = "0" + secondString;

                        return minuteString + "m" + secondString + "s/mi";
                    }
                    else
                        return "0 min/mi";

                // NMPerHour and any unlisted setting are formatted as statute miles per hour.
                case ConfigManager.SpeedUnits.NMPerHour:
                default:
                    return String.Format("{0:F1}", spd.ToStatuteMilesPerHour().Value) + " mph";
            }
        }
        /// <summary>
        /// Same conversions as FormatSpeed without the unit suffix, for showing next to
        /// GetSpeedUnit; the pace forms keep their m and s markers, and the zero case still ends in
        /// min.
        /// </summary>
        public static string FormatSpeed_nounit(Speed spd)
        {
            if (ConfigManager.LenghtUnit == ConfigManager.LenghtUnits.metric)
                spd = spd.ToMetricUnitType();

            double mySpeed; string minuteString; double secondsInMinute; string secondString;

            switch (ConfigManager.SpeedUnit)
            {
                case ConfigManager.SpeedUnits.FeetPerSecond:
                    return String.Format("{0:F1}", spd.ToFeetPerSecond().Value);

                case ConfigManager.SpeedUnits.KilometersPerHour:
                    return String.Format("{0:F1}", spd.ToKilometersPerHour().Value);

                case ConfigManager.SpeedUnits.KilometersPerSecond:
                    return String.Format("{0:F1}", spd.ToKilometersPerSecond().Value);

                case ConfigManager.SpeedUnits.Knots:
                    return Math.Round(spd.ToKnots().Value, 0) + "";

                case ConfigManager.SpeedUnits.MetersPerSecond:
                    return String.Format("{0:F1}", spd.ToMetersPerSecond().Value);

                case ConfigManager.SpeedUnits.StatuteMilesPerHour:
                    return String.Format("{0:F1}", spd.ToStatuteMilesPerHour().Value);

                case ConfigManager.SpeedUnits.MinutesPerKilometer:
                    if (spd.Value > 0)
                    {
                        mySpeed = 1 / (spd.ToKilometersPerSecond().Value * 60);
                        minuteString = (int)mySpeed + "";
                        if (mySpeed < 10) minuteString = "0" + minuteString;

                        secondsInMinute = (mySpeed - Math.Floor(mySpeed)) * 60;
                        secondString = (int)secondsInMinute + "";
                        if (secondsInMinute < 10) secondString = "0" + secondString;

                        return minuteString + "m" + secondString + "s";
                    }
                    else
                        return "0 min";

                case ConfigManager.SpeedUnits.MinutesPerMile:
                    if (spd.Value > 0)
                    {
                        mySpeed = 60 / spd.ToStatuteMilesPerHour().Value;
                        minuteString = (int)mySpeed + "";
                        if (mySpeed < 10) minuteString = "0" + minuteString;

                        secondsInMinute = (mySpeed - Math.Floor(mySpeed)) * 60;
                        secondString = (int)secondsInMinute + "";
                        if (secondsInMinute < 10) secondString = "0" + secondString;

                        return minuteString + "m" + secondString + "s";
                    }
                    else
                        return "0 min";
                default:
                    return String.Format("{0:F1}", spd.ToStatuteMilesPerHour().Value);
            }
        }
        /// <summary>
        /// Unit label for ConfigManager.SpeedUnit. The long form goes through
        /// LanguageManager.GetText for translation, the short form is fixed, and an unlisted
        /// setting gives mph like the default branch of the formatters.
        /// </summary>
        public static string GetSpeedUnit(bool longunit)
        {
            switch (ConfigManager.SpeedUnit)
            {
                case ConfigManager.SpeedUnits.FeetPerSecond:
                    if (longunit) return LanguageManager.GetText("Feets per second");
                    return "ft/s";
                case ConfigManager.SpeedUnits.KilometersPerHour:
                    if (longunit) return LanguageManager.GetText("Kilometers per hour");
                    return "km/h";
                case ConfigManager.SpeedUnits.KilometersPerSecond:
                    if (longunit) return LanguageManager.GetText("Kilometers per second");
                    return "km/s";
                case ConfigManager.SpeedUnits.Knots:
                    if (longunit) return LanguageManager.GetText("Knots");
                    return "kts";
                case ConfigManager.SpeedUnits.MetersPerSecond:
                    if (longunit) return LanguageManager.GetText("Meters per second");
                    return "m/s";
                case ConfigManager.SpeedUnits.StatuteMilesPerHour:
                    if (longunit) return LanguageManager.GetText("Statute miles per hour");
                    return "mph";
                case ConfigManager.SpeedUnits.MinutesPerKilometer:
                    if (longunit) return LanguageManager.GetText("Minutes per kilometer");
                    return "min/km";
                case ConfigManager.SpeedUnits.MinutesPerMile:
                    if (longunit) return LanguageManager.GetText("Minutes per mile");
                    return "min/mi";
                default:
                    return "mph";
            }
        }

        /// <summary>
        /// Chooses the unit by ConfigManager.LenghtUnit and by size: above 10000 metres, or 10000
        /// feet in the other systems, the larger unit with one decimal, otherwise whole metres or
        /// feet. Example, metric: 12345 m gives 12.3 km and 9876.4 m gives 9876 m. Math.Round
        /// rounds halves to even here, so 2.5 m shows as 2. An unlisted unit system returns an
        /// empty string.
        /// </summary>
        public static string FormatLength(Distance dist, bool inclunits, bool longunits)
        {
            string kmstring = "";
            string misstring = "";
            string mstring = "";
            string ydstring = "";
            string ftstring = "";
            string nmiString = "";

            // Suffixes stay empty unless units are requested, so inclunits false returns only the
            // number; each suffix carries a leading space and the long ones are translated.
            if (inclunits)
            {
                kmstring = " km";
                if (longunits) kmstring = " " + LanguageManager.GetText("Kilometers");

                misstring = " mi";
                if (longunits) misstring = " " + LanguageManager.GetText("Miles");

                mstring = " m";
                if (longunits) mstring = " " + LanguageManager.GetText("Meters");

                ydstring = " yd";
                if (longunits) ydstring = " " + LanguageManager.GetText("Yards");

                ftstring = " ft";
                if (longunits) ftstring = " " + LanguageManager.GetText("Feet");

                nmiString = " NM";
                if (longunits) nmiString = " " + LanguageManager.GetText("Nautical miles");
            }

            switch (ConfigManager.LenghtUnit)
            {
                case ConfigManager.LenghtUnits.metric:

                    if (dist.ToMeters().Value > 10000)
                    {
                        return Math.Round(dist.ToMeters().Value / 1000, 1) + kmstring;
                    }
                    else
                        return Math.Round(dist.ToMeters().Value) + mstring;

                case ConfigManager.LenghtUnits.nautical:
                    if (dist.ToFeet().Value > 10000)
                    {
                        return Math.Round(dist.ToNauticalMiles().Value, 1) + nmiString;
                    }
                    else
                        return Math.Round(dist.ToFeet().Value) + ftstring;

                case ConfigManager.LenghtUnits.statute:
                    if (dist.ToFeet().Value > 10000)
                    {
                        return Math.Round(dist.ToStatuteMiles().Value, 1) + misstring;
                    }
                    else
                        return Math.Round(dist.ToFeet().Value) + ftstring;

                default:
                    return "";
            }
        }
        /// <summary>
        /// Returns only the unit that FormatLength would pick for dist, by the same thresholds and
        /// without a leading space, so a number and a label shown apart stay in step.
        /// </summary>
        public static string FormatLength_unitonly(Distance dist, bool longunits)
        {
            string kmstring = "km";
            if (longunits) kmstring = LanguageManager.GetText("Kilometers");

            string misstring = "mi";
            if (longunits) misstring = LanguageManager.GetText("Miles");

            string mstring = "m";
            if (longunits) mstring = LanguageManager.GetText("Meters");

            string ydstring = "yd";
            if (longunits) ydstring = LanguageManager.GetText("Yards");

            string ftstring = "ft";
            if (longunits) ftstring = LanguageManager.GetText("Feet");

            string nmiString = "NM";
            if (longunits) nmiString = LanguageManager.GetText("Nautical miles");

            switch (ConfigManager.LenghtUnit)
            {
                case ConfigManager.LenghtUnits.metric:

                    if (dist.ToMeters().Value > 10000)
                    {
                        return kmstring;
                    }
                    else
                        return mstring;

                case ConfigManager.LenghtUnits.nautical:
                    if (dist.ToFeet().Value > 10000)
                    {
                        return nmiString;
                    }
                    else
                        return ftstring;

                case ConfigManager.LenghtUnits.statute:
                    if (dist.ToFeet().Value > 10000)
                    {
                        return misstring;
                    }
                    else
                        return ftstring;

                default:
                    return "";
            }
        }

        /// <summary>
        /// Pads the Hours, Minutes and Seconds components to two digits each: 1 h 5 min 7 s gives
        /// 01:05.07s.
        /// </summary>
        public static string FormatTimespan(TimeSpan dt)
        {
            string timestr = "";
            if (dt.Hours < 10) timestr = "0" + dt.Hours + ":";
            else timestr = dt.Hours + ":";
            if (dt.Minutes < 10) timestr = timestr + "0" + dt.Minutes + ".";
            else timestr = timestr + dt.Minutes + ".";
            if (dt.Seconds < 10) timestr = timestr + "0" + dt.Seconds + "s";
            else timestr = timestr + dt.Seconds + "s";

            return timestr;
        }

        /// <summary>
        /// Projects latitude and longitude with transverse Mercator formulas into a UTM reference
        /// written as northing, easting and, in brackets, the zone number with its latitude band
        /// letter. Both values are rounded to three decimals in the current culture's number
        /// format.
        /// </summary>
        public static string LL2UTM(double Long, double Lat)
        {
            string ZoneNo = "";

            double a = 6378137;
            double eccSquared = 0.00669438;
            double k0 = 0.9996;
            double DEG2RAD = Math.PI / 180;

            double LongOrigin;
            double eccPrimeSquared;
            double N, T, C, A, M;

            double X = 0;
            double Y = 0;
            int Zone;
            double LongTemp ;

            // Wraps longitude into the range from -180 up to 180: 190 gives 370 - 360 - 180 =
            // -170.
            LongTemp = (Long + 180) - (int)((Long + 180) / 360) * 360 - 180;

            double LatRad = Lat * DEG2RAD;
            double LongRad = LongTemp * DEG2RAD;
            double LongOriginRad;

            // Six-degree zones numbered from 1 at -180: longitude 13.4 gives 193.4 / 6 = 32.2,
            // truncated to 32, plus 1, so zone 33.
            Zone = (int)((LongTemp + 180) / 6) + 1;

            // Zone override for this window of latitude and longitude; the Svalbard block below
            // overrides again farther north.
            if (Lat >= 56.0 && Lat < 64.0 && LongTemp >= 3.0 && LongTemp < 12.0)
                Zone = 32;

            // Special zones for Svalbard
            if (Lat >= 72.0 && Lat < 84.0)
            {
                if (LongTemp >= 0.0 && LongTemp < 9.0)
                    Zone = 31;
                else if (LongTemp >= 9.0 && LongTemp < 21.0)
                    Zone = 33;
                else if (LongTemp >= 21.0 && LongTemp < 33.0)
                    Zone = 35;
                else if (LongTemp >= 33.0 && LongTemp < 42.0)
                    Zone = 37;
            }

            // Zone 33 gives 32 × 6 - 180 + 3 = 15 degrees, the central meridian that A is measured
            // from.
            LongOrigin = (Zone - 1) * 6 - 180 + 3;	//+3 puts origin in middle of zone
            LongOriginRad = LongOrigin * DEG2RAD;

            // compute the UTM Zone from the latitude and longitude
            ZoneNo += Zone.ToString() + UTMLetterDesignator(Lat);

            // N, T, C and A are the projection's series terms at this latitude, and M below is the
            // meridian arc length from the equator as a series in eccSquared.
            eccPrimeSquared = (eccSquared) / (1 - eccSquared);
            N = a / Math.Sqrt(1 - eccSquared * Math.Sin(LatRad) * Math.Sin(LatRad));
            T = Math.Tan(LatRad) * Math.Tan(LatRad);
            C = eccPrimeSquared * Math.Cos(LatRad) * Math.Cos(LatRad);
            A = Math.Cos(LatRad) * (LongRad - LongOriginRad);

            M = a * ((1 - eccSquared / 4 - 3 * eccSquared * eccSquared / 64 - 5 * eccSquared * eccSquared * eccSquared / 256) * LatRad
                - (3 * eccSquared / 8 + 3 * eccSquared * eccSquared / 32 + 45 * eccSquared * eccSquared * eccSquared / 1024) * Math.Sin(2 * LatRad)
                + (15 * eccSquared * eccSquared / 256 + 45 * eccSquared * eccSquared * eccSquared / 1024) * Math.Sin(4 * LatRad)
                - (35 * eccSquared * eccSquared * eccSquared / 3072) * Math.Sin(6 * LatRad));

            // Scaled by k0 and offset by 500000, so eastings west of the zone's central meridian
            // stay positive.
            X = (k0 * N * (A + (1 - T + C) * A * A * A / 6
                + (5 - 18 * T + T * T + 72 * C - 58 * eccPrimeSquared) * A * A * A * A * A / 120)
                + 500000.0);	//500000 ist der false easting

            Y = (k0 * (M + N * Math.Tan(LatRad) * (A * A / 2 + (5 - T + 9 * C + 4 * C * C) * A * A * A * A / 24
                + (61 - 58 * T + T * T + 600 * C - 330 * eccPrimeSquared) * A * A * A * A * A * A / 720)));

            // South of the equator the northing is offset by 10000000 so it stays positive.
            if (Lat < 0)
                Y += 10000000.0;

            return Math.Round(Y,3) + " " +Math.Round(X,3) + " [" + ZoneNo + "]";
        }
        /// <summary>
        /// Latitude band letter in 8-degree steps from C at -80 up to W, with X covering 72 to 84;
        /// 48.2 lies in 48 to 56 and gives U. Each band includes its lower bound, and 84 itself
        /// still counts as X.
        /// </summary>
        public static char UTMLetterDesignator(double Lat)
        {
            char LetterDesignator;

            if ((84 >= Lat) && (Lat >= 72))
                LetterDesignator = 'X';
            else if ((72 > Lat) && (Lat >= 64))
                LetterDesignator = 'W';
            else if ((64 > Lat) && (Lat >= 56))
                LetterDesignator = 'V';
            else if ((56 > Lat) && (Lat >= 48))
                LetterDesignator = 'U';
            else if ((48 > Lat) && (Lat >= 40))
                LetterDesignator = 'T';
            else if ((40 > Lat) && (Lat >= 32))
                LetterDesignator = 'S';
            else if ((32 > Lat) && (Lat >= 24))
                LetterDesignator = 'R';
            else if ((24 > Lat) && (Lat >= 16))
                LetterDesignator = 'Q';
            else if ((16 > Lat) && (Lat >= 8))
                LetterDesignator = 'P';
            else if ((8 > Lat) && (Lat >= 0))
                LetterDesignator = 'N';
            else if ((0 > Lat) && (Lat >= -8))
                LetterDesignator = 'M';
            else if ((-8 > Lat) && (Lat >= -16))
                LetterDesignator = 'L';
            else if ((-16 > Lat) && (Lat >= -24))
                LetterDesignator = 'K';
            else if ((-24 > Lat) && (Lat >= -32))
                LetterDesignator = 'J';
            else if ((-32 > Lat) && (Lat >= -40))
                LetterDesignator = 'H';
            else if ((-40 > Lat) && (Lat >= -48))
                LetterDesignator = 'G';
            else if ((-48 > Lat) && (Lat >= -56))
                LetterDesignator = 'F';
            else if ((-56 > Lat) && (Lat >= -64))
                LetterDesignator = 'E';
            else if ((-64 > Lat) && (Lat >= -72))
                LetterDesignator = 'D';
            else if ((-72 > Lat) && (Lat >= -80))
                LetterDesignator = 'C';
            else
                LetterDesignator = 'Z'; //This is here as an error flag to show that the Latitude is outside the UTM limits

            return LetterDesignator;
        }
        /// <summary>
        /// Builds a six-character Maidenhead locator: field letters from 20 × 10 degree cells,
        /// square digits from 2 × 1 degree cells, then subsquare letters from 24 divisions of each
        /// square. Example: longitude 13.4 and latitude 52.5 give 9.67 and 14.25, so J and O; the
        /// fractions times 10 give 6.7 and 2.5, so 6 and 2; 0.7 × 24 = 16.8 and 0.5 × 24 = 12 give
        /// Q and M, for JO62QM.
        /// </summary>
        public static string LL2MH(double lo, double la)
        {
            // The shift makes both values non-negative for valid input, so the int casts below act
            // as floor.
            lo = (lo + 180) / 20;
            la = (la + 90) / 10;

            // compute big granularity
            int loq = (int)lo;
            int laq =  (int)la;

            lo = (lo - loq) * 10;
            la = (la - laq) * 10;

            // compute fine granularity
            int lor = (int)lo;
            int lar = (int)la;

            // compute QTH LOC
            string locator = "";
            // Adding 65 maps 0 to 'A' and adding 48 maps 0 to '0' as character codes.
            locator += (char)(loq + 65);
            locator += (char)(laq + 65);
            locator += (char)(lor + 48);
            locator += (char)(lar + 48);

            // The cast from double to char truncates, so 16.8 + 65 becomes 81, which is 'Q'.
            string laststr = locator + (char)(((lo - lor) * 24) + 65) + (char)(((la - lar) * 24) + 65);

            return laststr;
        }

        /// <summary>
        /// Takes the hemisphere letter from the sign, then whole degrees, whole minutes and seconds
        /// to two decimals from the absolute value. Example: -122.4194 gives W, 122 degrees, 0.4194
        /// × 60 = 25.164 so 25 minutes, 0.164 × 60 = 9.84 seconds: 122°25'09.84''W.
        /// </summary>
        public static string Longitude2DMS(double val)
        {
            string coord = "";

            string ew;

            if (val < 0)
                ew = "W";
            else
                ew = "E";

            val = Math.Abs(val);

            double degrees = Math.Floor(val);
            val = (val - degrees) * 60;
            double minutes = Math.Floor(val);
            double seconds = (val - minutes) * 60;

            coord = ConvertToTwoLength(degrees) + "°" + ConvertToTwoLength(minutes)
                    + "'" + ConvertToFourLength(seconds) + "''" + ew;

            // Under cultures with a decimal comma the number text contains commas; they are turned
            // into points.
            coord = coord.Replace(",", ".");
            return coord;
        }
        /// <summary>
        /// Degrees and decimal minutes with six decimals: 13.4 gives 13°24.000000'E.
        /// </summary>
        public static string Longitude2DM(double val)
        {
            string coord = "";

            string ew;

            if (val < 0)
                ew = "W";
            else
                ew = "E";

            val = Math.Abs(val);

            double degrees = Math.Floor(val);
            val = (val - degrees) * 60;
            double minutes = val;

            coord = ConvertToTwoLength(degrees) + "°" + ConvertToEightLength(minutes)
                + "'" + ew;

            coord = coord.Replace(",", ".");
            return coord;
        }
        /// <summary>
        /// Latitude version of Longitude2DMS, using N or S: 52.5 gives 52°30'00.00''N.
        /// </summary>
        public static string Latitude2DMS(double val)
        {
            string coord = "";

            string ns;
            if (val < 0)
                ns = "S";
            else
                ns = "N";

            val = Math.Abs(val);

            double degrees = Math.Floor(val);
            val = (val - degrees) * 60;
            double minutes = Math.Floor(val);
            double seconds = (val - minutes) * 60;

            coord = ConvertToTwoLength(degrees) + "°" + ConvertToTwoLength(minutes) + "'"
                + ConvertToFourLength(seconds) + "''" + ns;

            coord = coord.Replace(",", ".");
            return coord;
        }
        /// <summary>
        /// Latitude version of Longitude2DM: -33.8688 gives S, 33 degrees and 0.8688 × 60 = 52.128
        /// minutes, so 33°52.128000'S.
        /// </summary>
        public static string Latitude2DM(double val)
        {
            string coord = "";

            string ns;
            if (val < 0)
                ns = "S";
            else
                ns = "N";

            val = Math.Abs(val);

            double degrees = Math.Floor(val);
            val = (val - degrees) * 60;
            double minutes = val;

            coord = ConvertToTwoLength(degrees) + "°" + ConvertToEightLength(minutes) + "'" + ns;

            coord = coord.Replace(",", ".");
            return coord;
        }

        /// <summary>
        /// Pads single-digit values with one zero: 5 gives 05, while 122 stays 122. Callers pass
        /// whole numbers from Math.Floor.
        /// </summary>
        private static string ConvertToTwoLength(double val)
        {
            if (val < 10) return "0" + val;
            else return "" + val;

        }
        /// <summary>
        /// Returns seconds as two integer digits, a point and two decimals. The rounded value is
        /// wrapped in zeros so that two digits always exist on each side of the point, and five
        /// characters starting two before the point are cut out: 9.84 becomes 009.8400, the point
        /// is at index 3, and the substring from index 1 gives 09.84. A whole number has no point,
        /// so it is rebuilt as 009.00 and yields 09.00.
        /// </summary>
        private static string ConvertToFourLength(double val)
        {
            val = Math.Round(val, 2);

            string str = "00" + val + "00";
            str = str.Replace(",", ".");

            if (str.IndexOf(".") == -1)
                str = "00" + val + ".00";

            str = str.Substring(str.IndexOf(".") - 2, 5);
            return str;
        }
        private static string ConvertToEightLength(double val)
        {
            // At least two integer digits and six decimals, keeping sign and hundreds: 7.5 becomes
            // "07.500000" and -122.4 "-122.400000".
            val = Math.Round(val, 6);

            return val.ToString("00.000000", System.Globalization.CultureInfo.InvariantCulture);
        }

        //Calculation of distance
        const double EARTH_RADIUS = 6378388;
        /// <summary>
        /// Great-circle distance on a sphere of radius EARTH_RADIUS from the dot product of the two
        /// points' unit vectors; input is in degrees and the result is in the radius's unit.
        /// Example: two equator points one degree of longitude apart give Acos(cos 1°) = 0.017453
        /// rad, times 6378388, about 111323. Any exception yields 0.
        /// </summary>
        public static double CalculateDistance2D(double lat1, double long1, double lat2, double long2)
        {
            try
            {
                // Identical points return 0 early. For points a few centimetres apart rounding can
                // push the Acos argument just above 1, so it is capped at 1, giving 0 and not NaN.
                if (lat1 == lat2 && long1 == long2)
                {
                    return 0;
                }

                // Math.Sin and Math.Cos take radians.
                lat1 *= (Math.PI / 180);
                lat2 *= (Math.PI / 180);
                long1 *= (Math.PI / 180);
                long2 *= (Math.PI / 180);


                double res = Math.Acos(Math.Min(1.0,
                    Math.Cos(lat1) * Math.Cos(long1) * Math.Cos(lat2) * Math.Cos(long2)
                    + Math.Cos(lat1) * Math.Sin(long1) * Math.Cos(lat2) * Math.Sin(long2)
                    + Math.Sin(lat1) * Math.Sin(lat2)
                    )) * EARTH_RADIUS;

                return res;
            }
            catch (Exception)
            {
                return 0;
            }

        }
        /// <summary>
        /// Treats the surface distance and the absolute altitude difference as the legs of a right
        /// triangle: 300 and 400 give 500. Altitudes need the same unit as EARTH_RADIUS, and
        /// identical positions give just the altitude difference.
        /// </summary>
        public static double CalculateDistance3D(double lat1, double long1, double alt1, double lat2, double long2, double alt2)
        {
            try
            {
                double altDelta = Math.Abs(alt1 - alt2);

                double dist2d = CalculateDistance2D(lat1, long1, lat2, long2);
                double dist3d = Math.Sqrt(dist2d * dist2d + altDelta * altDelta);

                return dist3d;
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
