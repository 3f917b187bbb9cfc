-- Seed rows for the security store tests (loaded after db/security.sql).
INSERT INTO applications (app_name, app_desc) VALUES ('PCS', 'Provider Complaint System'), ('Portal', 'Partner portal');
INSERT INTO operations (app_id, op_name, op_desc, op_number) VALUES
    (app_of('PCS'), 'ViewComplaint', 'View a complaint', 1),
    (app_of('PCS'), 'EditComplaint', 'Edit a complaint', 2),
    (app_of('PCS'), 'CloseComplaint', 'Close a complaint', 3),
    (app_of('Portal'), 'Login', 'Sign in', 10);
INSERT INTO tasks (app_id, task_name, task_desc) VALUES
    (app_of('PCS'), 'Review', 'Read complaints'), (app_of('PCS'), 'Manage', 'Handle complaints');
SELECT createtaskoperation('Review', 'ViewComplaint'), createtaskoperation('Manage', 'EditComplaint'),
       createtaskoperation('Manage', 'CloseComplaint');
INSERT INTO roles (app_id, role_name, role_desc) VALUES
    (app_of('PCS'), 'Reader', 'Reads complaints'), (app_of('PCS'), 'Manager', 'Manages complaints'),
    (app_of('PCS'), 'Admin', 'Administers'), (app_of('Portal'), 'Member', 'Portal member');
-- Reader holds the task Review; Manager holds Manage paired with EditComplaint only.
SELECT createtaskforrole('PCS', 'Reader', 'Review'), createoperationfortaskrole('PCS', 'Manager', 'Manage', 'EditComplaint');
SELECT addusertorole('PCS', 'jdoe', 'Reader'), addusertorole('PCS', 'jdoe', 'Manager'),
       addusertorole('Portal', 'jdoe', 'Member'), addusertorole('PCS', 'asmith', 'Reader');

INSERT INTO callania_users (user_sid, user_id, person_id, mail, fname, lname, q_number, q_username, user_type, active, mt_id,
                            sf_user, auth_status, last_login, q_created) VALUES
    ('11111111-1111-1111-1111-111111111111', 'jdoe', 'P100', 'john.doe@callania.test', 'John', 'Doe', '12345678', 'jdoe.q',
     'DomainUser', true, 1, 'SF001', 'OnBoarded', '2024-01-02 03:04:05', '2023-05-06 07:08:09'),
    ('22222222-2222-2222-2222-222222222222', 'asmith', 'P200', 'ann.smith@partner.test', 'Ann', 'Smith', '72345678', 'asmith.q',
     'ExternalUser', true, 2, 'SF002', 'Pending', NULL, NULL),
    ('33333333-3333-3333-3333-333333333333', 'bnew', 'P300', 'bob.new@partner.test', 'Bob', 'New', NULL, NULL,
     'ExternalUser', false, 0, NULL, NULL, NULL, NULL);
