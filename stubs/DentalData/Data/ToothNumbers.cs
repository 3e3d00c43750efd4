// Replacement for the CAD's tooth-number helpers in DentalData (ToothSorter, ToothList, Tooth): FDI numbers ordered along the jaw, parsed and shown.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DentalData
{
    /// <summary>
    /// Order of FDI tooth numbers along the jaw. The extended number is 100 * jaw + position, where jaw is 1 upper,
    /// 2 lower, 3 upper deciduous, 4 lower deciduous, and position runs 1..16 from the patient's right third molar
    /// (18, 48) over the midline to the left one (28, 38); deciduous teeth take the positions of their permanent successors.
    /// </summary>
    public static class ToothSorter
    {
        /// <summary>True for permanent teeth 11..18, 21..28, 31..38, 41..48 and deciduous teeth 51..55 .. 81..85.</summary>
        public static bool VALID_TOOTH_NUMBER(int toothNumber)
        {
            int quadrant = toothNumber / 10, unit = toothNumber % 10;
            return (quadrant >= 1 && quadrant <= 4 && unit >= 1 && unit <= 8) || (quadrant >= 5 && quadrant <= 8 && unit >= 1 && unit <= 5);
        }

        /// <summary>The extended number (see the class); 0 for an invalid tooth number. 11 gives 108, 21 gives 109, 48 gives 201.</summary>
        public static int TOOTH_NUMBER_TO_EXTENDED(int toothNumber)
        {
            if (!VALID_TOOTH_NUMBER(toothNumber))
                return 0;
            int quadrant = toothNumber / 10, unit = toothNumber % 10;
            int jaw = quadrant <= 4 ? (quadrant <= 2 ? 1 : 2) : (quadrant <= 6 ? 3 : 4);
            bool patientsRight = quadrant == 1 || quadrant == 4 || quadrant == 5 || quadrant == 8;
            return jaw * 100 + (patientsRight ? 9 - unit : 8 + unit);
        }

        /// <summary>The FDI number of an extended number; 0 if there is none.</summary>
        internal static int EXTENDED_TO_TOOTH_NUMBER(int extended)
        {
            int jaw = extended / 100, position = extended % 100;
            if (jaw < 1 || jaw > 4 || position < 1 || position > 16)
                return 0;
            bool patientsRight = position <= 8;
            int unit = patientsRight ? 9 - position : position - 8;
            int quadrant = jaw switch { 1 => patientsRight ? 1 : 2, 2 => patientsRight ? 4 : 3, 3 => patientsRight ? 5 : 6, _ => patientsRight ? 8 : 7 };
            int number = quadrant * 10 + unit;
            return VALID_TOOTH_NUMBER(number) ? number : 0;
        }

        /// <summary>Sorts teeth in place along the jaw (upper jaw first); invalid numbers go to the end in their order.</summary>
        public static void SortTeethAlongJaw(List<int> teeth)
        {
            if (teeth == null || teeth.Count < 2)
                return;
            var sorted = teeth.Select((n, i) => (n, i)).OrderBy(p => VALID_TOOTH_NUMBER(p.n) ? TOOTH_NUMBER_TO_EXTENDED(p.n) : int.MaxValue).ThenBy(p => p.i).Select(p => p.n).ToList();
            teeth.Clear();
            teeth.AddRange(sorted);
        }
    }

    /// <summary>The distinct tooth numbers of a set of tooth parts, ordered along the jaw.</summary>
    public class ToothList : List<int>
    {
        public ToothList(IEnumerable<ToothPart> parts)
        {
            foreach (var part in parts ?? Enumerable.Empty<ToothPart>())
                foreach (var tooth in part?.Teeth ?? Enumerable.Empty<Tooth>())
                    if (!Contains(tooth.Number))
                        Add(tooth.Number);
            ToothSorter.SortTeethAlongJaw(this);
        }

        /// <summary>
        /// Runs of neighbouring teeth as "first-last", single teeth as the number, joined by ", " in jaw order:
        /// 13, 12, 11, 21, 25 gives "13-21, 25". Empty for no teeth.
        /// </summary>
        public static string ToothNumbersForDisplay(List<int> toothNumbers)
        {
            var teeth = (toothNumbers ?? new List<int>()).Distinct().ToList();
            ToothSorter.SortTeethAlongJaw(teeth);
            var runs = new List<string>();
            for (int i = 0; i < teeth.Count;)
            {
                int j = i;
                while (j + 1 < teeth.Count && ToothSorter.VALID_TOOTH_NUMBER(teeth[j]) && ToothSorter.VALID_TOOTH_NUMBER(teeth[j + 1])
                       && ToothSorter.TOOTH_NUMBER_TO_EXTENDED(teeth[j + 1]) == ToothSorter.TOOTH_NUMBER_TO_EXTENDED(teeth[j]) + 1)
                    j++;
                runs.Add(j == i ? Tooth.ConvertToothNumberForDisplay(teeth[i])
                    : Tooth.ConvertToothNumberForDisplay(teeth[i]) + "-" + Tooth.ConvertToothNumberForDisplay(teeth[j]));
                i = j + 1;
            }
            return string.Join(", ", runs);
        }

        /// <summary>
        /// Tooth numbers from a list such as "13-21, 25" or "11_12_13" (separators ',', ';', '_', blanks; "a-b" is the
        /// run along the jaw from a to b). Invalid numbers are left out; null for an empty text.
        /// </summary>
        public static List<int> ParseToothNumbersForFileNames(string toothNumbers)
        {
            if (string.IsNullOrWhiteSpace(toothNumbers))
                return null;
            var result = new List<int>();
            void Add(int n) { if (ToothSorter.VALID_TOOTH_NUMBER(n) && !result.Contains(n)) result.Add(n); }
            foreach (string token in toothNumbers.Split(new[] { ',', ';', '_', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] ends = token.Split('-');
                if (ends.Length == 2 && int.TryParse(ends[0], NumberStyles.None, CultureInfo.InvariantCulture, out int a)
                    && int.TryParse(ends[1], NumberStyles.None, CultureInfo.InvariantCulture, out int b))
                {
                    int ea = ToothSorter.TOOTH_NUMBER_TO_EXTENDED(a), eb = ToothSorter.TOOTH_NUMBER_TO_EXTENDED(b);
                    if (ea != 0 && eb != 0 && ea / 100 == eb / 100)
                        for (int e = Math.Min(ea, eb); e <= Math.Max(ea, eb); e++)
                            Add(ToothSorter.EXTENDED_TO_TOOTH_NUMBER(e));
                    else
                    {
                        Add(a);
                        Add(b);
                    }
                }
                else if (ends.Length == 1 && int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out int n))
                    Add(n);
            }
            return result;
        }
    }

    /// <summary>A tooth of a tooth part in the CAD's data model.</summary>
    public class Tooth
    {
        /// <summary>FDI number.</summary>
        public int Number { get; set; }
        public ReconstructionType ReconstructionType { get; set; }
        /// <summary>The implant library selection of an implant tooth; null otherwise.</summary>
        public ImplantConfig ImplantConfig { get; set; }
        /// <summary>Tooth colour (shade) name used to choose a render effect, e.g. "A2".</summary>
        public string ToothColorRenderEffectName { get; set; }

        /// <summary>The number as shown to the user (FDI notation).</summary>
        public static string ConvertToothNumberForDisplay(int toothNumber) => toothNumber.ToString(CultureInfo.InvariantCulture);
    }
}
