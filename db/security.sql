-- The security store (stands where the SQL Server database behind connection "AspNetSQLProvider" stood):
-- applications, their operations, tasks and roles, role assignments, CALLANIA users and their QUAVETEC
-- (SSO) matching, e-mail PINs, manual match requests and the message log; one function per stored
-- procedure the library calls through DataAccessHandler.DBManager (SELECT * FROM name(p => @p, ...)).
-- Table columns are named apart from the procedures' parameter names, so that inside the SQL functions
-- a name is never both a column and a parameter. User names and e-mails compare without case, as the
-- SQL Server collation did.

CREATE TABLE applications (
    app_id   serial PRIMARY KEY,
    app_name text NOT NULL UNIQUE,
    app_desc text NOT NULL DEFAULT ''
);
CREATE TABLE operations (
    op_id     serial PRIMARY KEY,
    app_id    int NOT NULL REFERENCES applications ON DELETE CASCADE,
    op_name   text NOT NULL,
    op_desc   text NOT NULL DEFAULT '',
    op_number int NOT NULL,
    UNIQUE (app_id, op_name)
);
CREATE TABLE tasks (
    task_id   serial PRIMARY KEY,
    app_id    int NOT NULL REFERENCES applications ON DELETE CASCADE,
    task_name text NOT NULL,
    task_desc text NOT NULL DEFAULT '',
    UNIQUE (app_id, task_name)
);
CREATE TABLE task_operations (
    task_id int NOT NULL REFERENCES tasks ON DELETE CASCADE,
    op_id   int NOT NULL REFERENCES operations ON DELETE CASCADE,
    PRIMARY KEY (task_id, op_id)
);
CREATE TABLE roles (
    role_id   serial PRIMARY KEY,
    app_id    int NOT NULL REFERENCES applications ON DELETE CASCADE,
    role_name text NOT NULL,
    role_desc text NOT NULL DEFAULT '',
    UNIQUE (app_id, role_name)
);
-- A role holds tasks (op_id null: the task with all its operations) and task/operation pairs.
CREATE TABLE role_links (
    role_id int NOT NULL REFERENCES roles ON DELETE CASCADE,
    task_id int NOT NULL REFERENCES tasks ON DELETE CASCADE,
    op_id   int REFERENCES operations ON DELETE CASCADE
);
CREATE UNIQUE INDEX role_links_unique ON role_links (role_id, task_id, coalesce(op_id, 0));
CREATE TABLE user_roles (
    user_name text NOT NULL,
    role_id   int NOT NULL REFERENCES roles ON DELETE CASCADE,
    PRIMARY KEY (user_name, role_id)
);
CREATE TABLE user_activity (
    app_id        int NOT NULL REFERENCES applications ON DELETE CASCADE,
    user_name     text NOT NULL,
    last_activity timestamp NOT NULL DEFAULT now(),
    PRIMARY KEY (app_id, user_name)
);
CREATE TABLE log_messages (
    log_id    serial PRIMARY KEY,
    log_text  text,
    logged_at timestamp NOT NULL DEFAULT now()
);
CREATE TABLE matching_types (
    mt_id     int PRIMARY KEY,
    mt_status text NOT NULL
);
INSERT INTO matching_types VALUES (0, 'Not Matched'), (1, 'Auto Matched'), (2, 'Manually Matched'), (3, 'Merged');
CREATE TABLE callania_users (
    user_no     serial UNIQUE,
    user_sid    uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    user_id     text NOT NULL,            -- the CALLANIA user name
    person_id   text,
    mail        text,
    fname       text,
    lname       text,
    q_number    text,                     -- QUAVETEC number, the SSO's OAKS id
    q_username  text,
    user_type   text NOT NULL DEFAULT 'DomainUser',
    active      boolean NOT NULL DEFAULT true,
    mt_id       int REFERENCES matching_types,
    sf_user     text,
    merge_from  int,
    auth_status text,
    last_login  timestamp,
    q_created   timestamp,
    q_updated   timestamp,
    ins_by      text,
    upd_by      text
);
CREATE UNIQUE INDEX callania_users_id ON callania_users (lower(user_id));
CREATE TABLE email_pins (
    pin_id   serial PRIMARY KEY,
    pin_mail text,
    pin_oaks text,
    pin_code text NOT NULL,
    pin_at   timestamp NOT NULL DEFAULT now()
);
CREATE TABLE match_requests (
    req_id     serial PRIMARY KEY,
    q_fullname text,
    q_mail     text,
    q_number   text,
    q_username text,
    c_mail     text,
    c_username text NOT NULL,
    phone      text,
    matched    boolean NOT NULL DEFAULT false,
    cancelled  boolean NOT NULL DEFAULT false,
    ins_by     text,
    upd_by     text,
    created_at timestamp NOT NULL DEFAULT now(),
    updated_at timestamp
);

-- Internal lookups
CREATE FUNCTION app_of(p_name text) RETURNS int LANGUAGE sql STABLE
AS $$ SELECT app_id FROM applications WHERE app_name = p_name $$;
CREATE FUNCTION role_of(p_app text, p_role text) RETURNS int LANGUAGE sql STABLE
AS $$ SELECT role_id FROM roles WHERE app_id = app_of(p_app) AND role_name = p_role $$;
CREATE FUNCTION task_of(p_app text, p_task text) RETURNS int LANGUAGE sql STABLE
AS $$ SELECT task_id FROM tasks WHERE app_id = app_of(p_app) AND task_name = p_task $$;
-- The operations a role grants: those paired with its tasks, and all operations of a task it holds alone.
CREATE FUNCTION role_operation_ids(p_role int) RETURNS SETOF int LANGUAGE sql STABLE
AS $$
    SELECT op_id FROM role_links WHERE role_id = p_role AND op_id IS NOT NULL
    UNION
    SELECT t.op_id FROM role_links l JOIN task_operations t ON t.task_id = l.task_id
    WHERE l.role_id = p_role AND l.op_id IS NULL
$$;
-- The operations of an application, or with a user name those the user's roles in it grant.
CREATE FUNCTION user_operations(p_app text, p_user text) RETURNS SETOF operations LANGUAGE sql STABLE
AS $$
    SELECT o.* FROM operations o
    WHERE o.app_id = app_of(p_app)
      AND (coalesce(p_user, '') = ''
           OR o.op_id IN (SELECT role_operation_ids(r.role_id) FROM roles r JOIN user_roles u ON u.role_id = r.role_id
                          WHERE r.app_id = o.app_id AND lower(u.user_name) = lower(p_user)))
$$;

-- Applications
CREATE FUNCTION getallapplications() RETURNS TABLE (applicationid int, applicationname text, description text)
LANGUAGE sql AS $$ SELECT app_id, app_name, app_desc FROM applications ORDER BY app_name $$;

CREATE FUNCTION createapplication(applicationname text, description text) RETURNS void
LANGUAGE sql AS $$ INSERT INTO applications (app_name, app_desc) VALUES (applicationname, coalesce(description, '')) $$;

CREATE FUNCTION updateapplication(applicationname text, description text) RETURNS void
LANGUAGE sql AS $$ UPDATE applications SET app_desc = coalesce(description, '') WHERE app_name = applicationname $$;

CREATE FUNCTION deleteapplication(applicationname text) RETURNS void
LANGUAGE sql AS $$ DELETE FROM applications WHERE app_name = applicationname $$;

-- Operations
-- With the application alone, all its operations; "" and 0 mean any name and any identifier.
-- Description is the application's, repeated on every row.
CREATE FUNCTION getalloperationsbyapplicationname(applicationname text, operationname text DEFAULT '', identifier int DEFAULT 0)
RETURNS TABLE (applicationid int, description text, id int, identifier int, name text)
LANGUAGE sql AS $$
    SELECT a.app_id, a.app_desc, o.op_id, o.op_number, o.op_name
    FROM operations o JOIN applications a ON a.app_id = o.app_id
    WHERE a.app_name = $1
      AND (coalesce($2, '') = '' OR o.op_name = $2)
      AND (coalesce($3, 0) = 0 OR o.op_number = $3)
    ORDER BY o.op_number
$$;

CREATE FUNCTION createoperation(applicationname text, operationname text, description text, identifier int) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO operations (app_id, op_name, op_desc, op_number)
    VALUES (app_of(applicationname), operationname, coalesce(description, ''), identifier)
$$;

CREATE FUNCTION updateoperation(applicationname text, operationname text, description text) RETURNS void
LANGUAGE sql AS $$
    UPDATE operations SET op_desc = coalesce(description, '') WHERE app_id = app_of(applicationname) AND op_name = operationname
$$;

CREATE FUNCTION deleteoperation(applicationname text, operationname text) RETURNS void
LANGUAGE sql AS $$ DELETE FROM operations WHERE app_id = app_of(applicationname) AND op_name = operationname $$;

CREATE FUNCTION getalloperationsandrolesbyusername(username text, applicationname text)
RETURNS TABLE (id int, identifier int, name text)
LANGUAGE sql AS $$ SELECT op_id, op_number, op_name FROM user_operations(applicationname, username) ORDER BY op_number $$;

CREATE FUNCTION getalloperationsbyapplicationorusername(applicationname text, username text)
RETURNS TABLE (description text, id int, identifier int, name text)
LANGUAGE sql AS $$ SELECT op_desc, op_id, op_number, op_name FROM user_operations(applicationname, username) ORDER BY op_number $$;

-- With an empty role name, the application's operations; otherwise those the role grants.
CREATE FUNCTION getalloperationsbyapplicationorrole(applicationname text, rolename text)
RETURNS TABLE (description text, id int, identifier int, name text)
LANGUAGE sql AS $$
    SELECT o.op_desc, o.op_id, o.op_number, o.op_name FROM operations o
    WHERE o.app_id = app_of(applicationname)
      AND (coalesce(rolename, '') = '' OR o.op_id IN (SELECT role_operation_ids(role_of(applicationname, rolename))))
    ORDER BY o.op_number
$$;

CREATE FUNCTION getalloperationsandtaskname(applicationname text, taskname text)
RETURNS TABLE (description text, id int, identifier int, operationname text)
LANGUAGE sql AS $$
    SELECT o.op_desc, o.op_id, o.op_number, o.op_name
    FROM task_operations t JOIN operations o ON o.op_id = t.op_id
    WHERE t.task_id = task_of(applicationname, taskname)
    ORDER BY o.op_number
$$;

-- Tasks
CREATE FUNCTION getalltasksbyapplicationname(applicationname text) RETURNS TABLE (description text, name text)
LANGUAGE sql AS $$ SELECT task_desc, task_name FROM tasks WHERE app_id = app_of(applicationname) ORDER BY task_name $$;

CREATE FUNCTION createtask(applicationname text, taskname text, description text) RETURNS void
LANGUAGE sql AS $$ INSERT INTO tasks (app_id, task_name, task_desc) VALUES (app_of(applicationname), taskname, coalesce(description, '')) $$;

CREATE FUNCTION updatetask(applicationname text, taskname text, description text) RETURNS void
LANGUAGE sql AS $$ UPDATE tasks SET task_desc = coalesce(description, '') WHERE app_id = app_of(applicationname) AND task_name = taskname $$;

CREATE FUNCTION deletetask(applicationname text, taskname text) RETURNS void
LANGUAGE sql AS $$ DELETE FROM tasks WHERE app_id = app_of(applicationname) AND task_name = taskname $$;

-- Callers name no application: the task and the operation are matched by name within one application.
CREATE FUNCTION createtaskoperation(taskname text, operationname text) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO task_operations (task_id, op_id)
    SELECT t.task_id, o.op_id FROM tasks t JOIN operations o ON o.app_id = t.app_id
    WHERE t.task_name = taskname AND o.op_name = operationname
    ON CONFLICT DO NOTHING
$$;

-- An empty operation name removes all the task's operations.
CREATE FUNCTION removetaskoperation(taskname text, operationname text DEFAULT '') RETURNS void
LANGUAGE sql AS $$
    DELETE FROM task_operations t USING tasks k, operations o
    WHERE k.task_id = t.task_id AND o.op_id = t.op_id AND k.task_name = taskname
      AND (coalesce(operationname, '') = '' OR o.op_name = operationname)
$$;

-- Roles
CREATE FUNCTION getallroles() RETURNS TABLE (applicationname text, description text, rolename text)
LANGUAGE sql AS $$
    SELECT a.app_name, r.role_desc, r.role_name FROM roles r JOIN applications a ON a.app_id = r.app_id
    ORDER BY a.app_name, r.role_name
$$;

CREATE FUNCTION getallrolesbyapplicationname(applicationname text) RETURNS TABLE (description text, roleid int, rolename text)
LANGUAGE sql AS $$ SELECT role_desc, role_id, role_name FROM roles WHERE app_id = app_of(applicationname) ORDER BY role_name $$;

CREATE FUNCTION getallrolesbyuserandapplication(applicationname text, username text) RETURNS TABLE (rolename text)
LANGUAGE sql AS $$
    SELECT r.role_name FROM roles r JOIN user_roles u ON u.role_id = r.role_id
    WHERE r.app_id = app_of(applicationname) AND lower(u.user_name) = lower(username)
    ORDER BY r.role_name
$$;

CREATE FUNCTION getallselectedrolesforuser(username text) RETURNS TABLE (applicationname text, description text, rolename text)
LANGUAGE sql AS $$
    SELECT a.app_name, r.role_desc, r.role_name
    FROM user_roles u JOIN roles r ON r.role_id = u.role_id JOIN applications a ON a.app_id = r.app_id
    WHERE lower(u.user_name) = lower(username)
    ORDER BY a.app_name, r.role_name
$$;

CREATE FUNCTION createroleforapplication(applicationname text, rolename text) RETURNS void
LANGUAGE sql AS $$ INSERT INTO roles (app_id, role_name) VALUES (app_of(applicationname), rolename) $$;

CREATE FUNCTION updaterole(applicationname text, rolename text, description text) RETURNS void
LANGUAGE sql AS $$ UPDATE roles SET role_desc = coalesce(description, '') WHERE role_id = role_of(applicationname, rolename) $$;

CREATE FUNCTION deleterole(applicationname text, rolename text) RETURNS void
LANGUAGE sql AS $$ DELETE FROM roles WHERE role_id = role_of(applicationname, rolename) $$;

CREATE FUNCTION createtaskforrole(applicationname text, rolename text, taskname text) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO role_links (role_id, task_id) VALUES (role_of(applicationname, rolename), task_of(applicationname, taskname))
$$;

CREATE FUNCTION createoperationfortaskrole(applicationname text, rolename text, taskname text, operationname text) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO role_links (role_id, task_id, op_id)
    VALUES (role_of(applicationname, rolename), task_of(applicationname, taskname),
            (SELECT op_id FROM operations WHERE app_id = app_of(applicationname) AND op_name = operationname))
$$;

-- Callers name no application: the links of every role of that name go.
CREATE FUNCTION removetaskoperationforrole(rolename text) RETURNS void
LANGUAGE sql AS $$ DELETE FROM role_links WHERE role_id IN (SELECT role_id FROM roles WHERE role_name = rolename) $$;

CREATE FUNCTION getalltasksandrolesname(applicationname text, rolename text) RETURNS TABLE (description text, name text)
LANGUAGE sql AS $$
    SELECT t.task_desc, t.task_name FROM tasks t
    WHERE t.task_id IN (SELECT task_id FROM role_links WHERE role_id = role_of(applicationname, rolename))
    ORDER BY t.task_name
$$;

-- One row per role and operation, with the task it comes through.
CREATE FUNCTION getroleoperationtasksforapplication(applicationname text) RETURNS TABLE (rolename text, operationname text, taskname text)
LANGUAGE sql AS $$
    SELECT r.role_name, o.op_name, t.task_name
    FROM roles r JOIN role_links l ON l.role_id = r.role_id JOIN tasks t ON t.task_id = l.task_id
    JOIN operations o ON o.op_id = l.op_id
                      OR (l.op_id IS NULL AND o.op_id IN (SELECT op_id FROM task_operations WHERE task_id = l.task_id))
    WHERE r.app_id = app_of(applicationname)
    ORDER BY 1, 3, 2
$$;

-- Users in roles
CREATE FUNCTION addusertorole(applicationname text, username text, rolename text) RETURNS void
LANGUAGE sql AS $$ INSERT INTO user_roles (user_name, role_id) VALUES (username, role_of(applicationname, rolename)) $$;

CREATE FUNCTION removeuserfromrole(applicationname text, username text, rolename text) RETURNS void
LANGUAGE sql AS $$
    DELETE FROM user_roles WHERE role_id = role_of(applicationname, rolename) AND lower(user_name) = lower(username)
$$;

CREATE FUNCTION getusersforrole(applicationname text, rolename text) RETURNS TABLE (username text)
LANGUAGE sql AS $$ SELECT user_name FROM user_roles WHERE role_id = role_of(applicationname, rolename) ORDER BY user_name $$;

CREATE FUNCTION getallusersbyapplicationname(applicationname text) RETURNS TABLE (username text)
LANGUAGE sql AS $$
    SELECT DISTINCT u.user_name FROM user_roles u JOIN roles r ON r.role_id = u.role_id
    WHERE r.app_id = app_of(applicationname) ORDER BY 1
$$;

CREATE FUNCTION updateuserlastactivity(applicationname text, username text) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO user_activity (app_id, user_name) VALUES (app_of(applicationname), username)
    ON CONFLICT (app_id, user_name) DO UPDATE SET last_activity = now()
$$;

CREATE FUNCTION logmessages(message text) RETURNS void
LANGUAGE sql AS $$ INSERT INTO log_messages (log_text) VALUES (message) $$;

-- CALLANIA users and their QUAVETEC (SSO) side
CREATE FUNCTION getexternalusesronboard(username text) RETURNS TABLE (authstatus text)
LANGUAGE sql AS $$ SELECT auth_status FROM callania_users WHERE lower(user_id) = lower(username) $$;

-- The user whose e-mail is @UserEmail, with the OAKS id (QUAVETEC number) when one is given.
CREATE FUNCTION getcallaniauserdetailbyquavetecuser(useremail text, oaksid text DEFAULT NULL) RETURNS TABLE (callania_user_id text)
LANGUAGE sql AS $$
    SELECT user_id FROM callania_users
    WHERE lower(mail) = lower(useremail) AND (coalesce(oaksid, '') = '' OR q_number = oaksid)
    ORDER BY user_no
$$;

-- The user whose e-mail or user id is @UserEmail, with the OAKS id when one is given.
CREATE FUNCTION getcallaniauserdetailbyquavetecuserbyemail(useremail text, oaksid text DEFAULT NULL)
RETURNS TABLE (callania_user_sid uuid, callania_user_id text, email text, first_name text, last_name text,
               usertype text, isactive boolean, matching_type_id int)
LANGUAGE sql AS $$
    SELECT user_sid, user_id, mail, fname, lname, user_type, active, mt_id FROM callania_users
    WHERE (lower(mail) = lower(useremail) OR lower(user_id) = lower(useremail))
      AND (coalesce(oaksid, '') = '' OR q_number = oaksid)
    ORDER BY user_no
$$;

CREATE FUNCTION getcallaniauserdetailbyemaillikesearch(useremail text)
RETURNS TABLE (callania_user_sid uuid, callania_user_id text, email text, first_name text, last_name text,
               quavetec_number text, quavetec_username text, usertype text)
LANGUAGE sql AS $$
    SELECT user_sid, user_id, mail, fname, lname, q_number, q_username, user_type FROM callania_users
    WHERE mail ILIKE '%' || useremail || '%' ORDER BY user_id
$$;

CREATE FUNCTION getcallaniauserdetailbyusernamelikesearch(username text)
RETURNS TABLE (callania_user_sid uuid, callania_user_id text, email text, first_name text, last_name text,
               quavetec_number text, quavetec_username text, usertype text)
LANGUAGE sql AS $$
    SELECT user_sid, user_id, mail, fname, lname, q_number, q_username, user_type FROM callania_users
    WHERE user_id ILIKE '%' || username || '%' ORDER BY user_id
$$;

-- Either filter may be empty; both empty find nobody.
CREATE FUNCTION getcallaniauserdetailbyquavetecparameterslikesearch(quavetec_username text DEFAULT '', quavetec_number text DEFAULT '')
RETURNS TABLE (callania_user_sid uuid, callania_user_id text, email text, first_name text, last_name text,
               quavetec_number text, quavetec_username text, usertype text)
LANGUAGE sql AS $$
    SELECT user_sid, user_id, mail, fname, lname, q_number, q_username, user_type FROM callania_users
    WHERE (coalesce($1, '') <> '' OR coalesce($2, '') <> '')
      AND (coalesce($1, '') = '' OR q_username ILIKE '%' || $1 || '%')
      AND (coalesce($2, '') = '' OR q_number LIKE '%' || $2 || '%')
    ORDER BY user_id
$$;

-- Users found by e-mail or by QUAVETEC number (each when given).
CREATE FUNCTION getcallaniauserdetailbymatchparameters(email text DEFAULT '', quavetecnumber text DEFAULT '')
RETURNS TABLE (callania_user_sid uuid, callania_user_id text, email text, first_name text, last_name text,
               quavetec_number text, quavetec_username text, sf_user_id text, matching_type_id int,
               isactive boolean, usertype text)
LANGUAGE sql AS $$
    SELECT user_sid, user_id, mail, fname, lname, q_number, q_username, sf_user, mt_id, active, user_type
    FROM callania_users
    WHERE (coalesce($1, '') <> '' AND lower(mail) = lower($1)) OR (coalesce($2, '') <> '' AND q_number = $2)
    ORDER BY user_no
$$;

-- All the given (non-empty) filters must match; none given finds nobody.
CREATE FUNCTION getquavetecuserdetailbysearchparameters(callania_username text DEFAULT '', quavetec_number text DEFAULT '',
                                                        quavetec_username text DEFAULT '', quavetec_email text DEFAULT '')
RETURNS TABLE (callania_user_id text, email text, first_name text, last_name text, quavetec_number text,
               quavetec_username text, sf_user_id text, matchingtypestatus text, isactive boolean, merge_from_id int,
               quavetec_createddate timestamp, quavetec_updateddate timestamp, lastlogindate timestamp)
LANGUAGE sql AS $$
    SELECT u.user_id, u.mail, u.fname, u.lname, u.q_number, u.q_username, u.sf_user, m.mt_status, u.active,
           u.merge_from, u.q_created, u.q_updated, u.last_login
    FROM callania_users u LEFT JOIN matching_types m ON m.mt_id = u.mt_id
    WHERE (coalesce($1, '') || coalesce($2, '') || coalesce($3, '') || coalesce($4, '')) <> ''
      AND (coalesce($1, '') = '' OR lower(u.user_id) = lower($1))
      AND (coalesce($2, '') = '' OR u.q_number = $2)
      AND (coalesce($3, '') = '' OR lower(u.q_username) = lower($3))
      AND (coalesce($4, '') = '' OR lower(u.mail) = lower($4))
    ORDER BY u.user_no
$$;

CREATE FUNCTION updatematchinguser(useremail text, quavetecnumber text, matchingtypeid int, quavetec_username text,
                                   updated_by text DEFAULT 'Anonymous') RETURNS void
LANGUAGE sql AS $$
    UPDATE callania_users SET q_number = $2, mt_id = $3, q_username = $4, upd_by = $5,
           q_created = coalesce(q_created, now()), q_updated = now()
    WHERE lower(mail) = lower($1)
$$;

-- ReturnCode 0: updated; 1: no user of that name. The e-mail fills an empty one.
CREATE FUNCTION updatematchinguserbycallaniausername(callaniausername text, useremail text, quavetecnumber text,
                                                     quavetec_username text, matchingtypeid int,
                                                     updated_by text DEFAULT 'Anonymous')
RETURNS TABLE (returncode int) LANGUAGE sql AS $$
    WITH u AS (
        UPDATE callania_users SET q_number = $3, q_username = $4, mt_id = $5, upd_by = $6,
               mail = coalesce(nullif(mail, ''), $2), q_created = coalesce(q_created, now()), q_updated = now()
        WHERE lower(user_id) = lower($1) RETURNING 1)
    SELECT CASE WHEN EXISTS (SELECT 1 FROM u) THEN 0 ELSE 1 END
$$;

-- ReturnCode 0: updated; 1: no user of that name; 2: the e-mail belongs to another user.
CREATE FUNCTION updateuseremail(username text, email text) RETURNS TABLE (returncode int)
LANGUAGE plpgsql AS $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM callania_users c WHERE lower(c.user_id) = lower($1)) THEN
        RETURN QUERY SELECT 1;
    ELSIF EXISTS (SELECT 1 FROM callania_users c WHERE lower(c.mail) = lower($2) AND lower(c.user_id) <> lower($1)) THEN
        RETURN QUERY SELECT 2;
    ELSE
        UPDATE callania_users c SET mail = $2 WHERE lower(c.user_id) = lower($1);
        RETURN QUERY SELECT 0;
    END IF;
END $$;

-- ReturnCode 0: created; 1: the user id is taken.
CREATE FUNCTION createexternaluser(callania_person_id text, callania_user_id text, quavetec_number text, quavetec_username text,
                                   first_name text, last_name text, email text, callania_user_sid uuid, inserted_by text)
RETURNS TABLE (returncode int) LANGUAGE plpgsql AS $$
BEGIN
    IF EXISTS (SELECT 1 FROM callania_users c WHERE lower(c.user_id) = lower($2)) THEN
        RETURN QUERY SELECT 1;
    ELSE
        INSERT INTO callania_users (user_sid, user_id, person_id, mail, fname, lname, q_number, q_username, user_type,
                                    mt_id, auth_status, q_created, ins_by)
        VALUES ($8, $2, $1, $7, $5, $6, $3, $4, 'ExternalUser', 0, 'OnBoarded', now(), $9);
        RETURN QUERY SELECT 0;
    END IF;
END $$;

-- ReturnCode 0: merged; 1: no CALLANIA user of that name and e-mail. The QUAVETEC account moves onto the
-- CALLANIA user; another user that held that QUAVETEC number is deactivated and recorded as merged from.
CREATE FUNCTION mergeaccount(callania_username text, callania_email text, quavetec_number text, quavetec_username text,
                             quavetec_email text) RETURNS TABLE (returncode int)
LANGUAGE plpgsql AS $$
DECLARE target int; source int;
BEGIN
    SELECT c.user_no INTO target FROM callania_users c
    WHERE lower(c.user_id) = lower($1) AND (coalesce($2, '') = '' OR lower(c.mail) = lower($2));
    IF target IS NULL THEN
        RETURN QUERY SELECT 1;
        RETURN;
    END IF;
    SELECT c.user_no INTO source FROM callania_users c WHERE c.q_number = $3 AND c.user_no <> target ORDER BY c.user_no LIMIT 1;
    UPDATE callania_users c SET active = false, q_updated = now() WHERE c.user_no = source;
    UPDATE callania_users c SET q_number = $3, q_username = $4, mt_id = 3, merge_from = source,
           q_created = coalesce(c.q_created, now()), q_updated = now()
    WHERE c.user_no = target;
    RETURN QUERY SELECT 0;
END $$;

CREATE FUNCTION updateisactive(callania_user_id text, email text, isactive boolean, updatedby text DEFAULT 'Anonymous') RETURNS void
LANGUAGE sql AS $$
    UPDATE callania_users SET active = $3, upd_by = $4
    WHERE lower(user_id) = lower($1) AND (coalesce($2, '') = '' OR lower(mail) = lower($2))
$$;

-- E-mail verification PINs: the last one generated for an e-mail and OAKS id counts.
CREATE FUNCTION generateemailverificationpinbyquavetecuser(useremail text, oaksid text, pin text) RETURNS void
LANGUAGE sql AS $$ INSERT INTO email_pins (pin_mail, pin_oaks, pin_code) VALUES ($1, $2, $3) $$;

CREATE FUNCTION getemailverificationpinbyquavetecuser(useremail text, oaksid text) RETURNS TABLE (pin text, inserted_date timestamp)
LANGUAGE sql AS $$
    SELECT pin_code, pin_at FROM email_pins
    WHERE lower(pin_mail) = lower($1) AND pin_oaks IS NOT DISTINCT FROM $2
    ORDER BY pin_id DESC LIMIT 1
$$;

-- Manual match requests: one open (neither matched nor cancelled) request per CALLANIA user name.
-- ReturnCode 0: created; 1: an open request exists already.
CREATE FUNCTION createmanualmatchrequest(quavetec_fullname text, quavetec_email text, quavetec_number text, quavetec_username text,
                                         callania_email text, callania_username text, phone_number text, inserted_by text)
RETURNS TABLE (returncode int) LANGUAGE plpgsql AS $$
BEGIN
    IF EXISTS (SELECT 1 FROM match_requests m WHERE lower(m.c_username) = lower($6) AND NOT m.matched AND NOT m.cancelled) THEN
        RETURN QUERY SELECT 1;
    ELSE
        INSERT INTO match_requests (q_fullname, q_mail, q_number, q_username, c_mail, c_username, phone, ins_by)
        VALUES ($1, $2, $3, $4, $5, $6, $7, $8);
        RETURN QUERY SELECT 0;
    END IF;
END $$;

-- The user's latest request that is not cancelled.
CREATE FUNCTION getmanualmatchrequestbycallaniausername(callania_username text)
RETURNS TABLE (quavetec_fullname text, quavetec_email text, quavetec_number text, quavetec_username text, phone_number text,
               callania_email text, callania_username text, ismatched boolean, quavetec_createddate timestamp,
               quavetec_updateddate timestamp)
LANGUAGE sql AS $$
    SELECT q_fullname, q_mail, q_number, q_username, phone, c_mail, c_username, matched, created_at, updated_at
    FROM match_requests WHERE lower(c_username) = lower($1) AND NOT cancelled
    ORDER BY req_id DESC LIMIT 1
$$;

CREATE FUNCTION updatemanualmatchrequest(callania_username text, callania_email text, quavetec_number text,
                                         quavetec_username text, quavetec_email text, ismatched boolean) RETURNS void
LANGUAGE sql AS $$
    UPDATE match_requests SET c_mail = $2, q_number = $3, q_username = $4, q_mail = $5, matched = $6, updated_at = now()
    WHERE lower(c_username) = lower($1) AND NOT matched AND NOT cancelled
$$;

CREATE FUNCTION cancelmanualmatchrequest(callania_username text, callania_email text, updated_by text DEFAULT 'Anonymous') RETURNS void
LANGUAGE sql AS $$
    UPDATE match_requests SET cancelled = true, upd_by = $3, updated_at = now()
    WHERE lower(c_username) = lower($1) AND (coalesce($2, '') = '' OR lower(c_mail) = lower($2)) AND NOT matched AND NOT cancelled
$$;
