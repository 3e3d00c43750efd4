namespace DentalNesting.DentalCAMReaders.CAMReaderWIZ.Model
{
  /// <summary>
  /// Holds the margin angles of one tooth; ToCAMConstruction copies only Name and the two angles.
  /// </summary>
  public class Curve
  {
    /// <summary>
    /// This property contains the tooth id.
    /// </summary>
    public int Id { get; set; }
    /// <summary>
    /// This property contains the name (tooth name representation) of this curve.
    /// </summary>
    public string Name { get; set; }

    public double AngleA { get; set; }

    public double AngleB { get; set; }
  }
}
