/*
 * Confirmation window whose two buttons set DialogResult, so ShowDialog returns false for cancel
 * and true for confirm.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace fw_update_ui
{
    /// <summary>
    /// Interaction logic for CustomDialog.xaml
    /// </summary>
    public partial class CustomDialog : Window
    {
        public CustomDialog()
        {
            InitializeComponent();
        }

        void ButtonClick_UpdateCancelled(Object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog.
            this.DialogResult = false;
        }
        void ButtonClick_UpdateConfirmed(Object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
