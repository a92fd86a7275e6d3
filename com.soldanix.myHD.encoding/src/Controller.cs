/*
 * Starts the external program at the configured path with a hidden window, waits until it connects
 * back through the Messenger, and then drives it by sending remote-key codes. Initialize must run
 * first, because it creates the Messenger that every other method sends through. BeginRecording
 * stops any recording, keys in the channel digits and OKINFO, and sends REC. It then finds the
 * recording by comparing the files folder before and after. StopRecording sends STOP and clears
 * the tracked path, and Dispose sends POWER before closing the Messenger.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Reflection;

using log4net;

using com.soldanix.common;

namespace com.soldanix.myHD.encoding
{
	public class Controller : IDisposable
	{
		private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

	    private static ILog Log { get { return _log; } }

		private string _myHDFilesPath = null;
		private string _myHDExePath = null;
		private Messenger _messenger = null;
		private int _postMessageDelayMilliseconds;
		private int _preRecordDelayMilliseconds;
		private int _postRecordDelayMilliseconds;
		private int _postStopDelayMilliseconds;

		private string _filePath = null;
		
		private Process _myHDProcess = null;

		public static Controller GetInstance(string myHDExePath,
			int postMessageDelayMilliseconds, 
			int preRecordDelayMilliseconds, 
			int postRecordDelayMilliseconds, 
			int postStopDelayMilliseconds, 
			string myHDFilesPath)
		{
			return new Controller(myHDExePath, postMessageDelayMilliseconds, 
				preRecordDelayMilliseconds, postRecordDelayMilliseconds, postStopDelayMilliseconds, myHDFilesPath);
		}

		private Controller(string myHDExePath,
			int postMessageDelayMilliseconds, 
			int preRecordDelayMilliseconds, 
			int postRecordDelayMilliseconds, 
			int postStopDelayMilliseconds, 
			string myHDFilesPath)
		{
			_myHDExePath = myHDExePath;

			_postMessageDelayMilliseconds = postMessageDelayMilliseconds;
			_preRecordDelayMilliseconds = preRecordDelayMilliseconds;
			_postRecordDelayMilliseconds = postRecordDelayMilliseconds;
			_postStopDelayMilliseconds = postStopDelayMilliseconds;

			_myHDFilesPath = myHDFilesPath;
		}

		public void Initialize()
		{
			using (MethodLogContext mcLog = new MethodLogContext(Log, MethodBase.GetCurrentMethod().Name))
			{
				_messenger = new Messenger(_postMessageDelayMilliseconds);
				_messenger.OnMyHDConnected += new MyHDConnected(OnMyHDConnected);

				Log.Debug("Locking Messenger");
                // BeginListening and the launch run while this lock is held. OnMyHDConnected on
                // the listener thread therefore blocks on the same lock until Monitor.Wait
                // releases it, so the pulse cannot arrive before the wait and be lost.
                lock (_messenger)
				{
					_messenger.BeginListening();
					LaunchMyHD();

					Log.Debug("Waiting on Messenger");
					Monitor.Wait(_messenger);
					Log.Debug("Messenger lock released");

					Log.Info("Communications with MyHD established.");
				}
            }
		}

		private MessageCode GetDigitCode(string digit)
		{
			// Maps one character to its key, so "7" gives NUM7. A character with no NUM member,
			// such as the "-" of a negative channel, makes Enum.Parse throw.
			return (MessageCode) Enum.Parse(typeof(MessageCode), "NUM" + digit); 
		}

		public Messenger Messenger { get { return _messenger; } }

		/// <param name="filePath">file path of file corresponding to recording</param>
		public void BeginRecording(int channel, out string filePath)
		{
			using (MethodLogContext mcLog = new MethodLogContext(Log, MethodBase.GetCurrentMethod().Name))
			{
				try
				{
					filePath = null;
					_filePath = null;

					_messenger.SendMessage(MessageCode.STOP);  // stop recording any ongoing recording
					string channelstr = channel.ToString();
					// Each decimal digit goes as its own key press, so channel 123 sends NUM1,
					// NUM2 and NUM3 before OKINFO.
					for (int i=0; i<channelstr.Length; i++)
					{
						_messenger.SendMessage(GetDigitCode(channelstr.Substring(i, 1)));
					}

					_messenger.SendMessage(MessageCode.OKINFO);  // switch to selected channel
					_messenger.Pause(_preRecordDelayMilliseconds);

					// Determine the names of the MyHD files prior to recording...
					string[] preFileInfos = Directory.GetFiles(_myHDFilesPath);

					Hashtable fileInfoHash = new Hashtable();
					Log.Debug("Files pre-record:");
					foreach(string str in preFileInfos)
					{
						fileInfoHash.Add(str, null);
						Log.Debug("\t" + str);
					}

					_messenger.SendMessage(MessageCode.REC);
					_messenger.Pause(_postRecordDelayMilliseconds);
                
					// Determine the names of the MyHD files post-recording...
					string[] postFileInfos = Directory.GetFiles(_myHDFilesPath);

					Log.Debug("Files post-record:");
					foreach(string str in postFileInfos)
					{
						Log.Debug("\t" + str);

						// The first path that was absent before REC is taken as the recording. If
						// the program has not created it within the post-record delay, none is
						// found and the call fails.
						if (!fileInfoHash.Contains(str))
						{
							_filePath = str;
							break;
						}
					}

					// _filePath is null here only if no new file appeared, because it was cleared
					// above.
					if ( _filePath == null )
					{
						Log.Error("Unable to find MyHD recording file.");

						throw new UnableToFindMyHDRecordingFileException();
					}

					filePath = _filePath;
					Log.DebugFormat("Started recording {0}", _filePath);
				}
				catch(SageTVMyHDException)
				{
					// Exceptions already of this family pass through unchanged. Any other failure,
					// such as a folder read error or a bad digit, is logged and replaced below.
					throw;
				}
				catch(Exception e)
				{
					Log.Error(string.Format("Unable to find MyHD recording file.  Exception encountered: {0}", e.ToString()));

					throw new UnableToFindMyHDRecordingFileException();
				}
			}
		}

		public void StopRecording()
		{
			// Sends STOP even when no recording was begun, then waits the post-stop delay before
			// returning.
			_messenger.SendMessage(MessageCode.STOP);
			_messenger.Pause(_postStopDelayMilliseconds);

			Log.DebugFormat("Stopped recording {0}", _filePath);

			_filePath = null;
		}

		private void LaunchMyHD()
		{
			using (MethodLogContext mcLog = new MethodLogContext(Log, MethodBase.GetCurrentMethod().Name, true))
			{
				ProcessStartInfo psi 
					= new ProcessStartInfo(_myHDExePath);

				psi.CreateNoWindow = true;
				psi.WindowStyle = ProcessWindowStyle.Hidden;
				psi.UseShellExecute = false;
            
				_myHDProcess = Process.Start(psi);

				Log.Info("MyHD process started.");
			}
		}

		private void QuitMyHD()
		{
			using (MethodLogContext mcLog = new MethodLogContext(Log, MethodBase.GetCurrentMethod().Name, true))
			{
				if (_myHDProcess != null)
				{
					// The program is asked to power off through the socket. Close afterwards only
					// releases the Process handle and does not end the process.
					this.Messenger.SendMessage(MessageCode.POWER);
					Log.Info("MyHD sent \"Power Off\" command.");
					_myHDProcess.Close();
				}				
			}
		}

		#region IDisposable Members

		public void Dispose()
		{
			// QuitMyHD runs before the Messenger is disposed because it still needs the open
			// connection to send POWER.
			QuitMyHD();
			_messenger.Dispose();
		}

		#endregion

		#region Event Handlers

		private void OnMyHDConnected(object sender, EventArgs e)
		{
			using (MethodLogContext mcLog = new MethodLogContext(Log, MethodBase.GetCurrentMethod().Name))
			{
				Log.Debug("Locking Messenger");
                lock (_messenger)
				{
					Log.Debug("Pulsing Messenger");
					// Runs on the listener thread after the socket is installed, and the pulse
					// wakes the thread waiting in Initialize.
					Monitor.Pulse(_messenger);
					Log.Debug("Messenger Pulsed");
				}
			}
		}

		#endregion
	}
}
