/*
 * Shapes of ServiceTitan JSON for business units, campaigns, availability, customers, bookings and
 * locations, plus a list of public holidays. CommonMethods reads BusinessUnit and Campaign from
 * lookup answers, and posts CustomerInfo to bookings and CreateCustomer to customers. An
 * AvailibilityModel holds one Datum per business unit, each with its Range slots. Apart from
 * BusinessUnit.ToString, these classes hold only data.
 */
namespace ModelServices.Models
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A ServiceTitan business unit. It reads as its id wherever it is written into text.
    /// </summary>
    public class BusinessUnit
    {
        public int? id { get; set; }

        public string name { get; set; }

        /// <summary>
        /// Lets a unit be concatenated straight into text as its id. An id of 12 reads as "12", and
        /// a null id reads as empty text.
        /// </summary>
        public override string ToString()
        {
            return this.id.ToString();
        }
    }

    /// <summary>
    /// A ServiceTitan marketing campaign.
    /// </summary>
    public class Campaign
    {
        public string name { get; set; }
    }

    /// <summary>
    /// The ServiceTitan availability answer: the time slots of each business unit.
    /// </summary>
    public class AvailibilityModel
    {
        public List<Datum> data { get; set; }
    }

    public class Datum
    {
        public int businessUnitId { get; set; }

        public List<Range> ranges { get; set; }
    }

    public class Range
    {
        public DateTime date { get; set; }

        public string from { get; set; }

        public string to { get; set; }

        public bool availability { get; set; }
    }

    public class PublicHolidays
    {
        /// <summary>
        /// Get-only and created empty, so callers add to this one list and never replace it.
        /// </summary>
        public List<PublicHoliday> PublicHolidaysList { get; } = new List<PublicHoliday>();
    }

    public class PublicHoliday
    {
        public DateTime HolidayDate { get; set; }

        public string HolidayName { get; set; }
    }

    public class Contact
    {
        public int Id { get; set; }

        public bool Active { get; set; }

        public string Type { get; set; }

        public string Value { get; set; }

        public string ModifiedOn { get; set; }

        public string Memo { get; set; }
    }

    /// <summary>
    /// PascalCase names, so posted JSON uses keys like StreetAddress and Zip. JobModels has a
    /// separate lower-case Address.
    /// </summary>
    public class Address
    {
        public string StreetAddress { get; set; }

        public string Street { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string Country { get; set; }

        public string Zip { get; set; }

        public string Unit { get; set; }
    }

    /// <summary>
    /// A ServiceTitan booking.
    /// </summary>
    public class CustomerInfo
    {
        /// <summary>
        /// Posted to bookings with PascalCase keys. The bookings endpoint of the local Apis service
        /// lowers only the first letter of each top-level key, so the keys inside Contacts and
        /// Address keep their capitals.
        /// </summary>
        public bool Active { get; set; }

        public bool IsSendConfirmationEmail { get; set; }

        public int BusinessUnitId { get; set; }

        /// <summary>
        /// Plain text, not a customer object.
        /// </summary>
        public string Customer { get; set; }

        public string CustomerType { get; set; }

        public string Source { get; set; }

        public string Summary { get; set; }

        public string Start { get; set; }

        public string ExternalId { get; set; }

        public List<Contact> Contacts { get; set; }

        public Address Address { get; set; }
    }

    public class Location1
    {
        /// <summary>
        /// Not nullable, unlike JobModels.Location.id, so an unset id is written as 0.
        /// </summary>
        public int id { get; set; }

        public string name { get; set; }

        public Address address { get; set; }

        public List<Contact> contacts { get; set; }
    }

    public class CreateCustomer
    {
        public string name { get; set; }

        public Address address { get; set; }

        public List<Contact> contacts { get; set; }

        public List<Location1> locations { get; set; }
    }
}
