/*
 * Dialog whose two buttons report the user's choice through DialogResult: true for shutdown, false
 * for cancel.
 */
namespace FlashTBT_100
{
    using System.Windows;
    using System.Windows.Controls;

    public partial class FinishWnd : Window
    {
        public FinishWnd()
        {
            this.InitializeComponent();
        }

        private void btn_Click(object sender, RoutedEventArgs e)
        {
            Button btnTmp = sender as Button;

            if (null == btnTmp)
            {
                return;
            }

            // Buttons are told apart by their Name, so any other name leaves DialogResult unset
            // and the caller sees null after Close.
            switch (btnTmp.Name)
            {
                case "btn_Shutdown":
                    this.DialogResult = true;
                    break;

                case "btn_Cancel":
                    this.DialogResult = false;
                    break;
            }

            // Close window
            this.Close();
        }
    }
}
