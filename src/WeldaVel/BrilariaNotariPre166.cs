/*
 * Computes uppercase hexadecimal MD5 fingerprints of a folder tree or of a single file, and always
 * hashes the resulting hex text a second time. Each public method first checks that the path
 * exists, returning FILE_NOT_FOUND with an empty result if not. Otherwise it passes one MD5
 * instance through the private helpers. validateHash recomputes a file's fingerprint and compares
 * it with an expected string.
 */
namespace WeldaVel {
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    public static class BrilariaNotariPre166 {
        public static BrilariaReturn getHashOverFolder(string path, out string res) {
            res = "";

            if (!Directory.Exists(path)) {
                return BrilariaReturn.FILE_NOT_FOUND;
            }

            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

            // Per-file hex strings from the whole tree are joined and hashed again, so the result
            // is always 32 characters; an empty folder gives the MD5 of an empty string.
            res = calculateFolderContentsHash(ref md5, path);
            res = getStringHash(ref md5, res);

            return BrilariaReturn.OK;
        }

        public static BrilariaReturn getHashOverInstaller(string path, out string res) {
            res = "";

            if (!File.Exists(path)) {
                return BrilariaReturn.FILE_NOT_FOUND;
            }

            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

            // Uses the same two-step digest as getHashOverFile, so both return equal strings for
            // the same file.
            res = calculateFileHash(ref md5, path);
            res = getStringHash(ref md5, res);

            return BrilariaReturn.OK;
        }

        public static BrilariaReturn getHashOverFile(string filename, out string res) {
            res = "";

            if (!File.Exists(filename)) {
                return BrilariaReturn.FILE_NOT_FOUND;
            }

            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

            res = calculateFileHash(ref md5, filename);
            res = getStringHash(ref md5, res);

            return BrilariaReturn.OK;
        }

        public static bool validateHash(string sHash, string filename) {
            if (File.Exists(filename)) {
                BrilariaReturn res = getHashOverFile(filename, out string sHashX);

                if (res != BrilariaReturn.OK) { 
                    return false;
                }

                // The comparison is ordinal and case-sensitive, so an expected hash written in
                // lowercase hex never matches.
                if (sHashX == sHash) {
                    return true;
                } else {
                    return false;
                }
            } else {
                return false;
            }
        }

        private static string calculateFolderContentsHash(ref MD5CryptoServiceProvider md5, string fold) {
            string res = "";
            string[] folders = Directory.GetDirectories(fold);
            string[] files = Directory.GetFiles(fold);

            // Sorting fixes the order of the concatenation. At each level, subfolders come before
            // files. Only file contents enter the hash, never names.
            Array.Sort(folders);
            Array.Sort(files);

            foreach (string x in folders) {
                res += calculateFolderContentsHash(ref md5, x);
            }

            foreach (string x in files) {
                res += calculateFileHash(ref md5, x);
            }

            return res;
        }

        private static string calculateFileHash(ref MD5CryptoServiceProvider md5, string f) {
            string hash = "";
            
            using (FileStream fileStream = new FileStream(f, FileMode.Open, FileAccess.Read)) {
                byte[] tHash = md5.ComputeHash(fileStream);
                fileStream.Close();

                foreach (byte x in tHash) {
                    // Each byte becomes two uppercase hex digits, for example 10 becomes "0A".
                    hash += String.Format("{0:X2}", x);
                }
            }

            return hash;
        }

        private static string getStringHash(ref MD5CryptoServiceProvider md5, string s) {
            string sHash = "";

            // The input is ASCII hex text, so UTF-8 gives one byte per character.
            byte[] sAsByte = Encoding.UTF8.GetBytes(s);
            byte[] tHash = md5.ComputeHash(sAsByte);

            foreach (byte x in tHash) {
                sHash += String.Format("{0:X2}", x);
            }

            return sHash;
        }
    }
}
