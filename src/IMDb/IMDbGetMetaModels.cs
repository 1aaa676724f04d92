/*
 * Describes table layouts as data: an InfoFunc groups FieldDesc column descriptors for one
 * SourceType, and each FieldDesc holds SQL type, key flags and a value function.
 */
using IMDb.IMDbInterfaces.Models;
using Microsoft.SqlServer.Management.Smo;
using System.Linq.Expressions;

namespace IMDb;

internal struct InfoFunc
{
    public bool IsEnabled { get; set; }

    public SourceType SourceType { get; set; }

    public int FieldCount
    {
        // Counts only fields not flagged GenerateField, so three fields with one generated give 2.
        get { return Fields.Count(c => !c.GenerateField); }
    }

    public List<FieldDesc> Fields { get; set; }
}

internal struct FieldDesc
{
    public string Name { get; set; }

    public string SafeName
    {
        get
        {
            // Only id and job are swapped for prefixed names, and every other name is returned
            // unchanged.
            if (Name == "id") return "kusto_id";
            if (Name == "job") return "kusto_job";
            return Name;
        }
    }

    public bool IsIndex { get; set; }

    public bool IsPrimaryKey { get; set; }

    public bool IsClustered { get; set; }

    public bool IsUnique { get; set; }

    public bool? Nullable { get; set; }

    public bool? IsFullTextKey { get; set; }

    public DataType DataType { get; set; }

    public bool Identity { get; set; }

    public bool GenerateField { get; set; }

    public Func<string[], object> GetValue { get; set; }

    public string[] AllowValues { get; set; }
}
