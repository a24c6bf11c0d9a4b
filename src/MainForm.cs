/*
 * Runs as a separate updater process that copies the files sitting beside its own executable into
 * another application's install directory once that application has exited. All of the work
 * happens in OnLoad, which reads a process id, an install path and an optional post-processor path
 * from the command line. It then waits for that process, builds a list of relative file paths,
 * checks that each target can be opened exclusively, copies the tree with FileUtility and runs the
 * post-processor. Each status label change is followed by Application.DoEvents so it paints while
 * the UI thread is busy. Whatever the outcome, it schedules removal of its own directory and
 * exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Resources;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace SelsaRen.Components.Updater
{
	// Main form
	public class MainForm : System.Windows.Forms.Form
	{
		#region Private Members
		
		//required designer variable.
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.Label waitLabel;

		/// <summary>
		/// An empty string means no post-processor was given.
		/// </summary>
		private string _postProcessorAssembly = string.Empty;
		private int _pid;
		private string _installPath;
		private System.Windows.Forms.Label currentActionLabel;
		private string _currentDir;
		private string _currentExeName;
		/// <summary>
		/// Paths relative to the updater's directory, filled by BuildFileList.
		/// </summary>
		private ArrayList appFilesList = new ArrayList();

		#endregion
		
		#region Constructors
		
		public MainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		#endregion
		
		#region Methods
		
		protected override void OnLoad(EventArgs e)
		{
			int exitCode=0;
			try
			{
				FileInfo fi=new FileInfo(Application.ExecutablePath);
				_currentDir=fi.DirectoryName;
				_currentExeName=fi.Name;
				currentActionLabel.Text="Parsing command line...";
				// The form is shown manually because all the work runs inside OnLoad and ends with
				// Environment.Exit.
				Show();
				Application.DoEvents();
				string[] args=Environment.GetCommandLineArgs();
				// args[0] is the executable itself, so 3 or 4 entries mean a process id, an
				// install path and an optional post-processor.
				if(args.Length>4 || args.Length<3)
				{
					throw(new ApplicationException("Wrong command line"));
				}
				
				_pid=Convert.ToInt32(args[1]);
                _installPath = args[2];
				
				if(args.Length==4)
				{
					_postProcessorAssembly=args[3];
				}

				if(!Directory.Exists(_installPath))
				{
					throw(new ApplicationException("Install path not exist."));
				}
				
				if(_postProcessorAssembly.Length!=0 && !File.Exists(_postProcessorAssembly))
				{
					throw(new ApplicationException("Post processor assembly not exist."));
				}

				currentActionLabel.Text="Waiting for updated application exit...";
				Application.DoEvents();

				Process p=null;
				try
				{
					p=Process.GetProcessById(_pid);
				}
				catch
				{
					p=null;
				}
				if (p!=null)
				{
					// Waits at most 600000 ms, which is ten minutes.
					if (!p.WaitForExit(600000))
					{
						throw(new ApplicationException("Updated program not closed."));
					}
				}

				currentActionLabel.Text="Building files list...";
				Application.DoEvents();
				// The updater's own directory is the source of the new files.
				BuildFileList(_currentDir);
				if(appFilesList.Count==0)
				{
					throw(new ApplicationException("No files to update."));
				}

				currentActionLabel.Text="Copying files...";
				Application.DoEvents();
				if(!TestFilesForOverride())
				{
					throw(new ApplicationException("Can't override updated application files."));
				}
				Application.DoEvents();
				// Passing false merges into the install directory, overwriting matching files and
				// keeping the rest.
				FileUtility.CopyDirectory(_currentDir,_installPath,false);
				
				if(_postProcessorAssembly.Length!=0)
				{
					currentActionLabel.Text="Execute Post Processor...";
					Application.DoEvents();
					try
					{
						Process proc=Process.Start(_postProcessorAssembly);
						proc.WaitForExit();
					}
					catch
					{
						throw(new Exception("Update process completed successfully, but can't run PostProcessorAssembly"));
					}
				}
				MessageBox.Show("Update process completed successfully.",
					"Fabrikam AppUpdater",MessageBoxButtons.OK,MessageBoxIcon.Information);
			}
			catch(Exception ex)
			{
				ShowExceptionInfo(ex);
				exitCode=-1;
			}
			finally
			{
				// Runs on both success and failure, so the temporary directory is always scheduled
				// for removal.
				DeleteMyself();
			}
			Environment.Exit(exitCode);
			base.OnLoad (e);
		}

		private void DeleteMyself()
		{
			try
			{
				string path=Application.StartupPath;
				// Starting at Length-2 skips a possible trailing backslash; for "C:\App\Upd" this
				// finds the separator before "Upd", so base_dir becomes "C:\App\".
				int j=path.LastIndexOf("\\",path.Length-2);
				
				string base_dir=path.Substring(0,j)+"\\";
				string filename="del.bat";
				string executablePath=Application.ExecutablePath;
				string text="@echo off"+Environment.NewLine;
				text+=":try"+Environment.NewLine;
				// The batch loops until rmdir succeeds in removing the executable, which stays
				// locked while this process is still running; then it deletes itself.
				text+=@"rmdir /S /Q """+path+@""""+Environment.NewLine;
				text+=@"if exist """+executablePath+@""" goto try"+Environment.NewLine;
				text+=@"del """+base_dir+filename+@""""+Environment.NewLine;
				StreamWriter output=File.CreateText(base_dir+filename);
				output.Write(text);
				output.Close();
				// The batch file lives in the parent directory so that it is not inside the folder
				// it deletes.
				ProcessStartInfo startInfo = new ProcessStartInfo(base_dir+filename);
				startInfo.WindowStyle=ProcessWindowStyle.Hidden;
				Process.Start(startInfo);
			}
			catch
			{
				MessageBox.Show("Can't delete temp files",
					"Fabrikam appUpdater", MessageBoxButtons.OK,MessageBoxIcon.Warning);
			}
		}

		// Clean up any resources being used.
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private bool TestFilesForOverride()
		{
			string installPath=FileUtility.AppendTerminalBackSlash(_installPath);
			foreach(string fileName in appFilesList)
			{
				// Stops at the first file that cannot be opened, so nothing is copied unless every
				// target is free.
				if(!FileUtility.TestFileForOverride(installPath+fileName))
				{
					return(false);
				}
			}
			return(true);
		}

		private void BuildFileList(string folderPath)
		{
			string rootPath=new FileInfo(Application.ExecutablePath).DirectoryName;
			DirectoryInfo di=null;
			try
			{
				if(Directory.Exists(folderPath))
				{
					di=new DirectoryInfo(folderPath);
					foreach (FileSystemInfo fsi in di.GetFileSystemInfos())
					{
						if (fsi.GetType() == typeof(FileInfo))
						{
							// With rootPath "C:\T", the file "C:\T\sub\a.dll" gives "\sub\a.dll",
							// and the leading separator is stripped to "sub\a.dll".
							string relativeFilePath=fsi.FullName.Substring(rootPath.Length,fsi.FullName.Length-rootPath.Length);
							if(relativeFilePath.IndexOf(@"\")==0)
							{
								relativeFilePath=relativeFilePath.Substring(1,relativeFilePath.Length-1);
							}
							if(relativeFilePath.IndexOf(@"/")==0)
							{
								relativeFilePath=relativeFilePath.Substring(1,relativeFilePath.Length-1);
							}
							// The updater's own executable and its .manifest are left out,
							// compared case-insensitively, because they only match names at the
							// top level.
							if(	_currentExeName.ToUpper()!=relativeFilePath.ToUpper() &&
								_currentExeName.ToUpper()+".MANIFEST"!=relativeFilePath.ToUpper())
							{
								appFilesList.Add(relativeFilePath);
							}
						}
						else
						{
							BuildFileList(fsi.FullName);
						}
					}
				}
			}
			finally
			{
				di=null;
			}
		}
		private void ShowExceptionInfo(Exception exception)
		{
			MessageBox.Show("Update error: "+exception.Message,"Fabrikam AppUpdater",MessageBoxButtons.OK,MessageBoxIcon.Warning);
		}
		
		#region Windows Forms Designer generated code
		
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(SelsaRen.Components.Updater.MainForm));
			this.waitLabel = new System.Windows.Forms.Label();
			this.currentActionLabel = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// waitLabel
			// 
			this.waitLabel.Location = new System.Drawing.Point(16, 8);
			this.waitLabel.Name = "waitLabel";
			this.waitLabel.Size = new System.Drawing.Size(344, 24);
			this.waitLabel.TabIndex = 0;
			this.waitLabel.Text = "Please wait while updating application";
			this.waitLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// currentActionLabel
			// 
			this.currentActionLabel.Location = new System.Drawing.Point(16, 40);
			this.currentActionLabel.Name = "currentActionLabel";
			this.currentActionLabel.Size = new System.Drawing.Size(344, 23);
			this.currentActionLabel.TabIndex = 1;
			this.currentActionLabel.Text = "Current Action:";
			this.currentActionLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(376, 78);
			this.Controls.Add(this.currentActionLabel);
			this.Controls.Add(this.waitLabel);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Updating ...";
			this.ResumeLayout(false);

		}
		
		#endregion

		// The main entry point for the application.
		[STAThread]
		static void Main() 
		{
			// The form's OnLoad performs the whole update and exits the process, so Run never
			// returns normally.
			Application.Run(new MainForm());
		}

		#endregion
	}
}
