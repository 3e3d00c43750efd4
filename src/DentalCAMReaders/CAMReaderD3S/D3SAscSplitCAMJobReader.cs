/*
 * Builds one CAM construction for a D3S .asc job split into several STL files that share the job's
 * base name. Part 0 is always the complete STL. Connector and pontic parts are added when their
 * files exist, and a coping part is added when both the inner and outer files exist, with any
 * margin surfaces attached. GetSTLFileName derives each part's path, and the margins come from the
 * shared .asc margin reader, as in the full-job reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DentalConfig;
using DentalConfig.Utils;
using DentalNesting.DentalCAMReaders.Importer;

namespace DentalNesting.DentalCAMReaders.CAMReaderD3S
{
	public class D3SAscSplitCAMJobReader
	{
		public static List<CAMConstruction> Read(string ascFileName, ParseMessageCollection parseMessages)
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
				parseMessages.Add(new ParseMessage(
					ConfigBase.Translation.StringFormat("CamReader.FileNotFoundError", mainStlFile), ParseMessageType.Critical));
				return null;
			}
			var cc = new CAMConstruction();
			cc.CAMProjectFileName = ascFileName;
			cc.CAMReaderDescriptor = "D3SASCSplit";
			cc.CAMReaderType = typeof(D3SAscFullCAMJobReader);
			cc.CAMFileFormatDescriptor = "D3SASC";
			cc.Margins = new List<CAMMargin>();
			cc.Parts = new List<CAMPart>();
			// The id is incremented only when a part is added, so ids stay consecutive: with the
			// connector missing and the pontic present, the pontic gets id 1.
			int partId = 0;

			var frame = new CAMPart();
			frame.Id = partId;
			frame.Type = CAMPartType.Mixed;
			frame.CAMFiles = new List<CAMFile> { new CAMFile(CAMFileType.Complete, mainStlFile) };
			cc.Parts.Add(frame);

			string stlFile = null;

			stlFile = GetSTLFileName(ascFileName, D3SPartType.Connector);
			if (File.Exists(stlFile))
			{
				partId++;
				frame = new CAMPart();
				frame.Id = partId;
				frame.Type = CAMPartType.Connector;
				frame.CAMFiles = new List<CAMFile> { new CAMFile(CAMFileType.Undefined, stlFile) };
				cc.Parts.Add(frame);
			}

			stlFile = GetSTLFileName(ascFileName, D3SPartType.Pontic);
			if (File.Exists(stlFile))
			{
				partId++;
				frame = new CAMPart();
				frame.Id = partId;
				frame.Type = CAMPartType.Pontic;
				frame.CAMFiles = new List<CAMFile> { new CAMFile(CAMFileType.Undefined, stlFile) };
				cc.Parts.Add(frame);
			}


			// Inner and Outer must both exist to form a coping. The two margin surfaces are
			// optional and map to ContactSurface and Border files.
			if (File.Exists(GetSTLFileName(ascFileName, D3SPartType.Inner)) && File.Exists(GetSTLFileName(ascFileName, D3SPartType.Outer)))
			{
				partId++;
				//This is a coping JOb
				frame = new CAMPart();
				frame.Id = partId;
				frame.Type = CAMPartType.Coping;
				frame.CAMFiles = new List<CAMFile>();
				cc.Parts.Add(frame);

				stlFile = GetSTLFileName(ascFileName, D3SPartType.Inner);
				frame.CAMFiles.Add(new CAMFile(CAMFileType.Inner, stlFile));

				stlFile = GetSTLFileName(ascFileName, D3SPartType.Outer);
				if (File.Exists(stlFile))
					frame.CAMFiles.Add(new CAMFile(CAMFileType.Outer, stlFile));

				stlFile = GetSTLFileName(ascFileName, D3SPartType.InnerMargin);
				if (File.Exists(stlFile))
					frame.CAMFiles.Add(new CAMFile(CAMFileType.ContactSurface, stlFile));

				stlFile = GetSTLFileName(ascFileName, D3SPartType.OuterMargin);
				if (File.Exists(stlFile))
					frame.CAMFiles.Add(new CAMFile(CAMFileType.Border, stlFile));
			}
			else
			{
				// Without both coping files, only an Error message is added, and the construction
				// is still returned with the parts found so far.
				parseMessages.Add(new ParseMessage(ConfigBase.Translation["CAMReader.D3S_Split.DataMissed"], ParseMessageType.Error));
			}

			cc.Margins = D3SASCReader.ReadMargins(ascFileName, parseMessages);

			return new List<CAMConstruction>() { cc };
		}

		/// <summary>
		/// Builds "&lt;dir&gt;\&lt;base&gt;_&lt;partType&gt;.stl" from the enum member name, so
		/// "Jobs\A.asc" with Pontic gives "Jobs\A_Pontic.stl". The separator is a fixed backslash
		/// rather than the platform separator.
		/// </summary>
		protected static string GetSTLFileName(string projectFileName, D3SPartType partType)
		{
			var jobDir = Path.GetDirectoryName(projectFileName);
			var name = Path.GetFileNameWithoutExtension(projectFileName);
			return jobDir + "\\" + name + "_" + partType.ToString() + ".stl";
		}
	}
}
