using DentalConfig;
using DentalData;
using static DentalData.Config;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalNesting
{
  public class NestingScalingTools
  {
    private enum ConfigOption { InputDecimals, MinValue, MaxValue, SliderLargeChange, SliderSmallChange }

    public static string GetDescription(NestingScaleFactorDisplayType type)
    {
      return ConfigBase.Translation[string.Concat("Nesting.ColumnHeader", type.ToString())];
    }

    private static bool IsScaleFactorDisplayTypeProperlyConfigured(NestingScaleFactorDisplayType type)
    {
      // A type counts as configured only if all five options have a default nesting parameter. A
      // type with no matching NestingParam member makes GetNestingParam throw, so this throws
      // instead of returning false.
      foreach (var p in Enum.GetValues(typeof(ConfigOption)).Cast<ConfigOption>().Select(o => GetNestingParam(type, o)).ToList())
      {
        if (!Nesting.DefaultNestingParameters.TryGetValue(p).HasValue)
        {
          return false;
        }
      }
      return true;
    }

    public static List<NestingScaleFactorDisplayType> GetActiveScaleFactorDisplayTypes()
    {
      var scaleFactorDisplayTypes = ApplicationSettings.NestingScaleFactorDisplayTypes;
      IEnumerable<NestingScaleFactorDisplayType> enumerable = new List<NestingScaleFactorDisplayType>();
      // A null or empty setting makes every enum value a candidate.
      if (scaleFactorDisplayTypes == null || scaleFactorDisplayTypes.Length == 0)
      {
        enumerable = Enum.GetValues(typeof(NestingScaleFactorDisplayType)).Cast<NestingScaleFactorDisplayType>();
      }
      else
      {
        enumerable = scaleFactorDisplayTypes.Cast<NestingScaleFactorDisplayType>();
      }
      //Find all that are OK, and only them.
      return enumerable.Where(o => o != NestingScaleFactorDisplayType.Unknown && IsScaleFactorDisplayTypeProperlyConfigured(o)).ToList();
    }

    public static List<NestingScaleFactorDisplayType> GetMisconfiguredScaleFactorDisplayTypes()
    {
      var scaleFactorDisplayTypes = ApplicationSettings.NestingScaleFactorDisplayTypes;
      IEnumerable<NestingScaleFactorDisplayType> enumerable = new List<NestingScaleFactorDisplayType>();
      if (scaleFactorDisplayTypes == null || scaleFactorDisplayTypes.Length == 0)
      {
        enumerable = Enum.GetValues(typeof(NestingScaleFactorDisplayType)).Cast<NestingScaleFactorDisplayType>();
      }
      else
      {
        enumerable = scaleFactorDisplayTypes.Cast<NestingScaleFactorDisplayType>();
      }
      //Find all that are not OK, and only them.
      return enumerable.Where(o => o != NestingScaleFactorDisplayType.Unknown && !IsScaleFactorDisplayTypeProperlyConfigured(o)).ToList();
    }

    private static NestingParam GetNestingParam(NestingScaleFactorDisplayType type, ConfigOption configOption)
    {
      // The parameter name is the type name followed by the option name, e.g. Unknown and MinValue
      // give "UnknownMinValue".
      var stringParam = string.Format("{0}{1}", type, configOption);

      NestingParam enumValue = NestingParam.UnknownParameter;

      // A name with no NestingParam member is a configuration error, reported with both parts of
      // the name.
      if (!Enum.TryParse(stringParam, out enumValue))
      {
        throw new ArgumentException(type.ToString() + " " + configOption.ToString());
      }
      return enumValue;
    }

    /// <summary>
    /// Takes the value configured for the material block type, or the
    /// default nesting parameter if it is missing.
    /// </summary>
    public static double GetSliderMinValue(MaterialBlockTypeDescriptor descr, NestingScaleFactorDisplayType type)
    {
      return ResolveConfigOptionValue(descr, type, ConfigOption.MinValue);
    }

    /// <summary>
    /// Takes the value configured for the material block type, or the
    /// default nesting parameter if it is missing.
    /// </summary>
    public static double GetSliderMaxValue(MaterialBlockTypeDescriptor descr, NestingScaleFactorDisplayType type)
    {
      return ResolveConfigOptionValue(descr, type, ConfigOption.MaxValue);
    }

    /// <summary>
    /// Takes the value configured for the material block type, or the
    /// default nesting parameter if it is missing.
    /// </summary>
    public static double GetSliderSmallChange(MaterialBlockTypeDescriptor descr, NestingScaleFactorDisplayType type)
    {
      return ResolveConfigOptionValue(descr, type, ConfigOption.SliderSmallChange);
    }

    /// <summary>
    /// Takes the value configured for the material block type, or the
    /// default nesting parameter if it is missing.
    /// </summary>
    public static double GetSliderLargeChange(MaterialBlockTypeDescriptor descr, NestingScaleFactorDisplayType type)
    {
      return ResolveConfigOptionValue(descr, type, ConfigOption.SliderLargeChange);
    }

    /// <summary>
    /// Takes the value configured for the material block type, or the
    /// default nesting parameter if it is missing.
    /// </summary>
    public static int GetSliderDecimals(MaterialBlockTypeDescriptor descr, NestingScaleFactorDisplayType type)
    {
      var decimals = ResolveConfigOptionValue(descr, type, ConfigOption.InputDecimals);
      // A NaN result, from the block type or from the default, falls back to the application-wide
      // decimals setting.
      if (double.IsNaN(decimals))
      {
        decimals = ApplicationSettings.NestingMaterialBlockScaleFactorGUIDecimals;
      }
      // The cast truncates, e.g. 2.9 gives 2 decimals.
      return (int)decimals;
    }

    private static double ResolveConfigOptionValue(MaterialBlockTypeDescriptor descr, NestingScaleFactorDisplayType type, ConfigOption configOption)
    {
      double? _descrValue = null;
      // NaN marks "no value yet". A null descriptor, a missing block type value or a stored NaN
      // all fall back to the default.
      double value = Double.NaN;
      var param = GetNestingParam(type, configOption);
      if (descr != null)
      {
        _descrValue = descr.GetNestingParam(param);
        if (_descrValue != null)
        {
          value = (double)_descrValue;
        }
      }
      if (Double.IsNaN(value))
      {
        value = Nesting.DefaultNestingParameters[param];
      }
      return value;
    }
  }
}
