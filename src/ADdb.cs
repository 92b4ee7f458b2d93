/*
 * Keeps two byte images of each device memory group: one holds the values the PC wants, the other
 * holds what the device last confirmed. Data moves between these images and the device over a
 * serial port. A write changes the PC image and trims bytes that already match the device image.
 * It then splits the rest into chunks and queues them. A read queues chunks as well, and ProcessIo
 * drains both queues, reads first, retrying and reconnecting on failure. Section names map to
 * group, start and length through a symbol table loaded from an embedded resource.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;

namespace TorvaRia
{
  public class ADdb
  {
    private AComPort fComPort;
    private ASymbolTable fSymbolTable;
    /// <summary>
    /// Per-group images, sized in the constructor: fPcBytes holds values set or read by the PC,
    /// fDeviceBytes the values last confirmed on the device; comparing them decides which bytes a
    /// write must send.
    /// </summary>
    private Dictionary<IoGroup, byte[]>
        fPcBytes = new Dictionary<IoGroup, byte[]>(),
        fDeviceBytes = new Dictionary<IoGroup, byte[]>();

    /// <summary>Queued I/O requests, serviced by ProcessIo().</summary>
    private Queue<AMapPosition>
        fPendingReads = new Queue<AMapPosition>(),
        fPendingWrites = new Queue<AMapPosition>();
    
    /// <summary>
    /// Largest block one read or write message may carry; DivideForMsg splits requests at these
    /// sizes and the command builders throw above them.
    /// </summary>
    private const int kMaxReadLen = 255, kMaxWriteLen = 32;
    /// <summary>
    /// True while ProcessIo drains the queues, so a nested call returns at once instead of working
    /// on the same queues.
    /// </summary>
    private bool fProcessingIo;
    
    public ADdb(IReconnectDialog reconnectDialog)
    {
      fComPort = new AComPort(reconnectDialog);
      using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TorvaRia.SymbolTable.dat"))
      {
        using (StreamReader sr = new StreamReader(stream))
        {
          fSymbolTable = new ASymbolTable(sr.ReadToEnd().Split(new char[] { '\n' }));
        }
      }

      // Each group's buffers must reach the end of the furthest section in that group; e.g. if two
      // sections share a group and end at 40 and 120, the second pass replaces the 40-byte arrays
      // with zeroed 120-byte ones.
      string[] ramIoSections = new string[] { "v", "s", "p", "m", "d" };
      foreach (string id in ramIoSections)
      {
        AMapPosition pos = fSymbolTable.GetMapPosById(id);
        int minLen = pos.Start + pos.Length;
        int curLen = 0;
        if (fDeviceBytes.ContainsKey(pos.IoGroup)) curLen = fDeviceBytes[pos.IoGroup].Length;
        if (minLen > curLen)
        {
          fDeviceBytes[pos.IoGroup] = new byte[minLen];
          fPcBytes[pos.IoGroup] = new byte[minLen];
        }
      }
    }

    /// <summary>
    /// Reads send the IoGroup's numeric value as the command byte; writes are defined only for
    /// ParamAndMap (0x01), and any other write group throws.
    /// </summary>
    private byte GetCmd(bool writing, IoGroup ioGroup)
    {
      if (writing)
      {
        if (IoGroup.ParamAndMap == ioGroup) return 0x01;
      }
      else
      {
        return (byte) ioGroup;
      }
      throw new Exception(string.Format("Unknown I/O command for writing = {0}, IO Group = {1}",
          writing.ToString(), ioGroup.ToString()));
    }

    private void ProcessIo()
    {
      // Do not permit re-entrance into this method.
      if (fProcessingIo)
      {
        return;
      }

      // Offline, the device image plays the device's part: pending writes copy PC bytes into it
      // and pending reads copy them back, so offline edits read back as written.
      if (AComPort.OfflineMode)
      {
        foreach (AMapPosition pos in fPendingWrites)
        {
          for (int i = 0; i < pos.Length; i++)
          {
            fDeviceBytes[pos.IoGroup][pos.Start + i] = fPcBytes[pos.IoGroup][pos.Start + i];
          }
        }
        fPendingWrites.Clear();

        foreach (AMapPosition pos in fPendingReads)
        {
          for (int i = 0; i < pos.Length; i++)
          {
            fPcBytes[pos.IoGroup][pos.Start + i] = fDeviceBytes[pos.IoGroup][pos.Start + i];
          }
        }
        fPendingReads.Clear();
        return;
      }

      // Process.
      fProcessingIo = true;
      try
      {
        // lastIoTime drives both the 500 ms connecting indicator and the 5 s / 10 s reconnect
        // steps below; it moves forward whenever a port call returns without throwing, even if it
        // reports failure.
        long lastIoTime = fComPort.GetMsTickCount();
        // Reads are drained before writes; an item stays at the head of its queue until it
        // succeeds, so a failing item is retried, not skipped.
        Queue<AMapPosition>[] queues = new Queue<AMapPosition>[] { fPendingReads, fPendingWrites };
        foreach (Queue<AMapPosition> queue in queues)
        {
          bool reading = queue == fPendingReads;
          while (0 < queue.Count && !AComPort.OfflineMode)
          {
            if (500 < fComPort.GetMsTickCount() - lastIoTime && fComPort.ReconnectDialog != null)
              fComPort.ReconnectDialog.ShowConnectingIndicator();
            bool successful;
            AMapPosition pos = queue.Peek();
            byte[] cmd, bytes;
            if (reading)
            {
              // GetReadCommand may replace pos with the version or fast-status section, so the
              // buffer is sized from the updated pos.
              cmd = GetReadCommand(ref pos);
              bytes = new byte[pos.Length];
            }
            else
            {
              // A write sends the PC image for the whole chunk, which after DivideForMsg's
              // rounding can include bytes before the caller's offset.
              bytes = new byte[pos.Length];
              for (int i = 0; i < pos.Length; i++)
              {
                bytes[i] = fPcBytes[pos.IoGroup][pos.Start + i];
              }
              cmd = GetWriteCommand(bytes, pos.Start, pos.IoGroup);
            }
            try
            {
              if (reading)
              {
                fComPort.Read(cmd, bytes, out successful);
              }
              else
              {
                fComPort.Write(cmd, out successful);
                // wait for command to process, otherwise we get checksum failures for immediate reads
                System.Threading.Thread.Sleep(10);
              }
              lastIoTime = fComPort.GetMsTickCount();
            }
            catch
            {
              successful = false;
            }
            if (successful)
            {
              // A success fixes the current port: auto-configuration is turned off and the port
              // saved as default.
              AComPort.AutoConfigPort = false;
              fComPort.SaveDefaultPort();

              // The bytes read, or just written, go into both images so they agree for this range
              // afterwards.
              queue.Dequeue();
              for (int i = 0; i < bytes.Length; i++)
              {
                fDeviceBytes[pos.IoGroup][pos.Start + i] = bytes[i];
                fPcBytes[pos.IoGroup][pos.Start + i] = bytes[i];
              }
            }
            else
            {
              if (fComPort.ReconnectDialog != null) fComPort.ReconnectDialog.ShowConnectingIndicator();
              // Past 5 s the port is dropped, marked bad and a single port is tried. If that open
              // throws and more than 10 s have passed, the user is asked. Declining leaves the
              // current queue's loop with its items still queued.
              long timeSinceGoodIo = fComPort.GetMsTickCount() - lastIoTime;
              if (5000 < timeSinceGoodIo)
              {
                fComPort.Disconnect();
                fComPort.MarkPortAsBad();
                try
                {
                  fComPort.TryOpenSinglePort();
                  AComPort.LastErrorMsg = "Failed to establish connection to device.";
                }
                catch
                {
                  fComPort.ResetPortSettings();
                  if (timeSinceGoodIo > 10000 && fComPort.ReconnectDialog != null)
                  {
                    if (!fComPort.ReconnectDialog.ShowConnectionDialog()) break;
                    fComPort.ReconnectDialog.ShowConnectingIndicator();
                  }
                }
              }
            }
          }
        }
      }
      finally
      {
        fProcessingIo = false;
        if (fComPort.ReconnectDialog != null) fComPort.ReconnectDialog.HideConnectingIndicator();
      }
    }

    /// <summary>
    /// Moves the start down to a 32-byte boundary and splits the range into message-sized pieces.
    /// E.g. offset 70, length 40 and max 32 become start 64 and length 46, giving the pieces
    /// (64,32) and (96,14).
    /// </summary>
    private AMapPosition[] DivideForMsg(int offset, int length, IoGroup ioGroup, int maxDataSize)
    {
      // Round to be contained within 32-byte chunks.
      int roundedOffset = 0x0FFFFFE0 & offset;
      length += offset - roundedOffset;
      offset = roundedOffset;

      // Piece count is the ceiling of length over maxDataSize; a range that is empty after
      // rounding yields an empty array.
      AMapPosition[] arr = new AMapPosition[(int)Math.Ceiling(length / (double)maxDataSize)];
      if (0 < length)
      {
        for (int groupIndex = 0; groupIndex < arr.Length; groupIndex++)
        {
          int readLen = length > maxDataSize ? maxDataSize : length;
          arr[groupIndex] = new AMapPosition(offset, readLen, ioGroup, null);
          length -= readLen;
          offset += readLen;
          if (0 > length)
          {
            throw new Exception(string.Format("Data failed internal consistency check: {0}", length));
          }
        }
      }
      return arr;
    }

    /// <summary>
    /// Builds [command, offset high, offset low, count, data...]. E.g. 3 bytes at offset 0x0120
    /// give 01 01 20 03 followed by the data.
    /// </summary>
    private byte[] GetWriteCommand(byte[] bytes, int offset, IoGroup ioGroup)
    {
      if (IoGroup.ParamAndMap != ioGroup)
      {
        throw new Exception(string.Format("Unable to write to IO group '{0}'.", ioGroup.ToString()));
      }
      if (kMaxWriteLen < bytes.Length)
      {
        throw new Exception(string.Format("Tried to write too large a block to IO group '{0}' (length {1}).",
            ioGroup.ToString(), bytes.Length));
      }

      // write command
      byte[] cmd = new byte[4 + bytes.Length];
      cmd[0] = GetCmd(true, ioGroup);
      WriteInt16ToBytes(offset, cmd, 1);
      cmd[3] = (byte) bytes.Length;

      // build single array
      bytes.CopyTo(cmd, 4);

      return cmd;
    }

    /// <summary>
    /// Two-digit lowercase hex with no separators, e.g. {0x01, 0xAB} → "01ab".
    /// </summary>
    private string ByteArrToStr(byte[] writeCmd)
    {
      StringBuilder builder = new StringBuilder();
      foreach (byte b in writeCmd)
      {
        builder.Append(b.ToString("x").PadLeft(2, '0'));
      }
      return builder.ToString();
    }

    /// <summary>
    /// Firmware version and fast status use a one-byte command and always return their whole
    /// symbol-table section, so mapPos is replaced by that section's position. Other groups send
    /// [command, start high, start low, length].
    /// </summary>
    private byte[] GetReadCommand(ref AMapPosition mapPos)
    {
      if (kMaxReadLen < mapPos.Length)
      {
        throw new Exception(string.Format("Tried to read too large a block in IO group '{0}' (length {1}).",
            mapPos.IoGroup.ToString(), mapPos.Length));
      }

      byte[] cmd;
      if (IoGroup.FirmwareVersion == mapPos.IoGroup)
      {
        mapPos = fSymbolTable.GetMapPosById("v");
        cmd = new byte[] { GetCmd(false, mapPos.IoGroup) };
      }
      else if (IoGroup.FastStatus == mapPos.IoGroup)
      {
        mapPos = fSymbolTable.GetMapPosById("s");
        cmd = new byte[] { GetCmd(false, mapPos.IoGroup) };
      }
      else
      {
        cmd = new byte[4];
        cmd[0] = GetCmd(false, mapPos.IoGroup);
        WriteInt16ToBytes(mapPos.Start, cmd, 1);
        cmd[3] = (byte) mapPos.Length;
      }

      return cmd;
    }

    /// <summary>
    /// Big-endian 16-bit store that keeps only the low 16 bits, e.g. 0x1234 → 0x12, 0x34.
    /// </summary>
    public static void WriteInt16ToBytes(int intValue, byte[] bytes, int offset)
    {
      bytes[offset] = (byte)((intValue & 0xff00) >> 8);
      bytes[offset + 1] = (byte)((intValue & 0x00ff) >> 0);
    }

    public static int ReadInt16FromBytes(byte[] bytes, int offset)
    {
      return (bytes[offset] << 8) | bytes[offset + 1];
    }

    private void Write(byte[] writeBytes, int offset, IoGroup ioGroup)
    {
      int origOffset = offset;
      byte[] pcBytes = fPcBytes[ioGroup], deviceBytes = fDeviceBytes[ioGroup];
      int length = writeBytes.Length;

      // Write the values into the PC bytes memory.
      for (int i = 0; i < length; i++) pcBytes[offset + i] = writeBytes[i];

      // Online, bytes that are equal in both images are trimmed from both ends. E.g. device
      // {1,2,3,4} and new {1,9,9,4} at offset 0 leave offset 1, length 2. Offline nothing is
      // trimmed, and ProcessIo only copies the PC bytes into the device image.
      if (!AComPort.OfflineMode)
      {
        // Reduce the number of bytes to write by finding where the writeBytes
        // leading section of equal bytes begins.
        while (offset < pcBytes.Length && deviceBytes[offset] == pcBytes[offset] && 0 < length)
        {
          offset++;
          length--;
        }
        // Reduce the number of bytes to write by finding where the writeBytes
        // trailing section of equal bytes begins.
        while (0 < length && deviceBytes[offset + length - 1] == pcBytes[offset + length - 1]) length--;
      }

      if (0 < length)
      {
        // Copy the value to write into a new array.
        byte[] tmpWriteBytes = new byte[length];
        // offset - origOffset counts the trimmed leading bytes, so this picks the changed span out
        // of the caller's array.
        for (int i = 0; i < length; i++) tmpWriteBytes[i] = writeBytes[offset - origOffset + i];

        // Retrieve the write commands.
        AMapPosition[] parts = DivideForMsg(offset, tmpWriteBytes.Length, ioGroup, kMaxWriteLen);
        foreach (AMapPosition pos in parts)
        {
          fPendingWrites.Enqueue(pos);
        }

        // Write all of it.
        ProcessIo();

        // Mark it as that we have written to the device, unless writes are still pending.
        if (0 == fPendingWrites.Count)
          for (int i = 0; i < length; i++) fDeviceBytes[ioGroup][offset + i] = tmpWriteBytes[i];
      }
    }

    /// <summary>
    /// Stores a two-byte value big-endian (300 → {1, 44}) and a one-byte value as its low byte.
    /// Higher bits are dropped, and sections of any other length are left untouched without error.
    /// </summary>
    public void Write(int value, string section)
    {
      int len = fSymbolTable.GetMapPosById(section).Length;
      switch (len)
      {
      default:
        // Do nothing.
        return;
      case 1:
        Write(new byte[]{ (byte) value}, section);
        break;
      case 2:
        Write(new byte[]{ (byte) ((value & 0xff00) >> 8), (byte) ((value & 0xff) >> 0)}, section);
        break;
      }
    }

    /// <summary>
    /// The byte count must equal the section length exactly, or this throws before any image
    /// changes.
    /// </summary>
    public void Write(byte[] bytes, string section)
    {
      AMapPosition mapPos = fSymbolTable.GetMapPosById(section);
      if (bytes.Length != mapPos.Length)
      {
        throw new Exception(string.Format("Expected storage of size {0} for {1}, but found size {2}.",
          mapPos.Length, section, bytes.Length));
      }

      Write(bytes, mapPos.Start, mapPos.IoGroup);
    }

    /// <summary>
    /// Shorter strings are padded with spaces ("My" into 4 bytes becomes "My  "); longer ones
    /// throw.
    /// </summary>
    public void Write(string value, string section)
    {
      AMapPosition mapPos = fSymbolTable.GetMapPosById(section);
      if (value.Length > mapPos.Length)
      {
        throw new Exception(string.Format("String too long: required length {0} ({1}).", mapPos.Length, value));
      }

      value = value.PadRight(mapPos.Length, ' ');
      Write(Encoding.ASCII.GetBytes(value.ToCharArray()), section);
    }

    /// <summary>Reads the memory ranges of the section from the device.
    /// The bytes can then be read with the Read() method.</summary>
    public void ReadFromDevice(string section)
    {
      // Queues reads of at most kMaxReadLen bytes, aligned down to 32 bytes, and runs them;
      // afterwards the PC image holds the device's values for the section.
      AMapPosition mapPos = fSymbolTable.GetMapPosById(section);
      AMapPosition[] parts = DivideForMsg(mapPos.Start, mapPos.Length, mapPos.IoGroup, kMaxReadLen);
      foreach (AMapPosition pos in parts)
      {
        fPendingReads.Enqueue(pos);
      }

      ProcessIo();
    }

    /// <summary>
    /// Copies from the PC image only, with no device I/O, so it returns the last values read or
    /// written.
    /// </summary>
    public void Read(string section, out byte[] bytes)
    {
      AMapPosition mapPos = fSymbolTable.GetMapPosById(section);

      // Copy the bytes over.
      bytes = new byte[mapPos.Length];
      for (int i = 0; i < bytes.Length; i++) bytes[i] = fPcBytes[mapPos.IoGroup][mapPos.Start + i];
    }

    /// <summary>
    /// Applies two's complement for signed data types: in a FuelAdd section, 200 becomes -56, while
    /// unsigned types keep 200.
    /// </summary>
    internal int ProcessSignBit(string section, byte b)
    {
      int signed = b;
      if (IsDataTypeSigned(GetDataTypeBySection(section)) && signed >= 128) signed -= 256;
      return signed;
    }

    public void Read(string section, out int intValue)
    {
      // When simulation overrides the section, the value comes from there and the images are not
      // touched.
      if (ASimulationParser.IsSimulationActive() && ASimulationParser.OverrideResult(section, out intValue)) return;

      byte[] bytes;
      Read(section, out bytes);
      // Only the section's first byte is used, even for longer sections.
      intValue = ProcessSignBit(section, bytes[0]);
    }

    /// <summary>
    /// Char sections return trimmed ASCII with control characters removed. Other sections return
    /// comma-separated decimal bytes without sign processing, e.g. {3, 250} → "3,250".
    /// </summary>
    public void Read(string section, out string value)
    {
      StringBuilder builder = new StringBuilder();
      byte[] bytes;
      Read(section, out bytes);
      if (DdbDataType.Char == GetDataTypeBySection(section))
      {
        string s = Encoding.ASCII.GetString(bytes).Trim();
        // Hide any unprintable characters.
        for (int i = 0; i < s.Length; i++)
        {
          char c = s[i];
          if (!char.IsControl(c)) builder.Append(c);
        }
      }
      else
      {
        for (int i = 0; i < bytes.Length; i++)
        {
          if (i > 0) builder.Append(",");
          builder.Append(bytes[i].ToString());
        }
      }
      value = builder.ToString();
    }
    
    /// <summary>
    /// Ids must match exactly, so an id with an index suffix such as "m.map1.fa[3][15]", or any
    /// unlisted id, falls to Bytes.
    /// </summary>
    private DdbDataType GetDataTypeBySection(string section)
    {
      switch (section)
      {
      case "m.map1.fa":
      case "m.map2.fa":
      case "s.fap":
        return DdbDataType.FuelAdd;
      case "m.map1.fa_gear_adder":
      case "m.map2.fa_gear_adder":
        return DdbDataType.FuelTrim;
      case "s.r_bin":
        return DdbDataType.RpmBin100s;
      case "s.d_r":
        return DdbDataType.RpmBin500s;
      case "s.d_t":
        return DdbDataType.TpsBin;
      case "s.tps":
        return DdbDataType.Tps;
      case "s.g":
        return DdbDataType.Gear;
      case "v":
        return DdbDataType.VersionNumber;
      case "s.trim_switch":
        return DdbDataType.TcAdjustIndex;
      case "m.map1.tc":
      case "m.map1.tc_gear_adder":
      case "m.map2.tc":
      case "m.map2.tc_gear_adder":
        return DdbDataType.TcTrim;
      case "m.map1.tc_holdoff":
      case "m.map2.tc_holdoff":
        return DdbDataType.CutLevel;
      case "m.map1.shift_delay":
      case "m.map2.shift_delay":
        return DdbDataType.CutTime;
      case "m.map1.map_name":
      case "m.map2.map_name":
      case "p.year":
      case "p.make":
      case "p.model":
      case "p.serial_number":
        return DdbDataType.Char;
      case "s.afr_sensor":
      case "m.afr_results":
      case "p.afr_setpoint":
        return DdbDataType.Afr;
      case "s.map_number":
        return DdbDataType.MapNumber;
      default:
        return DdbDataType.Bytes;
      }
    }

    private bool IsDataTypeSigned(DdbDataType dataType)
    {
      switch (dataType)
      {
        case DdbDataType.FuelAdd:
        case DdbDataType.TcAdjustIndex:
        case DdbDataType.TcTrim:
        case DdbDataType.FuelTrim:
          return true;
        default:
          return false;
      }
    }

    /// <summary>
    /// Sums every byte of every array into a ushort, so the total wraps modulo 65536; e.g. {0xFF}
    /// and {0x02} give 257.
    /// </summary>
    public static int CalcChecksum(params byte[][] allValues)
    {
      ushort cs = 0;
      foreach (byte[] byteArr in allValues)
        for (int i = 0; i < byteArr.Length; i++)
          cs += byteArr[i];
      return cs;
    }

    public void Disconnect()
    {
      fComPort.Dispose();
      fComPort = null;
    }

    /// <summary>
    /// Empties both queues without sending; otherwise queued items wait until ProcessIo succeeds on
    /// them.
    /// </summary>
    public void ResetPendingReadsAndWrites()
    {
      fPendingWrites.Clear();
      fPendingReads.Clear();
    }

    public void ReadMapAndParams()
    {
      ReadFromDevice("m");
      ReadFromDevice("p");
    }

    public AComPort GetComPort()
    {
      return fComPort;
    }

    public ASymbolTable SymbolTable
    {
      get { return fSymbolTable; }
    }

    /// <summary>
    /// Expects digits in groups of two, two and five, with the last number stored low byte first.
    /// E.g. "120300042" → {12, 3, 42, 0}. Shorter input throws from Substring, and non-digits throw
    /// from Parse.
    /// </summary>
    public void WriteSerialNumber(string serialNumber)
    {
      serialNumber = serialNumber.Trim();
      byte[] bytes = new byte[4];
      bytes[0] = byte.Parse(serialNumber.Substring(0, 2));
      bytes[1] = byte.Parse(serialNumber.Substring(2, 2));
      int littleNum = int.Parse(serialNumber.Substring(4, 5));
      bytes[2] = (byte)(littleNum & 0xFF);
      bytes[3] = (byte)((littleNum & 0xFF00) >> 8);

      Write(bytes, "p.serial_number");
    }

    /// <summary>
    /// Reverses WriteSerialNumber from the PC image, {12, 3, 42, 0} → "120300042"; a prior
    /// ReadFromDevice covering this section is needed for device values.
    /// </summary>
    public string ReadSerialNumber()
    {
      byte[] data;
      Read("p.serial_number", out data);
      int yy, mm, ssss;
      yy = data[0];
      mm = data[1];
      ssss = data[2] + (data[3] << 8);
      return yy.ToString("00") + mm.ToString("00") + ssss.ToString("00000");
    }

    /// <summary>
    /// Combines the two bytes big-endian and divides by 100, e.g. {0x01, 0x2C} = 300 → "3.00".
    /// </summary>
    public string ReadVersion()
    {
      byte[] versionBytes;
      Read("v", out versionBytes);
      UInt16 versionNumber = (UInt16)((versionBytes[0] << 8) + versionBytes[1]);
      return (versionNumber / 100.0).ToString("0.00");
    }
  }
}
