/*
 * Routes incoming orders, either NPS orders or website orders, to one of two back ends, chosen by
 * a zip code and product lookup. The constructor reads two connection strings and three on/off
 * switches. IsServiceTitanUser stores the matching row's API key in instance state, and the later
 * back-end calls need it, so it must run first. SubmitOrderToEUC saves the order and its items in
 * one jalbeTra transaction. SubmitOrderToServiceTitan builds a summary and either creates a
 * booking or, for eligible NPS orders, creates a job, ledger row, fee tasks, an invoice and
 * possibly a payment. Both entry points log failures and return null.
 */
namespace RouterServices
{
    using ModelServices.InvoiceModels.Models;
    using ModelServices.Libraries;
    using ModelServices.Models;
    using ModelServices.Models.JobModels;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Data;
    using System.Data.SqlClient;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Net.Mail;
    using System.Threading.Tasks;

    /// <summary>
    /// This class implements the <see cref="RouterServices.IRouterService" />.
    /// </summary>
    /// <seealso cref="RouterServices.IRouterService" />
    public partial class RouterService : IRouterService
    {
        /// <summary>
        /// The db connection string
        /// </summary>
        private string dbConnectionString = string.Empty;

        /// <summary>
        /// The e elviro connection string
        /// </summary>
        private string jalbeTraConnectionString = string.Empty;

        /// <summary>
        /// The service titan switch
        /// </summary>
        private bool serviceTitanSwitch;

        /// <summary>
        /// The create job in service titan
        /// </summary>
        private bool createJobInServiceTitan;

        /// <summary>
        /// The email notification switch
        /// </summary>
        private bool emailNotificationSwitch;

        /// <summary>
        /// The API key
        /// </summary>
        private string apiKey = string.Empty;

        /// <summary>
        /// The st zip code
        /// </summary>
        private string stZipCode = string.Empty;

        /// <summary>
        /// The product reference identifier
        /// </summary>
        private string productRefId = string.Empty;

        /// <summary>
        /// The garage product ref id
        /// </summary>
        private readonly Guid garageProductRefID = Guid.Parse("8EDDFB45-DC09-4275-8A72-99D18472E9AC");

        /// <summary>
        /// The carpet product ref id
        /// </summary>
        private readonly Guid carpetProductRefID = Guid.Parse("C9838B30-3783-4445-ADA1-05186DAC4700");

        /// <summary>
        /// The duct product ref id
        /// </summary>
        private readonly Guid ductProductRefID = Guid.Parse("1A6D010F-04D4-4860-A6AA-692079E535E8");

        /// <summary>
        /// The handyman product ref id
        /// </summary>
        private readonly Guid handymanProductRefID = Guid.Parse("E1676BA2-E449-4D61-875B-4D42A1BCC45E");

        /// <summary>
        /// The maid product ref id
        /// </summary>
        private readonly Guid maidProductRefID = Guid.Parse("E1FBD9B1-65B6-47B2-B9D6-B676C08FA7B0");

        /// <summary>
        /// Initializes a new instance of the <see cref="RouterService"/> class.
        /// </summary>
        public RouterService()
        {
            // Both connection strings are read once per instance. StConfigDataContainer serves
            // IsServiceTitanUser and the ledger insert, and jalbeTraDatabase serves
            // SubmitOrderToEUC. A missing entry throws here, so the service cannot be constructed
            // without it.
            dbConnectionString = ConfigurationManager.ConnectionStrings["StConfigDataContainer"].ToString();
            jalbeTraConnectionString = ConfigurationManager.ConnectionStrings["jalbeTraDatabase"].ToString();
            // Each switch is on for any value other than OFF, in any letter case, so only an exact
            // OFF turns it off. A missing key throws when ToString is called on null.
            serviceTitanSwitch = ConfigurationManager.AppSettings["ServiceTitanSwitch"].ToString().ToUpper() != "OFF";
            emailNotificationSwitch = ConfigurationManager.AppSettings["EmailNotificationSwitch"].ToString().ToUpper() != "OFF";
            createJobInServiceTitan = ConfigurationManager.AppSettings["CreateJobInServiceTitan"].ToString().ToUpper() != "OFF";
        }

        /// <summary>
        /// Submits the NPS order.
        /// </summary>
        /// <param name="order">The order.</param>
        /// <returns>ModelServices.Models.ResponseObject.</returns>
        public ResponseObject SubmitNPSOrder(OrderInfo order)
        {
            // Source tag passed to every Logger.Audit entry made by this method.
            const string source = "SubmitNPSOrder";

            Logger.Debug(order.OrderNumber + " - Inside SubmitNPSOrder");
            // The whole order is serialized with indentation for the audit entry below.
            string orderText = JsonConvert.SerializeObject(order, Newtonsoft.Json.Formatting.Indented);
            ResponseObject response = null;

            Logger.Audit(order.OrderNumber, source, string.Format("Order received from NPS: {0}", orderText));

            try
            {
                // IsServiceTitanUser runs first and stores the apiKey that
                // SubmitOrderToServiceTitan reads, so this call must come before that branch.
                if (this.IsServiceTitanUser(order.ZipCode, order.ProductRefId.ToString()) && this.serviceTitanSwitch)
                {
                    Logger.Audit(order.OrderNumber, source, "Service Titan User calling SubmitOrderToServiceTitan");
                    // isNPSOrder true keeps the order number that came with the order instead of a
                    // generated one.
                    response = this.SubmitOrderToServiceTitan(order, isNPSOrder: true);
                }
                else
                {
                    Logger.Audit(order.OrderNumber, source, "eUC User calling SubmitOrderToEUC");
                    response = this.SubmitOrderToEUC(order, isNPSOrder: true);
                }
            }
            catch (Exception ex)
            {
                // Any exception from either back end ends here. It is logged, using the inner
                // exception's message when there is one, and response stays null.
                if (ex.InnerException != null)
                {
                    Logger.Error(order.OrderNumber + " -  " + ex.InnerException.Message, ex);
                }
                else
                {
                    Logger.Error(order.OrderNumber + " - " + ex.Message, ex);
                }
            }

            try
            {
                // The notification runs after the submission attempt whatever its outcome. The
                // outer catch covers building the message and fetching the recipient list.
                if (this.emailNotificationSwitch)
                {
                    var emailSender = CommonMethods.CreateNewNPSOrderEmail(order, response.OrderId, true);

                    // Recipients are looked up by the OrderId returned from the back end.
                    var _empEmail = CommonMethods.GetEmployeesToEmail(response.OrderId);
                    foreach (var item in _empEmail)
                    {
                        try
                        {
                            // The same message object is reused. Its recipients are cleared and
                            // set to one address per send, so each employee gets a separate email
                            // and one failed send does not stop the rest.
                            emailSender.To.Clear();
                            emailSender.To.Add(item);
                            CommonMethods.SendEMail(emailSender);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Error sending New Web Order email. " + order.OrderNumber + " - " + ex.Message, ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error sending New Web Order email. " + order.OrderNumber + " - " + ex.Message, ex);
            }

            // Null when the submission threw; otherwise the back end's result.
            return response;
        }

        /// <summary>
        /// Submits the web order booking.
        /// </summary>
        /// <param name="order">The order.</param>
        /// <returns>ModelServices.Models.ResponseObject.</returns>
        public ResponseObject SubmitWebOrderBooking(OrderInfo order)
        {
            const string source = "SubmitWebOrderBooking";

            Logger.Debug(order.OrderNumber + " - Inside SubmitWebOrderBooking");
            // Serialized for the audit entry only; the back ends serialize the order again for
            // their own logs.
            string orderText = JsonConvert.SerializeObject(order, Newtonsoft.Json.Formatting.Indented);
            ResponseObject response = null;

            Logger.Audit(order.OrderNumber, source, string.Format("Order received from website {0}", orderText));

            try
            {
                // Same routing as SubmitNPSOrder, with isNPSOrder false. Web orders send no
                // notification email.
                if (this.IsServiceTitanUser(order.ZipCode, order.ProductRefId.ToString()) && this.serviceTitanSwitch)
                {
                    Logger.Audit(order.OrderNumber, source, "Service Titan User calling SubmitOrderToServiceTitan");
                    response = this.SubmitOrderToServiceTitan(order, isNPSOrder: false);
                }
                else
                {
                    Logger.Audit(order.OrderNumber, source, "Service Titan User calling SubmitOrderToEUC");
                    response = this.SubmitOrderToEUC(order, isNPSOrder: false);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the caller sees a null response instead of
                // an exception.
                if (ex.InnerException != null)
                {
                    Logger.Error(order.OrderNumber + " -  " + ex.InnerException.Message, ex);
                }
                else
                {
                    Logger.Error(order.OrderNumber + " - " + ex.Message, ex);
                }
            }

            return response;
        }

        /// <summary>
        /// Determines whether [is service titan user] [the specified zip code].
        /// </summary>
        /// <param name="zipCode">The zip code.</param>
        /// <param name="productRefId">The product reference identifier.</param>
        /// <returns><c>true</c> if [is service titan user] [the specified zip code]; otherwise, <c>false</c>.</returns>
        private bool IsServiceTitanUser(string zipCode, string productRefId)
        {
            const string source = "IsServiceTitanUser";
            bool result = false;

            using (SqlConnection connection = new SqlConnection(this.dbConnectionString))
            {
                // Looks up the zip and product pair. Only the first matching row is read.
                string commandText = "Select ZipCode,ApiKey,ProductRefId From ServiceTitanZipCodes Where ZipCode = @ZipCode And ProductRefId = @ProductRefId";
                Logger.CmdText(zipCode, source, commandText);
                using (SqlCommand Cmd = new SqlCommand(commandText, connection))
                {
                    // A null argument is sent as DBNull. Under standard SQL comparison it matches
                    // no row, so the method then relies on stZipCode as already stored.
                    Cmd.Parameters.AddWithValue("@ZipCode", (object)zipCode ?? DBNull.Value);
                    Cmd.Parameters.AddWithValue("@ProductRefId", (object)productRefId ?? DBNull.Value);
                    connection.Open();
                    SqlDataReader reader = Cmd.ExecuteReader();

                    // A matching row stores its zip, API key and product id in the instance fields
                    // that later calls on this instance read.
                    if (reader.Read())
                    {
                        this.stZipCode = reader["ZipCode"].ToString();
                        this.apiKey = reader["ApiKey"].ToString();
                        this.productRefId = reader["ProductRefId"].ToString();
                    }

                    Logger.CmdText(string.Format("{0} - ", zipCode), source, commandText);

                    connection.Close();

                    // The result is true when stZipCode holds a number above zero; for example,
                    // "07302" parses to 7302. A non-numeric stored zip makes int.Parse throw.
                    if (!string.IsNullOrEmpty(this.stZipCode) && int.Parse(this.stZipCode) > 0) { result = true; }
                }
            }

            return result;
        }

        /// <summary>
        /// Submits the order to euc.
        /// </summary>
        /// <param name="order">The order.</param>
        /// <param name="isNPSOrder">if set to <c>true</c> [is NPS order].</param>
        /// <returns>ModelServices.Models.ResponseObject.</returns>
        private ResponseObject SubmitOrderToEUC(OrderInfo order, bool isNPSOrder)
        {
            const string source = "SubmitOrderToEUC";
            Guid orderId = Guid.Empty;
            // A web order has no number yet, so null is sent and the SaveOrder procedure returns
            // one. An NPS order keeps its own number.
            string orderNumber = isNPSOrder ? order.OrderNumber : null;
            // Log entries are keyed by the order number for NPS orders and by the customer's email
            // for web orders.
            string identifier = isNPSOrder ? order.OrderNumber : order.Email;

            bool isServiceTitanOrder = false; // For EUC Order this switch should come in as false always.
            string orderText = JsonConvert.SerializeObject(order);

            Logger.Audit(identifier, source, "Inside SubmitOrderToEUC: " + orderText);

            using (var connection = new SqlConnection(this.jalbeTraConnectionString))
            {
                connection.Open();

                var saveOrderSQLStmt = "SaveOrder";
                var saveOrderItemSQLStmt = "SaveOrderItem";

                // The order row and every item row go through one transaction, committed only
                // after the last item is saved.
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    try
                    {
                        using (var cmd = new SqlCommand(saveOrderSQLStmt, connection, transaction))
                        {
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.Parameters.Add("@FirstName", SqlDbType.NVarChar, 100).Value = order.FirstName;
                            cmd.Parameters.Add("@LastName", SqlDbType.NVarChar, 100).Value = order.LastName;
                            cmd.Parameters.Add("@Email", SqlDbType.NVarChar, 100).Value = order.Email;
                            cmd.Parameters.Add("@Address1", SqlDbType.NVarChar, 40).Value = order.Address1;
                            cmd.Parameters.Add("@Address2", SqlDbType.NVarChar).Value = order.Address2;
                            cmd.Parameters.Add("@City", SqlDbType.NVarChar, 40).Value = order.City;
                            cmd.Parameters.Add("@State", SqlDbType.Char, 2).Value = order.State;
                            cmd.Parameters.Add("@ZipCode", SqlDbType.NVarChar, 9).Value = order.ZipCode;
                            cmd.Parameters.Add("@HomePhone", SqlDbType.NVarChar, 10).Value = order.HomePhone;
                            cmd.Parameters.Add("@HomePhoneExtension", SqlDbType.NVarChar, 5).Value = order.HomeExt;
                            cmd.Parameters.Add("@CellPhone", SqlDbType.NVarChar, 10).Value = order.CellPhone;
                            cmd.Parameters.Add("@CellPhoneExtension", SqlDbType.NVarChar, 5).Value = order.CellExt;
                            // A missing appointment date is sent as DBNull explicitly, not left
                            // unset.
                            if (!order.AppointmentDate.HasValue)
                            {
                                cmd.Parameters.Add("@AppointmentDate", SqlDbType.DateTime2, 5).Value = DBNull.Value;
                            }
                            else
                            {
                                cmd.Parameters.Add("@AppointmentDate", SqlDbType.DateTime2, 5).Value = order.AppointmentDate;
                            }

                            cmd.Parameters.Add("@SiteRefID", SqlDbType.UniqueIdentifier).Value = order.SiteRefId;
                            cmd.Parameters.Add("@SelectedSiteTempSubCategoy", SqlDbType.NVarChar, 50).Value = order.SelectedSiteSubCategory;
                            cmd.Parameters.Add("@ProductRefID", SqlDbType.UniqueIdentifier).Value = order.ProductRefId;
                            cmd.Parameters.Add("@WorkOrderNotes", SqlDbType.VarChar, 8000).Value = order.Comments;
                            cmd.Parameters.Add("@CurrentUser", SqlDbType.NVarChar).Value = "RouterServices";
                            cmd.Parameters.Add("@PromoCodeRefID", SqlDbType.UniqueIdentifier).Value = order.PromoCodeRefID;
                            cmd.Parameters.Add("@IsNPS", SqlDbType.Bit).Value = isNPSOrder;
                            cmd.Parameters.Add("@OrderNumber", SqlDbType.VarChar, 10).Value = orderNumber;

                            cmd.Parameters.Add("@CoverageCode", SqlDbType.VarChar, 10).Value = order.CoverageCode;
                            cmd.Parameters.Add("@ProcessId", SqlDbType.VarChar, 10).Value = order.ProcessId;
                            cmd.Parameters.Add("@IsPayable", SqlDbType.VarChar, 10).Value = order.IsPayable;
                            cmd.Parameters.Add("@GrandTotal", SqlDbType.VarChar, 10).Value = order.GrandTotal;
                            cmd.Parameters.Add("@ServiceTitan", SqlDbType.Bit).Value = isServiceTitanOrder;
                            cmd.CommandText = saveOrderSQLStmt;

                            // SaveOrder answers with one row holding the new OrderID and
                            // OrderNumber. Every item row below refers to that OrderID.
                            using (var reader = cmd.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    orderId = Guid.Parse(reader["OrderID"].ToString());
                                    orderNumber = reader["OrderNumber"].ToString();
                                    Logger.Audit(string.Format("OrderID returned from euc : {0} and orderNumber is {1}", orderId, orderNumber));
                                }
                                else
                                {
                                    // A DataException is not a SqlException, so it skips the catch
                                    // below. The uncommitted transaction is rolled back when its
                                    // using block disposes it, and the exception reaches the
                                    // public entry point.
                                    throw new DataException("Unable to retrieve OrderID and OrderNumber.");
                                }
                            }

                            // Each item gets a fresh OrderItemID and is saved through
                            // SaveOrderItem on the same connection and transaction. A null item
                            // list throws here and rolls back the same way.
                            foreach (var item in order.OrderItemInfo)
                            {
                                using (var saveOrderItemCmd = new SqlCommand(saveOrderItemSQLStmt, connection, transaction))
                                {
                                    saveOrderItemCmd.CommandType = CommandType.StoredProcedure;
                                    saveOrderItemCmd.Parameters.Add("@OrderItemID", SqlDbType.UniqueIdentifier).Value = Guid.NewGuid();
                                    saveOrderItemCmd.Parameters.Add("@OrderID", SqlDbType.UniqueIdentifier).Value = orderId;
                                    saveOrderItemCmd.Parameters.Add("@ItemUnitTypeMaterialTypeSizeTypeID", SqlDbType.UniqueIdentifier).Value = item.ItemUnitTypeMaterialTypeSizeTypeID;
                                    saveOrderItemCmd.Parameters.Add("@SpecialOfferID", SqlDbType.UniqueIdentifier).Value = item.SpecialOfferID;
                                    saveOrderItemCmd.Parameters.Add("@Price", SqlDbType.Decimal).Value = item.Price;
                                    saveOrderItemCmd.Parameters.Add("@Qty", SqlDbType.Int).Value = item.Qty;
                                    saveOrderItemCmd.Parameters.Add("@OtherDescription", SqlDbType.VarChar, 255).Value = item.OtherDescription;
                                    saveOrderItemCmd.Parameters.Add("@OrderItemTypeRefID", SqlDbType.UniqueIdentifier).Value = item.OrderItemTypeRefID;
                                    saveOrderItemCmd.Parameters.Add("@TaxTypeRefID", SqlDbType.UniqueIdentifier).Value = item.TaxTypeRefID;
                                    saveOrderItemCmd.Parameters.Add("@CurrentUser", SqlDbType.NVarChar, 20).Value = "RouterServices";
                                    saveOrderItemCmd.Parameters.Add("@ItemMakeRefValue", SqlDbType.NVarChar, 50).Value = item.ItemMakeRefValue;
                                    saveOrderItemCmd.Parameters.Add("@ItemModelRefValue", SqlDbType.NVarChar, 50).Value = item.ItemModelRefValue;
                                    saveOrderItemCmd.Parameters.Add("@ItemSerialRefValue", SqlDbType.NVarChar, 50).Value = item.ItemSerialRefValue;
                                    saveOrderItemCmd.Parameters.Add("@ServiceTitan", SqlDbType.Bit).Value = isServiceTitanOrder;

                                    saveOrderItemCmd.CommandText = saveOrderItemSQLStmt;
                                    saveOrderItemCmd.ExecuteNonQuery();
                                }
                            }

                            // Commit happens only after every item is saved, so a failure part way
                            // leaves neither the order nor any of its items written.
                            transaction.Commit();
                            Logger.Audit(identifier, source, string.Format("Successfully Added to jalbeTra!! Order#: {0} OrderId: {1}", orderNumber, orderId));
                        }
                    }
                    catch (SqlException ex)
                    {
                        // On a SQL error the transaction is rolled back, and the method returns
                        // instead of throwing. The response holds Guid.Empty and carries the error
                        // message where the order number would go.
                        transaction.Rollback();
                        Logger.Error(identifier + " - " + ex.Message, ex);
                        return new ResponseObject(Guid.Empty, ex.Message);
                    }
                    finally
                    {
                        connection.Close();
                    }
                }

                connection.Close();
            }

            // Returns the OrderID and OrderNumber read from SaveOrder.
            return new ResponseObject(orderId, orderNumber);
        }

        /// <summary>
        /// Submits the order to service titan.
        /// </summary>
        /// <param name="order">The order.</param>
        /// <param name="isNPSOrder">if set to <c>true</c> [is NPS order].</param>
        /// <returns>ModelServices.Models.ResponseObject.</returns>
        private ResponseObject SubmitOrderToServiceTitan(OrderInfo order, bool isNPSOrder)
        {
            const string source = "SubmitOrderToServiceTitan";
            Logger.Debug(order.OrderNumber + string.Format(" - Inside {0}", source));

            // Decides below whether an NPS order may create a job. The apiKey loaded by
            // IsServiceTitanUser is searched for as a substring of the NewTenentApiKey setting, so
            // a setting listing several keys matches any of them.
            var isNewTenant = ConfigurationManager.AppSettings["NewTenentApiKey"].ToString().Contains(this.apiKey);

            string orderText = JsonConvert.SerializeObject(order);
            string payLoadTitle = string.Empty;
            string payLoad = string.Empty;
            string itemDetails = string.Empty;
            string orderNumber = string.Empty;
            int itemNumber = 0;
            string notes = string.Empty;
            decimal orderAmount = 0;
            string itemUnitTypeMaterialTypeSizeTypeIDs = string.Empty;

            List<Item> feeItems = new List<Item>();
            List<Item> accessFees = new List<Item>();
            // A generated number serves web orders; NPS orders replace it with their own number
            // below.
            orderNumber = CommonMethods.GenerateUniqueueNumber();
            // GetBusinessUnit and GetCampaign both use the apiKey loaded by IsServiceTitanUser.
            // The campaign chosen is the first whose name contains NPS, and it is read only when a
            // job is created.
            var productBusinessUnit = CommonMethods.GetBusinessUnit(order.ProductRefId.ToString(), this.apiKey);
            var npsCampaign = CommonMethods.GetCampaign(this.apiKey).Where(c => c.name.Contains("NPS")).FirstOrDefault();
            // The product code is the first two characters of CoverageCode; for example, "AB1234"
            // gives "AB". A code shorter than two characters throws here, outside the try below,
            // and so reaches the entry point.
            string productCode = order.CoverageCode != null ? order.CoverageCode.Substring(0, 2) : string.Empty;
            int deductible = 0;
            // The amount is read as the digits starting six past "DED", up to the cents. For
            // example, "DED: $75.00" gives 75. Any parse failure falls back to 0.
            if (order.Comments != null && order.Comments.Contains("DED"))
            {
                try
                {
                    deductible = int.Parse(new string(order.Comments.Substring(order.Comments.IndexOf("DED") + 6).TakeWhile(char.IsDigit).ToArray()));
                }
                catch (Exception)
                {
                    deductible = 0;
                }
            }

            if (isNPSOrder)
            {
                orderNumber = order.OrderNumber;
                // For example, "NPS-12345" becomes "NPS Order# 12345" in the notes.
                notes = "NPS Order# " + orderNumber.Replace("NPS-", string.Empty);
                notes += "\r\n CoverageCode : " + order.CoverageCode;
                payLoadTitle = orderNumber + " - NPS Order Payload : ";
            }
            else
            {
                notes = "Web Order# " + orderNumber;
                payLoadTitle = orderNumber + " - Web Order Payload : ";

                // A web order without items carries its comments at the start of the summary
                // instead of inside item blocks.
                if (order.OrderItemInfo == null || !order.OrderItemInfo.Any()) { payLoad += order.Comments; }
            }

            // The notes come after any web comments and before the numbered item blocks.
            payLoad += notes;

            // itemDetails is overwritten for each item, so only the last item's make, model and
            // serial remain once the loop ends.
            foreach (var item in order.OrderItemInfo)
            {
                // orderAmount adds each item's Price alone; two items priced 50 and 25 give 75
                // whatever their Qty. This sum goes into the summary and the ledger's
                // CurrentBalance.
                itemNumber++;
                orderAmount += item.Price;
                itemDetails = "ItemMake : " + item.ItemMakeRefValue + " \r\n ItemModel : " + item.ItemModelRefValue + " \r\n ItemSerial :  " + item.ItemSerialRefValue
                    + " \r\n CoverageCode : " + order.CoverageCode + " \r\n ProcessId : " + order.ProcessId + " \r\n ";
                // The ids are joined with a leading comma, so items A and B give ",A,B", which is
                // stored in the ledger row.
                itemUnitTypeMaterialTypeSizeTypeIDs += "," + item.ItemUnitTypeMaterialTypeSizeTypeID;
                // For NPS orders each item also yields posting entries. accessFees gets one entry
                // at the item's price and base cost, later used as the adjustment invoice lines,
                // and feeItems gets two entries.
                if (isNPSOrder)
                {
                    payLoad = payLoad + "\r\n" + itemNumber + ")" + ". " + "OrderItem" + " \r\n NPS Appointment Date : "
                        + order.AppointmentDate + " \r\n Item Description : " + item.OtherDescription + " \r\n Item Price : " + item.Price + " \r\n Customer Note : "
                        + order.Comments + " \r\n " + itemDetails;

                    // This item is for Posting - Start
                    accessFees.Add(new Item()
                    {
                        id = null,
                        description = item.OtherDescription,
                        skuName = CommonMethods.GetSkuName(productCode),
                        quantity = item.Qty,
                        unitPrice = item.Price,
                        cost = item.BasePrice,
                        itemGroupName = string.Empty,
                        itemGroupRootId = 0,
                        signature = string.Empty,
                        isAddOn = false,
                        technicianAcknowledgementSignature = string.Empty,
                        inventoryWarehouseName = string.Empty
                    });

                    // The first fee entry of each item always has a zero price. Only feeItems[0]
                    // and feeItems[1], the first item's pair, are later sent as invoice tasks.
                    feeItems.Add(new Item
                    {
                        id = null,
                        description = item.OtherDescription,
                        skuName = CommonMethods.GetSkuName(productCode),
                        quantity = item.Qty,
                        unitPrice = decimal.Zero,
                        cost = 0,
                        itemGroupName = string.Empty,
                        itemGroupRootId = 0,
                        signature = string.Empty,
                        isAddOn = false,
                        technicianAcknowledgementSignature = string.Empty,
                        inventoryWarehouseName = string.Empty
                    });
                    // With a deductible of 75 and a product code containing PT, this entry uses
                    // the Warranty-NPS-Deductible-PT sku at unit price 75. In any other case it
                    // uses GetSkuName at price 0.
                    feeItems.Add(new Item
                    {
                        id = null,
                        description = item.OtherDescription,
                        skuName = deductible > 0 && productCode.Contains("PT") ? "Warranty-NPS-Deductible-PT" : CommonMethods.GetSkuName(productCode),
                        quantity = item.Qty,
                        unitPrice = deductible > 0 && productCode.Contains("PT") ? deductible : 0,
                        cost = 0,
                        itemGroupName = string.Empty,
                        itemGroupRootId = 0,
                        signature = string.Empty,
                        isAddOn = false,
                        technicianAcknowledgementSignature = string.Empty,
                        inventoryWarehouseName = string.Empty
                    });

                    // This item is for Posting- End
                }
                else
                {
                    payLoad = payLoad + "\r\n" + itemNumber + ")" + ". " + "OrderItem" + " \r\n Schedule Date : "
                       + order.AppointmentDate + " \r\n Item Description : " + item.OtherDescription + " \r\n Item Price : " + item.Price + " \r\n Customer Note : "
                       + order.Comments + " \r\n ";
                }
            }

            // When IsPayable is true, the summary shows a total of 0.0; otherwise it shows the sum
            // of the item prices.
            payLoad += order.IsPayable ? "Order Total Amount : 0.0" : "Order Total Amount : " + orderAmount;

            Logger.Audit(orderNumber, source, $"orderType: {payLoadTitle} - {orderText}");

            List<ModelServices.Models.Contact> contacts = new List<ModelServices.Models.Contact>();

            // Get the email address & Dial Tone Numbers for the Customer Code.
            contacts.Add(new ModelServices.Models.Contact()
            {
                Id = 1,
                Active = true,
                Type = "Email",
                Value = string.IsNullOrEmpty(order.Email) ? "noemail@noemail.com" : order.Email,
                ModifiedOn = DateTime.Now.ToString(),
                Memo = string.Empty,
            });

            // Missing phones are replaced by a fixed placeholder, so the contact list always holds
            // three entries: email, landline and mobile.
            contacts.Add(new ModelServices.Models.Contact()
            {
                Id = 1,
                Active = true,
                Type = "LandlinePhone",
                Value = string.IsNullOrEmpty(order.HomePhone) ? "000000000" : order.HomePhone,
                ModifiedOn = DateTime.Now.ToString(),
                Memo = "Ext : " + order.HomeExt,
            });

            contacts.Add(new ModelServices.Models.Contact()
            {
                Id = 2,
                Active = true,
                Type = "MobilePhone",
                Value = string.IsNullOrEmpty(order.CellPhone) ? "000000000" : order.CellPhone,
                ModifiedOn = DateTime.Now.ToString(),
                Memo = "Ext : " + order.CellExt,
            });

            // Every apostrophe is removed from the summary, which then serves as the booking
            // summary, the job summary and the ledger row's WorkOrderNotes.
            payLoad = payLoad.Contains("'") ? payLoad.Replace("'", string.Empty) : payLoad;

            // The same address object is used for the booking, the new customer and that
            // customer's location.
            ModelServices.Models.Address customerAddress = new ModelServices.Models.Address()
            {
                StreetAddress = string.Empty,
                Street = order.Address1,
                City = order.City,
                State = order.State,
                Country = "USA",
                Zip = order.ZipCode,
                Unit = order.Address2
            };

            // The booking is built on both paths but sent only in the booking branch. A missing
            // business unit id becomes 0, and a missing appointment becomes 1970-01-01.
            CustomerInfo booking = new CustomerInfo()
            {
                Active = true,
                BusinessUnitId = productBusinessUnit.id ?? 0,
                Customer = order.FirstName + " " + order.LastName,
                CustomerType = "Residential",
                Source = order.SelectedSiteSubCategory,
                Summary = payLoad,
                Start = order.AppointmentDate != null ? order.AppointmentDate.ToString() : new DateTime(1970, 1, 1).ToString(),
                IsSendConfirmationEmail = true,
                ExternalId = orderNumber,
                Contacts = contacts,
                Address = customerAddress
            };

            try
            {
                // Jobs are created only for NPS orders when the CreateJobInServiceTitan switch is
                // on and the apiKey is found in NewTenentApiKey. Every other order becomes a
                // booking.
                if (isNPSOrder && this.createJobInServiceTitan && isNewTenant)
                {
                    var location = new Location1()
                        {
                            address = customerAddress, contacts = contacts,
                            name = order.FirstName + " " + order.LastName
                        };
                    List<Location1> locations = new List<Location1> { location };
                    CreateCustomer c = new CreateCustomer()
                        {
                            address = customerAddress,
                            name = order.FirstName + " " + order.LastName, contacts = contacts,
                            locations = locations
                        };
                    // The customer is looked up by full name. When one exists, its data is copied
                    // into the same CustomerResponse shape that CreateCustomer returns, so the
                    // code after this reads one shape either way.
                    var customer = CommonMethods.GetServiceTitanCustomer(c.name, this.apiKey);

                    CustomerResponse createCustomerResponse = null;
                    if (customer != null)
                    {
                        createCustomerResponse = new CustomerResponse
                        {
                            data = new ModelServices.Models.JobModels.Customer
                            {
                                active = customer.active, address = customer.address,
                                contacts = customer.contacts, email = customer.email,
                                doNotMail = customer.doNotMail, doNotService = customer.doNotService,
                                hasActiveMembership = customer.hasActiveMembership,
                                id = customer.id ?? 0,
                                memberships = customer.memberships, name = customer.name,
                                type = customer.type
                            }
                        };
                    }
                    else
                    {
                        createCustomerResponse = CommonMethods.CreateCustomer(c, this.apiKey);
                    }

                    JobCustomer customerData = new JobCustomer()
                    {
                        address = createCustomerResponse.data.address,
                        contacts = createCustomerResponse.data.contacts, name = createCustomerResponse.data.name,
                        id = createCustomerResponse.data.id
                    };
                    // An empty country on the customer's address is filled with USA.
                    customerData.address.Country = string.IsNullOrEmpty(customerData.address.Country) ? "USA" : customerData.address.Country;
                    // The location is also looked up by name. If none is found, customerLocation
                    // is null and the next line throws, which the generic catch logs and passes on.
                    var customerLocation = CommonMethods.GetLocation(customerData.name, this.apiKey);
                    Location1 customerLocationData = new Location1()
                    {
                        address = new ModelServices.Models.Address()
                        {
                            City = customerLocation.address.city,
                            Country = customerLocation.address.country, State = customerLocation.address.state,
                            Street = customerLocation.address.street,
                            StreetAddress = customerLocation.address.streetAddress,
                            Unit = customerLocation.address.unit, Zip = customerLocation.address.zip
                        },
                        contacts = createCustomerResponse.data.contacts,
                        id = customerLocation.id ?? 0,
                        name = customerLocation.name
                    };

                    // start and arrivalWindowStart fall back to 1970-01-01 when there is no
                    // appointment. end and arrivalWindowend use the nullable's ToString, which
                    // then gives an empty string.
                    var jobDetail = new CreateJobRequestModel()
                    {
                        businessUnit = productBusinessUnit.name,
                        campaign = npsCampaign.name, jobType = "NPS-" + productCode,
                        location = customerLocationData,
                        start = (order.AppointmentDate != null ? order.AppointmentDate.ToString() : new DateTime(1970, 1, 1).ToString()),
                        end = order.AppointmentDate.ToString(), customer = customerData,
                        arrivalWindowStart = (order.AppointmentDate != null ? order.AppointmentDate.ToString() : new DateTime(1970, 1, 1).ToString()),
                        arrivalWindowend = order.AppointmentDate.ToString(), summary = payLoad
                    };

                    var createJobResponse = CommonMethods.CreateServiceTitanJob(jobDetail, this.apiKey);
                    // The whole reply is serialized so it can go into the success log or the
                    // exception message.
                    string createJobContent = JsonConvert.SerializeObject(createJobResponse);
                    // Everything inside this block runs only when the job came back with a job
                    // number. If it did not, the job was not created and the order fails.
                    if (createJobResponse != null && createJobResponse.data != null && !string.IsNullOrEmpty(createJobResponse.data.jobNumber))
                    {
                        // Post Invoice in Service Titan - Start
                        using (var svcTConnection = new SqlConnection(this.dbConnectionString))
                        {
                            // The ledger row links the NPS order number to the new job number. It
                            // starts with both statuses set to Pending and stamps the server time
                            // as the created and modified dates.
                            string createLedgerSQLStmt = @"INSERT INTO
                    [dbo].[NPSOrdersExistInServiceTitan] ([NPSOrderNumber],[ServiceTitanJobNumber],[ProcessId],[AppointmentDate]
                    ,[CurrentBalance],[CurrentBalanceDate],[Status],[ExternalStatus],[CoverageCode]
                    ,[UserName],[CreatedDate],[LastModDateTime],[LastModUser],[WorkOrderNotes]
                    ,[ItemUnitTypeMaterialTypeSizeTypeID])VALUES(@NPSOrderNumber,@ServiceTitanJobNumber,@ProcessId,
                    @AppointmentDate,@CurrentBalance, GetDate(),'Pending','Pending',@CoverageCode,@CurrentUser,
                    GetDate(), GetDate(), @CurrentUser,@WorkOrderNotes,@ItemUnitTypeMaterialTypeSizeTypeID)";

                            Logger.CmdText(createJobResponse.data.jobNumber, source, createLedgerSQLStmt);

                            using (var Cmd = new SqlCommand(createLedgerSQLStmt, svcTConnection))
                            {
                                // The row is written before the task, invoice and payment calls
                                // and shares no transaction with them, so a later failure in this
                                // block leaves it in place.
                                if (svcTConnection.State == ConnectionState.Closed) { svcTConnection.Open(); }
                                Cmd.CommandType = CommandType.Text;
                                Cmd.Parameters.AddWithValue("@NPSOrderNumber", (object)orderNumber ?? string.Empty);
                                Cmd.Parameters.AddWithValue("@ServiceTitanJobNumber", createJobResponse.data.jobNumber);
                                Cmd.Parameters.AddWithValue("@ProcessId", (object)order.ProcessId ?? string.Empty);
                                // The appointment date and the balance are sent as text.
                                Cmd.Parameters.AddWithValue("@AppointmentDate", order.AppointmentDate.ToString());
                                Cmd.Parameters.AddWithValue("@CurrentBalance", orderAmount.ToString());
                                Cmd.Parameters.AddWithValue("@CoverageCode", (object)order.CoverageCode ?? string.Empty);
                                Cmd.Parameters.AddWithValue("@CurrentUser", (object)order.CurrentUser ?? string.Empty);
                                Cmd.Parameters.AddWithValue("@WorkOrderNotes", payLoad);
                                Cmd.Parameters.AddWithValue("@ItemUnitTypeMaterialTypeSizeTypeID", itemUnitTypeMaterialTypeSizeTypeIDs);
                                Cmd.ExecuteNonQuery();
                            }
                        }

                        // Adding Task for Access Fees Starts.
                        if (createJobResponse.data.type.name.Contains("PT"))
                        {
                            /* Create Access Fee Task. */
                            CommonMethods.CreateTaskForInvoiceInServiceTitan(feeItems[0], createJobResponse.data.invoice.id, this.apiKey);

                            /* Create Deductible Fee Task. */
                            CommonMethods.CreateTaskForInvoiceInServiceTitan(feeItems[1], createJobResponse.data.invoice.id, this.apiKey);
                        }
                        else
                        {
                            // Job types without PT in their name get only the zero-price fee task.
                            // PT types get it plus the deductible task. Both indexes exist only
                            // when the order had at least one item.
                            CommonMethods.CreateTaskForInvoiceInServiceTitan(feeItems[0], createJobResponse.data.invoice.id, this.apiKey);
                        }

                        // Adding Task for Access Fees ends.

                        // Post the Payments - Start.
                        InvoiceModel createInvoice = new InvoiceModel()
                        {
                            adjustmentToId = createJobResponse.data.invoice.id ?? 0,
                            number = createJobResponse.data.jobNumber + "-1",
                            invoicedOn = order.AppointmentDate.ToString(),
                            tax = new List<int> { 0 },
                            subtotal = new List<decimal> { order.GrandTotal },
                            summary = order.Comments,
                            items = accessFees,
                            royaltyStatus = "Pending",
                            royaltyDate = string.Empty,
                            royaltyMemo = string.Empty,
                            royaltySentOn = string.Empty
                        };

                        // Create Adjustment Invoice - Start.
                        var serviceTitanCreateInvoiceResponse = CommonMethods.CreateAdjustmentInvoiceInServiceTitan(createInvoice, this.apiKey);

                        // The adjustment invoice just created is numbered with the job number plus
                        // "-1", lists the accessFees entries and has GrandTotal as its subtotal.
                        // Only job types without PT in their name then get an automatic payment
                        // against it.
                        if (!createJobResponse.data.type.name.Contains("PT"))
                        {
                            // The payment type is looked up by the job type's name.
                            var paymentType = CommonMethods.GetPaymentTypes(createJobResponse.data.type.name, this.apiKey);

                            // Create Payment - Start.
                            PaymentModel payment = new PaymentModel()
                            {
                                typeId = paymentType.id,
                                memo = "This is the auto payment for " + createJobResponse.data.type.name,
                                paidOn = DateTime.Today,
                                splits = new List<Split>
                                {
                                    new Split
                                    {
                                        // The full GrandTotal is paid in one split, converted from
                                        // decimal to double through its text form, and booked
                                        // against the adjustment invoice's id.
                                        amount = double.Parse(order.GrandTotal.ToString()),
                                        invoiceId = serviceTitanCreateInvoiceResponse.data.id
                                    }
                                },
                                active = true,
                                transactionStatus = "Success"
                            };

                            CommonMethods.CreatePaymentInServiceTitan(payment, this.apiKey);
                            // Create Payment - End.
                        }

                        // Create Adjustment Invoice - End.
                        // Post the Payments - End.
                    }
                    else
                    {
                        // Thrown into the generic catch below, which logs and rethrows it.
                        // SubmitNPSOrder then logs it again and returns null.
                        throw new DataException("Unable to retrieve the job number : Response from Create Job Api " + createJobContent);
                    }

                    // On success, the returned order number is the job number instead of the NPS
                    // number.
                    orderNumber = createJobResponse.data.jobNumber;
                    Logger.Audit(orderNumber + " : Job created successfully : Response from Create Job Api " + createJobContent);
                    // Post Invoice in Service Titan - End
                }
                else
                {
                    // The booking is sent with the order number as its ExternalId. Web orders
                    // therefore return the generated number.
                    string createBookingResponse = CommonMethods.CreateServiceTitanBooking(booking, orderNumber, this.apiKey);
                    Logger.Audit(orderNumber + " - Booking created successfully : Response from Create Booking Api: " + createBookingResponse);
                }
            }
            catch (WebException ex)
            {
                // A WebException may carry the server's reply. When it does, the body is read and
                // logged in place of the bare message; either way the exception is rethrown.
                if (ex.Response == null)
                {
                    Logger.Error("Error in creating booking or job : WebException : " + ex.Message, ex);
                }
                else
                {
                    using (Stream stream = ex.Response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string respString = reader.ReadToEnd();
                        Logger.Error("Error in creating booking or job : WebException : " + respString, ex);
                    }
                }

                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and rethrown unchanged, for the entry point to log
                // and turn into a null response.
                Logger.Error("Error in creating booking or job: " + ex.Message, ex);
                throw;
            }

            // No order Guid exists on this path, so the default Guid is returned together with the
            // job, NPS or generated number.
            return new ResponseObject(default(Guid), orderNumber);
        }
    }
}
