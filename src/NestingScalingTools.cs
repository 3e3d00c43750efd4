/*
 * Resolves the slider settings (decimals, minimum, maximum, small and large step) for each
 * scale-factor display type of a material block, and lists which display types are usable. A
 * display type and a setting are combined into a NestingParam member by name, so type T and
 * MinValue look up the member named "TMinValue". A value comes from the material block descriptor
 * when it has one; otherwise the global Nesting default is used. A type counts as configured only
 * when defaults exist for all five settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DentalConfig;
using DentalData;

namespace DentalNesting
{
	public class NestingScalingTools
	{
	    public static string GetDescription(NestingScaleFactorDisplayType type)
        {
            // The translation key is the fixed prefix followed by the enum name, for example
            // "Nesting.ColumnHeader" plus type.
            return DentalConfig.ConfigBase.Translation[string.Format("{0}{1}", "Nesting.ColumnHeader", type)];
        }

        /// <summary>
        /// The member names become name suffixes of NestingParam members, so renaming one breaks
        /// the lookup in GetNestingParam.
        /// </summary>
        private enum ConfigOption
        {
            InputDecimals,
            MinValue,
            MaxValue,
            SliderLargeChange,
            SliderSmallChange,
        }

	    private static bool IsScaleFactorDisplayTypeProperlyConfigured(NestingScaleFactorDisplayType type)
        {
            // GetNestingParam throws ArgumentException when a matching NestingParam member does
            // not exist, so such a type raises an exception instead of returning false.
            var v = (Enum.GetValues(typeof(ConfigOption)) as IEnumerable<ConfigOption>).Cast<ConfigOption>().Select(o => GetNestingParam(type, o)).ToList();

            foreach (var nps in v)
            {
                var val = Nesting.DefaultNestingParameters.TryGetValue(nps);

                if (!val.HasValue)
                    return false;
            }

            return true;
        }

	    public static List<NestingScaleFactorDisplayType> GetActiveScaleFactorDisplayTypes()
        {
            var x = DentalData.Config.ApplicationSettings.NestingScaleFactorDisplayTypes;

            IEnumerable<NestingScaleFactorDisplayType> v = new List<NestingScaleFactorDisplayType>();

	        // With no display types configured in the application settings, every enum value is
	        // considered.
	        if (x == null || x.Length == 0)
	        {
                v = (Enum.GetValues(typeof (NestingScaleFactorDisplayType)) as IEnumerable<NestingScaleFactorDisplayType>)
                    .Cast<NestingScaleFactorDisplayType>();
	        }
	        else
	        {
	            v = (x as IEnumerable).Cast<NestingScaleFactorDisplayType>();
	        }

            // Unknown is always excluded; GetMisconfiguredScaleFactorDisplayTypes applies the
            // opposite configuration test to the same candidates, so together the two lists split
            // the candidates.
            return v.Where(o => o != NestingScaleFactorDisplayType.Unknown && IsScaleFactorDisplayTypeProperlyConfigured(o)).ToList();
        }

        public static List<NestingScaleFactorDisplayType> GetMisconfiguredScaleFactorDisplayTypes()
        {
            var x = DentalData.Config.ApplicationSettings.NestingScaleFactorDisplayTypes;

            IEnumerable<NestingScaleFactorDisplayType> v = new List<NestingScaleFactorDisplayType>();

            if (x == null || x.Length == 0)
            {
                v = (Enum.GetValues(typeof(NestingScaleFactorDisplayType)) as IEnumerable<NestingScaleFactorDisplayType>)
                    .Cast<NestingScaleFactorDisplayType>();
            }
            else
            {
                v = (x as IEnumerable).Cast<NestingScaleFactorDisplayType>();
            }

            return v.Where(o => o != NestingScaleFactorDisplayType.Unknown && !IsScaleFactorDisplayTypeProperlyConfigured(o)).ToList();
        }

        private static NestingParam GetNestingParam(NestingScaleFactorDisplayType type, ConfigOption configOption)
        {
            var v = string.Format("{0}{1}", type, configOption);

            var r = NestingParam.UnknownParameter;
            // The enum name is parsed at run time, so a missing combination is detected only when
            // it is first requested.
            if (!Enum.TryParse(v, out r))
            {
                throw new ArgumentException(type + " " + configOption);
            }

            return r;
        }

        public static double GetSliderMinValue(MaterialBlockTypeDescriptor descr, NestingScaleFactorDisplayType type)
        {
            return ResolveConfigOptionValue(descr, type, ConfigOption.MinValue);
        }

        public static double GetSliderMaxValue(MaterialBlockTypeDescriptor descr, NestingScaleFactorDisplayType type)
        {
            return ResolveConfigOptionValue(descr, type, ConfigOption.MaxValue);
        }

        public static double GetSliderSmallChange(MaterialBlockTypeDescriptor descr, NestingScaleFactorDisplayType type)
        {
            return ResolveConfigOptionValue(descr, type, ConfigOption.SliderSmallChange);
        }
        public static double GetSliderLargeChange(MaterialBlockTypeDescriptor descr, NestingScaleFactorDisplayType type)
        {
            return ResolveConfigOptionValue(descr, type, ConfigOption.SliderLargeChange);
        }

        public static int GetSliderDecimals(MaterialBlockTypeDescriptor descr, NestingScaleFactorDisplayType type)
        {
            var val = ResolveConfigOptionValue(descr, type, ConfigOption.InputDecimals);

            // NaN means neither the descriptor nor the defaults supplied a value, so the
            // application-wide decimals setting is used instead.
            if (double.IsNaN(val))
            {
                val = DentalData.Config.ApplicationSettings.NestingMaterialBlockScaleFactorGUIDecimals;
            }

            // The cast truncates, so 2.9 gives 2 decimals.
            return (int)(val);
        }

        /// <summary>
        /// Gets the value for the config option for the scale factor type described in <paramref name="type"/> as set a property on/for descr.
        /// </summary>
        /// <param name="descr">May be null.</param>
        private static double ResolveConfigOptionValue(MaterialBlockTypeDescriptor descr, NestingScaleFactorDisplayType type, ConfigOption configOption)
	    {
            double? loc;

	        loc = null;

            var r = double.NaN;

            var npd = GetNestingParam(type, configOption);

	        // A null descriptor skips straight to the defaults.
	        if (descr != null)
	        {
	            loc = descr.GetNestingParam(npd);

                if (loc.HasValue)
                {
                    r = loc.Value;
                }
	        }
            
            // A descriptor value that is itself NaN is treated like a missing value and also falls
            // back to the default.
            if (double.IsNaN(r))
                r = Nesting.DefaultNestingParameters[npd];

            return r;
	    }

	}
}
