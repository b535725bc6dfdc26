// Stand-in for the CMS framework's portal startup (QuaraNo.Cms.Portal): MVC with the module's views, framework services, database and error statuses.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using QuaraNo.Cms.Common;
using QuaraNo.Orm;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Portal
{
    public class PortalStartupBase
    {
        public IWebHostEnvironment Environment { get; }

        public IConfiguration Configuration { get; }

        public PortalStartupBase(IWebHostEnvironment env, IConfiguration configuration)
        {
            this.Environment = env;
            this.Configuration = configuration;
        }

        public virtual void ConfigureServices(IServiceCollection services)
        {
            var moduleAssembly = this.GetType().Assembly;
            services.AddHttpContextAccessor();
            services.AddControllersWithViews()
                .ConfigureApplicationPartManager(manager =>
                {
                    if (!manager.ApplicationParts.OfType<AssemblyPart>().Any(p => p.Assembly == moduleAssembly))
                    {
                        foreach (var part in ApplicationPartFactory.GetApplicationPartFactory(moduleAssembly).GetApplicationParts(moduleAssembly))
                            manager.ApplicationParts.Add(part);
                    }
                })
                .AddRazorOptions(o => o.ViewLocationFormats.Add("/Mailing/Views/{1}/{0}.cshtml"))
                // The site's own views (a mailing's View) are compiled from the content root when they are first rendered.
                .AddRazorRuntimeCompilation()
                .AddJsonOptions(o => o.JsonSerializerOptions.PropertyNamingPolicy = null);

            services.AddScoped<CmsRequestContext>();
            services.AddScoped<IViewRenderService, ViewRenderService>();
            services.AddScoped<ICmsActionContextFactory, CmsActionContextFactory>();
            services.AddScoped(sp => CmsActionContextFactory.CreateDetached(sp));
            services.AddScoped(sp => sp.GetRequiredService<Microsoft.AspNetCore.Mvc.Routing.IUrlHelperFactory>().GetUrlHelper(sp.GetRequiredService<ICmsActionContextFactory>().ActionContext ?? sp.GetRequiredService<ActionContext>()));
            services.AddCmsFramework();

            var connection = new SqliteConnectionStringBuilder(this.Configuration.GetConnectionString("Cms"));
            connection.DataSource = Path.Combine(this.Environment.ContentRootPath, connection.DataSource);
            EntityHelper.ConnectionString = connection.ToString();
            FrameworkSeed.Seed(this.Configuration);
        }

        public virtual void Configure(IApplicationBuilder app, IWebHostEnvironment env, ILoggerFactory loggerFactory)
        {
            // An error is answered with its message: a CmsExceptionBase (InvalidRequestException, PageNotFoundException, ...)
            // with its status code, any other (logged) with 500.
            app.Use(async (context, next) =>
            {
                try
                {
                    await next();
                }
                catch (Exception e) when (!context.Response.HasStarted)
                {
                    if (e is not CmsExceptionBase)
                        loggerFactory.CreateLogger<PortalStartupBase>().LogError(e, e.Message);
                    context.Response.Clear();
                    context.Response.StatusCode = e is CmsExceptionBase c ? (int)c.StatusCode : StatusCodes.Status500InternalServerError;
                    await context.Response.WriteAsync(e.Message ?? "");
                }
            });
            // The content security policy that the page added for its request is answered as its header.
            app.Use((context, next) =>
            {
                context.Response.OnStarting(() =>
                {
                    var policy = context.RequestServices.GetRequiredService<CmsRequestContext>().ContentSecurityPolicy().Header();
                    if (policy != null)
                        context.Response.Headers.ContentSecurityPolicy = policy;
                    return Task.CompletedTask;
                });
                return next();
            });
            app.UseRouting();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllerRoute("default", "{controller}/{action}/{id?}");
                endpoints.Map("api/{service}/{method}", context => context.RequestServices.GetRequiredService<ApiService.ApiServiceExecuteService>().Execute(context));
            });
        }
    }
}
