namespace ModelServices.Libraries
{
    using ModelServices.InvoiceModels.Models;
    using ModelServices.Models;
    using ModelServices.Models.JobModels;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Net;
    using System.Net.Mail;
    using System.Text;

    /// <summary>
    /// Calls to the ServiceTitan API, order numbers, and the notification emails.
    /// </summary>
    public static class CommonMethods
    {
        public static BusinessUnit GetBusinessUnit(string productRefId, string apiKey)
        {
            return Data<List<BusinessUnit>>(Request("businessunits?filter.productRefId=" + Uri.EscapeDataString(productRefId), apiKey)).FirstOrDefault();
        }

        public static List<Campaign> GetCampaign(string apiKey)
        {
            return Data<List<Campaign>>(Request("campaigns", apiKey));
        }

        /// <summary>
        /// Gets the first customer of that name, or null when there is none.
        /// </summary>
        public static ModelServices.Models.JobModels.Customer GetServiceTitanCustomer(string name, string apiKey)
        {
            return Data<List<ModelServices.Models.JobModels.Customer>>(Request("customers?filter.name=" + Uri.EscapeDataString(name), apiKey)).FirstOrDefault();
        }

        public static CustomerResponse CreateCustomer(CreateCustomer customer, string apiKey)
        {
            return JsonConvert.DeserializeObject<CustomerResponse>(Request("customers", apiKey, customer));
        }

        /// <summary>
        /// Gets the first location of that name, or null when there is none.
        /// </summary>
        public static Location GetLocation(string name, string apiKey)
        {
            return Data<List<Location>>(Request("locations?filter.name=" + Uri.EscapeDataString(name), apiKey)).FirstOrDefault();
        }

        public static JobResponse CreateServiceTitanJob(CreateJobRequestModel job, string apiKey)
        {
            return JsonConvert.DeserializeObject<JobResponse>(Request("jobs", apiKey, job));
        }

        public static void CreateTaskForInvoiceInServiceTitan(Item item, int? invoiceId, string apiKey)
        {
            Request("invoices/" + invoiceId + "/items", apiKey, item);
        }

        public static InvoiceResponse CreateAdjustmentInvoiceInServiceTitan(InvoiceModel invoice, string apiKey)
        {
            return JsonConvert.DeserializeObject<InvoiceResponse>(Request("invoices", apiKey, invoice));
        }

        /// <summary>
        /// Gets the payment type named as the job type.
        /// </summary>
        public static PaymentType GetPaymentTypes(string jobTypeName, string apiKey)
        {
            return Data<List<PaymentType>>(Request("paymenttypes?filter.name=" + Uri.EscapeDataString(jobTypeName), apiKey)).FirstOrDefault();
        }

        public static void CreatePaymentInServiceTitan(PaymentModel payment, string apiKey)
        {
            Request("payments", apiKey, payment);
        }

        /// <summary>
        /// Posts the booking of the order; answers the response body.
        /// </summary>
        public static string CreateServiceTitanBooking(CustomerInfo booking, string orderNumber, string apiKey)
        {
            return Request("bookings", apiKey, booking);
        }

        public static string GenerateUniqueueNumber()
        {
            return DateTime.Now.ToString("yyMMdd") + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpper();
        }

        public static string GetSkuName(string code)
        {
            return "Warranty-NPS-" + code;
        }

        /// <summary>
        /// Builds the message about a new NPS order; the caller adds the recipients.
        /// </summary>
        public static MailMessage CreateNewNPSOrderEmail(OrderInfo order, Guid orderId, bool isBodyHtml)
        {
            string lineBreak = isBodyHtml ? "<br/>" : Environment.NewLine;
            string body = string.Join(lineBreak, new[]
            {
                "A new NPS order has been received.",
                "Order#: " + order.OrderNumber,
                "OrderId: " + orderId,
                "Customer: " + order.FirstName + " " + order.LastName,
                "Address: " + order.Address1 + " " + order.Address2 + ", " + order.City + ", " + order.State + " " + order.ZipCode,
                "Phone: " + order.HomePhone,
                "Appointment Date: " + order.AppointmentDate,
                "Coverage Code: " + order.CoverageCode,
                "Comments: " + order.Comments
            });

            return new MailMessage
            {
                Subject = "New NPS Order " + order.OrderNumber,
                Body = body,
                IsBodyHtml = isBodyHtml
            };
        }

        /// <summary>
        /// Gets the addresses of the employees of the order's site.
        /// </summary>
        public static List<string> GetEmployeesToEmail(Guid orderId)
        {
            List<string> emails = new List<string>();
            using (SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings["jalbeTraDatabase"].ToString()))
            using (SqlCommand cmd = new SqlCommand("SELECT e.Email FROM Employees e INNER JOIN Orders o ON o.SiteRefID = e.SiteRefID WHERE o.OrderID = @OrderID", connection))
            {
                cmd.Parameters.AddWithValue("@OrderID", orderId);
                connection.Open();
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        emails.Add(reader["Email"].ToString());
                    }
                }
            }

            return emails;
        }

        /// <summary>
        /// Sends the message through the SMTP server of the configured mailSettings.
        /// </summary>
        public static void SendEMail(MailMessage message)
        {
            using (SmtpClient client = new SmtpClient())
            {
                client.Send(message);
            }
        }

        /// <summary>
        /// Sends one request to the ServiceTitan API (a POST of the body as JSON when one is given).
        /// An HTTP error raises WebException with its response.
        /// </summary>
        private static string Request(string path, string apiKey, object body = null)
        {
            string url = ConfigurationManager.AppSettings["StApiUrl"] + path + (path.Contains("?") ? "&" : "?") + "serviceTitanApiKey=" + Uri.EscapeDataString(apiKey);
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.Accept] = "application/json";
                if (body == null)
                {
                    return client.DownloadString(url);
                }

                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return client.UploadString(url, JsonConvert.SerializeObject(body));
            }
        }

        private static T Data<T>(string json)
        {
            return JObject.Parse(json)["data"].ToObject<T>();
        }
    }
}
