/*
 * Keeps one of the device's two maps (chosen by IsMap1) as editable tables, plus the working
 * tables for AFR collection, and moves them to and from ADdb sections. ReadMap and WriteMap walk
 * the MapSpecific enum and pair each member with a section name and a table or the map name.
 * Setting IsMap1 reloads the tables, and setting MapName writes everything. In the AFR flow, the
 * AfrMode setter waits for the device to finish, and ReadAfrResults converts firmware readings
 * into displayed AFR tenths. Those readings are compared against the target table to get per-cell
 * fuel adds, which ApplyAfrCollectionFuelAdds adds into the fuel adjust table. Target AFRs persist
 * between sessions in a tab-separated user file.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using TorvaRia.protocol;

namespace TorvaRia
{
    public class AMap
    {
        /// <summary>
        /// Name passed to AUserFile.GetFullPath for the file that stores the AFR target table.
        /// </summary>
        private const string kAfrTargetUserFileName = "TargetAfrs";

        private ADdb fDdb;
        private bool fIsMap1;
        private AfrViewMode fAfrViewMode;

        public bool IsMap1
        {
            get
            {
                return fIsMap1;
            }
            set
            {
                // Switching maps does not write the previously selected map. The same table
                // objects are refilled from the newly selected map's sections.
                fIsMap1 = value;
                ReadMap();
            }
        }

        public bool IsSet(DiagnosticCode code)
        {
            // In offline or simulation mode no device data is read, and only AfrPresent and
            // AfrReady report as set.
            if (AComPort.OfflineMode || ASimulationParser.IsSimulationActive())
            {
                return (DiagnosticCode.AfrPresent == code || DiagnosticCode.AfrReady == code);
            }

            byte[] bytes;
            fDdb.Read("s.diagnostic_code", out bytes);
            // The code is used as a bit mask against the first byte of the diagnostic section, so
            // several codes can be set at once.
            return (0 != ((byte)code & bytes[0]));
        }

        /// <param name="feature">int to correspond to feature codes in 'p.device_type'</param>
        public bool HasFeature(InstalledFeature feature)
        {
            // Say we have special features in offline mode -
            //  this is more useful than NOT showing us special features in offline mode.
            if (AComPort.OfflineMode || ASimulationParser.IsSimulationActive())
            {
                return (InstalledFeature.FuelMap_QuickShift_TractionCtrl_Diagnostics == feature);
            }

            byte[] featureCode;
            fDdb.Read("p.device_type", out featureCode);

            // This is an equality test, not a bit test: the first byte of p.device_type must equal
            // the feature value exactly.
            return (featureCode[0] == (int)feature);
        }

        public AfrMode AfrMode
        {
            get
            {
                int afrMode;
                fDdb.Read("p.afr_mode", out afrMode);
                return (AfrMode)afrMode;
            }
            set
            {
                // The mode is written before any waiting, so the device sees the new mode at once.
                fDdb.Write((int)value, "p.afr_mode");

                // For Calculate and Zero the caller blocks: in offline mode the setter immediately
                // recurses to Off, which writes Off and returns since Off takes no further action.
                if (AfrMode.Calculate == value || AfrMode.Zero == value)
                {
                    fNeedsWarningBeforeApply = false;

                    if (AComPort.OfflineMode)
                    {
                        AfrMode = AfrMode.Off;
                        return;
                    }

                    // Give enough time for someone to have queued a start command.  This stinks.
                    System.Threading.Thread.Sleep(1000);

                    int mode;
                    // Polls the device until it reports Off, and the loop ends only when it does.
                    do
                    {
                        fDdb.ReadFromDevice("p.afr_mode");
                        fDdb.Read("p.afr_mode", out mode);
                    }
                    while (mode != (int)AfrMode.Off);

                    ReadAfrResults();

                    // Zero is followed by a recursive Calculate pass, which writes Calculate and
                    // repeats the wait and the results read.
                    if (AfrMode.Zero == value)
                    {
                        AfrMode = AfrMode.Calculate;
                    }
                    fIsApplyDisabled = false;
                }
            }
        }

        public AfrViewMode AfrViewMode
        {
            get { return fAfrViewMode; }
            set { fAfrViewMode = value; }
        }

        public bool IsApplyDisabled
        {
            // Simulation overrides both apply flags to false.
            get { return (fIsApplyDisabled && !ASimulationParser.IsSimulationActive()); }
        }

        public bool NeedsWarningBeforeApply
        {
            get { return (fNeedsWarningBeforeApply && !ASimulationParser.IsSimulationActive()); }
        }

        private bool fNeedsWarningBeforeApply = false;
        private bool fIsApplyDisabled = false;

        private ATable fAfrResultsTable;
        /// <summary>
        /// Per cell, holds the slot in fAfrResultsTableAccumulation that was written last.
        /// </summary>
        private ATable fAfrResultsTableNextIndex;
        /// <summary>
        /// Ring of 10 RPM/TPS tables that holds the recent readings per cell for
        /// GetAveragedCurrentAfr.
        /// </summary>
        private ATable[] fAfrResultsTableAccumulation = new ATable[10];
        private ATable fAfrTempFuelAddsTable;
        private ATable fAfrTempColorsTable;
        private ATable fAfrTargetsTable;

        private ATable fFuelAdjustTable;
        private ATable fFuelTrimTable;
        private ATable fTcAdjustTable;
        private ATable fCutLevelTable;
        private ATable fTcTrimTable;
        private ATable fCutTimeTable;

        public ATable AfrResultsTable { get { return fAfrResultsTable; } }
        public ATable AfrTempFuelAddsTable { get { return fAfrTempFuelAddsTable; } }
        public ATable AfrTempColorsTable { get { return fAfrTempColorsTable; } }
        public ATable AfrTargetsTable { get { return fAfrTargetsTable; } }
        //-------------------------
        public ATable FuelAdjustTable { get { return fFuelAdjustTable; } }
        public ATable FuelTrimTable { get { return fFuelTrimTable; } }
        public ATable TcAdjustTable { get { return fTcAdjustTable; } }
        public ATable CutLevelTable { get { return fCutLevelTable; } }
        public ATable TcTrimTable { get { return fTcTrimTable; } }
        public ATable CutTimeTable { get { return fCutTimeTable; } }
        //-------------------------
        public int CurrentTargetAfr
        {
            get
            {
                int rpmIndex, tpsIndex, gearIndex;
                GetCurrentOperatingPoint(out rpmIndex, out tpsIndex, out gearIndex);
                // Returns the target for the live RPM/TPS cell in tenths, for example 130 for
                // 13.0.
                return fAfrTargetsTable.GetCellByIndex(rpmIndex, tpsIndex);
            }
        }

        private string fMapName = "";
        public string MapName
        {
            get
            {
                return fMapName;
            }
            set
            {
                // Assigning a name writes the whole map to ADdb, not just the name section.
                fMapName = value;
                WriteMap();
            }
        }

        public AMap(ADdb ddb)
        {
            this.fDdb = ddb;

            fFuelAdjustTable = CreateRpmTpsTable();
            fFuelTrimTable = CreateGearTable();
            fTcAdjustTable = CreateRpmTpsTable();
            fCutLevelTable = CreateCutLevelsTable();
            fTcTrimTable = CreateGearTable();
            fCutTimeTable = CreateGearTransitionTable();

            fAfrResultsTable = CreateRpmTpsTable();
            fAfrTempFuelAddsTable = CreateRpmTpsTable();
            fAfrTempColorsTable = CreateRpmTpsTable();          // Contains 'TableCellColor.'s
            fAfrTargetsTable = CreateRpmTpsTable();

            // The fill must come first so that rows or columns missing from the saved file keep
            // 130 (13.0).
            FillTableWithSingleValue(fAfrTargetsTable, 130); // AFR = 13.0.
            LoadLastAfrTargetValues();

            // Accumulation is used for averaging.  It plays "catch-up' with the average after popping around 10 times.
            for (int ii = 0; ii < fAfrResultsTableAccumulation.Length; ii++)
            {
                fAfrResultsTableAccumulation[ii] = CreateRpmTpsTable();
            }

            // NextIndex is an index to the table of tables.
            fAfrResultsTableNextIndex = CreateRpmTpsTable();
        }

        private void LoadLastAfrTargetValues()
        {
            try
            {
                string fileName = AUserFile.GetFullPath(kAfrTargetUserFileName);
                if (File.Exists(fileName))
                {
                    string[] lines = File.ReadAllLines(fileName);
                    // File lines map to Y (TPS) rows and tab-separated values to X (RPM) columns.
                    // Extra lines or values are ignored, and short ones leave the remaining cells
                    // as they were.
                    for (int curY = 0; curY < Math.Min(lines.Length, fAfrTargetsTable.YAxis.GetSize()); curY++)
                    {
                        string line = lines[curY];
                        string[] rowValues = line.Split(new char[] { '\t' });
                        for (int curX = 0; curX < Math.Min(rowValues.Length, fAfrTargetsTable.XAxis.GetSize()); curX++)
                        {
                            fAfrTargetsTable.SetCellByIndex(curX, curY, int.Parse(rowValues[curX]));
                        }
                    }
                }
            }
            catch { }
        }

        public void SaveLastAfrTargetValues()
        {
            try
            {
                using (FileStream fs = File.Create(AUserFile.GetFullPath(kAfrTargetUserFileName)))
                {
                    using (StreamWriter writer = new StreamWriter(fs, Encoding.ASCII))
                    {
                        // Writes ASCII rows separated by "\n" with no trailing newline, and values
                        // separated by tabs, which is the layout LoadLastAfrTargetValues reads
                        // back. Errors are ignored.
                        string rowPrefix = "";
                        for (int curY = 0; curY < fAfrTargetsTable.YAxis.GetSize(); curY++)
                        {
                            string valueSeparator = "";
                            writer.Write(rowPrefix);

                            for (int curX = 0; curX < fAfrTargetsTable.XAxis.GetSize(); curX++)
                            {
                                writer.Write("{0}{1}", valueSeparator, fAfrTargetsTable.GetCellByIndex(curX, curY).ToString());
                                valueSeparator = "\t";
                            }
                            rowPrefix = "\n";
                        }
                    }
                }
            }
            catch { }
        }

        private void FillTableWithSingleValue(ATable table, int value)
        {
            for (int y = 0; y < table.YAxis.GetSize(); y++)
            {
                for (int x = 0; x < table.XAxis.GetSize(); x++)
                {
                    table.SetCellByIndex(x, y, value);
                }
            }
        }

        #region Reading + Writing

        /// <summary>
        /// MapBytes names the whole map section, and the other members name its subsections. Enum
        /// members not listed here throw.
        /// </summary>
        public string GetSectionByMapSpecific(MapSpecific mapSpecific)
        {
            switch (mapSpecific)
            {
                case MapSpecific.MapBytes:
                    return fIsMap1 ? "m.map1" : "m.map2";
                case MapSpecific.FuelAddByTpsAndRpm:
                    return fIsMap1 ? "m.map1.fa" : "m.map2.fa";
                case MapSpecific.FuelTrimByGear:
                    return fIsMap1 ? "m.map1.fa_gear_adder" : "m.map2.fa_gear_adder";
                case MapSpecific.TcByTpsAndRpm:
                    return fIsMap1 ? "m.map1.tc" : "m.map2.tc";
                case MapSpecific.TcCutLevelByTps:
                    return fIsMap1 ? "m.map1.tc_holdoff" : "m.map2.tc_holdoff";
                case MapSpecific.TcTrimByGear:
                    return fIsMap1 ? "m.map1.tc_gear_adder" : "m.map2.tc_gear_adder";
                case MapSpecific.CutTimeByUpFromGear:
                    return fIsMap1 ? "m.map1.shift_delay" : "m.map2.shift_delay";
                case MapSpecific.MapName:
                    return fIsMap1 ? "m.map1.map_name" : "m.map2.map_name";
            }
            throw new Exception(String.Format("Unknown map element: {0}.", mapSpecific.ToString()));
        }

        private object GetInstanceVarByMapSpecific(MapSpecific mapSpecific)
        {
            // MapBytes has no instance here and throws, which is why WriteMap and ReadMap skip it.
            // MapName returns the current name string.
            switch (mapSpecific)
            {
                case MapSpecific.FuelAddByTpsAndRpm:
                    return FuelAdjustTable;
                case MapSpecific.FuelTrimByGear:
                    return FuelTrimTable;
                case MapSpecific.TcByTpsAndRpm:
                    return TcAdjustTable;
                case MapSpecific.TcCutLevelByTps:
                    return CutLevelTable;
                case MapSpecific.TcTrimByGear:
                    return TcTrimTable;
                case MapSpecific.CutTimeByUpFromGear:
                    return CutTimeTable;
                case MapSpecific.MapName:
                    return MapName;
            }
            throw new Exception(String.Format("Unknown map element: {0}.", mapSpecific.ToString()));
        }

        /// <summary>
        /// This is an exact type match, so an instance of a class derived from ATable would not
        /// count as a table.
        /// </summary>
        private bool IsTable(MapSpecific mapSpecific)
        { return (typeof(ATable) == GetInstanceVarByMapSpecific(mapSpecific).GetType()); }

        private bool IsString(MapSpecific mapSpecific)
        { return (typeof(string) == GetInstanceVarByMapSpecific(mapSpecific).GetType()); }

        public void WriteMap()
        {
            foreach (MapSpecific mapSpecific in Enum.GetValues(typeof(MapSpecific)))
            {
                if (MapSpecific.MapBytes == mapSpecific) continue;

                string section = GetSectionByMapSpecific(mapSpecific);
                object mapComponent = GetInstanceVarByMapSpecific(mapSpecific);

                if (IsTable(mapSpecific))
                {
                    WriteTable(section, (ATable)mapComponent);
                }
                else if (IsString(mapSpecific))
                {
                    fDdb.Write((string)mapComponent, section);
                }
                else
                {
                    // other one is Byte
                    fDdb.Write(new byte[] { (byte)(int)mapComponent }, section);
                }
            }
        }

        public void ReadMap()
        {
            foreach (MapSpecific mapSpecific in Enum.GetValues(typeof(MapSpecific)))
            {
                if (MapSpecific.MapBytes == mapSpecific) continue;

                string section = GetSectionByMapSpecific(mapSpecific);
                if (IsTable(mapSpecific))
                {
                    ReadTable(section, (ATable)GetInstanceVarByMapSpecific(mapSpecific));
                }
                else if (MapSpecific.MapName == mapSpecific)
                {
                    // Reads into the field directly so that the MapName setter's WriteMap is not
                    // triggered while reading.
                    fDdb.Read(section, out fMapName);
                }
                else
                {
                    throw new Exception(String.Format("Unknown map element: {0}.", mapSpecific.ToString()));
                }
            }
        }

        /// <summary>
        /// These calls refresh ADdb's copy of the device data. ReadMap is what copies section data
        /// into this map's tables.
        /// </summary>
        public void ReadFromDevice()
        {
            fDdb.ReadFromDevice("v");
            fDdb.ReadMapAndParams();
            fDdb.ReadFromDevice("p.afr_mode");
        }

        private void ReadTable(string section, ATable table)
        {
            int xSize = table.XAxis.GetSize();
            int ySize = table.YAxis.GetSize();

            AMapPosition mapPos = fDdb.SymbolTable.GetMapPosById(section);
            int[] sizes = mapPos.ArraySizes;
            byte[] sectionBytes;
            fDdb.Read(section, out sectionBytes);

            // we always have a first axis, plus one dimension for each "map" element - array size - 1
            if (sizes.Length == 2)
            {
                int xAxisSize = sizes[0];
                int yAxisSize = sizes[1];
                if (xSize != xAxisSize - 1 || ySize != yAxisSize - 1)
                {
                    throw new Exception(String.Format(
                        "Array sizes differ for section {0}: table axes = [{1}][{2}] but section axes = [{3}][{4}].",
                        section, xSize, sizes[0] - 1, ySize, sizes[1] - 1));
                }

                // side note: axes are stored transposed, so params are actually at [1, x] and [y, 1]
                for (int curYAxisPos = 1; curYAxisPos < yAxisSize; curYAxisPos++)
                {
                    for (int curXAxisPos = 1; curXAxisPos < xAxisSize; curXAxisPos++)
                    {
                        int row = curYAxisPos - 1;
                        int col = curXAxisPos - 1;
                        // Bytes are stored with X as the major index: offset = x * yAxisSize + y.
                        // With 12 TPS rows (yAxisSize 13), cell col 0/row 0 reads byte 1*13+1 =
                        // 14.
                        int rawValue = fDdb.ProcessSignBit(section, sectionBytes[curXAxisPos * yAxisSize + curYAxisPos]);
                        table.SetCellByIndex(col, row, rawValue);
                    }
                }
            }
            else if (sizes.Length == 1)
            {
                // For 1-D sections byte 0 is skipped, and the cells start at byte 1, one per Y
                // axis entry.
                for (int curPos = 1; curPos <= table.YAxis.GetSize(); curPos++)
                {
                    table.SetCellByIndex(0, curPos - 1, fDdb.ProcessSignBit(section, sectionBytes[curPos]));
                }
            }
            else
            {
                throw new Exception("Unable to handle an array with dimensions > 2.");
            }
        }

        private void WriteTable(string section, ATable table)
        {
            int xSize = table.XAxis.GetSize();
            int ySize = table.YAxis.GetSize();

            AMapPosition mapPos = fDdb.SymbolTable.GetMapPosById(section);
            int[] sizes = mapPos.ArraySizes;
            // Only cell positions are filled. Every other byte of the section, including the
            // index-0 positions, is written as zero.
            byte[] sectionBytes = new byte[mapPos.Length];

            if (sizes.Length == 2)
            {
                int xAxisSize = sizes[0];
                int yAxisSize = sizes[1];
                if (xSize != xAxisSize - 1 || ySize != yAxisSize - 1)
                {
                    throw new Exception(String.Format(
                        "Array sizes differ for section {0}: table axes = [{1}][{2}] but section axes = [{3}][{4}].",
                        section, xSize, sizes[0] - 1, ySize, sizes[1] - 1));
                }

                // side note: axes are stored transposed, so params are actually at [1, x] and [y, 1]
                for (int curYAxisPos = 1; curYAxisPos < yAxisSize; curYAxisPos++)
                {
                    for (int curXAxisPos = 1; curXAxisPos < xAxisSize; curXAxisPos++)
                    {
                        int row = curYAxisPos - 1;
                        int col = curXAxisPos - 1;
                        // Uses the same transposed offset as ReadTable. In an unchecked context
                        // the byte cast keeps the low 8 bits, so -1 is stored as 255.
                        sectionBytes[curXAxisPos * yAxisSize + curYAxisPos] =
                            (byte)table.GetCellByIndex(col, row);
                    }
                }
            }
            else if (sizes.Length == 1)
            {
                for (int curPos = 1; curPos <= table.YAxis.GetSize(); curPos++)
                {
                    sectionBytes[curPos] = (byte)table.GetCellByIndex(0, curPos - 1);
                }
            }
            else
            {
                throw new Exception("Unable to handle an array with dimensions > 2.");
            }

            fDdb.Write(sectionBytes, section);

        }

        #endregion Reading + Writing

        #region Data Structure Creation

        private ATableAxis CreateRpmAxis()
        {
            // RPM axis from 500 to 18000 in steps of 500.
            return new ATableAxisByStep("RPM", 500, 18000, 500);
        }

        private ATableAxis CreateTpsAxis()
        {
            // 12 TPS points, which is why GetCurrentOperatingPoint clamps the TPS index to 11.
            ATableAxis axis = new ATableAxisByExplicit("TPS", new int[] { 0, 5, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 });
            axis.DisplaySuffix = "%";
            return axis;
        }

        private ATableAxis CreateGearAxis()
        {
            // 6 gears, matching the gear index clamp of 5.
            return new ATableAxisByExplicit("Gear", new int[] { 1, 2, 3, 4, 5, 6 });
        }

        private ATableAxis CreateGearTransitionAxis()
        {
            return new ATableAxisByExplicit("UpFrom", new int[] { 1, 2, 3, 4, 5 });
        }

        public ATable CreateRpmTpsTable()
        {
            return new ATable(CreateRpmAxis(), CreateTpsAxis());
        }

        public ATable CreateCutLevelsTable()
        {
            // One-dimensional tables use a single X column, so their cells are always read with x
            // = 0.
            return new ATable(ATableAxisByExplicit.CreateOneDimensional(), CreateTpsAxis());
        }

        public ATable CreateGearTable()
        {
            return new ATable(ATableAxisByExplicit.CreateOneDimensional(), CreateGearAxis());
        }

        public ATable CreateGearTransitionTable()
        {
            return new ATable(ATableAxisByExplicit.CreateOneDimensional(), CreateGearTransitionAxis());
        }

        #endregion Data Structure Creation

        #region AFR functions
        public void UpdateAfrCollectionDataPoint()
        {
            // AfrMode reads p.afr_mode from ADdb on each call.
            if (AfrMode == AfrMode.Collection)
            {
                int afrReady, afrSensor;
                fDdb.Read("s.afr_averaging", out afrReady);
                fDdb.Read("s.afr_sensor", out afrSensor);

                int rpmIndex, tpsIndex, gearIndex;
                GetCurrentOperatingPoint(out rpmIndex, out tpsIndex, out gearIndex);

                // A reading is stored for the current cell only when s.afr_averaging is nonzero
                // (or in simulation). The cell is then marked GoodAverage so its fuel add is
                // recomputed.
                if (0 != afrReady || ASimulationParser.IsSimulationActive())
                {
                    afrSensor = GetDisplayableAfr(afrSensor);
                    fAfrResultsTable.SetCellByIndex(rpmIndex, tpsIndex, afrSensor);
                    fAfrTempColorsTable.SetCellByIndex(rpmIndex, tpsIndex,
                         (int)TableCellColor.GoodAverage);
                }
                RefreshAfrTempFuelAddsTable();
                // Apply stays disabled while collecting, even on calls that stored no reading,
                // until a Calculate pass re-enables it.
                fIsApplyDisabled = true;
            }
        }

        private void RefreshAfrTempFuelAddsTable()
        {
            for (int x = 0; x < fAfrTempFuelAddsTable.XAxis.GetSize(); x++)
            {
                for (int y = 0; y < fAfrTempFuelAddsTable.YAxis.GetSize(); y++)
                {
                    int targetAfr = fAfrTargetsTable.GetCellByIndex(x, y);
                    int displayedAfr = fAfrResultsTable.GetCellByIndex(x, y);
                    TableCellColor color = (TableCellColor)fAfrTempColorsTable.GetCellByIndex(x, y);
                    // Cells not marked GoodAverage keep whatever fuel add they already had.
                    if (TableCellColor.GoodAverage == color)
                    {
                        int fuelAdd = GetFuelAdd(displayedAfr, targetAfr);
                        fAfrTempFuelAddsTable.SetCellByIndex(x, y, fuelAdd);
                    }
                }
            }
        }

        public int GetCurrentCutLevel()
        {
            int rpmIndex, tpsIndex, gearIndex;
            GetCurrentOperatingPoint(out rpmIndex, out tpsIndex, out gearIndex);
            // Cut level depends only on TPS.
            return CutLevelTable.GetCellByIndex(0, tpsIndex);
        }

        public int GetCurrentOverallSensitivity()
        {
            int rpmIndex, tpsIndex, gearIndex;
            GetCurrentOperatingPoint(out rpmIndex, out tpsIndex, out gearIndex);

            int trimSwitch;
            fDdb.Read("s.trim_switch", out trimSwitch);
            // Both Off switch positions count as 0.
            if ((int)TcAdjust.Off1 == trimSwitch || (int)TcAdjust.Off2 == trimSwitch)
            {
                trimSwitch = 0;
            }

            int trimValue = TcTrimTable.GetCellByIndex(0, gearIndex);
            if ((int)TcTrimByGear.Off == trimValue) trimValue = 0;

            int total = trimValue + trimSwitch + TcAdjustTable.GetCellByIndex(rpmIndex, tpsIndex);
            // The sum is clamped to 0..10, for example gear trim 2 + switch 3 + table 7 = 12,
            // which returns 10.
            return Math.Max(0, Math.Min(10, total));
        }

        public void GetCurrentOperatingPoint(out int rpmIndex, out int tpsIndex, out int gearIndex)
        {
            int sdr;
            fDdb.Read("s.d_r", out sdr);

            int sdt;
            fDdb.Read("s.d_t", out sdt);

            int sg;
            fDdb.Read("s.g", out sg);

            // Device values are 1-based, so 1 is subtracted and the result clamped: s.d_t = 0
            // gives index 0, and s.d_t = 15 gives 11.
            rpmIndex = Math.Min(Math.Max(0, sdr - 1), FuelAdjustTable.XAxis.GetSize() - 1);
            tpsIndex = Math.Min(Math.Max(0, sdt - 1), 11);
            gearIndex = Math.Min(Math.Max(0, sg - 1), 5);
        }

        public int GetCurrentTotalFuelAdjust()
        {
            int sfap;
            fDdb.Read("s.fap", out sfap);
            return sfap;
        }

        public int GetCurrentTotalTcAdjust()
        {
            int rpmIndex, tpsIndex, gearIndex;
            GetCurrentOperatingPoint(out rpmIndex, out tpsIndex, out gearIndex);
            // Unlike GetCurrentOverallSensitivity, this neither maps Off values to 0 nor clamps
            // the sum.
            return TcAdjustTable.GetCellByIndex(rpmIndex, tpsIndex) + TcTrimTable.GetCellByIndex(0, gearIndex);
        }

        private double GetAfrResultsSlope()
        {
            return 0.021;
        }

        private double GetAfrResultsIntercept()
        {
            return 10.9;
        }

        public int GetDisplayableAfr(int internalFirmwareAfr)
        {
            double result = internalFirmwareAfr;
            // Linear conversion to AFR tenths: round((fw * 0.021 + 10.9) * 10). Firmware 0 gives
            // 109 (10.9), 100 gives 130 and 254 gives 162.
            result = result * GetAfrResultsSlope() + GetAfrResultsIntercept();
            return (int)(Math.Round(result * 10));
        }

        /// <summary>Converts AFR results from their displayed representation (like 14.7) into
        /// the basic units that the firmware uses.</summary>
        public int ConvertDisplayedAfrToFirmwareFormat(int displayedAfr)
        {
            // Inverse of GetDisplayableAfr, truncated toward zero. Displayed 109 converts back to
            // 0, which ReadAfrResults treats as "no data".
            return (int)((displayedAfr / 10.0 - GetAfrResultsIntercept()) / GetAfrResultsSlope());
        }

        private int GetFuelAdd(int displayedAfr, int targetAfr)
        {
            // The AFR difference in tenths is scaled by the configured gain and truncated. With a
            // gain of 0.5, 140 against a target of 130 gives 5.
            return (int)((displayedAfr - targetAfr) * Double.Parse(AStaticConfig.GetStr(AStaticConfig.kDefaultFuelAddGainFactor)));
        }

        public void ReadAfrResults()
        {
            fDdb.ReadFromDevice("m.afr_results");
            ReadTable("m.afr_results", fAfrResultsTable);

            for (int col = 0; col < fAfrResultsTable.XAxis.GetSize(); col++)
            {
                for (int row = 0; row < fAfrResultsTable.YAxis.GetSize(); row++)
                {
                    int fwAfr = fAfrResultsTable.GetCellByIndex(col, row);
                    // 255 is treated as an empty cell and becomes 0, which displays as 109.
                    if (255 == fwAfr) fwAfr = 0;
                    int displayedAfr = GetDisplayableAfr(fwAfr);
                    fAfrResultsTable.SetCellByIndex(col, row, displayedAfr);
                }
            }

            for (int col = 0; col < fAfrResultsTable.XAxis.GetSize(); col++)
            {
                for (int row = 0; row < fAfrResultsTable.YAxis.GetSize(); row++)
                {
                    int displayedAfr = fAfrResultsTable.GetCellByIndex(col, row);
                    int fwAfr = ConvertDisplayedAfrToFirmwareFormat(displayedAfr);
                    // Converting back to firmware units finds the empty cells. They get no fuel
                    // add and are marked Disabled, so Apply skips them. A firmware reading of
                    // exactly 0 is treated the same way.
                    if (fwAfr == 0)
                    {
                        fAfrTempFuelAddsTable.SetCellByIndex(col, row, 0);
                        fAfrTempColorsTable.SetCellByIndex(col, row, (int)TableCellColor.Disabled);
                    }
                    else
                    {
                        int targetAfr = fAfrTargetsTable.GetCellByIndex(col, row);
                        int fa = GetFuelAdd(displayedAfr, targetAfr);
                        fAfrTempFuelAddsTable.SetCellByIndex(col, row, fa);
                        fAfrTempColorsTable.SetCellByIndex(col, row, (int)TableCellColor.GoodAverage);
                    }
                }
            }
        }

        public ADdb Ddb { get { return fDdb; } }

        public void ApplyAfrCollectionFuelAdds()
        {
            // Marks that a later Calculate/Zero must clear this before the next apply runs without
            // a warning.
            fNeedsWarningBeforeApply = true;
            for (int col = 0; col < fAfrResultsTable.XAxis.GetSize(); col++)
            {
                for (int row = 0; row < fAfrResultsTable.YAxis.GetSize(); row++)
                {
                    ApplyAfrCollectionFuelAdd(col, row);
                }
            }
            WriteMap();
        }

        public void ApplyAfrCollectionFuelAdds(List<KeyValuePair<int,int>> cells)
        {
            fNeedsWarningBeforeApply = true;
            foreach (KeyValuePair<int, int> cell in cells)
            {
                // Key is the column (RPM index) and Value is the row (TPS index).
                ApplyAfrCollectionFuelAdd(cell.Key, cell.Value);
            }
            WriteMap();
        }

        private void ApplyAfrCollectionFuelAdd(int col, int row)
        {
            int fa = fAfrTempFuelAddsTable.GetCellByIndex(col, row);
            TableCellColor color = (TableCellColor)fAfrTempColorsTable.GetCellByIndex(col, row);
            if (TableCellColor.GoodAverage == color)
            {
                // Only GoodAverage cells change, by adding their fuel add to the existing fuel
                // adjust value. The caller then writes the whole map.
                FuelAdjustTable.SetCellByIndex(col, row, FuelAdjustTable.GetCellByIndex(col, row) + fa);
            }
        }

        public void ClearAfrCollectionData()
        {
            fAfrTempFuelAddsTable.Clear();
            fAfrTempColorsTable.Clear();
            fAfrResultsTable.Clear();
            // Blocks until the device reports Off, then runs a Calculate pass through the AfrMode
            // setter.
            AfrMode = AfrMode.Zero;  // will proceed to Calculate
        }

        public int GetAveragedCurrentAfr()
        {
            int rpmIndex, tpsIndex, gearIndex;
            GetCurrentOperatingPoint(out rpmIndex, out tpsIndex, out gearIndex);

            int fwAfr;
            fDdb.Read("s.afr_sensor", out fwAfr);
            int displayedAfr = GetDisplayableAfr(fwAfr);

            // Empty (zero) slots are seeded with the current reading so early averages are not
            // pulled toward 0. On the first reading of 130 all ten slots become 130.
            for (int ii = 0; ii < fAfrResultsTableAccumulation.Length; ii++)
            {
                if (fAfrResultsTableAccumulation[ii].GetCellByIndex(rpmIndex, tpsIndex) == 0)
                {
                    fAfrResultsTableAccumulation[ii].SetCellByIndex(rpmIndex, tpsIndex, displayedAfr);
                }
            }

            int nextIndex = fAfrResultsTableNextIndex.GetCellByIndex(rpmIndex, tpsIndex);
            // Advances this cell's ring position and overwrites that slot. Adding 140 after ten
            // slots of 130 totals 1310, and integer division returns 131.
            nextIndex = ((nextIndex + 1) % fAfrResultsTableAccumulation.Length);

            fAfrResultsTableNextIndex.SetCellByIndex(rpmIndex, tpsIndex, nextIndex);

            fAfrResultsTableAccumulation[nextIndex].SetCellByIndex(rpmIndex, tpsIndex, displayedAfr);

            int totalValue = 0;
            for (int ii = 0; ii < fAfrResultsTableAccumulation.Length; ii++)
            {
                totalValue += fAfrResultsTableAccumulation[ii].GetCellByIndex(rpmIndex, tpsIndex);
            }

            return (totalValue / fAfrResultsTableAccumulation.Length);
        }

        public void ClearCurrentMap()
        {
            string mapSection = GetSectionByMapSpecific(MapSpecific.MapBytes);
            AMapPosition mapPos = fDdb.SymbolTable.GetMapPosById(mapSection);
            // A zero-filled buffer of the full map length overwrites every section of the selected
            // map. ReadMap then reloads the tables and the name from the zeroed data.
            byte[] mapData = new byte[mapPos.Length];
            fDdb.Write(mapData, mapSection);
            ReadMap();
        }

        public int GetMaxDisplayableAfrInt()
        {
            // 254 is the top firmware value, because 255 marks an empty cell. The displayable
            // range is therefore 109 to 162.
            return GetDisplayableAfr(254);
        }

        public int GetMinDisplayableAfrInt()
        {
            return GetDisplayableAfr(0);
        }

        #endregion AFR functions

        #region Smoothing
        public void SmoothFuelAdds()
        {
            ASmoothing.SmoothData(fFuelAdjustTable);
            WriteMap();
        }

        public void SmoothFuelAdds(int minCol, int maxCol, int minRow, int maxRow)
        {
            // Row bounds are mirrored by ySize - 2 - row and swapped. With 12 TPS rows, minRow 1
            // and maxRow 3 become 7 and 9.
            ASmoothing.SmoothData(fFuelAdjustTable, minCol, maxCol,
                fFuelAdjustTable.YAxis.GetSize() - 2 - maxRow, fFuelAdjustTable.YAxis.GetSize() - 2 - minRow);
            WriteMap();
        }
        #endregion Smoothing

        public ASymbolTable SymbolTable { get { return fDdb.SymbolTable; } }
    }
}
