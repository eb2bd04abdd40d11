/*
 * A chat window for a network of nodes that know each other only through two XML configuration
 * files. Pressing Start broadcasts XML "Alive" packages, and the timer repeats them; each node
 * relays them and collects the results into a list of peers. A chat request goes out to the
 * broadcasting address and is relayed node by node, with each hop adding its ID to a forward path
 * and a backward path. Replies, chat text and hangups then travel hop by hop along those recorded
 * paths. A background thread takes each received package from the shared server object between
 * calls to P and V, parses it and hands it to a handler on the window's thread, chosen by the
 * package's first element. Views switch by moving three panels up and down, and the yes/no panel
 * is waited on by pumping messages until a flag changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Xml;
using ClientServer;

namespace WinChatFormLibrary
{
	/// <summary>
	/// The user list panel sits at Top 0, the chat panel at 272 and the yes/no panel lower still;
	/// code swaps views by changing Top rather than Visible.
	/// </summary>
	public class UserFrm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.Timer timer1;
		public delegate void CallInitiationHandler();  
		/// <summary>
		/// callInitiation is raised when a chat starts on either side, after accepting a request or
		/// confirming a reply, and callEnding only from the Hangup button. Both are static, so
		/// every form instance adds its own server's handlers to the same events.
		/// </summary>
		public static event CallInitiationHandler callInitiation;
		public static event CallInitiationHandler callEnding;
		public TcpUdpClient UdpAliveClient;
		public TcpUdpServer UdpAliveServer;

		public string strMyIPAddress;
		public string strBroadcastingIPAddress;
		/// <summary>
		/// Set once at load by matching this machine's IP against the IP configuration; it is "NA"
		/// when no entry matches or the file cannot be parsed.
		/// </summary>
		public string strMyID;
		public string strChatIPAddress;
		public string strChatBuddyID;
		/// <summary>
		/// Paths are node IDs each followed by ';'. For a chat between A and C through B, A holds
		/// "A;B;C;" as its forward path and "C;B;A;" as its back path, and C holds the mirror
		/// image.
		/// </summary>
		public string strChatPath;
		public string strChatBackPath;

		/// <summary>
		/// Raw text of NodeConfigure.txt: XML whose root children are named by node ID, with each
		/// child's text listing that node's neighbours as "ID;" entries.
		/// </summary>
		private string strNodeConfigure;
		/// <summary>
		/// Raw text of IPConfigure.txt: XML whose root children are named by node ID, with each
		/// child's text holding that node's IP address.
		/// </summary>
		private string strIPConfigure;
		private Label lblMyIP;
		private Label label3;
		private Label label1;
		private TextBox txtBroadcasting;
		private Button btnRefresh;
		private ListView listView1;
		private Button btnChat;
		private Label TypedMessageLabel;
		private System.Windows.Forms.MenuItem helpMenuItem;
		private System.Windows.Forms.MainMenu mainMenu2;
		private System.Windows.Forms.MenuItem closeMenuItem;
		private TextBox typedMessage;
		private TextBox hostNameTextBox;
		private Button sendButton;
		private Label hostNameLabel;
		private System.Windows.Forms.MenuItem aboutMenuItem;
		private System.Windows.Forms.MenuItem FileMenuItem;
		private Button doneButton;
		private Panel panelUser;
		private Panel panelChat;
		private TextBox ChatTextBox;
		private Button btnExit;
		private Label lblMyID;
		private Button btnExit2;
		private Panel panelMessageBox;
		private Panel panel1;
		private TextBox textBox1;
		private Button btnYes;
		private Button btnNo;
		private Label lblQuestion;
		/// <summary>
		/// Hidden; holds "True" or "False" after the yes/no panel is answered, and the handlers
		/// read it once their wait loop ends.
		/// </summary>
		private TextBox txtQuestionResult;
		private Thread AliveThread;
		/// <summary>
		/// True from accepting or confirming a chat until this side presses Hangup. While it is
		/// true, Alive packages no longer change the list and incoming requests get a Busy reply.
		/// </summary>
		private bool alreadyChating;
		/// <summary>
		/// Set while an incoming request is being asked about, so that another request reaching
		/// HandleRequest meanwhile gets no reply.
		/// </summary>
		private bool alreadyReceived = false;
		/// <summary>
		/// False while the yes/no panel is waiting; the Yes and No buttons set it to true, which
		/// ends the DoEvents loops in the handlers.
		/// </summary>
		private bool blExitMessageBox = true;
		
		private Label lblMessage;

		/// <summary>
		/// The receive thread is created here but only started in UserFrm_Load, after the
		/// configuration and the node ID exist for the handlers to use.
		/// </summary>
		public UserFrm()
		{
			alreadyChating = false;

			//
			// Initializations
			//
			InitializeComponent();

			UdpAliveServer = new TcpUdpServer();
			UdpAliveClient = new TcpUdpClient();
			
			callInitiation += new CallInitiationHandler(UdpAliveServer.OnCallInitiation);
			callEnding += new CallInitiationHandler(UdpAliveServer.OnCallEnding);

			AliveThread = new Thread(new ThreadStart(HandleReceivePackage));
		}
	
		/// <summary>
		// Clean up any resources being used. 
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

		/// <summary>
		/// The timer interval of 30000 ms means one Alive broadcast every 30 s. The timer starts
		/// disabled and runs only after the Start button is pressed.
		/// </summary>
		private void InitializeComponent()
		{
			this.timer1 = new System.Windows.Forms.Timer();
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.panelUser = new System.Windows.Forms.Panel();
			this.btnExit = new System.Windows.Forms.Button();
			this.btnChat = new System.Windows.Forms.Button();
			this.listView1 = new System.Windows.Forms.ListView();
			this.btnRefresh = new System.Windows.Forms.Button();
			this.txtBroadcasting = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.lblMyIP = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.lblMyID = new System.Windows.Forms.Label();
			this.panelChat = new System.Windows.Forms.Panel();
			this.btnExit2 = new System.Windows.Forms.Button();
			this.typedMessage = new System.Windows.Forms.TextBox();
			this.hostNameTextBox = new System.Windows.Forms.TextBox();
			this.ChatTextBox = new System.Windows.Forms.TextBox();
			this.sendButton = new System.Windows.Forms.Button();
			this.hostNameLabel = new System.Windows.Forms.Label();
			this.doneButton = new System.Windows.Forms.Button();
			this.TypedMessageLabel = new System.Windows.Forms.Label();
			this.helpMenuItem = new System.Windows.Forms.MenuItem();
			this.mainMenu2 = new System.Windows.Forms.MainMenu();
			this.closeMenuItem = new System.Windows.Forms.MenuItem();
			this.aboutMenuItem = new System.Windows.Forms.MenuItem();
			this.FileMenuItem = new System.Windows.Forms.MenuItem();
			this.panelMessageBox = new System.Windows.Forms.Panel();
			this.panel1 = new System.Windows.Forms.Panel();
			this.txtQuestionResult = new System.Windows.Forms.TextBox();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.btnNo = new System.Windows.Forms.Button();
			this.btnYes = new System.Windows.Forms.Button();
			this.lblQuestion = new System.Windows.Forms.Label();
			this.lblMessage = new System.Windows.Forms.Label();
			// 
			// timer1
			// 
			this.timer1.Interval = 30000;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// panelUser
			// 
			this.panelUser.BackColor = System.Drawing.Color.White;
			this.panelUser.Controls.Add(this.lblMessage);
			this.panelUser.Controls.Add(this.btnExit);
			this.panelUser.Controls.Add(this.btnChat);
			this.panelUser.Controls.Add(this.listView1);
			this.panelUser.Controls.Add(this.btnRefresh);
			this.panelUser.Controls.Add(this.txtBroadcasting);
			this.panelUser.Controls.Add(this.label1);
			this.panelUser.Controls.Add(this.lblMyIP);
			this.panelUser.Controls.Add(this.label3);
			this.panelUser.Controls.Add(this.lblMyID);
			this.panelUser.Size = new System.Drawing.Size(240, 264);
			// 
			// btnExit
			// 
			this.btnExit.Location = new System.Drawing.Point(148, 234);
			this.btnExit.Size = new System.Drawing.Size(64, 24);
			this.btnExit.Text = "Exit";
			this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
			// 
			// btnChat
			// 
			this.btnChat.Location = new System.Drawing.Point(34, 234);
			this.btnChat.Size = new System.Drawing.Size(64, 24);
			this.btnChat.Text = "Chat";
			this.btnChat.Click += new System.EventHandler(this.btnChat_Click);
			// 
			// listView1
			// 
			this.listView1.FullRowSelect = true;
			this.listView1.GridLines = true;
			this.listView1.Location = new System.Drawing.Point(4, 80);
			this.listView1.Size = new System.Drawing.Size(232, 124);
			// 
			// btnRefresh
			// 
			this.btnRefresh.Location = new System.Drawing.Point(172, 48);
			this.btnRefresh.Size = new System.Drawing.Size(64, 24);
			this.btnRefresh.Text = "Start";
			this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
			// 
			// txtBroadcasting
			// 
			this.txtBroadcasting.Location = new System.Drawing.Point(6, 48);
			this.txtBroadcasting.Size = new System.Drawing.Size(136, 20);
			this.txtBroadcasting.Text = "192.168.0.255";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(6, 30);
			this.label1.Size = new System.Drawing.Size(168, 16);
			this.label1.Text = "Broadcasting Address :";
			// 
			// lblMyIP
			// 
			this.lblMyIP.Location = new System.Drawing.Point(138, 8);
			this.lblMyIP.Size = new System.Drawing.Size(96, 16);
			this.lblMyIP.Text = "192.168.0.255";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(92, 8);
			this.label3.Size = new System.Drawing.Size(44, 16);
			this.label3.Text = "My IP:";
			// 
			// lblMyID
			// 
			this.lblMyID.Location = new System.Drawing.Point(6, 8);
			this.lblMyID.Size = new System.Drawing.Size(82, 16);
			this.lblMyID.Text = "My ID:";
			// 
			// panelChat
			// 
			this.panelChat.Controls.Add(this.btnExit2);
			this.panelChat.Controls.Add(this.typedMessage);
			this.panelChat.Controls.Add(this.hostNameTextBox);
			this.panelChat.Controls.Add(this.ChatTextBox);
			this.panelChat.Controls.Add(this.sendButton);
			this.panelChat.Controls.Add(this.hostNameLabel);
			this.panelChat.Controls.Add(this.doneButton);
			this.panelChat.Controls.Add(this.TypedMessageLabel);
			this.panelChat.Location = new System.Drawing.Point(0, 272);
			this.panelChat.Size = new System.Drawing.Size(236, 260);
			// 
			// btnExit2
			// 
			this.btnExit2.Location = new System.Drawing.Point(156, 228);
			this.btnExit2.Size = new System.Drawing.Size(64, 24);
			this.btnExit2.Text = "Exit";
			this.btnExit2.Click += new System.EventHandler(this.btnExit2_Click);
			// 
			// typedMessage
			// 
			this.typedMessage.Enabled = false;
			this.typedMessage.Location = new System.Drawing.Point(6, 72);
			this.typedMessage.Multiline = true;
			this.typedMessage.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.typedMessage.Size = new System.Drawing.Size(222, 48);
			this.typedMessage.Text = "Hello";
			// 
			// hostNameTextBox
			// 
			this.hostNameTextBox.Location = new System.Drawing.Point(9, 21);
			this.hostNameTextBox.Size = new System.Drawing.Size(211, 20);
			this.hostNameTextBox.Text = "192.168.0.23";
			// 
			// ChatTextBox
			// 
			this.ChatTextBox.Location = new System.Drawing.Point(6, 132);
			this.ChatTextBox.Multiline = true;
			this.ChatTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.ChatTextBox.Size = new System.Drawing.Size(222, 90);
			this.ChatTextBox.Text = "";
			// 
			// sendButton
			// 
			this.sendButton.Location = new System.Drawing.Point(162, 42);
			this.sendButton.Size = new System.Drawing.Size(64, 24);
			this.sendButton.Text = "SEND!";
			this.sendButton.Click += new System.EventHandler(this.sendButton_Click);
			// 
			// hostNameLabel
			// 
			this.hostNameLabel.Location = new System.Drawing.Point(9, 6);
			this.hostNameLabel.Size = new System.Drawing.Size(203, 13);
			this.hostNameLabel.Text = "Chat Buddy's Information:";
			// 
			// doneButton
			// 
			this.doneButton.Location = new System.Drawing.Point(24, 228);
			this.doneButton.Size = new System.Drawing.Size(64, 24);
			this.doneButton.Text = "Hangup";
			this.doneButton.Click += new System.EventHandler(this.doneButton_Click);
			// 
			// TypedMessageLabel
			// 
			this.TypedMessageLabel.Location = new System.Drawing.Point(9, 47);
			this.TypedMessageLabel.Size = new System.Drawing.Size(147, 13);
			this.TypedMessageLabel.Text = "Type Your Message Here:";
			// 
			// helpMenuItem
			// 
			this.helpMenuItem.Text = "Help";
			// 
			// closeMenuItem
			// 
			this.closeMenuItem.Text = "Close";
			// 
			// aboutMenuItem
			// 
			this.aboutMenuItem.Text = "About";
			// 
			// FileMenuItem
			// 
			this.FileMenuItem.Text = "File";
			// 
			// panelMessageBox
			// 
			this.panelMessageBox.BackColor = System.Drawing.Color.FromArgb(64, 64, 64);
			this.panelMessageBox.Controls.Add(this.panel1);
			this.panelMessageBox.Location = new System.Drawing.Point(35, 538);
			this.panelMessageBox.Size = new System.Drawing.Size(168, 112);
			// 
			// panel1
			// 
			this.panel1.BackColor = System.Drawing.Color.White;
			this.panel1.Controls.Add(this.txtQuestionResult);
			this.panel1.Controls.Add(this.textBox1);
			this.panel1.Controls.Add(this.btnNo);
			this.panel1.Controls.Add(this.btnYes);
			this.panel1.Controls.Add(this.lblQuestion);
			this.panel1.Location = new System.Drawing.Point(1, 1);
			this.panel1.Size = new System.Drawing.Size(166, 110);
			// 
			// txtQuestionResult
			// 
			this.txtQuestionResult.Location = new System.Drawing.Point(148, 76);
			this.txtQuestionResult.Size = new System.Drawing.Size(12, 20);
			this.txtQuestionResult.Text = "False";
			this.txtQuestionResult.Visible = false;
			// 
			// textBox1
			// 
			this.textBox1.BackColor = System.Drawing.Color.Navy;
			this.textBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9, System.Drawing.FontStyle.Bold);
			this.textBox1.ForeColor = System.Drawing.Color.White;
			this.textBox1.Size = new System.Drawing.Size(166, 21);
			this.textBox1.Text = "Pocket Chat";
			// 
			// btnNo
			// 
			this.btnNo.Location = new System.Drawing.Point(88, 76);
			this.btnNo.Size = new System.Drawing.Size(52, 24);
			this.btnNo.Text = "No";
			this.btnNo.Click += new System.EventHandler(this.btnNo_Click);
			// 
			// btnYes
			// 
			this.btnYes.Location = new System.Drawing.Point(24, 76);
			this.btnYes.Size = new System.Drawing.Size(52, 24);
			this.btnYes.Text = "Yes";
			this.btnYes.Click += new System.EventHandler(this.btnYes_Click);
			// 
			// lblQuestion
			// 
			this.lblQuestion.Location = new System.Drawing.Point(12, 28);
			this.lblQuestion.Size = new System.Drawing.Size(144, 40);
			this.lblQuestion.Text = "A want to chat...";
			// 
			// lblMessage
			// 
			this.lblMessage.Location = new System.Drawing.Point(8, 210);
			this.lblMessage.Size = new System.Drawing.Size(224, 16);
			this.lblMessage.Visible = true;
			// 
			// UserFrm
			//
			this.ClientSize = new System.Drawing.Size(242, 659);
			this.Controls.Add(this.panelMessageBox);
			this.Controls.Add(this.panelChat);
			this.Controls.Add(this.panelUser);
			this.MaximizeBox = false;
			this.Menu = this.mainMenu1;
			this.MinimizeBox = false;
			this.Text = "Pocket Chat";
			this.Load += new System.EventHandler(this.UserFrm_Load);
			this.Closed += new System.EventHandler(this.Form_OnExit);
		}

		/// <summary>
		/// Only a selected row whose Online column is "On" and Status column is "Free" can be
		/// called. The request starts with both paths equal to "ownID;" and is sent to the
		/// broadcasting address, not to a single hop.
		/// </summary>
		private void btnChat_Click(object sender, System.EventArgs e)
		{
			if (listView1.SelectedIndices.Count > 0 &&
				listView1.Items[listView1.SelectedIndices[0]].SubItems[1].Text.Equals("On") && 
				listView1.Items[listView1.SelectedIndices[0]].SubItems[2].Text.Equals("Free"))
			{ 
				//first packet
				this.SendRouteRequest(strMyID, strMyID, listView1.Items[listView1.SelectedIndices[0]].Text,
					strMyID + ";", strMyID + ";");
			}
		}
		
		private void Form_OnExit(object sender, System.EventArgs e)
		{
			exitprogram();
		}
		/// <summary>
		/// The steps run in a fixed order. Stopping the timer ends the periodic Free broadcasts,
		/// and nulling the server also ends the receive loop. The client is dropped last because
		/// SendIamlive still needs it to announce Online "OFF", after which peers' btnChat check
		/// for "On" fails.
		/// </summary>
		private void exitprogram()
		{
			timer1.Enabled = false;
			UdpAliveServer.stop_Aliveservers();
			UdpAliveServer = null;

			SendIamlive(strBroadcastingIPAddress, strMyIPAddress, strMyID, strMyID, "N/A",
				"Yes", "OFF", strMyID.ToString() + ";");
			UdpAliveClient = null;
		}
		
		/// <summary>
		/// Reads the whole file from a fixed path. When it is missing or unreadable, it shows an
		/// error and returns "Nothing", which LoadXml later fails to parse, so lookups fall back to
		/// "NA" or the broadcasting address.
		/// </summary>
		private string LoadIPConfigure()
		{                                
			try
			{
				string strWindowsFolders = "\\Program Files\\WinChat\\IPConfigure.txt";
				if (!File.Exists(strWindowsFolders))
				{
					MessageBox.Show(strWindowsFolders + " does not exist!", "Pocket Chat", MessageBoxButtons.OK,
						MessageBoxIcon.Error ,MessageBoxDefaultButton.Button1);
					return "Nothing";
				}
                                
				StreamReader strMyReader = File.OpenText(strWindowsFolders);
				string strLine = strMyReader.ReadToEnd();
				strMyReader.Close();
				return strLine;
			}
			catch (Exception E)
			{
				MessageBox.Show("LoadIPConfigure: An Exception has occured. \r\n" + E.ToString() + E.Message,
					"Pocket Chat", MessageBoxButtons.OK,
					MessageBoxIcon.Error ,MessageBoxDefaultButton.Button1);

				return "Nothing";
			}
		}
		
		private string FindMyIDbyIPConfigure(string strNodeIPAddress)
		{
			string strSearchId = "NA";
			try
			{
				XmlDocument xml = new XmlDocument();
				xml.LoadXml(strIPConfigure);
				XmlNode root = xml.DocumentElement;
				bool isFind = false;
				for (int i = 0; i < root.ChildNodes.Count && !isFind; i++)
				{
					if (strNodeIPAddress.Equals(root.ChildNodes[i].InnerText))
					{
						strSearchId = root.ChildNodes[i].Name;
						isFind = true;
					}
				}
			}
			catch
			{
			}
			return strSearchId;
		}

		/// <summary>
		/// The order matters: the ID lookup needs the own IP and the IP configuration, and the
		/// server and receive thread start last so the handlers find both configurations and the ID
		/// already set.
		/// </summary>
		private void UserFrm_Load(object sender, System.EventArgs e)
		{
			try
			{
				// get my ip and setup my ip
				IPHostEntry MyIPHost = Dns.GetHostByName(Dns.GetHostName());
				// Only the first address of the host is used as this node's IP.
				IPAddress MyIPAddress = MyIPHost.AddressList[0];
                
				strMyIPAddress = MyIPAddress.ToString();
				lblMyIP.Text = strMyIPAddress;

				// load Node Configure File
				strNodeConfigure = LoadConfigure();
				strIPConfigure  = LoadIPConfigure();


				// Get My ID strIPAddress
				strMyID = FindMyIDbyIPConfigure(strMyIPAddress);
				lblMyID.Text += " " + strMyID;
                
				// The broadcasting address is read once here; afterwards only the Start button
				// changes it.
				strBroadcastingIPAddress = txtBroadcasting.Text;
				CreateMyListView();

				// start to do work
				UdpAliveServer.start_Aliveservers();
				AliveThread.Start();

			}
			catch (Exception E)
			{
				MessageBox.Show("UserFrm_Load: An Exception has occured. \r\n" + E.Message,
					"Pocket Chat", MessageBoxButtons.OK,
					MessageBoxIcon.Warning ,MessageBoxDefaultButton.Button1);
			}
		}
		
		/// <summary>
		/// Returns true when strNode2 appears in the neighbour list of the element named strNode1;
		/// if several elements share that name, the last one decides. Every handler uses it to
		/// accept a package only when its current hop (CID) is a configured neighbour of this node,
		/// and the result is false on a parse failure.
		/// </summary>
		private bool TestNodeConnection(string strNode1, string strNode2)
		{
			bool TestResult = false;
			try
			{
				XmlDocument xml = new XmlDocument();
				xml.LoadXml(strNodeConfigure);
				XmlNode root = xml.DocumentElement;
				for (int i = 0; i < root.ChildNodes.Count; i++)
				{
					if (strNode1.Equals(root.ChildNodes[i].Name))
					{
						TestResult = NodeinthePath(strNode2, root.ChildNodes[i].InnerText);
					}
				}

			}
			catch (Exception)
			{
			}
			return TestResult;
		}

		/// <summary>
		/// HandleAlive reads these elements by position (Type, OIP, OId, CID, Busy, Neighbor,
		/// Online, Path = 0..7), so their order must not change.
		/// </summary>
		private void SendIamlive(string strdstIPAddress, string strOIP, string strOID, string strCID,
			string strBusy, string strNeighbor, string strOnline, string strPath)
		{
			try
			{
				XmlDocument xml = new XmlDocument();
				xml.LoadXml("<Package></Package>");
				XmlNode root = xml.DocumentElement;
				XmlElement node;

				node = xml.CreateElement("Type");
				node.InnerText = "Alive";
				root.AppendChild(node);

				node = xml.CreateElement("OIP");
				node.InnerText = strOIP;
				root.AppendChild(node);

				node = xml.CreateElement("OId");
				node.InnerText = strOID;
				root.AppendChild(node);

				node = xml.CreateElement("CID");
				node.InnerText = strCID;
				root.AppendChild(node);

				node = xml.CreateElement("Busy");
				node.InnerText = strBusy;
				root.AppendChild(node);

				node = xml.CreateElement("Neighbor");
				node.InnerText = strNeighbor;
				root.AppendChild(node);

				node = xml.CreateElement("Online");
				node.InnerText = strOnline;
				root.AppendChild(node);

				node = xml.CreateElement("Path");
				node.InnerText = strPath;
				root.AppendChild(node);
                
				UdpAliveClient.sendAliveNotify(strdstIPAddress.ToString(), xml.InnerXml);
			}
			catch (Exception)
			{
			}
		}
		
		/// <summary>
		/// The column order is fixed because SubItems are read by index: 1 Online, 2 Status, 3
		/// Neighbor, 4 IP. A width of -2 sizes a column to its header and -1 to its longest item.
		/// </summary>
		private void CreateMyListView()
		{
			try
			{
				this.listView1.View = View.Details;
				this.listView1.FullRowSelect = true;
				this.listView1.GridLines = false;
				this.listView1.Columns.Add("ID", -2, HorizontalAlignment.Left);
				this.listView1.Columns.Add("Online", -2, HorizontalAlignment.Left);
				this.listView1.Columns.Add("Status", -2, HorizontalAlignment.Left);
				this.listView1.Columns.Add("Neighbor?", -2, HorizontalAlignment.Left);
				this.listView1.Columns.Add("IP Address(x.x.x.x)", -1, HorizontalAlignment.Left);
			}
			catch (Exception)
			{
			}

		}
		
		private void btnExit_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}
		
		/// <summary>
		/// Walks the ';'-separated entries. For "B" in "A;B;", i=0 finds j=1 and "A" does not
		/// match, then i=2 finds j=3 and Substring(2,1) is "B", so the result is true. An empty
		/// path gives false.
		/// </summary>
		private bool NodeinthePath(string strNode, string strSearchPath)
		{               
			int i = 0, j = 0;
			bool isFind = false;

			while (i < strSearchPath.Length && !isFind)
			{
				j = strSearchPath.IndexOf(";", i);
				if (strSearchPath.Substring(i, j - i).Equals(strNode))
				{
					isFind = true;
				}
				else
				{
					i = j + 1;
				}
			}
			return isFind;
		}
		
		/// <summary>
		/// Same loading and fallback as LoadIPConfigure, for the neighbour configuration.
		/// </summary>
		private string LoadConfigure()
		{                                
			try
			{
				string strWindowsFolders = "\\Program Files\\WinChat\\NodeConfigure.txt";
				if (!File.Exists(strWindowsFolders))
				{
					MessageBox.Show(strWindowsFolders + " does not exist!", "Pocket Chat", MessageBoxButtons.OK,
						MessageBoxIcon.Error ,MessageBoxDefaultButton.Button1);
					return "Nothing";
				}
                                
				StreamReader strMyReader = File.OpenText(strWindowsFolders);
				string strLine = strMyReader.ReadToEnd();
				strMyReader.Close();
				return strLine;
			}
			catch (Exception E)
			{
				MessageBox.Show("LoadConfigure: An Exception has occured. \r\n" + E.ToString() + E.Message,
					"Pocket Chat", MessageBoxButtons.OK,
					MessageBoxIcon.Error ,MessageBoxDefaultButton.Button1);

				return "Nothing";
			}
		}
		
		/// <summary>
		/// Polls the server's byte counter in a tight loop without waiting.
		/// </summary>
		public void HandleReceivePackage()
		{
			// A package that can't be read is dropped and the next one is read; the loop ends when
			// exitprogram has let the server go.
			while (UdpAliveServer != null)
			{
				try
				{
					if (UdpAliveServer.udpAliveNotifyBytesReceived > 0)
					{
						XmlDocument xml = new XmlDocument();
						// A null XmlResolver keeps LoadXml from resolving external resources named
						// in a received package.
						xml.XmlResolver = null;

						UdpAliveServer.P();
						string strPackage = UdpAliveServer.AlivedataReceivedUcp;

						// The counter is reset before parsing, so a package that fails to parse is
						// not read again.
						UdpAliveServer.udpAliveNotifyBytesReceived = 0;
						UdpAliveServer.V();
						xml.LoadXml(strPackage);

						XmlNode root = xml.DocumentElement;

						// The handlers change the window's controls, so they run on its own thread.
						if (root.ChildNodes[0].InnerText.Equals("Alive"))
						{
							// Invoke blocks this thread until the handler returns, including while
							// a handler waits for the user's yes/no answer, so no further packages
							// are taken meanwhile.
							this.Invoke((MethodInvoker)delegate { this.HandleAlive(root); });
						}

						if (root.ChildNodes[0].InnerText.Equals("Request"))
						{
							this.Invoke((MethodInvoker)delegate { this.HandleRequest(root); });
						}

						if (root.ChildNodes[0].InnerText.Equals("Reply"))
						{
							this.Invoke((MethodInvoker)delegate { this.HandleReply(root); });
						}

						if (root.ChildNodes[0].InnerText.Equals("Chat"))
						{
							this.Invoke((MethodInvoker)delegate { this.HandleChatPayload(root); });
						}

						if (root.ChildNodes[0].InnerText.Equals("Hangup"))
						{
							this.Invoke((MethodInvoker)delegate { this.HandleHangup(root); });
						}
					}
				}
				catch
				{               
				}
			}
		}

		/// <summary>
		/// Reply layout: Type, OID, CID, DID, Path, BackPath, Status, Accept. Replies are ignored
		/// when this node is the originator or the current hop.
		/// </summary>
		private void HandleReply(XmlNode root)
		{
			try
			{
				if (!root.ChildNodes[2].InnerText.Equals(strMyID) && !root.ChildNodes[1].InnerText.Equals(strMyID) &&
					TestNodeConnection(strMyID, root.ChildNodes[2].InnerText))
				{
					// find destination
					if (root.ChildNodes[3].InnerText.Equals(strMyID))
					{
						// process reply
						if (root.ChildNodes[6].InnerText.Equals("Busy"))
						{
							lblMessage.Text = root.ChildNodes[1].InnerText + " is too busy to talk!";
							
						}
						if (root.ChildNodes[6].InnerText.Equals("Free"))
						{
							if (root.ChildNodes[7].InnerText.Equals("Yes"))
							{
								panelUser.SendToBack();
								blExitMessageBox = false;
								// Even after the buddy accepted, the local user is asked again
								// before the chat view opens.
								ShowMessageBox(root.ChildNodes[1].InnerText + " agree to chat, continue to chat?");
								do
								{
									Application.DoEvents();
								} while (blExitMessageBox == false);
								if (txtQuestionResult.Text.Trim().Equals("True"))
								{
									alreadyChating = true;
									panelUser.Top = 272;
									// setup chat buddy information for sending Payloads
									strChatBuddyID = root.ChildNodes[1].InnerText;
									// Here, at the requester, Path is the forward route ("A;B;C;")
									// that the buddy built and BackPath its reverse ("C;B;A;").
									strChatPath = root.ChildNodes[4].InnerText;
									strChatBackPath = root.ChildNodes[5].InnerText;

									hostNameTextBox.Text = "Buddy: " + strChatBuddyID + 
										", Path :" + strChatPath;

									panelChat.Top = 0;
									sendButton.Enabled = true;
									typedMessage.Enabled = true;
									if (callInitiation != null) callInitiation();
									panelChat.Focus();
									panelChat.BringToFront();
									SendIamlive(strBroadcastingIPAddress, strMyIPAddress, strMyID, strMyID, "Busy",
										"Yes", "On", strMyID + ";");
								}
								// Declining at this stage tells the buddy by sending a Hangup
								// along the forward path.
								if (txtQuestionResult.Text.Trim().Equals("False"))
								{
									SendHangUpPackage(strMyID, strMyID, root.ChildNodes[1].InnerText,
										root.ChildNodes[4].InnerText, root.ChildNodes[5].InnerText);
								}
							}
							if (root.ChildNodes[7].InnerText.Equals("No"))
							{
								lblMessage.Text = root.ChildNodes[1].InnerText + " does not accept your request to talk!";
							}

						}
					}
					else
					{
						// reply back to the source node continue travelling
						this.SendRouteReply(root.ChildNodes[1].InnerText, strMyID, root.ChildNodes[3].InnerText,
							root.ChildNodes[4].InnerText, root.ChildNodes[5].InnerText,
							root.ChildNodes[6].InnerText, root.ChildNodes[7].InnerText);

					}
				}
			}
			catch
			{               
			}
		}

		/// <summary>
		/// Request layout: Type, OID, CID, DID, Path, BPath. At a relay, the node appends itself to
		/// Path and prepends itself to BPath and rebroadcasts: A sends "A;"/"A;", and B forwards
		/// "A;B;"/"B;A;". At the destination C, the reply carries Path "A;B;C;" and BackPath
		/// "C;B;A;", and it goes back hop by hop along BackPath.
		/// </summary>
		private void HandleRequest(XmlNode root)
		{
			try
			{
				if (!root.ChildNodes[1].InnerText.Equals(strMyID) && !root.ChildNodes[2].InnerText.Equals(strMyID) &&
					TestNodeConnection(strMyID, root.ChildNodes[2].InnerText))
				{
					// find destination
					if (root.ChildNodes[3].InnerText.Equals(strMyID))
					{
						// process request

						// ask person if agree chat or not
						if (alreadyChating == false && alreadyReceived == false)
						{
							alreadyReceived = true;
							panelUser.SendToBack();
							blExitMessageBox = false;
							ShowMessageBox(root.ChildNodes[1].InnerText + " send a request to chat,do you accept?");
							do
							{
								Application.DoEvents();
							}	
							while (blExitMessageBox == false);
							// On acceptance the reply is Free/Yes, and this side keeps "C;B;A;" as
							// its forward path and "A;B;C;" as its back path.
							if (txtQuestionResult.Text.Trim().Equals("True"))
							{
								alreadyChating = true;
								alreadyReceived = false;
								// send reply back to sender
								this.SendRouteReply(strMyID, strMyID, root.ChildNodes[1].InnerText,
									root.ChildNodes[4].InnerText + strMyID + ";", strMyID + ";" + root.ChildNodes[5].InnerText, "Free",
									"Yes");
								panelUser.Top = 272;
								// setup chat buddy information for sending Payloads
								strChatBuddyID = root.ChildNodes[1].InnerText;
								strChatPath = strMyID + ";" + root.ChildNodes[5].InnerText;
								strChatBackPath = root.ChildNodes[4].InnerText + strMyID + ";";
								hostNameTextBox.Text = "Buddy: " + strChatBuddyID + 
									", Path :" + strChatPath;

								panelChat.Top = 0;
								sendButton.Enabled = true;
								typedMessage.Enabled = true;
								if (callInitiation != null) callInitiation();
								panelChat.Focus();
								panelChat.BringToFront();
								SendIamlive(strBroadcastingIPAddress, strMyIPAddress, strMyID, strMyID, "Busy",
									"Yes", "On", strMyID + ";");
							}
							if (txtQuestionResult.Text.Trim().Equals("False"))
							{
								alreadyReceived = false;
								SendRouteReply(strMyID, strMyID, root.ChildNodes[1].InnerText, root.ChildNodes[4].InnerText + strMyID + ";",
									strMyID + ";" + root.ChildNodes[5].InnerText, "Free", "No");
							}
						}
						else if (alreadyChating)
						{
							// A request arriving during a chat is answered Busy/No without asking
							// the user.
							SendRouteReply(strMyID, strMyID, root.ChildNodes[1].InnerText, root.ChildNodes[4].InnerText + strMyID + ";",
								strMyID + ";" + root.ChildNodes[5].InnerText, "Busy", "No");
						}
					}
					else
					{
						// rebroadcasting
						SendRouteRequest(root.ChildNodes[1].InnerText, strMyID, root.ChildNodes[3].InnerText,
							root.ChildNodes[4].InnerText + strMyID + ";", strMyID + ";" + root.ChildNodes[5].InnerText);
					}
				}
			}
			catch
			{               
			}
		}

		/// <summary>
		/// Chat layout adds Payload at index 6. At the destination the text is shown as "OID
		/// &lt;&lt; text"; at a relay the package is sent on to the next hop of Path, with this
		/// node as CID.
		/// </summary>
		private void HandleChatPayload(XmlNode root)
		{
			try
			{
				if (!root.ChildNodes[2].InnerText.Equals(strMyID) && !root.ChildNodes[1].InnerText.Equals(strMyID) &&
					TestNodeConnection(strMyID, root.ChildNodes[2].InnerText))
				{
					// find destination
					if (root.ChildNodes[3].InnerText.Equals(strMyID))
					{
						// process chat message
						ChatTextBox.AppendText(root.ChildNodes[1].InnerText + " << " + root.ChildNodes[6].InnerText + "\r\n");
						panelChat.Focus();
					}
					else
					{
						// reply back to the source node continue travelling
						this.SendChatPackage(root.ChildNodes[1].InnerText, strMyID, root.ChildNodes[3].InnerText,
							root.ChildNodes[4].InnerText, root.ChildNodes[5].InnerText,
							root.ChildNodes[6].InnerText);
					}
				}
			}
			catch
			{               
			}
		}

		/// <summary>
		/// At the destination, only the view changes and sending is disabled; alreadyChating stays
		/// true until the local Hangup button is pressed. Relays forward the package along Path.
		/// </summary>
		private void HandleHangup(XmlNode root)
		{
			try
			{
				if (!root.ChildNodes[2].InnerText.Equals(strMyID) && !root.ChildNodes[1].InnerText.Equals(strMyID) &&
					TestNodeConnection(strMyID, root.ChildNodes[2].InnerText))
				{
					// find destination
					if (root.ChildNodes[3].InnerText.Equals(strMyID))
					{
						// process Hangup
						if (alreadyChating)
						{
							hostNameTextBox.Text = root.ChildNodes[1].InnerText + " stop the chatting session.";
							hostNameTextBox.Refresh();
							hostNameTextBox.Focus();
							sendButton.Enabled = false;
						}
					}
					else
					{
						// reply back to the source node continue travelling
						this.SendHangUpPackage(root.ChildNodes[1].InnerText, strMyID, root.ChildNodes[3].InnerText,
							root.ChildNodes[4].InnerText, root.ChildNodes[5].InnerText);
					}
				}
			}
			catch
			{               
			}
		}

		/// <summary>
		/// Alive packages from this node, by IP or ID, are ignored, and so are those whose relaying
		/// hop (index 3) is not a configured neighbour.
		/// </summary>
		private void HandleAlive(XmlNode root)
		{
			try
			{
				if (!root.ChildNodes[1].InnerText.Equals(strMyIPAddress) && !root.ChildNodes[2].InnerText.Equals(strMyID) &&
					TestNodeConnection(strMyID, root.ChildNodes[3].InnerText))
				{
					int i = 0;
					bool found = false;

					if (listView1.Items.Count > 0 && alreadyChating == false) 
					{
						// Rows are matched on the originator ID in column 0, and each differing
						// column is updated in place.
						for (i = 0; i < listView1.Items.Count && !found; i++)
						{
							if (root.ChildNodes[2].InnerText.Equals(listView1.Items[i].Text))
							{
								found = true;
								// The Neighbor column only changes from "No" to "Yes", never back.
								if (root.ChildNodes[5].InnerText.Equals("Yes") &&
									listView1.Items[i].SubItems[3].Text.Equals("No"))
								{
									listView1.Items[i].SubItems[3].Text = root.ChildNodes[5].InnerText;
									listView1.Refresh();
								}
								if (!root.ChildNodes[6].InnerText.Equals(listView1.Items[i].SubItems[1].Text))
								{
									listView1.Items[i].SubItems[1].Text = root.ChildNodes[6].InnerText;
									listView1.Refresh();
								}
								if (!root.ChildNodes[4].InnerText.Equals(listView1.Items[i].SubItems[2].Text))
								{
									listView1.Items[i].SubItems[2].Text = root.ChildNodes[4].InnerText;
									listView1.Refresh();
								}
							}
						}
					
					}
					if (!found && alreadyChating == false)
					{
						// A new row always starts as Online "On", whatever the package's Online
						// field says.
						ListViewItem listItem = new ListViewItem(root.ChildNodes[2].InnerText);
						listItem.SubItems.Add("On");
						listItem.SubItems.Add(root.ChildNodes[4].InnerText);
						listItem.SubItems.Add(root.ChildNodes[5].InnerText);
						listItem.SubItems.Add(root.ChildNodes[1].InnerText);
						this.listView1.Items.Add(listItem);

						this.listView1.Refresh();
					}

					// checking the I am the neighbor or not
					string strMyAlivePath = root.ChildNodes[7].InnerText;

					// The package is relayed once per node. If this ID is not yet in its path, it
					// is rebroadcast with this node as CID, Neighbor "No" and ";"-terminated ID
					// appended; "A;" becomes "A;B;" at B, and B drops it when it returns.
					if (NodeinthePath(strMyID.ToString(), strMyAlivePath).Equals(false))
					{
						SendIamlive(txtBroadcasting.Text, root.ChildNodes[1].InnerText, 
							root.ChildNodes[2].InnerText, strMyID, root.ChildNodes[4].InnerText,
							"No", root.ChildNodes[6].InnerText,
							root.ChildNodes[7].InnerText + strMyID.ToString() + ";");
					}
				}
			}
			catch
			{               
			}
		}

		/// <summary>
		/// Every 30 s announces this node as Free and On, with a path of only its own ID.
		/// </summary>
		private void timer1_Tick(object sender, System.EventArgs e)
		{
			try
			{
				SendIamlive(txtBroadcasting.Text, strMyIPAddress, strMyID,
					strMyID, "Free",
					"Yes", "On",
					strMyID.ToString() + ";");
			}
			catch
			{
			}
		}

		// From Route Header, CID send Chat Package to next node by Path Variable. 
		// Path is the Forward Path. DID is going to destination node. 
		private void SendChatPackage(string strOID, string strCID, string strDID, string strPath,
			string strBackPath, string strPayload)
		{
			// The next hop is the entry after CID in Path; with CID "B" and Path "A;B;C;" the
			// package goes to C's configured IP.
			try
			{
				XmlDocument xml = new XmlDocument();
				xml.LoadXml("<Package></Package>");
				XmlNode root = xml.DocumentElement;
				XmlElement node;

				node = xml.CreateElement("Type");
				node.InnerText = "Chat";
				root.AppendChild(node);

				node = xml.CreateElement("OID");
				node.InnerText = strOID;
				root.AppendChild(node);

				node = xml.CreateElement("CID");
				node.InnerText = strCID;
				root.AppendChild(node);

				node = xml.CreateElement("DID");
				node.InnerText = strDID;
				root.AppendChild(node);

				node = xml.CreateElement("Path");
				node.InnerText = strPath;
				root.AppendChild(node);

				node = xml.CreateElement("BPath");
				node.InnerText = strBackPath;
				root.AppendChild(node);

				node = xml.CreateElement("Payload");
				node.InnerText = strPayload;
				root.AppendChild(node);

				string strNextNodeIPAddress = GetIPAddressbyID(FindNextNodeinthePath(strCID, strPath));

				UdpAliveClient.sendAliveNotify(strNextNodeIPAddress, xml.InnerXml);
			}
			catch (Exception)
			{
			}
		}
		// Strat from Source nodes, this program can send Route Request package to every
		// neighbor through the neighbor's broadcasting channel.
		private void SendRouteRequest(string strOID, string strCID, string strDID, string strPath, string strBackPath)
		{
			// A request goes to the broadcasting address, so every node receiving it runs the
			// neighbour check and either answers or relays it.
			try
			{
				XmlDocument xml = new XmlDocument();
				xml.LoadXml("<Package></Package>");
				XmlNode root = xml.DocumentElement;
				XmlElement node;

				node = xml.CreateElement("Type");
				node.InnerText = "Request";
				root.AppendChild(node);

				node = xml.CreateElement("OID");
				node.InnerText = strOID;
				root.AppendChild(node);

				node = xml.CreateElement("CID");
				node.InnerText = strCID;
				root.AppendChild(node);

				node = xml.CreateElement("DID");
				node.InnerText = strDID;
				root.AppendChild(node);

				node = xml.CreateElement("Path");
				node.InnerText = strPath;
				root.AppendChild(node);

				node = xml.CreateElement("BPath");
				node.InnerText = strBackPath;
				root.AppendChild(node);

				UdpAliveClient.sendAliveNotify(strBroadcastingIPAddress, xml.InnerXml);
			}
			catch (Exception)
			{
			}
		}
		// From Route Header, CID send HangUp Package to next node by Path Variable. 
		// Path is the Forward Path. DID is going to destination node. 
		private void SendHangUpPackage(string strOID, string strCID, string strDID, string strPath, string strBackPath)
		{
			// Routed like chat packages: to the entry after CID in the forward Path.
			try
			{
				XmlDocument xml = new XmlDocument();
				xml.LoadXml("<Package></Package>");
				XmlNode root = xml.DocumentElement;
				XmlElement node;

				node = xml.CreateElement("Type");
				node.InnerText = "Hangup";
				root.AppendChild(node);

				node = xml.CreateElement("OID");
				node.InnerText = strOID;
				root.AppendChild(node);

				node = xml.CreateElement("CID");
				node.InnerText = strCID;
				root.AppendChild(node);

				node = xml.CreateElement("DID");
				node.InnerText = strDID;
				root.AppendChild(node);

				node = xml.CreateElement("Path");
				node.InnerText = strPath;
				root.AppendChild(node);

				node = xml.CreateElement("BPath");
				node.InnerText = strBackPath;
				root.AppendChild(node);

				string strNextNodeIPAddress = GetIPAddressbyID(FindNextNodeinthePath(strCID, strPath));

				UdpAliveClient.sendAliveNotify(strNextNodeIPAddress, xml.InnerXml);
			}
			catch (Exception)
			{
			}
		}

		// From Route Header, CID send Route Rely to next node by BackPath Variable. 
		// BackPath is the Backward Path. DID is going to destination node. 
		// Status is node's status, busy or free. (to check an aggree to talk to chat)
		// Accept is node's reply to a chatting person or a status node. (to show is HE Accept)
		private void SendRouteReply(string strOID, string strCID, string strDID, string strPath,
			string strBackPath, string strStatus, string strAccept)
		{
			// Routed along BackPath; with CID "C" and BackPath "C;B;A;" it goes to B.
			try
			{
				XmlDocument xml = new XmlDocument();
				xml.LoadXml("<Package></Package>");
				XmlNode root = xml.DocumentElement;
				XmlElement node;

				node = xml.CreateElement("Type");
				node.InnerText = "Reply";
				root.AppendChild(node);

				node = xml.CreateElement("OID");
				node.InnerText = strOID;
				root.AppendChild(node);

				node = xml.CreateElement("CID");
				node.InnerText = strCID;
				root.AppendChild(node);

				node = xml.CreateElement("DID");
				node.InnerText = strDID;
				root.AppendChild(node);

				node = xml.CreateElement("Path");
				node.InnerText = strPath;
				root.AppendChild(node);

				node = xml.CreateElement("BackPath");
				node.InnerText = strBackPath;
				root.AppendChild(node);

				node = xml.CreateElement("Status");
				node.InnerText = strStatus;
				root.AppendChild(node);

				node = xml.CreateElement("Accept");
				node.InnerText = strAccept;
				root.AppendChild(node);

				string strNextBackNodeIPAddress = GetIPAddressbyID(FindNextNodeinthePath(strCID, strBackPath));

				UdpAliveClient.sendAliveNotify(strNextBackNodeIPAddress, xml.InnerXml);

			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Returns the text of the element named strID, with the last match winning. When there is
		/// no match or a parse error, it returns the broadcasting address.
		/// </summary>
		private string GetIPAddressbyID(string strID)
		{
			string strIPAddress = strBroadcastingIPAddress;
			try
			{
				XmlDocument xml = new XmlDocument();
				xml.LoadXml(strIPConfigure);
				XmlNode root = xml.DocumentElement;
				for (int i = 0; i < root.ChildNodes.Count; i++)
				{
					if (strID.Equals(root.ChildNodes[i].Name))
					{
						strIPAddress = root.ChildNodes[i].InnerText;
					}
				}
			}
			catch (Exception)
			{
			}
			return strIPAddress;
		}

		/// <summary>
		/// Returns the entry after strNode. For "A" in "A;B;C;", j=1 and n=3 give Substring(2,1) =
		/// "B". When strNode is absent, or is the last entry (IndexOf then returns -1 and Substring
		/// throws), the result stays strNode.
		/// </summary>
		private string FindNextNodeinthePath(string strNode, string strSearchPath)
		{
			int i = 0, j = 0, n = 0;
			bool isFind = false;
			string nextnode = strNode;
			try
			{

				while (i < strSearchPath.Length && !isFind)
				{
					j = strSearchPath.IndexOf(";", i);
					if (strSearchPath.Substring(i, j - i).Equals(strNode))
					{
						n = strSearchPath.IndexOf(";", (j + 1));
						nextnode = strSearchPath.Substring((j + 1), (n - j - 1));
						isFind = true;
					}
					else
					{
						i = j + 1;
					}
				}
			}
			catch (Exception)
			{
			}
			return nextnode;
		}


		/// <summary>
		/// Leaves the chat: the other side is told through a Hangup on the forward path, the panels
		/// swap back and a Free status is broadcast.
		/// </summary>
		private void doneButton_Click(object sender, System.EventArgs e)
		{
			alreadyChating = false;
			if (callEnding != null) callEnding();
			SendHangUpPackage(strMyID, strMyID, strChatBuddyID, strChatPath, strChatBackPath);
			ChatTextBox.Clear();
			panelChat.Top = 272;
			panelUser.Top = 0;
			panelUser.Focus();
			SendIamlive(strBroadcastingIPAddress, strMyIPAddress, strMyID, strMyID, "Free",
				"Yes", "On", strMyID + ";");
			
		}

		/// <summary>
		/// An empty message is not sent; the sent text is echoed locally as "ownID &gt;&gt; text".
		/// </summary>
		private void sendButton_Click(object sender, System.EventArgs e)
		{
			if (typedMessage.Text.Length > 0)
			{
				SendChatPackage(strMyID, strMyID, strChatBuddyID, strChatPath, strChatBackPath, this.typedMessage.Text);
				ChatTextBox.AppendText(strMyID.ToString() + " >> " + typedMessage.Text + "\r\n");
			}
		}

		/// <summary>
		/// Takes the broadcasting address from the text box, announces this node at once, then
		/// starts the periodic Alive timer.
		/// </summary>
		private void btnRefresh_Click(object sender, System.EventArgs e)
		{
			try
			{
				strBroadcastingIPAddress = txtBroadcasting.Text;
				SendIamlive(txtBroadcasting.Text, strMyIPAddress, strMyID.ToString(), strMyID, "Free",
					"Yes", "On", strMyID.ToString() + ";");
				if (!timer1.Enabled)
				{
					timer1.Enabled = true;
				}
			}
			catch (Exception)
			{
			}
		}

		private void btnExit2_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Shows the yes/no panel and disables Chat and Start until it is answered. The caller must
		/// then loop on blExitMessageBox and read txtQuestionResult.
		/// </summary>
		private void ShowMessageBox(string strQuestion)
		{			
			blExitMessageBox = false;
			lblQuestion.Text = strQuestion;
			panelMessageBox.Top = 20;
			panelMessageBox.BringToFront(); 
			panelMessageBox.Focus();
			btnChat.Enabled = false;
			btnRefresh.Enabled = false;
		}

		/// <summary>
		/// Hides the panel, re-enables the buttons and records the answer before releasing the wait
		/// loop, so the caller reads the new result.
		/// </summary>
		private void btnYes_Click(object sender, System.EventArgs e)
		{
			panelMessageBox.Top = 548;
			btnChat.Enabled = true;
			btnRefresh.Enabled = true;
			txtQuestionResult.Text = "True";
			blExitMessageBox = true;
		}

		private void btnNo_Click(object sender, System.EventArgs e)
		{
			panelMessageBox.Top = 548;
			btnChat.Enabled = true;
			btnRefresh.Enabled = true;
			txtQuestionResult.Text = "False";
			blExitMessageBox = true;
		}
	}
}
