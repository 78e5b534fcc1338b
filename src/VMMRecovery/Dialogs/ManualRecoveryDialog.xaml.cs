/*
 * Lets the user pick a currently managed virtual machine to take the place of a VM that could not
 * be reassociated automatically. The grid is filled with VirtualMachine objects when it
 * initializes and again on Refresh. Recover links the original VM to the selected row's ID and
 * closes with DialogResult true, while Close sets it to false; the caller reads that value from
 * ShowDialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace VMMStateRecoveryAdmin
{
    /// <summary>
    /// Interaction logic for ManualRecoveryDialog.xaml
    /// </summary>
    public partial class ManualRecoveryDialog : Window
    {
        #region Fields

        public const string VMsInVMM = "SELECT b.Name, b.HintObjectId FROM tbl_VMMStateRecoveryTable b WHERE ContainerObjectId = @ContainerObjectId";

        private VirtualMachine OriginalRecoveryObject = null;
        #endregion

        #region Constructor

        public ManualRecoveryDialog(VirtualMachine vm)
        {
            InitializeComponent();
            OriginalRecoveryObject = vm;
            // The description text from the XAML serves as a format string, so a {0} placeholder
            // in it becomes the VM name.
            txtBlockDescription.Text = string.Format(txtBlockDescription.Text, vm.Name);
        }

        private ManualRecoveryDialog()
        {
            InitializeComponent();
        }
        #endregion

        #region Methods

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void btnRecover_Click(object sender, RoutedEventArgs e)
        {
            // Assumes a row is selected, because the button is enabled only while SelectedIndex is
            // at least zero; the row's ID becomes @CurrentVMInstanceId.
            var recoverObject = dataGridCurrentObjects.SelectedItem as VirtualMachine;
            OriginalRecoveryObject.ReassociateByCurrentInstance(recoverObject.ID);
            DialogResult = true;
        }

        private void dataGridCurrentObjects_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            btnRecover.IsEnabled = dataGridCurrentObjects.SelectedIndex >= 0;
        }

        private void dataGridCurrentObjects_Initialized(object sender, EventArgs e)
        {
            GetManagedVMs();
        }

        private void btnRefreshVMMObjects_Click(object sender, RoutedEventArgs e)
        {
            GetManagedVMs();
        }

        private void GetManagedVMs()
        {
            // The shared view is switched to VirtualMachine only for this fetch and then put back,
            // so the main window keeps the view it was showing.
            var currentView = VMMStateRecoveryEnvironment.CurRecoveryView;
            VMMStateRecoveryEnvironment.CurRecoveryView = RecoveryObjectType.VirtualMachine;
            dataGridCurrentObjects.ItemsSource = VMMStateRecoveryEnvironment.GetRecoveryObjects();
            VMMStateRecoveryEnvironment.CurRecoveryView = currentView;
        }

        #endregion Methods
    }
}
