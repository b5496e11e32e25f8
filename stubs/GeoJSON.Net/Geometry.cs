// Replacement for the geometry types of the GeoJSON.Net NuGet package (namespace GeoJSON.Net.Geometry),
// which no package registry here serves. Written from how Push2Portal uses them: positions, Point,
// LineString and Polygon, serialised as standard GeoJSON by GeometryConverter.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;

namespace GeoJSON.Net.Geometry
{
    /// <summary>A GeoJSON geometry; Type is its GeoJSON "type" name.</summary>
    [JsonConverter(typeof(GeometryConverter))]
    public interface IGeometryObject
    {
        string Type { get; }
    }

    /// <summary>A geographic position; written to GeoJSON as [longitude, latitude(, altitude)].</summary>
    public interface IPosition
    {
        double Latitude { get; }
        double Longitude { get; }
        double? Altitude { get; }
    }

    public class Position : IPosition
    {
        public Position(double latitude, double longitude, double? altitude = null)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
        public double? Altitude { get; }
    }

    [JsonConverter(typeof(GeometryConverter))]
    public class Point : IGeometryObject
    {
        public Point(IPosition coordinates)
        {
            Coordinates = coordinates ?? throw new ArgumentNullException(nameof(coordinates));
        }

        public string Type => "Point";
        public IPosition Coordinates { get; }
    }

    [JsonConverter(typeof(GeometryConverter))]
    public class LineString : IGeometryObject
    {
        public LineString(IEnumerable<IPosition> coordinates)
        {
            Coordinates = new ReadOnlyCollection<IPosition>((coordinates ?? throw new ArgumentNullException(nameof(coordinates))).ToList());
        }

        public string Type => "LineString";
        public ReadOnlyCollection<IPosition> Coordinates { get; }
    }

    [JsonConverter(typeof(GeometryConverter))]
    public class Polygon : IGeometryObject
    {
        public Polygon(IEnumerable<LineString> coordinates)
        {
            Coordinates = new ReadOnlyCollection<LineString>((coordinates ?? throw new ArgumentNullException(nameof(coordinates))).ToList());
        }

        public string Type => "Polygon";
        public ReadOnlyCollection<LineString> Coordinates { get; }
    }
}
