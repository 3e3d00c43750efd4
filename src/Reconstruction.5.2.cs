/*
 * Builds a reconstruction's list of parts from per-sub-object mesh metadata and exposes sorted,
 * copied and world-transformed views of it. Reco_ExtractSubObjectParts is the entry point. It
 * clears m_Parts, reads the "SubObject_*" keys indexed by sub-object number and adds one Part per
 * named entry. It then rebuilds the implant screw channel lookup and the merged attachment list,
 * and refreshes the feature line visualizer. The screw channel lookup is rebuilt from m_Parts at
 * the end of extraction, so the angulation queries return null until extraction has produced at
 * least one part. The list properties return new lists, and the global variants pass each part
 * through GetTransformed(MatrixToWorld).
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using DentalBaseDotNet;
using System.Xml.Serialization;
using System.Windows.Media.Media3D;
using DentalData;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace DentalNesting
{
	public partial class Reconstruction : ViewerObject
	{
		/// <summary>
		/// all contained teeth parts
		/// </summary>
		public List<Reconstruction.Part> TeethPartsInLocalCS
		{
			get
			{
				// Pairs each tooth part with its extended tooth number so the list can be sorted
				// by that key. Parts with tooth number 0 or an invalid number are dropped.
				List<KeyValuePair<int, Reconstruction.Part>> Teeth = new();
				if (PartsInLocalCS != null)
				{
					foreach (Reconstruction.Part part in PartsInLocalCS)
					{
						if (part.ToothNumber != 0 && ToothSorter.VALID_TOOTH_NUMBER(part.ToothNumber))
						{
							Teeth.Add(new KeyValuePair<int, Part>(ToothSorter.TOOTH_NUMBER_TO_EXTENDED(part.ToothNumber), part));
						}
					}
				}
				// Sorts ascending by subtracting the keys. List.Sort is not stable, so parts with
				// equal extended numbers may come back in any order.
				Teeth.Sort(delegate (KeyValuePair<int, Reconstruction.Part> p1, KeyValuePair<int, Reconstruction.Part> p2)
				{
					return p1.Key - p2.Key;
				});
				// Strips the sort keys, keeping the parts in ascending extended-tooth-number
				// order.
				List<Reconstruction.Part> l = new(Teeth.Count);
				for (int i = 0; i < Teeth.Count; ++i)
					l.Add(Teeth[i].Value);
				return l;
			}
		}

		/// <summary>
		/// all contained teeth parts, transformed to global cs
		/// </summary>
		public List<Reconstruction.Part> TeethPartsInGlobalCS
		{
			get
			{
				// Starts from the sorted tooth list and replaces each entry with its transformed
				// part, so the order matches TeethPartsInLocalCS.
				List<Reconstruction.Part> localParts = new List<Reconstruction.Part>(TeethPartsInLocalCS);
				for (int i = 0; i < localParts.Count; ++i)
					localParts[i] =
						localParts[i].GetTransformed(MatrixToWorld);
				return localParts;
			}
		}

		/// <summary>
		/// a copy of all contained parts
		/// </summary>
		public List<Reconstruction.Part> PartsInLocalCS
		{
			get
			{
				// A new list on each call, so callers can add or remove entries without changing
				// m_Parts.
				return new List<Reconstruction.Part>(m_Parts);
			}
		}

		/// <summary>
		/// a copy of all contained parts, transformed to global cs
		/// </summary>
		public List<Reconstruction.Part> PartsInGlobalCS
		{
			get
			{
				// Same copy as PartsInLocalCS, with each entry replaced by its
				// GetTransformed(MatrixToWorld) result.
				List<Reconstruction.Part> globalParts = new List<Reconstruction.Part>(m_Parts);
				for (int i = 0; i < globalParts.Count; ++i)
					globalParts[i] = globalParts[i].GetTransformed(MatrixToWorld);
				return globalParts;
			}
		}

		/// <summary>
		/// the build number parsed from <see cref="MergePartsEngineBuild"/>; null if not available
		/// </summary>
		public int? MergePartsEngineBuildAsInteger
		{
			get
			{
				string engineBuild = MergePartsEngineBuild;
				if (string.IsNullOrEmpty(engineBuild))
				{
					return null;
				}
				try
				{
					// The pattern is not anchored, so text may precede "Engine build"; for example
					// "Engine build 1234 (x64)" yields 1234.
					Match match = Regex.Match(engineBuild, "Engine build (\\d+).*");
					if (!match.Success || match.Groups.Count <= 1)
					{
						return null;
					}
					// A digit run too long for int makes int.Parse throw an OverflowException,
					// which the catch below turns into null.
					return int.Parse(match.Groups[1].Value, NumberFormatInfo.InvariantInfo);
				}
				catch (Exception)
				{
					return null;
				}
			}
		}

		/// <summary>
		/// the first merge parts engine build found in the sub object meta data, otherwise the global one
		/// </summary>
		public string MergePartsEngineBuild
		{
			get
			{
				// Per-sub-object keys are tried in order 0..count-1 and the first non-empty value
				// wins. With a missing or zero count, only the unsuffixed key is read.
				int? nSubObjectCount = GetMeshData_Int("SubObject_Count");
				if (nSubObjectCount.GetValueOrDefault() > 0)
				{
					for (int SubObject = 0; SubObject < nSubObjectCount.Value; ++SubObject)
					{
						string engineBuild = GetMeshData_String("SubObject_MergePartsEngineBuild_" + SubObject);
						if (!string.IsNullOrEmpty(engineBuild))
						{
							return engineBuild;
						}
					}
				}
				return GetMeshData_String("SubObject_MergePartsEngineBuild");
			}
		}

		/// <summary>
		/// Null until extraction finds a valid BridgeSplitterLastAxis; otherwise the stored local
		/// direction is mapped to world space with MultDirMatrix.
		/// </summary>
		public Vec3? BridgeSplitterDirectionGlobal
		{
			get
			{
				if (!m_BridgeSplitterDirectionLocal.HasValue) { return null; }
				return MatrixToWorld.MultDirMatrix(m_BridgeSplitterDirectionLocal.Value);
			}
		}

		/// <summary>
		/// PartsInLocalCS, but not a copy; only for internal use
		/// </summary>
		internal List<Reconstruction.Part> _Reco_ExtractSubObjectParts_DirectAccessToList
		{
			// Returns the live list, so changes go straight into m_Parts. They bypass the screw
			// channel lookup, which only _ToothIndexToImplantScrewChannelInitIfRequired rebuilds.
			get { return m_Parts; }
		}

		/// <summary>
		/// the color selection in the CAD if configured
		/// </summary>
		public string ToothColorSelection
		{
			get
			{
				return _ToothColorSelection;
			}
		}

		/// <summary>
		/// the dentine color formulation or selection; e.g. "VMK;A3,5;enamel highlights:grquam;incisal haze:---;cervical stain:be"
		/// </summary>
		public string ToothColor
		{
			get
			{
				return _ToothColor;
			}
		}

		/// <summary>
		/// this dictionary is initialized in <see cref="Reco_ExtractSubObjectParts"/>
		/// </summary>
		private void _ToothIndexToImplantScrewChannelInitIfRequired()
		{
			// The lookup is rebuilt from scratch each time. With no parts it becomes null, which
			// makes both IsScrewChannelAngulatedOfElementIndexInBridge overloads return null.
			if (m_Parts == null || m_Parts.Count == 0)
			{
				_ToothIndexToImplantScrewChannel = null;
				return;
			}

			// Maps ElementIndexInBridge to (index of the screw channel bottom part in m_Parts,
			// angulated flag). If two bottom parts share an element index, the later one
			// overwrites the earlier.
			_ToothIndexToImplantScrewChannel = new();
			for (int SubObj = 0; SubObj < m_Parts.Count; ++SubObj)
			{
				if (m_Parts[SubObj].surfaceType != SurfaceType.ImplantScrewChannelBottom)
				{
					continue;
				}

				// The screw direction is axisSecondary, falling back to axisO when axisSecondary
				// is NaN, infinite or zero.
				Vec3 ScrewDirection = (m_Parts[SubObj].axisSecondary.isNaN_Or_Infinity || m_Parts[SubObj].axisSecondary.isZeroVector) ? m_Parts[SubObj].axisO : m_Parts[SubObj].axisSecondary;
				Vec3 axisInsertion = m_Parts[SubObj].axisInsertion;
				// For unit vectors, a dot product below 0.9999 means the axes differ by more than
				// about 0.8 degrees. Opposite directions also count as angulated.
				bool CTAngulated = (ScrewDirection.Dot(axisInsertion) < 0.9999);
				if (CTAngulated)
				{
					int? MarginScrewAboveAngulatedBend_PointArraySize = GetMeshData_PointArraySize("SubObject_MarginScrewAboveAngulatedBend_" + m_Parts[SubObj].SubObjectID);
					// Without the margin point array, angulation is confirmed only through an
					// angulated body part of the same bridge element.
					if (!MarginScrewAboveAngulatedBend_PointArraySize.HasValue)
					{
						int _AngulatedBodyIndex = m_Parts.FindIndex(x =>
							x.surfaceType == SurfaceType.ImplantScrewChannelAngulatedBody &&
							x.ElementIndexInBridge == m_Parts[SubObj].ElementIndexInBridge);
						// No angulated body part for this element means the channel is treated as
						// straight.
						if (_AngulatedBodyIndex < 0)
						{
							CTAngulated = false;
						}
						else if (m_Parts[_AngulatedBodyIndex].axisO.isNaN_Or_Infinity ||
							m_Parts[_AngulatedBodyIndex].axisO.isZeroVector ||
							(
							_AngulatedBodyIndex >= 0 &&
							m_Parts[_AngulatedBodyIndex].axisO.Dot(ScrewDirection) >= 0.9999))
						{
							CTAngulated = false;
						}
					}
					else
					{
						Vec3[] MarginScrewAboveAngulatedBend;
						// With the array present, the declared size must be positive, the read
						// must succeed and the array must hold at least that many points;
						// otherwise the channel counts as straight.
						if (MarginScrewAboveAngulatedBend_PointArraySize.Value <= 0 || !GetMeshData_PointArray("SubObject_MarginScrewAboveAngulatedBend_" + m_Parts[SubObj].SubObjectID, out MarginScrewAboveAngulatedBend) || MarginScrewAboveAngulatedBend == null || MarginScrewAboveAngulatedBend.Length < MarginScrewAboveAngulatedBend_PointArraySize.Value)
						{
							CTAngulated = false;
						}
					}
				}

				// Key holds the index into m_Parts, not the SubObjectID; the two can differ
				// because unnamed sub-objects add no part.
				_ToothIndexToImplantScrewChannel[m_Parts[SubObj].ElementIndexInBridge] = new KeyValuePair<int, bool>(SubObj, CTAngulated);
			}
		}

		/// <summary>
		/// returns <see langword="true" /> if the bridge element with the given ElementIndexInBridge has an angulated implant screw<br />
		/// returns null if no information is available
		/// </summary>
		/// <param name="ElementIndexInBridge"></param>
		public bool? IsScrewChannelAngulatedOfElementIndexInBridge(int ElementIndexInBridge)
		{
			int dummy = 0;
			// Delegates to the overload and discards the sub-object index.
			return IsScrewChannelAngulatedOfElementIndexInBridge(ElementIndexInBridge, out dummy);
		}

		/// <summary>
		/// returns <see langword="true" /> if the bridge element with the given ElementIndexInBridge has an angulated implant screw<br />
		/// <paramref name="iSubObjectOfScrewChannel"/> is set to -1<br />
		/// returns null if no information is available
		/// </summary>
		/// <param name="ElementIndexInBridge"></param>
		public bool? IsScrewChannelAngulatedOfElementIndexInBridge(int ElementIndexInBridge, out int iSubObjectOfScrewChannel)
		{
			iSubObjectOfScrewChannel = -1;
			// Null both before any lookup exists and when the element has no screw channel bottom
			// part.
			if (_ToothIndexToImplantScrewChannel == null)
			{
				return null;
			}
			KeyValuePair<int, bool> pair;
			if (!_ToothIndexToImplantScrewChannel.TryGetValue(ElementIndexInBridge, out pair))
			{
				return null;
			}
			else
			{
				return pair.Value;
			}
		}

		/// <summary>
		/// all tooth numbers contain by the parts
		/// </summary>
		public int[] ToothNumbers
		{
			get
			{
				// Collects distinct tooth numbers in first-seen order. Returns null, not an empty
				// array, when there are no parts.
				if (m_Parts != null && m_Parts.Count > 0)
				{
					List<int> l = new List<int>();
					foreach (Part part in m_Parts)
					{
						if (part.ToothNumbers != null)
						{
							foreach (int n in part.ToothNumbers)
							{
								if (!l.Contains(n))
								{
									l.Add(n);
								}
							}
						}
					}
					return l.ToArray();
				}
				return null;
			}
		}

		/// <summary>
		/// Re-reads all parts from mesh metadata. With reloadSettingsValues, it also reloads the
		/// values kept on the reconstruction: support-to-preparation permission, construction
		/// materials, tooth colors, material stamp-out distance and reconstruction ID.
		/// </summary>
		public void Reco_ExtractSubObjectParts(bool reloadSettingsValues)
		{
			if (reloadSettingsValues)
			{
				// Reset to -1 so that the loop below takes the ID of the first sub-object that has
				// one.
				_UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile = -1;
				RecoverReconstructionMetaDataAfterLoadingFromSubObjects(true);
			}
			else
			{
				RecoverReconstructionMetaDataAfterLoadingFromSubObjects(false);
			}

			// Parts and the screw lookup are cleared before reading; the lookup is rebuilt near
			// the end once m_Parts is final.
			m_Parts.Clear();
			_ToothIndexToImplantScrewChannel = null;

			// ApplyTransformationToMesh runs first whenever MatrixToWorld is not the identity.
			if (!MatrixToWorld.isEqual(Matrix4.Identity)) { ApplyTransformationToMesh(); }

			int? nSubObjectCount = GetMeshData_Int("SubObject_Count");

			// Unsuffixed keys are read first; inside the loop, per-sub-object keys only fill
			// values that are still empty, and the first non-empty one wins.
			_NestingDataImportWarningString = GetMeshData_String("SubObject_DataImportWarnings");
			_NestingDataImportType = GetMeshData_String("SubObject_DataImportType");
			_NestingDataImportInfo = GetMeshData_String("SubObject_DataImportInfo");

			m_BridgeSplitterDirectionLocal = null;

			// Records whether AllowSupportToPreparationArea came from metadata. A stored value >=
			// 0 is used (> 0 means true); a missing value maps to -1 and is ignored.
			bool _wasSetFromFileMeta = false;
			if (reloadSettingsValues)
			{
				int? _i = GetMeshData_Int("SubObject_AllowSupportToPreparationArea");
				int _allowSupportToPreparationArea = _i ?? -1;
				if (_allowSupportToPreparationArea >= 0)
				{
					AllowSupportToPreparationArea = _allowSupportToPreparationArea > 0;
					_wasSetFromFileMeta = true;
				}

				// The material list is rebuilt. An entry is added only when its selection is
				// non-empty and an equal ConstructionMaterial is not already present.
				_ConstructionMaterialTypesFromProjectFile = new();
				_ToothColor = GetMeshData_String("SubObject_ToothColor");
				_ToothColorSelection = GetMeshData_String("SubObject_ToothColorSelectionInCAD");
				string _ConstructionMaterialSelection = GetMeshData_String("SubObject_MaterialNameCAD");
				string _ConstructionMaterialType = GetMeshData_String("SubObject_MaterialNameCADForDisplay");
				ConstructionMaterial _NewCm = new(_ConstructionMaterialSelection, _ConstructionMaterialType, _ToothColor, _ToothColorSelection);
				if (_ConstructionMaterialSelection != null && _ConstructionMaterialSelection != "" && !_ConstructionMaterialTypesFromProjectFile.Contains(_NewCm))
				{
					_ConstructionMaterialTypesFromProjectFile.Add(_NewCm);
				}
			}
			// NaN marks "not found yet"; the first per-sub-object value found is applied after the
			// loop.
			double _fMaterialStampOutDistance = double.NaN;

			if (nSubObjectCount != null && nSubObjectCount > 0)
			{
				for (int SubObject = 0; SubObject < nSubObjectCount; ++SubObject)
				{
					if (string.IsNullOrEmpty(_NestingDataImportWarningString))
					{
						_NestingDataImportWarningString = GetMeshData_String("SubObject_DataImportWarnings_" + SubObject);
					}
					if (string.IsNullOrEmpty(_NestingDataImportType))
					{
						_NestingDataImportType = GetMeshData_String("SubObject_DataImportType_" + SubObject);
					}
					if (string.IsNullOrEmpty(_NestingDataImportInfo))
					{
						_NestingDataImportInfo = GetMeshData_String("SubObject_DataImportInfo_" + SubObject);
					}

					Part m_SubObject_CurrentParsed = new();

					if (reloadSettingsValues)
					{
						// Sub-object 0 is always read, so its value overrides the global key.
						// Later sub-objects are read only while no value has been found. Example:
						// global 0, sub-object 0 value 1, sub-object 1 value 0 gives true.
						if (SubObject == 0 || !_wasSetFromFileMeta)
						{
							int _allowSupportToPreparationArea = GetMeshData_Int("SubObject_AllowSupportToPreparationArea_" + SubObject) ?? -1;
							if (_allowSupportToPreparationArea >= 0)
							{
								AllowSupportToPreparationArea = _allowSupportToPreparationArea > 0;
								_wasSetFromFileMeta = true;
							}
						}

						if (_UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile < 0)
						{
							// A missing key leaves the current value, so the ID stays -1 until
							// some sub-object provides one.
							this._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile = GetMeshData_Int("SubObject_NID_" + SubObject) ?? this._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile;
						}

						if (double.IsNaN(_fMaterialStampOutDistance))
						{
							_fMaterialStampOutDistance = GetMeshData_Double("SubObject_MaterialStampOutDistance_" + SubObject) ?? double.NaN;
						}

						if (string.IsNullOrEmpty(_ToothColor))
						{
							_ToothColor = GetMeshData_String("SubObject_ToothColor_" + SubObject);
						}
						if (string.IsNullOrEmpty(_ToothColorSelection))
						{
							_ToothColorSelection = GetMeshData_String("SubObject_ToothColorSelectionInCAD_" + SubObject);
						}
						string _ConstructionMaterialSelection = GetMeshData_String("SubObject_MaterialNameCAD_" + SubObject);
						string _ConstructionMaterialType = GetMeshData_String("SubObject_MaterialNameCADForDisplay_" + SubObject);
						ConstructionMaterial _Cm = new (_ConstructionMaterialSelection, _ConstructionMaterialType, _ToothColor, _ToothColorSelection);
						if (_ConstructionMaterialSelection != null && _ConstructionMaterialSelection != "" && !_ConstructionMaterialTypesFromProjectFile.Contains(_Cm))
						{
							_ConstructionMaterialTypesFromProjectFile.Add(_Cm);
						}
					}

					// SubObjectID is the metadata index even when earlier sub-objects were
					// skipped, so it may differ from the part's position in m_Parts.
					m_SubObject_CurrentParsed.SubObjectID = SubObject;

					m_SubObject_CurrentParsed.name = GetMeshData_String("SubObject_Name_" + SubObject);
					// A sub-object without a name is skipped entirely and adds no part.
					if (m_SubObject_CurrentParsed.name != null)
					{
						m_SubObject_CurrentParsed.box = new OBox3(GetMeshData_ABox3("SubObject_ABox_" + SubObject) ?? ABox3.EmptyBox);
						// An oriented box, when present, replaces the axis-aligned one; with
						// neither, the box stays empty and is filled in further down.
						m_SubObject_CurrentParsed.box = GetMeshData_OBox3("SubObject_OBox_" + SubObject) ?? m_SubObject_CurrentParsed.box;
						m_SubObject_CurrentParsed.centerOfGravity = GetMeshData_Point("SubObject_CenterOfGravity_" + SubObject, false) ?? Vec3.NaN;

						int? _isWaxupBottom = GetMeshData_Int("SubObject_IsWaxupBottom_" + SubObject);
						if ((_isWaxupBottom ?? 0) > 0)
						{
							m_SubObject_CurrentParsed.HasWaxupBottom = true;
						}

						m_SubObject_CurrentParsed.axisM = GetMeshData_Direction("SubObject_AxisM_" + SubObject, false) ?? Vec3.Zero;
						m_SubObject_CurrentParsed.axisB = GetMeshData_Direction("SubObject_AxisB_" + SubObject, false) ?? Vec3.Zero;
						m_SubObject_CurrentParsed.axisO = GetMeshData_Direction("SubObject_AxisO_" + SubObject, false) ?? Vec3.Zero;
						m_SubObject_CurrentParsed.axisInsertion = GetMeshData_Direction("SubObject_AxisInsertion_" + SubObject, false) ?? Vec3.Zero;
						m_SubObject_CurrentParsed.axisInsertionForBridge = GetMeshData_Direction("SubObject_AxisInsertionForBridge_" + SubObject, false) ?? Vec3.Zero;
						m_SubObject_CurrentParsed.axisSecondary = GetMeshData_Direction("SubObject_AxisSecondary_" + SubObject, false) ?? Vec3.Zero;

						Vec3 BridgeSplitterLastAxis = GetMeshData_Direction("SubObject_BridgeSplitterLastAxis_" + SubObject, false) ?? Vec3.Zero;
						// A valid splitter axis may replace axisInsertionForBridge, depending on
						// configuration. The first valid one also becomes the reconstruction's
						// bridge splitter direction.
						if (!BridgeSplitterLastAxis.isNaN_Or_Infinity && !BridgeSplitterLastAxis.isZeroVector)
						{
							if (Config.ApplicationSettings.BridgeSplitAxisIsMainAxisInNesting)
							{
								m_SubObject_CurrentParsed.axisInsertionForBridge = BridgeSplitterLastAxis;
							}
							if(!m_BridgeSplitterDirectionLocal.HasValue)
							{
								m_BridgeSplitterDirectionLocal = BridgeSplitterLastAxis;
							}
						}

						int? _SurfaceTypeParsed = GetMeshData_Int("SubObject_SurfaceType_" + SubObject);
						// A missing surface type becomes 0 through the short cast.
						m_SubObject_CurrentParsed.surfaceType = (SurfaceType)(short)(_SurfaceTypeParsed ?? 0);

						int? _nToothNumberParsed = GetMeshData_Int("SubObject_ToothNumber_" + SubObject);
						m_SubObject_CurrentParsed.ToothNumber = _nToothNumberParsed ?? 0;

						List<int> _ToothNumbersParsed = new();
						// This key has no sub-object suffix, so every part gets the same list,
						// plus its own ToothNumber. Empty, non-numeric and non-positive entries
						// and duplicates are dropped: "11,12,,x,12" with ToothNumber 13 gives
						// [11,12,13].
						string _ToothNumbersString = GetMeshData_String("SubObject_ToothNumbers");
						if (!string.IsNullOrWhiteSpace(_ToothNumbersString))
						{
							foreach (string strToothNumber in _ToothNumbersString.Split(',', StringSplitOptions.None))
							{
								int TMName;
								if (strToothNumber.Length > 0 && int.TryParse(strToothNumber, out TMName) && TMName > 0)
								{
									if (!_ToothNumbersParsed.Contains(TMName))
									{
										_ToothNumbersParsed.Add(TMName);
									}
								}
							}
						}
						if (m_SubObject_CurrentParsed.ToothNumber > 0)
						{
							if (!_ToothNumbersParsed.Contains(m_SubObject_CurrentParsed.ToothNumber))
							{
								_ToothNumbersParsed.Add(m_SubObject_CurrentParsed.ToothNumber);
							}
						}

						m_SubObject_CurrentParsed.ToothNumbers = _ToothNumbersParsed.ToArray();

						// For screw channel bottoms, a valid stored screw direction replaces
						// axisO.
						if (m_SubObject_CurrentParsed.surfaceType == SurfaceType.ImplantScrewChannelBottom)
						{
							Vec3 ImplantScrewDirection = GetMeshData_Direction("SubObject_ImplantScrewDirection_" + SubObject, false) ?? Vec3.Zero;
							if (!ImplantScrewDirection.isNaN_Or_Infinity && !ImplantScrewDirection.isZeroVector)
							{
								m_SubObject_CurrentParsed.axisO = ImplantScrewDirection;
							}

							// A valid angulated start point becomes the part's centerOfGravity.
							Vec3 ImplantScrewStart = GetMeshData_Point("SubObject_ScrewChannelStartAngulated_" + SubObject, false) ?? Vec3.NaN;
							if (!ImplantScrewStart.isNaN_Or_Infinity)
							{
								m_SubObject_CurrentParsed.centerOfGravity = ImplantScrewStart;
							}
							ImplantScrewStart = GetMeshData_Point("SubObject_ScrewChannelStart_" + SubObject, false) ?? Vec3.NaN;
							if (!ImplantScrewStart.isNaN_Or_Infinity)
							{
								m_SubObject_CurrentParsed.centerOfBottom = ImplantScrewStart;
							}
						}

						int? _ElementIndexInBridge = GetMeshData_Int("SubObject_ElementIndexInBridge_" + SubObject);
						m_SubObject_CurrentParsed.ElementIndexInBridge = _ElementIndexInBridge ?? 0;

						// centerOfBottom comes from its own key first. If that is missing, screw
						// channel bottoms try ImplantScrewCenterBottom, which also fills a missing
						// centerOfGravity. Otherwise centerOfBottom copies centerOfGravity, which
						// may itself still be NaN here.
						m_SubObject_CurrentParsed.centerOfBottom = GetMeshData_Point("SubObject_CenterOfBottom_" + SubObject, false) ?? Vec3.NaN;
						if (m_SubObject_CurrentParsed.centerOfBottom.isNaN_Or_Infinity)
						{
							if (m_SubObject_CurrentParsed.surfaceType == SurfaceType.ImplantScrewChannelBottom)
							{
								Vec3 ImplantScrewCenterBottom = GetMeshData_Point("SubObject_ImplantScrewCenterBottom_" + SubObject, false) ?? Vec3.NaN;
								if (!ImplantScrewCenterBottom.isNaN_Or_Infinity)
								{
									m_SubObject_CurrentParsed.centerOfBottom = ImplantScrewCenterBottom;
									if (m_SubObject_CurrentParsed.centerOfGravity.isNaN_Or_Infinity)
									{
										m_SubObject_CurrentParsed.centerOfGravity = ImplantScrewCenterBottom;
									}
								}
							}
							if (m_SubObject_CurrentParsed.centerOfBottom.isNaN_Or_Infinity)
							{
								m_SubObject_CurrentParsed.centerOfBottom = m_SubObject_CurrentParsed.centerOfGravity;
							}
						}

						// A missing centerOfGravity becomes the box center. An empty box is first
						// replaced by the reconstruction's BoundingBoxO brought into local
						// coordinates with MatrixFromWorld.
						if (m_SubObject_CurrentParsed.centerOfGravity.isNaN_Or_Infinity)
						{
							if (m_SubObject_CurrentParsed.box.IsEmpty)
							{
								m_SubObject_CurrentParsed.box = this.BoundingBoxO.GetTransformed(MatrixFromWorld);
							}
							m_SubObject_CurrentParsed.centerOfGravity = m_SubObject_CurrentParsed.box.Center;
						}
						else if (m_SubObject_CurrentParsed.box.IsEmpty)
						{
							// With a known center but no box, a small box is built around the
							// center with axis vectors of length 0.1.
							m_SubObject_CurrentParsed.box = new OBox3(m_SubObject_CurrentParsed.centerOfGravity, Vec3.AxisX * 0.1, Vec3.AxisY * 0.1, Vec3.AxisZ * 0.1);
						}
						m_SubObject_CurrentParsed.projectName = GetMeshData_String("SubObject_ProjectName_" + SubObject);
						m_SubObject_CurrentParsed.projectDir = GetMeshData_String("SubObject_ProjectDir_" + SubObject);
						m_SubObject_CurrentParsed.saveFileName = GetMeshData_String("SubObject_SaveFileName_" + SubObject);
						m_SubObject_CurrentParsed.typeString = GetMeshData_String("SubObject_TypeString_" + SubObject);

						if (!string.IsNullOrEmpty(m_SubObject_CurrentParsed.typeString))
						{
							try
							{
								ToothPartType result;
								// Enum.TryParse does not throw on unknown text; a failed parse
								// just leaves ToothPartType unset.
								if (Enum.TryParse(m_SubObject_CurrentParsed.typeString, out result))
								{
									m_SubObject_CurrentParsed.ToothPartType = result;
								}
							}
							catch (Exception) { }
						}

						m_SubObject_CurrentParsed.recoTypeString = GetMeshData_String("SubObject_ReconstructionTypeString_" + SubObject);
						// typeString and recoTypeString fill each other when one of them is empty.
						if (string.IsNullOrEmpty(m_SubObject_CurrentParsed.typeString))
						{
							m_SubObject_CurrentParsed.typeString = m_SubObject_CurrentParsed.recoTypeString;
						}
						else if (string.IsNullOrEmpty(m_SubObject_CurrentParsed.recoTypeString))
						{
							m_SubObject_CurrentParsed.recoTypeString = m_SubObject_CurrentParsed.typeString;
						}

						int? nRecoType_Nullable = GetMeshData_Int("SubObject_ReconstructionType_" + SubObject);
						m_SubObject_CurrentParsed.recoType = nRecoType_Nullable ?? 0;

						m_SubObject_CurrentParsed.NestingProcessorDateTime = GetMeshData_String("SubObject_NestingProcessorDateTime_" + SubObject);
						m_SubObject_CurrentParsed.NestingQueueFileName = GetMeshData_String("SubObject_NestingQueueFileName_" + SubObject);

						// For recoType 48, the axes are unified according to typeString.
						// "ProstheticBasePocket" takes all axes from axisInsertion.
						// "ProstheticTooth" uses Z or axisO as insertion, depending on
						// configuration.
						if (m_SubObject_CurrentParsed.recoType == 48)
						{
							if (m_SubObject_CurrentParsed.typeString == "ProstheticBasePocket")
							{
								m_SubObject_CurrentParsed.axisO = m_SubObject_CurrentParsed.axisInsertion;
								m_SubObject_CurrentParsed.axisSecondary = m_SubObject_CurrentParsed.axisInsertion;
								m_SubObject_CurrentParsed.axisInsertionForBridge = m_SubObject_CurrentParsed.axisInsertion;
							}
							else if (m_SubObject_CurrentParsed.typeString == "ProstheticTooth")
							{
								if (Config.ApplicationSettings.NestingTotalProsthesisTeethMillFromAxisZ)
								{
									m_SubObject_CurrentParsed.axisInsertion = Vec3.AxisZ;
									m_SubObject_CurrentParsed.axisSecondary = m_SubObject_CurrentParsed.axisO;
								}
								else
								{
									m_SubObject_CurrentParsed.axisInsertion = m_SubObject_CurrentParsed.axisO;
									m_SubObject_CurrentParsed.axisSecondary = m_SubObject_CurrentParsed.axisO;
								}
								m_SubObject_CurrentParsed.axisInsertionForBridge = m_SubObject_CurrentParsed.axisInsertion;
							}
						}
						if(m_SubObject_CurrentParsed.recoType == 58 && Config.ApplicationSettings.NestingPreManufacturedDentureIgnorePreparationAxis)
						{
							// Each axis is snapped to +Z or -Z by the sign of its z component. A z
							// of exactly 0 gives Math.Sign 0 and so a zero vector.
							m_SubObject_CurrentParsed.axisO = Vec3.AxisZ * Math.Sign(m_SubObject_CurrentParsed.axisO.z);
							m_SubObject_CurrentParsed.axisInsertion = Vec3.AxisZ * Math.Sign(m_SubObject_CurrentParsed.axisInsertion.z);
							m_SubObject_CurrentParsed.axisInsertionForBridge = Vec3.AxisZ * Math.Sign(m_SubObject_CurrentParsed.axisInsertionForBridge.z);
						}

						m_Parts.Add(m_SubObject_CurrentParsed);
					}
				}
				// Both fix-ups run on the complete part list, before the occlusal flags are
				// derived from it.
				ElementIndexInBridgeWorkaroundFix();
				ConstructionInfoDataImporterFix();

				// Sets HasRelevantAxisOcclusal for three cases. First, emergency channels of
				// recoType 17 with no cylinder side part in the same element. Second, those of
				// recoType 10 with no center of gravity part in the same element. Third, every
				// cylinder side, center of gravity or DataImporterLab part. The changed part is
				// written back into the list.
				for (int i = 0; i < m_Parts.Count; ++i)
				{
					Part part = m_Parts[i];
					if (part.surfaceType == SurfaceType.ScanbodyEmergencyChannel)
					{
						if (part.recoType == 17)
						{
							if (!m_Parts.Any(p => p.ElementIndexInBridge == part.ElementIndexInBridge && p.surfaceType == SurfaceType.ScanbodyCylinderSide))
							{
								part.HasRelevantAxisOcclusal = true;
								m_Parts[i] = part;
							}
						}
						else if (part.recoType == 10 && !m_Parts.Any(p => p.ElementIndexInBridge == part.ElementIndexInBridge && p.surfaceType == SurfaceType.ScanbodyCenterOfGravity))
						{
							part.HasRelevantAxisOcclusal = true;
							m_Parts[i] = part;
						}
					}
					else if (part.surfaceType == SurfaceType.ScanbodyCylinderSide ||
						part.surfaceType == SurfaceType.ScanbodyCenterOfGravity ||
						(part.ToothPartType.HasValue && part.ToothPartType.Value == ToothPartType.DataImporterLab))
					{
						part.HasRelevantAxisOcclusal = true;
						m_Parts[i] = part;
					}
				}
			}
			else if (reloadSettingsValues)
			{
				// Without sub-objects, the reconstruction ID comes from the nesting ID key
				// instead.
				this._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile = GetMeshData_Int(MetaDataBeforeWriting_strNestingID) ?? this._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile;
			}

			if (reloadSettingsValues)
			{
				// The stamp-out distance is applied only when some sub-object provided one.
				if (!double.IsNaN(_fMaterialStampOutDistance))
				{
					SetMaterialEmptySpace(_fMaterialStampOutDistance, 0.0);
				}

				// Without a metadata value, the nesting parameter decides: above 0 means true,
				// while NaN or <= 0 means false.
				if (!_wasSetFromFileMeta)
				{
					double AllowSupportToPreparationAreaByDefault = this.Nesting.GetNestingParameterOrDefault(NestingParam.AllowSupportToPreparationAreaByDefault);
					if (!double.IsNaN(AllowSupportToPreparationAreaByDefault) && AllowSupportToPreparationAreaByDefault > 0.0)
					{
						AllowSupportToPreparationArea = true;
					}
					else
					{
						AllowSupportToPreparationArea = false;
					}
				}

				if (Config.ApplicationSettings.NestingPartialFrameworkAlwaysAllowSupportsBelowMargin)
				{
					// Any partial framework part marks the setting as overridden, but forces it to
					// true only when metadata did not set it.
					if (m_Parts.Any(p => p.IsPartialFrameworkPart))
					{
						this._AllowSupportToPreparationAreaIsOverriddenByRecoOrPartType = true;
						if (!_wasSetFromFileMeta) { AllowSupportToPreparationArea = true; }
					}
				}
			}

			// Must run after m_Parts is final, because it stores indices into that list.
			_ToothIndexToImplantScrewChannelInitIfRequired();

			int? MergedAttachment_Count = GetMeshData_Int("MergedAttachment_Count");
			// A missing count sets the attachment list to null. A present count, even 0, reuses
			// and clears the list.
			if (MergedAttachment_Count != null)
			{
				if (m_MergedAttachmentsInLocalCS == null) { m_MergedAttachmentsInLocalCS = new(); } else { m_MergedAttachmentsInLocalCS.Clear(); }
				for (int iMergedAttachment = 0; iMergedAttachment < MergedAttachment_Count; ++iMergedAttachment)
				{
					string AttPropName = "MergedAttachment_" + iMergedAttachment + "_";
					MergedAttachment _ma = new();
					_ma.AxisX = GetMeshData_Direction(AttPropName + "AxisXOnLoad", false) ?? Vec3.Zero;
					_ma.AxisY = GetMeshData_Direction(AttPropName + "AxisYOnLoad", false) ?? Vec3.Zero;
					_ma.AxisZ = GetMeshData_Direction(AttPropName + "AxisZOnLoad", false) ?? Vec3.Zero;
					// Attachments with an unusable AxisZ are skipped, and Number keeps the
					// metadata index, so numbers may have gaps.
					if (!_ma.AxisZ.isNaN_Or_Infinity && !_ma.AxisZ.isZeroVector)
					{
						_ma.Number = iMergedAttachment;
						_ma.Center = GetMeshData_Point(AttPropName + "CenterOnLoad", false) ?? Vec3.NaN;
						_ma.Zero = GetMeshData_Point(AttPropName + "ZeroOnLoad", false) ?? Vec3.NaN;
						_ma.BoundingBox = GetMeshData_OBox3(AttPropName + "OBoxOnLoad") ?? OBox3.EmptyBox;
						int? Subtract = GetMeshData_Int(AttPropName + "Subtract");
						// Subtract and IsAttachmentBoltType are read as int first, then parsed
						// from a string value when the int read gives nothing.
						if (!Subtract.HasValue)
						{
							string SubtractString = GetMeshData_String(AttPropName + "Subtract");
							if (!string.IsNullOrEmpty(SubtractString))
							{
								int _val = 0;
								if (int.TryParse(SubtractString, out _val)) { Subtract = _val; }
							}
						}
						int? IsAttachmentBoltType = GetMeshData_Int(AttPropName + "IsAttachmentBoltType");
						if (!IsAttachmentBoltType.HasValue)
						{
							string IsAttachmentBoltTypeString = GetMeshData_String(AttPropName + "IsAttachmentBoltType");
							if (!string.IsNullOrEmpty(IsAttachmentBoltTypeString))
							{
								int _val = 0;
								if (int.TryParse(IsAttachmentBoltTypeString, out _val)) { IsAttachmentBoltType = _val; }
							}
						}
						_ma.IsAttachmentBoltType = IsAttachmentBoltType;
						int? IsTextAttachmentInt = GetMeshData_Int(AttPropName + "IsTextAttachment");
						if (IsTextAttachmentInt.HasValue)
						{
							// Only a stored value of exactly 1 marks a text attachment.
							_ma.IsTextAttachment = IsTextAttachmentInt.GetValueOrDefault(0) == 1;
						}
						if (_ma.IsTextAttachment == true)
						{
							_ma.Text = GetMeshData_String(AttPropName + "Text");
						}
						// With Subtract known, any non-zero value means true. When only the bolt
						// type is known, Subtract has no value, so GetValueOrDefault gives 0 and
						// Subtract is set to false.
						if (Subtract.HasValue)
						{
							_ma.Subtract = Subtract.GetValueOrDefault(0) != 0;
						}
						else if(IsAttachmentBoltType.HasValue)
						{
							_ma.Subtract = Subtract.GetValueOrDefault(0) != 0;
						}
						_ma.Filename = GetMeshData_String(AttPropName + "Filename");
						_ma.FileHashSHA = GetMeshData_String(AttPropName + "FileHashSHA");
						_ma.Matrix = GetMeshData_Matrix4(AttPropName + "MatrixOnLoad") ?? Matrix4.Zero;
						// An attachment is kept only with a valid CenterForDisplay. It also needs
						// either text attachment status or a non-zero, finite matrix; a missing
						// matrix reads as Matrix4.Zero and rejects non-text attachments.
						if (!_ma.CenterForDisplay.isNaN_Or_Infinity && (_ma.IsTextAttachment==true || (!_ma.Matrix.isNaN_Or_Infinity && !_ma.Matrix.isZero)))
						{
							m_MergedAttachmentsInLocalCS.Add(_ma);
						}
					}
				}
			}
			else
			{
				m_MergedAttachmentsInLocalCS = null;
			}

			// Temporary hidden nestings skip the visualizer update; the short name is updated
			// either way.
			if (!this.Nesting.IsTemporaryHiddenNesting)
			{
				UpdateFeatureLineVisualizer(true);
			}
			UpdateNameShort();
		}

		public bool ShowFeatureLineVisualizer
		{
			get
			{
				// An unset backing value reads as false.
				return _ShowFeatureLineVisualizer ?? false;
			}
			set
			{
				// Using !value for an unset backing value makes the first assignment always count
				// as a change. The visualizer is also rebuilt when its existence does not match
				// the requested state, even if the flag is unchanged.
				if (
					(_ShowFeatureLineVisualizer ?? !value) != value
					|| (value && m_FeatureLineVisualizer == null)
					|| (!value && m_FeatureLineVisualizer != null)
					)
				{
					_ShowFeatureLineVisualizer = value;
					UpdateFeatureLineVisualizer(true);
				}
			}
		}
	}
}
