using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using System.Collections;
using com.soldanix.common;
using log4net;

namespace com.soldanix.sagetv.encoding
{
	
	/// <summary>
	/// Encapsulates the generic methods necessary for receiving commands from SageTV.
	/// </summary>
	public abstract class Encoder
	{
		internal enum EncoderMessage
        {
            STOP = 1,
            START = 2,
            SWITCH = 3,
            GET_SIZE = 4,
            NOOP = 5,
            BUFFER = 6,
            BUFFER_SWITCH = 7,
            GET_FILE_SIZE = 8,
            TUNE = 9,
            AUTOTUNE = 10,
            VERSION = 11
        }
		
		private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private static string _OK = "OK";
		private DateTime _timestamp;
		private int _port;
		private string _sageVersion;
		private Hashtable _messageHandlers;
		private Encoder.Listener _listener;
		
		private static ILog Log { get { return _log; } }
		
		private static Hashtable GetHandlers()
		{
			string[] encoderMessages = Enum.GetNames(typeof(Encoder.EncoderMessage));
			
			Hashtable messageHandlers = new Hashtable();
			
			foreach(string encoderMessage in encoderMessages)
			{
				messageHandlers.Add(encoderMessage, typeof(Encoder).GetMethod(encoderMessage, BindingFlags.Instance | BindingFlags.NonPublic));
			}
			
			return messageHandlers;
		}
		
		public void Initialize()
		{
			InitializeCallout();
			
			_messageHandlers = GetHandlers();
			_listener = new Encoder.Listener(this, _port);
			_listener.Start();
		}
		
		public void Dispose()
		{
			_listener.Stop();
			DisposeCallout();
		}
		
		#region Abstract methods
		
		/// <summary>
		/// Override this method to initialize the encoder.  Called
		/// from Initialize().
		/// </summary>
		protected abstract void InitializeCallout();
		
		/// <summary>
		/// Override this method to dispose the encoder.  Called from
		/// Dispose().
		/// </summary>
		protected abstract void DisposeCallout();
		
		/// <summary>
		/// Start recording the channel with the specified name to the
		/// specified file.  First stops recording, if needed.
		/// </summary>
		protected abstract void StartRecording(string channel, string sageFilename);
		
		/// <summary>
		/// Stop recording.  Do nothing if not needed.
		/// </summary>
		protected abstract void StopRecording();
		
		/// <summary>
		/// Gets the size of the file currently being recorded.
		/// </summary>
		protected abstract long GetCurrentFileSize();
		
		/// <summary>
		/// Gets the size of the requested file.
		/// </summary>
		protected abstract long GetFileSize(string sageFilename);
		
		#endregion

		/// <summary>
		/// Timestamp used to manage internal state.  Internal use only.
		/// </summary>
		internal DateTime Timestamp
		{
			get {return _timestamp;}
			set {_timestamp = value;}
		}
		
		/// <summary>
		/// Set the timestamp to the current time.
		/// </summary>
		internal void StampTime()
		{
			Timestamp = DateTime.Now;
		}
		
		private void StartRecordingBase(string channel, string sageFilename)
		{
			StartRecording(channel, sageFilename);
		}
		
		private void StopRecordingBase()
		{
			StopRecording();
		}
		
		/// <summary>
		/// Get or set the SageTV version string.
		/// </summary>
		[XmlAttribute("sageVersion")]
		public string SageVersion
		{
			get {return _sageVersion;}
			set {_sageVersion = value;}
		}
		
		/// <summary>
		/// Gets or sets the port to monitor for commands from SageTV.
		/// </summary>
		[XmlAttribute("port")]
		public int Port
		{
			get {return _port;}
			set {_port = value;}
		}
		
	#region Internal methods to handle commands from SageTV.
		
		/// <summary>
        /// Handles commands from SageTV to stop recording.
        /// </summary>
        /// <returns>"OK"</returns>
        private string STOP()
        {
            StopRecordingBase();
        	return _OK;
        }
        
        /// <summary>
        /// Handles commands from SageTV to return the SageTV version.
        /// </summary>
        /// <returns>The SageTV version.</returns>
        private string VERSION()
        {
            return _sageVersion;
        }

        /// <summary>
        /// Handles command from SageTV to start recording.
        /// </summary>
        /// <returns>"OK"</returns>
        private string START(string sourceName, string channel, string durationMilliseconds, string filename, string encodingQuality)
        {
            StopRecordingBase();
            StartRecordingBase(channel, filename);
            return _OK;
        }

        /// <summary>
        /// Handles commands from SageTV to start recording the 
        /// specified channel.
        /// </summary>
        private string SWITCH(string channel, string filename)
        {
            StopRecordingBase();
            StartRecordingBase(channel, filename);
            return _OK;
        }
        
        /// <summary>
        /// Handles commands from SageTV to get the size of the file
        /// currently being recorded.
        /// </summary>
        /// <returns>The file size, in bytes.</returns>
        private string GET_SIZE()
        {
            return GetCurrentFileSize().ToString();
        }

        /// <summary>
        /// Handles commands from SageTV to do nothing.
        /// </summary>
        /// <returns>"OK"</returns>
        private string NOOP()
        {
            return _OK;
        }

        /// <summary>
        /// Handles commands from SageTV to buffer the specified channel.
        /// </summary>
        /// <returns>"OK"</returns>
        private string BUFFER(string sourceName, string channel, string bufferSize, string filename, string encodingQuality)
        {
            StopRecordingBase();
            StartRecordingBase(channel, filename);
            return _OK;
        }

        /// <summary>
        /// Handles commands from SageTV to buffer the specified
        /// channel.
        /// </summary>
        /// <returns>"OK"</returns>
        private string BUFFER_SWITCH(string channel, string filename)
        {
            StopRecordingBase();
            StartRecordingBase(channel, filename);
            return _OK;
        }
        
        /// <summary>
        /// Handles commands from SageTV to get the size of the 
        /// requested file.
        /// </summary>
        /// <returns>The file size, in bytes.</returns>
        private string GET_FILE_SIZE(string filename)
        {
            return GetFileSize(filename).ToString();
        }
        
        /// <summary>
        /// Handles commands from SageTV to tune to a channel.
        /// </summary>
        private string TUNE(string channel)
        {
            return _OK;
        }

        /// <summary>
        /// Handles commands from SageTV to auto tune to a channel.  
        /// Should not be needed for digital capture devices.
        /// </summary>
        private string AUTOTUNE(string channel)
        {
            return _OK;
        }
        
	#endregion
	
		/// <summary>
		/// Use the specified request to the appropriate message
		/// handler.  The request is a message from SageTV.
		/// </summary>
		/// <returns>The result of the request</returns>
		public string ProcessRequest(string request)
		{
			using(MethodLogContext logMethod = new MethodLogContext(Log, MethodBase.GetCurrentMethod().Name))
			{
				MethodInfo method = null;
				object[] parameters = null;
				
				using(MethodLogContext logParsingMethod = new MethodLogContext(Log, "{Parse}"))
				{
					try
					{
						StampTime();
						string encoderMessage = null;
						parameters = new object[0];
						int index = request.IndexOf(" ");
						if (index >=0)
						{
							encoderMessage = request.Substring(0, index);
							parameters = request.Substring(index + 1).Split('|');
						}
		                else
						{
							encoderMessage = request;
						}
	
				        method = (MethodInfo)this._messageHandlers[encoderMessage];
				    }
			        catch(SoldanixException)
			        {
			        	return string.Empty;
			        }
			        catch(Exception e)
			        {
			        	Log.Error(string.Format("{0}: Exception during parse: {1}\n{2}", request, e.Message, e.StackTrace));
			        	return string.Empty;
			        }
		        }
   
				using(MethodLogContext logInvokingMethod = new MethodLogContext(Log, "{Invoke}"))
				{
					try
					{
				        return (string)method.Invoke(this, parameters);
			        }
			        catch(SoldanixException)
			        {
			        	return string.Empty;
			        }
			        catch(Exception e)
			        {
			        	if (!(e.InnerException is SoldanixException))
			        	{
			        		if (e.InnerException != null)
			        		{
			        			e = e.InnerException;
			        		}
			        		Log.Error(string.Format("{0}: Exception during invoke: {1}\n{2}", request, e.Message, e.StackTrace));
			        	}
			        	
			        	return string.Empty;
			        }
		        }
			}
	    }
	
		/// <summary>
		/// Processes messages from SageTV.  A new one of these instances is spawned
		/// by the listener, one per client connection.
		/// </summary>
		internal class Processor
		{
			private Socket _socket;
			private Encoder _encoder;
			private bool _continue;
			
			public Processor(Socket socket, Encoder encoder)
			{
				_socket = socket;
				_encoder = encoder;
			}
			
			public void Process()
			{
    			using(MethodLogContext logMethod = new MethodLogContext(Log, MethodBase.GetCurrentMethod().Name))
    			{
    				try
    				{
						_continue = true;
						
						// Close the stream automatically on exit; it owns the socket, so this closes the socket, too
						using (Stream stream = new NetworkStream(_socket, true))
						{
							// Close the reader automatically on exit, this will close the stream, too
							using(StreamReader reader = new StreamReader(stream))
							{
								using(StreamWriter writer = new StreamWriter(stream))
								{
									while(_continue)
									{
										// Read SageTV request off the wire
										string requestString = null;
										try
										{
											requestString = reader.ReadLine();
										}
										catch(System.IO.IOException e)
										{
											Log.Debug(string.Format("IOException reading message: {0} -- this is expected when SageTV disconnects.", e.Message));
										}
										
										lock (_encoder)
										{
											// Did we get anything from SageTV?
											if ((requestString == null) || (requestString.Length == 0))
											{
												Log.Debug("Received empty message from SageTV.");
												_continue = false;
											}
											else
											{
												// Process the message, and send result back to SageTV
												Log.Debug(requestString);
												writer.WriteLine(_encoder.ProcessRequest(requestString));
												writer.Flush();
											}
										}
									}
								}
							}
						}
					}
					finally
					{
						if (_socket.Connected)
						{
							_socket.Close();
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Listens on a port for SageTV requests.  This runs on its own
		/// thread.  When it receives a connection, it spins off another
		/// Processor thread to handle it.
		/// </summary>
		internal class Listener
		{
			private Encoder _encoder;
			private int _port;
			private bool _continue;			
			private Thread _listenerThread;
			
			public Listener(Encoder encoder, int port)
			{
				_encoder = encoder;
				_port = port;
			}
			
			public void Start()
			{
				_continue = true;
				_listenerThread = new Thread(new ThreadStart(Listen));
				_listenerThread.Start();
			}
			
			public void Stop()
			{
				_continue = false;
				lock(this)
				{
					Monitor.PulseAll(this);
				}
			}
			
			public void Listen()
			{
				using(MethodLogContext logMethod = new MethodLogContext(Log, MethodBase.GetCurrentMethod().Name))
				{
	    			using(Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
	    			{
			            socket.Bind(new IPEndPoint(IPAddress.Any, _encoder.Port));
			            socket.Blocking = true;
			            socket.Listen(-1);
			            
			            bool logStartup = true;
			            
			            try
			            {
				            // Held from each check of _continue until Monitor.Wait releases it, so neither a
				            // connection's nor Stop's pulse can come before the wait and be lost.
				            lock(this)
				            {
					            while(this._continue)
					            {
					                socket.BeginAccept(new AsyncCallback(OnConnect), socket);
				                	if (logStartup)
				                	{
				                		logStartup = false;
				                		Log.Info("Began listening for SageTV encoder requests.");
				                	}

				                	Monitor.Wait(this);
				                }
				            }
				        }
				        finally
				        {
				        	Log.Info("Stopped listening for SageTV encoder requests.");
				        }
				    }
				}
			}
			
			public void OnConnect(IAsyncResult ar)
			{
				Socket listenerSocket = (Socket)ar.AsyncState;
				try
				{
		            Socket connectionSocket = listenerSocket.EndAccept(ar);
		            
		            if(connectionSocket.Connected)
		            {
		            	connectionSocket.Blocking = true;
		            	Processor processor = new Processor(connectionSocket, _encoder);
		            	Thread processorThread = new Thread(new ThreadStart(processor.Process));
		            	processorThread.Start();
		            }
				}
				catch(System.ObjectDisposedException)
				{
				  	// this is expected when shutting down.
		          	Log.Debug("ObjectDisposedException thrown while connecting processor -- this is expected when shutting down the encoder.");
				}
				finally
				{
	                lock(this)
	                {
	               		Monitor.PulseAll(this);
	                }
				}
			}
		}
	}
}
