/*
 * Models a host machine as a recovery object whose ObjectType is fixed to Host at construction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace VMMStateRecoveryAdmin
{
    public class Host : RecoveryObject, IRecovery
    {
        #region Constructor

        public Host(String name, String parent, Guid id)
        {
            this.Name = name;
            this.Parent = parent;
            this.ID = id;
            this.ObjectType = RecoveryObjectType.Host;
        }
        #endregion

        #region IRecovery Members

        public void Reassociate()
        {

        }

        public void RemoveFromDatabase()
        {

        }

        public void Reset()
        {
            // Reset runs the host reset stored procedure through the shared SqlContext with this
            // host's ID as @HostId, and returns nothing beyond what the call throws.
            var parameters = new List<SqlParameter>() { new SqlParameter("@HostId", this.ID) };
            VMMStateRecoveryEnvironment.SqlContext.ExecuteNonQuery(CommandType.StoredProcedure, StoredProcedures.Host.ResetHostInstanceState, parameters);
        }

        #endregion
    }
}
