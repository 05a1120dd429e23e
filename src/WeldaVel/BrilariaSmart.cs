/*
 * Records and checks hashes of delivery folders and of the installer, plus small string and file
 * helpers. Values live in hash.ini inside path\..\Basic Install, section VERSION, keyed by the
 * major version plus either .subversion (the number after the path's last dot) or FULL. An "OK"
 * value written by SetOkOfDelivery marks a delivery that was not hashed; the check methods then
 * ask the user in a message box instead of comparing. Hashing is done by BrilariaNotari, or
 * BrilariaNotariPre166 for versions below 166.
 */
using Microsoft.VisualBasic;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace WeldaVel
{
    /*!
     * \enum Return arguments for many \ref BrilariaSmart functions
     * \headerfile BrilariaSmart.cs
     */
    public enum BrilariaReturn
    {
        /// <summary>
        /// OK is 0 and the rest follow as 1 to 6 in the order listed.
        /// </summary>
        OK = 0, ERR_UNKNOWN, FILE_NOT_FOUND, NO_CONTINUE, WRONG_VERSION_NUM,
        WMI_OUT_OF_MEMORY, WMI_ERROR
    };
    /**
     * \class BrilariaSmart
     * \brief This class provide some functions useful for brilariaSmart esp. for the auto update and for confirm the consistency of brilariaSmart DashBoard.
     * \headerfile BrilariaSmart.cs
     */
    public static class BrilariaSmart
    {

        /// <summary>
        /// Key priority: a dot anywhere in the path adds .subversion, else a path ending in FULL
        /// adds FULL, else the bare version. For X:\r200\pkg.3 the key is 200.3. Nothing is written
        /// when hashing fails, and its error is returned.
        /// </summary>
        public static BrilariaReturn SetHashOfDelivery(string deliveryPath)
        {
            bool isFull = false; string hash; string subversion = "";
            string iniContainingFolder = deliveryPath + "\\..\\Basic Install";
            // First digits anywhere in the string, which starts with the delivery path itself.
            string version = ExtractFirstNumberFoundInString(iniContainingFolder).ToString();
            if (deliveryPath.Contains("."))
            {
                subversion = ExtractLastNumberFoundInString(deliveryPath).ToString();
            }
            if (deliveryPath.EndsWith("FULL"))
            {
                isFull = true;
            }
            BrilariaIni ini = new BrilariaIni(iniContainingFolder + "\\hash.ini");
            BrilariaReturn hashErr = BrilariaNotari.getHashOverFolder(deliveryPath, out hash);
            if (hashErr == BrilariaReturn.OK)
            {
                if (subversion != "")
                {
                    ini.WriteValue("VERSION", version + "." + subversion, hash);
                    return hashErr;
                }
                if (isFull)
                {
                    ini.WriteValue("VERSION", version + "FULL", hash);
                    return hashErr;
                }
                ini.WriteValue("VERSION", version, hash);

            }
            return hashErr;
        }
        /// <summary>
        /// Writes the installer hash under the versioned key and under the plain BrilariaInstaller
        /// key, which is the one CheckHashOfInstaller reads.
        /// </summary>
        public static BrilariaReturn SetHashOfInstaller(string deliveryPath, string version)
        {
            string hash;
            BrilariaIni ini = new BrilariaIni(deliveryPath + "\\..\\Basic Install" + "\\hash.ini");
            BrilariaReturn hashErr = BrilariaNotari.getHashOverInstaller(deliveryPath + "\\..\\BrilariaInstaller.exe", out hash);
            if (hashErr == BrilariaReturn.OK)
            {
                ini.WriteValue("VERSION", "BrilariaInstaller" + version, hash);
                ini.WriteValue("VERSION", "BrilariaInstaller", hash);
            }
            return hashErr;
        }

        /// <summary>
        /// Writes OK under the key SetHashOfDelivery would choose; always returns OK.
        /// </summary>
        public static BrilariaReturn SetOkOfDelivery(string deliveryPath)
        {
            string subversion = ""; string iniContainingFolder = deliveryPath + "\\..\\Basic Install";
            string version = ExtractFirstNumberFoundInString(iniContainingFolder).ToString();
            if (deliveryPath.Contains("."))
            {
                subversion = ExtractLastNumberFoundInString(deliveryPath).ToString();
            }
            BrilariaIni ini = new BrilariaIni(iniContainingFolder + "\\hash.ini");
            if (subversion != "")
            {
                ini.WriteValue("VERSION", version + "." + subversion, "OK");
            }
            else if (deliveryPath.EndsWith("FULL"))
            {
                ini.WriteValue("VERSION", version + "FULL", "OK");
            }
            else
            {
                ini.WriteValue("VERSION", version, "OK");
            }
            return BrilariaReturn.OK;
        }
        /// <summary>
        /// Sets res to true when an "OK" marker is accepted or the stored hash matches. Versions
        /// below 166 are hashed with BrilariaNotariPre166 so that older stored values still match.
        /// </summary>
        public static BrilariaReturn CheckHashOfDelivery(string deliveryPath, out bool res, int version = 0)
        {
            bool isFull = false; string hash;
            string subversion = "";
            string iniContainingFolder = deliveryPath + "\\..\\Basic Install";
            // The major version here is the number after DAVIEW in the trimmed path, while
            // SetHashOfDelivery takes the first number anywhere; both must yield the same key for
            // the stored value to be found.
            string deliveryPathTrimmed = removeIpFromPath(deliveryPath);
            string versionMajor = ExtractVersionNumber(deliveryPathTrimmed).ToString();
            if (deliveryPathTrimmed.Contains("."))
            {
                subversion = ExtractLastNumberFoundInString(deliveryPathTrimmed).ToString();
            }
            int versionNum;
            // The number comes from a long, so this fails only when it does not fit an int; -1
            // from a path without digits passes.
            if (!int.TryParse(versionMajor, out versionNum))
            {
                res = false;
                return BrilariaReturn.WRONG_VERSION_NUM;
            }
            BrilariaIni ini = new BrilariaIni(iniContainingFolder + "\\hash.ini");
            // FULL is tested on the untrimmed path, the subversion on the trimmed one.
            if (deliveryPath.EndsWith("FULL"))
            {
                isFull = true;
            }
            // With an OK marker the user decides: yes gives res true, no gives NO_CONTINUE;
            // without one res is false and the hash is computed below.
            BrilariaReturn hashErr = checkOKhash(ini, versionMajor, subversion, out res, isFull);
            if (hashErr == BrilariaReturn.OK && res == false)
            {
                // A caller-given version only picks the hasher; the ini key still uses the parsed
                // number.
                if (version == 0)
                    version = versionNum;
                if (version >= 166)
                    hashErr = BrilariaNotari.getHashOverFolder(deliveryPath, out hash);
                else
                    hashErr = BrilariaNotariPre166.getHashOverFolder(deliveryPath, out hash);

                    if (hashErr == BrilariaReturn.OK)
                {
                    if (subversion != "")
                    {
                        res = ini.ReadValue("VERSION", versionMajor + "." + subversion, "") == hash;
                    }
                    else if (isFull)
                    {
                        res = ini.ReadValue("VERSION", versionMajor + "FULL", "") == hash;
                    }
                    else
                    {
                        res = ini.ReadValue("VERSION", versionMajor, "") == hash;
                    }
                }
                else
                {
                    res = false;
                }
            }
            return hashErr;
        }
        public static String GetHashOfFolder(String path)
        {
            string hash;
            // A folder that cannot be hashed gives null, never a hash.
            return BrilariaNotari.getHashOverFolder(path, out hash) == BrilariaReturn.OK ? hash : null;
        }
        public static String GetHashOfFile(String file)
        {
            string hash;
            return BrilariaNotari.getHashOverFile(file, out hash) == BrilariaReturn.OK ? hash : null;
        }

        /// <summary>
        /// installerFileName\..\Basic Install is a Basic Install folder in the installer's own
        /// directory; marker and hash are read under the plain BrilariaInstaller key.
        /// </summary>
        public static BrilariaReturn CheckHashOfInstaller(string installerFileName, out bool res)
        {
            BrilariaIni ini = new BrilariaIni(installerFileName + "\\..\\Basic Install" + "\\hash.ini");
            string hash;
            // The "0" subversion is never used, because checkOKhash sends any version naming
            // BrilariaInstaller to the plain key.
            BrilariaReturn hashErr = checkOKhash(ini, "BrilariaInstaller", "0", out res, false);

            if (hashErr == BrilariaReturn.OK && res == false)
            {
                hashErr = BrilariaNotari.getHashOverInstaller(installerFileName, out hash);
                if (hashErr == BrilariaReturn.OK)
                {
                    res = ini.ReadValue("VERSION", "BrilariaInstaller", "") == hash;
                }
                else
                {
                    res = false;
                }
            }
            return hashErr;
        }
        private static BrilariaReturn checkOKhash(BrilariaIni ini, string version, string subVersion, out bool res, bool full)
        {
            if (version.Contains("BrilariaInstaller"))
            {
                return OkFoundContinue(ini, "BrilariaInstaller", out res);
            }
            else
            {
                if (subVersion != "")
                {
                    return OkFoundContinue(ini, version + "." + subVersion, out res);
                }
                else
                {
                    if (full)
                    {
                        return OkFoundContinue(ini, version + "FULL", out res);
                    }
                    return OkFoundContinue(ini, version, out res);
                }
            }
        }

        /// <summary>
        /// Only an exact OK value prompts, and the call blocks until the user answers; any other
        /// value, a missing key included, returns OK with res false so the caller goes on to hash.
        /// </summary>
        private static BrilariaReturn OkFoundContinue(BrilariaIni ini, string verSearch, out bool res)
        {
            if (ini.ReadValue("VERSION", verSearch, "") == "OK")
            {
                if (MessageBox.Show("Hash of " + verSearch + " not calculated. It can be corrupted. Do you want to continue?", "Attention", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    res = true;
                    return BrilariaReturn.OK;
                }
                else
                {
                    res = false;
                    return BrilariaReturn.NO_CONTINUE;
                }
            }
            res = false;
            return BrilariaReturn.OK;
        }
        /**
         * \brief Extract the first number occurrence in a string
         * \param s The string from which extract the new number.
         * \return  The function returns the first number in a string
         * e.g. 4d665dbf16b8b53feea249180d5b4f9b 3.dll -> 3
         */
        public static long ExtractFirstNumberFoundInString(string s)
        {
            // Gives -1 when the string has no digits; a run too long for a long makes long.Parse
            // throw.
            Regex rgx = new Regex(@"\d+");
            Match mat = rgx.Match(s);
            if (mat.Success)
            {
                return long.Parse(mat.Value);
            }
            else
            {
                return -1;
            }
        }
        /**
         * \brief Extract the last number occurence in a string.
         * \param s The string from which extract the new number.
         * \return  The function return; the last number in a string
         */
        public static long ExtractLastNumberFoundInString(string s)
        {
            // Looks only at the text from the last dot on, so pkg.3 gives 3; with no dot Substring
            // throws, which is why callers test Contains(".") first.
            return ExtractFirstNumberFoundInString(s.Substring(s.LastIndexOf(".")));
        }
        /**
         * \brief Extract the version of brilariaSmart from es. "DAVIEW3.3.200.dll"
         * \param s The string from which DAVIEW* are searched. Be careful: it search the first DAVIEW occurence.
         * \return  The function return the first number after brilariaSmart .
         */ 
        public static long ExtractVersionNumber(string s)
        {
            // Without DAVIEW, valueStart is -1 and the search starts at index 5, skipping the
            // first five characters.
            int valueStart = s.IndexOf("DAVIEW");
            return ExtractFirstNumberFoundInString(s.Substring(valueStart + 6, s.Length - valueStart - 6));
        }

        /**
         * brief Glue the textFile dst to the textfile src.
         * \param src Source is the file to be glued to.
         * \param dst Destination is the file glued to the its tail.
         * \return If true the file has been succesfully updated.
         */
        public static bool MergeTextFiles(string src, string dst)
        {

            // Both files must exist; src is appended to the end of dst after a blank line, a "-- "
            // line naming src and another blank line.
            if (!File.Exists(src))
            {
                return false;
            }
            if (!File.Exists(dst))
            {
                return false;
            }
            string textToAppend = File.ReadAllText(src);
            StreamWriter sw = new StreamWriter(dst, true); // save the file at the end
            sw.WriteLine("");
            sw.WriteLine("-- " + src);
            sw.WriteLine("");
            sw.Write(textToAppend);
            sw.WriteLine("");
            sw.Close();
            return true;

        }

        /// <summary>
        /// With two or more dots, leading text is cut: when the last dot lies more than 10
        /// characters past the first, the result starts four characters after the last dot found at
        /// least two places before the final one, otherwise four after the final dot. A path with
        /// at most one dot is returned as is.
        /// </summary>
        private static string removeIpFromPath(string path)
        {
            if (path.Contains("."))
            {
                if (path.IndexOf(".") != path.LastIndexOf("."))
                {
                    if (path.LastIndexOf(".") > path.IndexOf(".") + 10)
                    {
                        int beforeip = path.Substring(0, path.LastIndexOf(".") - 1).LastIndexOf(".");
                        return path.Substring(beforeip + 4, path.Length - beforeip - 4);
                    }
                    else
                    {
                        int beforeip = path.LastIndexOf(".");
                        return path.Substring(beforeip + 4, path.Length - beforeip - 4);
                    }
                }
                else
                {
                    return path;
                }
            }
            else
            {
                return path;
            }
        }

        private static string getCurrentBrilariaInstallerVersion(string iniName)
        {
            BrilariaIni ini = new BrilariaIni(iniName);
            return ini.ReadValue("BrilariaInstaller", "version", "");
        }
    }
}
