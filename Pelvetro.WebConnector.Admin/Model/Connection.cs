/*
 * Models one web connector connection: its schedule, active and push flags, provider and user
 * credentials, request address and company file path. Every property setter raises PropertyChanged
 * so bound views refresh, and IDataErrorInfo checks the schedule, URL and file path for the edit
 * form. The password lives in a SecureString and is turned into DPAPI-protected bytes by
 * ProtectPass and back by UnprotectPass. Clone and CopyFrom provide the snapshots used for
 * cancellable editing.
 */
using Pelvetro.WebConnector.Infrastructure;
using System;
using System.ComponentModel;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Pelvetro.WebConnector.Admin.Model
{
    public class Connection: INotifyPropertyChanged, ICloneable, IDataErrorInfo
    {
        /// <summary>
        /// Shared counter for Id: each call of the full constructor takes the current value and
        /// then increments it, so the first such connection gets 0 and the next gets 1.
        /// </summary>
        private static int globalId;
        private int _id;
        private string _name;
        private int _scheduleMinutes;
        private bool _isActive;
        private bool _usePush;
        private string _providerId;
        private string _userName;
        private Guid _internalId;
        private SecureString _securePass;
        private Uri _requestUri;
        private string _dataFilePath;
        private bool _isSelected;

        /// <summary>
        /// Leaves Id at 0 and RequestUri and the strings null; only IsActive and a fresh InternalId
        /// are set.
        /// </summary>
        public Connection()
        {
            IsActive = true;
            InternalId = Guid.NewGuid();
        }
        
        public Connection(string name, int scheduleMinutes, bool isActive, bool usePush, string providerId, string userName, SecureString securePass, string requestUri, string dataFilePath)
        {
            this.Name = name;
            this.ScheduleMinutes = scheduleMinutes;
            this.IsActive = isActive;
            this.UsePush = usePush;
            this.ProviderId = providerId;
            this.UserName = userName;
            this.SecurePassword = securePass;
            this.DataFilePath = dataFilePath;
            InternalId = Guid.NewGuid();
            this.Id = globalId++;
            if (!string.IsNullOrWhiteSpace(requestUri))
                this.RequestUri = new Uri(requestUri);
            else
                this.RequestUri = new Uri(@"http://localhost/");
        }

        [DisplayName("ID")]
        public int Id 
        {
            get { return _id; }
            set { _id = value; OnPropertyChanged("Id"); }
        }
        public Guid InternalId
        {
            get { return _internalId; }
            set { _internalId = value; OnPropertyChanged("InternalId"); }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { _isSelected = value; OnPropertyChanged("IsSelected"); }
        }
        public string Name
        {
            get { return _name; }
            set { _name = value; OnPropertyChanged("Name"); }
        }
        public int ScheduleMinutes 
        {
            get { return _scheduleMinutes; }
            set { _scheduleMinutes = value; OnPropertyChanged("ScheduleMinutes"); }
        }
        public bool IsActive
        { 
            get { return _isActive; }
            set { _isActive = value; OnPropertyChanged("IsActive"); }
        }
        public bool UsePush
        {
            get { return _usePush; }
            set { _usePush = value; OnPropertyChanged("UsePush"); }
        }
        public string ProviderId
        {
            get { return _providerId; }
            set { _providerId = value; OnPropertyChanged("ProviderId"); }
        }
        public string UserName
        {
            get { return _userName; }
            set { _userName = value; OnPropertyChanged("UserName"); }
        }
        public SecureString SecurePassword
        {
            get { return _securePass; }
            set { _securePass = value; OnPropertyChanged("SecurePassword"); }
        }
        public Uri RequestUri
        {
            get { return _requestUri; }
            set { _requestUri = value; OnPropertyChanged("RequestUri"); }
        }
        public string DataFilePath
        {
            get { return _dataFilePath; }
            set { _dataFilePath = value; OnPropertyChanged("DataFilePath"); }
        }


        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Overwrites every property except IsSelected, including Id and InternalId, so the target
        /// takes on the source's identity; a null conn changes nothing.
        /// </summary>
        public void CopyFrom(Connection conn)
        {
            if (conn != null)
            {
                Name = conn.Name;
                ScheduleMinutes = conn.ScheduleMinutes;
                IsActive = conn.IsActive;
                UsePush = conn.UsePush;
                ProviderId = conn.ProviderId;
                UserName = conn.UserName;
                // Copy gives the target its own SecureString, so clearing or disposing one leaves
                // the other intact.
                SecurePassword = conn.SecurePassword?.Copy();
                Id = conn.Id;
                InternalId = conn.InternalId;
                DataFilePath = conn.DataFilePath;
                // Rebuilds the Uri from its original string, so conn.RequestUri must not be null
                // here.
                RequestUri = new Uri(conn.RequestUri.OriginalString);
            }
        }
        /// <summary>
        /// Encrypt the password for storage.
        /// </summary>
        /// <returns>The encrypted password, or null if encryption failed.</returns>
        public byte[] ProtectPass()
        {
            try
            {
                // NetworkCredential turns the SecureString into a managed plain string, which is
                // then UTF-8 encoded for DPAPI.
                var plainPass = new NetworkCredential(string.Empty, SecurePassword).Password;
                // LocalMachine scope ties the bytes to this computer rather than to one user, and
                // the same Constants.AdditionalEntropy must be given to Unprotect, or decryption
                // fails.
                return ProtectedData.Protect(Encoding.UTF8.GetBytes(plainPass), Constants.AdditionalEntropy, DataProtectionScope.LocalMachine);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        /// <summary>
        /// Decrypt the enciphered password and assign it to the
        /// SecurePassword property.
        /// </summary>
        public void UnprotectPass(byte[] encryptedPass)
        {
            try
            {
                // SecurePassword is assigned only after decryption succeeds, so a
                // CryptographicException leaves the current password in place.
                var secStr = new SecureString();
                // An empty array gives an empty password without calling DPAPI; encryptedPass must
                // not be null.
                if (encryptedPass.Length > 0)
                {
                    var clearPass = ProtectedData.Unprotect(encryptedPass, Constants.AdditionalEntropy, DataProtectionScope.LocalMachine);
                    // Reverses the UTF-8 encoding done in ProtectPass; for example, bytes 0x61
                    // 0x62 give the chars 'a' and 'b', which are appended one at a time.
                    char[] passChars = Encoding.UTF8.GetChars(clearPass);
                    for (int i = 0; i < passChars.Length; i++)
                    {
                        secStr.AppendChar(passChars[i]);
                    }
                    // Zeroes the temporary character array once its contents are in the
                    // SecureString.
                    Array.Clear(passChars, 0, passChars.Length);
                }
                SecurePassword = secStr;
            }
            catch (CryptographicException)
            {
                // can be recreated
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Property names are passed as string literals, so renaming a property also needs its
        /// matching string changed.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #region ICloneable

        /// <summary>
        /// Creates a new Connection instance containing
        /// copies of the member fields.
        /// </summary>
        public object Clone()
        {
            // MemberwiseClone shares the SecurePassword instance with the original; the
            // PropertyChanged subscribers stay with the original alone.
            var clone = (Connection)MemberwiseClone();
            clone.PropertyChanged = null;
            // member fields of ref type require deep-copy
            clone.RequestUri = new Uri(this.RequestUri.OriginalString);
            return clone;
        }
        #endregion // ICloneable

        #region IDataErrorInfo

        /// <summary>
        /// Null means the object as a whole has no error; only the per-property checks below report
        /// problems.
        /// </summary>
        string IDataErrorInfo.Error
        {
            get { return null; }
        }

        string IDataErrorInfo.this[string columnName]
        {
            get
            {
                // A null or unknown column name falls through to null, which means valid.
                if (columnName != null)
                {
                    switch (columnName)
                    {
                        case "ScheduleMinutes": // must be > 0
                            // For example, 0 or -5 yields the message, while 1 passes.
                            if (ScheduleMinutes <= 0)
                                return "Please provide a value in minutes for the request schedule.";
                            break;
                        case "RequestUri":
                            // A missing or relative Uri has no address for requests; an absolute one
                            // always has.
                            if (RequestUri == null || !RequestUri.IsAbsoluteUri)
                                return "Please provide a Url for requests.";
                            break;
                        case "DataFilePath":
                            // Only null or empty fails; a path of whitespace passes this check.
                            if (String.IsNullOrEmpty(DataFilePath))
                                return "Please provide the path to the QBW file for this connection.";
                            break;
                    }
                }
                return null;
            }
        }
        #endregion // IDataErrorInfo
    }
}
