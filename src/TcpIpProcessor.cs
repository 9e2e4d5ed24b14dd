using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;

namespace S2309_DATA_PANEL
{
    /// <summary>
    /// Remote control server. Each request is a text line ending in \n, answered by one line, or a
    /// 75-byte binary frame starting with 0xA5, answered by the first interface that takes it.
    /// Every client is served on its own background thread.
    /// </summary>
    public class TcpIpProcessor
    {
        const int FRAME_SIZE = 75;
        const byte FRAME_MARKER = 0xA5;

        private TcpListener Listener;
        private Thread ListenerThread;
        private int ClientsCount = 0;

        /// <summary>
        /// Listens on all addresses at the given port; a port that cannot be opened is reported
        /// and the program runs on without remote control.
        /// </summary>
        public void StartTcpIpServer(int port)
        {
            try
            {
                Listener = new TcpListener(IPAddress.Any, port);
                Listener.Start();

                ListenerThread = new Thread(AcceptClients);
                ListenerThread.IsBackground = true;
                ListenerThread.Start();
            }
            catch (Exception e)
            {
                MessageBox.Show("unable to open the remote control port " + port.ToString() + "\n" + e.Message);
            }
        }

        private void AcceptClients()
        {
            try
            {
                while (true)
                {
                    TcpClient client = Listener.AcceptTcpClient();
                    Thread clientThread = new Thread(() => ServeClient(client));
                    clientThread.IsBackground = true;
                    clientThread.Start();
                }
            }
            catch
            {
                // the listener was stopped
            }
        }

        private void ServeClient(TcpClient client)
        {
            ShowClientsCount(Interlocked.Increment(ref ClientsCount));
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    List<byte> line = new List<byte>();
                    int b;
                    while ((b = stream.ReadByte()) != -1)
                    {
                        if (line.Count == 0 && b == FRAME_MARKER)
                        {
                            byte[] frame = new byte[FRAME_SIZE];
                            frame[0] = FRAME_MARKER;
                            int count = 1;
                            while (count < FRAME_SIZE)
                            {
                                int read = stream.Read(frame, count, FRAME_SIZE - count);
                                if (read == 0)
                                    return;
                                count += read;
                            }
                            byte[] answer = AnswerFrame(frame);
                            if (answer != null)
                                stream.Write(answer, 0, answer.Length);
                        }
                        else if (b == '\n')
                        {
                            string request = Encoding.UTF8.GetString(line.ToArray());
                            line.Clear();
                            if (request.EndsWith("\r"))
                                request = request.Substring(0, request.Length - 1);
                            byte[] reply = Encoding.UTF8.GetBytes((AnswerCommand(request) ?? "") + "\n");
                            stream.Write(reply, 0, reply.Length);
                        }
                        else
                        {
                            line.Add((byte)b);
                        }
                    }
                }
            }
            catch
            {
                // a client that fails ends only its own thread
            }
            finally
            {
                ShowClientsCount(Interlocked.Decrement(ref ClientsCount));
            }
        }

        /// <summary>
        /// "NAME:command" goes to the first connected interface whose Handle or SerialNumber is
        /// NAME; any other line runs against the App, e.g. "GetWknString('ABC_DEF')".
        /// </summary>
        private string AnswerCommand(string request)
        {
            int colon = request.IndexOf(':');
            if (colon > 0)
            {
                string name = request.Substring(0, colon).Trim();
                S2309_Interface target = App.S2309.Interfaces.ToList().FirstOrDefault(pred => pred.Handle == name || pred.SerialNumber == name);
                if (target != null)
                    return target.Command(request.Substring(colon + 1));
            }
            return Utilities.Command(typeof(App), App.S2309, request);
        }

        private byte[] AnswerFrame(byte[] frame)
        {
            foreach (S2309_Interface intf in App.S2309.Interfaces.ToList())
            {
                byte[] answer = intf.Frame(frame);
                if (answer != null)
                    return answer;
            }
            return null;
        }

        private void ShowClientsCount(int count)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                ((MainWindow)Application.Current.MainWindow).ClientsCountLabel.Content = "clients: " + count.ToString();
            }));
        }
    }
}
