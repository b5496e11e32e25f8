// Replacement for the feature types of the GeoJSON.Net NuGet package (namespace GeoJSON.Net.Feature),
// which no package registry here serves. Feature and FeatureCollection serialise as standard GeoJSON;
// property values read back as Newtonsoft gives them for Dictionary<string, object> (arrays as JArray).
using System.Collections.Generic;
using GeoJSON.Net.Geometry;
using Newtonsoft.Json;

namespace GeoJSON.Net.Feature
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Feature
    {
        [JsonConstructor]
        public Feature(IGeometryObject geometry, IDictionary<string, object> properties = null)
        {
            Geometry = geometry;
            Properties = properties ?? new Dictionary<string, object>();
        }

        [JsonProperty("type", Order = 0)]
        public string Type => "Feature";

        [JsonProperty("geometry", Order = 1, NullValueHandling = NullValueHandling.Include)]
        [JsonConverter(typeof(GeometryConverter))]
        public IGeometryObject Geometry { get; }

        [JsonProperty("properties", Order = 2)]
        public IDictionary<string, object> Properties { get; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class FeatureCollection
    {
        [JsonConstructor]
        public FeatureCollection(List<Feature> features)
        {
            Features = features ?? new List<Feature>();
        }

        [JsonProperty("type", Order = 0)]
        public string Type => "FeatureCollection";

        [JsonProperty("features", Order = 1)]
        public List<Feature> Features { get; }
    }
}
