/*
 * Creates a message collection when none is given and hands it back through the ref parameter,
 * then passes the file to the job reader and returns its result unchanged.
 */
using System.Collections.Generic;

using DentalBaseDotNet;
using DentalNesting.DentalCAMReaders.Importer;
using DentalConfig;

namespace DentalNesting.DentalCAMReaders.CAMReaderWIZ030 {
  public class WIZ030CAMReader
  {

    public static System.Collections.Generic.List<DentalCAMReaders.Importer.CAMConstruction> Read(string infCamDescrFile, ref ParseMessageCollection messages)
    {
      if (messages == null)
        messages = new ParseMessageCollection();
      var cams = WIZ030CAMJobReader.Read(infCamDescrFile, messages);
      return cams;
    }

  }
}
