using System;
using System.IO;
using System.Collections;
using System.Threading;
using System.Reflection;
using System.Runtime.InteropServices;

using log4net;

using com.soldanix.common;

namespace com.soldanix.myHD.encoding
{
	/// <summary>
	/// One recording session: maps the drive, starts recording, links the tuner file to the
	/// requested name, and removes the link on stop.
	/// </summary>
	internal class Job
	{
		private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		protected static ILog Log { get { return _log;	} }

		[DllImport("kernel32.dll", SetLastError=true)]
		static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, int dwFlags);
		/// <summary>
		/// Together with REPLACE_EXISTING, MoveFileEx makes a hard link and overwrites any file
		/// already at the target.
		/// </summary>
		const int MOVEFILE_CREATE_HARDLINK = 0x00000010;
		const int MOVEFILE_REPLACE_EXISTING = 0x00000001;

		static readonly string myHDSubDir = Path.DirectorySeparatorChar + "myhd" + Path.DirectorySeparatorChar;

		private Controller _controller;
		
		private int _sageChannel;
		private int _myHDChannel;

		private string _sageFilename;
		private FileInfo _sageFile;
		private DirectoryInfo _sageDirectory;

		private FileInfo _myHDFile;

		private Hashtable _channelMap;

		private string _myHDVirtualDrive;

		private string _myHDFilename;

		[DllImport("kernel32.dll", SetLastError=true)]
		static extern bool DefineDosDevice(int dwFlags, string lpDeviceName, string lpTargetPath);
		const uint DDD_NO_BROADCAST_SYSTEM      = 0x000000008;
		const int DDD_REMOVE_DEFINITION         = 0x000000002;

		private string MyHDVirtualDrive { get {return _myHDVirtualDrive; } }
		/// <summary>
		/// The tuner writes into this subfolder of the mapped drive.
		/// </summary>
		private DirectoryInfo MyHDDirectory {get {return new DirectoryInfo(MyHDVirtualDrive + myHDSubDir); } }
		
		public Job(Controller controller, int sageChannel, string sageFilename, Hashtable channelMap, string myHDVirtualDrive)
		{
			_controller = controller;
			_sageChannel = sageChannel;

			_sageFilename = sageFilename;
			_channelMap = channelMap;

			_myHDVirtualDrive = myHDVirtualDrive;
		}

		private void EstablishHardLink()
		{
			try
			{
				using (MethodLogContext mcLog = new MethodLogContext(Log, MethodBase.GetCurrentMethod().Name))
				{
					int lastError;

					// The link lands in the parent of the tuner folder: with drive "X:" the tuner
					// folder is X:\myhd\ and the link is X:\ plus the name.
					string newsageFilename = Path.Combine(MyHDFile.Directory.Parent.FullName, SageFile.Name);

					if ( ! MoveFileEx(MyHDFile.FullName, newsageFilename, MOVEFILE_CREATE_HARDLINK | MOVEFILE_REPLACE_EXISTING) )
					{
						lastError = Marshal.GetLastWin32Error();
						
						Log.Error(string.Format("Unable to establish hard link.  Error code = {0}", lastError));

						throw new UnableToEstablishHardLinkException(lastError);
					}
				}
			}
			catch(SageTVMyHDException)
			{
				throw;
			}
			catch(Exception e)
			{
				Log.Error(string.Format("Unable to establish hard link.  Exception: {0}", e.ToString()));

				throw new UnableToEstablishHardLinkException();
			}
		}

		public void Start()
		{
			// The drive must be mapped before recording, because the controller scans files
			// through it.
			SubstMyHDVirtualDrive();

			_controller.BeginRecording(this.MyHDChannel, out _myHDFilename);

			EstablishHardLink();

			Log.InfoFormat("Began recording:\n\tSage Channel={0}\n\tSage File={1}\n\tMyHD Channel={2}\n\tMyHD File={3}", SageChannel, SageFile.FullName, MyHDChannel, MyHDFile.FullName);
		}

		private void SubstMyHDVirtualDrive()
		{
			// Maps the drive letter onto the folder holding the target file, so the link lands
			// beside it on the same volume.
			if (!DefineDosDevice(0, MyHDVirtualDrive, SageDirectory.FullName)) 
			{
				int lastError = Marshal.GetLastWin32Error();
				throw new UnableToEstablishDriveMappingException(lastError);
			}

			Log.Debug("MyHDVirtualDirectory = " + MyHDDirectory.FullName);
			if ( ! MyHDDirectory.Exists)
			{
				MyHDDirectory.Create();
			}
		}

		// delete hard link and loop a bit to handle retries due to IO Exceptions because file still in use
		internal void DeleteHardLink() 
		{
			bool deleted = false;
			int attempts = 0;
			// Retries every 75 ms while the file is in use; the 40th failure (after 3 seconds) is
			// thrown, so a lasting lock fails the stop instead of hanging it.
			while (!deleted)
			{
				try 
				{
					if (MyHDFile.Exists) 
					{
						MyHDFile.Delete();
					}
					deleted = true;  // if we made it here we're ok
				} 
				catch (IOException) 
				{
					if (++attempts == 40)
					{
						throw;
					}
					// sleep for a short time
					Log.DebugFormat("Attempted to delete MyHD hard link.  Sleeping for {0} milliseconds before trying again.", 75);
					Thread.Sleep(75);
				}
			}
			Log.Debug("Hard link deleted.");
		}

		public void Stop()
		{
			Log.Debug("About to stop recording.");
			_controller.StopRecording();
            Log.Debug("Stopped recording.");

			// MyHDFile is null if Start failed before a recording file was found.
			if ( MyHDFile != null && MyHDFile.Exists )
			{
				DeleteHardLink();

				Log.InfoFormat("Stopped recording:\n\tSage Channel={0}\n\tSage File={1}\n\tMyHD Channel={2}\n\tMyHD File={3}", SageChannel, SageFile.FullName, MyHDChannel, MyHDFile.FullName);
			}

			// Removes the drive mapping that Start made (it read _sageDirectory for it), so
			// mappings do not pile up.
			if (_sageDirectory != null)
			{
				DefineDosDevice(DDD_REMOVE_DEFINITION, MyHDVirtualDrive, _sageDirectory.FullName);
			}
		}

		public static long GetFileSize(string sageFilename)
		{
			return (new FileInfo(sageFilename)).Length;
		}
		
		public long FileSize
		{
			get
			{
				// FileInfo keeps the length it read first; the recording grows, so read it anew.
				this.SageFile.Refresh();
				return this.SageFile.Length;
			}
		}

		#region Properties		

		private int SageChannel
		{
			get {return _sageChannel; }
		}

		private int MyHDChannel
		{
			get 
			{
				// Resolved once and cached; a mapped value of zero or less is looked up again each
				// time.
				if (_myHDChannel <= 0)
				{
					if (_channelMap.Contains(SageChannel))
					{
						_myHDChannel = (int) _channelMap[SageChannel];
					}
					else
					{
						// Channels without a map entry are tuned by their own number.
						_myHDChannel = SageChannel;
					}
				}

				return _myHDChannel; 
			}
		}

		private string SageFilename
		{
			get 
			{
				return _sageFilename; 
			}
		}

		private FileInfo SageFile
		{
			get
			{
				if (_sageFile == null)
				{
					_sageFile = new FileInfo(SageFilename);
				}
				
				return _sageFile;
			}
		}

		private DirectoryInfo SageDirectory
		{
			get
			{
				if (_sageDirectory == null)
				{
					_sageDirectory = SageFile.Directory;
				}
				
				return _sageDirectory;
			}
		}

		private string MyHDFilename
		{
			get
			{
				return _myHDFilename;
			}
		}

		private FileInfo MyHDFile
		{
			get 
			{
				if (_myHDFile == null && MyHDFilename != null)
				{
					_myHDFile = new FileInfo(MyHDFilename);
				}
				return _myHDFile;
			}
		}
		#endregion
	}
}
