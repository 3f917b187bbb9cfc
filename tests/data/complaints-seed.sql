-- Test data for the complaints store (loaded after db/complaints.sql): a provider, a company and
-- a complaint with its resolution, on ids far above the serials.
INSERT INTO cmp_prov_comp_internal (pci_uid, tin, fname, lname, mname, busname, bus_ph_nbr, bus_ph_ext_nbr, city, state, email_addr, update_usr)
VALUES (900, '311234567', 'Jane', 'Doe', 'Q', 'Seed Clinic', '6145550100', '12', 'Dayton', 'OH', 'jane.doe@seed-clinic.example', 'seed');
INSERT INTO companies (org_id, org_name, line_one_addr, line_two_addr, city_name, st_cd, pstl_cd, email_addr)
VALUES (900, 'Seed Insurance Co', '1 Seed Way', 'Unit 2', 'Akron', 'OH', '44308', 'claims@seed-insurance.example');
INSERT INTO complaints (cmp_uid, cmp_date, org_id, fk_pci_uid, type_cd, ins_fname, ins_lname, px_fname, px_lname, policy_id, group_num, group_name, ins_type, dos, claim_num, billed_amt, bill_submitted, submit_method, comments, update_usr, complaint)
VALUES (900, '2024-03-01 09:30', 900, 900, 'PC', 'Ann', 'Insured', 'Pat', 'Patient', 'POL9', 'G9', 'Seed Group', 'HMO', '2024-01-15', 'CLM9', 250, '2024-02-01', 'Paper', 'Seeded complaint', 'seed', '3');
INSERT INTO complaint_resolution (fk_cmp_uid, resolution_date, contact_provider, instype, clm_disposition_desc, claim_received_date, resolutiondesc, informationdesc, company_comments)
VALUES (900, '2024-03-20', 'Y', 'Fully insured', 'Paid in full', '2024-02-03', 'Processing error', 'Provider', 'Claim reprocessed');
