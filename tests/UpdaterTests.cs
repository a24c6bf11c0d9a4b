/*
 * Integration tests that run the built updater under mono inside a fresh temporary tree: an update
 * folder holding Updater.exe and any new files, beside an install folder holding a.txt and
 * keep.txt. The constructor builds the tree for each test and Dispose deletes it. RunUpdater
 * passes the id of an exited process, the install folder and an optional script, then checks for
 * exit code 0 on success or 255 on refusal.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SelsaRen.Components.Updater.Tests
{
	// Starts the built Updater.exe as its users do: alone in an update folder beside the new files.
	public class UpdaterTests : IDisposable
	{
		/// <summary>
		/// A random folder name gives each test instance its own tree, so no two tests share files.
		/// </summary>
		private readonly string _root=Path.Combine(Path.GetTempPath(),Path.GetRandomFileName());
		private readonly string _updateDir;
		private readonly string _installDir;

		public UpdaterTests()
		{
			_updateDir=Path.Combine(_root,"update");
			_installDir=Path.Combine(_root,"install");
			Directory.CreateDirectory(_updateDir);
			Directory.CreateDirectory(_installDir);
			// The assembly holding MainForm is copied in as Updater.exe, so the updater runs from
			// inside the update folder.
			File.Copy(typeof(MainForm).Assembly.Location,Path.Combine(_updateDir,"Updater.exe"));
			File.WriteAllText(Path.Combine(_installDir,"a.txt"),"old");
			// AssertInstallFolderUnchanged expects exactly these two entries.
			File.WriteAllText(Path.Combine(_installDir,"keep.txt"),"keep");
		}

		public void Dispose()
		{
			Directory.Delete(_root,true);
		}

		private void AddNewFiles()
		{
			File.WriteAllText(Path.Combine(_updateDir,"a.txt"),"new");
			Directory.CreateDirectory(Path.Combine(_updateDir,"sub"));
			File.WriteAllText(Path.Combine(_updateDir,"sub","b.txt"),"b");
		}

		private static Process RunToExit(string fileName,string arguments)
		{
			Process p=Process.Start(new ProcessStartInfo(fileName,arguments){UseShellExecute=false});
			p.WaitForExit();
			return p;
		}

		/// <summary>
		/// The "true" process is waited on before its Id is returned, so the updater gets the id of
		/// a process that has already exited.
		/// </summary>
		private static int ExitedPid()
		{
			return RunToExit("true","").Id;
		}

		// Runs the updater, answering its message boxes with Return, and gives its exit code.
		private int RunUpdater(params string[] args)
		{
			ProcessStartInfo startInfo=new ProcessStartInfo("mono",
				"\""+Path.Combine(_updateDir,"Updater.exe")+"\" "+string.Join(" ",args));
			startInfo.UseShellExecute=false;
			startInfo.EnvironmentVariables["MONO_IOMAP"]="all";
			using(Process p=Process.Start(startInfo))
			{
				// Polls every 300 ms, pressing Return in matching windows each time the updater is
				// still running, and fails the test after one minute.
				DateTime end=DateTime.Now.AddMinutes(1);
				while(!p.WaitForExit(300))
				{
					Assert.True(DateTime.Now<end,"Updater still running");
					RunToExit("xdotool","search --name Fabrikam key Return");
				}
				return p.ExitCode;
			}
		}

		private void AssertInstallFolderUnchanged()
		{
			Assert.Equal("old",File.ReadAllText(Path.Combine(_installDir,"a.txt")));
			Assert.Equal(2,Directory.GetFileSystemEntries(_installDir).Length);
		}

		[Fact]
		public void UpdateCopiesNewFilesOverInstallFolder()
		{
			AddNewFiles();
			Assert.Equal(0,RunUpdater(ExitedPid().ToString(),_installDir));
			Assert.Equal("new",File.ReadAllText(Path.Combine(_installDir,"a.txt")));
			Assert.Equal("b",File.ReadAllText(Path.Combine(_installDir,"sub","b.txt")));
			Assert.True(File.Exists(Path.Combine(_installDir,"keep.txt")));
			// The updater's own executable must not be copied into the install folder.
			Assert.False(File.Exists(Path.Combine(_installDir,"Updater.exe")));
		}

		[Fact]
		public void PostProcessorRunsAfterCopy()
		{
			AddNewFiles();
			string marker=Path.Combine(_root,"marker");
			string script=Path.Combine(_root,"post.sh");
			// The script copies a.txt to the marker, so the marker reads "new" only if the script
			// ran after the copy.
			File.WriteAllText(script,"#!/bin/sh\ncp \""+Path.Combine(_installDir,"a.txt")+"\" \""+marker+"\"\n");
			RunToExit("chmod","+x \""+script+"\"");
			Assert.Equal(0,RunUpdater(ExitedPid().ToString(),_installDir,script));
			Assert.Equal("new",File.ReadAllText(marker));
		}

		[Fact]
		public void RefusalsExitWithErrorAndLeaveInstallFolder()
		{
			string pid=ExitedPid().ToString();
			// The update folder holds only Updater.exe at this point.
			Assert.Equal(255,RunUpdater(pid,_installDir));
			AssertInstallFolderUnchanged();
			AddNewFiles();
			// The runs are refused for a missing install argument, a missing install folder and a
			// missing script.
			Assert.Equal(255,RunUpdater(pid));
			Assert.Equal(255,RunUpdater(pid,Path.Combine(_root,"missing")));
			Assert.Equal(255,RunUpdater(pid,_installDir,Path.Combine(_root,"missing.sh")));
			AssertInstallFolderUnchanged();
		}

		[Fact]
		public void TestFileForOverrideFailsOnlyWhileFileIsHeld()
		{
			string path=Path.Combine(_installDir,"a.txt");
			// A file that does not exist counts as overridable.
			Assert.True(FileUtility.TestFileForOverride(Path.Combine(_installDir,"none.txt")));
			// FileShare.None keeps the file locked until the using block ends.
			using(File.Open(path,FileMode.Open,FileAccess.Read,FileShare.None))
			{
				Assert.False(FileUtility.TestFileForOverride(path));
			}
			Assert.True(FileUtility.TestFileForOverride(path));
		}
	}
}
