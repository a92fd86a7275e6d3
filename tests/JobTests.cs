/*
 * Runs the built encoder as a child process and drives it over a line-based TCP protocol on
 * loopback, as the recording server would. The constructor reads the program's config for the
 * port, expected version and first channel mapping, starts the program from the directory holding
 * stubs/, and retries connecting until it listens. Tests send one command line through Send, read
 * one reply line, then check files in a fresh temporary folder. Dispose ends the program through
 * EndProgram, kills it if that times out, and deletes the folder.
 */
namespace com.soldanix.tests
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using System.Threading;
	using System.Xml;

	using Xunit;

	/// <summary>
	/// Each test starts the built program under mono from the repository root, with its shipped
	/// App.config and the stand-ins in stubs/, and talks to it as the recording server does. Port
	/// 8765 allows one program at a time, so the job tests stay in this one class.
	/// </summary>
	public class JobTests : IDisposable
	{
		/// <summary>
		/// Bounds every wait: WaitFor polling and each of the two waits in EndProgram.
		/// </summary>
		private const int TimeoutMilliseconds = 30000;

		private static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

		/// <summary>
		/// A GUID-named folder per test instance keeps each test's files apart; Dispose deletes it
		/// recursively.
		/// </summary>
		private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		private readonly XmlElement _settings;
		private readonly XmlElement _mappedChannel;
		private readonly StringBuilder _output = new StringBuilder();
		/// <summary>
		/// Set once the output stream ends, which EndProgram waits for.
		/// </summary>
		private readonly ManualResetEvent _outputEnded = new ManualResetEvent(false);
		private readonly Process _program;
		private TcpClient _client;
		private StreamReader _reader;
		private StreamWriter _writer;

		public JobTests()
		{
			Directory.CreateDirectory(_folder);
			string exe = Path.Combine(BaseDirectory, "com.soldanix.myHD.encoding.exe");
			XmlDocument config = new XmlDocument();
			config.Load(exe + ".config");
			// The MyHDEncoder element supplies port and sageVersion; its first ChannelMap/Channel
			// pairs a sage channel with a myhd channel.
			_settings = (XmlElement) config.SelectSingleNode("/configuration/MyHDEncoder");
			_mappedChannel = (XmlElement) _settings.SelectSingleNode("ChannelMap/Channel");

			string root = BaseDirectory;
			// Climbs parent directories from the build output until one contains stubs, which
			// becomes the program's working directory.
			while (!Directory.Exists(Path.Combine(root, "stubs")))
			{
				// Trimming a trailing separator makes GetDirectoryName return the parent:
				// "/repo/bin/" becomes "/repo/bin", then "/repo".
				root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
			}

			// Quoting keeps an exe path with spaces as one argument to mono.
			ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\"");
			psi.WorkingDirectory = root;
			psi.UseShellExecute = false;
			// Redirected input lets EndProgram close it, which ends the program's
			// Console.ReadLine.
			psi.RedirectStandardInput = true;
			psi.RedirectStandardOutput = true;
			_program = Process.Start(psi);
			// The tuner stand-in inherits the program's output, so its end means both have exited.
			_program.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
			{
				if (e.Data == null)
				{
					_outputEnded.Set();
				}
				else
				{
					// Locked because this handler runs on another thread while tests read Output.
					lock (_output) { _output.AppendLine(e.Data); }
				}
			};
			_program.BeginOutputReadLine();

			WaitFor(delegate
			{
				// Fails at once with the captured output if the program died before listening,
				// instead of waiting out the timeout.
				Assert.False(_program.HasExited, Output);
				try
				{
					// A fresh client each attempt; a refused connection returns false so WaitFor
					// retries every 50 ms.
					_client = new TcpClient();
					_client.Connect(IPAddress.Loopback, int.Parse(_settings.GetAttribute("port")));
					return true;
				}
				catch (SocketException)
				{
					return false;
				}
			});
			_reader = new StreamReader(_client.GetStream());
			_writer = new StreamWriter(_client.GetStream());
		}

		private string Output { get { lock (_output) { return _output.ToString(); } } }

		private static void WaitFor(Func<bool> condition)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!condition())
			{
				// Checked only after a failed condition, so a condition true on its first call
				// never times out.
				Assert.True(watch.ElapsedMilliseconds < TimeoutMilliseconds, "Timed out.");
				Thread.Sleep(50);
			}
		}

		private string Send(string command)
		{
			_writer.WriteLine(command);
			// StreamWriter buffers, so without Flush the command stays unsent and ReadLine blocks.
			_writer.Flush();
			return _reader.ReadLine();
		}

		private string Record(string name)
		{
			string file = Path.Combine(_folder, name);
			// START takes pipe-separated fields: a word, the mapped sage channel, a duration in
			// milliseconds (3600000 is one hour), the target file and a final word.
			Assert.Equal("OK", Send("START tv|" + _mappedChannel.GetAttribute("sage") + "|3600000|" + file + "|Great"));
			Assert.True(File.Exists(file), Output);
			return file;
		}

		private static void AssertRecordedFrom(string channel, string file)
		{
			// An empty file passes vacuously, so callers first wait for the file to grow.
			Assert.All(File.ReadAllLines(file), line => Assert.Equal("channel " + channel, line));
		}

		/// <summary>
		/// Ends the program as a user does: the recording server disconnects, then standard input ends.
		/// </summary>
		private bool EndProgram()
		{
			_client.Close();
			_program.StandardInput.Close();
			return _program.WaitForExit(TimeoutMilliseconds) && _outputEnded.WaitOne(TimeoutMilliseconds);
		}

		public void Dispose()
		{
			// Kill runs only when the program is still running and EndProgram timed out.
			if (!_program.HasExited && !EndProgram())
			{
				_program.Kill();
			}
			Directory.Delete(_folder, true);
		}

		[Fact]
		public void StartAnswersTheConfiguredVersion()
		{
			Assert.Equal(_settings.GetAttribute("sageVersion"), Send("VERSION"));
		}

		[Fact]
		public void RecordLinksTheMappedTunerChannelToTheAskedFile()
		{
			string file = Record("show.mpg");
			long size = new FileInfo(file).Length;
			// Growth shows the recording is being written, not merely created.
			WaitFor(() => new FileInfo(file).Length > size);
			AssertRecordedFrom(_mappedChannel.GetAttribute("myhd"), file);

			string buffer = Path.Combine(_folder, "buffer.mpg");
			Assert.Equal("OK", Send("BUFFER tv|" + _mappedChannel.GetAttribute("sage") + "|1000000|" + buffer + "|Great"));
			Assert.True(File.Exists(buffer));
		}

		[Fact]
		public void SwitchMovesTheRecordingAndLeavesTheEarlierFile()
		{
			string first = Record("first.mpg");
			string second = Path.Combine(_folder, "second.mpg");
			// Channel 94 has no ChannelMap entry, so the tuner is keyed with 9 and 4 themselves.
			Assert.Equal("OK", Send("SWITCH 94|" + second));
			string recorded = File.ReadAllText(first);
			long size = new FileInfo(second).Length;
			WaitFor(() => new FileInfo(second).Length > size);
			Assert.Equal(recorded, File.ReadAllText(first));
			AssertRecordedFrom(_mappedChannel.GetAttribute("myhd"), first);
			AssertRecordedFrom("94", second);

			string third = Path.Combine(_folder, "third.mpg");
			Assert.Equal("OK", Send("BUFFER_SWITCH 9|" + third));
			Assert.True(File.Exists(third));
		}

		[Fact]
		public void StopRemovesTheTunerFileAndKeepsTheRecording()
		{
			string file = Record("show.mpg");
			Assert.Equal("OK", Send("STOP"));
			// After STOP the myhd subfolder of the test folder must be empty.
			Assert.Empty(Directory.GetFiles(Path.Combine(_folder, "myhd")));
			Assert.NotEqual(0, new FileInfo(file).Length);
			Assert.Equal("0", Send("GET_SIZE"));
		}

		[Fact]
		public void SizesAnswerTheGrowingRecordingAndTheAskedFile()
		{
			string file = Record("show.mpg");
			long size = long.Parse(Send("GET_SIZE"));
			WaitFor(() => new FileInfo(file).Length > size);
			long grown = new FileInfo(file).Length;
			// The file keeps growing between reads, so the reported size only has to fall between
			// the size seen before the call and the size read after it.
			Assert.InRange(long.Parse(Send("GET_SIZE")), grown, new FileInfo(file).Length);

			Assert.Equal("OK", Send("STOP"));
			Assert.Equal(new FileInfo(file).Length.ToString(), Send("GET_FILE_SIZE " + file));
		}

		[Fact]
		public void PlainRepliesAndFailedCommandsKeepServing()
		{
			Assert.Equal("OK", Send("NOOP"));
			Assert.Equal("OK", Send("TUNE 2"));
			Assert.Equal("OK", Send("AUTOTUNE 2"));
			// An empty reply marks a failed command; RECORD and a START with channel "two" fail,
			// and the NOOP after them shows the connection still serves.
			Assert.Equal("", Send("RECORD 2"));
			Assert.Equal("", Send("START tv|two|3600000|" + Path.Combine(_folder, "show.mpg") + "|Great"));
			Assert.Equal("OK", Send("NOOP"));
		}

		[Fact]
		public void EndOfInputPowersOffTheTunerAndEndsTheProgram()
		{
			Record("show.mpg");
			Assert.True(EndProgram(), Output);
			Assert.Contains("myhd: powered off", Output);
		}
	}
}
