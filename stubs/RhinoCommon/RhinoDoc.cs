// Part of a stand-in for Rhino's RhinoCommon, used because Rhino is not available here:
// the in-memory document.
using System;
using System.Threading;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public class RhinoDoc
    {
        static int s_lastSerialNumber;
        UnitSystem _modelUnitSystem = UnitSystem.Meters;
        EarthAnchorPoint _earthAnchorPoint = new EarthAnchorPoint();

        RhinoDoc()
        {
            RuntimeSerialNumber = (uint)Interlocked.Increment(ref s_lastSerialNumber);
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Layers.Add("Default", System.Drawing.Color.Black);
            Layers.SetCurrentLayerIndex(0, true);
            Views = new ViewTable(this);
        }

        // A new empty document: one layer "Default" (index 0, current), meters, tolerance 0.001.
        // The stand-in does not read template files. It does not become the active document by
        // itself: set ActiveDoc.
        public static RhinoDoc Create(string modelTemplateFileName) => new RhinoDoc();

        public static RhinoDoc ActiveDoc { get; set; }

        // Raised whenever EarthAnchorPoint or ModelUnitSystem is set.
        public static event EventHandler<DocumentEventArgs> DocumentPropertiesChanged;

        public uint RuntimeSerialNumber { get; }
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public MaterialTable Materials { get; } = new MaterialTable();
        public RenderMaterialTable RenderMaterials { get; } = new RenderMaterialTable();
        public NamedViewTable NamedViews { get; } = new NamedViewTable();
        public StringTable Strings { get; } = new StringTable();
        public ViewTable Views { get; }
        public double ModelAbsoluteTolerance { get; set; } = 0.001;

        // Setting it does not scale the model.
        public UnitSystem ModelUnitSystem
        {
            get => _modelUnitSystem;
            set
            {
                _modelUnitSystem = value;
                RaisePropertiesChanged();
            }
        }

        // The getter returns a copy (never null); the setter stores a copy.
        public EarthAnchorPoint EarthAnchorPoint
        {
            get => _earthAnchorPoint.Duplicate();
            set
            {
                _earthAnchorPoint = value?.Duplicate() ?? new EarthAnchorPoint();
                RaisePropertiesChanged();
            }
        }

        // Attributes for a new object on the current layer.
        public ObjectAttributes CreateDefaultAttributes() => new ObjectAttributes { LayerIndex = Layers.CurrentLayerIndex };

        void RaisePropertiesChanged()
        {
            RhinoApp.Raise(DocumentPropertiesChanged, this, new DocumentEventArgs(this));
        }
    }
}
