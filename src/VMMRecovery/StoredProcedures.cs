/*
 * Constants grouped by the kind of object they act on, so the code and the tests share one
 * spelling of each procedure name. Each value equals its constant's name. Only the value reaches
 * the database, so a changed value must still match an existing procedure. The four
 * Get...Instances names are the listing procedures that VMMStateRecoveryEnvironment chooses per
 * view.
 */
namespace VMMStateRecoveryAdmin
{
    /// <summary>
    /// Names of the stored procedures of the VMM database that the tool calls.
    /// </summary>
    public static class StoredProcedures
    {
        #region Cluster

        public static class Cluster
        {
            public const string GetClusterInstances = "GetClusterInstances";
            public const string ResetClusterInstanceState = "ResetClusterInstanceState";
        }
        #endregion

        #region Host

        public static class Host
        {
            public const string GetHostInstances = "GetHostInstances";
            public const string ResetHostInstanceState = "ResetHostInstanceState";
        }
        #endregion

        #region Service

        public static class Service
        {
            public const string GetServiceInstances = "GetServiceInstances";
            public const string ReAssociateServiceInstance = "ReAssociateServiceInstance";
            public const string DeleteServiceInstance = "DeleteServiceInstance";
            public const string ResetServiceInstanceState = "ResetServiceInstanceState";
        }
        #endregion

        #region VM

        public static class VM
        {
            public const string GetVMInstances = "GetVMInstances";
            public const string ReAssociateVMInstance = "ReAssociateVMInstance";
            public const string ReAssociateVMInstanceByCurrentInstance = "ReAssociateVMInstanceByCurrentInstance";
            public const string DeleteVMInstance = "DeleteVMInstance";
        }
        #endregion

        #region Backup

        public static class Backup
        {
            public const string RemoveFromBackupTable = "RemoveFromBackupTable";
            public const string GetBackupInstancesByContainerId = "GetBackupInstancesByContainerId";
        }
        #endregion
    }
}
