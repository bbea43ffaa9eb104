// Stand-ins, on one local port, for the four outside services that Bill_Right_New calls: document
// analysis (DocumentAnalysis.cs), image read (ImageRead.cs), the chat model (ChatModel.cs) and the
// invoices table (InvoicesTable.cs). Each checks the key from the "StubKey" setting.
using Bill_Right_New.Stubs;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddHttpClient();
var app = builder.Build();

var key = app.Configuration["StubKey"]!;
DocumentAnalysis.Map(app, key);
ImageRead.Map(app, key);
ChatModel.Map(app, key);
InvoicesTable.Map(app, key);

app.Run();
