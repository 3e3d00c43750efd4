/*
 * Reads a job description file through IniFile and builds one CAMConstruction for each JobID value
 * in its default section. Each construction takes its insertion direction and its telescope and
 * divergence angles from the entries at the same index as its JobID. It also gets a single mixed
 * part that points at an STL file next to the job file. Failures that stop the whole read add a
 * Critical message and return null; a bad insertion direction only adds a message and leaves that
 * direction null.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalHelperLib;
using DentalNesting.DentalCAMReaders.Importer;
using System;
using System.Collections.Generic;
using System.IO;

using Types = DentalNesting.DentalCAMReaders.Constants.DescriptionMaterial.MTL;
using DentalConstants = DentalNesting.DentalCAMReaders.Constants;

namespace DentalNesting.DentalCAMReaders.CAMReaderD3S
{
    /// <summary>
    /// D3S
    /// </summary>
    internal class D3SInfCAMJobReader
    {
        /// <summary>
        /// Returns null with a Critical message when the file is missing, IniFile.Init fails, the
        /// directory cannot be resolved or there is no default section; otherwise it returns a list
        /// that is empty when no JobID entries exist.
        /// </summary>
        internal static List<CAMConstruction> Read(string camInfFileName, ref ParseMessageCollection messageList)
        {
            ParseMessage msg = null;
            if (!File.Exists(camInfFileName))
            {
                messageList.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.FileNotFoundError", camInfFileName), ParseMessageType.Critical));
                return null;
            }

            List<CAMConstruction> cc = new List<CAMConstruction>();

            IniFile file = new IniFile(camInfFileName);

            Exception exception = null;
            if (!file.Init(out exception))
            {
                messageList.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.IniReaderInitFailed", camInfFileName, exception.Message), ParseMessageType.Critical, exception));
                return null;
            }

            string directory = null;
            try
            {
                directory = Path.GetDirectoryName(camInfFileName);
            }
            catch (Exception ex)
            {
                msg = new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.Load.ErrorResolvingDirectory", camInfFileName, ex.Message), ParseMessageType.Critical, ex);
                messageList.Add(msg);
                return null;
            }
            IniSection s = file.DefaultSection;
            if (s == null)
            {
                messageList.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.WIZ.JobInfoNotFound", camInfFileName), ParseMessageType.Critical));
                return null;
            }

            // Each JobID value is looked up again to find its index; that index is then used to
            // read the matching InsertionDir, TelescopeAngle and DivergenzAngle entries.
            foreach (string elem in s.GetValues("JobID"))
            {
                int idx = s.GetIndexOf("JobID", elem);
                // A JobID whose index cannot be found is reported as an Error and skipped; the
                // remaining jobs are still read.
                if (idx == -1)
                {
                    msg = new ParseMessage(String.Format(ConfigBase.Translation["CAMReader.WIZ.JobInfoNotFound"], camInfFileName, elem), ParseMessageType.Error);
                    messageList.Add(msg);
                    continue;
                }
                string insertionDir = s["InsertionDir", idx];
                string telescope = s["TelescopeAngle", idx];
                string divergenz = s["DivergenzAngle", idx];

                double teleskopeAngle = 0;
                double divergenzAngle = 0;

                teleskopeAngle = Utils.StringToDouble(telescope);
                divergenzAngle = Utils.StringToDouble(divergenz);

                // Every construction from one file gets the same name: the job file name without
                // its extension.
                string jobName = Path.GetFileNameWithoutExtension(camInfFileName);

                CAMConstruction c = new CAMConstruction();
                c.CAMReaderDescriptor = "D3S";
                c.CAMReaderType = typeof(D3SInfCAMJobReader);
                c.CAMFileFormatDescriptor = "D3SJOBINF";
                cc.Add(c);

                c.CAMProjectFileName = camInfFileName;
                c.Name = jobName;
                Vec3 insDir = Vec3.NaN;
                ParseMessage messageInsDir = null;
                // An unparsable insertion direction does not drop the job; the construction is
                // kept with a null direction and the parser's message is added.
                if (!Utils.StringToVec3(insertionDir, out insDir, out messageInsDir))
                {
                    c.D3S_InsertionDir = null;
                    messageList.Add(messageInsDir);
                }
                else
                {
                    c.D3S_InsertionDir = insDir;
                }
                c.D3S_DivergenzAngle = divergenzAngle;
                c.D3S_TeleskopAngle = teleskopeAngle;

                c.Parts = new List<CAMPart>();

                // Example: for "C:\jobs\A.inf" and JobID "3" the path is "C:\jobs\A_" followed by
                // DescriptorBasis, "3" and ".stl"; the backslash separator is fixed in the string.
                string matName = directory + @"\" + jobName + "_" + DentalNesting.DentalCAMReaders.Constants.DescriptionMaterial.MTL.DescriptorBasis + elem + ".stl";
                c.Parts.Add(new CAMPart() { Id = 1, Type = CAMPartType.Mixed, CAMFiles = new List<CAMFile>() { new CAMFile(CAMFileType.Complete, matName) } });
            }

            return cc;
        }
    }
}
