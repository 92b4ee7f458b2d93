/*
 * Runs a line-based console that turns typed or batch-file commands into reads and writes on the
 * ADdb set by SetDdbRef. DispatchCommand tries fixed keywords first. It then tries regex forms for
 * numeric writes, string writes and string reads, then edit, then a batch file named after the
 * command. Anything else is read from the device as a section and printed. Section names pass
 * through GetSect, which swaps a leading alias for its original name using synonyms loaded from a
 * user file at startup.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.IO.Ports;
using System.Threading;
using System.Diagnostics;

namespace TorvaRia
{
  public class APrilevanConsole
  {
    private static ADdb sDdb;
    private static ASymbolTable sSymbolTable;
    
    /// <summary>
    /// Accepts only a match that begins at the start of contents, though it may end early;
    /// groups[0] is the whole match, the rest are captures.
    /// </summary>
    private static bool IsMatch(string contents, string pattern, out string[] groups)
    {
      Match m = Regex.Match(contents, pattern);
      bool matchSucceeded = m.Success && m.Index == 0;
      if (matchSucceeded)
      {
        groups = new string[m.Groups.Count];
        for (int i = 0; i < groups.Length; i++) groups[i] = m.Groups[i].Value;
      }
      else
      {
        groups = new string[0];
      }
      return matchSucceeded;
    }

    /// <summary>
    /// Maps each alias to the original section name it replaces.
    /// </summary>
    private static Dictionary<string, string> fSynonyms = new Dictionary<string, string>();
    
    /// <summary>
    /// Only the text before the first '[' is looked up, and any index suffix is kept. E.g. with
    /// alias fa1 → m.map1.fa, "fa1[3][15]" becomes "m.map1.fa[3][15]". Unknown names come back
    /// unchanged.
    /// </summary>
    private static string GetSect(string id)
    {
      string[] idParts = id.Split(new char[] { '[' }, 2);
      string prefix = idParts[0];
      string suffix = (idParts.Length == 2) ? "[" + idParts[1] : "";
      return fSynonyms.ContainsKey(prefix) ? fSynonyms[prefix] + suffix : id;
    }

    /// <summary>
    /// Each non-blank line holds the original name and then the alias, separated by any run of
    /// spaces or tabs; extra fields are ignored. A repeated alias is reported, and the first
    /// definition is kept. Any exception, including a line with one field, stops parsing with a
    /// note but keeps aliases already added.
    /// </summary>
    private static void ParseSymbolTableSynonyms()
    {
      if (AUserFile.Exists("SymbolTableSynonyms.txt"))
      {
        try
        {
          foreach (string line in AUserFile.ReadAllLines("SymbolTableSynonyms.txt"))
          {
            string cleanedUpLine = line.Trim();
            if ("" != cleanedUpLine)
            {
              // remove funky whitespace
              cleanedUpLine = Regex.Replace(cleanedUpLine, "[ \t]+", "\t");
              string[] synData = cleanedUpLine.Split(new char[] { '\t' });
              if (synData.Length < 2)
              {
                throw new Exception("Expected synonym definition as: \"originalname newname\".  Instead, found \"" + cleanedUpLine + "\".");
              }
              string original = synData[0], synonym = synData[1];
              if (fSynonyms.ContainsKey(synonym))
              {
                Console.WriteLine(string.Format("ERROR -- duplicate synonym definition for {0}.", synonym));
              }
              else
              {
                Console.WriteLine(string.Format("Defining synonym {0} to mean {1}.", synonym, original));
                fSynonyms.Add(synonym, original);
              }
            }
          }
        }
        catch (Exception e)
        {
          Console.WriteLine(string.Format("Note: Failed to read optional synonym table file ({0}).", e.Message));
        }
      }
    }

    /// <summary>
    /// Runs prefix.txt from the user folder if it exists, dispatching each non-blank line untrimmed
    /// (only the echo is trimmed), so a line can name another batch file.
    /// </summary>
    private static bool IsExistingCmdFile(string prefix)
    {
      string cmdFileName = prefix + ".txt";
      if (AUserFile.Exists(cmdFileName))
      {
        Console.WriteLine("Executing command file: {0}", cmdFileName);
        foreach (string contents in AUserFile.ReadAllLines(cmdFileName))
        {
          if ("" != contents.Trim())
          {
            Console.WriteLine("   batch >" + contents.Trim());
            DispatchCommand(contents);
          }
        }
        return true;
      }
      return false;
    }

    public static void DispatchCommand(string nextCmd)
    {
      if (AComPort.OfflineMode)
      {
        Console.WriteLine("WARNING: Operating in offline mode.");
      }
      
      if ("" == nextCmd) return;

      if ("list" == nextCmd)
      {
        foreach (string s in sSymbolTable.GetAllSections())
        {
          Console.WriteLine(s);
        }
      }
      else if ("editsettings" == nextCmd)
      {
        Process.Start("explorer.exe", AUserFile.GetBasePath());
      }
      else if ("_test1" == nextCmd)
      {
        RunTest1();
      }
      else if ("debug on" == nextCmd)
      {
        AComPort.DebugMode = true;
        Console.WriteLine("Debug mode is now on.");
      }
      else if ("debug off" == nextCmd)
      {
        AComPort.DebugMode = false;
        Console.WriteLine("Debug mode is now off.");
      }
      else
      {
        string[] groups;
        // Numeric write: comma-separated integers, then a name not starting with a digit. E.g.
        // "1,-25 x" writes {1, 231}, since each int keeps only its low byte. The count must match
        // the section length.
        if (IsMatch(nextCmd, @"([\-0-9,]+) *([^0-9].*)", out groups))
        {
          string[] numParse = groups[1].Split(new char[] { ',' });
          string section = groups[2];
          byte[] val = new byte[numParse.Length];
          for (int i = 0; i < val.Length; i++) val[i] = (byte)int.Parse(numParse[i].Trim());
          sDdb.Write(val, GetSect(section));
        }
        else if (IsMatch(nextCmd, "\"([^\"]+)\" *([^0-9].*)", out groups))
        {
          string val = groups[1], section = groups[2];
          sDdb.Write(val, GetSect(section));
        }
        else if (IsMatch(nextCmd, " *([^0-9][^ ]*) +\"\" *", out groups))
        {
          string section = groups[1];
          string val;
          sDdb.Read(GetSect(section), out val);
          Console.WriteLine("{0}: \"{1}\"", section, val);
        }
        else if (nextCmd.StartsWith("edit "))
        {
          Console.WriteLine("Editing file: " + nextCmd + ".txt");
          // The file opened drops the "edit " prefix, though the message above shows the whole
          // command.
          Process.Start("notepad.exe", "\"" + AUserFile.GetFullPath(nextCmd.Remove(0, "edit ".Length) + ".txt") + "\"");
        }
        else if (IsExistingCmdFile(nextCmd))
        {

        }
        else
        {
          // Fallback: the text is a section read from the device; both the alias and the resolved
          // name are printed when they differ.
          string oldSection = nextCmd;
          string newSection = GetSect(oldSection);
          sDdb.ReadFromDevice(newSection);
          string readVal;
          sDdb.Read(newSection, out readVal);
          if (newSection != oldSection)
          {
            Console.WriteLine("{0} / {1}: {2}", oldSection, newSection, readVal);
          }
          else
          {
            Console.WriteLine("{0}: {1}", newSection, readVal);
          }
        }
      }
    }

    public static void ShowStartupText(bool runInputLoop)
    {
      ParseSymbolTableSynonyms();
      Console.WriteLine(" -------------------------------------------------------------------------");
      Console.WriteLine("  Lantelin Performance Z-Fi Utility " + AAppInfo.Version);
      Console.WriteLine("  Created by Examplesoft, Inc.");
      Console.WriteLine();
      Console.WriteLine("  Sample commands (<ENTER> alone to repeat last):");
      Console.WriteLine();
      Console.WriteLine("  s.g<ENTER>                       -> reads a numeric variable");
      Console.WriteLine("  3 m.map1.afr_setpoint<ENTER>     -> writes a numeric variable");
      Console.WriteLine("  m.map1.map_name<ENTER>           -> reads a string variable");
      Console.WriteLine("  \"My Map\" m.map1.map_name<ENTER>  -> writes a string variable");
      Console.WriteLine("  m.map1.fa[3][15]<ENTER>          -> reads from an array element");
      Console.WriteLine("  3 m.map1.fa[3][15]<ENTER>        -> writes to an array element");
      Console.WriteLine();
      Console.WriteLine("  list<ENTER>                      -> lists valid variable names");
      Console.WriteLine();
      Console.WriteLine("  edit whatever<ENTER>             -> edit batch file named \"whatever\"");
      Console.WriteLine("  editsettings<ENTER>              -> view settings files");
      Console.WriteLine();
      Console.WriteLine("  debug on<ENTER>                  -> turn on protocol debug mode");
      Console.WriteLine("  debug off<ENTER>                 -> turn off protocol debug mode");
      Console.WriteLine();
      Console.WriteLine("  quit<ENTER>                      -> quits program (synonym=exit)");
      Console.WriteLine(" ------------------------------------------------------------------------");
      Console.WriteLine();

      // Only show the text unless the input loop is requested.
      if (!runInputLoop) return;

      // An empty line repeats the previous command; lastCmd holds the trimmed text actually run.
      string lastCmd = "";
      while (true)
      {
        Console.Write("\nZ-Fi>");
        string nextCmd = Console.ReadLine();
        // the input has ended
        if (null == nextCmd) break;
        nextCmd = nextCmd.Trim();

        // support repeated commands
        if ("" == nextCmd && "" != lastCmd)
        {
          nextCmd = lastCmd;
          Console.WriteLine("\nZ-Fi>" + nextCmd);
        }
        lastCmd = nextCmd;

        try
        {
          if ("quit" == nextCmd || "exit" == nextCmd)
          {
            Process.GetCurrentProcess().Kill();
            break;
          }
          else
          {
            DispatchCommand(nextCmd);
          }
        }
        catch (Exception e)
        {
          Console.WriteLine("Error: " + e.Message);
          // After a failed command the queues are emptied, so its unfinished reads or writes are
          // not retried by the next command.
          sDdb.ResetPendingReadsAndWrites();
        }
      }
    }

    /// <summary>
    /// Prints 255, then 231 twice (the byte view of -25, and 256 - 25). It then opens COM3 at 9600
    /// baud 8N1, sends one character and waits 90 ms. It prints the 10-byte buffer, including any
    /// bytes the read left at zero.
    /// </summary>
    private static void RunTest1()
    {
      Console.WriteLine("{0}", (byte)255);

      int b = unchecked((sbyte)-25);
      Console.WriteLine("{0}", (byte)b);
      Console.WriteLine("{0}", 256 + b);

      SerialPort sp = new SerialPort("COM3", 9600, Parity.None, 8, StopBits.One);
      sp.Handshake = Handshake.None;
      sp.Open();
      try
      {
        sp.ReadTimeout = 500;
        sp.Write("\x03");
        Thread.Sleep(90);
        byte[] x = new byte[10];
        sp.Read(x, 0, x.Length);
        foreach (byte b1 in x)
        {
          Console.Write(b1.ToString() + " ");
        }
      }
      finally
      {
        sp.Close();
      }
    }

    [STAThread]
    static void Main(string[] args)
    {
      // Starts with no reconnect dialog, so ProcessIo shows no indicator or connection prompt.
      SetDdbRef(new ADdb(null));
      ShowStartupText(true);
    }

    /// <summary>
    /// Must run before DispatchCommand, which uses both cached references.
    /// </summary>
    public static void SetDdbRef(ADdb ddbRef)
    {
      sDdb = ddbRef;
      sSymbolTable = sDdb.SymbolTable;
    }
  }
}
