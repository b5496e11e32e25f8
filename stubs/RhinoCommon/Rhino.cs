// Part of a stand-in for Rhino's RhinoCommon, used because Rhino is not available here:
// units, maths constants and document event arguments.
using System;
using System.Globalization;

namespace Rhino
{
    public enum UnitSystem
    {
        None, Microns, Millimeters, Centimeters, Decimeters, Meters, Kilometers, Mils, Inches,
        Feet, Yards, Miles
    }

    public static class RhinoMath
    {
        public const double ZeroTolerance = 1e-12;
        public const double UnsetValue = -1.23432101234321e+308;

        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

        public static bool IsValidDouble(double x) =>
            x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);

        // Factor that converts a length in from units into to
        // units, e.g. UnitScale(Meters, Millimeters) is 1000. When either side is None the factor
        // is 1, as for a unitless model.
        public static double UnitScale(UnitSystem from, UnitSystem to)
        {
            if (from == to || from == UnitSystem.None || to == UnitSystem.None)
                return 1.0;
            return MetersPerUnit(from) / MetersPerUnit(to);
        }

        static double MetersPerUnit(UnitSystem unit)
        {
            switch (unit)
            {
                case UnitSystem.Microns: return 1e-6;
                case UnitSystem.Millimeters: return 1e-3;
                case UnitSystem.Centimeters: return 1e-2;
                case UnitSystem.Decimeters: return 0.1;
                case UnitSystem.Kilometers: return 1000.0;
                case UnitSystem.Mils: return 2.54e-5;
                case UnitSystem.Inches: return 0.0254;
                case UnitSystem.Feet: return 0.3048;
                case UnitSystem.Yards: return 0.9144;
                case UnitSystem.Miles: return 1609.344;
                default: return 1.0;
            }
        }

        // Invariant number text used by the stand-in's command line.
        internal static string Format(double x) => x.ToString("0.###", CultureInfo.InvariantCulture);
    }

    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc doc)
        {
            Document = doc;
        }

        public RhinoDoc Document { get; }
    }
}
