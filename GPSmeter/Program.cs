using System;
using System.Drawing;
using System.Windows.Forms;
using GPSmeter_core;
using GPSmeter_core.Controls;

namespace GPSmeter
{
	/// <summary>
	/// The program's start: loads the settings, connects the GPS receiver, starts a measurement
	/// and shows its time and map until the window closes.
	/// </summary>
	public static class Program
	{
		[STAThread]
		public static void Main()
		{
			ConfigManager.LoadConfigData();
			GPSinterface.Start();
			MeasurementsManager.Start();
			MeasurementsManager.AddAndStart();

			Form main = new Form();
			main.Text = "GPSmeter " + ConfigManager.ShortVersionString;
			main.ClientSize = new Size(240, 320);
			TrackGraphic_CTRL track = new TrackGraphic_CTRL();
			track.Dock = DockStyle.Fill;
			Time_CTRL time = new Time_CTRL();
			time.Dock = DockStyle.Top;
			main.Controls.Add(track);
			main.Controls.Add(time);
			main.FormClosing += delegate
			{
				MeasurementsManager.StopCurrent();
				ConfigManager.SaveConfigData();
			};
			time.Paused = false;
			track.Paused = false;
			Application.Run(main);
		}
	}
}
