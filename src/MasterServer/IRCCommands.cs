using System.Linq;

namespace MasterServer
{
    public class IRCCommands
    {
        #region Constants - Commands

        public const string CmdRestart = "restart";

        #endregion Constants - Commands

        #region Initialise

        public IRCCommands()
        {
            PrepareCommands();
        }

        void PrepareCommands()
        {
            Server.Irc.OnPrivateMessage += OnPrivateMessage;
        }

        void OnPrivateMessage(string server, string user, string msg)
        {
            // Commands should be presented like this to the server:
            // PRIVMSG server_name :password command
            var split = msg.Split(' ');
            // The message must hold the password first and the command second. Any words after the
            // command are ignored.
            if (split.Length < 2)
            {
                Logger.Log("Invalid command received (must start with a password).");
                return;
            }

            if (!CmdAuthorised(user, split[0]))
                return;

            string command = split[1].ToLower();
            if (command == CmdRestart)
                Server.Restart();
            else
                Logger.Log("Unknown command from user: " + user);
        }

        #endregion Initialise

        bool CmdAuthorised(string user, string password)
        {
            // The match is the first entry beginning with "user:", ignoring case. A password that
            // contains ':' fails the two-part check below.
            // An Admins entry with no items reads as null.
            var match = (Config.ConfigFile.Admins ?? new string[0]).FirstOrDefault(a => 
                a.ToLower().StartsWith(user.ToLower() + ":"));
            
            if (match == null)
            {
                Logger.Log("Invalid auth attempt from unknown user: " + user);
                return false;
            }

            var results = match.Split(new char[] { ':' });
            if (results.Length != 2)
            {
                Logger.Log("Invalid admin settings in config for user: " + user);
                return false;
            }

            // The password comparison is exact and case-sensitive, unlike the user name match.
            if (results[1] != password)
            {
                Logger.Log("Invalid password provided by user: " + user);
                return false;
            }

            return true;
        }
    }
}
