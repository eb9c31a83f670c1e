using System.Windows.Controls;
using System.Windows.Media.TextFormatting;
using System.Windows;

namespace fw_update_ui
{
    // Root control for firmware update notification.
    /// <summary>
    /// Interaction logic for FirmwareUpdateConfirmDialog.xaml
    /// </summary>
    public partial class FirmwareUpdateConfirmDialog : Window
    {
        // Root constructor
        public FirmwareUpdateConfirmDialog()
        {
            // Named elements from the XAML exist only after InitializeComponent, so the media name
            // is set afterwards.
            InitializeComponent();
            StorageMediaName.Text = "CFexpress card";
        }

        /// <summary>
        /// Constructor which allows a custom storage media name to be provided prior to 
        /// the dailog being shown
        /// </summary>
        /// <param name="storageMediaName">Name of the storage media</param>
        public FirmwareUpdateConfirmDialog(string storageMediaName)
        {
            InitializeComponent();
            StorageMediaName.Text = storageMediaName;
        }

        private void ButtonClick_UpdateCancelled(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog, which then returns this
            // value; on a window not shown modally WPF throws InvalidOperationException.
            DialogResult = false;
        }

        private void ButtonClick_UpdateConfirmed(object sender, RoutedEventArgs e)
        {
            // This is the only handler in the dialog that makes ShowDialog return true.
            DialogResult = true;
        }
    }

    /// <summary>
    /// Interaction logic for DestructiveFirmwareUpdateConfirmDialog.xaml
    /// </summary>
    public partial class DestructiveFirmwareUpdateConfirmDialog : Window
    {

        /// <summary>
        /// Default constructor
        /// </summary>
        public DestructiveFirmwareUpdateConfirmDialog()
        {
            InitializeComponent();
            StorageMediaName.Text = "CFexpress card";
        }

        /// <summary>
        /// Constructor which allows a custom storage media name to be provided prior to 
        /// the dailog being shown
        /// </summary>
        /// <param name="storageMediaName">Name of the storage media</param>
        public DestructiveFirmwareUpdateConfirmDialog(string storageMediaName)
        {
            // The named Run is null before InitializeComponent, so the name must be set after it,
            // as in the other dialog.
            InitializeComponent();
            StorageMediaName.Text = storageMediaName;
        }

        private void ButtonClick_UpdateCancelled(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ButtonClick_UpdateConfirmed(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
