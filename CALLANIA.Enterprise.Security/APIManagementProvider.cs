/*
 * Manages an Authorization Manager (AzMan) store: applications, operations, tasks and roles are
 * read and changed, and membership users are put into roles by SID. Initialize takes the store
 * address from a named connection string. Each store method then builds its own store object from
 * it, refreshes it and, for writes, submits changed objects, usually followed by the application
 * and the store. Most writes and reads first call an existence check that opens a separate store.
 * A role is a flagged task plus an AzMan role of the same name. GetApplication instead gets a
 * bearer token from a SQL cache or a token service.
 */
using Microsoft.Interop.Security.AzRoles;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Provider;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using System.Web.Security;
using System.Xml.Serialization;
using APIControllers.Models;

namespace CALLANIA.Enterprise.Security
{
    /// <summary>
    /// No open store is shared between calls. The only state kept between calls is
    /// ConnectionString, set by Initialize, the _initialized flag, and webAPIUri, which
    /// GetApplication uses. Each method builds and discards its own store object, so changes made
    /// by one call are visible to the next only once they have been submitted.
    /// </summary>
    public class APIManagementprovider : AuthorizationManagementProvider
    {
        /// <summary>
        /// ApplicationExists, ListApplications, GetApplication, DeleteApplication and the four
        /// user-role methods read this flag directly. The operation, task and role methods reach
        /// the same check through ApplicationExists, either directly or through
        /// OperationNameExists, TaskExists or RoleExists.
        /// </summary>
        private bool _initialized = true;
        private string _name = string.Empty;
        /// <summary>
        /// GetApplication sends both of its GET requests to this address, first without a token and
        /// then with one.
        /// </summary>
        private string webAPIUri = string.Empty;

        /// <summary>
        /// Nothing is set up here. Initialize supplies the store address, so it has to run before
        /// any AzMan method can reach a store.
        /// </summary>
        public APIManagementprovider()
        {
        }

        /// <summary>
        /// Called with the provider name and its configuration attributes. A null config throws
        /// ArgumentNullException. A missing or empty connection string entry throws
        /// ProviderException after base.Initialize has already run, and ConnectionString then keeps
        /// whatever value it had before. In this method only the description and
        /// connectionStringName keys of config are read.
        /// </summary>
        public override void Initialize(string name, NameValueCollection config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config", "Unable to initialize Extranet authorization management provider.");
            }
            // _name is never assigned anywhere else, so this default always applies. The name
            // passed in still goes to base.Initialize.
            if (string.IsNullOrEmpty(_name))
            {
                _name = "APIAuthorizationManagementProvider";
            }
            // The default description has to be set before base.Initialize, which reads it from
            // config.
            if (string.IsNullOrEmpty(config["description"]))
            {
                // NameValueCollection.Add appends to an existing key instead of replacing it. A
                // description key that is present but empty is therefore removed first, or the
                // default would be stored as a second value of that key.
                config.Remove("description");
                config.Add("description", "Auth management provider supporting AzMan functionality for ADAM users");
            }
            // base.Initialize receives the caller's name, not _name, together with the config that
            // now holds a description.
            base.Initialize(name, config);
            // config must name a connection string entry, and that entry must have a non-empty
            // value. This value is the AzMan store address used by every store call.
            ConnectionStringSettings connectionStringSettings = ConfigurationManager.ConnectionStrings[config["connectionStringName"]];
            // For example, connectionStringName="AzStore" with an entry named AzStore whose
            // connectionString is non-empty sets ConnectionString. An entry that exists but has an
            // empty value is refused in the same way as a missing one.
            if (connectionStringSettings != null && !string.IsNullOrEmpty(connectionStringSettings.ConnectionString))
                ConnectionString = connectionStringSettings.ConnectionString;
            else
                throw new ProviderException("ExtranetAuthorizationManagementProvider connection string cannot be blank.");
           
            // The flag is set only after the connection string has been accepted.
            _initialized = true;
        }

        public override bool CreateScope(string applicationName, string scopeName)
        {
            // Scopes are not supported, and every call in this provider works at application
            // level.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Like CreateScope, this throws NotSupportedException directly. It is not wrapped in a
        /// ProviderException, so a caller that catches only ProviderException will not catch it.
        /// </summary>
        public override bool DeleteScope(string applicationName, string scopeName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Listing scopes is unsupported as well, and no store is opened.
        /// </summary>
        public override List<string> ListApplicationScopes()
        {
            throw new NotSupportedException();
        }

        #region  VERIFY SCOPE and APPLICATION EXISTENCE

        /// <summary>
        /// Returns true only when a single operation in the application has both the given name,
        /// ignoring case, and the given identifier. UpdateOperation uses this to tell whether an
        /// identifier already in use belongs to the operation being updated. With operations Read=5
        /// and Write=7, ("read", 5) gives true and ("read", 7) gives false.
        /// </summary>
        public override bool OperationExists(string applicationName, string operationName, int operationIdentifier)
        {
            try
            {
                // The existence check opens its own store. The store opened below is a second,
                // independent one.
                if (ApplicationExists(applicationName))
                {
                    var az = new AzAuthorizationStoreClass();
                    var store = (IAzAuthorizationStore2)az;
                    // Each call opens a fresh store from the connection string and refreshes its
                    // cache, so it reads what other processes have already submitted. This pattern
                    // is repeated in every method below.
                    store.Initialize(0, ConnectionString, null);
                    store.UpdateCache(null);

                    var app = (IAzApplication2)store.OpenApplication(applicationName, null);
                    if (app != null)
                    {
                        var ops = app.Operations;
                        // A missing application object and a null operations collection both fall
                        // through to false rather than raising an error.
                        if (ops != null)
                        {
                            foreach (IAzOperation2 op in ops)
                            {
                                // Both the name and the identifier must match the same operation.
                                // A matching name with a different identifier gives false.
                                if (op.Name.Equals(operationName, StringComparison.OrdinalIgnoreCase) && op.OperationID.Equals(operationIdentifier))
                                    return true;
                            }
                        }
                    }
                }
                else
                    throw new ProviderException(string.Format("Application {0} is not defined in the specified authorization store", applicationName));

                return false;
            }
            catch (Exception ex)
            {
                // This catch has no separate ProviderException clause before it. The
                // unknown-application error thrown above therefore also arrives wrapped in this
                // message, with the original as InnerException.
                throw new ProviderException(string.Format("Unable to verify whether operation {0} exists in application {1} operations.", operationName, applicationName), ex);
            }
        }

        /// <summary>
        /// Checks the identifier alone, across every operation in the application, whatever its
        /// name. With Read=5 and Write=7, identifier 7 gives true even if the caller means Read.
        /// CreateOperation needs this to be false, and UpdateOperation combines it with
        /// OperationExists.
        /// </summary>
        public override bool OperationIdentifierExists(string applicationName, int operationIdentifier)
        {
            try
            {
                if (ApplicationExists(applicationName))
                {
                    var az = new AzAuthorizationStoreClass();
                    var store = (IAzAuthorizationStore2)az;
                    store.Initialize(0, ConnectionString, null);
                    store.UpdateCache(null);

                    var app = (IAzApplication2)store.OpenApplication(applicationName, null);
                    if (app != null)
                    {
                        var ops = app.Operations;
                        if (ops != null)
                        {
                            foreach (IAzOperation2 op in ops)
                                if (op.OperationID.Equals(operationIdentifier))
                                    return true;
                        }
                    }
                }
                else
                    throw new ProviderException(string.Format("Application {0} is not defined in the specified authorization store", applicationName));

                return false;
            }
            catch (Exception ex)
            {
                // The identifier fills the operation slot of the message, because no name is known
                // in this method.
                throw new ProviderException(string.Format("Unable to verify whether operation {0} exists in application {1} operations.", operationIdentifier, applicationName), ex);
            }
        }

        /// <summary>
        /// Matches on the name only, ignoring case, so "READ" finds an operation stored as "Read".
        /// CreateOperation needs this to be false. UpdateOperation, DeleteOperation and
        /// GetOperation need it to be true and throw otherwise.
        /// </summary>
        public override bool OperationNameExists(string applicationName, string operationName)
        {
            try
            {
                if (ApplicationExists(applicationName))
                {
                    var az = new AzAuthorizationStoreClass();
                    var store = (IAzAuthorizationStore2)az;
                    store.Initialize(0, ConnectionString, null);
                    store.UpdateCache(null);

                    var app = (IAzApplication2)store.OpenApplication(applicationName, null);
                    if (app != null)
                    {
                        var ops = app.Operations;
                        if (ops != null)
                        {
                            foreach (IAzOperation2 op in ops)
                                if (op.Name.Equals(operationName, StringComparison.OrdinalIgnoreCase))
                                    return true;
                        }
                    }
                }
                else
                    throw new ProviderException(string.Format("Application {0} is not defined in the specified authorization store", applicationName));

                return false;
            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to verify whether operation {0} exists in application {1} operations.", operationName, applicationName), ex);
            }
        }

        #endregion

        #region OPERATIONS

        /// <summary>
        /// Returns every operation of the application as an AuthorizationOperation item, in the
        /// order the store enumerates them. ApplicationName on each item is the argument as passed,
        /// not the store's spelling. A call with "sales" labels the items "sales" even when the
        /// application is stored as "Sales".
        /// </summary>
        public override List<AuthorizationOperation> ListApplicationOperations(string applicationName)
        {
            try
            {
                // The list is created before any check, so each path that finds nothing returns an
                // empty list instead of null.
                var list = new List<AuthorizationOperation>();

                if (ApplicationExists(applicationName))
                {
                    var az = new AzAuthorizationStoreClass();
                    var store = (IAzAuthorizationStore2)az;
                    store.Initialize(0, ConnectionString, null);
                    store.UpdateCache(null);

                    var app = (IAzApplication2)store.OpenApplication(applicationName, null);
                    // The application name is checked again case-insensitively after opening. A
                    // mismatch returns an empty list rather than an error.
                    if (app != null && app.Name.Equals(applicationName, StringComparison.OrdinalIgnoreCase))
                    {
                        var ops = app.Operations;
                        if (ops != null)
                        {
                            foreach (IAzOperation2 op in ops)
                                list.Add(new AuthorizationOperation
                                {
                                    Name = op.Name,
                                    Description = op.Description,
                                    Identifier = op.OperationID,
                                    ApplicationName = applicationName
                                });
                            return list;
                        }
                    }
                    // Reached when the application cannot be opened, its name does not match, or
                    // it has no operations collection. Each of these cases returns the empty list.
                    return list;
                }

                // An unknown application ends up wrapped by the catch below, so callers see the
                // generic listing message with this one as the inner exception.
                throw new ProviderException(string.Format("Application {0} is not defined in the specified authorization store", applicationName));
            }
            catch (Exception ex)
            {
                // The unknown-application error above is wrapped here too, because no
                // ProviderException clause comes before this catch.
                throw new ProviderException(string.Format("Unable to list application {0} operations.", applicationName), ex);
            }
        }
        /// <summary>
        /// Returns true on success and never returns false. Every refusal, such as a duplicate name
        /// or identifier, is a ProviderException. Both checks call ApplicationExists again, so the
        /// name check reports an unknown application first, as its wrapped "Unable to verify"
        /// error.
        /// </summary>
        public override bool CreateOperation(string applicationName, string operationName, string operationDescription, int operationIdentifier)
        {
            try
            {
                // An operation is created only when both its name, compared case-insensitively,
                // and its numeric identifier are unused in the application. Each check opens its
                // own store.
                if (!OperationNameExists(applicationName, operationName) && !OperationIdentifierExists(applicationName, operationIdentifier))
                {
                    var az = new AzAuthorizationStoreClass();
                    var store = (IAzAuthorizationStore2)az;
                    store.Initialize(0, ConnectionString, null);
                    // The store is refreshed again after the two checks. It therefore sees the
                    // state they read, plus anything submitted by others in between.
                    store.UpdateCache(null);

                    var app = (IAzApplication2)store.OpenApplication(applicationName, null);
                    if (app != null)
                    {
                        // The operation is created under the given name and receives its
                        // identifier and description before its first Submit, so it reaches the
                        // store complete.
                        var op = (IAzOperation2)app.CreateOperation(operationName, null);
                        op.OperationID = operationIdentifier;
                        op.Description = operationDescription;
                        // Changes are submitted from the innermost object outward: operation, then
                        // application, then store. Leaving out an outer Submit would leave the
                        // change unwritten to the store.
                        op.Submit(0, null);
                        app.Submit(0, null);
                        store.Submit(0, null);
                        return true;
                    }
                    else
                        throw new ProviderException(string.Format("Unable to open application {0}", applicationName));
                }
                else
                    throw new ProviderException(string.Format("Operation {0} (or one with identifier {1}) is already defined in the specified application.", operationName, operationIdentifier));
            }
            catch (ProviderException)
            {
                // ProviderExceptions thrown in this method, or by the existence checks it calls,
                // reach the caller unchanged. Only other exceptions get the generic create message
                // below.
                throw;
            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to create operation {0} in application {1}.", operationName, applicationName), ex);
            }
        }
        /// <summary>
        /// Finds the operation by name and replaces its identifier and description. The name itself
        /// cannot change through this method. It returns true or throws a ProviderException, and
        /// other failures are wrapped in the update message.
        /// </summary>
        public override bool UpdateOperation(string applicationName, string operationName, string operationDescription, int operationIdentifier)
        {
            try
            {
                if (OperationNameExists(applicationName, operationName))
                {
                    // The identifier may stay the same on the operation being updated. It is
                    // refused only when some other operation already holds it. For example,
                    // renumbering "Read" from 5 to 7 fails if another operation already has 7, and
                    // keeping 5 is accepted.
                    if (OperationIdentifierExists(applicationName, operationIdentifier) && !OperationExists(applicationName, operationName, operationIdentifier))
                        throw new ProviderException(string.Format("Another operation with identifier {0} is already defined.", operationIdentifier));

                    var az = new AzAuthorizationStoreClass();
                    var store = (IAzAuthorizationStore2)az;
                    store.Initialize(0, ConnectionString, null);
                    store.UpdateCache(null);

                    var app = (IAzApplication2)store.OpenApplication(applicationName, null);
                    if (app != null)
                    {
                        // The operation is opened by the caller's spelling of its name, after the
                        // case-insensitive check above has found it.
                        var op = (IAzOperation2)app.OpenOperation(operationName, null);
                        if (op != null)
                        {
                            op.OperationID = operationIdentifier;
                            op.Description = operationDescription;
                            // The submit order matches CreateOperation: operation, then
                            // application, then store.
                            op.Submit(0, null);
                            app.Submit(0, null);
                            store.Submit(0, null);
                            return true;
                        }
                        else
                            throw new ProviderException(string.Format("Unable to open operation {0}", operationName));
                    }
                    else
                        throw new ProviderException(string.Format("Unable to open application {0}", applicationName));
                }
                else
                    throw new ProviderException(string.Format("Operation {0} is not defined in the specified application.", operationName));
            }
            catch (ProviderException)
            {
                // As in CreateOperation, refusals raised in this method pass through without
                // another wrapper.
                throw;
            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to update operation {0} in application {1}.", operationName, applicationName), ex);
            }
        }
        /// <summary>
        /// Returns true or throws. This method has no ProviderException clause, so every failure,
        /// including the not-defined refusal, is rethrown wrapped in a single message. Tasks that
        /// list this operation as a child are not changed by this code.
        /// </summary>
        public override bool DeleteOperation(string applicationName, string operationName)
        {
            try
            {
                if (OperationNameExists(applicationName, operationName))
                {
                    var az = new AzAuthorizationStoreClass();
                    var store = (IAzAuthorizationStore2)az;
                    store.Initialize(0, ConnectionString, null);
                    store.UpdateCache(null);

                    var app = (IAzApplication2)store.OpenApplication(applicationName, null);
                    if (app != null)
                    {
                        // The operation object is not submitted because it is being removed. The
                        // deletion is written by the application Submit and then the store Submit.
                        app.DeleteOperation(operationName, null);
                        app.Submit(0, null);
                        store.Submit(0, null);
                        return true;
                    }
                    else
                        throw new ProviderException(string.Format("Unable to open application {0}", applicationName));
                }
                else
                    throw new ProviderException(string.Format("Operation {0} is not defined in the specified application.", operationName));
            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to update operation {0} in application {1}.", operationName, applicationName), ex);
            }
        }

        /// <summary>
        /// Reads one operation without changing anything, so no Submit is made. It returns a filled
        /// AuthorizationOperation or throws, and never returns null. As in DeleteOperation, every
        /// error comes back wrapped.
        /// </summary>
        public override AuthorizationOperation GetOperation(string applicationName, string operationName)
        {
            try
            {
                if (OperationNameExists(applicationName, operationName))
                {
                    var az = new AzAuthorizationStoreClass();
                    var store = (IAzAuthorizationStore2)az;
                    store.Initialize(0, ConnectionString, null);
                    store.UpdateCache(null);

                    var app = (IAzApplication2)store.OpenApplication(applicationName, null);
                    if (app != null)
                    {
                        var op = (IAzOperation2)app.OpenOperation(operationName, null);
                        if (op != null)
                        {
                            // ApplicationName is the argument, as in ListApplicationOperations.
                            // Name comes from the store and keeps its stored case.
                            return new AuthorizationOperation
                            {
                                Name = op.Name,
                                Description = op.Description,
                                Identifier = op.OperationID,
                                ApplicationName = applicationName
                            };
                        }
                        else
                            throw new ProviderException(string.Format("Unable to open operation {0}", operationName));
                    }
                    else
                        throw new ProviderException(string.Format("Unable to open application {0}", applicationName));
                }
                else
                    throw new ProviderException(string.Format("Operation {0} is not defined in the specified application.", operationName));
            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to update operation {0} in application {1}.", operationName, applicationName), ex);
            }
        }

        #endregion

        #region APPLICATIONS
        /// <summary>
        /// The provider must be initialized before any method calls can be made
        /// </summary>
        public override bool ApplicationExists(string applicationName)
        {
            // Every store operation checks this flag, either directly or through
            // ApplicationExists. The field starts out true, so the check passes even before
            // Initialize runs.
            if (!_initialized)
                throw new ProviderException("Authorization Manager Provider was not initialized.");

            // A fresh store is built for every check, so each call to this method costs a full
            // initialize and cache refresh.
            try
            {
                var az = new AzAuthorizationStoreClass();
                var store = (IAzAuthorizationStore2)az;
                store.Initialize(0, ConnectionString, null);
                store.UpdateCache(null);

                // The applications are only enumerated and their names compared. None of them is
                // opened here.
                var apps = store.Applications;
                if (apps != null)
                {
                    foreach (IAzApplication2 app in apps)
                    {
                        // Application names are matched case-insensitively. Store entries that
                        // come back null are skipped.
                        if (app != null && app.Name.Equals(applicationName, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
                // Returns false when the store gives back no collection or when no name matches,
                // for example "Billing" against a store that holds only "Sales".
                return false;
            }
            catch (System.Exception ex)
            {
                // Any AzMan or COM failure while reading the store becomes a ProviderException,
                // with the original as InnerException.
                throw new ProviderException(string.Format("Unable to verify whether application {0} exists.", applicationName), ex);
            }
        }
        /// <summary>
        /// The provider must be initialized before any method calls can be made
        /// </summary>
        public override List<AuthorizationApplication> ListApplications()
        {
            // ListApplications does not go through ApplicationExists, so it checks the flag
            // itself.
            if (!_initialized)
                throw new ProviderException("Authorization Manager Provider was not initialized.");

            try
            {
                List<AuthorizationApplication> list = new List<AuthorizationApplication>();
                
                var az = new AzAuthorizationStoreClass();
                var store = (IAzAuthorizationStore2)az;
                store.Initialize(0, ConnectionString, null);
                store.UpdateCache(null);

                var apps = store.Applications;
                if (apps != null)
                {
                    foreach (IAzApplication2 app in apps)
                    {
                        if (app != null)
                        {
                            // Only the description, name and version are copied. ApplicationData,
                            // where CreateApplication and UpdateApplication store properties, is
                            // not read back here.
                            list.Add(new AuthorizationApplication
                            {
                                Description = app.Description,
                                Name = app.Name,
                                Version = app.Version
                            });
                        }
                    }
                }
                return list;
            }
            catch (System.Exception ex)
            {
                throw new ProviderException("Unable to list applications.", ex);
            }
        }

        public override AuthorizationApplication GetApplication(string applicationName)
        {
            // applicationName is used only in the error message below. Nothing in this method
            // selects an application by it.
            if (!_initialized)
                throw new ProviderException("Authorization Manager Provider was not initialized.");

            // The provider always sends this fixed reservation when getting a token. Its Id and
            // Name are the lookup key in the token table, and StartLocation is sent as the client
            // secret.
            Reservation reservation = new Reservation
            {
                Id = 4,
                Name = "<api-user-name>",
                StartLocation = "<client-secret>"
            };
            // The token is fetched outside the try block, so database or HTTP failures here reach
            // the caller unwrapped rather than as a ProviderException.
            string responseToken = retriveToken(reservation);

            try
            {
                // The client is disposed at the end of the block. Because the calls block on
                // .Result, an HTTP failure arrives as an AggregateException, which the catch below
                // wraps.
                using (var httpClient = new HttpClient())
                {
                    var anonymousResponse = httpClient.GetAsync(webAPIUri).Result;
                    // The header is set between the two requests, so only the second request
                    // carries the bearer token.
                    httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", responseToken);
                    var bearerResponse = httpClient.GetAsync(webAPIUri).Result;
                }
                // Callers always get null from this method.
                return null;
            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to retrieve application {0}.", applicationName), ex);
            }
        }


        /// <summary>
        /// Returns true or throws. There is no ProviderException clause, so every failure,
        /// including the already-exists refusal, comes back wrapped in the create message. Any
        /// properties passed in are stored as XML in ApplicationData.
        /// </summary>
        public override bool CreateApplication(string applicationName, string applicationDescription, string applicationVersion, Dictionary<string, string> properties)
        {
            try
            {
                if (!ApplicationExists(applicationName))
                {
                    var az = new AzAuthorizationStoreClass();
                    var store = (IAzAuthorizationStore2)az;
                    store.Initialize(0, ConnectionString, null);
                    // The store is not refreshed here. ApplicationExists above has already checked
                    // the name against a freshly refreshed store.
                    var app = (IAzApplication2)store.CreateApplication(applicationName, null);
                    // The description and version are set on the new application object. Nothing
                    // is written until the Submit calls at the end.
                    app.Description = applicationDescription;
                    app.Version = applicationVersion;
                    // With null or empty properties, ApplicationData is left unset on a new
                    // application.
                    if (properties != null && properties.Count > 0)
                    {
                        // The properties are copied into a SerializableDictionary so that
                        // XmlSerializer can write them. The XML text, decoded as UTF-8, is stored
                        // in ApplicationData.
                        SerializableDictionary<string, string> dict = new SerializableDictionary<string, string>();
                        // Keys are copied one at a time into the serializable dictionary, so the
                        // XML holds exactly the caller's pairs. For example, {"Owner": "ops",
                        // "Tier": "2"} gives two entries.
                        foreach (string key in properties.Keys)
                            dict.Add(key, properties[key]);
                        XmlSerializer serializer = new XmlSerializer(typeof(SerializableDictionary<string, string>));

                        MemoryStream ms = new MemoryStream();
                        serializer.Serialize(ms, dict);
                        ms.Seek(0, SeekOrigin.Begin);
                        // XmlSerializer writes to a stream as UTF-8 by default, which is why the
                        // bytes are decoded with Encoding.UTF8.
                        app.ApplicationData = Encoding.UTF8.GetString(ms.ToArray());
                    }

                    // The application is submitted before the store.
                    app.Submit(0, null);
                    store.Submit(0, null);
                    return true;
                }
                else
                    throw new ProviderException(string.Format("Application {0} already exists in the specified authorization store", applicationName));
            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to create application {0}.", applicationName), ex);
            }
        }

        /// <summary>
        /// Finds the application by scanning store.Applications and overwrites its description,
        /// version and ApplicationData. The name is left as stored. Returns true or throws, with
        /// every error wrapped in the update message.
        /// </summary>
        public override bool UpdateApplication(string applicationName, string applicationDescription, string applicationVersion, Dictionary<string, string> properties)
        {
            try
            {
                // This check runs on its own store. The scan below repeats the name comparison on
                // this method's store.
                if (ApplicationExists(applicationName))
                {
                    var az = new AzAuthorizationStoreClass();
                    var store = (IAzAuthorizationStore2)az;
                    store.Initialize(0, ConnectionString, null);
                    store.UpdateCache(null);

                    var apps = store.Applications;
                    if (apps != null)
                    {
                        foreach (IAzApplication2 app in apps)
                        {
                            // The application is found by scanning with a case-insensitive
                            // comparison. If no entry matches, control falls through to the "does
                            // not exist" error below.
                            if (app != null && app.Name.Equals(applicationName, StringComparison.OrdinalIgnoreCase))
                            {
                                app.Description = applicationDescription;
                                app.Version = applicationVersion;
                                // Unlike create, null or empty properties here clear any existing
                                // ApplicationData to an empty string.
                                if (properties != null && properties.Count > 0)
                                {
                                    var dict = new SerializableDictionary<string, string>();
                                    foreach (string key in properties.Keys)
                                        dict.Add(key, properties[key]);
                                    var serializer = new XmlSerializer(typeof(SerializableDictionary<string, string>));

                                    var ms = new MemoryStream();
                                    serializer.Serialize(ms, dict);
                                    ms.Seek(0, SeekOrigin.Begin);
                                    // The serialization is the same as in CreateApplication, so
                                    // the stored XML has the same shape on both paths.
                                    app.ApplicationData = Encoding.UTF8.GetString(ms.ToArray());
                                }
                                else
                                    app.ApplicationData = string.Empty;
                                app.Submit(0, null);
                                store.Submit(0, null);
                                return true;
                            }
                        }
                    }
                }
                // Reached when the application does not exist, or when the scan finds no match in
                // this store.
                throw new ProviderException(string.Format("Application {0} does not exist in the specified authorization store", applicationName));
            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to update application {0}.", applicationName), ex);
            }
        }

        /// <summary>
        /// Returns true or throws. The does-not-exist case is wrapped in the delete message, like
        /// every other error.
        /// </summary>
        public override bool DeleteApplication(string applicationName)
        {
            if (!_initialized)
                throw new ProviderException("Authorization Manager Provider was not initialized.");

            try
            {
                var az = new AzAuthorizationStoreClass();
                var store = (IAzAuthorizationStore2)az;
                store.Initialize(0, ConnectionString, null);
                store.UpdateCache(null);

                // ApplicationExists opens a separate store. The store opened above is the one that
                // deletes and submits.
                if (ApplicationExists(applicationName))
                {
                    // Only store.Submit is needed here because the application object itself is
                    // being removed.
                    store.DeleteApplication(applicationName, null);
                    store.Submit(0, null);
                    return true;
                }
                throw new ProviderException(string.Format("Application {0} does not exist in the specified authorization store", applicationName));
            }
            catch (System.Exception ex)
            {
                throw new ProviderException(string.Format("Unable to delete application {0}.", applicationName), ex);
            }
        }
        #endregion

        #region TASKS

        /// <summary>
        /// Returns true only for a plain task and false when no plain task has the name. It throws
        /// when the application is unknown, cannot be opened, or has no task collection. CreateTask
        /// needs false, while UpdateTask and DeleteTask need true.
        /// </summary>
        public override bool TaskExists(string applicationName, string taskName)
        {
            try
            {
                if (ApplicationExists(applicationName))
                {
                    var az = new AzAuthorizationStoreClass();
                    var store = (IAzAuthorizationStore2)az;
                    store.Initialize(0, ConnectionString, null);
                    store.UpdateCache(null);

                    var app = (IAzApplication2)store.OpenApplication(applicationName, null);
                    if (app != null)
                    {
                        var tasks = app.Tasks;
                        if (tasks != null)
                        {
                            foreach (IAzTask2 task in tasks)
                            {
                                // Only plain tasks count, not role definitions, so a role whose
                                // name matches taskName gives false. In that case CreateTask goes
                                // on to create an object with the same name.
                                if (task.IsRoleDefinition == 0 && task.Name.Equals(taskName, StringComparison.OrdinalIgnoreCase))
                                    return true;
                            }
                        }
                        else
                            throw new ProviderException(string.Format("Unable to open the task {0}", taskName));
                    }
                    else
                        throw new ProviderException(string.Format("Unable to open application {0}.", applicationName));
                }
                else
                    throw new ProviderException(string.Format("Application {0} is not defined in the specified authorization store", applicationName));

                return false;
            }
            catch (ProviderException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Errors that are not ProviderExceptions, such as a COM failure while reading task
                // names, get this wrapped message.
                throw new ProviderException(string.Format("Unable to verify whether task {0} exists in application {1} operations.", taskName, applicationName), ex);
            }
        }

        /// <summary>
        /// Lists plain tasks only, in store order. With getChildren false, each item carries empty
        /// OperationNames and TaskNames lists. With getChildren true, the lists hold the names
        /// AzMan keeps for the task's direct children, and nested tasks are not followed any
        /// further.
        /// </summary>
        public override List<AuthorizationTask> ListApplicationTasks(string applicationName, bool getChildren)
        {
            try
            {
                var list = new List<AuthorizationTask>();
                if (ApplicationExists(applicationName))
                {
                    var az = new AzAuthorizationStoreClass();
                    var store = (IAzAuthorizationStore2)az;
                    store.Initialize(0, ConnectionString, null);
                    store.UpdateCache(null);

                    var app = (IAzApplication2)store.OpenApplication(applicationName, null);
                    if (app != null)
                    {
                        var tasks = app.Tasks;
                        // An empty or null task collection leaves the list empty, and it is still
                        // returned.
                        if (tasks != null && tasks.Count > 0)
                        {
                            foreach (IAzTask2 task in tasks)
                            {
                                // Role-definition tasks share the AzMan task collection and are
                                // filtered out here.
                                if (task.IsRoleDefinition == 0)
                                {
                                    var taskItem = new AuthorizationTask
                                    {
                                        ApplicationName = applicationName,
                                        Description = task.Description,
                                        Name = task.Name,
                                        OperationNames = new List<string>(),
                                        TaskNames = new List<string>()
                                    };
                                    if (getChildren)
                                    {
                                        // Child operations and child tasks come back as object
                                        // arrays of names. They are copied only when getChildren
                                        // is set, and otherwise the lists stay empty rather than
                                        // null.
                                        var operationsObjects = (object[])task.Operations;
                                        if (operationsObjects != null && operationsObjects.Length > 0)
                                        {
                                            foreach (var obj in operationsObjects)
                                                taskItem.OperationNames.Add((string)obj);
                                        }
                                        object[] taskObjects = (object[])task.Tasks;
                                        if (taskObjects != null && taskObjects.Length > 0)
                                        {
                                            foreach (var obj in taskObjects)
                                                taskItem.TaskNames.Add((string)obj);
                                        }
                                    }
                                    list.Add(taskItem);
                                }
                            }
                        }
                        return list;
                    }
                    else
                        throw new ProviderException(string.Format("Unable to open application {0}.", applicationName));
                }

                throw new ProviderException(string.Format("Application {0} is not defined in the specified authorization store", applicationName));
            }
            catch (Exception ex)
            {
                // Every error here, including the unknown-application one above, is wrapped,
                // because no ProviderException clause comes first.
                throw new ProviderException(string.Format("Unable to list application {0} operations.", applicationName), ex);
            }
        }

        /// <summary>
        /// Creates a plain task with optional child operations and child tasks, all given by name.
        /// Returns true or throws. Refusals come through as unchanged ProviderExceptions, and other
        /// errors get the create message.
        /// </summary>
        public override bool CreateTask(string applicationName, string taskName, string taskDescription, List<string> taskNames, List<string> operationNames)
        {
            try
            {
                if (!TaskExists(applicationName, taskName))
                {
                    var az = new AzAuthorizationStoreClass();
                    var store = (IAzAuthorizationStore2)az;
                    store.Initialize(0, ConnectionString, null);
                    store.UpdateCache(null);

                    var app = (IAzApplication2)store.OpenApplication(applicationName, null);
                    if (app != null)
                    {
                        var task = (IAzTask2)app.CreateTask(taskName, null);
                        // A value of 0 marks a plain task. TaskExists, ListApplicationTasks and
                        // GetTask look only at tasks with this value.
                        task.IsRoleDefinition = 0;
                        task.Description = taskDescription;
                        if (operationNames != null && operationNames.Count > 0)
                        {
                            // Child names are passed to AzMan as given, and this method does not
                            // check that they exist. A null or empty list adds nothing.
                            foreach (string operationName in operationNames)
                                task.AddOperation(operationName, null);
                        }
                        if (taskNames != null && taskNames.Count > 0)
                        {
                            foreach (string childTaskName in taskNames)
                                task.AddTask(childTaskName, null);
                        }
                        // The task is submitted first, then the application and the store, in the
                        // same order as for operations.
                        task.Submit(0, null);
                        app.Submit(0, null);
                        store.Submit(0, null);
                        return true;
                    }
                    else
                        throw new ProviderException(string.Format("Unable to open application {0}", applicationName));
                }
                else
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
        /// Replaces a plain task's description and its whole set of child operations and child
        /// tasks. Returns true or throws. The name cannot change.
        /// </summary>
        public override bool UpdateTask(string applicationName, string taskName, string taskDescription, List<string> taskNames, List<string> operationNames)
        {
            try
            {
                if (TaskExists(applicationName, taskName))
                {
                    var az = new AzAuthorizationStoreClass();
                    var store = (IAzAuthorizationStore2)az;
                    store.Initialize(0, ConnectionString, null);
                    store.UpdateCache(null);

                    var app = (IAzApplication2)store.OpenApplication(applicationName, null);
                    if (app != null)
                    {
                        // The task is opened by the caller's spelling of the name. TaskExists
                        // above has confirmed that a plain task with that name exists.
                        var task = (IAzTask2)app.OpenTask(taskName, null);
                        task.Description = taskDescription;
                        // Existing children are cleared and then replaced by the lists given, so
                        // passing null or an empty list removes all children of that kind.
                        var operationsObjects = (object[])task.Operations;
                        if (operationsObjects != null && operationsObjects.Length > 0)
                        {
                            foreach (var obj in operationsObjects)
                                task.DeleteOperation((string)obj, null);
                        }
                        object[] taskObjects = (object[])task.Tasks;
                        if (taskObjects != null && taskObjects.Length > 0)
                        {
                            foreach (var obj in taskObjects)
                                task.DeleteTask((string)obj, null);
                        }
                        if (operationNames != null && operationNames.Count > 0)
                        {
                            foreach (string operationName in operationNames)
                                task.AddOperation(operationName, null);
                        }
                        if (taskNames != null && taskNames.Count > 0)
                        {
                            foreach (string childTaskName in taskNames)
                                task.AddTask(childTaskName, null);
                        }
                        task.Submit(0, null);
                        app.Submit(0, null);
                        store.Submit(0, null);
                        return true;
                    }
                    else
                        throw new ProviderException(string.Format("Unable to open application {0}", applicationName));
                }
                else
                    throw new ProviderException(string.Format("Task {0} is already defined in the specified application.", taskName));
            }
            catch (ProviderException)
            {
                throw;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw new ProviderException("Possible loop or other Authorization Management failure detected. Unable to update task.", ex);
            }

            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to update task {0} in application {1}.", taskName, applicationName), ex);
            }
        }
        /// <summary>
        /// Removes a plain task by name. A role's definition task cannot be removed this way,
        /// because TaskExists ignores tasks flagged as role definitions. Returns true or throws,
        /// with every error wrapped in the delete message.
        /// </summary>
        public override bool DeleteTask(string applicationName, string taskName)
        {
            try
            {
                if (TaskExists(applicationName, taskName))
                {
                    var az = new AzAuthorizationStoreClass();
                    var store = (IAzAuthorizationStore2)az;
                    store.Initialize(0, ConnectionString, null);
                    store.UpdateCache(null);

                    var app = (IAzApplication2)store.OpenApplication(applicationName, null);
                    if (app != null)
                    {
                        // The task is deleted through the application, and then the application
                        // and store are submitted. Other tasks or roles that name this task as a
                        // child are not touched here.
                        app.DeleteTask(taskName, null);
                        app.Submit(0, null);
                        store.Submit(0, null);
                        return true;
                    }
                    else
                        throw new ProviderException(string.Format("Unable to open application {0}", applicationName));
                }
                else
                    throw new ProviderException(string.Format("Operation {0} is not defined in the specified application.", taskName));
            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to delete task {0} in application {1}.", taskName, applicationName), ex);
            }
        }
        /// <summary>
        /// Reads one plain task. Unlike UpdateTask and DeleteTask, it opens the task directly after
        /// ApplicationExists instead of calling TaskExists, and it refuses a role-definition task
        /// with a ProviderException.
        /// </summary>
        public override AuthorizationTask GetTask(string applicationName, string taskName, bool getChildren)
        {
            try
            {
                if (ApplicationExists(applicationName))
                {
                    var az = new AzAuthorizationStoreClass();
                    var store = (IAzAuthorizationStore2)az;
                    store.Initialize(0, ConnectionString, null);
                    store.UpdateCache(null);

                    var app = (IAzApplication2)store.OpenApplication(applicationName, null);
                    if (app != null)
                    {
                        // OpenTask receives the caller's name. The null check and the flag test
                        // below decide whether the result counts as a task.
                        var task = (IAzTask2)app.OpenTask(taskName, null);
                        // A role-definition task with this name is refused, so GetTask returns
                        // plain tasks only.
                        if (task != null && task.IsRoleDefinition == 0)
                        {
                            var item = new AuthorizationTask
                            {
                                ApplicationName = applicationName,
                                Description = task.Description,
                                Name = task.Name,
                                OperationNames = new List<string>(),
                                TaskNames = new List<string>()
                            };
                            if (getChildren)
                            {
                                var operationsObjects = (object[])task.Operations;
                                if (operationsObjects != null && operationsObjects.Length > 0)
                                {
                                    foreach (var obj in operationsObjects)
                                        item.OperationNames.Add((string)obj);
                                }

                                object[] taskObjects = (object[])task.Tasks;
                                if (taskObjects != null && taskObjects.Length > 0)
                                {
                                    foreach (var obj in taskObjects)
                                        item.TaskNames.Add((string)obj);
                                }
                            }
                            // Returned items always have non-null child lists, which are filled
                            // only when getChildren is true.
                            return item;
                        }
                        else
                            throw new ProviderException(string.Format("Selected item {0} is null or is a role definition, not a task.", taskName));
                    }
                    else
                        throw new ProviderException(string.Format("Unable to open application {0}.", applicationName));
                }
                else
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

        #endregion

        #region ROLES

        /// <summary>
        /// Returns true when the name belongs to a role-definition task and false when no task has
        /// the name. It throws a ProviderException when a plain task has the name. The lookup runs
        /// over app.Tasks, so an AzMan role with no matching definition task is not found.
        /// </summary>
        public override bool RoleExists(string applicationName, string roleName)
        {
            try
            {
                if (ApplicationExists(applicationName))
                {
                    var az = new AzAuthorizationStoreClass();
                    var store = (IAzAuthorizationStore2)az;
                    store.Initialize(0, ConnectionString, null);
                    store.UpdateCache(null);

                    var app = (IAzApplication2)store.OpenApplication(applicationName, null);
                    if (app != null)
                    {
                        // Roles are found among the application's tasks by their role-definition
                        // flag, not through the AzMan role collection.
                        var roles = app.Tasks;
                        foreach (IAzTask2 role in roles)
                        {
                            // Name matching is case-insensitive across all tasks. A plain task
                            // with the same name is reported as an error rather than as false, so
                            // callers such as CreateRole refuse to reuse the name.
                            if (role.Name.Equals(roleName, StringComparison.OrdinalIgnoreCase))
                            {
                                // Only a value of exactly 1 counts as a role here, while GetRole
                                // accepts any non-zero value. Tasks written by this provider hold
                                // either 0 or 1.
                                if (role.IsRoleDefinition == 1)
                                    return true;
                                else
                                    throw new ProviderException(string.Format("Role names must not be the same as Task names. Task {0} is already defined.", roleName));
                            }
                        }
                        return false;
                    }
                    else
                        throw new ProviderException(string.Format("Unable to open application {0}.", applicationName));
                }
                else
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
        /// Lists role-definition tasks whose flag is exactly 1 as AuthorizationRole items, and with
        /// getChildren the children are split by their own flag. For example, a role Admin with the
        /// children Editor (a role definition) and Publish (a plain task) gives TaskNames [Publish]
        /// and RoleNames [Editor]. Its operations go into OperationNames.
        /// </summary>
        public override List<AuthorizationRole> ListApplicationRoles(string applicationName, bool getChildren)
        {
            try
            {
                var list = new List<AuthorizationRole>();
                if (ApplicationExists(applicationName))
                {
                    var az = new AzAuthorizationStoreClass();
                    var store = (IAzAuthorizationStore2)az;
                    store.Initialize(0, ConnectionString, null);
                    store.UpdateCache(null);

                    var app = (IAzApplication2)store.OpenApplication(applicationName, null);
                    if (app != null)
                    {
                        var roles = app.Tasks;
                        // An empty task collection gives an empty list rather than an error.
                        if (roles != null && roles.Count > 0)
                        {
                            foreach (IAzTask2 role in roles)
                            {
                                if (role.IsRoleDefinition == 1)
                                {
                                    var item = new AuthorizationRole
                                    {
                                        ApplicationName = applicationName,
                                        Description = role.Description,
                                        Name = role.Name,
                                        OperationNames = new List<string>(),
                                        TaskNames = new List<string>(),
                                        RoleNames = new List<string>()
                                    };
                                    if (getChildren)
                                    {
                                        var operationsObjects = (object[])role.Operations;
                                        if (operationsObjects != null && operationsObjects.Length > 0)
                                        {
                                            foreach (var obj in operationsObjects)
                                                item.OperationNames.Add((string)obj);
                                        }
                                        var taskObjects = (object[])role.Tasks;
                                        if (taskObjects != null && taskObjects.Length > 0)
                                        {
                                            foreach (var obj in taskObjects)
                                            {
                                                // Each child name is opened to read its flag. A flag
                                                // of 0 means a plain task and anything else means a
                                                // nested role. A child name that cannot be opened
                                                // makes the whole listing fail.
                                                var childTask = app.OpenTask((string)obj, null);
                                                if (childTask.IsRoleDefinition == 0)
                                                    item.TaskNames.Add((string)obj);
                                                else
                                                    item.RoleNames.Add((string)obj);
                                            }
                                        }
                                    }
                                    list.Add(item);
                                }
                            }
                        }
                        return list;
                    }
                    else
                        throw new ProviderException(string.Format("Unable to open application {0}.", applicationName));
                }

                throw new ProviderException(string.Format("Application {0} is not defined in the specified authorization store", applicationName));
            }
            catch (Exception ex)
            {
                // All errors reach the caller wrapped in this message, since no ProviderException
                // clause comes first.
                throw new ProviderException(string.Format("Unable to list application {0} operations.", applicationName), ex);
            }
        }

        /// <summary>
        /// Creates a role from a name, a description and three optional child lists. Returns true
        /// or throws. ProviderExceptions pass through unchanged, including the one RoleExists
        /// raises when a task already has the name.
        /// </summary>
        public override bool CreateRole(string applicationName, string roleName, string roleDescription, List<string> roleNames, List<string> taskNames, List<string> operationNames)
        {
            try
            {
                // RoleExists throws when a plain task already has this name. Because a role's
                // definition task shares the role's name, a role can never reuse a task name.
                if (!RoleExists(applicationName, roleName))
                {
                    var az = new AzAuthorizationStoreClass();
                    var store = (IAzAuthorizationStore2)az;
                    store.Initialize(0, ConnectionString, null);
                    store.UpdateCache(null);

                    var app = (IAzApplication2)store.OpenApplication(applicationName, null);
                    if (app != null)
                    {
                        // A role is stored as two AzMan objects with the same name. The first is a
                        // task flagged IsRoleDefinition = 1 that holds the child operations, tasks
                        // and roles. The second is an AzMan role that points at that task.
                        // RoleExists, GetRole, UpdateRole and DeleteRole all rely on this pairing.
                        IAzTask2 task = (IAzTask2)app.CreateTask(roleName, null);
                        task.IsRoleDefinition = 1;
                        task.Description = roleDescription;
                        if (operationNames != null && operationNames.Count > 0)
                        {
                            foreach (string operationName in operationNames)
                                task.AddOperation(operationName, null);
                        }
                        if (taskNames != null && taskNames.Count > 0)
                        {
                            foreach (string childTaskName in taskNames)
                                task.AddTask(childTaskName, null);
                        }
                        // Child roles are attached with AddTask because each role's permissions
                        // sit on its definition task of the same name. Nesting that task brings in
                        // the child role's operations and tasks.
                        if (roleNames != null && roleNames.Count > 0)
                        {
                            foreach (string childRoleName in roleNames)
                                task.AddTask(childRoleName, null);
                        }
                        // The role-definition task is submitted before the AzMan role is created
                        // so that role.AddTask can refer to it by name.
                        task.Submit(0, null);

                        IAzRole role = app.CreateRole(roleName, null);
                        // The AzMan role links only to its own definition task. All permissions
                        // live on that task, not on the role.
                        role.AddTask(roleName, null);
                        role.Submit(0, null);

                        // The role's own Submit writes the role. The application and store Submits
                        // that follow complete the write, in the same order as the other create
                        // methods.
                        app.Submit(0, null);
                        store.Submit(0, null);
                        return true;
                    }
                    else
                        throw new ProviderException(string.Format("Unable to open application {0}", applicationName));
                }
                else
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
        /// Replaces a role's description and child lists on its definition task, and copies the
        /// description to the AzMan role. Returns true or throws. The role's link to its own
        /// definition task is left as it is.
        /// </summary>
        public override bool UpdateRole(string applicationName, string roleName, string roleDescription, List<string> roleNames, List<string> taskNames, List<string> operationNames)
        {
            try
            {
                // RoleExists throws when a plain task has this name, and that refusal passes
                // through unchanged.
                if (RoleExists(applicationName, roleName))
                {
                    var az = new AzAuthorizationStoreClass();
                    var store = (IAzAuthorizationStore2)az;
                    store.Initialize(0, ConnectionString, null);
                    store.UpdateCache(null);

                    var app = (IAzApplication2)store.OpenApplication(applicationName, null);
                    if (app != null)
                    {
                        // The definition task has the same name as the role, so opening a task by
                        // roleName reaches the object that holds the permissions.
                        var task = (IAzTask2)app.OpenTask(roleName, null);
                        task.Description = roleDescription;
                        var operationsObjects = (object[])task.Operations;
                        if (operationsObjects != null && operationsObjects.Length > 0)
                        {
                            foreach (var obj in operationsObjects)
                                task.DeleteOperation((string)obj, null);
                        }
                        var taskObjects = (object[])task.Tasks;
                        if (taskObjects != null && taskObjects.Length > 0)
                        {
                            // The definition task's child list is cleared and rebuilt from the
                            // arguments. Any child equal to the role's own name is kept instead of
                            // deleted. The comparison is ordinal and case-sensitive.
                            foreach (string childName in taskObjects)
                                if (!childName.Equals(roleName))
                                    task.DeleteTask(childName, null);
                        }
                        // New children are added only after all the old ones are removed. Passing
                        // the same lists again rebuilds the same set, and a null list leaves the
                        // role with no children of that kind.
                        if (operationNames != null && operationNames.Count > 0)
                        {
                            foreach (string operationName in operationNames)
                                task.AddOperation(operationName, null);
                        }
                        if (taskNames != null && taskNames.Count > 0)
                        {
                            foreach (string childTaskName in taskNames)
                                task.AddTask(childTaskName, null);
                        }
                        if (roleNames != null && roleNames.Count > 0)
                        {
                            foreach (string childRoleName in roleNames)
                                task.AddTask(childRoleName, null);
                        }
                        // The definition task is submitted first, then the AzMan role is reopened
                        // so its description stays in line with the task's description.
                        task.Submit(0, null);
                        // OpenRole returns the AzMan role of the pair. Only its description
                        // changes, and its link to the definition task stays.
                        var role = app.OpenRole(roleName, null);
                        role.Description = roleDescription;
                        role.Submit(0, null);
                        app.Submit(0, null);
                        store.Submit(0, null);
                        return true;
                    }
                    else
                        throw new ProviderException(string.Format("Unable to open application {0}", applicationName));
                }
                else
                    throw new ProviderException(string.Format("Role {0} is already defined in the specified application.", roleName));
            }
            catch (ProviderException)
            {
                throw;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // COM errors get the loop message here as well, and this clause has to come before
                // the general Exception clause.
                throw new ProviderException("Possible loop or other Authorization Management failure detected. Unable to update role.", ex);
            }

            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to update role {0} in application {1}.", roleName, applicationName), ex);
            }
        }
        /// <summary>
        /// Removes both objects of a role pair. Returns true or throws. Every error, including
        /// RoleExists' refusal for a task name, is wrapped in the delete message. Users assigned to
        /// the role lose it when the role is removed.
        /// </summary>
        public override bool DeleteRole(string applicationName, string roleName)
        {
            try
            {
                if (RoleExists(applicationName, roleName))
                {
                    var az = new AzAuthorizationStoreClass();
                    var store = (IAzAuthorizationStore2)az;
                    store.Initialize(0, ConnectionString, null);
                    store.UpdateCache(null);

                    var app = (IAzApplication2)store.OpenApplication(applicationName, null);
                    if (app != null)
                    {
                        // The AzMan role is deleted before its definition task of the same name,
                        // because the role refers to that task.
                        app.DeleteRole(roleName, null);
                        app.DeleteTask(roleName, null);
                        app.Submit(0, null);
                        store.Submit(0, null);
                        return true;
                    }
                    else
                        throw new ProviderException(string.Format("Unable to open application {0}", applicationName));
                }
                else
                    throw new ProviderException(string.Format("Role {0} is not defined in the specified application.", roleName));
            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to delete role {0} in application {1}.", roleName, applicationName), ex);
            }
        }
        /// <summary>
        /// Reads one role through its definition task and returns an AuthorizationRole with the
        /// same split of children as ListApplicationRoles. ListUserApplicationRoles calls this once
        /// for each role a user holds. Refusals pass through unchanged, and other errors get the
        /// get-role message.
        /// </summary>
        public override AuthorizationRole GetRole(string applicationName, string roleName, bool getChildren)
        {
            try
            {
                if (ApplicationExists(applicationName))
                {
                    var az = new AzAuthorizationStoreClass();
                    var store = (IAzAuthorizationStore2)az;
                    store.Initialize(0, ConnectionString, null);
                    store.UpdateCache(null);

                    var app = (IAzApplication2)store.OpenApplication(applicationName, null);
                    if (app != null)
                    {
                        var task = (IAzTask2)app.OpenTask(roleName, null);
                        // Any non-zero flag is treated as a role. TaskExists, by contrast, accepts
                        // only 0 as a plain task.
                        if (task != null && task.IsRoleDefinition != 0)
                        {
                            var item = new AuthorizationRole
                            {
                                ApplicationName = applicationName,
                                Description = task.Description,
                                Name = task.Name,
                                OperationNames = new List<string>(),
                                TaskNames = new List<string>(),
                                RoleNames = new List<string>()
                            };
                            if (getChildren)
                            {
                                var operationsObjects = (object[])task.Operations;
                                if (operationsObjects != null && operationsObjects.Length > 0)
                                {
                                    foreach (var obj in operationsObjects)
                                        item.OperationNames.Add((string)obj);
                                }
                                var taskObjects = (object[])task.Tasks;
                                if (taskObjects != null && taskObjects.Length > 0)
                                {
                                    foreach (var obj in taskObjects)
                                    {
                                        // Each child is opened so it can be sorted by its flag, so
                                        // a role with two children makes two extra opens on top of
                                        // its own.
                                        var childTask = app.OpenTask((string)obj, null);
                                        if (childTask.IsRoleDefinition == 0)
                                            item.TaskNames.Add((string)obj);
                                        else
                                            item.RoleNames.Add((string)obj);
                                    }
                                }
                            }
                            return item;
                        }
                        else
                            throw new ProviderException(string.Format("Selected item {0} is null or is a role definition, not a task.", roleName));
                    }
                    else
                        throw new ProviderException(string.Format("Unable to open application {0}.", applicationName));
                }
                else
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

        #endregion

        #region USERS AND ROLES

        // What we are really doing here is confusing!  Remember:
        //   Azman Roles == Extranet Tasks and Extranet Roles
        //   Azman Tasks == Extranet Operations and Extranet Tasks
        //   Azman Operations == Extranet Operations

        public override List<AuthorizationRole> ListUserApplicationRoles(string userName, string applicationName, bool getChildren)
        {
            // These checks run before the try block, so their ProviderExceptions reach the caller
            // without the "Unable to get user roles" wrapper.
            if (!_initialized)
                throw new ProviderException("Extranet Authorization Management Provider is not initialized.");

            if (string.IsNullOrEmpty(userName))
                throw new ProviderException("User Name may not be NULL or empty.");
            // User and role names may not contain commas. The same rule is applied in every method
            // that takes these names.
            if (userName.IndexOf(',') != -1)
                throw new ProviderException("User Name may not contain commas.");

            // The user must exist in the membership store, because its ProviderUserKey is the SID
            // that AzMan works with.
            var membershipUser = Membership.GetUser(userName);
            if (membershipUser == null)
                throw new ProviderException(string.Format("User {0} does not exist in the membership data store.", userName));

            var list = new List<AuthorizationRole>();
            try
            {
                if (ApplicationExists(applicationName))
                {
                    var az = new AzAuthorizationStoreClass();
                    var store = (IAzAuthorizationStore2)az;
                    store.Initialize(0, ConnectionString, null);
                    store.UpdateCache(null);

                    var app = (IAzApplication2)store.OpenApplication(applicationName, null);
                    if (app != null)
                    {
                        // The membership provider user key is passed as a string SID, so the
                        // membership store must hand out keys whose ToString form is a SID. The
                        // literal 1 and the null are passed through to the AzMan call as they
                        // stand.
                        var context = (IAzClientContext2)app.InitializeClientContextFromStringSid(membershipUser.ProviderUserKey.ToString(), 1, null);
                        if (context == null)
                            throw new ProviderException("Unable to initialize user context.");

                        // GetRoles with an empty scope returns the names of the AzMan roles this
                        // user belongs to at application level. Each name is then loaded through
                        // GetRole, which opens its own store for every role.
                        var objRoles = (object[])context.GetRoles(string.Empty);
                        if (objRoles != null && objRoles.Length > 0)
                        {
                            // Role names from GetRoles are cast to string one at a time. Each
                            // GetRole call checks the application again and opens its own store,
                            // so a user with three roles causes six more store openings.
                            foreach (string currentRoleName in objRoles)
                                list.Add(GetRole(applicationName, currentRoleName, getChildren));
                        }

                        return list;
                    }
                    else
                        throw new ProviderException(string.Format("Unable to open application {0}.", applicationName));
                }

                throw new ProviderException(string.Format("Application {0} is not defined in the authorization store.", applicationName));
            }
            catch (Exception ex)
            {
                // There is no ProviderException clause, so refusals from GetRole or from the
                // application checks also come back wrapped in this message.
                throw new ProviderException("Unable to get user roles.", ex);
            }
        }

        /// <summary>
        /// Makes the user's application-level roles equal to roleNames by removing the old
        /// memberships and adding the given ones. Returns true or throws. Refusals from the name
        /// checks before the try block reach the caller unwrapped.
        /// </summary>
        public override bool SetUserApplicationRoles(string userName, string applicationName, List<string> roleNames)
        {
            if (!_initialized)
                throw new ProviderException("Extranet Authorization Management Provider is not initialized.");

            if (string.IsNullOrEmpty(userName))
                throw new ProviderException("User Name may not be NULL or empty.");
            if (userName.IndexOf(',') != -1)
                throw new ProviderException("User Name may not contain commas.");

            var membershipUser = Membership.GetUser(userName);
            if (membershipUser == null)
                throw new ProviderException(string.Format("User {0} does not exist in the membership data store.", userName));

            // Every requested role is checked before anything changes, so a bad name or a missing
            // role leaves the user's membership untouched. A null roleNames list fails here with
            // an exception that is not a ProviderException.
            foreach (string roleName in roleNames)
            {
                if (string.IsNullOrEmpty(roleName))
                    throw new ProviderException("Role Name may not be NULL or empty.");
                if (roleName.IndexOf(',') != -1)
                    throw new ProviderException("Role Name may not contain commas.");
                // RoleExists runs once for each name and opens two stores each time, all before
                // any membership changes. A name used by a plain task is refused by RoleExists
                // itself.
                if (!(RoleExists(applicationName, roleName)))
                    throw new ProviderException(string.Format("Role {0} does not exist in the authorization data store.", roleName));
            }

            try
            {
                if (ApplicationExists(applicationName))
                {
                    var az = new AzAuthorizationStoreClass();
                    var store = (IAzAuthorizationStore2)az;
                    store.Initialize(0, ConnectionString, null);
                    store.UpdateCache(null);

                    var app = (IAzApplication2)store.OpenApplication(applicationName, null);
                    if (app != null)
                    {
                        // A new client context is built from the same SID string as in
                        // ListUserApplicationRoles, so both methods see the same memberships.
                        var context = (IAzClientContext2)app.InitializeClientContextFromStringSid(membershipUser.ProviderUserKey.ToString(), 1, null);
                        if (context == null)
                            throw new ProviderException("Unable to initialize user context.");

                        // The current membership is cleared before the requested set is added. The
                        // result replaces the user's roles rather than merging with them. An empty
                        // roleNames list therefore removes the user from every role.
                        var objRoles = (object[])context.GetRoles(string.Empty);
                        if (objRoles != null && objRoles.Length > 0)
                        {
                            foreach (string currentRoleName in objRoles)
                            {
                                // Roles are opened by the names that GetRoles returned.
                                var azRole = app.OpenRole(currentRoleName, null);
                                // Members are stored as SID strings. The same ProviderUserKey
                                // string used to build the context is used to remove the member.
                                azRole.DeleteMember(membershipUser.ProviderUserKey.ToString(), null);
                                // Each role is submitted as soon as it changes, and the
                                // application and store are never submitted in this method. If a
                                // later step fails, the roles already submitted stay changed. The
                                // user can be left with none of the old roles and only some of the
                                // new ones.
                                azRole.Submit(0, null);
                            }
                        }

                        // The new roles are added by name, in list order, and each one is
                        // submitted at once, like the removals above.
                        foreach (string roleName in roleNames)
                        {
                            var azRole = app.OpenRole(roleName, null);
                            azRole.AddMember(membershipUser.ProviderUserKey.ToString(), null);
                            azRole.Submit(0, null);
                        }

                        return true;
                    }
                    else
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
                // Only exceptions that are not ProviderExceptions get this message. The
                // application and context refusals pass through unchanged.
                throw new ProviderException("Unable to add users to roles", ex);
            }
        }

        /// <summary>
        /// Returns the membership users of one AzMan role, in the order the role lists its members.
        /// The role is opened directly as an AzMan role, so its members are those added by
        /// SetUserApplicationRoles and SetApplicationRoleUsers. Returns the list or throws.
        /// </summary>
        public override List<ExtranetMembershipUser> ListApplicationRoleUsers(string roleName, string applicationName)
        {
            try
            {
                // These checks sit inside the try block, and the ProviderException clause passes
                // them on unwrapped.
                if (!_initialized)
                    throw new ProviderException("Extranet Authorization Management Provider is not initialized.");

                if (string.IsNullOrEmpty(roleName))
                    throw new ProviderException("Role Name may not be NULL or empty.");
                if (roleName.IndexOf(',') != -1)
                    throw new ProviderException("Role Name may not contain commas.");

                var list = new List<ExtranetMembershipUser>();
                if (ApplicationExists(applicationName))
                {
                    var az = new AzAuthorizationStoreClass();
                    var store = (IAzAuthorizationStore2)az;
                    store.Initialize(0, ConnectionString, null);
                    store.UpdateCache(null);

                    var app = (IAzApplication2)store.OpenApplication(applicationName, null);
                    if (app != null)
                    {
                        // OpenRole reaches the AzMan role, not the definition task that holds the
                        // permissions, because membership is kept on the role.
                        var role = app.OpenRole(roleName, null);
                        if (role != null)
                        {
                            // Members come back as SID strings and are mapped to membership users
                            // by SecurityIdentifier. The cast requires the membership provider to
                            // return ExtranetMembershipUser. A SID with no membership record adds
                            // a null entry to the list.
                            var objMembers = (object[])role.Members;
                            foreach (var objMember in objMembers)
                                list.Add((ExtranetMembershipUser)Membership.GetUser(new SecurityIdentifier(objMember.ToString())));

                            return list;
                        }
                        throw new ProviderException(string.Format("Role {0} cannot be opened from the authorization data store.", roleName));
                    }
                    else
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
                throw new ProviderException("Unable to get Users in Role", ex);
            }
        }

        /// <summary>
        /// Replaces a role's members with the users named in userNames. Returns true or throws.
        /// Unlike in SetUserApplicationRoles, the user names are not checked for being empty or
        /// containing commas.
        /// </summary>
        public override bool SetApplicationRoleUsers(string roleName, string applicationName, List<string> userNames)
        {
            try
            {
                if (!_initialized)
                    throw new ProviderException("Extranet Authorization Management Provider is not initialized.");

                if (string.IsNullOrEmpty(roleName))
                    throw new ProviderException("Role Name may not be NULL or empty.");
                if (roleName.IndexOf(',') != -1)
                    throw new ProviderException("Role Name may not contain commas.");

                if (ApplicationExists(applicationName))
                {
                    var az = new AzAuthorizationStoreClass();
                    var store = (IAzAuthorizationStore2)az;
                    store.Initialize(0, ConnectionString, null);
                    store.UpdateCache(null);

                    var app = (IAzApplication2)store.OpenApplication(applicationName, null);
                    if (app != null)
                    {
                        var role = app.OpenRole(roleName, null);
                        if (role != null)
                        {
                            // All existing members are removed before the new list is added, so
                            // the call replaces the role's membership. Everything is written by
                            // the single role Submit below.
                            foreach (string memberSid in ((object[])role.Members))
                                role.DeleteMember(memberSid, null);

                            // A null userNames list throws here, after the members were removed in
                            // memory but before the Submit below, so the stored role keeps its old
                            // members.
                            foreach (string userName in userNames)
                            {
                                MembershipUser membershipUser = Membership.GetUser(userName);
                                // User names with no membership record are skipped without any
                                // error. The role can end up with fewer members than were asked
                                // for.
                                if (membershipUser != null)
                                {
                                    // The key is turned into a SID string in the same way as in
                                    // SetUserApplicationRoles, so both methods store identical
                                    // member strings.
                                    string sid = membershipUser.ProviderUserKey.ToString();
                                    role.AddMember(sid, null);
                                }
                            }

                            // Only the role is submitted here, not the application or the store.
                            role.Submit(0, null);

                            return true;
                        }
                        throw new ProviderException(string.Format("Role {0} cannot be opened from the authorization data store.", roleName));
                    }
                    else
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


        /// <summary>
        /// Returns a new connection that is not yet open. Callers open it and dispose of it inside
        /// their own using blocks.
        /// </summary>
        public SqlConnection GetSqlConnection()
        {
            // The token cache database is reached through this fixed connection string with
            // Windows authentication, separate from the AzMan store string in ConnectionString.
            string connectionString = "Server=sqldev.example\\apps;Database=IdentityDB112;Trusted_Connection=True;MultipleActiveResultSets=true";
            return new SqlConnection(connectionString);
        }

        /// <summary>
        /// Returns the cached token for the reservation. When the cache has none, it fetches a new
        /// token and caches it.
        /// </summary>
        public string retriveToken(Reservation reservation)
        {
            using (SqlConnection cn = GetSqlConnection())
            {
                var cmdText = "sp_GetToken";
                // The procedure is called by name with CommandType.StoredProcedure, so the
                // parameters below are bound by their names.
                SqlCommand cmd = new SqlCommand(cmdText, cn);
                cmd.CommandType = CommandType.StoredProcedure;
                // The token is cached per client id and user name, the same pair that InsertToken
                // writes.
                SqlParameter param = cmd.Parameters.Add("@ClientId", SqlDbType.Int);
                param.Value = reservation.Id;
                param = cmd.Parameters.Add("@UserName", SqlDbType.NVarChar);
                param.Value = reservation.Name;
                cn.Open();
                string token = String.Empty;

                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    // The token is taken from the second column, index 1, of the last row returned. An
                    // empty result means nothing is cached, so a new token is requested and stored.
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            // GetString throws if that column holds NULL in any returned row.
                            token = reader.GetString(1);
                        }
                    }
                    else
                    {
                        token = GetAuthToken(reservation);
                        // The token is fetched and inserted while the lookup connection is still open.
                        // InsertToken uses its own connection, and no expiry is checked by this code.
                        InsertToken(reservation, token);
                    }
                }
                cn.Close();
                return token;
            }
        }

        /// <summary>
        /// Stores the reservation's id, name and secret together with the token through a stored
        /// procedure, on a new connection of its own.
        /// </summary>
        public void InsertToken(Reservation reservation, string token)
        {
            using (SqlConnection cn = GetSqlConnection())
            {
                var cmdText = "sp_InsertToken";
                SqlCommand cmd = new SqlCommand(cmdText, cn);
                cmd.CommandType = CommandType.StoredProcedure;
                SqlParameter param = cmd.Parameters.Add("@ClientId", SqlDbType.Int);
                param.Value = reservation.Id;
                param = cmd.Parameters.Add("@UserName", SqlDbType.NVarChar);
                param.Value = reservation.Name;
                param = cmd.Parameters.Add("@ClientSecret", SqlDbType.NVarChar);
                param.Value = reservation.StartLocation;
                param = cmd.Parameters.Add("@Token", SqlDbType.NVarChar);
                param.Value = token;
                cn.Open();
                // The stored procedure also receives the client secret alongside the token. The
                // affected-row count is not checked.
                cmd.ExecuteNonQuery();
                cn.Close();
            }
        }

        /// <summary>
        /// Requests a new token from the authentication endpoint and returns it as a string. Any
        /// failure, whether an error status or a response that is not a JSON object, throws to the
        /// caller, because nothing here catches it.
        /// </summary>
        public string GetAuthToken(Reservation reservation)
        {
            // The whole reservation is posted as JSON: Id, Name and StartLocation.
            var content = new StringContent(JsonConvert.SerializeObject(reservation), Encoding.UTF8, "application/json");
            string resString = string.Empty;
            using (var httpClient = new HttpClient())
            {
                // Blocking on .Result makes this call synchronous. An error status throws before the
                // body is parsed.
                var response = httpClient.PostAsync("http://localhost:8888/api/Auth/authenticate", content).Result;
                response.EnsureSuccessStatusCode();
                // The body is read as text and then parsed, and resString is reused to hold the
                // final token.
                resString = response.Content.ReadAsStringAsync().Result;
                // DeserializeObject without a target type builds a JToken tree, so a JSON object
                // comes back as a JObject whose Last is its final property.
                var json = (JToken)JsonConvert.DeserializeObject(resString);
                // The token is taken as the value of the last property of the top-level JSON
                // object. For a body such as {"user":"x","token":"abc"}, the result is "abc", so
                // the property order in the response matters.
                resString = ((JProperty)json.Last).Value.ToString();
            }
            return resString;
        }
    }
}
