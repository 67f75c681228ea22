// Starts the stand-in nopCommerce host with the Stripe tax plugin on 127.0.0.1 and, on first start,
// makes the smallest store the plugin's jobs need.
using Nop.Web.Host;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
builder.AddNopHost(ExampleStore.CreateAsync);

var app = builder.Build();
app.UseNopHost();
app.Run();

public partial class Program;
