/*
 * Reads two job formats into CAMConstruction lists and loads the implant axis XML that may sit
 * beside them. The ini reader turns each JobID in a job file's default section into its own
 * construction with one STL part. It reads the insertion direction and angles stored at the same
 * position as that JobID. The points reader scans begin_/end_ blocks of coordinate lines into one
 * construction with one preparation margin per tooth and one STL part. Before scanning, it asks
 * D3SImplantDirectionPosition for an ImplantDirectionPosition file in the same folder and attaches
 * the matching axes to each margin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Xml.Serialization;

using DentalBaseDotNet;
using DentalConfig;
using DentalNesting.DentalCAMReaders.Importer;

namespace DentalNesting.DentalCAMReaders.CAMReaderD3S
{
    /// <summary>
    /// Binds elements shaped like &lt;Name value="..."/&gt;; ToString returns the attribute
    /// unchanged, which is null when the attribute is absent.
    /// </summary>
    public class D3SAttributeString
    {
        [XmlAttribute]
        public string value;

        public override string ToString()
        {
            return value;
        }
    }

    public class D3SKit
    {
        public D3SAttributeString System;
        public D3SAttributeString Name;
        public D3SAttributeString ID;

        /// <summary>
        /// Missing parts become empty text through ?. and concatenation, e.g. only Name set to A
        /// gives D3SKit[System=,Name=A,ID=].
        /// </summary>
        public string GetCombined()
        {
            return "D3SKit[System=" + System?.ToString() + ",Name=" + Name?.ToString() + ",ID=" + ID?.ToString() + "]";
        }

        public override string ToString()
        {
            return GetCombined();
        }
    }


    public class D3SVector
    {
        /// <summary>
        /// Coordinates are attributes, e.g. &lt;Position x="1" y="2" z="3"/&gt;; a missing
        /// attribute stays 0.
        /// </summary>
        [XmlAttribute] public double x;
        [XmlAttribute] public double y;
        [XmlAttribute] public double z;

        /// <summary>
        /// Lets a D3SVector be assigned where a Vec3 is expected; a null operand throws
        /// NullReferenceException, because GetVec3 is called on it.
        /// </summary>
        public static implicit operator Vec3(D3SVector v)
        {
            return v.GetVec3();
        }
        public Vec3 GetVec3()
        {
            return new Vec3(x, y, z);
        }

        public override string ToString()
        {
            return GetVec3().ToString();
        }
    }

    /// <summary>
    /// One ToothIndex entry: unn is an attribute, and every other member is a same-named child
    /// element that stays null when left out.
    /// </summary>
    public class D3SImplantDirectionPositionToothIndex
    {
        [XmlAttribute]
        public string unn;

        public D3SVector Xaxis;
        public D3SVector Yaxis;
        public D3SVector Zaxis;
        public D3SVector Position;
        public D3SVector Direction;
        public D3SVector ScrewHoleDirection;
        public D3SVector ScrewHolePosition;
        public D3SAttributeString BaseRotationAngle;
        public D3SMatrix TransformMatrix;

        public D3SKit Kit;
    }

    /// <summary>
    /// A transformation written as its sixteen numbers, row by row, in the value attribute.
    /// </summary>
    public class D3SMatrix
    {
        [XmlAttribute]
        public string value;

        public Matrix4 GetMatrix4()
        {
            return Matrix4.FromString(value);
        }
    }

    [welnodor.GenerateXmlSerializerIncludeAttribute]
    public class D3SImplantDirectionPositionContainer
    {
        /// <summary>
        /// The file's content must be a root element whose ToothIndex children fill the list; after
        /// wrapping, that root sits under the container element. Without it the list keeps its
        /// empty initial value.
        /// </summary>
        [XmlArray("root"), XmlArrayItem("ToothIndex")]
        public List<D3SImplantDirectionPositionToothIndex> Teeth = new List<D3SImplantDirectionPositionToothIndex>();

    }

    public class D3SImplantDirectionPosition
    {
          /// <summary>
          /// Finds the axis file by the text from the last underscore of the file name on. Example:
          /// job_12.pts gives _12 and looks for ImplantDirectionPosition_12.xml in the same folder,
          /// then falls back to ImplantDirectionPosition.xml. A name with no underscore, or with
          /// one only at the start, returns null before either file is tried.
          /// </summary>
          public static KeyValuePair<string, List<ImplantAxes>>? LoadForSTLFile(string forThisReconstructionFile)
        {
            //Content MUST be the current file without any extention but without the types
            string cont = Path.GetFileNameWithoutExtension(forThisReconstructionFile);
            int cut = cont.LastIndexOf('_');
            if (cut <= 0)
            {
                return null;
            }
            string cut_cont = cont.Substring(cut);

            const string PREF = "ImplantDirectionPosition";
            string fnameImpl = "";
            if (!string.IsNullOrWhiteSpace(cut_cont))
            {
                fnameImpl = Path.Combine(Path.GetDirectoryName(forThisReconstructionFile), PREF + cut_cont + ".xml");
            }
            if (string.IsNullOrWhiteSpace(fnameImpl) || !File.Exists(fnameImpl))
            {
                fnameImpl = Path.Combine(Path.GetDirectoryName(forThisReconstructionFile), PREF + ".xml");
            }
            // Null when neither candidate exists; the points reader then builds margins without
            // axes.
            if (string.IsNullOrWhiteSpace(fnameImpl) || !File.Exists(fnameImpl))
            {
                return null;
            }
            return LoadImplantDirectionPosition(fnameImpl);
        }

        /// <summary>
        /// Reads the whole file into memory and deserializes it; any read or parse error is
        /// reported through ErrorReporting and becomes null, so callers need only a null check.
        /// </summary>
        public static D3SImplantDirectionPositionContainer LoadD3SImplantDirectionPositionContainer(string fnameImpl)
        {
            try
            {

                //<?xml version="1.0" encoding="utf-8" ?><ImplantDirection>
                String content = File.ReadAllText(fnameImpl);
                // The wrapping gives the serializer one root element named after the container
                // type, with the file's top-level elements as its children. An XML declaration
                // may only stand first, so it is dropped before the wrapping.
                content = "<D3SImplantDirectionPositionContainer>" + Regex.Replace(content, @"^\s*<\?xml[^>]*\?>", "") + "</D3SImplantDirectionPositionContainer>";

                // The pattern above removes a declaration only at the very start of the text,
                // after optional whitespace.
                using (StringReader sr = new StringReader(content))
                {
                    XmlSerializer serializer = ConfigBase.GetXmlSerializer(typeof(D3SImplantDirectionPositionContainer));
                    var container = serializer.Deserialize(sr) as D3SImplantDirectionPositionContainer;
                    if (container == null)
                    {
                        return null;
                    }
                    return container;

                }

            }
            catch (Exception e)
            {
                // The wrapped exception carries the file path in its message; the method then
                // falls through to return null.
                ErrorReporting.HandleException(new Exception("Error loading LoadD3SImplantDirectionPositionContainer:" + fnameImpl, e), true);
            }
            return null;
        }

        /// <summary>
        /// Turns each ToothIndex into an ImplantAxes and pairs the list with its file path. Null
        /// covers a failed load, a file with no ToothIndex entries, and an exception while copying,
        /// which is reported like the loader's errors.
        /// </summary>
        public static KeyValuePair<string, List<ImplantAxes>>? LoadImplantDirectionPosition(string fnameImpl)
        {
            try
            {

                List<ImplantAxes> implantAxesList = new List<ImplantAxes>();
                var container = LoadD3SImplantDirectionPositionContainer(fnameImpl);
                if (container == null) return null;
                
                if (container.Teeth.Count == 0)
                {
                    return null;
                }
                foreach (var item in container.Teeth)
                {
                    var implantAxes = new ImplantAxes();
                    implantAxes.AxisX = item.Xaxis;
                    implantAxes.AxisY = item.Yaxis;
                    implantAxes.AxisZ = item.Zaxis;
                    implantAxes.Position = item.Position;
                    // The points reader matches unn against a block's tooth number text, ignoring
                    // case.
                    implantAxes.ToothDescriptor = item.unn;
                    // Kit parts are read through ?., so an entry without Kit, Name or ID leaves
                    // those fields null instead of throwing.
                    implantAxes.ImplantDescriptor = item.Kit?.GetCombined();
                    implantAxes.ImplantKITName = item.Kit?.Name?.value;
                    implantAxes.ImplantKITID = item.Kit?.ID?.value;
                    implantAxes.ImplantAxesImportFileName = fnameImpl;
                    implantAxesList.Add(implantAxes);
                }
                return new KeyValuePair<string, List<ImplantAxes>>(fnameImpl, implantAxesList);
            }
            catch (Exception e)
            {
                ErrorReporting.HandleException(new Exception("Error loading ImplantDirectionPosition:" + fnameImpl, e), true);
            }
            return null;
        }
    }
    //<Model.A3003 Xaxis="0.999971315574544, 0.00124719002164116, -0.00727576043487456" Yaxis="-0.00114282258844338, 0.999060429009432, 0.0433672215348362" Zaxis="0.00732304528484046, -0.0433589322223019, 0.999029744584119" Position="-9.26907355855087, -9.83344325282857, 9.98710999427365" Kit_name="3.3 MCX-Grey" Kit_ID="1d3f9ade-7ce7-4c48-ba3f-57360a32e41c"/>

    class D3SInfCAMJobReader
    {
      
        /// <summary>
        /// Returns null with a Critical message when the file is missing, the ini cannot be
        /// initialised, the folder cannot be resolved or there is no default section. Otherwise it
        /// returns one construction per JobID, possibly none.
        /// </summary>
        internal static List<CAMConstruction> Read(string camInfFileName, ref ParseMessageCollection messageList)
        {
            ParseMessage m = null;

            if (!File.Exists(camInfFileName))
            {
                messageList.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.FileNotFoundError", camInfFileName), ParseMessageType.Critical));
                return null;
            }

            List<CAMConstruction> camConstructions = new List<CAMConstruction>();
            IniFile ini = new IniFile(camInfFileName);
            Exception inn;
            if (!ini.Init(out inn))
            {
                messageList.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.IniReaderInitFailed", camInfFileName, inn.Message), ParseMessageType.Critical, inn));
                return null;
            }

            string dir = null;
            try
            {
                dir = Path.GetDirectoryName(camInfFileName);
            }
            catch (Exception ex)
            {
                m = new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.Load.ErrorResolvingDirectory", camInfFileName, ex.Message), ParseMessageType.Critical, ex);
                messageList.Add(m);
                return null;
            }


            IniSection defSect = ini.DefaultSection;
            if (defSect == null)
            {
                messageList.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.WIZ.JobInfoNotFound", camInfFileName), ParseMessageType.Critical));
                return null;
            }
            welnodor.Maintenance.ExoAppInfo.StatisticsLogUsage("Nesting.CAMReader.LoadWIZJobInfo");

            // A section with no JobID values gives an empty list, not null.
            foreach (string toothId in defSect.GetValues("JobID") ?? new List<string>())
            {
                // The JobID's position is the key to its other values: the n-th JobID pairs with
                // the n-th InsertionDir, TelescopeAngle and DivergenzAngle.
                int idAt = defSect.GetIndexOf("JobID", toothId);
                if (idAt == -1)
                {
                    m = new ParseMessage(string.Format(ConfigBase.Translation["CAMReader.WIZ.JobInfoNotFound"], camInfFileName, toothId), ParseMessageType.Error);
                    messageList.Add(m);
                    continue;
                }


                string insertionDir = defSect["InsertionDir", idAt];
                String sTelescopeAngle = defSect["TelescopeAngle", idAt];
                String sDivergenzAngle = defSect["DivergenzAngle", idAt];
                double telescope = 0;
                double divargenz = 0;

                telescope = Utils.StringToDouble(sTelescopeAngle);

                divargenz = Utils.StringToDouble(sDivergenzAngle);

                string basename_noext = Path.GetFileNameWithoutExtension(camInfFileName);

                var camConstruction = new CAMConstruction();
                camConstruction.CAMReaderDescriptor = "D3S";
                camConstruction.CAMReaderType = typeof(D3SInfCAMJobReader);
                camConstruction.CAMFileFormatDescriptor = "D3SJOBINF";

                // The job is added before its fields are filled; the list holds the reference, so
                // the later assignments still show in the result.
                camConstructions.Add(camConstruction);

                camConstruction.CAMProjectFileName = camInfFileName;
                camConstruction.Name = basename_noext;
                Vec3 insD = Vec3.NaN;
                ParseMessage subm = null;
                // A bad insertion direction does not drop the job: the direction stays null, the
                // parser's message is passed on, and the construction is kept.
                if (!Utils.StringToVec3(insertionDir, out insD, out subm))
                {
                    camConstruction.D3S_InsertionDir = null;
                    messageList.Add(subm);
                }
                else
                {
                    camConstruction.D3S_InsertionDir = insD;
                }
                camConstruction.D3S_DivergenzAngle = divargenz;
                camConstruction.D3S_TeleskopAngle = telescope;
                camConstruction.Parts = new List<CAMPart>();

                // Each job names its own STL next to the job file, e.g. job.inf with JobID 11
                // gives job_ + Types.x + 11.stl; the points reader uses one file for the whole
                // case.
                string fileName = dir + "\\" + basename_noext + "_" + Types.x + toothId + ".stl";
                camConstruction.Parts.Add(new CAMPart()
                {
                    Id = 1,
                    Type = CAMPartType.Mixed,
                    CAMFiles = new List<CAMFile>(new List<CAMFile>() { new CAMFile(CAMFileType.Complete, fileName) })
                });
            }

            return camConstructions;
        }
    }



    /// <summary>
    /// Parses a points file into exactly one construction: a free header, then blocks of begin_N,
    /// one x,y,z line per point, and end_N, as in the sample below.
    /// </summary>
    class D3SPTSCAMJobReader
    {
        
    
        //######################## begin of file
        //
        //278;265;272;277
        //begin_30
        //1.100000,-8.900000,9.900000
        //end_30
        //begin_32
        //0.400000,-9.700000,8.800000
        //end_32
        //begin_14
        //-15.200000,-13.300000,-0.900000
        //end_14
        //begin_13
        //-15.500000,-12.000000,-0.800000
        //end_13
        //begin_L
        //19.200000,-19.000000,0.700000
        //end_L

        static Regex regexBeginMarker = new Regex(@"^begin_(?<toothId>[1-9]{1}([0-9]*))$", RegexOptions.IgnoreCase);
        
        
        /// <summary>
        /// A null messageList is replaced by a local collection, so the parse still runs but its
        /// messages do not reach the caller. It returns null on a missing or unreadable file or a
        /// tooth id that fails to parse; otherwise it returns one construction, even when no block
        /// was found.
        /// </summary>
        public static List<CAMConstruction> Read(string ptsFileName, ParseMessageCollection messageList)
        {
            if (messageList == null)
            {
                messageList = new ParseMessageCollection();
            }

            ParseMessage m = null;

            if (!File.Exists(ptsFileName))
            {
                messageList.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.FileNotFoundError", ptsFileName), ParseMessageType.Critical));
                return null;
            }

            List<CAMConstruction> camConstructions = new List<CAMConstruction>();


            string dir = null;
            try
            {
                dir = Path.GetDirectoryName(ptsFileName);
            }
            catch (Exception ex)
            {
                m = new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.Load.ErrorResolvingDirectory", ptsFileName, ex.Message), ParseMessageType.Critical, ex);
                messageList.Add(m);
                return null;
            }

            string basename_noext = Path.GetFileNameWithoutExtension(ptsFileName);

           
            welnodor.Maintenance.ExoAppInfo.StatisticsLogUsage("Nesting.CAMReader.LoadD3S");

            var camConstruction = new CAMConstruction();
            camConstruction.CAMReaderDescriptor = "D3S";
            camConstruction.CAMReaderType = typeof(D3SInfCAMJobReader);
            camConstruction.CAMFileFormatDescriptor = "D3SJOBPTS";

           
            camConstructions.Add(camConstruction);

            camConstruction.CAMProjectFileName = ptsFileName;
            camConstruction.Name = basename_noext;
            camConstruction.Margins = new List<CAMMargin>();

            Vec3 v = Vec3.NaN;
            ParseMessage subm = null;
            string[] cont = null;


            try
            {
                cont = DentalConfig.Utils.FileUtil.ReadAllLines(ptsFileName);
            }
            catch (Exception e)
            {
                m = new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.FileReadFailed", ptsFileName, e.Message), ParseMessageType.Critical, e);
                messageList.Add(m);
                return null;
            }
            
            if (cont == null)
                return null;

            int lastFoundToothId = -1;

            int length = cont.Length;
            int index = 0;

            List<int> detectedToothIds = new List<int>();

            // Loaded once before scanning; without a value, no margin gets axes.
            KeyValuePair<string, List<ImplantAxes>>? implantAxesLoaded = D3SImplantDirectionPosition.LoadForSTLFile(ptsFileName);
            while (index < length)
            {
                string line = cont[index];


                // Skips every line that is not a begin marker. The marker is begin_ plus digits
                // not starting with 0, in any letter case, with nothing else on the line. In the
                // sample, the header, begin_L and its point line are all skipped, as begin_07 or a
                // marker with trailing spaces would be.
                while (index < length && !regexBeginMarker.IsMatch(line))
                {
                    ++index;
                    if (index < length)
                        line = cont[index];
                }

                if (index < length)
                {
                    string toothIdString = null;
                    try
                    {
                        toothIdString = regexBeginMarker.Match(line).Groups["toothId"].Value;
                    }
                    catch (Exception e)
                    {

                        m = new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.ParseError", ptsFileName, line), ParseMessageType.Critical, e);
                        messageList.Add(m);
                        return null;
                    }

                    // The digits can still overflow an int, e.g. begin_99999999999; that aborts
                    // the whole read with null.
                    if (!int.TryParse(toothIdString, out lastFoundToothId))
                    {
                        m = new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.ParseError", ptsFileName, toothIdString), ParseMessageType.Critical);
                        messageList.Add(m);
                        return null;
                    }
                    detectedToothIds.Add(lastFoundToothId);

                    var camMargin = new CAMMargin();
                    // Lines are lower-cased before they are compared with this marker, so END_30
                    // also closes begin_30.
                    string toothIdEndMarker = "end_" + toothIdString;
                    camMargin.Name = toothIdString;
                    camMargin.ToothId = lastFoundToothId;
                    camMargin.Type = MarginType.Preparation;
                    

                    camMargin.Points = new List<Vec3>();

                    if (implantAxesLoaded.HasValue)
                    {
                        var impAxes = implantAxesLoaded.Value.Value;
                        if(impAxes!=null && impAxes.Count > 0)
                        {
                            // With no unn matching the block's digits, the first entry is used, so
                            // a file with one entry applies to every tooth.
                            var implantAxesFound = impAxes.FirstOrDefault(f => String.Equals(f.ToothDescriptor, toothIdString, StringComparison.InvariantCultureIgnoreCase));
                            if(implantAxesFound == null)
                            {
                                //if only sthe TP in the tli file has changed, the one stl file has changed its name, 
                                //which is not good enough for finding in app. therefor we choose the first 
                                implantAxesFound = impAxes.First();
                            }
                            if(implantAxesFound!=null)
                            camMargin.ImplantAxes = implantAxesFound;
                        }
                    }
                    ++index;
                    // Reads point lines until the matching end marker; a line that fails to parse
                    // adds the parser's message and is skipped. Without an end marker, this loop
                    // consumes the rest of the file.
                    while (index < length && !toothIdEndMarker.Equals(cont[index].ToLowerInvariant(),StringComparison.Ordinal))
                    {

                        if (!Utils.StringToVec3(cont[index], out v, out subm))
                        {
                            messageList.Add(subm);

                        }
                        else
                        {
                            camMargin.Points.Add(v);
                        }
                        ++index;
                    }
                    camConstruction.Margins.Add(camMargin);
                    // Steps past the end marker, so the outer scan resumes on the next line.
                    ++index;
                }
            }


            // Tooth ids are kept in file order, duplicates included; the part below shares this
            // same list.
            camConstruction.PossibleToothIds = detectedToothIds;
            camConstruction.Parts = new List<CAMPart>();

            // case.pts gives case.stl in the same folder.
            string fileNameComplete = dir + "\\" + basename_noext + ".stl";


            CAMPart camp = new CAMPart()
            {

                Id = 0,
                Type = CAMPartType.Mixed,
                CAMFiles = new List<CAMFile>(new List<CAMFile>() { new CAMFile(CAMFileType.Complete, fileNameComplete) }),
                ToothIdList = detectedToothIds
            };

            camConstruction.Parts.Add(camp);
            
            return camConstructions;
        }
    }



    
}
