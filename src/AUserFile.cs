/*
 * Resolves user file names against one folder, creating it on demand, and reads them with an error
 * box on failure.
 */
using System.Windows.Forms;
using System.IO;

namespace TorvaRia
{
  public class AUserFile
  {
    public static string GetFullPath(string fileName)
    {
      return Path.Combine(GetBasePath(), fileName);
    }

    public static string[] ReadAllLines(string fileName)
    {
      try
      {
        fileName = GetFullPath(fileName);
        return File.ReadAllLines(fileName);
      }
      catch
      {
        MessageBox.Show("This application has not been installed correctly.", "Error",
          MessageBoxButtons.OK, MessageBoxIcon.Error);
        throw;
      }
    }

    public static bool Exists(string fileName)
    {
      return File.Exists(GetFullPath(fileName));
    }

    public static string GetBasePath()
    {
      // Application.CommonAppDataPath ends in company, product and version folders; going up two
      // levels and into Z-Fi gives a folder shared across versions.
      string path = Path.GetFullPath(Path.Combine(Application.CommonAppDataPath, @"..\..\Z-Fi"));
      path = Path.GetFullPath(path);
      if (!Directory.Exists(path))
      {
        Directory.CreateDirectory(path);
      }
      return path;
    }
  }
}
