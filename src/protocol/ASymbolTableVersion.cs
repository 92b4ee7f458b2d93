using System;

namespace TorvaRia.protocol
{
    class ASymbolTableVersion
    {
        public void SetFirmwareVersionInfo(UInt16 firmwareVersion)
        {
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
                string[] stuff = lines[ii].Split(new char[] { '\t' });
                if (stuff.Length < 6)
                {
                    continue; // not enough matching columns
                }
                string firmVersion = stuff[0];
                string stVersion = stuff[1];
                string stFileName = stuff[2];
                string minFirmVersion = stuff[3];
                string maxFirmVersion = stuff[4];
                string avrDevice = stuff[5];
                // limit search to matching versions
                if (firmVersion.Trim() == fFirmwareVersion.ToString() || "*" == firmVersion)
                {
                    if (stVersion.Trim() == fSymbolTableVersion.ToString() || (fSymbolTableVersion == 0 && "" == stVersion))
                    {
                        string[] lines2 = ASecureFile.ReadAllLines("ST" + stFileName);
                        fSymbolTable = new ASymbolTable(lines2);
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
