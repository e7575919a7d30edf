/*
 * Builds and reads two binary container formats and derives a machine identity. License text is
 * encrypted with a fixed AES key and authenticated with a fixed HMAC key, so the same process can
 * reverse it with DecryptPayload. Other payloads get a fresh AES key wrapped with the embedded RSA
 * public key, so only a holder of the matching private key can open them, and DecryptPayload
 * handles only the license format. GetHardwareTriplet reads board, CPU and BIOS identifiers
 * through WMI, and GetMachineFingerprint hashes them into a short, repeatable machine string.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Management;

namespace Velmera.Diagnostics
{
    /// <summary>
    /// Motor de seguridad con cifrado AES-256-CBC + HMAC-SHA256 para licencias y cifrado híbrido (AES-256-CBC + RSA) para payloads.
    /// </summary>
    public static class VelmeraSecurityEngine
    {
        // Semilla maestra AES-256 de la licencia
        private static readonly byte[] SeedKey = new byte[] {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        /// <summary>
        /// Used only as the HMAC key for license containers, kept separate from the AES key in
        /// SeedKey.
        /// </summary>
        private static readonly byte[] SeedHmac = new byte[] {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        // Encabezados distintivos de los contenedores binarios Velmera
        private static readonly byte[] HeaderDllV3 = Encoding.ASCII.GetBytes("VELMERA-SEC-V3");
        /// <summary>
        /// Both headers are 14 ASCII bytes; DecryptPayload uses HeaderLic.Length to find the IV
        /// that follows the header.
        /// </summary>
        private static readonly byte[] HeaderLic = Encoding.ASCII.GetBytes("VELMERA-LIC-V1");

        // Llave pública RSA-2048 de Velmera
        private const string PublicKeyXml = "<RSAKeyValue><Modulus>yCw1/U3grpQ3cEhl+AKuOkNoof4q1QrLQjXM9VlX56fdd4YW3E6VH2PeVqQxywk0N2fktIh8KCT4eQKTibkAvSXd7H6Ay7BoF/Q7EZQS6lttI7NrPSTXwsPDlFGIdc57xFGjxOHfhnY86N5P08AKBRZ16KxckxTjWTO172rDXXN7CWlCzJkLydAD56XEHsGOQGojDANMOU8hB+6LnBSfXDy3+JlWCodO8DT651V7ZaD1fFmu036U1+1DKJEtPbGAhtVIipfZ9SvmQ2vbf3R5J7KeE+Ek9XXZZICp2GOVbMuYXNJlFQ1qpMuC+O0uqC1nl1fI6AwmOpn6kKJnJsTlKQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Devuelve la semilla maestra binaria usada para cifrar y descifrar la licencia.
        /// </summary>
        public static byte[] GetSeedKey()
        {
            // Hands out the same key that EncryptLicensePayload and DecryptPayload use for license
            // containers.
            return SeedKey;
        }

        /// <summary>
        /// Cifra el contenido de configuración de licencia local utilizando AES-256-CBC + HMAC-SHA256 con HMAC Seed.
        /// Estructura binaria de salida:
        /// [Identificador ASCII: "VELMERA-LIC-V1" (14 bytes)]
        /// [Vector de Inicialización IV: 16 bytes]
        /// [Payload Cifrado AES-256-CBC: N bytes]
        /// [Firma de Integridad HMAC-SHA256: 32 bytes finales (sobre todo lo anterior)]
        /// </summary>
        public static byte[] EncryptLicensePayload(string plainText)
        {
            // A 5-byte UTF-8 text pads to one 16-byte AES block under PKCS7, so the container is
            // 14 + 16 + 16 + 32 = 78 bytes; a 16-byte text gains a full padding block and gives
            // 94.
            byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);

            using (Aes aes = Aes.Create())
            {
                aes.Key = SeedKey;
                // A new random IV per call makes repeated encryptions of the same text differ; it
                // is stored in clear after the header so decryption can reuse it.
                aes.GenerateIV();
                byte[] iv = aes.IV;

                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                byte[] encryptedBytes;
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        csEncrypt.Write(plainBytes, 0, plainBytes.Length);
                        // FlushFinalBlock emits the final PKCS7-padded block before the stream's
                        // bytes are read out.
                        csEncrypt.FlushFinalBlock();
                    }
                    encryptedBytes = msEncrypt.ToArray();
                }

                using (MemoryStream msFull = new MemoryStream())
                {
                    msFull.Write(HeaderLic, 0, HeaderLic.Length);
                    msFull.Write(iv, 0, iv.Length);
                    msFull.Write(encryptedBytes, 0, encryptedBytes.Length);

                    // The MAC covers header, IV and ciphertext, so changing any of them makes the
                    // check in DecryptPayload fail.
                    byte[] contentToHash = msFull.ToArray();
                    using (HMACSHA256 hmac = new HMACSHA256(SeedHmac))
                    {
                        byte[] signature = hmac.ComputeHash(contentToHash);
                        msFull.Write(signature, 0, signature.Length);
                    }

                    return msFull.ToArray();
                }
            }
        }

        /// <summary>
        /// Cifra un contenido usando AES-256-CBC con clave dinámica + HMAC-SHA256.
        /// Estructura binaria de salida:
        /// [Identificador ASCII: "VELMERA-SEC-V3" (14 bytes)]
        /// [Longitud Clave Cifrada RSA: Int32 (4 bytes)]
        /// [Clave AES-256 (32 bytes) Cifrada con RSA PKCS#1 v1.5: N bytes]
        /// [Vector de Inicialización IV: 16 bytes]
        /// [Payload Cifrado AES-256-CBC: N bytes]
        /// [Firma de Integridad HMAC-SHA256: 32 bytes finales (sobre todo lo anterior)]
        /// </summary>
        public static byte[] EncryptPayload(string plainText, bool isLicense = false)
        {
            byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);

            using (Aes aes = Aes.Create())
            {
                // Each call gets its own random 256-bit key and IV, so the same text never gives
                // the same container twice.
                aes.KeySize = 256;
                aes.GenerateKey();
                aes.GenerateIV();

                byte[] aesKey = aes.Key;
                byte[] iv = aes.IV;

                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                byte[] encryptedBytes;
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        csEncrypt.Write(plainBytes, 0, plainBytes.Length);
                        csEncrypt.FlushFinalBlock();
                    }
                    encryptedBytes = msEncrypt.ToArray();
                }

                byte[] encryptedKey;
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
                {
                    rsa.FromXmlString(PublicKeyXml);
                    // The false flag selects PKCS#1 v1.5 padding; the wrapped key's size equals
                    // the RSA modulus size, which is why its length is written just before it.
                    encryptedKey = rsa.Encrypt(aesKey, false);
                }

                using (MemoryStream msFull = new MemoryStream())
                {
                    msFull.Write(HeaderDllV3, 0, HeaderDllV3.Length);
                    // BitConverter uses the machine's byte order, little-endian on common
                    // platforms, so a reader must decode these 4 bytes the same way.
                    byte[] keyLenBytes = BitConverter.GetBytes(encryptedKey.Length);
                    msFull.Write(keyLenBytes, 0, keyLenBytes.Length);
                    msFull.Write(encryptedKey, 0, encryptedKey.Length);
                    msFull.Write(iv, 0, iv.Length);
                    msFull.Write(encryptedBytes, 0, encryptedBytes.Length);

                    byte[] contentToHash = msFull.ToArray();
                    // The MAC is keyed with the per-call AES key rather than a fixed seed, so it
                    // can only be checked after unwrapping that key with the RSA private key. For
                    // a 5-byte text and a 256-byte wrapped key the container is 14 + 4 + 256 + 16
                    // + 16 + 32 = 338 bytes.
                    using (HMACSHA256 hmac = new HMACSHA256(aesKey))
                    {
                        byte[] signature = hmac.ComputeHash(contentToHash);
                        msFull.Write(signature, 0, signature.Length);
                    }

                    return msFull.ToArray();
                }
            }
        }

        /// <summary>
        /// Verifica la firma HMAC-SHA256 y descifra un contenedor de licencia. Cualquier otro contenido se rechaza.
        /// </summary>
        public static string DecryptPayload(byte[] rawData, bool isLicense)
        {
            // Only the license layout is parsed; any call with isLicense false falls through to
            // the exception at the end.
            if (isLicense)
            {
                if (rawData == null || rawData.Length < 61)
                {
                    throw new CryptographicException("Estructura de licencia corrupta.");
                }

                // The last 32 bytes are the stored MAC; in a 78-byte container it starts at offset
                // 46, and the MAC is recomputed over bytes 0 to 45.
                int payloadSigLength = rawData.Length - 32;
                byte[] signature = new byte[32];
                Array.Copy(rawData, payloadSigLength, signature, 0, 32);

                using (HMACSHA256 hmac = new HMACSHA256(SeedHmac))
                {
                    byte[] computedSignature = hmac.ComputeHash(rawData, 0, payloadSigLength);
                    // Any mismatching byte throws before the ciphertext is touched, so altered
                    // data never reaches the AES decryptor.
                    for (int i = 0; i < 32; i++)
                    {
                        if (computedSignature[i] != signature[i])
                        {
                            throw new CryptographicException("Firma de licencia alterada.");
                        }
                    }
                }

                byte[] iv = new byte[16];
                // The IV sits right after the 14-byte header; in the 78-byte example the
                // ciphertext is bytes 30 to 45, so cipherLen is 46 - 14 - 16 = 16.
                Array.Copy(rawData, HeaderLic.Length, iv, 0, 16);

                int cipherLen = payloadSigLength - HeaderLic.Length - 16;
                byte[] cipherText = new byte[cipherLen];
                Array.Copy(rawData, HeaderLic.Length + 16, cipherText, 0, cipherLen);

                using (Aes aes = Aes.Create())
                {
                    aes.Key = SeedKey;
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;

                    using (MemoryStream msDecrypt = new MemoryStream())
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, aes.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            csDecrypt.Write(cipherText, 0, cipherText.Length);
                            // A wrong key or damaged padding makes FlushFinalBlock throw a
                            // CryptographicException rather than return text.
                            csDecrypt.FlushFinalBlock();
                        }
                        return Encoding.UTF8.GetString(msDecrypt.ToArray());
                    }
                }
            }

            throw new InvalidOperationException("Operación no autorizada: Solo la Suite de Administración APEITI03 puede decodificar telemetría.");
        }

        /// <summary>
        /// Extrae el seriado Hardware Triplet (Placa Base + CPU + BIOS) de función directa para enlazamiento.
        /// </summary>
        public static void GetHardwareTriplet(out string mbSerial, out string cpuId, out string biosId)
        {
            // These values are returned for any part whose WMI query throws or yields only null or
            // blank values.
            mbSerial = "MB-GENERIC01";
            cpuId = "BFEBFBFF000906EA";
            biosId = "BIOS-UEFI01";

            try
            {
                // Each query has its own try block, so a failure reading the board serial still
                // lets the CPU and BIOS reads run; when several objects come back, the first
                // non-blank value wins.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        if (mo["SerialNumber"] != null)
                        {
                            string val = mo["SerialNumber"].ToString().Trim();
                            if (!string.IsNullOrEmpty(val))
                            {
                                mbSerial = val;
                                break;
                            }
                        }
                    }
                }
            }
            catch { }

            try
            {
                // On machines with several processors, only the first non-blank ProcessorId is
                // kept.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        if (mo["ProcessorId"] != null)
                        {
                            string val = mo["ProcessorId"].ToString().Trim();
                            if (!string.IsNullOrEmpty(val))
                            {
                                cpuId = val;
                                break;
                            }
                        }
                    }
                }
            }
            catch { }

            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        if (mo["SerialNumber"] != null)
                        {
                            string val = mo["SerialNumber"].ToString().Trim();
                            if (!string.IsNullOrEmpty(val))
                            {
                                biosId = val;
                                break;
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Calcula una huella HW única (Fingerprint de 24 caracteres) basada en MB + CPU + BIOS Serials con SHA256 + Velmera Salt.
        /// </summary>
        public static string GetMachineFingerprint()
        {
            try
            {
                string mb, cpu, bios;
                GetHardwareTriplet(out mb, out cpu, out bios);

                // The labelled, pipe-separated layout plus a fixed suffix turns each triplet into
                // one input string, so the same hardware always yields the same fingerprint.
                string baseString = $"MB:{mb}|CPU:{cpu}|BIOS:{bios}|SALT:VELMERA_ROBUST_2026";
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(baseString));
                    // SHA-256 gives 32 bytes, which become 64 uppercase hex digits once the dashes
                    // are removed; keeping the first 24 digits means the fingerprint reflects only
                    // the first 12 bytes of the hash.
                    return BitConverter.ToString(hashBytes).Replace("-", "").Substring(0, 24);
                }
            }
            catch
            {
                // Any exception during hashing yields this fixed string, so callers get a value
                // instead of an error, but that value is the same on every machine.
                return "VELMERA_SECURE_HARDWARE_FP";
            }
        }
    }
}
