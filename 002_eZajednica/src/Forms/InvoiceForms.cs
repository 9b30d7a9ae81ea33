// SKELETON - to be replaced (issue 5)
namespace eZajednica.Forms;
public sealed class InvoiceForm : Form { public InvoiceForm(long id) { } }
public sealed class InvoicePaymentForm : Form { public InvoicePaymentForm(long id) { } }
