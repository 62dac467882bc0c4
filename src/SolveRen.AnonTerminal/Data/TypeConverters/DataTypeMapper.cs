/*
 * Stores Guid and DateTime values, plain and nullable, as text through Dapper handlers and parses
 * them back, and maps SQL Server type names and values to SQLite ones. Configure registers the
 * handlers on Dapper's static SqlMapper. They therefore affect every Dapper call in the process
 * and must be registered before the first query that uses these types;
 * SqliteDatabase.InitializeAsync calls Configure first. DataTypeMapper keeps no state and strips
 * length or precision from type names before matching.
 */
using Dapper;
using Serilog;
using System;
using System.Data;
using System.Text.Json;

namespace SolveRen.AnonTerminal.Data.TypeConverters
{
    public static class DapperTypeHandlerConfig
    {
        /// <summary>
        /// Each call passes new handler instances to SqlMapper.AddTypeHandler; nothing here checks
        /// for an earlier registration.
        /// </summary>
        public static void Configure()
        {
            // GUID → TEXT dönüşümü (null-safe)
            SqlMapper.AddTypeHandler(new GuidHandler());
            SqlMapper.AddTypeHandler(new NullableGuidHandler());

            // DateTime handlers (SQLite ISO 8601 formatı)
            SqlMapper.AddTypeHandler(new DateTimeHandler());
            SqlMapper.AddTypeHandler(new NullableDateTimeHandler());
        }
    }

    /// <summary>GUID Handler (TEXT)</summary>
    public class GuidHandler : SqlMapper.TypeHandler<Guid>
    {
        /// <summary>
        /// Writes the Guid's default hyphenated lowercase form; Guid.Parse on read also accepts the
        /// other standard layouts.
        /// </summary>
        public override void SetValue(IDbDataParameter parameter, Guid value) => parameter.Value = value.ToString();

        public override Guid Parse(object value) => Guid.Parse(value.ToString()!);
    }

    /// <summary>Nullable GUID Handler</summary>
    public class NullableGuidHandler : SqlMapper.TypeHandler<Guid?>
    {
        public override void SetValue(IDbDataParameter parameter, Guid? value)
        {
            parameter.Value = value?.ToString() ?? (object)DBNull.Value;
        }

        public override Guid? Parse(object value)
        {
            if (value == null || value is DBNull)
                return null;

            return Guid.Parse(value.ToString()!);
        }
    }

    /// <summary>DateTime Handler - ISO 8601 Format</summary>
    public class DateTimeHandler : SqlMapper.TypeHandler<DateTime>
    {
        public override void SetValue(IDbDataParameter parameter, DateTime value)
        {
            // Keeps millisecond precision and no offset, so sub-millisecond ticks are lost.
            // DateTime.Parse returns such text with DateTimeKind.Unspecified, so UTC and local
            // values are not told apart after a round trip.
            parameter.Value = value.ToString("yyyy-MM-ddTHH:mm:ss.fff");
        }

        public override DateTime Parse(object value)
        {
            // A NULL column yields DateTime.MinValue instead of throwing.
            if (value == null || value is DBNull)
                return DateTime.MinValue;

            return DateTime.Parse(value.ToString()!);
        }
    }

    /// <summary>Nullable DateTime Handler</summary>
    public class NullableDateTimeHandler : SqlMapper.TypeHandler<DateTime?>
    {
        public override void SetValue(IDbDataParameter parameter, DateTime? value)
        {
            if (value.HasValue)
                parameter.Value = value.Value.ToString("yyyy-MM-ddTHH:mm:ss.fff");
            else
                parameter.Value = DBNull.Value;
        }

        public override DateTime? Parse(object value)
        {
            if (value == null || value is DBNull)
                return null;

            return DateTime.Parse(value.ToString()!);
        }
    }

    /// <summary>MSSQL ↔ SQLite tip dönüşümleri</summary>
    public static class DataTypeMapper
    {
        public static string ToSqliteType(string mssqlType)
        {
            // "NVARCHAR(50)" gives "nvarchar" and TEXT, and "decimal(18,2)" gives "decimal" and
            // REAL; any unlisted name falls to TEXT.
            var baseType = mssqlType.ToLowerInvariant().Split('(')[0].Trim();

            return baseType switch
            {
                "int" or "bigint" or "smallint" or "tinyint" or "bit" => "INTEGER",
                "varchar" or "nvarchar" or "char" or "nchar" or "text" or "ntext" => "TEXT",
                "datetime" or "datetime2" or "smalldatetime" or "date" or "time" or "datetimeoffset" => "TEXT",
                "uniqueidentifier" => "TEXT",
                "decimal" or "numeric" or "money" or "smallmoney" or "float" or "real" => "REAL",
                "binary" or "varbinary" or "image" => "BLOB",
                _ => "TEXT"
            };
        }

        public static object? ConvertToSqlite(object? value, string mssqlType)
        {
            if (value == null || value is DBNull) return null;

            var baseType = mssqlType.ToLowerInvariant().Split('(')[0].Trim();

            // Only bit, datetime, datetime2 and uniqueidentifier are changed: true becomes 1, and
            // a DateTime becomes the same text DateTimeHandler writes. A "date" or
            // "datetimeoffset" value passes through as given.
            return baseType switch
            {
                "bit" => Convert.ToBoolean(value) ? 1 : 0,
                "datetime" or "datetime2" =>
                    value is DateTime dt ? dt.ToString("yyyy-MM-ddTHH:mm:ss.fff") : value.ToString(),
                "uniqueidentifier" =>
                    value is Guid g ? g.ToString() : value.ToString(),
                _ => value
            };
        }

        public static object? ConvertToMssql(object? value, string sqliteType)
        {
            if (value == null || value is DBNull) return null;

            // The SQLite type is matched case-insensitively, so "integer" with a long 42 returns
            // an int 42.
            return sqliteType.ToUpperInvariant() switch
            {
                // A value outside int's range stays a long (bigint) instead of being cut.
                "INTEGER" when value is long l and >= int.MinValue and <= int.MaxValue => (int)l,
                _ => value
            };
        }
    }
}
