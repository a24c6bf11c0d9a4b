/*
 * Static path and file helpers for the updater: converting between backslash and forward-slash
 * paths, ensuring a trailing separator, and deleting, copying, unlocking and lock-testing files
 * and directory trees. CopyDirectory is the main entry point; it calls RemoveReadOnly before any
 * delete and then CopyDirRecurse, which uses AppendTerminalBackSlash to join names onto directory
 * paths.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace SelsaRen.Components.Updater
{
	// Class for work with files
	internal class FileUtility
	{
		private const string delimiterBackslash="\\";
		private const string delimiterForwardslash="/";

		/// <summary>
		/// Private constructor, because every member is static.
		/// </summary>
		private FileUtility()
		{}

		public static string ConvertToUNCPath(string path)
		{
			return path.Replace(delimiterForwardslash,delimiterBackslash);
		}

		public static string ConvertToURLPath(string path)
		{
			return path.Replace(delimiterBackslash,delimiterForwardslash);
		}

		public static string AppendTerminalBackSlash(string path)
		{
			// Looks only at the last character, so the path must be non-empty; "C:\dir" becomes
			// "C:\dir\" and "C:\dir\" is returned unchanged.
			if(path.IndexOf(delimiterBackslash,(path.Length-1))==-1)
			{
				return path+delimiterBackslash;
			}
			return path;
		}

		public static string AppendTerminalForwardSlash(string path)
		{
			if(path.IndexOf(delimiterForwardslash,(path.Length-1))==-1)
			{
				return path+delimiterForwardslash;
			}
			return path;
		}

		public static string GetRootDirectoryFromFilePath(string path)
		{
			return AppendTerminalBackSlash(Path.GetDirectoryName(path));
		}

		public static string GetFileNameFromURL(string url)
		{
			// With no '/' present the index is -1, so Substring(0) returns the whole string;
			// "dir/sub/b.zip" gives "b.zip".
			int j = url.LastIndexOf('/');
			return url.Substring(j+1);
		}

		public static void DeleteDirectory(string path)
		{
			if (Directory.Exists(path))
			{
				Directory.Delete(path, true);
			}
		}
		
		public static void DeleteFile(string path)
		{
			if (File.Exists(path))
			{
				File.Delete(path);
			}
		}
		
		public static void CopyDirectory(string sourcePath, string destinationPath, bool deleteDestPath)
		{
			DirectoryInfo sourceDirectory,destinationDirectory;
			try
			{
				sourceDirectory = new DirectoryInfo(sourcePath);
				destinationDirectory = new DirectoryInfo(destinationPath);
				// When deleteDestPath is set, attributes are reset first so read-only entries do
				// not block the recursive delete.
				if (deleteDestPath && Directory.Exists(destinationDirectory.FullName))
				{
					RemoveReadOnly(destinationDirectory.FullName);
					Directory.Delete(destinationDirectory.FullName, true);
				}
				if (!Directory.Exists(destinationDirectory.FullName))
				{
					Directory.CreateDirectory(destinationDirectory.FullName);
				}
				// Full names are passed so relative inputs are resolved against the current
				// directory only once.
				CopyDirRecurse(sourceDirectory.FullName, destinationDirectory.FullName);
			}
			finally
			{
				sourceDirectory=null;
				destinationDirectory=null;
			}
		}

		private static void CopyDirRecurse(string sourcePath, string destinationPath)
		{
			DirectoryInfo di=null;
			try
			{
				sourcePath=AppendTerminalBackSlash(sourcePath);
				destinationPath=AppendTerminalBackSlash(destinationPath);
				di= new DirectoryInfo(sourcePath);
				foreach (FileSystemInfo fsi in di.GetFileSystemInfos())
				{
					if (fsi.GetType() == typeof(FileInfo))
					{
						// The running updater executable is never copied, even though it sits in
						// the source tree.
						if (fsi.FullName!=Application.ExecutablePath)
						{
							// Existing destination files are overwritten; nothing already in the
							// destination is removed.
							File.Copy(fsi.FullName, destinationPath + fsi.Name, true);
						}
					}
					else 
					{
						if (!Directory.Exists(destinationPath + fsi.Name))
						{
							Directory.CreateDirectory(destinationPath + fsi.Name);
						}
						CopyDirRecurse(fsi.FullName, destinationPath + fsi.Name);
					}
				}
			}
			finally
			{
				di = null;
			}
		}

		public static void RemoveReadOnly(string path)
		{
			DirectoryInfo di = new DirectoryInfo(path);
			// Resets the directory and its direct entries to Normal, then recurses into
			// subdirectories, so the whole tree ends up with no read-only flag.
			di.Attributes = FileAttributes.Normal;
			foreach (FileSystemInfo fsi in di.GetFileSystemInfos())
			{
				fsi.Attributes = FileAttributes.Normal;
			}
			foreach (DirectoryInfo subdi in di.GetDirectories())
			{
				RemoveReadOnly(subdi.FullName);
			}
		}

		/// <summary>
		/// Returns true for a missing file, since there is nothing to replace.
		/// </summary>
		public static bool TestFileForOverride(string path)
		{
			try
			{
				if(!File.Exists(path))
				{
					return(true);
				}
				// Opening for write with FileShare.None fails while another process still holds
				// the file, or if it cannot be written; any such exception becomes false.
				FileStream fs=File.Open(path,FileMode.Append,FileAccess.Write,FileShare.None);
				fs.Close();
			}
			catch
			{
				return(false);
			}
			return(true);
		}
	}
}
