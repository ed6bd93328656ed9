/*
 * Maps nullable DateTime for Dapper. Reading parses any text DateTime.TryParse accepts and returns
 * null for null, DBNull or unparseable values. Writing stores "yyyy-MM-dd HH:mm:ss", which drops
 * fractions of a second, or DBNull.
 */
using Dapper;
using System;
using System.Data;

namespace DokuSuche.Services;

/// <summary>
/// Dapper TypeHandler für DateTime? in SQLite
/// </summary>
public class DateTimeNullableHandler : SqlMapper.TypeHandler<DateTime?>
{
    public override DateTime? Parse(object? value)
    {
        if (value == null || value is DBNull) return null;
        return DateTime.TryParse(value.ToString(), out var result) ? result : null;
    }

    public override void SetValue(IDbDataParameter parameter, DateTime? value)
    {
        parameter.Value = value?.ToString("yyyy-MM-dd HH:mm:ss") ?? (object)DBNull.Value;
    }
}
