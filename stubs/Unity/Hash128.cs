// Engine stand-in: Hash128 (a 128-bit hash written as 32 hex digits; MD5 here, not Unity's SpookyHash).
using System;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public struct Hash128 : IEquatable<Hash128>
    {
        readonly byte[] _bytes;
        Hash128(byte[] bytes) { _bytes = bytes; }
        public static Hash128 Compute(string data) => new Hash128(MD5.HashData(Encoding.UTF8.GetBytes(data ?? string.Empty)));
        public override string ToString() => _bytes == null ? new string('0', 32) : Convert.ToHexString(_bytes).ToLowerInvariant();
        public bool Equals(Hash128 other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is Hash128 h && Equals(h);
        public override int GetHashCode() => ToString().GetHashCode();
    }
}
