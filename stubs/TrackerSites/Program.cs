// Stand-in for the pages of rutracker.org and animelayer.ru that uTorrentRemote uses, as the real sites can't be reached here.
// Requests come through a proxy (http_proxy=http://127.0.0.1:PORT), so each keeps the site's host name.
// TrackerSites --urls http://127.0.0.1:PORT --rutracker_login L --rutracker_password P
//              --animelayer_login L --animelayer_password P --torrents FOLDER (of N.torrent files)
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var app = WebApplication.CreateBuilder(args).Build();
var session = Guid.NewGuid().ToString("N");

IResult page(string body) => Results.Content("<html><body>" + body + "</body></html>", "text/html");
bool loggedIn(HttpContext context) => context.Request.Cookies["session"] == session;
string torrent(int n) => Path.Combine(app.Configuration["torrents"], n + ".torrent");
bool found(HttpContext context, int n) => loggedIn(context) && File.Exists(torrent(n));

// With the site's account: sets the session cookie for the site and its subdomains, and shows the user name in nameFormat
IResult login(HttpContext context, string site, string userField, string passwordField, string nameFormat)
{
    var form = context.Request.Form;
    var account = site.Split('.')[0];
    if (form[userField] != app.Configuration[account + "_login"] || form[passwordField] != app.Configuration[account + "_password"])
        return page("Wrong user name or password");
    context.Response.Cookies.Append("session", session, new CookieOptions { Domain = site, Path = "/" });
    return page(string.Format(nameFormat, form[userField]));
}

IResult download(HttpContext context, int n) =>
    found(context, n) ? Results.File(File.ReadAllBytes(torrent(n)), "application/x-bittorrent") : Results.StatusCode(403);

app.MapPost("/forum/login.php", (HttpContext context) =>
    login(context, "rutracker.org", "login_username", "login_password", "<b class=\"med\">{0}</b>")).RequireHost("login.rutracker.org");
app.MapGet("/forum/viewtopic.php", (HttpContext context, int t) =>
    page(found(context, t) ? $"<a href=\"http://dl.rutracker.org/forum/dl.php?t={t}\" class=\"dl-stub\">Download .torrent</a>" : "Topic " + t))
    .RequireHost("rutracker.org");
app.MapPost("/forum/dl.php", (HttpContext context, int t) => download(context, t)).RequireHost("dl.rutracker.org");

app.MapPost("/takelogin.php", (HttpContext context) =>
    login(context, "animelayer.ru", "username", "password", "<b><span class=\"user\">{0}</span></b>")).RequireHost("animelayer.ru");
app.MapGet("/details.php", (HttpContext context, int id) =>
    page(found(context, id) ? $"<a href=\"/download.php?id={id}&amp;name=[animelayer.ru]_{id}.torrent\"><b>Download</b></a>" : "Details " + id))
    .RequireHost("animelayer.ru");
app.MapGet("/download.php", (HttpContext context, int id) => download(context, id)).RequireHost("animelayer.ru");

app.Run();
