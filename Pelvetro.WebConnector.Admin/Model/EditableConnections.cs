using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Collections.ObjectModel;
using System.Linq;
using Pelvetro.WebConnector.Infrastructure;

namespace Pelvetro.WebConnector.Admin.Model
{
    /// <summary>
    /// Connections persisted in rwc_config.dat; the field order in the reader and the writer must
    /// match exactly.
    /// </summary>
    public class EditableConnections : ObservableCollection<EditableConnection>
    {
        public EditableConnections()
        {
            ReadConnectionDataFromFile();
        }

        public EditableConnections(int multiplier)
        {
            CreateTestData(multiplier);
        }

        public EditableConnections(List<EditableConnection> ecList) : base(ecList)
        { }

        // read in the connection data to the observable collection
        public void ReadConnectionDataFromFile()
        {
            var localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string workingFile = Path.Combine(localData, Constants.WCFolderName, Constants.WCConfigFileName);

            if (File.Exists(workingFile))
            {
                try
                {

                    using (var reader = new BinaryReader(File.Open(workingFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        int total = reader.ReadInt32();

                        for (int i = 0; i < total; i++)
                        {
                            var conn = new EditableConnection();
                            conn.Name = reader.ReadString();
                            conn.ScheduleMinutes = reader.ReadInt32();
                            conn.IsActive = reader.ReadBoolean();
                            conn.UsePush = reader.ReadBoolean();
                            conn.ProviderId = reader.ReadString();
                            conn.UserName = reader.ReadString();
                            // The protected password is stored as an Int32 length followed by the
                            // raw bytes.
                            int byteLen = reader.ReadInt32();
                            byte[] encryptedPass = new byte[byteLen];

                            for (int j = 0; j < byteLen; j++)
                            {
                                encryptedPass[j] = reader.ReadByte();
                            }

                            conn.UnprotectPass(encryptedPass);

                            // clear the byte cache as data now in secure string
                            Array.Clear(encryptedPass, 0, encryptedPass.Length);
                            conn.DataFilePath = reader.ReadString();
                            // A record whose address does not parse is skipped and the records after
                            // it still load; a truncated file keeps the connections read before its end.
                            if (Uri.TryCreate(reader.ReadString(), UriKind.Absolute, out Uri requestUri))
                            {
                                conn.RequestUri = requestUri;
                                this.Add(conn);
                            }
                        }

                    }

                }
                catch (Exception)
                {
                }
            }

        }

        // write to disk data from the observable data collection - but ignore any data that is inadequate - eg for a user entry to DB
        // but then exited without saving, or if there's some other problem that which would make the file essentially useless for
        // the web connector service - means we don't carry any garbage
        public void WriteConnectionDataToFile()
        {
            string localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string workingFile = Path.Combine(localData, Constants.WCFolderName, Constants.WCConfigFileName);

            try
            {
                // just count number for writing 'total' at start of file, which will aid in reconstruction when we read it
                int goodItemsCount = 0;

                foreach (EditableConnection eItem in this.Items)
                {
                    // A missing or relative RequestUri has no address to store, so that item is
                    // left out like the others without data. Name is not checked.
                    if (eItem.ScheduleMinutes > 0 && eItem.RequestUri != null && eItem.RequestUri.IsAbsoluteUri && (!String.IsNullOrWhiteSpace(eItem.DataFilePath)))
                    {
                        goodItemsCount++;
                    }
                }

                if (!Directory.Exists(Path.Combine(localData, Constants.WCFolderName)))
                {
                    Directory.CreateDirectory(Path.Combine(localData, Constants.WCFolderName));
                }

                // FileMode.Create truncates at once, so an exception partway leaves the header
                // count larger than the records written.
                using (var writer = new BinaryWriter(File.Open(workingFile, FileMode.Create)))
                {
                    writer.Write(goodItemsCount);

                    foreach (EditableConnection eItem in this.Items)
                    {
                        // only write items with data
                        if (eItem.ScheduleMinutes > 0 && eItem.RequestUri != null && eItem.RequestUri.IsAbsoluteUri && (!String.IsNullOrWhiteSpace(eItem.DataFilePath)))
                        {
                            writer.Write(eItem.Name ?? "");
                            writer.Write(eItem.ScheduleMinutes);
                            writer.Write(eItem.IsActive);
                            writer.Write(eItem.UsePush);
                            // BinaryWriter.Write(string) throws on null, so a missing ProviderId,
                            // UserName or Name is written as empty.
                            writer.Write(eItem.ProviderId ?? "");
                            writer.Write(eItem.UserName ?? "");
                            byte[] protectedPass = eItem.ProtectPass();

                            writer.Write(protectedPass.Length);

                            for (int i = 0; i < protectedPass.Length; i++)
                            {
                                writer.Write(protectedPass[i]);
                            }

                            writer.Write(eItem.DataFilePath);
                            writer.Write(eItem.RequestUri.AbsoluteUri);
                        }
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
                    // Builds fake rows for the UI; the null argument is passed in the password
                    // position.
                    this.Add(new EditableConnection("Test Connection", 10, true, false, "12345", "test_user", null, @"http://www.google.com.au", @"c:\"));
                }

            }
        }

    }
}
