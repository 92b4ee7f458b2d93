/*
 * Drives the console in two ways. Programs.Run starts TorvaRia.exe as a process fed with standard
 * input, while Type runs the startup routine in this process on a new ADdb with the console
 * streams redirected. Tests derive from UserFolderTest and write synonym and batch files with
 * WriteUserFile before the console starts. Several tests build a Device from section=value strings
 * in a using block around the run. The assertions check printed values, error texts and the layout
 * of prompts.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace TorvaRia.Tests
{
    public class ConsoleTests : UserFolderTest
    {
        /// <summary>Starts the console as its Main does and types the lines at its prompt; the
        /// console ends when its input does.</summary>
        private static string Type(params string[] lines)
        {
            // The old streams are restored in finally, so a failing run does not leave later tests
            // writing into this StringWriter.
            TextWriter oldOut = Console.Out;
            TextReader oldIn = Console.In;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // The trailing "\n" ends the last command as well.
            Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));
            try
            {
                APrilevanConsole.SetDdbRef(new ADdb(null));
                APrilevanConsole.ShowStartupText(true);
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetIn(oldIn);
            }
            return output.ToString();
        }

        private static int Count(string text, string part)
        {
            // Regex.Escape makes characters such as '.' count literally, so "TX:" is counted as
            // plain text.
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        [Fact]
        public void ProgramStartsOfflineListsSectionsAndExits()
        {
            string output = Programs.Run("TorvaRia.exe", "list\nexit\n");
            Assert.Contains("Z-Fi Utility " + AAppInfo.Version, output);
            Assert.Contains("list<ENTER>                      -> lists valid variable names", output);
            // Expects the offline warning right after the prompt, then one section name per line,
            // starting with v, s and s.d_r.
            Assert.Contains("Z-Fi>WARNING: Operating in offline mode.\nv\ns\ns.d_r", output);
            Assert.Contains("\nm.afr_results\n", output);
        }

        [Fact]
        public void ReadsFromTheDevice()
        {
            // The 55 values 0..54 fill the start of a 481-element array, and [3][15] reads 54.
            // Under ASymbolTable's row-major offset this is 3*13+15, with rows of 13 cells.
            using (new Device("s.g=3", "p.make=72,111,110,100,97", "m.map1.fa=" + string.Join(",", Enumerable.Range(0, 55))))
            {
                string output = Type("s.g", "p.make", "m.map1.fa", "m.map1.fa[3][15]");
                Assert.DoesNotContain("offline", output);
                Assert.Contains("s.g: 3\n", output);
                Assert.Contains("p.make: Honda\n", output);
                Assert.Contains("m.map1.fa: 0,1,2,3,", output);
                Assert.Equal(481, Regex.Match(output, "m.map1.fa: ([0-9,]+)").Groups[1].Value.Split(',').Length);
                Assert.Contains("m.map1.fa[3][15]: 54\n", output);
            }
        }

        [Fact]
        public void WritesNumbers()
        {
            // A value list is written into the bytes of a section and read back as text. The last
            // command gives two values to a one-byte section and must fail with the size error.
            string output = Type("3 p.afr_mode", "p.afr_mode", "49,50,51,52 p.serial_number", "p.serial_number",
                "5 m.map1.fa[3][15]", "m.map1.fa[3][15]", "1,2 p.afr_mode");
            Assert.Contains("p.afr_mode: 3\n", output);
            Assert.Contains("p.serial_number: 1234\n", output);
            Assert.Contains("m.map1.fa[3][15]: 5\n", output);
            Assert.Contains("Error: Expected storage of size 1 for p.afr_mode, but found size 2.", output);
        }

        [Fact]
        public void WritesText()
        {
            // A 17-character name is rejected because the field requires length 16.
            string output = Type("\"My Map\" m.map1.map_name", "m.map1.map_name", "\"12345678901234567\" m.map1.map_name");
            Assert.Contains("m.map1.map_name: My Map\n", output);
            Assert.Contains("Error: String too long: required length 16 (12345678901234567).", output);
        }

        [Fact]
        public void ShowsWithoutReadingTheDevice()
        {
            using (new Device("m.map1.map_name=68,101,118"))
            {
                // A name followed by "" prints the held value in quotes: empty before any read,
                // and the device's text after the plain read.
                string output = Type("m.map1.map_name \"\"", "m.map1.map_name", "m.map1.map_name \"\"");
                Assert.Contains("m.map1.map_name: \"\"\n", output);
                Assert.Contains("m.map1.map_name: Dev\n", output);
                Assert.Contains("m.map1.map_name: \"Dev\"\n", output);
            }
        }

        [Fact]
        public void SynonymsReadAndWrite()
        {
            // One synonym line uses a tab and the other spaces, and the file ends with a blank
            // line. Reads print the synonym beside the full name.
            WriteUserFile("SymbolTableSynonyms.txt", "m.map1.map_name\tmap1name", "m.map1.fa   fa", "");
            string output = Type("\"Syn\" map1name", "map1name", "5 fa[3][15]", "m.map1.fa[3][15]");
            Assert.Contains("map1name / m.map1.map_name: Syn\n", output);
            Assert.Contains("m.map1.fa[3][15]: 5\n", output);
        }

        [Fact]
        public void RunsBatchFiles()
        {
            // The blank line in the batch file is skipped. Each executed line is echoed after "
            // batch >".
            WriteUserFile("setup.txt", "3 p.afr_mode", "", "p.afr_mode");
            string output = Type("setup");
            Assert.Contains("Executing command file: setup.txt\n   batch >3 p.afr_mode\n", output);
            Assert.Contains("   batch >p.afr_mode\nWARNING: Operating in offline mode.\np.afr_mode: 3\n", output);
        }

        [Fact]
        public void EditAndEditSettingsStartTheirPrograms()
        {
            string output = Programs.Run("TorvaRia.exe", "edit zfitest_batch\neditsettings\nquit\n");
            // The launched program is expected to open zfitest_batch with .txt appended, inside
            // the Z-Fi user folder.
            Assert.Matches("notepad.exe stand-in, opening /.*/Z-Fi/zfitest_batch.txt", output);
            Assert.Matches("explorer.exe stand-in, opening /.*/Z-Fi\n", output);
        }

        [Fact]
        public void DebugModePrintsTheFrames()
        {
            using (new Device("s.g=3"))
            {
                // Only the read made while debug is on prints frames, so "TX:" appears once.
                string output = Type("debug on", "s.g", "debug off", "s.g");
                Assert.Contains("Debug mode is now on.\n\nZ-Fi>TX: 07\nRX: 00 00 00 00 00 03", output);
                Assert.Contains("Debug mode is now off.", output);
                Assert.Equal(1, Count(output, "TX:"));
            }
        }

        [Fact]
        public void EnterRepeatsAndErrorsReturnToThePrompt()
        {
            // The blank line repeats the last command. With the first read and the final one, that
            // makes three lines of "p.afr_mode: 3".
            string output = Type("3 p.afr_mode", "p.afr_mode", "", "nosuch", "p.afr_mode");
            Assert.Contains("\nZ-Fi>\nZ-Fi>p.afr_mode\n", output);
            Assert.Contains("Error: Unknown section \"nosuch\".\n\nZ-Fi>", output);
            Assert.Equal(3, Count(output, "p.afr_mode: 3"));
        }

        [Fact]
        public void Test1OpensThePortNamedCom3()
        {
            // Expects three numbers before the time-out error ends the check.
            using (new Device("--link", "COM3"))
            {
                string output = Type("_test1");
                Assert.Contains("255\n231\n231\n", output);
                // The device does not answer the raw byte, so the check ends with the time-out.
                Assert.Contains("Error: The operation has timed out.", output);
            }
        }
    }
}
