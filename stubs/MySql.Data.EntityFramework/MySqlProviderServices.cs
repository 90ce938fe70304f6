// Stand-in for MySql.Data.EntityFramework: the EF6 provider services for MySQL/MariaDB
// (own code, written for this project; not the package's source).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using MySql.Data.MySqlClient;

namespace MySql.Data.EntityFramework
{
    /// <summary>
    /// EF6 provider services: hands out the provider manifest and turns command trees (queries,
    /// inserts, updates, deletes) into MySqlCommands with MariaDB SQL and MySqlParameters.
    /// Creating or dropping databases is not supported; checking that one exists is.
    /// </summary>
    public class MySqlProviderServices : DbProviderServices
    {
        public const string DefaultManifestToken = "5.7";

        public static readonly MySqlProviderServices Instance = new MySqlProviderServices();

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return new MySqlProviderManifest(string.IsNullOrEmpty(manifestToken) ? DefaultManifestToken : manifestToken);
        }

        /// <summary>
        /// The stub returns the fixed token without touching the connection. The real provider
        /// opens the connection and builds the token from the server's version.
        /// </summary>
        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            return DefaultManifestToken;
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            if (commandTree == null)
                throw new ArgumentNullException("commandTree");
            return CreateCommandDefinition(CreateCommand(commandTree));
        }

        internal static MySqlCommand CreateCommand(DbCommandTree commandTree)
        {
            var command = new MySqlCommand();
            if (Environment.GetEnvironmentVariable("MYSQL_EF_TRACE_TREES") == "1")
                Console.Error.WriteLine(commandTree.ToString());
            var generated = new List<MySqlParameter>();
            string sql;
            if (commandTree is DbQueryCommandTree)
                sql = new SqlGenerator(generated).GenerateQuery((DbQueryCommandTree)commandTree);
            else if (commandTree is DbInsertCommandTree)
                sql = DmlSqlGenerator.GenerateInsert((DbInsertCommandTree)commandTree, generated);
            else if (commandTree is DbUpdateCommandTree)
                sql = DmlSqlGenerator.GenerateUpdate((DbUpdateCommandTree)commandTree, generated);
            else if (commandTree is DbDeleteCommandTree)
                sql = DmlSqlGenerator.GenerateDelete((DbDeleteCommandTree)commandTree, generated);
            else if (commandTree is DbFunctionCommandTree)
            {
                var function = ((DbFunctionCommandTree)commandTree).EdmFunction;
                sql = GetFunctionCommandText(function);
                command.CommandType = string.IsNullOrEmpty(function.CommandTextAttribute) ? CommandType.StoredProcedure : CommandType.Text;
            }
            else
                throw new NotSupportedException("The command tree kind '" + commandTree.GetType().Name + "' is not supported by the MySQL provider.");

            command.CommandText = sql;

            // Parameters the tree declares (query parameters, function parameters).
            foreach (var parameter in commandTree.Parameters)
            {
                var mySqlParameter = CreateParameter(parameter.Key, parameter.Value, ParameterDirection.Input, null);
                command.Parameters.Add(mySqlParameter);
            }
            // Parameters made while generating the SQL (constants in the tree).
            foreach (var parameter in generated)
                command.Parameters.Add(parameter);
            return command;
        }

        private static string GetFunctionCommandText(EdmFunction function)
        {
            if (!string.IsNullOrEmpty(function.CommandTextAttribute))
                return function.CommandTextAttribute;
            var name = string.IsNullOrEmpty(function.StoreFunctionNameAttribute) ? function.Name : function.StoreFunctionNameAttribute;
            return SqlGenerator.QuoteIdentifier(name);
        }

        internal static MySqlParameter CreateParameter(string name, TypeUsage type, ParameterDirection direction, object value)
        {
            var parameter = new MySqlParameter();
            parameter.ParameterName = name;
            parameter.Direction = direction;
            var primitive = type == null ? null : type.EdmType as PrimitiveType;
            if (primitive != null)
            {
                // No Size from the column's MaxLength: an over-long value should fail, not be cut.
                parameter.DbType = GetDbType(primitive.PrimitiveTypeKind);
                if (primitive.PrimitiveTypeKind == PrimitiveTypeKind.Guid)
                {
                    // GUIDs are kept as char(36) text.
                    parameter.DbType = DbType.String;
                    parameter.Size = 36;
                }
            }
            parameter.IsNullable = true;
            if (value != null)
                parameter.Value = ToStoreValue(value);
            else if (direction == ParameterDirection.Input)
                parameter.Value = DBNull.Value;
            return parameter;
        }

        internal static object ToStoreValue(object value)
        {
            if (value is Guid)
                return ((Guid)value).ToString("D");
            if (value is DateTimeOffset)
                return ((DateTimeOffset)value).UtcDateTime;
            return value;
        }

        protected override void SetDbParameterValue(DbParameter parameter, TypeUsage parameterType, object value)
        {
            parameter.Value = value == null ? DBNull.Value : ToStoreValue(value);
        }

        internal static DbType GetDbType(PrimitiveTypeKind kind)
        {
            switch (kind)
            {
                case PrimitiveTypeKind.Binary: return DbType.Binary;
                case PrimitiveTypeKind.Boolean: return DbType.Boolean;
                case PrimitiveTypeKind.Byte: return DbType.Byte;
                case PrimitiveTypeKind.SByte: return DbType.SByte;
                case PrimitiveTypeKind.Int16: return DbType.Int16;
                case PrimitiveTypeKind.Int32: return DbType.Int32;
                case PrimitiveTypeKind.Int64: return DbType.Int64;
                case PrimitiveTypeKind.Single: return DbType.Single;
                case PrimitiveTypeKind.Double: return DbType.Double;
                case PrimitiveTypeKind.Decimal: return DbType.Decimal;
                case PrimitiveTypeKind.DateTime: return DbType.DateTime;
                case PrimitiveTypeKind.DateTimeOffset: return DbType.DateTime;
                case PrimitiveTypeKind.Time: return DbType.Time;
                case PrimitiveTypeKind.Guid: return DbType.String;
                default: return DbType.String;
            }
        }

        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            if (connection == null)
                throw new ArgumentNullException("connection");
            if (connection.State == ConnectionState.Open)
                return true;
            // Opening the connection tells: the server refuses an unknown database (error 1049).
            try
            {
                connection.Open();
                return true;
            }
            catch (MySqlException e)
            {
                if (e.Number == 1049)
                    return false;
                throw;
            }
            finally
            {
                if (connection.State != ConnectionState.Closed)
                    connection.Close();
            }
        }

        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, Lazy<StoreItemCollection> storeItemCollection)
        {
            return DbDatabaseExists(connection, commandTimeout, (StoreItemCollection)null);
        }

        /// <summary>
        /// The real provider creates the database and its tables here. This stub always throws
        /// NotSupportedException, so Database.Create, and any initializer that must create a
        /// missing database, fails.
        /// </summary>
        protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            throw new NotSupportedException("The MySQL provider stand-in does not create databases; load the schema script instead.");
        }

        /// <summary>
        /// The real provider drops the database here. This stub always throws, so Database.Delete
        /// and initializers that drop and recreate the database fail.
        /// </summary>
        protected override void DbDeleteDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            throw new NotSupportedException("The MySQL provider stand-in does not drop databases.");
        }

        /// <summary>
        /// The real provider returns a script of the model's CREATE statements. This stub always
        /// throws, so ObjectContext.CreateDatabaseScript fails.
        /// </summary>
        protected override string DbCreateDatabaseScript(string providerManifestToken, StoreItemCollection storeItemCollection)
        {
            throw new NotSupportedException("The MySQL provider stand-in does not script databases.");
        }
    }
}
