/*
 * Fixed settings, read by key.
 */
using System.Collections.Generic;

namespace TorvaRia
{
    public class AStaticConfig
    {
        /// <summary>Fuel add in percent for each tenth of AFR between the measured and the target AFR.</summary>
        public const string kDefaultFuelAddGainFactor = "DefaultFuelAddGainFactor";

        private static Dictionary<string, string> sValues = new Dictionary<string, string>
        {
            { kDefaultFuelAddGainFactor, "0.77" },
        };

        public static string GetStr(string key)
        {
            return sValues[key];
        }
    }
}
