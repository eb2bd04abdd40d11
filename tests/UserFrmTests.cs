/*
 * Drives a real UserFrm through Node. Packages are fed to it over UDP, its controls are read and
 * clicked on its own UI thread, and the packages it sends out are checked in what Node captured.
 * The helpers read the chat panel and the peer list, whose first five cells are joined with "/".
 * Most tests follow a request, reply, chat and hangup exchange between T and F, carried through N.
 * Paths are lists of IDs, each ending in ';'. RoutingRules calls the form's private path helpers
 * through reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WinChatFormLibrary;
using Xunit;

namespace WinChat.Tests
{
    // A shown UserFrm (node T; N its neighbour, F behind N), fed packages over UDP.
    [Collection("port 4570")]
    public class UserFrmTests
    {
        /// <summary>
        /// A request that F originated, carried by N and addressed to T; it arrived along F;N;.
        /// </summary>
        private static readonly string[] RequestFromF = { "OID", "F", "CID", "N", "DID", "T", "Path", "F;N;", "BPath", "N;F;" };

        /// <summary>
        /// Index 2 of the chat panel is hostNameTextBox, which shows the buddy line.
        /// </summary>
        private static string Buddy(Node t) { return t.On(() => t.ChatBox(2).Text); }

        private static ListViewItem Row(Node t, string id)
        {
            // Returns the peer list row whose first cell is the ID, or null while that peer is not
            // listed.
            return t.On(() => { foreach (ListViewItem i in t.Find<ListView>(l => true).Items) if (i.Text == id) return i; return null; });
        }

        private static string Cells(Node t, string id)
        {
            return t.On(() => { ListViewItem i = Row(t, id); return i == null ? null : string.Join("/",
                new[] { 0, 1, 2, 3, 4 }.Select(n => i.SubItems[n].Text)); });
        }

        private static void FeedAlive(Node t, string ip, string id, string cid, string busy, string online, string path)
        {
            // Neighbor is "Yes" only when the carrier is the origin itself, that is, when the
            // package came straight from that node.
            t.Feed("Alive", "OIP", ip, "OId", id, "CID", cid, "Busy", busy, "Neighbor", cid == id ? "Yes" : "No",
                "Online", online, "Path", path);
        }

        // T asked F; F's Yes comes back through N, and T goes on to chat.
        private static void OpenChatAsRequester(Node t)
        {
            // F's acceptance comes back along the reverse path; the form then asks T whether to go
            // on.
            t.Feed("Reply", "OID", "F", "CID", "N", "DID", "T", "Path", "T;N;F;", "BackPath", "F;N;T;",
                "Status", "Free", "Accept", "Yes");
            Assert.True(t.Asking("F agree to chat, continue to chat?"));
            t.Click("Yes");
            // Once the chat starts, T broadcasts itself as Busy.
            Assert.Equal(Node.Broadcast, t.WaitSent("Alive", s => s["Busy"] == "Busy").To);
            Assert.Equal("Buddy: F, Path :T;N;F;", Buddy(t));
        }

        [Fact]
        public void StartShowsOwnId()
        {
            using (Node t = new Node())
                Assert.Equal("My ID: T", t.On(() => t.Find<Label>(l => l.Text.StartsWith("My ID:")).Text));
        }

        [Fact]
        public void StartAnnouncesToTypedAddress()
        {
            using (Node t = new Node())
            {
                // Replaces the address in the Broadcasting Address box before pressing Start.
                t.Start("127.0.0.9");
                Node.Sent alive = t.WaitSent("Alive");
                Assert.Equal("127.0.0.9", alive.To);
                // T's own announcement carries a path made of T alone.
                Assert.Equal("T;", alive["Path"]);
            }
        }

        [Fact]
        public void PeerListShowsNeighboursAndRelayedNodes()
        {
            using (Node t = new Node())
            {
                // A datagram that is not XML comes first, and the packages after it must still be
                // listed.
                new ClientServer.TcpUdpClient().sendAliveNotify("127.0.0.1", "not a package");
                FeedAlive(t, "127.0.0.2", "N", "N", "Free", "On", "N;");
                FeedAlive(t, "127.0.0.3", "F", "N", "Free", "On", "F;N;");
                // F is not T's neighbour in NodeConfigure, so an alive carried by F is not listed.
                FeedAlive(t, "127.0.0.3", "X", "F", "Free", "On", "X;F;");  // F is no neighbour of T
                Assert.True(t.WaitFor(() => Cells(t, "F") != null));
                Assert.Equal("N/On/Free/Yes/127.0.0.2", Cells(t, "N"));
                Assert.Equal("F/On/Free/No/127.0.0.3", Cells(t, "F"));
                // T passes F's alive on with its own ID appended, so "F;N;" becomes "F;N;T;".
                Assert.Equal("F;N;T;", t.WaitSent("Alive", s => s["OId"] == "F")["Path"]);
                // Gives X's package time to be handled before its row is checked as absent.
                Thread.Sleep(300);
                Assert.Null(Row(t, "X"));
            }
        }

        [Fact]
        public void ChatAsksOnlyAFreeOnlinePeer()
        {
            using (Node t = new Node())
            {
                FeedAlive(t, "127.0.0.2", "N", "N", "Free", "On", "N;");
                FeedAlive(t, "127.0.0.3", "F", "N", "Busy", "On", "F;N;");
                Assert.True(t.WaitFor(() => Row(t, "F") != null));
                // Pressing Chat with nothing selected, and then with a Busy peer selected, must
                // send no request.
                t.Click("Chat");
                t.Do(() => Row(t, "F").Selected = true);
                t.Click("Chat");
                Thread.Sleep(300);
                Assert.Empty(t.SentBy("Request"));

                // Sets a new target address; the request then goes there, not to the broadcast
                // address.
                t.Start("127.0.0.9");
                t.Do(() => { Row(t, "F").Selected = false; Row(t, "N").Selected = true; });
                t.Click("Chat");
                Node.Sent request = t.WaitSent("Request");
                Assert.Equal("127.0.0.9", request.To);
                Assert.Equal("N", request["DID"]);
            }
        }

        [Fact]
        public void RequestIsAskedAndRelayed()
        {
            using (Node t = new Node())
            {
                // A request for F passes through T. T appends itself to Path and puts itself first
                // in BPath, so "N;" becomes "N;T;" and "T;N;".
                t.Feed("Request", "OID", "N", "CID", "N", "DID", "F", "Path", "N;", "BPath", "N;");
                Node.Sent relayed = t.WaitSent("Request");
                Assert.Equal(Node.Broadcast, relayed.To);
                Assert.Equal("N;T;", relayed["Path"]);
                Assert.Equal("T;N;", relayed["BPath"]);

                // A request addressed to T is put to the user rather than passed on.
                t.Feed("Request", RequestFromF);
                Assert.True(t.Asking("F send a request to chat,do you accept?"));
                t.Click("No");
            }
        }

        [Fact]
        public void AcceptRepliesBackAndOpensChat()
        {
            using (Node t = new Node())
            {
                t.Feed("Request", RequestFromF);
                Assert.True(t.Asking("F send a request to chat,do you accept?"));
                t.Click("Yes");
                Node.Sent reply = t.WaitSent("Reply");
                // The reply goes to N, the next node back towards F.
                Assert.Equal("127.0.0.2", reply.To);
                // Path is the request path with T appended, and BackPath is that path reversed.
                Assert.Equal("F;N;T;|T;N;F;|Free|Yes", string.Join("|", reply["Path"], reply["BackPath"], reply["Status"], reply["Accept"]));
                Assert.True(t.WaitFor(() => Buddy(t) == "Buddy: F, Path :T;N;F;"));
                Assert.Equal(Node.Broadcast, t.WaitSent("Alive", s => s["Busy"] == "Busy").To);
                Assert.True(t.Form.UdpAliveServer.alreadyTalking);
                Thread.Sleep(300);
                // Confirms that only one reply was sent for the accepted request.
                Assert.Single(t.SentBy("Reply"));
            }
        }

        [Fact]
        public void DeclineAndBusyReplyBackTheSameWay()
        {
            using (Node t = new Node())
            {
                t.Feed("Request", RequestFromF);
                Assert.True(t.Asking("F send a request to chat,do you accept?"));
                t.Click("No");
                Node.Sent no = t.WaitSent("Reply");
                Assert.Equal("127.0.0.2", no.To);
                // A decline is sent back with Free status and Accept set to No.
                Assert.Equal("T;N;F;|Free|No", string.Join("|", no["BackPath"], no["Status"], no["Accept"]));

                t.Feed("Request", RequestFromF);
                Assert.True(t.Asking("F send a request to chat,do you accept?"));
                t.Click("Yes");
                Assert.True(t.WaitFor(() => Buddy(t).StartsWith("Buddy: F")));

                // While T is chatting, a request from N is answered as Busy, addressed back to N.
                t.Feed("Request", "OID", "N", "CID", "N", "DID", "T", "Path", "N;", "BPath", "N;");
                Node.Sent busy = t.WaitSent("Reply", s => s["Status"] == "Busy");
                Assert.Equal("127.0.0.2", busy.To);
                Assert.Equal("N|No", busy["DID"] + "|" + busy["Accept"]);
            }
        }

        [Fact]
        public void RequesterReadsDeclineAndBusy()
        {
            using (Node t = new Node())
            {
                t.Feed("Reply", "OID", "F", "CID", "N", "DID", "T", "Path", "F;N;T;", "BackPath", "T;N;F;", "Status", "Free", "Accept", "No");
                // The label may not exist yet, hence the null check before Visible is read.
                Assert.True(t.WaitFor(() => t.Find<Label>(l => l.Text == "F does not accept your request to talk!")?.Visible == true));
                t.Feed("Reply", "OID", "F", "CID", "N", "DID", "T", "Path", "F;N;T;", "BackPath", "T;N;F;", "Status", "Busy", "Accept", "No");
                Assert.True(t.WaitFor(() => t.Find<Label>(l => l.Text == "F is too busy to talk!")?.Visible == true));
            }
        }

        [Fact]
        public void ChatSendsTypedTextAndShowsBuddysText()
        {
            using (Node t = new Node())
            {
                OpenChatAsRequester(t);
                Assert.True(t.On(() => t.ChatBox(1).Enabled));
                // An empty message must not be sent; the Single check below relies on this.
                t.Do(() => t.ChatBox(1).Text = "");
                t.Click("SEND!");
                t.Do(() => t.ChatBox(1).Text = "hi there");
                t.Click("SEND!");
                Node.Sent chat = t.WaitSent("Chat");
                Assert.Equal("127.0.0.2|F|hi there", chat.To + "|" + chat["DID"] + "|" + chat["Payload"]);
                Assert.Single(t.SentBy("Chat"));

                t.Feed("Chat", "OID", "F", "CID", "N", "DID", "T", "Path", "T;N;F;", "BPath", "F;N;T;", "Payload", "yo");
                // Own lines are shown with ">>", the buddy's lines with "<<", each ending in CRLF.
                Assert.True(t.WaitFor(() => t.ChatBox(3).Text == "T >> hi there\r\nF << yo\r\n"));
            }
        }

        [Fact]
        public void HangupIsShownToBuddyAndBringsTheListBack()
        {
            using (Node t = new Node())
            {
                OpenChatAsRequester(t);
                t.Feed("Hangup", "OID", "F", "CID", "N", "DID", "T", "Path", "F;N;T;", "BPath", "T;N;F;");
                // A hangup from the buddy replaces the buddy line and disables SEND!.
                Assert.True(t.WaitFor(() => Buddy(t) == "F stop the chatting session." && !t.Find<Button>(b => b.Text == "SEND!").Enabled));

                t.Click("Hangup");
                Node.Sent hangup = t.WaitSent("Hangup");
                Assert.Equal("127.0.0.2|F", hangup.To + "|" + hangup["DID"]);
                // After T's own hangup it broadcasts itself Free again, and the peer list panel
                // moves back to Top 0.
                Assert.Equal(Node.Broadcast, t.WaitSent("Alive", s => s["Busy"] == "Free").To);
                Assert.Equal(0, t.On(() => t.Find<ListView>(l => true).Parent.Top));
            }
        }

        [Fact]
        public void ExitIsAnnouncedAndShownOff()
        {
            using (Node t = new Node())
            {
                FeedAlive(t, "127.0.0.2", "N", "N", "Free", "On", "N;");
                Assert.True(t.WaitFor(() => Row(t, "N") != null));
                // An OFF alive from N updates N's existing row; Busy shows "N/A".
                FeedAlive(t, "127.0.0.2", "N", "N", "N/A", "OFF", "N;");
                Assert.True(t.WaitFor(() => Cells(t, "N") == "N/OFF/N/A/Yes/127.0.0.2"));

                // Closing the form must broadcast T as OFF with Busy "N/A".
                t.Close();
                Node.Sent off = t.WaitSent("Alive", s => s["Online"] == "OFF");
                Assert.Equal(Node.Broadcast + "|N/A", off.To + "|" + off["Busy"]);
            }
        }

        [Fact]
        public void CallEventsFollowTheChatSession()
        {
            using (Node t = new Node())
            {
                OpenChatAsRequester(t);
                // The server's alreadyTalking flag is set during the chat and cleared by Hangup.
                Assert.True(t.Form.UdpAliveServer.alreadyTalking);
                t.Click("Hangup");
                Assert.False(t.Form.UdpAliveServer.alreadyTalking);
            }
        }

        [Fact]
        public void RoutingRules()
        {
            using (Node t = new Node())
            {
                Func<string, object[], object> call = (name, args) => typeof(UserFrm)
                    .GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(t.Form, args);
                // the node after the given one; the node itself where it is last or not there
                Assert.Equal("N", call("FindNextNodeinthePath", new object[] { "T", "T;N;F;" }));
                Assert.Equal("F", call("FindNextNodeinthePath", new object[] { "N", "T;N;F;" }));
                Assert.Equal("F", call("FindNextNodeinthePath", new object[] { "F", "T;N;F;" }));
                Assert.Equal("X", call("FindNextNodeinthePath", new object[] { "X", "T;N;F;" }));
                // whole IDs only
                Assert.Equal(true, call("NodeinthePath", new object[] { "N", "T;N;" }));
                // "NN;" must not match "N", because only whole IDs count.
                Assert.Equal(false, call("NodeinthePath", new object[] { "N", "NN;T;" }));
                Assert.Equal(false, call("NodeinthePath", new object[] { "N", "" }));
                // only the neighbours NodeConfigure lists for the first node
                Assert.Equal(true, call("TestNodeConnection", new object[] { "T", "N" }));
                Assert.Equal(false, call("TestNodeConnection", new object[] { "T", "F" }));
                Assert.Equal(true, call("TestNodeConnection", new object[] { "N", "F" }));
                Assert.Equal(false, call("TestNodeConnection", new object[] { "X", "N" }));
            }
        }
    }
}
