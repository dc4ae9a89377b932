/*
 * WCF data contracts for an order and its items, the answer to a submitted order, and a day's
 * availability with its time slots. DataContractSerializer carries only members marked DataMember,
 * so a property added without the attribute never crosses the service boundary.
 * CommonMethods.CreateNewNPSOrderEmail puts the order's number, names, address, home phone,
 * appointment date, coverage code and comments into its message text.
 */
namespace ModelServices.Models
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// An order from the website or from NPS, as it crosses the service boundary.
    /// </summary>
    [DataContract]
    public class OrderInfo
    {
        /// <summary>
        /// Numbers from CommonMethods.GenerateUniqueueNumber are 12 characters long: the current
        /// date as yyMMdd, followed by the first six hex digits of a new Guid in upper case.
        /// </summary>
        [DataMember]
        public string OrderNumber { get; set; }

        [DataMember]
        public Guid ProductRefId { get; set; }

        /// <summary>
        /// A Guid missing from the message stays Guid.Empty, because the serializer leaves absent
        /// members at their default.
        /// </summary>
        [DataMember]
        public Guid SiteRefId { get; set; }

        [DataMember]
        public string SelectedSiteSubCategory { get; set; }

        /// <summary>
        /// Nullable, so an absent value is null rather than Guid.Empty.
        /// </summary>
        [DataMember]
        public Guid? PromoCodeRefID { get; set; }

        [DataMember]
        public string ZipCode { get; set; }

        [DataMember]
        public string Email { get; set; }

        [DataMember]
        public string FirstName { get; set; }

        [DataMember]
        public string LastName { get; set; }

        [DataMember]
        public string Address1 { get; set; }

        /// <summary>
        /// The order email joins this after Address1 with a space. A null value concatenates as
        /// empty text and leaves only the space.
        /// </summary>
        [DataMember]
        public string Address2 { get; set; }

        [DataMember]
        public string City { get; set; }

        [DataMember]
        public string State { get; set; }

        [DataMember]
        public string HomePhone { get; set; }

        [DataMember]
        public string HomeExt { get; set; }

        [DataMember]
        public string CellPhone { get; set; }

        [DataMember]
        public string CellExt { get; set; }

        /// <summary>
        /// In the order email a null date prints as nothing, and any other value prints in the
        /// server's current culture format.
        /// </summary>
        [DataMember]
        public DateTime? AppointmentDate { get; set; }

        [DataMember]
        public string Comments { get; set; }

        [DataMember]
        public string CoverageCode { get; set; }

        [DataMember]
        public string ProcessId { get; set; }

        [DataMember]
        public string CurrentUser { get; set; }

        [DataMember]
        public bool IsPayable { get; set; }

        [DataMember]
        public decimal GrandTotal { get; set; }

        [DataMember]
        public List<OrderItemInfo> OrderItemInfo { get; set; }
    }

    /// <summary>
    /// One item of an order.
    /// </summary>
    [DataContract]
    public class OrderItemInfo
    {
        [DataMember]
        public Guid ItemUnitTypeMaterialTypeSizeTypeID { get; set; }

        [DataMember]
        public Guid OrderItemTypeRefID { get; set; }

        [DataMember]
        public Guid? SpecialOfferID { get; set; }

        [DataMember]
        public Guid? TaxTypeRefID { get; set; }

        [DataMember]
        public decimal Price { get; set; }

        [DataMember]
        public int BasePrice { get; set; }

        [DataMember]
        public int Qty { get; set; }

        [DataMember]
        public string OtherDescription { get; set; }

        [DataMember]
        public string ItemMakeRefValue { get; set; }

        [DataMember]
        public string ItemModelRefValue { get; set; }

        [DataMember]
        public string ItemSerialRefValue { get; set; }
    }

    /// <summary>
    /// The answer to a submitted order: the order's id and number.
    /// </summary>
    [DataContract]
    public class ResponseObject
    {
        /// <summary>
        /// DataContractSerializer builds instances without running constructors, so a receiver gets
        /// both values only from the message.
        /// </summary>
        public ResponseObject(Guid orderId, string orderNumber)
        {
            this.OrderId = orderId;
            this.OrderNumber = orderNumber;
        }

        [DataMember]
        public Guid OrderId { get; set; }

        [DataMember]
        public string OrderNumber { get; set; }
    }

    /// <summary>
    /// A day and whether it can be booked, with its time slots.
    /// </summary>
    [DataContract]
    public class AvailabilityInfo
    {
        [DataMember]
        public DateTime RequestedDate { get; set; }

        [DataMember]
        public bool IsAvailable { get; set; }

        /// <summary>
        /// Null when the message has no TimeSlots member.
        /// </summary>
        [DataMember]
        public List<TimeSlotInfo> TimeSlots { get; set; }
    }

    /// <summary>
    /// A time slot of a day.
    /// </summary>
    [DataContract]
    public class TimeSlotInfo
    {
        [DataMember]
        public string StartTime { get; set; }

        [DataMember]
        public string EndTime { get; set; }
    }
}
