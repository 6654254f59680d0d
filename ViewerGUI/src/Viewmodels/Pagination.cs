using System;
using System.ComponentModel;
using SharedGUIResources.Viewmodels.Pagination;

namespace ViewerGUI.Viewmodels
{
    /// <summary>
    /// The viewer's page position: pages are 1-based and PageSize records long. LinesPerPage is
    /// the page size typed by the user, applied by UpdateLinesPerPage.
    /// </summary>
    public class Pagination : INotifyPropertyChanged
    {
        private int _currentPage = 1;
        private int _pageSize = 100;
        private int _linesPerPage = 100;
        private int _totalRecords;

        public int CurrentPage
        {
            get { return _currentPage; }
            set { _currentPage = value; NotifyChanged("CurrentPage"); }
        }

        public int PageSize
        {
            get { return _pageSize; }
            set
            {
                _pageSize = value;
                NotifyChanged("PageSize");
                LinesPerPage = value;
            }
        }

        public int LinesPerPage
        {
            get { return _linesPerPage; }
            set { _linesPerPage = value; NotifyChanged("LinesPerPage"); }
        }

        public int TotalRecords
        {
            get { return _totalRecords; }
            set { _totalRecords = value; NotifyChanged("TotalRecords"); }
        }

        /// <summary>At least 1, so an empty file still has a first page.</summary>
        public int TotalPages
        {
            get { return Math.Max(1, (TotalRecords + PageSize - 1) / PageSize); }
        }

        /// <summary>
        /// Moves within 1..TotalPages. UpdateLinesPerPage takes LinesPerPage as the page size when
        /// it is positive (otherwise restores it) and keeps the current page within the new count.
        /// </summary>
        public void Navigate(PageNavigationOperation operation)
        {
            switch (operation)
            {
                case PageNavigationOperation.First:
                    CurrentPage = 1;
                    break;
                case PageNavigationOperation.Back:
                    CurrentPage = Math.Max(1, CurrentPage - 1);
                    break;
                case PageNavigationOperation.Next:
                    CurrentPage = Math.Min(TotalPages, CurrentPage + 1);
                    break;
                case PageNavigationOperation.Last:
                    CurrentPage = TotalPages;
                    break;
                case PageNavigationOperation.UpdateLinesPerPage:
                    PageSize = LinesPerPage > 0 ? LinesPerPage : PageSize;
                    CurrentPage = Math.Min(TotalPages, CurrentPage);
                    break;
            }
        }

        /// <summary>The number of (filtered) records before the current page.</summary>
        public int GetLogicalRecordsToSkip()
        {
            return (CurrentPage - 1) * PageSize;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
