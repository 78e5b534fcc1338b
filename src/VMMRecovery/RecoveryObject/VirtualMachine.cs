/*
 * Models a virtual machine as a recovery object that carries two IDs. ID is the instance ID passed
 * to every stored procedure here. VMId is what the recovery process looks up in the current VM
 * instance list. Each operation runs one procedure through the shared SqlContext.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace VMMStateRecoveryAdmin
{
    public class VirtualMachine : RecoveryObject, IRecovery
    {
        /// <summary>
        /// Upper-cased and compared with the keys of the VM instance list to tell whether the VM is
        /// back in the database.
        /// </summary>
        public Guid VMId;

        #region Constructor

        public VirtualMachine(String name, String parent, Guid id, Guid VMId)
        {
            this.Name = name;
            this.Parent = parent;
            this.ID = id;
            this.VMId = VMId;
            this.ObjectType = RecoveryObjectType.VirtualMachine;
        }
        #endregion

        #region IRecovery Members

        public void Reassociate()
        {
            var parameters = new List<SqlParameter>() { 
                new SqlParameter("@OriginalVMInstanceId", this.ID)};
            VMMStateRecoveryEnvironment.SqlContext.ExecuteNonQuery(CommandType.StoredProcedure, StoredProcedures.VM.ReAssociateVMInstance, parameters);
        }

        /// <summary>
        /// Links this original instance to an existing instance that the user chose in the manual
        /// recovery dialog.
        /// </summary>
        public void ReassociateByCurrentInstance(Guid currentInstance)
        {
            var parameters = new List<SqlParameter>() { 
                new SqlParameter("@OriginalVMInstanceId", this.ID),
                new SqlParameter("@CurrentVMInstanceId", currentInstance)};
            VMMStateRecoveryEnvironment.SqlContext.ExecuteNonQuery(CommandType.StoredProcedure, StoredProcedures.VM.ReAssociateVMInstanceByCurrentInstance, parameters);
        }

        public void RemoveFromDatabase()
        {
            // Sent as the string "1" when the shared view is Service and "0" otherwise, so the
            // delete depends on which view is current at call time.
            var associateAsService = VMMStateRecoveryEnvironment.CurRecoveryView == RecoveryObjectType.Service ? "1" : "0";
            var parameters = new List<SqlParameter>() { 
                new SqlParameter("@VMInstanceId", this.ID),
                new SqlParameter("@AssociateAsService", associateAsService)};

            VMMStateRecoveryEnvironment.SqlContext.ExecuteNonQuery(CommandType.StoredProcedure, StoredProcedures.VM.DeleteVMInstance,
                parameters
                );
        }

        public void RemoveFromBackupTable()
        {
            var parameters = new List<SqlParameter>() { 
                new SqlParameter("@OriginalVMInstanceId", this.ID)};
            VMMStateRecoveryEnvironment.SqlContext.ExecuteNonQuery(CommandType.StoredProcedure, StoredProcedures.Backup.RemoveFromBackupTable, parameters);
        }
        #endregion

        public void Reset()
        {

        }
    }
}
