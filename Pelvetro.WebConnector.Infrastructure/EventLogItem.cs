using System;
using System.IO;

namespace Pelvetro.WebConnector.Infrastructure
{
    /// <summary>
    /// Definition for an item to be logged
    /// </summary>
    public class EventLogItem
    {
        public EventLogItem()
        {
            this.Id = Guid.NewGuid();
        }

        public Guid Id;

        public string Source;

        public string Level;

        public string Timestamp;

        public string Message;

        /// <summary>
        /// Write record to normal user LocalApplicationData area
        /// </summary>
        public void WriteToFile()
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string fileName = Path.Combine(folder, Constants.WCFolderName, Constants.WCLogFileName);

            try
            {
                var delim = Constants.Delimiter;

                if (!Directory.Exists(Path.Combine(folder, Constants.WCFolderName)))
                {
                    Directory.CreateDirectory(Path.Combine(folder, Constants.WCFolderName));
                }

                // OpenOrCreate - This will obtain the file if it exists, or if not create one
                using (var stream = new StreamWriter(fileName, true))
                {
                    var data = string.Empty;
                    if (!string.IsNullOrWhiteSpace(this.Source) && !string.IsNullOrWhiteSpace(this.Timestamp) && !string.IsNullOrWhiteSpace(this.Message))
                    {
                        data = this.Source + delim.ToString() + this.Timestamp + delim.ToString() + this.Level + delim.ToString() + this.Message.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ') + delim.ToString();

                        // Append a line, this will add a new line by default
                        stream.WriteLine(data);
                    }
                }
            }
            catch (Exception)
            {
                // this can get tricky, so just fail silently and continue execution, log file could be locked or contain invalid characters
            }
        }
    }
}
