/*
 * Checks the map model both against the scripted device and offline. It covers reading, writing
 * and clearing maps, where table cells land in the device arrays, saving and loading map files
 * through the file dialogs, turning AFR results into fuel adds, live status read from the device
 * or from Simulation.txt, and smoothing of fuel adds. Device arguments seed named device values as
 * comma-separated bytes. An offline map writes to the Ddb's own memory, so tests read the arrays
 * back with Ddb.Read.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace TorvaRia.Tests
{
    public class MapTests : UserFolderTest
    {
        private static AMap OnlineMap()
        {
            // Reading the whole map before choosing map 1 leaves map 1 selected, so tests that
            // want map 2 switch after the read.
            AMap map = new AMap(new ADdb(null));
            Assert.False(AComPort.OfflineMode);
            map.ReadFromDevice();
            map.IsMap1 = true;
            return map;
        }

        private static AMap OfflineMap()
        {
            AMap map = new AMap(new ADdb(null));
            map.IsMap1 = true;
            return map;
        }

        /// <summary>AFR results with no data (255) but in the cells given, as col, row, value.</summary>
        private static byte[] AfrResults(params int[] cells)
        {
            // The array is 37 by 13 with a border: cell (col, row) sits at (col + 1) * 13 + row +
            // 1, so cell (2, 3) is index 43.
            byte[] results = Enumerable.Repeat((byte)255, 37 * 13).ToArray();
            for (int i = 0; i < cells.Length; i += 3) results[(cells[i] + 1) * 13 + cells[i + 1] + 1] = (byte)cells[i + 2];
            return results;
        }

        [Fact]
        public void DdbKeepsSerialNumberAndVersionOnTheDevice()
        {
            using (new Device("v=1,23"))
            {
                ADdb ddb = new ADdb(null);
                ddb.ReadFromDevice("v");
                Assert.Equal("2.79", ddb.ReadVersion());
                // The serial number written here is read back by a fresh Ddb after Disconnect, so
                // the write reached the device.
                ddb.WriteSerialNumber("240312345");
                ddb.Disconnect();

                ADdb fresh = new ADdb(null);
                fresh.ReadFromDevice("p");
                Assert.Equal("240312345", fresh.ReadSerialNumber());
                fresh.Disconnect();
            }
        }

        [Fact]
        public void MapIsReadWrittenAndClearedOnTheDevice()
        {
            // Map 2 starts with trim bytes 0, 1, 2, 3, 4, 5, 251. The trim table begins one byte
            // in, so cell (0, 0) is 1 and cell (0, 5) is the signed byte 251, which is -5.
            using (new Device("m.map2.fa_gear_adder=0,1,2,3,4,5,251", "m.map2.map_name=84,119,111"))
            {
                AMap map = OnlineMap();
                map.IsMap1 = false;
                Assert.Equal("Two", map.MapName);
                Assert.Equal(1, map.FuelTrimTable.GetCellByIndex(0, 0));
                Assert.Equal(-5, map.FuelTrimTable.GetCellByIndex(0, 5));
                // There is no WriteMap call; the set cell and name reach the device by Disconnect,
                // as the next read shows.
                map.FuelTrimTable.SetCellByIndex(0, 0, -3);
                map.MapName = "Tuned";
                map.Ddb.Disconnect();

                map = OnlineMap();
                // Map 1 is selected after a read and keeps its empty name, because only map 2 was
                // changed.
                Assert.Equal("", map.MapName);
                map.IsMap1 = false;
                Assert.Equal("Tuned", map.MapName);
                Assert.Equal(-3, map.FuelTrimTable.GetCellByIndex(0, 0));
                // Clears map 2, the selected one, so the next read finds its name empty and its
                // trim zero.
                map.ClearCurrentMap();
                map.Ddb.Disconnect();

                map = OnlineMap();
                map.IsMap1 = false;
                Assert.Equal("", map.MapName);
                Assert.Equal(0, map.FuelTrimTable.GetCellByIndex(0, 5));
                map.Ddb.Disconnect();
            }
        }

        [Fact]
        public void TableCellsLandWhereReadTableReadsThem()
        {
            // Offline, WriteMap stores the tables in the Ddb's own memory, where Read finds them.
            AMap map = OfflineMap();
            map.FuelAdjustTable.SetCellByIndex(2, 3, -4);
            map.CutLevelTable.SetCellByIndex(0, 11, 6);
            map.WriteMap();
            byte[] fa, holdoff;
            map.Ddb.Read("m.map1.fa", out fa);
            map.Ddb.Read("m.map1.tc_holdoff", out holdoff);
            // Cell (2, 3) lands at (2 + 1) * 13 + 3 + 1 = 43 as the signed byte 252, which is -4.
            // Cut level row 11 lands at holdoff index 12.
            Assert.Equal(252, fa[3 * 13 + 4]);
            Assert.Equal(6, holdoff[12]);
            // Only the two set cells are nonzero across both arrays, so nothing else was written
            // there.
            Assert.Equal(2, fa.Count(b => b != 0) + holdoff.Count(b => b != 0));

            // Clearing the table and reading the map back restores the cell from the stored array.
            map.FuelAdjustTable.Clear();
            map.ReadMap();
            Assert.Equal(-4, map.FuelAdjustTable.GetCellByIndex(2, 3));
        }

        [Fact]
        public void MapFilesAreSavedAndLoaded()
        {
            string file = Path.Combine(Path.GetTempPath(), "zfitest.pim2");
            // Runs on the Ui thread because the filer opens modal dialogs, which DialogAnswerer
            // answers there.
            Ui.Run(() =>
            {
                AMap map = OfflineMap();
                map.FuelAdjustTable.SetCellByIndex(2, 3, 12);
                map.FuelTrimTable.SetCellByIndex(0, 1, -4);
                map.TcTrimTable.SetCellByIndex(0, 1, 2);
                map.MapName = "Saved";
                AMapFiler filer = new AMapFiler(map);
                string last;
                Assert.False(filer.HasLastMapFileName(MapFileType.FuelMap, out last));
                using (DialogAnswerer answers = new DialogAnswerer(file))
                {
                    // The answerer gives the file name to the save dialog and closes message
                    // boxes. Its captions must include the confirmation for a saved fuel map.
                    filer.SaveMap(null, MapFileType.FuelMap);
                    Assert.Contains("Saved Fuel Map File", answers.Captions);
                }
                byte[] saved = File.ReadAllBytes(file);
                // A fuel map file starts with the magic byte 228 and is 1 + 481 + 7 + 16 bytes
                // long; 481 is 37 by 13, the size of the fa array.
                Assert.Equal(new[] { 228, 1 + 481 + 7 + 16 }, new[] { saved[0], saved.Length });
                // Saving remembers the file name without its folder.
                Assert.True(filer.HasLastMapFileName(MapFileType.FuelMap, out last));
                Assert.Equal("zfitest.pim2", last);

                map.ClearCurrentMap();
                Assert.Equal(0, map.FuelAdjustTable.GetCellByIndex(2, 3));
                using (new DialogAnswerer(file)) filer.LoadMap(null, MapFileType.FuelMap);
                Assert.Equal(12, map.FuelAdjustTable.GetCellByIndex(2, 3));
                Assert.Equal(-4, map.FuelTrimTable.GetCellByIndex(0, 1));
                Assert.Equal("Saved", map.MapName);
                // The file holds only the fuel pages: TC trim was set before saving, yet it reads
                // 0 after the clear and load.
                Assert.Equal(0, map.TcTrimTable.GetCellByIndex(0, 1));

                map.TcTrimTable.SetCellByIndex(0, 1, 2);
                map.WriteMap();
                // Clearing the fuel page zeroes the fuel adds, keeps the TC trim written to the
                // map, and forgets the last fuel file name.
                filer.ClearCurrentPage(MapFileType.FuelMap);
                Assert.Equal(0, map.FuelAdjustTable.GetCellByIndex(2, 3));
                Assert.Equal(2, map.TcTrimTable.GetCellByIndex(0, 1));
                Assert.False(filer.HasLastMapFileName(MapFileType.FuelMap, out last));
            });
            File.Delete(file);
        }

        [Fact]
        public void FileWithoutTheMagicByteIsRefused()
        {
            string file = Path.Combine(Path.GetTempPath(), "zfitest.ztc1");
            // The file has the length of a TC map but all zero bytes, so its first byte is not the
            // magic value.
            File.WriteAllBytes(file, new byte[1 + 481 + 13 + 7]);
            Ui.Run(() =>
            {
                AMap map = OfflineMap();
                map.TcAdjustTable.SetCellByIndex(0, 0, 9);
                map.WriteMap();
                AMapFiler filer = new AMapFiler(map);
                // With a null name, any dialog found is closed rather than answered, so the
                // refusal's message box is closed and its caption kept.
                using (DialogAnswerer answers = new DialogAnswerer(null))
                {
                    // The path is given directly, so no file dialog opens.
                    filer.LoadMap(null, MapFileType.TcMap, file);
                    Assert.Contains("Invalid File", answers.Captions);
                }
                // The refused load leaves the table as written and records no last file name.
                Assert.Equal(9, map.TcAdjustTable.GetCellByIndex(0, 0));
                string last;
                Assert.False(filer.HasLastMapFileName(MapFileType.TcMap, out last));
            });
            File.Delete(file);
        }

        [Fact]
        public void AfrResultsFromTheDeviceBecomeFuelAdds()
        {
            // Seeds the device's AFR results with one reading, 148 at cell (2, 3), and no data
            // everywhere else.
            using (new Device("m.afr_results=" + string.Join(",", AfrResults(2, 3, 148))))
            {
                AMap map = OnlineMap();
                // Calculate runs on assignment, and the mode then falls back to Off. The reading
                // of 148 gives a result of 140 and a fuel add of 7 at that cell, while a cell
                // without data is colored Disabled.
                map.AfrMode = AfrMode.Calculate;
                Assert.Equal(AfrMode.Off, map.AfrMode);
                Assert.Equal(140, map.AfrResultsTable.GetCellByIndex(2, 3));
                Assert.Equal(7, map.AfrTempFuelAddsTable.GetCellByIndex(2, 3));
                Assert.Equal((int)TableCellColor.GoodAverage, map.AfrTempColorsTable.GetCellByIndex(2, 3));
                Assert.Equal((int)TableCellColor.Disabled, map.AfrTempColorsTable.GetCellByIndex(2, 4));

                // Without a list, every collected cell is applied: the cell with data gets 7 and a
                // cell without data stays 0.
                map.ApplyAfrCollectionFuelAdds();
                Assert.Equal(7, map.FuelAdjustTable.GetCellByIndex(2, 3));
                Assert.Equal(0, map.FuelAdjustTable.GetCellByIndex(2, 4));

                // Clearing resets the temporary colors and fuel adds.
                map.ClearAfrCollectionData();
                Assert.Equal((int)TableCellColor.Disabled, map.AfrTempColorsTable.GetCellByIndex(2, 3));
                Assert.Equal(0, map.AfrTempFuelAddsTable.GetCellByIndex(2, 3));
                map.Ddb.Disconnect();
            }
        }

        [Fact]
        public void ChosenCellsAloneGetTheirFuelAdds()
        {
            AMap map = OfflineMap();
            // Offline, the results go straight into the Ddb's memory. ReadAfrResults then computes
            // adds for both cells: 7 and 3.
            map.Ddb.Write(AfrResults(2, 3, 148, 4, 5, 120), "m.afr_results");
            map.ReadAfrResults();
            Assert.Equal(3, map.AfrTempFuelAddsTable.GetCellByIndex(4, 5));
            // Only the listed (col, row) pair is applied, so cell (4, 5) keeps 0 although its add
            // is 3.
            map.ApplyAfrCollectionFuelAdds(new List<KeyValuePair<int, int>> { new KeyValuePair<int, int>(2, 3) });
            Assert.Equal(7, map.FuelAdjustTable.GetCellByIndex(2, 3));
            Assert.Equal(0, map.FuelAdjustTable.GetCellByIndex(4, 5));
        }

        [Fact]
        public void CollectionFollowsTheSimulatedOperatingPointAndKeepsTargets()
        {
            // Each Simulation line is a name and a value split by a space or a tab. The values 3,
            // 4 and 2 make the operating point rpm 2, tps 3 and gear 1, one less each, so
            // collection fills cell (2, 3).
            WriteUserFile("Simulation.txt", "s.d_r 3", "s.d_t\t4", "s.g 2", "s.afr_sensor 148", "s.afr_averaging 0");
            AMap map = OfflineMap();
            map.AfrMode = AfrMode.Collection;
            map.UpdateAfrCollectionDataPoint();
            Assert.Equal(140, map.AfrResultsTable.GetCellByIndex(2, 3));
            Assert.Equal((int)TableCellColor.GoodAverage, map.AfrTempColorsTable.GetCellByIndex(2, 3));
            Assert.Equal(7, map.AfrTempFuelAddsTable.GetCellByIndex(2, 3));
            Assert.Equal(140, map.GetAveragedCurrentAfr());

            // With no target set, the current target is 130. A target saved for cell (2, 3) is
            // read back as the current target by a new map on the same Ddb.
            Assert.Equal(130, map.CurrentTargetAfr);
            map.AfrTargetsTable.SetCellByIndex(2, 3, 135);
            map.SaveLastAfrTargetValues();
            Assert.Equal(135, new AMap(map.Ddb).CurrentTargetAfr);
        }

        [Fact]
        public void LiveStatusComesFromTheDevice()
        {
            // Device values set the operating point to rpm 2, tps 3 and gear 1, the fuel adjust to
            // the signed byte -5, and TC cell (2, 3) to 4 at index (2 + 1) * 13 + 3 + 1 = 43.
            using (new Device("s.d_r=3", "s.d_t=4", "s.g=2", "s.fap=251", "s.trim_switch=2", "s.diagnostic_code=16",
                "p.device_type=2", "m.map1.tc_holdoff=0,1,2,3,6", "m.map1.tc_gear_adder=0,0,1",
                "m.map1.tc=" + string.Join(",", Enumerable.Range(0, 44).Select(i => i == 43 ? 4 : 0))))
            {
                AMap map = OnlineMap();
                // Reads section s, the live status, after the map.
                map.Ddb.ReadFromDevice("s");
                int rpm, tps, gear;
                map.GetCurrentOperatingPoint(out rpm, out tps, out gear);
                Assert.Equal(new[] { 2, 3, 1 }, new[] { rpm, tps, gear });
                // Cut level 6 is the holdoff value at index tps + 1 = 4. The TC total of 5 is the
                // cell's 4 plus the gear adder 1 at index gear + 1 = 2.
                Assert.Equal(6, map.GetCurrentCutLevel());
                Assert.Equal(-5, map.GetCurrentTotalFuelAdjust());
                Assert.Equal(5, map.GetCurrentTotalTcAdjust());
                Assert.Equal(7, map.GetCurrentOverallSensitivity());
                Assert.True(map.IsSet(DiagnosticCode.NoRpmSignal));
                Assert.False(map.IsSet(DiagnosticCode.AfrReady));
                Assert.True(map.HasFeature(InstalledFeature.FuelMap_QuickShift_Diagnostics));
                Assert.False(map.HasFeature(InstalledFeature.FuelMap_QuickShift_TractionCtrl_Diagnostics));
                map.Ddb.Disconnect();
            }
        }

        [Fact]
        public void SimulationOverridesListedSectionsAndOfflineStatusRules()
        {
            // The listed s values replace live status, while other sections such as p still come
            // from the Ddb, so the afr_mode written below is the one read.
            WriteUserFile("Simulation.txt", "s.d_r 3", "s.d_t 4", "s.g 2", "s.trim_switch 127", "s.fap -7");
            AMap map = OfflineMap();
            map.TcTrimTable.SetCellByIndex(0, 1, -9);
            map.TcAdjustTable.SetCellByIndex(2, 3, 12);
            map.WriteMap();
            map.Ddb.Write(2, "p.afr_mode");
            Assert.Equal(AfrMode.Calculate, map.AfrMode);
            // The TC total of 3 is the adjust cell (2, 3) value of 12 plus the gear 1 trim of -9,
            // the value that TC trim shows as Off.
            Assert.Equal(-7, map.GetCurrentTotalFuelAdjust());
            Assert.Equal(10, map.GetCurrentOverallSensitivity());
            Assert.Equal(3, map.GetCurrentTotalTcAdjust());
            // Offline, the diagnostics report AFR present and no missing rpm signal, and the
            // feature reported is the one with traction control, not fuel map only.
            Assert.True(map.IsSet(DiagnosticCode.AfrPresent));
            Assert.False(map.IsSet(DiagnosticCode.NoRpmSignal));
            Assert.True(map.HasFeature(InstalledFeature.FuelMap_QuickShift_TractionCtrl_Diagnostics));
            Assert.False(map.HasFeature(InstalledFeature.FuelMap_Diagnostics));
        }

        [Fact]
        public void SmoothingAveragesNeighboursInTheTable()
        {
            AMap map = OfflineMap();
            // Each cell becomes the integer mean of itself and its up to four edge neighbours. The
            // 10 at (5, 5) gives 10 / 5 = 2 to that cell and to (4, 5), while the diagonal (4, 4)
            // stays 0. The 9 in the corner averages over three cells to 3 and, at (1, 0), over
            // four cells to 2.
            map.FuelAdjustTable.SetCellByIndex(5, 5, 10);
            map.FuelAdjustTable.SetCellByIndex(0, 0, 9);
            map.SmoothFuelAdds();
            Assert.Equal(2, map.FuelAdjustTable.GetCellByIndex(5, 5));
            Assert.Equal(2, map.FuelAdjustTable.GetCellByIndex(4, 5));
            Assert.Equal(0, map.FuelAdjustTable.GetCellByIndex(4, 4));
            Assert.Equal(3, map.FuelAdjustTable.GetCellByIndex(0, 0));
            Assert.Equal(2, map.FuelAdjustTable.GetCellByIndex(1, 0));
            byte[] fa;
            map.Ddb.Read("m.map1.fa", out fa);
            // Smoothing also writes the array; cell (5, 5) sits at index (5 + 1) * 13 + 5 + 1.
            Assert.Equal(2, fa[6 * 13 + 6]);
        }

        [Fact]
        public void SmoothingARangeLeavesOtherCellsAlone()
        {
            AMap map = OfflineMap();
            map.FuelAdjustTable.SetCellByIndex(5, 5, 10);
            map.FuelAdjustTable.SetCellByIndex(4, 5, 10);
            // Smooths only the range from (5, 5) to (5, 5): that cell takes (10 + 10) / 5 = 4, and
            // its neighbours keep their values.
            map.SmoothFuelAdds(5, 5, 5, 5);
            Assert.Equal(4, map.FuelAdjustTable.GetCellByIndex(5, 5));
            Assert.Equal(10, map.FuelAdjustTable.GetCellByIndex(4, 5));
            Assert.Equal(0, map.FuelAdjustTable.GetCellByIndex(5, 4));
        }
    }
}
