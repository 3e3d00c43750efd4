/*
 * A list of margins that all come from one STL type, fixed at construction; WriteToFile writes the
 * point file of each margin into the given directory.
 */
using System.Collections.Generic;

namespace DentalNesting.DentalCAMReaders.CAMReaderWIZ.Model
{
  public class MarginCollection : List<Margin>
  {
    public STLType STLType { get; private set; }

    public MarginCollection(STLType stlType)
    {
      STLType = stlType;
    }


    public void WriteToFile(string dirName)
    {
      foreach(Margin m in this)
      {
        m.WriteToFile(dirName);
      }
    }

  }
}
