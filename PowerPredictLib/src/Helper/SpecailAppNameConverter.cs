/*
 * Turns arbitrary text into an identifier made of letters, digits and underscores, such as an app
 * name used as a variable name.
 */
using Logging;
using System;
using System.Text.RegularExpressions;
using static Logging.Logger;

namespace PowerPredictLib.Helper
{
    public class SpecailAppNameConverter
    {
        public static SpecailAppNameConverter Instance { get; } = new SpecailAppNameConverter();

        public string ConvertToValidVariableName(string input)
        {
            try
            {
                // Example: "3d app" becomes "3d_app", and because it starts with a digit it
                // becomes "_3d_app". Empty or null input throws, and the input is returned
                // unchanged.
                string validName = Regex.Replace(input, @"[^a-zA-Z0-9_]", "_");
                if (!char.IsLetter(validName[0]) && validName[0] != '_')
                {
                    validName = "_" + validName;
                }
                return validName;
            }
            catch (Exception)
            {
            }

            return input;
        }
    }
}
