// Stand-in for Silverlight's System.Windows.Controls.OpenFileDialog, which hands back the chosen file as a FileInfo
// (File); WPF's Microsoft.Win32.OpenFileDialog does the choosing.
using System.IO;

namespace System.Windows.Controls
{
    public sealed class OpenFileDialog
    {
        private readonly Microsoft.Win32.OpenFileDialog _dialog = new Microsoft.Win32.OpenFileDialog();

        public string Filter
        {
            get { return _dialog.Filter; }
            set { _dialog.Filter = value; }
        }

        public int FilterIndex
        {
            get { return _dialog.FilterIndex; }
            set { _dialog.FilterIndex = value; }
        }

        public bool Multiselect
        {
            get { return _dialog.Multiselect; }
            set { _dialog.Multiselect = value; }
        }

        public bool? ShowDialog()
        {
            return _dialog.ShowDialog();
        }

        /// <summary>The chosen file, or null when none was chosen.</summary>
        public FileInfo File
        {
            get { return string.IsNullOrEmpty(_dialog.FileName) ? null : new FileInfo(_dialog.FileName); }
        }
    }
}
