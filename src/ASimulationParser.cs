/*
 * Simulated live values for running without a device. While the user file Simulation.txt exists,
 * its lines of "section value" pairs (blanks or tabs between) override what ADdb reads for those
 * sections.
 */
using System.Text.RegularExpressions;

namespace TorvaRia
{
    public class ASimulationParser
    {
        private const string kSimulationFileName = "Simulation.txt";

        public static bool IsSimulationActive()
        {
            return AUserFile.Exists(kSimulationFileName);
        }

        /// <returns>False when the file does not list the section.</returns>
        public static bool OverrideResult(string section, out int value)
        {
            foreach (string line in AUserFile.ReadAllLines(kSimulationFileName))
            {
                string[] pair = Regex.Split(line.Trim(), "[ \t]+");
                if (pair.Length >= 2 && section == pair[0])
                {
                    value = int.Parse(pair[1]);
                    return true;
                }
            }
            value = 0;
            return false;
        }
    }
}
