/*
 * Stores per-part project information as string key/value pairs and maps part ids to those stores.
 * The typed TryGetValue overloads parse stored text with the invariant culture. For XML, each
 * class exposes its dictionary as a list, because XmlSerializer cannot write dictionaries, and
 * caches that list in a non-serialized field. Call PrepareXmlSerialization before serializing so
 * the cache is rebuilt from the current data. After deserializing, call FinishXmlDeserialization
 * to copy the loaded lists back into the dictionaries, from the collection down to each part's
 * pairs.
 */
using DentalBaseDotNet;
using DentalConfig;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;

namespace DentalNesting
{

    [Serializable()]
    public class PartOfProjectInfo
    {
        /// <summary>
        /// not serialized because could be pretty big sometimes and needs to be serialized in XML
        /// </summary>
        [NonSerialized]
        private List<PartOfProjectInfoPair> _XmlImportExportPartInfos = null;


        public int _Id = -1;
        /// <summary>
        /// Generic dict right now to handle whatever we need, specific POs go in here 
        /// at runtime but go in derived classes when pushed down to the ProjectInfo 
        /// in .3dd file
        /// </summary>
        private Dictionary<string, string> m_Dict = new Dictionary<string, string>();

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create instances.
        /// </summary>
        public PartOfProjectInfo()
        { }

        //
        // Constructor for binary loading,
        //
        public PartOfProjectInfo(SerializationInfo info, StreamingContext context)
        {
        }


        /// <summary>
        /// Returns false for a null or empty key, a missing key or text that does not parse, and
        /// then leaves v unchanged; v is written only on success.
        /// </summary>
        public bool TryGetValue(string strKey, ref double v)
        {
            if (strKey == null || strKey == "")
                return false;
            try
            {
                string strVal = "";
                if (!m_Dict.TryGetValue(strKey, out strVal))
                    return false;


                double d;
                // NumberStyles.Number allows a sign, surrounding whitespace, thousands separators
                // and a decimal point but no exponent: with the invariant culture "1,234.5" gives
                // 1234.5, while "1e3" fails.
                if (double.TryParse(strVal, NumberStyles.Number, NumberFormatInfo.InvariantInfo, out d))
                {
                    v = d;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public bool TryGetValue(string strKey, ref int v)
        {
            if (strKey == null || strKey == "")
                return false;

            try
            {
                string strVal = "";
                if (!m_Dict.TryGetValue(strKey, out strVal))
                    return false;
                int d;
                // NumberStyles.Number admits a decimal point, so "5.0" parses to 5, while "5.5"
                // returns false because its fractional digits are not zero.
                if (int.TryParse(strVal, NumberStyles.Number, NumberFormatInfo.InvariantInfo, out d))
                {
                    v = d;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public bool TryGetValue(string strKey, ref string v)
        {
            if (strKey == null || strKey == "")
                return false;

            try
            {
                string strVal = "";
                if (!m_Dict.TryGetValue(strKey, out strVal))
                    return false;
                // The stored value is returned as is and may be null if it was loaded from a pair
                // with no Value.
                v = strVal;
                return true;

            }
            catch (Exception ex)
            {
                return false;
            }
        }
        public bool TryGetValue(string strKey, ref Matrix4 v)
        {
            if (strKey == null || strKey == "")
                return false;

            try
            {
                string strVal = "";
                if (!m_Dict.TryGetValue(strKey, out strVal))
                    return false;
                // Any exception thrown while converting the text is caught below and reported as
                // false, with v unchanged.
                v = Matrix4.FromString(strVal);
                return true;

            }
            catch (Exception ex)
            {
                return false;
            }
        }

        [XmlIgnore]
        public string this[string id]
        {
            // Unlike TryGetValue, the getter throws KeyNotFoundException for a missing key; the
            // setter adds the key or overwrites its value.
            get { return m_Dict[id]; }
            set { m_Dict[id] = value; }
        }

        [XmlIgnore]
        public List<string> Keys
        {
            get
            {
                // Returns a copy, so changing the list does not change the stored keys.
                return new List<string>(m_Dict.Keys);
            }
        }

        /// <summary>
        /// Ignored by XML because XmlImportExportInfo carries the same data under the element name
        /// "Info".
        /// </summary>
        [XmlIgnore]
        public List<PartOfProjectInfoPair> Info
        {
            get
            {
                List<PartOfProjectInfoPair> l = new List<PartOfProjectInfoPair>();
                if (m_Dict != null)
                {
                    foreach (string k in m_Dict.Keys)
                    {
                        // Each get builds new pair objects, so editing them does not change the
                        // dictionary.
                        l.Add(new PartOfProjectInfoPair(k, m_Dict[k]));
                    }
                }
                return l;
            }
            set
            {
                // Replaces all stored data; a duplicate key keeps the value of its last pair, and
                // a pair with a null Key would make the indexer assignment throw
                // ArgumentNullException.
                m_Dict = new Dictionary<string, string>();
                if (value != null)
                {
                    foreach (PartOfProjectInfoPair p in value)
                    {
                        m_Dict[p.Key] = p.Value;
                    }
                }
            }
        }

        [XmlElement("Info")]
        public List<PartOfProjectInfoPair> XmlImportExportInfo
        {
            get
            {
                // The snapshot is taken once and then reused, so dictionary changes made later
                // appear only after PrepareXmlSerialization clears it.
                if (_XmlImportExportPartInfos == null)
                    _XmlImportExportPartInfos = Info;
                return _XmlImportExportPartInfos;
            }
            set
            {
                _XmlImportExportPartInfos = value;
            }
        }

        public void PrepareXmlSerialization()
        {
            // Clearing the cache makes the next read of XmlImportExportInfo take a fresh snapshot
            // of the dictionary.
            _XmlImportExportPartInfos = null;
        }


        public void FinishXmlDeserialization()
        {
            // Does nothing when no list was loaded.
            if (_XmlImportExportPartInfos != null)
            {
                // remove pairs that had null in any element and let Info be updated from the list
                _XmlImportExportPartInfos.RemoveAll(p => p.Key == null);
                // Copies the filtered pairs into a new dictionary, then drops the list so later
                // XML reads rebuild it from the dictionary.
                Info = _XmlImportExportPartInfos;
                _XmlImportExportPartInfos = null;
            }
        }





        /// <summary>
        /// don't have problems with KeyValuePair while XmlSeriaizing then
        /// http://stackoverflow.com/questions/3604733/xml-serialization-skips-keyvaluepairs
        /// and
        /// http://stackoverflow.com/questions/1990627/net-serialization-how-to-deal-with-an-ienumerablestring-property
        /// </summary>
        [Serializable()]
        public class PartOfProjectInfoPair
        {
            string _Key;
            string _Value;
            /// <summary>
            /// Parameterless constructor for XmlSerializer.
            /// </summary>
            public PartOfProjectInfoPair()
            { }
            public PartOfProjectInfoPair(string key, string value)
            {
                Key = key;
                Value = value;
            }
            [XmlElement("Key")]
            public string Key
            {
                
                get { return _Key; }
                set { _Key = value; }
            }
            [XmlElement("Value")]
            public string Value
            {
                get { return _Value; }
                set { _Value = value; }
            }
        }
    }


    /// <summary>
    /// Maps part ids to their PartOfProjectInfo in ascending id order and serializes them to XML as
    /// a list of id/info entries.
    /// </summary>
    [Serializable()]
    public class PartOfProjectInfoCollection
    {

        /// <summary>
        /// not serialized because could be pretty big sometimes and needs to be serialized in XML
        /// </summary>
        [NonSerialized]
        private List<NumberedPartOfProjectInfo> _XmlImportExportPartInfos = null;


        /// <summary>
        /// Stands in for a single dictionary entry, since XmlSerializer cannot serialize the
        /// SortedDictionary itself.
        /// </summary>
        [Serializable()]
        public class NumberedPartOfProjectInfo
        {
            int id;
            public NumberedPartOfProjectInfo()
            { }
            public NumberedPartOfProjectInfo(int id, PartOfProjectInfo info)
            {
                Id = id;
                Info = info;
            }
            public int Id
            {
                get { return id; }
                set { id = value; }
            }

            /// <summary>
            /// Starts with an empty info, so an entry built by the serializer has a store to fill.
            /// </summary>
            PartOfProjectInfo info = new PartOfProjectInfo();
            public PartOfProjectInfo Info
            {
                get { return info; }
                set { info = value; }
            }
        }

        /// <summary>
        /// generic record of info per part id 
        /// </summary>
        SortedDictionary<int, PartOfProjectInfo> _Infos = new SortedDictionary<int, PartOfProjectInfo>();
        public PartOfProjectInfoCollection()
        {
        }

        public PartOfProjectInfoCollection(PartOfProjectInfoCollection col)
        {
            if (col != null)
            {
                // Copies only the id-to-info mapping; both collections then refer to the same
                // PartOfProjectInfo objects.
                _Infos = new SortedDictionary<int, PartOfProjectInfo>(col._Infos);
            }
        }
        public PartOfProjectInfoCollection(Dictionary<int, PartOfProjectInfo> infs)
        {
            if (infs != null)
            {
                // A null dictionary leaves the collection empty.
                _Infos = new SortedDictionary<int, PartOfProjectInfo>(infs);
            }
        }

        [XmlIgnore]
        public List<int> PartIDs
        {
            // Ids come out in ascending order because _Infos is a SortedDictionary.
            get { return new List<int>(_Infos.Keys); }
        }
        [XmlIgnore]
        public PartOfProjectInfo this[int id]
        {
            // Throws KeyNotFoundException for an unknown id; there is no setter, so entries are
            // added only through the constructors or the PartInfos setter.
            get { return _Infos[id]; }

        }

        [XmlIgnore]
        public List<NumberedPartOfProjectInfo> PartInfos
        {
            get
            {
                List<NumberedPartOfProjectInfo> l = new List<NumberedPartOfProjectInfo>();
                if (_Infos != null)
                {
                    foreach (int k in _Infos.Keys)
                    {
                        l.Add(new NumberedPartOfProjectInfo(k, _Infos[k]));
                    }
                }
                return l;
            }
            set
            {
                // Replaces all entries; a duplicate Id keeps the last info given for it.
                _Infos = new SortedDictionary<int, PartOfProjectInfo>();
                if (value != null)
                {
                    foreach (NumberedPartOfProjectInfo inf in value)
                    {
                        _Infos[inf.Id] = inf.Info;
                    }
                }
                // Clears the XML cache so the next export reflects the new entries.
                _XmlImportExportPartInfos = null;
            }
        }

        [XmlElement("PartInfos")]
        public List<NumberedPartOfProjectInfo> XmlImportExportPartInfos
        {
            get
            {
                // Same lazy snapshot as in PartOfProjectInfo: it is taken once and rebuilt only
                // after the cache is cleared.
                if (_XmlImportExportPartInfos == null)
                    _XmlImportExportPartInfos = PartInfos;
                return _XmlImportExportPartInfos;
            }
            set
            {
                _XmlImportExportPartInfos = value;
            }
        }

        public void PrepareXmlSerialization()
        {
            _XmlImportExportPartInfos = null;
            if (_Infos != null)
            {
                // Also clears each part's own cache, so one call prepares the whole tree.
                foreach (PartOfProjectInfo p in _Infos.Values)
                {
                    if (p != null)
                    {
                        p.PrepareXmlSerialization();
                    }
                }
            }
        }

        public void FinishXmlDeserialization()
        {
            if (_XmlImportExportPartInfos != null)
            {
                // Rebuilds _Infos from the loaded list first, so the loop below finishes the
                // freshly loaded parts.
                PartInfos = _XmlImportExportPartInfos;
                _XmlImportExportPartInfos = null;
            }
            if (_Infos != null)
            {
                // ToList takes a copy of the keys, because removing an entry while enumerating
                // Keys directly would throw InvalidOperationException.
                foreach (int i in _Infos.Keys.ToList())
                {
                    PartOfProjectInfo pi = _Infos[i];
                    if (pi != null)
                    {
                        pi.FinishXmlDeserialization();
                    }
                    else
                    {
                        // A null info is reported and its id is removed, so later lookups never
                        // return null for a listed id.
                        ErrorReporting.HandleException(new NullReferenceException("deserialized pi==null"), true);
                        _Infos.Remove(i);
                    }
                }
            }
        }
    }
}
