/*
 * Every UniversalCache works on the same database file, so all tests sit in this one class, which
 * xunit runs one test at a time; each test starts from an empty cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DrareLio;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using Xunit;

public class UniversalCacheTests : IDisposable
{
    /// <summary>
    /// Api and Api2 serve as two API keys. Cdn and Cdn8082 spell the same host without and with
    /// port 8082, and the tests expect a row stored under either spelling to be found under both.
    /// </summary>
    const string Api = "apimd5", Api2 = "apimd5-2";
    const string Cdn = "http://www.cdn-host.example", Cdn8082 = "http://www.cdn-host.example:8082";
    /// <summary>
    /// Collects every log event so that ErrorLogged can look for errors. It is static because the
    /// log4net repository is configured once, in the static constructor.
    /// </summary>
    static readonly MemoryAppender Log = new MemoryAppender();
    /// <summary>
    /// The database file each new UniversalCache opens; the first test asserts that construction
    /// creates it.
    /// </summary>
    static readonly string DbFile = ResourceCache.OfflineResourcesPath + "CacheResources.db";
    /// <summary>
    /// Files this test wrote, deleted again in Dispose.
    /// </summary>
    readonly List<string> files = new List<string>();

    static UniversalCacheTests()
    {
        // Runs once, before the first instance, and routes the UniversalCache assembly's loggers
        // into Log.
        BasicConfigurator.Configure(LogManager.GetRepository(typeof(UniversalCache).Assembly), Log);
    }

    public UniversalCacheTests()
    {
        // xunit builds a new instance for each test, so this runs before every test. Deleting the
        // file, which is no error when it is missing, starts each test from an empty cache.
        // Clearing Log makes ErrorLogged see only this test's events.
        File.Delete(DbFile);
        Log.Clear();
    }

    public void Dispose()
    {
        // File.Delete ignores files that a test or the cache has already removed.
        files.ForEach(File.Delete);
    }

    /// <summary>Writes a resource file under OfflineResourcesPath and returns its full path.</summary>
    string WriteFile(string name)
    {
        // Returns the full path, yet the tests expect queryResource to hand back only the file
        // name in Path (for example "a.png") and lookForAvailableResourceUrl to return the full
        // path.
        string path = ResourceCache.OfflineResourcesPath + name;
        File.WriteAllText(path, name);
        files.Add(path);
        return path;
    }

    static ResourceCache Resource(string api, string key, string url, string path)
    {
        // Fixed Etag "e" and LastModified "m" let the round-trip check compare every field.
        return new ResourceCache { ApiUrlMd5 = api, ResourceUrlMd5 = key, ResourceUrl = url, RedirectUrl = url, Etag = "e", LastModified = "m", Path = path };
    }

    static bool ErrorLogged()
    {
        // True when any Error-level event was logged since Log.Clear in the constructor.
        return Log.GetEvents().Any(e => e.Level == Level.Error);
    }

    [Fact]
    public void Constructor_CreatesDatabaseAndTables_AndKeepsAnExistingOne()
    {
        UniversalCache cache = new UniversalCache();
        Assert.True(File.Exists(DbFile));
        // The sweep reads and deletes in all three tables.
        Assert.True(cache.deleteNoUseResource());
        Assert.False(ErrorLogged());

        // A second UniversalCache must still read this row, so construction keeps an existing
        // database.
        cache.updateApiResult(null, new ApiCache { UrlMd5 = Api, Url = "u", Content = "c" });
        Assert.Equal("c", new UniversalCache().queryApiResult("u").Content);
    }

    [Fact]
    public void OfflineResourcesPath_IsCacheResourcesUnderParentOfBaseDirectory()
    {
        string parent = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.FullName;
        Assert.StartsWith(parent, ResourceCache.OfflineResourcesPath);
        // The expected trailing backslash ties this check to Windows path separators.
        Assert.EndsWith("CacheResources\\", ResourceCache.OfflineResourcesPath);
    }

    [Fact]
    public void QueryApiResult_ReadsBackAllFields_OrNullWhenUncached()
    {
        UniversalCache cache = new UniversalCache();
        DateTime visit = new DateTime(2026, 5, 6, 7, 8, 9, 123);
        // Apostrophes in the URL and the content check that quotes survive storage and lookup.
        ApiCache online = new ApiCache { UrlMd5 = Api, Url = "http://api.example/it's", Content = "it's {}", ContentMd5 = "cmd5", LastVisit = visit };
        Assert.True(cache.updateApiResult(null, online));

        ApiCache read = cache.queryApiResult(online.Url);
        Assert.Equal(new[] { Api, online.Url, online.Content, "cmd5" }, new[] { read.UrlMd5, read.Url, read.Content, read.ContentMd5 });
        // The 123 ms are expected to be lost, so LastVisit is stored to whole seconds.
        Assert.Equal(visit.AddMilliseconds(-123), read.LastVisit);
        Assert.Null(cache.queryApiResult("http://api.example/other"));
    }

    [Fact]
    public void UpdateApiResult_UpdatesContentMd5AndVisit_KeepsUrl_FailsOnNullOnline()
    {
        UniversalCache cache = new UniversalCache();
        cache.updateApiResult(null, new ApiCache { UrlMd5 = Api, Url = "u", Content = "old", ContentMd5 = "m1", LastVisit = new DateTime(2026, 1, 1) });
        ApiCache local = cache.queryApiResult("u");
        // The online entry carries Url "changed", but the lookup by "u" below expects the stored
        // URL to stay as it was.
        Assert.True(cache.updateApiResult(local, new ApiCache { UrlMd5 = Api, Url = "changed", Content = "new", ContentMd5 = "m2", LastVisit = new DateTime(2026, 2, 2) }));

        ApiCache read = cache.queryApiResult("u");
        Assert.Equal(new[] { "new", "m2" }, new[] { read.Content, read.ContentMd5 });
        Assert.Equal(new DateTime(2026, 2, 2), read.LastVisit);

        // A null online entry fails whether or not a local one is given, and it must log an error.
        Assert.False(cache.updateApiResult(local, null));
        Assert.False(cache.updateApiResult(null, null));
        Assert.True(ErrorLogged());
    }

    [Fact]
    public void QueryResource_FindsEitherHostSpelling_DropsRowWhenFileGone_MatchesOtherHostsAsGiven()
    {
        UniversalCache cache = new UniversalCache();
        string file = WriteFile("a.png");
        // Stored under the :8082 spelling only.
        cache.updateResource(null, new List<ResourceCache> { Resource(Api, "k", Cdn8082 + "/a.png", file) });

        Assert.Equal("a.png", cache.queryResource(Cdn + "/a.png").Path);
        Assert.Equal("k", cache.queryResource(Cdn8082 + "/a.png").ResourceUrlMd5);

        // With the file gone, the lookup returns null and also drops the row. Writing the file
        // again does not bring the row back, and the API's link is gone as well, all without an
        // error.
        File.Delete(file);
        Assert.Null(cache.queryResource(Cdn + "/a.png"));
        WriteFile("a.png");
        Assert.Null(cache.queryResource(Cdn + "/a.png"));
        Assert.Empty(cache.queryResource(Api, new[] { Cdn8082 + "/a.png" }));
        Assert.False(ErrorLogged());

        string other = "http://other.example/b.png", otherFile = WriteFile("b.png");
        // The same key "kb" is stored for two APIs on a host other than the CDN. That URL is then
        // matched exactly as given, and Api2 still gets its link.
        cache.updateResource(null, new List<ResourceCache> { Resource(Api, "kb", other, otherFile) });
        cache.updateResource(null, new List<ResourceCache> { Resource(Api2, "kb", other, otherFile) });
        Assert.Equal("b.png", cache.queryResource(other).Path);
        Assert.Single(cache.queryResource(Api2, new[] { other }));
        Assert.False(ErrorLogged());
    }

    [Fact]
    public void QueryResourceForApi_ReturnsOnlyThatApisResources()
    {
        UniversalCache cache = new UniversalCache();
        cache.updateResource(null, new List<ResourceCache> { Resource(Api, "ka", Cdn + "/a.png", WriteFile("a.png")) });
        cache.updateResource(null, new List<ResourceCache> { Resource(Api2, "kb", Cdn + "/b.png", WriteFile("b.png")) });

        // Assert.Single both checks the count and returns the one element, so b.png, linked to
        // Api2, must not appear.
        ResourceCache found = Assert.Single(cache.queryResource(Api, new[] { Cdn + "/a.png", Cdn + "/b.png" }));
        Assert.Equal(new[] { Api, "ka", Cdn + "/a.png", "a.png", "e", "m" }, new[] { found.ApiUrlMd5, found.ResourceUrlMd5, found.ResourceUrl, found.Path, found.Etag, found.LastModified });
    }

    [Fact]
    public void UpdateResource_InsertsAndLinks_LinksCachedFileOnce_UnlinksMissingOnes()
    {
        UniversalCache cache = new UniversalCache();
        string a = WriteFile("a.png"), b = WriteFile("b.png");
        string[] urls = { Cdn + "/a.png", Cdn + "/b.png" };
        Assert.True(cache.updateResource(null, new List<ResourceCache> { Resource(Api, "ka", urls[0], a), Resource(Api, "kb", urls[1], b) }));
        Assert.Equal(2, cache.queryResource(Api, urls).Count);

        // The same file for a second API gets a relation only, not a second row.
        Assert.True(cache.updateResource(null, new List<ResourceCache> { Resource(Api2, "ka", urls[0], a) }));
        Assert.Single(cache.queryResource(Api2, urls));
        Assert.Equal(2, cache.queryResource(Api, urls).Count);

        // b is missing online, so the first API loses its link to it.
        Assert.True(cache.updateResource(cache.queryResource(Api, urls), new List<ResourceCache> { Resource(Api, "ka", urls[0], a) }));
        Assert.Equal("ka", Assert.Single(cache.queryResource(Api, urls)).ResourceUrlMd5);
        Assert.True(cache.deleteNoUseResource());
        Assert.True(File.Exists(a));
        Assert.False(File.Exists(b));
    }

    [Fact]
    public void UpdateResource_UnchangedListsSucceedWithoutBackup_ChangedPathIsBackedUp()
    {
        UniversalCache cache = new UniversalCache();
        string url = Cdn + "/a.png", oldFile = WriteFile("old.png"), newFile = WriteFile("new.png");
        List<ResourceCache> online = new List<ResourceCache> { Resource(Api, "k", url, oldFile) };
        cache.updateResource(null, online);

        // Passing the same list back succeeds and leaves no "_del" backup row.
        Assert.True(cache.updateResource(cache.queryResource(Api, new[] { url }), online));
        Assert.Null(cache.queryResource(url + "_del"));
        cache.deleteNoUseResource();
        Assert.True(File.Exists(oldFile));

        // When the path changes, the old row is kept under the URL plus "_del" with the old path.
        // The sweep then deletes the old file, and the lookup returns the new file's full path.
        Assert.True(cache.updateResource(cache.queryResource(Api, new[] { url }), new List<ResourceCache> { Resource(Api, "k", url, newFile) }));
        Assert.Equal("new.png", cache.queryResource(url).Path);
        Assert.Equal("old.png", cache.queryResource(url + "_del").Path);
        cache.deleteNoUseResource();
        Assert.False(File.Exists(oldFile));
        Assert.Equal(newFile, cache.lookForAvailableResourceUrl(url));
    }

    [Fact]
    public void UpdateResource_OnError_ReturnsFalseStoresNothingAndDeletesOnlineFiles()
    {
        UniversalCache cache = new UniversalCache();
        string a = WriteFile("a.png");
        // The second entry has a null path, so the whole update is expected to fail. The first
        // entry's bare name "a.png" still has to lead to its file under OfflineResourcesPath being
        // deleted.
        List<ResourceCache> online = new List<ResourceCache> { Resource(Api, "ka", Cdn + "/a.png", "a.png"), Resource(Api, "kb", Cdn + "/b.png", null) };

        Assert.False(cache.updateResource(null, online));
        Assert.True(ErrorLogged());
        Assert.False(File.Exists(a));
        // Nothing is kept, not even the valid first entry.
        Assert.Empty(cache.queryResource(Api, new[] { Cdn + "/a.png" }));
    }

    [Fact]
    public void AddUselessResource_StoresUnlinkedRowThatTheSweepRemovesWithItsFile()
    {
        UniversalCache cache = new UniversalCache();
        string url = Cdn + "/a.png", file = WriteFile("a.png");
        // The row gets the key suffix "_del" and no API link. The sweep then removes it together
        // with its file.
        Assert.True(cache.addUselessResource(new List<ResourceCache> { Resource(Api, "k", url, file) }));
        Assert.Empty(cache.queryResource(Api, new[] { url }));
        Assert.Equal("k_del", cache.queryResource(url).ResourceUrlMd5);

        Assert.True(cache.deleteNoUseResource());
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void DeleteNoUseResource_RemovesResponsesWithoutResources_KeepsLinkedOnes()
    {
        UniversalCache cache = new UniversalCache();
        string file = WriteFile("a.png");
        // Only "linked" gets a resource. The sweep must drop the other response and leave the
        // linked response, its resource row and its file in place.
        cache.updateApiResult(null, new ApiCache { UrlMd5 = Api, Url = "linked" });
        cache.updateApiResult(null, new ApiCache { UrlMd5 = Api2, Url = "alone" });
        cache.updateResource(null, new List<ResourceCache> { Resource(Api, "k", Cdn + "/a.png", file) });

        Assert.True(cache.deleteNoUseResource());
        Assert.NotNull(cache.queryApiResult("linked"));
        Assert.Null(cache.queryApiResult("alone"));
        Assert.True(File.Exists(file));
        Assert.NotNull(cache.queryResource(Cdn + "/a.png"));
    }

    [Fact]
    public void LookForAvailableResourceUrl_ReturnsCachedFilePath_OrNull()
    {
        UniversalCache cache = new UniversalCache();
        string file = WriteFile("a.png");
        cache.updateResource(null, new List<ResourceCache> { Resource(Api, "k", Cdn + "/a.png", file) });

        // The lookup accepts the :8082 spelling and returns the stored full path. It returns null
        // for an unknown URL, and also once the file has been deleted.
        Assert.Equal(file, cache.lookForAvailableResourceUrl(Cdn8082 + "/a.png"));
        Assert.Null(cache.lookForAvailableResourceUrl(Cdn + "/b.png"));
        File.Delete(file);
        Assert.Null(cache.lookForAvailableResourceUrl(Cdn + "/a.png"));
    }
}
