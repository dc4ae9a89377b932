-- SQL Server stand-in for procedure SaveOrderItem: saves one item of an order.
INSERT INTO OrderItems (OrderItemID, OrderID, ItemUnitTypeMaterialTypeSizeTypeID, SpecialOfferID, Price, Qty,
    OtherDescription, OrderItemTypeRefID, TaxTypeRefID, ItemMakeRefValue, ItemModelRefValue, ItemSerialRefValue,
    ServiceTitan, CreatedBy, CreatedDate)
VALUES (@OrderItemID, @OrderID, @ItemUnitTypeMaterialTypeSizeTypeID, @SpecialOfferID, @Price, @Qty,
    @OtherDescription, @OrderItemTypeRefID, @TaxTypeRefID, @ItemMakeRefValue, @ItemModelRefValue,
    @ItemSerialRefValue, @ServiceTitan, @CurrentUser, GETDATE());
