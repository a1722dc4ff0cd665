/*
 * Holds the settings for one SQL Server connection and builds two connection strings from them:
 * ConnectionString with the real password, and PrintConnectionString with the password masked.
 * Both emit the same keys in the same order, so a change to one needs the same change in the
 * other.
 */
using System.Windows.Forms;
using System.Text;
using Pelmevia.Utility;

namespace WtSqlTool
{
    public class WtConnectionInfo
    {
        public string Server = "(local)";
        public string Database = "master";
        public string LogonId = "SA";
        public string Password = "";
        public bool Integrated = true;
        /// <summary>
        /// When true, Password holds a scrambled value that ConnectionString passes through
        /// PelmeviaCrypt.Decrypt before appending; set it false for a plain-text password.
        /// </summary>
        public bool PswdScrambled = true;

        public string ConnectionString
        {
            get
            {

                StringBuilder sb = new StringBuilder();
                sb.Append("data source=");
                sb.Append(Server);
                sb.Append(";initial catalog=");
                sb.Append(Database);
                sb.Append(";persist security info=False;user id=");
                sb.Append(LogonId);
                sb.Append(";Password=");
                sb.Append(PswdScrambled ? PelmeviaCrypt.Decrypt(Password) : Password);
                sb.Append(";packet size=4096");
                // The SSPI key comes after user id and Password, which are written whether or not
                // Integrated is set.
                if (Integrated) {
                    sb.Append(";Integrated Security=SSPI");
                }
                sb.Append(";Connect Timeout=60");
                return sb.ToString();
            }
        }

        public string PrintConnectionString()
        {

            StringBuilder sb = new StringBuilder();
            sb.Append("data source=");
            sb.Append(Server);
            sb.Append(";initial catalog=");
            sb.Append(Database);
            sb.Append(";persist security info=False;user id=");
            sb.Append(LogonId);
            sb.Append(";Password=");
            sb.Append("*****");
            sb.Append(";packet size=4096");
            if (Integrated)
            {
                sb.Append(";Integrated Security=SSPI");
            }
            sb.Append(";Connect Timeout=60");
            return sb.ToString();
        }
    }
}
