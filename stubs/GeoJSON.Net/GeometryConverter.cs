// Replacement for the GeoJSON.Net package's geometry JSON conversion (the package is not available from
// any registry here). Writes Point, LineString and Polygon as {"type": ..., "coordinates": ...} with
// positions as [longitude, latitude(, altitude)], and reads a geometry back by its "type".
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GeoJSON.Net.Geometry
{
    public class GeometryConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => typeof(IGeometryObject).IsAssignableFrom(objectType);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }
            var geometry = (IGeometryObject)value;
            new JObject { ["type"] = geometry.Type, ["coordinates"] = Coordinates(geometry) }.WriteTo(writer);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            if (token.Type == JTokenType.Null)
                return null;
            var obj = token as JObject ?? throw new JsonSerializationException("A GeoJSON geometry must be an object.");
            var type = (string)obj["type"];
            var coordinates = obj["coordinates"] as JArray ?? throw new JsonSerializationException($"GeoJSON {type} has no coordinates.");
            switch (type)
            {
                case "Point":
                    return new Point(ReadPosition(coordinates));
                case "LineString":
                    return ReadLine(coordinates);
                case "Polygon":
                    return new Polygon(coordinates.Select(ring => ReadLine((JArray)ring)));
                default:
                    // Any other geometry type, such as MultiPolygon or GeometryCollection, throws
                    // in this stub, whereas GeoJSON.Net reads every GeoJSON geometry type; writing
                    // such a geometry throws here as well.
                    throw new JsonSerializationException($"Unsupported GeoJSON geometry type '{type}'.");
            }
        }

        static JArray Coordinates(IGeometryObject geometry)
        {
            switch (geometry)
            {
                case Point point:
                    return WritePosition(point.Coordinates);
                case LineString line:
                    return new JArray(line.Coordinates.Select(WritePosition));
                case Polygon polygon:
                    return new JArray(polygon.Coordinates.Select(ring => new JArray(ring.Coordinates.Select(WritePosition))));
                default:
                    throw new JsonSerializationException($"Unsupported GeoJSON geometry {geometry.GetType().Name}.");
            }
        }

        static JArray WritePosition(IPosition p)
        {
            var array = new JArray(p.Longitude, p.Latitude);
            if (p.Altitude.HasValue)
                array.Add(p.Altitude.Value);
            return array;
        }

        static Position ReadPosition(JArray a)
        {
            if (a.Count < 2)
                throw new JsonSerializationException("A GeoJSON position needs at least longitude and latitude.");
            double? altitude = a.Count > 2 && a[2].Type != JTokenType.Null ? (double?)(double)a[2] : null;
            return new Position((double)a[1], (double)a[0], altitude);
        }

        static LineString ReadLine(JArray a) => new LineString(a.Select(p => (IPosition)ReadPosition((JArray)p)));
    }
}
