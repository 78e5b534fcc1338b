/*
 * Kinds of recoverable object, each tied to a fixed numeric code.
 */
using System.Data.SqlClient;

namespace VMMStateRecoveryAdmin
{
    #region Enums

    public enum RecoveryObjectType
    {
        Cluster = 13,
        Host = 9,
        VirtualMachine = 1,
        Service = 58,
    }
    #endregion
}
