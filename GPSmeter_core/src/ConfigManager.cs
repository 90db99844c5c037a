/*
 * Holds the application's settings as static fields with built-in defaults, saves them to an XML
 * file in the home folder, loads them back and checks a registration code. LoadConfigData reads
 * the owner information first and then walks the file, assigning each element's text to its field.
 * A regcode element goes through SetRegistrationCode, which compares it with a code calculated
 * from that owner name, so the owner must be set before the code is checked. SaveConfigData writes
 * all stored fields in one pass and also runs on every SetLanguage call, while other code reads
 * and writes the fields directly.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Text;
using DorsaVia;
using GPSmeter_core.Controls;
using System.Reflection;

namespace GPSmeter_core
{
	/// <summary>
	/// All members are static, so the whole process shares one settings state; the defaults below
	/// apply until LoadConfigData overwrites them from the file.
	/// </summary>
	public static class ConfigManager
	{
		#region Public


		// constants
		//
		public const string version_custom = "";
		public const string prodid_PL		= "31008";// Pocket_PC_2000/2003
		public const string major			= "4";
		public const string minor			= "3";
		public const string prodid			= "1404";


		// others
		public static int seccounter		= 300;
		public static bool schon_gemessen	= false;
		/// <summary>
		/// Set to false by LoadConfigData only when the config file exists; otherwise it keeps its
		/// true default.
		/// </summary>
		public static bool firststart		= true;
		public static string lang			= "EN";
		/// <summary>
		/// Keeps a code only after it has passed SetRegistrationCode, because a non-matching code
		/// is cleared to empty; SaveConfigData writes whatever this holds.
		/// </summary>
		public static string regcode		= "";
		/// <summary>
		/// Filled by LoadConfigData from Core.ReadOwnerinformation and used as input to the
		/// registration code calculation.
		/// </summary>
		public static string ownername		= "";
		/// <summary>
		/// File name joined to Core.Homepath for both loading and saving.
		/// </summary>
		private static string dbfile		= "GPSmeterPE.cfg";


		// settings
		//
		public static bool	enablenetworkinterface		= false;
		/// <summary>
		/// Gate for PlaySound; when false, no sound resource is opened at all.
		/// </summary>
		public static bool	systemsounds				= true;
		public static bool	positionsound			= false;
		public static bool	warningsounds				= true;
		public static bool	showgndroutes				= true;
		public static bool	gpsautoconnect				= false;
		public static bool	autoupdate					= true;
		public static bool	startmaximized				= true;
		public static bool	showbuttonbar				= true;
		/// <summary>
		/// Saved and loaded as the hdop, vdop and mdop elements and parsed with Int32.Parse, so a
		/// non-numeric value in the file stops loading at that point.
		/// </summary>
		public static int	maxhdop						= 8;
		public static int	maxvdop						= 8;
		public static int	maxmdop						= 8;

		// limits
		public static int	limits_topspeed				= 0;
		/// <summary>
		/// Each limit is a value plus an activation flag, saved as separate elements (for example
		/// topspeed and topspeedactive) and loaded independently of each other.
		/// </summary>
		public static bool	limits_topspeed_activated	= false;
		public static int	limits_lowspeed				= 0;
		public static bool	limits_lowspeed_activated	= false;
		public static int	limits_topaltitude			= 0;
		public static bool	limits_topaltitude_activated= false;
		public static int	limits_lowaltitude			= 0;
		public static bool	limits_lowaltitude_activated= false;
		public static int	limits_battery				= 0;
		public static bool	limits_battery_activated	= false;

		// backlight settings
		public static int	backlight					= 10;
		public static int	backlightAC					= 10;

		// custom control settings
		//
		public static bool	usecustom					= false;
		/// <summary>
		/// Port name written and read as the GPS_COM element; loading trims surrounding whitespace.
		/// </summary>
		public static string GPS_COM					= "COM4:";
		/// <summary>
		/// Six slot IDs saved as customctrl1 to customctrl6; loading accepts any integer without a
		/// range check.
		/// </summary>
		public static int CustomControl1_ID				= 9;
		public static int CustomControl2_ID				= 8;
		public static int CustomControl3_ID				= 5;
		public static int CustomControl4_ID				= 6;
		public static int CustomControl5_ID				= 1;
		public static int CustomControl6_ID				= 2;


		// data output settings
		//
		public enum CoordinateSystems { DecimalDegree, DegreeMinute, DegreeMinuteSecond, UTM, Maidenhead }
		/// <summary>
		/// Saved by member name, so renaming a member makes older files keep the current value on
		/// load, while reordering members does not matter here.
		/// </summary>
		public static CoordinateSystems CoordinateSystem = CoordinateSystems.DegreeMinuteSecond;

		/// <summary>
		/// Saved as the member's integer position, so reordering or inserting members changes how
		/// existing files are read.
		/// </summary>
		public enum LenghtUnits  { metric, statute, nautical }		
		public static LenghtUnits LenghtUnit = LenghtUnits.metric;
		
		/// <summary>
		/// Also saved by integer position: Knots is written as 2, and a stored 2 is read back as
		/// Knots.
		/// </summary>
		public enum SpeedUnits { KilometersPerHour, KilometersPerSecond, Knots,
									StatuteMilesPerHour, FeetPerSecond, MetersPerSecond,
									MinutesPerKilometer, MinutesPerMile, NMPerHour}
		public static SpeedUnits SpeedUnit = SpeedUnits.KilometersPerHour;



	
		/// <summary>
		/// play a systemsound
		/// </summary>
		public static void PlaySound(string filename)
		{
			if (systemsounds)
			{
				// Looks up an embedded resource by name, e.g. filename "beep" gives
				// GPSmeter_core._sounds.beep.wav; the lookup is case-sensitive and must match a
				// resource built into this assembly.
				Sound s = new Sound(
					Assembly.GetExecutingAssembly().GetManifestResourceStream
					("GPSmeter_core._sounds." + filename + ".wav"));
				s.Play();
			}
		}
		

		/// <summary>
		/// get the version string without registration code
		/// </summary>
		public static string ShortVersionString
		{
			get
			{
				// With version_custom empty this yields "V4.3"; a non-empty tag is appended in
				// brackets.
				if (version_custom.Length > 0)
					return ("V" + major + "." + minor + " [" + version_custom + "]");
				else
					return ("V" + major + "." + minor);
			}
		}

		/// <summary>
		/// generates the version string
		/// </summary>
		public static string LongVersionString
		{
			get
			{
				// Same layout as ShortVersionString, with the localized word for Version in place
				// of the V prefix.
				if (version_custom.Length > 0)
					return (LanguageManager.GetText("Version") + " " + major + "." + minor + " [" + version_custom + "]");
				else
					return (LanguageManager.GetText("Version") + " " + major + "." + minor);
			}
		}


		/// <summary>
		/// show registration message
		/// </summary>
		public static void ShowUnregRestrictionMessageBox()
		{
			// The two texts differ only in their final phrase about where a key is obtained; each
			// is passed as a lookup key to LanguageManager.GetText.
			if (version_custom.Length > 0)
				MessageBox.Show(LanguageManager.GetText("Your are using the unregistered demoversion. GPS connection and metering will stop after 300 seconds. To activate this version, please get an unlock key!"),
				LanguageManager.GetText("Hint"), MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
			else
				MessageBox.Show(LanguageManager.GetText("Your are using the unregistered demoversion. GPS connection and metering will stop after 300 seconds. To activate this version, please get an unlock key at www.dorsavia.com!"),
					LanguageManager.GetText("Hint"), MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
		}

		/// <summary>
		/// Only SetRegistrationCode changes the underlying flag, which starts false each run until
		/// a stored or entered code verifies.
		/// </summary>
		public static bool IsRegistered 
		{
			get 
			{
				return isregistered;
			}
		}


		public static string RPN
		{
			get
			{
				// Builds the scheme passed to the code calculation by putting the major version in
				// place of each M and the product id in place of each P in RPNstring.
				return RPNstring.Replace("M",major).Replace("P",prodid);
			}
		}


		/// <summary>
		/// write a new registration code
		/// </summary>
		public static bool SetRegistrationCode(string code)
		{
			try
			{
				regcode = code;
				// The expected code depends on the owner name and on the substituted major and
				// prodid, so changing either constant changes which codes are accepted.
				string REGPRUFnummer = RPNCodeEvaluator.CalculateCode(ownername, RPN);
				// Exact, case-sensitive string comparison; the entered code is not trimmed.
				if (regcode == REGPRUFnummer)
				{
					isregistered = true;
				}
				else
				{
					// A wrong code is wiped, so SaveConfigData writes an empty regcode afterwards.
					regcode = "";
					isregistered = false;;
				}
				return isregistered;
			}
			catch(Exception)
			{
				// On an exception the result is false, regcode keeps the new code and the
				// registration flag keeps its earlier value.
				return false;
			}
		}

		public static void SetLanguage(string lang)
		{
			ConfigManager.lang = lang;
			// Every language change rewrites the whole config file at once.
			SaveConfigData();
		}

		
		/// <summary>
		/// save the configdata
		/// </summary>
		public static void SaveConfigData()
		{
			// The file does not have to exist beforehand, because the XML writer creates or
			// overwrites it.
			string configfile = Core.Homepath + "\\" + dbfile;

			try
			{
				// save them
				//
				XmlTextWriter writer = new XmlTextWriter(configfile, Encoding.ASCII);
				// No indentation is set, so no whitespace appears between elements, which the node
				// walk in LoadConfigData depends on. ASCII encoding turns any non-ASCII character
				// in a string value into '?'.
				writer.WriteStartElement("DORSAVIA_GPSmeter_PE_Config");
			
				// registration
				writer.WriteElementString("regcode", regcode);
				writer.WriteElementString("lang", lang);

				// dops
				writer.WriteElementString("hdop", ""+maxhdop);
				writer.WriteElementString("vdop", ""+maxvdop);
				writer.WriteElementString("mdop", ""+maxmdop);
				
				// custom controls no.1-6
				writer.WriteElementString("customctrl1", ""+CustomControl1_ID);
				writer.WriteElementString("customctrl2", ""+CustomControl2_ID);
				writer.WriteElementString("customctrl3", ""+CustomControl3_ID);
				writer.WriteElementString("customctrl4", ""+CustomControl4_ID);
				writer.WriteElementString("customctrl5", ""+CustomControl5_ID);
				writer.WriteElementString("customctrl6", ""+CustomControl6_ID);
		
				// Output settings
				writer.WriteElementString("coordinatesystem", CoordinateSystem.ToString());
				// Units are written as integers, but the coordinate system above is written by
				// name; LoadConfigData reads each one back the same way.
				writer.WriteElementString("lenghtunit", ""+((int)LenghtUnit));
				writer.WriteElementString("speedunit", ""+((int)SpeedUnit));

				// others
				if (warningsounds)	writer.WriteElementString("warningsounds", "1");
				else				writer.WriteElementString("warningsounds", "0");

				// Booleans are written as "1" or "0"; on load, any text other than "1" counts as
				// false.
				if (systemsounds)	writer.WriteElementString("systemsounds", "1");
				else				writer.WriteElementString("systemsounds", "0");

				if (showgndroutes)	writer.WriteElementString("showgndroutes", "1");
				else				writer.WriteElementString("showgndroutes", "0");

				if (positionsound)	writer.WriteElementString("positionsound", "1");
				else				writer.WriteElementString("positionsound", "0");

				if (gpsautoconnect)	writer.WriteElementString("gpsautoconnect", "1");
				else				writer.WriteElementString("gpsautoconnect", "0");

				if (autoupdate)		writer.WriteElementString("autoupdate", "1");
				else				writer.WriteElementString("autoupdate", "0");

				if (startmaximized)	writer.WriteElementString("startmax", "1");
				else				writer.WriteElementString("startmax", "0");

				if (showbuttonbar)writer.WriteElementString("showbb", "1");
				else				writer.WriteElementString("showbb", "0");

				if (enablenetworkinterface)writer.WriteElementString("nwenabled", "1");
				else				writer.WriteElementString("nwenabled", "0");

				// limits
				if (limits_topaltitude_activated)writer.WriteElementString("topaltactive", "1");
				else				writer.WriteElementString("topaltactive", "0");
				writer.WriteElementString("topalt", ""+limits_topaltitude);

				if (limits_lowaltitude_activated)writer.WriteElementString("lowaltactive", "1");
				else				writer.WriteElementString("lowaltactive", "0");
				writer.WriteElementString("lowalt", ""+limits_lowaltitude);

				if (limits_topspeed_activated)writer.WriteElementString("topspeedactive", "1");
				else				writer.WriteElementString("topspeedactive", "0");
				writer.WriteElementString("topspeed", ""+limits_topspeed);

				if (limits_lowspeed_activated)writer.WriteElementString("lowspeedactive", "1");
				else				writer.WriteElementString("lowspeedactive", "0");
				writer.WriteElementString("lowspeed", ""+limits_lowspeed);

				if (limits_battery_activated)writer.WriteElementString("batteryactive", "1");
				else				writer.WriteElementString("batteryactive", "0");
				writer.WriteElementString("battery", ""+limits_battery);

				// custom ctrl settings
				//
				if (usecustom)		writer.WriteElementString("usecustom", "1");
				else				writer.WriteElementString("usecustom", "0");
				writer.WriteElementString("GPS_COM", GPS_COM);

				writer.WriteEndElement();
				writer.Close();
			}
			catch(Exception) {}
		}


		/// <summary>
		/// load a configdata file and initialize the basic vars of ConfigManager
		/// </summary>
		public static void LoadConfigData()
		{

			// Same path as SaveConfigData, so the saved file is found again on the next load.
			string configfile = Core.Homepath + "\\" + dbfile;

			// Read before the file, so that the regcode element, wherever it appears, is checked
			// against the current owner name.
			ownername = Core.ReadOwnerinformation();

			XmlTextReader reader = null;
			try
			{
				// load them
				//
				if (File.Exists(configfile)) firststart = false;

				// The reader opens the file on the first Read; a missing file makes that Read
				// throw, the catch below closes the reader, and all settings keep their current
				// values.
				reader = new XmlTextReader(configfile);
				// Turns off resolving external resources, such as DTDs, that the file refers to.
				reader.XmlResolver = null;
				// Holds the name of the node read just before the current one; element text is
				// matched to its element through this value.
				string laststart = "-";
		
				// Trace for <hdop>8</hdop>: the element node has an empty Value and sets laststart
				// to "hdop"; the next text node has Value "8", so maxhdop becomes 8; that text
				// node's empty name then resets laststart.
				while(reader.Read())
				{
					// Only nodes with content are assigned, so an empty element leaves its field
					// unchanged. Whitespace between elements would also pass here and be matched
					// to the end tag before it, so a hand-indented file is misread or stops
					// loading.
					if(reader.Value.Length > 0)
					{
						switch (laststart)
						{
							case "regcode":
								// Goes through verification instead of assigning regcode directly,
								// so a stored code that does not match the current owner is
								// dropped.
								SetRegistrationCode(reader.Value);
								break;
							case "lang":
								lang = reader.Value.Trim();
								break;
							case "hdop":
								// Any Int32.Parse failure throws out of the whole loop, and
								// settings that come after that element in the file keep their
								// previous values.
								maxhdop = Int32.Parse(reader.Value.Trim());
								break;
							case "vdop":
								maxvdop = Int32.Parse(reader.Value.Trim());
								break;
							case "mdop":
								maxmdop = Int32.Parse(reader.Value.Trim());
								break;
							case "customctrl1":
								ConfigManager.CustomControl1_ID = Int32.Parse(reader.Value.Trim());
								break;
							case "customctrl2":
								ConfigManager.CustomControl2_ID = Int32.Parse(reader.Value.Trim());
								break;
							case "customctrl3":
								ConfigManager.CustomControl3_ID = Int32.Parse(reader.Value.Trim());
								break;
							case "customctrl4":
								ConfigManager.CustomControl4_ID = Int32.Parse(reader.Value.Trim());
								break;
							case "customctrl5":
								ConfigManager.CustomControl5_ID = Int32.Parse(reader.Value.Trim());
								break;
							case "customctrl6":
								ConfigManager.CustomControl6_ID = Int32.Parse(reader.Value.Trim());
								break;
							case "showgndroutes":
								// Only the exact text "1", after trimming, means true.
								if (reader.Value.Trim().CompareTo("1") == 0)
									showgndroutes = true;
								else
									showgndroutes = false;
								break;
							case "warningsounds":
								if (reader.Value.Trim().CompareTo("1") == 0)
									warningsounds = true;
								else
									warningsounds = false;
								break;
							case "systemsounds":
								if (reader.Value.Trim().CompareTo("1") == 0)
									systemsounds = true;
								else
									systemsounds = false;
								break;
							case "positionsound":
								if (reader.Value.Trim().CompareTo("1") == 0)
									positionsound = true;
								else
									positionsound = false;
								break;
							case "gpsautoconnect":
								if (reader.Value.Trim().CompareTo("1") == 0)
									gpsautoconnect = true;
								else
									gpsautoconnect = false;
								break;
							case "autoupdate":
								if (reader.Value.Trim().CompareTo("1") == 0)
									autoupdate = true;
								else
									autoupdate = false;
								break;
							case "startmax":
								if (reader.Value.Trim().CompareTo("1") == 0)
									startmaximized = true;
								else
									startmaximized = false;
								break;
							case "showbb":
								if (reader.Value.Trim().CompareTo("1") == 0)
									showbuttonbar = true;
								else
									showbuttonbar = false;
								break;
							case "nwenabled":
								if (reader.Value.Trim().CompareTo("1") == 0)
									enablenetworkinterface = true;
								else
									enablenetworkinterface = false;
								break;
							case "topalt":
								limits_topaltitude = Int32.Parse(reader.Value.Trim());
								break;
							case "lowalt":
								limits_lowaltitude = Int32.Parse(reader.Value.Trim());
								break;
							case "topspeed":
								limits_topspeed = Int32.Parse(reader.Value.Trim());
								break;
							case "lowspeed":
								limits_lowspeed = Int32.Parse(reader.Value.Trim());
								break;
							case "battery":
								limits_battery = Int32.Parse(reader.Value.Trim());
								break;
							case "topaltactive":
								if (reader.Value.Trim().CompareTo("1") == 0)
									limits_topaltitude_activated = true;
								else
									limits_topaltitude_activated = false;
								break;
							case "lowaltactive":
								if (reader.Value.Trim().CompareTo("1") == 0)
									limits_lowaltitude_activated = true;
								else
									limits_lowaltitude_activated = false;
								break;
							case "topspeedactive":
								if (reader.Value.Trim().CompareTo("1") == 0)
									limits_topspeed_activated = true;
								else
									limits_topspeed_activated = false;
								break;
							case "lowspeedactive":
								if (reader.Value.Trim().CompareTo("1") == 0)
									limits_lowspeed_activated = true;
								else
									limits_lowspeed_activated = false;
								break;
							case "batteryactive":
								if (reader.Value.Trim().CompareTo("1") == 0)
									limits_battery_activated = true;
								else
									limits_battery_activated = false;
								break;
							case "lenghtunit":
								// The integer is cast without a range check, so an unknown number
								// is stored as an undefined enum value.
								ConfigManager.LenghtUnit = (LenghtUnits)Int32.Parse(reader.Value.Trim());
								break;
							case "speedunit":
								ConfigManager.SpeedUnit = (SpeedUnits)Int32.Parse(reader.Value.Trim());
								break;
							case "coordinatesystem":
								// A name that matches no case leaves CoordinateSystem unchanged.
								switch(reader.Value.Trim())
								{
									case "DecimalDegree"		:	ConfigManager.CoordinateSystem = CoordinateSystems.DecimalDegree; break;
									case "DegreeMinute"			:	ConfigManager.CoordinateSystem = CoordinateSystems.DegreeMinute; break;
									case "DegreeMinuteSecond"	:	ConfigManager.CoordinateSystem = CoordinateSystems.DegreeMinuteSecond; break;
									case "Maidenhead"			:	ConfigManager.CoordinateSystem = CoordinateSystems.Maidenhead; break;	
									case "UTM"					:	ConfigManager.CoordinateSystem = CoordinateSystems.UTM; break;
										
								}

								break;
							case "usecustom":
								if (reader.Value.Trim().CompareTo("1") == 0)
									ConfigManager.usecustom = true;
								else
									ConfigManager.usecustom = false;
								break;
							case "GPS_COM":
								ConfigManager.GPS_COM = reader.Value.Trim();
								break;
						}
					
					}
					// Updated after every node, including end elements, whose name equals the
					// element they close.
					laststart = reader.Name;
				}			
				reader.Close();
			}
			catch(Exception) { if (reader != null) reader.Close(); }
		}
		#endregion

		#region Private

		/// <summary>
		/// the registration state
		/// </summary>
		private static bool isregistered	= false; 

		/// <summary>
		/// the registration scheme
		/// </summary>
		private const string RPNstring = "M M * M M c * * + c c * + i key * + P P * + M P M * * + M M * +";
		#endregion
	}
}
