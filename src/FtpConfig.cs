using System.Data.SQLite;


namespace SyroRex
{
    /// <summary>
    /// Holds FTP connection settings; values are set once through the constructor.
    /// </summary>
    class FtpConfig
    {

        public FtpConfig(string host, string username, string password, string passive, string uploadPath)
        {
            Host = host;
            Username = username;
            Password = password;
            Passive = passive;
            UploadPath = uploadPath;
        }

        /// <summary>
        /// Host and UploadPath are joined with no separator, so UploadPath must start with "/".
        /// </summary>
        public string getUploadDirectory()
        {
            return "ftp://" + Host + this.UploadPath;
        }

        public string Host { get; }
        public string Username { get; }
        public string Password { get; }
        public string Passive { get; }
        public string UploadPath { get; }

    }
}
