/*
 * Maps section names of the device's memory to positions. The text has a header line, then one
 * section a line with tab-separated columns: name, I/O group number, start, length in bytes and
 * array sizes (blank for a scalar, else e.g. "37,13"). An element of an array, "name[i][j]" or
 * "name[i]", is the one byte at the row-major offset inside that array.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TorvaRia
{
    public class ASymbolTable
    {
        private Dictionary<string, AMapPosition> fPositions = new Dictionary<string, AMapPosition>();
        private List<string> fSections = new List<string>();

        public ASymbolTable(string[] lines)
        {
            // first line is header - start iterating from 2nd line (index=1).
            for (int ii = 1; ii < lines.Length; ii++)
            {
                string[] columns = lines[ii].TrimEnd('\r').Split(new char[] { '\t' });
                if (columns.Length < 4)
                {
                    continue; // blank or incomplete line
                }
                List<int> sizes = new List<int>();
                if (columns.Length > 4 && "" != columns[4].Trim())
                {
                    foreach (string size in columns[4].Split(new char[] { ',' }))
                    {
                        sizes.Add(int.Parse(size));
                    }
                }
                string name = columns[0].Trim();
                fPositions[name] = new AMapPosition(int.Parse(columns[2]), int.Parse(columns[3]),
                    (IoGroup)int.Parse(columns[1]), sizes.ToArray());
                fSections.Add(name);
            }
        }

        public IEnumerable<string> GetAllSections()
        {
            return fSections;
        }

        public AMapPosition GetMapPosById(string id)
        {
            if (fPositions.ContainsKey(id))
            {
                return fPositions[id];
            }

            Match m = Regex.Match(id, @"^([^\[]+)((\[[0-9]+\])+)$");
            if (!m.Success || !fPositions.ContainsKey(m.Groups[1].Value))
            {
                throw new Exception(String.Format("Unknown section \"{0}\".", id));
            }

            AMapPosition array = fPositions[m.Groups[1].Value];
            int[] sizes = array.ArraySizes;
            int offset = 0;
            int dimension = 0;
            foreach (Capture index in m.Groups[3].Captures)
            {
                if (dimension >= sizes.Length)
                {
                    offset = array.Length; // more indices than the array has dimensions
                    break;
                }
                offset = offset * sizes[dimension++] + int.Parse(index.Value.Trim('[', ']'));
            }
            if (offset >= array.Length)
            {
                throw new Exception(String.Format("Element outside the array: \"{0}\".", id));
            }
            return new AMapPosition(array.Start + offset, 1, array.IoGroup, new int[0]);
        }
    }
}
