using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Soltetor.Core.Identity
{
    /// <summary>
    /// THE KEY IN A FILE, protecting with AES-GCM: for hosts where DPAPI is not available.
    ///
    /// Weaker than DPAPI: the key file is only guarded by file access, so anything already acting
    /// as the user can read it.
    /// </summary>
    public sealed class FileKeyProtector : IKeyProtector
    {
        private readonly string keyFile;
        public FileKeyProtector(string keyFile) => this.keyFile = keyFile;

        /// <summary>
        /// This tag names the sealing format, so changing it or the byte layout below leaves
        /// existing sealed secrets unreadable.
        /// </summary>
        public string Tag => "KAE1";
        private byte[] Key(bool create)
        {
            if (!File.Exists(keyFile))
            {
                // Unprotect passes create = false, so it fails here instead of making a new key
                // that could never open old data.
                if (!create) throw new System.InvalidOperationException("The identity's key file is missing");
                Directory.CreateDirectory(Path.GetDirectoryName(keyFile));
                // A new 32-byte key gives AES-256. On Unix the file is created with an owner-only
                // mode, so it never carries the default file mode.
                var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
                if (!OperatingSystem.IsWindows())
                    options.UnixCreateMode = UnixFileMode.UserWrite | UnixFileMode.UserRead;
                using (var fs = new FileStream(keyFile, options))
                    fs.Write(Crypto.RandomBytes(32));
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(keyFile, UnixFileMode.UserWrite | UnixFileMode.UserRead);
            }
            return File.ReadAllBytes(keyFile);
        }

        public byte[] Protect(byte[] secret)
        {
            // Each seal draws a new random 12-byte nonce, so reusing the same key never repeats a
            // nonce.
            var nonce = Crypto.RandomBytes(AesGcm.NonceByteSizes.MaxSize);
            var body = new byte[secret.Length];
            var tag = new byte[AesGcm.TagByteSizes.MaxSize];
            using var aes = new AesGcm(Key(true), AesGcm.TagByteSizes.MaxSize);
            aes.Encrypt(nonce, secret, body, tag);
            // The sealed layout is nonce (12 bytes), then ciphertext (same length as the secret),
            // then tag (16 bytes), so a 32-byte secret seals to 60 bytes.
            return Enc.Concat(nonce, body, tag);
        }

        public byte[] Unprotect(byte[] sealedBytes)
        {
            var n = AesGcm.NonceByteSizes.MaxSize;
            var t = AesGcm.TagByteSizes.MaxSize;
            var nonce = sealedBytes[..n];
            // Input shorter than 28 bytes makes these ranges fail before any decryption is tried.
            var body = sealedBytes[n..^t];
            var tag = sealedBytes[^t..];
            var plain = new byte[body.Length];
            using var aes = new AesGcm(Key(false), AesGcm.TagByteSizes.MaxSize);
            // Decrypt throws if the tag does not match, as with a different key file or altered
            // bytes, so no partial plaintext is returned.
            aes.Decrypt(nonce, body, tag, plain);
            return plain;
        }
    }
}
