/*
 * Holds one cached API response: its URL and Md5 key, the response text and its Md5, the last
 * visit time, and a list of linked resources.
 */
using System;
using System.Collections.Generic;

namespace DrareLio
{
    public class ApiCache
    {
        public string UrlMd5 { get; set; }

        //[url]
        public string Url { get; set; }

        //[Content]
        public string Content { get; set; }

        //[ContentMd5]
        public string ContentMd5 { get; set; }

        //[LastVisit]
        public DateTime LastVisit { get; set; }

        /// <summary>
        /// UniversalCache's queries never fill this list; callers fill it.
        /// </summary>
        public List<ResourceCache> Resource = new List<ResourceCache>();
    }
}
