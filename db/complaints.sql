-- The complaints store (PostgreSQL in place of the Oracle database behind connection "PROD").
-- Load into database oitshare. Tables are those ProviderComplaints' SQL names; the package
-- complaint_pkg (owner OITSHARE) is the schema complaint_pkg, one function per procedure, with the
-- callers' parameter names and the column names the DAL reads.
DROP SCHEMA IF EXISTS complaint_pkg CASCADE;
DROP TABLE IF EXISTS complaint_resolution, complaints, companies, cmp_prov_comp_internal, web_lookup CASCADE;

CREATE TABLE web_lookup (
    field_name  varchar(30)  NOT NULL,
    code        varchar(30)  NOT NULL,
    description varchar(200) NOT NULL,
    PRIMARY KEY (field_name, code)
);

CREATE TABLE cmp_prov_comp_internal (
    pci_uid        serial PRIMARY KEY,
    tin            varchar(20),
    fname          varchar(50),
    lname          varchar(50),
    mname          varchar(50),
    busname        varchar(200),
    bus_ph_nbr     varchar(20),
    bus_ph_ext_nbr varchar(10),
    city           varchar(100),
    state          varchar(2),
    email_addr     varchar(200),
    update_usr     varchar(50),
    update_date    timestamp NOT NULL DEFAULT now()
);

CREATE TABLE companies (
    org_id        serial PRIMARY KEY,
    org_name      varchar(200) NOT NULL,
    line_one_addr varchar(200),
    line_two_addr varchar(200),
    city_name     varchar(100),
    st_cd         varchar(2),
    pstl_cd       varchar(10),
    email_addr    varchar(200)
);

CREATE TABLE complaints (
    cmp_uid                serial PRIMARY KEY,
    cmp_date               timestamp NOT NULL DEFAULT now(),
    org_id                 integer NOT NULL REFERENCES companies,
    fk_pci_uid             integer NOT NULL REFERENCES cmp_prov_comp_internal,
    type_cd                varchar(10),
    contracting            varchar(200),
    reviewed_contract      varchar(10),
    followed_proc          varchar(10),
    appeal                 varchar(10),
    response               timestamp,
    appeal_responded       timestamp,
    ins_fname              varchar(50),
    ins_lname              varchar(50),
    px_fname               varchar(50),
    px_lname               varchar(50),
    policy_id              varchar(50),
    group_num              varchar(50),
    group_name             varchar(200),
    ins_type               varchar(50),
    dx_code                varchar(50),
    dos                    date NOT NULL,
    claim_num              varchar(50),
    billed_amt             integer,
    px_accnt_num           varchar(50),
    bill_submitted         date NOT NULL,
    submit_method          varchar(50),
    submit_confirm_num     varchar(50),
    simular_cmp            varchar(200),
    comments               varchar(4000),
    update_usr             varchar(50),
    complaint              varchar(30),
    form_callania_received varchar(10),
    company_email          varchar(200)
);

-- A company's answer to a complaint (written by the companies' side, read with the complaint).
CREATE TABLE complaint_resolution (
    fk_cmp_uid           integer PRIMARY KEY REFERENCES complaints,
    resolution_date      date,
    contact_provider     varchar(10),
    instype              varchar(50),
    clm_disposition_desc varchar(200),
    claim_received_date  date,
    resolutiondesc       varchar(200),
    informationdesc      varchar(200),
    company_comments     varchar(4000)
);

CREATE SCHEMA complaint_pkg;

CREATE FUNCTION complaint_pkg.getproviderlist()
RETURNS TABLE (providerid integer, providername text) LANGUAGE sql STABLE AS $$
    SELECT pci_uid, busname || '    -    ' || lname || ', ' || fname
    FROM cmp_prov_comp_internal ORDER BY busname, lname
$$;

CREATE FUNCTION complaint_pkg.getcompanylist()
RETURNS TABLE (companyid integer, companyname varchar, addressln1 varchar, addressln2 varchar,
               city varchar, state varchar, zip varchar, email varchar) LANGUAGE sql STABLE AS $$
    SELECT org_id, org_name, line_one_addr, line_two_addr, city_name, st_cd, pstl_cd, email_addr
    FROM companies ORDER BY org_name
$$;

CREATE FUNCTION complaint_pkg.getcompanybyid(p_company_id integer)
RETURNS TABLE (companyid integer, companyname varchar, addressln1 varchar, addressln2 varchar,
               city varchar, state varchar, zip varchar, email varchar) LANGUAGE sql STABLE AS $$
    SELECT org_id, org_name, line_one_addr, line_two_addr, city_name, st_cd, pstl_cd, email_addr
    FROM companies WHERE org_id = p_company_id
$$;

CREATE FUNCTION complaint_pkg.insert_cmp_prov_internal(
    p_tin varchar, p_fname varchar, p_lname varchar, p_mname varchar, p_city varchar, p_state varchar,
    p_busname varchar, p_bus_ph_nbr varchar, p_bus_ph_ext_nbr varchar, p_email_addr varchar,
    p_user_id integer, OUT returnvalue integer) LANGUAGE sql AS $$
    INSERT INTO cmp_prov_comp_internal (tin, fname, lname, mname, city, state, busname, bus_ph_nbr,
                                        bus_ph_ext_nbr, email_addr, update_usr)
    VALUES (p_tin, p_fname, p_lname, p_mname, p_city, p_state, p_busname, p_bus_ph_nbr,
            p_bus_ph_ext_nbr, p_email_addr, p_user_id)
    RETURNING pci_uid
$$;

-- o_status 1 when the provider was updated, 0 when no provider has that PCI_UID.
CREATE FUNCTION complaint_pkg.sp_pcint_update_prov_details(
    p_pci_uid integer, p_tin varchar, p_fname varchar, p_lname varchar, p_mname varchar, p_city varchar,
    p_state varchar, p_busname varchar, p_bus_ph_nbr varchar, p_bus_ph_ext_nbr varchar,
    p_email_addr varchar, p_user_id varchar, OUT o_status integer, OUT o_status_message varchar)
LANGUAGE plpgsql AS $$
BEGIN
    UPDATE cmp_prov_comp_internal
       SET tin = p_tin, fname = p_fname, lname = p_lname, mname = p_mname, city = p_city,
           state = p_state, busname = p_busname, bus_ph_nbr = p_bus_ph_nbr,
           bus_ph_ext_nbr = p_bus_ph_ext_nbr, email_addr = p_email_addr, update_usr = p_user_id,
           update_date = now()
     WHERE pci_uid = p_pci_uid;
    IF FOUND THEN
        o_status := 1; o_status_message := 'Provider ' || p_pci_uid || ' updated';
    ELSE
        o_status := 0; o_status_message := 'No provider ' || p_pci_uid;
    END IF;
END
$$;

CREATE FUNCTION complaint_pkg.insertcomplaint(
    p_org_id integer, p_type_cd varchar, p_contracting varchar, p_reviewed_contract varchar,
    p_followed_proc varchar, p_appeal varchar, p_response timestamp, p_appeal_responded timestamp,
    p_ins_fname varchar, p_ins_lname varchar, p_px_fname varchar, p_px_lname varchar,
    p_policy_id varchar, p_group_num varchar, p_group_name varchar, p_ins_type varchar,
    p_dx_code varchar, p_dos timestamp, p_claim_num varchar, p_billed_amt integer,
    p_px_accnt_num varchar, p_bill_submitted timestamp, p_submit_method varchar,
    p_submit_confirm_num varchar, p_simular_cmp varchar, p_comments varchar, p_update_usr varchar,
    p_complaint varchar, p_form_callania_received varchar, p_fk_pci_uid integer,
    p_company_email varchar, OUT returnvalue integer) LANGUAGE sql AS $$
    INSERT INTO complaints (org_id, type_cd, contracting, reviewed_contract, followed_proc, appeal,
        response, appeal_responded, ins_fname, ins_lname, px_fname, px_lname, policy_id, group_num,
        group_name, ins_type, dx_code, dos, claim_num, billed_amt, px_accnt_num, bill_submitted,
        submit_method, submit_confirm_num, simular_cmp, comments, update_usr, complaint,
        form_callania_received, fk_pci_uid, company_email)
    VALUES (p_org_id, p_type_cd, p_contracting, p_reviewed_contract, p_followed_proc, p_appeal,
        p_response, p_appeal_responded, p_ins_fname, p_ins_lname, p_px_fname, p_px_lname, p_policy_id,
        p_group_num, p_group_name, p_ins_type, p_dx_code, p_dos, p_claim_num, p_billed_amt,
        p_px_accnt_num, p_bill_submitted, p_submit_method, p_submit_confirm_num, p_simular_cmp,
        p_comments, p_update_usr, p_complaint, p_form_callania_received, p_fk_pci_uid,
        p_company_email)
    RETURNING cmp_uid
$$;

-- One row: the complaint with its problem type, provider, company and (when given) resolution.
CREATE FUNCTION complaint_pkg.getcomplaintresolutiondetails(p_complaintuid integer)
RETURNS TABLE (cmp_date timestamp, ins_fname varchar, ins_lname varchar, px_fname varchar,
    px_lname varchar, policy_id varchar, group_num varchar, ins_type varchar, group_name varchar,
    dos date, claim_num varchar, billed_amt integer, submit_method varchar, bill_submitted date,
    complaint_desc varchar, comments varchar,
    busname varchar, fname varchar, lname varchar, bus_ph_nbr varchar, tin varchar, email_addr varchar,
    org_name varchar, line_one_addr varchar, line_two_addr varchar, city_name varchar, st_cd varchar,
    pstl_cd varchar,
    resolution_date date, contact_provider varchar, instype varchar, clm_disposition_desc varchar,
    claim_received_date date, resolutiondesc varchar, informationdesc varchar,
    company_comments varchar) LANGUAGE sql STABLE AS $$
    SELECT c.cmp_date, c.ins_fname, c.ins_lname, c.px_fname, c.px_lname, c.policy_id, c.group_num,
           c.ins_type, c.group_name, c.dos, c.claim_num, c.billed_amt, c.submit_method,
           c.bill_submitted, l.description, c.comments,
           p.busname, p.fname, p.lname, p.bus_ph_nbr, p.tin, p.email_addr,
           o.org_name, o.line_one_addr, o.line_two_addr, o.city_name, o.st_cd, o.pstl_cd,
           r.resolution_date, r.contact_provider, r.instype, r.clm_disposition_desc,
           r.claim_received_date, r.resolutiondesc, r.informationdesc, r.company_comments
    FROM complaints c
    JOIN cmp_prov_comp_internal p ON p.pci_uid = c.fk_pci_uid
    JOIN companies o ON o.org_id = c.org_id
    LEFT JOIN web_lookup l ON l.field_name = 'PRVDRCMP' AND l.code = c.complaint
    LEFT JOIN complaint_resolution r ON r.fk_cmp_uid = c.cmp_uid
    WHERE c.cmp_uid = p_complaintuid
$$;

-- Lookups the pages need: state codes and provider problem types.
INSERT INTO web_lookup (field_name, code, description)
SELECT 'ST_CD', s, s FROM unnest(ARRAY['AK','AL','AR','AZ','CA','CO','CT','DC','DE','FL','GA','HI','IA',
    'ID','IL','IN','KS','KY','LA','MA','MD','ME','MI','MN','MO','MS','MT','NC','ND','NE','NH','NJ','NM',
    'NV','NY','OH','OK','OR','PA','RI','SC','SD','TN','TX','UT','VA','VT','WA','WI','WV','WY']) s;
INSERT INTO web_lookup (field_name, code, description) VALUES
    ('PRVDRCMP', '1', 'Claim denied'),
    ('PRVDRCMP', '2', 'Claim not paid timely'),
    ('PRVDRCMP', '3', 'Incorrect payment amount'),
    ('PRVDRCMP', '4', 'Prior authorization'),
    ('PRVDRCMP', '5', 'Contracting or credentialing'),
    ('PRVDRCMP', '6', 'Other');

-- The companies a complaint can be filed against.
INSERT INTO companies (org_name, line_one_addr, line_two_addr, city_name, st_cd, pstl_cd, email_addr) VALUES
    ('Northwind Health Insurance Company', '100 Main Street', 'Suite 400', 'Columbus', 'OH', '43215', 'complaints@northwind-health.example'),
    ('Lakeshore Mutual Life', '2200 Lake Avenue', NULL, 'Cleveland', 'OH', '44114', 'provider.relations@lakeshore-mutual.example'),
    ('Buckeye Medical Assurance', '75 High Street', 'Floor 9', 'Cincinnati', 'OH', '45202', 'appeals@buckeye-medical.example');
