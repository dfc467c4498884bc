/*
 * Wraps BouncyCastle so that Argon2 key derivation, unkeyed BLAKE2b hashing and Ed25519 key
 * derivation, signing and verification each take and return byte arrays. Every call builds its own
 * generator, digest or key object, so the classes keep no state between calls.
 */
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace DiskSnap;

// Argon2, BLAKE2b und Ed25519 – dünne Hüllen um BouncyCastle.Cryptography.

/// <summary>Argon2 (RFC 9106). Typen wie im RFC nummeriert: 0 = Argon2d, 1 = Argon2i, 2 = Argon2id.</summary>
internal static class Argon2
{
    public const int Argon2d = 0, Argon2i = 1, Argon2id = 2;

    public static byte[] Hash(int type, byte[] password, byte[] salt, int time, int memoryKiB, int lanes, int outLen)
        => Hash(type, password, salt, time, memoryKiB, lanes, outLen, null, null);

    /// <summary>secret (Schlüssel) und ad (Zusatzdaten) dürfen null sein.</summary>
    public static byte[] Hash(int type, byte[] password, byte[] salt, int time, int memoryKiB, int lanes, int outLen,
        byte[] secret, byte[] ad)
    {
        // The Argon2 version is fixed at 1.3. Time, memory and lanes go to the builder unchanged,
        // so reproducing a hash needs the same values.
        var b = new Argon2Parameters.Builder(type)
            .WithVersion(Argon2Parameters.Version13)
            .WithIterations(time).WithMemoryAsKB(memoryKiB).WithParallelism(lanes).WithSalt(salt);
        // Secret and associated data are added only when they are given. A null value leaves them
        // out of the parameters entirely.
        if (secret != null) b.WithSecret(secret);
        if (ad != null) b.WithAdditional(ad);
        var gen = new Argon2BytesGenerator();
        gen.Init(b.Build());
        // The array length sets the output size: GenerateBytes fills exactly outLen bytes.
        var result = new byte[outLen];
        gen.GenerateBytes(password, result);
        return result;
    }
}

/// <summary>BLAKE2b ohne Schlüssel mit outLen Byte Ausgabe (1…64).</summary>
internal static class Blake2b
{
    public static byte[] Hash(int outLen, byte[] data)
    {
        // Blake2bDigest takes its size in bits, so an outLen of 32 becomes 256.
        var d = new Blake2bDigest(outLen * 8);
        d.BlockUpdate(data, 0, data.Length);
        var result = new byte[outLen];
        d.DoFinal(result, 0);
        return result;
    }
}

/// <summary>Ed25519-Signaturen (RFC 8032) mit 32-Byte-Schlüsseln und 64-Byte-Signaturen.</summary>
internal static class Ed25519
{
    public static byte[] PublicKey(byte[] secretKey)
        => new Ed25519PrivateKeyParameters(secretKey, 0).GeneratePublicKey().GetEncoded();

    public static byte[] Sign(byte[] secretKey, byte[] message)
    {
        var sig = new byte[Ed25519PrivateKeyParameters.SignatureSize];
        // Signs with pure Ed25519, a null context and the whole message.
        new Ed25519PrivateKeyParameters(secretKey, 0).Sign(Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Algorithm.Ed25519,
            null, message, 0, message.Length, sig, 0);
        return sig;
    }

    /// <summary>false bei falscher Länge von Schlüssel oder Signatur statt einer Ausnahme.</summary>
    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        // The lengths are checked before the library call, so a missing or wrong-sized key or
        // signature gives false.
        if (publicKey == null || publicKey.Length != 32 || signature == null || signature.Length != 64) return false;
        try { return Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(signature, 0, publicKey, 0, message, 0, message.Length); }
        catch (ArgumentException) { return false; }
    }
}
