/*
 * Manages authorization applications, operations, tasks, roles and role membership. Most reads and
 * writes go through a SqlAuthorizationStoreClass opened on the name "AspNetSQLProvider". The COM
 * AzMan store is opened directly only when creating an operation and when replacing a role's user
 * members. Initialize must run first: it resolves the connection string that both AzMan paths pass
 * to the store. Most methods check ApplicationExists and then build a new store object, so no
 * store instance is shared between calls. Failures surface as ProviderException, but some methods
 * let their own ProviderException through unchanged while others wrap it again.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.Security;
using Microsoft.Interop.Security.AzRoles;
using CALLANIA.Enterprise.Security.Dal;
using System.Configuration.Provider;
using System.Collections.Specialized;

namespace CALLANIA.Enterprise.Security {
    /// <summary>
    /// Class that extends common Authorizaton Management functionality specifically
    /// for extranet users in /SYVONIXPortal
    /// </summary>
    public class ExtranetAuthorizationManagementProvider : AuthorizationManagementProvider
    {

        #region Operations

        /// <summary>
        /// Fills in a default provider name and description before passing config to
        /// base.Initialize, so the base sees the final values. It then resolves the connection
        /// string named by the "connectionStringName" key. Example: if that key names an entry that
        /// is missing, or whose text is empty, a ProviderException is thrown after the base has
        /// already been initialized, and ConnectionString is not set.
        /// </summary>
        public override void Initialize(string name, NameValueCollection config)
        {
            // Checked first because the lines below index into config, which would fail with a
            // NullReferenceException instead of this clearer error.
            if (config == null)
            {
                throw new ArgumentNullException("config", "Unable to initialize Extranet authorization management provider.");
            }
            // A null or empty name falls back to the class name, so the base always receives a
            // non-empty name.
            if (string.IsNullOrEmpty(name))
            {
                name = "ExtranetAuthorizationManagementProvider";
            }

            // The entry is removed before being added because NameValueCollection.Add appends a
            // second value to an existing key. Example: an existing "" value followed by
            // Add("description", "x") would make config["description"] read back as ",x".
            if (string.IsNullOrEmpty(config["description"]))
            {
                config.Remove("description");
                config.Add("description", "Auth management provider supporting AzMan functionality for ADAM users");
            }

            // The base sees the adjusted name and description. The connection string check comes
            // after this call, so a base failure also leaves ConnectionString unset.
            base.Initialize(name, config);

            //Verify Connection String
            ConnectionStringSettings cs = ConfigurationManager.ConnectionStrings[config["connectionStringName"]];
            // Both an unknown connection string name and an entry with empty text are rejected
            // with the same message.
            if (cs != null && !string.IsNullOrEmpty(cs.ConnectionString))
            {
                // Kept for the two AzMan paths, CreateOperation and SetApplicationRoleUsers, which
                // pass it to IAzAuthorizationStore.Initialize.
                ConnectionString = cs.ConnectionString;
            }
            else
            {
                throw new ProviderException("ExtranetAuthorizationManagementProvider connection string cannot be blank.");
            }

            // The field already starts as true, and this assignment keeps it true once setup has
            // succeeded.
            _initialized = true;

        }

        /// <summary>
        /// Determine if an operation ID exists.
        /// </summary>
        /// <param name="applicationName">Name of Application</param>
        /// <param name="operationName">Name of Operation</param>
        /// <param name="operationIdentifier">Not Used</param>
        /// <returns></returns>
        public override bool OperationExists(string applicationName, string operationName, int operationIdentifier)
        {
            //Verify Application Exists
            try
            {
                // The SQL store is asked with identifier 0, so the result depends only on the
                // application and operation name. The call is the same one OperationNameExists
                // makes.
                if (ApplicationExists(applicationName))
                {
                    //Open Application
                    var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                    return sqlAuth.DoesOperationExists(applicationName, operationName, 0);
                }
                // This exception is raised inside the try, so the catch below wraps it. Callers
                // see "Unable to verify…" with the missing-application message as the
                // InnerException.
                throw new ProviderException(string.Format("Application {0} is not defined in the specified authorization store", applicationName));

            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to verify whether operation {0} exists in application {1} operations.", operationName, applicationName), ex);
            }
            
        }

        /// <summary>
        /// Returns true if an Operation Identifier Exists
        /// </summary>
        /// <param name="applicationName">Name of Application</param>
        /// <param name="operationIdentifier">Identifier of Operation</param>
        /// <returns></returns>
        public override bool OperationIdentifierExists(string applicationName, int operationIdentifier)
        {
            //Verify Application Exists
            try
            {
                // This is the mirror of OperationNameExists: here the name goes in as String.Empty
                // and the caller's identifier is passed, so the lookup is driven by the
                // identifier.
                if (ApplicationExists(applicationName))
                {
                    //Open Application
                    var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                    return sqlAuth.DoesOperationExists(applicationName, String.Empty, operationIdentifier);
                }
                throw new ProviderException(string.Format("Application {0} is not defined in the specified authorization store", applicationName));

            }
            catch (Exception ex)
            {
                // Every failure is wrapped, including the missing-application exception above.
                // CreateOperation and UpdateOperation therefore receive this wrapped form.
                throw new ProviderException(string.Format("Unable to verify whether operation {0} exists in application {1} operations.", operationIdentifier, applicationName), ex);
            }
        }

        /// <summary>
        /// Determine if an operation name exists.
        /// </summary>
        /// <param name="applicationName">Name of Application</param>
        /// <param name="operationName">Name of Operation</param>
        /// <returns>Indicates if Operation Exists</returns>
        public override bool OperationNameExists(string applicationName, string operationName)
        {
            //Verify Application Exists
            try
            {
                // CreateOperation, UpdateOperation, DeleteOperation and GetOperation all rely on
                // this name check, and it requires the application to exist first.
                if (ApplicationExists(applicationName))
                {
                    //Open Application
                    var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                    return sqlAuth.DoesOperationExists(applicationName, operationName, 0);
                }
                throw new ProviderException(string.Format("Application {0} is not defined in the specified authorization store", applicationName));

            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to verify whether operation {0} exists in application {1} operations.", operationName, applicationName), ex);
            }
        }

        /// <summary>
        /// Obtain list of all Application Operations
        /// </summary>
        /// <param name="applicationName">Name of Application</param>
        /// <returns></returns>
        public override List<AuthorizationOperation> ListApplicationOperations(string applicationName)
        {
            // Every exit from the try either returns a list or throws, and every exception is
            // wrapped by the catch at the end.
            try
            {
                var authOperations = new List<AuthorizationOperation> { };
                // The list is created before the application check so that each successful path
                // returns a non-null list, possibly empty.
                if (ApplicationExists(applicationName))
                {
                    var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                    //Get Application
                    var sqlApp = sqlAuth.OpenApplication(applicationName, null);
                    // The opened application's name is compared case-insensitively with the
                    // requested one. If the application is null or the names differ, the method
                    // falls through and returns the empty list instead of throwing.
                    if (sqlApp != null && sqlApp.Name.Equals(applicationName, StringComparison.OrdinalIgnoreCase))
                    {
                        //List and Return Operations
                        if (sqlApp.Operations != null)
                        {
                            // Each SQL operation becomes an AuthorizationOperation stamped with
                            // the caller's applicationName. Its Identifier comes from the store's
                            // OperationIdentifer property.
                            foreach (var sqlOperation in sqlApp.Operations)
                                authOperations.Add(new AuthorizationOperation
                                                       {
                                                           Name = sqlOperation.Name,
                                                           Description = sqlOperation.Description,
                                                           Identifier = sqlOperation.OperationIdentifer,
                                                           ApplicationName = applicationName
                                                       });
                            return authOperations;
                        }
                    }
                    // This return covers three cases: the application failed to open, its name
                    // differed, or it had no Operations collection. Each gives an empty list.
                    return authOperations;
                }
                throw new ProviderException(string.Format("Application {0} is not defined in the specified authorization store", applicationName));

            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to list application {0} operations.", applicationName), ex);
            }
        }

        /// <summary>
        /// Create new operation.
        /// </summary>
        /// <param name="applicationName">Name of Application</param>
        /// <param name="operationName">Name of Operation</param>
        /// <param name="operationDescription">Operation Description</param>
        /// <param name="operationIdentifier">Operation Identifier</param>
        /// <returns>Indication of SUccess or Failure</returns>
        public override bool CreateOperation(string applicationName, string operationName,
                                             string operationDescription, int operationIdentifier)
        {
            // Existence is checked by both name and identifier, and each check runs
            // ApplicationExists again. If the application is missing, the wrapped
            // ProviderException from the checks passes out unchanged through the first catch.
            try
            {
                //Verify Operation Does Not Exists
                if (!OperationNameExists(applicationName, operationName) 
                    && !OperationIdentifierExists(applicationName, operationIdentifier))
                {
                    // The operation is written to two stores in turn: first the COM AzMan store,
                    // using the configured connection string, then the SQL store.
                    var objStore = new AzAuthorizationStoreClass() as IAzAuthorizationStore;

                    // The flag value 0 opens an existing store rather than creating one.
                    // UpdateCache(null) refreshes the cached store contents before the application
                    // is opened.
                    objStore.Initialize(0, ConnectionString, null);
                    objStore.UpdateCache(null);

                    IAzApplication objApp = objStore.OpenApplication(applicationName, null);

                    IAzOperation objOper;
                    // When AzMan returns no application, the AzMan step is skipped. The SQL
                    // operation is still created and the method still returns true.
                    if (objApp != null)
                    {
                        objOper = objApp.CreateOperation(operationName, null);
                        // Set the operation number
                        objOper.OperationID = operationIdentifier;
                        // Set the description of the operation
                        objOper.Description = operationDescription;
                        // Changes are submitted from the innermost object outward: the operation
                        // first, then its application, then the store.
                        objOper.Submit(0, null);
                        objApp.Submit(0, null);
                        objStore.Submit(0, null);
                    }

                    //Create New SQL Operation
                    var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                    // This runs after the AzMan Submit calls. If the SQL call throws, the AzMan
                    // operation already exists and the method throws a wrapped "Unable to create
                    // operation" exception.
                    sqlAuth.CreateOperation(applicationName, operationName, operationDescription,  operationIdentifier);
                    return true;
                }
                // Either a matching name or a matching identifier is enough to refuse creation.
                // Example: asking for "Print" with identifier 7 when "Scan" already uses 7 ends
                // here.
                throw new ProviderException(string.Format("Operation {0} (or one with identifier {1}) is already defined in the specified application.", operationName, operationIdentifier));
            }
            catch (ProviderException)
            {
                // ProviderException must be caught before Exception. Otherwise the specific
                // messages raised above would be wrapped a second time.
                throw;
            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to create operation {0} in application {1}.", operationName, applicationName), ex);
            }
            
        }

        /// <summary>
        /// Update an operation.
        /// </summary>
        /// <param name="applicationName">Name of Application</param>
        /// <param name="operationName">Name of Operation</param>
        /// <param name="operationDescription">Description of Operation</param>
        /// <param name="operationIdentifier">Operation Identifier</param>
        /// <returns>Indication of Success or Failure</returns>
        public override bool UpdateOperation(string applicationName, string operationName,
                                             string operationDescription, int operationIdentifier)
        {
            try
            {
                // The operation must already exist by name. Otherwise the not-defined exception
                // below is thrown and passes out unwrapped through the first catch.
                if (OperationNameExists(applicationName, operationName))
                {
                    if (OperationIdentifierExists(applicationName, operationIdentifier) &&
                        !OperationExists(applicationName, operationName, operationIdentifier))
                    {
                        throw new ProviderException(string.Format("Another operation with identifier {0} is already defined.", operationIdentifier));
                    }
                    var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                    // Only the name and the new description reach the SQL store.
                    // operationIdentifier is used only in the checks above and is not passed to
                    // this update.
                    return sqlAuth.UpdateOperation(applicationName, operationName, operationDescription);

                }
                throw new ProviderException(string.Format("Operation {0} is not defined in the specified application.", operationName));
            }
            catch (ProviderException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to update operation {0} in application {1}.", operationName, applicationName), ex);
            }
        }

        /// <summary>
        /// Delete an operation and disassociate users.
        /// </summary>
        /// <param name="applicationName">Name of Application</param>
        /// <param name="operationName">Name of Operation</param>
        /// <returns>Outcome of Operation</returns>
        public override bool DeleteOperation(string applicationName, string operationName)
        {
            try
            {
                // Only the SQL store is changed here. The AzMan store that CreateOperation also
                // writes to is not touched by this method.
                if (OperationNameExists(applicationName, operationName))
                {
                    var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                    sqlAuth.DeleteOperation(applicationName, operationName);
                    return true;
                }
                throw new ProviderException(string.Format("Operation {0} is not defined in the specified application.", operationName));
            }
            catch (Exception ex)
            {
                // Unlike CreateOperation, this catch also wraps the method's own "not defined"
                // ProviderException, so that message appears only as the InnerException.
                throw new ProviderException(string.Format("Unable to update operation {0} in application {1}.", operationName, applicationName), ex);
            }
        }

        /// <summary>
        /// Get Operation from Authorization Store
        /// </summary>
        /// <param name="applicationName">Name of Application</param>
        /// <param name="operationName">Name of Operation</param>
        /// <returns>Matching Operation</returns>
        public override AuthorizationOperation GetOperation(string applicationName, string operationName)
        {
            try
            {
                // The name check goes through OperationNameExists, so a missing application or
                // operation leads to a wrapped ProviderException from the catch below.
                if (OperationNameExists(applicationName, operationName))
                {
                    var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                    var authOperation = new AuthorizationOperation();
                    // Operations are fetched with an empty role name and filtered by
                    // case-sensitive equality on Name. If several rows match, the last one's
                    // values remain.
                    foreach (var operation in sqlAuth.GetOperationsByAndApplicationNameAndRoleName(applicationName, "").Where(o => o.Name == operationName))
                    {
                        authOperation.Name = operation.Name;
                        authOperation.Description = operation.Description;
                        authOperation.Identifier = operation.OperationId;
                    }
                    // ApplicationName is set even when no row matched the filter. In that case the
                    // returned object carries only the application name; its other fields are left
                    // as the default constructor set them.
                    authOperation.ApplicationName = applicationName;
                    return authOperation;
                }
                throw new ProviderException(string.Format("Operation {0} is not defined in the specified application.", operationName));
            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to update operation {0} in application {1}.", operationName, applicationName), ex);
            }
        }

        /// <summary>
        /// All three scope members throw NotSupportedException directly, outside any try. It
        /// reaches callers as-is rather than wrapped in ProviderException like other failures.
        /// </summary>
        public override bool CreateScope(string applicationName, string scopeName)
        {
            // The SQL store has no scopes; every call in this provider works at application level.
            throw new NotSupportedException();
        }

        public override bool DeleteScope(string applicationName, string scopeName)
        {
            throw new NotSupportedException();
        }

        public override List<string> ListApplicationScopes()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Determine if an application exists in the authorization store.
        /// </summary>
        /// <param name="applicationName">Name of Application</param>
        /// <returns></returns>
        public override bool ApplicationExists(string applicationName)
        {
            // The guard sits outside the try, so this ProviderException is not wrapped by the
            // catch below.
            if(!_initialized)
                throw new ProviderException("Authorization Manager Provider was not initialized.");

            try
            {
                //Get Store
                var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                // Names are compared with OrdinalIgnoreCase and null entries are skipped. Example:
                // a stored "Portal" matches a request for "PORTAL". Note that GetApplication
                // compares with case-sensitive ==, so it would return null for that same request.
                if (sqlAuth.Applications != null)
                {
                    foreach (var app in sqlAuth.Applications)
                    {
                        if(app != null && app.Name.Equals(applicationName, StringComparison.OrdinalIgnoreCase))
                        return true;
                    }
                }
                // Reached when the store has no application collection or nothing matched. Every
                // method built on this check then treats the application as absent.
                return false;
            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to verify whether application {0} exists.", applicationName), ex);
            }
        }

        /// <summary>
        /// List all applications in the authorization store.
        /// </summary>
        /// <returns>List<AuthorizationApplications></returns>
        public override List<AuthorizationApplication> ListApplications()
        {
            // As in ApplicationExists, the guard precedes the try and is not wrapped.
            if (!_initialized)
                throw new ProviderException("Authorization Manager Provider was not initialized.");

            try
            {
                // The list is allocated up front so that a store with no applications yields an
                // empty list, not null.
                var authApplications = new List<AuthorizationApplication> { };
                //Get Store
                var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                //Get Applications
                var apps = sqlAuth.Applications;
                if (apps != null)
                {
                    foreach (var app in apps)
                    {
                        // Version is copied exactly as stored. GetApplication, by contrast,
                        // replaces an empty or null version with "1".
                        authApplications.Add(new AuthorizationApplication
                                                 {
                                                     Description = app.Description,
                                                     Name = app.Name,
                                                     Version = app.Version
                                                 });

                    }
                }
                return authApplications;
            }
            catch (Exception ex)
            {
                throw new ProviderException("Unable to list applications.", ex);
            }
        }

        /// <summary>
        /// Retrieve application from the authorization data store.
        /// </summary>
        /// <param name="applicationName">Name of Authorization Application</param>
        /// <returns></returns>
        public override AuthorizationApplication GetApplication(string applicationName)
        {
            if (!_initialized)
                throw new ProviderException("Authorization Manager Provider was not initialized.");

            try
            {
                //Get store
                var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                //Get App
                var apps = sqlAuth.Applications;
                // The match is case-sensitive and the first match is returned at once. apps is
                // enumerated without a null check; a failure there is wrapped by the catch as
                // "Unable to retrieve application".
                foreach (var app in apps.Where(a => a.Name == applicationName))
                {
                    var authApp = new AuthorizationApplication
                                      {
                                          Description = app.Description,
                                          Name = app.Name,
                                          Version = (!(app.Version == string.Empty || app.Version == null)) ? app.Version : "1",
                                          Properties = new Dictionary<string, string>()
                                      };
                    //return
                    return authApp;
                }
                // A missing application gives null here rather than an exception, unlike most
                // lookups in this class.
                return null;
            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to retrieve application {0}.", applicationName), ex);
            }
        }

        /// <summary>
        /// Create a new Application in AzMan
        /// </summary>
        /// <param name="applicationName">Name of Application</param>
        /// <param name="applicationDescription">Description of Application</param>
        /// <param name="applicationVersion">Version Number of Application</param>
        /// <param name="properties">Dictionary<string, string></param>
        /// <returns></returns>
        public override bool CreateApplication(string applicationName, string applicationDescription, string applicationVersion, Dictionary<string, string> properties)
        {
            try
            {
                //Verify Application Does Not Exist
                if (!ApplicationExists(applicationName))
                {
                    //Create Application
                    var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                    sqlAuth.CreateApplication(applicationName, applicationDescription);
                    return true;
                    
                }
                // This ProviderException is also caught by catch(Exception) below. Callers see
                // "Unable to create application X." with the "already exists" message as its
                // InnerException.
                throw new ProviderException(string.Format("Application {0} already exists in the specified authorization store", applicationName));
            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to create application {0}.", applicationName), ex);
            }
        }

        /// <summary>
        /// Update Application
        /// </summary>
        /// <param name="applicationName">Name of Application</param>
        /// <param name="applicationDescription">Description of Application</param>
        /// <param name="applicationVersion">Version Number of Application</param>
        /// <param name="properties">Not Used - Dictionary<string, string></param>
        /// <returns>Outcome of Operation</returns>
        public override bool UpdateApplication(string applicationName, string applicationDescription, string applicationVersion, Dictionary<string, string> properties)
        {
            try
            {
                //Verify Application Exists
                if (ApplicationExists(applicationName))
                {
                    //Update Application
                    var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                    // ApplicationName is set on the store object before the call, matching the
                    // pattern used by the task and role methods that scope the store to one
                    // application.
                    sqlAuth.ApplicationName = applicationName;
                    sqlAuth.UpdateApplication(applicationName, applicationDescription);
                    return true;

                }
                throw new ProviderException(string.Format("Application {0} does not exist in the specified authorization store", applicationName));
            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to update application {0}.", applicationName), ex);
            }
        }

        /// <summary>
        /// Delete Application
        /// </summary>
        /// <param name="applicationName"></param>
        /// <returns>Outcome of Operation</returns>
        public override bool DeleteApplication(string applicationName)
        {
            // This is the only write method here with an explicit initialization guard. It sits
            // outside the try, so it is not wrapped.
            if(!_initialized)
                throw new ProviderException("Authorization Manager Provider was not initialized.");
            try
            {
                if (ApplicationExists(applicationName))
                {
                    //Delete Application
                    var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                    sqlAuth.ApplicationName = applicationName;
                    // Only the SQL store is changed. ApplicationExists has already confirmed the
                    // name, case-insensitively.
                    sqlAuth.DeleteApplication(applicationName);
                    return true;
                }
                throw new ProviderException(string.Format("Application {0} does not exist in the specified authorization store", applicationName));
            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to delete application {0}.", applicationName), ex);
            }
        }

        /// <summary>
        /// Determine if a task exists in the authorization store.
        /// </summary>
        /// <param name="applicationName">Name of Application</param>
        /// <param name="taskName">Name of Task</param>
        /// <returns></returns>
        public override bool TaskExists(string applicationName,string taskName)
        {
            try
            {
                if (ApplicationExists(applicationName))
                {
                    //Get Store
                    var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                    sqlAuth.ApplicationName = applicationName;
                    // The task name is matched with case-sensitive ==, so "Edit" and "edit" count
                    // as different tasks.
                    var matchingTasks = sqlAuth.GetAllTasksForApplication().Where(t => t.Name == taskName);
                    return matchingTasks.Any();
                }
                // A missing application ends here, and the ProviderException catch below lets this
                // message through unwrapped.
                throw new ProviderException(string.Format("Application {0} is not defined in the specified authorization store", applicationName));

            }
            catch (ProviderException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ProviderException(
                    string.Format("Unable to verify whether task {0} exists in application {1} operations.", taskName,
                                  applicationName), ex);
            }
        }

        /// <summary>
        /// Obtain list of all Application Tasks
        /// </summary>
        /// <param name="applicationName">Name of Application</param>
        /// <param name="getChildren">Include child tasks and operations</param>
        /// <returns></returns>
        public override List<AuthorizationTask> ListApplicationTasks(string applicationName, bool getChildren)
        {
            try
            {
                // Every exception, including the missing-application one below, is wrapped by the
                // final catch with the message "Unable to list application … operations."
                if (ApplicationExists(applicationName))
                {
                    var authTasks = new List<AuthorizationTask> { };

                    var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                    sqlAuth.ApplicationName = applicationName;
                    // With getChildren, each task's operations are loaded by name. TaskNames
                    // receives only the task's own name. Example: task "Edit" linked to "Read" and
                    // "Write" yields OperationNames [Read, Write] and TaskNames [Edit].
                    if (getChildren)
                    {
                        foreach (var sqlTask in sqlAuth.Tasks)
                        {
                            var authTask = new AuthorizationTask
                                                   {
                                                       ApplicationName = applicationName,
                                                       Description = sqlTask.Description,
                                                       Name = sqlTask.Name,
                                                       OperationNames = new List<string>(),
                                                       TaskNames = new List<string>()
                                                   };
                            //Get Operations
                            foreach (
                                var sqlOperation in sqlAuth.GetOperationsByAndApplicationNameAndTaskName(applicationName,
                                                                                                         authTask.Name))
                            {
                                authTask.OperationNames.Add(sqlOperation.Name);
                            }
                            authTask.TaskNames.Add(sqlTask.Name);
                            authTasks.Add(authTask);
                        }
                        return authTasks;
                    }

                    // Without children, each task is returned with empty but non-null
                    // OperationNames and TaskNames lists.
                    foreach (var sqlTask in sqlAuth.Tasks)
                    {
                        var authTask = new AuthorizationTask
                                           {
                                               ApplicationName = applicationName,
                                               Description = sqlTask.Description,
                                               Name = sqlTask.Name,
                                               OperationNames = new List<string>(),
                                               TaskNames = new List<string>()
                                           };
                        authTasks.Add(authTask);
                    }
                    return authTasks;
                }
                throw new System.Configuration.Provider.ProviderException(string.Format("Application {0} is not defined in the specified authorization store", applicationName));
            }
            catch (Exception ex)
            {
                throw new System.Configuration.Provider.ProviderException(string.Format("Unable to list application {0} operations.", applicationName), ex);
            }
        }

        /// <summary>
        /// Create a task
        /// </summary>
        /// <param name="applicationName">Name of Application</param>
        /// <param name="taskName">Name of Task</param>
        /// <param name="taskDescription">Description of Task</param>
        /// <param name="taskNames">List of Task Names to Include</param>
        /// <param name="operationNames">List of Operation Names to Include</param>
        /// <returns>Outcome of Operation</returns>
        public override bool CreateTask(string applicationName, string taskName,
                                        string taskDescription, List<string> taskNames,
                                        List<string> operationNames)
        {
            try
            {
                // Only taskName is checked for existence. The names in taskNames are not checked
                // before they are created below.
                if (!TaskExists(applicationName, taskName))
                {
                    var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                    // taskNames must not be null, because Count is read directly. When it is
                    // empty, taskName itself is created and every operation in operationNames is
                    // linked to it.
                    if (taskNames.Count == 0)
                    {
                        sqlAuth.CreateTask(applicationName, taskName, taskDescription);
                        foreach (var operationName in operationNames)
                        {
                            sqlAuth.CreateTaskOperation(taskName, operationName);
                        }
                    }
                    //Add Tasks and Operations associate with each task name
                    foreach (var newTaskName in taskNames)
                    {
                        sqlAuth.CreateTask(applicationName, newTaskName, taskDescription);
                        foreach (var operationName in operationNames)
                        {
                            sqlAuth.CreateTaskOperation(newTaskName, operationName);
                        }
                    }
                    return true;
                }
                throw new ProviderException(string.Format("Task {0} is already defined in the specified application.", taskName));
            }
            catch (ProviderException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to create task {0} in application {1}.", taskName, applicationName), ex);

            }
        }

        /// <summary>
        /// Update a task.
        /// </summary>
        /// <param name="applicationName">Name of Application</param>
        /// <param name="taskName">Name of Task</param>
        /// <param name="taskDescription">Description of Task</param>
        /// <param name="taskNames">List of Task Names to Include</param>
        /// <param name="operationNames">List of Operation Names to Include</param>
        /// <returns>Outcome of Operation</returns>
        public override bool UpdateTask(string applicationName, string taskName,
                                        string taskDescription, List<string> taskNames,
                                        List<string> operationNames)
        {
            try
            {
                if (TaskExists(applicationName, taskName))
                {

                    var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                    // The description is updated first. Then every operation link of taskName is
                    // removed, using an empty second argument, before links are rebuilt from the
                    // lists.
                    sqlAuth.UpdateTask(applicationName, taskName, taskDescription);
                    sqlAuth.RemoveTaskOperations(taskName, "");
                    //Add Tasks and Operations
                    if (taskNames.Count == 0)
                    {
                        foreach (var operationName in operationNames)
                        {
                            sqlAuth.CreateTaskOperation(taskName, operationName);

                        }
                    } else
                    {
                        foreach (var newTaskName in taskNames)
                        {
                            foreach (var operationName in operationNames)
                            {
                                sqlAuth.CreateTaskOperation(newTaskName, operationName);
                            }
                        }
  
                    }
                    return true;

                }
                throw new ProviderException(string.Format("Task {0} is already defined in the specified application.", taskName));
            }
            catch (ProviderException)
            {
                throw;
            }
            catch (COMException comEx)
            {
                throw new ProviderException("Possible loop or other Authorization Management failure detected. Unable to update task.", comEx);
            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to update task {0} in application {1}.", taskName, applicationName), ex);
            }
        }

        /// <summary>
        /// Delete a task and disassociate users.
        /// </summary>
        /// <param name="applicationName">Name of Application</param>
        /// <param name="taskName">Name of Task</param>
        /// <returns>Outcome of Operation</returns>
        public override bool DeleteTask(string applicationName, string taskName)
        {
            try
            {
                // Existence is checked through TaskExists, so a missing application shows up as
                // its ProviderException. The catch below then wraps it.
                if (TaskExists(applicationName, taskName))
                {

                    var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                    sqlAuth.DeleteTask(applicationName, taskName);
                    return true;
                }
                throw new ProviderException(string.Format("Operation {0} is not defined in the specified application.", taskName));

            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to delete task {0} in application {1}.", taskName, applicationName), ex);
            }

        }

        /// <summary>
        /// Obtain an application task.
        /// </summary>
        /// <param name="applicationName">Name of Application</param>
        /// <param name="taskName">Name of Task</param>
        /// <param name="getChildren">Include child objects</param>
        /// <returns>Authorization Task</returns>
        public override AuthorizationTask GetTask(string applicationName,string taskName,  bool getChildren)
        {

            try
            {
                // The result object is created before the application check. With getChildren and
                // no matching task, it is returned with its fields unset instead of an exception.
                var authTask = new AuthorizationTask();
                if (ApplicationExists(applicationName))
                {

                    var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                    sqlAuth.ApplicationName = applicationName;
                    // With getChildren, fields are overwritten for each case-sensitive name match,
                    // so the last match wins. TaskNames then holds the task's own name, as in
                    // ListApplicationTasks.
                    if (getChildren)
                    {
                        //Get Tasks
                        foreach (var sqlTask in sqlAuth.Tasks.Where(t => t.Name == taskName))
                        {
                            authTask.ApplicationName = applicationName;
                            authTask.Description = sqlTask.Description;
                            authTask.Name = sqlTask.Name;
                            authTask.OperationNames = new List<string>();
                            authTask.TaskNames = new List<string>();
                            //Get Operations
                            foreach (var sqlOperation in sqlAuth.GetOperationsByAndApplicationNameAndTaskName(applicationName, authTask.Name))
                            {
                                authTask.OperationNames.Add(sqlOperation.Name);
                            }
                            authTask.TaskNames.Add(sqlTask.Name);
                        }
                        return authTask;
                    }
                    // Without children, the first match is returned with empty lists. With no
                    // match, control falls through to the application exception below.
                    foreach (var sqlTask in sqlAuth.Tasks.Where(t => t.Name == taskName))
                    {
                        var task = new AuthorizationTask
                                       {
                                           ApplicationName = applicationName,
                                           Description = sqlTask.Description,
                                           Name = sqlTask.Name,
                                           OperationNames = new List<string>(),
                                           TaskNames = new List<string>()
                                       };
                        return task;
                    }
                }
                throw new ProviderException(string.Format("Application {0} is not defined in the specified authorization store", applicationName));
            }
            catch (ProviderException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to get task {0}.", taskName), ex);
            }
        }

        /// <summary>
        /// Determine if a role exists in an Authorization Store.
        /// </summary>
        /// <param name="applicationName">Name of Application</param>
        /// <param name="roleName">Name of Role</param>
        /// <returns>Outcome of Operation</returns>
        public override bool RoleExists(string applicationName, string roleName)
        {
            try
            {
                if (ApplicationExists(applicationName))
                {
                    //Get Store
                    var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                    sqlAuth.ApplicationName = applicationName;
                    // Roles are matched by case-sensitive == on Name within the application the
                    // store is scoped to.
                    var matchingRoles = sqlAuth.GetAllRolesForApplication().Where(r => r.Name == roleName);
                    return matchingRoles.Any();
                }
                throw new ProviderException(string.Format("Application {0} is not defined in the specified authorization store", applicationName));

            }
            catch (ProviderException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to verify whether role {0} exists in application {1} operations.", roleName, applicationName), ex);
            }
        }

        /// <summary>
        /// Obtain a List of Application Roles
        /// </summary>
        /// <param name="applicationName">Name of Application</param>
        /// <param name="getChildren">Indication to Get Children</param>
        /// <returns>List of AuthorizationManagementRole</returns>
        public override List<AuthorizationRole> ListApplicationRoles(string applicationName, bool getChildren)
        {
            // There is no initialization guard, no ApplicationExists check and no try here, so
            // store exceptions reach callers unwrapped. getChildren has no effect on the result.
            List<AuthorizationRole> authRoles = new List<AuthorizationRole>();

            var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");

            // A non-empty name filters roles by ApplicationData equality, while an empty string
            // returns every role. A null name is not equal to string.Empty, so it selects only
            // roles whose ApplicationData is null.
            if (applicationName != string.Empty)
            {
                foreach (var sqlRole in sqlAuth.GetAllRoles().Where(r => r.ApplicationData == applicationName))
                {

                    // Each role gets empty OperationNames and TaskNames. RoleNames is not set by
                    // this method.
                    var authRole = new AuthorizationRole
                                       {
                                           ApplicationName = sqlRole.ApplicationData,
                                           Description = sqlRole.Description,
                                           Name = sqlRole.Name,
                                           OperationNames = new List<string>(),
                                           TaskNames = new List<string>()
                                       };
                    authRoles.Add(authRole);
                }
                return authRoles;
            }
            foreach (var sqlRole in sqlAuth.GetAllRoles())
            {

                var authRole = new AuthorizationRole
                                   {
                                       ApplicationName = sqlRole.ApplicationData,
                                       Description = sqlRole.Description,
                                       Name = sqlRole.Name,
                                       OperationNames = new List<string>(),
                                       TaskNames = new List<string>()
                                   };

                authRoles.Add(authRole);
            }
            return authRoles;
        }

        /// <summary>
        /// Create a role.
        /// </summary>
        /// <param name="applicationName">Name of Application</param>
        /// <param name="roleName">Name of Role</param>
        /// <param name="roleDescription">Description of Role</param>
        /// <param name="roleNames">List of Member Roles</param>
        /// <param name="taskNames">List of Member Tasks</param>
        /// <param name="operationNames">List of Member Operations</param>
        /// <returns>Outcome of Operation</returns>
        public override bool CreateRole(string applicationName, string roleName,
                                           string roleDescription, List<string> roleNames,
                                           List<string> taskNames, List<string> operationNames)
        {
            try
            {
                // The new role is created from the application and role name only. roleDescription
                // and roleNames are not passed to the store.
                if (!RoleExists(applicationName, roleName))
                {
                    var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                    var result = sqlAuth.CreateRoleForApplication(applicationName, roleName);
                    // Links are added only when the store reports success, and that same bool is
                    // returned. A false result skips linking and returns false.
                    if (result)
                    {
                        //Add Task and Operations for existence role
                        if (taskNames.Count > 0 && operationNames.Count == 0)
                        {
                            foreach (var taskName in taskNames)
                            {
                                sqlAuth.CreateTaskForRole(applicationName, roleName, taskName);
                            }
                        }
                        else if (taskNames.Count > 0 && operationNames.Count > 0)
                        {
                            foreach (var taskName in taskNames)
                            {
                                foreach (var operationName in operationNames)
                                {
                                    sqlAuth.CreateTaskOperationForRole(applicationName, roleName,taskName, operationName);
                                }
                            }
                        }
                    }
                    return result;
                }
                throw new ProviderException(string.Format("Role {0} is already defined in the specified application.", roleName));

            }
            catch (ProviderException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to create role {0} in application {1}.", roleName, applicationName), ex);
            }
 
        }

        /// <summary>
        /// Update a role.
        /// </summary>
        /// <param name="applicationName">Name of Application</param>
        /// <param name="roleName">Name of Role</param>
        /// <param name="roleDescription">Description of Role</param>
        /// <param name="roleNames">List of Member Roles</param>
        /// <param name="taskNames">List of Member Tasks</param>
        /// <param name="operationNames">List of Member Operations</param>
        /// <returns>Outcome of Operation</returns>
        public override bool UpdateRole(string applicationName, string roleName,
                                           string roleDescription, List<string> roleNames,
                                           List<string> taskNames, List<string> operationNames)
        {
            try
            {
                if (RoleExists(applicationName, roleName))
                {
                    var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                    sqlAuth.UpdateRole(applicationName, roleName, roleDescription);
                    // Existing task and operation links are removed by role name before the same
                    // rules as CreateRole rebuild them. An update with operations but no tasks
                    // therefore leaves the role with no links.
                    sqlAuth.RemoveTaskOperationsForRole(roleName);
                    if (taskNames.Count > 0 && operationNames.Count == 0)
                    {
                        foreach (var taskName in taskNames)
                        {
                            sqlAuth.CreateTaskForRole(applicationName, roleName, taskName);
                        }
                    } else if (taskNames.Count > 0 && operationNames.Count > 0)
                    {
                        foreach (var taskName in taskNames)
                        {
                            foreach (var operationName in operationNames)
                            {
                                sqlAuth.CreateTaskOperationForRole(applicationName, roleName,taskName, operationName);
                            }
                        }

                    }
                    return true;
                }
                throw new ProviderException(string.Format("Role {0} is already defined in the specified application.", roleName));

            }
            catch (ProviderException)
            {
                throw;
            }
            catch (COMException comEx)
            {
                throw new ProviderException("Possible loop or other Authorization Management failure detected. Unable to update role.",comEx);
            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to update role {0} in application {1}.", roleName, applicationName), ex);
            }
        }

        /// <summary>
        /// Delete a Role
        /// </summary>
        /// <param name="applicationName">Name of Application</param>
        /// <param name="roleName">Name of Role</param>
        /// <returns>Outcome of Operation</returns>
        public override bool DeleteRole(string applicationName, string roleName)
        {
            try
            {
                if (RoleExists(applicationName, roleName))
                {
                    var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                    // The store's own bool result is returned, so false can mean the store
                    // declined the delete, not that the role was missing.
                    return sqlAuth.DeleteRole(applicationName, roleName);
                }
                throw new ProviderException(string.Format("Role {0} is not defined in the specified application.", roleName));

            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to delete role {0} in application {1}.", roleName, applicationName), ex);
            }
        }

        /// <summary>
        /// Retrieve an authorization role.
        /// </summary>
        /// <param name="applicationName">Name of Application</param>
        /// <param name="roleName">Name of Role</param>
        /// <param name="getChildren">Indication to Get Children</param>
        /// <returns>AuthorizationManagementRole</returns>
        public override AuthorizationRole GetRole(string applicationName, string roleName, bool getChildren)
        {

            try
            {
                if (ApplicationExists(applicationName))
                {
                    var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                    sqlAuth.ApplicationName = applicationName;
                    // The first role with a case-sensitive name match is taken. A missing role
                    // raises a ProviderException that passes out unwrapped.
                    var daRole = sqlAuth.Roles.Where(r => r.Name == roleName).FirstOrDefault();
                    if (daRole == null)
                        throw new ProviderException(string.Format("Role {0} does not exist in the authorization data store.", roleName));
                    // Tasks and operations are loaded whether or not getChildren is set. RoleNames
                    // always stays empty.
                    var daTasks = sqlAuth.GetTasksByAndApplicationNameAndRoleName(applicationName, roleName);
                    var daOperations = sqlAuth.GetOperationsByAndApplicationNameAndRoleName(applicationName, roleName);
                    var authRole = new AuthorizationRole()
                    {
                        ApplicationName = applicationName,
                        Description = daRole.Description,
                        Name = daRole.Name ?? string.Empty,
                        OperationNames = new List<string>(),
                        TaskNames = new List<string>(),
                        RoleNames = new List<string>()
                    };
                    if (daTasks != null && daTasks.Any()) {
                        foreach (var task in daTasks) authRole.TaskNames.Add(task.Name);
                    }
                        
                    if(daOperations != null && daOperations.Any()) {
                        foreach (var operation in daOperations) authRole.OperationNames.Add(operation.Name);
                    }
                    return authRole;
                }
                throw new ProviderException(string.Format("Application {0} is not defined in the specified authorization store", applicationName));

            }
            catch (ProviderException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to get role {0}.", roleName), ex);
            }
        }

        /// <summary>
        /// List user application roles in SYVONIX.
        /// </summary>
        /// <param name="userName">User Name</param>
        /// <param name="applicationName">Application Name</param>
        /// <param name="getChildren">Get Children</param>
        /// <returns>List<AuthorizationManagementRole></returns>
        public override List<AuthorizationRole> ListUserApplicationRoles(string userName, string applicationName, bool getChildren)
        {
            // These checks run before the try, so their ProviderExceptions reach callers without
            // the "Unable to get user roles." wrapper.
            if (!_initialized)
                throw new ProviderException("Extranet Authorization Management Provider is not initialized.");
            if (String.IsNullOrEmpty(userName))
                throw new ProviderException("User Name may not be NULL or empty.");
            // Names containing a comma are refused. The same comma rule is applied to user and
            // role names in SetUserApplicationRoles and to role names in SetApplicationRoleUsers.
            if (userName.IndexOf(',') != -1)
                throw new ProviderException("User Name may not contain commas.");
            // The user must exist in the membership store. The store key used below is UserName,
            // or UserNameQUAVETEC when UserName is null.
            ExtranetMembershipUser user = FactoryMembership.GetUser(userName);
            // The membership lookup must succeed before any store access. An unknown user is
            // reported here, outside the try.
            if(user == null)
                throw new ProviderException(string.Format("User {0} does not exist in the membership data store.", userName));

            var authRoles = new List<AuthorizationRole> { };
            try
            {
                if (ApplicationExists(applicationName))
                {
                    //Get Store
                    var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider")
                                      {
                                          ApplicationName = applicationName
                                      };

                    //Get Roles By User
                    var userRoleNames = sqlAuth.GetAllRolesByUserAndApplication(applicationName, user.UserName ?? user.UserNameQUAVETEC);
                    if (userRoleNames != null && userRoleNames.Any())
                    {
                        // Each role name is resolved through GetRole, which checks
                        // ApplicationExists again for every role. If one role cannot be found, the
                        // whole call fails with the wrapped "Unable to get user roles." exception.
                        foreach (var roleName in userRoleNames) authRoles.Add(GetRole(applicationName, roleName, getChildren));
                    }
                    return authRoles;
                }
                throw new ProviderException(string.Format("Application {0} is not defined in the authorization store.", applicationName));
            }
            catch (Exception ex)
            {
                throw new ProviderException("Unable to get user roles.", ex);
            }
        }

        /// <summary>
        /// There is no initialization check and no membership lookup here. userName goes to the
        /// store as given, and each result carries only application, name and description.
        /// </summary>
        public List<AuthorizationRole> GetSelectedApplicationRoleRefList(string userName)
        {
            var authRoles = new List<AuthorizationRole> { };
            try
            {
                var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");

                //Get Roles By User
                var roles = sqlAuth.GetSelectedRolesByUser(userName);
                // A failure while enumerating the result is wrapped by the catch below as "Unable
                // to get user roles."
                foreach (var role in roles)
                {
                    authRoles.Add(new AuthorizationRole
                                      {
                                          ApplicationName = role.ApplicationData,
                                          Name = role.Name,
                                          Description = role.Description
                                      });
                }
                //Return
                return authRoles;
            }
            catch (Exception ex)
            {
                throw new ProviderException("Unable to get user roles.", ex);
            }
        }
       

        /// <summary>
        /// Set user application roles.
        /// </summary>
        /// <param name="userName">User Name</param>
        /// <param name="applicationName">Application Name</param>
        /// <param name="roleNames">List<string> of Role Names</param>
        /// <returns>Outcome of Operation</returns>
        public override bool SetUserApplicationRoles(string userName, string applicationName, List<string> roleNames)
        {
            // Guards on initialization, the user name and membership run before the try and are
            // therefore not wrapped.
            if (!_initialized)
                throw new ProviderException("Extranet Authorization Management Provider is not initialized.");
            if (String.IsNullOrEmpty(userName))
                throw new ProviderException("User Name may not be NULL or empty.");
            if (userName.IndexOf(',') != -1)
                throw new ProviderException("User Name may not contain commas.");
            ExtranetMembershipUser user = FactoryMembership.GetUser(userName); 
            if (user == null)
                throw new ProviderException(string.Format("User {0} does not exist in the membership data store.", userName));            
            // Every role is validated before anything changes, so a bad third name leaves the
            // user's existing memberships untouched. Each RoleExists call also checks that the
            // application exists.
            foreach (var roleName in roleNames)
            {
                if (String.IsNullOrEmpty(roleName))
                    throw new ProviderException("Role Name may not be NULL or empty.");
                if (roleName.IndexOf(',') != -1)
                    throw new ProviderException("Role Name may not contain commas.");
                if (!RoleExists(applicationName, roleName))
                    throw new ProviderException(string.Format("Role {0} does not exist in the authorization data store.", roleName));
            }
            
            try
            {
                if (ApplicationExists(applicationName))
                {
                    var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                    sqlAuth.ApplicationName = applicationName;
                    //Get User Roles
                    var currentRoleNames = sqlAuth.GetAllRolesByUserAndApplication(applicationName, user.UserName ?? user.UserNameQUAVETEC);
                    //Remove User From Roles
                    sqlAuth.RemoveUsersFromRoles(applicationName, 
                                                    new[] { user.UserName ?? user.UserNameQUAVETEC }, 
                                                    currentRoleNames.ToArray());

                    // An empty roleNames list leaves the user with no roles in the application
                    // once the removal above has run.
                    if(roleNames.Any())
                    {
                        sqlAuth.AddUsersToRoles(applicationName, 
                                                        new[]{user.UserName ?? user.UserNameQUAVETEC}, 
                                                        roleNames.ToArray());
                    }
                    return true;
                }
                throw new ProviderException(string.Format("Application {0} is not defined in the authorization store.", applicationName));

            }
            catch (ProviderException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Only non-provider failures from the store calls reach this wrap. The validation
                // errors raised in the loop above the try never get here.
                throw new ProviderException("Unable to add users to roles", ex);
            }
        }

        /// <summary>
        /// Obtain a list of users in a AzMan ADM role.
        /// </summary>
        /// <param name="roleName">Name of Role</param>
        /// <param name="applicationName">AzMan Application Name</param>
        /// <returns>List of AzManUser</returns>
        public override List<ExtranetMembershipUser> ListApplicationRoleUsers(string roleName, string applicationName)
        {
            try
            {
                var authRoleUsers = new List<ExtranetMembershipUser>();

                if (ApplicationExists(applicationName))
                {
                    var sqlAuth = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                    sqlAuth.ApplicationName = applicationName;
                    var role = sqlAuth.Roles.Where(r => r.Name == roleName).FirstOrDefault();
                    // Members come from the SQL store for the application the store is scoped to.
                    var roleUserNames = sqlAuth.GetUsersForRole(applicationName, roleName);

                    //Get Users For Roles
                    foreach (var userName in roleUserNames)
                    {
                        // Empty names are skipped, and each non-empty name is logged and then
                        // resolved through FactoryMembership.
                        if (!string.IsNullOrEmpty(userName))
                        {
                            sqlAuth.LogMesssage("GetUser from SQL");
                            var authUser = FactoryMembership.GetUser(userName);
                            // A user is included if either UserName or UserNameQUAVETEC is set. Users
                            // with neither are dropped from the result.
                            if (authUser.UserName != null)
                            {
                                authRoleUsers.Add(authUser);
                                continue;
                            }
                            if (authUser.UserNameQUAVETEC != null)
                            {
                                authRoleUsers.Add(authUser);
                            }
                        }
                    }
                    return authRoleUsers;
                }
                throw new ProviderException(string.Format("Application {0} is not defined in the authorization store.", applicationName));
            }
            catch (ProviderException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ProviderException("Unable to get Users in Role", ex);
            }
        }

        /// <summary>
        /// Perform an assignment Update role operation.
        /// </summary>
        /// <param name="roleName">Name of Role</param>
        /// <param name="applicationName">Name of Application</param>
        /// <param name="userNames">List of User Names associated with Role</param>
        /// <returns>Outcome of Operation</returns>
        public override bool SetApplicationRoleUsers(string roleName, string applicationName, List<string> userNames)
        {

            // Unlike the other assignment methods, these guards sit inside the try. The
            // ProviderException catch still passes them out unwrapped.
            try
            {
                if (!_initialized)
                    throw new ProviderException("Extranet Authorization Management Provider is not initialized.");
                if (String.IsNullOrEmpty(roleName))
                    throw new ProviderException("Role Name may not be NULL or empty.");
                if (roleName.IndexOf(',') != -1)
                    throw new ProviderException("Role Name may not contain commas.");
                if (ApplicationExists(applicationName))
                {
                    //Open Store
                    IAzAuthorizationStore objStore = new AzAuthorizationStoreClass();
                    objStore.Initialize(0, ConnectionString, null);
                    objStore.UpdateCache(null);
                    //Open Application
                    IAzApplication objApp = objStore.OpenApplication(applicationName, null);
                    if (objApp != null)
                    {
                        IAzRole azRole = objApp.OpenRole(roleName, null);
                        if (azRole != null)
                        {
                            //Delete All User ID Members
                            foreach (string member in (object[])azRole.Members)
                                azRole.DeleteMember(member, null);
                            //Add New Users
                            foreach (var userName in userNames)
                            {
                                //Security: Verify User Exists in the MembershipProvider
                                var user = FactoryMembership.GetUser(userName);
                                // Names that FactoryMembership cannot resolve are skipped
                                // silently, so the role can end up with fewer members than
                                // requested.
                                if (user != null)
                                {
                                    //Get User SID 
                                    var userSid = user.ProviderUserKey == null ? user.ProviderUserKeyQUAVETEC : user.ProviderUserKey.ToString();
                                    //Add User               
                                    azRole.AddMember(userSid, null);
                                }
                            }
                            //Submit
                            azRole.Submit(0, null);
                            return true;

                        }
                        // A role that AzMan cannot open ends here, and the ProviderException catch
                        // passes the message through unwrapped.
                        throw new ProviderException(string.Format("Role {0} cannot be opened from the authorization data store.", roleName));
                    }
                    throw new ProviderException(string.Format("Unable to open application {0}.", applicationName));
                }
                throw new ProviderException(string.Format("Application {0} is not defined in the authorization store.", applicationName));
            }
            catch (ProviderException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ProviderException("Unable to add users to the role", ex);
            }
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// The guard checks in ApplicationExists, ListApplications, GetApplication,
        /// DeleteApplication and the user and role assignment methods read this flag. It is set
        /// here and again at the end of Initialize.
        /// </summary>
        private bool _initialized = true;

        private string _name = string.Empty;


        #endregion


    }
}
