// Stand-in for ActiveSync, a host program that can't be had here.
//   CEAPPMGR.exe /register <folder>  registers ActiveSync as PMCInstaller reads it: the value
//                                     InstalledDir of HKLM\SOFTWARE\Microsoft\Windows CE Services
//                                     and this program as the application manager (App Paths).
//   CEAPPMGR.exe <file.ini>           reads the setup's .ini and prints each application with the
//                                     CAB files that the real manager would queue for the device.
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace ActiveSync
{
	public static class CEAPPMGR
	{
		public static int Main(string[] args)
		{
			if (args.Length == 2 && args[0] == "/register")
			{
				RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows CE Services");
				key.SetValue("InstalledDir", Path.GetFullPath(args[1]));
				key.Close();
				key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\CEAPPMGR.EXE");
				key.SetValue("", Assembly.GetExecutingAssembly().Location);
				key.Close();
				Console.WriteLine("ActiveSync registered in " + Path.GetFullPath(args[1]));
				return 0;
			}
			if (args.Length != 1)
			{
				Console.Error.WriteLine("usage: CEAPPMGR.exe /register <folder> | CEAPPMGR.exe <file.ini>");
				return 1;
			}
			string ini = args[0].Trim('"');
			string section = "";
			foreach (string raw in File.ReadAllLines(ini))
			{
				string line = raw.Trim();
				if (line.StartsWith("[") && line.EndsWith("]"))
					section = line.Substring(1, line.Length - 2);
				else if (line.IndexOf('=') > 0 && line.Substring(0, line.IndexOf('=')).Trim().Equals("CabFiles", StringComparison.OrdinalIgnoreCase))
				{
					foreach (string cab in line.Substring(line.IndexOf('=') + 1).Split(','))
						Console.WriteLine("CEAPPMGR: " + section + ": " + Path.Combine(Path.GetDirectoryName(Path.GetFullPath(ini)), cab.Trim()));
				}
			}
			return 0;
		}
	}
}
