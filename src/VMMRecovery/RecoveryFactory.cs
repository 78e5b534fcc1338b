/*
 * Turns one row of string values into the recovery object type named by the shared
 * CurRecoveryView, parsing ID strings into Guids.
 */
using System;

namespace VMMStateRecoveryAdmin
{
    public class RecoveryFactory
    {
        #region Methods

        public static RecoveryObject BuildRecoveryObject(string Name, string Parent, string ID, string VMId)
        {
            if (VMMStateRecoveryEnvironment.CurRecoveryView == RecoveryObjectType.VirtualMachine)
            {
                return new VirtualMachine(Name, Parent, new Guid(ID), new Guid(VMId));
            }
            if (VMMStateRecoveryEnvironment.CurRecoveryView == RecoveryObjectType.Host)
            {
                return new Host(Name, Parent, new Guid(ID));
            }
            if (VMMStateRecoveryEnvironment.CurRecoveryView == RecoveryObjectType.Service)
            {
                // Service takes the third value as its cloud parent and parses the fourth as its
                // ID.
                return new Service(Name, Parent, ID, new Guid(VMId));
            }
            // Any other view, Cluster included, yields a Cluster; new Guid throws FormatException
            // on text that is not a GUID.
            return new Cluster(Name, Parent, new Guid(ID));
        }
        #endregion Methods
    }
}
