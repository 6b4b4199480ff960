using System;
using System.IO;
using System.Text;

namespace RxSolutionSyncApp.GenericTasks
{
    class ModifyLocalSettings
    {
        /// <summary>
        /// Appends the message as one line to today's log file in the Logs folder beside the program.
        /// </summary>
        public void WriteToFile(string Message)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            Directory.CreateDirectory(path);
            string filepath = Path.Combine(path, "ServiceLog_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
            File.AppendAllText(filepath, Message + Environment.NewLine);
        }

        /// <summary>
        /// The token setting holds the token as Base64 of its UTF-8 bytes; a value that is not Base64
        /// gives an empty token, which the gateway refuses.
        /// </summary>
        public string Decrypt(string cipherText)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(cipherText));
            }
            catch (FormatException)
            {
                return "";
            }
        }
    }
}
