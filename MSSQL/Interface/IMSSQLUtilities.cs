/*
 * Declares the SQL Server version of the shared SQL utilities contract. It adds factory methods
 * that each pair a parameter name with a value of one CLR type and return a SqlParameter for it.
 */
using System;
using Microsoft.Data.SqlClient;
using Shared.SQL.Interface;

namespace MSSQL.Interface;

public interface IMSSQLUtilities : ISQLUtilities
{
    public SqlParameter CreateSqlParameterNVarChar(string parameterName, string parameterValue);
    public SqlParameter CreateSqlParameterGuid(string parameterName, Guid parameterValue);
    public SqlParameter CreateSqlParameterDecimal(string parameterName, decimal parameterValue);
    public SqlParameter CreateSqlParameterInteger(string parameterName, int parameterValue);
    /// <summary>
    /// Takes only a name, unlike the other factories, which each also take a typed value.
    /// </summary>
    public SqlParameter CreateSqlParameterNull(string parameterName);
    public SqlParameter CreateSqlParameterTinyInteger(string parameterName, int parameterValue);
    public SqlParameter CreateSqlParameterBigInteger(string parameterName, long parameterValue);
    public SqlParameter CreateSqlParameterDateTime(string parameterName, DateTime parameterValue);
    public SqlParameter CreateSqlParameterBoolean(string parameterName, bool parameterValue);
}
