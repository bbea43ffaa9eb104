using Bill_Right_New.Services;

var builder = WebApplication.CreateBuilder(args);

// Handler parameters and bound properties are not required just for being non-nullable; the
// pages check what they need themselves.
builder.Services.AddRazorPages()
    .AddMvcOptions(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true);
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSession();

builder.Services.AddSingleton<SecretsManager>();
builder.Services.AddScoped<DocumentUploadService>();
builder.Services.AddHttpClient<AzureOcrService>();
builder.Services.AddHttpClient<ComputerVisionService>();
builder.Services.AddHttpClient<OpenAIService>();
builder.Services.AddHttpClient<SupabaseService>();
builder.Services.AddScoped<InvoiceProcessingService>();

var app = builder.Build();

app.UseExceptionHandler("/Error");
app.UseStaticFiles();
app.UseRouting();
app.UseSession();
// The invoice pages are served only with the session flag that LoginModel sets.
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/Invoice") && context.Session.GetString("IsAuthenticated") != "true")
    {
        context.Response.Redirect("/Login");
        return;
    }
    await next();
});
app.MapRazorPages();

app.Run();
