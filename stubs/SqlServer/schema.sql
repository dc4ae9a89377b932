-- SQL Server stand-in: the tables of ServiceTitanConfig and eUC that RouterServices' statements touch.
-- GUIDs are text compared without regard to letter case.

-- ServiceTitanConfig
CREATE TABLE ServiceTitanZipCodes (
    Id INTEGER PRIMARY KEY,
    ZipCode INT NOT NULL,
    ApiKey TEXT NOT NULL,
    ProductRefId TEXT NOT NULL COLLATE NOCASE);

CREATE TABLE PublicHolidays (
    HolidayDate TEXT NOT NULL,
    HolidayName TEXT NOT NULL);

CREATE TABLE NPSOrdersExistInServiceTitan (
    Id INTEGER PRIMARY KEY,
    NPSOrderNumber TEXT, ServiceTitanJobNumber TEXT, ProcessId TEXT, AppointmentDate TEXT,
    CurrentBalance TEXT, CurrentBalanceDate TEXT, Status TEXT, ExternalStatus TEXT, CoverageCode TEXT,
    UserName TEXT, CreatedDate TEXT, LastModDateTime TEXT, LastModUser TEXT, WorkOrderNotes TEXT,
    ItemUnitTypeMaterialTypeSizeTypeID TEXT);

-- eUC
CREATE TABLE Orders (
    OrderID TEXT PRIMARY KEY COLLATE NOCASE,
    OrderNumber TEXT NOT NULL UNIQUE,
    FirstName TEXT, LastName TEXT, Email TEXT, Address1 TEXT, Address2 TEXT, City TEXT, State TEXT, ZipCode TEXT,
    HomePhone TEXT, HomePhoneExtension TEXT, CellPhone TEXT, CellPhoneExtension TEXT, AppointmentDate TEXT,
    SiteRefID TEXT COLLATE NOCASE, SelectedSiteTempSubCategoy TEXT, ProductRefID TEXT COLLATE NOCASE,
    WorkOrderNotes TEXT, PromoCodeRefID TEXT COLLATE NOCASE, IsNPS INT, CoverageCode TEXT, ProcessId TEXT,
    IsPayable TEXT, GrandTotal TEXT, ServiceTitan INT, CreatedBy TEXT, CreatedDate TEXT);

CREATE TABLE OrderItems (
    OrderItemID TEXT PRIMARY KEY COLLATE NOCASE,
    OrderID TEXT NOT NULL COLLATE NOCASE REFERENCES Orders (OrderID),
    ItemUnitTypeMaterialTypeSizeTypeID TEXT COLLATE NOCASE, SpecialOfferID TEXT COLLATE NOCASE,
    Price REAL, Qty INT, OtherDescription TEXT, OrderItemTypeRefID TEXT COLLATE NOCASE,
    TaxTypeRefID TEXT COLLATE NOCASE, ItemMakeRefValue TEXT, ItemModelRefValue TEXT, ItemSerialRefValue TEXT,
    ServiceTitan INT, CreatedBy TEXT, CreatedDate TEXT);

CREATE TABLE Employees (
    EmployeeID INTEGER PRIMARY KEY,
    SiteRefID TEXT NOT NULL COLLATE NOCASE,
    Email TEXT NOT NULL);
