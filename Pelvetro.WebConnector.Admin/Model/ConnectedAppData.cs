/*
 * Loads the connected application list from a binary file under the local application data folder
 * into an observable collection, kept sorted by name. SortableObservableCollection reorders items
 * in place with Move calls. ConnectedApp is the per-entry model and raises PropertyChanged on
 * every property set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.ComponentModel;
using Pelvetro.WebConnector.Infrastructure;

namespace Pelvetro.WebConnector.Admin.Model
{
    public class ConnectedAppData : SortableObservableCollection<ConnectedApp>
    {
        /// <summary>
        /// The parameterless constructor loads from disk at once; the list constructor only copies
        /// the given items.
        /// </summary>
        public ConnectedAppData()
        {
            ReadDataFromFile();
        }

        public ConnectedAppData(List<ConnectedApp> appList) : base(appList)
        { }

        // read in the app list data to the observable collection
        public void ReadDataFromFile()
        {
            var localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string workingFile = Path.Combine(localData, Constants.WCFolderName, Constants.WCAppListFileName);

            // A missing file leaves the collection as it is. Items are added to whatever is
            // already there, so a caller that reloads clears the collection first.
            if (File.Exists(workingFile))
            {
                try
                {
                    using (var reader = new BinaryReader(File.Open(workingFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        // The file holds an Int32 count, then for each record an Int32 Id and two
                        // BinaryReader strings, Name and Url, each carrying Base64 text of UTF-8
                        // bytes.
                        int total = reader.ReadInt32();

                        for (int i = 0; i < total; i++)
                        {
                            var app = new ConnectedApp();

                            app.Id = reader.ReadInt32();
                            byte[] encvals = Convert.FromBase64String(reader.ReadString());
                            app.Name = Encoding.UTF8.GetString(encvals, 0, encvals.Length);
                            encvals = Convert.FromBase64String(reader.ReadString());
                            app.Url = Encoding.UTF8.GetString(encvals, 0, encvals.Length);

                            // Records with a blank Name or Url are read past but not added, so the
                            // records after them still line up.
                            if (!String.IsNullOrWhiteSpace(app.Name) && !String.IsNullOrWhiteSpace(app.Url))
                            {
                                this.Add(app);
                            }

                        }

                    }
                    // Sorting happens only after a complete read. Any read or decode error is
                    // swallowed, and records added before the error stay in read order, unsorted.
                    this.Sort(x => x.Name, ListSortDirection.Ascending);
                }
                catch (Exception)
                {
                }
            }
        }


    }

    public class SortableObservableCollection<T> : ObservableCollection<T>
    {
        public SortableObservableCollection() : base()
        {
        }

        public SortableObservableCollection(List<T> list) : base(list)
        {
        }

        /// <summary>
        /// Only Ascending and Descending are handled. OrderBy is stable, so items with equal keys
        /// keep their current relative order.
        /// </summary>
        public void Sort<TKey>(Func<T, TKey> keySelector, ListSortDirection direction)
        {
            switch (direction)
            {
                case ListSortDirection.Ascending:
                    ApplySort(Items.OrderBy(keySelector));
                    break;
                case ListSortDirection.Descending:
                    ApplySort(Items.OrderByDescending(keySelector));
                    break;
            }
        }

        public void Sort<TKey>(Func<T, TKey> keySelector, IComparer<TKey> comparer)
        {
            ApplySort(Items.OrderBy(keySelector, comparer));
        }

        private void ApplySort(IEnumerable<T> sortedItems)
        {
            var sortedItemsList = sortedItems.ToList();

            foreach (var item in sortedItemsList)
            {
                // Each item, taken in sorted order, is moved from its current index to its target
                // index, raising one Move notification per step instead of a reset. For example,
                // [C, A, B] moves A from 1 to 0, giving [A, C, B], then B from 2 to 1, giving [A,
                // B, C], and C stays at 2.
                Move(IndexOf(item), sortedItemsList.IndexOf(item));
            }
        }
    }

    public class ConnectedApp : INotifyPropertyChanged, ICloneable
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Name and Url start empty rather than null.
        /// </summary>
        public ConnectedApp()
        {
            Name = string.Empty;
            Url = string.Empty;
        }

        public ConnectedApp(int id, string name, string url)
        {
            Id = id;
            Name = name;
            Url = url;
        }

        private int _id;
        public int Id {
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

        private string _name;
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        private string _url;
        public string Url
        {
            get
            {
                return _url;
            }
            set
            {
                _url = value;
                OnPropertyChanged("Url");
            }
        }

        public object Clone()
        {
            // MemberwiseClone makes a shallow copy, so the copy also carries the original's
            // PropertyChanged subscribers.
            return this.MemberwiseClone();
        }

    }

}
