/*
 * The serial link to the Z-Fi device: 9600 baud, no parity, 8 data bits, one stop bit, no
 * handshake. The user file ComPort.txt names the port to try first; while AutoConfigPort is set
 * every port of the machine is a candidate too. A read command is answered with the requested bytes
 * and their 2-byte checksum (ADdb.CalcChecksum, big-endian); a write command is answered with the
 * checksum of the data bytes it carried. When no candidate answers at start, OfflineMode is set and
 * ADdb works on its own memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;

namespace TorvaRia
{
    public class AComPort : IDisposable
    {
        /// <summary>
        /// These statics are shared by all instances. The constructor clears OfflineMode and sets
        /// it again only when no candidate port is left.
        /// </summary>
        public static bool OfflineMode;
        /// <summary>
        /// When this is false, the only candidate is the first non-blank line of ComPort.txt.
        /// </summary>
        public static bool AutoConfigPort = true;
        public static string LastErrorMsg = "";
        public static bool DebugMode;

        private const string kPortFileName = "ComPort.txt";
        private const int kTimeoutMs = 500;
        // The firmware version, section "v", is two bytes long (ADdb.ReadVersion).
        private const int kVersionLength = 2;

        private IReconnectDialog fReconnectDialog;
        private SerialPort fPort;
        private string fPortName;
        /// <summary>
        /// Holds the names that failed to open or failed the version probe. TryOpenSinglePort skips
        /// them until ResetPortSettings clears the list.
        /// </summary>
        private List<string> fBadPorts = new List<string>();

        public AComPort(IReconnectDialog reconnectDialog)
        {
            fReconnectDialog = reconnectDialog;
            OfflineMode = false;
            // Each pass opens the next untried candidate and probes it. On failure the port is
            // closed and its name is marked bad, so each candidate is tried at most once. When
            // none is left, TryOpenSinglePort throws and the catch switches to offline mode.
            while (true)
            {
                try
                {
                    TryOpenSinglePort();
                }
                catch (Exception e)
                {
                    OfflineMode = true;
                    LastErrorMsg = e.Message;
                    return;
                }

                bool successful;
                try
                {
                    // A time-out yields false inside Read. The catch turns any other error from
                    // the port into a failed probe as well.
                    Read(new byte[] { (byte)IoGroup.FirmwareVersion }, new byte[kVersionLength], out successful);
                }
                catch
                {
                    successful = false;
                }
                if (successful) return;
                Disconnect();
                MarkPortAsBad();
            }
        }

        public IReconnectDialog ReconnectDialog
        {
            get { return fReconnectDialog; }
        }

        /// <summary>
        /// Milliseconds since the DateTime epoch, at 10,000 ticks per millisecond. Only differences
        /// between two calls are meaningful.
        /// </summary>
        public long GetMsTickCount()
        {
            return DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
        }

        /// <summary>
        /// The port named in the file comes first, then the machine's ports that are not already
        /// listed. For example, a file naming COM3 on a machine with COM1 and COM3 gives COM3,
        /// COM1.
        /// </summary>
        private List<string> GetCandidates()
        {
            List<string> candidates = new List<string>();
            if (AUserFile.Exists(kPortFileName))
            {
                foreach (string line in AUserFile.ReadAllLines(kPortFileName))
                {
                    if ("" != line.Trim()) { candidates.Add(line.Trim()); break; }
                }
            }
            if (AutoConfigPort)
            {
                foreach (string name in SerialPort.GetPortNames())
                {
                    if (!candidates.Contains(name)) candidates.Add(name);
                }
            }
            return candidates;
        }

        public void TryOpenSinglePort()
        {
            foreach (string name in GetCandidates())
            {
                if (fBadPorts.Contains(name)) continue;
                // The name is recorded before Open so that a failing Open marks this very port as
                // bad.
                fPortName = name;
                try
                {
                    fPort = new SerialPort(name, 9600, Parity.None, 8, StopBits.One);
                    fPort.Handshake = Handshake.None;
                    fPort.ReadTimeout = kTimeoutMs;
                    fPort.WriteTimeout = kTimeoutMs;
                    fPort.Open();
                    return;
                }
                catch
                {
                    // Clearing the field leaves no half-built port for Send or Disconnect to use.
                    fPort = null;
                    MarkPortAsBad();
                }
            }
            throw new Exception("No serial port is left to try for the device.");
        }

        public void MarkPortAsBad()
        {
            if (null != fPortName && !fBadPorts.Contains(fPortName)) fBadPorts.Add(fPortName);
        }

        public void ResetPortSettings()
        {
            fBadPorts.Clear();
        }

        /// <summary>
        /// Overwrites ComPort.txt in the user folder with the open port's name, so a later start
        /// tries that port first. Without an open port it does nothing.
        /// </summary>
        public void SaveDefaultPort()
        {
            if (null != fPort)
            {
                File.WriteAllText(AUserFile.GetFullPath(kPortFileName), fPort.PortName);
            }
        }

        public void Read(byte[] cmd, byte[] bytes, out bool successful)
        {
            Send(cmd);
            byte[] checksum = new byte[2];
            // && stops early, so the checksum is not read once the data has timed out. Success
            // needs both reads and a matching checksum.
            successful = Receive(bytes) && Receive(checksum) &&
                ADdb.ReadInt16FromBytes(checksum, 0) == ADdb.CalcChecksum(bytes);
            Trace("RX", bytes, checksum);
        }

        public void Write(byte[] cmd, out bool successful)
        {
            Send(cmd);
            // The first four bytes of a write command are its header, and only the rest is
            // checksummed. A 6-byte command carries 2 data bytes. A command shorter than 4 bytes
            // makes the array size negative, which throws OverflowException.
            byte[] data = new byte[cmd.Length - 4];
            Array.Copy(cmd, 4, data, 0, data.Length);
            byte[] checksum = new byte[2];
            successful = Receive(checksum) && ADdb.ReadInt16FromBytes(checksum, 0) == ADdb.CalcChecksum(data);
            Trace("RX", checksum);
        }

        private void Send(byte[] cmd)
        {
            // This throws in offline mode, where no port is open.
            if (null == fPort) throw new InvalidOperationException("The serial port is not open.");
            // Stale input, such as a late answer to an earlier timed-out command, is dropped so it
            // is not taken as this reply.
            fPort.DiscardInBuffer();
            Trace("TX", cmd);
            fPort.Write(cmd, 0, cmd.Length);
        }

        /// <summary>Fills the buffer from the port; false when the device stops answering.</summary>
        private bool Receive(byte[] buffer)
        {
            int count = 0;
            try
            {
                // SerialPort.Read may return fewer bytes than asked for, so the loop adds them up
                // until the buffer is full.
                while (count < buffer.Length)
                {
                    count += fPort.Read(buffer, count, buffer.Length - count);
                }
                return true;
            }
            catch (TimeoutException)
            {
                return false;
            }
        }

        /// <summary>
        /// Prints all frames on one line as two-digit lower-case hex, e.g. "RX: 00 03" followed by
        /// the checksum bytes.
        /// </summary>
        private void Trace(string direction, params byte[][] frames)
        {
            if (!DebugMode) return;
            Console.Write(direction + ":");
            foreach (byte[] frame in frames)
            {
                foreach (byte b in frame) Console.Write(" " + b.ToString("x2"));
            }
            Console.WriteLine();
        }

        /// <summary>
        /// A second call finds fPort null and does nothing, so Dispose after Disconnect is
        /// harmless.
        /// </summary>
        public void Disconnect()
        {
            if (null != fPort)
            {
                fPort.Close();
                fPort = null;
            }
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
