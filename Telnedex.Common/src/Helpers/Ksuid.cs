using System;
using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;

namespace Telnedex.Common.Helpers;

/// <summary>
/// K-sortable unique id: a 4-byte big-endian count of seconds since the KSUID epoch followed by 16
/// random bytes, written as 27 base-62 characters, so ids sort by time.
/// </summary>
public sealed class Ksuid
{
    private const long Epoch = 1400000000;
    private const string Base62 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

    private readonly byte[] _bytes;

    private Ksuid(byte[] bytes)
    {
        _bytes = bytes;
    }

    public static Ksuid New()
    {
        var bytes = new byte[20];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, (uint)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - Epoch));
        RandomNumberGenerator.Fill(bytes.AsSpan(4));

        return new Ksuid(bytes);
    }

    /// <summary>
    /// Left-padded with '0' to 27 characters.
    /// </summary>
    public override string ToString()
    {
        var value = new BigInteger(_bytes, isUnsigned: true, isBigEndian: true);
        var chars = new char[27];

        for (var i = chars.Length - 1; i >= 0; i--)
        {
            chars[i] = Base62[(int)(value % 62)];
            value /= 62;
        }

        return new string(chars);
    }
}
