/*
 * Console driver that creates an AAesEncryption from a pass phrase and a salt, then encrypts a
 * short message ten times, printing each ciphertext and decrypting it back before the next round.
 * The last decrypted text is printed, so a round trip that changed the text shows in the final
 * line.
 */
using System;

namespace TorvaRia
{
    /// <summary>
    /// Test driver for AAesEncryption.
    /// </summary>
    public class AAesEncryptionTest
    {
        [STAThread]
        static void Main(string[] args)
        {
            String plainText = "Hello, World!";
            String cipherText = "";
            String passPhrase = "PLACEHOLDER_PASS";			// can be any string
            String saltValue = "PLACEHOLDER_SALT";		// can be any string

            // Create encryptor object
            AAesEncryption aesEncryption = new AAesEncryption(
                passPhrase,
                saltValue
                    );

            Console.WriteLine(String.Format("Plaintext   : {0}\n", plainText));

            for (int index = 0; 10 > index; index++)
            {
                cipherText = aesEncryption.Encrypt(plainText);
                Console.WriteLine(String.Format("Encrypted #{0}: {1}",
                    index, cipherText));

                // The decrypted text becomes the next round's input, so each round depends on the
                // previous round trip.
                plainText = aesEncryption.Decrypt(cipherText);
            }

            Console.WriteLine(String.Format("\nDecrypted   :{0}",
                plainText));
        }
    }
}
