/*
 * Sets up the ASP.NET Core host. ConfigureServices registers logging, CORS, in-memory Hangfire,
 * MVC, the application's services, named HTTP clients, bearer authentication, API versioning and
 * SQLite migrations. Configure then runs the migrations, builds the middleware pipeline, prepares
 * the work and temp directories, serves the work directory under /assets, schedules the Hangfire
 * jobs, and starts the SignalR and named-pipe loops in the background. When an Application
 * Insights key is configured, the nested AILogger types send Hangfire's own log output there, with
 * one cached logger per key.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using DraraRa.Service.Services.Download;
using FluentMigrator.Runner;
using Hangfire;
using Hangfire.MemoryStorage;
using IdentityServer4.AccessTokenValidation;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using DraraRa.Service.Tasks;
using DraraRa.Service.Handlers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.ApplicationInsights;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.FileProviders;

namespace DraraRa.Service
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            var appDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Configuration = configuration;
        }
        public IConfiguration Configuration { get; }

        /// <summary>
        /// The host calls this before Configure. Singletons share one instance, and so one state,
        /// across all requests and jobs, while ServerUpload is transient and each resolution gets a
        /// fresh instance.
        /// </summary>
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddLogging();
            services.Configure<CookiePolicyOptions>(options => {
                    // The predicate returns true for every request, so UseCookiePolicy withholds
                    // non-essential cookies until consent is given.
                    options.CheckConsentNeeded = context => true;
                    options.MinimumSameSitePolicy = SameSiteMode.None;
                }
            );
            services.AddScoped<Service.Controllers.HasRefreshAttibute>();
            services.AddCors(c =>  
            {  
                c.AddDefaultPolicy(builder => { builder.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader(); });
            });
            // Memory storage loses queued jobs and recurring schedules on restart, which is why
            // Configure registers them again on every start.
            services.AddHangfire(x => x.UseMemoryStorage());
            services.Configure<FormOptions>(x =>
            {
                // Both caps are raised to int.MaxValue, 2,147,483,647 bytes (about 2 GB), so large
                // multipart uploads are not rejected by the form reader.
                x.ValueLengthLimit = int.MaxValue;
                x.MultipartBodyLengthLimit = int.MaxValue;
            });
            services.AddMvc(o =>
            {
                // Endpoint routing has to be off for the app.UseMvc route table built in Configure
                // to be accepted.
                o.EnableEndpointRouting = false;
            });

            services.AddScoped<Services.Settings>();
            services.AddSingleton<Services.UploadDbService>();
            services.AddSingleton<Services.DownloadDbService>();
            services.AddSingleton<Services.ServerUploadStoreService>();
            services.AddTransient<Services.ServerUpload>();
            services.AddSingleton<Services.DraraRaApiService>();
            services.AddSingleton<Services.ProfileLookupService>();
            services.AddSingleton<Services.OffloadService>();
            services.AddSingleton<OffloadTask>();
            services.AddSingleton<Services.Communication.SignalRClient>();
            services.AddSingleton<DownloadProgressStorage>();
            services.AddSingleton<Services.Communication.NamedPipes>();

            services.AddSingleton<IMemoryCache>(new MemoryCache(new MemoryCacheOptions()));

            // Add http client with long timeout for tus chunk upload
            services.AddHttpClient()
             .AddHttpClient(typeof(TusDotNetClient.TusClient).FullName, httpClient =>
             {
                 // The client is named after TusClient's full type name, and only a lookup by that
                 // exact name gets these settings. An infinite timeout keeps long chunk uploads
                 // from being cut off at HttpClient's default of 100 seconds.
                 httpClient.Timeout = Timeout.InfiniteTimeSpan;
                 httpClient.DefaultRequestVersion = System.Net.HttpVersion.Version20;
             }).ConfigurePrimaryHttpMessageHandler(() => new System.Net.Http.SocketsHttpHandler() {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip
             }).SetHandlerLifetime(TimeSpan.FromMinutes(5));

            // Add http client with long timeout for file download
            services.AddHttpClient<Tasks.DownloadFile>(httpClient =>
            {
                // A typed client injected into Tasks.DownloadFile, where a single download may run
                // for up to four hours before it is cancelled.
                httpClient.Timeout = TimeSpan.FromHours(4);
                httpClient.DefaultRequestVersion = System.Net.HttpVersion.Version20;
                
            });
            services.AddSingleton<Services.JanitorDbService>();

            services.AddAuthentication("Bearer")
                .AddIdentityServerAuthentication(options =>
                {
                    // Reads IdentityServer:Authority from configuration. Bearer JWTs are validated
                    // against this authority.
                    options.Authority = Configuration.GetSection("IdentityServer").GetValue<string>("Authority");
                    options.RequireHttpsMetadata = false;
                    options.SupportedTokens = SupportedTokens.Jwt;
                });

            // identity server service reference
            services.AddAuthorization(o =>
            {
                // Endpoints that name the "scopes" policy need a token carrying these scope
                // claims.
                o.AddPolicy("scopes", 
                    builder => builder.RequireScope(new[] {"profile", "email", "roles", "offline_access"}));
            });

            services.AddApiVersioning(options =>
            {
                // A request without an API version is treated as version 1.0.
                options.AssumeDefaultVersionWhenUnspecified = true;
                options.DefaultApiVersion = new ApiVersion(1, 0);
            });

            // Migrations are found by scanning the assembly that contains SqliteHelper, and they
            // run against the single global SQLite connection string.
            services.AddFluentMigratorCore()
                .ConfigureRunner(rb => rb
                    .AddSQLite()
                    .WithGlobalConnectionString(Helpers.SqliteHelper.GetConnectionString())
                    .WithMigrationsIn(typeof(Helpers.SqliteHelper).Assembly));
        }
        private static string companyDomain = string.Empty;
        /// <summary>
        /// Passes the check to Hangfire's built-in filter, so the /jobs dashboard only answers
        /// requests whose remote address is the local machine.
        /// </summary>
        public class HangfireAuthorizationFilter : Hangfire.Dashboard.IDashboardAuthorizationFilter
        {
            bool Hangfire.Dashboard.IDashboardAuthorizationFilter.Authorize(Hangfire.Dashboard.DashboardContext context)
            {
                return new Hangfire.Dashboard.LocalRequestsOnlyAuthorizationFilter().Authorize(context);
            }
        }
        /// <summary>
        /// The host resolves these parameters from DI. SignalRClient and NamedPipes are singletons,
        /// so the loops started here run on the same instances that other services receive.
        /// </summary>
        public void Configure(IApplicationBuilder app,
            IWebHostEnvironment env,
            Services.Communication.SignalRClient signalRClient,
            Services.Communication.NamedPipes pipes,
            ILogger<Program> logger,
            IMigrationRunner migrationRunner
            )
        {
            // Brings the SQLite schema up to the latest migration before any request or job can
            // use the database.
            migrationRunner.MigrateUp();

            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseExceptionHandler("/Home/Error");
                app.UseHsts();
            }
            app.UseHttpsRedirection();
            app.UseStaticFiles();
            app.UseCookiePolicy();

            app.UseCors();
           
            // Starts Hangfire workers inside this process to run the in-memory queue.
            app.UseHangfireServer();
            app.UseHangfireDashboard("/jobs", new DashboardOptions
            {
                DashboardTitle = "DraraRa Sync",
                Authorization = new [] { new HangfireAuthorizationFilter() }
            });
            app.UseMiddleware<InterceptorHandler>();
            app.UseAuthentication();
            app.UseAuthorization();
            // Exceptions thrown further down the pipeline reach this handler, which replies with
            // status 500 and a plain-text body built from the exception message and the feature
            // object.
            app.UseExceptionHandler(options =>
            {
                options.Run(
                    async context =>
                    {
                        var error = context.Features.Get<IExceptionHandlerFeature>();
                        var message = "Unspecified error: $" + error.Error.Message + error;
                        context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                        
                        await context.Response.WriteAsync(message).ConfigureAwait(false);
                    });
            });
            // Serves Swagger UI at /docs and loads the API description from /publicapi.
            app.UseSwaggerUI(c => {
                c.RoutePrefix = "docs";
                c.SwaggerEndpoint($"/publicapi", "PAPI");
            });
            app.UseMvc(routes =>
            {
                // A conventional route: "/" maps to HomeController.Index, and "/Files/Get/5" maps
                // to controller Files, action Get, id 5.
                routes.MapRoute(
                    name: "default",
                    template: "{controller=Home}/{action=Index}/{id?}");
            }
            );
            // Settings is built directly from configuration here rather than taken from the scoped
            // DI registration. The work directory must exist before the PhysicalFileProvider below
            // is created over it.
            var settings = new Services.Settings(Configuration);
            if (!Directory.Exists(settings.WorkDir))
            {
                Directory.CreateDirectory(settings.WorkDir);
            }

            try
            {
                // GetValue<bool> gives false when the key is missing, so Edit and Syncs are kept
                // unless the flag is set explicitly.
                var cleanOnStartup = Configuration.GetValue<bool>("CleanWorkDirOnStartup");
                if (cleanOnStartup && Directory.Exists(Path.Combine(settings.WorkDir, "Edit")))
                {
                    // Clenup of left over edit file from previous crash
                    Directory.Delete(Path.Combine(settings.WorkDir, "Edit"), true);
                }
                if(cleanOnStartup && Directory.Exists(Path.Combine(settings.WorkDir, "Syncs")))
                {
                    // Cleanup of syncs
                    Directory.Delete(Path.Combine(settings.WorkDir, "Syncs"), true);
                }
                // Unlike Edit and Syncs, TempDir is emptied on every start whatever the flag says,
                // by deleting it and creating it again.
                if (Directory.Exists(settings.TempDir))
                {
                    Directory.Delete(settings.TempDir, true);
                    Directory.CreateDirectory(settings.TempDir);
                }
            }
            catch (Exception e)
            {
                // A cleanup failure is logged, and startup goes on with the directories as they
                // are.
                logger.LogError(e, "Couldn't clean up working and temp directory.");
                Console.WriteLine("Could not clean up Edit folder");
            }

            // The user's own files (uploads, edits, syncs) are not served.
            app.UseWhen(context => !new[] { "Upload", "Edit", "Syncs" }.Any(folder => context.Request.Path.StartsWithSegments("/assets/" + folder, StringComparison.OrdinalIgnoreCase)),
                assets => assets.UseStaticFiles(new StaticFileOptions
            {
                ServeUnknownFileTypes = true, // serve extensionless file
                DefaultContentType = "application/octet-stream", // default: text/plain
                FileProvider = new PhysicalFileProvider(settings.WorkDir),
                RequestPath = "/assets"
            })); // default: disabled

           
            // The cron expression has six fields and the first is seconds, so the watcher on
            // WorkDir/Upload runs every 5 seconds. A fixed job id makes AddOrUpdate replace the
            // schedule on each start rather than add a second one.
            RecurringJob.AddOrUpdate<Tasks.FileWatcherTask>("FileWatcher", _ => _.Watch(Path.Combine(settings.WorkDir, "Upload")), "*/5 * * * * *");

            // Cleanup job the server makes
            RecurringJob.AddOrUpdate<JanitorTask>("JanitorWorker", _ => _.ProcessDeleteQueue(), Cron.Minutely);

            // Runs once an hour. Like the jobs above, it is registered again on every start
            // because the storage is in memory.
            RecurringJob.AddOrUpdate<EnvironmentAutoswitch>("EnvironmentAutoSwitch", _ => _.AutoSwitchEnvironment(), Cron.Hourly);
            // With a key set, all of Hangfire's internal logging goes through AILoggerProvider.
            // Without one, Hangfire keeps its default log provider.
            var key = Configuration.GetValue<string>("AppInsightsKey");
            if (!string.IsNullOrEmpty(key))
            {
                GlobalConfiguration.Configuration.UseLogProvider(new AILoggerProvider(key));
            }

            // The task is started and discarded, so Configure returns and the app starts serving
            // without waiting for SignalR to connect.
            _ = Task.Run(async () =>
            {
                await signalRClient.ReConnect();
            });

            // Queued once per process start.
            BackgroundJob.Enqueue<CheckForUpdateTask>(upd => upd.CheckForUpdateAndNotify());

            // Both loops run on thread-pool threads for the life of the process, and Configure
            // never awaits them.
            _ = Task.Run(() => pipes.StatusSenderLoop());
            _ = Task.Run(() => pipes.MessageSenderLoop());
        }

        /// <summary>
        /// Adapts Hangfire's ILog interface to an Application Insights ILogger.
        /// </summary>
        public class AILogger : Hangfire.Logging.ILog
        {
            // One telemetry logger per key for the whole process, not one per message.
            private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, ILogger> loggers = new();
            private string Key { get; set; }
            public string Name { get; set; }
            public AILogger(string key)
            {
                Key = key;
            }
            /// <summary>
            /// Hangfire calls Log with a null messageFunc to ask whether a level is enabled. The
            /// answer is true only for Warn and above, so a check for Info returns false.
            /// </summary>
            public bool Log(Hangfire.Logging.LogLevel logLevel, Func<string> messageFunc, Exception exception = null)
            {
                if (messageFunc == null)
                {
                    return logLevel >= Hangfire.Logging.LogLevel.Warn;
                }
                // On first use for a key, GetOrAdd builds the telemetry logger and caches it. If
                // two calls race, both may build one, but only one is kept.
                var logger = loggers.GetOrAdd(Key, GetAILogger);


                // Every message is written at Error level, whatever Hangfire's level was, with
                // that level put first in the text, for example "Warn: name message exception".
                logger.LogError($"{logLevel}: {Name} {messageFunc.Invoke()} {exception}");
                return true;
            }
        }

        /// <summary>
        /// Builds a separate service provider that holds only logging and worker-service telemetry
        /// for the given key. The logger it returns lives in that provider, not in the app's
        /// container.
        /// </summary>
        public static ILogger GetAILogger(string key)
        {
            IServiceCollection services = new ServiceCollection();

            services.AddLogging(loggingBuilder =>
            {
                loggingBuilder.AddFilter<ApplicationInsightsLoggerProvider>("Category", LogLevel.Information);
            });
            
            services.AddApplicationInsightsTelemetryWorkerService(key);

            var serviceProvider = services.BuildServiceProvider();
            return serviceProvider.GetRequiredService<ILogger<Program>>();
        }

        /// <summary>
        /// Hangfire calls this provider for each logger it needs. GetLogger ignores the name and
        /// returns a new AILogger with the shared key, so all of them end up using the same cached
        /// telemetry logger.
        /// </summary>
        public class AILoggerProvider : Hangfire.Logging.ILogProvider
        {
            public string key;
            public AILoggerProvider(string key)
            {
                this.key = key;
            }
            public Hangfire.Logging.ILog GetLogger(string name)
            {
                return new AILogger(key);
            }
        }
    }
}
