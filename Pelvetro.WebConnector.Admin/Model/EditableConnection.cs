/*
 * A Connection that supports IEditableObject: BeginEdit snapshots the current values, CancelEdit
 * restores them from that snapshot and EndEdit discards it. Every constructor goes through the
 * full base constructor, so each instance gets a new Id and InternalId.
 */
using System.ComponentModel;
using System.Security;

namespace Pelvetro.WebConnector.Admin.Model
{
    public class EditableConnection : Connection, IEditableObject
    {
        private EditableConnection copy;

        public EditableConnection()
            : base("", 60, true, false, "", "", null, "", "")
        {  }

        public EditableConnection(string name, int minutes, bool isActive, bool usePush, string providerId, string user, SecureString securePass, string uri, string path)
            : base(name, minutes, isActive, usePush, providerId, user, securePass, uri, path)
        { }
        
        /// <summary>
        /// Initializes a new instance with the values of an ItemViewModel's item.
        /// </summary>
        public EditableConnection(ItemViewModel itmVM)
            : base(itmVM.Item.Name, itmVM.Item.ScheduleMinutes, itmVM.Item.IsActive, itmVM.Item.UsePush, itmVM.Item.ProviderId, itmVM.Item.UserName, itmVM.Item.SecurePassword, itmVM.Item.RequestUri.AbsoluteUri, itmVM.Item.DataFilePath)
        {
        }

        #region IEditableObject

        /// <summary>
        /// Takes a full clone as the snapshot.
        /// </summary>
        public void BeginEdit()
        {
            // Clone keeps the runtime type, so the cast holds; the snapshot shares the current
            // SecurePassword instance.
            copy = (EditableConnection)Clone();
        }

        /// <summary>
        /// Reconstruct from 'copy'.
        /// </summary>
        public void CancelEdit()
        {
            // Without an earlier BeginEdit, copy is null and CopyFrom leaves the object unchanged;
            // IsSelected is never restored.
            CopyFrom(copy);
        }

        public void EndEdit()
        {
            copy = null;
        }
        #endregion // IEditableObject
    }
}
