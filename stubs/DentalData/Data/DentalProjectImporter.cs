// Replacement for the CAD's DentalData.DentalProjectImporter: reading the XML parts of a .dentalProject file.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DentalData
{
    public static class DentalProjectImporter
    {
        /// <summary>
        /// Reads an object of type from a project file: the root element if it has type's element name (the class name,
        /// or its XmlRoot name), else the first element of that name inside it. Null when the file has no such element
        /// or cannot be read.
        /// </summary>
        public static object LoadDentalProjectRelatedXmlFile(string fileName, Type type, Type[] extraTypes)
        {
            try
            {
                if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName) || type == null)
                    return null;
                var root = (System.Xml.Serialization.XmlRootAttribute)Attribute.GetCustomAttribute(type, typeof(System.Xml.Serialization.XmlRootAttribute));
                string name = string.IsNullOrEmpty(root?.ElementName) ? type.Name : root.ElementName;
                var doc = XDocument.Load(fileName);
                var element = doc.Root.Name.LocalName == name ? doc.Root : doc.Root.Descendants().FirstOrDefault(e => e.Name.LocalName == name);
                if (element == null)
                    return null;
                using (var reader = element.CreateReader())
                    return DentalConfig.ConfigBase.GetXmlSerializer(type, extraTypes).Deserialize(reader);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("LoadDentalProjectRelatedXmlFile(" + fileName + "): " + ex.Message);
                return null;
            }
        }
    }
}
