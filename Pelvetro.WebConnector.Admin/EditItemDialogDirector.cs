/*
 * Sets up the dialog for adding or editing one connection.
 */
using Pelvetro.WebConnector.Admin.Model;
using System;
using System.Linq;
using System.Windows;
using Pelvetro.WebConnector.Infrastructure;

namespace Pelvetro.WebConnector.Admin
{
	public class EditItemDialogDirector: EditDialogDirector<EditItemDialogViewModel>
	{
		public EditItemDialogDirector(EditableConnection item, RequestProcessor rp, bool isAddNew, bool isFirst)
		{
			// Dialog has to be set first, because its setter creates the _vm that the following
			// lines fill in.
			Dialog = new EditItemDialog(this);
			_vm.Item = item;
			_vm.RqProcessor = rp;
			_vm.AppList = new ConnectedAppData();
			_vm.IsAddNew = isAddNew;
			_vm.IsFirst = isFirst;
			if(_vm.Item != null && !string.IsNullOrEmpty(_vm.Item.RequestUri.ToString()))
				_vm.SelectedApp = _vm.AppList.FirstOrDefault(x => x.Url.Equals( _vm.Item.RequestUri.ToString(), StringComparison.InvariantCultureIgnoreCase));
		}
	}
}
