using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using GeoFramework;
using System.Xml;
using System.IO;
using System.Threading;

namespace GPSmeter_core
{
    /// <summary>
    /// An overlay image object
    /// </summary>
    public class OverlayImage
    {
        /// <summary>
        /// The thread that runs the loading of the file
        /// </summary>
        Thread loadingThread;

        /// <summary>
        /// The image to which to overlay is bound
        /// </summary>
        private Image myImage = null;

        /// <summary>
        /// Calibration points
        /// </summary>
        private List<CalibrationPoint> myPoints = new List<CalibrationPoint>();

        /// <summary>
        /// The title
        /// </summary>
        public string Name = "";

        /// <summary>
        /// The description
        /// </summary>
        public string Description = "";

        /// <summary>
        /// Minimal latitude
        /// </summary>
        private double latMin = -1;

        /// <summary>
        /// Maximal latitude
        /// </summary>
        private double latMax = -1;

        /// <summary>
        /// Minimal longitude
        /// </summary>
        private double lonMin = -1;

        /// <summary>
        /// Maximal longitude
        /// </summary>
        private double lonMax = -1;

        /// <summary>
        /// The filename for loading
        /// </summary>
        private string loadFilename = "";

        /// <summary>
        /// Is loading
        /// </summary>
        public bool IsLoading = false;

        /// <summary>
        /// Loading value
        /// </summary>
        public int LoadingValue = 0;

        /// <summary>
        /// Maximal loading value
        /// </summary>
        public int LoadingMaxValue = 0;

        /// <summary>
        /// Constructor
        /// </summary>
        public OverlayImage()
        {
            // Ensures the instance starts with no picture and no calibration points.
            Reset();
        }

        /// <summary>
        /// Resets the overlay
        /// </summary>
        public void Reset()
        {
            if (myImage != null)
            {
                // The overlay owns its picture, so resetting disposes it. Callers must not keep
                // using a picture they handed in.
                myImage.Dispose();
                myImage = null;
            }
            myPoints.Clear();
        }

        /// <summary>
        /// Disposes the object
        /// </summary>
        public void Dispose()
        {
            Reset();
        }

        /// <summary>
        /// Checks if the overlay can calculate positions
        /// </summary>
        public bool CanCalculateCoordinates
        {
            get
            {
                // Two calibration points are the fewest that yield a scale. Without a picture the
                // edges cannot be extrapolated.
                if (myImage != null && myPoints.Count > 1) return true;
                else return false;
            }
        }

        /// <summary>
        /// Gets or sets the image of the overlay
        /// </summary>
        public Image Image
        {
            get
            {
                return myImage;
            }
            set
            {
                // Setting a picture also clears all calibration points. Set the picture first,
                // then add the points.
                Reset();
                myImage = value;
            }
        }

        /// <summary>
        /// Adds a calibration point
        /// </summary>
        /// <param name="cp">The calibration point object</param>
        public void CalibrationPoint_Add(CalibrationPoint cp)
        {
            myPoints.Add(cp);
            // Corners are rebuilt on every add. Until there is a picture and two points this does
            // nothing and the corners keep their previous values.
            Recalculate();
        }

        /// <summary>
        /// Gets the number of calibration points
        /// </summary>
        public int CalibrationPoint_Count
        {
            get
            {
                return myPoints.Count;
            }
        }

        /// <summary>
        /// Gets a specific calibration point
        /// </summary>
        /// <param name="id">The identifier (starts with 0)</param>
        /// <returns></returns>
        public CalibrationPoint CalibrationPoint_Get(int id)
        {
            return myPoints[id];
        }

        /// <summary>
        /// Checks if the overlay has the given position on the map
        /// </summary>
        /// <param name="pos">The position</param>
        /// <returns></returns>
        public bool OnMap(Position pos)
        {
            if (CanCalculateCoordinates)
            {
                // North is up and east is right, so an inside position lies between the bottom and
                // top latitudes and between the left and right longitudes. The edges count as
                // inside.
                if ((pos.Latitude <= PositionTopLeft.Latitude) && ((pos.Latitude >= PositionBottomRight.Latitude))
                    && ((pos.Longitude >= PositionTopLeft.Longitude)) && ((pos.Longitude <= PositionBottomRight.Longitude)))
                    return true;
                else return false;
            }
            else return false;
        }

        /// <summary>
        /// Recalculates the local representation of the corners of the map
        /// </summary>
        private void Recalculate()
        {
            if (CanCalculateCoordinates)
            {
                // The corners are the average of one estimate per pair of calibration points. For
                // n points that is up to n*(n-1)/2 estimates on each axis, counted in numLat and
                // numLon below.
                latMin = 0;
                latMax = 0;
                lonMin = 0;
                lonMax = 0;

                // i = osa x => Lon:  conv = abs(longitude1-longitude2) / abs(x1 - x2)
                // i = osa y => Lat:  conv = abs(latitude1-latitude2) / abs(y1 - y2);
                // Lat: max = P1-lat + conv * P1.y    min = P1-lat - conv * (Height - P1.y)
                // Lon: max = P1-lon + conv * (Width - P1.x) min = P1-lon - conv * P1.x

                double lat, lon;
                int pd;
                int numLat = 0, numLon = 0;
                for (int i = 0; i < myPoints.Count - 1; i++)
                {
                    for (int j = 1 + i; j < myPoints.Count; j++)
                    {
                        // Each pair gives degrees per pixel as the latitude difference over the
                        // absolute Y distance. This is extrapolated from the first point of the
                        // pair to the top and bottom edges. Example: lat 10 at Y 100 and lat 9 at
                        // Y 200 with Height 400 give 0.01 degrees per pixel, so latMax = 10 +
                        // 0.01*100 = 11 and latMin = 10 - 0.01*300 = 7.
                        lat = Math.Abs(myPoints[i].Latitude - myPoints[j].Latitude);
                        // pd is the absolute pixel distance. A pair sharing the same Y (or the
                        // same X below) has pd 0 and gives no scale on that axis, so it is left
                        // out of that axis's average.
                        pd = myPoints[i].ImagePoint.Y - myPoints[j].ImagePoint.Y;
                        if (pd < 0) pd = myPoints[j].ImagePoint.Y - myPoints[i].ImagePoint.Y;
                        if (pd != 0)
                        {
                            latMin += myPoints[i].Latitude - lat * (myImage.Height - myPoints[i].ImagePoint.Y) / pd;
                            latMax += myPoints[i].Latitude + lat * (myPoints[i].ImagePoint.Y) / pd;
                            numLat++;
                        }
                        lon = Math.Abs(myPoints[i].Longitude - myPoints[j].Longitude);
                        pd = myPoints[i].ImagePoint.X - myPoints[j].ImagePoint.X;
                        if (pd < 0) pd = myPoints[j].ImagePoint.X - myPoints[i].ImagePoint.X;
                        if (pd != 0)
                        {
                            lonMin += myPoints[i].Longitude - lon * (myPoints[i].ImagePoint.X) / pd;
                            lonMax += myPoints[i].Longitude + lon * (myImage.Width - myPoints[i].ImagePoint.X) / pd;
                            numLon++;
                        }
                    }
                }
                latMin /= numLat;
                latMax /= numLat;
                lonMin /= numLon;
                lonMax /= numLon;
            }
        }

        /// <summary>
        /// Calculates the geographical position by the point on the image
        /// </summary>
        /// <param name="point">The point on the image</param>
        /// <returns></returns>
        public Position CalculatePosition(Point point)
        {
            if (CanCalculateCoordinates)
            {
                // The picture's top edge maps to latMax and its bottom edge to latMin, so Y is
                // flipped: with Height 400, Y 0 gives latMax and Y 400 gives latMin. Longitude
                // grows linearly with X from lonMin at X 0 to lonMax at X Width. There is no
                // rotation or projection, only a linear scale on each axis.
                double lat = latMin + (latMax - latMin) * (myImage.Height - point.Y) / myImage.Height;
                double lon = lonMin + (lonMax - lonMin) * (point.X) / myImage.Width;
                return new Position(new Latitude(lat), new Longitude(lon));
            }
            else return Position.Empty;
        }

        /// <summary>
        /// Calculates the point on the image by the geographical position
        /// </summary>
        /// <param name="pos">The geographical position</param>
        /// <returns>The point on the image of the given position</returns>
        public Point CalculateImagePoint(Position pos)
        {
            if (CanCalculateCoordinates)
            {
                // lon = lonMin + (lonMax - lonMin) * x / myImage.Width;
                // lon - lonMin = (lonMax - lonMin) * x / myImage.Width;
                // x = (lon - lonMin) * myImage.Width /(lonMax - lonMin)
                int x = (int)((pos.Longitude.DecimalDegrees - lonMin) * myImage.Width / (lonMax - lonMin));
                // Y is flipped the same way as in CalculatePosition, so latMax maps to Y 0 and
                // latMin maps to Y Height.
                int y = (int)(myImage.Height - (pos.Latitude.DecimalDegrees - latMin) * myImage.Height / (latMax - latMin));
                return new Point(x, y);
            }
            else return Point.Empty;
        }

        /// <summary>
        /// The top left position
        /// </summary>
        public Position PositionTopLeft
        {
            get
            {
                return CalculatePosition(new Point(0, 0));
            }
        }

        /// <summary>
        /// The bottom right position
        /// </summary>
        public Position PositionBottomRight
        {
            get
            {
                return CalculatePosition(new Point(myImage.Width, myImage.Height));
            }
        }

        /// <summary>
        /// Returns a scaled subimage
        /// </summary>
        /// <param name="width">The width of the resulting image</param>
        /// <param name="height">The height of the resulting image</param>
        /// <param name="pTL">The (geographical) top left position of the resulting image</param>
        /// <param name="pBR">The (geographical) bottom right position of the resulting image</param>
        /// <param name="bg">A background color if the requested image area is bigger than the original image</param>
        /// <returns>The scaled subimage</returns>
        public Image GetSkaledSubimage(int width, int height, Position pTL, Position pBR, Color bg)
        {
            if (myImage != null)
            {
                // Calculate the image area
                double diffLon = PositionBottomRight.Longitude.DecimalDegrees - PositionTopLeft.Longitude.DecimalDegrees;
                int imgLeft = -1, imgRight = -1;
                // With a zero span the edges stay at -1, so the source rectangle has zero width or
                // height.
                if (diffLon != 0)
                {
                    imgLeft = (int)(myImage.Width * (pTL.Longitude.DecimalDegrees - PositionTopLeft.Longitude.DecimalDegrees) / diffLon);
                    imgRight = (int)(myImage.Width * (pBR.Longitude.DecimalDegrees - PositionTopLeft.Longitude.DecimalDegrees) / diffLon);
                }

                double diffLat = PositionTopLeft.Latitude.DecimalDegrees - PositionBottomRight.Latitude.DecimalDegrees;
                int imgTop = -1, imgBottom = -1;
                if (diffLat != 0)
                {
                    imgTop = (int)(myImage.Height * (PositionTopLeft.Latitude.DecimalDegrees - pTL.Latitude.DecimalDegrees) / diffLat);
                    imgBottom = (int)(myImage.Height * (PositionTopLeft.Latitude.DecimalDegrees - pBR.Latitude.DecimalDegrees) / diffLat);
                }

                Image img = new Bitmap(width, height);
                Graphics gr = Graphics.FromImage(img);
                // Parts of the source rectangle outside the picture draw nothing and keep this
                // background color.
                gr.Clear(bg);
                gr.DrawImage(myImage, new Rectangle(0, 0, width, height), new Rectangle(imgLeft, imgTop, imgRight - imgLeft, imgBottom - imgTop), GraphicsUnit.Pixel);
                gr.Dispose();
                gr = null;

                return img;
            }
            else return null;
        }

        /// <summary>
        /// Returns the characters for floating-point numbers in this culture
        /// </summary>
        public static string FloatPointCharacter
        {
            get
            {
                // Only the decimal separator is returned. Loading uses it to turn the file's "."
                // back into the current culture's format.
                return CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            }
        }

        /// <summary>
        /// Saves the overlay image to a file
        /// </summary>
        /// <param name="filename">The file to which to save the overlay</param>
        /// <returns></returns>
        public bool SaveToFile(string filename)
        {
            try
            {
                // file representation
                //   <overlay>
                //     <name>...</>
                //     <desc>...</>
                //     <calibrationpoint>
                //       <point>123,123</>
                //       <lat>1.234</>
                //       <lon>1.234</>
                //     </>
                //     <image><![CDATA[...]]></>
                //   </>

                XmlDocument doc = new XmlDocument();

                XmlNode nodeOverlay = doc.CreateElement("overlay");
                doc.AppendChild(nodeOverlay);

                // Name
                XmlNode nodeOverlayName = doc.CreateElement("name");
                nodeOverlayName.InnerText = Name;
                nodeOverlay.AppendChild(nodeOverlayName);

                // Description
                XmlNode nodeOverlayDesc = doc.CreateElement("desc");
                nodeOverlayDesc.InnerText = Description;
                nodeOverlay.AppendChild(nodeOverlayDesc);

                // The calibration points
                for (int i = 0; i < myPoints.Count; i++)
                {
                    XmlNode nodeCalibPoint = doc.CreateElement("calibrationpoint");
                    nodeOverlay.AppendChild(nodeCalibPoint);

                    // ImagePoint
                    XmlNode nodePoint = doc.CreateElement("point");
                    // Pixels are stored as "x,y", which LoadingRunner splits at the first comma.
                    nodePoint.InnerText = myPoints[i].ImagePoint.X + "," + myPoints[i].ImagePoint.Y;

                    // Latitude
                    XmlNode nodeLat = doc.CreateElement("lat");
                    // Numbers are written with "." whatever the culture, so files read the same on
                    // devices with other settings.
                    nodeLat.InnerText = myPoints[i].Latitude.ToString().Replace(",", ".");

                    // Longitude
                    XmlNode nodeLon = doc.CreateElement("lon");
                    nodeLon.InnerText = myPoints[i].Longitude.ToString().Replace(",", ".");

                    // Write
                    nodeCalibPoint.AppendChild(nodePoint);
                    nodeCalibPoint.AppendChild(nodeLat);
                    nodeCalibPoint.AppendChild(nodeLon);
                }

                // The image
                if (myImage != null)
                {
                    // If encoding the picture fails, it is left out and the file is still saved
                    // with name, description and points.
                    try
                    {
                        // Write
                        XmlNode nodeImage = doc.CreateElement("image");
                        MemoryStream ms = new MemoryStream();
                        // The picture is embedded as base64 JPEG inside CDATA. JPEG is lossy, so
                        // each save and reload cycle re-compresses the picture.
                        myImage.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                        Base64Encoder encoder = new Base64Encoder(ms.ToArray());
                        XmlCDataSection cdata = doc.CreateCDataSection(new string(encoder.GetEncoded()));
                        nodeImage.AppendChild(cdata);
                        nodeOverlay.AppendChild(nodeImage);
                    }
                    catch (Exception)
                    {
                    }
                }

                // Save the document to a file
                doc.Save(filename);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts loading the overlay from a file
        /// </summary>
        /// <param name="filename">The filename from which to load the overlay</param>
        public void LoadFromFile(string filename)
        {
            // Waiting for a running load keeps only one loader thread at a time. It also stops
            // loadFilename from being replaced while that load reads it.
            if (loadingThread != null) loadingThread.Join();
            // A load replaces the picture and the calibration points held so far.
            Reset();
            loadFilename = filename;
            // Raised before the thread starts, so a caller polling it at once waits for the load.
            IsLoading = true;
            loadingThread = new Thread(new ThreadStart(LoadingRunner));
            // As a background thread, a load does not keep the application alive on exit.
            loadingThread.IsBackground = true;
            loadingThread.Priority = ThreadPriority.BelowNormal;
            loadingThread.Start();
        }

        /// <summary>
        /// The runner function for the loading thread
        /// </summary>
        public void LoadingRunner()
        {
            IsLoading = true;
            XmlTextReader xmlreader = null;
            try
            {
                CalibrationPoint calPoint = null;
                xmlreader = new XmlTextReader(loadFilename);
                // With no resolver, the reader never fetches external DTDs or entities named in
                // the file.
                xmlreader.XmlResolver = null;
                xmlreader.WhitespaceHandling = WhitespaceHandling.None;
                while (xmlreader.Read())
                {
                    if (xmlreader.NodeType == XmlNodeType.EndElement)
                    {
                        switch (xmlreader.Name)
                        {
                            case "calibrationpoint":
                                // A point is added only when its element closes, so all of point,
                                // lat and lon have been read by then.
                                if (calPoint != null) CalibrationPoint_Add(calPoint);
                                calPoint = null;
                                break;
                        }
                    }
                    if (xmlreader.NodeType == XmlNodeType.Element)
                    {
                        switch (xmlreader.Name)
                        {
                            case "name":
                                // This moves onto the text node inside the element, whose value is
                                // the content. An empty element yields the next node's value
                                // instead.
                                xmlreader.Read();
                                Name = xmlreader.Value.Trim();
                                break;
                            case "desc":
                                xmlreader.Read();
                                Description = xmlreader.Value.Trim();
                                break;
                            case "calibrationpoint":
                                calPoint = new CalibrationPoint();
                                break;
                            case "point":
                                xmlreader.Read();
                                int x, y;
                                // A value without a comma makes IndexOf return -1, and Substring
                                // then throws. That ends the whole load.
                                x = Int32.Parse(xmlreader.Value.Substring(0, xmlreader.Value.IndexOf(",")));
                                y = Int32.Parse(xmlreader.Value.Substring(xmlreader.Value.IndexOf(",") + 1));
                                calPoint.ImagePoint = new Point(x, y);
                                break;
                            case "lat":
                                xmlreader.Read();
                                // Parse uses the current culture, so "." is swapped for the local
                                // separator first.
                                calPoint.Latitude = Double.Parse(xmlreader.Value.Replace(".", FloatPointCharacter));
                                break;
                            case "lon":
                                xmlreader.Read();
                                calPoint.Longitude = Double.Parse(xmlreader.Value.Replace(".", FloatPointCharacter));
                                break;
                            case "image":
                                xmlreader.Read();
                                string txt = xmlreader.Value.Trim();
                                // Progress is the character count of the base64 text. LoadingValue
                                // ends at Length - 1, not at LoadingMaxValue.
                                LoadingMaxValue = txt.Length;
                                char[] charArray = new char[txt.Length];
                                for (int i = 0; i < txt.Length; i++)
                                {
                                    charArray[i] = txt[i];
                                    LoadingValue = i;
                                }
                                Base64Decoder decoder = new Base64Decoder(charArray);
                                // Assigned directly rather than through the Image setter, so the
                                // points already read are not cleared.
                                myImage = new Bitmap(new MemoryStream(decoder.GetDecoded()));
                                break;
                        }
                    }
                }
                xmlreader.Close();
                // Points are usually added before the picture is read, while Recalculate still
                // does nothing. This final call computes the corners once the picture exists.
                Recalculate();
            }
            catch (Exception)
            {
                if (xmlreader != null) xmlreader.Close();
            }
            // This is reached after success or any failure, so pollers always see loading end.
            // After a failure the overlay holds whatever was read up to that point.
            IsLoading = false;
        }
    }
}
