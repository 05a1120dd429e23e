/*
 * Exercises BrilariaFiles on a fresh tree for each test: src holds a.txt and c.log at the top,
 * b.txt under sub and d.txt under skip. Tree turns a folder into its sorted relative file paths,
 * so a copy or an unzip is checked by comparing its layout with that of src.
 */
using System.IO;
using System.Linq;
using WeldaVel;
using Xunit;

namespace WeldaVel.Tests
{
    public class FilesTests
    {
        private readonly string m_root = Temp.NewFolder();
        private readonly string m_src;
        private readonly BrilariaFiles m_files = new BrilariaFiles();
        /// <summary>
        /// Receives the message each zip call returns through its out parameter.
        /// </summary>
        private string m_res;

        public FilesTests()
        {
            this.m_src = Path.Combine(this.m_root, "src");
            Temp.Write(this.m_src, "a.txt", "a");
            Temp.Write(this.m_src, "c.log", "c");
            Temp.Write(this.m_src, Path.Combine("sub", "b.txt"), "b");
            Temp.Write(this.m_src, Path.Combine("skip", "d.txt"), "d");
        }

        private static string[] Tree(string folder)
        {
            // Cutting folder.Length + 1 characters drops the folder and its separator, so
            // root/src/sub/b.txt becomes sub/b.txt; sorting keeps the result independent of the
            // order in which the file system lists entries.
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => f.Substring(folder.Length + 1)).OrderBy(f => f).ToArray();
        }

        [Fact]
        public void CopyDirectoryCopiesSubfolders()
        {
            string dst = Path.Combine(this.m_root, "dst");
            // CopyDirectory returns 1 after this full copy.
            Assert.Equal(1, this.m_files.CopyDirectory(this.m_src, dst));
            Assert.Equal(Tree(this.m_src), Tree(dst));
            Assert.Equal("b", File.ReadAllText(Path.Combine(dst, "sub", "b.txt")));
        }

        [Fact]
        public void CopyDirectoryOnlyExtensionsFiltersAndExcludes()
        {
            string dst = Path.Combine(this.m_root, "dst");
            // c.log fails the *.txt pattern and skip/d.txt lies in the excluded folder, leaving
            // only a.txt and sub/b.txt.
            this.m_files.CopyDirectoryOnlyExtensions(this.m_src, dst, "*.txt", new[] { "skip" });
            Assert.Equal(new[] { "a.txt", Path.Combine("sub", "b.txt") }, Tree(dst));
        }

        [Fact]
        public void ZipFolderThenUnZipGivesTheSameFiles()
        {
            string zip = Path.Combine(this.m_root, "src.zip");
            Assert.True(this.m_files.ZipFolder(this.m_src, zip, false, out this.m_res));
            string dst = Path.Combine(this.m_root, "dst");
            // Passing true to UnZipFile removes the zip after extracting, as the File.Exists check
            // below confirms.
            Assert.True(this.m_files.UnZipFile(zip, dst, true, out this.m_res));
            Assert.Equal(Tree(this.m_src), Tree(dst));
            Assert.False(File.Exists(zip));

            // With the zip gone, UnZipFile fails and reports the message compared next.
            Assert.False(this.m_files.UnZipFile(zip, dst, false, out this.m_res));
            Assert.Equal("File don't exist", this.m_res);
        }

        [Fact]
        public void ZipFileStoresTheFileAtTheRoot()
        {
            string zip = Path.Combine(this.m_root, "a.zip");
            Assert.True(this.m_files.ZipFile(Path.Combine(this.m_src, "sub", "b.txt"), zip, false, out this.m_res));
            string dst = Path.Combine(this.m_root, "dst");
            this.m_files.UnZipFile(zip, dst, false, out this.m_res);
            // The file from src/sub is stored without its folder, so it unzips to b.txt at the
            // top.
            Assert.Equal(new[] { "b.txt" }, Tree(dst));
        }

        [Fact]
        public void DeleteFilesOfFolderAndDeleteDirectory()
        {
            Assert.Equal(0, this.m_files.DeleteFilesOfFolder(this.m_src));
            // Only top-level files are checked, because Directory.GetFiles does not search
            // subfolders here; DeleteDirectory then removes the folder itself, and a later call on
            // the missing folder gives -1.
            Assert.Empty(Directory.GetFiles(this.m_src));
            Assert.Equal(0, this.m_files.DeleteDirectory(this.m_src));
            Assert.False(Directory.Exists(this.m_src));
            Assert.Equal(-1, this.m_files.DeleteFilesOfFolder(this.m_src));
        }

        [Fact]
        public void SearchFileFindsAFileInASubfolder()
        {
            Assert.Equal(Path.Combine(this.m_src, "sub", "b.txt"), this.m_files.SearchFile(this.m_src, "b.txt"));
            Assert.Null(this.m_files.SearchFile(this.m_src, "none.txt"));
        }

        [Fact]
        public void CompareLenghtComparesLineCounts()
        {
            string two = Temp.Write(this.m_root, "two.txt", "x\ny\n");
            // Two files of two lines each compare as equal in length, whatever their line widths;
            // a.txt has one line.
            Assert.True(this.m_files.CompareLenght(two, Temp.Write(this.m_root, "other.txt", "long line\nz\n")));
            Assert.False(this.m_files.CompareLenght(two, Path.Combine(this.m_src, "a.txt")));
        }

        [Fact]
        public void CheckFileIsClosedIsFalseWhileTheFileIsOpenForWriting()
        {
            string file = Path.Combine(this.m_src, "a.txt");
            // FileShare.None holds the file exclusively, so CheckFileIsClosed is false until the
            // stream is disposed.
            using (new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.None))
                Assert.False(this.m_files.CheckFileIsClosed(file));
            Assert.True(this.m_files.CheckFileIsClosed(file));
        }
    }
}
