/*
 * Process-wide state shared by the window, the recovery objects and the tests: the current view
 * and the SqlContext. GetRecoveryObjects runs the current view's listing procedure with no
 * parameters and turns each row into an object through RecoveryFactory. SqlContext must be set
 * before listing, or the call throws NullReferenceException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace VMMStateRecoveryAdmin
{
    public static class VMMStateRecoveryEnvironment
    {
        #region Properties

        public static RecoveryObjectType CurRecoveryView { get; set; }

        public static SqlContext SqlContext { get; set; }

        #endregion

        #region Methods

        public static List<RecoveryObject> GetRecoveryObjects()
        {
            var recoveryObjects = new List<RecoveryObject>();
            var reader = SqlContext.ExecuteReader(CommandType.StoredProcedure, GetListingProcedure(), new List<SqlParameter>());
            // A null reader means a non-fatal SQL error was already logged, so the listing comes
            // back empty instead of failing.
            if (reader != null)
            {
                using (reader)
                {
                    while (reader.Read())
                    {
                        // Exactly the first four columns are read as text, in order. A database
                        // NULL arrives as an empty string because DBNull's ToString gives one, and
                        // a row with fewer than four columns throws.
                        recoveryObjects.Add(RecoveryFactory.BuildRecoveryObject(reader.GetValue(0).ToString(), reader.GetValue(1).ToString(), reader.GetValue(2).ToString(), reader.GetValue(3).ToString()));
                    }
                }
            }
            return recoveryObjects;
        }

        private static String GetListingProcedure()
        {
            switch (CurRecoveryView)
            {
                case RecoveryObjectType.Cluster:
                    return StoredProcedures.Cluster.GetClusterInstances;
                case RecoveryObjectType.Host:
                    return StoredProcedures.Host.GetHostInstances;
                case RecoveryObjectType.Service:
                    return StoredProcedures.Service.GetServiceInstances;
                // Any view other than the three named here, VirtualMachine included, lists VMs.
                default:
                    return StoredProcedures.VM.GetVMInstances;
            }
        }
        #endregion
    }
}
