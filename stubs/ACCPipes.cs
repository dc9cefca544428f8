// Stand-in for ACCPipes, the named pipes on which the main UI sends messages to the background
// plug-ins. Each message is one line: an integer on the Checkup_SMART pipe, a Commands name on the
// others. Every PipeServer that listens on a name in this process receives each message.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Alririo.CareCenter.ACCUtilities;

namespace ACCPipes
{
    public static class PipeDef
    {
        public const string _ACCPipeName_Checkup_SMART = "ACC_Checkup_SMART";
        public const string _ACCPipeName_SystemHealthMonitor = "ACC_SystemHealthMonitor";
    }

    public enum Commands
    {
        enClickRefreshButton
    }

    public class TransferData
    {
        public Commands Command;
    }

    public delegate void DelegateMessage_Checkup_SMART(int message);

    public delegate void DelegateMessage_UI_To_BG(TransferData data);

    public class PipeServer
    {
        public enum PipeServerType
        {
            UI_To_BG,
            Checkup_SMART
        }

        // The servers listening on each pipe name; one thread a name accepts the clients.
        private static readonly Dictionary<string, List<PipeServer>> s_listeners = new Dictionary<string, List<PipeServer>>();

        private readonly PipeServerType m_type;

        public event DelegateMessage_Checkup_SMART PipeMessage_Checkup_SMART;

        public event DelegateMessage_UI_To_BG PipeMessage_UI_To_BG;

        public PipeServer() : this(PipeServerType.UI_To_BG)
        {
        }

        public PipeServer(PipeServerType type)
        {
            m_type = type;
        }

        public void Listen(string pipeName)
        {
            lock (s_listeners)
            {
                List<PipeServer> servers;
                if (!s_listeners.TryGetValue(pipeName, out servers))
                {
                    servers = new List<PipeServer>();
                    s_listeners.Add(pipeName, servers);
                    Thread thread = new Thread(() => Accept(pipeName, servers));
                    thread.IsBackground = true;
                    thread.Start();
                }
                servers.Add(this);
            }
        }

        private static void Accept(string pipeName, List<PipeServer> servers)
        {
            while (true)
            {
                try
                {
                    using (NamedPipeServerStream stream = new NamedPipeServerStream(pipeName, PipeDirection.In))
                    {
                        stream.WaitForConnection();
                        StreamReader reader = new StreamReader(stream);
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            PipeServer[] receivers;
                            lock (s_listeners)
                            {
                                receivers = servers.ToArray();
                            }
                            foreach (PipeServer server in receivers)
                            {
                                server.Receive(line.Trim());
                            }
                        }
                    }
                }
                catch (Exception ex) when (!(ex is ThreadAbortException))
                {
                    LogDebug.Log.e("[PipeServer] " + pipeName + " " + ex.Message);
                    Thread.Sleep(1000);
                }
            }
        }

        private void Receive(string line)
        {
            try
            {
                if (m_type == PipeServerType.Checkup_SMART)
                {
                    PipeMessage_Checkup_SMART?.Invoke(int.Parse(line));
                }
                else
                {
                    TransferData data = new TransferData();
                    data.Command = (Commands)Enum.Parse(typeof(Commands), line);
                    PipeMessage_UI_To_BG?.Invoke(data);
                }
            }
            catch (Exception ex)
            {
                LogDebug.Log.e("[PipeServer] message " + line + ": " + ex);
            }
        }
    }

    public class PipeClient
    {
    }
}
