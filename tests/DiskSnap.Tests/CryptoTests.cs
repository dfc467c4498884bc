/*
 * Checks the built-in self test, the password lock on an encrypted image header, and that a
 * license file with an unusable signature is refused.
 */
using System.Text;
using Xunit;

namespace DiskSnap.Tests;

public class CryptoTests
{
    [Fact]
    public void SelfTestPasses()
    {
        var lines = new List<string>();
        // The collected lines become the failure message, so a failing self test shows its own
        // output.
        Assert.True(SelfTest.Run(lines.Add), string.Join("\n", lines));
        Assert.Equal("Selbsttest bestanden.", lines[^1]);
    }

    [Fact]
    public void EncryptedHeaderUnlocksOnlyWithItsPasswordAndUnchanged()
    {
        var h = new ImageHeader { SectorSize = 512, DiskSize = 1 << 20, ChunkSize = 1 << 20, Meta = "computer=nas\ncomment=geheim\n" };
        byte[] bytes;
        using (var c = ImageCrypto.Create("richtig", h)) bytes = h.ToBytes(c);

        var read = ImageHeader.Parse(bytes);
        Assert.True(read.Locked);
        using (var c = ImageCrypto.Unlock(read, "richtig")) Assert.NotNull(c);
        Assert.Equal("computer=nas\ncomment=geheim\n", read.Meta);

        // A wrong password yields null rather than an exception; the changed byte below makes
        // Unlock throw instead.
        Assert.Null(ImageCrypto.Unlock(ImageHeader.Parse(bytes), "falsch"));

        bytes[80] ^= 1;                                  // verschlüsselte Metadaten, nicht von der CRC gedeckt
        Assert.Throws<InvalidDataException>(() => ImageCrypto.Unlock(ImageHeader.Parse(bytes), "richtig"));
    }
}

public class LicenseTests
{
    [Fact]
    public void FileWithoutValidSignatureIsRefused()
    {
        string file = Path.GetTempFileName();
        try
        {
            // Every field is present and only the signature is unusable, so the refusal has to
            // come from the signature check.
            File.WriteAllText(file, License.HeaderLine + "\nKunde: Test\nLizenz-Nr: 1\nEdition: Pro\nAusgestellt: 2026-01-01\n"
                + "Updates bis: 2099-12-31\nSignatur: " + Convert.ToBase64String(new byte[64]) + "\n", Encoding.UTF8);
            var l = License.Load(file);
            Assert.False(l.Valid);
            Assert.Equal("Die Lizenzdatei ist ungültig oder wurde verändert.", l.Problem);
            // Install must throw as well and leave the program unlicensed.
            Assert.Throws<InvalidDataException>(() => License.Install(file));
            Assert.False(License.Licensed);
        }
        finally { File.Delete(file); }
    }
}
