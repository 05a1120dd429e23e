using System;
using System.Data;
using System.Text;
using System.Management;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;
using WeldaVel;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Net.Http;
using System.Linq;
using System.ServiceModel.Discovery;

namespace WeldaVel{
	/// <summary>
	/// Create a hash over file, used for get the file hash when you generate installers.
	/// </summary>
	public static class BrilariaNotari{
		/// <summary>
		/// Get string hash of some folder.
		/// </summary>
		/// <param name="path">path of the string</param>
		/// <param name="res">res string where is the result of the hash</param>
		/// <returns>return if is all ok, or is the foled was not found.</returns>
		public static BrilariaReturn   getHashOverFolder(string path, out string res){
			res = "";
			if(!Directory.Exists(path))
				return BrilariaReturn.FILE_NOT_FOUND;
			
			MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
			
			res = calculateFolderContentsHash(ref md5, path);
			// The folder hash is the MD5 of the concatenated uppercase hex digests of every file,
			// not of the raw bytes. So it changes with file content and order, but not with file
			// or folder names alone.
			res = getStringHash(ref md5, res);
			
			return BrilariaReturn.OK;
		}
		
		/// <summary>
		/// Get hash of some file.
		/// </summary>
		/// <param name="path">path of the file.</param>
		/// <param name="res">the result of the compute.</param>
		/// <returns>return if is all ok, or is the file was not found.</returns>
		public static BrilariaReturn   getHashOverInstaller(string path, out string res){
			res = "";
			if(!File.Exists(path))
				return BrilariaReturn.FILE_NOT_FOUND;
			
			MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
			
			res = calculateFileHash(ref md5, path);
			// The returned value is the MD5 of the 32-character hex text, not the file's plain
			// MD5. It will not match the output of an ordinary MD5 tool.
			res = getStringHash(ref md5, res);
			return BrilariaReturn.OK;
		}
		
		/// <summary>
		/// Get hash of some file.
		/// </summary>
		/// <param name="filename">path of the file.</param>
		/// <param name="res">the result of the compute.</param>
		/// <returns>return if is all ok, or is the file was not found.</returns>
		public static BrilariaReturn getHashOverFile(string filename, out string  res){
			res = "";
			if(!File.Exists(filename))
				return BrilariaReturn.FILE_NOT_FOUND;
			
			MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
			
			res = calculateFileHash(ref md5, filename);
			res = getStringHash(ref md5, res);
			
			return BrilariaReturn.OK;
		}
		
		/// <summary>
		/// Validate if the hash send is equal of the file hash.
		/// </summary>
		/// <param name="sHash">hash to validate.</param>
		/// <param name="filename">path of the file to validate.</param>
		/// <returns>true if is equal, false if ane valid.</returns>
		/// <example>
		/// 	e.g
		/// 	res = false
		/// 	var hash = BrilariaNotari.validateHash("b10a8db164e0754105b7a99be72e3fe5", "C:\Windows\SysWOW64\ngen.exe");
		/// </example>
		public static bool validateHash(string sHash, string filename){
			if(File.Exists(filename)){
				string hash;
                if( getHashOverFile(filename, out hash) != BrilariaReturn.OK )
                    return false;
                
                // This is an ordinal, case-sensitive comparison, so sHash must be given in
                // uppercase hex.
                return hash == sHash;
			}else
				return false;
		}
		
		private static string calculateFolderContentsHash(ref MD5CryptoServiceProvider md5, string fold){
			string s = "";
			string[] folds = Directory.GetDirectories(fold);
			string[] files = Directory.GetFiles(fold);
			
			// GetDirectories and GetFiles give no guaranteed order. Sorting keeps the
			// concatenation, and so the hash, the same from run to run.
			Array.Sort(folds);
			Array.Sort(files);
			
			//Every item in every subfolder must also be hashed
			foreach (string subFold in folds)
				s += calculateFolderContentsHash(ref md5, subFold);
			
			//Hash every file in this folder
			foreach (string file in files)
				s += calculateFileHash(ref md5, file);

			return s;
		}
		
		private static string calculateFileHash(ref MD5CryptoServiceProvider md5, string f){
			// A file whose text after the last dot is exactly "pdb" adds an empty string, so it
			// has no effect on a folder hash. The match is case-sensitive, so "PDB" files are
			// still hashed.
			string hash = "";
			
			//if pdb, return empty string. Return empty string, mean just ignore this file.
			if( f.Split('.').Last() == "pdb" )
				return hash;
			
			//if is other extensions is normal.
			
			using(FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read)){
				// ComputeHash reads the stream to its end. The 16 digest bytes become 32 uppercase
				// hex characters, two per byte.
				Byte[] b1 = md5.ComputeHash(fs);
				fs.Close();
				
				//You can use BitConverter.ToString(b1) instead of using
				//string.Format as shown below. However you must then
				//remove the dashes manually or by using b1.Replace(,"")
				foreach (Byte b in b1)
					hash += string.Format("{0:X2}", b);
			}
			
			return hash;
		}

        private static string getStringHash(ref MD5CryptoServiceProvider md5, string s){
            string hash = "";

            Byte[] sAsByte = Encoding.UTF8.GetBytes(s);
            Byte[] tHash = md5.ComputeHash(sAsByte);

            foreach (Byte h in tHash)
                hash += string.Format("{0:X2}", h);

            return hash;
        }
    }
	
	/// <summary>
	/// Class for deal with Files manipulation.
	/// </summary>
	public class BrilariaFiles {
		/// <summary>
		/// Copy a complete directory, copying every file thats is contain on it, and every sub dirs with all the files.
		/// </summary>
		/// <param name="dirToCopy">Directory to copy.</param>
		/// <param name="dirCopied">Destination directory.</param>
		/// <returns>1, or -1 if a file could not be copied.</returns>
		public int CopyDirectory(string dirToCopy, string dirCopied)
		{
			return CopyDirectoryOnlyExtensions(dirToCopy, dirCopied, "*.*");
		}

		public int CopyDirectoryOnlyExtensions(string dirToCopy, string dirCopied, string extensionToCopy, string[] excludeDirectories = null)
		{
			if(excludeDirectories!=null){
				for(int x=0; x<excludeDirectories.Length;x++){
					// The exclusion is a substring test on the whole source path. A match anywhere
					// skips this folder and everything under it, and still returns 1.
					if(dirToCopy.Contains(excludeDirectories[x])){
						return 1;
					}
				}
			}
			
			Directory.CreateDirectory(dirCopied);
			int result = 1;

			//open all dir to copy contents.
			foreach (string dir in Directory.GetDirectories(dirToCopy))
			{
				// The destination name comes from the part after the last "\\" or "/".
				if (CopyDirectoryOnlyExtensions(dir, dirCopied+"\\"+GetLastFolderRoot(dir), extensionToCopy, excludeDirectories) == -1)
					result = -1;
				
			}

			//open all files to copy.
			foreach (string file in Directory.GetFiles(dirToCopy, extensionToCopy))
			{
				// File.Copy is called without overwrite. A file already at the destination makes
				// CopyFile return -1, the existing file stays, and the whole copy gives -1.
				if (this.CopyFile(file, dirCopied + "\\" + GetLastFolderRoot(file)) == -1)
					result = -1;
			}

			return result;
		}

		/// <summary>
		/// Copy a file.
		/// </summary>
		/// <param name="fileToCopy">File to copy.</param>
		/// <param name="fileCopied">Destination file.</param>
		/// <returns>-1 if error, or 0 if ok.</returns>
		public int CopyFile(string fileToCopy, string fileCopied)
		{
			try
			{
				File.Copy(fileToCopy, fileCopied);

			}catch{
                return -1;
            }
			return 0;
		}

		/// <summary>
		/// Delete a file.
		/// </summary>
		/// <param name="fileToDel">file to delete</param>
		/// <returns>-1 if error, or 0 if ok.</returns>
		public int DeleteFile(string fileToDel)
		{
			try
			{
				File.Delete(fileToDel);

			}catch{ return -1;}
			
			return 0;
		}

		/// <summary>
		/// Delete all files of a folder.
		/// </summary>
		/// <param name="path">Path of the folder to open and delete files.</param>
		/// <returns></returns>
		public int DeleteFilesOfFolder(String path)
		{
			int x = 0;
			try
			{
				String[] files = Directory.GetFiles(path);
				foreach (String file in files)
				{
					// Each failed delete adds -1. For example, 3 failures out of 10 files give -3,
					// and 0 means all were removed. A result of -1 can come from one failed file
					// or from a failure to list the folder.
					x += DeleteFile(file);
				}

			}catch { return -1;}

			return x;
		}

		/// <summary>
		/// Delete a directory with all sub directory and all files inside.
		/// </summary>
		/// <param name="path">Directory to delete.</param>
		/// <returns>-1 if error, or 0 if ok.</returns>
		public int DeleteDirectory(string path)
		{
			try
			{
				Directory.Delete(path, true);

			}catch{ return -1; }

			return 0;
		}

		/// <summary>
		/// Unzip a file, This use the dll Ionic.Zip to unzip files.
		/// </summary>
		/// <param name="zipFile">file to unzip.</param>
		/// <param name="pathDest">destination of the file unziped.</param>
		/// <param name="deleteZip">say true or false for deleted after the compres.</param>
		/// <returns></returns>
		public bool UnZipFile(string zipFile, string pathDest, bool deleteZip, out string res)
		{
			// Check If zipFile exist.
			if (!CheckFileExist(zipFile, out res)) return false;

			//-- start compres.
			Ionic.Zip.ZipFile obj = new Ionic.Zip.ZipFile(zipFile);
			try
			{
				res = "";
				// Files already at pathDest are replaced without asking.
				obj.ExtractAll(pathDest, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
				// The archive is disposed before the zip is deleted, so its file handle is
				// released first.
				obj.Dispose();

				//delete or no the zip.
				if (deleteZip)
					DeleteFile(zipFile);

				return true;
				
			}catch(Exception te){
                obj.Dispose();
                res = te.ToString();
			}
			return false;
			
		}
		
		/// <summary>
		/// Zip a file.
		/// </summary>
		/// <param name="fileToZip">file to zip.</param>
		/// <param name="fileZipped">destination file.</param>
		/// <param name="deleteOriginal">delete the original.</param>
		/// <returns></returns>
		public bool ZipFile(string fileToZip, string fileZipped, bool deleteOriginal, out string res){
			// Check If zipFile exist.
			if (!CheckFileExist(fileToZip, out res)) return false;

			Ionic.Zip.ZipFile obj = new Ionic.Zip.ZipFile();
			try
			{
				res = "";
				// "./" puts the file at the root of the archive, without its source folders.
				obj.AddFile(fileToZip, "./");
				obj.Save(fileZipped);
				// Disposing before the delete releases the source file first.
				obj.Dispose();

				//delete or no the zip.
				if (deleteOriginal)
					DeleteFile(fileToZip);
				
				return true;
				
			}catch(Exception te){
				obj.Dispose();
                res = te.ToString();
			}
			return false;
		}
		
		/// <summary>
		/// Zip a directory, with all sub directories and all files.
		/// </summary>
		/// <param name="folderToZip">Folder to zip.</param>
		/// <param name="folderZipped">Final folder where save the zip file.</param>
		/// <param name="deleteOriginal">Say true or false for delete all the files or not.</param>
		/// <returns>true if is all ok, or false is some bad happening.</returns>
		public bool ZipFolder(string folderToZip, string folderZipped, bool deleteOriginal, out string res){
            if (!CheckFolderExist(folderToZip, out res)) return false;

            Ionic.Zip.ZipFile obj = new Ionic.Zip.ZipFile();
            try
            {
                // With no archive path given, the folder's contents are stored from the archive
                // root.
                obj.AddDirectory(folderToZip);
                obj.Save(folderZipped);
                obj.Dispose();

                //delete or no the zip.
                if (deleteOriginal)
                    DeleteDirectory(folderToZip);

                res = "ok";
                return true;

            }catch( Exception te ){
                obj.Dispose();
                res = te.ToString();
            }
            return false;
		}
		
		private bool CheckFileExist(string file, out string res){
			if(!File.Exists(file)){
				res = "File don't exist";
				return false;
			}
			
			res = "ok";
			return true;
		}
		
		private bool CheckFolderExist(string folder, out string res){
			if(!Directory.Exists(folder)){
				res = "Directory don't exist";
				return false;
			}
			
			res = "ok";
			return true;
		}

		public static string GetLastFolderRoot(string fullPath) {
			int pos = fullPath.LastIndexOfAny(new char[] { '\\', '/' });

			// The path is split at its last "\\" or "/". With neither, pos is -1 and the whole
			// string is returned. For example, "C:\\a\\b.txt" and "/a/b.txt" give "b.txt".
			return fullPath.Substring(pos + 1);
		}

        public string SearchFile(string path, string filename)
        {
            // The search is depth-first, and subfolders are searched before the current folder. A
            // match deeper in the tree wins over one in path itself.
            foreach (string folder in Directory.GetDirectories(path))
            {
                if (SearchFile(folder, filename) != null)
                {
                    // The subtree is searched a second time just to return the value it already
                    // found.
                    return SearchFile(folder, filename);
                }
            }
            // filename is a search pattern, so wildcards such as "*.txt" are accepted.
            string[] filesInFolder = Directory.GetFiles(path, filename);
            // The loop returns on its first pass, so only the first match from GetFiles is used.
            for (int i = 0; i < filesInFolder.Length; i++)
            {
                return filesInFolder[i];
            }
            return null;
        }
        #region CheckIfFileIsClosed
        public bool CompareLenght(string file1, string file2)
        {
            long count = CountLinesInFile(file1);
            long ficount = CountLinesInFile(file2);
            // Only line counts are compared, not content or byte length.
            if (count == ficount)
            {
                return true;
            }
            return false;
            
        }
        private long CountLinesInFile(string f)
        {
            // Count in file.
            long linescount = 0;
            using (StreamReader r = new StreamReader(f))
                while (r.ReadLine() != null) 
                { 
                    linescount++; 
                }
            return linescount;
        }

        public bool CheckFileIsClosed(string file)
        {
            try
            {
                // Opening the file for reading is the whole test. Only IOException gives false;
                // other exceptions, such as UnauthorizedAccessException, reach the caller.
                using (StreamReader sr = new StreamReader(file))
                    return true;
            }
            catch (IOException)
            {
                return false;
            }
        }    
        #endregion
        
	}
}
