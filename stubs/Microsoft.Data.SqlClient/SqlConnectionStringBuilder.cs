// Stand-in for Microsoft.Data.SqlClient running on SQLite for this machine (see README.md).
using System.Data.Common;

namespace Microsoft.Data.SqlClient;

/// <summary>
/// Holds the keywords of a SQL Server connection string. Here Data Source is a folder and Initial
/// Catalog the file &lt;Initial Catalog&gt;.db in it.
/// </summary>
public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
{
    public SqlConnectionStringBuilder() { }

    public SqlConnectionStringBuilder(string connectionString) => ConnectionString = connectionString;

    public string DataSource { get => Get("Data Source", "", Convert.ToString)!; set => this["Data Source"] = value; }
    public string InitialCatalog { get => Get("Initial Catalog", "", Convert.ToString)!; set => this["Initial Catalog"] = value; }
    public bool IntegratedSecurity { get => Get("Integrated Security", false, Convert.ToBoolean); set => this["Integrated Security"] = value; }
    public string UserID { get => Get("User ID", "", Convert.ToString)!; set => this["User ID"] = value; }
    public string Password { get => Get("Password", "", Convert.ToString)!; set => this["Password"] = value; }
    public int ConnectTimeout { get => Get("Connect Timeout", 15, Convert.ToInt32); set => this["Connect Timeout"] = value; }
    public SqlConnectionEncryptOption Encrypt { get => Get("Encrypt", true, Convert.ToBoolean); set => this["Encrypt"] = (bool)value; }
    public bool TrustServerCertificate { get => Get("Trust Server Certificate", false, Convert.ToBoolean); set => this["Trust Server Certificate"] = value; }
    public ApplicationIntent ApplicationIntent
    {
        get => Get("Application Intent", ApplicationIntent.ReadWrite, value => (ApplicationIntent)Enum.Parse(typeof(ApplicationIntent), value.ToString(), true));
        set => this["Application Intent"] = value;
    }

    // A value set through a property is stored as is; one parsed from a string arrives as text.
    private T Get<T>(string keyword, T fallback, Func<object, T> parse) =>
        TryGetValue(keyword, out object? value) && value is not null ? parse(value) : fallback;
}

public enum ApplicationIntent
{
    ReadWrite = 0,
    ReadOnly = 1
}

/// <summary>
/// The real Encrypt takes Optional, Mandatory or Strict; a bool converts to it both ways. A file on
/// this machine has no transport to encrypt, so the value is only kept.
/// </summary>
public sealed class SqlConnectionEncryptOption
{
    private readonly bool _value;

    private SqlConnectionEncryptOption(bool value) => _value = value;

    public static implicit operator SqlConnectionEncryptOption(bool value) => new(value);

    public static implicit operator bool(SqlConnectionEncryptOption value) => value._value;
}
