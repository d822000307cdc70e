// Stand-in for Microsoft.Data.SqlClient running on SQLite for this machine (see README.md).
using System.Data.Common;

namespace Microsoft.Data.SqlClient;

/// <summary>
/// Number carries SQL Server's error numbers where the stand-in imitates them (18456 login failed,
/// 4060 database not found, -2 timeout, 0 cancelled by the user) and SQLite's result code otherwise.
/// As in the real package, only the client raises it.
/// </summary>
public sealed class SqlException : DbException
{
    internal SqlException(string message, int number, Exception? innerException = null)
        : base(message, innerException) => Number = number;

    public int Number { get; }
}
