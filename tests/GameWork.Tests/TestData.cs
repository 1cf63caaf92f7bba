using System;
using System.IO;

namespace GameWork.Tests
{
    /// <summary>
    /// GameWork finds Data/ under the current directory; the test data is copied next to the tests.
    /// </summary>
    static class TestData
    {
        public static void UseAsGamePath()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        }
    }
}
