/*
 * Passes five command-line arguments unchanged to ShrinkDBClassLibrary.ShrinkLog; fewer than five
 * throw IndexOutOfRangeException.
 */
using ShrinkDBCL;

namespace ShrinkLogExample
{
// ShrinkLogExample SERVER DATABASE USERID PASSWORD yes|no
internal static class Program
{
    private static void Main(string[] args) {
        new ShrinkDBClassLibrary().ShrinkLog(args[0], args[1], args[2], args[3], args[4]);
    }
}
}
