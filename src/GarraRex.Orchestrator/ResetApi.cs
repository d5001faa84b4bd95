/*
 * Hosts a small HTTP API on the loopback address, port 5050, through which a local caller can
 * check health, soft-reset the main window or reboot the machine. A middleware compares the
 * X-Api-Key header with the configured ResetApiKey on every path except /health, and it answers
 * 401 to all of them while no key is set. Start builds the app and runs it on a thread-pool task,
 * so it returns without blocking.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Serilog;

namespace GarraRex.Orchestrator
{
    public class ResetApi
    {
        private readonly MainWindow _mainWindow;
        public ResetApi(MainWindow mainWindow) { _mainWindow = mainWindow; }

        public void Start()
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:5050");
            var app = builder.Build();

            // Simple API Key Middleware: the key is the ResetApiKey setting; none set refuses every call.
            app.Use(async (context, next) =>
            {
                if (context.Request.Path == "/health") { await next(); return; }
                if (string.IsNullOrEmpty(Config.ResetApiKey) || !context.Request.Headers.TryGetValue("X-Api-Key", out var key) || key != Config.ResetApiKey)
                {
                    context.Response.StatusCode = 401;
                    await context.Response.WriteAsync("Unauthorized: Invalid API Key");
                    return;
                }
                await next();
            });

            app.MapGet("/health", () => Results.Ok(new { status = "Healthy", id = Config.SimId, version = "1.2.0", product = "LanleVik" }));

            app.MapPost("/softreset", async () => {
                Log.Information("SOFT RESET requested via API.");
                // The reset has to run on the window's UI thread. InvokeAsync returns a task
                // wrapping the lambda's own task, and the double await waits until
                // PerformSoftReset has finished before answering 202.
                await await _mainWindow.Dispatcher.InvokeAsync(async () => await _mainWindow.PerformSoftReset());
                return Results.Accepted();
            });

            app.MapPost("/hardreset", () => {
                Log.Warning("HARD RESET requested via API. Rebooting system...");
                Process.Start(new ProcessStartInfo("shutdown", "/r /t 0") { CreateNoWindow = true, UseShellExecute = false });
                return Results.Accepted();
            });

            // Run in background thread
            Task.Run(() => app.Run());
        }
    }
}
