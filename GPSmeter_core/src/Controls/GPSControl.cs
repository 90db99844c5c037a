using System.ComponentModel;
using System.Windows.Forms;
using GeoFramework.Gps;

namespace GPSmeter_core.Controls
{
	/// <summary>
	/// Base panel for the measuring views. It only keeps a pause flag, which derived controls
	/// override to start or stop their own updates.
	/// </summary>
	public class GPSControl : System.Windows.Forms.Control
	{
		private System.ComponentModel.IContainer components = null;

		private bool paused = false;

		public GPSControl()
		{

			// Dieser Aufruf ist für den Windows Form-Designer erforderlich.
			InitializeComponent();

		}

		/// <summary>
		/// Virtual so a derived control can react when pausing changes. Here it only stores the
		/// flag.
		/// </summary>
		public virtual bool Paused
		{
			get 
			{
				return paused;
			}
			set 
			{
				paused = value;
			}
		}

		
		/// <summary>
		/// Temporäre Klassenvariablen freigeben.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Vom Komponenten-Designer generierter Code
		/// <summary>
		/// Erforderliche Methode für die Designerunterstützung.
		/// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
