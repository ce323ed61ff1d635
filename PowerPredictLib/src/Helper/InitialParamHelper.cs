/*
 * Reads comma-separated parameter names from two registry values under one local-machine key.
 * GetInitialParams turns the initial list into a single dictionary that maps every name to 0.
 * GetSpecialParams returns the special names; it loads them on first use and then keeps them in
 * this singleton. Registry and parsing errors are silently swallowed, which leaves the results
 * empty.
 */
using DataCollection.Helper;
using Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using static Logging.Logger;

namespace PowerPredictLib.Helper
{
    public class InitialParamHelper
    {
        /// <summary>
        /// An empty list also means "not loaded yet", so if the registry value is empty, every
        /// GetSpecialParams call reads the registry again.
        /// </summary>
        private List<string> special_params = new List<string>();

        public static InitialParamHelper Instance { get; } = new InitialParamHelper();

        public List<string> GetSpecialParams()
        {
            if (special_params.Count == 0)
            {
                RetriveSpecialParams();
            }

            return special_params;
        }
        /// <summary>
        /// Example: the value "a, b,c" gives one dictionary {a:0, b:0, c:0}, and a missing or empty
        /// value gives an empty outer list. A name that appears twice makes Add throw; the
        /// exception is swallowed before the outer Add, so the result is an empty list.
        /// </summary>
        public List<Dictionary<string, double>> GetInitialParams()
        {
            string value = string.Empty;
            List<Dictionary<string, double>> initial_params = new List<Dictionary<string, double>>();

            try
            {
                // CreateSubKey opens the key, or creates it if it is missing. Under LocalMachine
                // this needs write access, and a failure falls into the empty catch.
                using (RegistryKey reg = Registry.LocalMachine.CreateSubKey("SOFTWARE\\CALTETIX\\DataCollection\\Coefficient"))
                {
                    if (reg != null)
                    {
                        value = reg.GetValue("initial_weights", string.Empty).ToString();
                    }
                }

                if (!string.IsNullOrEmpty(value) )
                {
                    Dictionary<string, double> inner_params = new Dictionary<string, double>();
                    string[] split_value = value.Split(',');
                    foreach (string inner_val in split_value)
                    {
                        inner_params.Add(inner_val.Trim(), 0.0f);
                    }
                    initial_params.Add(inner_params);
                }
            }
            catch (Exception)
            {
            }

            return initial_params;
        }

        /// <summary>
        /// The list is cleared first so a reload does not duplicate names. Names are trimmed but
        /// empty entries are kept: "a,,b" gives "a", "" and "b".
        /// </summary>
        private void RetriveSpecialParams()
        {
            string value = string.Empty;

            try
            {
                special_params.Clear();

                using (RegistryKey reg = Registry.LocalMachine.CreateSubKey("SOFTWARE\\CALTETIX\\DataCollection\\Coefficient"))
                {
                    if (reg != null)
                    {
                        value = reg.GetValue("special_weights", string.Empty).ToString();
                    }
                }

                if (!string.IsNullOrEmpty(value))
                {
                    string[] split_value = value.Split(',');
                    foreach (string inner_val in split_value)
                    {
                        special_params.Add(inner_val.Trim());
                    }
                }
            }
            catch (Exception)
            {
            }
        }

    }
}
