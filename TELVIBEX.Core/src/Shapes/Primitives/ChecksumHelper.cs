using System;
using System.Text.RegularExpressions;

namespace TELVIBEX.Core.Shapes.Primitives
{
    /// <summary>
    /// Each method takes the data string as given; a null input throws.
    /// </summary>
    public static class ChecksumHelper
    {
        /// <summary>
        /// Calculates and appends a Code 39 checksum (Mod 43).
        /// </summary>
        public static string AddCode39Checksum(string input)
        {
            int sum = 0;
            string validChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";

            string cleanInput = input.ToUpper();
            for (int i = 0; i < cleanInput.Length; i++)
            {
                char c = cleanInput[i];
                int val = validChars.IndexOf(c);
                if (val != -1)
                {
                    sum += val;
                }
            }

            // Characters outside the 43-symbol set are skipped, and the check character is looked
            // up in the same set. Example: "AB" gives 10 + 11 = 21, so 'L' is appended. Empty
            // input sums to 0 and appends '0'.
            char checkChar = validChars[sum % 43];

            // The check character goes onto the caller's string, not the upper-cased copy.
            return input + checkChar;
        }

        /// <summary>
        /// Calculates and appends a Modulo 10 checksum (used for OPC and USPS).
        /// Triples the weight of digits starting from the right-most character.
        /// </summary>
        public static string AddMod10Checksum(string input)
        {
            // Empty or non-digit input comes back unchanged, so the digit arithmetic below only
            // sees digits.
            if (!Regex.IsMatch(input, @"^\d+$")) return input;

            int weightedSum = 0;
            bool tripleWeight = true;

            for (int i = input.Length - 1; i >= 0; i--)
            {
                int digit = input[i] - '0';
                weightedSum += tripleWeight ? (digit * 3) : digit;
                tripleWeight = !tripleWeight;
            }

            int remainder = weightedSum % 10;
            // The outer % 10 turns a remainder of 0 into a check digit of 0 rather than 10.
            // Example: "123" gives 3*3 + 2 + 1*3 = 14, so 6 is appended.
            int checkDigit = (10 - remainder) % 10;

            return input + checkDigit.ToString();
        }

        /// <summary>
        /// Calculates and appends a Codabar checksum (Mod 16), before the stop character when the
        /// data brings its own start and stop characters.
        /// </summary>
        public static string AddCodabarChecksum(string input)
        {
            const string validChars = "0123456789-$:/.+ABCD";
            int sum = 0;

            string cleanInput = input.ToUpper();
            for (int i = 0; i < cleanInput.Length; i++)
            {
                char c = cleanInput[i];
                int val = validChars.IndexOf(c);
                if (val != -1)
                {
                    sum += val;
                }
            }

            int remainder = sum % 16;
            // Checksum is (16 - remainder) mod 16
            char checkChar = validChars[(16 - remainder) % 16];

            // Plain data gets start and stop 'A' from the encoder, which add 32 and leave the sum
            // mod 16 as it is.
            return cleanInput.Length > 1 && "ABCD".Contains(cleanInput[0])
                ? input.Insert(input.Length - 1, checkChar.ToString())
                : input + checkChar;
        }

        /// <summary>
        /// Calculates and appends an MSI (Modified Plessey) Mod 10 checksum.
        /// </summary>
        public static string AddMSIChecksum(string input)
        {
            if (!Regex.IsMatch(input, @"^\d+$")) return input;

            // Move from right to left:
            // String A: every second digit, starting with the right-most one
            string digitsA = "";
            int sumB = 0;
            bool addToA = true;

            for (int i = input.Length - 1; i >= 0; i--)
            {
                int digit = input[i] - '0';
                if (addToA)
                {
                    digitsA = digit.ToString() + digitsA;
                }
                else
                {
                    sumB += digit;
                }
                addToA = !addToA;
            }

            // The odd-position digits are read as one number, doubled, and then summed digit by
            // digit. Example: "1234" gives A = "24" and B = 3 + 1 = 4. Then 48 gives 4 + 8 = 12,
            // and (4 + 12) % 10 = 6, so 4 is appended.
            string productStr = "";
            int carry = 0;
            for (int i = digitsA.Length - 1; i >= 0; i--)
            {
                int doubled = (digitsA[i] - '0') * 2 + carry;
                productStr = (doubled % 10).ToString() + productStr;
                carry = doubled / 10;
            }
            if (carry > 0) productStr = carry.ToString() + productStr;
            int sumDigitsProductA = 0;
            for (int i = 0; i < productStr.Length; i++)
            {
                char c = productStr[i];
                sumDigitsProductA += c - '0';
            }

            int mod10Check = (sumB + sumDigitsProductA) % 10;
            int checkDigit = (10 - mod10Check) % 10;

            return input + checkDigit.ToString();
        }
    }
}
