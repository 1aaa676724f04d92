/*
 * Describes the source datasets as static InfoFunc definitions, some read from JSON and some from
 * TSV, with an IsEnabled flag on each. Each definition lists FieldDesc columns in order, giving
 * each column's name, its SQL Server type from SMO DataType, and its index, key, uniqueness and
 * clustering flags. Each column also has a GetValue lambda that takes one row already split into a
 * string array and returns that column's typed value from a fixed position. Keys and JSON booleans
 * use int.Parse and bool.Parse, which throw on bad text. Most other numbers use TryParse, which
 * turns unreadable text into null, or into 0 for the non-nullable TSV bit columns.
 */
using System;
using System.Globalization;
using Microsoft.SqlServer.Management.Smo;

namespace IMDb {

    /// <summary>
    /// Holds no state. Every member is a static expression-bodied property, so each read builds a
    /// new InfoFunc with a new field array. A change made to one returned object is not seen by the
    /// next read.
    /// </summary>
    class Datasets {

        /// <summary>
        /// An enabled JSON source with two columns read in input order, s[0] then s[1]. The name is
        /// capped at NVarChar(300), which is narrower than the 1000 used for the other name
        /// columns.
        /// </summary>
        internal static InfoFunc collection_ids_json_gz => new InfoFunc {
            SourceType = SourceType.JSON,
            IsEnabled = true,
            Fields = [
                new FieldDesc {
                    // The single key column is unique, primary and clustered. int.Parse throws
                    // FormatException on text such as "" or "x1", and OverflowException on values
                    // beyond the Int32 range, so a bad key fails the row instead of becoming null.
                    Name = "id",
                    IsIndex = true,
                    DataType = DataType.Int,
                    GetValue = (string[] s) => int.Parse(s[0]),
                    IsUnique = true,
                    IsPrimaryKey = true,
                    IsClustered = true
                },
                new FieldDesc {
                    Name = "name",
                    IsIndex = true,
                    DataType = DataType.NVarChar(300),
                    GetValue = (string[] s) => s[1],
                }
            ]
        };

        /// <summary>
        /// Has the same shape as collection_ids_json_gz, with s[0] as the integer key and s[1] as
        /// the NVarChar(300) name, but IsEnabled is false.
        /// </summary>
        internal static InfoFunc keyword_ids_json_gz => new InfoFunc {
            SourceType = SourceType.JSON,
            IsEnabled = false,
            Fields = [
                new FieldDesc {
                    // The same int.Parse rule applies here: non-integer text throws instead of
                    // yielding null.
                    Name = "id",
                    IsIndex = true,
                    DataType = DataType.Int,
                    GetValue = (string[] s) => int.Parse(s[0]),
                    IsUnique = true,
                    IsPrimaryKey = true,
                    IsClustered = true
                },
                new FieldDesc {
                    Name = "name",
                    IsIndex = true,
                    DataType = DataType.NVarChar(300),
                    GetValue = (string[] s) => s[1],
                }
            ]
        };

        /// <summary>
        /// The list order of the fields does not match the input positions. isAdult comes from
        /// s[0], id from s[1], original_title from s[2], popularity from s[3] and video from s[4].
        /// Reordering fields here is safe only if each GetValue keeps its own index.
        /// </summary>
        internal static InfoFunc movie_ids_json_gz => new InfoFunc {
            SourceType = SourceType.JSON,
            IsEnabled = true,
            Fields = [
                new FieldDesc {
                // The key is taken from the second input value, s[1]. For s = ["false", "42", "T",
                // "", "false"], id becomes 42. popularity becomes null because "" does not parse,
                // and isAdult and video become false.
                Name = "id",
                IsIndex = true,
                DataType = DataType.Int,
                GetValue = (string[] s) => int.Parse(s[1]),
                IsUnique = true,
                IsPrimaryKey = true,
                IsClustered = true
                },
                new FieldDesc {
                Name = "isAdult",
                Nullable = false,
                DataType = DataType.Bit,
                GetValue = (string[] s) => bool.Parse(s[0]),
                },
                new FieldDesc {
                Name = "original_title",
                IsIndex = true,
                DataType = DataType.NVarChar(1000),
                GetValue = (string[] s) => s[2],
                },
                new FieldDesc {
                Name = "popularity",
                DataType = DataType.Float,
                GetValue = (string[] s) => float.TryParse(s[3], CultureInfo.InvariantCulture, out var f) ? (float?)f : null
                },
                new FieldDesc {
                Name = "video",
                Nullable = false,
                DataType = DataType.Bit,
                GetValue = (string[] s) => bool.Parse(s[4])
                }
            ]
        };

        /// <summary>
        /// Uses the same input positions as movie_ids_json_gz for s[0] through s[3], but stores
        /// s[2] as name rather than original_title and has no video column. isAdult uses
        /// bool.Parse, which accepts only true or false in any letter case, so "1" or "" throws.
        /// </summary>
        internal static InfoFunc person_ids_json_gz => new InfoFunc {
            SourceType = SourceType.JSON,
            IsEnabled = true,
            Fields = [
                new FieldDesc {
                    // As for movies, the key is read from s[1]. popularity below uses
                    // float.TryParse with the invariant culture. Text it cannot parse, such as an
                    // empty value, becomes null instead of failing the row. For example, "12.5"
                    // becomes 12.5.
                    Name = "id",
                    IsIndex = true,
                    DataType = DataType.Int,
                    GetValue = (string[] s) => int.Parse(s[1]),
                    IsUnique = true,
                    IsPrimaryKey = true,
                    IsClustered = true
                },
                new FieldDesc {
                    Name = "isAdult",
                    Nullable = false,
                    DataType = DataType.Bit,
                    GetValue = (string[] s) => bool.Parse(s[0])
                },
                new FieldDesc {
                    Name = "name",
                    IsIndex = true,
                    DataType = DataType.NVarChar(1000),
                    GetValue = (string[] s) => s[2]
                },
                new FieldDesc {
                    Name = "popularity",
                    DataType = DataType.Float,
                    GetValue = (string[] s) => float.TryParse(s[3], CultureInfo.InvariantCulture, out var f) ? (float?)f : null
                }
            ]
        };

        /// <summary>
        /// Has the same layout as collection_ids_json_gz, with the integer key at s[0] and the name
        /// at s[1], except that the name allows up to 1000 characters. This source is enabled.
        /// </summary>
        internal static InfoFunc production_company_ids_json_gz => new InfoFunc {
            SourceType = SourceType.JSON,
            IsEnabled = true,
            Fields = [
                new FieldDesc {
                    // The key comes from s[0] through int.Parse, so a row whose first value is not
                    // an integer throws.
                    Name = "id",
                    IsIndex = true,
                    DataType = DataType.Int,
                    GetValue = (string[] s) => int.Parse(s[0]),
                    IsUnique = true,
                    IsPrimaryKey = true,
                    IsClustered = true
                },
                new FieldDesc {
                    Name = "name",
                    IsIndex = true,
                    DataType = DataType.NVarChar(1000),
                    GetValue = (string[] s) => s[1]
                }
            ]
        };

        /// <summary>
        /// Its fields match production_company_ids_json_gz exactly, but IsEnabled is false.
        /// Together with keyword_ids_json_gz, this makes two disabled JSON sources among the seven.
        /// </summary>
        internal static InfoFunc tv_network_ids_json_gz => new InfoFunc {
            SourceType = SourceType.JSON,
            IsEnabled = false,
            Fields = [
                new FieldDesc {
                    // As in the other JSON sources, the integer key is unique, primary and
                    // clustered.
                    Name = "id",
                    IsIndex = true,
                    DataType = DataType.Int,
                    GetValue = (string[] s) => int.Parse(s[0]),
                    IsUnique = true,
                    IsPrimaryKey = true,
                    IsClustered = true
                },
                new FieldDesc {
                    Name = "name",
                    IsIndex = true,
                    DataType = DataType.NVarChar(1000),
                    GetValue = (string[] s) => s[1]
                }
            ]
        };

        /// <summary>
        /// The three fields are read in input order, s[0] to s[2]. popularity is parsed in the
        /// invariant culture, so "3.75" gives 3.75f and an empty value gives null.
        /// </summary>
        internal static InfoFunc tv_series_ids_json_gz => new InfoFunc {
            SourceType = SourceType.JSON,
            IsEnabled = true,
            Fields = [
                new FieldDesc {
                    // The key is parsed with int.Parse from s[0] and throws on text that is not an
                    // integer.
                    Name = "id",
                    IsIndex = true,
                    DataType = DataType.Int,
                    GetValue = (string[] s) => int.Parse(s[0]),
                    IsUnique = true,
                    IsPrimaryKey = true,
                    IsClustered = true
                },
                new FieldDesc {
                    Name = "original_name",
                    IsIndex = true,
                    DataType = DataType.NVarChar(1000),
                    GetValue = (string[] s) => s[1]
                },
                new FieldDesc {
                    Name = "popularity",
                    DataType = DataType.Float,
                    GetValue = (string[] s) => float.TryParse(s[2], CultureInfo.InvariantCulture, out var f) ? (float?)f : null
                }
            ]
        };

        // Lite datasets
        internal static InfoFunc lite_title_basics_tsv_gz => new InfoFunc {
            SourceType = SourceType.TSV,
            IsEnabled = true,
            Fields = [
                new FieldDesc {
                    // This is the same field list as title_basics_tsv_gz, except that titleType
                    // carries AllowValues with the four types movie, tvMovie, tvMiniSeries and
                    // tvSeries. tconst is the unique primary key but is not marked clustered,
                    // unlike tconst in the crew, episode and ratings sources.
                    Name = "tconst",
                    IsIndex = true,
                    IsPrimaryKey = true,
                    DataType = DataType.NVarChar(100),
                    GetValue = (string[] s) => s[0],
                    IsUnique = true
                },
                new FieldDesc {
                    Name = "titleType",
                    IsIndex = true,
                    DataType = DataType.NVarChar(1000),
                    GetValue = (string[] s) => s[1],
                    AllowValues = ["movie", "tvMovie", "tvMiniSeries", "tvSeries"]
                },
                new FieldDesc {
                    Name = "primaryTitle",
                    IsIndex = true,
                    DataType = DataType.NVarChar(1000),
                    GetValue = (string[] s) => s[2],
                },new FieldDesc {
                    Name = "originalTitle",
                    IsIndex = true,
                    DataType = DataType.NVarChar(1000),
                    GetValue = (string[] s) => s[3],
                },
                new FieldDesc {
                    Name = "isAdult",
                    IsIndex = true,
                    Nullable = false,
                    DataType = DataType.Bit,
                    GetValue = (string[] s) => int.TryParse(s[4], out var ia) ? ia : 0
                },
                new FieldDesc {
                    Name = "startYear",
                    IsIndex = true,
                    DataType = DataType.Int,
                    GetValue = (string[] s) => int.TryParse(s[5], out var sy) ? (int?)sy : null
                },
                new FieldDesc {
                    Name = "endYear",
                    IsIndex = false,
                    DataType = DataType.Int,
                    GetValue = (string[] s) => int.TryParse(s[6], out var ey) ? (int?)ey : null
                },
                new FieldDesc {
                    Name = "runtimeMinutes",
                    IsIndex = true,
                    DataType = DataType.Int,
                    GetValue = (string[] s) => int.TryParse(s[7], out var rm) ? (int?)rm : null
                },
                new FieldDesc {
                    Name = "genres",
                    IsIndex = true,
                    DataType = DataType.NVarChar(100),
                    GetValue = (string[] s) => s[8]
                }
            ]
        };

        /// <summary>
        /// primaryNameNormalized is a GenerateField that reads s[1] again rather than its own
        /// column, so fields after it resume at s[2]. Input positions therefore no longer match
        /// field positions: birthYear is the fourth field but reads s[2]. For s[1] = "abc def",
        /// primaryName stores "abc def" and primaryNameNormalized stores "ABC DEF".
        /// </summary>
        internal static InfoFunc name_basics_tsv_gz => new InfoFunc {
            SourceType = SourceType.TSV,
            IsEnabled = true,
            Fields = [
                new FieldDesc {
                    // The text key is unique, primary and clustered. It is stored as it appears in
                    // s[0], with no parsing, so any value up to NVarChar(100) is accepted.
                    Name = "nconst",
                    IsIndex = true,
                    IsPrimaryKey = true,
                    IsClustered = true,
                    DataType = DataType.NVarChar(100),
                    GetValue = (string[] s) => s[0],
                    IsUnique = true
                },
                new FieldDesc {
                    Name = "primaryName",
                    DataType = DataType.NVarChar(1000),
                    GetValue = (string[] s) => s[1],
                },
                new FieldDesc {
                    Name = "primaryNameNormalized",
                    IsIndex = true,
                    DataType = DataType.NVarChar(1000),
                    GetValue = (string[] s) => s[1].ToUpperInvariant(),
                    GenerateField = true
                },
                new FieldDesc {
                    Name = "birthYear",
                    IsIndex = false,
                    DataType = DataType.Int,
                    GetValue = (string[] s) => int.TryParse(s[2], out var by) ? (int?)by : null
                },
                new FieldDesc {
                    Name = "deathYear",
                    IsIndex = false,
                    DataType = DataType.Int,
                    GetValue = (string[] s) => int.TryParse(s[3], out var dy) ? (int?)dy : null
                },
                new FieldDesc {
                    Name = "primaryProfession",
                    IsIndex = false,
                    DataType = DataType.NVarChar(100),
                    GetValue = (string[] s) => s[4],
                },
                new FieldDesc {
                    Name = "knownForTitles",
                    IsIndex = false,
                    DataType = DataType.NVarChar(1000),
                    GetValue = (string[] s) => s[5]
                }
            ]
        };

        /// <summary>
        /// The source has no key column of its own. The first field is a generated identity Id, and
        /// titleId from s[0] is only indexed, not unique, so many rows may share one titleId.
        /// ordering becomes null when unreadable, but isOriginalTitle falls back to 0, which keeps
        /// its Nullable = false column filled: "1" gives 1, and "" or "x" gives 0.
        /// </summary>
        internal static InfoFunc title_akas_tsv_gz => new InfoFunc {
            SourceType = SourceType.TSV,
            IsEnabled = true,
            Fields = [
                new FieldDesc {
                    // GetValue always returns null. Because the field is marked Identity and
                    // GenerateField, it takes no input position, and the other fields read s[0] to
                    // s[7].
                    Name = "Id",
                    Identity = true,
                    IsIndex = true,
                    IsPrimaryKey = true,
                    IsClustered = true,
                    GenerateField = true,
                    DataType = DataType.Int,
                    GetValue = (string[] s) => null
                },
                new FieldDesc {
                    Name = "titleId",
                    IsIndex = true,
                    DataType = DataType.NVarChar(100),
                    GetValue = (string[] s) => s[0],
                },
                new FieldDesc {
                    Name = "ordering",
                    IsIndex = false,
                    DataType = DataType.Int,
                    GetValue = (string[] s) => int.TryParse(s[1], out var o) ? (int?)o : null
                },
                new FieldDesc {
                    Name = "title",
                    IsIndex = false,
                    DataType = DataType.NVarChar(1000),
                    GetValue = (string[] s) => s[2],
                },
                new FieldDesc {
                    Name = "region",
                    IsIndex = false,
                    DataType = DataType.NVarChar(100),
                    GetValue = (string[] s) => s[3],
                },
                new FieldDesc {
                    Name = "language",
                    IsIndex = false,
                    DataType = DataType.NVarChar(100),
                    GetValue = (string[] s) => s[4],
                },
                new FieldDesc {
                    Name = "types",
                    IsIndex = false,
                    DataType = DataType.NVarChar(1000),
                    GetValue = (string[] s) => s[5],
                },
                new FieldDesc {
                    Name = "attributes",
                    IsIndex = false,
                    DataType = DataType.NVarChar(1000),
                    GetValue = (string[] s) => s[6],
                },
                new FieldDesc {
                    Name = "isOriginalTitle",
                    IsIndex = false,
                    DataType = DataType.Bit,
                    Nullable = false,
                    GetValue = (string[] s) => int.TryParse(s[7], out var ot) ? ot : 0,
                }
            ]
        };

        /// <summary>
        /// Every text column is copied from its input position unchanged. isAdult returns an int
        /// rather than a bool, with 0 for any text that is not an integer, so "1" gives 1 and ""
        /// gives 0. startYear, endYear and runtimeMinutes become int? values, so "1994" gives 1994
        /// and unreadable text gives null. titleType has no AllowValues here, so all title types
        /// are described.
        /// </summary>
        internal static InfoFunc title_basics_tsv_gz => new InfoFunc {
            SourceType = SourceType.TSV,
            IsEnabled = true,
            Fields = [
                new FieldDesc {
                    // tconst is unique and primary but not marked clustered, the same as in
                    // lite_title_basics_tsv_gz.
                    Name = "tconst",
                    IsIndex = true,
                    IsPrimaryKey = true,
                    DataType = DataType.NVarChar(100),
                    GetValue = (string[] s) => s[0],
                    IsUnique = true
                },
                new FieldDesc {
                    Name = "titleType",
                    IsIndex = true,
                    DataType = DataType.NVarChar(1000),
                    GetValue = (string[] s) => s[1],
                },
                new FieldDesc {
                    Name = "primaryTitle",
                    IsIndex = true,
                    DataType = DataType.NVarChar(1000),
                    GetValue = (string[] s) => s[2],
                },new FieldDesc {
                    Name = "originalTitle",
                    IsIndex = true,
                    DataType = DataType.NVarChar(1000),
                    GetValue = (string[] s) => s[3],
                },
                new FieldDesc {
                    Name = "isAdult",
                    IsIndex = true,
                    Nullable = false,
                    DataType = DataType.Bit,
                    GetValue = (string[] s) => int.TryParse(s[4], out var ia) ? ia : 0
                },
                new FieldDesc {
                    Name = "startYear",
                    IsIndex = true,
                    DataType = DataType.Int,
                    GetValue = (string[] s) => int.TryParse(s[5], out var sy) ? (int?)sy : null
                },
                new FieldDesc {
                    Name = "endYear",
                    IsIndex = false,
                    DataType = DataType.Int,
                    GetValue = (string[] s) => int.TryParse(s[6], out var ey) ? (int?)ey : null
                },
                new FieldDesc {
                    Name = "runtimeMinutes",
                    IsIndex = true,
                    DataType = DataType.Int,
                    GetValue = (string[] s) => int.TryParse(s[7], out var rm) ? (int?)rm : null
                },
                new FieldDesc {
                    Name = "genres",
                    IsIndex = true,
                    DataType = DataType.NVarChar(100),
                    GetValue = (string[] s) => s[8]
                }
            ]
        };

        /// <summary>
        /// directors and writers are kept as the raw text of s[1] and s[2] without splitting, and
        /// use NVarCharMax so that long lists are not limited by a fixed width. Neither is indexed.
        /// </summary>
        internal static InfoFunc title_crew_tsv_gz => new InfoFunc {
            SourceType = SourceType.TSV,
            IsEnabled = true,
            Fields = [
                new FieldDesc {
                    // One row per tconst, which is unique, primary and clustered.
                    Name = "tconst",
                    IsIndex = true,
                    IsPrimaryKey = true,
                    IsClustered = true,
                    DataType = DataType.NVarChar(100),
                    GetValue = (string[] s) => s[0],
                    IsUnique = true
                },
                new FieldDesc {
                    Name = "directors",
                    IsIndex = false,
                    DataType = DataType.NVarCharMax,
                    GetValue = (string[] s) => s[1]
                },
                new FieldDesc {
                    Name = "writers",
                    IsIndex = false,
                    DataType = DataType.NVarCharMax,
                    GetValue = (string[] s) => s[2]
                }
            ]
        };

        /// <summary>
        /// parentTconst is indexed but not unique, so many episodes can point to one parent.
        /// seasonNumber and episodeNumber become null when s[2] or s[3] is not an integer, so "3"
        /// gives 3 and "" gives null.
        /// </summary>
        internal static InfoFunc title_episode_tsv_gz => new InfoFunc {
            SourceType = SourceType.TSV,
            IsEnabled = true,
            Fields = [
                new FieldDesc {
                    // The episode's own tconst is the unique, primary and clustered key.
                    Name = "tconst",
                    IsIndex = true,
                    IsPrimaryKey = true,
                    IsClustered = true,
                    DataType = DataType.NVarChar(100),
                    GetValue = (string[] s) => s[0],
                    IsUnique = true
                },
                new FieldDesc {
                    Name = "parentTconst",
                    IsIndex = true,
                    DataType = DataType.NVarChar(100),
                    GetValue = (string[] s) => s[1]
                },
                new FieldDesc {
                    Name = "seasonNumber",
                    IsIndex = false,
                    DataType = DataType.Int,
                    GetValue = (string[] s) => int.TryParse(s[2], out var sn) ? (int?)sn : null
                },
                new FieldDesc {
                    Name = "episodeNumber",
                    IsIndex = false,
                    DataType = DataType.Int,
                    GetValue = (string[] s) => int.TryParse(s[3], out var en) ? (int?)en : null
                }
            ]
        };

        /// <summary>
        /// Has the same pattern as title_akas_tsv_gz: a generated identity Id is the key, so tconst
        /// and nconst are only indexed and can repeat across rows. category is indexed, while job
        /// and characters are stored raw from s[4] and s[5], with characters allowing up to 2000
        /// characters.
        /// </summary>
        internal static InfoFunc title_principals_tsv_gz => new InfoFunc {
            SourceType = SourceType.TSV,
            IsEnabled = true,
            Fields = [
                new FieldDesc {
                    // Always yields null and takes no input position, so tconst is read from s[0].
                    Name = "Id",
                    Identity = true,
                    IsIndex = true,
                    IsPrimaryKey = true,
                    GenerateField = true,
                    IsClustered = true,
                    DataType = DataType.Int,
                    GetValue = (string[] s) => null
                },
                new FieldDesc {
                    Name = "tconst",
                    IsIndex = true,
                    DataType = DataType.NVarChar(100),
                    GetValue = (string[] s) => s[0]
                },
                new FieldDesc {
                    Name = "ordering",
                    IsIndex = false,
                    DataType = DataType.Int,
                    GetValue = (string[] s) => int.TryParse(s[1], out var o) ? (int?)o : null
                },
                new FieldDesc {
                    Name = "nconst",
                    IsIndex = true,
                    DataType = DataType.NVarChar(100),
                    GetValue = (string[] s) => s[2]
                },
                new FieldDesc {
                    Name = "category",
                    IsIndex = true,
                    DataType = DataType.NVarChar(1000),
                    GetValue = (string[] s) => s[3]
                },
                new FieldDesc {
                    Name = "job",
                    IsIndex = false,
                    DataType = DataType.NVarChar(1000),
                    GetValue = (string[] s) => s[4]
                },
                new FieldDesc {
                    Name = "characters",
                    IsIndex = false,
                    DataType = DataType.NVarChar(2000),
                    GetValue = (string[] s) => s[5]
                }
            ]
        };

        /// <summary>
        /// This table has one rating row per title, keyed and clustered on tconst. Both numeric
        /// columns are read with float.TryParse in the invariant culture. Unparsable text gives null, for example "7.8"
        /// gives 7.8f and "abc" gives null.
        /// </summary>
        internal static InfoFunc title_ratings_tsv_gz => new InfoFunc {
            SourceType = SourceType.TSV,
            IsEnabled = true,
            Fields = [
                new FieldDesc {
                    // Unlike title_basics_tsv_gz, this tconst key is also marked clustered.
                    Name = "tconst",
                    IsIndex = true,
                    DataType = DataType.NVarChar(100),
                    GetValue = (string[] s) => s[0],
                    IsUnique = true,
                    IsPrimaryKey = true,
                    IsClustered = true
                },
                new FieldDesc {
                    Name = "averageRating",
                    IsIndex = true,
                    DataType = DataType.Float,
                    GetValue = (string[] s) => {
                        // float.TryParse does not throw on bad text, so only a failure to read
                        // s[1] itself reaches the catch, such as a row with fewer than two values
                        // or a null array.
                        try {
                            // A readable value such as "7.8" returns 7.8f, and unreadable text
                            // returns null.
                            return  float.TryParse(s[1], CultureInfo.InvariantCulture, out var r) ? (float?)r : null;
                        }
                        catch (Exception) {}
                        // Reached only after the catch, and it returns 0f rather than null. For s
                        // = ["tt1"], averageRating becomes 0f, while for s = ["tt1", "x"] it
                        // becomes null.
                        return 0f;
                    }
                },
                new FieldDesc {
                    Name = "numVotes",
                    IsIndex = true,
                    DataType = DataType.Int,
                    GetValue = (string[] s) => {
                        // Uses the same guard as averageRating, but on s[2]. A row with only two
                        // values lands in the catch.
                        try {
                            // The vote count is parsed as a float in the invariant culture, so
                            // "1500" gives 1500f and "" gives null.
                            return  float.TryParse(s[2], CultureInfo.InvariantCulture, out var r) ? (float?)r : null;
                        }
                        catch (Exception) {}
                        // Returns 0f when s[2] could not be read. For s = ["tt1", "7.8"], numVotes
                        // becomes 0f while averageRating is 7.8f.
                        return 0f;
                    }
                }
            ]
        };
    }
}
