namespace DentalData
{
    public partial class ApplicationSettingsValues
    {
        public string NestingProductCodeCheckBeforeProductionRegistryFlag { get; set; }
        public string NestingMaterialBlockProductCodeHistoryFileName { get; set; }
        public bool NestingMaterialBlockCreateBlankPrefillProductStringXMLFileTypeConsiderItemNmbrOemToo { get; set; }
        public int NestingMaterialBlockCreateBlankPrefillProductStringXMLFileType { get; set; }
    }
}
namespace DentalConfig
{
    public class RegistryEditorBase
    {
        public RegistryEditorBase(string key, bool localMachine) { }
        public int? GetInt32(string name) => null;
    }
}
