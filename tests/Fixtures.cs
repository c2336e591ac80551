/*
 * Finds fixture files in the data folder beside the test binaries.
 */
using System;
using System.IO;

namespace LuffyMod.Tests
{
    internal static class Fixtures
    {
        public static string Dir => Path.Combine(AppContext.BaseDirectory, "data");
    }
}
