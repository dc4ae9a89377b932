/*
 * Shapes of the JSON that CommonMethods exchanges with the ServiceTitan invoice and payment calls.
 * An Item is posted to invoices/{id}/items, an InvoiceModel is posted to invoices with its answer
 * read as InvoiceResponse, and a PaymentModel is posted to payments. Newtonsoft.Json writes
 * property names as declared, so these lower-case names are the JSON keys.
 */
namespace ModelServices.InvoiceModels.Models
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A line of a ServiceTitan invoice.
    /// </summary>
    public class Item
    {
        /// <summary>
        /// Nullable, so an item without an id is written as null rather than 0.
        /// </summary>
        public int? id { get; set; }

        public string description { get; set; }

        public string skuName { get; set; }

        public string itemGroupName { get; set; }

        public int itemGroupRootId { get; set; }

        public string signature { get; set; }

        public string technicianAcknowledgementSignature { get; set; }

        public string inventoryWarehouseName { get; set; }

        public int quantity { get; set; }

        public int cost { get; set; }

        public decimal unitPrice { get; set; }

        public bool isAddOn { get; set; }
    }

    public class InvoiceModel
    {
        public int adjustmentToId { get; set; }

        public string number { get; set; }

        /// <summary>
        /// Kept as text and sent exactly as the caller sets it, unlike PaymentModel.paidOn.
        /// </summary>
        public string invoicedOn { get; set; }

        public string summary { get; set; }

        public string royaltyStatus { get; set; }

        public string royaltyDate { get; set; }

        public string royaltyMemo { get; set; }

        public string royaltySentOn { get; set; }

        public List<int> tax { get; set; }

        public List<decimal> subtotal { get; set; }

        public List<Item> items { get; set; }
    }

    public class InvoiceResponse
    {
        public Invoice data { get; set; }
    }

    public class Invoice
    {
        public int id { get; set; }
    }

    public class PaymentModel
    {
        public int typeId { get; set; }

        public string memo { get; set; }

        public string transactionStatus { get; set; }

        /// <summary>
        /// A DateTime, which Newtonsoft.Json writes as ISO 8601 text.
        /// </summary>
        public DateTime paidOn { get; set; }

        public List<Split> splits { get; set; }

        public bool active { get; set; }
    }

    public class Split
    {
        public double amount { get; set; }

        /// <summary>
        /// The payments endpoint of the local Apis service answers 404 when any split names an
        /// invoice it does not hold.
        /// </summary>
        public int invoiceId { get; set; }
    }
}
