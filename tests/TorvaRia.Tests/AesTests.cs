/*
 * Runs the AAesEncryptionTest.exe program and checks its output: ten "Encrypted #" lines, the
 * first not containing "Hello", and a final line with the decrypted greeting.
 */
using System.Linq;
using Xunit;

namespace TorvaRia.Tests
{
    public class AesTests
    {
        [Fact]
        public void DriverGivesTheTextBackAfterTenRounds()
        {
            string[] lines = Programs.Run("AAesEncryptionTest.exe", "").TrimEnd().Split('\n');
            string[] ciphers = lines.Where(l => l.StartsWith("Encrypted #")).ToArray();
            Assert.Equal(10, ciphers.Length);
            Assert.DoesNotContain("Hello", ciphers[0]);
            Assert.Equal("Decrypted   :Hello, World!", lines.Last());
        }
    }
}
