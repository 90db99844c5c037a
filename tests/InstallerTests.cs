/*
 * Runs installutil under Mono on PMCInstaller.dll and checks the outcome on disk. With CEAPPMGR
 * registered, install moves the ini and cab files from the temp folder into the install folder and
 * the tool's output names the cab; uninstall then deletes that folder. With the registry key
 * removed, nothing is copied and both files stay in temp.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Runs PMCInstaller.dll in Mono's installutil, with the ActiveSync stand-in registered.
	/// </summary>
	public class InstallerTests
	{
		// \TEMP\PocketMobileClub below Environment.SystemDirectory, which is empty on Mono.
		const string temp = "/TEMP/PocketMobileClub";
		static readonly string bin = Path.GetDirectoryName(typeof(InstallerTests).Assembly.Location);
		static readonly string installed = Path.Combine(bin, "activesync", "PocketMobileClub");

		static string InstallUtil(string arguments)
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe " + arguments);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			// installutil runs in the test binary folder, so the relative PMCInstaller.dll
			// resolves there.
			info.WorkingDirectory = bin;
			Process p = Process.Start(info);
			// Reading all output before WaitForExit keeps a full pipe from blocking the child
			// process.
			string output = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return output;
		}

		static void SetUp()
		{
			Wait.EmptyFolder(temp);
			File.WriteAllText(Path.Combine(temp, "PocketMobileClub.ini"), "[CEAppManager]\r\nVersion = 1.0\r\nComponent = PocketMobileClub\r\n\r\n[PocketMobileClub]\r\nDescription = Pocket Mobile Club\r\nCabFiles = PocketMobileClub.cab\r\n");
			File.WriteAllText(Path.Combine(temp, "PocketMobileClub.cab"), "cab");
			// A folder left by an earlier run would make the existence checks pass or fail
			// wrongly.
			if (Directory.Exists(installed))
				Directory.Delete(installed, true);
		}

		[Fact]
		public void InstallCopiesAndStartsTheManagerAndUninstallRemoves()
		{
			SetUp();
			ActiveSync.CEAPPMGR.Main(new string[] { "/register", Path.Combine(bin, "activesync") });
			string output = InstallUtil("PMCInstaller.dll");
			Assert.True(File.Exists(Path.Combine(installed, "PocketMobileClub.ini")));
			Assert.Equal("cab", File.ReadAllText(Path.Combine(installed, "PocketMobileClub.cab")));
			Assert.Empty(Directory.GetFiles(temp));
			Assert.Contains("CEAPPMGR: PocketMobileClub: " + Path.Combine(installed, "PocketMobileClub.cab"), output);

			InstallUtil("/u PMCInstaller.dll");
			Assert.False(Directory.Exists(installed));
		}

		[Fact]
		public void InstallFailsWithoutActiveSync()
		{
			SetUp();
			// With false, DeleteSubKeyTree does not throw when the key is already missing.
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows CE Services", false);
			InstallUtil("PMCInstaller.dll");
			Assert.False(Directory.Exists(installed));
			Assert.Equal(2, Directory.GetFiles(temp).Length);
		}
	}
}
