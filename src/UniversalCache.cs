/*
 * Keeps the offline cache in a SQLite database in a CacheResources folder under the parent of the
 * application's base directory. ApiCache rows hold responses, ResourcesCache rows hold files, and
 * ApiResourceRelation rows link the two by their Md5 keys. Callers read with queryApiResult and
 * queryResource, then write with updateApiResult and updateResource, which compares local and
 * online lists and runs one batched SQL string. Replaced or unlinked entries are not removed at
 * once: they get a _del suffix or lose their relation rows, and deleteNoUseResource later sweeps
 * every resource and response left without a relation, deleting resource files too. Errors are
 * caught inside the query and update methods and surface as null, an empty list or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Tools;
using System.Data.SQLite;
using System.IO;
using Logger;

namespace DrareLio
{
    /// <summary>
    /// An instance holds only the helper and the database path, so every instance in the process
    /// works on the same database file.
    /// </summary>
    public class UniversalCache
    {
        /// <summary>
        /// 数据库操作对象
        /// </summary>
        SQLiteDBHelper mSqliteHelper;


        #region 参数
        /// <summary>
        /// 缓存数据库文件路径
        /// </summary>
        string mDbFilePath = string.Empty;

        /// <summary>
        /// 缓存表结构: the tables that the SQL below names, created when the database lacks them
        /// </summary>
        const string CreateTablesSql = @"Create Table If Not Exists [ApiCache] ([UrlMd5] Text,[Url] Text,[Content] Text,[ContentMd5] Text,[LastVisit] Text);
                                        Create Table If Not Exists [ResourcesCache] ([ResourceUrlMd5] Text,[RedirectUrl] Text,[ResourceUrl] Text,[Etag] Text,[LastModified] Text,[Path] Text);
                                        Create Table If Not Exists [ApiResourceRelation] ([Id] Integer Primary Key Autoincrement,[ApiUrlMd5] Text,[ResourceUrlMd5] Text);";
        #endregion

        #region 构造函数
        /// <summary>
        /// 构造函数
        /// </summary>
        public UniversalCache()
        {
            // The database sits in the same folder that ResourceCache.OfflineResourcesPath names,
            // so stored relative Path values resolve against it; base C:\App\bin\ gives
            // C:\App\CacheResources\CacheResources.db.
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            mDbFilePath = string.Format("{0}\\CacheResources\\CacheResources.db", dir.Parent.FullName);
            mSqliteHelper = new SQLiteDBHelper(mDbFilePath, null);
            mSqliteHelper.ExecuteNonQuery(CreateTablesSql);
        }
        #endregion

        /// <summary>
        /// SQL字符串转义
        /// </summary>
        private static string EscapeSql(string value)
        {
            // Doubles every single quote so a value can sit inside a '...' literal in the SQL
            // strings built below; it's becomes it''s. Null stays null, and string.Format then
            // writes nothing, which leaves an empty literal ''.
            return value == null ? null : value.Replace("'", "''");
        }

        #region 资源离线（走缓存读取）
        /// <summary>
        /// 资源离线（走缓存读取）
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public string lookForAvailableResourceUrl(string url)
        {
            ResourceCache resource = queryResource(url);
            return resource == null ? null : ResourceCache.OfflineResourcesPath + resource.Path;
        }
        #endregion 资源离线（走缓存读取）

        #region ApiResult离线（查询缓存）
        /// <summary>
        /// ApiResult离线（查询缓存）
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public ApiCache queryApiResult(string url)
        {
            ApiCache apiResult = null;
            try
            {
                // This matches on the full Url column rather than UrlMd5, and only the first
                // matching row is used.
                string strSql = string.Format("Select [UrlMd5],[Url],[Content],[ContentMd5],[LastVisit] From [ApiCache] Where [Url]='{0}'", EscapeSql(url));
                var dataTable = mSqliteHelper.ExecuteDataTable(strSql);
                if (dataTable != null && dataTable.Rows.Count > 0)
                {
                    DataRow dataRow = dataTable.Rows[0];
                    apiResult = new ApiCache();
                    apiResult.UrlMd5 = dataRow["UrlMd5"].ToString();
                    apiResult.Url = dataRow["Url"].ToString();
                    apiResult.Content = dataRow["Content"].ToString();
                    apiResult.ContentMd5 = dataRow["ContentMd5"].ToString();
                    // LastVisit is text in the yyyy-MM-dd HH:mm:ss form that updateApiResult
                    // writes. An empty or unparsable value throws here after apiResult was already
                    // created, so the caught error returns that object with LastVisit at its
                    // default.
                    apiResult.LastVisit = Convert.ToDateTime(dataRow["LastVisit"].ToString());
                }
            }
            catch (Exception exception)
            {
                Logger.Logger.GetLogger(this).Error(exception);
            }
            return apiResult;
        }
        #endregion ApiResult离线（查询缓存）

        #region ResourceCache离线（查询缓存）
        /// <summary>
        /// ResourceCache离线（查询缓存）
        /// </summary>
        /// <param name="resourceUrl"></param>
        /// <returns></returns>
        public ResourceCache queryResource(string resourceUrl)
        {
            ResourceCache resource = null;
            try
            {
                string strWhere = string.Empty;
                // URLs on this host are searched under both the port-8082 spelling and the plain
                // spelling, so a row stored under either one is found. The port prefix is tested
                // first because the plain prefix is also a prefix of it. Any other URL is matched as given.
                if (resourceUrl.StartsWith("http://www.cdn-host.example:8082"))
                {
                    strWhere = string.Format("[ResourceUrl]='{0}' or [ResourceUrl]='{1}'", EscapeSql(resourceUrl.Replace("http://www.cdn-host.example:8082", "http://www.cdn-host.example")), EscapeSql(resourceUrl));
                }
                else if (resourceUrl.StartsWith("http://www.cdn-host.example"))
                {
                    strWhere = string.Format("[ResourceUrl]='{0}' or [ResourceUrl]='{1}'", EscapeSql(resourceUrl), EscapeSql(resourceUrl.Replace("http://www.cdn-host.example", "http://www.cdn-host.example:8082")));
                }
                else
                {
                    strWhere = string.Format("[ResourceUrl]='{0}'", EscapeSql(resourceUrl));
                }
                string strSql = string.Format("Select [ResourceUrlMd5],[RedirectUrl],[ResourceUrl],[Path],[Etag],[LastModified] From [ResourcesCache] Where {0}", strWhere);

                var dataTable = mSqliteHelper.ExecuteDataTable(strSql);
                if (dataTable != null && dataTable.Rows.Count > 0)
                {
                    // Only the first row is used; if both spellings are stored, SQLite decides
                    // which one comes first.
                    DataRow dataRow = dataTable.Rows[0];
                    resource = new ResourceCache();
                    resource.ResourceUrlMd5 = dataRow["ResourceUrlMd5"].ToString();
                    resource.RedirectUrl = dataRow["RedirectUrl"].ToString();
                    resource.ResourceUrl = dataRow["ResourceUrl"].ToString();
                    resource.Path = dataRow["Path"].ToString();
                    resource.Etag = dataRow["Etag"].ToString();
                    resource.LastModified = dataRow["LastModified"].ToString();
                    // The relative Path is joined to OfflineResourcesPath to find the file. When
                    // the file is gone, the relation rows and then the resource row are deleted in
                    // one two-statement batch.
                    if (!File.Exists(ResourceCache.OfflineResourcesPath + resource.Path))
                    {
                        string strDelete = string.Format("Delete From [ApiResourceRelation] Where [ResourceUrlMd5]='{0}';", EscapeSql(resource.ResourceUrlMd5));
                        string strDelete2 = string.Format("Delete From [ResourcesCache] where [ResourceUrlMd5]='{0}';", EscapeSql(resource.ResourceUrlMd5));
                        // The record is dropped only when the helper reports affected rows;
                        // otherwise the stale record is still returned.
                        if (mSqliteHelper.ExecuteNonQuery(strDelete + strDelete2) > 0)
                        {
                            resource = null;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Logger.GetLogger(this).Error("resourceUrl = " + resourceUrl, exception);
            }
            return resource;
        }
        #endregion ResourceCache离线（查询缓存）

        #region ResourceCache离线（查询缓存）
        /// <summary>
        /// ResourceCache离线（查询缓存）
        /// </summary>
        /// <param name="ApiUrlMd5"></param>
        /// <param name="resourceUrls"></param>
        /// <returns></returns>
        public List<ResourceCache> queryResource(string ApiUrlMd5, IEnumerable<string> resourceUrls)
        {
            List<ResourceCache> localResources = new List<ResourceCache>();
            try
            {
                string sqlWhere = string.Empty;
                // Builds the quoted, comma-separated IN list; URLs a and b give 'a','b'.
                foreach (var url in resourceUrls)
                {
                    if (sqlWhere == string.Empty)
                    {
                        sqlWhere += string.Format("'{0}'", EscapeSql(url));
                    }
                    else
                    {
                        sqlWhere += string.Format(",'{0}'", EscapeSql(url));
                    }
                }
                // The join keeps only resources that ApiResourceRelation links to this API key, so
                // a file cached for another API alone is not returned. Unlike the single-URL
                // overload, this query checks neither the port spelling nor whether the file
                // exists.
                string strSql = string.Format(@"Select r.[ResourceUrlMd5],r.[RedirectUrl],r.[ResourceUrl],r.[Path],r.[Etag],r.[LastModified]
                                                FROM ResourcesCache AS r JOIN ApiResourceRelation AS ar ON r.ResourceUrlMd5 = ar.ResourceUrlMd5 
                                                Where r.[ResourceUrl] In ({0}) and ar.[ApiUrlMd5]='{1}'", sqlWhere, EscapeSql(ApiUrlMd5));
                var dataTable = mSqliteHelper.ExecuteDataTable(strSql);

                if (dataTable != null && dataTable.Rows.Count > 0)
                {
                    for (int iRow = 0; iRow < dataTable.Rows.Count; iRow++)
                    {
                        DataRow dataRow = dataTable.Rows[iRow];
                        ResourceCache resource = new ResourceCache();
                        // ResourcesCache has no API column, so the key comes from the argument;
                        // updateResource uses it when it removes relation rows.
                        resource.ApiUrlMd5 = ApiUrlMd5;
                        resource.ResourceUrlMd5 = dataRow["ResourceUrlMd5"].ToString();
                        resource.RedirectUrl = dataRow["RedirectUrl"].ToString();
                        resource.ResourceUrl = dataRow["ResourceUrl"].ToString();
                        resource.Path = dataRow["Path"].ToString();
                        resource.Etag = dataRow["Etag"].ToString();
                        resource.LastModified = dataRow["LastModified"].ToString();

                        localResources.Add(resource);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Logger.GetLogger(this).Error(exception);
            }
            // On an error, the records added before the failure are returned, so the list may be
            // partial or empty.
            return localResources;
        }
        #endregion ResourceCache离线（查询缓存）


        #region 更新ApiResult
        /// <summary>
        /// 更新ApiResult
        /// </summary>
        /// <param name="localApiCache">本地ApiCache</param>
        /// <param name="onlineApiResult">在线ApiCache</param>
        /// <returns>是否成功</returns>
        public bool updateApiResult(ApiCache localApiCache, ApiCache onlineApiResult)
        {
            bool isSuccess = false;
            try
            {
                string strCommand = string.Empty;
                SQLiteParameter[] spToAdd = null;
                SQLiteParameter[] spToUpdate = null;
                // A null local entry means nothing is cached for this API, so a row is inserted.
                // Otherwise the row keyed by the online UrlMd5 gets the new content, Md5 and visit
                // time, and Url is left as stored.
                if (localApiCache == null)
                {
                    strCommand = "Insert Into [ApiCache] ([UrlMd5],[Url],[Content],[ContentMd5],[LastVisit]) Values (@UrlMd5,@Url,@Content,@ContentMd5,@LastVisit)";
                    spToAdd = new SQLiteParameter[5] { 
                        new SQLiteParameter("@UrlMd5"), 
                        new SQLiteParameter("@Url"), 
                        new SQLiteParameter("@Content"), 
                        new SQLiteParameter("@ContentMd5"), 
                        new SQLiteParameter("@LastVisit") 
                        };
                    // onlineApiResult must be non-null in both branches; a null value throws, is
                    // logged, and the method returns false.
                    spToAdd[0].Value = onlineApiResult.UrlMd5;
                    spToAdd[1].Value = onlineApiResult.Url;
                    spToAdd[2].Value = onlineApiResult.Content;
                    spToAdd[3].Value = onlineApiResult.ContentMd5;
                    // This is the text form that queryApiResult parses back, so fractional seconds
                    // are lost.
                    spToAdd[4].Value = onlineApiResult.LastVisit.ToString("yyyy-MM-dd HH:mm:ss");

                    mSqliteHelper.ExecuteScalar(strCommand, spToAdd);
                    isSuccess = true;
                }
                else
                {
                    strCommand = "UPDATE [ApiCache] SET [Content]=@Content,[ContentMd5]=@ContentMd5,[LastVisit]=@LastVisit Where [UrlMd5]=@UrlMd5";

                    spToUpdate = new SQLiteParameter[4] {                        
                        new SQLiteParameter("@Content"), 
                        new SQLiteParameter("@ContentMd5"), 
                        new SQLiteParameter("@LastVisit"),
                        new SQLiteParameter("@UrlMd5") 
                        };

                    spToUpdate[0].Value = onlineApiResult.Content;
                    spToUpdate[1].Value = onlineApiResult.ContentMd5;
                    spToUpdate[2].Value = onlineApiResult.LastVisit.ToString("yyyy-MM-dd HH:mm:ss");
                    spToUpdate[3].Value = onlineApiResult.UrlMd5;
                    // Success is set once the call returns without throwing, so an UPDATE that
                    // matches no row still returns true.
                    mSqliteHelper.ExecuteScalar(strCommand, spToUpdate);
                    isSuccess = true;
                }
            }
            catch (Exception exception)
            {
                Logger.Logger.GetLogger(this).Error(exception);
            }
            return isSuccess;
        }
        #endregion 更新ApiResult

        #region 更新本地接口下的所有资源
        /// <summary>
        /// 更新本地接口下的所有资源
        /// </summary>
        /// <param name="localResourceResults"></param>
        /// <param name="onlineResourceResults"></param>
        /// <returns></returns>
        public bool updateResource(List<ResourceCache> localResourceResults, List<ResourceCache> onlineResourceResults)
        {
            // Compares one API's cached and online resource lists by ResourceUrlMd5 and sorts them
            // into new, replaced and unused groups. It queues every statement in sbSql and runs
            // them in a single ExecuteNonQuery call, so nothing is written until all the SQL is
            // built.
            bool isSuccess = false;

            try
            {
                //需要重新开辟资源的列表
                List<ResourceCache> newResourceResults = new List<ResourceCache>();
                //需要备份，再重新开辟资源的列表
                List<ResourceCache> backupResourceResults = new List<ResourceCache>();
                //无用资源集合
                List<ResourceCache> uselessResourceResults = new List<ResourceCache>();

                //求新增资源及需要备份的资源列表
                if (onlineResourceResults != null)
                {
                    // isCached becomes true when a local record has the same key; an online record
                    // with no local match goes to newResourceResults.
                    foreach (var newResource in onlineResourceResults)
                    {
                        bool isCached = false;
                        ResourceCache cachedResource = null;
                        if (localResourceResults != null)
                        {
                            foreach (var localResourceResult in localResourceResults)
                            {
                                if (newResource.ResourceUrlMd5 == localResourceResult.ResourceUrlMd5)
                                {
                                    isCached = true;
                                    cachedResource = localResourceResult;
                                    break;
                                }
                            }
                        }

                        if (!isCached)
                        {
                            newResourceResults.Add(newResource);
                            continue;
                        }

                        if (cachedResource != null)
                        {
                            // A matched key with a different Path means the file was replaced, for
                            // example old.png becoming new.png, so the online record is queued for
                            // backup; an identical Path needs no change. The online Path is compared
                            // in its stored form, without the OfflineResourcesPath prefix.
                            if (newResource.Path.Replace(ResourceCache.OfflineResourcesPath, "") != cachedResource.Path)
                            {
                                backupResourceResults.Add(newResource);
                            }
                        }
                    }
                }



                //求无用资源列表
                if (localResourceResults != null)
                {
                    foreach (var localResource in localResourceResults)
                    {
                        // A local record counts as useless when no online record has its key, so a
                        // null or empty online list marks every local record useless.
                        bool isUseless = true;
                        if (onlineResourceResults != null && onlineResourceResults.Count > 0)
                        {
                            // Each local record takes the first online record's API key, which the
                            // relation delete below uses, so the online list is expected to hold a
                            // single API's resources.
                            localResource.ApiUrlMd5 = onlineResourceResults[0].ApiUrlMd5;
                            foreach (var onlineResource in onlineResourceResults)
                            {
                                if (localResource.ResourceUrlMd5 == onlineResource.ResourceUrlMd5)
                                {
                                    isUseless = false;
                                    break;
                                }
                            }
                        }
                        if (isUseless)
                        {
                            uselessResourceResults.Add(localResource);
                        }
                    }
                }

                StringBuilder sbSql = new StringBuilder();

                //更新需要重新开辟资源的列表
                foreach (var resource in newResourceResults)
                {
                    // queryResource searches every API's resources, so a file already cached for
                    // another API gets only a new relation row. That call also removes a row whose
                    // file is missing, and a fresh row is then inserted. It sees committed rows
                    // only, not statements still waiting in sbSql.
                    if (queryResource(resource.ResourceUrl) == null)
                    {
                        string strInsert = @"Insert Into [ResourcesCache] ([ResourceUrlMd5],[RedirectUrl],[ResourceUrl],[Etag],[LastModified],[Path]) 
                                                        Values ('{0}','{1}','{2}','{3}','{4}','{5}');";
                        // The OfflineResourcesPath prefix is stripped, so
                        // C:\App\CacheResources\img\a.png is stored as img\a.png and joined back
                        // when read.
                        string strSql = string.Format(strInsert, EscapeSql(resource.ResourceUrlMd5), EscapeSql(resource.RedirectUrl), EscapeSql(resource.ResourceUrl), EscapeSql(resource.Etag), EscapeSql(resource.LastModified), EscapeSql(resource.Path.Replace(ResourceCache.OfflineResourcesPath, "")));
                        sbSql.Append(strSql);
                    }
                    // The relation row is added whether or not a resource row was inserted.
                    string strInsert2 = string.Format(@"Insert Into [ApiResourceRelation] ([ApiUrlMd5],[ResourceUrlMd5]) 
                                                        Values ('{0}','{1}');", EscapeSql(resource.ApiUrlMd5), EscapeSql(resource.ResourceUrlMd5));
                    sbSql.Append(strInsert2);
                }

                //更新需要备份，再重新开辟资源的列表
                foreach (var resource in backupResourceResults)
                {
                    // First the old row is copied with _del appended to its key and URL, keeping
                    // the old Path. The copy has no relation rows, so deleteNoUseResource later
                    // removes it together with the old file.
                    string strInsert = string.Format(@"INSERT INTO [ResourcesCache]([ResourceUrlMd5],[RedirectUrl],[ResourceUrl],[Path],[Etag],[LastModified]) 
                                                SELECT [ResourceUrlMd5]||'_del' as [ResourceUrlMd5],[RedirectUrl],[ResourceUrl]||'_del' as [ResourceUrl],[Path],[Etag],[LastModified] 
                                                FROM [ResourcesCache]  
                                                WHERE [ResourceUrlMd5]='{0}';", EscapeSql(resource.ResourceUrlMd5));
                    sbSql.Append(strInsert);

                    // Then the original row, found by its unchanged key, takes the online values,
                    // and its relation rows keep pointing at it.
                    string strUpdate = @"UPDATE [ResourcesCache] SET [ResourceUrlMd5]='{0}',[RedirectUrl]='{1}',[ResourceUrl]='{2}',[Etag]='{3}',[LastModified]='{4}',[Path]='{5}' 
                                                                Where [ResourceUrlMd5]='{6}';";
                    string strSql = string.Format(strUpdate, EscapeSql(resource.ResourceUrlMd5), EscapeSql(resource.RedirectUrl), EscapeSql(resource.ResourceUrl), EscapeSql(resource.Etag), EscapeSql(resource.LastModified), EscapeSql(resource.Path.Replace(ResourceCache.OfflineResourcesPath, "")), EscapeSql(resource.ResourceUrlMd5));
                    sbSql.Append(strSql);
                }

                //更新无用资源
                foreach (var resource in uselessResourceResults)
                {
                    // Only this API's link is removed; the resource row stays until
                    // deleteNoUseResource finds that no API links to it.
                    string strSql = string.Format("Delete From [ApiResourceRelation] Where [ApiUrlMd5]='{0}' And [ResourceUrlMd5]='{1}';", EscapeSql(resource.ApiUrlMd5), EscapeSql(resource.ResourceUrlMd5));
                    sbSql.Append(strSql);
                }

                // A result of zero or more affected rows counts as success.
                if (mSqliteHelper.ExecuteNonQuery(sbSql.ToString()) >= 0)
                {
                    isSuccess = true;
                }
            }
            catch (Exception exception)
            {
                // On an error, files named by the online records are deleted by joining each Path,
                // without its OfflineResourcesPath prefix, to OfflineResourcesPath.
                foreach (ResourceCache resourceExceptionCache in onlineResourceResults)
                {
                    if (resourceExceptionCache != null)
                    {
                        string strFile = ResourceCache.OfflineResourcesPath + resourceExceptionCache.Path?.Replace(ResourceCache.OfflineResourcesPath, "");
                        if (File.Exists(strFile))
                        {
                            File.Delete(strFile);
                        }
                    }
                }
                Logger.Logger.GetLogger(this).Error(exception);
            }
            return isSuccess;
        }
        #endregion 更新本地接口下的所有资源

        /// <summary>
        /// Stores each given resource only as a _del row with no relation, so the next
        /// deleteNoUseResource removes the row and its file. As in updateResource, Path is stored
        /// without the OfflineResourcesPath prefix.
        /// </summary>
        public bool addUselessResource(List<ResourceCache> onlineResourceResults)
        {
            bool isSuccess = false;
            StringBuilder sbSql = new StringBuilder();

            try
            {
                //更新无用资源
                foreach (var resource in onlineResourceResults)
                {
                    string strInsert = @"Insert Into [ResourcesCache] ([ResourceUrlMd5],[RedirectUrl],[ResourceUrl],[Etag],[LastModified],[Path]) 
                                                        Values ('{0}','{1}','{2}','{3}','{4}','{5}');";
                    string strSql = string.Format(strInsert, EscapeSql(resource.ResourceUrlMd5 + "_del"), EscapeSql(resource.RedirectUrl), EscapeSql(resource.ResourceUrl), EscapeSql(resource.Etag), EscapeSql(resource.LastModified), EscapeSql(resource.Path.Replace(ResourceCache.OfflineResourcesPath, "")));
                    sbSql.Append(strSql);
                }

                if (mSqliteHelper.ExecuteNonQuery(sbSql.ToString()) >= 0)
                {
                    isSuccess = true;
                }
            }
            catch (Exception)
            {
                // Nothing is logged on this path. Each Path is used exactly as given, without the
                // folder prefix, and the code waits one second before each delete.
                foreach (var resource in onlineResourceResults)
                {
                    if (File.Exists(resource.Path))
                    {
                        System.Threading.Thread.Sleep(1000);
                        File.Delete(resource.Path);
                    }
                }
            }


            return isSuccess;
        }

        #region 删除解除关系的无用资源
        /// <summary>
        /// 删除解除关系的无用资源
        /// </summary>
        /// <returns></returns>
        public bool deleteNoUseResource()
        {
            bool isSuccess = false;

            try
            {
                // The left join with an is-null test selects resources that no relation row
                // references, including every _del row.
                string strSql1 = @"Select r.* 
                                                From  [ResourcesCache] as r left outer join [ApiResourceRelation] as ar on r.[ResourceUrlMd5]=ar.[ResourceUrlMd5] 
                                                Where ar.[ResourceUrlMd5] is null";
                var uselessResources = mSqliteHelper.ExecuteDataTable(strSql1);
                string resourceKeys = string.Empty;
                // Each orphan's key joins the IN list and its file is deleted. A failed file
                // delete is only logged at Info level, and the row is still removed below, which
                // leaves the file on disk untracked.
                foreach (DataRow dataRow in uselessResources.Rows)
                {
                    if (resourceKeys == string.Empty)
                    {
                        resourceKeys += string.Format("'{0}'", EscapeSql(dataRow["ResourceUrlMd5"].ToString()));
                    }
                    else
                    {
                        resourceKeys += string.Format(",'{0}'", EscapeSql(dataRow["ResourceUrlMd5"].ToString()));
                    }

                    string strOffLineFile = ResourceCache.OfflineResourcesPath + dataRow["Path"].ToString();
                    if (File.Exists(strOffLineFile))
                    {
                        try
                        {
                            File.Delete(strOffLineFile);
                        }
                        catch (Exception exception)
                        {
                            Logger.Logger.GetLogger(this).Info(exception);
                        }
                    }
                }
                // One statement removes all the collected rows. It runs after the file loop, so if
                // it fails, the files are gone while their rows remain.
                string strSql2 = string.Format("Delete From [ResourcesCache] Where [ResourceUrlMd5] in ({0})", resourceKeys);
                mSqliteHelper.ExecuteNonQuery(strSql2);

                // Then responses with no relation rows are removed, which includes any response
                // that was cached without resources.
                string strSql3 = @"Select a.* 
                                            FROM ApiCache AS a LEFT OUTER JOIN ApiResourceRelation AS ar ON a.[UrlMd5]= ar.ApiUrlMd5 
                                            Where ar.[ApiUrlMd5] is null";
                var uselessApis = mSqliteHelper.ExecuteDataTable(strSql3);
                string apiKeys = string.Empty;
                foreach (DataRow dataRow in uselessApis.Rows)
                {
                    if (apiKeys == string.Empty)
                    {
                        apiKeys += string.Format("'{0}'", EscapeSql(dataRow["UrlMd5"].ToString()));
                    }
                    else
                    {
                        apiKeys += string.Format(",'{0}'", EscapeSql(dataRow["UrlMd5"].ToString()));
                    }
                }
                string strSql4 = string.Format("Delete From [ApiCache] Where [UrlMd5] in ({0})", apiKeys);
                mSqliteHelper.ExecuteNonQuery(strSql4);

                // true means both deletes ran without throwing. An error in either step is logged
                // and returns false, and any step that already ran stays applied.
                isSuccess = true;
            }
            catch (Exception exception)
            {
                Logger.Logger.GetLogger(this).Error(exception);
            }
            return isSuccess;
        }
        #endregion 删除解除关系的无用资源
    }
}
