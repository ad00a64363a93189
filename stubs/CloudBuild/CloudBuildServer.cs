// Stand-in for the Cloud Build REST API: lists and serves the builds of a folder, one file a build.
// <builds folder>/<target>/<n>.zip is a successful build n with that zip to download;
// any other <n>.<status> (an empty file) is a build n with that status and no download.
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public static class CloudBuildServer
{
    public static WebApplication Create(string buildsFolder, int port)
    {
        buildsFolder = Path.GetFullPath(buildsFolder);
        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        WebApplication app = builder.Build();
        app.Urls.Add($"http://localhost:{port}");
        app.MapGet("/api/v1/orgs/{org}/projects/{project}/buildtargets/{target}/builds", (string target, HttpRequest request) =>
        {
            string folder = Path.Combine(buildsFolder, target);
            string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
            return Results.Json(files.Select(file =>
            {
                int build = int.Parse(Path.GetFileNameWithoutExtension(file));
                string status = Path.GetExtension(file).TrimStart('.');
                string href = $"{request.Scheme}://{request.Host}/download/{target}/{Path.GetFileName(file)}";
                return status == "zip"
                    ? new { build, buildStatus = "success", links = new { download_primary = new { href } } }
                    : (object)new { build, buildStatus = status };
            }));
        });
        app.MapGet("/download/{target}/{file}", (string target, string file) =>
        {
            string path = Path.Combine(buildsFolder, target, file);
            return File.Exists(path) ? Results.File(path, "application/zip") : Results.NotFound();
        });
        return app;
    }

    public static void Main(string[] args)
    {
        int port = args.Length > 1 ? int.Parse(args[1]) : 8080;
        WebApplication app = Create(args[0], port);
        app.Start();
        Console.WriteLine($"Set CloudBuildApiUrl to http://localhost:{port}/api/v1");
        app.WaitForShutdown();
    }
}
