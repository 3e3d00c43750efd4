using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using DentalConfig;

namespace DentalNesting
{
    [Serializable]
    [welnodor.GenerateXmlSerializerIncludeAttribute]
    // A List to make the XmlSerializer use the standard XML notion for a list, i.e. outter tag -> thisInstance of 'MaterialBlockTypeDescriptorList' <MaterialBlockTypeDescriptorList> ; each item has its own tag
    public class MaterialBlockTypeDescriptorList
    {
        
        /// <summary>
        /// XmlElement (not XmlArray) writes each item as a bare MaterialBlockTypeDescriptor element
        /// directly inside the list's outer tag, with no wrapper element; renaming it changes the
        /// file layout.
        /// </summary>
        [XmlElement("MaterialBlockTypeDescriptor")]
        public List<MaterialBlockTypeDescriptor> MyList = new List<MaterialBlockTypeDescriptor>();

        /// <summary>
        /// Null means no file-type requirement for blank prefill data; the serializer omits the
        /// element then.
        /// </summary>
        private int? _RequireBlankPrefillProductStringXMLFileType = null;

        public int? RequireBlankPrefillProductStringXMLFileType
        {
            get
            {
                return _RequireBlankPrefillProductStringXMLFileType;
            }
            set
            {
                _RequireBlankPrefillProductStringXMLFileType = value;
            }
        }

        public String MaterialDescriptorPrefix;

        /// <summary>
        /// Nullable so an absent element stays distinguishable from an explicit false.
        /// </summary>
        public bool? UseForNestingInCAD;
        public bool? UseOnlyForNestingInCAD;
        public ToothColorSchemeLookupTable ToothColorSchemeLookupTable = new ToothColorSchemeLookupTable();

        public void AddRange(IEnumerable<MaterialBlockTypeDescriptor> range) { MyList.AddRange(range); }
        
        // Count property to present MyList.Count externally
        public int Count { get { return MyList.Count; } }
        /// <summary>
        /// Throws ArgumentOutOfRangeException for an id outside 0..Count-1, as List does.
        /// </summary>
        public MaterialBlockTypeDescriptor this[int id]
        {
            get
            {
                return MyList[id];
            }
        }
        public void RemoveAt(int id) { MyList.RemoveAt(id); }
        public void Add(MaterialBlockTypeDescriptor desc) { MyList.Add(desc); }
        public void Insert(int index, MaterialBlockTypeDescriptor desc) { MyList.Insert(index, desc); }
        public bool Any(Func<MaterialBlockTypeDescriptor, bool> func) { return MyList.Any(func); }
        
        // Support 'foreach', i.e. IEnumerable
        public IEnumerator<MaterialBlockTypeDescriptor> GetEnumerator() { return MyList.GetEnumerator(); }
    }

    /// <summary>
    /// Deriving from List makes XmlSerializer emit the ArrayOfMaterialBlockTypeDescriptor root with
    /// one child per item, the older layout kept for reading existing files.
    /// </summary>
    [Serializable]
    [welnodor.GenerateXmlSerializerIncludeAttribute]
    // This is a List that is serialized in a special way due to backwards compatibility reasons.
    // The List, when serialized, makes the xml tag `<MaterialBlockTypeDescriptor>` a part of the
    // outer tag `<ArrayOfMaterialBlockTypeDescriptor>`. Each new MaterialBlockTypeDescriptor is serialized 
    // under an instance of a tag`<MaterialBlockTypeDescriptor>`
    public class ArrayOfMaterialBlockTypeDescriptor : List<MaterialBlockTypeDescriptor> { }
}
