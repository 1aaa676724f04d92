/*
 * Plain data holder with three settable strings: IMDbID, Size and Uri.
 */
using System;

using System.Net.Http;
namespace consoletasks
{
    class IMDbIDSizeUri
    {
        public string IMDbID { get; set; }
        public string Size { get; set; }
        public string Uri { get; set; }
    }
}
