/*
 * Writes AES-GCM encrypted copies of the local database file once the user has been idle long
 * enough, and can decrypt them again. Idle time comes from the Win32 last-input tick, and
 * CheckAndTriggerBackup combines it with a one-hour throttle before calling
 * PerformEncryptedBackup. Encrypt and decrypt share one 256-bit key, generated once and stored in
 * key.dat under DPAPI for the current Windows user. A backup can therefore be decrypted only by
 * that user while the same key.dat exists.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace ZenleVo.Services
{
    public class BackupService
    {
        private readonly string _appDataFolder;
        private readonly string _dbFilePath;
        private readonly string _keyFilePath;
        private readonly string _backupFolder;
        private readonly int _idleThresholdSeconds;

        /// <summary>
        /// MinValue makes the first eligible check back up at once. The value is not persisted, so
        /// a restart resets the throttle.
        /// </summary>
        private DateTime _lastBackupTime = DateTime.MinValue;

        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        public BackupService(int idleThresholdSeconds = 300)
        {
            _appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenleVo");
            _dbFilePath = Path.Combine(_appDataFolder, "local_store.db");
            _keyFilePath = Path.Combine(_appDataFolder, "key.dat");
            _backupFolder = Path.Combine(_appDataFolder, "Backups");
            _idleThresholdSeconds = idleThresholdSeconds;

            EnsureDirectoriesExist();
        }

        private void EnsureDirectoriesExist()
        {
            if (!Directory.Exists(_appDataFolder))
            {
                Directory.CreateDirectory(_appDataFolder);
            }
            if (!Directory.Exists(_backupFolder))
            {
                Directory.CreateDirectory(_backupFolder);
            }
        }

        public double GetIdleTimeSeconds()
        {
            LASTINPUTINFO lastInput = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)), dwTime = 0 };
            if (GetLastInputInfo(ref lastInput))
            {
                // Both ticks count milliseconds since boot. In the default unchecked context, the
                // wrapped subtraction cast to uint still gives the elapsed time after TickCount
                // rolls over. Example: TickCount 10000 and dwTime 4000 give 6000 ms, returned as
                // 6.0.
                uint idleTimeMs = (uint)(Environment.TickCount - (int)lastInput.dwTime);
                return idleTimeMs / 1000.0;
            }
            // A failed call reports zero idle time, which stays below any positive threshold.
            return 0;
        }

        public bool CheckAndTriggerBackup()
        {
            double idleTime = GetIdleTimeSeconds();
            if (idleTime >= _idleThresholdSeconds)
            {
                // Throttle backups to max 1 per hour
                if ((DateTime.Now - _lastBackupTime).TotalHours >= 1)
                {
                    if (File.Exists(_dbFilePath))
                    {
                        try
                        {
                            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                            string destFile = Path.Combine(_backupFolder, $"backup_{timestamp}.enc");
                            PerformEncryptedBackup(_dbFilePath, destFile);
                            // Set only after the file is written, so a failed backup is retried on
                            // the next idle check instead of an hour later.
                            _lastBackupTime = DateTime.Now;
                            return true;
                        }
                        catch (Exception)
                        {
                            // Backup failure is safely ignored
                        }
                    }
                }
            }
            return false;
        }

        private byte[] GetOrCreateEncryptionKey()
        {
            if (File.Exists(_keyFilePath))
            {
                byte[] encryptedKey = File.ReadAllBytes(_keyFilePath);
                return ProtectedData.Unprotect(encryptedKey, null, DataProtectionScope.CurrentUser);
            }
            else
            {
                // A random key is created only when key.dat is absent. If that file is lost, a new
                // key replaces it and earlier backups can no longer be decrypted.
                byte[] key = new byte[32];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(key);
                }
                byte[] encryptedKey = ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(_keyFilePath, encryptedKey);
                return key;
            }
        }

        private void PerformEncryptedBackup(string sourceFile, string destinationFile)
        {
            byte[] key = GetOrCreateEncryptionKey();
            byte[] plainBytes = File.ReadAllBytes(sourceFile);

            byte[] nonce = new byte[12]; // 12 bytes is recommended for AES-GCM
            byte[] tag = new byte[16];   // 16 bytes authentication tag
            // GCM ciphertext has exactly the plaintext length, so no padding room is needed.
            byte[] cipherBytes = new byte[plainBytes.Length];

            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(nonce);
            }

            using (AesGcm aesGcm = new AesGcm(key, 16))
            {
                aesGcm.Encrypt(nonce, plainBytes, cipherBytes, tag);
            }

            // Format: nonce(12) | tag(16) | ciphertext
            using (FileStream fs = new FileStream(destinationFile, FileMode.Create, FileAccess.Write))
            using (BinaryWriter bw = new BinaryWriter(fs))
            {
                bw.Write(nonce);
                bw.Write(tag);
                bw.Write(cipherBytes);
            }

            Array.Clear(key, 0, key.Length);
        }

        public void DecryptBackup(string encryptedFilePath, string outputDecryptedPath)
        {
            if (!File.Exists(encryptedFilePath))
                throw new FileNotFoundException("Encrypted backup file not found.");

            byte[] key = GetOrCreateEncryptionKey();

            byte[] nonce;
            byte[] tag;
            byte[] cipherBytes;

            using (FileStream fs = new FileStream(encryptedFilePath, FileMode.Open, FileAccess.Read))
            using (BinaryReader br = new BinaryReader(fs))
            {
                nonce = br.ReadBytes(12);
                tag = br.ReadBytes(16);
                // Everything after the 28-byte nonce and tag is ciphertext. A file shorter than 28
                // bytes gives a negative length, and ReadBytes throws.
                int cipherLen = (int)(fs.Length - 12 - 16);
                cipherBytes = br.ReadBytes(cipherLen);
            }

            byte[] plainBytes = new byte[cipherBytes.Length];
            using (AesGcm aesGcm = new AesGcm(key, 16))
            {
                // Decrypt checks the tag and throws if the data, nonce or key do not match, in
                // which case no output file is written.
                aesGcm.Decrypt(nonce, cipherBytes, tag, plainBytes);
            }

            File.WriteAllBytes(outputDecryptedPath, plainBytes);
            Array.Clear(key, 0, key.Length);
        }
    }
}
