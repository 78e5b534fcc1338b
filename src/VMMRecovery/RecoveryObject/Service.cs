/*
 * Models a service as a recovery object whose operations each run one stored procedure through the
 * shared SqlContext, passing the service's ID. Reassociate sends it as @OriginalServiceId, and
 * Reset and RemoveFromDatabase send it as @ServiceId. RemoveFromBackupTable sends it as
 * @OriginalVMInstanceId to the same backup procedure that VirtualMachine uses.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace VMMStateRecoveryAdmin
{
    public class Service : RecoveryObject, IRecovery
    {
        #region Constructor

        public Service(String name, String hgParent, String cloudParent, Guid id)
        {
            this.Name = name;
            // A blank or whitespace host-group parent falls back to the cloud parent: hgParent "
            // " with cloudParent "C" gives "C [Cloud]", while hgParent "HG" gives "HG
            // [Hostgroup]"; a null hgParent throws at Trim.
            this.Parent = String.IsNullOrEmpty(hgParent.Trim()) ? cloudParent + " [Cloud]" : hgParent + " [Hostgroup]";
            this.ID = id;
            this.ObjectType = RecoveryObjectType.Service;
        }
        #endregion

        #region IRecovery Members

        public void Reassociate()
        {
            var parameters = new List<SqlParameter>() { 
                new SqlParameter("@OriginalServiceId", this.ID)};
            VMMStateRecoveryEnvironment.SqlContext.ExecuteNonQuery(CommandType.StoredProcedure, StoredProcedures.Service.ReAssociateServiceInstance, parameters);
        }

        public void RemoveFromDatabase()
        {
            var parameters = new List<SqlParameter>() { 
                new SqlParameter("@ServiceId", this.ID)};

            VMMStateRecoveryEnvironment.SqlContext.ExecuteNonQuery(CommandType.StoredProcedure, StoredProcedures.Service.DeleteServiceInstance, parameters);
        }

        public void Reset()
        {
            var parameters = new List<SqlParameter>() { 
                new SqlParameter("@ServiceId", this.ID)};
            VMMStateRecoveryEnvironment.SqlContext.ExecuteNonQuery(CommandType.StoredProcedure, StoredProcedures.Service.ResetServiceInstanceState, parameters);
        }

        public void RemoveFromBackupTable()
        {
            var parameters = new List<SqlParameter>() { 
                new SqlParameter("@OriginalVMInstanceId", this.ID)};
            VMMStateRecoveryEnvironment.SqlContext.ExecuteNonQuery(CommandType.StoredProcedure, StoredProcedures.Backup.RemoveFromBackupTable, parameters);
        }

        #endregion
    }
}
