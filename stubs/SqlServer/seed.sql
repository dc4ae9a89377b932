-- SQL Server stand-in: the rows RouterServices needs to start with.

-- Garage (8EDDFB45-...) in 30301 goes to a new tenant (listed in NewTenentApiKey), in 30302 to a tenant
-- that is not listed, in 30303 to a tenant with no open slot; every other zip and product goes to eUC.
INSERT INTO ServiceTitanZipCodes (ZipCode, ApiKey, ProductRefId) VALUES
    (30301, 'newtenantkey', '8EDDFB45-DC09-4275-8A72-99D18472E9AC'),
    (30302, 'oldtenantkey', '8EDDFB45-DC09-4275-8A72-99D18472E9AC'),
    (30303, 'fulltenantkey', '8EDDFB45-DC09-4275-8A72-99D18472E9AC');

INSERT INTO PublicHolidays (HolidayDate, HolidayName) VALUES
    ('2026-12-25 00:00:00', 'Christmas Day'),
    ('2027-01-01 00:00:00', 'New Year''s Day');

-- The employees of site 5A1D0C2E-... get the notification email of each NPS order of that site.
INSERT INTO Employees (SiteRefID, Email) VALUES
    ('5A1D0C2E-4B7F-4C1A-9E55-1F2A3B4C5D6E', 'dispatch@site1.example'),
    ('5A1D0C2E-4B7F-4C1A-9E55-1F2A3B4C5D6E', 'manager@site1.example'),
    ('7B2E1D3F-5C8A-4D2B-8F66-2A3B4C5D6E7F', 'office@site2.example');
