/*
 * Collects the objects on one layer of a Rhino document, including locked and hidden ones, and can
 * add those on every layer beneath it. Descendant layers are found by scanning all the document's
 * layers and walking each one's parent chain. Each match is then queried with the same filter
 * settings as the starting layer.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace Push2Portal.MetaData
{
    public static class LayerObjectIterator
    {
        public static List<RhinoObject> GetObjectsOnLayer(
            Rhino.RhinoDoc doc,
            int layerIndex,
            bool includeChildLayers = false)
        {
            var results = new List<RhinoObject>();

            var layer = doc.Layers[layerIndex];
            // Locked and hidden objects are counted along with normal ones, so the list is not
            // limited to what the user can select.
            var filter = new ObjectEnumeratorSettings
            {
                LayerIndexFilter = layerIndex,
                NormalObjects    = true,
                LockedObjects    = true,
                HiddenObjects    = true,
            };
            results.AddRange(doc.Objects.GetObjectList(filter));

            if (includeChildLayers)
            {
                // IsChildOf follows the whole parent chain, so grandchildren and deeper layers are
                // included, not only direct children. The starting layer itself never matches, so
                // its objects are not added twice.
                var children = doc.Layers
                    .Where(l => IsChildOf(doc, l, layer));
                foreach (var child in children)
                {
                    var childFilter = new ObjectEnumeratorSettings
                    {
                        LayerIndexFilter = child.Index,
                        NormalObjects    = true,
                        LockedObjects    = true,
                        HiddenObjects    = true,
                    };
                    results.AddRange(doc.Objects.GetObjectList(childFilter));
                }
            }

            return results;
        }

        private static bool IsChildOf(
            Rhino.RhinoDoc doc,
            Layer candidate,
            Layer parent)
        {
            var current = candidate;
            // Climbs from the candidate toward the root. Reaching a layer with no parent, or a
            // parent id that FindId cannot resolve, ends the walk with false.
            while (current.ParentLayerId != System.Guid.Empty)
            {
                if (current.ParentLayerId == parent.Id)
                    return true;
                current = doc.Layers.FindId(current.ParentLayerId);
                if (current == null) break;
            }
            return false;
        }
    }
}
