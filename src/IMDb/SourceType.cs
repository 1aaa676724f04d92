/*
 * Defines SourceType with two values, JSON and TSV, numbered 0 and 1 by default.
 */
using dalnefen;
using System.Text.Json;

namespace IMDb
{
    enum SourceType { JSON, TSV }
}
