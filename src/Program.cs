/*
 * Wires the web app. It binds the ConnectionStrings section, registers the repositories and the
 * user service per request, and adds MVC and SignalR. It also sets up cookie sign-in with three
 * level-based policies. Routing must come before authentication and authorization so endpoint
 * policies are checked after the cookie is read.
 */
using MBFHI.Data.Interfaces;
using MBFHI.Data.Repositories;
using MBFHI.Hubs;
using MBFHI.Models;
using MBFHI.Services;
using Microsoft.AspNetCore.Authentication.Cookies;

var builder = WebApplication.CreateBuilder(args);

builder.Services.Configure<ConnectionStrings>(builder.Configuration.GetSection("ConnectionStrings"));
builder.Services.AddScoped<IMBFHIRepository, MBFHIRepository>();
builder.Services.AddScoped<ISummaryRepository, SummaryRepository>();
builder.Services.AddScoped<IAddressRepository, AddressRepository>();
builder.Services.AddScoped<IUserService, UserService>();

builder.Services.AddControllersWithViews();
builder.Services.AddSignalR();

// The "level" claim: 1 super admin, 2 head assessor, 3 assessor; each level passes the policies below it.
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options =>
    {
        options.LoginPath = "/Account/Login";
        // Denied requests also go to the login page, so a forbidden page shows up as a redirect
        // rather than a 403.
        options.AccessDeniedPath = "/Account/Login";
    });
builder.Services.AddAuthorization(options =>
{
    options.AddPolicy("super_admin", policy => policy.RequireClaim("level", "1"));
    options.AddPolicy("head_assessor", policy => policy.RequireClaim("level", "1", "2"));
    options.AddPolicy("assessor", policy => policy.RequireClaim("level", "1", "2", "3"));
});

var app = builder.Build();

app.UseStaticFiles();
app.UseRouting();
app.UseAuthentication();
app.UseAuthorization();

app.MapHub<ChatHub>("/chatHub");
app.MapControllerRoute(
    name: "default",
    pattern: "{controller=Account}/{action=Login}/{id?}");

app.Run();

public partial class Program { }
