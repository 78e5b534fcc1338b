/*
 * Runs one recovery of a cluster, host, service or virtual machine on a background thread; the
 * kind is chosen from the shared CurRecoveryView at construction. Cluster and host recovery is a
 * single stored-procedure reset. Service and VM recovery delete database rows, then poll every 10
 * seconds on a timer thread until the VMs reappear in the VM instance list or a deadline passes.
 * The worker thread and the timer callbacks share the IsVMRefreshedIn flag and the recoveringVMs
 * list. VMs that are found are reassociated and their backup rows removed; otherwise the manual
 * recovery dialog is queued on the UI thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;

namespace VMMStateRecoveryAdmin
{
    class VMMStateRecoveryProcess
    {
        #region Constants

        public const string ClusterStep1 = "Resetting cluster state";
        public const string ClusterStep2 = "Resetting cluster child node state(s)";
        public const string ClusterStep3 = "Resetting health monitors";
        public const string ClusterStep4 = "All jobs have completed";


        public const string HostStep1 = "Resetting host state";
        public const string HostStep2 = "Resetting agent state";
        public const string HostStep3 = "Resetting health monitors";
        public const string HostStep4 = "All jobs have completed";

        public const string ServiceStep1 = "Resetting service state";
        public const string ServiceStep2 = "Pruning virtual machines from database";
        public const string ServiceStep3 = "Refreshing virtual machines in database and reassociating them with the service";
        public const string ServiceStep4 = "All jobs have completed";


        public const string VirtualMachineStep1 = "Pruning virtual machine from database";
        public const string VirtualMachineStep2 = "Refreshing virtual machine into database";
        public const string VirtualMachineStep3 = "Reassociating with original vm instance";
        public const string VirtualMachineStep4 = "All jobs have completed";

        #endregion

        #region Fields

        /// <summary>
        /// First fires after 10 s and then every 10 s, running the verify callback on a thread-pool
        /// thread; it is disposed once the wait loop ends.
        /// </summary>
        private Timer UpdateVMTimer;
        private RecoveryObject RecoveryObject = null;
        private TimerCallback timerDelegate = null;
        private AutoResetEvent reset = new AutoResetEvent(false);

        private MainWindow mainWindow = null;
        /// <summary>
        /// Absolute deadline in ticks, fixed at construction to now plus 10 minutes (6,000,000,000
        /// ticks), so both wait loops stop 10 minutes after this object is created, not after the
        /// wait begins.
        /// </summary>
        private double timeout = TimeSpan.FromMinutes(10).Ticks + DateTime.Now.Ticks;

        /// <summary>
        /// ResetVM adds its one VM here, while the service callback replaces the whole list on each
        /// tick with the VMs still missing.
        /// </summary>
        private List<VirtualMachine> recoveringVMs = new List<VirtualMachine>();
        /// <summary>
        /// Set to true by a timer callback on another thread and polled by the worker's wait loop;
        /// nothing here sets it back to false.
        /// </summary>
        protected bool IsVMRefreshedIn = false;
        #endregion

        #region Constructor

        /// <summary>
        /// Picks the worker by the current view, not by the object's runtime type; the worker casts
        /// RecoveryObject with as, so the object must match the view or the worker hits a null
        /// reference.
        /// </summary>
        public VMMStateRecoveryProcess(RecoveryObject recoveryObject, MainWindow _mainWindow)
        {
            this.RecoveryObject = recoveryObject;
            mainWindow = _mainWindow;
            Thread t = null;
            switch (VMMStateRecoveryEnvironment.CurRecoveryView)
            {
                case RecoveryObjectType.Cluster:
                    t = new Thread(ResetCluster);
                    break;
                case RecoveryObjectType.Host:
                    t = new Thread(ResetHost);
                    break;
                case RecoveryObjectType.Service:
                    t = new Thread(ResetService);
                    break;
                case RecoveryObjectType.VirtualMachine:
                    t = new Thread(ResetVM);
                    break;

            }
            // The disable request is queued on the dispatcher before the thread starts, so it
            // lands ahead of the worker's own EnableUIButtons.
            DisableUIButtons();
            t.Start();
        }
        #endregion

        #region Methods

        private void EnableUIButtons()
        {
            // BeginInvoke moves the change onto the UI thread that owns the buttons, because
            // worker and timer threads may not touch WPF controls; it returns without waiting.
            mainWindow.btnRecover.Dispatcher.BeginInvoke(
                                   new Action(
                                   () =>
                                   {
                                       mainWindow.btnRecover.IsEnabled = true;
                                       mainWindow.btnRefresh.IsEnabled = true;
                                   })
                                   );
        }
        private void DisableUIButtons()
        {
            mainWindow.btnRecover.Dispatcher.BeginInvoke(
                                    new Action(
                                    () =>
                                    {
                                        mainWindow.btnRecover.IsEnabled = false;
                                        mainWindow.btnRefresh.IsEnabled = false;
                                    })
                                    );
        }

        #region Cluster

        private void ResetCluster()
        {
            Cluster cluster = this.RecoveryObject as Cluster;

            Logger.LogMessage(ClusterStep1);

            Logger.LogMessage(ClusterStep2);

            Logger.LogMessage(ClusterStep3);
            // The three step messages are logged first, then one Reset call performs the whole
            // reset, and a 500 ms pause comes before the success message.
            cluster.Reset();
            Thread.Sleep(500);

            Logger.LogSuccess(string.Format("Sucessfully reset state for [{0}] Host Cluster.", cluster.Name));
            EnableUIButtons();
        }
        #endregion

        #region Host

        private void ResetHost()
        {
            Host host = this.RecoveryObject as Host;

            Logger.LogMessage(HostStep1);

            Logger.LogMessage(HostStep2);

            Logger.LogMessage(HostStep3);
            host.Reset();
            Thread.Sleep(500);

            Logger.LogSuccess(string.Format("Sucessfully reset state for [{0}] Host Machine.", host.Name));
            EnableUIButtons();
        }
        #endregion

        #region Service

        private void ResetService()
        {
            Service service = this.RecoveryObject as Service;

            Logger.LogMessage(ServiceStep1);
            service.Reset();
            Thread.Sleep(500);

            Logger.LogMessage(ServiceStep2);
            service.RemoveFromDatabase();

            timerDelegate = new TimerCallback(VerifyServiceVMRefreshCallBack);
            // Each tick reassociates the backed-up VMs that have reappeared and sets
            // IsVMRefreshedIn once none are missing.
            UpdateVMTimer = new Timer(timerDelegate, reset, (int)TimeSpan.FromSeconds(10).TotalMilliseconds, (int)TimeSpan.FromSeconds(10).TotalMilliseconds);
            Logger.LogMessage("Waiting for VM(s) to be refreshed in");
            // Spins without sleeping until the timer callback sets the flag or the
            // construction-time deadline passes.
            while (!IsVMRefreshedIn)
            {
                if (DateTime.Now.Ticks > timeout) { break; }
            }

            // Disposing the timer stops further ticks before the outcome is read, although a tick
            // already running may still finish.
            UpdateVMTimer.Dispose();
            if (IsVMRefreshedIn)
            {
                Logger.LogMessage(ServiceStep3);
                // Every backed-up VM was reassociated by the callback, so only the service's own
                // backup row is left to remove.
                service.RemoveFromBackupTable();
                Logger.LogSuccess(string.Format("Sucessfully reset state for [{0}] Service.", service.Name));
            }
            else
            {
                // Timed out: the dialog is queued on the UI thread and shows recoveringVMs as last
                // set by the callback, that is, the VMs still missing on the final tick.
                mainWindow.Dispatcher.BeginInvoke(
                    new Action(
                        LaunchRecoveryDialog
                        )
                    );
            }

            EnableUIButtons();
        }
        #endregion

        #region VM

        private void ResetVM()
        {
            var VM = this.RecoveryObject as VirtualMachine;
            Logger.LogMessage(VirtualMachineStep1);
            VM.RemoveFromDatabase();
            Thread.Sleep(500);

            Logger.LogMessage(VirtualMachineStep2);
            timerDelegate = new TimerCallback(VerifyVMRefreshCallBack);
            UpdateVMTimer = new Timer(timerDelegate, reset, (int)TimeSpan.FromSeconds(10).TotalMilliseconds, (int)TimeSpan.FromSeconds(10).TotalMilliseconds);
            Logger.LogMessage("Waiting for VM to be refreshed in.");
            while (!IsVMRefreshedIn)
            {
                if (DateTime.Now.Ticks > timeout) { break; }
            }

            UpdateVMTimer.Dispose();
            if (IsVMRefreshedIn)
            {
                Logger.LogMessage(VirtualMachineStep3);
                // Reassociate runs before the backup row is removed, so the row is deleted only if
                // reassociation returns without throwing.
                VM.Reassociate();
                VM.RemoveFromBackupTable();
                Logger.LogSuccess(string.Format("Sucessfully reset state for [{0}] Virtual Machine.", VM.Name));
            }
            else
            {
                // The single VM is queued for the manual dialog, which links it to an instance the
                // user picks; its backup row is removed there if the dialog returns true.
                recoveringVMs.Add(VM);
                mainWindow.Dispatcher.BeginInvoke(
                  new Action(
                      () =>
                      {
                          LaunchRecoveryDialog();
                      }
                      )
                  );
            }
            EnableUIButtons();
        }

        /// <summary>
        /// Runs on the UI thread and shows one modal dialog per VM, in turn. success stays true
        /// only if every dialog that returns a value returns true: with two VMs answered true and
        /// then false, success ends false and a service logs its error. An empty list leaves
        /// success true, so the object's backup row is removed without any dialog.
        /// </summary>
        private void LaunchRecoveryDialog()
        {
            bool success = true;
            foreach (var vm in recoveringVMs)
            {
                Logger.LogMessage(string.Format("Cannot reassociate VM [{0}]. Launching manual recovery dialog.", vm.Name));
                var dialog = new ManualRecoveryDialog(vm);
                var result = dialog.ShowDialog();
                if (result.HasValue)
                {
                    success = success && result.Value;
                    // For a service, each VM's backup row is removed as soon as its own dialog
                    // succeeds, regardless of how the other dialogs end.
                    if (this.RecoveryObject is Service)
                    {
                        if (result.Value)
                        {
                            vm.RemoveFromBackupTable();
                            Logger.LogMessage(string.Format("Sucessfully reset state for [{0}] Virtual Machine.", vm.Name));
                        }
                        else
                            Logger.LogError(string.Format("Could not reset state for [{0}] Virtual Machine.", vm.Name));
                    }
                }
            }

            if (success)
            {
                if (this.RecoveryObject is VirtualMachine)
                {
                    (this.RecoveryObject as VirtualMachine).RemoveFromBackupTable();
                    Logger.LogSuccess(string.Format("Sucessfully reset state for [{0}] Virtual Machine.", this.RecoveryObject.Name));
                }
                if (this.RecoveryObject is Service)
                {
                    (this.RecoveryObject as Service).RemoveFromBackupTable();
                    Logger.LogSuccess(string.Format("Sucessfully reset state for [{0}] Service.", this.RecoveryObject.Name));
                }
            }
            else
            {
                if (this.RecoveryObject is Service)
                {
                    Logger.LogError(string.Format("Could not reset state for [{0}] Service.", this.RecoveryObject.Name));
                }
            }
        }
        #endregion

        /// <summary>
        /// Runs on a timer thread every 10 s during a VM recovery, reloading the whole instance
        /// list each tick. The VM counts as refreshed once its upper-cased VMId is a key; Hashtable
        /// keys are case-sensitive, so this relies on the list holding upper-case GUID text.
        /// </summary>
        private void VerifyVMRefreshCallBack(object StateInfo)
        {
            var vm = this.RecoveryObject as VirtualMachine;
            var output = new System.Text.StringBuilder("Waiting for VM to be refreshed in [" + vm.Name + "]");
            Hashtable vmObjectsFromDB = GetVMObjectsFromDB(StoredProcedures.VM.GetVMInstances, new List<SqlParameter>());
            if (vmObjectsFromDB.ContainsKey(vm.VMId.ToString().ToUpper()))
            {
                output = new System.Text.StringBuilder("Virtual Machine has been refreshed in");
                IsVMRefreshedIn = true;
            }
            Logger.LogMessage(output.ToString());
        }

        /// <summary>
        /// Runs every 10 s during a service recovery. Each backed-up VM of this service that is
        /// back in the instance list is reassociated and its backup row removed at once. The rest
        /// are collected, named in the log and published to recoveringVMs, and an empty remainder
        /// sets IsVMRefreshedIn.
        /// </summary>
        private void VerifyServiceVMRefreshCallBack(object StateInfo)
        {
            Hashtable vmObjectsFromDB = GetVMObjectsFromDB(StoredProcedures.VM.GetVMInstances, new List<SqlParameter>());
            var outPut = new System.Text.StringBuilder("Waiting for VM(s) to be refreshed in");
            var VMRecoveringObjectList = new List<VirtualMachine>();

            var parameters = new List<SqlParameter>() { new SqlParameter("@ContainerObjectId", this.RecoveryObject.ID) };
            var VMObjectBackUpList = GetVMBackUpObjectsFromDB(StoredProcedures.Backup.GetBackupInstancesByContainerId, parameters);
            foreach (VirtualMachine vm in VMObjectBackUpList)
            {
                if (!vmObjectsFromDB.ContainsKey(vm.VMId.ToString().ToUpper())) { VMRecoveringObjectList.Add(vm); }
                else
                {
                    vm.Reassociate();
                    vm.RemoveFromBackupTable();
                }
            }
            if (VMRecoveringObjectList.Count == 0)
            {
                outPut = new System.Text.StringBuilder("All Virtual Machines have been refreshed in");
                IsVMRefreshedIn = true;
            }
            else
            {
                // For two missing VMs named A and B, this builds "Waiting for VM(s) to be
                // refreshed in [A, B]".
                outPut = new System.Text.StringBuilder("Waiting for VM(s) to be refreshed in [");
                var isFirstVM = true;
                foreach (VirtualMachine vm in VMRecoveringObjectList)
                {
                    if (isFirstVM)
                    {
                        outPut.Append(vm.Name);
                        isFirstVM = false;
                    }
                    else
                    {
                        outPut.Append(", " + vm.Name);
                    }
                }
                outPut.Append("]");
            }
            // The list is swapped whole under a lock on this object, replacing whatever an earlier
            // tick published.
            lock (this)
            {
                this.recoveringVMs = VMRecoveringObjectList;
            }
            Logger.LogMessage(outPut.ToString());
        }

        /// <summary>
        /// Maps column 3 of each row to column 0, skipping rows whose column 3 matches the recovery
        /// object's ID case-insensitively. A null reader yields an empty table, and a repeated
        /// column 3 value makes Hashtable.Add throw ArgumentException. The reader is disposed even
        /// if reading fails.
        /// </summary>
        private Hashtable GetVMObjectsFromDB(string procedureName, List<SqlParameter> parameters)
        {
            Hashtable vmInVMM = new Hashtable();
            var reader = VMMStateRecoveryEnvironment.SqlContext.ExecuteReader(CommandType.StoredProcedure, procedureName, parameters);
            if (reader != null)
            {
                try
                {
                    while (reader.Read())
                    {
                        if (string.Equals(this.RecoveryObject.ID.ToString(), reader.GetValue(3).ToString(), StringComparison.InvariantCultureIgnoreCase)) { continue; }
                        vmInVMM.Add(reader.GetValue(3).ToString(), reader.GetValue(0).ToString());
                    }
                }
                finally
                {
                    reader.Dispose();
                }
            }
            return vmInVMM;

        }

        /// <summary>
        /// Builds a VirtualMachine from columns 0 to 3 of each backup row, in the factory's order
        /// of name, parent, ID and VMId, and skips rows whose column 3 equals the recovery object's
        /// ID.
        /// </summary>
        private List<VirtualMachine> GetVMBackUpObjectsFromDB(string procedureName, List<SqlParameter> parameters)
        {
            List<VirtualMachine> vmRecoveringObjectList = new List<VirtualMachine>();
            var reader = VMMStateRecoveryEnvironment.SqlContext.ExecuteReader(CommandType.StoredProcedure, procedureName, parameters);
            if (reader != null)
            {
                var crView = VMMStateRecoveryEnvironment.CurRecoveryView;
                try
                {
                    // The factory picks its type from the shared view, so the view is forced to
                    // VirtualMachine while rows are read and restored in the finally block, even
                    // if a row fails to parse.
                    VMMStateRecoveryEnvironment.CurRecoveryView = RecoveryObjectType.VirtualMachine;
                    while (reader.Read())
                    {
                        if (string.Equals(this.RecoveryObject.ID.ToString(), reader.GetValue(3).ToString(), StringComparison.InvariantCultureIgnoreCase)) { continue; }
                        vmRecoveringObjectList.Add(RecoveryFactory.BuildRecoveryObject(reader.GetValue(0).ToString(), reader.GetValue(1).ToString(), reader.GetValue(2).ToString(), reader.GetValue(3).ToString()) as VirtualMachine);
                    }
                }
                finally
                {
                    VMMStateRecoveryEnvironment.CurRecoveryView = crView;
                    reader.Dispose();
                }
            }
            return vmRecoveringObjectList;
        }
        #endregion
    }
}
