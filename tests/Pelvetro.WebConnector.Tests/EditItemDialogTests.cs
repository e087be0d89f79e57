/*
 * Tests of the connection edit dialog's view model, built the way the dialog director joins it.
 * Each test records the captions of displayed messages and each close request, in the order
 * raised. They check the verify command's outcome for a good file, a missing file, an empty path
 * and a stopped processor, and then the save rules, request URL validation, the first-connection
 * reminder, cancel, browsing for a company file and picking a connected application.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Pelvetro.WebConnector.Admin;
using Pelvetro.WebConnector.Admin.Model;
using Pelvetro.WebConnector.Infrastructure;
using Xunit;

namespace Pelvetro.WebConnector.Tests
{
    /// <summary>
    /// Tests in this collection do not run alongside other collections, because they share
    /// Processors.Request.
    /// </summary>
    [CollectionDefinition("Request processor", DisableParallelization = true)]
    public class RequestProcessorCollection
    {
    }

    /// <summary>
    /// Runs after the connections' tests, so that the shared processor is free for verification.
    /// </summary>
    [Collection("Request processor")]
    public class EditItemDialogTests
    {
        /// <summary>
        /// Message captions, and "closed" for each close request, in the order the view model
        /// raised them. Tests compare it to the whole expected sequence.
        /// </summary>
        private readonly List<string> shown = new List<string>();

        /// <summary>
        /// The dialog's view model joined as EditItemDialogDirector joins it.
        /// </summary>
        private EditItemDialogViewModel Dialog(EditableConnection item, RequestProcessor rp, bool isAddNew, bool isFirst)
        {
            // The data folder is cleaned before each dialog is built, so no saved state carries
            // over between tests.
            DataFolder.Clean();
            var vm = new EditItemDialogViewModel();
            vm.RequestClose += (sender, e) => this.shown.Add("closed");
            vm.DisplayMessage += (sender, e) => this.shown.Add(e.Caption);
            vm.Item = item;
            vm.RqProcessor = rp;
            vm.AppList = new ConnectedAppData();
            vm.IsAddNew = isAddNew;
            vm.IsFirst = isFirst;
            return vm;
        }

        private static EditableConnection Connection(string dataFilePath)
        {
            // Named Shop, 15 minutes, active, with a null password. Only the company file path
            // varies between tests.
            return new EditableConnection("Shop", 15, true, false, "p1", "u1", null, "http://127.0.0.1:8085/wc/", dataFilePath);
        }

        [Fact]
        public void VerifyConnectionTellsEachOutcome()
        {
            // Four dialogs record into the same list, so the expected sequence reads: good file
            // gives preparing then Success!, absent file gives preparing then Connection failed,
            // empty path gives Missing information with no preparing message, and a stopped
            // processor gives preparing then Not available.
            this.Dialog(Connection(Connections.CompanyFile), Processors.Request, false, false).TestConnectionCommand.Execute(null);
            this.Dialog(Connection(DataFolder.Root + "/absent.qbw"), Processors.Request, false, false).TestConnectionCommand.Execute(null);
            this.Dialog(Connection(""), Processors.Request, false, false).TestConnectionCommand.Execute(null);
            using (var stopped = new RequestProcessor(false))
            {
                // A processor whose timer has been stopped produces the Not available outcome
                // asserted below.
                stopped.StopProcessTimer();
                this.Dialog(Connection(Connections.CompanyFile), stopped, false, false).TestConnectionCommand.Execute(null);
            }

            Assert.Equal(new[] { "Preparing to verify connection.", "Success!", "Preparing to verify connection.", "Connection failed", "Missing information", "Preparing to verify connection.", "Not available" }, this.shown);
        }

        [Fact]
        public void SaveNeedsCompanyFileNameAndMinutes()
        {
            var vm = this.Dialog(Connection(Connections.CompanyFile), Processors.Request, false, false);
            // Each rule is broken on its own after the previous one is restored: 0 minutes, a
            // blank name and an empty company file path each disable Save.
            Assert.True(vm.SaveChangesCommand.CanExecute(null));
            vm.Item.ScheduleMinutes = 0;
            Assert.False(vm.SaveChangesCommand.CanExecute(null));
            vm.Item.ScheduleMinutes = 5;
            vm.Item.Name = " ";
            Assert.False(vm.SaveChangesCommand.CanExecute(null));
            vm.Item.Name = "Shop";
            vm.Item.DataFilePath = "";
            Assert.False(vm.SaveChangesCommand.CanExecute(null));
        }

        [Fact]
        public void MissingOrRelativeRequestUrlIsReported()
        {
            var vm = this.Dialog(Connection(Connections.CompanyFile), Processors.Request, true, true);
            IDataErrorInfo item = vm.Item;
            // The item's URL is absolute, so the indexer returns null, meaning no error.
            Assert.Null(item["RequestUri"]);

            // A relative URI counts as missing and gives the same message as a new Connection that
            // has no URL at all.
            vm.Item.RequestUri = new Uri("wc/", UriKind.Relative);
            Assert.Equal("Please provide a Url for requests.", item["RequestUri"]);
            Assert.Equal("Please provide a Url for requests.", ((IDataErrorInfo)new Connection())["RequestUri"]);
        }

        [Fact]
        public void FirstNewConnectionSavedUnverifiedGetsTheReminder()
        {
            // A first new connection saved without verification shows the Important reminder
            // before closing.
            var vm = this.Dialog(Connection(Connections.CompanyFile), Processors.Request, true, true);
            vm.SaveChangesCommand.Execute(null);
            Assert.Equal(new[] { "Important", "closed" }, this.shown);
            Assert.True(vm.IsEditComplete);

            this.shown.Clear();
            vm = this.Dialog(Connection(Connections.CompanyFile), Processors.Request, true, true);
            // After a successful verification, the reminder is left out on save.
            vm.TestConnectionCommand.Execute(null);
            vm.SaveChangesCommand.Execute(null);
            Assert.Equal(new[] { "Preparing to verify connection.", "Success!", "closed" }, this.shown);
        }

        [Fact]
        public void CancelClosesWithEditIncomplete()
        {
            var vm = this.Dialog(Connection(Connections.CompanyFile), Processors.Request, true, true);
            // Cancel closes without showing a message and leaves IsEditComplete false.
            vm.CancelDialogCommand.Execute(null);
            Assert.Equal(new[] { "closed" }, this.shown);
            Assert.False(vm.IsEditComplete);
        }

        [Fact]
        public void BrowseTakesThePickedFileAndKeepsTheOldOneWithoutPick()
        {
            var vm = this.Dialog(Connection(@"C:\old.qbw"), Processors.Request, false, false);
            string picked = @"C:\Company Files\new.qbw";
            // This handler stands in for the file dialog by setting the path. The lambda reads
            // picked when it is raised, so changing picked changes the next pick.
            vm.DoSelectFileDialog += (sender, e) => e.FilePath = picked;
            vm.SelectFileDialogCommand.Execute(null);
            Assert.Equal(@"C:\Company Files\new.qbw", vm.Item.DataFilePath);

            // An empty pick, as when the dialog is dismissed, keeps the old path.
            picked = "";
            vm.SelectFileDialogCommand.Execute(null);
            Assert.Equal(@"C:\Company Files\new.qbw", vm.Item.DataFilePath);
        }

        [Fact]
        public void PickedApplicationSetsTheRequestUrl()
        {
            var vm = this.Dialog(Connection(Connections.CompanyFile), Processors.Request, false, false);
            vm.SelectedApp = new ConnectedApp(1, "Books", "http://127.0.0.1:9000/books/");
            Assert.Equal(new Uri("http://127.0.0.1:9000/books/"), vm.Item.RequestUri);

            // An application with a blank URL does not overwrite the request URL that is already
            // set.
            vm.SelectedApp = new ConnectedApp(2, "Blank", " ");
            Assert.Equal(new Uri("http://127.0.0.1:9000/books/"), vm.Item.RequestUri);
        }
    }
}
