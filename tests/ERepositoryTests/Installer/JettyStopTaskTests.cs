/*
 * Checks JettyStopTask.StopJetty against a loopback JettyListener that records the bytes it is
 * sent and then either answers or hangs up. Each listener takes a free port chosen by passing 0.
 * The task logs into a Session over a plain dictionary, so the tests can check that the key never
 * appears in the log.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Deployment.WindowsInstaller;
using valneDor;
using Xunit;

namespace ERepositoryTests.Installer
{
	/// <summary>
	/// A Jetty stop port on loopback: takes one connection, reads the key and "stop" lines, then
	/// answers the given text and closes, or closes without answering (answer null).
	/// </summary>
	internal sealed class JettyListener : IDisposable
	{
		private readonly TcpListener _listener;
		private readonly Task<string> _session;

		public JettyListener(int port, string answer)
		{
			_listener = new TcpListener(IPAddress.Loopback, port);
			_listener.Start();
			// Accepting runs on a background task, so the constructor returns while the listener
			// waits; Received joins the task.
			_session = Task.Run(() =>
			{
				using (TcpClient client = _listener.AcceptTcpClient())
				{
					NetworkStream stream = client.GetStream();
					var received = new StringBuilder();
					int b;
					while (!received.ToString().EndsWith("stop\r\n") && (b = stream.ReadByte()) >= 0) received.Append((char)b);
					if (answer != null)
					{
						byte[] bytes = Encoding.ASCII.GetBytes(answer);
						stream.Write(bytes, 0, bytes.Length);
					}
					return received.ToString();
				}
			});
		}

		public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

		/// <summary>
		/// Waits at most 20 seconds, so a client that never connects gives "(no connection)"
		/// instead of hanging the test.
		/// </summary>
		public string Received() => _session.Wait(TimeSpan.FromSeconds(20)) ? _session.Result : "(no connection)";

		/// <summary>
		/// Stopping the listener lets a test end even if no connection was accepted.
		/// </summary>
		public void Dispose() => _listener.Stop();
	}

	public class JettyStopTaskTests
	{
		private readonly StringBuilder _log = new StringBuilder();

		/// <summary>
		/// Passes the key "KEY" and 10 as the last argument.
		/// </summary>
		private JettyStopTask.StopJettyResult Stop(int port) =>
			new JettyStopTask(new MsiLoggerAdaptor(new Session(new Dictionary<string, string>(), line => _log.AppendLine(line)))).StopJetty(port, "KEY", 10);

		[Theory]
		[InlineData("Stopped\r\n", "JettyStopped")]
		[InlineData(null, "UnexpectedError")]
		public void AnswerOfTheStopPort(string answer, string expected)
		{
			// Port 0 lets the OS choose a free port, which is read back through Port.
			using (var jetty = new JettyListener(0, answer))
			{
				Assert.Equal(expected, Stop(jetty.Port).ToString());
				Assert.Equal("KEY\r\nstop\r\n", jetty.Received());
			}
			Assert.DoesNotContain("KEY", _log.ToString());
		}

		[Fact]
		public void NoListenerMeansNoStopNeeded()
		{
			// A port that was bound and then released has nothing listening on it, which StopJetty
			// must report as StopNotNeededJettyRunning.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();

			Assert.Equal(JettyStopTask.StopJettyResult.StopNotNeededJettyRunning, Stop(port));
		}
	}
}
