/*
 * SQL Server error numbers grouped as non-fatal, plus negative client codes named for connection
 * failure and query timeout.
 */
namespace VMMStateRecoveryAdmin
{
    public enum NonFatalSQLErrors
    {
        StoredProcedureNotFound = 2812,
        DuplicatePrimaryKeyFound = 2627,
        TableNotFound = 208,
        FatalErrorCurrentProcess = 20,
        InsufficientResources = 17,
        ErrorInResource = 19,
        LockTimeout = 1222,
        Deadlock = 1205,
        NonFatalInternalError = 18,
        NetworkError = 11,
        ConnectionFailure = -1,
        NamedPipesNotExists = 233,
        ClientQueryTimeout = -2
    }
}
