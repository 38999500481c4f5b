namespace RalveTo.UI
{
    /// <summary>Display unit: Millimetres (default, source basis) or Inches.</summary>
    public enum MeasurementUnit { Millimetres = 0, Inches = 1 }
}
