/*
 * Picks and loads the symbol table for a firmware version and an optional symbol table version.
 * The tab-separated lines of the STV file are scanned after the header row. The first row with a
 * matching firmware column (or "*") and a matching symbol-table column loads "ST" plus its file
 * name into an ASymbolTable. If no row matches, the method throws.
 */
using System;

namespace TorvaRia.protocol
{
    class ASymbolTableVersion
    {
        public void SetFirmwareVersionInfo(UInt16 firmwareVersion)
        {
            // 0 stands for "no symbol table version" and matches rows whose version column is
            // empty.
            SetFirmwareVersionInfo(firmwareVersion, 0);
        }
        public void SetFirmwareVersionInfo(UInt16 firmwareVersion, UInt16 symbolTableVersion)
        {
            fFirmwareVersion = firmwareVersion;
            fSymbolTableVersion = symbolTableVersion;

            string[] lines = ASecureFile.ReadAllLines("STV");
            // first line is header - start iterating from 2nd line (index=1).
            for (int ii = 1; ii < lines.Length; ii++)
            {
                string[] columns = lines[ii].Split(new char[] { '\t' });
                // Rows with fewer than six tab-separated columns are skipped. Only the first three
                // columns affect the match.
                if (columns.Length < 6)
                {
                    continue; // not enough matching columns
                }
                string firmVersion = columns[0];
                string stVersion = columns[1];
                string stFileName = columns[2];
                string minFirmVersion = columns[3];
                string maxFirmVersion = columns[4];
                string avrDevice = columns[5];
                // limit search to matching versions
                if (firmVersion.Trim() == fFirmwareVersion.ToString() || "*" == firmVersion)
                {
                    if (stVersion.Trim() == fSymbolTableVersion.ToString() || (fSymbolTableVersion == 0 && "" == stVersion))
                    {
                        string[] symbolTableLines = ASecureFile.ReadAllLines("ST" + stFileName);
                        fSymbolTable = new ASymbolTable(symbolTableLines);
                        return;
                    }
                }
            }

            throw new Exception("Required configuration files not found for this device.  Error code: " + fFirmwareVersion.ToString() + "/" + fSymbolTableVersion.ToString());
        }

        private UInt32 fFirmwareVersion,fSymbolTableVersion;
        private ASymbolTable fSymbolTable;
    }
}
