/*
 * Exposes derived views of a reconstruction's parts. A map from bridge element index to
 * screw-channel part index and an angulation flag is built from m_Parts and GetMeshData_* lookups,
 * then answered by the IsScrewChannelAngulated queries. Tooth-part lists are sorted by extended
 * tooth number, and the world-space variants pass each part through GetTransformed(MatrixToWorld).
 * Patient and practice strings are gathered per sub-object, and the merge engine build number is
 * parsed out of mesh data. The query methods return null until the map has been built by the init
 * method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using System.Security.Cryptography;
using System.Windows.Media.Media3D;
using System.Text.RegularExpressions;
using DentalData;
using DentalConfig.Extensions;

namespace DentalNesting
{
    //object describing single object: bridge or tooth
    public partial class Reconstruction : ViewerObject
    {

        /// <summary>
        /// Replaces the whole map on every call. Only parts whose surfaceType is
        /// OriginalScrewChannel get an entry, keyed by ElementIndexInBridge and holding the part's
        /// index in m_Parts plus the angulation flag.
        /// </summary>
        private void _ToothIndexToImplantScrewChannelInitIfRequired()
        {
            // With no parts the map is set to null rather than left empty, so every later query
            // returns null instead of false.
            if(m_Parts == null || m_Parts.Count == 0)
            {
                _ToothIndexToImplantScrewChannel = null;
                return;
            }

            _ToothIndexToImplantScrewChannel = new Dictionary<int, KeyValuePair<int, bool>>();
            
            for (int i = 0; i < m_Parts.Count; i++)
            {
                if (m_Parts[i].surfaceType == DentalBaseDotNet.SurfaceType.OriginalScrewChannel)
                {
                    // A NaN, infinite or zero secondary axis is replaced by axisO, so the dot
                    // product below always uses a usable axis.
                    Vec3 axisSecondary = (m_Parts[i].axisSecondary.isNaN_Or_Infinity || m_Parts[i].axisSecondary.isZeroVector) ? m_Parts[i].axisO : m_Parts[i].axisSecondary;
                    Vec3 axisInsertion = m_Parts[i].axisInsertion;

                    // A dot product below 0.9999 marks the channel as angled. For unit axes 1
                    // degree apart, cos is about 0.99985, which is below 0.9999 and so counts as
                    // angled; the cutoff sits near 0.81 degrees.
                    bool bIsScrewAngled = axisSecondary.Dot(axisInsertion) < 0.9999;
                    if(bIsScrewAngled)
                    {
                        // The size of a margin array stored per sub-object confirms the
                        // angulation. A null result sends the code to the fallback check against
                        // the element's margin part.
                        int? SubObjSizeOfMarginSurf = GetMeshData_PointArraySize("SubObject_MarginScrewAboveAngulatedBend_" + m_Parts[i].SubObjectID.ToString());
                        if(SubObjSizeOfMarginSurf == null)
                        {
                            // sub-obj has no corresponding MarginScrewAboveAngulatedBend subobj
                            int iAdjacentMarginSubObj = m_Parts.FindIndex((x) => x.surfaceType == DentalBaseDotNet.SurfaceType.OriginalMargin && x.ElementIndexInBridge == m_Parts[i].ElementIndexInBridge);
                            // If the element has no margin part, the channel is treated as
                            // straight.
                            if (iAdjacentMarginSubObj < 0)
                                bIsScrewAngled = false;
                            else
                            {
                                // The margin axis must be finite and non-zero before it is
                                // compared; otherwise the channel counts as straight.
                                if (!m_Parts[iAdjacentMarginSubObj].axisO.isNaN_Or_Infinity && !m_Parts[iAdjacentMarginSubObj].axisO.isZeroVector)
                                    bIsScrewAngled = m_Parts[iAdjacentMarginSubObj].axisO.Dot(axisSecondary) < 0.9999;
                                else bIsScrewAngled = false;
                            }
                        }
                        else
                        {
                            // An empty stored margin array clears the flag, while a positive size
                            // keeps the angled result from the dot product.
                            if (SubObjSizeOfMarginSurf <= 0) bIsScrewAngled = false;
                        }
                    }
                    // The indexer overwrites an existing entry, so if two screw-channel parts
                    // share an element index, the later part in m_Parts wins.
                    _ToothIndexToImplantScrewChannel[m_Parts[i].ElementIndexInBridge] = new KeyValuePair<int, bool>(i, bIsScrewAngled);
                }
            }
        }

        /// <summary>
        /// Convenience overload that discards the sub-object index.
        /// </summary>
        public bool? IsScrewChannelAngulatedOfElementIndexInBridge(int ElementIndexInBridge)
        {
            int iSubObject;
            return IsScrewChannelAngulatedOfElementIndexInBridge(ElementIndexInBridge, out iSubObject);
        }

        /// <summary>
        /// Returns null when the map was never built or when the element has no screw channel. In
        /// both cases the out index stays -1.
        /// </summary>
        public bool? IsScrewChannelAngulatedOfElementIndexInBridge(int ElementIndexInBridge, out int iSubObjectOfScrewChannel)
        {
            iSubObjectOfScrewChannel = -1;
            if (_ToothIndexToImplantScrewChannel == null)
                return null;

            KeyValuePair<int, bool> subObjectIndex_AngularInfo_Tuple;
            if (!_ToothIndexToImplantScrewChannel.TryGetValue(ElementIndexInBridge, out subObjectIndex_AngularInfo_Tuple))
                return null;

            iSubObjectOfScrewChannel = subObjectIndex_AngularInfo_Tuple.Key;
            return subObjectIndex_AngularInfo_Tuple.Value;
        }

        public List<Part> TeethPartsInLocalCS
        {
            get
            {
                // Parts whose ToothNumber is 0 or fails VALID_TOOTH_NUMBER are dropped. The others
                // are keyed by TOOTH_NUMBER_TO_EXTENDED so that sorting follows that numbering
                // rather than the raw tooth number.
                List<KeyValuePair<int, Part>> listPartsWithKeys = new List<KeyValuePair<int, Part>>();

                if (this.PartsInLocalCS != null)
                {
                    foreach (Part rPart in PartsInLocalCS)
                    {
                        if (rPart.ToothNumber != 0
                            && ToothSorter.VALID_TOOTH_NUMBER(rPart.ToothNumber))
                        {
                            listPartsWithKeys.Add(new KeyValuePair<int, Part>(ToothSorter.TOOTH_NUMBER_TO_EXTENDED(rPart.ToothNumber), rPart));
                        }
                    }
                }

                // List.Sort is not stable, so parts with equal extended numbers can come out in
                // any order.
                listPartsWithKeys.Sort((KeyValuePair<int, Part> p1, KeyValuePair<int, Part> p2) => { return p1.Key - p2.Key; });

                List<Part> resultTeethList = new List<Part>(listPartsWithKeys.Count);
                for (int iPart = 0; iPart < listPartsWithKeys.Count; iPart++)
                {
                    resultTeethList.Add(listPartsWithKeys[iPart].Value);
                }

                return resultTeethList;
            }
        }

        /// <summary>
        /// Returns the distinct tooth numbers of all parts in first-seen order. It returns null
        /// when there are no parts, but an empty array when the parts carry no numbers.
        /// </summary>
        public int[] ToothNumbers
        {
            get
            {
                if(m_Parts != null && m_Parts.Count > 0)
                {
                    List<int> listNumbers = new List<int>();
                    foreach(Part rPart in m_Parts)
                    {
                        if(rPart.ToothNumbers != null)
                        {
                            foreach(int iNr in rPart.ToothNumbers)
                            {
                                if (!listNumbers.Contains(iNr))
                                    listNumbers.Add(iNr);
                            }
                        }
                    }
                    return listNumbers.ToArray();
                }

                return null;
            }
        }
        public List<Part> TeethPartsInGlobalCS
        {
            get
            {
                // Works on a copy of the sorted list and replaces each entry with the value
                // returned by GetTransformed, so the sort order is kept.
                List<Part> resultTeethList = new List<Part>(this.TeethPartsInLocalCS);
                for (int iPart = 0; iPart < resultTeethList.Count; iPart++)
                {
                    Part rPart = resultTeethList[iPart];
                    rPart = rPart.GetTransformed(MatrixToWorld);

                    resultTeethList[iPart] = rPart;
                }

                return resultTeethList;
            }
        }

        /// <summary>
        /// Builds "surname, first name" per sub-object and adds it only if the result does not
        /// already contain it. For example, "Doe" and "Jane" give "Doe, Jane"; when the first name
        /// equals the surname, only "Doe" is used.
        /// </summary>
        public string PatientName
        {
            get
            {
                string result = "";
                if (m_Parts != null && m_Parts.Count > 0)
                {
                    Reconstruction rThis = this;
                    foreach (Part rPart in m_Parts)
                    {
                        string strName = rThis.GetMeshData_String("SubObject_PatientName_" + rPart.SubObjectID.ToString()) ??"";
                        string strFirstname = rThis.GetMeshData_String("SubObject_PatientNameFirst_" + rPart.SubObjectID.ToString()) ?? "";
                        if ((strName == null) || (strName == ""))
                        {
                            strName = "";
                        }
                        if ((strFirstname != null) && (strFirstname != "") && (strFirstname != strName))
                        {
                            strName = strName + ", " + strFirstname;
                        }
                        result = result.AppendToStringIfNotContainingAlready(strName, ", ");
                    }
                }
                return result;
            }
        }
        public string PatientId
        {
            get
            {
                string result = "";
                if (m_Parts != null && m_Parts.Count > 0)
                {
                    Reconstruction rThis = this;
                    foreach (Part rPart in m_Parts)
                    {
                        // The value can be null when the key is absent, and it is passed to the
                        // append helper as is.
                        string strID = rThis.GetMeshData_String("SubObject_PatientId_" + rPart.SubObjectID.ToString());
                        result = result.AppendToStringIfNotContainingAlready(strID, ", ");
                    }
                }
                return result;
            }
        }
        public string PracticeName
        {
            get
            {
                string result = "";
                if (m_Parts != null && m_Parts.Count > 0)
                {
                    Reconstruction rThis = this;
                    foreach (Part rPart in m_Parts)
                    {
                        string strPra = rThis.GetMeshData_String("SubObject_PracticeName_" + rPart.SubObjectID.ToString());
                        result = result.AppendToStringIfNotContainingAlready(strPra, ", ");
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Returns a new list, so adding or removing entries does not change m_Parts. Contrast the
        /// internal accessor below, which hands out the live list.
        /// </summary>
        public List<Part> PartsInLocalCS
        {
            get
            {
                return new List<Part>(m_Parts);
            }
        }

        public List<Part> PartsInGlobalCS
        {
            get
            {
                // Same transformation as TeethPartsInGlobalCS, but over all parts in their stored
                // order without filtering by tooth number.
                List<Part> resultPartList = new List<Part>(m_Parts);
                for (int iPart = 0; iPart < resultPartList.Count; iPart++)
                {
                    Part rPart = resultPartList[iPart];
                    rPart = rPart.GetTransformed(MatrixToWorld);

                    resultPartList[iPart] = rPart;
                }

                return resultPartList;
            }
        }

        /// <summary>
        /// Extracts the number after "Engine build". "Engine build 1234 extra" yields 1234. A
        /// missing match, an empty source, or a number too large for int (int.Parse throws, and the
        /// exception is caught) all yield null.
        /// </summary>
        public int? MergePartsEngineBuildAsInteger
        {
            get
            {
                string mergePartsEngineBuildToken = MergePartsEngineBuild;

                if (string.IsNullOrEmpty(mergePartsEngineBuildToken))
                    return null;

                try
                {
                    Match matchKeyword = Regex.Match(mergePartsEngineBuildToken, @"Engine build (\d+).*");

                    if (!matchKeyword.Success || matchKeyword.Groups.Count <= 1)
                    {
                        return null;
                    }

                    string buildNumberToken = matchKeyword.Groups[1].Value;

                    return int.Parse(buildNumberToken, System.Globalization.NumberFormatInfo.InvariantInfo);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Checks the keys suffixed 0 to SubObject_Count - 1 in order and returns the first
        /// non-empty value. These suffixes are loop indices, not SubObjectID values. If none is
        /// found, it falls back to the unsuffixed key.
        /// </summary>
        public string MergePartsEngineBuild
        {
            get
            {
                int? subObjectCount = GetMeshData_Int("SubObject_Count");

                if(subObjectCount != null && subObjectCount > 0)
                {
                    for(int i = 0; i < subObjectCount.Value; ++i)
                    {
                        string value = GetMeshData_String("SubObject_MergePartsEngineBuild_" + i.ToString());

                        if (!string.IsNullOrEmpty(value))
                        {
                            return value;
                        }
                    }
                }

                return GetMeshData_String("SubObject_MergePartsEngineBuild");
            }
        }

        /// <summary>
        /// Returns null when no local direction is stored; otherwise the local direction is mapped
        /// into world coordinates with MultDirMatrix on MatrixToWorld.
        /// </summary>
        public Vec3? BridgeSplitterDirectionGlobal
        {
            get
            {
                if (m_BridgeSplitterDirectionLocal == null)
                    return null;

                return MatrixToWorld.MultDirMatrix(m_BridgeSplitterDirectionLocal.Value);
            }
        }
        /// <summary>
        /// Hands out m_Parts itself, not a copy, so changes made through it change this
        /// reconstruction's parts directly.
        /// </summary>
        internal List<Part> _Reco_ExtractSubObjectParts_DirectAccessToList
        {
            get
            {
                return m_Parts;
            }
        }

        public string ToothColorSelection
        {
            get
            {
                return _ToothColorSelection;
            }
        }
        public string ToothColor
        {
            get
            {
                return _ToothColor;
            }
        }
    }

}
