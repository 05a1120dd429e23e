/*
 * Checks the delivery hash helpers of BrilariaSmart against temporary folders. Each test gets its
 * own root holding a Basic Install folder, where hash.ini is written, and delivery folders named
 * DAVIEW plus a version, each with a bin/a.dll file. The tests pair each Set call with its Check
 * call and read hash.ini back to see which key and value were stored. The remaining tests cover
 * version number parsing, text merging and the two hash validators.
 */
using System.IO;
using WeldaVel;
using Xunit;

namespace WeldaVel.Tests
{
    public class DeliveryTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test works in its own folder.
        /// </summary>
        private readonly string m_root = Temp.NewFolder();
        private bool m_res;

        public DeliveryTests()
        {
            Directory.CreateDirectory(Path.Combine(this.m_root, "Basic Install"));
        }

        private string Delivery(string name)
        {
            string delivery = Path.Combine(this.m_root, name);
            Temp.Write(delivery, Path.Combine("bin", "a.dll"), "one");
            return delivery;
        }

        private string HashIni()
        {
            // The ini file sits in Basic Install beside the delivery folders, not inside them.
            return File.ReadAllText(Path.Combine(this.m_root, "Basic Install", "hash.ini"));
        }

        [Fact]
        public void DeliveryHashRoundTripsAndDetectsAChange()
        {
            string delivery = this.Delivery("DAVIEW170");
            Assert.Equal(BrilariaReturn.OK, BrilariaSmart.SetHashOfDelivery(delivery));
            Assert.Equal(BrilariaReturn.OK, BrilariaSmart.CheckHashOfDelivery(delivery, out this.m_res));
            Assert.True(this.m_res);
            // The key is the folder name after DAVIEW, so DAVIEW170 stores 170= followed by the
            // hash of the folder.
            Assert.Contains("170=" + BrilariaSmart.GetHashOfFolder(delivery), this.HashIni());

            File.WriteAllText(Path.Combine(delivery, "bin", "a.dll"), "two");
            // Changing a.dll from one to two changes the folder hash, so the stored value no
            // longer matches.
            BrilariaSmart.CheckHashOfDelivery(delivery, out this.m_res);
            Assert.False(this.m_res);
        }

        /// <summary>
        /// DAVIEW170FULL stores under 170FULL and DAVIEW170.5 under 170.5, and each checks back as
        /// matching.
        /// </summary>
        [Theory]
        [InlineData("DAVIEW170FULL", "170FULL=")]
        [InlineData("DAVIEW170.5", "170.5=")]
        public void FullAndSubversionKeysRoundTrip(string name, string key)
        {
            string delivery = this.Delivery(name);
            BrilariaSmart.SetHashOfDelivery(delivery);
            Assert.Contains(key, this.HashIni());
            Assert.Equal(BrilariaReturn.OK, BrilariaSmart.CheckHashOfDelivery(delivery, out this.m_res));
            Assert.True(this.m_res);
        }

        [Fact]
        public void VersionsUnder166CheckWithTheOldHash()
        {
            string delivery = this.Delivery("DAVIEW150");
            Temp.Write(delivery, "a.pdb", "symbols");
            BrilariaSmart.SetHashOfDelivery(delivery);

            // Right after the hash of DAVIEW150 is set, with a .pdb file in the folder, the
            // default check fails and the check given 170 passes.
            BrilariaSmart.CheckHashOfDelivery(delivery, out this.m_res);
            Assert.False(this.m_res);
            BrilariaSmart.CheckHashOfDelivery(delivery, out this.m_res, 170);
            Assert.True(this.m_res);
        }

        [Fact]
        public void SetOkOfDeliveryWritesTheMarker()
        {
            Assert.Equal(BrilariaReturn.OK, BrilariaSmart.SetOkOfDelivery(this.Delivery("DAVIEW170.5")));
            // SetOkOfDelivery stores OK as the value under the same key a hash would use.
            Assert.Contains("170.5=OK", this.HashIni());
            BrilariaSmart.SetOkOfDelivery(this.Delivery("DAVIEW170FULL"));
            Assert.Contains("170FULL=OK", this.HashIni());
        }

        [Fact]
        public void MissingDeliveryIsNotFound()
        {
            Assert.Equal(BrilariaReturn.FILE_NOT_FOUND, BrilariaSmart.CheckHashOfDelivery(Path.Combine(this.m_root, "DAVIEW170"), out this.m_res));
            Assert.False(this.m_res);
        }

        [Fact]
        public void InstallerHashRoundTrips()
        {
            string installer = Temp.Write(this.m_root, "BrilariaInstaller.exe", "installer");
            // The installer lies in m_root, the parent of the delivery folder, and its file hash
            // is stored under BrilariaInstaller followed by the given version.
            Assert.Equal(BrilariaReturn.OK, BrilariaSmart.SetHashOfInstaller(this.Delivery("DAVIEW170"), "170"));
            Assert.Equal(BrilariaReturn.OK, BrilariaSmart.CheckHashOfInstaller(installer, out this.m_res));
            Assert.True(this.m_res);
            Assert.Contains("BrilariaInstaller170=" + BrilariaSmart.GetHashOfFile(installer), this.HashIni());
        }

        [Fact]
        public void VersionNumbersAreExtracted()
        {
            // DAVIEW3.3.200.dll gives 3 as the version, the last number in x3.200 is 200, and a
            // string with no digits gives -1.
            Assert.Equal(3, BrilariaSmart.ExtractVersionNumber("DAVIEW3.3.200.dll"));
            Assert.Equal(200, BrilariaSmart.ExtractLastNumberFoundInString("x3.200"));
            Assert.Equal(-1, BrilariaSmart.ExtractFirstNumberFoundInString("none"));
        }

        [Fact]
        public void MergeTextFilesAppendsAndRefusesAMissingFile()
        {
            string src = Temp.Write(this.m_root, "src.txt", "tail");
            string dst = Temp.Write(this.m_root, "dst.txt", "head");
            // The source text is appended after the existing head, together with a marker of --
            // and the source path; a missing source makes the merge return false.
            Assert.True(BrilariaSmart.MergeTextFiles(src, dst));
            string merged = File.ReadAllText(dst);
            Assert.StartsWith("head", merged);
            Assert.Contains("-- " + src, merged);
            Assert.Contains("tail", merged);
            Assert.False(BrilariaSmart.MergeTextFiles(Path.Combine(this.m_root, "missing.txt"), dst));
        }

        [Fact]
        public void NotariFolderHashFollowsContentButNotPdb()
        {
            string folder = this.Delivery("build");
            string before = BrilariaSmart.GetHashOfFolder(folder);
            // A .pdb file added to the folder leaves the hash unchanged, while new content in
            // a.dll changes it.
            Temp.Write(folder, "a.pdb", "symbols");
            Assert.Equal(before, BrilariaSmart.GetHashOfFolder(folder));
            File.WriteAllText(Path.Combine(folder, "bin", "a.dll"), "changed");
            Assert.NotEqual(before, BrilariaSmart.GetHashOfFolder(folder));
        }

        [Fact]
        public void ValidateHash()
        {
            string file = Temp.Write(this.m_root, "a.dll", "one");
            Assert.True(BrilariaNotari.validateHash(BrilariaSmart.GetHashOfFile(file), file));
            // The lower-cased hash is refused, so the comparison is case sensitive and the hash
            // from GetHashOfFile holds upper-case letters.
            Assert.False(BrilariaNotari.validateHash(BrilariaSmart.GetHashOfFile(file).ToLower(), file));
            string oldHash;
            BrilariaNotariPre166.getHashOverFile(file, out oldHash);
            // The older hash is produced through an out parameter and validates against its own
            // file but not against a missing one.
            Assert.True(BrilariaNotariPre166.validateHash(oldHash, file));
            Assert.False(BrilariaNotariPre166.validateHash(oldHash, Path.Combine(this.m_root, "missing.dll")));
        }
    }
}
