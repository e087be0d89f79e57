using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Pelvetro.WebConnector.Infrastructure;

namespace Pelvetro.WebConnector.Admin.Model
{
    /// <summary>
    /// Log entries are stored one per line in rwc_log.dat, with fields separated by the 0x1F unit
    /// separator.
    /// </summary>
    public class LogData : ObservableCollection<LogItem>
    {
        // constructor
        public LogData(bool readLogFile)
        {
            if (readLogFile)
            {
                ReadDataFromLogFile();
            }
        }

        // constructor that creates log items for a user-selected number of test entries
        public LogData(int multiplier)
        {
            CreateTestData(multiplier);
        }

        public LogData(List<LogItem> itmList) : base(itmList)
        { }

        // read in the log data to the observable collection
        public void ReadDataFromLogFile()
        {
            var localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string workingFile = System.IO.Path.Combine(localData, Constants.WCFolderName, Constants.WCLogFileName);

            if (File.Exists(workingFile))
            {
                try
                {
                    // read log data from file
                    var dataArray = File.ReadAllLines(workingFile);

                    foreach (string s in dataArray)
                    {
                        char delimiter = Constants.Delimiter;
                        // Line breaks in a message are written as spaces, so each record is one line.
                        string[] values = s.Split(delimiter);
                        var nextItem = new LogItem();

                        // Fields beyond the fourth are ignored; the trailing separator written on
                        // save produces an empty fifth field.
                        for (int i = 0; i < values.Length; i++)
                        {
                            switch (i)
                            {
                                case 0:
                                    nextItem.Source = values[i];
                                    break;
                                case 1:
                                    nextItem.Timestamp = values[i];
                                    break;
                                case 2:
                                    nextItem.Level = values[i];
                                    break;
                                case 3:
                                    nextItem.Message = values[i];
                                    break;
                            }
                        }
                        // only add if there's data
                        if (!string.IsNullOrWhiteSpace(nextItem.Source) && !String.IsNullOrWhiteSpace(nextItem.Timestamp) && !String.IsNullOrWhiteSpace(nextItem.Message))
                        {
                            this.Add(nextItem);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        // Write the entire contents of the collection to the log file, overwriting any existing files - intent is to be used sparingly for
        // purge, add, or edit functions
        public void WriteAllLogDataToFile()
        {
            char delimiter = Constants.Delimiter;

            string localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string workingFile = System.IO.Path.Combine(localData, Constants.WCFolderName, Constants.WCLogFileName);

            try
            {
                if (!Directory.Exists(System.IO.Path.Combine(localData, Constants.WCFolderName)))
                {
                    Directory.CreateDirectory(System.IO.Path.Combine(localData, Constants.WCFolderName));
                }

                // Will overwrite if the destination file already exists.
                using (var fs = new StreamWriter(workingFile, false))
                {
                    foreach (LogItem li in this.Items)
                    {
                        string workingItem = string.Empty;

                        // only write item if there's data - so we don't blank file if we get problems
                        if (!string.IsNullOrWhiteSpace(li.Source) && !String.IsNullOrWhiteSpace(li.Timestamp) && !String.IsNullOrWhiteSpace(li.Message))
                        {
                            // Order must match the reader: Source, Timestamp, Level, Message, then
                            // a trailing separator.
                            workingItem = li.Source + delimiter.ToString() + li.Timestamp + delimiter.ToString() + li.Level + delimiter.ToString() + li.Message.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ') + delimiter.ToString();
                            fs.WriteLine(workingItem);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // Append a single log item to the log file - intent is to be used as a log wanted events added as they happen:
        // Note LogData collection is still handled separately - this is just to keep the log data file uptodate as the app is running
        public void WriteLogEventToFile(LogItem item)
        {
            char delimiter = Constants.Delimiter;

            string localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string workingFile = System.IO.Path.Combine(localData, Constants.WCFolderName, Constants.WCLogFileName);

            try
            {
                if (!Directory.Exists(System.IO.Path.Combine(localData, Constants.WCFolderName)))
                {
                    Directory.CreateDirectory(System.IO.Path.Combine(localData, Constants.WCFolderName));
                }

                // Will append if the destination file already exists.
                using (var fs = new StreamWriter(workingFile, true))
                {
                    string workingItem = string.Empty;

                    // only write item if there's data - so we don't blank file if we get problems
                    if (!string.IsNullOrWhiteSpace(item.Source) && !String.IsNullOrWhiteSpace(item.Timestamp) && !String.IsNullOrWhiteSpace(item.Message))
                    {
                        workingItem = item.Source + delimiter.ToString() + item.Timestamp + delimiter.ToString() + item.Level + delimiter.ToString() + item.Message.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ') + delimiter.ToString();
                        fs.WriteLine(workingItem);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // creates one fake data item per multiplier unit as specified by user param (eg 1x = 1 row, 2x = 2 rows etc)
        // method is only used for UI development
        private void CreateTestData(int multiplier)
        {
            if (multiplier > 0)
            {
                for (int i = 0; i < multiplier; i++)
                {
                    this.Add(new LogItem("Test Name", "Information", "05/03/2020 13:05", "Successful request"));
                }

            }
        }
    }

    /// <summary>
    /// LogItem is a model of a log entry that can be edited and observed in
    /// an ObservableCollection.
    /// </summary>
    public class LogItem : INotifyPropertyChanged, ICloneable
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// A static counter shared by all instances and not thread-safe; ids restart at 0 each run,
        /// so they are not stable across reloads.
        /// </summary>
        private static int globalId = 0;

        public LogItem()
        {
            this.Id = globalId;
            globalId++;
        }

        public LogItem(string srcName, string level, string evtTime, string msg)
        {
            Source = srcName;
            Level = level;
            Timestamp = evtTime;
            Message = msg;

            this.Id = globalId;
            globalId++;
        }

        private int _id;

        [DisplayName("LogID")]
        public int Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
                OnPropertyChanged("Id");
            }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        private string _srcName;
        public string Source
        {
            get
            {
                return _srcName;
            }
            set
            {
                _srcName = value;
                OnPropertyChanged("Source");
            }
        }

        private string _level;
        public string Level
        {
            get
            {
                return _level;
            }
            set
            {
                _level = value;
                OnPropertyChanged("Level");
            }
        }

        private string _evtTime;
        public string Timestamp
        {
            get
            {
                return _evtTime;
            }
            set
            {
                _evtTime = value;
                OnPropertyChanged("Timestamp");
            }
        }

        private string _message;
        public string Message
        {
            get
            {
                return _message;
            }
            set
            {
                _message = value;
                OnPropertyChanged("Message");
            }
        }

        public override string ToString() { return Timestamp + " " + Source + " - " + Level + ": " + Message; }

        /// <summary>
        /// Copies the four content fields only; Id and IsSelected keep their own values.
        /// </summary>
        public void CopyFrom(LogItem li)
        {
            if (li != null)
            {
                this.Source = li.Source;
                this.Level = li.Level;
                this.Timestamp = li.Timestamp;
                this.Message = li.Message;
            }
        }

        /// <summary>
        /// A shallow copy keeps the same Id and copies the PropertyChanged subscribers.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

    }
}
