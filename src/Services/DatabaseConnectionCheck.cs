using ALVELIO.Informes.Lanzador.Models;
using Microsoft.Data.SqlClient;
using System.Text.Json;

namespace ALVELIO.Informes.Lanzador.Services;

/// <summary>
/// Describes the permissions a SQL Server login holds on a database.
/// </summary>
/// <param name="LoginName">SQL Server login name.</param>
public sealed record DatabaseConnectionCheck(string LoginName, string DatabaseName, bool CanSelect,
    bool CanInsert, bool CanUpdate, bool CanDelete, bool CanAlter, bool CanControl, bool IsSysAdmin,
    bool IsDbOwner, bool IsDataWriter)
{
    /// <summary>
    /// Gets a value indicating whether the login can create, update, delete, alter or control database objects.
    /// </summary>
    public bool HasWritePrivileges => CanInsert || CanUpdate || CanDelete || CanAlter || CanControl ||
                                      IsSysAdmin || IsDbOwner || IsDataWriter;
}
