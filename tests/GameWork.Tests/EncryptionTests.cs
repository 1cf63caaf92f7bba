using System.IO;
using System.Text;
using Xunit;

namespace GameWork.Tests
{
    public class EncryptionTests
    {
        [Fact]
        public void DecryptGivesBackWhatEncryptTook()
        {
            // Longer than one 128-byte chunk and not a whole number of 16-byte blocks.
            byte[] saved = Encoding.UTF8.GetBytes("<?xml>\n<TwitchSettings>\n\t<Username>someone</Username>\n\t<Token>0123456789abcdef0123456789abcdef</Token>\n\t<Channel>somechannel</Channel>\n</TwitchSettings>\n");

            MemoryStream encrypted = Encryption.Encrypt(new MemoryStream(saved));
            Assert.NotEqual(saved, encrypted.ToArray());

            byte[] decrypted = Encryption.Decrypt(encrypted).ToArray();

            // Zero padding: the plain text comes back followed by zeros up to the block size.
            Assert.Equal(0, decrypted.Length % 16);
            Assert.True(decrypted.Length - saved.Length < 16);
            for (int i = 0; i < decrypted.Length; ++i)
            {
                Assert.Equal(i < saved.Length ? saved[i] : (byte)0, decrypted[i]);
            }
        }
    }
}
