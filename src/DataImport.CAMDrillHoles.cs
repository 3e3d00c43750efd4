using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Xml.Serialization;
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.CAM;
using DentalData;
using DentalHelperLib;
using DentalNesting.DentalCAMReaders.Importer;
using ExoNetBinarySerialization;

namespace DentalNesting
{
	public partial class DataImport
	{
		/// <summary>
		/// returns null if the surface type does not belong to a CAMDRILL top or bottom hole curve surface type
		/// boolean is true for TOP, false for BOTTOM
		/// key in Int is index
		/// </summary>
		public static KeyValuePair<int, bool>? IsCAMDRILLTopOrBottomHOLECurveSurfaceType( Reconstruction rec , Reconstruction.Part p , string lineName )
		{
			int pSubObjectId = p.SubObjectID;
			KeyValuePair<int, bool>? ret = IsCAMDRILLTopOrBottomHOLECurveSurfaceType( p.surfaceType );
			// The mesh-data check runs only for imported parts whose surface type gave no match.
			if( !ret.HasValue && p.surfaceType == SurfaceType.Imported )
			{ // check mesh data value
				if( rec.GetMeshData_Int("SubObject_IsScrewChannelForPartAboveAbutment_" + pSubObjectId.ToString() ) > 0 )
				{
					// The element index holds the offset plus the hole index, so 103 stands for
					// additional drill hole 3.
					if( p.ElementIndexInBridge >= AdditionalDrillHoleElementIndexInBridgeOffset &&
					    p.ElementIndexInBridge <= AdditionalDrillHoleElementIndexInBridgeOffset + 100 )
                    {
						// then last additional drill hole element data !
						int IndexForTopOrBottomHOLECurveSurfaceType = p.ElementIndexInBridge - AdditionalDrillHoleElementIndexInBridgeOffset;
						// Only these two line names set a result; any other name still returns
						// null.
						if( lineName == "MarginScrewOnTop" )
							ret = new KeyValuePair<int , bool>( IndexForTopOrBottomHOLECurveSurfaceType , true );
						else if( lineName == "MarginScrewOnImplantGeometry" )
							ret = new KeyValuePair<int , bool>( IndexForTopOrBottomHOLECurveSurfaceType , false );
					}
                }
			}
			return ret;
		}

		public readonly static ReconstructionType AdditionalDrillHoleReconstructionType = (ReconstructionType)( -5001 ); // -5001
		public readonly static int AdditionalDrillHoleElementIndexInBridgeOffset = 100;

		/// <summary>
		/// use this one, if index is known and indicated as TOP or Bottom
		/// </summary>
		public static SurfaceType CAMDRILLTopOrBottomHOLECurveSurfaceType( int index , bool isTopOrBottom )
		{
			// Keeping index within 0..99 stops the top band of 13000..13099 from running into the
			// bottom band that starts at 13500.
			if( index < 0 || index >= 100 )
				throw new ArgumentOutOfRangeException( "index" );
			if( isTopOrBottom )
			{
				// Top codes take 13000 + index and bottom codes 13500 + index, so index 3 gives
				// 13003 for top and 13503 for bottom.
				return (SurfaceType)( 13000 + index );
			}
			return (SurfaceType)( 13500 + index );
		}

		/// <summary>
		/// returns the surface type of the opposite side (TOP / BOTTOM) with the same index,
		/// null if the surface type is no CAMDRILL top or bottom hole curve surface type
		/// </summary>
		public static SurfaceType? CAMDRILLTopOrBottomHOLECurveSurfaceTypeOpposite( SurfaceType? st )
		{
			KeyValuePair<int , bool>? v = IsCAMDRILLTopOrBottomHOLECurveSurfaceType( st );
			if( !v.HasValue)
				return null;
			// Same index with the side flipped, so 13003 maps to 13503.
			return CAMDRILLTopOrBottomHOLECurveSurfaceType( v.Value.Key , !v.Value.Value );
		}
	}
}
