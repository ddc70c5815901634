/*
 * Describes one cached resource file with its URLs, Etag and Last-Modified values, and a Path that
 * is stored relative to OfflineResourcesPath.
 */
using System;

namespace DrareLio
{
    public class ResourceCache
    {
        /// <summary>
        /// 离线包存放路径
        /// </summary>
        public static string OfflineResourcesPath
        {
            get
            {
                // The folder is CacheResources under the parent of the base directory, ending in a
                // backslash so a stored relative Path can be appended; base C:\App\bin\ gives
                // C:\App\CacheResources\.
                System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                return string.Format("{0}\\CacheResources\\", dir.Parent.FullName);
            }
        }

        public string ApiUrlMd5 { get; set; }

        //[ResourceUrlMd5]
        public string ResourceUrlMd5 { get; set; }

        //[RedirectUrl]
        public string RedirectUrl { get; set; }

        //[ResourceUrl]
        public string ResourceUrl { get;set;}

        //[Etag]
        public string Etag { get; set; }

        //[LastModified]
        public string LastModified { get; set; }

        //[Path]
        public string Path { get; set; }
    }
}
