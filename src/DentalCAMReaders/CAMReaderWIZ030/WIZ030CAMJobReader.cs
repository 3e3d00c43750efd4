/*
 * Reads a WIZ job INI file into one CAMConstruction per job section. The default section supplies
 * the job name, version and date shared by every construction. Each section named Job plus two
 * digits supplies tooth ids, and its digits select the STL and margin files that sit beside the
 * INI file. Critical problems are logged and return null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DentalConfig;
using DentalConfig.Utils;
using DentalNesting.DentalCAMReaders.Importer;


namespace DentalNesting.DentalCAMReaders.CAMReaderWIZ030
{

  public class WIZ030CAMJobReader
  {
    private static readonly Regex JobRegex = new Regex("^Job[0-9]{2}$");

    public static List<CAMConstruction> Read(string camInfFileName, ParseMessageCollection parseMessages)
    {
      ParseMessage pm = null;
      // A missing message list is replaced by a local one so that messages can always be added;
      // the caller does not receive it.
      if (parseMessages == null)
        parseMessages = new ParseMessageCollection();

      if (!File.Exists(camInfFileName))
      {
        parseMessages.Add(new ParseMessage(string.Format(ConfigBase.Translation.StringFormat("CAMReader.FileNotFoundError", camInfFileName)), ParseMessageType.Critical));
        return null;
      }

      List<CAMConstruction> cams = new List<CAMConstruction>();
      IniFile ini = new IniFile(camInfFileName);
      Exception ex = null;
      if (!ini.Init(out ex))
      {
        pm = new ParseMessage(ConfigBase.Translation.StringFormat("CAMJobReader.IniReaderInitFailed", camInfFileName, ex == null ? "<null>" : ex.Message), ParseMessageType.Critical, ex);
        parseMessages.Add(pm);
        return null;
      }

      string dir = null;
      try
      {
        dir = Path.GetDirectoryName(camInfFileName);
      }
      catch
      {
        pm = new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.Load.ErrorResolvingDirectory", camInfFileName, ex.Message), ParseMessageType.Critical, ex);
        parseMessages.Add(pm);
        return null;
      }

      var defaultSection = ini.DefaultSection;
      if (defaultSection == null)
      {
        parseMessages.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMJobReader.WIZ.JobInfoNotFound", camInfFileName), ParseMessageType.Critical, ex));
        return null;
      }

      string mainName = defaultSection["JobStrID"];
      string version = defaultSection["FileVersion"];
      string generationDate = defaultSection["JobDate"];
      // When no section matches, the method returns an empty list, not null.
      var sections = ini.GetSections(JobRegex);
      if (sections == null)
        return cams;
      int id = 1;
      foreach (var section in sections)
      {
        // Drops the three-letter prefix; for example, Job07 becomes 07.
        string simpleName = section.Name.Substring(3);
        var toothIds = section.GetValues("ToothID");
        if (toothIds == null)
          toothIds = new List<string>();

        // File names are the directory, a backslash, the job name, an underscore, the text of
        // Types.b and the section digits, with .pol for margins and .stl for the geometry.
        string marginFile = dir + "\\" + mainName + "_" + Types.b.ToString() + simpleName + ".pol";
        string cadFile = dir + "\\" + mainName + "_" + Types.b.ToString() + simpleName + ".stl";

        CAMConstruction cam = new CAMConstruction();
        cam.CAMReaderType = typeof (WIZ030CAMJobReader);
        cam.CAMReaderDescriptor = "WIZ30";
        cam.IsWIZ = true;
        cams.Add(cam);
        cam.CAMFileFormatDescriptor = "WIZJOBINF";
        cam.CAMProjectFileName = camInfFileName;
        cam.Name = mainName;
        cam.Parts = new List<CAMPart>();
        // Each job has a single mixed part whose id counts up from 1, one step per section.
        cam.Parts.Add(new CAMPart() {Id = id, Type = CAMPartType.Mixed, CAMFiles = new List<CAMFile>() {new CAMFile(CAMFileType.Complete, cadFile)}});
        // Every margin is read as a preparation margin; tooth ids get a T prefix, so 21 becomes
        // T21.
        cam.Margins = MarginFileReader.GetMarginsFromFile(marginFile, MarginType.Preparation, toothIds.Select(a => "T" + a).ToList(), parseMessages);
        cam.SoftwareVersion = version;
        cam.DateString = generationDate;
        id++;
      }
      return cams;
    }

  }
}
