namespace DentalNesting.DentalCAMReaders.CAMReaderWIZ.Model
{
  /// <summary>
  /// The part letter of a WIZ job's STL and margin files ("x_A.stl", "x_B.stl" ...); margin files
  /// name it in their header. Undefined stands for a letter that is none of these.
  /// </summary>
  public enum STLType
  {
    Undefined,
    A, B, C, D, E, F, G, H, I, J, K, L, M
  }
}
