using System;
using System.Linq;
using System.Text;

using System.Net;
using System.Net.Sockets;

namespace valneDor
{
    /* Stops a local jetty server using a 'clean' shutdown: the stop key and
     * the 'stop' command are sent to the stop port, then the reply is awaited
     * until jetty reports 'Stopped'.
     */

    internal class JettyStopTask
    {
        private const string ssIntfDisplayName = "jettystoptask";
        private const bool ssIntfEnabled = true;

        private IMsiLogger logger;
        public JettyStopTask(IMsiLogger logger)
        {
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }
            this.logger = logger;
        }

        /// <summary>
        /// Outcome of StopJetty. UnexpectedError is the starting value and stays unless a Stopped
        /// reply or a refused connection is seen.
        /// </summary>
        public enum StopJettyResult { 
            UnexpectedError,
            StopNotNeededJettyRunning,
            JettyStopped
        }

        public StopJettyResult StopJetty(int stopPort, String stopKey, int stopWait)
        {
            // The stop key is logged as **** so the key itself never reaches the log.
            WriteLineIf(ssIntfEnabled, string.Format("[{0}]|+StopJetty|{1}|{2}|{3}|{4}", ssIntfDisplayName, DateTime.Now.ToString("o"), "****", stopPort, stopWait));

            var stopResult = StopJettyResult.UnexpectedError;

            try
            {
                byte[] addr = new byte[] { 127, 0, 0, 1 };
                IPEndPoint endPoint = new IPEndPoint(new IPAddress(addr), stopPort);

                using (var socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
                {
                    // stopWait is in seconds, so 10 gives a 10000 ms receive timeout. With zero or
                    // less, no timeout is set and no reply is read, so the result stays
                    // UnexpectedError even though the command was sent.
                    if (stopWait > 0)
                    {
                        socket.ReceiveTimeout = stopWait * 1000;
                    }
                    try
                    {
                        socket.Connect(endPoint);
                        // Key and command go out as two CRLF-terminated ASCII lines in a single
                        // send.
                        socket.Send(System.Text.Encoding.ASCII.GetBytes(stopKey + "\r\nstop\r\n"));
                        if (stopWait > 0)
                        {
                            WriteLineIf(ssIntfEnabled, "Waiting" + (stopWait > 0 ? " " + stopWait + "sec" : "") + " for jetty to stop");
                            byte[] data = new byte[1];
                            StringBuilder resp = new StringBuilder();
                            // Receive returns 0 when the peer closes the connection. A timeout
                            // instead throws a SocketException, which reaches the outer catch and
                            // is logged as unexpected.
                            while (0 < socket.Receive(data))
                            {
                                char ch = (char)data[0];
                                WriteLineIf(ssIntfEnabled, "received char :" + ch);
                                resp.Append(ch);
                                WriteLineIf(ssIntfEnabled, "response :" + resp);
                                // The whole accumulated reply must equal "Stopped" exactly, so any
                                // other byte received first keeps it from ever matching.
                                if ("Stopped".Equals(resp.ToString()))
                                {
                                    WriteLineIf(ssIntfEnabled, "jetty reported Stopped signal");
                                    stopResult = StopJettyResult.JettyStopped;
                                    break;
                                }
                            }
                            WriteLineIf(ssIntfEnabled, "exiting while");
                        }
                    }
                    finally
                    {
                        socket.Close();
                    }
                }
            }
            catch (SocketException se)
            {
                // 10061 is the Winsock connection-refused code, meaning nothing is listening on
                // the stop port.
                if (se.ErrorCode == 10061)
                {
                    stopResult = StopJettyResult.StopNotNeededJettyRunning;
                    WriteLineIf(ssIntfEnabled, string.Format("Jetty not running! {0}", se.ErrorCode));
                    WriteLineIf(ssIntfEnabled, string.Format("socket exception for debug :{0}", se));
                }
                else
                {
                    WriteLineIf(ssIntfEnabled, string.Format("[{0}]|unexpected SocketException|{1}|{2}", ssIntfDisplayName, DateTime.Now.ToString("o"), se));
                }
            }
            catch (Exception e)
            {
                WriteLineIf(ssIntfEnabled, string.Format("[{0}]|unexpected Exception|{1}|{2}", ssIntfDisplayName, DateTime.Now.ToString("o"), e));
            }
            WriteLineIf(ssIntfEnabled, string.Format("[{0}]|-StopJetty|{1}|{2}", ssIntfDisplayName, DateTime.Now.ToString("o"), stopResult));
            return stopResult;
        }


        private void WriteLine(string line)
        {
            this.logger.Log(line);
        }

        private void WriteLineIf(bool enabled, string line)
        {
            if (enabled)
            {
                this.logger.Log(line);
            }
        }
    }
}
