/*
 * Carries remote-key commands to the external program over a single TCP connection that the
 * program opens to this process. BeginListening starts a thread that accepts one connection on
 * port 8765. The Socket setter then wraps that connection in a stream writer and raises
 * OnMyHDConnected on the same thread. SendMessage turns each MessageCode into a fixed
 * eight-character code, writes one line and sleeps WaitAfterMessage before returning. Until the
 * socket is set, any send throws NotConnectedException.
 */
using System;
using System.Reflection;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Threading;
using System.Diagnostics;

using log4net;

using com.soldanix.common;


namespace com.soldanix.myHD.encoding
{
	#region Message codes
	/// <summary>
	/// The members are looked up by name: SendMessage switches on ToString(), and Controller builds
	/// NUM0 to NUM9 from strings, so renaming a member breaks both.
	/// </summary>
	public enum MessageCode
	{
		POWER,
		INPUT,
		NUM1,
		NUM2,
		NUM3,
		NUM4,
		NUM5,
		NUM6,
		NUM7,
		NUM8,
		NUM9,
		NUM0,
		CHUP,
		VOLDOWN,
		OKINFO,
		VOLUP,
		CHDOWN,
		AUDIO,
		MUTE,
		SUBCH,
		GUIDE,
		MENU,
		ESC,
		FAV,
		ASPECT,
		CAPTION,
		REW,
		PLAY,
		FF,
		PREV,
		STOP,
		NEXT,
		HD,
		REC,
		PREVCH,
		REPEAT
	}
	#endregion

	#region Events
	/// <summary>
	/// Signature of OnMyHDConnected, which is raised once the inbound socket is installed.
	/// </summary>
	public delegate void MyHDConnected(object sender, EventArgs e);
	#endregion

	#region NotConnectedException
	/// <summary>
	/// Thrown by WriteMessage while no connection has been accepted.
	/// </summary>
	public class NotConnectedException : System.ApplicationException
	{
		public NotConnectedException() : base()
		{
		}
	}
	#endregion


	public class Messenger : IDisposable
	{
		private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		protected static ILog Log { get { return _log;	} }

		public event MyHDConnected OnMyHDConnected;

		private StreamWriter _serverStreamWriter = null;
		private Socket _serverSocket = null;
		private NetworkStream _serverSocketStream = null;

		private Listener _listener;


		public Messenger(int postMessageDelayMilliseconds)
		{
			_waitAfterMessage = postMessageDelayMilliseconds;
		}

		public bool Connected
		{
			get { return _serverSocket != null; }
		}

		// The Messenger object should be prepared to receive one server socket instance.  Until
		// that time, any attempts to send messages to the SageTV MyHD filter should
		// result in a NotConnectedException being thrown.
		internal Socket Socket
		{
			// The handler runs synchronously on the listener thread after the writer exists, so a
			// handler may send at once.
			set
			{
				using (MethodLogContext mcLog = new MethodLogContext(Log, MethodBase.GetCurrentMethod().Name))
				{
					_serverSocket = value;
					
					_serverSocketStream = new NetworkStream(_serverSocket);
					_serverStreamWriter = new StreamWriter(_serverSocketStream);

					if (OnMyHDConnected != null)
					{
						Log.Debug("Raising OnMyHDConnected event.");
						OnMyHDConnected(this, new EventArgs());
					}
				}
			}
		}

		public void BeginListening()
		{
			using (MethodLogContext mcLog = new MethodLogContext(Log, MethodBase.GetCurrentMethod().Name))
			{
				// Binds every local IPv4 interface on the fixed port 8765.
				_listener = new Listener(this, new IPEndPoint(IPAddress.Any, 8765));

				// Accept blocks, so it runs on its own thread and BeginListening returns at once.
				Thread serverThread = new Thread(new ThreadStart(_listener.AcceptConnection));
				serverThread.Start();
			}
		}

		#region Listener

		public class Listener 
		{
			private IPEndPoint _endpoint = null;
			private Messenger _messenger = null;

			public Listener(Messenger messenger, IPEndPoint endpoint)
			{
				_endpoint = endpoint;
				_messenger = messenger;
			}

			public void AcceptConnection() 
			{
				using (MethodLogContext mcLog = new MethodLogContext(Messenger.Log, MethodBase.GetCurrentMethod().Name))
				{
					Socket passiveSocket = new Socket(AddressFamily.InterNetwork,SocketType.Stream, ProtocolType.Tcp);
					passiveSocket.Bind(_endpoint);
					passiveSocket.Blocking = true;
					passiveSocket.Listen(-1);

					// The passive socket is closed once the one connection is accepted.
					Socket activeSocket = passiveSocket.Accept();  // blocking call
					// The passive socket is closed right after the first Accept, so only that one
					// connection is ever taken and no later connection is accepted.
					passiveSocket.Close();
					_messenger.Socket = activeSocket;
				}
			}
		}
		#endregion

		private int _waitAfterMessage;
		public int WaitAfterMessage
		{
			get { return _waitAfterMessage; }
			set { _waitAfterMessage = value; }
		}

		/// <summary>
		/// Blocks the calling thread; Controller also uses it for its pre-record, post-record and
		/// post-stop delays.
		/// </summary>
		public void Pause(int milliseconds)
		{
			Log.DebugFormat("Pausing for {0} milliseconds.", milliseconds);
			Thread.Sleep(milliseconds);
		}

		private void WriteMessage(string message)
		{
			if (_serverStreamWriter == null)
			{
				throw new NotConnectedException();
			}

			_serverStreamWriter.WriteLine(message);
			// Flush sends each line at once instead of leaving it in the StreamWriter buffer.
			_serverStreamWriter.Flush();
		}

		public void SendMessage(MessageCode messageCode)
		{
			using (MethodLogContext mcLog = new MethodLogContext(Log, MethodBase.GetCurrentMethod().Name))
			{
				string command = messageCode.ToString();
				string code = null;

				// The default branch is reached only by a MessageCode value outside the named
				// members, such as one cast from an integer.
				switch(command)
				{
					case "POWER":   code = "FF00CF30"; break;
					case "INPUT":   code = "FE01CF30"; break;
					case "NUM1":    code = "FD02CF30"; break;
					case "NUM2":    code = "FC03CF30"; break;
					case "NUM3":    code = "FB04CF30"; break;
					case "NUM4":    code = "FA05CF30"; break;
					case "NUM5":    code = "F906CF30"; break;
					case "NUM6":    code = "F807CF30"; break;
					case "NUM7":    code = "F708CF30"; break;
					case "NUM8":    code = "F609CF30"; break;
					case "NUM9":    code = "EF10CF30"; break;
					case "NUM0":    code = "EE11CF30"; break;
					case "CHUP":    code = "ED12CF30"; break;
					case "VOLDOWN": code = "EC13CF30"; break;
					case "OKINFO":  code = "EB14CF30"; break;
					case "VOLUP":   code = "EA15CF30"; break;
					case "CHDOWN":  code = "E916CF30"; break;
					case "AUDIO":   code = "E817CF30"; break;
					case "MUTE":    code = "E718CF30"; break;
					case "SUBCH":   code = "E619CF30"; break;
					case "GUIDE":   code = "DF20CF30"; break;
					case "MENU":    code = "DE21CF30"; break;
					case "ESC":     code = "DD22CF30"; break;
					case "FAV":     code = "DC23CF30"; break;
					case "ASPECT":  code = "DB24CF30"; break;
					case "CAPTION": code = "DA25CF30"; break;
					case "REW":     code = "D926CF30"; break;
					case "PLAY":    code = "D827CF30"; break;
					case "FF":      code = "D728CF30"; break;
					case "PREV":    code = "D629CF30"; break;
					case "STOP":    code = "CF30CF30"; break;
					case "NEXT":    code = "CE31CF30"; break;
					case "HD":      code = "CD32CF30"; break;
					case "REC":     code = "CC33CF30"; break;
					case "PREVCH":  code = "00000000"; break;
					case "REPEAT":  code = "00000001"; break;

					default: 
					{
						Log.Error("Unknown MyHD Command: " + command);
						throw new UnknownMyHDCommand();
					}
				}

				// Each line is the code, "00", the member name and "MIT", separated by spaces, so
				// STOP is written as "CF30CF30 00 STOP MIT".
				WriteMessage(string.Format("{0} 00 {1} MIT", code, command));
				Log.Debug(command);
				// The wait follows every message. With a 500 ms delay, tuning channel 12 (STOP,
				// NUM1, NUM2, OKINFO) spends 2000 ms here before the pre-record pause.
				Pause(WaitAfterMessage);
			}
		}

		#region IDisposable Members

		public void Dispose()
		{
			try
			{
				_serverStreamWriter.Close();
				if (_serverSocketStream != null)
				{
					_serverSocketStream.Close();
				}
				_serverSocket.Close();

			}
			catch(Exception e)
			{
				// Errors while closing are logged with their message and then rethrown to the
				// caller.
				Log.Error(string.Format("While disposing of Messenger, encountered exception: {0}", e.Message));

				throw;
			}
		}
		#endregion
	}
}
