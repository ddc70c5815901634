/*
 * An example caller: caches one API response and its resources through UniversalCache, reads them
 * back and prints what each call returns.
 * Usage: dotnet run --project example -- API_URL RESPONSE_TEXT RESOURCE_URL [RESOURCE_URL ...]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DrareLio;
using log4net;
using log4net.Config;

// At least three arguments are needed: an API URL, its response text and one or more resource
// URLs. With fewer, the usage line is printed and the program exits with 1.
if (args.Length < 3)
{
    Console.Error.WriteLine("usage: Example API_URL RESPONSE_TEXT RESOURCE_URL [RESOURCE_URL ...]");
    return 1;
}
// Attaches log4net's basic console appender to the repository of the UniversalCache assembly, so
// the cache's log lines appear on the console.
BasicConfigurator.Configure(LogManager.GetRepository(typeof(UniversalCache).Assembly));

string apiUrl = args[0], content = args[1];
List<string> resourceUrls = args.Skip(2).ToList();
UniversalCache cache = new UniversalCache();

// Keys are the lowercase hex MD5 digests from Md5, and LastVisit is local time.
ApiCache online = new ApiCache { UrlMd5 = Md5(apiUrl), Url = apiUrl, Content = content, ContentMd5 = Md5(content), LastVisit = DateTime.Now };
// queryApiResult gives null for an uncached URL, and updateApiResult then takes the online entry
// as a new one.
Console.WriteLine("updateApiResult: " + cache.updateApiResult(cache.queryApiResult(apiUrl), online));

List<ResourceCache> onlineResources = new List<ResourceCache>();
foreach (string url in resourceUrls)
{
    // The downloaded file, here a small text, is written under OfflineResourcesPath.
    string path = ResourceCache.OfflineResourcesPath + Md5(url) + Path.GetExtension(new Uri(url).AbsolutePath);
    File.WriteAllText(path, "content of " + url);
    // LastModified uses the "R" format, an RFC 1123 date in UTC.
    onlineResources.Add(new ResourceCache { ApiUrlMd5 = online.UrlMd5, ResourceUrlMd5 = Md5(url), ResourceUrl = url, RedirectUrl = url, Etag = "", LastModified = DateTime.UtcNow.ToString("R"), Path = path });
}
Console.WriteLine("updateResource: " + cache.updateResource(cache.queryResource(online.UrlMd5, resourceUrls), onlineResources));

ApiCache api = cache.queryApiResult(apiUrl);
Console.WriteLine(api == null ? "queryApiResult: null" : $"queryApiResult: {api.UrlMd5} {api.Url} {api.Content} {api.ContentMd5} {api.LastVisit:yyyy-MM-dd HH:mm:ss}");
foreach (ResourceCache resource in cache.queryResource(online.UrlMd5, resourceUrls))
{
    Console.WriteLine($"queryResource({resource.ApiUrlMd5}, urls): {resource.ResourceUrl} {resource.Path}");
}
foreach (string url in resourceUrls)
{
    ResourceCache resource = cache.queryResource(url);
    Console.WriteLine($"queryResource({url}): " + (resource == null ? "null" : $"{resource.ResourceUrlMd5} {resource.Path}"));
    Console.WriteLine($"lookForAvailableResourceUrl({url}): " + (cache.lookForAvailableResourceUrl(url) ?? "null"));
}
return 0;

static string Md5(string text)
{
    // Hex of the 16-byte MD5 of the UTF-8 text, lowercased, so the result is always 32 characters.
    return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
