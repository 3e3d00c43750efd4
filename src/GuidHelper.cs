/*
 * Builds 16-byte identifiers and formats them as lowercase hex with dashes. The prefixed variant
 * copies the caller's bytes to the front, fills the rest from a cryptographic random generator and
 * writes the bytes in array order. The mode dispatcher picks either that variant with a fixed
 * two-byte prefix or the framework's own Guid.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace DentalNesting
{
    public class GuidHelper
    {
        static readonly int GUID_LENGTH_IN_BYTES = 16;
        /// <summary>
        /// Byte indices after which a dash is appended; with 16 bytes they give groups of
        /// 8-4-4-4-12 hex digits.
        /// </summary>
        static readonly List<int> GUID_SEPARATOR_POSITION = new List<int>() { 3, 5, 7, 9 };

        public static string GenerateGuidUsingRandomGeneratorWithFixedPrefix(
            byte[] prefix)
        {
            if (prefix == null)
            {
                throw new ArgumentNullException("prefix");
            }
            int prefixLength = prefix.Length;
            // A 16-byte prefix leaves no random bytes at all; a longer one throws.
            if (prefix.Length > GUID_LENGTH_IN_BYTES)
            {
                throw new ArithmeticException("prefix.to.long");
            }

            var randomBytes = new byte[GUID_LENGTH_IN_BYTES - prefixLength];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(randomBytes);

            var completeGuid = new byte[GUID_LENGTH_IN_BYTES];

            Array.Copy(prefix, completeGuid, prefixLength);
            Array.Copy(randomBytes, 0, completeGuid, prefixLength, randomBytes.Length);

            var completeGuidString = new StringBuilder();

            for (int i = 0; i < completeGuid.Length; i++)
            {
                // Each byte becomes two lowercase hex digits, e.g. 10 gives "0a".
                completeGuidString.Append(string.Format("{0:x02}", completeGuid[i]));
                if (GUID_SEPARATOR_POSITION.Contains(i))
                {
                    completeGuidString.Append("-");
                }
            }
            return completeGuidString.ToString();
        }

        /// <summary>
        /// Modes 1 and 2 choose the generator; any other value throws a configuration exception
        /// that names the setting to check.
        /// </summary>
        public static string GenerateGuidUsingRandomGeneratorWithFixedPrefixForAutoGenMode(int autogenMode)
        {
            if (autogenMode == 1)
            {
                return GenerateGuidUsingRandomGeneratorWithFixedPrefix(new byte[] { 0xe7, 0x80 });
            }
            else if (autogenMode == 2)
            {
                return System.Guid.NewGuid().ToString();
            }
            throw new DentalNestingConfigurationException("DentalNesting.GuidHelper Invalid autogenMode:" + autogenMode + ". Check MaterialBlockProductCodeAutomaticGenerationMode");
        }
    }
}
