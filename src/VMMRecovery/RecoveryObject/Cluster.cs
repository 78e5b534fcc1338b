/*
 * Models a host cluster as a recovery object whose ObjectType is fixed to Cluster at construction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace VMMStateRecoveryAdmin
{
    public class Cluster : RecoveryObject, IRecovery
    {
        #region Constructor

        public Cluster(String name, String parent, Guid id)
        {
            this.Name = name;
            this.Parent = parent;
            this.ID = id;
            this.ObjectType = RecoveryObjectType.Cluster;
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
            // Reset runs the cluster reset stored procedure through the shared SqlContext with
            // this cluster's ID as @ClusterId, and returns nothing beyond what the call throws.
            var parameters = new List<SqlParameter>() { new SqlParameter("@ClusterId", this.ID) };
            VMMStateRecoveryEnvironment.SqlContext.ExecuteNonQuery(CommandType.StoredProcedure, StoredProcedures.Cluster.ResetClusterInstanceState, parameters);
        }

        #endregion
    }
}
