using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using dalnefen.ScorpioPlayer.Core;

namespace consoletasks
{
    /// <summary>
    /// Only KeyValues is exposed as a set, so TheFile, AccessSource and AccessEntry are in the
    /// model only if they are reached another way.
    /// </summary>
    public class UrlContext : DbContext
    {
        private readonly string connectionString;

        // see https://learn.microsoft.com/en-us/ef/core/providers/sql-server/?tabs=dotnet-core-cli#multiple-databases
        public UrlContext(string connectionString) : base()
        {
            // Kept for OnConfiguring, which runs later, on first use of the context, not in the
            // constructor.
            this.connectionString = connectionString;
        }

        public DbSet<KeyValue> KeyValues { get; set; }

        public UrlContext(DbContextOptions<UrlContext> options)
            : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            base.OnModelCreating(builder);
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // A context built through the options constructor arrives already configured, so this
            // branch only runs for the string constructor; the stored connection string is null on
            // the other path and is never read there.
            if (!optionsBuilder.IsConfigured)
            {
                optionsBuilder.UseSqlServer(connectionString);
            }
        }
    }

    public class KeyValue
    {
        // any path for file in drive or server
        [Key, MaxLength(400)]
        public string Key { set; get; }

        // single string to use in path for file in drive or server
        public string Value { set; get; }

        [MaxLength(100)]
        public string P0 { set; get; }

        [MaxLength(100)]
        public string P1 { set; get; }

        [MaxLength(100)]
        public string P2 { set; get; }

        [MaxLength(100)]
        public string P3 { set; get; }

        [MaxLength(100)]
        public string P4 { set; get; }

        [MaxLength(100)]
        public string P5 { set; get; }

        [MaxLength(100)]
        public string P6 { set; get; }

        [MaxLength(100)]
        public string P7 { set; get; }

        [MaxLength(100)]
        public string P8 { set; get; }

        [MaxLength(100)]
        public string P9 { set; get; }

        /// <summary>
        /// Nullable here, unlike the other records, so rows may lack timestamps.
        /// </summary>
        public DateTimeOffset? RecordUpdated { set; get; }
        public DateTimeOffset? RecordCreated { set; get; }
    }

    public class TheFile
    {
        [Key, MaxLength(400)]
        public string Key { set; get; }

        // semantic
        [MaxLength(100)]
        public string IMDbID { get; set; }

        /// <summary>
        /// Same length limit as Key, so any file key fits here.
        /// </summary>
        [MaxLength(400)]
        public string ParentKey { set; get; }

        // filename not always equal to last part of path (non-video other structures)
        [MaxLength(400)]
        public string FileName { set; get; }

        /// <summary>
        /// Computed on read and not stored, so it cannot be used in a database query.
        /// </summary>
        [NotMapped]
        public string Url
        {
            get
            {
                // Takes the first loaded entry with no ordering and no IsActive check, so the
                // result follows load order; it is null when Entries was not loaded, is empty, or
                // that entry has no Url.
                return Entries?.FirstOrDefault()?.Url;
            }
        }

        [NotMapped]
        public string Uri
        {
            get
            {
                // Same rule as Url: first loaded entry, null when none are loaded.
                return Entries?.FirstOrDefault()?.Uri;
            }
        }


        // navigation property
        public virtual List<AccessEntry> Entries { get; set; }

        // this needs to be something that generally works unless you change your setup
        // for example requires content source to provide
        // a URI that can be prefixed by a given content source
        public string Path { set; get; }

        /// <summary>
        /// Not nullable, so a file whose size is unknown is stored as 0.
        /// </summary>
        public long Size { set; get; }

        public int? Season { set; get; }
        public long? DurationSeconds { set; get; }
        public int? Episode { set; get; }

        public bool? IsHDR { set; get; }
        public bool? IsHEVC { set; get; }
        public bool? RequiredVerify { set; get; }
        public bool? IsDolbyAtmos { set; get; }

        public int? SubtitleCount { set; get; }
        public string SubtitleLanguages { set; get; }
        public string SubtitleLanguageTitles { set; get; }
        public int? AudioChannelCount { set; get; }
        public int? VideoWidth { set; get; }
        public int? VideoHeight { set; get; }

        [MaxLength(50)]
        public string Extension { set; get; }

        /// <summary>
        /// Unlike KeyValue, these timestamps are required, so a record left unset stores the
        /// default DateTimeOffset.
        /// </summary>
        public DateTimeOffset Created { set; get; }

        public DateTimeOffset RecordUpdated { set; get; }
        public DateTimeOffset RecordCreated { set; get; }
    }

    public class AccessSource : IAccessSource
    {
        [Key, MaxLength(400)]
        public string Key { set; get; }

        // an access point from which you will need to use other stuff to translate into a "final url"
        public string Uri { set; get; }

        // we have more specific content source type for queries, this identifies the source kind for processing purposes
        // for example, the specific google drive or one drive, there is a google drive source within google drive that is the drive source
        // that the shared link is bound to
        public ContentSource ContentSource { set; get; }

        // whether we should try to use it currently, and also adjust the rank of it (if multiple targets)
        // i.e. set this with a heuristic (for pseudo-smartness) to focus on the most reliable options and don't waste time with the problematic sources 
        public bool IsActive { set; get; }


        public DateTimeOffset Created { set; get; }

        public DateTimeOffset RecordUpdated { set; get; }
        public DateTimeOffset RecordCreated { set; get; }

    }


    public class AccessEntry
    {
        [Key, MaxLength(400)]
        public string Key { set; get; }
        // a final location, using the corresponding drive api's as needed (most are actual links but some are not)

        // an access point from which you will need to use other stuff to translate into a "final url"
        public string Uri { set; get; }

        // a final url ready to use
        public string Url { set; get; }

        // content and access source composite
        // in case you have different locations (different content but still what you may call equivalent sort of)
        // some locations are backup, some are better but require authentication or usage limits and can be slower etc, many factors
        [MaxLength(400)]
        public string TheFileKey { set; get; }
        /// <summary>
        /// Virtual so that a lazy-loading proxy can fill it in; without lazy loading it stays null
        /// unless included in the query.
        /// </summary>
        public virtual TheFile TheFile { set; get; }

        /// <summary>
        /// Holds an AccessSource key, so both keys share the 400 length limit.
        /// </summary>
        [MaxLength(400)]
        public string AccessSourceKey { set; get; }
        public virtual AccessSource AccessSource { set; get; }

        /// <summary>
        /// Separate from the source's IsActive flag, so one entry can be switched off without
        /// affecting other entries from the same source.
        /// </summary>
        public bool IsActive { set; get; }


        public DateTimeOffset Created { set; get; }

        public DateTimeOffset RecordUpdated { set; get; }
        public DateTimeOffset RecordCreated { set; get; }
    }
}
