using System.Text.Json.Serialization;

namespace Bill_Right_New.Models
{
    /// <summary>
    /// One invoice as extracted from an uploaded file and kept in the invoices table. The JSON
    /// names are the table's columns, so a stored row reads back into this class.
    /// </summary>
    public class Invoice
    {
        /// <summary>
        /// A new invoice gets its id at creation; it is sent as the row's id when saved.
        /// </summary>
        [JsonPropertyName("id")]
        public Guid Id { get; set; } = Guid.NewGuid();

        [JsonPropertyName("vendor_name")]
        public string? VendorName { get; set; }

        [JsonPropertyName("vendor_address")]
        public string? VendorAddress { get; set; }

        [JsonPropertyName("invoice_number")]
        public string? InvoiceNumber { get; set; }

        [JsonPropertyName("invoice_date")]
        public DateTime? InvoiceDate { get; set; }

        [JsonPropertyName("due_date")]
        public DateTime? DueDate { get; set; }

        [JsonPropertyName("subtotal")]
        public decimal SubTotal { get; set; }

        [JsonPropertyName("tax")]
        public decimal TaxAmount { get; set; }

        [JsonPropertyName("total")]
        public decimal TotalAmount { get; set; }

        [JsonPropertyName("currency")]
        public string? Currency { get; set; }

        [JsonPropertyName("billing_address")]
        public string? BillingAddress { get; set; }

        [JsonPropertyName("created_at")]
        public DateTime CreatedAt { get; set; }

        [JsonPropertyName("line_items")]
        public List<InvoiceItem> Items { get; set; } = new List<InvoiceItem>();

        /// <summary>
        /// The relative URL of the uploaded file, e.g. "/uploads/{guid}.pdf". It has no column.
        /// </summary>
        public string? DocumentUrl { get; set; }
    }
}
