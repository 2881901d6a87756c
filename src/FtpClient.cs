/*
 * Moves local files to an FTP server. compressFile gzips a file into the "generated" folder and
 * deletes the original. uploadFile first makes sure the configured upload directory exists, then
 * streams the file there in binary passive mode. Every FTP address, login and password is read
 * from the FtpConfig of the RemoteSyroRexConfigManager passed to the constructor, so that
 * configuration must be loaded before any method here runs. directoryExists and MakeFTPDir back
 * uploadFile's directory step: a failed listing counts as a missing directory, and creation then
 * walks the upload path one segment at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace SyroRex
{
    class FtpClient
    {
        /// <summary>
        /// Source of the host, credentials and upload path, read anew through FtpConfig on every
        /// call.
        /// </summary>
        RemoteSyroRexConfigManager configManager;

        public FtpClient(RemoteSyroRexConfigManager configManager)
        {
            this.configManager = configManager;
        }

        /// <summary>
        /// Checks the directory with directoryExists and, if that returns false, builds it with
        /// MakeFTPDir from Host and UploadPath. The target URL is getUploadDirectory() followed
        /// directly by the file name, so UploadPath must end with "/" for the file to land inside
        /// it. Transfer errors are logged and rethrown.
        /// </summary>
        public FtpWebResponse uploadFile(FileInfo fileInfo)
        {
            Program.log.Info("EnsureExists remote directory: " + configManager.FtpConfig.getUploadDirectory());
            if (!directoryExists(configManager.FtpConfig.getUploadDirectory()))
            {
                MakeFTPDir(configManager.FtpConfig.Host, configManager.FtpConfig.UploadPath, configManager.FtpConfig.Username, configManager.FtpConfig.Password);
                Program.log.Info("Created directory: " + configManager.FtpConfig.getUploadDirectory());
            }
            Program.log.Info("Uploading file: " + fileInfo.Name);
            Program.log.Info("Path: " + fileInfo.FullName);
            FtpWebRequest reqFTP = null;
            FileStream fs = null;
            Stream ftpStream = null;
            try
            {
                reqFTP = (FtpWebRequest)FtpWebRequest.Create(configManager.FtpConfig.getUploadDirectory() + fileInfo.Name);
                reqFTP.Credentials = new NetworkCredential(configManager.FtpConfig.Username, configManager.FtpConfig.Password);
                reqFTP.Method = WebRequestMethods.Ftp.UploadFile;
                reqFTP.UseBinary = true;
                reqFTP.KeepAlive = true;
                reqFTP.UsePassive = true;
                // ContentLength gives the request the exact number of bytes it will receive.
                reqFTP.ContentLength = fileInfo.Length;
                int buffLength = 4097;
                byte[] buff = new byte[buffLength];
                int contentLen;

                // Counts down the bytes still to send. Example: a 10000-byte file with the
                // 4097-byte buffer is sent as 4097, 4097 and 1806 bytes, and the loop then stops
                // at 0.
                int remaining = (int)fileInfo.Length;

                fs = fileInfo.OpenRead();
                ftpStream = reqFTP.GetRequestStream();
                while (remaining > 0)
                {
                    // Read may return fewer bytes than requested, so only contentLen bytes are
                    // written and subtracted.
                    contentLen = fs.Read(buff, 0, buffLength);
                    ftpStream.Write(buff, 0, contentLen);
                    remaining -= contentLen;
                }
            }
            catch (Exception e)
            {
                Program.log.Error(e.ToString());
                throw;
            }
            finally
            {
                // Runs whether or not the copy succeeded, so both streams are released even when
                // the exception is rethrown.
                if (fs != null)
                {
                    fs.Flush();
                    fs.Close();
                }
                if (ftpStream != null)
                    ftpStream.Close();
            }

            // The reply is fetched only after the request stream has been closed, because
            // FtpWebRequest finishes the upload when that stream closes.
            FtpWebResponse response = (FtpWebResponse)reqFTP.GetResponse();
            response.Close();
            return response;
        }

        /// <summary>
        /// Writes fi gzip-compressed to generated\&lt;name&gt;.gz under the current working
        /// directory, deletes the original and returns a FileInfo for the new file. Example:
        /// report.xml becomes generated\report.xml.gz. File.Create does not create folders, so
        /// "generated" must already exist, and it overwrites any earlier file with the same name.
        /// </summary>
        public FileInfo compressFile(FileInfo fi)
        {
            string gzipFIleName = fi.Name + ".gz";
            Program.log.Info("Kompresowanie pliku...");
            using (FileStream originalFileStream = fi.OpenRead())
            {
                // Hidden files and files already ending in .gz are not compressed; they are kept
                // and returned as they are.
                if (((File.GetAttributes(fi.FullName) & FileAttributes.Hidden) != FileAttributes.Hidden) & fi.Extension != ".gz")
                {
                    using (FileStream compressedFileStream = File.Create("generated\\" + gzipFIleName))
                    {
                        using (System.IO.Compression.GZipStream compressionStream = new System.IO.Compression.GZipStream(compressedFileStream, System.IO.Compression.CompressionMode.Compress))
                        {
                            // The nested usings dispose the GZipStream before the file stream,
                            // which writes the final compressed block before the file is closed.
                            originalFileStream.CopyTo(compressionStream);
                        }
                    }
                }
                else
                    return fi;
            }
            Program.log.Info("Zakonczono kompresje");
            // The source is deleted only after the compressed copy has been written and closed, so
            // a failure during compression leaves it in place.
            if (fi.Exists)
            {
                fi.Delete();
                Program.log.Info("Usunieto wersje robocza xml");

            }
            return new FileInfo(Path.Combine("generated", gzipFIleName));
        }
        /// <summary>
        /// Sends one MakeDirectory for the full upload URL. A reply of
        /// ActionNotTakenFileUnavailable returns true, the same as a successful creation, and any
        /// other FTP error returns false.
        /// </summary>
        private bool createFTPDirectory()
        {
            try
            {
                System.Uri target = new Uri(configManager.FtpConfig.getUploadDirectory());
                FtpWebRequest reqFTP;
                reqFTP = (FtpWebRequest)FtpWebRequest.Create(target);
                reqFTP.Method = WebRequestMethods.Ftp.MakeDirectory;
                reqFTP.Credentials = new NetworkCredential(configManager.FtpConfig.Username, configManager.FtpConfig.Password);
                reqFTP.UsePassive = true;
                reqFTP.UseBinary = true;
                reqFTP.KeepAlive = false;
                System.IO.Stream ftpStream = null;

                FtpWebResponse response = (FtpWebResponse)reqFTP.GetResponse();
                ftpStream = response.GetResponseStream();
                ftpStream.Close();
                response.Close();
                Program.log.Info("Stworzono nowy katalog na FTP");
                return true;
            }
            catch (WebException ex)
            {
                // ex.Response holds the server's FTP status for the failed command.
                FtpWebResponse response = (FtpWebResponse)ex.Response;
                if (response.StatusCode ==
                        FtpStatusCode.ActionNotTakenFileUnavailable)
                {
                    response.Close();
                    return true;
                }
                else
                {
                    response.Close();
                    return false;
                }
            }

        }

        /// <summary>
        /// Treats a successful ListDirectory on the URL as proof that the directory exists. Any
        /// WebException, whatever its cause, gives false, while other exception types propagate to
        /// the caller.
        /// </summary>
        public bool directoryExists(string directory)
        {
            bool exist = true;
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(directory);
            request.Method = WebRequestMethods.Ftp.ListDirectory;
            request.Credentials = new NetworkCredential(configManager.FtpConfig.Username, configManager.FtpConfig.Password);

            try
            {
                // The using disposes the listing response without reading it; only the fact that
                // the call succeeded matters.
                using(request.GetResponse())
                {
                    Program.log.Info("FTP Directory exists");
                    exist = true;
                }
              
            }
            catch (WebException)
            {
                Program.log.Info("FTP Directory don't exists");
                exist = false;
            }
            return exist;
        }
        public static void MakeFTPDir(string ftpAddress, string pathToCreate, string login, string password)
        {
            string[] subDirs = pathToCreate.Split('/');

            string currentDir = string.Format("ftp://{0}", ftpAddress);

            foreach (string subDir in subDirs)
            {
                try
                {
                    currentDir = currentDir + "/" + subDir;

                    var requestDir = (FtpWebRequest)FtpWebRequest.Create(currentDir);
                    requestDir.Method = WebRequestMethods.Ftp.MakeDirectory;
                    requestDir.UseBinary = true;
                    requestDir.Credentials = new NetworkCredential(login, password);
                    var resMkDir = (FtpWebResponse)requestDir.GetResponse();
                    resMkDir.GetResponseStream().Close();
                    resMkDir.Close();
                    Program.log.Info("Created directory: " + subDir);
                }
                catch (Exception)
                {

                }
            }
        }
    }
}
