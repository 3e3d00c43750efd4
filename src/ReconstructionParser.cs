using System;
using System.Collections.Generic;
using System.Linq;

using DentalBaseDotNet;
using DentalData;

namespace DentalNesting
{
   public static class ReconstructionParser
   {
      /// <summary>
      /// Checks if a nesting construction has full geometry or only geometry without interface
      /// </summary>
      /// <param name="out_implantDescriptorsFullGeometryStateForInformation">
      /// Receives for each implant descriptor if the state is full geometry (true), cad data only (false) or unknown (null)
      /// </param>
      /// <param name="out_parsedImplants">
      /// Receives a list of implants parsed from the meta data. Usually extended by more than one entry
      /// </param>
      /// <param name="treatMissingInformationAsThis">
      /// True: report it as full geometry if nothing known.
      /// </param>
      public static bool? HasConstructionImplantGeometryWithoutInterface(Reconstruction obj, Dictionary<string, bool?> out_implantDescriptorsFullGeometryStateForInformation, List<ReconstructionParsedImplant> out_parsedImplants, bool treatMissingInformationAsThis)
      {
         // Without a reconstruction the state is unknown, so null is returned instead of a guess.
         if (obj == null)
         {
            return null;
         }

         // A missing count means no sub objects are read, and the result stays null unless an
         // implant is found.
         int nCount = obj.GetMeshData_Int("SubObject_Count") ?? 0;
         bool? retval = null;
         // The key is NID, bridge element index, tooth number and descriptor. Missing values fall
         // back to -1, 0 and 0, so entries without IDs can still collide.
         var foundImplants = new Dictionary<Tuple<int, int, int, string>, ReconstructionParsedImplant>();
         for (int i = 0; i < nCount; i++)
         {
            string implantDescriptor = obj.GetMeshData_String("SubObject_ImplantDescriptor_" + i);
            if (!string.IsNullOrEmpty(implantDescriptor))
            {
               ReconstructionParsedImplant parsedImplant = new ReconstructionParsedImplant();
               parsedImplant.ToothNumber = obj.GetMeshData_Int("SubObject_ToothNumber_" + i);
               parsedImplant.ElementIndexInBridge = obj.GetMeshData_Int("SubObject_ElementIndexInBridge_" + i);
               parsedImplant.iSubObject = i;
               parsedImplant.ImplantDescriptor = implantDescriptor;

               {
                  Tuple<int, int, int, string> implantIdent = new Tuple<int, int, int, string>(
                     obj.GetMeshData_Int("SubObject_NID_" + i) ?? -1,
                     parsedImplant.ElementIndexInBridge ?? 0,
                     parsedImplant.ToothNumber ?? 0,
                     implantDescriptor
                     );
                  // The first occurrence of a key is kept. A later duplicate is skipped only when
                  // it has a real bridge index (>= 0) and tooth number (> 0). Duplicates with
                  // missing or zero values still count.
                  if (!foundImplants.ContainsKey(implantIdent))
                  {
                     foundImplants[implantIdent] = parsedImplant;
                  }
                  else if (parsedImplant.ElementIndexInBridge >= 0 && parsedImplant.ToothNumber > 0)
                  {
                     // Don't count strange doublettes
                     continue;
                  }
               }

               // A library entry takes precedence. Only when it is missing are the per sub object
               // metadata keys read.
               var entry = ImplantLibrary.CAMDescriptorForSelectedToImplantConfig(implantDescriptor);
               bool withInterface = false;
               if (entry == null)
               {
                  // prefered format
                  int? ke = obj.GetMeshData_Int("SubObject_ImplantLibraryEntryWithInterface_" + i);

                  // try to autocorrect
                  if ((ke ?? -1) < 0 && implantDescriptor == ImplantLibrary.CAMDescriptorForImplantManual)
                  {
                     // A manual implant with no usable flag (missing or negative) is treated as
                     // designed with interface.
                     ke = 1;
                  }

                  // Unknown state: the informational map gets null and the implant is stored with
                  // unknown interface state.
                  if (ke == null)
                  {
                     if (out_implantDescriptorsFullGeometryStateForInformation != null)
                     {
                        out_implantDescriptorsFullGeometryStateForInformation[implantDescriptor] = null;
                     }
                     if (treatMissingInformationAsThis)
                     {
                        // This overrides any earlier result, so one unknown implant makes the
                        // whole answer true when requested.
                        retval = true;
                     }
                     parsedImplant.ImplantLibraryEntryWithInterface = null;
                  }
                  else
                  {
                     // Any nonzero stored value means with interface, for example 2 reads as true.
                     withInterface = (int)ke != 0;
                     parsedImplant.ImplantLibraryEntryWithInterface = withInterface;
                  }
                  parsedImplant.ImplantLibraryEntryAllowDirectMillingWithoutInterfaceInCAMKeywords = obj.GetMeshData_String("SubObject_ImplantLibraryEntryAllowDirectMillingWithoutInterfaceInCAMKeywords_" + i);
                  int? kPremill = obj.GetMeshData_Int("SubObject_ImplantLibraryEntryWithPremillAbutment_" + i);
                  parsedImplant.ImplantLibraryEntryWithPremillAbutment = kPremill.HasValue ? kPremill.Value != 0 : null;
               }
               else
               {
                  withInterface = entry.SelectedIsWithInterface;
                  parsedImplant.ImplantLibraryEntryWithInterface = withInterface;
                  parsedImplant.ImplantLibraryEntryAllowDirectMillingWithoutInterfaceInCAMKeywords = entry.SelectedOEMAllowDirectMillingWithoutInterfaceInCAMKeywords;
                  parsedImplant.ImplantLibraryEntryWithPremillAbutment = entry.SelectedContainsPremill;
               }

               // An unknown implant keeps the null written above.
               if (out_implantDescriptorsFullGeometryStateForInformation != null && parsedImplant.ImplantLibraryEntryWithInterface.HasValue)
               {
                  out_implantDescriptorsFullGeometryStateForInformation[implantDescriptor] = !withInterface;
               }
               // Only the first implant with a known state sets the answer, unless the missing information rule set
               // it already. Later implants with a different state do not change it.
               if (retval == null && parsedImplant.ImplantLibraryEntryWithInterface.HasValue)
               {
                  retval = !withInterface;
               }
               if (out_parsedImplants != null)
               {
                  out_parsedImplants.Add(parsedImplant);
               }
            }
         }
         return retval;
      }
   }
}
