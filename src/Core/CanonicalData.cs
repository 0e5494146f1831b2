/*
 * Produces domain-separated SHA-256 hashes over ordered string fields, formats them as lowercase
 * hex, and checks the hash format and the dotted-key format that the other core types require.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
namespace BoplReborn.Core
{
    internal static class CanonicalData
    {
        internal static string Hash(string domain, IEnumerable<string> fields)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // BinaryWriter puts a length prefix on each string, so ("ab","c") and ("a","bc")
                // hash differently. The strict encoding throws on invalid UTF-16 instead of
                // substituting characters, and leaveOpen keeps the stream readable after the
                // writer flushes on dispose.
                using (BinaryWriter writer = new BinaryWriter(stream, new UTF8Encoding(false, true), true))
                {
                    writer.Write(domain);
                    foreach (string field in fields) writer.Write(field);
                }
                using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(stream.ToArray()));
            }
        }
        internal static string Hash(string domain, params string[] fields)
        {
            return Hash(domain, (IEnumerable<string>)fields);
        }
        internal static string Hex(byte[] value)
        {
            return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant();
        }
        internal static bool IsHash(string value)
        {
            return value != null && value.Length == 64 &&
                value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        }
        internal static void ValidateKey(string key)
        {
            // A key needs at least one dot, and each segment starts with a letter:
            // "cosmetics.coral-pop" passes, while "cosmetics", "Cosmetics.x" and "a._b" fail.
            if (key == null || key.Length > 128 || !Regex.IsMatch(key,
                @"\A[a-z][a-z0-9-]*(?:_[a-z0-9-]+)*(?:\.[a-z][a-z0-9-]*(?:_[a-z0-9-]+)*)+\z",
                RegexOptions.CultureInvariant)) throw new ArgumentException("Use a lowercase dotted identifier.", "key");
        }
    }
}
