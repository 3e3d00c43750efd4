/*
 * Builds a strategy parameter whose display name is translated per another parameter's name, and
 * whose CNCParameter is its own class name.
 */
namespace DentalNesting
{
    [System.Serializable]
    public class CNCStrategyParameterSelectionRequired : CNCStrategyParameter
    {
        /// <summary>
        /// forThisParam must be non-null; the specific translation replaces the generic one when
        /// found.
        /// </summary>
        public CNCStrategyParameterSelectionRequired(CNCStrategyParameterSelection forThisParam)
        {
            string translated = DentalConfig.ConfigBase.Translation["Nesting.CNCStrategyParameterSelectionRequired"];
            DentalConfig.ConfigBase.Translation.TryTranslate("Nesting.CNCStrategyParameterSelectionRequired." + forThisParam.Name, ref translated);
            Name = translated;

            CNCParameter = nameof(CNCStrategyParameterSelectionRequired);
        }
    }
}
