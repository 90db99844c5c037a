/*
 * Checks that ConfigManager settings written to GPSmeterPE.cfg in the program folder come back on
 * LoadConfigData. It also checks that a wrong registration code is refused both when entered and
 * when read from the file, and that the embedded warning sound exists and plays without throwing.
 * The settings are static and the file is shared, so the first test restores defaults and writes
 * them out again at the end.
 */
using System.IO;
using GPSmeter_core;
using Xunit;

namespace Tests
{
	public class SettingsTests
	{
		[Fact]
		public void SavedSettingsComeBackAfterALoad()
		{
			try
			{
				ConfigManager.maxhdop = 5;
				ConfigManager.CoordinateSystem = ConfigManager.CoordinateSystems.UTM;
				ConfigManager.SpeedUnit = ConfigManager.SpeedUnits.NMPerHour;
				ConfigManager.LenghtUnit = ConfigManager.LenghtUnits.nautical;
				ConfigManager.showgndroutes = false;
				ConfigManager.limits_topspeed = 120;
				ConfigManager.limits_topspeed_activated = true;
				ConfigManager.GPS_COM = "/dev/ttyUSB0";
				// The language change writes the whole file.
				ConfigManager.SetLanguage("DE");
				Assert.True(File.Exists(Path.Combine(Core.Homepath, "GPSmeterPE.cfg")));

				// Every value is changed after the save, so only the load can bring the saved ones
				// back.
				ConfigManager.maxhdop = 8;
				ConfigManager.CoordinateSystem = ConfigManager.CoordinateSystems.DecimalDegree;
				ConfigManager.SpeedUnit = ConfigManager.SpeedUnits.KilometersPerHour;
				ConfigManager.LenghtUnit = ConfigManager.LenghtUnits.metric;
				ConfigManager.showgndroutes = true;
				ConfigManager.limits_topspeed = 0;
				ConfigManager.limits_topspeed_activated = false;
				ConfigManager.GPS_COM = "COM4:";
				ConfigManager.lang = "EN";
				ConfigManager.LoadConfigData();

				Assert.Equal(5, ConfigManager.maxhdop);
				Assert.Equal(ConfigManager.CoordinateSystems.UTM, ConfigManager.CoordinateSystem);
				Assert.Equal(ConfigManager.SpeedUnits.NMPerHour, ConfigManager.SpeedUnit);
				Assert.Equal(ConfigManager.LenghtUnits.nautical, ConfigManager.LenghtUnit);
				Assert.False(ConfigManager.showgndroutes);
				Assert.Equal(120, ConfigManager.limits_topspeed);
				Assert.True(ConfigManager.limits_topspeed_activated);
				Assert.Equal("/dev/ttyUSB0", ConfigManager.GPS_COM);
				Assert.Equal("DE", ConfigManager.lang);
				Assert.Equal("V4.3", ConfigManager.ShortVersionString);
				Assert.Equal("Version 4.3", ConfigManager.LongVersionString);
			}
			finally
			{
				ConfigManager.maxhdop = 8;
				ConfigManager.CoordinateSystem = ConfigManager.CoordinateSystems.DegreeMinuteSecond;
				ConfigManager.SpeedUnit = ConfigManager.SpeedUnits.KilometersPerHour;
				ConfigManager.LenghtUnit = ConfigManager.LenghtUnits.metric;
				ConfigManager.showgndroutes = true;
				ConfigManager.limits_topspeed = 0;
				ConfigManager.limits_topspeed_activated = false;
				// GPS_COM points back at the recorded track for the GPS tests, and SetLanguage
				// writes these values to the file again.
				ConfigManager.GPS_COM = Wait.Track;
				ConfigManager.SetLanguage("EN");
			}
		}

		[Fact]
		public void WrongCodesAreRefusedWhetherEnteredOrLoaded()
		{
			// Loading first starts from the file's state, whatever an earlier test left in memory.
			ConfigManager.LoadConfigData();
			Assert.False(ConfigManager.SetRegistrationCode("12345"));
			Assert.False(ConfigManager.IsRegistered);
			// A refused code is not kept.
			Assert.Equal("", ConfigManager.regcode);

			ConfigManager.regcode = "99999";
			// A wrong code written to the file is cleared again when it is loaded.
			ConfigManager.SaveConfigData();
			ConfigManager.LoadConfigData();
			Assert.False(ConfigManager.IsRegistered);
			Assert.Equal("", ConfigManager.regcode);
		}

		[Fact]
		public void AnOwnerWithoutANameHasNoCode()
		{
			string owner = ConfigManager.ownername;
			ConfigManager.ownername = "";
			// Both empty and null codes are refused while the owner name is empty.
			Assert.False(ConfigManager.SetRegistrationCode(""));
			Assert.False(ConfigManager.SetRegistrationCode(null));
			Assert.False(ConfigManager.IsRegistered);
			ConfigManager.ownername = owner;
		}

		[Fact]
		public void TheWarningSoundPlays()
		{
			ConfigManager.systemsounds = true;
			Assert.NotNull(typeof(ConfigManager).Assembly.GetManifestResourceStream("GPSmeter_core._sounds.Warning.wav"));
			// This only checks that playing does not throw.
			ConfigManager.PlaySound("Warning");
		}
	}
}
