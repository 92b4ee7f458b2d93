/*
 * Checks the serial link against the scripted device. A value written through one Ddb is read by a
 * fresh one, the port found is saved in ComPort.txt, an answer with a wrong checksum or no answer
 * fails, and with no device the Ddb runs offline on its own memory.
 */
using System.IO;
using Xunit;

namespace TorvaRia.Tests
{
    public class SerialLinkTests : UserFolderTest
    {
        [Fact]
        public void WrittenValueIsReadBackFromTheDeviceByAFreshDdb()
        {
            using (Device device = new Device())
            {
                ADdb writer = new ADdb(null);
                Assert.False(AComPort.OfflineMode);
                // The write reaches the device by Disconnect, so the reader sees it.
                writer.Write("Device map", "m.map1.map_name");
                writer.Disconnect();

                ADdb reader = new ADdb(null);
                reader.ReadFromDevice("m.map1.map_name");
                string name;
                reader.Read("m.map1.map_name", out name);
                Assert.Equal("Device map", name);
                // With AutoConfigPort on, the port that was found is saved in ComPort.txt.
                Assert.Equal(device.PtyPath, File.ReadAllText(AUserFile.GetFullPath("ComPort.txt")));
                reader.Disconnect();
            }

            // The saved port is gone with the device: a new start is offline.
            new ADdb(null);
            Assert.True(AComPort.OfflineMode);
        }

        [Fact]
        public void BadChecksumOrNoAnswerIsUnsuccessful()
        {
            using (new Device("v=1,23"))
            using (AComPort port = new AComPort(null))
            {
                bool successful;
                byte[] version = new byte[1];
                // One byte asked of a two-byte answer: the second byte is taken as the checksum.
                port.Read(new byte[] { 0x05 }, version, out successful);
                Assert.False(successful);

                // A command the device does not answer also fails.
                port.Read(new byte[] { 0x03 }, new byte[2], out successful);
                Assert.False(successful);

                // When both bytes are asked for, the checksum matches and the bytes are the seeded
                // 1 and 23.
                version = new byte[2];
                port.Read(new byte[] { 0x05 }, version, out successful);
                Assert.True(successful);
                Assert.Equal(new byte[] { 1, 23 }, version);
            }
        }

        [Fact]
        public void WithoutADeviceTheDdbIsOfflineAndKeepsItsOwnMemory()
        {
            ADdb ddb = new ADdb(null);
            Assert.True(AComPort.OfflineMode);
            Assert.NotEqual("", AComPort.LastErrorMsg);
            // Offline, reading from the device does not replace the value written into the Ddb's
            // memory.
            ddb.Write(7, "p.afr_setpoint");
            ddb.ReadFromDevice("p.afr_setpoint");
            int value;
            ddb.Read("p.afr_setpoint", out value);
            Assert.Equal(7, value);
        }
    }
}
