/*
 * Builds one CAM construction for a D3S .asc job whose whole restoration is a single STL with the
 * same base name, so "Job.asc" needs "Job.stl". If the directory cannot be resolved or the STL is
 * missing, a Critical message is added and null is returned. Otherwise the construction holds one
 * Mixed part with that STL as its complete file, plus the margins read from the .asc itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DentalConfig;
using DentalNesting.DentalCAMReaders.Importer;

namespace DentalNesting.DentalCAMReaders.CAMReaderD3S
{
	internal class D3SAscFullCAMJobReader
	{
		internal static List<CAMConstruction> Read(string ascFileName, ParseMessageCollection parseMessages)
		{
			if (parseMessages == null)
				parseMessages = new ParseMessageCollection();

			try
			{
				var path = Path.GetDirectoryName(ascFileName);
			}
			catch (Exception ex)
			{
				parseMessages.Add(new ParseMessage(
					ConfigBase.Translation.StringFormat("CAMReader.Load.ErrorResolvingDirectory", ascFileName, ex.Message),
					ParseMessageType.Critical));
				return null;
			}

			var jobDir = Path.GetFileNameWithoutExtension(ascFileName);
			var mainStlFile = Path.ChangeExtension(ascFileName, ".stl");

			if (!File.Exists(mainStlFile))
			{
				parseMessages.Add(new ParseMessage(String.Format(ConfigBase.Translation["CAMReader.FileNotFoundError"], mainStlFile), ParseMessageType.Critical));
				return null;
			}
			var cc = new CAMConstruction();
			cc.CAMProjectFileName = ascFileName;
			cc.CAMReaderDescriptor = "D3SASCFull";
			cc.CAMReaderType = typeof(D3SAscFullCAMJobReader);
			cc.CAMFileFormatDescriptor = "D3SASC";
			cc.Margins = new List<CAMMargin>();
			cc.Parts = new List<CAMPart>();


			var frame = new CAMPart();
			frame.Id = 0;
			frame.Type = CAMPartType.Mixed;
			frame.CAMFiles = new List<CAMFile> { new CAMFile(CAMFileType.Complete, mainStlFile) };
			cc.Parts.Add(frame);


			// This replaces the empty list set above. If the .asc cannot be read or parsed, the
			// margins become null, but the construction is still returned.
			cc.Margins = D3SASCReader.ReadMargins(ascFileName, parseMessages);

			return new List<CAMConstruction>() { cc };
		}

	}
}
