// Stand-in for the CMS framework's portal startup (QuaraNo.Cms.Portal): MVC with the module's views, framework services, database and error statuses.
using System.IO;
using System.Linq;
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
                .AddJsonOptions(o => o.JsonSerializerOptions.PropertyNamingPolicy = null);

            services.AddScoped<CmsRequestContext>();
            services.AddScoped<IViewRenderService, ViewRenderService>();
            services.AddScoped<ICmsActionContextFactory, CmsActionContextFactory>();
            services.AddScoped(sp => CmsActionContextFactory.CreateDetached(sp));
            services.AddCmsFramework();

            var connection = new SqliteConnectionStringBuilder(this.Configuration.GetConnectionString("Cms"));
            connection.DataSource = Path.Combine(this.Environment.ContentRootPath, connection.DataSource);
            EntityHelper.ConnectionString = connection.ToString();
            FrameworkSeed.Seed(this.Configuration);
        }

        public virtual void Configure(IApplicationBuilder app, IWebHostEnvironment env, ILoggerFactory loggerFactory)
        {
            // A CmsExceptionBase (InvalidRequestException, PageNotFoundException, ...) is answered with its status code.
            app.Use(async (context, next) =>
            {
                try
                {
                    await next();
                }
                catch (CmsExceptionBase e) when (!context.Response.HasStarted)
                {
                    context.Response.Clear();
                    context.Response.StatusCode = (int)e.StatusCode;
                    await context.Response.WriteAsync(e.Message ?? "");
                }
            });
            app.UseRouting();
            app.UseEndpoints(endpoints => endpoints.MapControllerRoute("default", "{controller}/{action}/{id?}"));
        }
    }
}
