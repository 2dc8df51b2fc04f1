using System;

namespace Tellera.Common {
    /// <summary>
    /// Where the library reports errors: standard error.
    /// </summary>
    public static class BackEnd {
        public static void LogError(string message) {
            Console.Error.WriteLine(message);
        }

        public static void LogError(Exception e) {
            Console.Error.WriteLine(e);
        }
    }
}
