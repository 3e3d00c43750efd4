// Stand-in for the CAD's CAM machine plug-ins (DentalConfig.CAM) and its implant strategy rules: no plug-in DLLs and no rule files are here, so no plug-in, machine, encryption or strategy is ever found.
using System;
using System.Collections.Generic;
using System.IO;

namespace DentalConfig.CAM
{
    /// <summary>The coolant a milling machine reports.</summary>
    public enum CoolingType
    {
        Unknown = 0,
        StandardCooling_DryMilling = 1,
        StandardCooling_WaterCooling = 2,
    }

    /// <summary>A machine reported by a CAM machine plug-in.</summary>
    public class CAMMachine
    {
        public string Name { get; set; }
        public bool IsOnline { get; set; }
        /// <summary>Number of axes; negative when the plug-in does not know.</summary>
        public int AxisCount { get; set; } = -1;
        public int? MachineTypeId { get; set; }
        public CoolingType CoolingType { get; set; }
    }

    /// <summary>A CAM machine plug-in: the interface to a machine maker's software.</summary>
    public abstract class CAMMachineInterface
    {
        /// <summary>The machines the maker's software knows.</summary>
        public abstract List<CAMMachine> QueryMachines();
    }

    /// <summary>Which parts of a CNC file a plug-in decrypts (flags).</summary>
    [Flags]
    public enum CAMMachineEncryptDecryptCNCInterfaceDataFromCAMKernelType
    {
        None = 0,
        Mesh = 1,
        GeometryDataSTLASCII = 2,
        MetaDataXML_XNCWithXMLMetaData = 4,
        CAM_STATISTICS_FILE = 8,
        TAGS_FILE = 16,
        /// <summary>What the CNC calculator writes for the CAD: statistics and tags.</summary>
        DentalDesignerCNCInterfaceProducerExportedData = CAM_STATISTICS_FILE | TAGS_FILE,
    }

    /// <summary>A plug-in that encrypts CNC output for the machine maker's software and decrypts what that software wrote.</summary>
    public interface CAMMachineEncryptDecryptCNCInterface
    {
        bool InitCAMMachineEncryptDecryptCNCInterface();

        /// <summary>The requested parts of the file, each with the kind of data it is.</summary>
        List<KeyValuePair<CAMMachineEncryptDecryptCNCInterfaceDataFromCAMKernelType, Stream>> DecryptDataFromCAMKernel(string fileName, CAMMachineEncryptDecryptCNCInterfaceDataFromCAMKernelType requested);

        /// <summary>Writes the encrypted file for the machine software from the CNC result, tags, information, image and parts.</summary>
        void EncryptDataForCAM(string resultFileName, Stream tags, Stream cncInformation, Stream image, Stream recoData);
    }

    /// <summary>A plug-in DLL found on disk.</summary>
    public class CAMPluginInfo
    {
        public string FileName { get; set; }
    }

    /// <summary>Finds and loads CAM machine plug-ins. No plug-ins are here: searches find none, loads give null.</summary>
    public static class CAMMachinePluginServices
    {
        /// <summary>The plug-ins in directory whose file matches nameMask: always none here.</summary>
        public static IList<CAMPluginInfo> GetAvailableCAMMachinePlugins(string directory, string nameMask, bool checkSignature, bool allowThrowError) => new List<CAMPluginInfo>();

        public static CAMMachineInterface GetCAMMachinePluginByAssemblyPath(string assemblyPath) => null;

        public static CAMMachineInterface GetCAMMachinePlugin(string machineInterfaceName) => null;
    }
}

namespace DentalConfig
{
    /// <summary>Rule files that suggest a CNC strategy for an implant per machine. No rule files are here.</summary>
    public static class ImplantStrategySelector
    {
        /// <summary>The machine name whose rules apply when a machine has none of its own.</summary>
        public const string DefaultMachineName = "Default";

        /// <summary>The rule file for the machine; null (none here).</summary>
        public static string GetRuleFileNameForMachine(string machineName) => null;

        /// <summary>The strategy the rules suggest for the implant on the machine; null (no rules here).</summary>
        public static string GetStrategyFor(DentalData.ImplantConfig implant, string machineName) => null;
    }
}
