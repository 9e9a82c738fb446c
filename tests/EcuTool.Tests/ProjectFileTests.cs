using System;
using Valritix;
using Xunit;

namespace EcuTool.Tests
{
    /// <summary>
    /// Save compresses the project text and encrypts it with the project password; Load decrypts
    /// and decompresses, and a null on the way means "not loaded". The device passwords are kept
    /// encrypted with the same Crypto.
    /// </summary>
    public class ProjectFileTests
    {
        [Fact]
        public void EncryptedProjectFileTextComesBackWithItsPassword()
        {
            string project = "{\"_chargepoints\":[{\"deviceName\":\"Ladesäule Süd – 22 kW\"}]}";

            string? saved = Crypto.EncryptStringAES(StringCompressor.Compress(project), "site pwd");

            Assert.Equal(project, StringCompressor.Decompress(Crypto.DecryptStringAES(saved!, "site pwd")!));
        }

        [Fact]
        public void EmptyTextAndEmptyPasswordComeBack()
        {
            Assert.Equal("", StringCompressor.Decompress(StringCompressor.Compress("")));
            Assert.Equal("operator pwd", Crypto.DecryptStringAES(Crypto.EncryptStringAES("operator pwd", "")!, ""));
        }

        [Fact]
        public void DecompressGivesNullForTextThatIsNotCompressed()
        {
            Assert.Null(StringCompressor.Decompress("not Base64!"));
            // 0xFF starts a Deflate block of the reserved type 3.
            Assert.Null(StringCompressor.Decompress(Convert.ToBase64String(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF })));
        }

        [Fact]
        public void DecryptGivesNullForAWrongPasswordOrCorruptText()
        {
            string saved = Crypto.EncryptStringAES("project text", "right")!;
            byte[] corrupt = Convert.FromBase64String(saved);
            corrupt[^1] ^= 1;

            Assert.Null(Crypto.DecryptStringAES(saved, "wrong"));
            Assert.Null(Crypto.DecryptStringAES("not Base64!", "right"));
            Assert.Null(Crypto.DecryptStringAES(Convert.ToBase64String(corrupt), "right"));
        }

        [Fact]
        public void SameTextAndPasswordGiveTheSameOutput()
        {
            // UpdatePwd and SetPwd compare protected strings to see whether a password changed.
            Assert.Equal(Crypto.EncryptStringAES("pwd", "key"), Crypto.EncryptStringAES("pwd", "key"));
            Assert.NotEqual(Crypto.EncryptStringAES("pwd", "key"), Crypto.EncryptStringAES("pwd2", "key"));
        }
    }
}
