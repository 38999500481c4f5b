using System.Globalization;

namespace RalveTo.UI
{
    /// <summary>
    /// Shows millimetre values in the chosen <see cref="MeasurementUnit"/>. Values are always
    /// stored in millimetres; only the text changes with the unit.
    /// </summary>
    public sealed class Measurements
    {
        private const double MillimetresPerInch = 25.4;

        public static Measurements Current { get; set; } = new(MeasurementUnit.Millimetres);

        public Measurements(MeasurementUnit unit) => Unit = unit;

        public MeasurementUnit Unit { get; }
        public bool Inches => Unit == MeasurementUnit.Inches;
        public string Symbol => Inches ? "in" : "mm";

        /// <summary>A millimetre value in the current unit, without the unit symbol.</summary>
        public string Number(double millimetres)
            => (Inches ? millimetres / MillimetresPerInch : millimetres).ToString(Inches ? "0.###" : "0.##", CultureInfo.CurrentCulture);

        /// <summary>A millimetre value with the unit symbol, e.g. "12.5 mm"; format replaces the default number format.</summary>
        public string Length(double millimetres, string? format = null)
            => (format is null ? Number(millimetres)
                : (Inches ? millimetres / MillimetresPerInch : millimetres).ToString(format, CultureInfo.CurrentCulture)) + " " + Symbol;

        public string Area(double squareMillimetres)
            => (Inches ? squareMillimetres / (MillimetresPerInch * MillimetresPerInch) : squareMillimetres)
                .ToString("#,0.##", CultureInfo.CurrentCulture) + " " + Symbol + "\u00b2";

        public string Size(double width, double height) => $"{Number(width)} × {Number(height)} {Symbol}";
    }
}
