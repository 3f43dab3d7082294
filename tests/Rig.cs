using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The tests share the working directory (the serial ports are relative to it), so they run one at
// a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A temporary working directory with the programs a test starts in it: socat for the serial
/// lines, the X10 interface stand-in, the bus end of the Falcon stand-in, and the services.
/// </summary>
public sealed class Rig : IDisposable
{
	public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
	public readonly string Dir = Path.Combine(Path.GetTempPath(), "sollanor-" + Guid.NewGuid().ToString("N"));
	private readonly List<Program> programs = new List<Program>();
	private readonly string oldDir = Environment.CurrentDirectory;

	public Rig()
	{
		Directory.CreateDirectory(Dir);
		Environment.CurrentDirectory = Dir;
	}

	/// <summary>A serial line from COM{port} to X10, where the interface sits.</summary>
	public void X10Line(int port)
	{
		Start("socat", "pty,link=COM" + port + ",raw,echo=0 pty,link=X10,raw,echo=0", "X10");
	}

	/// <summary>The X10 interface stand-in at the far end of COM{port}.</summary>
	public Program X10Interface(int port)
	{
		X10Line(port);
		Program program = Start("mono", Path.Combine(Bin, "X10Interface.exe") + " X10", null);
		program.Expect("X10 interface on X10");
		return program;
	}

	/// <summary>The Falcon stand-in's bus end: what is written to COM{port} is read from it.</summary>
	public Program BusEnd(int port)
	{
		return Start("socat", "pty,link=COM" + port + ",raw,echo=0 STDIO", "COM" + port);
	}

	/// <summary>
	/// Starts a service under mono-service with its settings in a registry of its own, and
	/// waits until it listens on its remoting port.
	/// </summary>
	public Program Service(string exe, string key, int remotingPort, string serialName, int serialPort)
	{
		string keyDir = KeyDir(key);
		Directory.CreateDirectory(keyDir);
		File.WriteAllText(Path.Combine(keyDir, "values.xml"), "<values>\n<value name=\"" + serialName + "\"\ntype=\"int\">"
			+ serialPort + "</value>\n<value name=\"remoting_port\"\ntype=\"int\">" + remotingPort + "</value>\n</values>\n");
		Program service = Start("mono-service", "--no-daemon -d:" + Dir + " -l:" + Path.Combine(Dir, "service.lock") + " " + Path.Combine(Bin, exe), null);
		for (int i = 0; i < 100; i++)
		{
			try
			{
				new TcpClient("127.0.0.1", remotingPort).Close();
				return service;
			}
			catch (SocketException)
			{
				Thread.Sleep(100);
			}
		}
		throw new Exception(exe + " does not listen on " + remotingPort);
	}

	public string Settings(string key)
	{
		return File.ReadAllText(Path.Combine(KeyDir(key), "values.xml"));
	}

	/// <summary>Where Mono keeps a key of Registry.LocalMachine under MONO_REGISTRY_PATH.</summary>
	public string KeyDir(string key)
	{
		return Path.Combine(Dir, "registry/LocalMachine/software/sollanor/" + key.ToLower());
	}

	/// <summary>The next event a handler added, within ten seconds.</summary>
	public static string Take(BlockingCollection<string> events)
	{
		string raised;
		Assert.True(events.TryTake(out raised, 10000), "no event");
		return raised;
	}

	public static int FreePort()
	{
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	private Program Start(string file, string arguments, string waitFor)
	{
		ProcessStartInfo info = new ProcessStartInfo(file, arguments);
		info.WorkingDirectory = Dir;
		info.UseShellExecute = false;
		info.RedirectStandardInput = true;
		info.RedirectStandardOutput = true;
		info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry");
		Program program = new Program(Process.Start(info));
		programs.Add(program);
		for (int i = 0; waitFor != null && !File.Exists(Path.Combine(Dir, waitFor)); i++)
		{
			Assert.True(i < 100, file + " made no " + waitFor);
			Thread.Sleep(50);
		}
		return program;
	}

	/// <summary>Stops a program as the system stops a service, with SIGTERM.</summary>
	public static void Terminate(Program program)
	{
		Process.Start("kill", program.Process.Id.ToString()).WaitForExit();
		Assert.True(program.Process.WaitForExit(10000), "the program did not stop");
	}

	public void Dispose()
	{
		Environment.CurrentDirectory = oldDir;
		programs.Reverse();
		foreach (Program program in programs)
		{
			if (program.Process.HasExited)
				continue;
			Process.Start("kill", program.Process.Id.ToString()).WaitForExit();
			if (!program.Process.WaitForExit(10000))
				program.Process.Kill();
		}
		Directory.Delete(Dir, true);
	}

	/// <summary>A started program: lines to its standard input, and its output a line at a time.</summary>
	public sealed class Program
	{
		public readonly Process Process;
		private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

		public Program(Process process)
		{
			Process = process;
			if (process.StartInfo.RedirectStandardOutput)
			{
				process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
				process.BeginOutputReadLine();
			}
		}

		public void Type(string line)
		{
			Process.StandardInput.Write(line + "\n");
			Process.StandardInput.Flush();
		}

		/// <summary>The next line of output, which must be the one given.</summary>
		public void Expect(string line)
		{
			Assert.Equal(line, Next());
		}

		public string Next()
		{
			string line;
			Assert.True(lines.TryTake(out line, 10000), "no output");
			return line;
		}

		public void ExpectSilence()
		{
			string line;
			Assert.False(lines.TryTake(out line, 1000), "unexpected output: " + line);
		}
	}
}
