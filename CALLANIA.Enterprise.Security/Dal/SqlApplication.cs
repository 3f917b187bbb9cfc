/*
 * Reads role data for a named application from the "AspNetSQLProvider" store in two ways: through
 * SqlAuthorizationStoreClass, or through a stored procedure run by DBManager. GetAllSqlRoles turns
 * role names into SqlRole objects. GetRoleOperationTasksForApplication returns role, operation and
 * task names as string triples. Roles, Initialize, UpdateCache and the interface's CreateRole
 * throw NotSupportedException.
 */
using DataAccessHandler;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CALLANIA.Enterprise.Security.Dal
{
    public class SqlApplication : ISqlApplication
    {
        /// <summary>
        /// Assigned each time GetRoleOperationTasksForApplication opens a DBManager, and that
        /// instance is disposed when its using block ends.
        /// </summary>
        private DBManager dbLocal;

        public List<SqlRole> Roles => throw new NotSupportedException();
        /// <summary>
        /// Static, so one value is shared by every instance.
        /// </summary>
        public static string AppName { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string ApplicationID { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public List<SqlRole> GetAllSqlRoles(string applicationName)
        {
            List<SqlRole> roles = new List<SqlRole>();

            SqlAuthorizationStoreClass sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
            sqlAuth.ApplicationName = applicationName;
            var roleNames = sqlAuth.GetAllRolesForApplication().Select(r => r.Name).ToArray();
           
            // Each name is passed to LogMesssage before its SqlRole is added, so the result keeps
            // the store's order and sets only Name.
            foreach (string role in roleNames)
            {              
                sqlAuth.LogMesssage(role);
                roles.Add(new SqlRole { Name = role });
            }
            return roles;
        }

        /// <summary>
        /// Registers the role through System.Web.Security.Roles, then returns a new SqlRole
        /// carrying the given description.
        /// </summary>
        public SqlRole CreateRole(string roleName, string description)
        {
            System.Web.Security.Roles.CreateRole(roleName);
            SqlRole role = new SqlRole { Name = roleName, Description = description };

            return role;
        }
        public SqlTask CreateTask(string taskName, string description)
        {
            SqlTask task = new SqlTask();
           
            return task;
        }
        public List<SqlTask> Tasks { get; } = new List<SqlTask>();       

        public List<SqlOperation> Operations { get; } = new List<SqlOperation>();

        public void Initialize(int lFlags, string bstrPolicyURL, object varReserved)
        {
            throw new NotSupportedException();
        }

        public void UpdateCache(object varReserved)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Explicit implementation, reached only through an ISqlApplication reference; it throws
        /// instead of calling the public CreateRole.
        /// </summary>
        SqlRole ISqlApplication.CreateRole(string roleName, string description)
        {
            throw new NotSupportedException();
        }

        public List<Tuple<string, string, string>> GetRoleOperationTasksForApplication(string applicationName)
        {
            var data = new List<Tuple<string, string, string>>();
            // The list always starts with a triple of three empty strings, so a procedure that
            // returns no rows still yields one element.
            data.Add(Tuple.Create<string, string, string>("", "", ""));
            using (DBManager db = dbLocal = new DBManager("AspNetSQLProvider"))
            {
                List<IDbDataParameter> paraList = new List<IDbDataParameter>();

                paraList.Add(db.CreateParameter("@applicationName", 256, applicationName, DbType.String));
                using (IDataReader reader = db.GetDataReader("[GetRoleOperationTasksForApplication]", CommandType.StoredProcedure, paraList.ToArray()))
                {
                    // An exception while reading is thrown to the caller.
                    try
                    {                   
                        while (reader.Read())
                        {
                            // Each row becomes (RoleName, OperationName, TaskName) in that order,
                            // with ToString applied to each column.
                            data.Add(Tuple.Create<string, string, string>(reader["RoleName"].ToString(), reader["OperationName"].ToString(), reader["TaskName"].ToString()));
                        }                   
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
            return data;
        }
    }
}
