using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using ClientServer;
using WinChatFormLibrary;
using Xunit;

namespace WinChat.Tests
{
    // One UserFrm on its own UI thread, as node T at this host's address, with neighbour N (127.0.0.2)
    // and, behind N, F (127.0.0.3). Packages are fed to it over UDP; what it sends to port 4570 on
    // this host is seen through a raw socket (the tests run as root).
    public sealed class Node : IDisposable
    {
        public const string Broadcast = "127.255.255.255";
        public UserFrm Form;
        // The UI thread is reached through a control of its own rather than the form's handle.
        private Control uiThread;
        private readonly Thread ui;
        private readonly Socket sniffer = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Udp);
        private readonly List<Sent> sent = new List<Sent>();

        public Node()
        {
            string myIP = Dns.GetHostByName(Dns.GetHostName()).AddressList[0].ToString();
            Directory.CreateDirectory("/Program Files/WinChat");
            File.WriteAllText("/Program Files/WinChat/IPConfigure.txt",
                "<Nodes><T>" + myIP + "</T><N>127.0.0.2</N><F>127.0.0.3</F></Nodes>");
            File.WriteAllText("/Program Files/WinChat/NodeConfigure.txt",
                "<Nodes><T>N;</T><N>T;F;</N><F>N;</F></Nodes>");
            // A control touched from another thread than its own then throws, as under a debugger on Windows.
            Control.CheckForIllegalCrossThreadCalls = true;
            new Thread(Sniff) { IsBackground = true }.Start();

            ManualResetEvent loaded = new ManualResetEvent(false);
            ui = new Thread(() =>
            {
                Form = new UserFrm();
                // before UserFrm_Load copies it, so that nothing is sent off this host
                Find<TextBox>(t => t.Text == "192.168.0.255").Text = Broadcast;
                Form.Load += (s, e) =>
                {
                    uiThread = new Control();
                    uiThread.CreateControl();
                    loaded.Set();
                };
                Application.Run(Form);
            }) { IsBackground = true };
            ui.Start();
            Assert.True(loaded.WaitOne(30000), "form not loaded");
            Thread.Sleep(300);
        }

        // Lets the handlers finish first, and waits until the form's receiving thread has ended,
        // so that no thread of this form touches controls while the next form is made.
        public void Close()
        {
            Thread alive = (Thread)typeof(UserFrm).GetField("AliveThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
            Thread.Sleep(200);
            Do(() => { uiThread.Dispose(); Form.Close(); });
            ui.Join(10000);
            alive.Join(10000);
        }

        public void Dispose()
        {
            if (ui.IsAlive) Close();
            sniffer.Close();
        }

        public T On<T>(Func<T> read)
        {
            if (!uiThread.InvokeRequired) return read();
            IAsyncResult call = uiThread.BeginInvoke(read);
            Assert.True(call.AsyncWaitHandle.WaitOne(10000), "UI thread does not answer");
            return (T)uiThread.EndInvoke(call);
        }

        public void Do(Action act) { On(() => { act(); return true; }); }

        public T Find<T>(Func<T, bool> match) where T : Control
        {
            return All(Form).OfType<T>().FirstOrDefault(match);
        }

        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control child in All(c)) yield return child;
            }
        }

        public void Click(string text) { Do(() => Find<Button>(b => b.Text == text).PerformClick()); }

        // Types the address into Broadcasting Address and presses Start.
        public void Start(string address)
        {
            Do(() => Find<TextBox>(b => b.Text == Broadcast).Text = address);
            Click("Start");
        }

        public Control ChatPanel { get { return Find<Button>(b => b.Text == "SEND!").Parent; } }

        // panelChat holds, in this order: btnExit2, typedMessage, hostNameTextBox, ChatTextBox, ...
        public TextBox ChatBox(int index) { return (TextBox)ChatPanel.Controls[index]; }

        // panelMessageBox, shown at Top 20, holds panel1: ..., btnNo, btnYes, lblQuestion
        public bool Asking(string question)
        {
            return WaitFor(() => Find<Button>(b => b.Text == "Yes").Parent.Parent.Top == 20 &&
                Find<Button>(b => b.Text == "Yes").Parent.Controls[4].Text == question);
        }

        public bool WaitFor(Func<bool> condition, int ms = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!On(condition))
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public void Feed(string type, params string[] namesAndValues)
        {
            new TcpUdpClient().sendAliveNotify("127.0.0.1", Package(type, namesAndValues));
        }

        public static string Package(string type, params string[] namesAndValues)
        {
            StringBuilder xml = new StringBuilder("<Package><Type>" + type + "</Type>");
            for (int i = 0; i < namesAndValues.Length; i += 2)
                xml.Append("<" + namesAndValues[i] + ">" + namesAndValues[i + 1] + "</" + namesAndValues[i] + ">");
            return xml.Append("</Package>").ToString();
        }

        public class Sent
        {
            public string To;
            public XmlElement Package;
            public string this[string name] { get { return Package[name].InnerText; } }
        }

        // Packages of this type that T itself sent (its CID), in order.
        public List<Sent> SentBy(string type)
        {
            lock (sent) return sent.Where(s => s["Type"] == type && s["CID"] == "T").ToList();
        }

        public Sent WaitSent(string type, Func<Sent, bool> match = null)
        {
            Sent found = null;
            DateTime end = DateTime.Now.AddSeconds(5);
            while ((found = SentBy(type).FirstOrDefault(match ?? (s => true))) == null && DateTime.Now < end)
                Thread.Sleep(20);
            Assert.True(found != null, "no " + type + " package sent");
            return found;
        }

        private void Sniff()
        {
            byte[] buffer = new byte[2048];
            try
            {
                while (true)
                {
                    int n = sniffer.Receive(buffer);
                    int header = (buffer[0] & 0x0f) * 4;
                    if ((buffer[header + 2] << 8 | buffer[header + 3]) != ClientServerConstants.UDPALIVENOTIFYPORT) continue;
                    XmlDocument xml = new XmlDocument();
                    try { xml.LoadXml(Encoding.ASCII.GetString(buffer, header + 8, n - header - 8)); }
                    catch (XmlException) { continue; }
                    Sent s = new Sent { To = new IPAddress(new[] { buffer[16], buffer[17], buffer[18], buffer[19] }).ToString(),
                        Package = xml.DocumentElement };
                    lock (sent) sent.Add(s);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    [CollectionDefinition("port 4570", DisableParallelization = true)]
    public class Port4570 { }
}
