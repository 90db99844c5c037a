/*
 * Exercises the static WaypointsManager list. A waypoint with an image is saved to a file in
 * Core.WaypointsPath and loaded back as a new object with the same values, and replacing it
 * deletes its file. A KML export re-imports every placemark once, skipping ones already listed.
 * Saving, loading and importing finish on their own, so the tests poll the manager's busy flags.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Xml;
using GeoFramework;
using GPSmeter_core;
using Xunit;

namespace Tests
{
	public class WaypointTests
	{
		static Waypoint At(string name, double lat, double lon, double alt)
		{
			return new Waypoint(new Position3D(new Latitude(lat), new Longitude(lon), new Distance(alt, DistanceUnit.Meters)), name, "near " + name);
		}

		/// <summary>
		/// Clears the shared list so counts start at zero.
		/// </summary>
		static void Empty()
		{
			while (WaypointsManager.Count > 0)
				WaypointsManager.RemoveAt(0);
		}

		/// <summary>
		/// Looks a waypoint up by name because import order is not checked; returns null when none
		/// matches.
		/// </summary>
		static Waypoint Named(string name)
		{
			for (int i = 0; i < WaypointsManager.Count; i++)
				if (WaypointsManager.Get(i).Name == name)
					return WaypointsManager.Get(i);
			return null;
		}

		[Fact]
		public void AWaypointWithAnImageIsSavedAndLoadedBack()
		{
			Empty();
			Wait.EmptyFolder(Core.WaypointsPath);
			Waypoint w = At("harbour", -33.75, 151.25, 12);
			Bitmap image = new Bitmap(8, 6);
			Graphics.FromImage(image).Clear(Color.Red);
			w.Image = image;
			WaypointsManager.Add(w);
			Assert.Same(w, WaypointsManager.CurrentWaypoint);
			WaypointsManager.SaveWaypoints();
			Assert.True(Wait.Until(() => File.Exists(w.Filename) && !WaypointsManager.IsSaving));

			WaypointsManager.LoadWaypoints();
			Assert.True(Wait.Until(() => !WaypointsManager.IsLoading));
			Assert.Equal(1, WaypointsManager.Count);
			// Loading builds new objects from the files rather than reusing the ones in memory.
			Assert.NotSame(w, WaypointsManager.Get(0));
			Waypoint back = WaypointsManager.Get(0);
			Assert.Equal("harbour", back.Name);
			Assert.Equal("near harbour", back.Description);
			Assert.Equal(-33.75, back.Latitude.DecimalDegrees);
			Assert.Equal(151.25, back.Longitude.DecimalDegrees);
			Assert.Equal(12, back.Altitude.Value);
			Assert.Equal(w.Created, back.Created);
			Assert.Equal(8, back.Image.Width);
			// Filename may hold backslashes, which Path.GetFileName does not split on under Mono,
			// so they are swapped first.
			Assert.Equal(Path.GetFileName(w.Filename.Replace("\\", "/")), Path.GetFileName(back.Filename));

			// Replacing drops the old waypoint's file, as checked just below.
			WaypointsManager.Replace(0, At("quay", -33.76, 151.26, 3));
			Assert.Equal("quay", WaypointsManager.Get(0).Name);
			Assert.False(File.Exists(w.Filename));
		}

		[Fact]
		public void AKmlExportImportsOnceEachAtItsPlace()
		{
			Empty();
			Wait.EmptyFolder(Core.WaypointsPath);
			WaypointsManager.Add(At("harbour", -33.75, 151.25, 12));
			WaypointsManager.Add(At("summit", 47.0721, 12.6945, 3798));
			// The first waypoint added stays current while others are added before it.
			Assert.Equal("harbour", WaypointsManager.CurrentWaypoint.Name);
			string kml = Path.Combine(Core.Homepath, "waypoints.kml"), gpx = Path.Combine(Core.Homepath, "waypoints.gpx");
			WaypointsManager.ExportAllTo(kml, Waypoint.Exporters.KML);
			WaypointsManager.ExportAllTo(gpx, Waypoint.Exporters.GPX);
			XmlDocument doc = new XmlDocument();
			// The GPX file is read at once, so ExportAllTo has finished writing when it returns.
			doc.Load(gpx);
			Assert.Equal(2, doc.GetElementsByTagName("wpt").Count);

			Empty();
			WaypointsManager.ImportFromKML(kml);
			Assert.True(Wait.Until(() => !WaypointsManager.IsImporting));
			Assert.Equal(2, WaypointsManager.Count);
			// Placemarks already in the list are skipped.
			WaypointsManager.ImportFromKML(kml);
			// The pause lets the second import begin before IsImporting is polled, since right
			// after the call the flag may still be false.
			Thread.Sleep(1000);
			Assert.True(Wait.Until(() => !WaypointsManager.IsImporting));
			Assert.Equal(2, WaypointsManager.Count);

			Waypoint harbour = Named("harbour"), summit = Named("summit");
			// Positions come back to nine decimals through KML.
			Assert.Equal(-33.75, harbour.Latitude.DecimalDegrees, 9);
			Assert.Equal(151.25, harbour.Longitude.DecimalDegrees, 9);
			Assert.Equal(3798, summit.Altitude.Value);
			Assert.Equal(47.0721, summit.Latitude.DecimalDegrees, 9);
			Assert.Equal("near summit", summit.Description);
			// The import also saved them as waypoint files.
			Assert.Equal(2, Directory.GetFiles(Core.WaypointsPath, "*.wyp").Length);
		}
	}
}
