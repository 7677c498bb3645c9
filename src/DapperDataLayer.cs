using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace DALTATO.Dapper
{
    /// <summary>
    /// Camada que encapsula o Dapper.
    /// </summary>
    public static class DapperDataLayer
    {
        /// <summary>
        /// Executa uma consulta no banco indicado na string de conexão informada.
        /// </summary>
        /// <typeparam name="T">Objeto a ser retornado pela consulta.</typeparam>
        /// <param name="connectionString">String de conexão.</param>
        /// <param name="script">A consulta a ser executada.</param>
        /// <param name="parametersObjects">O parametros utilizados na consulta.</param>
        /// <returns>Objeto T é o retorno do script solicitado.</returns>
        public static List<T> Query<T>(string connectionString, string script, IDictionary<string, object> parametersObjects = null)
        {
            // The dictionary keys are bound as named parameters and must match the @names in the
            // script. A null dictionary sends no parameters.
            try
            {
                // Dapper opens the closed connection itself and closes it after the call.
                // Disposing it returns it to the SqlClient pool, so each call gets its own
                // short-lived connection. The rows are copied into a list before disposal, so the
                // caller never reads from a closed connection.
                using (IDbConnection connection = new SqlConnection(connectionString))
                    return connection.Query<T>(script, parametersObjects).ToList();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Executa uma consulta no banco indicado na string de conexão informada.
        /// </summary>
        /// <param name="connectionString">String de conexão.</param>
        /// <param name="script">A consulta a ser executada.</param>
        /// <param name="parametersObjects">O parametros utilizados na consulta.</param>
        /// <returns>Retorno do dapper na maneira convecional (sem typagem).</returns>
        public static IEnumerable<Object> Query(string connectionString, string script, IDictionary<string, object> parametersObjects = null)
        {
            try
            {
                // Dapper buffers rows by default, so the sequence is fully read before the
                // connection is disposed. Each row is a dynamic object whose members are the
                // column names.
                using (IDbConnection connection = new SqlConnection(connectionString))
                    return connection.Query(script, parametersObjects);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Executa um script de inserção, atualização ou remoção no banco indicado
        /// na string de conexão informada.
        /// </summary>
        /// <param name="connectionString">String de conexão.</param>
        /// <param name="script">A consulta a ser executada.</param>
        /// <returns>Número de linhas afetadas</returns>
        public static int Execute(string connectionString, string script)
        {
            try
            {
                // With no parameters, the script must not reference any @name. The count adds up
                // rows affected by every statement in the batch. It is -1 when the script sets
                // NOCOUNT ON or only runs statements that affect no rows.
                using (IDbConnection connection = new SqlConnection(connectionString))
                    return connection.Execute(script);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Executa um script indicado na string de conexão informada.
        /// </summary>
        /// <param name="connectionString">String de conexão.</param>
        /// <param name="script">A consulta a ser executada.</param>
        /// <param name="parametersObjects">O parametros utilizados na consulta.</param>
        /// <returns>Número de linhas afetadas</returns>
        public static int Execute(string connectionString, string script, IDictionary<string, object> parametersObjects)
        {
            try
            {
                using (IDbConnection connection = new SqlConnection(connectionString))
                    return connection.Execute(script, parametersObjects);
            }
            catch (Exception)
            {
                throw;
            }
        }

        ///<summary>
        /// Executa um script de query que recupera um campo apenas
        /// </summary>
        /// <param name="connectionString">String de conexão.</param>
        /// <param name="script">A consulta a ser executada.</param>
        /// <returns>Campo de retorno indicado na script</returns>
        public static object ExecuteScalar(string connectionString, string script)
        {
            try
            {
                // Returns the first column of the first row and ignores any other results. It is
                // null when the query returns no rows and DBNull.Value when that column holds SQL
                // NULL, so callers must check both before casting.
                using (IDbConnection connection = new SqlConnection(connectionString))
                    return connection.ExecuteScalar(script);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Executa um script de query que recupera um campo apenas
        /// </summary>
        /// <param name="connectionString">String de conexão.</param>
        /// <param name="script">A consulta a ser executada.</param>
        /// <param name="parametersObjects">O parametros utilizados na consulta.</param>
        /// <returns>Campo de retorno indicado na script</returns>
        public static object ExecuteScalar(string connectionString, string script, IDictionary<string, object> parametersObjects)
        {
            try
            {

                // Same rules for null and DBNull as the overload without parameters. The
                // dictionary keys must match the @names in the script.
                using (IDbConnection connection = new SqlConnection(connectionString))
                    return connection.ExecuteScalar(script, parametersObjects);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
