/*
 * Collects the metadata of one image and reports whether it is fully filled in. The four numeric
 * values live in nullable fields, so an unset value reads as 0 through its property yet still
 * counts as missing. IsComplete, Equals and ToString all look at these fields rather than at the
 * properties.
 */
using System.Collections.Generic;
using System.Linq;

namespace OBNELIN.ScanfieldManager
{
    public class ImageMetadata
    {
        private double? _DpiX;
        private double? _DpiY;
        private double? _PositionX;
        private double? _PositionY;

        public double DpiX { get { return _DpiX ?? default(double); } set { _DpiX = value; } }
        public double DpiY { get { return _DpiY ?? default(double); } set { _DpiY = value; } }
        public double PositionX { get { return _PositionX ?? default(double); } set { _PositionX = value; } }
        public double PositionY { get { return _PositionY ?? default(double); } set { _PositionY = value; } }
        public string Author { get; set; } 
        public string Source { get; set; } 
        public string Comment { get; set; }
        public List<double> Temperatures { get; private set; } = new List<double>();
        public bool IsComplete
        {
            get { return _DpiX != null && _DpiY != null && _PositionX != null && _PositionY != null && Author != null && Source != null && Comment != null; }
        }

        /// <summary>
        /// Compares field by field, so an unset value and one set to 0 differ. Temperatures is not
        /// compared, and other must not be null.
        /// </summary>
        public bool Equals(ImageMetadata other)
        {
            return
                _DpiX == other._DpiX &&
                _DpiY == other._DpiY &&
                _PositionX == other._PositionX &&
                _PositionY == other._PositionY &&
                Author == other.Author &&
                Source == other.Source &&
                Comment == other.Comment;
        }

        public override string ToString()
        {
            // Unset numbers print as empty text, and each temperature is shown with two decimals.
            return $"DPI={_DpiX} {_DpiY}, Position={_PositionX} {_PositionY}, Author={Author}, Source={Source}, Comment={Comment}, Temperatures={string.Join(", ", Temperatures.Select(n => $"{n:F2}°C"))}";
        }
    }
}
