using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace EasyPak
{
	// This class contains all the settings that can be used to control EasyPakWriter.
	public class PakWriterSettings
	{
		private string pakName;
		private string outDir;
		private string contentDir;
		private string includeFilePattern;
		private string excludeExtensions;
		private string excludeFolders;
		private string includeFolders;

		public string PakName
		{
			get { return pakName; }
			set { pakName = value; }
		}
		public String OutDir
		{
			get { return outDir; }
			set { outDir = value; }
		}
		public string ContentDir
		{
			get { return contentDir; }
			set { contentDir = value; }
		}
		public string IncludeFilePattern
		{
			get { return includeFilePattern; }
			set { includeFilePattern = value; }
		}
		public string ExcludeExtensions
		{
			get { return excludeExtensions; }
			set { excludeExtensions = value; }
		}
		public string ExcludeFolders
		{
			get { return excludeFolders; }
			set { excludeFolders = value; }
		}

		public string IncludeFolders
		{
			get { return includeFolders; }
			set { includeFolders = value; }
		}

		public PakWriterSettings Clone() { return (PakWriterSettings)MemberwiseClone(); }
	}

	public class PakWriter 
	{
		public PakWriterSettings Settings;

		private bool saveFolders = true;
		public string IsEnabled
		{
			get
			{
				return isEnabled ? "true" : "false" ;
			}
			set
			{
				isEnabled = (value != null) && (value.ToLower() == "true");
			}
		}
		Logger Log;
		private bool isEnabled = true;
		string[] excludeExtensionsList;
		string[] excludeFolderList;
		string[] includeFolderList;

     	public bool Execute(Logger log = null)
		{
			Log = log;
			// Without a caller logger a logger with a null stream is used so the LogMessage calls
			// below need no null checks.
			if (null == Log)
				Log = new Logger(null);

			// Remember the original working directory
			string currentDir = Directory.GetCurrentDirectory();

			string pakPath = Path.Combine(Settings.OutDir, Settings.PakName);
			// An empty ContentDir means the working directory; it must be a full path because
			// prefix lengths are cut off later.
			string contentDir = (string.IsNullOrWhiteSpace(Settings.ContentDir)) ? Environment.CurrentDirectory : Path.GetFullPath(Settings.ContentDir);

			if (isEnabled)
	        	    { Log.LogMessage("-- EasyPak: Executing PakWriter task for {0}", Settings.PakName); }
			else  {Log.LogMessage("-- EasyPak: PakWriter task disabled for {0}", Settings.PakName);

				// task is disabled -- if pak exists, remove it
				if (File.Exists(pakPath))
				{
					// A disabled step leaves no stale archive behind for later steps to pick up.
					File.Delete(pakPath);
					Log.LogMessage("-- EasyPak: Deleted existing Pak file {0}", pakPath);
				}

				// Nothing else to do here, just exit
				return true;
			}
			// Parse the regular expression used to determine which files to include
			Regex matchingFilesRegex = null;
			if (!string.IsNullOrEmpty(Settings.IncludeFilePattern))
				matchingFilesRegex = new Regex(Settings.IncludeFilePattern);

			// Gather all files in the specified content directory
			string[] allFilePaths = Directory.GetFiles(contentDir, "*", SearchOption.AllDirectories);

			// Extract the file paths of files matching our specified include regular expression
			List<string> matchingFilePaths = new List<string>();
			HashSet<string> fullMatchingFilePaths = new HashSet<string>();

			if (!string.IsNullOrEmpty(Settings.ExcludeExtensions))
			{
			        // Entries are trimmed and empty ones dropped, so "a; b;;" does not produce an
			        // empty entry that EndsWith would match on every file.
			        excludeExtensionsList = Settings.ExcludeExtensions.Split(';').Select(e => e.Trim()).Where(e => e.Length > 0).ToArray();
			        for (int i= 0; i < excludeExtensionsList.Length; ++i)
			            excludeExtensionsList[i] = excludeExtensionsList[i];
			    	Log.LogMessage("EasyPak: Excluding Extensions: {0}", Settings.ExcludeExtensions);
			}
			if (!string.IsNullOrEmpty(Settings.ExcludeFolders))
			{
			        excludeFolderList = Settings.ExcludeFolders.Split(';').Select(e => e.Trim()).Where(e => e.Length > 0).ToArray();
			        for (int i= 0; i < excludeFolderList.Length; ++i)
			            excludeFolderList[i] = Path.GetFullPath(excludeFolderList[i]).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
			    	Log.LogMessage("EasyPak: Excluding folders: {0}", Settings.ExcludeFolders);
			}
			if (!string.IsNullOrEmpty(Settings.IncludeFolders))
			{
			        includeFolderList = Settings.IncludeFolders.Split(';').Select(e => e.Trim()).Where(e => e.Length > 0).ToArray();
			        for (int i= 0; i < includeFolderList.Length; ++i)
			            includeFolderList[i] = includeFolderList[i].Replace('\\', '/');
			    	Log.LogMessage("EasyPak: Including folders: {0}", Settings.IncludeFolders);

			}
			Log.LogMessage("PakWriter is finding files that match this regular expression: " + matchingFilesRegex);
			foreach (var filePath in allFilePaths)
			{
				var fullPath = Path.GetFullPath(filePath);
				if (ShouldIncludeFile(matchingFilesRegex, fullPath, contentDir))
				{
					matchingFilePaths.Add(filePath);
					fullMatchingFilePaths.Add(fullPath);
				}
			}

			// Ensure the pak output directory exists, and create it if it doesn't
			if (Settings.OutDir.Length > 0 && !Directory.Exists(Settings.OutDir))
				Directory.CreateDirectory(Settings.OutDir);

			// By default, we'll say that we should recreate the Pak file
			bool shouldRecreatePak = false;

			// If a pak file already exists, see if we even need to rebuild the Pak
			if (File.Exists(pakPath))
			{
				// Get the Pak file's DateTime, in UTC (since file times from different locations are guaranteed to be in UTC)
				FileInfo pakFileInfo = new FileInfo(pakPath);
				// UTC avoids false rebuilds when the local offset changes between runs.
				DateTime pakLastWriteTime = pakFileInfo.LastWriteTimeUtc;

				// Read the pak header
				PakFile pakToCheck = null;
				try
				{
					pakToCheck = PakFile.ReadHeadersOnly(pakPath);
				}
				catch (Exception ex)
				{
					// A corrupt or unreadable header forces a full rebuild instead of failing the
					// step.
					Log.LogMessage("Error reading existing pak file. Rebuilding.\n"+ex.ToString());
					shouldRecreatePak = true;
				}				

				// If the header matches, check the timestamps of the pak and included files
				if (!shouldRecreatePak)
				{
					foreach (string filePath in matchingFilePaths)
					{
						// Any failure for one file is swallowed and the loop goes on, so a file
						// that cannot be read or looked up never forces a rebuild on its own.
						try
						{
							FileInfo fileInfo = new FileInfo(filePath);
							// CompareTo returns 1 only when the file is strictly newer, so a file
							// whose time equals the pak's does not force a rebuild.
							if (fileInfo.LastWriteTimeUtc.CompareTo(pakLastWriteTime) == 1)
							{
								shouldRecreatePak = true;
								break;
							}
							// A path that Path.GetFullPath has left relative is looked up as is,
							// so it lines up with the names written by the relative loop at line
							// 258 only when the content folder is the working directory.
							PakEntry e = pakToCheck[GetRelativeContentFilePath(filePath, contentDir)];
							if (null == e)
							{
								shouldRecreatePak = true;
								break;
							}
						}
						catch { }
					}
				}


				// If we haven't decided to recreate the Pak yet, verify the contents of the Pak
				if (!shouldRecreatePak)
				{
					// Catches files that were removed from disk or no longer match the filters;
					// the first loop only sees files that still match.
					foreach (var pakEntry in pakToCheck)
					{
						string pakPathName = pakEntry.FileName.Replace('\\', Path.DirectorySeparatorChar);
						// Stored names are relative to the content folder, so they are rebuilt
						// into full paths the same way fullMatchingFilePaths was filled, or the
						// set lookup would miss.
						string pakFullPath = Path.IsPathRooted(pakPathName) ? pakPathName : Path.Combine(contentDir, pakPathName);

						// Verify that the Pak contains the same files as the collection of files
						// specified to be included in the Pak
						if (!fullMatchingFilePaths.Contains(pakFullPath))
						{
							shouldRecreatePak = true;
							break;
						}

						// Verify that the Pak contains files that exist
						if (!File.Exists(pakFullPath))
						{
							shouldRecreatePak = true;
							break;
						}
					}
				}

				// Deleted here and again at line 246; the second check also covers the path where
				// no pak existed.
				if (shouldRecreatePak)
					File.Delete(pakPath);
				
			}
			else
			{
				shouldRecreatePak = true;
			}

			// Create the pak file, if necessary
			if (shouldRecreatePak)
			{
				// Delete existing Pak file, if necessary
				if (File.Exists(pakPath))
				{
					File.Delete(pakPath);
				}

				// Create the Pak file
				PakFile file = new PakFile(pakPath, Settings.ContentDir);

				// Add all files to the Pak file
				Log.LogMessage("EasyPak: Adding files to {0}", Path.GetFileName(pakPath));
				foreach (var matchingFile in matchingFilePaths)
				{
					Log.LogMessage("\t{0}", matchingFile);
					string fullMatchingFilePath = Path.GetFullPath(matchingFile);
					// The pak is opened with the raw Settings.ContentDir, while names are made
					// relative to the resolved contentDir.
					AddFileToPak(file, GetRelativeContentFilePath(fullMatchingFilePath, contentDir));
				}

				// Save the Pak file
				Log.LogMessage(Environment.NewLine + "EasyPak: Saving {0}" + Environment.NewLine, Settings.PakName);
				file.Save();
			}
	                else
			{
				Log.LogMessage("EasyPak: {0} already up to date", Settings.PakName);
			}
			return true;
		}


		bool ShouldIncludeFile(Regex filePathRegex, string fullFilePath, string fullContentPath)
		{
			// Remove the content path from the specified file path
			string trimmed = fullFilePath.Substring(fullContentPath.Length);

			// Fix up the beginning of the file path
			string filePath = trimmed.Replace('\\', '/').TrimStart('/');

			// We'll default to include all files
			bool shouldIncludeFile = true;

			// Handle file we explicitly don't want included in our Pak
			if (filePathRegex != null && !filePathRegex.IsMatch(filePath))
			{
				shouldIncludeFile = false;
			}
			else
			{
				// Include folders take priority: when set, exclude folders are ignored entirely.
				if (!string.IsNullOrEmpty(Settings.IncludeFolders))
				{
					shouldIncludeFile = false;
					foreach (string includeFile in includeFolderList)
					{
						// Include folders are normalised to forward slashes, like the path.
						if (filePath.StartsWith(includeFile))
						{
							shouldIncludeFile = true;
							break;
						}
					}
				}
				else if (!string.IsNullOrEmpty(Settings.ExcludeFolders))
				{
					shouldIncludeFile = true;
					foreach (string excludeFile in excludeFolderList)
					{
						// Exclude folders are compared against the full path, since line 133 made
						// them absolute against the working directory rather than the content
						// folder.
						if (fullFilePath.StartsWith(excludeFile))
						{
							shouldIncludeFile = false;
							break;
						}
					}
				}
			}
			// Applied last, so an excluded extension always wins over the pattern and folder
			// rules.
			if (null != excludeExtensionsList)
			{
				foreach(string excludeExt in excludeExtensionsList)
				{
				    // Plain suffix test: "png" would also drop "foo.apng"; include the dot to be
				    // strict.
				    if (filePath.EndsWith(excludeExt))
				    {
					shouldIncludeFile = false;
					break;
				    }
				}
			}
			return shouldIncludeFile;
		}


		string GetRelativeContentFilePath(string fullFilePath, string fullContentPath)
		{
			return fullFilePath.Remove(0, fullContentPath.Length).TrimStart(Path.DirectorySeparatorChar);
		}


		void AddFileToPak(PakFile file, string path)
		{
			file.AddFile(path);
		
		}
	}
}
