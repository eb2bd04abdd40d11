using WinChatFormLibrary;
using System.Windows.Forms;

namespace WinChat
{
    class PocketP2PChat
    {
        /// <summary>
        /// Entry point; Application.Run blocks until the UserFrm window closes.
        /// </summary>
        static void Main(string[] args)
        {
            //new UserFrm(), see the source of UserFrm in the WinChatFormLibrary
            Application.Run(new UserFrm());

            // Runs only after the main window has closed.
            Application.Exit();
        }
    }
}
