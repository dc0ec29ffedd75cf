// Stand-in for the program's hidden string table, which is not in the repository: each hidden
// string reads as its own id, written as invariant text. Settings, stand-ins and tests use those
// id texts as they are.
using System.Globalization;

public static class StringLookup
{
    public static string vy(int id) => id.ToString(CultureInfo.InvariantCulture);
}
