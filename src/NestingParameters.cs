/*
 * Keeps a table of numeric nesting settings keyed by NestingParam, filled first with built-in
 * defaults and then overwritten from an XML parameter file. The constructor seeds every default.
 * Load can then replace any of them, but only if the file passes the optional signature check.
 * Callers read values through the indexer, which throws when a key is absent, or through
 * TryGetValue, which returns null instead. The dictionary is the one piece of shared state and
 * also serves as the lock object for reads and for the loading loop. A value of NaN is stored as a
 * real entry, so readers see it as present, not missing.
 */
using System;
using System.Collections.Generic;
using DentalConfig;
using System.IO;
using System.Xml.Serialization;
using GalaSoft.MvvmLight.Messaging;
using DentalBaseDotNet;
using DentalNesting.NestingParametersXML;
using DentalData;

namespace DentalNesting
{
    /// <summary>
    /// Holds one set of nesting defaults. Values set in the constructor stay in force unless a
    /// later Load supplies the same key.
    /// </summary>
    [Serializable]
    public class NestingParameters
    {
        /// <summary>
        /// Returns the RSA public key XML that Load uses to verify a configuration file. It does so
        /// when the signature settings type is 1 or CustomerID is 8, and returns null otherwise, in
        /// which case Load skips verification entirely.
        /// </summary>
        public static string DigitalSignatureForNestingConfigurationFiles
        {
            get
            {
                // not for all customers
                if (Config.ApplicationSettings.DigitalSignatureForNestingConfigurationFilesType == 1 || ApplicationSettingsProviderCAD.CustomerID == 8) // 1: digitale signature
                    return "<RSAKeyValue><Modulus>tSKzLOa3Z1OULt/0ULaEtXVCaYICjAZaJGYBRNoTuWUTCVn7TZS7iy3ov8C3TLecwwPBL1W6Vnk2SveMj7WHEJa37g92tBEG6qeMV7YpvaWuKHxgc8GnhnN7jo7u47IJOBpABB5/k0F5ocE3QWgWUT5gpQ8yDIpZnc1Brh3GXmwGcKDWphFzeE2HK+NRR24AEA6KS+03yHHZEFRPj1eaLDqcVFaWPtaLw+NNc3o4Z6WJZWcmLO57Q01VPzI3+ZyXX1mNL5zsM7eeiYgYE/I+0146vgeSOJqKD7sINJKoqrjXJn2YsArQXhQmcIHOd4bqBfzL/DuOzXp6/NOYfLua7w==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
                else
                    return null;
            }
        }

        /// <summary>
        /// Created once in the constructor and not replaced by any shown code, which keeps it valid
        /// as the lock target used by the indexer, TryGetValue and Load.
        /// </summary>
        private Dictionary<NestingParam, double> m_DefaultNestingParams;

        /// <summary>
        /// Strict lookup: a key that is neither seeded by the constructor nor present in a loaded
        /// file raises an Exception naming the parameter. Keys seeded with NaN do not throw; they
        /// return NaN, so callers must test with double.IsNaN.
        /// </summary>
        public double this[NestingParam index]
        {
            get
            {
                lock (m_DefaultNestingParams)
                {
                    // Reached for a NestingParam member that has no constructor default and did
                    // not appear in the loaded file.
                    if (this.m_DefaultNestingParams == null || !this.m_DefaultNestingParams.ContainsKey(index))
                        throw new Exception("Default parameter for " + index.ToString() + " is missing in config file.");

                    return this.m_DefaultNestingParams[index];
                }
            }
        }

        /// <summary>
        /// Lenient lookup, so a caller can tell three cases apart: null when the key is absent, NaN
        /// when it exists but is unconfigured, and a number otherwise.
        /// </summary>
        public double? TryGetValue(NestingParam index)
        {
            lock (m_DefaultNestingParams)
            {
                if (!this.m_DefaultNestingParams.ContainsKey(index))
                    return null;

                return this.m_DefaultNestingParams[index];
            }
        }

        /// <summary>
        /// Writes only when the key is absent, so the first value wins. For example, if
        /// ScaleFactorMaxValue already holds 2, a later call with 3 leaves it at 2, and any value
        /// Load has written is kept.
        /// </summary>
        public void SetDefaultValueIfNotExist(NestingParam param, double value)
        {
            if (!m_DefaultNestingParams.ContainsKey(param))
            {
                m_DefaultNestingParams[param] = value;
            }
        }

        /// <summary>
        /// The dictionary starts empty, so each first call here inserts its value. A repeated call
        /// for a key that is already present has no effect.
        /// </summary>
        public NestingParameters()
        {
            m_DefaultNestingParams = new Dictionary<NestingParam, double>();

            // The grouped calls below are independent inserts; their order changes nothing, since
            // no default depends on another.
            SetDefaultValueIfNotExist(NestingParam.StampOutAlgorithm3D, 0);

            SetDefaultValueIfNotExist(NestingParam.MillingAngleFromTop, 30);
            SetDefaultValueIfNotExist(NestingParam.MillingAngleFromBottom, 30);
            SetDefaultValueIfNotExist(NestingParam.UndercutMaxVisualizationDistance, 0.3);

            SetDefaultValueIfNotExist(NestingParam.SupportDiameter, 2);
            SetDefaultValueIfNotExist(NestingParam.MaterialEmptySpace, 3);

            SetDefaultValueIfNotExist(NestingParam.MaterialEmptySpaceMinSlider, 2.5);
            SetDefaultValueIfNotExist(NestingParam.MaterialEmptySpaceMaxSlider, 3);

            SetDefaultValueIfNotExist(NestingParam.MaterialEmptySpaceMinSliderAngled, 1.5);
            SetDefaultValueIfNotExist(NestingParam.MaterialEmptySpaceMaxSliderAngled, 3.5);

            SetDefaultValueIfNotExist(NestingParam.MaterialEmptySpaceAngle, 0);

            SetDefaultValueIfNotExist(NestingParam.SupportMaterialBlockTexture3D, 0);
            SetDefaultValueIfNotExist(NestingParam.MaterialBlockOpacity, 0.5);
            SetDefaultValueIfNotExist(NestingParam.BlockDiameter, 98);
            SetDefaultValueIfNotExist(NestingParam.BlockHeight, 20);

            SetDefaultValueIfNotExist(NestingParam.SupportToTopDiameter, 2);
            SetDefaultValueIfNotExist(NestingParam.SupportToTopDiameterMinimum, 0.5);
            SetDefaultValueIfNotExist(NestingParam.SupportToTopDiameterMaximum, 5);

            // NaN seeds a key without a usable number, so the indexer returns NaN here instead of
            // throwing for a missing default.
            SetDefaultValueIfNotExist(NestingParam.SupportToBottomDiameter, Double.NaN);
            SetDefaultValueIfNotExist(NestingParam.MaterialBlockBackfaceCulling, 1);
            SetDefaultValueIfNotExist(NestingParam.MaterialBlockWallsOpacity, 0.3);
            SetDefaultValueIfNotExist(NestingParam.MaterialBlockUntouchableBorder, 0);

            SetDefaultValueIfNotExist(NestingParam.RemoveMaterialAxisOffset_Default, 0);
            SetDefaultValueIfNotExist(NestingParam.RemoveMaterialAxisOffset_Attachment, 1);
            SetDefaultValueIfNotExist(NestingParam.RemoveMaterialAxisOffset_ScrewChannel, 0.5);
            SetDefaultValueIfNotExist(NestingParam.RemoveMaterialAxisOffset_ImplantGeometry, 0.5);
            SetDefaultValueIfNotExist(NestingParam.RemoveMaterialAxisOffset_Abutment, 0.5);
            SetDefaultValueIfNotExist(NestingParam.RemoveMaterialAxisOffset_Telescope, 0.5);
            SetDefaultValueIfNotExist(NestingParam.RemoveMaterialAxisOffset_CrownBottom, 0.5);
            SetDefaultValueIfNotExist(NestingParam.RemoveMaterialAxisOffset_EmergenceProfile, 0.5);
            SetDefaultValueIfNotExist(NestingParam.RemoveMaterialAxisOffset_BiteSplint, 0.5);
            SetDefaultValueIfNotExist(NestingParam.RemoveMaterialAxisOffset_PreparationBorder, 0.5);

            // NaN: no default placement height is configured.
            SetDefaultValueIfNotExist(NestingParam.ReconstructionDefaultHeight, Double.NaN);
            SetDefaultValueIfNotExist(NestingParam.ReconstructionDefaultHeight_ToolingAndModels, Double.NaN);
            SetDefaultValueIfNotExist(NestingParam.ReconstructionDefaultBottomOnTopOfBlank, Double.NaN);
            SetDefaultValueIfNotExist(NestingParam.ReconstructionDefaultBottomOnTopOfBlank_ToolingAndModels, Double.NaN);
            SetDefaultValueIfNotExist(NestingParam.ReconstructionMaterialBlankStockOffsetAccordingToDefaultHeight, Double.NaN);
            SetDefaultValueIfNotExist(NestingParam.ReconstructionMaterialBlankStockOffsetAccordingToDefaultHeight_ToolingAndModels, Double.NaN);

            SetDefaultValueIfNotExist(NestingParam.SupportDistanceToCrownBorderDefault, 0);
            SetDefaultValueIfNotExist(NestingParam.SupportDistanceToCrownBorderMinimum, Double.NaN);

            // Minimum 1 and maximum 2 give the scale-factor range its defaults when the file
            // leaves them out.
            SetDefaultValueIfNotExist(NestingParam.ScaleFactorMinValue, 1);
            SetDefaultValueIfNotExist(NestingParam.ScaleFactorMaxValue, 2);
            SetDefaultValueIfNotExist(NestingParam.ScaleFactorMaxValue, 2);

            SetDefaultValueIfNotExist(NestingParam.DisconnectAfterMillingPercentage, 50);

            SetDefaultValueIfNotExist(NestingParam.SupportLengthToSupportIncrement, 1);

            SetDefaultValueIfNotExist(NestingParam.StabilizerMaxConnectingHeight, 5);
            SetDefaultValueIfNotExist(NestingParam.StabilizerMinConnectingHeight, 2);

            SetDefaultValueIfNotExist(NestingParam.SupportDiameterOnStabilizer, 3);
            SetDefaultValueIfNotExist(NestingParam.SupportDiameterOnStabilizerMinimum, 2);
            SetDefaultValueIfNotExist(NestingParam.SupportDiameterOnStabilizerMaximum, 10);

            SetDefaultValueIfNotExist(NestingParam.WriteUndercutAngles, 0);

            SetDefaultValueIfNotExist(NestingParam.DisconnectFromSupportHolderType, 5);
            SetDefaultValueIfNotExist(NestingParam.DisconnectFromSupportHolderPercentage, 80);
            SetDefaultValueIfNotExist(NestingParam.MaterialBlockSupportHolderOpacity, 1);

            SetDefaultValueIfNotExist(NestingParam.ScaleFactorDefaultValue, Double.NaN);
            SetDefaultValueIfNotExist(NestingParam.ScaleFactorDisplayType, Double.NaN);
            SetDefaultValueIfNotExist(NestingParam.ScaleFactorInputDecimals, Double.NaN);
            SetDefaultValueIfNotExist(NestingParam.ScaleFactorOrShrinkPercentage, 0);

            // Defaults of 0 and 100 bound DisconnectAfterMillingPercentage, whose own default of
            // 50 lies inside that range.
            SetDefaultValueIfNotExist(NestingParam.DisconnectAfterMillingPercentageMin, 0);
            SetDefaultValueIfNotExist(NestingParam.DisconnectAfterMillingPercentageMax, 100);

            SetDefaultValueIfNotExist(NestingParam.RemoveMaterialAxisOffset_ApplyStampOutDistanceMaxFactor, 0.5);

            SetDefaultValueIfNotExist(NestingParam.ScaleFactorHideUserSlider, 0);

            SetDefaultValueIfNotExist(NestingParam.AllowSupportsOnlyToHolderArea, 1);
            SetDefaultValueIfNotExist(NestingParam.SupportsToHolderAreaMaxNumber, 1);
            SetDefaultValueIfNotExist(NestingParam.SupportsToHolderAreaMinNumber, 1);

            SetDefaultValueIfNotExist(NestingParam.SupportDiameterMinimum, 0.5);
            SetDefaultValueIfNotExist(NestingParam.SupportDiameterMaximum, 5);

            SetDefaultValueIfNotExist(NestingParam.MachineOrbitColliderOpacity, Double.NaN);
            SetDefaultValueIfNotExist(NestingParam.MaterialBlockColliderOrbitOpacity, Double.NaN);
            SetDefaultValueIfNotExist(NestingParam.MaterialBlockCollisionBorderOpacity, Double.NaN);
            // Values from Config.ApplicationSettings are read once, when this object is built. A
            // later change to the application settings does not update the stored number.
            SetDefaultValueIfNotExist(NestingParam.SupportToTopIsRound, Config.ApplicationSettings.NestingSupportToTopIsRound);
            SetDefaultValueIfNotExist(NestingParam.SupportToTopCylindricalLength, 1);
            SetDefaultValueIfNotExist(NestingParam.SupportToTopConeAngle, 2);

            SetDefaultValueIfNotExist(NestingParam.MachineOrbitDecoratorOpacity, Double.NaN);

            SetDefaultValueIfNotExist(NestingParam.StabilizerDistanceFromTop, Double.NaN);

            SetDefaultValueIfNotExist(NestingParam.SupportDiameterFromStabilizerToBridge, Double.NaN);
            SetDefaultValueIfNotExist(NestingParam.SupportDiameterFromStabilizerFromLibraryToBridge, Double.NaN);
            SetDefaultValueIfNotExist(NestingParam.SupportToTopDistanceFromTop, Double.NaN);

            SetDefaultValueIfNotExist(NestingParam.ModelPartsDistanceFromTopOnLoad, Double.NaN);
            SetDefaultValueIfNotExist(NestingParam.ReconstructionDistanceFromTopOnLoad, Double.NaN);
            SetDefaultValueIfNotExist(NestingParam.ModelPartsDistanceFromBottomOnLoad, Double.NaN);
            SetDefaultValueIfNotExist(NestingParam.ReconstructionDistanceFromBottomOnLoad, Double.NaN);

            // The parsed option is cast to int and then stored as a double, so callers must
            // compare it against the enum's numeric values.
            SetDefaultValueIfNotExist(NestingParam.MaterialBlockProductCodeEnabled, (int)Config.ApplicationSettings.NestingMaterialBlockProductCodeInputOptionParsed);
            // The application setting is nullable, and an unset value becomes NaN here through
            // GetValueOrDefault.
            SetDefaultValueIfNotExist(NestingParam.MaterialBlockProductCodeGenerateAutomaticallyIfMissing, Config.ApplicationSettings.NestingMaterialBlockProductCodeAutoGenerationMode.GetValueOrDefault(Double.NaN));
            // The bool is stored as 1 for true and 0 for false, matching the numeric-only
            // dictionary.
            SetDefaultValueIfNotExist(NestingParam.MaterialBlockProductCodeAlwaysGenerateMaterialGuid, Config.ApplicationSettings.NestingMaterialBlockProductCodeAlwaysGenerateMaterialBlockGuid ? 1 : 0);

            SetDefaultValueIfNotExist(NestingParam.MaterialEmptySpaceIfVirtualGingivaExists, Double.NaN);
            SetDefaultValueIfNotExist(NestingParam.MaterialEmptySpaceMinSliderIfVirtualGingivaExists, Double.NaN);
            SetDefaultValueIfNotExist(NestingParam.MaterialEmptySpaceMaxSliderIfVirtualGingivaExists, 8);

            SetDefaultValueIfNotExist(NestingParam.DisconnectAfterMillingType, Double.NaN);

            SetDefaultValueIfNotExist(NestingParam.AllowSupportToPreparationAreaByDefault, Double.NaN);

            SetDefaultValueIfNotExist(NestingParam.MaterialEmptySpaceRestrictsSupportInSupportHolderCase, Double.NaN);

            SetDefaultValueIfNotExist(NestingParam.ReconstructionInitialPlacementInHolderCaseOppositHolderSideMininimumDistancePlacementOffset, 1);

            SetDefaultValueIfNotExist(NestingParam.DefaultSupportCountSingleCrown, Config.ApplicationSettings.NestingDefaultSupportCountSingleCrown);
            SetDefaultValueIfNotExist(NestingParam.DefaultSupportCountBridgeCrown, Config.ApplicationSettings.NestingDefaultSupportCountBridgeCrown);

            // specific nesting parameters
            SetDefaultValueIfNotExist(NestingParam.SupportMinDistanceOnReconstructions, Double.NaN);

            SetDefaultValueIfNotExist(NestingParam.HolderClampOpenAreaDefinitionAllowed, Double.NaN);
            // Unlike most entries in this group, this one has a concrete default of 60 rather than
            // NaN.
            SetDefaultValueIfNotExist(NestingParam.HolderClampOpenAreaDefinitionDistanceMarkerDefaultAngle, 60);

            SetDefaultValueIfNotExist(NestingParam.NestingVisualizeCNCToolPathImplantScrewHoleDepthDeviationProblemMaxLimit, 0.1);
        }

        /// <summary>
        /// Merges a parameter file over the current values. Each entry in the file replaces the
        /// value for its Type, and every key the file omits keeps its default. If the same Type
        /// appears twice, the later entry wins because the loop assigns in file order.
        /// </summary>
        public void Load(string filename)
        {
            // The check runs before the file is opened. When a key is configured and the check
            // fails, the method returns and every stored value stays exactly as it was.
            if(!string.IsNullOrEmpty(DigitalSignatureForNestingConfigurationFiles) &&
                !DentalConfig.Utils.DigitalSignature.CheckDigitalSignatureOfFileWithErrorMessage(filename, DigitalSignatureForNestingConfigurationFiles, ConfigBase.Translation["Nesting"]))
                return;

            List<Parameter> parameters;
            // Errors from opening or deserializing the file propagate to the caller, and they
            // occur before any entry is written, so a bad file leaves the table unchanged.
            using (FileStream fs = File.OpenRead(filename))
                parameters = (List<Parameter>)ConfigBase.GetXmlSerializer(typeof(ParameterList)).Deserialize(fs);

            // The stream is already closed at this point, so the lock is held only for the
            // in-memory writes. Readers using the indexer or TryGetValue therefore never see a
            // partly applied file while it is being parsed.
            lock (m_DefaultNestingParams)
            {
                foreach (Parameter parameter in parameters)
                {
                    // The indexer assignment adds a new key or overwrites an existing one. No
                    // range check is applied, so the file's values replace defaults such as
                    // minimum and maximum pairs as given.
                    m_DefaultNestingParams[parameter.Type] = parameter.Value;
                }
            }
        }
    }
}
