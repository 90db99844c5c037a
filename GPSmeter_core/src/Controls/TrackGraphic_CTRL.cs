/*
 * Draws a GPS map view as a Windows Forms control that shows the measured track, waypoints, an
 * optional overlay image and the current fix. Each layer is drawn on a background thread into its
 * own square off-screen bitmap, twice the larger side of the control, with one colour keyed as
 * transparent. A 500 ms timer recentres the view, asks for redraws when data changes and joins the
 * layer threads before stacking the layers into one image. OnPaint copies the window-sized middle
 * of that image, shifted while dragging, then adds the position layer, legend, mode label and the
 * panel for the current working mode. Mouse events set the tap and drag points that the Move,
 * Info, Beeline, ZoomIn and ZoomOut modes read.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using GeoFramework;

namespace GPSmeter_core.Controls
{
  public class TrackGraphic_CTRL : GPSControl
  {
    /// <summary>
    /// Colour that every layer bitmap is cleared to and that the image attributes key out, so the
    /// layers below show through when the layers are stacked.
    /// </summary>
    public static Color transparentColor = Color.Blue;    

    /// <summary>
    /// Drives the refresh cycle. It is enabled only while the control is not paused.
    /// </summary>
    private System.Windows.Forms.Timer myTimer;

    /// <summary>
    /// In live mode the timer keeps the view centred on the GPS fix; in custom mode the user moves
    /// and zooms it.
    /// </summary>
    public enum Modes : int { live , custom }
    public enum WorkingModes : int { Info, Move, Beeline, Track, ZoomIn, ZoomOut }

    /// <summary>
    /// Backing field for CurrentMode; the constructor sets it again through the property so that
    /// the mode image is loaded.
    /// </summary>
    private WorkingModes currentMode = WorkingModes.Info;
    public WorkingModes CurrentMode
    {
      get { return currentMode; }
      // Disposes the previous mode image before loading the icon for the new mode from an embedded
      // resource. Track has no case here, so in that mode the image stays null and OnPaint draws
      // only the mode text.
      set {
        currentMode = value;
        if( CurrentModeImage != null )
        {
          CurrentModeImage.Dispose();
          CurrentModeImage = null;
        }
        switch( currentMode )
        {
          case WorkingModes.Info      : CurrentModeImage = new Bitmap( System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream( "GPSmeter_core._graphics._track.track_INFO.gif" ) ); break;
          case WorkingModes.Beeline   : CurrentModeImage = new Bitmap( System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream( "GPSmeter_core._graphics._track.track_BEELINE.gif" ) ); break;
          case WorkingModes.Move      : CurrentModeImage = new Bitmap( System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream( "GPSmeter_core._graphics._track.track_MOVE.gif" ) ); break;
          case WorkingModes.ZoomIn    : CurrentModeImage = new Bitmap( System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream( "GPSmeter_core._graphics._track.track_ZOOMIN.gif" ) ); break;
          case WorkingModes.ZoomOut   : CurrentModeImage = new Bitmap( System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream( "GPSmeter_core._graphics._track.track_ZOOMOUT.gif" ) ); break;
        }
        Invalidate();
      }
    }

    private Image CurrentModeImage = null;
    /// <summary>
    /// Localised label drawn at the top right corner next to the mode icon; for any other value it
    /// returns an empty string.
    /// </summary>
    private string CurrentModeString 
    { 
       get 
       {
         switch( CurrentMode )
         {
           case WorkingModes.Info      : return LanguageManager.GetText( "Info mode" );
           case WorkingModes.Beeline   : return LanguageManager.GetText( "Lineal mode" );
           case WorkingModes.Move      : return LanguageManager.GetText( "Move mode" );
           case WorkingModes.Track     : return LanguageManager.GetText( "Track length mode" );
           case WorkingModes.ZoomIn    : return LanguageManager.GetText( "ZoomIn mode" );
           case WorkingModes.ZoomOut   : return LanguageManager.GetText( "ZoomOut mode" );
         }
         return "";
       }
    }

    private System.ComponentModel.IContainer components = null;
    /// <summary>
    /// Colour key set in the constructor; every layer copy uses it, so pixels of transparentColor
    /// are skipped.
    /// </summary>
    private System.Drawing.Imaging.ImageAttributes attr = new System.Drawing.Imaging.ImageAttributes();
    /// <summary>
    /// Size of the off-screen layer bitmaps, set on resize to twice the larger side of the control;
    /// all map-to-pixel conversions use it, not the control size.
    /// </summary>
    private int           myWidth=0, myHeight=0;
    private bool          border = false;
    private bool          showWaypoints = true;
    /// <summary>
    /// Distance from the view centre to each edge of the layer bitmap, before RecalculateValues
    /// rounds it.
    /// </summary>
    private Distance		  radius = new Distance( 4000.0 , DistanceUnit.Meters );
    private Position      center = Position.Empty;
    /// <summary>
    /// Geographic bounds of the layer bitmap, derived from center and radius in RecalculateValues.
    /// </summary>
    private double        minLon=0.0, maxLon=0.0, minLat=0.0, maxLat=0.0;
    /// <summary>
    /// Bounding box of the sampled track points, filled by the track thread and read by Unzoom; it
    /// stays -1 until a track with more than two points has been drawn.
    /// </summary>
    private double        minTrackLon=-1.0, maxTrackLon=-1.0, minTrackLat=-1.0, maxTrackLat=-1.0;
    private OverlayImage  ol = null;
    private Image         layers = null;
    private Modes         myMode = Modes.live;
    /// <summary>
    /// Counts timer ticks 0, 1, 2; the recentring and the track-count check run only on the tick
    /// where it is 2, so about every 1.5 s.
    /// </summary>
    private int           refreshCounter = 0;
    /// <summary>
    /// Set by every layer runner when it finishes; the next timer tick then stacks the layers into
    /// layers and clears the flag.
    /// </summary>
    private bool          redraw = false;
    /// <summary>
    /// tapPoint is the screen point of the last mouse down and moverPoint the last mouse move; both
    /// are reset on mouse up. shifter offsets the stacked image while dragging in Move mode.
    /// </summary>
    private Point         tapPoint = Point.Empty, moverPoint=Point.Empty, shifter=Point.Empty;
    private int           shifterX=0, shifterY=0;
    /// <summary>
    /// Radius in pixels of the pulsing ring around the current position; it cycles 4, 6, 8.
    /// </summary>
    private int           liveCounter = 0;

    /// <summary>
    /// Each layer has a drag offset and a worker thread; a redraw call joins the previous thread
    /// before it starts a new one, so at most one thread per layer runs at a time.
    /// </summary>
    private Point         positionShifter=Point.Empty;
    private Point         overlayShifter=Point.Empty;
    private Thread        overlayThread=null;
    /// <summary>
    /// Index of the track point being drawn and the point count; OnPaint shows a progress bar while
    /// current is 0 or more, and -1 hides it.
    /// </summary>
    private int           drawingTrackCURRENT=-1;
    private int           drawingTrackMAX=0;
    private Point         trackShifter=Point.Empty;
    private Thread        trackThread=null;
    private Point         waypointsShifter=Point.Empty;
    private Thread        waypointsThread=null;

    public TrackGraphic_CTRL()
    {
      InitializeComponent();
      attr.SetColorKey( transparentColor, transparentColor );
      // Setting the mode through the property loads the Info icon.
      CurrentMode = WorkingModes.Info;
    }

    #region Dispose
      /// <summary>
      /// Disposes the container components, then the timer, which is not in components.
      /// </summary>
      protected override void Dispose( bool disposing )
      {
        if( disposing && ( components != null ) )
        {
          components.Dispose();
        }
        // The timer is not in components, so it is stopped and freed here.
        if( disposing ) myTimer.Dispose();
        base.Dispose( disposing );
      }
     #endregion

    private void InitializeComponent()
    {
      this.myTimer = new System.Windows.Forms.Timer();
      this.SuspendLayout();
      // 
      // myTimer
      // 
      this.myTimer.Interval = 500;
      this.myTimer.Tick += new System.EventHandler( this.myTimer_Tick );
      // 
      // TrackGraphic_CTRL
      // 
      this.MouseMove += new MouseEventHandler( this.TrackGraphic_CTRL_MouseMove );
      this.MouseDown += new MouseEventHandler( this.TrackGraphic_CTRL_MouseDown );
      this.Resize +=    new System.EventHandler( this.TrackGraphic_CTRL_Resize );
      this.MouseUp +=   new MouseEventHandler( this.TrackGraphic_CTRL_MouseUp );
       this.ResumeLayout( false );
    }

    /// <summary>
    /// Pausing stops the timer, so no recentring, redraws or layer stacking happen. Both pausing
    /// and resuming recompute the bounds and start the layer threads.
    /// </summary>
    public override bool Paused
    {
      get { return base.Paused; }
      set 
      { 
        base.Paused = value;
        myTimer.Enabled = !base.Paused;
        RecalculateValues();
      }
    }

    public bool Border
    {
      get { return border; }
      set { border = value; }
    }

    public bool ShowWaypoints
    {
      get { return showWaypoints; }
      set { showWaypoints = value; }
    }

    /// <summary>
    /// The given radius is rounded by RecalculateValues, so the value read back can differ from the
    /// value set.
    /// </summary>
    public Distance Radius
    {
      get { return radius; }
      set { radius = value; RecalculateValues(); }
    }

    public Position Center
    {
      get { return center; }
      set { center = value; RecalculateValues(); }
    }

    /// <summary>
    /// Rounds the radius so that a quarter of it is a multiple of 5 m and at least the current
    /// horizontal position error, caps it at 6000 km, derives the bounds and starts all three layer
    /// threads. Example: 1234 m gives a quarter of 308.5, rounded to 62 steps of 5 m, so the radius
    /// becomes 1240 m. With an error of 50 m and a radius of 40 m the error wins: 10 steps, so 200
    /// m.
    /// </summary>
    private void RecalculateValues()
    {
      if( center != null )
      {
				double quarterRadius = radius.ToMeters().Value / 4.0;
				int quarterSteps = 0;
				if( quarterRadius < GPSinterface.CurrentHorizontalPositionError.ToMeters().Value )
				{ quarterSteps = (int)Math.Round( GPSinterface.CurrentHorizontalPositionError.ToMeters().Value / 5.0 , 0 ); }
	      else { quarterSteps = (int)Math.Round( quarterRadius / 5.0 , 0 ); }
	      // A zero step count would make the radius zero and collapse the bounds, so at least one
	      // step (a 20 m radius) is kept.
	      if( quarterSteps == 0 ) quarterSteps = 1;
				radius = new Distance ( quarterSteps * 5 * 4 , DistanceUnit.Meters );
				if( radius.ToKilometers().Value > 6000.0 ) radius = new Distance( 6000.0 , DistanceUnit.Kilometers );
        // Moves the centre by radius to the west, east, south and north to get the edges of the
        // layer bitmap.
        minLon = center.TranslateTo( 270.0 , radius ).Longitude.DecimalDegrees;
        maxLon = center.TranslateTo(  90.0 , radius ).Longitude.DecimalDegrees;
        minLat = center.TranslateTo( 180.0 , radius ).Latitude.DecimalDegrees;
        maxLat = center.TranslateTo(   0.0 , radius ).Latitude.DecimalDegrees;
        // Overlay, waypoints, then track; each call waits only for its own layer's previous
        // thread.
        RedrawOverlay();
        RedrawWaypoints();
        RedrawTrack();
      }
    }

    /// <summary>
    /// Maps a pixel of the layer bitmap to a position by linear interpolation, with Y growing
    /// downward while latitude grows upward. Example: width 640, longitudes 14.0 to 14.1, X 320
    /// gives 14.05. A zero width or height gives -1 for that coordinate.
    /// </summary>
    private Position ReverseConvertPosition( Point p ) // z bodu na obrázku zpět na pozici
    {
      double rozdil = maxLon - minLon;
      double lon = -1.0;
      if( myWidth  != 0 ) lon = p.X * rozdil / myWidth + minLon;
      rozdil = maxLat - minLat;
      double lat = -1.0;
      if( myHeight != 0 ) lat = ( myHeight - p.Y ) * rozdil / myHeight + minLat;
      return new Position( new Longitude( lon ) , new Latitude( lat ) );
    }

    /// <summary>
    /// Inverse of ReverseConvertPosition, truncated to whole pixels. Returns Point.Empty for a null
    /// position, a zero span or a point outside 0..myWidth by 0..myHeight, and callers test that
    /// value to skip off-image points.
    /// </summary>
    private Point ConvertPosition( Position pos ) // z pozice na obrázek na bodu
    {
      if( pos != null )
      {
        double rozdil = Math.Abs( maxLon - minLon );
        int px = -1 ;
        if( rozdil != 0.0 ) px = (int)( myWidth  * ( pos.Longitude.DecimalDegrees - minLon ) / rozdil );
        rozdil = Math.Abs( maxLat - minLat );
        int py = -1;
        if( rozdil != 0.0 ) py = (int)( myHeight * ( maxLat - pos.Latitude.DecimalDegrees ) / rozdil );
				if( px >= 0 && py >= 0 && px <= myWidth && py <= myHeight )
          return new Point( px , py );
      }
      return Point.Empty;
    }

    /// <summary>
    /// The layer bitmap is centred behind the control, so screen points are offset by half the size
    /// difference. Example: a 240×320 control has a 640×640 bitmap, offset (200, 160), so screen
    /// (0, 0) is bitmap (200, 160). Points outside the bitmap give Point.Empty.
    /// </summary>
    private Point ConvertFromScreenpoint( Point p )
    {
      int nx = ( myWidth - Width ) / 2 + p.X;
      int ny = ( myHeight - Height ) / 2 + p.Y;
      if( nx >= 0 && nx <= myWidth && ny >= 0 && ny <= myHeight )
        return new Point( nx, ny );
      return Point.Empty;
    }
    /// <summary>
    /// Reverse of ConvertFromScreenpoint; points that fall outside the control give Point.Empty.
    /// </summary>
    private Point ConvertToScreenpoint( Point p )
    {
      int nx = p.X - ( myWidth - Width ) / 2;
      int ny = p.Y - ( myHeight - Height ) / 2;
      if( nx >= 0 && nx <= Width && ny >= 0 && ny <= Height )
        return new Point( nx, ny );
      return Point.Empty;
    }

    /// <summary>
    /// Fits the view to the track: the centre is the middle of the bounding box and the radius is
    /// its full corner-to-corner distance. RecalculateValues then rounds that radius and starts the
    /// redraws.
    /// </summary>
    public void Unzoom()
    {
      // The bounding box exists only for a track of three points or more, the ones that are drawn.
      if( MeasurementsManager.CurrentMeasurement != null &&  MeasurementsManager.CurrentMeasurement.Count > 2 )
      {
        center = new Position( new Latitude( minTrackLat + ( maxTrackLat - minTrackLat ) / 2.0 ) , new Longitude( minTrackLon + ( maxTrackLon - minTrackLon ) / 2.0 ) );
        radius = new Position( new Latitude( minTrackLat ) , new Longitude( minTrackLon ) ).DistanceTo( new Position( new Latitude( maxTrackLat ) , new Longitude( maxTrackLon ) ) );
        RecalculateValues();
      }
    }    

    #region working modes
    /// <summary>
    /// Returns the index of the nearest track point whose screen X or Y equals the given point
    /// exactly, measured in metres from the position under the point, or -1 if no point qualifies.
    /// </summary>
    private int GetClosestID( Point p )
    {
      int retVal = -1;
      if( MeasurementsManager.CurrentMeasurement != null &&  MeasurementsManager.CurrentMeasurement.Count > 0 )
      {
        double closestDistance = -1;
        for( int x = 0; x < MeasurementsManager.CurrentMeasurement.Count ; x++ )
        {
          Point convertedPos = ConvertPosition( MeasurementsManager.CurrentMeasurement.Get( x ).Position );
				  // Same offset as ConvertToScreenpoint, but without its range check.
				  int xT = convertedPos.X - ( myWidth - Width ) / 2;
		      int yT = convertedPos.Y - ( myHeight - Height ) / 2;
          if( convertedPos != Point.Empty && ( p.X == xT || p.Y == yT ) )
          {
		        Position pos = ReverseConvertPosition( p );
			      if( closestDistance == -1 ) { closestDistance = pos.DistanceTo( MeasurementsManager.CurrentMeasurement.Get( x ).Position ).ToMeters().Value; retVal = x; }
			      else if( pos.DistanceTo( MeasurementsManager.CurrentMeasurement.Get( x ).Position ).ToMeters().Value < closestDistance ) 
			      { closestDistance = pos.DistanceTo( MeasurementsManager.CurrentMeasurement.Get( x ).Position ).ToMeters().Value; retVal = x; }
		      }
	      }
      }
     	return retVal;
    }
    #endregion

    /// <summary>
    /// Draws grey rings around the GPS fix every quarter radius, then a scale bar at the bottom
    /// left whose length in pixels is one quarter radius, labelled with that distance.
    /// </summary>
    private void DrawLegend( Graphics g )
    {
      Font f = new Font( FontFamily.GenericMonospace , 8 , FontStyle.Regular );
      Distance lightRadius = new Distance( radius.Value , radius.Units );
      if( GPSinterface.GotFix2D && GPSinterface.CurrentPosition != null )
      {
        Point currentPosition = ConvertPosition( GPSinterface.CurrentPosition );
        // The loop subtracts before drawing, so a 4000 m radius gives rings at 3000, 2000, 1000
        // and 0 m.
        while( lightRadius.ToMeters().Value >= radius.Divide( 4 ).ToMeters().Value )
        {
          lightRadius = lightRadius.Subtract( radius.Divide( 4 ) );
          Point zkrat = ConvertPosition( GPSinterface.CurrentPosition.TranslateTo( 270.0 , lightRadius ) );
          Point vzkrat = ConvertPosition( GPSinterface.CurrentPosition.TranslateTo( 0.0 , lightRadius ) );
				  int x = zkrat.X - ( myWidth - Width ) / 2;
		      int y = vzkrat.Y - ( myHeight - Height ) / 2;
          // The ring's box spans west to east and north to south through the fix: it starts at the
          // west and north points and ends at their mirror images across the fix.
          int xx = currentPosition.X + ( currentPosition.X - zkrat.X ) - ( myWidth - Width ) / 2;
		      int yy = currentPosition.Y + ( currentPosition.Y - vzkrat.Y ) - ( myHeight - Height ) / 2;
          if( zkrat != Point.Empty && vzkrat != Point.Empty )
            g.DrawEllipse( new Pen( Color.LightGray ), x , y , xx - x , yy - y );
        }
      }
      if( center != Position.Empty )
      {
        Point currentPosition = ConvertPosition( center );
        lightRadius = radius.Divide( 4 );
        Point zkrat = ConvertPosition( center.TranslateTo( 270.0 , lightRadius ) );
        Point vzkrat = ConvertPosition( center.TranslateTo( 0.0 , lightRadius ) );
				int x = zkrat.X - ( myWidth - Width ) / 2;
		    int y = vzkrat.Y - ( myHeight - Height ) / 2;
        int xx = currentPosition.X + ( currentPosition.X - zkrat.X ) - ( myWidth - Width ) / 2;
		    int yy = currentPosition.Y + ( currentPosition.Y - vzkrat.Y ) - ( myHeight - Height ) / 2;
        SizeF ss = g.MeasureString( MeasurementsManager.FormatLength( lightRadius , true , false ) , f );
        g.DrawString( MeasurementsManager.FormatLength( lightRadius , true , false ) , f , new SolidBrush( Color.LightGray ) , 1.0f , Height - ss.Height - 10 );
        // The bar width is the pixel distance from the view centre to the point a quarter radius
        // west of it.
        g.FillRectangle( new SolidBrush( Color.LightGray ) , 1 , Height - 10 , ( currentPosition.X - zkrat.X ) , 8 );
        g.DrawRectangle( new Pen( Color.DarkGray ) , 1 , Height - 10 , ( currentPosition.X - zkrat.X ) , 8 );
      }
      f.Dispose(); f = null;
    }
    /// <summary>
    /// Copies the window-sized middle of a layer bitmap, moved by the drag offset, to the control.
    /// Colour-keyed pixels are left out.
    /// </summary>
    private void DrawLayer( Graphics g , Image layer , Point shifter )
    {
      if( layer != null )
       g.DrawImage( layer , new Rectangle( 0 , 0 , Width , Height ) ,( myWidth  - Width )  / 2 - shifter.X , ( myHeight - Height )  / 2 - shifter.Y , Width , Height, System.Drawing.GraphicsUnit.Pixel, attr );
    }

    /// <summary>
    /// Waits for a running overlay thread, then drops the old overlay and starts a redraw that
    /// clears the overlay layer. The new overlay is drawn later, when a timer tick finds no overlay
    /// bitmap and the overlay can calculate coordinates.
    /// </summary>
    public void SetOverlayImage( OverlayImage oi )
    {
      // A running overlay render still reads the old overlay, so it is waited for first.
      if( overlayThread != null ) overlayThread.Join();
      if( ol != null ) 
      { ol.Dispose(); ol = null; RedrawOverlay(); }
      ol = oi;
    }
    /// <summary>
    /// Waits for the overlay thread, disposes the overlay and starts a redraw, which clears the
    /// overlay layer because ol is now null.
    /// </summary>
    public void HideOverlayImage()
    {
      if( overlayThread != null ) overlayThread.Join();
      if( ol != null ) ol.Dispose();
      ol = null;
      RedrawOverlay();
    }

    #region drawings
    /// <summary>
    /// Composes the whole frame in a bitmap and copies it in one step; together with the empty
    /// OnPaintBackground this avoids flicker.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
      Image im = new Bitmap( Width , Height );
      Graphics g = Graphics.FromImage( im );
      g.Clear( BackColor );
      // While dragging in custom Move mode only the stacked layers are shown, moved with the
      // finger; the fix, legend and panels come back after mouse up.
      if( Mode == Modes.custom && CurrentMode == WorkingModes.Move && tapPoint != Point.Empty )
      {
        DrawLayer(  g, layers , shifter );
      }
      else
      {
        DrawLayer( g , layers , shifter );
        DrawLayer( g , position , positionShifter );
        DrawLegend( g );
        Font f = new Font( FontFamily.GenericMonospace , 8 , FontStyle.Regular );
        if( Mode == Modes.live )
        {
          SizeF size = g.MeasureString( LanguageManager.GetText( "Live view!" ) , f );
          g.DrawString( LanguageManager.GetText( "Live view!" ) , f , new SolidBrush( Color.Red ) , (int)( Width - size.Width ) - 1 , Height - size.Height - 1 );
        }

        f.Dispose();
        f = new Font( FontFamily.GenericSansSerif , 7 , FontStyle.Regular );
        SizeF sizeMode = g.MeasureString( CurrentModeString , f );
        if( CurrentModeImage != null )
        {
          // The icon is a square of one twelfth of the control width, or one sixteenth on a
          // landscape screen. Its width is added to the text width so that the text ends left of
          // the icon.
          int width = Width / 12;
          if( System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width > System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height )
            width = Width / 16;
          g.DrawImage( CurrentModeImage , new Rectangle( Width - width , 0 , width , width ) , new Rectangle( 0 , 0 , CurrentModeImage.Width , CurrentModeImage.Height ) , GraphicsUnit.Pixel );
          sizeMode.Width += width;
        }
        g.DrawString( CurrentModeString , f , new SolidBrush( ForeColor ) , (int)( Width - sizeMode.Width ) - 1 , 1 );

        if( tapPoint != Point.Empty )
        {
          #region infopanel
          if( CurrentMode == WorkingModes.Info )
          {
            // Shows the position under the tap in a box anchored at the tap point.
            Position po = ReverseConvertPosition( ConvertFromScreenpoint( tapPoint ) );
            SizeF size = g.MeasureString( MeasurementsManager.FormatPosition( po , "\r\n" ) , f );
            g.FillRectangle( new SolidBrush( Color.FromArgb( 200 , 100 , 50 ) ) , tapPoint.X , tapPoint.Y , (int)size.Width + 2 , (int)size.Height + 2 );
            g.DrawRectangle( new Pen( Color.Black ) , tapPoint.X , tapPoint.Y , (int)size.Width + 2 , (int)size.Height + 2 );
            g.DrawString( MeasurementsManager.FormatPosition( po , "\r\n" ) , f , new SolidBrush( Color.Black ) , tapPoint.X + 1, tapPoint.Y + 1 ); 
          }
          #endregion
          #region linealpanel
          if( CurrentMode == WorkingModes.Beeline )
          {
            // Marks both ends and draws the line between them, labelled with their great-circle
            // distance. The label is centred on the midpoint of the two points.
            Position o = ReverseConvertPosition( ConvertFromScreenpoint( tapPoint )  );
            g.FillRectangle( new SolidBrush( Color.FromArgb( 200 , 100 , 50 ) ) , tapPoint.X - 2, tapPoint.Y - 2 , 4 , 4 );
            if( moverPoint != Point.Empty )
            {
              Position p = ReverseConvertPosition( ConvertFromScreenpoint( moverPoint ) );
              g.FillRectangle( new SolidBrush( Color.FromArgb( 200 , 100 , 50 ) ) , moverPoint.X - 2 , moverPoint.Y - 2 , 4 , 4 );
              g.DrawLine( new Pen( Color.FromArgb( 200 , 100 , 50 ) ) , tapPoint.X , tapPoint.Y , moverPoint.X , moverPoint.Y );
              string s = MeasurementsManager.FormatLength( o.DistanceTo( p ) , true , false );
              SizeF size = g.MeasureString( s , f );
              float oX = Math.Abs( moverPoint.X - tapPoint.X ) / 2 - size.Width / 2 ;
              float oY = Math.Abs( moverPoint.Y - tapPoint.Y ) / 2 - size.Height / 2;
              if( tapPoint.X < moverPoint.X ) oX = tapPoint.X + oX; else oX = moverPoint.X + oX;
              if( tapPoint.Y < moverPoint.Y ) oY = tapPoint.Y + oY; else oY = moverPoint.Y + oY;
              g.DrawString( s , f , new SolidBrush( Color.Black ) , oX , oY ); 
            } 
          }
          #endregion
          #region zoominpanel
          // Draws the selection rectangle with a dot at its centre, or just a dot at the tap
          // before the pointer moves.
          if( CurrentMode == WorkingModes.ZoomIn )
          {
            if( moverPoint != Point.Empty )
            {
              int oX = Math.Abs( moverPoint.X - tapPoint.X ) / 2;
              int oY = Math.Abs( moverPoint.Y - tapPoint.Y ) / 2;
              if( tapPoint.X < moverPoint.X ) oX = tapPoint.X + oX; else oX = moverPoint.X + oX;
              if( tapPoint.Y < moverPoint.Y ) oY = tapPoint.Y + oY; else oY = moverPoint.Y + oY;
              g.FillEllipse( new SolidBrush( Color.FromArgb( 200 , 100 , 50 ) ) , oX -1 , oY -1 , 2 , 2 );
              g.DrawRectangle( new Pen( Color.FromArgb( 200 , 100 , 50 ) ) , tapPoint.X , tapPoint.Y , moverPoint.X - tapPoint.X , moverPoint.Y - tapPoint.Y );
            }
            else
            {
              g.FillEllipse( new SolidBrush( Color.FromArgb( 200 , 100 , 50 ) ) , tapPoint.X -1 , tapPoint.Y -1 , 2 , 2 );
            }
          }
          #endregion
        }
        f.Dispose(); f = null;
      }

      if( drawingTrackCURRENT>= 0 && drawingTrackMAX > 0 )
      {
        // Bar width is the share of points already drawn. Example: Width 240, point 50 of 200
        // gives 60 px.
        int width = Width * drawingTrackCURRENT / drawingTrackMAX;
        g.FillRectangle( new SolidBrush( Color.Red ) , 0 , 0 , width , 2 );
        g.DrawLine( new Pen( Color.Black ) , 0 , 2 , Width - 1 , 2 );
      }

      if( ol != null && ol.IsLoading )
      {
        Font f = new Font( FontFamily.GenericMonospace , 8 , FontStyle.Regular );
        String s = LanguageManager.GetText( "Loading overlay" ) + ".\r\n" + LanguageManager.GetText( "Please wait!" );
        SizeF size = g.MeasureString( s , f );
        g.FillRectangle( new SolidBrush( Color.FromArgb( 200 , 100 , 50 ) ) , 0 , 0 , (int)size.Width , (int)size.Height );
        g.DrawRectangle( new Pen( Color.Black ) , 0 , 0 , (int)size.Width , (int)size.Height );
        // The text switches between black and grey each second, so it blinks while the overlay
        // loads.
        if( System.DateTime.Now.Second % 2 == 0 )
          g.DrawString( s , f , new SolidBrush( Color.Black ) , 0 , 0 );
        else
          g.DrawString( s , f , new SolidBrush( Color.LightGray ) , 0 , 0 );
        f.Dispose(); f = null;
      }

      if( Border ) g.DrawRectangle( new Pen( ForeColor ) , ClientRectangle );
      e.Graphics.DrawImage( im , 0 , 0 );
      im.Dispose(); im = null;
      g.Dispose(); g = null;
    }
    /// <summary>
    /// Left empty because OnPaint clears and fills the whole control itself.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) { }
    #endregion

    #region timer, timings
    public Modes Mode
    {
      get { return myMode; }
      // Switching to live recentres on the GPS fix when there is one and leaves Move mode, since
      // dragging only acts in custom mode.
      set 
      {
        myMode = value;
        if( value == Modes.live )
        {
          if( GPSinterface.GotFix2D && GPSinterface.CurrentPosition != null )
          { 
            Center = GPSinterface.CurrentPosition;
            if( CurrentMode == WorkingModes.Move ) CurrentMode = WorkingModes.Info;
          }
        }
      }
    }

    double oldcount = 0.0;
    private void myTimer_Tick( object sender , EventArgs e )
    {
      // An overlay bitmap is drawn only once the overlay can calculate coordinates; until then
      // this check repeats on each tick.
      if( ol != null ) { if( overlay == null && ol.CanCalculateCoordinates ) RedrawOverlay(); }

      if( Mode == Modes.live ) // pokud je mod zivy - aktualizuj stred
      {
        // While moving, the view follows the fix only every third tick, and each recentre starts
        // all three layer threads.
        if( GPSinterface.IsMoving && GPSinterface.CurrentPosition != null && refreshCounter == 2 )
        { Center = GPSinterface.CurrentPosition; }
        if( center == Position.Empty && GPSinterface.GotFix2D && GPSinterface.CurrentPosition != null ) Center = GPSinterface.CurrentPosition;
      }
      // Without a centre in either mode, the first point of the measurement is used.
      if( center == Position.Empty && MeasurementsManager.CurrentMeasurement != null &&  MeasurementsManager.CurrentMeasurement.Count > 0 ) Center = new Position( MeasurementsManager.CurrentMeasurement.Get( 0 ).Latitude , MeasurementsManager.CurrentMeasurement.Get( 0 ).Longitude );

      // pokud se zmenil pocet bodu v mereni, prekresli
      if( MeasurementsManager.CurrentMeasurement != null )
      {
        if( refreshCounter == 2 )
        {
          // Count is compared as a double; the track is redrawn only when the number of points
          // changed.
          if( oldcount != MeasurementsManager.CurrentMeasurement.Count )
          {
            oldcount = MeasurementsManager.CurrentMeasurement.Count;
            RedrawTrack();
          }
        }
      }
      // The position layer is rebuilt on every tick, on the UI thread, to animate the pulsing
      // ring.
      RedrawPosition();

      #region cekani na thready
      // Stacks overlay, track and waypoints from bottom to top. Each layer's thread is joined
      // before its bitmap is read, so this tick waits for any render still running.
      if( redraw )
      {
        Image im = new Bitmap( myWidth , myHeight );
        Graphics g = Graphics.FromImage( im );
        g.Clear( transparentColor );
        if( overlayThread != null ) overlayThread.Join();
        if( overlay != null ) g.DrawImage( overlay , new Rectangle( 0 , 0 , myWidth , myHeight ) , 0 , 0 , myWidth , myHeight , System.Drawing.GraphicsUnit.Pixel, attr );
        if( trackThread != null ) trackThread.Join();
        if( track != null ) g.DrawImage( track , new Rectangle( 0 , 0 , myWidth , myHeight ) , 0 , 0 , myWidth , myHeight , System.Drawing.GraphicsUnit.Pixel, attr );
        if( waypointsThread != null ) waypointsThread.Join();
        if( waypoints != null ) g.DrawImage( waypoints , new Rectangle( 0 , 0 , myWidth , myHeight ) , 0 , 0 , myWidth , myHeight , System.Drawing.GraphicsUnit.Pixel, attr );
        if( layers != null ) { layers.Dispose(); layers = null; }
        layers = (Image)im.Clone();
        // The stacked image now matches the current centre, so the drag offset is reset.
        shifter = Point.Empty;
        im.Dispose(); im = null;
        g.Dispose(); g = null;
        redraw = false;
      }
      #endregion

      Invalidate();
      refreshCounter++;
      if( refreshCounter == 3 ) refreshCounter = 0;
    }
    #endregion

    #region events
    private void TrackGraphic_CTRL_Resize( object sender , EventArgs e )
    {
      // The layer bitmap is a square of twice the larger control side, so a drag of up to half the
      // bitmap still shows drawn content. Example: 240×320 gives 640×640.
      myHeight = myWidth = this.Height * 2;
      if( this.Width > this.Height ) myHeight = myWidth = this.Width * 2;
      RecalculateValues();
    }
    private void TrackGraphic_CTRL_MouseDown(object sender, MouseEventArgs e)
    {
      tapPoint = new Point( e.X , e.Y );
      Invalidate();
    }
    /// <summary>
    /// In custom Move mode the same offset from the tap is given to every layer, so they all move
    /// together.
    /// </summary>
    private void TrackGraphic_CTRL_MouseMove(object sender, MouseEventArgs e)
    {
      moverPoint = new Point( e.X , e.Y );
      if( CurrentMode == WorkingModes.Move && Mode == Modes.custom )
      {
        shifterX = moverPoint.X - tapPoint.X;
        shifterY = moverPoint.Y - tapPoint.Y;
        positionShifter = new Point( shifterX , shifterY );
        overlayShifter = new Point( shifterX , shifterY );
        trackShifter = new Point( shifterX , shifterY );
        waypointsShifter = new Point( shifterX , shifterY );
        shifter = new Point( shifterX , shifterY );
      }
      Invalidate();
    }
    private void TrackGraphic_CTRL_MouseUp(object sender, MouseEventArgs e)
    {
      switch( CurrentMode )
      {
        case WorkingModes.Move :
          if( Mode == Modes.custom )
          {
            // A tap without a drag centres the view on the tapped point.
            if( moverPoint == Point.Empty ) Center = ReverseConvertPosition( ConvertFromScreenpoint( tapPoint ) );
            else 
            { 
              if( !( tapPoint.Equals( moverPoint ) ) ) 
              {
                // The screen point opposite the drag from the screen centre becomes the new
                // centre. Example: dragging 30 px right centres on the point 30 px left of the
                // middle, so the map stays where it was dropped.
                Center = ReverseConvertPosition( ConvertFromScreenpoint( new Point( Width / 2 - shifterX , Height / 2 - shifterY ) ) ); 
              }
            }
          }
          break;
        case WorkingModes.ZoomIn :
          // A plain tap halves the radius around the tapped point. A drag zooms to the rectangle:
          // its midpoint becomes the centre and half its diagonal distance the radius. A drag that
          // ends on the tap point acts like a tap.
          if( moverPoint == Point.Empty ) 
          {
            center = ReverseConvertPosition( ConvertFromScreenpoint( new Point( e.X , e.Y ) ) );
            // The fields are set directly instead of through the properties so that
            // RecalculateValues runs only once.
            radius = Distance.FromMeters( Radius.ToMeters().Value / 2.0 );
            RecalculateValues();
          }
          else 
          {
            if( !( tapPoint.Equals( moverPoint ) ) ) 
            {
              Position p = ReverseConvertPosition( ConvertFromScreenpoint( tapPoint ) );
              Position o = ReverseConvertPosition( ConvertFromScreenpoint( moverPoint ) );
              int oX = Math.Abs( moverPoint.X - tapPoint.X ) / 2;
              int oY = Math.Abs( moverPoint.Y - tapPoint.Y ) / 2;
              if( tapPoint.X < moverPoint.X ) oX = tapPoint.X + oX; else oX = moverPoint.X + oX;
              if( tapPoint.Y < moverPoint.Y ) oY = tapPoint.Y + oY; else oY = moverPoint.Y + oY;
              center = ReverseConvertPosition( ConvertFromScreenpoint( new Point( oX , oY ) ) );
              radius = p.DistanceTo( o ).Divide( 2.0 );
            }
            else
            {
              center = ReverseConvertPosition( ConvertFromScreenpoint( new Point( e.X , e.Y ) ) );
              radius = radius.Divide( 2.0 );
            }
            RecalculateValues();
          }
          break;
        // Centres on the tapped point and doubles the radius; RecalculateValues then caps it at
        // 6000 km.
        case WorkingModes.ZoomOut :
          center = ReverseConvertPosition( ConvertFromScreenpoint( new Point( e.X , e.Y ) ) );
          radius = radius.Multiply( 2.0 );
          RecalculateValues();
          break;
      }
      // Resetting both points ends the gesture, so the panels and the Move drag do not carry over
      // to the next tap.
      moverPoint = Point.Empty; tapPoint = Point.Empty;
      Invalidate();
    }
    #endregion

    #region redrawings
    /// <summary>
    /// Layer bitmaps. overlay, track and waypoints are replaced by the worker threads and read by
    /// the timer; position is rebuilt on each tick.
    /// </summary>
    Image overlay = null;
    Image track = null;
    Image waypoints = null;
    Image position = null;

    /// <summary>
    /// Draws the fix as a dot with a ring that grows 4, 6, 8 px over three ticks, plus an error
    /// circle. Without a fix, or with the fix outside the bitmap, the layer is cleared.
    /// </summary>
    private void RedrawPosition()
    {
      if( GPSinterface.GotFix2D && GPSinterface.CurrentPosition != null )
      {
        Point currentPosition = ConvertPosition( GPSinterface.CurrentPosition );
        if( currentPosition != Point.Empty )
        {
          Image im = new Bitmap( myWidth , myHeight );
          Graphics g = Graphics.FromImage( im );
          g.Clear( transparentColor );
          g.FillEllipse( new SolidBrush( Color.Red ) , currentPosition.X - 1 , currentPosition.Y - 1 , 2 , 2 );
          if( liveCounter == 4 ) liveCounter = 6; else if( liveCounter == 6 ) liveCounter = 8; else liveCounter = 4;
          g.DrawEllipse( new Pen( Color.Red ) , currentPosition.X - liveCounter , currentPosition.Y - liveCounter , 2 * liveCounter , 2 * liveCounter );
          // The error circle is drawn only when five times the error reaches a quarter of the
          // radius. Example: radius 4000 m gives a quarter of 1000 m, so an error of 200 m or more
          // draws it.
          if( GPSinterface.CurrentHorizontalPositionError.Multiply( 5 ) >= Radius.Divide( 4 ) )
          {
            Point zkrat = ConvertPosition( GPSinterface.CurrentPosition.TranslateTo( 0.0 , GPSinterface.CurrentHorizontalPositionError ) );
            Point vzkrat = ConvertPosition( GPSinterface.CurrentPosition.TranslateTo( 270.0 , GPSinterface.CurrentHorizontalPositionError ) );
            // The box starts at the west point and the north point and is twice their pixel
            // distance from the fix.
            g.DrawEllipse( new Pen( Color.Red , 2.0f ) , vzkrat.X , zkrat.Y , 2 * ( currentPosition.X - vzkrat.X ) , 2 * ( currentPosition.Y - zkrat.Y ) );
          }
          if( position != null ) { position.Dispose(); position = null; }
          position = (Image)im.Clone();
          positionShifter = Point.Empty;
          im.Dispose(); im = null;
          g.Dispose(); g = null;
        }
        else
        {
          if( position != null ) { position.Dispose(); position = null; }
        }
      }
      else
      {
        if( position != null ) { position.Dispose(); position = null; }
      }
    }

    /// <summary>
    /// Runs the overlay render on a below-normal background thread after waiting for the previous
    /// one.
    /// </summary>
    private void RedrawOverlay()
    {
      if( overlayThread != null ) overlayThread.Join();
      overlayThread = new Thread( new ThreadStart( RedrawOverlayRunner ) );
      overlayThread.Priority = System.Threading.ThreadPriority.BelowNormal;
      overlayThread.IsBackground = true;
      overlayThread.Start();
    }
    /// <summary>
    /// Cuts and scales the overlay part between the north-west corner (maxLat, minLon) and the
    /// south-east corner (minLat, maxLon) to the bitmap size, or drops the bitmap if there is no
    /// usable overlay. Exceptions are caught and drop the redraw request.
    /// </summary>
    private void RedrawOverlayRunner()
    {
      try
      {
        if( ol != null && ol.CanCalculateCoordinates )
        {
          if( overlay != null ) { overlay.Dispose(); overlay = null; }
          overlay = ol.GetSkaledSubimage( myWidth , myHeight , new Position( new Latitude( maxLat ) , new Longitude( minLon ) ) , new Position( new Latitude( minLat ) , new Longitude( maxLon ) ) , transparentColor );
          overlayShifter = Point.Empty;
        }
        else if( overlay != null ) { overlay.Dispose(); overlay = null; }
        redraw = true;
      }
      catch( Exception ) { }
    }

    /// <summary>
    /// Same thread pattern as RedrawOverlay, for the track layer.
    /// </summary>
    private void RedrawTrack()
    {
      if( trackThread != null ) trackThread.Join();
      trackThread = new Thread( new ThreadStart( RedrawTrackRunner ) );
      trackThread.Priority = System.Threading.ThreadPriority.BelowNormal;
      trackThread.IsBackground = true;
      trackThread.Start();
    }
    /// <summary>
    /// Draws the track as a line with a grey 2 px halo under a black 1 px core, when there are more
    /// than two points. It also updates the bounding box and the progress fields.
    /// </summary>
    private void RedrawTrackRunner()
    {
      try
      {
        if( MeasurementsManager.CurrentMeasurement != null && MeasurementsManager.CurrentMeasurement.Count > 2 )
        {
          drawingTrackCURRENT = 0;
          Image im = new Bitmap( myWidth , myHeight );
          Graphics g = Graphics.FromImage( im );
          g.Clear( transparentColor );

          int increment = 1;
          // When there are more points than the bitmap diagonal has pixels, only every n-th point
          // is drawn. Example: 640×640 gives 905; 5000 points give an increment of 5, so indices
          // 0, 5, …, 4995 are drawn.
          drawingTrackMAX = (int)Math.Sqrt( Math.Pow( myHeight , 2.0f ) + Math.Pow( myWidth , 2.0f ) );
          if( MeasurementsManager.CurrentMeasurement.Count > drawingTrackMAX )
          {
            increment = MeasurementsManager.CurrentMeasurement.Count / drawingTrackMAX;
          }
          // The progress bar runs over the point indexes, so its end is the point count.
          drawingTrackMAX = MeasurementsManager.CurrentMeasurement.Count;

          int a = 0;
          Point point;
          Point oldPoint = Point.Empty;
          while( a * increment < MeasurementsManager.CurrentMeasurement.Count )
          {
            drawingTrackCURRENT = a * increment;
            if( a == 0 )
            {  
              // The bounding box is taken from the sampled points only, starting from the first
              // one.
              minTrackLon = MeasurementsManager.CurrentMeasurement.Get( a * increment ).Longitude.DecimalDegrees;
              maxTrackLon = MeasurementsManager.CurrentMeasurement.Get( a * increment ).Longitude.DecimalDegrees;
              minTrackLat = MeasurementsManager.CurrentMeasurement.Get( a * increment ).Latitude.DecimalDegrees;
              maxTrackLat = MeasurementsManager.CurrentMeasurement.Get( a * increment ).Latitude.DecimalDegrees;
            }
            else
            {
              if( MeasurementsManager.CurrentMeasurement.Get( a * increment ).Longitude.DecimalDegrees < minTrackLon ) minTrackLon = MeasurementsManager.CurrentMeasurement.Get( a * increment ).Longitude.DecimalDegrees;
              if( MeasurementsManager.CurrentMeasurement.Get( a * increment ).Longitude.DecimalDegrees > maxTrackLon ) maxTrackLon = MeasurementsManager.CurrentMeasurement.Get( a * increment ).Longitude.DecimalDegrees;
              if( MeasurementsManager.CurrentMeasurement.Get( a * increment ).Latitude.DecimalDegrees < minTrackLat ) minTrackLat = MeasurementsManager.CurrentMeasurement.Get( a * increment ).Latitude.DecimalDegrees;
              if( MeasurementsManager.CurrentMeasurement.Get( a * increment ).Latitude.DecimalDegrees > maxTrackLat ) maxTrackLat = MeasurementsManager.CurrentMeasurement.Get( a * increment ).Latitude.DecimalDegrees;
            }
            point = ConvertPosition( MeasurementsManager.CurrentMeasurement.Get( a * increment ).Position );
            if( point != Point.Empty )
            {
              // A point outside the bitmap resets oldPoint, so the line breaks there instead of
              // joining across the gap.
              if( oldPoint != Point.Empty )
              {
                g.DrawLine( new Pen( Color.LightGray , 2.0f ) , oldPoint.X , oldPoint.Y , point.X , point.Y );
                g.DrawLine( new Pen( Color.Black , 1.0f ) , oldPoint.X , oldPoint.Y , point.X , point.Y );
              }
              oldPoint = new System.Drawing.Point( point.X , point.Y );
            }
            else oldPoint = Point.Empty;
            a++;
          }

          if( track != null ) { track.Dispose(); track = null; }
          track = (Image)im.Clone();
          trackShifter = Point.Empty;
          im.Dispose();
          g.Dispose();
          // Hides the progress bar; the catch below does the same if drawing fails.
          drawingTrackCURRENT = -1;
        }
        else
        {
          if( track != null ) { track.Dispose(); track = null; }
        }
        redraw = true;
      }
      catch( Exception ) { drawingTrackCURRENT = -1; }
    }

    private void RedrawWaypoints()
    {
      if( waypointsThread != null ) waypointsThread.Join();
      waypointsThread = new Thread( new ThreadStart( RedrawWaypointsRunner ) );
      waypointsThread.Priority = System.Threading.ThreadPriority.BelowNormal;
      waypointsThread.IsBackground = true;
      waypointsThread.Start();
    }
    /// <summary>
    /// Draws each visible waypoint as a dot with its name centred below. A waypoint with an image
    /// also gets a framed thumbnail above and to the right of the point.
    /// </summary>
    private void RedrawWaypointsRunner()
    {
      try
      {
        if( WaypointsManager.Count > 0 )
        {
          Image im = new Bitmap( myWidth , myHeight );
          Graphics g = Graphics.FromImage( im );
          g.Clear( transparentColor );
          System.Drawing.Font f = new Font( FontFamily.GenericSansSerif , 7 , System.Drawing.FontStyle.Italic );
          for( int i = 0; i < WaypointsManager.Count; i++ )
          {
            Point point = ConvertPosition( WaypointsManager.Get( i ).Position );
            if( point != Point.Empty )
            {
              if( WaypointsManager.Get( i ).Image != null )
              {
                // The thumbnail side is one twelfth of the screen width, or one sixteenth on a
                // landscape screen, the same ratio as the mode icon.
                int limit = Screen.PrimaryScreen.Bounds.Width / 12;
                if( System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width > System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height )
                  limit = Screen.PrimaryScreen.Bounds.Width / 16;
                // Crops the centred square of the image along its longer side. Example: 200×100
                // gives a side of 100 and an offset of 50 on X.
                int l = WaypointsManager.Get( i ).Image.Width;
                int o = ( WaypointsManager.Get( i ).Image.Height - l ) / 2;
                if( WaypointsManager.Get( i ).Image.Width > WaypointsManager.Get( i ).Image.Height )
                {
                  l = WaypointsManager.Get( i ).Image.Height;
                  o = ( WaypointsManager.Get( i ).Image.Width - l ) / 2;
                  g.DrawImage( WaypointsManager.Get( i ).Image , new Rectangle( point.X , point.Y - limit , limit , limit ) , new Rectangle(  o , 0 , l , l ) , GraphicsUnit.Pixel );
                }
                else
                {
                  g.DrawImage( WaypointsManager.Get( i ).Image , new Rectangle( point.X , point.Y - limit , limit , limit ) , new Rectangle( 0 , o , l , l ) , GraphicsUnit.Pixel );
                }
                g.DrawRectangle( new Pen( Color.Black )  , new Rectangle( point.X , point.Y - limit , limit , limit ) );
              }
              SizeF size = g.MeasureString( WaypointsManager.Get( i ).Name , f );
              g.FillEllipse( new SolidBrush( Color.Black ) , point.X - 2 , point.Y - 2 , 4 , 4 );
              g.DrawString( WaypointsManager.Get( i ).Name , f , new SolidBrush( Color.Green ) , point.X - size.Width / 2 , point.Y + 2 );
            }
          }
          if( waypoints != null ) { waypoints.Dispose(); waypoints = null; }
          waypoints = (Image)im.Clone();
          waypointsShifter = Point.Empty;
          f.Dispose(); f = null;
          im.Dispose(); im = null;
          g.Dispose(); g = null;
        }
        else
        {
          if( waypoints != null ) { waypoints.Dispose(); waypoints = null; }
        }
        // Set in both branches, so removing all waypoints also clears the stacked image on the
        // next tick.
        redraw = true;
      }
      catch( Exception ) { }
    }
    #endregion
  }
}
