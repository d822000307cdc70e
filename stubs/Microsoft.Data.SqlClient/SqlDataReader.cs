// Stand-in for Microsoft.Data.SqlClient running on SQLite for this machine (see README.md).
using System.Collections;
using System.Data;
using System.Data.Common;

namespace Microsoft.Data.SqlClient;

/// <summary>
/// Reads the rows SqlCommand has already fetched from SQLite; every member passes to that copy.
/// </summary>
public sealed class SqlDataReader : DbDataReader
{
    private readonly DbDataReader _rows;

    internal SqlDataReader(DbDataReader rows) => _rows = rows;

    public override object this[int ordinal] => _rows[ordinal];
    public override object this[string name] => _rows[name];
    public override int Depth => _rows.Depth;
    public override int FieldCount => _rows.FieldCount;
    public override bool HasRows => _rows.HasRows;
    public override bool IsClosed => _rows.IsClosed;
    /// <summary>
    /// The rows come from a DataTableReader, which gives 0 here; the real SqlDataReader gives -1
    /// after a SELECT.
    /// </summary>
    public override int RecordsAffected => _rows.RecordsAffected;
    public override bool GetBoolean(int ordinal) => _rows.GetBoolean(ordinal);
    public override byte GetByte(int ordinal) => _rows.GetByte(ordinal);
    public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length) => _rows.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
    public override char GetChar(int ordinal) => _rows.GetChar(ordinal);
    public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length) => _rows.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
    /// <summary>
    /// Gives the .NET type name of the loaded column, such as Decimal, where the real reader gives
    /// the SQL Server type name, such as decimal.
    /// </summary>
    public override string GetDataTypeName(int ordinal) => _rows.GetDataTypeName(ordinal);
    public override DateTime GetDateTime(int ordinal) => _rows.GetDateTime(ordinal);
    public override decimal GetDecimal(int ordinal) => _rows.GetDecimal(ordinal);
    public override double GetDouble(int ordinal) => _rows.GetDouble(ordinal);
    public override IEnumerator GetEnumerator() => _rows.GetEnumerator();
    public override Type GetFieldType(int ordinal) => _rows.GetFieldType(ordinal);
    public override float GetFloat(int ordinal) => _rows.GetFloat(ordinal);
    public override Guid GetGuid(int ordinal) => _rows.GetGuid(ordinal);
    public override short GetInt16(int ordinal) => _rows.GetInt16(ordinal);
    public override int GetInt32(int ordinal) => _rows.GetInt32(ordinal);
    public override long GetInt64(int ordinal) => _rows.GetInt64(ordinal);
    public override string GetName(int ordinal) => _rows.GetName(ordinal);
    public override int GetOrdinal(string name) => _rows.GetOrdinal(name);
    public override DataTable? GetSchemaTable() => _rows.GetSchemaTable();
    public override string GetString(int ordinal) => _rows.GetString(ordinal);
    public override object GetValue(int ordinal) => _rows.GetValue(ordinal);
    public override int GetValues(object[] values) => _rows.GetValues(values);
    public override bool IsDBNull(int ordinal) => _rows.IsDBNull(ordinal);
    public override bool NextResult() => _rows.NextResult();
    public override bool Read() => _rows.Read();
    public override void Close() => _rows.Close();

    protected override void Dispose(bool disposing)
    {
        if (disposing) _rows.Dispose();
        base.Dispose(disposing);
    }
}
