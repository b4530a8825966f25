/*
 * Checks that SecureStorage round-trips text through a file without the plain text appearing in
 * it. It also checks that no .tmp file is left behind, that Delete removes the file, and that a
 * missing or unreadable file reads as null.
 */
using System.IO;
using Xunit;

namespace VPNClient.Tests
{
    public class SecureStorageTests
    {
        private static readonly string FilePath = Path.Combine(Path.GetTempPath(), "vpnclient-tests", "secure.dat");

        [Fact]
        public void WriteRead_RoundTripsEncrypted_DeleteRemoves()
        {
            // Deleting first means the null read checks a missing file, not one left by an earlier
            // run.
            SecureStorage.Delete(FilePath);
            Assert.Null(SecureStorage.Read(FilePath));

            SecureStorage.Write(FilePath, "user|pässword");
            Assert.Equal("user|pässword", SecureStorage.Read(FilePath));
            Assert.DoesNotContain("pässword", File.ReadAllText(FilePath));
            Assert.False(File.Exists(FilePath + ".tmp"));

            SecureStorage.Delete(FilePath);
            Assert.False(File.Exists(FilePath));
        }

        [Fact]
        public void Read_GarbageFile_ReturnsNull()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            string path = FilePath + ".garbage";
            // The content is not something SecureStorage wrote, and Read must return null for it
            // rather than throw.
            File.WriteAllText(path, "VNPDPAPI1 not really protected");
            Assert.Null(SecureStorage.Read(path));
        }
    }
}
