/*
 * Wraps FtpWebRequest around one base URL to download, list, upload and delete files. Each
 * operation builds a fresh request through GetRequest, so the only state shared between calls is
 * the URL and the credential. Any failure is rethrown as a plain Exception with a French message,
 * keeping the original as its inner exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Net40Utils.FTP
{
    public class FTPService : IDisposable
    {
        NetworkCredential _credential;

        public string Url { get; private set; }

        public FTPService(string url, NetworkCredential credentials = null)
        {
            Url = url;
            _credential = credentials;
        }

        FtpWebRequest GetRequest(string mode, string path = "")
        {
            var request = (FtpWebRequest)WebRequest.Create(Url + path);

            request.Method = mode;
            request.Credentials = _credential;
            // Timeout is in milliseconds, so this is 10 seconds.
            request.Timeout = 1000 * 10;
            request.UsePassive = true;
            request.UseBinary = true;
            request.KeepAlive = false;

            return request;
        }

        /// <summary>
        /// Copies the response stream into destination, replacing any existing file there because
        /// of FileMode.Create, and returns destination as given.
        /// </summary>
        public string DownloadFile(string filename, string destination)
        {
            try
            {
                FtpWebRequest request = this.GetRequest(WebRequestMethods.Ftp.DownloadFile, string.Format("/{0}", filename));

                using (Stream ftpStream = ((FtpWebResponse)request.GetResponse()).GetResponseStream())
                using (Stream fileStream = File.Open(destination, FileMode.Create))
                {
                    CopyStream(ftpStream, fileStream);
                }

                return destination;
            }
            catch (Exception ex)
            {
                throw new Exception("Erreur lors de l'enregistrement du fichier à partir du FTP.", ex);
            }
        }


        /// <summary>
        /// Lists the base URL with one name per line and keeps names ending in extension. The
        /// default "" keeps every name, because EndsWith("") is true, and null also keeps every
        /// name. With ".csv", "a.csv" is kept and "a.txt" is dropped.
        /// </summary>
        public List<string> GetListFiles(string extension = "")
        {
            var filenames = new List<string>();

            try
            {
                FtpWebRequest listRequest = this.GetRequest(WebRequestMethods.Ftp.ListDirectory, "");

                using (Stream listStream = ((FtpWebResponse)listRequest.GetResponse()).GetResponseStream())
                using (StreamReader listReader = new StreamReader(listStream))
                {
                    while (!listReader.EndOfStream)
                    {
                        string filename = listReader.ReadLine();

                        if (extension == null || filename.EndsWith(extension))
                        {
                            filenames.Add(filename);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Erreur lors de la récupération de la liste des fichiers du FTP.", ex);
            }

            return filenames;
        }

        public void TransfertFile(string filename)
        {
            // Only the name part is used remotely: "C:\out\a.txt" is uploaded as "/a.txt".
            string strippedFilename = Path.GetFileName(filename);
            FtpWebRequest request = this.GetRequest(WebRequestMethods.Ftp.UploadFile, string.Format("/{0}", strippedFilename));

            try
            {
                using (FileStream fs = new FileStream(filename as string, FileMode.Open))
                {
                    // The whole local file is read into one buffer before the upload starts.
                    byte[] data = new byte[fs.Length];
                    fs.Read(data, 0, data.Length);

                    using (Stream streamToWrite = request.GetRequestStream())
                    {
                        streamToWrite.Write(data, 0, data.Length);
                        streamToWrite.Flush();
                        streamToWrite.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Erreur lors de l'envoi du fichier {0} sur le FTP", filename), ex);
            }
        }


        public void DeleteFile(string filename)
        {
            try
            {
                FtpWebRequest request = this.GetRequest(WebRequestMethods.Ftp.DeleteFile, string.Format("/{0}", filename));

                // The command is sent when GetResponse is called, and the empty using block only
                // disposes the response.
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                {
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Erreur lors de la suppression du fichier {0} sur le FTP.", filename), ex);
            }
        }

        static void CopyStream(Stream input, Stream output)
        {
            // Copies in 8 KB chunks and stops when Read returns 0 at the end of the input.
            byte[] buffer = new byte[8 * 1024];
            int len;
            while ((len = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, len);
            }
        }

        /// <summary>
        /// Only clears the URL and credential, because no connection is kept open between calls.
        /// </summary>
        public void Dispose()
        {
            _credential = null;
            this.Url = null;
        }
    }
}
