using System.Windows;
using System.Windows.Controls;
using TelriNia.Xrm.PowerPack.PowerViewConfiguration.ViewModels;

namespace TelriNia.Xrm.PowerPack.PowerViewConfiguration
{
    public partial class Edit : ChildWindow
    {
        /// <summary>
        /// Held as object, so callers cast it to the node type they passed in.
        /// </summary>
        private object m_SelectedNode = null;

        private EditViewModel m_ViewModel = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="Edit" /> class.
        /// </summary>
        /// <param name="selectedNode">The selected node.</param>
        /// <param name="viewModel">The view model.</param>
        public Edit(object selectedNode, EditViewModel viewModel)
        {
            InitializeComponent();
            // Stored only so the caller can read the node back via SelectedNode after the dialog
            // closes.
            m_SelectedNode = selectedNode;
            m_ViewModel = viewModel;
            // Only the layout root is bound, leaving the window's own DataContext unchanged.
            this.layoutRoot.DataContext = viewModel;
        }

        /// <summary>
        /// Gets the edit view model.
        /// </summary>
        public EditViewModel EditViewModel
        {
            get
            {
                return m_ViewModel;
            }
        }

        /// <summary>
        /// Gets the selected node.
        /// </summary>
        public object SelectedNode
        {
            get
            {
                return m_SelectedNode;
            }
        }

        /// <summary>
        /// Handles the Click event of the OKButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs" /> instance containing the event data.</param>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the ChildWindow; callers read true here versus false
            // from Cancel.
            this.DialogResult = true;
        }

        /// <summary>
        /// Handles the Click event of the CancelButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs" /> instance containing the event data.</param>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
