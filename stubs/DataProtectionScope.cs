// Stand-in for Windows' data protection API (DPAPI): the scope that ProtectedData takes, only the
// member the services library calls. Compiled into that library only when it is built off Windows.
namespace System.Security.Cryptography
{
    /// <summary>Whose key protects the data.</summary>
    public enum DataProtectionScope
    {
        /// <summary>The key of the account the process runs as.</summary>
        CurrentUser = 0,
    }
}
