/*
 * Defines a named table record: typed columns, and rows stored as object arrays.
 */
using System.Collections.Generic;

namespace WELVOLIA.Api
{
    public sealed record Sheet(string Name, (string Name, Col Type)[] Columns, List<object[]> Rows);
}
