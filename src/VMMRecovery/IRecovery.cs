/*
 * The three recovery operations every recoverable object type must expose.
 */
namespace VMMStateRecoveryAdmin
{
    public interface IRecovery
    {
        #region Methods

        void Reassociate();

        void RemoveFromDatabase();

        void Reset();

        #endregion Methods
    }
}
