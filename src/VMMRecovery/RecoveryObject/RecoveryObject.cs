/*
 * Plain data row for one listed VMM object: its name, parent, identifier and the kind of object it
 * is.
 */
using System;

namespace VMMStateRecoveryAdmin
{
    public class RecoveryObject
    {
        #region Properties

        public String Name { get; set; }

        public String Parent { get; set; }

        public Guid ID { get; set; }

        public RecoveryObjectType ObjectType { get; set; }

        #endregion
    }
}
