/*
 * Encrypts and decrypts whole in-memory streams with Rijndael, using a static key and IV and zero
 * padding, and returns a fresh MemoryStream each time. Encrypt pushes the entire input through a
 * CryptoStream in one write. Decrypt drives the decryptor by hand: it transforms the leading
 * chunks with TransformBlock and the remainder with TransformFinalBlock, then joins the pieces.
 * Both methods return null for null input.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace GameWork
{
    /// <summary>
    /// Symmetric encryption of in-memory data.
    /// </summary>
    public static class Encryption
    {
        private static byte[] Key = new byte[16];
        private static byte[] InitVector = new byte[16];

        public static MemoryStream Encrypt(MemoryStream stream)
        {
            if (stream == null)
            {
                return null;
            }

            MemoryStream encrypted = new MemoryStream();
            RijndaelManaged rijndael = new RijndaelManaged();
            // Both methods must use the same padding mode. With zero padding, decrypted data can
            // keep trailing zero bytes that were added during encryption.
            rijndael.Padding = PaddingMode.Zeros;
            CryptoStream cryptoStream = new CryptoStream(encrypted, rijndael.CreateEncryptor(Key, InitVector), CryptoStreamMode.Write);
            stream.WriteTo(cryptoStream);
            // Closing the CryptoStream flushes the final padded block into encrypted. Reading
            // encrypted before this point would miss that block.
            cryptoStream.Close();

            // ToArray copies the ciphertext into a new stream positioned at zero, so the caller
            // can read it straight away.
            return new MemoryStream(encrypted.ToArray());
        }

        public static MemoryStream Decrypt(MemoryStream stream)
        {
            if (stream == null)
            {
                return null;
            }

            RijndaelManaged rijndael = new RijndaelManaged();
            rijndael.Padding = PaddingMode.Zeros;
            ICryptoTransform decryptor = rijndael.CreateDecryptor(Key, InitVector);
            int blockSize = rijndael.BlockSize;

            // ToArray takes the whole buffer whatever the stream's current position is.
            byte[] input = stream.ToArray();
            int inputOffset = 0;
            byte[] leadingOutput = null;
            if (input.Length > blockSize)
            {
                int outputOffset = 0;
                leadingOutput = new byte[blockSize * ((input.Length - 1) / blockSize)];
                // The loop stops while at least one chunk is left, so TransformFinalBlock always
                // receives the tail of the input.
                while (inputOffset < input.Length - blockSize)
                {
                    outputOffset += decryptor.TransformBlock(input, inputOffset, blockSize, leadingOutput, outputOffset);
                    inputOffset += blockSize;
                }
            }

            byte[] finalBlock = decryptor.TransformFinalBlock(input, inputOffset, input.Length - inputOffset);
            // The output is the bytes transformed in the loop followed by the bytes from the final
            // transform.
            byte[] output = new byte[inputOffset + finalBlock.Length];
            if (leadingOutput != null)
            {
                Array.Copy(leadingOutput, output, output.Length - finalBlock.Length);
            }
            Array.Copy(finalBlock, 0, output, output.Length - finalBlock.Length, finalBlock.Length);

            return new MemoryStream(output);
        }
    }
}
