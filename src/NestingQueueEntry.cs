/*
 * Turns one queued file into a bindable entry that a WPF list can sort, filter and show. The
 * file-based constructor works out paths and file dates, builds the thumbnail, and fills project,
 * patient, material and size data. That data comes from an XML metadata cache file next to the
 * file when the cache is current; otherwise it is parsed from the file's project infos and
 * bounding box and then written back as a new cache. Display properties such as names, tooth
 * range, height, material and colour strings and the sort value are worked out on each read, and a
 * few cache their result lazily. The status is replaced only through UpdateStatus or a cache load,
 * and several display values depend on application settings and on the shared static
 * CurrentScaleFactorForDisplay.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.IO;
using System.Xml.Serialization;
using System.Linq;
using DentalBaseDotNet;
using System.Windows.Media;

namespace DentalNesting
{
    [Serializable()]	
    [welnodor.GenerateXmlSerializerIncludeAttribute()]
    public class NestingQueueEntry : INotifyPropertyChanged
    {
        /// <summary>
        /// Build stamp written into every metadata cache file. On load, a cache whose stored value
        /// is lower than this is ignored and the metadata is parsed again, so raising it makes
        /// every existing cache file stale.
        /// </summary>
        private static readonly int _MetaDataCurrentBuildInfoStatic = 12;

        /// <summary>
        /// Public and read/write so that XmlSerializer writes it into the cache. The file
        /// constructor sets it from the static stamp before any cache is written.
        /// </summary>
        public int MetaDataCurrentBuildInfo
        {
            get { return _MetaDataCurrentBuildInfo;}
            set { _MetaDataCurrentBuildInfo = value;}
        }
        private int _MetaDataCurrentBuildInfo;

        /// <summary>
        /// Per-part key/value data, either parsed from the file or restored from the cache. It is
        /// the source for the tooth numbers, the external nesting checks and
        /// NestingProcessorDateTime.
        /// </summary>
        public PartOfProjectInfoCollection ProjectInfos
        {
            get { return _ProjectInfos; }
            set { _ProjectInfos = value; }
        }
        private PartOfProjectInfoCollection _ProjectInfos = new PartOfProjectInfoCollection();
        //
        private string _projectName = "";
        private string _projectDir = "";
        private string _patientName = "";
        private string _patientNameFirst = "";
        private string _practiceName = "";
        private string _readableName;
        private string _mainDirectory;
        private string _subDir;
		private string _fname;
		private string _fnameWithoutExtension;
		/// <summary>
		/// These initial values survive only on the parameterless constructor; the file constructor
		/// overwrites both with the file's last write times.
		/// </summary>
		private System.DateTime _fileDateUTC = DateTime.Now; // the date is always available here in the file system!
		private System.DateTime _fileDateLocal = DateTime.Now; // the date is always available here in the file system!
        private string _relativePath;
        private string _saveFileName;
        /// <summary>
        /// Either taken from the project infos or calculated from them and the file name; an empty
        /// value read from the cache forces a re-parse.
        /// </summary>
        private string _NestingConstructionGUID;
        private string thumbNailFileName;
		private bool _isCurrentlyUsed = false;
		/// <summary>
		/// Lazy cache for ToothNumbers: null means not parsed yet.
		/// </summary>
		private List<int> _ToothNumbers;

		/// <summary>
		/// Key is the status and Value its parameter. For the nested states, NestedInMaterialBlocks
		/// reads the Value as one MaterialBlockLibraryEntry or as a List of them.
		/// </summary>
		private KeyValuePair<NestingQueueEntryStatus, object> _Status = new KeyValuePair<NestingQueueEntryStatus, object>(NestingQueueEntryStatus.Unknown, null);

		/// <summary>
		/// The stored flag has effect only while IsCurrentlyUsed is true; the getter masks it
		/// otherwise.
		/// </summary>
		private bool _IsCurrentlyUsedButNeedsRefresh = false;

		/// <summary>
		/// Kept out of binary serialization; the public ThumbNail property is also XmlIgnore, so
		/// the image is rebuilt from the file and never read from the cache.
		/// </summary>
		[NonSerialized]
		private System.Windows.Media.ImageSource _thumbNail;

        /// <summary>
        /// Not cached, and reset to true at the end of the file constructor; ThumbNailValue uses it
        /// to push unmarked, unnested entries to the bottom of the sort.
        /// </summary>
        private bool _IsMarkedAsPossible = true;

		/// <summary>
		/// A null propertyName tells WPF bindings that every property may have changed, which is
		/// how UpdateStatus uses it.
		/// </summary>
		public void NotifyPropertyChanged(string propertyName)
		{	if(PropertyChanged!=null) { PropertyChanged(this, new PropertyChangedEventArgs(propertyName));}	}

		/// <summary>
		/// The field: target applies NonSerialized to the event's backing delegate, so subscribers
		/// are not serialized along with the entry.
		/// </summary>
		[field: NonSerializedAttribute()] public event PropertyChangedEventHandler PropertyChanged;


		/// <summary>
		/// Parameterless constructor required by XmlSerializer to read the cache; it leaves every
		/// field at its initializer.
		/// </summary>
		public NestingQueueEntry()
		{
        }


        /// <summary>
        /// Null when no material block is attached.
        /// </summary>
        public string NestedInMaterialBlockID
        {
            get
            {
                MaterialBlockLibraryEntry mb = this.NestedInMaterialBlock;
                if (mb == null) return null;
                return mb.MaterialBlockID;
            }
        }

        /// <summary>
        /// The first of NestedInMaterialBlocks, or null when that list is empty.
        /// </summary>
        public MaterialBlockLibraryEntry NestedInMaterialBlock
        {
            get
            {
                List<MaterialBlockLibraryEntry> mbList = this.NestedInMaterialBlocks;
                if (mbList == null || mbList.Count == 0) return null;
                return mbList[0];
            }
        }

        public string NestingConstructionGUID
        {
            get { return this._NestingConstructionGUID; }
            set { this._NestingConstructionGUID = value; }
        }

        /// <summary>
        /// Builds a new list on every read. It is non-empty only for the states Nested, InCNCFile
        /// and Produced, and only when StatusParameters holds one MaterialBlockLibraryEntry or a
        /// List of them; any other parameter type gives an empty list.
        /// </summary>
        public List<MaterialBlockLibraryEntry> NestedInMaterialBlocks
        {
            get
            {
                List<MaterialBlockLibraryEntry> result = new List<MaterialBlockLibraryEntry>();
                if (Status == NestingQueueEntryStatus.Nested || Status == NestingQueueEntryStatus.InCNCFile || Status == NestingQueueEntryStatus.Produced)
                {
                    if (StatusParameters != null)
                    {
                        MaterialBlockLibraryEntry entry = StatusParameters as MaterialBlockLibraryEntry;
                        if (entry != null)
                        {
                            result.Add(entry);
                        }
                        else
                        {
                            List<MaterialBlockLibraryEntry> list = StatusParameters as List<MaterialBlockLibraryEntry>;
                            if (list != null)
                            {
                                result.AddRange(list);
                            }
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Read-only; the status changes only through UpdateStatus or when the constructor copies
        /// it from a cached entry.
        /// </summary>
        public NestingQueueEntryStatus Status
        {
            get { return _Status.Key; }
        }
        public object StatusParameters
        {
            get { return _Status.Value; }
        }

        public string SaveFileName { get { return this._saveFileName; } set { this._saveFileName = value; } }

        public string ProjectName { get { return this._projectName; } set { this._projectName = value; } }

        public string ProjectDir { get { return this._projectDir; } set { this._projectDir = value; } }
        /// <summary>
        /// Never null, so it can be bound directly to text.
        /// </summary>
        public string ProjectDirReadable { get { if (this.ProjectDir == null) return ""; else return this.ProjectDir; } }

        public string PatientName { get { return this._patientName; } set { this._patientName = value; } }
        public string PatientNameFirst { get { return this._patientNameFirst; } set { this._patientNameFirst = value; } }
        /// <summary>
        /// Examples: last name "Muster" and first name "Anna" give "Muster, Anna"; only a last name
        /// gives that name; only a first name gives that name; both null gives "".
        /// </summary>
        public string PatientNameFull
        {
            get
            {
                if (this.PatientName == null && this.PatientNameFirst == null) return "";
                else if (!string.IsNullOrEmpty(this.PatientName) && !String.IsNullOrEmpty(this.PatientNameFirst))
                    return this.PatientName + ", " + this.PatientNameFirst;
                else if (!string.IsNullOrEmpty(this.PatientName)) return this.PatientName;
                else return this.PatientNameFirst;
            }
        }

        public string PracticeName { get { return this._practiceName; } set { this._practiceName = value; } }

		/// <summary>
		/// Goes through every part and takes the positive int "ToothNumber", plus the string
		/// "ToothNumbers" (or "ProstheticBase_ToothNumbers" when the first is missing or blank)
		/// parsed by ParseToothNumbersForFileNames. Duplicates are dropped and the result is sorted
		/// along the jaw. It returns an empty list, never null, when there are no infos or parts.
		/// </summary>
		private List<int> ParseToothNumbersFromProjectInfos()
		{
			List<int> result = new List<int>();
			var pic = this._ProjectInfos;
			if (pic == null)
			{
				return result;
			}

			var partInfos = pic.PartInfos;
			var partInfoIds = pic.PartIDs;
			if (partInfos == null || partInfos.Count == 0 || partInfoIds == null || partInfoIds.Count == 0)
			{
				return result;
			}

			foreach (int id in partInfoIds)
			{
				PartOfProjectInfo pipp = pic[id];
				if (pipp != null)
				{
					int toothNumber = 0;
					// Zero and negative values are ignored.
					if (pipp.TryGetValue("ToothNumber", ref toothNumber) && toothNumber > 0 && !result.Contains(toothNumber))
					{
						result.Add(toothNumber);
					}

					string toothNumbers = null;
					// The || short-circuits, so "ProstheticBase_ToothNumbers" is read only when
					// "ToothNumbers" is missing or blank.
					if ((pipp.TryGetValue("ToothNumbers", ref toothNumbers) && !string.IsNullOrWhiteSpace(toothNumbers))
						||
						(pipp.TryGetValue("ProstheticBase_ToothNumbers", ref toothNumbers) && !string.IsNullOrWhiteSpace(toothNumbers)))
					{
						List<int> parsedTeeth = DentalData.ToothList.ParseToothNumbersForFileNames(toothNumbers);
						if (parsedTeeth != null)
						{
							foreach (int t in parsedTeeth)
							{
								if (!result.Contains(t))
								{
									result.Add(t);
								}
							}
						}
					}
				}
			}

			if (result.Count > 0)
			{
				// Sorting makes the first and last elements the ends of the range used by
				// ToothNumberDisplay.
				DentalData.ToothSorter.SortTeethAlongJaw(result);
			}

			return result;
		}

		/// <summary>
		/// Parsed once on the first read. The parse never returns null, so an empty result is
		/// cached too, and later changes to ProjectInfos are not picked up unless the setter
		/// assigns a new list.
		/// </summary>
		public List<int> ToothNumbers
		{
			get
			{
				if (this._ToothNumbers == null)
				{
					this._ToothNumbers = this.ParseToothNumbersFromProjectInfos();
				}
				return this._ToothNumbers;
			}
			set
			{
				this._ToothNumbers = value;
			}
		}

        /// <summary>
        /// One tooth is shown through ConvertToothNumberForDisplay. Several teeth go through
        /// ToothNumbersForDisplay, and each "-" + wrap text + "-" in the result is collapsed to the
        /// bare wrap text.
        /// </summary>
        public string ToothNumberDisplay
        {
            get
            {
				List<int> toothNumberList = ToothNumbers;
                if (toothNumberList == null || toothNumberList.Count == 0) return null;

                int firstTooth = toothNumberList[0];
                int lastTooth = toothNumberList[toothNumberList.Count - 1];
                // The list is sorted and free of duplicates, so equal first and last elements mean
                // it holds exactly one tooth.
                if (firstTooth == lastTooth) return DentalData.Tooth.ConvertToothNumberForDisplay(firstTooth); //z.B. 26

				string result = DentalData.ToothList.ToothNumbersForDisplay(toothNumberList);
                if (result.Length > 0)
                {   result = result.Replace("-" + DentalData.Config.ApplicationSettings.ToothNumberWrapText + "-", DentalData.Config.ApplicationSettings.ToothNumberWrapText);  }
                return result; //z.B. 26-27
            }
        }
        /// <summary>
        /// Needs both the global setting and the ShowProductionButton flag of the first nested
        /// material block.
        /// </summary>
        public bool ShowProductionButton
        {
            get
            {
                if (!DentalData.Config.ApplicationSettings.NestingQueueShowProductionButton) return false;
                MaterialBlockLibraryEntry entry = this.NestedInMaterialBlock;
                return entry!=null && entry.ShowProductionButton;
            }
        }


        /// <summary>
        /// Looks for "&lt;FullPath&gt;.nested.png" beside the existing source file. A missing file,
        /// or any exception from the file system, gives null.
        /// </summary>
        public string NestingInfoImageFileName
        {
            get
            {
                try
                {
                    string fname = this.FullPath;
                    if (fname == null || !System.IO.File.Exists(fname)) return null;
                    string infoimagefname = fname + ".nested.png";
                    if (System.IO.File.Exists(infoimagefname)) return infoimagefname;
                }
                catch (System.Exception) { }
                return null;
            }
        }

        /// <summary>
        /// Aktualisiert den Status des Eintrages und überprüft/verwendet einen zu diesem Eintrag passenden Eintrag in der übergebenen Produktionsqueue.
        /// </summary>
        /// <param name="OnNestingQueueEntryStatusQuery"></param>
        /// <returns>Veränderung gegenüber dem alten Zustand erkannt --> es wird <code>true</code> zurückgegeben.</returns>
        public bool UpdateStatus(NestingQueueEntryStatusQueryHandler OnNestingQueueEntryStatusQuery)
        {     
            // Compares the new status with the old in this order: a key change, a null parameter
            // becoming non-null or the reverse, the same reference (which includes both null), and
            // then Equals. Only the last two paths return false.
            bool result = true;

			// The old pair is kept so it can be compared after _Status has been replaced.
			var oldStatus = this._Status;
			if (OnNestingQueueEntryStatusQuery == null)
			{
				// With no handler the status drops to Unknown with no parameter; this counts as a
				// change whenever the old status differed.
				this._Status = new KeyValuePair<NestingQueueEntryStatus, object>(NestingQueueEntryStatus.Unknown, null);
			}
			else
			{
				this._Status = OnNestingQueueEntryStatusQuery.Invoke(this);
			}
			// The compound assignment in each change path sets this flag to true before the return
			// value is taken, so the finally block raises the notification only for real changes.
			bool anthingChanged = false;
			try
			{
				if (oldStatus.Key != _Status.Key)
				{
					return anthingChanged |= result; // then e.g. changed from Queued to InMaterialBlock
				}

				if (oldStatus.Value == null && _Status.Value != null)
				{
					return anthingChanged |=  result;
				}

				if (oldStatus.Value != null && _Status.Value == null)
				{
					return anthingChanged |=  result;
				}

				// Reference comparison of the two object values. The earlier checks rule out
				// exactly one of them being null, so this also catches both being null.
				if (_Status.Value == oldStatus.Value)
				{
					return false; //both null
				}

				// Equals on the old value decides for distinct instances. A List<T> does not
				// override Equals, so two different lists with the same blocks still count as a
				// change.
				if (_Status.Value.Equals(oldStatus.Value))
				{
					return false; //both same value
				}

				return anthingChanged |= result;
			}
			finally
			{
				if (anthingChanged)
				{
					// Notifies all properties at once, because Status feeds
					// NestedInMaterialBlocks, ThumbNailValue, ShowProductionButton and others.
					this.NotifyPropertyChanged(null);
				}
			}
        }


        /// <summary>
        /// Sort key made of bands. The base is Height*Diameter. NotNested entries in use are
        /// negated, unmarked NotNested entries become -100000 minus the base, Nested adds 100000,
        /// InCNCFile adds 200000 and Produced adds 300000; every other case keeps the base.
        /// Example: Height 10 and Diameter 20 give 200, Nested gives 100200, Produced gives 300200,
        /// and unmarked gives -100200. The bands stay apart only while the base is below 100000.
        /// </summary>
        public double ThumbNailValue
        {
            get
            {
                NestingQueueEntryStatus status = Status;

                double result = Height*Diameter;

                if (status == NestingQueueEntryStatus.NotNested)
                {
                    if (IsCurrentlyUsed)
                    {
                        result = -result;
                    }
                    else if (!this.IsMarkedAsPossible)
                    {
                        result = -100000 - result;
                    }
                }
                else if (status == NestingQueueEntryStatus.Nested)
                {
                    result += 100000;
                }
                else if (status == NestingQueueEntryStatus.Produced)
                {
                    result += 300000;
                }
                else if (status == NestingQueueEntryStatus.InCNCFile)
                {
                    result += 200000;
                }
                return result;
            }
        }

        /// <summary>
        /// Order of precedence: an explicitly set name, then ProjectDir + "\" + ProjectName, then
        /// the multi-line RelativePathReadable when ProjectName is empty.
        /// </summary>
        public string ReadableName
        {
            get
            {
                if (this._readableName == null || this._readableName == "")
                {
                    if (this.ProjectName == null || this.ProjectName == "") return this.RelativePathReadable;
                    else return this.ProjectDir + "\\" + this.ProjectName;
                }
                return this._readableName;
            }
            set { this._readableName = value; }
        }


        /// <summary>
        /// Path.Combine when both parts are present; otherwise whichever part exists, or "" when
        /// neither does.
        /// </summary>
        public string FullPathReadable
        {
            get
            {
                bool dirIsOK = !String.IsNullOrEmpty(this.ProjectDir);
                bool nameIsOK = !String.IsNullOrEmpty(this.ProjectName);
                
                if (dirIsOK && nameIsOK)
                {
                    return System.IO.Path.Combine(this.ProjectDir, this.ProjectName);
                }
                else if (!dirIsOK)
                {
                    if (!nameIsOK) return "";
                    else return this.ProjectName;
                }
                else
                {
                    return this.ProjectDir;
                }
            }
        }

        /// <summary>
        /// XmlIgnore keeps it out of the cache; the constructor resets it to true on every load.
        /// </summary>
        [XmlIgnore]
        public bool IsMarkedAsPossible
        {
            get { return this._IsMarkedAsPossible; }
            set
            {
                if (this._IsMarkedAsPossible != value)
                {
                    this._IsMarkedAsPossible = value;
                    NotifyPropertyChanged("IsMarkedAsPossible");
                }
            }
        }
        /// <summary>
        /// Both names are raised because the IsCurrentlyUsedButNeedsRefresh getter depends on this
        /// value.
        /// </summary>
        public bool IsCurrentlyUsed
        {
            get { return this._isCurrentlyUsed; }
            set
            {
                if (this._isCurrentlyUsed != value)
                {
                    this._isCurrentlyUsed = value;
                    NotifyPropertyChanged("IsCurrentlyUsed");
                    NotifyPropertyChanged("IsCurrentlyUsedButNeedsRefresh");
                }
            }
        }

        /// <summary>
        /// Reads as false while the entry is not in use, even when the stored flag is true; the
        /// stored flag shows again once IsCurrentlyUsed becomes true.
        /// </summary>
        public bool IsCurrentlyUsedButNeedsRefresh
        {
            get
            {
                if (!this.IsCurrentlyUsed) return false;
                return this._IsCurrentlyUsedButNeedsRefresh;
            }
            set
            {
                if (this._IsCurrentlyUsedButNeedsRefresh != value)
                {
                    this._IsCurrentlyUsedButNeedsRefresh = value;
                    NotifyPropertyChanged("IsCurrentlyUsed");
                    NotifyPropertyChanged("IsCurrentlyUsedButNeedsRefresh");
                }
            }
        }
        /// <summary>
        /// Set only by the file constructor, relative to the main directory. It has no setter, so
        /// XmlSerializer does not write it to the cache.
        /// </summary>
        public string RelativePath { get { return this._relativePath; } }
        /// <summary>
        /// Replaces "&lt;newline&gt;", "/" and "\" with line breaks for multi-line display, so
        /// "case1\a.stl" becomes two lines; null gives "".
        /// </summary>
        public string RelativePathReadable
        {
            get
            {
                String rp = this.RelativePath;
                if (rp == null) rp = "";
                else
                {
                    rp = rp.Replace("<newline>", Environment.NewLine);
                    rp = rp.Replace("/", Environment.NewLine);
                    rp = rp.Replace(@"\", Environment.NewLine);
                }
                return rp;
            }
        }

        /// <summary>
        /// The path exactly as passed to the file constructor.
        /// </summary>
        public string FullPath { get { return this._fname; } }
        public System.DateTime FileDateUTC { get { return this._fileDateUTC; } set { this._fileDateUTC = value; } }
        public System.DateTime FileDateLocal { get { return this._fileDateLocal; } set { this._fileDateLocal = value; } }

        [XmlIgnore]
        public ImageSource ThumbNail { get { return this._thumbNail; } }
        public double Height { get { return this._Height; } set { this._Height = value; } }
        private double _Height;
        private double _Diameter;
        
        [System.NonSerialized]
        [XmlIgnore]
        private string _MaterialColorForDisplayCache;

        /// <summary>
        /// Rounds Height to one decimal and multiplies the rounded value by the static factor when
        /// that factor is between 0 and double.MaxValue. If scaling changed the value and the hide
        /// setting is 0, both are shown; a negative setting shows only the scaled value; otherwise
        /// the original is shown. Example: Height 12.34 and factor 1.1 give 12.3 and 13.5, so the
        /// text is "13.5 ( 12.3 ) ". The numbers are formatted in the current culture.
        /// </summary>
        public string HeightStringForDisplay
        {
            get
            {
                double original = Math.Round(this.Height, 1);
                double scaled = original;
                if (CurrentScaleFactorForDisplay > 0 && CurrentScaleFactorForDisplay < double.MaxValue)
                {
                    scaled = Math.Round(CurrentScaleFactorForDisplay * scaled, 1);
                }

                if (original != scaled && DentalData.Config.ApplicationSettings.NestingQueueLibraryHideScaledFlag <= 0)
                {
                    if (DentalData.Config.ApplicationSettings.NestingQueueLibraryHideScaledFlag == 0)
                    {
                        return scaled.ToString() + " ( " + original.ToString() + " ) ";
                    }
                    else return scaled.ToString();
                }
                else
                {
                    return original.ToString();
                }
            }
        }

        /// <summary>
        /// Materials collected from the "MaterialNameCAD" keys of the parts; an instance already
        /// present according to Contains is not added twice.
        /// </summary>
        private List<ConstructionMaterial> _MaterialTypesFromProjectFile = new List<ConstructionMaterial>();

        public List<ConstructionMaterial> MaterialTypesFromProjectFile
        {
            get
            {
                return _MaterialTypesFromProjectFile;
            }
            set
            {
                this._MaterialTypesFromProjectFile = value;
            }
        }
        public double Diameter
        {
            get { return this._Diameter; }
            set { this._Diameter = value; }
        }
        /// <summary>
        /// The display names joined by single spaces; "" when there are no materials.
        /// </summary>
        public string MaterialTypeStringForDisplay
        {
            get
            {
                if (_MaterialTypesFromProjectFile == null || _MaterialTypesFromProjectFile.Count == 0) return "";
                string result = "";
                foreach (ConstructionMaterial m in _MaterialTypesFromProjectFile)
                {
                    result += m.MaterialDisplayName + " ";
                }
                result = result.Trim();
                return result;
            }
        }

        /// <summary>
        /// Returns "" when there are no materials and null when colour display is switched off;
        /// otherwise it builds the string once and caches it. Values such as "---", "___", blanks
        /// or "No Color" count as no colour. Colour and selection are joined as "colour/selection",
        /// or whichever one exists is used alone, and duplicates are removed through the HashSet.
        /// Example: colour "A2" with no selection gives "A2". The cache is not cleared when
        /// MaterialTypesFromProjectFile is replaced.
        /// </summary>
        public string MaterialColorForDisplay
        {
            get
            {
                if (_MaterialTypesFromProjectFile == null || _MaterialTypesFromProjectFile.Count == 0) return "";

                if (!DentalData.Config.ApplicationSettings.NestingQueueShowColorInformation) return null;

                if (this._MaterialColorForDisplayCache != null) return this._MaterialColorForDisplayCache;

                string result = "";
                HashSet<string> hs = new HashSet<string>();
                foreach (ConstructionMaterial m in _MaterialTypesFromProjectFile)
                {
                    string color = m._MaterialColor;
                    string colorSelection = m._MaterialColorSelection;
                    if (color != null)
                    {
                        if (color.Trim('-').Trim('_').Trim().Length == 0 || color == "No Color") color = null;
                    }
                    if (colorSelection != null)
                    {
                        if (colorSelection.Trim('-').Trim('_').Trim().Length == 0 || colorSelection == "No Color") colorSelection = null;
                    }
                    string entryColor;
                    if (string.IsNullOrEmpty(color))
                    {
                        if (string.IsNullOrEmpty(colorSelection)) continue;
                        else entryColor = colorSelection;
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(colorSelection))
                        {
                            entryColor = color;
                        }
                        else
                        {
                            entryColor = color + "/" + colorSelection;
                        }
                    }
                    if (hs.Add(entryColor)) result += entryColor + " ";
                }
                result = result.Trim();
                this._MaterialColorForDisplayCache = result;
                return result;
            }
        }
        /// <summary>
        /// Checks the setting first, so MaterialColorForDisplay, and its cache, is not touched when
        /// colour display is off.
        /// </summary>
        public bool HasMaterialColorForDisplay
        {
            get
            {
                if (!DentalData.Config.ApplicationSettings.NestingQueueShowColorInformation) return false;
                return !string.IsNullOrEmpty(MaterialColorForDisplay);
            }
        }

        /// <summary>
        /// Lazy results: null means not computed yet. These fields are private, so they never reach
        /// the XML cache.
        /// </summary>
        [System.NonSerialized]
        private System.Nullable<bool> _HasExternalNestingInformation;
        [System.NonSerialized]
        private System.Nullable<bool> _IsAutoNestingPossibleUsingExternalNestingInformation;


        /// <summary>
        /// True when any part has an "ExternalImportedNesting_MaterialDescriptor" that
        /// MaterialBlockTypeProvider resolves. Null parts are reported and skipped. The result is
        /// cached after the first computation. The null checks on ProjectInfos run before the cache
        /// is consulted, so missing infos give false without storing anything.
        /// </summary>
        public bool HasExternalNestingInformation
        {
            get
            {
                if (this._ProjectInfos == null || this._ProjectInfos.PartIDs == null || this._ProjectInfos.PartInfos == null) return false;

                if (!_HasExternalNestingInformation.HasValue)
                {
                    this._HasExternalNestingInformation = false;
                    foreach (int id in _ProjectInfos.PartIDs)
                    {
                        PartOfProjectInfo pi = this._ProjectInfos[id];
                        if (pi == null)
                        {
                            DentalConfig.ErrorReporting.HandleException(new NullReferenceException("pi==null"), true);
                            continue;
                        }
						string matdesStr = null;
                        if (pi.TryGetValue("ExternalImportedNesting_MaterialDescriptor", ref matdesStr) && !string.IsNullOrEmpty(matdesStr))
						{
							if (Nesting.MaterialBlockTypeProvider.GetMaterialDescriptorByName(matdesStr) != null)
							{
								this._HasExternalNestingInformation = true;
							}
						}
                    }
                }
                return this._HasExternalNestingInformation.Value;
            }
        }

        /// <summary>
        /// Also requires that, for some part's resolved descriptor, at least one machine descriptor
        /// can calculate tool paths and does not forbid that descriptor. The break leaves only the
        /// machine loop; the true result is kept while the remaining parts are scanned.
        /// </summary>
        public bool IsAutoNestingPossibleUsingExternalNestingInformation
        {
            get
            {
                if (this._ProjectInfos == null || this._ProjectInfos.PartIDs == null || this._ProjectInfos.PartInfos == null) return false;

                if (!this.HasExternalNestingInformation) return false;

                if (!_IsAutoNestingPossibleUsingExternalNestingInformation.HasValue)
                {
                    this._IsAutoNestingPossibleUsingExternalNestingInformation = false;
                    foreach (int id in _ProjectInfos.PartIDs)
                    {
                        PartOfProjectInfo pi = this._ProjectInfos[id];
                        if (pi == null)
                        {
                            DentalConfig.ErrorReporting.HandleException(new NullReferenceException("pi==null"), true);
                            continue;
                        }
                        string matdesStr = null;
                        if (pi.TryGetValue("ExternalImportedNesting_MaterialDescriptor", ref matdesStr) && !string.IsNullOrEmpty(matdesStr))
                        {
                            MaterialBlockTypeDescriptor matdes = Nesting.MaterialBlockTypeProvider.GetMaterialDescriptorByName(matdesStr);
                            if (matdes != null)
                            {
                                foreach (MachineDescriptor md in RunCNCProcess.MachineDescriptors)
                                {
                                    if (md.ToolPathCalculationPossible && !md.IsMaterialDescriptorSettingsForbidden(matdes))
                                    {
                                        this._IsAutoNestingPossibleUsingExternalNestingInformation = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                return this._IsAutoNestingPossibleUsingExternalNestingInformation.Value;
            }
        }

        /// <summary>
        /// Timestamp string. It comes from the cache, else from the first project-info key starting
        /// with "NestingProcessorDateTime", else from the file's local write time.
        /// </summary>
        private string _NestingProcessorDateTime;
        public string NestingProcessorDateTime
        {
            get { return this._NestingProcessorDateTime; }
            set { this._NestingProcessorDateTime = value; }
        }

        /// <summary>
        /// Builds the entry for file fname under mainDirectory. A non-null
        /// loadMetaDataFromThisObject is used instead of loading the file and is not disposed here.
        /// refreshThumbnail regenerates the thumbnail and deletes the metadata cache.
        /// isTemporaryForEnqueueOnly skips the thumbnail and keeps the cache. The constructor
        /// throws when the file date comes back as DateTime.MinValue.
        /// </summary>
        public NestingQueueEntry(string mainDirectory, string fname, bool refreshThumbnail, ViewerObject loadMetaDataFromThisObject, bool isTemporaryForEnqueueOnly)
        {
			this._mainDirectory = mainDirectory;

            this._MetaDataCurrentBuildInfo = NestingQueueEntry._MetaDataCurrentBuildInfoStatic;

            this._fname = fname;
            // Strips the main directory from the file's folder. Example: main "C:\Queue\" and file
            // "C:\Queue\case1\a.stl" give the prefix "C:\Queue" and the folder "C:\Queue\case1",
            // which is cut to "\case1" and trimmed to "case1", so the relative path is
            // "case1\a.stl". When the prefix is not found, the full folder is kept.
            this._subDir = Path.GetDirectoryName(fname).Trim(new char[] { ' ', '"' });
            // Appending "\*.*" before GetDirectoryName gives the main directory without a trailing
            // separator, whether or not mainDirectory ends with one.
            string subdirPrefix = Path.GetDirectoryName(this._mainDirectory + @"\*.*").Trim(new char[] { ' ', '"' });
			
            int idx=this._subDir.ToLowerInvariant().IndexOf(subdirPrefix.ToLowerInvariant(), StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                idx += subdirPrefix.Length;
                this._subDir = this._subDir.Substring(idx);
            }

			this._subDir = this._subDir.Trim(new char[] { '\\', '/' });
            this._subDir = this._subDir.Trim(new char[] { '\\', '/' });

            this._subDir = this._subDir.Trim();

            this._relativePath = this._subDir + "\\" + Path.GetFileName(fname).Trim(new char[] { ' ', '"' });

            this._fnameWithoutExtension = Path.GetDirectoryName(fname).Trim(new char[] { ' ', '"' }) + "\\" + Path.GetFileNameWithoutExtension(fname).Trim(new char[] { ' ', '"' });
			this._fileDateUTC = System.IO.File.GetLastWriteTimeUtc(fname);
            if (System.DateTime.MinValue == this._fileDateUTC) throw new Exception("Could not get file date");
            this._fileDateLocal = System.IO.File.GetLastWriteTime(fname);

            // A temporary entry gets neither a thumbnail file nor an image.
            thumbNailFileName = isTemporaryForEnqueueOnly ? null : MaterialBlockLibraryEntry.CreateThumbnail(true, refreshThumbnail, fname, false, true, loadMetaDataFromThisObject);
            this._thumbNail = isTemporaryForEnqueueOnly ? null : MaterialBlockLibraryEntry.LoadThumbnail(thumbNailFileName);
            // A frozen ImageSource can be read from any thread, so the list UI can use it even
            // when the entry was built on another thread.
            if (this._thumbNail != null && this._thumbNail.CanFreeze) { this._thumbNail.Freeze(); }

            // Size and save name start empty; the cache or the parse path below fills them.
            this._Diameter = 0;
            this._Height = 0;
            this._saveFileName = "";

            {
                //prüfen, ob bereits MetadatenDatei vorhanden
                string metadatafname = fname + ".metaData";
                // A temporary entry must never delete an existing cache, so the refresh request is
                // dropped here.
                if (isTemporaryForEnqueueOnly) { refreshThumbnail = false; }
                // Deleting the cache here forces the parse path below.
                if (MaterialBlockLibraryEntry.NestingResetMetaData || refreshThumbnail)
                {
                    if (File.Exists(metadatafname)) { File.Delete(metadatafname); }
                }

                bool anyFileReadSuccessfully = false;
                // The cache is used only when caching is on, no forced refresh is set, both files
                // exist and the cache's write time equals the source's. The write path stamps that
                // time at the end, so any later change to the source makes the cache stale.
                if (DentalData.Config.ApplicationSettings.NestingCacheMetaData && !DentalData.Config.ApplicationSettings.NestingCacheMetaDataForceRefresh && File.Exists(fname) && File.Exists(metadatafname) && File.GetLastWriteTimeUtc(metadatafname) == File.GetLastWriteTimeUtc(fname))
                {
                    XmlSerializer xmlser = DentalConfig.ConfigBase.GetXmlSerializer(this.GetType());
                    try
                    {
                        using (Stream ds = File.OpenRead(metadatafname))
                        {
                            // The deserialized entry only carries values across; just the listed
                            // fields are copied into this instance.
                            NestingQueueEntry entry = (NestingQueueEntry)xmlser.Deserialize(ds);

                            //wenn metadaten nicht vom aktuellen Build, dann nochmal laden!
                            if (entry._MetaDataCurrentBuildInfo < NestingQueueEntry._MetaDataCurrentBuildInfoStatic)
                            {
                                anyFileReadSuccessfully = false;
                            }
                            else
                            {
                                this.MetaDataCurrentBuildInfo = entry.MetaDataCurrentBuildInfo;
                                this._ProjectInfos = entry._ProjectInfos;
                                if (this._ProjectInfos != null)
                                {
                                    // Counterpart of PrepareXmlSerialization, which is called
                                    // before the cache is written.
                                    this._ProjectInfos.FinishXmlDeserialization(); 
                                }
                                this._saveFileName = entry._saveFileName;
                                this._Diameter = entry.Diameter;
                                this._Height = entry._Height;
                                this._projectDir = entry._projectDir;
                                this._projectName = entry._projectName;
                                this._readableName = entry._readableName;
                                this._patientName = entry._patientName;
                                this._patientNameFirst = entry._patientNameFirst;
                                this._practiceName = entry._practiceName;
                                this._Status = entry._Status;
                                this._isCurrentlyUsed = entry._isCurrentlyUsed;

                                this._MaterialTypesFromProjectFile = entry._MaterialTypesFromProjectFile;
                                this._NestingConstructionGUID = entry._NestingConstructionGUID;
                                anyFileReadSuccessfully = true;
                                if (!string.IsNullOrWhiteSpace(entry.NestingProcessorDateTime))
                                {
                                    this.NestingProcessorDateTime = entry.NestingProcessorDateTime;
                                }
                            }
                        }
                    }
                    catch (System.Exception exc)
                    {
                        // Any read or format error is logged and the cache file is deleted, so it
                        // is rebuilt. anyFileReadSuccessfully stays false, so the parse path runs
                        // now.
                        System.Diagnostics.Trace.WriteLine("Exception: reading nestingqueue-metadata for:" + fname + " with: " + metadatafname + " exc:" + exc?.ToString());
                        try
                        {
                            if (System.IO.File.Exists(metadatafname))
                                System.IO.File.Delete(metadatafname);
                        }
                        catch (System.Exception) { }
                    }
                }

                // The parse path also runs when the cache lacked a construction GUID or a project
                // name.
                if (!anyFileReadSuccessfully || string.IsNullOrEmpty(this._NestingConstructionGUID) || string.IsNullOrEmpty(this._projectName))
                {
                    // The file is loaded only when no object was passed in; the finally block
                    // disposes only an object loaded here.
                    ViewerObject greenBody = loadMetaDataFromThisObject != null ? loadMetaDataFromThisObject : GreenBody.LoadFromFile(MaterialBlockLibraryEntry.tempViewer, fname, false, true);
                    try
                    {
                        this._ProjectInfos = Reconstruction.ParseProjectInfosFromFile(greenBody);

                        // An existing GUID in the project infos wins; otherwise one is calculated
                        // from the infos and the file name.
                        this._NestingConstructionGUID = Reconstruction.GetExistingNestingConstructionGUID(this._ProjectInfos);
                        if (this._NestingConstructionGUID == null)
                        {
                            this._NestingConstructionGUID = Reconstruction.CalculateNestingConstructionGUID(this._ProjectInfos, fname, true);
                        }


                        List<string> saveNames = new List<string>();
                        this._MaterialTypesFromProjectFile = new List<ConstructionMaterial>();

                        foreach (int partId in this._ProjectInfos.PartIDs)
                        {
                            PartOfProjectInfo pi = this._ProjectInfos[partId];

                            // For each key: the first key starting with "NestingProcessorDateTime"
                            // sets the timestamp, keys starting with "SaveFileName" collect
                            // distinct trimmed names without extension, and "MaterialNameCAD" adds
                            // a material with its display name, colour selection and colour. The
                            // project, patient and practice fields are filled in from the keys
                            // that match.
                            foreach (string piKey in pi.Keys)
                            {
                                string piValue = pi[piKey];
                                if (string.IsNullOrEmpty(this.NestingProcessorDateTime))
                                {
                                    if (piKey.StartsWith("NestingProcessorDateTime"))
                                    {
                                        this.NestingProcessorDateTime = piValue;
                                    }
                                }
                                if (piKey.StartsWith("SaveFileName"))
                                {
                                  string t = piValue;
                                    if (t != null && t != "")
                                    {
                                        try
                                        {
                                            t = Path.GetFileNameWithoutExtension(t); //Zusatz muss unten wieder abgeschnippelt werden
                                            t = t.Trim();
                                            if (t != "" && !saveNames.Contains(t))
                                                saveNames.Add(t);
                                        }
                                        catch (System.Exception)
                                        { }
                                    }
                                }
                                else
                                {
                                    if (piKey == "MaterialNameCAD")
                                    {
                                        string t = piValue;
                                        if (t != null && t != "")
                                        {
                                            string tB = null; pi.TryGetValue("MaterialNameCADForDisplay", ref tB);
                                            string tC = null; pi.TryGetValue("ToothColorSelection", ref tC);
                                            string tD = null; pi.TryGetValue("ToothColor", ref tD);
                                            ConstructionMaterial cm = new ConstructionMaterial(t, tB, tC, tD);
                                            if (!this._MaterialTypesFromProjectFile.Contains(cm))
                                                this._MaterialTypesFromProjectFile.Add(cm);
                                        }
                                    }

                                    if (_projectName == null || _projectName == "" && piKey.StartsWith("ProjectName")) _projectName = piValue;
                                    if (_projectDir == null || _projectDir == "" && piKey.StartsWith("ProjectDir")) _projectDir = piValue;
                                    // Only the first non-empty value for each patient or practice
                                    // key is kept across all parts.
                                    if (string.IsNullOrEmpty(this._patientName) && piKey.Equals("PatientName")) this._patientName = piValue;
                                    if (string.IsNullOrEmpty(this._patientNameFirst) && piKey.Equals("PatientNameFirst")) this._patientNameFirst = piValue;
                                    if (string.IsNullOrEmpty(this._practiceName) && piKey.Equals("PracticeName")) this._practiceName = piValue;
                                }
                            }
                        }

                        // Fallback name: the translated import prefix plus the file name without
                        // its extension.
                        if (string.IsNullOrEmpty(this._projectName)) this._projectName = DentalConfig.ConfigBase.Translation["Nesting.CAMImportProjectNamePrefix"] + Path.GetFileNameWithoutExtension(fname);
                        this._saveFileName = "";
                        this._readableName = _projectName;
                        // Joins the save names with "_" into SaveFileName. It also adds each save
                        // name, with every case-insensitive occurrence of the project name
                        // removed, to the readable name unless it is already contained. Example:
                        // project "Case7" and save name "Case7_bridge" leave "_bridge", so the
                        // readable name becomes "Case7" + "_" + "_bridge".
                        foreach (string saveName in saveNames)
                        {
                            if (_saveFileName != "")
                            {
                                _saveFileName += "_" + Path.GetFileName(saveName);
                            }
                            else _saveFileName += saveName;

                            string s = Path.GetFileNameWithoutExtension(saveName);
                            if (!string.IsNullOrEmpty(this.ProjectName))
                            {
                                while (true)
                                {
                                    int pl = s.ToLowerInvariant().IndexOf(this.ProjectName.ToLowerInvariant(), StringComparison.OrdinalIgnoreCase);
                                    if (pl < 0) break;
                                    s = s.Substring(0, pl) + (pl + this.ProjectName.Length < s.Length ? s.Substring(pl + this.ProjectName.Length) : "");
                                }
                            }
                            if (s.Length > 0 && !this.ReadableName.ToLowerInvariant().Contains(s.ToLowerInvariant()))
                            {
                                if (this._readableName != "") this._readableName += "_";
                                this._readableName += s;
                            }
                        }
                       
                        {
                            // The size comes from the XY-oriented bounding box of the object
                            // passed in, if it has vertices, or else from the file loaded as
                            // FixedReconstructions. A current scale factor other than 1 is undone,
                            // so the sizes refer to unscaled geometry: factor 1.25 turns an axis
                            // length of 5 into 4.
                            OBox3 box = OBox3.EmptyBox;
                            if (loadMetaDataFromThisObject != null && loadMetaDataFromThisObject.VertexCount > 0)
                            {
                                Reconstruction rec = loadMetaDataFromThisObject as Reconstruction;
                                box = loadMetaDataFromThisObject.GetBoundingBoxO_XY(Vec3.AxisZ);
                                if (rec != null)
                                {
                                    double curscfac = rec.ScaleFactorCurrently;
                                    if (!double.IsNaN(curscfac) && curscfac > 0.0 && curscfac != 1.0)
                                    {
                                        box = box.GetScaled(1 / curscfac);
                                    }
                                }
                            }
                            else
                            {
                                try
                                {
                                    using (FixedReconstructions rec = new FixedReconstructions(MaterialBlockLibraryEntry.tempNesting, fname))
                                    {
                                        box = rec.GetBoundingBoxO_XY(Vec3.AxisZ);
                                        double curscfac = rec.ScaleFactorCurrently;
                                        if (!double.IsNaN(curscfac) && curscfac > 0.0 && curscfac != 1.0)
                                        {
                                            box = box.GetScaled(1 / curscfac);
                                        }
                                    }
                                }
                                catch (System.Exception) { }
                            }

                            if (!box.IsEmpty)
                            {
                                // Height is twice the Z axis length and Diameter twice the larger
                                // of the first two axis lengths. Example: axis lengths 5, 3 and 4
                                // give Height 8 and Diameter 10.
                                _Height = box.GetAxis(Vec3.AxisZ).GetLength() * 2;
                                _Diameter = Math.Max(box.GetAxis(0).GetLength(), box.GetAxis(1).GetLength()) * 2;
                            }

                            // The old cache is deleted first because File.OpenWrite does not
                            // truncate an existing file, so a shorter new XML would leave stale
                            // bytes at the end.
                            if (DentalData.Config.ApplicationSettings.NestingCacheMetaData)
                            {
                                try
                                {
                                    if (File.Exists(metadatafname)) { File.Delete(metadatafname); }
                                }
                                catch (System.Exception) { }

                                XmlSerializer xmlser = DentalConfig.ConfigBase.GetXmlSerializer(this.GetType());
                                try
                                {
                                    using (Stream ds = File.OpenWrite(metadatafname))
                                    {
                                        if (_ProjectInfos != null)
                                        {
                                            _ProjectInfos.PrepareXmlSerialization();
                                        }
                                        xmlser.Serialize(ds, this);
                                    }
                                    // Copying the source's times onto the cache is what lets the
                                    // freshness check accept it on the next load.
                                    File.SetCreationTimeUtc(metadatafname, File.GetCreationTimeUtc(fname));
                                    File.SetLastWriteTimeUtc(metadatafname, File.GetLastWriteTimeUtc(fname));
                                }
                                catch (System.Exception exc)
                                {
                                    // A failed write deletes the possibly partial file, so a
                                    // broken cache is never read later.
                                    System.Diagnostics.Trace.WriteLine("Exception: writing materialblock-metadata" + exc);
                                    try
                                    {
                                        if (System.IO.File.Exists(metadatafname))
                                            System.IO.File.Delete(metadatafname);
                                    }
                                    catch (System.Exception) { }
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (loadMetaDataFromThisObject == null && greenBody != null) greenBody.Dispose();
                    }
                }
            }

            // A second search, for when neither the cache nor the parse path set the timestamp.
            if (string.IsNullOrEmpty(this.NestingProcessorDateTime))
            {
                //Aus dem ProjektInfo, Schema absuchen!
                if (this._ProjectInfos != null && this._ProjectInfos.PartIDs!=null)
                {
                    foreach (int partId in this._ProjectInfos.PartIDs)
                    {
                        PartOfProjectInfo pi = this._ProjectInfos[partId];
                        foreach (string piKey in pi.Keys)
                        {
                            string piValue = pi[piKey];
                            if (string.IsNullOrEmpty(this.NestingProcessorDateTime))
                            {
                                if (piKey.StartsWith("NestingProcessorDateTime"))
                                {
                                    this.NestingProcessorDateTime = piValue;
                                }
                            }
                        }
                    }
                }
            }
            if (_ToothNumbers == null || _ToothNumbers.Count == 0)
            {
                this.ParseToothNumbersFromProjectInfos();
            }

            // Last fallback: the file's local write time, formatted as yyyy-MM-dd_HH-mm-ss in the
            // invariant culture, so the value looks the same on every machine.
            if (string.IsNullOrEmpty(this.NestingProcessorDateTime))
            {
                string dtstr = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:yyyy-MM-dd_HH-mm-ss}", this._fileDateLocal);
                this.NestingProcessorDateTime = dtstr;
            }

            // Every load starts as marked possible, whatever state was held before.
            this._IsMarkedAsPossible = true;
        }

        /// <summary>
        /// Returns the entry itself, so a binding can reach the whole object through a property
        /// path.
        /// </summary>
        [XmlIgnore]
        public NestingQueueEntry Item { get { return this; } }


		/// <summary>
		/// Gets or sets the current scale factor for display PURPOSE ONLY. It does not do anything else!
		/// </summary>
		/// <value>The current scale factor for display.</value>
		public static double CurrentScaleFactorForDisplay = 1.0;

	}
}
