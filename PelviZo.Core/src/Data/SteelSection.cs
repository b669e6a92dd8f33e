using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using PelviZo.Core;

namespace PelviZo.Core.Data
{
    /// <summary>
    /// Steel section dimensions from Australian Standard AS/NZS 3679.1
    /// </summary>
    public class SteelSection
    {
        public string Name { get; set; } = "";  // e.g. "310UB46.2"
        public string Type { get; set; } = "";  // e.g. "UB", "UC"
        /// <summary>
        /// Linear dimensions are in millimetres, while second moments and moduli are in centimetre
        /// units; convert before mixing them in one formula.
        /// </summary>
        public double H { get; set; }            // Depth (mm)
        public double B { get; set; }            // Flange width (mm)
        public double tw { get; set; }           // Web thickness (mm)
        public double tf { get; set; }           // Flange thickness (mm)
        public double r { get; set; }            // Root radius (mm)
        /// <summary>
        /// Area is in mm² while Ix and Iy are in cm⁴. Example: rx = sqrt(Ix·10⁴ / A) in mm.
        /// </summary>
        public double A { get; set; }            // Cross-sectional area (mm²)
        public double Weight { get; set; }       // Mass per metre (kg/m)
        public double Ix { get; set; }           // Second moment of area, strong axis (cm⁴)
        public double Iy { get; set; }           // Second moment of area, weak axis (cm⁴)
        /// <summary>
        /// Sx and Sy are elastic moduli and Zx and Zy are plastic moduli; both use cm³, so multiply
        /// by 10³ for mm³.
        /// </summary>
        public double Sx { get; set; }           // Section modulus, strong axis (cm³)
        public double Sy { get; set; }           // Section modulus, weak axis (cm³)
        public double rx { get; set; }           // Radius of gyration, strong axis (mm)
        public double ry { get; set; }           // Radius of gyration, weak axis (mm)
        public double Zx { get; set; }           // Plastic section modulus, strong axis (cm³)
        public double Zy { get; set; }           // Plastic section modulus, weak axis (cm³)
    }

}
