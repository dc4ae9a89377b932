/*
 * Shapes of ServiceTitan customer, location and job JSON as CommonMethods reads and writes it.
 * Lookups read the data array of an answer into Customer or Location lists, and a posted customer
 * comes back as a CustomerResponse. A posted CreateJobRequestModel is answered with a JobResponse
 * whose Job carries the job number, the type name and the invoice id. This namespace has its own
 * lower-case Address, so members that need the PascalCase Address or Contact of
 * ModelServices.Models name them in full.
 */
namespace ModelServices.Models.JobModels
{
    using System.Collections.Generic;

    public class Customer
    {
        public int? id { get; set; }

        public string name { get; set; }

        public string type { get; set; }

        public string email { get; set; }

        public bool active { get; set; }

        public bool doNotMail { get; set; }

        public bool doNotService { get; set; }

        public bool hasActiveMembership { get; set; }

        public ModelServices.Models.Address address { get; set; }

        public List<ModelServices.Models.Contact> contacts { get; set; }

        public List<object> memberships { get; set; }
    }

    public class CustomerResponse
    {
        public Customer data { get; set; }
    }

    public class JobCustomer
    {
        public int? id { get; set; }

        public string name { get; set; }

        /// <summary>
        /// Written under PascalCase keys such as StreetAddress when a job is posted, since
        /// Newtonsoft.Json keeps declared names.
        /// </summary>
        public ModelServices.Models.Address address { get; set; }

        public List<ModelServices.Models.Contact> contacts { get; set; }
    }

    /// <summary>
    /// A customer's location as ServiceTitan lists it.
    /// </summary>
    public class Location
    {
        public int? id { get; set; }

        public string name { get; set; }

        /// <summary>
        /// This namespace's Address, not ModelServices.Models.Address.
        /// </summary>
        public Address address { get; set; }
    }

    public class Address
    {
        public string street { get; set; }

        public string unit { get; set; }

        public string city { get; set; }

        public string state { get; set; }

        public string zip { get; set; }

        public string country { get; set; }

        public string streetAddress { get; set; }
    }

    public class CreateJobRequestModel
    {
        public string businessUnit { get; set; }

        public string campaign { get; set; }

        public string jobType { get; set; }

        public string start { get; set; }

        public string end { get; set; }

        public string arrivalWindowStart { get; set; }

        /// <summary>
        /// Sent under this exact name, lower-case e included.
        /// </summary>
        public string arrivalWindowend { get; set; }

        public string summary { get; set; }

        public ModelServices.Models.Location1 location { get; set; }

        public JobCustomer customer { get; set; }
    }

    public class JobResponse
    {
        public Job data { get; set; }
    }

    public class Job
    {
        public string jobNumber { get; set; }

        public JobType type { get; set; }

        public JobInvoice invoice { get; set; }
    }

    public class JobType
    {
        public string name { get; set; }
    }

    public class JobInvoice
    {
        /// <summary>
        /// Null when the job answer carries no invoice id.
        /// </summary>
        public int? id { get; set; }
    }

    public class PaymentType
    {
        public int id { get; set; }
    }
}
