/*
 * Adapts the Encoder base to the external program. Its settings come from the MyHDEncoder
 * configuration section, and recordings run as Job objects driven through one Controller.
 * InitializeCallout builds the Sage-to-MyHD channel table and starts the Controller. Each
 * StartRecording stops the current job before starting a new one, so a new recording replaces the
 * current one.
 */
namespace com.soldanix.myHD.encoding
{
	using System;
	using System.Collections;
	using System.IO;
	using System.Xml.Serialization;
	using System.Configuration;
	using System.Text;
	using System.Reflection;

	using log4net;

	using com.soldanix.sagetv.encoding;
	using com.soldanix.common;

	[XmlRoot("MyHDEncoder")]
	public class MyHDEncoder : com.soldanix.sagetv.encoding.Encoder, IDisposable
	{
		private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private static ILog Log { get { return _log; } }

		private Controller _controller;
		private Job _currentJob;

	    private int _postMessageDelayMilliseconds;
	    private int _preRecordDelayMilliseconds;
	    private int _postRecordDelayMilliseconds;
	    private int _postStopDelayMilliseconds;

		private string _myHDVirtualDrive;
		private string _myHDExePath;

		public static MyHDEncoder GetInstance()
		{
			using (MethodLogContext mcLog = new MethodLogContext(Log, MethodBase.GetCurrentMethod().Name, true))
			{
				// The cast expects the section handler for "MyHDEncoder" to produce a MyHDEncoder
				// filled from the XML attributes and arrays below.
				MyHDEncoder encoder = (MyHDEncoder) ConfigurationSettings.GetConfig("MyHDEncoder");
				encoder.Initialize();

				return encoder;
			}
		}

        #region Encoder overrides

		protected override void InitializeCallout()
		{
			using (MethodLogContext mcLog = new MethodLogContext(Log, MethodBase.GetCurrentMethod().Name, true))
			{
				_channelMap = new Hashtable();

				if (ChannelMapArray != null)
				{
					foreach(Channel channel in ChannelMapArray)
					{
						// A Channel entry with sage="4" and myhd="22" maps Sage channel 4 to 22,
						// and a repeated sage number makes Hashtable.Add throw. Job uses unmapped
						// channels as given.
						_channelMap.Add(channel.Sage, channel.MyHD);
					}
				}

				_controller = Controller.GetInstance(_myHDExePath, _postMessageDelayMilliseconds, 
					_preRecordDelayMilliseconds, _postRecordDelayMilliseconds, _postStopDelayMilliseconds, 
					MyHDVirtualDrive + Path.DirectorySeparatorChar + "myhd" + Path.DirectorySeparatorChar);
				_controller.Initialize();
			}
		}

		protected override void DisposeCallout()
		{
			// The current job is stopped while the Controller's connection is still open, because
			// Job.Stop sends STOP through it.
			StopRecording();
			_controller.Dispose();
		}    

		protected override void StartRecording(string channel, string sageFilename)
		{
			using (MethodLogContext mcLog = new MethodLogContext(Log, MethodBase.GetCurrentMethod().Name, true))
			{
				StopRecording();

				_currentJob 
					= new Job(_controller, Convert.ToInt32(channel), sageFilename, _channelMap, MyHDVirtualDrive);

				_currentJob.Start();
			}
		}

		protected override void StopRecording()
		{
			using (MethodLogContext mcLog = new MethodLogContext(Log, MethodBase.GetCurrentMethod().Name, true))
			{
				// The stop and the clearing happen under one lock, so two stop calls cannot both
				// stop the same job.
				lock(this)
				{
					if (_currentJob != null)
					{
						_currentJob.Stop();
						_currentJob = null;
					}
				}
			}
		}

		protected override long GetCurrentFileSize()
		{    
			if (_currentJob != null)
			{
				return _currentJob.FileSize;
			}

			// With no job, nothing is recording, so the size reported is 0.
			return 0L;
		}

		protected override long GetFileSize(string sageFilename)
		{    
			return Job.GetFileSize(sageFilename);
		}

        #endregion

		#region IDisposable Members

		void IDisposable.Dispose()
		{
			base.Dispose();
		}

		#endregion

		#region XML Serialization properties

		[XmlAttribute("myHDExePath")]
		public string MyHDExePath
		{
			get {return _myHDExePath; }
			set {_myHDExePath = value; }
		}

		[XmlAttribute("myHDVirtualDrive")]
		public string MyHDVirtualDrive
		{
			get {return _myHDVirtualDrive; }
			set {_myHDVirtualDrive = value; }
		}

		[XmlAttribute("postMessageDelayMilliseconds")]
		public int PostMessageDelayMilliseconds
		{
			get {return _postMessageDelayMilliseconds; }
			set {_postMessageDelayMilliseconds = value; }
		}

		[XmlAttribute("preRecordDelayMilliseconds")]
		public int PreRecordDelayMilliseconds
		{
			get {return _preRecordDelayMilliseconds; }
			set {_preRecordDelayMilliseconds = value; }
		}

		[XmlAttribute("postRecordDelayMilliseconds")]
		public int PostRecordDelayMilliseconds
		{
			get {return _postRecordDelayMilliseconds; }
			set {_postRecordDelayMilliseconds = value; }
		}

		[XmlAttribute("postStopDelayMilliseconds")]
		public int PostStopDelayMilliseconds
		{
			get {return _postStopDelayMilliseconds; }
			set {_postStopDelayMilliseconds = value; }
		}

		private Hashtable _channelMap;

		/// <summary>
		/// Filled from the ChannelMap element's Channel children, and InitializeCallout skips it
		/// when null.
		/// </summary>
		[XmlArray("ChannelMap"), XmlArrayItem("Channel", IsNullable=false)]
		public Channel[] ChannelMapArray;

		#region Channel
		public class Channel
		{
			[XmlAttribute("sage")]
			public int Sage;

			[XmlAttribute("myhd")]
			public int MyHD;
		}
		#endregion

		#endregion
	}
}
