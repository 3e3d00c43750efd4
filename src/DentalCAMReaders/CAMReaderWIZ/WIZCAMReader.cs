/*
 * Checks that a job description file exists and is at most 100000 bytes, reads its jobs with
 * WIZCAMJobReader and converts each job to a CAMConstruction. It returns null after a Critical
 * message when the file is missing, too large, or its size cannot be read, and it also returns
 * null when the job reader does. Jobs whose conversion yields null are left out of the list.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Controls;
using DentalConfig;
using DentalNesting.DentalCAMReaders.CAMReaderWIZ.Model;
using DentalNesting.DentalCAMReaders.Importer;
using DentalBaseDotNet;
using DentalData;

namespace DentalNesting.DentalCAMReaders.CAMReaderWIZ
{
    public class WIZCAMReader
    {
        public static List<CAMConstruction> Read(string camDescrFile, ParseMessageCollection parseMessages)
        {
            if (parseMessages == null)
                parseMessages = new ParseMessageCollection();

            if (!File.Exists(camDescrFile))
                if (parseMessages != null)
                {
                    parseMessages.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.FileNotFoundError", camDescrFile), ParseMessageType.Critical));
                    return null;
                }
            try
            {
                FileInfo fileInfo = new FileInfo(camDescrFile);
                // The limit is inclusive, so a file of exactly 100000 bytes is still read.
                if (fileInfo.Length > 100000)
                {
                    parseMessages.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.WIZ.FileToLarge", camDescrFile), ParseMessageType.Critical));
                    return null;
                }
            }
            catch (Exception ex)
            {
                parseMessages.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.FileInfoError", camDescrFile, ex.Message), ParseMessageType.Critical, ex));
                return null;
            }
            //jobs aus der Datei lesen
            List<JobDescriptor> jobDescriptors = WIZCAMJobReader.Read(camDescrFile, parseMessages);
            if (jobDescriptors == null)
                return null;
            List<CAMConstruction> camConstructions = new List<CAMConstruction>();
            foreach (JobDescriptor jobDescriptor in jobDescriptors)
            {
                // A null conversion is skipped here, so the result can hold fewer constructions
                // than there were jobs.
                CAMConstruction camConstruction = jobDescriptor.ToCAMConstruction(parseMessages);
                if (camConstruction != null)
                    camConstructions.Add(camConstruction);
            }
            return camConstructions;
        }
    }
}
