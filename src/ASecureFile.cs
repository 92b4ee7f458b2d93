namespace TorvaRia
{
    /// <summary>Reads the configuration files in the user folder. It decrypts nothing.</summary>
    public class ASecureFile
    {
        public static string[] ReadAllLines(string fileName)
        {
            return AUserFile.ReadAllLines(fileName);
        }
    }
}
