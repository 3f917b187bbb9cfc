/*
 * Maps applications, roles, tasks, operations, user-role links and log messages onto stored
 * procedures reached through the one DBManager held in dbLocal. Each data method builds
 * IDbDataParameter values with db.CreateParameter, runs a procedure through GetDataTableNew for
 * reads or Insert, Update or Delete for writes, and copies each DataRow into SqlApplication,
 * SqlRole, SqlTask, SqlOperation or strings. A constructor taking a connection name, or
 * Initialize, must set dbLocal first. Within this class only Initialize sets the ApplicationName
 * field that the Roles, Tasks and Operations properties read. The batch role methods fan out to
 * the single-pair methods.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Runtime.Caching;
using DataAccessHandler;
namespace CALLANIA.Enterprise.Security.Dal
{
    /// <summary>
    /// Every query here runs through the instance's dbLocal, set by the constructor or Initialize.
    /// A database error is thrown to the caller, except by the two logging methods.
    /// </summary>
    public class SqlAuthorizationStoreClass : ISqlAuthorizationStore
    {
        /// <summary>
        /// Each read queries the database again for the current ApplicationName; nothing is cached.
        /// </summary>
        public List<SqlRole> Roles
        {
            // The getter takes no lock and keeps no copy, so two reads can return different lists
            // if the role rows change between them.
            get
            {
                // GetAllRolesForApplication already builds a fresh list; ToList copies it once
                // more, so a caller editing the returned list changes nothing held by this
                // instance.
                return GetAllRolesForApplication().ToList();
            }
        }

        /// <summary>
        /// Passes an empty string as the user name and the instance ApplicationName as the
        /// application. Which operations that empty user name matches is decided by the
        /// GetAllOperationsAndRolesByUserName procedure. The method is virtual, so an override also
        /// changes what this property returns.
        /// </summary>
        public List<SqlOperation> Operations => GetValidOperationByUserNameAndApplicationName(string.Empty, ApplicationName).ToList();

        /// <summary>
        /// Goes through the virtual GetAllTasksForApplication, so it is filtered by the instance
        /// ApplicationName and an override in a subclass changes this property as well.
        /// </summary>
        public List<SqlTask> Tasks => GetAllTasksForApplication().ToList();

        /// <summary>
        /// Starts empty and is set by Initialize or by direct assignment.
        /// GetAllRolesForApplication, GetAllTasksForApplication and the Operations property send it
        /// unchanged, so with no assignment they query with an empty application name.
        /// </summary>
        public string ApplicationName = string.Empty;
        /// <summary>
        /// Filled once by the connection-name constructor from GetAllApplications.
        /// CreateApplication, UpdateApplication and DeleteApplication do not touch it, so after
        /// those calls it can differ from the database until a caller reloads it.
        /// </summary>
        public List<SqlApplication> Applications = new List<SqlApplication>();
        /// <summary>
        /// This instance's manager; each method wraps it in a using block, so it is disposed at the
        /// end of every call that uses it.
        /// </summary>
        public DBManager dbLocal;

        /// <summary>
        /// Loads all applications straight away; GetAllApplications has no catch, so a database
        /// failure here propagates out of the constructor.
        /// </summary>
        public SqlAuthorizationStoreClass(string connectionName)
        {
            // Must come before the next line, because GetAllApplications reads dbLocal and would
            // otherwise run against an unset manager.
            dbLocal = new DBManager(connectionName);
            // AddRange appends to the list created by the field initializer, which is still empty
            // at this point, so the list ends up holding exactly the rows returned.
            Applications.AddRange(GetAllApplications());
        }
        /// <summary>
        /// Leaves dbLocal unset, so Initialize must run before any query.
        /// </summary>
        public SqlAuthorizationStoreClass()
        {
        }

        /// <summary>
        /// Unlike the other constructor, this sets ApplicationName and does not fill Applications.
        /// </summary>
        public void Initialize(string connectionName, string applicationName)
        {
            // Replaces any manager set earlier, so calling Initialize again moves every later
            // query, including the property getters, to the new connection name.
            dbLocal = new DBManager(connectionName);
            // This value is what Roles, Tasks, Operations, GetAllRolesForApplication and
            // GetAllTasksForApplication send as the application filter.
            ApplicationName = applicationName;
        }
        /// <summary>
        /// Name is always set; Description and ApplicationID are overwritten per row, so the last
        /// row's values remain. With no rows the returned object carries only the Name. varReserved
        /// is not read.
        /// </summary>
        public ISqlApplication OpenApplication(string bstrApplicationName, object varReserved)
        {
            // Created before the query so that an application with no operation rows still returns
            // a non-null object rather than null.
            ISqlApplication appObj = new SqlApplication();

            // The same using-over-dbLocal pattern runs in every data method; if dbLocal is null,
            // using accepts it but the first db call below throws NullReferenceException.
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                // Built outside the try block, so a failure here skips the connection check in the
                // catch and reaches the caller directly.
                parameters.Add(db.CreateParameter("@applicationName", 256, bstrApplicationName, DbType.String));

                try
                {
                    // DoesOperationExists calls this same procedure with an extra operation name
                    // and identifier; here only the application name is sent.
                    DataTable dataTable = db.GetDataTableNew("[GetAllOperationsByApplicationName]", CommandType.StoredProcedure,
                     parameters.ToArray());

                    // The name comes from the argument, not from a row, so the returned object
                    // echoes whatever the caller passed even when no rows match.
                    appObj.Name = bstrApplicationName;

                    List<SqlOperation> operations = new List<SqlOperation>();
                    foreach (DataRow dr in dataTable.Rows)
                    {
                        // The same application columns repeat on every operation row, so
                        // overwriting them on each pass is expected.
                        appObj.Description = dr["Description"].ToString();
                        appObj.ApplicationID = dr["ApplicationID"].ToString();
                        // Convert.ToInt32 throws InvalidCastException for a DBNull Id or
                        // Identifier and FormatException for non-numeric text; either lands in the
                        // catch below and is rethrown, so one bad row fails the whole call.
                        appObj.Operations.Add(new SqlOperation() { Name = dr["Name"].ToString(), OperationId = Convert.ToInt32(dr["Id"]), OperationIdentifer = Convert.ToInt32(dr["Identifier"]) });
                    }
                }
                catch (Exception ex)
                {
                    // Shared failure path: if the connection DBManager reports as current is open,
                    // it is closed through db, and the bare throw then rethrows the original
                    // exception with its stack trace intact.
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            // Reached only when the query and every row conversion succeeded; errors leave through
            // the rethrow above.
            return appObj;
        }
        /// <summary>
        /// No try/catch, unlike the other queries: any database error reaches the caller.
        /// </summary>
        public List<SqlApplication> GetAllApplications()
        {
            // Local list, so each call returns a new list; the constructor appends it to
            // Applications.
            List<SqlApplication> applications = new List<SqlApplication>();

            using (DBManager db = dbLocal)
            {
                // Passes null rather than an empty parameter array, since the procedure takes no
                // arguments.
                DataTable dataTable = db.GetDataTableNew("[GetAllApplications]", CommandType.StoredProcedure, null);

                foreach (DataRow dr in dataTable.Rows)
                {
                    // The procedure's ApplicationName column becomes Name. ToString on a DBNull
                    // value yields an empty string, so a null Description arrives as "".
                    applications.Add(new SqlApplication() { ApplicationID = dr["ApplicationID"].ToString(), Name = dr["ApplicationName"].ToString(), Description = dr["Description"].ToString() });
                }
            }
            // Because no catch surrounds the query, the close-on-failure step used by the other
            // methods does not run here.
            return applications;
        }

        /// <summary>
        /// Roles form the outer loop, so all users are added to the first role before the second.
        /// A failed pair stops the loop; the pairs before it stay added.
        /// </summary>
        public void AddUsersToRoles(string applicationName, string[] userNames, string[] roleNames)
        {
            try
            {
                // With userNames {a, b} and roleNames {r1, r2} the calls run (a, r1), (b, r1), (a,
                // r2), (b, r2); if (b, r1) fails, only (a, r1) has been added.
                foreach (string roleName in roleNames)
                {
                    foreach (string userName in userNames)
                    {
                        // Each call runs its own using block on dbLocal, so one batch makes
                        // roleNames.Length times userNames.Length separate database calls. An
                        // empty array on either side makes none, and a null array throws
                        // NullReferenceException at the foreach.
                        AddUserToRole(applicationName, userName, roleName);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Same order as AddUsersToRoles; a failed pair stops the loop.
        /// </summary>
        public void RemoveUsersFromRoles(string applicationName, string[] userNames, string[] roleNames)
        {
            try
            {
                // Same role-outer, user-inner order as AddUsersToRoles, so a failure partway
                // leaves earlier pairs removed and later pairs untouched.
                foreach (string roleName in roleNames)
                {
                    foreach (string userName in userNames)
                    {
                        // Each pair goes through RemoveUserFromRole, which sends application, user
                        // and role names to the RemoveUserFromRole procedure.
                        RemoveUserFromRole(applicationName, userName, roleName);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Returns the roles of every application; ApplicationData carries the application name.
        /// </summary>
        public List<SqlRole> GetAllRoles()
        {
            // Fresh list per call; an empty result gives an empty list, not null.
            List<SqlRole> roles = new List<SqlRole>();
            using (DBManager db = dbLocal)
            {
                try
                {
                    // Takes no parameters, so the rows span every application rather than the
                    // instance ApplicationName.
                    DataTable dataTable = db.GetDataTableNew("[GetAllRoles]", CommandType.StoredProcedure, null);

                    foreach (DataRow dr in dataTable.Rows)
                    {
                        // RoleId is not filled here, unlike GetAllRolesForApplication, so callers
                        // needing the id must use that method.
                        roles.Add(new SqlRole() { ApplicationData = dr["ApplicationName"].ToString(), Name = dr["RoleName"].ToString(), Description = dr["Description"].ToString() });
                    }
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return roles;
        }

 

        /// <summary>
        /// Filters by the instance field ApplicationName, not by a parameter, so Initialize or an
        /// assignment must set it first.
        /// </summary>
        public List<SqlRole> GetAllRolesForApplication()
        {
            // Returned empty when the application has no roles; a failed query rethrows instead of
            // returning a partial list.
            List<SqlRole> roles = new List<SqlRole>();
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                // Reads the field at call time, so changing ApplicationName between calls changes
                // the filter of the next call.
                parameters.Add(db.CreateParameter("@applicationName", 256, ApplicationName, DbType.String));

                try
                {
                    DataTable dataTable = db.GetDataTableNew("[GetAllRolesByApplicationName]", CommandType.StoredProcedure,
                     parameters.ToArray());

                    foreach (DataRow dr in dataTable.Rows)
                    {
                        // RoleId is filled here but ApplicationData is not, which is the reverse
                        // of GetAllRoles and GetSelectedRolesByUser.
                        roles.Add(new SqlRole() { RoleId = dr["RoleId"].ToString(), Name = dr["RoleName"].ToString(), Description = dr["Description"].ToString() });
                    }
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return roles;
        }
        /// <summary>
        /// Returns role names only.
        /// </summary>
        public List<string> GetAllRolesByUserAndApplication(string applicationName, string username)
        {
            // Holds only role names, so two roles with the same name in the result appear twice.
            List<string> roles = new List<string>();
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                // Unlike GetAllRolesForApplication, the application comes from the argument, not
                // from the ApplicationName field.
                parameters.Add(db.CreateParameter("@applicationName", 256, applicationName, DbType.String));
                parameters.Add(db.CreateParameter("@username", 256, username, DbType.String));
                try
                {
                    DataTable dataTable = db.GetDataTableNew("[GetAllRolesByUserAndApplication]", CommandType.StoredProcedure,
                     parameters.ToArray());

                    foreach (DataRow dr in dataTable.Rows)
                    {
                        // Only the RoleName column is read; other columns the procedure returns
                        // are ignored.
                        roles.Add(dr["RoleName"].ToString());
                    }
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return roles;
        }
        /// <summary>
        /// Queries across all applications for one user; ApplicationData holds each role's
        /// application name.
        /// </summary>
        public List<SqlRole> GetSelectedRolesByUser(string username)
        {
            // One SqlRole per row; a user in the same role name under two applications yields two
            // entries told apart by ApplicationData.
            List<SqlRole> roles = new List<SqlRole>();
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                // The parameter is named @UserName here, while most other methods send @username
                // or @userName to their procedures.
                parameters.Add(db.CreateParameter("@UserName", 256, username, DbType.String));
                try
                {
                    DataTable dataTable = db.GetDataTableNew("[GetAllSelectedRolesForUser]", CommandType.StoredProcedure,
                     parameters.ToArray());

                    foreach (DataRow dr in dataTable.Rows)
                    {
                        // RoleId is not filled, so only name, description and application name are
                        // available from this result.
                        roles.Add(new SqlRole() { ApplicationData = dr["ApplicationName"].ToString(), Name = dr["RoleName"].ToString(), Description = dr["Description"].ToString() });
                    }
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return roles;
        }
        /// <summary>
        /// Uses the instance field ApplicationName, like GetAllRolesForApplication.
        /// </summary>
        public virtual List<SqlTask> GetAllTasksForApplication()
        {
            // Empty list when the application has no tasks.
            List<SqlTask> tasks = new List<SqlTask>();
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                // Filtered by the instance field, like GetAllRolesForApplication, so Initialize or
                // an assignment must have set ApplicationName.
                parameters.Add(db.CreateParameter("@applicationName", 256, ApplicationName, DbType.String));

                try
                {
                    DataTable dataTable = db.GetDataTableNew("[GetAllTasksByApplicationName]", CommandType.StoredProcedure,
                     parameters.ToArray());

                    foreach (DataRow dr in dataTable.Rows)
                    {
                        // Only Name and Description are mapped; the rows carry no id into SqlTask
                        // here.
                        tasks.Add(new SqlTask() { Name = dr["Name"].ToString(), Description = dr["Description"].ToString() });
                    }
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return tasks;
        }
        /// <summary>
        /// Id and Identifier must be non-null and convertible to int; a conversion failure is
        /// thrown.
        /// </summary>
        public virtual IEnumerable<SqlOperation> GetValidOperationByUserNameAndApplicationName(string userName, string applicationName)
        {
            // Returned typed as IEnumerable but built as a List, so callers can cast it back or
            // call ToList, as the Operations property does.
            List<SqlOperation> operations = new List<SqlOperation>();
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();

                parameters.Add(db.CreateParameter("@UserName", 256, userName, DbType.String));
                // Both values go to GetAllOperationsAndRolesByUserName; the Operations property
                // passes an empty user name here.
                parameters.Add(db.CreateParameter("@applicationName", 256, applicationName, DbType.String));
                try
                {
                    DataTable dataTable = db.GetDataTableNew("[GetAllOperationsAndRolesByUserName]", CommandType.StoredProcedure, parameters.ToArray());

                    foreach (DataRow dr in dataTable.Rows)
                    {
                        // Description is not mapped here, unlike the role, user and task variants
                        // below, which also read the Description column.
                        operations.Add(new SqlOperation() { Name = dr["Name"].ToString(), OperationId = Convert.ToInt32(dr["Id"]), OperationIdentifer = Convert.ToInt32(dr["Identifier"]) });
                    }
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return operations;
        }

        public virtual IEnumerable<SqlOperation> GetOperationsByAndApplicationNameAndRoleName(string applicationName, string roleName)
        {
            // Same shape as GetValidOperationByUserNameAndApplicationName but keyed by role name
            // instead of user name.
            List<SqlOperation> operations = new List<SqlOperation>();
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                parameters.Add(db.CreateParameter("@applicationName", 256, applicationName, DbType.String));
                // The role name goes to GetAllOperationsByApplicationOrRole alongside the
                // application name.
                parameters.Add(db.CreateParameter("roleName", 256, roleName, DbType.String));

                try
                {
                    DataTable dataTable = db.GetDataTableNew("[GetAllOperationsByApplicationOrRole]", CommandType.StoredProcedure,
                                     parameters.ToArray());

                    foreach (DataRow dr in dataTable.Rows)
                    {
                        // Description is copied as well as Name, Id and Identifier; a DBNull Id or
                        // Identifier makes Convert.ToInt32 throw and the whole call fails.
                        operations.Add(new SqlOperation() { Name = dr["Name"].ToString(), Description = dr["Description"].ToString(), OperationId = Convert.ToInt32(dr["Id"]), OperationIdentifer = Convert.ToInt32(dr["Identifier"]) });
                    }
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return operations;
        }

        public virtual IEnumerable<SqlOperation> GetOperationsByAndApplicationNameAndUsername(string applicationName, string userName)
        {
            // Same row mapping as the role variant, keyed by user name instead.
            List<SqlOperation> operations = new List<SqlOperation>();

            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                parameters.Add(db.CreateParameter("@applicationName", 256, applicationName, DbType.String));
                parameters.Add(db.CreateParameter("@userName", 256, userName, DbType.String));

                try
                {
                    // GetAllOperationsByApplicationOrUserName decides how application and user
                    // name combine to select rows.
                    DataTable dataTable = db.GetDataTableNew("[GetAllOperationsByApplicationOrUserName]", CommandType.StoredProcedure,
                   parameters.ToArray());

                    foreach (DataRow dr in dataTable.Rows)
                    {
                        // A DBNull Description becomes an empty string through ToString, while a
                        // DBNull Id or Identifier throws.
                        operations.Add(new SqlOperation() { Name = dr["Name"].ToString(), Description = dr["Description"].ToString(), OperationId = Convert.ToInt32(dr["Id"]), OperationIdentifer = Convert.ToInt32(dr["Identifier"]) });
                    }
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return operations;
        }

        /// <summary>
        /// This procedure returns the operation name in column OperationName, not Name.
        /// </summary>
        public virtual IEnumerable<SqlOperation> GetOperationsByAndApplicationNameAndTaskName(string applicationName, string taskName)
        {
            // One entry per row; an operation linked to the task more than once appears once per
            // row the procedure returns.
            List<SqlOperation> operations = new List<SqlOperation>();
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                parameters.Add(db.CreateParameter("@applicationName", 256, applicationName, DbType.String));
                // The task name is sent with the application name to GetAllOperationsAndTaskName.
                parameters.Add(db.CreateParameter("taskName", 256, taskName, DbType.String));
                try
                {
                    DataTable dataTable = db.GetDataTableNew("[GetAllOperationsAndTaskName]", CommandType.StoredProcedure,
                     parameters.ToArray());
                    foreach (DataRow dr in dataTable.Rows)
                    {
                        // Reading Name here instead of OperationName would throw
                        // ArgumentException, because DataRow indexing by an absent column name
                        // throws.
                        operations.Add(new SqlOperation() { Name = dr["OperationName"].ToString(), Description = dr["Description"].ToString(), OperationId = Convert.ToInt32(dr["Id"]), OperationIdentifer = Convert.ToInt32(dr["Identifier"]) });
                    }
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return operations;
        }
        /// <summary>
        /// Tasks linked to one role within one application, mapped like GetAllTasksForApplication.
        /// </summary>
        public virtual IEnumerable<SqlTask> GetTasksByAndApplicationNameAndRoleName(string applicationName, string roleName)
        {
            var sqlTasks = new List<SqlTask>();
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();

                parameters.Add(db.CreateParameter("@applicationName", 256, applicationName, DbType.String));
                // The role name is sent with the application name to GetAllTasksAndRolesName.
                parameters.Add(db.CreateParameter("roleName", 256, roleName, DbType.String));
                try
                {
                    DataTable dataTable = db.GetDataTableNew("[GetAllTasksAndRolesName]", CommandType.StoredProcedure, parameters.ToArray());
                    foreach (DataRow dr in dataTable.Rows)
                    {
                        // Only Name and Description are kept, matching the SqlTask shape built by
                        // GetAllTasksForApplication.
                        sqlTasks.Add(new SqlTask() { Name = dr["Name"].ToString(), Description = dr["Description"].ToString() });
                    }
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return sqlTasks;
        }
        /// <summary>
        /// Returns user names only; an empty list means the procedure returned no rows for that
        /// role.
        /// </summary>
        public virtual List<string> GetUsersForRole(string applicationName, string roleName)
        {
            List<string> users = new List<string>();
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                parameters.Add(db.CreateParameter("@applicationName", 256, applicationName, DbType.String));
                // The role name is sent with the application name to GetUsersForRole.
                parameters.Add(db.CreateParameter("roleName", 256, roleName, DbType.String));

                try
                {
                    DataTable dataTable = db.GetDataTableNew("[GetUsersForRole]", CommandType.StoredProcedure,
                     parameters.ToArray());

                    foreach (DataRow dr in dataTable.Rows)
                    {
                        // The UserName column must exist in the result, or DataRow indexing throws
                        // and the call fails.
                        users.Add(dr["UserName"].ToString());
                    }
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return users;
        }
        /// <summary>
        /// All user names the procedure links to the application, one string per row.
        /// </summary>
        public virtual List<string> GetUsersForApplication(string applicationName)
        {
            List<string> users = new List<string>();

            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                // Only the application name is sent; no role or user filter applies.
                parameters.Add(db.CreateParameter("@applicationName", 256, applicationName, DbType.String));

                try
                {
                    DataTable dataTable = db.GetDataTableNew("[GetAllUsersByApplicationName]", CommandType.StoredProcedure,
                   parameters.ToArray());

                    foreach (DataRow dr in dataTable.Rows)
                    {
                        // Duplicates are kept as returned; the list does no distinct step.
                        users.Add(dr["UserName"].ToString());
                    }
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return users;
        }
        /// <summary>
        /// Returns true as soon as the first row is read, so the row count beyond one is
        /// irrelevant. The defaults "" and 0 are sent as real values, not omitted.
        /// </summary>
        public bool DoesOperationExists(string applicationName, string operationName = "", int operationIdentifier = 0)
        {
            // Example: DoesOperationExists("App") sends "App", "" and 0, so whether a bare
            // application name matches any row is decided by the procedure's handling of "" and 0.
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                parameters.Add(db.CreateParameter("@applicationName", 256, applicationName, DbType.String));
                parameters.Add(db.CreateParameter("@operationName", 256, operationName, DbType.String));
                // Uses the CreateParameter overload without a size argument, unlike the string
                // parameters above.
                parameters.Add(db.CreateParameter("@Identifier", operationIdentifier, DbType.Int32));

                try
                {
                    // Same procedure OpenApplication uses, here with the two extra filter values.
                    DataTable dataTable = db.GetDataTableNew("[GetAllOperationsByApplicationName]", CommandType.StoredProcedure,
                                     parameters.ToArray());

                    foreach (DataRow dr in dataTable.Rows)
                    {
                        // Leaving the using block here still disposes the DBManager.
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            // Reached only when the procedure returned zero rows and threw nothing.
            return false;
        }

        /// <summary>
        /// Reports true after Insert returns; the result of Insert is not read, so true means only
        /// that no exception was thrown.
        /// </summary>
        public bool CreateOperation(string applicationName, string operationName, string description, int identifier)
        {
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                parameters.Add(db.CreateParameter("@applicationName", 256, applicationName, DbType.String));
                parameters.Add(db.CreateParameter("@OperationName", 256, operationName, DbType.String));
                parameters.Add(db.CreateParameter("@Description", 1000, description, DbType.String));
                // The int identifier is sent as DbType.Int32 through the sized overload, unlike
                // DoesOperationExists, which uses the unsized one.
                parameters.Add(db.CreateParameter("@Identifier", 256, identifier, DbType.Int32));
                try
                {
                    // A duplicate or invalid operation is reported only if the procedure raises an
                    // error; otherwise the method still returns true.
                    db.Insert("CreateOperation", CommandType.StoredProcedure, parameters.ToArray());
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            // Only success reaches here; every failure leaves through the rethrow.
            return true;
        }
        /// <summary>
        /// Creates the application row only; the Applications list on this instance is not updated.
        /// </summary>
        public bool CreateApplication(string applicationName, string description)
        {
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                parameters.Add(db.CreateParameter("@applicationName", 256, applicationName, DbType.String));
                parameters.Add(db.CreateParameter("@Description", 1000, description, DbType.String));
                try
                {
                    // Runs the CreateApplication procedure with name and description.
                    db.Insert("CreateApplication", CommandType.StoredProcedure, parameters.ToArray());
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return true;
        }
        /// <summary>
        /// Matches the application by name and replaces its description; true means only that
        /// Update did not throw.
        /// </summary>
        public bool UpdateApplication(string applicationName, string description)
        {
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                parameters.Add(db.CreateParameter("@applicationName", 512, applicationName, DbType.String));
                parameters.Add(db.CreateParameter("@Description", 1000, description, DbType.String));
                try
                {
                    // Whether a missing application name counts as an error depends on the
                    // procedure; the method itself checks no row count.
                    db.Update("UpdateApplication", CommandType.StoredProcedure, parameters.ToArray());
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return true;
        }
        /// <summary>
        /// Runs through db.Insert, not db.Delete; the stored procedure decides what is removed.
        /// </summary>
        public bool DeleteApplication(string applicationName)
        {
            // The application name goes to the DeleteApplication procedure; Applications on this
            // instance keeps any entry for it.
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                parameters.Add(db.CreateParameter("@applicationName", 512, applicationName, DbType.String));

                try
                {
                    db.Insert("DeleteApplication", CommandType.StoredProcedure, parameters.ToArray());
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return true;
        }
        /// <summary>
        /// Creates a task under the named application; the method returns true once Insert
        /// completes without an exception.
        /// </summary>
        public bool CreateTask(string applicationName, string taskName, string description)
        {
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                parameters.Add(db.CreateParameter("@applicationName", 512, applicationName, DbType.String));
                parameters.Add(db.CreateParameter("@TaskName", 256, taskName, DbType.String));
                parameters.Add(db.CreateParameter("@Description", 1000, description, DbType.String));

                try
                {
                    // CreateTask receives application name, task name and description as named
                    // parameters.
                    db.Insert("CreateTask", CommandType.StoredProcedure,
                     parameters.ToArray());
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return true;
        }
        /// <summary>
        /// Matches the task by application and task name and sends the new description.
        /// </summary>
        public bool UpdateTask(string applicationName, string taskName, string description)
        {
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                parameters.Add(db.CreateParameter("@applicationName", 512, applicationName, DbType.String));
                parameters.Add(db.CreateParameter("@TaskName", 256, taskName, DbType.String));
                parameters.Add(db.CreateParameter("@Description", 1000, description, DbType.String));

                try
                {
                    // The Update result is not inspected, so an unmatched task still returns true
                    // unless the procedure raises an error.
                    db.Update("UpdateTask", CommandType.StoredProcedure,
                     parameters.ToArray());
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return true;
        }
        /// <summary>
        /// Sends the new description for the role identified by application and role name.
        /// </summary>
        public bool UpdateRole(string applicationName, string roleName, string description)
        {
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                parameters.Add(db.CreateParameter("@applicationName", 512, applicationName, DbType.String));
                parameters.Add(db.CreateParameter("@RoleName", 256, roleName, DbType.String));
                parameters.Add(db.CreateParameter("@Description", 1000, description, DbType.String));

                try
                {
                    // As with UpdateTask, the affected row count is not read.
                    db.Update("UpdateRole", CommandType.StoredProcedure,
                     parameters.ToArray());
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return true;
        }
        /// <summary>
        /// Removes the role named within the application; what happens to its user links and task
        /// links is left to the DeleteRole procedure.
        /// </summary>
        public bool DeleteRole(string applicationName, string roleName)
        {
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                parameters.Add(db.CreateParameter("@applicationName", 512, applicationName, DbType.String));
                parameters.Add(db.CreateParameter("@RoleName", 256, roleName, DbType.String));

                try
                {
                    // Runs through db.Delete, unlike DeleteApplication, which goes through Insert.
                    db.Delete("DeleteRole", CommandType.StoredProcedure,
                     parameters.ToArray());
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return true;
        }
        /// <summary>
        /// Removes the task named within the application through the DeleteTask procedure.
        /// </summary>
        public bool DeleteTask(string applicationName, string taskName)
        {
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                parameters.Add(db.CreateParameter("@applicationName", 512, applicationName, DbType.String));
                parameters.Add(db.CreateParameter("@TaskName", 256, taskName, DbType.String));

                try
                {
                    // True afterwards only means Delete did not throw.
                    db.Delete("DeleteTask", CommandType.StoredProcedure,
                     parameters.ToArray());
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return true;
        }
        /// <summary>
        /// Takes no application name; the procedure alone resolves which task and operation are
        /// meant.
        /// </summary>
        public bool CreateTaskOperation(string taskName, string operationName)
        {
            // Links an existing task to an existing operation by their names.
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();

                parameters.Add(db.CreateParameter("@TaskName", 256, taskName, DbType.String));
                parameters.Add(db.CreateParameter("@OperationName", 256, operationName, DbType.String));
                try
                {
                    // If the procedure rejects an unknown name by raising an error, the catch
                    // below rethrows it; otherwise the method returns true.
                    db.Insert("CreateTaskOperation", CommandType.StoredProcedure, parameters.ToArray());
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return true;
        }
        /// <summary>
        /// Removes the operation named within the application.
        /// </summary>
        public bool DeleteOperation(string applicationName, string operationName)
        {
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                parameters.Add(db.CreateParameter("@applicationName", 512, applicationName, DbType.String));
                parameters.Add(db.CreateParameter("@OperationName", 256, operationName, DbType.String));

                try
                {
                    // Runs the DeleteOperation procedure through db.Delete.
                    db.Delete("DeleteOperation", CommandType.StoredProcedure,
                     parameters.ToArray());
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return true;
        }
        /// <summary>
        /// Sends the new description for the operation identified by application and operation
        /// name.
        /// </summary>
        public bool UpdateOperation(string applicationName, string operationName, string description)
        {
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                parameters.Add(db.CreateParameter("@applicationName", 512, applicationName, DbType.String));
                parameters.Add(db.CreateParameter("@OperationName", 256, operationName, DbType.String));
                // The description parameter is built with the value 256 passed to CreateParameter,
                // where the task and role update methods pass 1000.
                parameters.Add(db.CreateParameter("@Description", 256, description, DbType.String));

                try
                {
                    db.Update("UpdateOperation", CommandType.StoredProcedure,
                     parameters.ToArray());
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return true;
        }
        /// <summary>
        /// With the default operationName the procedure receives an empty string, not null; what an
        /// empty name removes is decided by RemoveTaskOperation.
        /// </summary>
        public bool RemoveTaskOperations(string taskName, string operationName = "")
        {
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();

                parameters.Add(db.CreateParameter("@TaskName", 256, taskName, DbType.String));
                parameters.Add(db.CreateParameter("@OperationName", 256, operationName, DbType.String));
                try
                {
                    // The procedure called is RemoveTaskOperation, singular, though the method
                    // name is plural.
                    db.Delete("RemoveTaskOperation", CommandType.StoredProcedure, parameters.ToArray());
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return true;
        }

        /// <summary>
        /// Takes only a role name, with no application to scope it.
        /// </summary>
        public bool RemoveTaskOperationsForRole(string roleName)
        {
            // Removes task-operation links tied to the role name through
            // RemoveTaskOperationForRole.
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();

                parameters.Add(db.CreateParameter("@RoleName", 256, roleName, DbType.String));
                try
                {
                    // True afterwards only means Delete did not throw; no row count is checked.
                    db.Delete("RemoveTaskOperationForRole", CommandType.StoredProcedure, parameters.ToArray());
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return true;
        }

        /// <summary>
        /// Single-pair removal used by RemoveUsersFromRoles; each call is one database round trip.
        /// </summary>
        public bool RemoveUserFromRole(string applicationName, string userName, string roleName)
        {
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                parameters.Add(db.CreateParameter("@applicationName", 256, applicationName, DbType.String));
                parameters.Add(db.CreateParameter("@userName", 256, userName, DbType.String));
                parameters.Add(db.CreateParameter("@roleName", 256, roleName, DbType.String));
                try
                {
                    // Runs RemoveUserFromRole through db.Delete with application, user and role
                    // names.
                    db.Delete("RemoveUserFromRole", CommandType.StoredProcedure,
                     parameters.ToArray());
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return true;
        }

        /// <summary>
        /// Single-pair insert used by AddUsersToRoles; a failure here stops that batch at this
        /// pair.
        /// </summary>
        public bool AddUserToRole(string applicationName, string userName, string roleName)
        {
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                parameters.Add(db.CreateParameter("@applicationName", 256, applicationName, DbType.String));
                parameters.Add(db.CreateParameter("@userName", 256, userName, DbType.String));
                parameters.Add(db.CreateParameter("@roleName", 256, roleName, DbType.String));
                try
                {
                    // Whether an existing membership raises an error is left to the AddUserToRole
                    // procedure; the method has no duplicate check of its own.
                    db.Insert("AddUserToRole", CommandType.StoredProcedure,
                     parameters.ToArray());
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return true;
        }
        /// <summary>
        /// Links a task to a role within an application through the CreateTaskForRole procedure.
        /// </summary>
        public bool CreateTaskForRole(string applicationName, string roleName, string taskName)
        {
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                parameters.Add(db.CreateParameter("@applicationName", 512, applicationName, DbType.String));
                parameters.Add(db.CreateParameter("@roleName", 1000, roleName, DbType.String));
                parameters.Add(db.CreateParameter("@TaskName", 256, taskName, DbType.String));
                try
                {
                    // The three names are sent as given; nothing checks that the role or task
                    // exists first.
                    db.Insert("CreateTaskForRole", CommandType.StoredProcedure,
                     parameters.ToArray());
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return true;
        }
        /// <summary>
        /// Creates a role under the named application; no description is sent, so UpdateRole is the
        /// way to set one afterwards.
        /// </summary>
        public bool CreateRoleForApplication(string applicationName, string roleName)
        {
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                parameters.Add(db.CreateParameter("@applicationName", 512, applicationName, DbType.String));
                parameters.Add(db.CreateParameter("@roleName", 1000, roleName, DbType.String));
                try
                {
                    // Runs CreateRoleForApplication through db.Insert.
                    db.Insert("CreateRoleForApplication", CommandType.StoredProcedure,
                     parameters.ToArray());
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return true;
        }
        /// <summary>
        /// Returns the AuthStatus of the first row, or an empty string when there are no rows.
        /// </summary>
        public string IsExternalUserOnBoarded(string userName)
        {
            // Returns a status string rather than a bool, despite the Is prefix; callers compare
            // the AuthStatus text themselves.
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                parameters.Add(db.CreateParameter("@userName", 512, userName, DbType.String));
                try
                {
                    // The procedure name is used exactly as written here; it must match the
                    // database object name.
                    DataTable dataTable = db.GetDataTableNew("GetExternalUsesrOnBoard", CommandType.StoredProcedure,
                   parameters.ToArray());
                    // Covers a null DataTable from GetDataTableNew by returning an empty string
                    // instead of throwing.
                    if (dataTable == null || dataTable.Rows == null)
                    {
                        return string.Empty;
                    }
                    if (dataTable.Rows != null)
                    {
                        foreach (DataRow dr in dataTable.Rows)
                        {
                            // Only the first row counts; further rows are ignored.
                            return dr["AuthStatus"].ToString();
                        }
                    }
                    // Reached when the table exists but has zero rows, giving the same empty
                    // string as a null table.
                    return string.Empty;
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Links one operation to a task under a role within an application, all identified by
        /// name.
        /// </summary>
        public bool CreateTaskOperationForRole(string applicationName, string roleName, string taskName, string operationName)
        {
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                parameters.Add(db.CreateParameter("@applicationName", 512, applicationName, DbType.String));
                parameters.Add(db.CreateParameter("@roleName", 1000, roleName, DbType.String));
                parameters.Add(db.CreateParameter("@TaskName", 256, taskName, DbType.String));
                parameters.Add(db.CreateParameter("@OperationName", 256, operationName, DbType.String));
                try
                {
                    // The procedure is CreateOperationForTaskRole, a different name from this
                    // method.
                    db.Insert("CreateOperationForTaskRole", CommandType.StoredProcedure,
                     parameters.ToArray());
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return true;
        }
        /// <summary>
        /// Sent through db.Insert.
        /// </summary>
        public bool UpdateUserLastActivity(string applicationName, string username)
        {
            // Records activity for the user within the application; the method returns true once
            // the procedure completes without an exception.
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                parameters.Add(db.CreateParameter("@applicationName", 512, applicationName, DbType.String));
                // The user name is passed with the value 250, where most other user-name
                // parameters use 256.
                parameters.Add(db.CreateParameter("@Username", 250, username, DbType.String));
                try
                {
                    db.Insert("[UpdateUserLastActivity]", CommandType.StoredProcedure, parameters.ToArray());
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            return true;
        }
        /// <summary>
        /// Logging is off when the LogMesssage app setting is missing, empty or exactly "false";
        /// the comparison is case-sensitive, so "False" leaves logging on. It returns true in every
        /// path.
        /// </summary>
        public bool LogMesssage(string message)
        {
            // Read on every call, so a changed app setting takes effect on the next call once
            // ConfigurationManager returns the new value.
            var loggingSetting = ConfigurationManager.AppSettings["LogMesssage"];

            // Example: a setting of "false" returns true before any database work, while "False"
            // or "0" go on to insert the message.
            if (loggingSetting == null || loggingSetting == string.Empty || loggingSetting == "false")
                return true;
            // Falls back to the "AspNetSQLProvider" connection only when this instance has not set
            // dbLocal yet.
            if (dbLocal == null)
                dbLocal = new DBManager("AspNetSQLProvider");
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                // Cut to 499 characters to fit the 500-size parameter; a 600-character message is
                // stored as its first 499 characters.
                if (!String.IsNullOrEmpty(message) && message.Length > 499)
                {
                    // Substring(0, 499) keeps characters 0 to 498; a null or empty message skips
                    // the cut and is sent as is.
                    message = message.Substring(0, 499);
                }
                parameters.Add(db.CreateParameter("@message", 500, message, DbType.String));
                try
                {
                    // Writes through the LogMessages procedure, which OHConnectLogMesssage also
                    // uses.
                    db.Insert("LogMessages", CommandType.StoredProcedure, parameters.ToArray());
                }
                catch (Exception ex)
                {
                    // After the close step the exception is dropped; the method goes on to return
                    // true.
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                }
                finally
                {
                }
            }
            return true;
        }
        /// <summary>
        /// Skips the app-setting check and the truncation done in LogMesssage; the size -1 is
        /// handed to CreateParameter unchanged, so the full message is sent.
        /// </summary>
        public bool OHConnectLogMesssage(string message)
        {
            // Same fallback connection name as LogMesssage, applied only when dbLocal is unset.
            if (dbLocal == null)
                dbLocal = new DBManager("AspNetSQLProvider");
            using (DBManager db = dbLocal)
            {
                // A single parameter list built with a collection initializer; the message is not
                // trimmed before sending.
                var parameters = new List<IDbDataParameter>
                {
                    db.CreateParameter("@message", -1, message, DbType.String)
                };
                try
                {
                    // Same LogMessages procedure as LogMesssage; a failure is handled by the close
                    // step below and not rethrown.
                    db.Insert("LogMessages", CommandType.StoredProcedure, parameters.ToArray());
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                }
                finally
                {
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the CALLANIA_User_ID of the first matching row, or an empty string when there is
        /// no row.
        /// </summary>
        public string GetCALLANIAUserDetailByQUAVETECUser(string userEmail, string OAKSId)
        {
            // Looks up a user id from an email and an OAKSId value through one procedure call.
            using (DBManager db = dbLocal)
            {
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                parameters.Add(db.CreateParameter("@UserEmail", 256, userEmail, DbType.String));
                // Both values are sent even when empty; how they combine in the match is up to the
                // procedure.
                parameters.Add(db.CreateParameter("@OAKSId", 256, OAKSId, DbType.String));

                try
                {
                    DataTable dataTable = db.GetDataTableNew("[GetCALLANIAUserDetailByQUAVETECUser]", CommandType.StoredProcedure,
                     parameters.ToArray());
                    foreach (System.Data.DataRow dr in dataTable.Rows)
                    {
                        // Returns on the first row, so if several rows match, the rest are
                        // ignored; a DBNull id becomes an empty string through ToString.
                        return dr["CALLANIA_User_ID"].ToString();
                    }
                }
                catch (Exception ex)
                {
                    if (DBManager.GetCurrentDatabaseConnection().State == System.Data.ConnectionState.Open)
                    {
                        db.CloseConnection(DBManager.GetCurrentDatabaseConnection());
                    }
                    throw;
                }
                finally
                {
                }
            }
            // Reached when the procedure returned no rows, giving the same empty string as a null
            // id.
            return string.Empty;
        }
    }
}
