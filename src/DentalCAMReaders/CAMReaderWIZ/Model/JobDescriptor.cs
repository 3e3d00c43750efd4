/*
 * Holds the settings of one WIZ job and turns them into a CAMConstruction. It copies the scalar
 * fields and margin angles, builds up to four parts from the listed STL file names, then reads the
 * margin file and attaches axes to margins. Part files are found by the suffix of their names, and
 * margin collections are taken one STL type at a time. Axes are linked to margins with the same
 * tooth id, so the margins must be collected first. A failed margin-file read drops the whole
 * construction and returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalConfig;
using DentalConfig.Utils;
using DentalHelperLib;
using DentalNesting.DentalCAMReaders.Importer;

namespace DentalNesting.DentalCAMReaders.CAMReaderWIZ.Model 
{
  internal class JobDescriptor
  {
    public string JobName { get; set; }

    public string BlankId { get; set; }

    public bool WorkedOn { get; set; }

    public double BoxHigh { get; set; }

    public string Material { get; set; }

    public double AngleA { get; set; }

    public double AngleB { get; set; }

    public List<Curve> Curves { get; set; }

    public string JobId { get; set; }

    public string JobDirectId { get; set; }

    public string JobFileName { get; set; }

    public List<string> STLData { get; set; }

    public string MarginDescriptorFile { get; set; }

    public string ImageFile { get; set; }

    public string Id { get; set; }

    public List<int> PossibleToothIds { get; set; }

    public string SoftwareManufacturer { get; set; }

    public string SoftwareVersion { get; set; }

    public string DateString { get; set; }

    internal CAMConstruction ToCAMConstruction(ParseMessageCollection parseMessages)
    {
      CAMConstruction cam = new CAMConstruction();
      // GetType() here yields the JobDescriptor type, which is recorded as the reader type.
      cam.CAMReaderType = GetType();
      cam.CAMReaderDescriptor = "WIZ4";
      cam.CAMFileFormatDescriptor = "WIZJOBCAM";
      cam.IsWIZ = true;

      cam.Name = JobName;
      cam.CAMProjectFileName = JobFileName;
      cam.PossibleToothIds = PossibleToothIds;
      cam.SoftwareManufacturer = SoftwareManufacturer;
      cam.SoftwareVersion = SoftwareVersion;
      cam.WIZ_AngleA = AngleA;
      cam.WIZ_AngleB = AngleB;
      cam.DateString = DateString;
      List<MarginCollection> marginCollectionList = null;

      if (Curves != null)
      {
        // Margin angles are set only when Curves is non-null; each Curve becomes an importer Curve
        // carrying its name and both angles.
        cam.WIZ_MarginAngles = new CurveCollection();
        foreach (Curve c in Curves)
        {                    
          cam.WIZ_MarginAngles.Add(new DentalNesting.DentalCAMReaders.Importer.Curve(c.Name, c.AngleA, c.AngleB));
        }
      }
      // CAM Parts
      string projectDir = Path.GetDirectoryName(JobFileName);
      // Parts are built only when STLData is set; each CreatePartType call returns null when no
      // file matches, so the list holds zero to four parts in the order coping, pontic, connector,
      // implant geometry.
      if (STLData != null)
      {
        CAMPart camPart = null;
        cam.Parts = new List<CAMPart>();
        camPart = CreatePartType(projectDir, CAMPartType.Coping, STLType.A);
        if (camPart != null)
          cam.Parts.Add(camPart);

        camPart = CreatePartType(projectDir, CAMPartType.Pontic, STLType.G);
        if (camPart != null)
          cam.Parts.Add(camPart);

        camPart = CreatePartType(projectDir, CAMPartType.Connector, STLType.F);
        if (camPart != null)
          cam.Parts.Add(camPart);

        camPart = CreatePartType(projectDir, CAMPartType.ImplantGeometry, STLType.I);
        if (camPart != null)
          cam.Parts.Add(camPart);
      }

      // Margins
      if (MarginDescriptorFile != null)
      {
        // Margins and Axes start as empty lists whenever a margin file is named, even if reading
        // yields nothing.
        cam.Margins = new List<CAMMargin>();
        cam.Axes = new List<Axis>();
        try
        {
          // The margin file path is the project directory and the file name joined with a
          // backslash.
          marginCollectionList = WIZCAMMarginReader.Read(projectDir + "\\" + MarginDescriptorFile, parseMessages);
        }
        catch (Exception ex)
        {
          if (parseMessages != null)
            parseMessages.Add(new ParseMessage($"Error in MarginFile ({MarginDescriptorFile}). Exception={ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex)}", ParseMessageType.Critical));
          // Any read exception is logged as critical when a message list exists, and the whole
          // construction is dropped by returning null.
          return null;
        }
        
        if (marginCollectionList != null)
        {
          // Collections are appended in the order A, B, C, D, E, and a type absent from the file
          // is skipped; ToCAMMarginType turns A and E margins into Undefined.
          MarginCollection marginCollection = null;
          // Crown (SUPPRA) Margin
          marginCollection = marginCollectionList.GetOfType(STLType.A);
          if (marginCollection != null)
            cam.Margins.AddRange(marginCollection.ToMarginList());

          // Preparationlimit
          marginCollection = marginCollectionList.GetOfType(STLType.B);
          if (marginCollection != null)
            cam.Margins.AddRange(marginCollection.ToMarginList());

          // Preparation
          marginCollection = marginCollectionList.GetOfType(STLType.C);
          if (marginCollection != null)
            cam.Margins.AddRange(marginCollection.ToMarginList());

          // Distance
          marginCollection = marginCollectionList.GetOfType(STLType.D);
          if (marginCollection != null)
            cam.Margins.AddRange(marginCollection.ToMarginList());

          marginCollection = marginCollectionList.GetOfType(STLType.E);
          if (marginCollection != null)
            cam.Margins.AddRange(marginCollection.ToMarginList());

          // Axis
          marginCollection = marginCollectionList.GetOfType(STLType.M);
          if (marginCollection != null)
            foreach (Margin m in marginCollection)
            {
              // Only M-type entries with exactly two points form an axis; all other entries are
              // ignored.
              if (m.Points.Count == 2)
              {
                Axis a = new Axis();
                a.SourcePoint = m.Points[0];
                a.TargetPoint = m.Points[1];
                // Some axes are stored with a target point relative to the source point.
                if (!a.SourcePoint.isZeroVector)
                {
                  // Worked case: source (10,0,0) and target (0,0,1) are about 10.05 apart, so diff
                  // is about 9.05, above 0.2; the target length is 1, so the target becomes
                  // (10,0,1). A zero source skips this step, since adding it would change nothing.
                  var diff = Math.Abs(a.SourcePoint.distanceTo(a.TargetPoint) - 1);
                  if (diff > 0.2)
                  {
                    // A target point of unit length is taken as a direction from the source point.
                    if (Math.Abs(a.TargetPoint.GetLength() - 1) < 0.1)
                      a.TargetPoint += a.SourcePoint;
                  }
                }

                // The axis is added before its ToothId and Id are set; both lists hold the same
                // object, so the later assignments show through both.
                cam.Axes.Add(a);
                a.ToothId = m.Number;
                a.Id = m.Id;
                // Every margin with the same tooth number gets this axis, which relies on all
                // margin types having been added above.
                foreach (CAMMargin camMargin in cam.Margins.Where(ci => ci.ToothId == m.Number))
                {
                  if (camMargin.Axes == null)
                    camMargin.Axes = new List<Axis>();
                  camMargin.Axes.Add(a);
                }
              }
            }
        }
      }
      return cam;
    }

    private CAMPart CreatePartType(string projectDir, CAMPartType camPartType, STLType stlType)
    {
      CAMPart camPart = null;
      // Matches names ending in an underscore, the type name and .stl, ignoring case; for example,
      // _A.stl for type A.
      List<string> stlFiles = STLData.Where(a => a.EndsWith("_" + stlType.ToString() + ".stl", StringComparison.InvariantCultureIgnoreCase)).ToList();
      if (stlFiles != null)
      {
        // Every part gets Id 1 and refers to the same PossibleToothIds list.
        int id = 1;
        camPart = new CAMPart();
        camPart.Type = camPartType;
        camPart.Id = id;
        camPart.ToothIdList = PossibleToothIds;

        List<CAMFile> lstCamFiles = new List<CAMFile>();
        // A coping gathers A files as outer, B as inner, C as border and D as contact surface;
        // other types take only their own files, as Undefined.
        if (stlType == STLType.A)
        {
          foreach (string fileName in stlFiles)
            lstCamFiles.Add(new CAMFile (CAMFileType.Outer, projectDir + "\\" + fileName));

          List<string> outerList = STLData.Where(a => a.EndsWith("_" + STLType.B.ToString() + ".stl", StringComparison.InvariantCultureIgnoreCase)).ToList();
          lstCamFiles.AddRange(outerList.Select(fileName => new CAMFile(CAMFileType.Inner, projectDir + "\\" + fileName)));

          outerList = STLData.Where(a => a.EndsWith("_" + STLType.C.ToString() + ".stl", StringComparison.InvariantCultureIgnoreCase)).ToList();
          lstCamFiles.AddRange(outerList.Select(fileName => new CAMFile (CAMFileType.Border, projectDir + "\\" + fileName)));

          outerList = STLData.Where(a => a.EndsWith("_" + STLType.D.ToString() + ".stl", StringComparison.InvariantCultureIgnoreCase)).ToList();
          lstCamFiles.AddRange(outerList.Select(fileName => new CAMFile(CAMFileType.ContactSurface, projectDir + "\\" + fileName)));
        }
        else
        {
          foreach (var fileName in stlFiles)
            lstCamFiles.Add(new CAMFile(CAMFileType.Undefined, projectDir + "\\" + fileName));
        }
        camPart.CAMFiles = lstCamFiles;
      }
      // A part with no files is dropped; a coping is dropped only when no A, B, C or D file
      // exists.
      if ((camPart.CAMFiles == null) || (camPart.CAMFiles.Count == 0))
        return null; // no data for this CAMPart found
      return camPart;
    }

  }
}
