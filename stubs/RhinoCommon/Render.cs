// Part of a stand-in for Rhino's RhinoCommon, used because Rhino is not available here:
// render materials.
using Rhino.DocObjects;

namespace Rhino.Render
{
    public class RenderMaterial
    {
        RenderMaterial(Material material)
        {
            Name = material.Name;
        }

        // A render material named like the basic material; null for no material.
        public static RenderMaterial CreateBasicMaterial(Material material, RhinoDoc doc) =>
            material == null ? null : new RenderMaterial(material);

        public string Name { get; set; }
    }
}
