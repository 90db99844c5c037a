/*
 * Shows a header, a large time value at the bottom and a bracketed two-line block above it, each
 * drawn with a one-pixel white shadow. Property setters store the text and repaint. In Live mode a
 * one-second timer fills all values from the current measurement instead. The timer is off until
 * Paused is set to false.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace GPSmeter_core.Controls
{
	public class Time_CTRL : GPSmeter_core.Controls.GPSControl
	{
		private System.Windows.Forms.Timer myTimer;
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Live lets the timer overwrite the shown values each second; Custom leaves whatever the
		/// setters supplied.
		/// </summary>
		public enum Mode { Live, Custom }

		private string header = "";
		private string timeval = "";
		private string nomoveval = "";
		private string bottom = "";
		Mode myMode = Mode.Live;

		public Time_CTRL()
		{

			InitializeComponent();
		}

      public Mode MyMode 
		{
			get { return myMode; }
			set { myMode = value; }
		}

		public override bool Paused
		{
			get 
			{
				return base.Paused;
			}
			set 
			{
				base.Paused = value;
				// Refreshes at once on resume, so the display is current before the first
				// one-second tick.
				if (!Paused) myTimer_Tick(null, EventArgs.Empty);
				myTimer.Enabled = !Paused;
			}
		}

		protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
		{
			// initialize and clear screen
			Image img = new Bitmap(Width, Height);
			Graphics gfx = Graphics.FromImage(img);
			Font headerFont = new Font(FontFamily.GenericSansSerif, 8, FontStyle.Bold);
			Font blockFont = new Font(FontFamily.GenericSansSerif, 11, FontStyle.Bold);
			Font timeFont = new Font(FontFamily.GenericSansSerif, 14, FontStyle.Bold);
			
			// Everything is drawn into an off-screen bitmap and copied in one step; together with
			// the empty OnPaintBackground, this avoids flicker.
			gfx.FillRectangle(new SolidBrush(BackColor), 0, 0, Width-1, Height-1);
			gfx.DrawRectangle(new Pen(ForeColor), 0, 0, Width, Height);
			// The white copy, offset by one pixel and drawn first, shows as a shadow behind the
			// ForeColor text.
			gfx.DrawString(this.header.ToUpper(), headerFont, new SolidBrush(Color.White), 3, 2);
			gfx.DrawString(this.header.ToUpper(), headerFont, new SolidBrush(ForeColor), 2f, 1f);

			SizeF timeSize = gfx.MeasureString(this.timeval, timeFont);
			gfx.DrawString(this.timeval, timeFont, new SolidBrush(Color.White), (int)((Width-timeSize.Width) / 2)+1, Height - (int)timeSize.Height - 2 + 1);
			gfx.DrawString(this.timeval, timeFont, new SolidBrush(ForeColor), (int)((Width-timeSize.Width) / 2), Height - (int)timeSize.Height - 2 );
			// Separator above the time value, inset by a twelfth of the width on each side, e.g.
			// from 16 to 184 at width 200.
			gfx.DrawLine(new Pen(ForeColor), (Width/12), Height - (int)timeSize.Height - 4, Width - (Width/12), Height - (int)timeSize.Height - 4 );

			// In Live mode the first line is metering time minus no-move time, and the second is
			// the no-move time.
			string val = "["+bottom+"]\r\n["+nomoveval+"]";
			SizeF blockSize = gfx.MeasureString(val, blockFont);
			gfx.DrawString(val, blockFont, new SolidBrush(Color.White), (int)((Width-blockSize.Width) / 2)+1, Height - (int)timeSize.Height - 6 - (int)blockSize.Height + 1);
			gfx.DrawString(val, blockFont, new SolidBrush(ForeColor), (int)((Width-blockSize.Width) / 2), Height - (int)timeSize.Height - 6 - (int)blockSize.Height );

			e.Graphics.DrawImage(img, 0, 0);
			headerFont.Dispose();
			headerFont = null;
			blockFont.Dispose();
			blockFont = null;
			timeFont.Dispose();
			timeFont = null;
			gfx.Dispose();
			gfx = null;
			img.Dispose();
			img = null;
		}
		
		protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs e)
		{}

		/// <summary>
		/// Sets only the header field; the base Text value is not updated.
		/// </summary>
		public override string Text
		{
			set
			{
				header = value;
				Invalidate();
			}
		}

		public TimeSpan TimeSpan
		{
			set
			{
				timeval = value.ToString();
				Invalidate();
			}
		}

		public TimeSpan NoMoveTimeSpan
		{
			set
			{
				nomoveval = value.ToString();
				Invalidate();
			}
		}

		public string BottomText
		{
			set
			{
				bottom = value;
				Invalidate();
			}
		}

		/// <summary>
		/// Exceptions are swallowed, so a failed read only skips that second's update.
		/// </summary>
		private void myTimer_Tick(object sender, System.EventArgs e)
		{
			try
			{
				if (myMode == Mode.Live && MeasurementsManager.CurrentMeasurement != null)
				{
					header = LanguageManager.GetText("Time");
					timeval = MeasurementsManager.FormatTimespan
						(MeasurementsManager.CurrentMeasurement.MeteringTime);
					nomoveval = MeasurementsManager.FormatTimespan
						(MeasurementsManager.CurrentMeasurement.NoMoveTime);
					bottom = MeasurementsManager.FormatTimespan
						(MeasurementsManager.CurrentMeasurement.MeteringTime.Subtract
						(MeasurementsManager.CurrentMeasurement.NoMoveTime));
					Invalidate();
				}
			}
			catch(Exception) {}
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			// The timer is disposed on both the disposing and the finalizer path.
			this.myTimer.Dispose();
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.myTimer = new System.Windows.Forms.Timer();
			this.SuspendLayout();
			// 
			// myTimer
			// 
			this.myTimer.Interval = 1000;
			this.myTimer.Tick += new System.EventHandler(this.myTimer_Tick);
			// 
			// Time_CTRL
			// 
			this.Size = new System.Drawing.Size(200, 130);
			this.ResumeLayout(false);

		}
	}
}
