namespace Bill_Right_New.Models
{
    /// <summary>
    /// One line of an invoice. Stored inside the invoice's line_items under these property names.
    /// </summary>
    public class InvoiceItem
    {
        public string Description { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Amount { get; set; }
    }
}
