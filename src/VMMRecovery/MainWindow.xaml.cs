/*
 * Window that lists the VMM objects of a chosen kind in a grid and starts recovery of the selected
 * one. The constructor subscribes the log box to Logger, stores a SqlContext built from the
 * VirtualManagerDB connection string in the shared environment, and then fills and selects the
 * view combo box. A view change stores the view in VMMStateRecoveryEnvironment before reloading,
 * because GetRecoveryObjects picks its listing procedure from that shared value.
 */
using System;
using System.Configuration;
using System.Windows;
using System.Windows.Controls;

namespace VMMStateRecoveryAdmin
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Constructor

        public MainWindow()
        {
            InitializeComponent();
            Logger.MessageLogged += AppendLog;
            VMMStateRecoveryEnvironment.SqlContext = new SqlContext(ConfigurationManager.ConnectionStrings["VirtualManagerDB"].ConnectionString);
            this.cmbRecoveryView.ItemsSource = Enum.GetValues(typeof(RecoveryObjectType));
            // This comes after the context is set because cmbRecoveryView_SelectionChanged, when
            // raised for this change, queries the database through it.
            this.cmbRecoveryView.SelectedItem = RecoveryObjectType.Cluster;
        }
        #endregion

        #region Methods

        private void AppendLog(String line)
        {
            // BeginInvoke queues the append on the text box's own thread, so lines logged from any
            // thread reach the box without touching it off that thread. The append runs later, not
            // before this returns.
            this.txtLog.Dispatcher.BeginInvoke(
                new Action(
                    () =>
                    {
                        this.txtLog.AppendText(line + Environment.NewLine);
                        this.txtLog.ScrollToEnd();
                    })
                );
        }

        private void LoadRecoveryObjects()
        {
            this.dataGridRecoveryObjects.ItemsSource = VMMStateRecoveryEnvironment.GetRecoveryObjects();
        }

        private void cmbRecoveryView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            VMMStateRecoveryEnvironment.CurRecoveryView = (RecoveryObjectType)this.cmbRecoveryView.SelectedItem;
            LoadRecoveryObjects();
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadRecoveryObjects();
        }

        private void dataGridRecoveryObjects_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when no row is selected, so Recover is enabled only while a row
            // is selected.
            this.btnRecover.IsEnabled = this.dataGridRecoveryObjects.SelectedIndex >= 0;
        }

        private void btnRecover_Click(object sender, RoutedEventArgs e)
        {
            // The process is created and not kept. The as cast gives null for a selection that is
            // not a RecoveryObject.
            new VMMStateRecoveryProcess(this.dataGridRecoveryObjects.SelectedItem as RecoveryObject, this);
        }
        #endregion
    }
}
