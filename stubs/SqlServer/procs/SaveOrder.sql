-- SQL Server stand-in for procedure SaveOrder: saves the order header and answers its OrderID and
-- OrderNumber (@OrderNumber when given, else a new one).
INSERT INTO Orders (OrderID, OrderNumber, FirstName, LastName, Email, Address1, Address2, City, State, ZipCode,
    HomePhone, HomePhoneExtension, CellPhone, CellPhoneExtension, AppointmentDate, SiteRefID,
    SelectedSiteTempSubCategoy, ProductRefID, WorkOrderNotes, PromoCodeRefID, IsNPS, CoverageCode, ProcessId,
    IsPayable, GrandTotal, ServiceTitan, CreatedBy, CreatedDate)
VALUES (NEWID(), COALESCE(@OrderNumber, (SELECT printf('W%07d', COUNT(*) + 1) FROM Orders)), @FirstName, @LastName,
    @Email, @Address1, @Address2, @City, @State, @ZipCode, @HomePhone, @HomePhoneExtension, @CellPhone,
    @CellPhoneExtension, @AppointmentDate, @SiteRefID, @SelectedSiteTempSubCategoy, @ProductRefID, @WorkOrderNotes,
    @PromoCodeRefID, @IsNPS, @CoverageCode, @ProcessId, @IsPayable, @GrandTotal, @ServiceTitan, @CurrentUser, GETDATE());

SELECT OrderID, OrderNumber FROM Orders WHERE rowid = last_insert_rowid();
